/*
 * Drives a collector ship through three animation-based phases: flying in, hovering over the rock
 * and flying away. CWUpdate polls the Animation component and advances the phase when a clip ends.
 * Awake creates a cargo popup whose button calls onResourceButtonClicked, which collects resources
 * through Player and starts the fly-away once production reaches zero. At the end of the fly-away
 * the ship destroys itself and clears its slot in HomeBaseController.m_collectorships, indexed by
 * its resource type.
 */
using UnityEngine;

public class ResourceCollectorShip : CWUpdatable
{
	private enum State
	{
		Fly_in,
		Hover_over_rock,
		Fly_out
	};

	private State state = State.Fly_in;

	public eResourceType m_resourceType;

	private float timer = 0f;

	public Transform m_popupParent;
	public GameObject m_popupPrefab;
	public Vector3 m_popupOffset = new Vector3(0f, 5f, 0f);
	private FlyerCargoPopupController m_popup;

	public override void Awake()
	{
		base.Awake();

		// Returns early if a popup already exists or no prefab is set, so a second Awake never
		// builds a duplicate.
		if(m_popup != null)
			return;

		if(m_popupPrefab==null)
			return;

		
		GameObject popupObj = MonoBehaviourExt.Instantiate(m_popupPrefab) as GameObject;
		if (popupObj)
		{
			// Attaches to m_popupParent if one is set, otherwise to the ship; passing false keeps
			// the offset local to that parent.
			popupObj.transform.SetParent(m_popupParent == null ? transform : m_popupParent, false);
			popupObj.transform.localPosition = m_popupOffset;
			popupObj.transform.localScale = Vector3.one;
			m_popup = popupObj.GetComponent<FlyerCargoPopupController>(); 
			if (m_popup != null)
			{
				m_popup.m_resourceCollectorShip = this;
				// The button stays hidden until the ship reaches the hover phase.
				m_popup.showResourceButton(false);
			}
		}

	}

	public void  onResourceButtonClicked()
	{
		var anim = GetComponent<Animation>();

		int usedStorage = 0;
		int resourceProduction = 0;

		PrefabSingleton<Player>.instance.CollectResourceFromBases(m_resourceType, out usedStorage, out resourceProduction);
	
		if(usedStorage !=0 && m_popup!=null)
			m_popup.showResourceEffect(usedStorage);

		// Zero remaining production means everything was collected, so the ship leaves and
		// HomeBaseController is told.
		if(resourceProduction==0)
		{
			state = State.Fly_out;
			anim.Play("CargoShip_FlyAway");

			PrefabSingleton<HomeBaseController>.instance.shipIsFullyCollected(m_resourceType);
			m_popup.showResourceButton(false);
		}
	}

	void OnEnable()
	{
		var anim = GetComponent<Animation>();
		if (anim != null)
		{
			AnimationState state1 = anim["CargoShip_FlyIn"];
			AnimationState state2 = anim["CargoShip_HowerOnHill"];
			AnimationState state3 = anim["CargoShip_FlyAway"];

			// The fly-in and fly-away clips hold their final frame, and the hover clip repeats.
			state1.wrapMode = WrapMode.ClampForever;
			state2.wrapMode = WrapMode.Loop;
			state3.wrapMode = WrapMode.ClampForever;


			timer = state2.length * 3;
			anim.Play(state1.name);
		}
	}

	public void startOverRock()
	{
		// Switches straight to hovering, skipping the wait for the fly-in clip; unlike the Fly_in
		// branch of CWUpdate, it does not notify StoryController.
		var anim = GetComponent<Animation>();
		state = State.Hover_over_rock;
		anim.Play("CargoShip_HowerOnHill");

		m_popup.showResourceButton(true);
	}

	public override void  CWUpdate()
	{
		var anim = GetComponent<Animation>();
		switch(state)
		{
			case State.Fly_in:
				// A finished fly-in clip means arrival: show the button, loop the hover clip and
				// notify StoryController.
				if(!anim.isPlaying)
				{
					m_popup.showResourceButton(true);
					state = State.Hover_over_rock;
					anim.Play("CargoShip_HowerOnHill");
					Singleton<StoryController>.instance.onResoureFlyerArrived();

				}
			break;
			case State.Hover_over_rock:
			break;
			case State.Fly_out:
				// After the fly-away clip ends, the slot for this resource type in
				// HomeBaseController is freed.
				if(!anim.isPlaying)
				{
					m_popup = null;
					Destroy(gameObject);
					PrefabSingleton<HomeBaseController>.instance.m_collectorships[(int)m_resourceType] = null;
				}
			break;
		}
	}

	public bool	isIdle()
	{
		return state == State.Hover_over_rock;
	}

	public override void CWLateUpdate() {}
}
