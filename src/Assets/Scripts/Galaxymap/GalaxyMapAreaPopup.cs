/*
 * Shows the unlock popup for one galaxy map area. calculateDependencies reads the area's unlock
 * economy: isFulfilled(0) sets the radar flag and isFulfilled(1) the affordability flag. populate
 * places the popup, colours the cost texts by affordability and derives the mode that drives the
 * animator. The discover button methods switch between the button-visible state and the stored
 * mode. Triggers are set so that only the chosen one stays armed, with a deferred coroutine while
 * the animator is not initialized. Every frame the popup scale follows the galaxy camera's area
 * scale.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;

public class GalaxyMapAreaPopup : MonoBehaviour
{
	public enum Mode
	{
		NotEnoughRadar,
		Unlockable,
		ButtonVisible,
		Unlocked,

		Show,	//only for animator
		Hide,	//only for animator
	}
	/// <summary>
	/// Stays Unlocked until populate works out a mode.
	/// </summary>
	private Mode m_mode = Mode.Unlocked;

	public Mode mode
	{
		get { return m_mode; }
	}
	
	public Text m_discoverCostOnOverlay;
	public Text m_discoverCostOnButton;
	public Text m_discoverableWeakRadarText;
	public GameObject m_popupContainer;
	public Transform m_transformToScaleWithCamera;
	public Color m_enabledCostColor = Color.white;
	public Color m_disabledCostColor = Color.red;
	
	public GalaxyMapArea m_area;

	[SerializeField]
	private Animator m_animator;

	public bool m_instantTransition = true;

	private bool m_discoverable;
	private bool m_hasEnoughRadarLevel;
	private bool m_hasEnoughResourcesToBuy;

	[SerializeField]
	private ResourcePopupController m_resourcePopupController;

	private void Update()
	{
		if(m_transformToScaleWithCamera)
		{
			m_transformToScaleWithCamera.localScale = BasicSingleton<GalaxymapCameraController>.instance.m_areaScale;
		}
	}

	/** Popluates the popup with information*/
	public void populate(bool setMode=true)
	{
		//we need an area
		if(m_area == null)
		{
			return;
		}
		
		//calc deps
		calculateDependencies();

		//place arrow
		if(m_resourcePopupController)
		{
			// The 3D follow target is only updated for areas that are discoverable with enough
			// radar.
			if(m_discoverable && m_hasEnoughRadarLevel)
			{
				m_resourcePopupController.followNew3DTransform(BasicSingleton<GalaxyMapAreaEditor>.instance.getPopupIconPosition(m_area), BasicSingleton<GalaxymapCameraController>.instance.camera, true);
			}
		}
		else
		{
			//legacy behaviour
			transform.position = BasicSingleton<GalaxyMapAreaEditor>.instance.getPopupIconPosition(m_area);
		}
		
		//populate texts
		if(m_discoverCostOnButton)
		{
			m_discoverCostOnButton.text = m_area.m_unlockEconomy.m_iridium.ToString();
			m_discoverCostOnButton.color = m_hasEnoughResourcesToBuy ? m_enabledCostColor : m_disabledCostColor;
		}

		// With setMode false, only position and button cost are refreshed; the mode and animation
		// stay as they were.
		if(!setMode)
		{
			return;
		}
		
		//determine mode
		if(m_discoverable && !m_hasEnoughRadarLevel)
		{
			m_mode = Mode.NotEnoughRadar;
		}
		if(m_discoverable && m_hasEnoughRadarLevel)
		{
			m_mode = Mode.Unlockable;
		}
		if(!m_discoverable)
		{
			m_mode = Mode.Unlocked;
		}

		if(m_mode == Mode.NotEnoughRadar && m_discoverableWeakRadarText)
		{
			m_discoverableWeakRadarText.text = m_area.m_unlockEconomy.m_radarLevel.ToString();
		}

		if(m_mode == Mode.Unlockable)
		{
			if(m_discoverCostOnOverlay)
			{
				m_discoverCostOnOverlay.text = m_area.m_unlockEconomy.m_iridium.ToString();
				m_discoverCostOnOverlay.color = m_hasEnoughResourcesToBuy ? m_enabledCostColor : m_disabledCostColor;
			}
		}

		setAnimatorTrigger(m_mode);
	}

	/** Shows the discovery button instead of the icon */
	public void showDiscoverButton()
	{
		calculateDependencies();

		// Coroutines and animator triggers need an active object, so inactive popups ignore the
		// request.
		if(m_area != null
		&& m_discoverable
		&& gameObject.activeInHierarchy && gameObject.activeSelf)
		{
			if(m_hasEnoughRadarLevel)
			{
				// Stops any pending delayed trigger so it cannot override the popup that is about
				// to be shown.
				StopAllCoroutines();
				
				if(m_resourcePopupController)
				{
					m_resourcePopupController.showPopup();
				}
				else
				{
					//legacy behaviour
					setAnimatorTrigger(Mode.ButtonVisible);
				}
			}
			else
			{
				if(m_area.m_unlockEconomy != null)
				{
					// Instead of showing the button, the player is told which radar level is
					// needed.
					SystemMessages.showMessage("Map/Radar Level Needed", null, m_area.m_unlockEconomy.m_radarLevel);
				}
			}
		}
	}
	
	public void makeVisible()
	{
		// Unlike showDiscoverButton, this does not recompute the flags; it uses the values from
		// the last calculation.
		if(m_area != null
		&& m_discoverable
		&& gameObject.activeInHierarchy && gameObject.activeSelf)
		{
			if(m_hasEnoughRadarLevel)
			{
				setAnimatorTrigger(Mode.ButtonVisible);
			}
			else
			{
				if(m_area.m_unlockEconomy != null)
				{
					setAnimatorTrigger(Mode.NotEnoughRadar);
				}
			}
		}
	}
	
	/** Hides the discovery button again. */
	public void hideDiscoverButton()
	{
		// Goes back to the mode that populate last chose.
		setAnimatorTrigger(m_mode);
	}

	private void setAnimatorTrigger(Mode mode)
	{
		if(gameObject.activeInHierarchy && gameObject.activeSelf)
		{
			// Cancels any earlier deferred trigger, so the newest request wins.
			StopAllCoroutines();
			if(m_animator != null && m_animator.isInitialized)
			{
				setAnimatorTriggerInternal(mode);
			}
			else
			{
				StartCoroutine(setAnimatorTriggerDelayed(mode));
			}
		}
	}
	
	private System.Collections.IEnumerator setAnimatorTriggerDelayed(Mode mode)
	{
		// Unity treats a yielded value that is not a yield instruction as a wait of one frame, so
		// the trigger is applied on the next frame.
		yield return m_animator != null && m_animator.isInitialized;
		
		setAnimatorTriggerInternal(mode);
	}
	
	private void setAnimatorTriggerInternal(Mode mode)
	{
		// Instant is set before the trigger, so the transition it starts sees the current value.
		m_animator.SetBool("Instant", m_instantTransition);

		string modeStr = mode.ToString();
		// Every mode name is a trigger, including Show and Hide. Only the requested one is set and
		// all others are reset, so earlier triggers cannot fire later.
		foreach(string triggerName in System.Enum.GetNames(typeof(Mode)))
		{
			if(triggerName == modeStr)
			{
				m_animator.SetTrigger(triggerName);
			}
			else
			{
				m_animator.ResetTrigger(triggerName);
			}
		}
	}
	
	/** Callback for discovery button */
	public void onButtonClicked(Button source)
	{
		// The purchase is handled by the galaxy map controller; the popup only forwards the click.
		BasicSingleton<GalaxyMapController>.instance.onAreaBuyButton();
	}

	/** Updates the dependencies by checking the unlock requirements of the area */
	private void calculateDependencies()
	{
		// Without an area or unlock economy, the flags keep their previous values.
		if(m_area == null || m_area.m_unlockEconomy == null)
		{
			return;
		}
		
		m_discoverable = m_area.shouldShowAreaPopup();
		m_hasEnoughRadarLevel = m_area.m_unlockEconomy.isFulfilled(0);
		m_hasEnoughResourcesToBuy = m_area.m_unlockEconomy.isFulfilled(1);
	}
}
