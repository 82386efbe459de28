/*
 * Runs a data-driven tutorial and story-event sequence. The current entries sit in
 * m_currentStoryInfo: during the tutorial this is the entry for the current phase, and afterwards
 * it is the list of story events not yet saved as played. Each frame, Update checks every entry's
 * trigger flags against game state and collects the triggered ones in m_addStories. StartDialog
 * and enqueueStory then turn them into StoryQueue items, which NextStory shows one at a time.
 * Finished entries go through onStoryFinished, which runs reflected StoryControllerCallables
 * methods and advances the phase through setTutorialPhase. Gameplay hooks and UI clicks feed the
 * same staging lists, and during the tutorial UI elements are enabled and arrow-highlighted
 * according to the current entry.
 */
using UnityEngine;

using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DarkTonic.MasterAudio;
using UnityEngine.SceneManagement;
using Meta.Numerics.Statistics.Distributions;

public class StoryController : Singleton<StoryController>, IUIElementListener
{
	/// <summary>
	/// Created in the constructor and never replaced; the nested callables reach this field
	/// directly to place, spawn or destroy the guide arrow.
	/// </summary>
	protected readonly StoryArrowHandler _storyArrowHandler;
	public StoryArrowHandler StoryArrowHandler
	{
		get
		{
			return _storyArrowHandler;
		}
	}
	/// <summary>
	/// Dialogs waiting to be shown. NextStory removes one item per call, and enqueueStory only
	/// calls it while the story screen is not active.
	/// </summary>
	protected readonly Queue<StoryQueue> m_storyQueue = new Queue<StoryQueue>();

	/// <summary>
	/// Latch for Update: nothing is processed until a Playfield instance exists and reports
	/// m_isInited. Once set, nothing in this class clears it.
	/// </summary>
	bool PlayfieldReady;
	/// <summary>
	/// Buildings chosen by the onSetDragonfire, onSetMarkerDragonfire2 and onSetMarkerPlasmaCannon
	/// callables. Update tests the first and the plasma cannon for isAlive to skip entries or to
	/// fire the HeroRockets and PulseCannon triggers.
	/// </summary>
	Building m_DragonFireToAttack;
	Building m_DragonFireToAttack2;
	Building m_PlasmaCannonToAttack;

	public delegate void TutorialPhaseChangedDelegate();

	/// <summary>
	/// One pending dialog built from a StoryInfo. DialogWhenCompleted is read positionally: element
	/// 0 is the delay text, element 1 is the story id, and from element 2 on come pairs of a fill
	/// key and a callable method name, which enqueueStory resolves.
	/// </summary>
	public class StoryQueue
	{
		public string 			storyID;
		public Dictionary<string, System.Func<string, string>>	fillParams;
		public GameData.StoryInfo	storyInfo;
		public bool 			soundOnly;
		public List<float>		autoAdvanceTimes;
		public bool 			transparentBackground;
		/// <summary>
		/// This default stays in effect when the info or its DialogWhenCompleted array is null.
		/// </summary>
		public float			timeDelay = 0.4f;

		public StoryQueue(GameData.StoryInfo si)
		{
			if (si != null && si.DialogWhenCompleted != null)
			{
				storyID = si.DialogWhenCompleted[1];
				storyInfo = si;
				if (!string.IsNullOrEmpty(si.DialogWhenCompleted[0]))
				{
					// A non-empty delay text is parsed as seconds, so "1.5" makes NextStory wait
					// 1.5 s before showing the dialog. Text that is not a number makes float.Parse
					// throw.
					timeDelay = float.Parse(si.DialogWhenCompleted[0]);
				} else
				{
					// single line
					timeDelay = storyID.StartsWith("CLT") ? 0.0f : 0.4f;
				}
			}

			fillParams = new Dictionary<string, System.Func<string, string>>();

			// The list stays null for entries flagged NoAutoClose. Every other entry, and a null
			// info, gets an empty list.
			if (si == null || !si.hasFlag("NoAutoClose"))
			{
				autoAdvanceTimes = new List<float>();
			}			
		}
	}

	/// <summary>
	/// Index 0 is what GetCurrentStory returns. setTutorialPhase rebuilds the list: one entry per
	/// phase while in the tutorial, or the whole story-event set once the tutorial has ended.
	/// </summary>
	protected List<GameData.StoryInfo> 		m_currentStoryInfo = new List<GameData.StoryInfo>();

	/// <summary>
	/// Staging lists, drained at the end of each Update. Finishing can remove entries from
	/// m_currentStoryInfo, and doing that inside the foreach over that list would throw, so the
	/// removals wait until the loop is done.
	/// </summary>
	protected List<GameData.StoryInfo> m_finishStories = new List<GameData.StoryInfo>();
	protected List<GameData.StoryInfo> m_addStories = new List<GameData.StoryInfo>();

	public bool heroCarrierOnScene;
	public GameObject heroCarrier;

	/// <summary>
	/// Actions that must wait until no voice variation is playing. While this queue is non-empty,
	/// Update runs no story triggers, and process blocks every UI element except Darkening Image.
	/// </summary>
	protected Queue<System.Action> 				WaitForVoice = new Queue<System.Action>();

	/// <summary>
	/// Stored in the profile as a byte, so the declaration order sets the saved values.
	/// </summary>
	public enum eTutorialStates 
	{
		TutorialGalaxy,     // tutorial planets
		FinalGalaxy,        // final galaxy is streamed in, FinalGalaxyBaseInvaded is also visible
        NotInTutorial,  // any other galaxy
	};
	/// <summary>
	/// A second gate next to the profile's tutorialState: tutorial mode needs both to differ from
	/// NotInTutorial. It starts at the enum default, TutorialGalaxy, and setTutorialPhase sets it
	/// to NotInTutorial when the tutorial ends.
	/// </summary>
	public eTutorialStates InTutorialHack;

	public bool isInTutorialMode()
	{
		// Both the in-memory gate and the saved profile state must say "in tutorial". Either one
		// set to NotInTutorial ends tutorial mode.
		return InTutorialHack != eTutorialStates.NotInTutorial && PrefabSingleton<Player>.instance.m_playerProfile.tutorialState != (byte)eTutorialStates.NotInTutorial;
	}
	public bool isInTutorialGalaxy()
	{
		return InTutorialHack != eTutorialStates.NotInTutorial && PrefabSingleton<Player>.instance.m_playerProfile.tutorialState == (byte)eTutorialStates.TutorialGalaxy;
	}
	/// <summary>
	/// Writes the state into the profile and lifts GUI restrictions when leaving the tutorial, then
	/// notifies subscribers. InTutorialHack is not changed here; setTutorialPhase sets it
	/// separately.
	/// </summary>
	public void setInTutorialMode(eTutorialStates state)
	{
		PSLog.Log(PSLog.FileFlag.Story, PSLog.Level.Normal, "Setting tutorial mode {0}", state.ToString());
		PrefabSingleton<Player>.instance.m_playerProfile.tutorialState = (byte)state;
		if(state == eTutorialStates.NotInTutorial)
			m_guiMode = m_guiModeUnrestricted;
		if (Singleton<StoryController>.instance.onTutorialChanged != null)
		{
			Singleton<StoryController>.instance.onTutorialChanged();
		}
	}

	// GUI Mode according to the mockups and specs. valid modes: home planet, home base, battle preview
	// use storyInfo entry "GuiMode" to define other modes
	public const int m_guiModeUnrestricted = 999;
	/// <summary>
	/// Set from the current entry's GuiMode flag, or to m_guiModeUnrestricted when the tutorial is
	/// not running.
	/// </summary>
	public int m_guiMode { get; private set; }

	/// <summary>
	/// Written into the profile's tutorialPhase once the tutorial has ended.
	/// </summary>
	public const int tutorialEnded = 999;

	public bool m_checkButtonsOnNextUpdate;
	public TutorialPhaseChangedDelegate onTutorialChanged;

	public StoryController()
	{
		_storyArrowHandler = new StoryArrowHandler();
	}

	float m_originalVolume = 1.0f;
	/// <summary>
	/// Captures the playlist volume before any tutorial fade so it can be restored later, then
	/// re-enters the saved phase. The mode check comes after, because setTutorialPhase may itself
	/// switch tutorial mode off.
	/// </summary>
	public void Init()
	{
		m_originalVolume = MasterAudio.PlaylistMasterVolume;
		setTutorialPhase(PrefabSingleton<Player>.instance.m_playerProfile.tutorialPhase);

		if(!isInTutorialMode())
			m_guiMode = m_guiModeUnrestricted;
	}
	// return current story id, null if nothing in queue
	public GameData.StoryInfo GetCurrentStory()
	{
		return m_currentStoryInfo.Count == 0 ? null : m_currentStoryInfo[0];
	}

