/*
 * Shows the units of one player troop on a landing pad marker and drives the pad's fill display.
 * attachToTroop links this pad to the player's troop at m_markerIndex and copies the building's
 * level and slot limit into that troop, then moves the pad and calls updateDisplay. updateDisplay
 * places one unit model per unit marker of the troop's type and shows only as many models as the
 * troop has units. It then sets the digit textures and freezes two animations at poses derived
 * from the counts. Update calls updateDisplay again while the troop is loading, and OnDestroy
 * clears the troop's link back to this pad.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

// just a component attached mainly to MobileBase's LandingPad
public class LandingPadComponent : MonoBehaviour
{
	public Troop      m_troop;
	private LandingPadMarker landingPadMarker;

	/// <summary>
	/// -1 means no marker; updateDisplay accepts only indices 0 to 7.
	/// </summary>
	public int m_markerIndex = -1;

	public Building m_building;

	public eBuildCategory[] m_disabledCategories;

	/// <summary>
	/// After each updateDisplay this holds the last model in currentKillables; its typeName is
	/// compared with the troop's unit type to detect a type change.
	/// </summary>
	Killable m_killable;			//killable currently seen on landing pad
	private List<Killable> currentKillables = new List<Killable>();
	/// <summary>
	/// Keyed by unit type. The first model of a type comes from the factory and is placed on the
	/// pad; later models are Instantiate copies of it. A destroyed entry compares equal to null and
	/// is created again.
	/// </summary>
	private Dictionary<string, GameObject> m_GameObjs = new Dictionary<string, GameObject>();

    public Text m_amountText;

	Animation m_animation;	//animation controller
	public AnimationClip m_stripeAnimation;
	public AnimationClip m_redYellowGreenAnimation;

	public MeshRenderer m_unitCountTen;
	public MeshRenderer m_unitCountOne;

	private static Color m_emptyColor = Color.red;
	private static Color m_partialColor = Color.yellow;
	private static Color m_fullColor = Color.green;

	void Awake()
	{
		m_animation = GetComponent<Animation>();
		// Each pad gets its own material copy, so setting the digit offset here leaves other
		// renderers that share the material unchanged.
		if(m_unitCountTen)m_unitCountTen.material = Instantiate(m_unitCountTen.material) as Material;
		if(m_unitCountOne)m_unitCountOne.material = Instantiate(m_unitCountOne.material) as Material;
		m_building = GetComponent<Building>();
	}

	void Update() 
	{
		if (m_troop != null && m_troop.isLoading() && m_troop.checkBuildCount())
		{
			Debug.LogFormat("New permanent troop detected! Updating display!");
            updateDisplay();
		}
	}

	public void attachToTroop()
	{
		if (m_building == null)
		{
			return;
		}

		// If the index is out of range, m_troop keeps its previous value, but the pad is still
		// positioned and redrawn.
		if (m_markerIndex >= 0 && m_markerIndex < PrefabSingleton<Player>.instance.m_troopsInLandingPads.Count)
		{
			m_troop = PrefabSingleton<Player>.instance.m_troopsInLandingPads[m_markerIndex];
            m_troop.m_landingPadComponent = this;
			m_troop.m_landingPadLevel = m_building.m_level;
			// The slot limit is looked up for the building's type at its level, with the level
			// raised to at least 1.
			m_troop.m_slotCapacity = Singleton<GameData>.instance.getParamInt(m_building.typeName, "SlotsLimit", Mathf.Max(1, m_building.m_level), 5);
		}
		
        setPos();
		updateDisplay();
	}

	//update graphic;
	public void updateDisplay()
	{
		if (m_markerIndex < 0 || m_markerIndex >= 8 || m_building == null || m_troop == null)
		{
			return;
		}

		landingPadMarker = BasicSingleton<Playfield>.instance.GetLandingPadMarker(m_markerIndex);

		if (landingPadMarker == null)
		{
			return;
		}

		// Passing true also collects inactive children, so hidden models are counted and reused.
		currentKillables = new List<Killable>(landingPadMarker.GetComponentsInChildren<Killable>(true));

		if (m_building != null)
		{
			// The pad's own building may sit under the marker; removing it keeps it from being
			// destroyed or hidden as a unit.
			currentKillables.Remove(m_building);
		}

		bool newTroopIsNotEmpty = !m_troop.hasNoType() && m_troop.m_unitCount != 0;
		bool hasArmedKillables = currentKillables.Count != 0;
		bool currentKillableIsValid = m_killable != null;
		// A type change needs all of these: a previous model, models present now, a non-empty
		// troop, and a different type name.
		bool isNewTroopType = currentKillableIsValid && hasArmedKillables && newTroopIsNotEmpty && m_killable.typeName != m_troop.m_unitType;

		if (!newTroopIsNotEmpty || isNewTroopType) {
			clearUnits();
		}

		if (newTroopIsNotEmpty)
		{
			// New models are only placed when the pad is empty or the type changed; otherwise the
			// existing models are reused and only toggled below.
			if (!hasArmedKillables || isNewTroopType)
			{
				int markerUnitCountCounter = 1;

				while(true)
				{
					// Marker numbers start at 1, and the loop stops at the first missing marker,
					// so the number of models equals the marker count for the type, not the unit
					// count.
					Transform parent = landingPadMarker.getUnitMarkerTransform(m_troop.m_unitType, markerUnitCountCounter);

					if(parent == null)
					{
						break;
					}

					GameObject go = null;
					if (!m_GameObjs.ContainsKey(m_troop.m_unitType) || m_GameObjs[m_troop.m_unitType] == null)
					{
						GameObject gameObject = Singleton<CWFactory>.instance.create(m_troop.m_unitType);
						gameObject.SetActive(false);
						m_GameObjs[m_troop.m_unitType] = gameObject;
						go = gameObject;
					}
					else {
						go = Instantiate(m_GameObjs[m_troop.m_unitType]);
					}

					PrefabSingleton<UnitVoiceManager>.instance.playVoice(go.GetComponent<Unit>(), "/armingDone", Random.Range(1.0f, 1.5f));

					if (go) {
						go.transform.SetParent(parent, false);
						go.transform.localPosition = Vector3.zero;
						currentKillables.Add(go.GetComponent<Killable>());
					}
					markerUnitCountCounter++;
				}
			}
		}

		m_killable = (currentKillables == null || currentKillables.Count == 0) ? null : currentKillables[currentKillables.Count - 1];

		if (newTroopIsNotEmpty && currentKillables != null && currentKillables.Count > 0)
		{
            if(m_troop.m_unitTypeDescriptor.m_slotsNeeded != 0)
            {
                for (int i = 0; i < currentKillables.Count; ++i)
                {
                    if (currentKillables[i] != null)
                        currentKillables[i].gameObject.SetActive(i < m_troop.m_unitCount);
                }                
            }

        } 

		int unitCount;
		int maxUnitCount;
		
		// An untyped troop, or a type that needs no slots, shows 0 units against the pad's full
		// slot capacity.
		if(!m_troop.hasNoType() && m_troop.m_unitTypeDescriptor.m_slotsNeeded != 0)
		{
			unitCount = m_troop.m_unitCount;
			maxUnitCount = m_troop.getMaxUnitCount();
		}
		else {
			unitCount = 0;
			maxUnitCount = m_troop.m_slotCapacity;
        }

		// The digit texture is read as 16 rows; an offset of 1 - digit/16 selects a row. For
		// maxUnitCount 30 the tens digit 3 gives 0.8125 and the ones digit 0 gives 1.0.
		if (m_unitCountTen && m_unitCountOne)
		{
            /// Needed to display 30 in a 08/30 format on a game that has a mixed font between highblockade and normal ascii of the texture
            m_unitCountTen.material.SetTextureOffset("_MainTex", new Vector2(0.0f, 1.0f - (maxUnitCount / 10 % 10) / 16.0f));
            m_unitCountOne.material.SetTextureOffset("_MainTex", new Vector2(0.0f, 1.0f - (maxUnitCount % 10) / 16.0f));
        }

		if (m_animation)
		{
			AnimationState animationState = null;

			// All states are reset first, so only the two clips set below affect the sampled pose.
			foreach (AnimationState state in m_animation)
			{
				state.enabled = false;
				state.weight = 0;
				state.layer = 0;
			}

			if (m_stripeAnimation)
			{
				animationState = m_animation[m_stripeAnimation.name];

				if (animationState != null && m_troop.m_unitTypeDescriptor != null)
				{
                    animationState.blendMode = AnimationBlendMode.Blend;
					animationState.weight = 1;
					// The clip time is the share of used slots: 4 units needing 2 slots each, with
					// a capacity of 10, give 0.8 of the clip length. Speed 0 and Sample hold that
					// frame.
					animationState.time = (float)(unitCount * m_troop.m_unitTypeDescriptor.m_slotsNeeded) / (float)m_troop.m_slotCapacity * animationState.length;
					animationState.enabled = true;
					animationState.speed = 0.0f;
					m_animation.Sample();
				}
			}

			if (m_redYellowGreenAnimation)
			{
				animationState = m_animation[m_redYellowGreenAnimation.name];

				if (animationState != null)
				{
					animationState.blendMode = AnimationBlendMode.Blend;
					animationState.weight = 1;
					float timeOffset;
					// An empty pad samples the first frame and a full pad the last frame; any
					// partial count samples the middle frame.
					if (unitCount == 0)
					{
						timeOffset = 0.0f;
					}
					else if (unitCount == maxUnitCount)
					{
						timeOffset = 1.0f;
					}
					else {
						timeOffset = 0.5f;
					}
					animationState.time = timeOffset * animationState.length;
					animationState.enabled = true;
					animationState.speed = 0.0f;
					m_animation.Sample();
				}
			}
		}
	}


	//remove all units from landing pad;
	void clearUnits()
	{
		// This depends on landingPadMarker and currentKillables, which updateDisplay sets before
		// it calls here.
		if (landingPadMarker == null || currentKillables == null)
		{
			return;
		}

		for (int i = 0; i < currentKillables.Count; ++i)
		{
			Killable killable = currentKillables[i];
			if (killable != null && killable.gameObject != null)
			{
				// DestroyImmediate removes the models before updateDisplay places new ones in the
				// same call.
				DestroyImmediate(killable.gameObject);
			}
		}
		currentKillables.Clear();

		if (m_troop == null || m_troop.hasNoType())
		{
			return;
		}

        // A second pass removes whatever is still parented under the unit markers of the troop's
        // current type, including objects that were not in the list.
        int markerUnitCount = 1;
		while(true)
		{
			Transform parent = landingPadMarker.getUnitMarkerTransform(m_troop.m_unitType, markerUnitCount);

			if (parent == null)
			{
				break;
			}

			while (parent.transform.childCount != 0)
			{
				Transform child = parent.transform.GetChild(0);
				// Detaching first lowers childCount, so the inner loop ends.
				child.SetParent(null);
				if (child.gameObject != null)
				{
					DestroyImmediate(child.gameObject);
				}
			}
			markerUnitCount++;
		}
	}

	public void setPos()
	{
		transform.position = BasicSingleton<Playfield>.instance.GetLandingPadMarker(m_markerIndex).transform.position;
	}

	void OnDestroy()
	{
		// The link is cleared only if the troop still points to this pad, so a pad that later took
		// the troop over stays linked.
		if (m_troop != null && m_troop.m_landingPadComponent == this)
		{
			m_troop.m_landingPadComponent = null;
		}
	}
}