	public bool isTutorialEnded()
	{
		return !isInTutorialMode();
	}
	/// <summary>
	/// Central phase transition. If ph is past the end of m_StoryInfos, or the tutorial is already
	/// off, this loads the post-tutorial story events. Otherwise it makes m_StoryInfos[ph] the only
	/// current entry, applies its mode flags and refreshes button restrictions.
	/// </summary>
	public void setTutorialPhase(int ph)
	{
		m_unitJustDeployed = false;
		BattleScreenController.requestGuiRefresh = true;

		// Tracking reports the phase being left, because the profile still holds the old number at
		// this point.
		Singleton<TrackingManager>.instance.TutorialStepCompleted(new TrackingManager.TutorialParams
		{
			Action = PrefabSingleton<Player>.instance.m_playerProfile.tutorialPhase.ToString(),
			Elapsed_session = 1
		});

		if (m_currentStoryInfo.Count > 0)
		{
			var si = m_currentStoryInfo[0];

			PSLog.Log(PSLog.FileFlag.Story, PSLog.Level.Normal, "<<< Ending phase {0} HasDialog {3} Enqueued {1} Canceled {2}", 
			          PrefabSingleton<Player>.instance.m_playerProfile.tutorialPhase,
			          si.dlgEnqueued, si.canceled, si.DialogWhenCompleted != null);
			
		}

		bool wasInTutorialMode = isInTutorialMode();

		// Example: with 20 entries in m_StoryInfos, ph 20 or above ends the tutorial. Calling this
		// with the tutorial already off also takes this branch, which is how Init rebuilds the
		// event list for finished profiles.
		if (Singleton<GameData>.instance.m_StoryInfos.Length <= ph || !wasInTutorialMode)
		{
			// tutorial ended
			setInTutorialMode(eTutorialStates.NotInTutorial);
			InTutorialHack = eTutorialStates.NotInTutorial;
			PrefabSingleton<Player>.instance.m_playerProfile.tutorialPhase = tutorialEnded;
			m_currentStoryInfo.Clear();
			m_currentStoryInfo.AddRange(Singleton<GameData>.instance.m_StoryEvents);
			// update array of events already played
			for(int i = 0; i < m_currentStoryInfo.Count; i++)
			{
				// An event carrying a Save flag is dropped when its byte id is already in
				// storyFirsts, so one-time events stay played across sessions. The i-- makes the
				// loop re-read the index that the removal shifted down; byte.Parse throws for ids
				// outside 0–255.
				string[] flags = m_currentStoryInfo[i].splitFlag("Save");
				if(flags != null && PrefabSingleton<Player>.instance.m_playerProfile.storyFirsts != null && PrefabSingleton<Player>.instance.m_playerProfile.storyFirsts.Contains(byte.Parse(flags[1])))
					m_currentStoryInfo.RemoveAt(i--);
			}

			// Only a real transition out of the tutorial reports completion and restores the music
			// volume; the Init path for an already finished profile skips this.
			if(wasInTutorialMode)
			{
				PSLog.Log(PSLog.FileFlag.Story, PSLog.Level.Normal, "WasInTutorial calls started");

				Singleton<AppsFlyerController>.instance.TutorialCompleted();
				Singleton<TrackingManager>.instance.TutorialCompleted();
				StopCoroutine(fadePlaylistMasterVolumeTo(0.0f, 0.0f)); // stop other fades if any
				StartCoroutine(fadePlaylistMasterVolumeTo(m_originalVolume, 3.0f));

				BasicSingleton<Playfield>.instance.tutorialCompleted();
			}

		} else
		{
			StopCoroutine(fadePlaylistMasterVolumeTo(0.0f, 0.0f)); // stop other fades if any
			// During the tutorial the playlist is faded to 80% of the volume captured in Init.
			StartCoroutine(fadePlaylistMasterVolumeTo(m_originalVolume*0.8f, 3.0f));

			// The new phase number is stored first, but the checkpoint test below still sees the
			// outgoing entry, because the list is only replaced afterwards. A save is therefore
			// made when leaving a checkpoint phase, with the next phase number already written.
			PrefabSingleton<Player>.instance.m_playerProfile.tutorialPhase = ph;
			
			if (GetCurrentStory() != null && GetCurrentStory().hasFlag(GameData.StoryInfo.fCheckpoint))
			{
				if (Singleton<GameController>.instance.activePlanet.isHomeBase())
					Singleton<GameController>.instance.SavePlayerData(GameController.SaveFlags.Planet, true);
				Singleton<GameController>.instance.SavePlayerData(GameController.SaveFlags.Profile, true);
			}

			m_currentStoryInfo.Clear();
			// In this branch the list holds exactly one entry, so GetCurrentStory below is never
			// null.
			m_currentStoryInfo.Add(Singleton<GameData>.instance.m_StoryInfos[ph]);
			if(GetCurrentStory().hasFlag("FinalGalaxy"))
			{
				setInTutorialMode(eTutorialStates.FinalGalaxy);
			}

			if(m_currentStoryInfo.Count > 0)
			{
				var si = m_currentStoryInfo[0];
				PSLog.Log(PSLog.FileFlag.Story, PSLog.Level.Normal, ">>> Starting phase {0} type {1} - [{3}] Flags {2}", 
				          PrefabSingleton<Player>.instance.m_playerProfile.tutorialPhase,
				          si.StoryType, string.Join(",",si.Flags), (si.DialogWhenCompleted == null ? string.Empty : si.DialogWhenCompleted[1]));
				
			}

			// A GuiMode value that does not parse as an integer leaves the previous mode in place.
			if(GetCurrentStory().hasFlag("GuiMode"))
			{
				int val = 0;
				if(int.TryParse(GetCurrentStory().splitFlag("GuiMode")[1], out val))
					m_guiMode = val;
			}

			if(onTutorialChanged != null)
				onTutorialChanged();

			// Re-applies button enabling and the arrow for the new entry.
			CollectButtons();
		}
	}

	/// <summary>
	/// Gives every Button and Toggle a UIElementModifier, recomputes which active modifiers the
	/// current entry enables, and then points the arrow at one of them or removes it. It does
	/// nothing outside tutorial mode.
	/// </summary>
	private void CollectButtons()
	{
		if(!isInTutorialMode())
			return;
		/* mark all UIElementModifiers with the same ids as from story infos to be restricted by story progress */

		UnityEngine.UI.Button[] buttons = UnityEngine.Object.FindObjectsOfType<UnityEngine.UI.Button>();
		// All is used only for its side effect: ensureUiElementModifier returns true, so All never
		// stops early and every element is visited.
		buttons.All(x => ensureUiElementModifier(x));

		UnityEngine.UI.Toggle[] toggles = UnityEngine.Object.FindObjectsOfType<UnityEngine.UI.Toggle>();
		toggles.All(x => ensureUiElementModifier(x));

		List<UIElementModifier> uiems = UnityEngine.Object.FindObjectsOfType<UIElementModifier>().ToList<UIElementModifier>();
		// The private overload updates m_enable on each active modifier and keeps those that the
		// current entries list by id.
		List<UIElementModifier> valids = uiems.Where(x => checkButtonEnable(x)).ToList<UIElementModifier>();

		List<GameData.StoryInfo.EnabledObjs> currentInfos = m_currentStoryInfo.Count > 0 ? GetCurrentStory().EnabledButtons : null;

		if(currentInfos == null)
		{
			// so hide arrow
			_storyArrowHandler.destroyArrow();
			return;
		}

		// When several enabled entries match, the last match in EnabledButtons is the one the
		// arrow uses. An entry whose first name is DONT_DESTROY_ARROW only keeps an existing arrow
		// alive when no target is found.
		GameData.StoryInfo.EnabledObjs arrowTarget = null;
		Transform tr = null;

		bool destroyArrowOnNullTarget = true;
		foreach(GameData.StoryInfo.EnabledObjs enabledObjData in currentInfos)
		{
			if(enabledObjData.objName[0] == "DONT_DESTROY_ARROW")
			{
				destroyArrowOnNullTarget = false;
				continue;
			}
			if(string.IsNullOrEmpty(enabledObjData.highlightPrefab))
				continue;

			UIElementModifier trf = valids.Find(x => x.id == enabledObjData.objName [0]);

			if(trf)
			{
				tr = trf.transform;
				arrowTarget = enabledObjData;
			}
		}

		if(tr == null || arrowTarget == null)
		{
			if(destroyArrowOnNullTarget)
				_storyArrowHandler.destroyArrow();
			return;
		}

		// Example: objName {"BuildButton","Frame","Icon"} looks for the child path "Frame/Icon"
		// under the matched element. If that child is missing, the arrow stays on the element
		// itself.
		if(arrowTarget.objName.Length > 1)
		{
			// full path found only if more than 1 item. otherwise left as is
			string trImgName = string.Join("/", arrowTarget.objName, 1, 
			                               arrowTarget.objName.Length - 1);
			var trImg = tr.Find(trImgName);
			if(trImg)
				tr = trImg;
		}

		// The loop only accepts entries with a highlightPrefab, so once a target exists the arrow
		// is always spawned.
		_storyArrowHandler.setArrowTransform(tr);

		if(!string.IsNullOrEmpty(arrowTarget.highlightPrefab))
		{
			_storyArrowHandler.spawnArrow(arrowTarget.highlightPrefab, true);
		}
	}

	/// <summary>
	/// Returns true unconditionally so that it can serve as the predicate for All.
	/// </summary>
	private bool ensureUiElementModifier(UnityEngine.UI.Selectable selectable)
	{
		if(selectable != null && selectable.GetComponent<UIElementModifier>() == null)
			selectable.gameObject.AddComponent<UIElementModifier>();
		return true;
	}

	/// <summary>
	/// Adds a modifier if one is missing, even on inactive objects. It then sets m_enable when any
	/// current entry lists the modifier's id as the first name of an enabled object. Outside the
	/// tutorial it returns false and leaves m_enable untouched. ignoreActiveInHierarchy lets
	/// inactive objects report as enabled.
	/// </summary>
	public bool checkButtonEnable(GameObject go, bool ignoreActiveInHierarchy = false)
	{
		if(isInTutorialMode())
		{
			UIElementModifier mod = go.gameObject.GetComponent<UIElementModifier>();
			if(!mod)
				mod = go.gameObject.AddComponent<UIElementModifier>();
				
			mod.m_enable = m_currentStoryInfo.Any(si => si.EnabledButtons != null && 
			                                      si.EnabledButtons.Any(x => x.objName[0] == mod.id));

			return (mod.m_enable && (mod.gameObject.activeInHierarchy || ignoreActiveInHierarchy));
		}
		return false;
	}
	
	/// <summary>
	/// Unlike the public overload, this adds no component. Inactive or null modifiers keep their
	/// previous m_enable and report false.
	/// </summary>
	bool checkButtonEnable(UIElementModifier uiem) 
	{
		bool force = false;

		if (isInTutorialMode() && uiem != null && uiem.gameObject.activeInHierarchy)
			force =	uiem.m_enable = m_currentStoryInfo.Any(si => si.EnabledButtons != null && 
			                                              si.EnabledButtons.Any(x => x.objName[0] == uiem.id));

		return force;
	}

	/// <summary>
	/// Subscribes to UI element processing and to dialog completion. Finished dialogs come back
	/// through onStoryFinished.
	/// </summary>
	void Start()
	{
		Singleton<UIElementModifierController>.instance.AddListener(this);
		StoryDialog.OnStoryFinished += onStoryFinished;
	}

	/// <summary>
	/// canceled is also the "calls already run" mark: the first finish runs the entry's Call
	/// methods and then sets it, so a repeated finish does not run them again. An entry that was
	/// canceled before it ever completed only clears the callout.
	/// </summary>
	public void onStoryFinished(GameData.StoryInfo storyId)
	{
		if (storyId != null)
		{
			if (!storyId.canceled)
			{
				// need to call funcs as ConditionsMet called
				StoryCalls(storyId);
				storyId.canceled = true;
			}
			else
			{
				SystemMessages.setCalloutLocalized(null);
			}

			// After the tutorial, an event that reached the dialog stage records its Save id so it
			// never reloads. Entries without Always are removed; Always entries have both flags
			// reset so their trigger can fire again.
			if(isTutorialEnded())
			{
				if(storyId.dlgEnqueued)
				{
					string[] flags = storyId.splitFlag("Save");
					if(flags != null)
					{
						if(PrefabSingleton<Player>.instance.m_playerProfile.storyFirsts == null)
							PrefabSingleton<Player>.instance.m_playerProfile.storyFirsts = new List<byte>();
						if(!PrefabSingleton<Player>.instance.m_playerProfile.storyFirsts.Contains(byte.Parse(flags[1])))
							PrefabSingleton<Player>.instance.m_playerProfile.storyFirsts.Add(byte.Parse(flags[1]));
					}
				}


				if(!storyId.hasFlag("Always"))
				{
					m_currentStoryInfo.Remove(storyId);
				} else
				{
					// enable callbacks again
					storyId.canceled = false;
					storyId.dlgEnqueued = false;
				}
			}
			else if(!storyId.hasFlag("ManualNextStory") && GetCurrentStory() == storyId)
			{
				setTutorialPhase(PrefabSingleton<Player>.instance.m_playerProfile.tutorialPhase + 1);
			}
		}
	}
	
	public bool isBattleEvalSkipped()
	{
		return m_currentStoryInfo.Count > 0 && GetCurrentStory().hasFlag("NoBattleEval");
	}

	void OnEnable () {
	}
	void OnDisable () {
	}

	/// <summary>
	/// Per-frame driver. It waits for a profile and an initialised Playfield, then either drains
	/// one WaitForVoice action or evaluates every current entry. Triggered entries are started and
	/// finished in this same frame.
	/// </summary>
	void Update () {
	
		if (PrefabSingleton<Player>.instance.m_playerProfile == null)
			return;

		// Cutscene starts after loading all UI screens and initializing the map with enemies.

		if (!PlayfieldReady)
		{
			if (BasicSingleton<Playfield>.instance != null && BasicSingleton<Playfield>.instance.m_isInited)
			{
				PlayfieldReady = true;
			}
			else
				return;
		}

		// wait for voice check (process queue)

		if(WaitForVoice.Count > 0)
		{
			// check that all voices are played
			var all = MasterAudio.GetAllPlayingVariationsInBus("voice");
			var v = all.Find(x => x.IsPlaying);
			// Only the first playing variation on the voice bus is tracked. lastFileName keeps the
			// log to one line per voice clip.
			if(v == null || v.ResFileName != lastFileName)
			{
				if(lastFileName != string.Empty)
				{
					PSLog.Log(PSLog.FileFlag.Story, PSLog.Level.Normal, "\tvoice play finished.");
					lastFileName = string.Empty;
				}
			}

			if(v != null)
			{
				if(lastFileName != v.ResFileName)
				{
					PSLog.Log(PSLog.FileFlag.Story, PSLog.Level.Normal, "Waiting for voice {0} ...", v.ResFileName);
					lastFileName = v.ResFileName;
				}

				// The arrow is hidden while a voice plays. When the bus is silent, exactly one
				// queued action runs per frame.
				_storyArrowHandler.destroyArrow();
			}
			else
				WaitForVoice.Dequeue()();
		} else
		{


			// True when no BattleController exists or when it is in neither Battle nor
			// StartBattle.
			bool battleFinished = BasicSingleton<BattleController>.instance == null || 
				(BasicSingleton<BattleController>.instance.currentState != BattleController.StateID.Battle &&
				BasicSingleton<BattleController>.instance.currentState != BattleController.StateID.StartBattle);
		
			// process state machine
			foreach(GameData.StoryInfo si in m_currentStoryInfo)
			{
				// For Story entries, the second element of the split TYPE flag names the trigger
				// tested below.
				string[] flags = si.splitFlag(GameData.StoryInfo.fType);

				// filter by faction
				if((si.hasFlag("Alterian") && PrefabSingleton<Player>.instance.m_playerProfile.race == (int)Player.eRaceType.Terran) ||
				   (si.hasFlag("Terran") && PrefabSingleton<Player>.instance.m_playerProfile.race == (int)Player.eRaceType.Alterian))
				{
					// if callable already called & enqueued - post to execute otherwise stop processing
					if(!si.dlgEnqueued)
					{
						// A skipped entry that has not yet reached the dialog stage is canceled,
						// so its Call methods never run. In the tutorial, finishing it still
						// advances the phase.
						si.canceled = true;
						m_finishStories.Add(si);
					}

					continue;
				}
				
				if(si.hasFlag("SkipWhenPlasmaCannonDestroyed"))
				{
					// The && binds tighter than ||: the entry is skipped when the marked cannon
					// exists and is dead, or whenever no battle is running.
					if(m_PlasmaCannonToAttack != null && !m_PlasmaCannonToAttack.isAlive || battleFinished)
					{
						if(!si.dlgEnqueued)
						{
							si.canceled = true;
							m_finishStories.Add(si);
						}
						continue;
					}
				}
				if(si.hasFlag("SkipWhenDragonfireDestroyed"))
				{
					if(m_DragonFireToAttack != null && !m_DragonFireToAttack.isAlive || battleFinished)
					{
						if(!si.dlgEnqueued)
						{
							si.canceled = true;
							m_finishStories.Add(si);
						}
						continue;
					}
				}
				if(si.hasFlag("SkipWhenFightOver") && battleFinished)
				{
					if(!si.dlgEnqueued)
					{
						si.canceled = true;
						m_finishStories.Add(si);
					}
					continue;
				}

				// post sounds 

				if(si.StoryType == "Voice")
				{
					// A Voice entry is added every frame it stays current. StartDialog enqueues it
					// only once, and a Voice entry without a dialog is finished at once.
					m_addStories.Add(si);
				}

				if(si.StoryType == "Wait")
				{
					// The dlgEnqueued flag makes the timer start only once. When the WAIT value
					// has elapsed (a value of 2.5 means 2.5 seconds), the dialog is enqueued and
					// the entry staged. StartDialog then sees dlgEnqueued and does not enqueue it
					// twice.
					GameData.StoryInfo siCopy = si;
					if(!siCopy.dlgEnqueued)
					{
						// do not spam 
						siCopy.dlgEnqueued = true;

						// using Scheduler to commit changes even if SubController is destoyed

						Singleton<Scheduler>.instance.DelayAction(() => { enqueueStory(siCopy); m_addStories.Add(siCopy); }, float.Parse(siCopy.splitFlag("WAIT")[1]));
					}
				}

				// story

				if(si.StoryType == "Story")
				{
					// Fires on the galaxy map when the player owns no radar and every explored
					// planet belongs to the player.
					if(flags[1] == "GalaxyLoadedWithoutRadar"
						&& Singleton<GameController>.instance.state == GameController.StateID.GalaxyMap && 
						!PrefabSingleton<Player>.instance.hasSpecialBuilding(Building.eSpecialBuildingType.Radar) &&
						Singleton<PlanetController>.instance.Planets.Count(p => p.isExplored() && p.GetPlanetOwnerType() != ePlanetOwnerType.Me) == 0)
					{
						onGalaxyWithoutRadar(si);
					}
					if(flags[1] == "None" || 

						(flags[1] == "PlayfieldReady" && BasicSingleton<Playfield>.instance.m_isInited) ||
						(flags[1] == "GalaxyLoaded" && Singleton<GameController>.instance.state == GameController.StateID.GalaxyMap) ||
						(flags[1] == "PlanetLoaded" && Singleton<GameController>.instance.state == GameController.StateID.Planet && Singleton<GameController>.instance.activePlanet.loaded)
						)
					{
						// While a condition stays true, ConditionsMet adds the entry every frame.
						// Enqueuing happens only once because StartDialog checks dlgEnqueued.
						ConditionsMet(si);
					}
					// The Planet flag's second element is the planet id to compare against the
					// galaxy map's current selection.
					if(flags[1] == "PlanetSelected" && si.hasFlag("Planet") && BasicSingleton<GalaxyMapController>.instance.m_selectedPlanet
						&& BasicSingleton<GalaxyMapController>.instance.m_selectedPlanet.planetid == int.Parse(si.splitFlag("Planet")[1]))
					{
						ConditionsMet(si);
					}
					if(flags[1] == "HeroRockets" && m_DragonFireToAttack != null && !m_DragonFireToAttack.isAlive)
					{
						ConditionsMet(si);
					}
					if(flags[1] == "PulseCannon" && m_PlasmaCannonToAttack != null && !m_PlasmaCannonToAttack.isAlive)
					{
						ConditionsMet(si);
					}
					if(flags[1] == "UnitDeployed" && m_unitJustDeployed)
					{
						ConditionsMet(si);
						// The deploy signal is consumed here so that one deployment satisfies at
						// most one entry. setTutorialPhase also clears it.
						m_unitJustDeployed = false;
					}
					if(flags[1] == "10EnergyReached" && BasicSingleton<BattleController>.instance.m_calculatedActionPoints >= 10)
					{
						ConditionsMet(si);
					}
				}
			}

			// detect ending without callbacks

			List<GameData.StoryInfo> valids = m_addStories.Where<GameData.StoryInfo>(si => !StartDialog(si)).ToList<GameData.StoryInfo>();
			foreach(GameData.StoryInfo si in valids)
				m_finishStories.Add(si);

			m_addStories.Clear();


			// finish marked sequences
			foreach(GameData.StoryInfo si in m_finishStories)
			{
				onStoryFinished(si);
			}
			m_finishStories.Clear();

			// Public flag that other code can set to re-run CollectButtons on the next frame.
			if(m_checkButtonsOnNextUpdate)
			{
				m_checkButtonsOnNextUpdate = false;
				CollectButtons();
			}
		}
	}

	/// <summary>
	/// onEconomyEvent passes addStory false because it starts the dialog itself through
	/// WaitForVoice. The log fires until StartDialog marks the entry enqueued.
	/// </summary>
	void ConditionsMet(GameData.StoryInfo si, bool addStory = true)
	{
		if(addStory)
			m_addStories.Add(si);

		// print once
		if(!si.dlgEnqueued)
		{
			string[] flags = si.splitFlag(GameData.StoryInfo.fType);
			PSLog.Log(PSLog.FileFlag.Story, PSLog.Level.Normal, "Conditions met for story type {0}", flags[1]);
		}
	}

	/// <summary>
	/// Non-Voice entries clear any callout on every call. Enqueuing happens only on the first call.
	/// A true result means a dialog will report the finish; false means the caller must finish the
	/// entry itself.
	/// </summary>
	bool StartDialog(GameData.StoryInfo si) {
		bool hasDlg = si.DialogWhenCompleted != null;
		if(si.StoryType != "Voice")
			SystemMessages.setCalloutLocalized(null);
		if(!si.dlgEnqueued)
		{
			si.dlgEnqueued = true;

			if(hasDlg)
				enqueueStory(si);

		}
		return hasDlg;
	}

	void saveState() {

	}

	/// <summary>
	/// Builds a StoryQueue and binds each fill key to a public static string-to-string method on
	/// StoryControllerCallables. For example, a pair whose method name is fillHeroName makes that
	/// key format its text with the player's name.
	/// </summary>
	public void enqueueStory(GameData.StoryInfo si)
	{
		if(si.DialogWhenCompleted == null)
			return;

		StoryQueue sq = new StoryQueue(si);
		sq.soundOnly = si.StoryType == "Voice";

		for(int i = 2; i < si.DialogWhenCompleted.Length; i+=2)
		{
			sq.fillParams[si.DialogWhenCompleted[i]] = (System.Func<string, string>)System.Delegate.CreateDelegate(typeof(System.Func<string, string>), typeof(StoryControllerCallables).GetMethod(si.DialogWhenCompleted[i+1]));
		}

		m_storyQueue.Enqueue(sq);
		
		// to prevent multiple story dialogs
		// story dialog will invoke NextStory in onDestroy
		if(!GUIController.instance.isActive(ScreenType.story))			
			NextStory();
	}

	/// <summary>
	/// Static, and used only by the voice-wait logging in Update.
	/// </summary>
	private static string lastFileName = string.Empty;

	// show next dialog in a queue
	void NextStory()
	{
		if(m_storyQueue.Count == 0)
			return;

		StoryQueue nextStory = m_storyQueue.Dequeue();

		if(nextStory.storyInfo.DialogWhenCompleted != null)
		{
			PSLog.Log(PSLog.FileFlag.Story, PSLog.Level.Normal, "Showing {0}", nextStory.storyInfo.DialogWhenCompleted[1]);

			// dependent on ID type
			if(nextStory.storyInfo.DialogWhenCompleted[1].StartsWith("CLT"))
			{
				// Callout ids show "Story/" followed by the id and then finish the entry inside
				// the same scheduled action. No StoryDialog is opened for them.
				Singleton<Scheduler>.instance.DelayAction(() => { SystemMessages.setCalloutLocalized("Story/" + nextStory.storyInfo.DialogWhenCompleted[1]); onStoryFinished(nextStory.storyInfo); }, nextStory.timeDelay);
			}
			else
			{
				Singleton<Scheduler>.instance.DelayAction(() => StoryDialog.startStoryDialog(nextStory, false, false), nextStory.timeDelay);
			}
		}
	}
	
	/// <summary>
	/// True when the operation name matches and the entry's TYPE text contains it. Because the
	/// match is by substring, a TYPE containing UpgradeBuildingInstant also contains
	/// UpgradeBuilding.
	/// </summary>
	bool isOperationType(string opType1, string opType2, string storyInfo)
	{
		return opType1 == opType2 && storyInfo.Contains(opType2);
	}
	
	/// <summary>
	/// Saving is blocked during the tutorial except in phases flagged as checkpoints.
	/// </summary>
	public bool isSavingEnabled()
	{
		return !isInTutorialMode() || GetCurrentStory() != null && GetCurrentStory().hasFlag(GameData.StoryInfo.fCheckpoint);
	}
	
	/// <summary>
	/// Called when an economy operation starts (finished false) or completes (finished true). An
	/// Economy entry reacts only when its Finished flag matches that state. Matching entries are
	/// routed through WaitForVoice, so their dialog starts only once narration has stopped.
	/// </summary>
	public void onEconomyEvent(PendingEconomyOperation pendingEconomyOperation, bool finished = true)
	{
		if(pendingEconomyOperation == null || pendingEconomyOperation.m_operationType == PendingEconomyOperation.eOperationType.INVALID
		   || pendingEconomyOperation.m_operationType == PendingEconomyOperation.eOperationType.LAST)
			return;
		
		string opType = pendingEconomyOperation.m_operationType.ToString();
		bool building = pendingEconomyOperation.m_targetBuilding != null;
		// A null mask means no target building, so only entries that leave the special-type field
		// empty can match below.
		string buildingOperationMask = building ? pendingEconomyOperation.m_targetBuilding.m_specialBuildingType.ToString() : null;
		
		List<GameData.StoryInfo> ecoInfos = m_currentStoryInfo.Where(si => si.StoryType == "Economy").ToList<GameData.StoryInfo>();
		
		foreach(GameData.StoryInfo storyInfo in ecoInfos)
		{
			bool addStory = false;
			string storyInfoType = storyInfo.getFlag(GameData.StoryInfo.fType);
			
			if(finished == storyInfo.hasFlag("Finished"))
			{
				if(isOperationType(PendingEconomyOperation.eOperationType.UpgradeBuilding.ToString(), opType, storyInfoType) ||
				   isOperationType(PendingEconomyOperation.eOperationType.UpgradeBuildingInstant.ToString(), opType, storyInfoType) ||
				   isOperationType(PendingEconomyOperation.eOperationType.DeployBuilding.ToString(), opType, storyInfoType))
				{
					string[] obj = storyInfo.splitFlag(GameData.StoryInfo.fBuilding);
					// With no Building flag, any upgrade or deploy matches. Otherwise empty fields
					// act as wildcards. Example: special type Hq with level 2 matches only when
					// the target's special type prints as Hq and its m_level equals 2.
					if(obj == null || ((string.IsNullOrEmpty(obj[GameData.StoryInfo.fBuilding_SpecialType]) || buildingOperationMask == obj[GameData.StoryInfo.fBuilding_SpecialType])
					   && (string.IsNullOrEmpty(obj[GameData.StoryInfo.fBuilding_Level]) || building && pendingEconomyOperation.m_targetBuilding.m_level == int.Parse(obj[GameData.StoryInfo.fBuilding_Level]))))
					{
						addStory = true;
					}
				}
				if(isOperationType(PendingEconomyOperation.eOperationType.LoadUnit.ToString(), opType, storyInfoType))
				{
					addStory = true;
				}
			}
			if(addStory)
			{
				// queue dialog start if voice was enqueued first
				ConditionsMet(storyInfo, false);
				GameData.StoryInfo si = storyInfo;
				// If no dialog starts, the finish is scheduled through the Scheduler with zero
				// delay instead of being called from inside this action.
				WaitForVoice.Enqueue(new System.Action(() => { if(!StartDialog(si)) { Singleton<Scheduler>.instance.DelayAction(() => onStoryFinished(si), 0.0f); } } ));
			}
		}
	}
	
	/// <summary>
	/// Each element after the first in the Call flag names a method on StoryControllerCallables,
	/// invoked in order with no arguments. GetMethod(string) only finds public methods, so the
	/// private helpers there cannot be named.
	/// </summary>
	static void StoryCalls(GameData.StoryInfo si)
	{
		string[] flags = si.splitFlag(GameData.StoryInfo.fCall);
		if(flags != null)
		{
			for(int i = 1; i < flags.Length; i++)
			{
				PSLog.Log(PSLog.FileFlag.Story, PSLog.Level.Normal, "Calling {0}", flags[i]);
				typeof(StoryControllerCallables).GetMethod(flags[i]).Invoke(null, null);
			}
		}
	}

	/// <summary>
	/// Only planet 0 gets the carrier, and only after onHeroArrives has set heroCarrierOnScene. An
	/// existing carrier is told to stay. Otherwise a new one is loaded and kept only when it has a
	/// HeroCarrier component.
	/// </summary>
	public void placeHeroCarrier(short planet_id)
	{
		if(planet_id != 0)
			return;

		if(!heroCarrierOnScene)
			return;

		if(heroCarrier)
		{
			var hc = heroCarrier.GetComponent<HeroCarrier>();
			if(hc)
				hc.on_stay();
			return;
		}

		GameObject carrierPrefab = Resources.Load<GameObject>("Prefabs/Flyer/Flyer_Hero");

		if(carrierPrefab)
		{
			GameObject carrierInstance = GameObject.Instantiate(carrierPrefab);
			if(carrierInstance)
			{
				HeroCarrier hc = carrierInstance.GetComponent<HeroCarrier>();
				if(hc)
				{
					hc.on_stay();
					heroCarrier = carrierInstance;
				} else 
					GameObject.Destroy(carrierInstance);
			}
		}
	}

	#region IUIElementListener implementation

	public int getListenerPriority()
	{
		return 0;
	}

	/// <summary>
	/// Listener hook deciding whether a UI element interaction proceeds. Outside the tutorial
	/// everything continues. In a Click phase, the click is staged before the enable check, so it
	/// completes the entry even when the element itself is then blocked. Without a BTN flag, any
	/// element counts.
	/// </summary>
	public eProcessControl process(UIElementModifier mod)
	{
		if(!isInTutorialMode())
			return eProcessControl.CONTINUE_PROCESSING;
		
		if(WaitForVoice.Count > 0 && mod.id != "Darkening Image")
			return eProcessControl.STOP_PROCESSING;
		
		if(m_currentStoryInfo.Count > 0 && GetCurrentStory().StoryType == "Click")
		{
			if(!GetCurrentStory().hasFlag("BTN") || GetCurrentStory().splitFlag("BTN")[1] == mod.id)
			{
				m_addStories.Add(GetCurrentStory());
			}
		}
		
		bool force = false;
		
		PSLog.Log(PSLog.FileFlag.Story, PSLog.Level.Normal, "Button process {0}, answer {1}", mod.id, mod.m_enable || force ? eProcessControl.CONTINUE_PROCESSING : eProcessControl.STOP_PROCESSING);
		return mod.m_enable || force ? eProcessControl.CONTINUE_PROCESSING : eProcessControl.STOP_PROCESSING;
	}

	/// <summary>
	/// When a modifier's id changes, its enabled state is recomputed against the current entries.
	/// </summary>
	public void onItemIdChange(UIElementModifier mod)
	{
		UIElementModifierTypes.UIElementButton elButton = mod.m_elementBase as UIElementModifierTypes.UIElementButton;
		if(elButton != null)
			checkButtonEnable(elButton.m_button.gameObject, false);

		UIElementModifierTypes.UIElementToggle elToggle = mod.m_elementBase as UIElementModifierTypes.UIElementToggle;
		if(elToggle != null)
			checkButtonEnable(elToggle.m_toggle.gameObject, false);
	}

	#endregion

	public Vector2 findSuitablePlace(Building b)
	{
		if(b.typeName.Contains("Railgun"))
			return new Vector2(0.0f, 0.0f);
		return Vector2.zero;
	}

	/* GALAXY MAP */

	public void onGalaxyWithoutRadar(GameData.StoryInfo si)
	{
		ConditionsMet(si);
	}

	/// <summary>
	/// The event hooks below stage every current Story entry whose TYPE trigger matches the event.
	/// After the tutorial these come from the story-event list, where Save flags make them fire
	/// once per profile.
	/// </summary>
	public void onResoureFlyerArrived()
	{
		var infos = collectStoryEventType("FlyerComesFirst");
		foreach(var item in infos)
			ConditionsMet(item);
	}

	public void onHomebaseAttacked()
	{
		var infos = collectStoryEventType("HomebaseAttackedFirst");
		foreach(var item in infos)
			ConditionsMet(item);
	}

	public void onResourcebaseFound()
	{
		var infos = collectStoryEventType("ResourcebaseFoundFirst");
		foreach(var item in infos)
			ConditionsMet(item);
	}

	public void onRankUp()
	{
		var infos = collectStoryEventType("PromotedFirst");
		foreach(var item in infos)
			ConditionsMet(item);
	}

	public void onInvasion()
	{
		var infos = collectStoryEventType("InvadedFirst");
		foreach(var item in infos)
			ConditionsMet(item);
	}
	public void onPrimalElements()
	{
		var infos = collectStoryEventType("PrimalElementFirst");
		foreach(var item in infos)
			ConditionsMet(item);
	}

	// BATTLE

	public int getActionPoints()
	{
		if(GetCurrentStory().hasFlag("PlayerAttack1"))
			return 4;
		if(GetCurrentStory().hasFlag("PlayerAttack2"))
			return 7;
		return 0;
	}

	public bool isInvincible(Unit u)
	{
		// During the tutorial, units in the Hero build category are invincible.
		return isInTutorialMode() && u.m_buildCategory == eBuildCategory.Hero;
	}

	/// <summary>
	/// Prepares scripted troops for the current phase. PlayerAttacked clears battle weaponries,
	/// sets two auto-deployed groups (3 units at (-4,-21) after 3.0, and 2 at (10,-21) after 3.8),
	/// and is the only case that returns true. PlayerAttack1 and PlayerAttack2 set fixed troops
	/// plus two weaponries and return false.
	/// </summary>
	public bool initTroops()
	{
		if(m_currentStoryInfo.Count == 0)
			return false;
		if(GetCurrentStory().hasFlag("PlayerAttacked"))
		{
			PrefabSingleton<Player>.instance.m_weaponriesForBattle.Clear();

			GameObject Assass = Singleton<CWFactory>.instance.getPrefab("S_Assassin_unit");
			DemoTroop[] playerTroop = new DemoTroop[]{
				new DemoTroop(){ m_unitPrefab = Assass, m_forcedUnitCount = 3, m_level = 1, 
					m_autoDeployTutorial = new AutoDeployParams(){Pos = new Vector2(-4.0f, -21.0f), Time = 3.0f}},
				new DemoTroop(){ m_unitPrefab = Assass, m_forcedUnitCount = 2, m_level = 1, 
					m_autoDeployTutorial = new AutoDeployParams(){ Pos = new Vector2(10.0f, -21.0f), Time = 3.8f}},
			};
			PrefabSingleton<Player>.instance.InitTutorialAttackerTroops(playerTroop);
			
			return true;
		}

		{
			if(GetCurrentStory().hasFlag("PlayerAttack1"))
			{
				GameObject Marine = Singleton<CWFactory>.instance.getPrefab("T_Space_marine_unit");
				GameObject Hero = Singleton<CWFactory>.instance.getPrefab("T_Hero");
				GameObject Goliath = Singleton<CWFactory>.instance.getPrefab("T_Goliath_unit");

				DemoTroop[] playerTroop = new DemoTroop[]{
					new DemoTroop(){ m_unitPrefab = Marine, m_forcedUnitCount = 3, m_level = 1},
					new DemoTroop(){ m_unitPrefab = Goliath, m_forcedUnitCount = 2, m_level = 1},
					new DemoTroop(){ m_unitPrefab = Hero, m_forcedUnitCount = 1, m_level = 1, 
						m_autoDeployTutorial = new AutoDeployParams(){Pos = new Vector2(-35.0f, -26.0f), Time = 2.0f}},
				};
				PrefabSingleton<Player>.instance.InitTutorialAttackerTroops(playerTroop);

				// setup weapons
				PrefabSingleton<Player>.instance.m_weaponriesForBattle.Add(Singleton<CWFactory>.instance.getPrefab("T_Hero_rocket").GetComponent<Weaponry>());
				PrefabSingleton<Player>.instance.m_weaponriesForBattle.Add(Singleton<CWFactory>.instance.getPrefab("T_Homing_beacon").GetComponent<Weaponry>());

			}
			if(GetCurrentStory().hasFlag("PlayerAttack2"))
			{
				GameObject Raider = Singleton<CWFactory>.instance.getPrefab("A_Raider_unit");
				GameObject Arachnid = Singleton<CWFactory>.instance.getPrefab("A_Arachnid_unit");

				DemoTroop[] playerTroop = new DemoTroop[]{
					new DemoTroop(){ m_unitPrefab = Raider, m_forcedUnitCount = 7, m_level = 1},
					new DemoTroop(){ m_unitPrefab = Arachnid, m_forcedUnitCount = 2, m_level = 5},
				};
				PrefabSingleton<Player>.instance.InitTutorialAttackerTroops(playerTroop);

				// setup weapons
				PrefabSingleton<Player>.instance.m_weaponriesForBattle.Add(Singleton<CWFactory>.instance.getPrefab("A_Pulse_cannon").GetComponent<Weaponry>());
				PrefabSingleton<Player>.instance.m_weaponriesForBattle.Add(Singleton<CWFactory>.instance.getPrefab("A_Seismic_disruptor").GetComponent<Weaponry>());
			}

		}
		return false;
	}

	/// <summary>
	/// Resets the base after the scripted attack: weapons back to OnHomeBase, buildings Idle, every
	/// Killable healed to full, troops cleared and camera control restored. It then advances the
	/// phase.
	/// </summary>
	public void onAttackedEnded()
	{
		WeaponController[] weaponControls = GameObject.FindObjectsOfType<WeaponController>();
		foreach(WeaponController item in weaponControls)
			item.m_stateMachine.changeState(WeaponController.StateID.OnHomeBase);

		BuildingController[] buildingController = GameObject.FindObjectsOfType<BuildingController>();
		foreach (BuildingController bc in buildingController)
			bc.SetState(BuildingController.StateID.Idle);

		Killable[] killables = GameObject.FindObjectsOfType<Killable>();
		foreach (Killable item in killables) 
			item.curHP = item.m_maxHP; // failsafe

		PrefabSingleton<Player>.instance.ClearTroops(Player.troopsEnum.NONE);
		BasicSingleton<PlayfieldCameraController>.instance.userControlEnabled = true;
		StoryControllerCallables.ManualNextStory();
	}

	/// <summary>
	/// These shot hooks stage the current entry only when its TYPE matches. Update can also
	/// complete HeroRockets when the marked Dragonfire dies, so either path finishes it.
	/// </summary>
	public void onHeroShotRockets()
	{
		if(isInTutorialMode() && m_currentStoryInfo.Count > 0 && 
		   GetCurrentStory().StoryType == "Story" && GetCurrentStory().splitFlag("TYPE")[1] == "HeroRockets")
		{
			m_addStories.Add(GetCurrentStory());
		}
	}

	public void onPulseCannonShot()
	{
		if(isInTutorialMode() && m_currentStoryInfo.Count > 0 && 
		   GetCurrentStory().StoryType == "Story" && GetCurrentStory().splitFlag("TYPE")[1] == "PulseCannon")
		{
			// Clears the selected weapon button and the weaponry selection before the phase moves
			// on.
			BattleScreenController.selectedButton = null;
			BasicSingleton<PlayfieldPlayerController>.instance.onWeaponrySelected(-1);
			m_addStories.Add(GetCurrentStory());
		}
	}
	
	/// <summary>
	/// Set by onTroopDeployed and consumed by the UnitDeployed trigger in Update.
	/// </summary>
	bool m_unitJustDeployed;
	public void onTroopDeployed()
	{
		m_unitJustDeployed = true;
	}

	public void onSeismicShot()
	{
		if(isInTutorialMode() && m_currentStoryInfo.Count > 0 && 
		   GetCurrentStory().StoryType == "Story" && GetCurrentStory().splitFlag("TYPE")[1] == "Seismic")
		{
			m_addStories.Add(GetCurrentStory());

			_storyArrowHandler.destroyArrow();			
		}
	}

	public void onRaceChosen()
	{
		StartCoroutine(onRaceChosenInternal());
	}

	/// <summary>
	/// Leaves the tutorial galaxy: shows loading, builds the race's homebase, swaps
	/// galaxymap_tutorial for galaxymap, and saves the profile. The save callback goes through the
	/// Scheduler to onLoadNormalGalaxy. The yields let the loading screen draw between the heavy
	/// steps. Three nudges here and one in onLoadNormalGalaxyInternal fill the maximum of 4.
	/// </summary>
	public IEnumerator onRaceChosenInternal()
	{
		yield return new WaitForEndOfFrame();

		LoadingScreen.load();
		GUIController.instance.hideScreen(ScreenType.tutorialRaceSelect);
		
		yield return new WaitForEndOfFrame();
		LoadingScreen.instance.setProgressBar(0);
		LoadingScreen.instance.setProgressBarMaxValue(4);
		
		PrefabSingleton<Player>.instance.ClearTroops(Player.troopsEnum.NONE);
		setInTutorialMode(eTutorialStates.FinalGalaxy);
		Singleton<GameController>.instance.activePlanet = null;
		PrefabSingleton<Player>.instance.galaxyData = new GalaxyData();
		
		//LOAD HOMEBASE
		PrefabSingleton<Player>.instance.m_playerProfile.homebase = Matchmaking.SavePlanetFromTxtToAWS(
			PrefabSingleton<Player>.instance.m_playerProfile.playerid, 0,
			PrefabSingleton<Player>.instance.m_playerProfile.race == (int)Player.eRaceType.Terran ? PrefabSingleton<NewUserPrefab>.instance.TerranScene.name : PrefabSingleton<NewUserPrefab>.instance.AlterianScene.name,
			0,0, null);
		
		LoadingScreen.instance.nudgeProgressBar();
		yield return new WaitForEndOfFrame();
		
		SceneManager.UnloadScene("galaxymap_tutorial");
		Resources.UnloadUnusedAssets();
		// Collection runs after the tutorial scene and its unused assets are released, and before
		// the new galaxy loads.
		System.GC.Collect();
		System.GC.WaitForPendingFinalizers();
		
		LoadingScreen.instance.nudgeProgressBar();
		yield return new WaitForEndOfFrame();

		SceneManager.LoadScene("galaxymap", LoadSceneMode.Additive);
		LoadingScreen.instance.nudgeProgressBar();
		
		yield return new WaitForEndOfFrame();
		PrefabSingleton<AmazonCloud>.instance.saveAsync<MyPlayerProfileTable>(PrefabSingleton<Player>.instance.m_playerProfile.GetPlayerProfileTable(), 
		                                                                      (x) => {Singleton<Scheduler>.instance.DelayAction(onLoadNormalGalaxy, 0);});
	}

	void onLoadNormalGalaxy()
	{
		StartCoroutine(onLoadNormalGalaxyInternal());
	}

	/// <summary>
	/// Rebinds the controllers to the freshly loaded galaxy. Planets are taken from the GalaxyMap
	/// root, including inactive children. Discovery is reset to area 1, the phase advances, the
	/// race's starting troop is set, and the game goes to the home base. If the root is missing, it
	/// logs and stops before any of this.
	/// </summary>
	IEnumerator onLoadNormalGalaxyInternal()
	{
		// load regular galaxysphere

		LoadingScreen.instance.nudgeProgressBar();
		yield return new WaitForEndOfFrame();

		GameObject galaxyMapRoot = GameObject.Find("GalaxyMap");
		
		if(galaxyMapRoot == null)
		{
			Debug.LogError("GalaxyMap root gameobject not found");
			yield break;
		}

		Singleton<PlanetController>.instance.Planets = 
			galaxyMapRoot.GetComponentsInChildren<Planet>(true);

		Singleton<GameController>.instance.activePlanet = null;
		
		BasicSingleton<GalaxyMapController>.instance.Start();
		
		PrefabSingleton<Player>.instance.resetDiscoveredAreas();
		BasicSingleton<GalaxyMapController>.instance.discoverArea(BasicSingleton<GalaxyMapAreaEditor>.instance.getArea(1));
		
		StoryControllerCallables.ManualNextStory();
		
		PrefabSingleton<Player>.instance.m_playerProfile.clearAllTroops();
		PrefabSingleton<Player>.instance.m_playerProfile.addTroop(PrefabSingleton<Player>.instance.m_playerProfile.race == (int)Player.eRaceType.Alterian ? 
		                                                          "A_Raider_unit" : "T_Space_marine_unit" , 3,1);
		PrefabSingleton<Player>.instance.initTroops();
		
		Singleton<GameController>.instance.goToHomeBase();
	}
	
	public void onHeroStartRockets()
	{
		if(isInTutorialMode() && m_currentStoryInfo.Count > 0 && 
		   GetCurrentStory().StoryType == "Story" && GetCurrentStory().splitFlag("TYPE")[1] == "HeroRocketStart")
		{
			m_addStories.Add(GetCurrentStory());
		}
	}

	void HeroArriveOnFlyer()
	{

	}

	protected List<GameData.StoryInfo> collectStoryEventType(string type)
	{
		return m_currentStoryInfo.Where(si => si.StoryType == "Story" 
		                                && si.splitFlag("TYPE")[1] == type).ToList<GameData.StoryInfo>();
	}

	#region fade effect

	/// <summary>
	/// Eases the playlist volume toward the target, covering a lerpFactor × deltaTime share of the
	/// remaining gap each frame. Example: a factor of 3 at 60 fps moves 5% of the gap per frame. It
	/// snaps to the target once Mathf.Approximately holds.
	/// </summary>
	IEnumerator fadePlaylistMasterVolumeTo(float targetVolume, float lerpFactor)
	{
		while(MasterAudio.PlaylistMasterVolume != targetVolume)
		{
			MasterAudio.PlaylistMasterVolume = Mathf.Lerp(MasterAudio.PlaylistMasterVolume, targetVolume, lerpFactor * Time.deltaTime);

			if(Mathf.Approximately(MasterAudio.PlaylistMasterVolume, targetVolume))
			{
				MasterAudio.PlaylistMasterVolume = targetVolume;
				break;
			}

			yield return new WaitForEndOfFrame();
		}
	}

	#endregion

	/// <summary>
	/// Temporary object that plays the crash intro. The ship's own camera is deactivated, but each
	/// Update copies that camera's animated position and field of view onto the playfield camera.
	/// When the clip ends, the phase advances and the object destroys itself.
	/// </summary>
	public class IntroCrashPlayer : MonoBehaviour
	{
		/// <summary>
		/// False only while a crash animation is playing.
		/// </summary>
		public static bool m_played = true;
		Camera m_crashCam;

		void onEndCrashAnim()
		{
				StoryControllerCallables.ManualNextStory();

				BasicSingleton<PlayfieldCameraController>.instance.setWorldPosition();

				BasicSingleton<PlayfieldCameraController>.instance.userControlEnabled = true;
				
				m_played = true;
				Destroy(gameObject);
		}

		void Update()
		{
			if(m_crashCam != null)
			{
				BasicSingleton<PlayfieldCameraController>.instance.transform.position = m_crashCam.transform.position;
				BasicSingleton<PlayfieldCameraController>.instance.getCamera().fieldOfView = m_crashCam.fieldOfView;
			}
		}

		public void start()
		{
			m_played = false;
			BasicSingleton<PlayfieldCameraController>.instance.userControlEnabled = false;

			GameObject crashShip = Resources.Load<GameObject>("Prefabs/Mining_ship/mining_ship_intro_secondphase");
			if(crashShip != null)
			{
				crashShip = Instantiate(crashShip);
				
				if(crashShip != null)
				{
					crashShip.transform.SetParent(BasicSingleton<CWTerrain>.instance.transform);
					Animation anim = crashShip.GetComponent<Animation>();
					m_crashCam = crashShip.GetComponentInChildren<Camera>();
					if(m_crashCam != null)
					{
						m_crashCam.gameObject.SetActive(false);
					}
					AnimationClip clip = anim.GetClip("crash");

					// The end handler is timed to the clip length rather than to an animation
					// event.
					Invoke("onEndCrashAnim", clip.length);
					anim.Play("crash");
				}
			}
		}
	}

	/// <summary>
	/// Reflection targets named in story data. Parameterless public static methods serve Call
	/// flags, and string-to-string methods serve dialog fill keys. Renaming any of them breaks
	/// entries that refer to them by name.
	/// </summary>
	public static class StoryControllerCallables
	{
		/// <summary>
		/// Static and never reset here, so the crash cinema can start at most once per run.
		/// </summary>
		static bool m_crashCinemaStarted = false;

		static void SetBuildingState(BuildingController.StateID state)
		{
			BuildingController[] buildCtrs = GameObject.FindObjectsOfType<BuildingController>();
			
			foreach(var buildCtr in buildCtrs)
			{
				buildCtr.SetState(state);
			}
		}
		
		/// <summary>
		/// Stamps the current Unix time as the profile's last invasion.
		/// </summary>
		public static void onRadarLvl1()
		{
			PrefabSingleton<Player>.instance.m_playerProfile.lastInvasion = TimeUtil.UtcNowInUnix();
		}
		
		
		/// <summary>
		/// For each building, takes the first Animation found in its children and plays the named
		/// clip if that Animation has it. All is used only to visit every animation.
		/// </summary>
		static void PlayAnim(string animname)
		{
			Building[] buildingList = GameObject.FindObjectsOfType<Building>();
			
			// extract animation
			buildingList
			.Select(b => b.GetComponentInChildren<Animation>())
				.Where(anim => anim != null)
					.Where(anim => anim[animname] != null)
				.All(anim => 
				     {
				anim.Play(animname);
				return true;
			});
			
		}

		public static void onCrashCinemaStart()
		{
			if(!m_crashCinemaStarted)
			{
				GameObject crashShip = GameObject.Find("mining_ship_intro_thirdphase");
				if(crashShip != null)
				{
					crashShip.SetActive(false);
				}
				m_crashCinemaStarted = true;

				GameObject introPlayerGO = new GameObject("Crash Intro Player");
				introPlayerGO.AddComponent<IntroCrashPlayer>();
				IntroCrashPlayer player = introPlayerGO.GetComponent<IntroCrashPlayer>();
				player.start();
			}
		}

		/// <summary>
		/// The phase advances here only when no carrier could be told to leave. Otherwise it is
		/// marked off-scene only in the no-carrier case.
		/// </summary>
		public static void onHeroLeave()
		{
			bool found = false;

			GameObject heroCarrierGO = Singleton<StoryController>.instance.heroCarrier;
			if(heroCarrierGO)
			{
				HeroCarrier sc = heroCarrierGO.GetComponent<HeroCarrier>();
				if(sc)
				{
					sc.on_leave();
					found = true;
				}
			}

			if(!found)
			{
				Singleton<StoryController>.instance.heroCarrierOnScene = false;
				ManualNextStory();
			}
		}

		/// <summary>
		/// Starts the intro with a full fade, the Support and Economy build categories disabled,
		/// every building frozen, and the lights-off animation.
		/// </summary>
		public static void onIntroStart()
		{
			PrefabSingleton<ScreenFader>.instance.setFade(1.0f);

			// disable economy screen
			(GUIController.instance.getScreenByType(ScreenType.economy) as BuildScreen).setDisabledCategories(new List<eBuildCategory>{eBuildCategory.Support, eBuildCategory.Economy});

			SetBuildingState(BuildingController.StateID.Freezed);
			PlayAnim("lights_off");
		}
		
		/// <summary>
		/// All categories are cleared before the tab switch so that Support is selectable. Then
		/// Economy, Defense and Mine are disabled again.
		/// </summary>
		public static void onBuild2ndPad()
		{
			var buildScreen = GUIController.instance.getScreenByType(ScreenType.economy) as BuildScreen;
			buildScreen.setDisabledCategories(new List<eBuildCategory>());
			buildScreen.switchTab(eBuildCategory.Support.ToString());
			buildScreen.setDisabledCategories(new List<eBuildCategory>{eBuildCategory.Economy, eBuildCategory.Defense, eBuildCategory.Mine});
		}
		
		
		/// <summary>
		/// Undoes onIntroStart's building freeze and lights, and plays the power-up sound.
		/// </summary>
		public static void onIntroEnd()
		{
			SetBuildingState(BuildingController.StateID.Idle);
			PlayAnim("lights_on");				
			MasterAudio.PlaySound3DFollowTransform("Story/Power_Up", null);
		}
		
		public static void onSetMarkerDragonfire2()
		{
			// Picks a T_Dragonfire other than the first marked one; stays null if there is none.
			Singleton<StoryController>.instance.m_DragonFireToAttack2 = BasicSingleton<Playfield>.instance.buildings.Find(x => x.typeName == "T_Dragonfire" && x != Singleton<StoryController>.instance.m_DragonFireToAttack);

			if(Singleton<StoryController>.instance.m_DragonFireToAttack != null)
			{	// rename to avoid infinite loop with 2nd dragonfire in button filter
				UIElementModifier uim = Singleton<StoryController>.instance.m_DragonFireToAttack.GetComponent<UIElementModifier>();
				if(uim != null)
				{
					uim.id = "no longer needed";
				}
			}

			if(Singleton<StoryController>.instance.m_DragonFireToAttack2)
			{
				Singleton<StoryController>.instance._storyArrowHandler.placeArrowToBuilding(Singleton<StoryController>.instance.m_DragonFireToAttack2);
			}
		}
		
		public static void onSetMarkerPlasmaCannon()
		{
			// FindLast picks the last plasma cannon in the buildings list.
			Singleton<StoryController>.instance.m_PlasmaCannonToAttack = BasicSingleton<Playfield>.instance.buildings.FindLast(x => x.typeName == "A_Plasma_cannon");
			
			Singleton<StoryController>.instance._storyArrowHandler.placeArrowToBuilding(Singleton<StoryController>.instance.m_PlasmaCannonToAttack);
		}
		
		/// <summary>
		/// Marks the carrier as on scene and flies in a new one. If the prefab or its HeroCarrier
		/// component is missing, the phase advances at once so the tutorial does not stall.
		/// </summary>
		public static void onHeroArrives()
		{
			bool found = false;
			Singleton<StoryController>.instance.heroCarrierOnScene = true;
			GameObject carrierPrefab = Resources.Load<GameObject>("Prefabs/Flyer/Flyer_Hero");
			
			if(carrierPrefab)
			{
				GameObject carrierInstance = GameObject.Instantiate(carrierPrefab);
				if(carrierInstance)
				{
					HeroCarrier hc = carrierInstance.GetComponent<HeroCarrier>();
					if(hc)
					{
						hc.on_arrive();
						found = true;
					} else 
						GameObject.Destroy(carrierInstance);
				}
			}

			if(!found)
			{
				ManualNextStory();
			}
		}
		
		public static void onHighlightLandingPad()
		{
			// The arrow goes to the last building whose type name contains Landing_pad.
			Building build = BasicSingleton<Playfield>.instance.buildings.FindLast(x => x.typeName.Contains("Landing_pad"));
			
			Singleton<StoryController>.instance._storyArrowHandler.placeArrowToBuilding(build);
		}
		
		public static void onHighlightDropzone()
		{
			// The Drop flag's number selects a fixed arrow position: 1 and 2 share one, 3 and 4
			// have their own. Any other number places no arrow.
			int target = int.Parse(Singleton<StoryController>.instance.GetCurrentStory().splitFlag("Drop")[1]);

			switch(target)
			{
			case 1 : case 2:
				Singleton<StoryController>.instance._storyArrowHandler.placeArrowToPos("HighlightDropzone12", new Vector2(-17.0f, -31.0f));
				break;
			case 3:
				Singleton<StoryController>.instance._storyArrowHandler.placeArrowToPos("HighlightDropzone3", new Vector2(43.0f, 9.0f));
				break;
			case 4:
				Singleton<StoryController>.instance._storyArrowHandler.placeArrowToPos("HighlightDropzone4", new Vector2(-21.0f ,-39.0f));
				break;
			}
		}
		
		public static void onEnterName()
		{
			GUIController.instance.showScreen(ScreenType.tutorialNameInputDialog);
			
		}
		
		public static void onRaceChoose()
		{
			GUIController.instance.showScreen(ScreenType.tutorialRaceSelect);
		}
		
		/// <summary>
		/// Advancing from the last phase reaches the tutorial-ended branch of setTutorialPhase.
		/// </summary>
		public static void ManualNextStory()
		{
			Singleton<StoryController>.instance.setTutorialPhase(
				PrefabSingleton<Player>.instance.m_playerProfile.tutorialPhase + 1);
		}
		
		public static void onNewHomebaseLoaded()
		{
		}

		// HIGHLIGHTING
		public static void onHighlightForSeismic()
		{
			Singleton<StoryController>.instance._storyArrowHandler.placeArrowToPos("HighlightForSeismic", new Vector2(-35.0f ,14.0f));
		}
		
		// BASE ATTACK STUFF
		
		public static void onGUIBack()
		{
			BasicSingleton<PlayfieldPlayerController>.instance.mode = PlayfieldPlayerController.Mode.Editor;
			BasicSingleton<Playfield>.instance.invalidate();
			BasicSingleton<PlayfieldPlayerController>.instance.prepare();

			if(MasterAudio.OnlyPlaylistController != null)
			{
				if(!MasterAudio.OnlyPlaylistController.HasPlaylist || 
				   MasterAudio.OnlyPlaylistController.PlaylistName != "Homebase")
					DelayBetweenSongs.StartPlaylistDelayed("Homebase", 5.0f);
			}
		}
		
		public static void NoDropzone()
		{
			BasicSingleton<Playfield>.instance.setDropzoneVisible(false, -1);		
		}
		
		public static void ShowDropzone()
		{
			BasicSingleton<Playfield>.instance.setDropzoneVisible(true, -1);		
			onHighlightDropzone();
		}
		
		/// <summary>
		/// Dropzone 0 is shown and dropzone 1 hidden; LeftDropzone below does the reverse.
		/// </summary>
		public static void RightDropzone()
		{
			BasicSingleton<Playfield>.instance.setDropzoneVisible(true, 0);		
			BasicSingleton<Playfield>.instance.setDropzoneVisible(false, 1);		
			onHighlightDropzone();
		}
		
		public static void LeftDropzone()
		{
			BasicSingleton<Playfield>.instance.setDropzoneVisible(false, 0);		
			BasicSingleton<Playfield>.instance.setDropzoneVisible(true, 1);		
			onHighlightDropzone();
		}

		/// <summary>
		/// Uses the active HQ. Reaching level 3 spawns the hero before the upgrade dialog opens.
		/// Nothing happens if there is no HQ.
		/// </summary>
		public static void onHqLvlUp()
		{
			Building hq = BasicSingleton<Playfield>.instance.getActiveBuildings().Find(x => x != null && x.m_specialBuildingType == Building.eSpecialBuildingType.Hq);

			if(hq == null)
				return;

			if(hq.m_level == 3)
				BasicSingleton<Playfield>.instance.spawnHero();

			BuildingUpgradeDialog dialog = GUIController.instance.showScreen(ScreenType.hqUpgradedDialog) as BuildingUpgradeDialog;
			if(dialog != null)
				dialog.create(BuildingUpgradeDialog.Mode.HQUpgraded, hq);
		}

		/// <summary>
		/// Closes building menus, locks the camera on a fixed transition, switches the playfield to
		/// combat and replaces all screens with the base-attacked screen.
		/// </summary>
		public static void onPlayerAttacked()
		{
			WeaponController[] sources = GameObject.FindObjectsOfType<WeaponController>();
			foreach(var source in sources)
			{   // close menu
				source.m_stateMachine.changeState(WeaponController.StateID.Idle);
			}
			BasicSingleton<PlayfieldPlayerController>.instance.dropSelectedBuilding(false);
			
			BasicSingleton<PlayfieldCameraController>.instance.playTransition(new Vector2(-10.0f, -5.5f), 10.93f, 1.0f);
			BasicSingleton<PlayfieldCameraController>.instance.userControlEnabled = false;
			
			BasicSingleton<PlayfieldPlayerController>.instance.mode = PlayfieldPlayerController.Mode.Combat;
			BasicSingleton<Playfield>.instance.invalidate();
			BasicSingleton<PlayfieldPlayerController>.instance.prepare();

			GUIController.instance.hideAllScreens();
			GUIController.instance.showScreen(ScreenType.tutorialBaseAttacked);
		}
		
		public static string fillHeroName(string str)
		{
			// Fill function for dialog text: {0} becomes the profile name, and literal braces must
			// be doubled or string.Format throws.
			return string.Format(str, PrefabSingleton<Player>.instance.m_playerProfile.name);
		}
		
		
		public static void onSetDragonfire()
		{
			// Takes the first T_Dragonfire; onAttackPlanet1 then points the arrow at it.
			Singleton<StoryController>.instance.m_DragonFireToAttack  = BasicSingleton<Playfield>.instance.buildings.Find(x => x.typeName == "T_Dragonfire");
		}
		
		public static void onAttackPlanet1()
		{
			Singleton<StoryController>.instance._storyArrowHandler.placeArrowToBuilding(Singleton<StoryController>.instance.m_DragonFireToAttack);
		}
		
		/// <summary>
		/// Re-enables every build category that the intro steps disabled.
		/// </summary>
		public static void onEndTutorial()
		{
			(GUIController.instance.getScreenByType(ScreenType.economy) as BuildScreen).setDisabledCategories(new List<eBuildCategory>());
		}
		
		public static void onRemoveUnits()
		{
			PrefabSingleton<Player>.instance.ClearTroops(Player.troopsEnum.NONE);
		}
		
		public static void onRemoveUnits2()
		{
			PrefabSingleton<Player>.instance.ClearTroops(Player.troopsEnum.NONE);
		}
	};

	/// <summary>
	/// Auto-deploy settings that initTroops attaches to scripted troops, for example position
	/// (-4,-21) with Time 3.0.
	/// </summary>
	public class AutoDeployParams
	{
		public Vector2 Pos;
		public float Time;
	}

}
