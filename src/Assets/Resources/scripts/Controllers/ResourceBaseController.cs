using System.Collections.Generic;
using System.Linq;
using LitJson;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

[System.Serializable]
[PrefabAttribute("managers/CWResourceBaseController", true, "Controllers")]
public class ResourceBaseController : PrefabSingleton<ResourceBaseController>
{
	public enum StateID
	{
		None,
		Init,
		Intro,
		StartManage,
	}

	[Tooltip("buildingLayoutId")]
	public int m_debugResourceBaseId = 1;
	private const int m_maxResourceBaseLevel = 60; //No base layout file can specify above this level.
	public int m_debugResourceBaseLevel = 1;
	public int m_debugResourceBaseDynamicPointer = 0;
	public bool m_debugVerboseLogs = false;
	public bool m_debugActualBase = false;

	[Header("Buttons")]
	public bool m_debugFillInspectorFromActivePlanet = false;
	public bool m_debugStartUpgradeNow = false;

	private StateMachine<StateID> m_stateMachine = null;

	public StateID state
	{
		get { return m_stateMachine == null ? StateID.None : m_stateMachine.currentState; }
	}

	private void Awake()
	{
		initStateMachine();
	}

	private void Update()
	{
		if (m_debugFillInspectorFromActivePlanet)
		{
			m_debugFillInspectorFromActivePlanet = false;
			var planetData = Singleton<GameController>.instance.activePlanet.data;
			m_debugResourceBaseId = (int) planetData.buildingLayoutId;
			m_debugResourceBaseLevel = planetData.planetLevel;
			m_debugResourceBaseDynamicPointer = planetData.resourceBaseCounter;
			if (m_debugVerboseLogs)
			{
				Debug.LogFormat("Inspector data updated according to active planet: {0}, {1}, {2}",
					Singleton<GameController>.instance.activePlanet.planetName,
					Singleton<GameController>.instance.activePlanet.getFriendlyName(false),
					Singleton<GameController>.instance.activePlanet.getLocalizedPlanetName());
			}
		}

		if (m_debugStartUpgradeNow)
		{
			m_debugStartUpgradeNow = false;
			var planetData = m_debugActualBase
				? Singleton<GameController>.instance.activePlanet.data
				: new PlanetData()
				{
					buildingLayoutId = (uint) m_debugResourceBaseId,
					planetLevel = (sbyte) m_debugResourceBaseLevel,
					resourceBaseCounter = (byte) m_debugResourceBaseDynamicPointer,
				};
			bool success = upgradeBase(planetData);
			m_debugResourceBaseId = (int) planetData.buildingLayoutId;
			m_debugResourceBaseLevel = planetData.planetLevel;
			m_debugResourceBaseDynamicPointer = planetData.resourceBaseCounter;
			if (m_debugVerboseLogs)
			{
				Debug.LogFormat("Resource upgrade {0} Inspector values are updated.",
					success ? "finished successfully." : "failed!");
			}
		}
	}

	private class UpgradeCommand
	{
		public string m_baseTypeName;
		public int m_ordinal = -1;
		public int m_directUpgradePreviousLevel;
		public int m_directUpgradeLevel;
		public int m_dynamicUpgradesCount;
		public int m_newBuildingsCount;
		public int m_newBuildingsLevel;
		public int m_dynamicUpgradeOrdinal = -1;
		public bool m_skipped;
		public bool m_done;
		public bool m_mine; //Special handling for resource buildings.
		public bool m_dynamic;
		public bool m_singleNewDeploy; //This will be false if the old or new Level have the "-" skip marker.
	}

	private bool loadUpgradeCommands(PlanetData planetData, Player.eRaceType targetRace, out List<UpgradeCommand> commandList, out int nextLevel)
	{
		commandList = new List<UpgradeCommand>();

		Dictionary<string, int> dynamicOrdinalCounter = new Dictionary<string, int>();
		nextLevel = planetData.planetLevel + 1;
		string buildingFilePath = string.Format("SheetCache/ResourceBases/{0}", planetData.buildingLayoutId);
		JsonData[] jsonHeaderData = null;
		try
		{
			TextAsset buildingLayoutFile = Resources.Load<TextAsset>(buildingFilePath);
			jsonHeaderData = JsonMapper.ToObject<JsonData[]>(buildingLayoutFile.text);
		}
		catch
		{
			Debug.LogErrorFormat("ResourceBase: Error parsing {0}", buildingFilePath);
			return false;
		}

		nextLevel = Mathf.Min(nextLevel, m_maxResourceBaseLevel);
		int dynamicOrdinal = 0;

		for (int k = 0; k < jsonHeaderData.Length; k++)
		{
			JsonData jdh = jsonHeaderData[k];
			string baseTypeNameBeforeRaceConversion = null;
			if (jdh.Keys.Contains("Level"))
			{
				baseTypeNameBeforeRaceConversion = jdh["Level"].ToString();
			}

			if (baseTypeNameBeforeRaceConversion == null)
			{
				continue;
			}

			//Handle building type conversion at this point (otherwise, always prepare to get false negative when searching the playfield in a later step).
			var baseTypeName = Singleton<GameData>.instance.convertTypeRace(baseTypeNameBeforeRaceConversion, targetRace);

			if (!dynamicOrdinalCounter.ContainsKey(baseTypeName))
			{
				dynamicOrdinalCounter[baseTypeName] = 0;
			}
			var typeDynamicOrdinal = dynamicOrdinalCounter[baseTypeName];

			//At this point we're ready to dissect the command data for each type.
			UpgradeCommand command = null;

			string resultStr = jdh.Keys.Contains(nextLevel.ToString()) ? jdh[nextLevel.ToString()].ToString() : null;
			int resultInt = -1;
			if (!string.IsNullOrEmpty(resultStr) && int.TryParse(resultStr, out resultInt))
			{
				//Yes, this planet does have an entry for this type.
				command = new UpgradeCommand();

				command.m_baseTypeName = baseTypeName;
				command.m_ordinal = typeDynamicOrdinal;

				command.m_directUpgradeLevel = resultInt;
			}
			
			//Check if direct upgrades are disabled due to "-".
			bool directSkipped = (!string.IsNullOrEmpty(resultStr) && resultStr.StartsWith("-"));

			//Check if there's a direct upgrade instruction we should scan back to - starting at the planet level, then going down, trying to find an existing entry.
			//* at the next level makes the scan start at the next level itself.
			int startScanFrom = nextLevel - 1;
			if (!string.IsNullOrEmpty(resultStr) && resultStr.StartsWith("*"))
			{
				startScanFrom = nextLevel;
			}
			for (; startScanFrom >= 1; startScanFrom--) //This is an intentional clean break - not a messy loop.
			{
				if (!jdh.Keys.Contains(startScanFrom.ToString()))
				{
					continue;
				}
				resultStr = jdh[startScanFrom.ToString()].ToString();
				if (resultStr.StartsWith("-"))
				{
					continue; //This level of this type was skipped, go back one step.
				}
				if (command != null)
				{
					//There's entry for this base type, at this level. Check if it's a direct upgrade.
					if (int.TryParse(resultStr, out resultInt))
					{
						command.m_directUpgradePreviousLevel = resultInt;
					}
				}
				else
				{
					//We don't have an entry for this type at the actual level, scanning down since we have a "*" marker.
					if (!resultStr.StartsWith("*"))
					{
						continue; //This type is not handled at this level, go to a lower level.
					}
					//Found a "*", and we don't have an entry for this type at the actual level. Now we should determine if there's direct upgrade/new buildings.

					command = new UpgradeCommand();
					command.m_baseTypeName = baseTypeName;
					command.m_ordinal = typeDynamicOrdinal;

					command.m_dynamic = true;
					command.m_dynamicUpgradeOrdinal = dynamicOrdinal;
					command.m_skipped = directSkipped;

					resultStr = resultStr.Substring(1);
					var splitChars = new char[] {'u', 'n'};
					string processedInt = string.Empty;
					//Generalized parsing for dynamic instructions: entries should always be a series of "[number][letter operator]", eg. "1u,2n,1n3".
					string[] dynamicInstructions = resultStr.Split(',');
					foreach (var dynInstruction in dynamicInstructions)
					{
						if (dynInstruction.Length < 2)
						{
							continue;
						}

						int splitPosition = dynInstruction.IndexOfAny(splitChars);
						if (splitPosition <= 0)
						{
							continue;
						}

						processedInt = dynInstruction.Substring(0, splitPosition);
						if (!int.TryParse(processedInt, out resultInt))
						{
							continue;
						}

						switch (dynInstruction[splitPosition])
						{
							case 'u':
								command.m_dynamicUpgradesCount = resultInt;
								break;
							case 'n':
								command.m_newBuildingsCount = resultInt;
								//We can optionally specify a level for the new buildings.
								if (dynInstruction.Length > splitPosition + 1)
								{
									processedInt = dynInstruction.Substring(splitPosition + 1);
									//If this fails, command.m_newBuildingsLevel keeps its current value (for mines it is set from an existing mine later).
									if (int.TryParse(processedInt, out resultInt))
									{
										command.m_newBuildingsLevel = resultInt;
									}
								}
								break;
						}

						dynamicOrdinal++;
					}
				}
				break; //Aaaaand we're done here. This break will jump out of the level scan loop.
			}

			//If instructions permit, we upgrade one existing building, one upgrade and done.
			//Strictly applies to buildings with one instance per layout file!!!
			//In case of mines upgrade is made at once for every mine in the next general step.
			if (command != null && command.m_directUpgradeLevel != 0 && command.m_directUpgradePreviousLevel == 0)
			{
				command.m_newBuildingsCount = 1;
				command.m_newBuildingsLevel = command.m_directUpgradeLevel;
				command.m_directUpgradeLevel = 0;
				command.m_singleNewDeploy = true;
			}

			//We're done with interpreting the dynamic instruction, so store it.
			if (command != null)
			{
				commandList.Add(command);
			}
		}

		//Debug/testing/whatever.
		if (m_debugVerboseLogs)
		{
			string commandListStr = commandList.Count == 0 ? "NOTHING" :
				commandList.Select(x => x.m_baseTypeName).Aggregate((i, j) => i + ", " + j);
			Debug.LogFormat("Resource base command list parsed successfully: For the next level {0}, there are {1} total entries: {2}", nextLevel, commandList.Count, commandListStr);
		}

		return true;
	}

	public bool upgradeBase(PlanetData planetData)
	{
		if (planetData == null)
		{
			if (m_debugVerboseLogs)
			{
				Debug.LogErrorFormat("PlanetData is null!");
			}
			return false;
		}

		//Race handling to make sure our layout files stay race-agnostic.
		var targetRace = (Player.eRaceType) PrefabSingleton<Player>.instance.m_playerProfile.race;
		switchExistingBaseRace(targetRace);

		//The primary exhaustive-eliminator goes here.
		int newLevel = 0;
		List<UpgradeCommand> commandList;
		bool success = loadUpgradeCommands(planetData, targetRace, out commandList, out newLevel);
		if (!success)
		{
			if (m_debugVerboseLogs)
			{
				Debug.LogErrorFormat("Building Layout ID {0} is not valid! Aborting.", planetData.buildingLayoutId);
			}
			return false;
		}

		//Prepare two collections: a list of dynamic instructions that need to be
		//  randomly chosen from; and dictionary holding references to instructions
		//  for all mines on the planet.
		var dynamics = new List<UpgradeCommand>();
		var minesDict = new Dictionary<string, UpgradeCommand>();

		//Enumerate the full command list and for the first time, do some interpretation with peek (and errr, alteration).
		foreach (var command in commandList)
		{
			//We need to know if the instruction is related to mines. I'll store deferred commands and handode at the end.
			var baseOrResPrefab = Singleton<CWFactory>.instance.getPrefab(command.m_baseTypeName);
			if (baseOrResPrefab != null)
			{
				Building buildingpPrefab = baseOrResPrefab.GetComponent<Building>();
				if (buildingpPrefab &&  buildingpPrefab.m_specialBuildingType == Building.eSpecialBuildingType.Mine)
				{
					command.m_mine = true;
					if (!command.m_singleNewDeploy)
					{
						if (minesDict.ContainsKey(command.m_baseTypeName))
						{
							//This mine has already been accounted for, so skip it.
							command.m_done = true;
						}
						else
						{
							//Store instruction and mark command.
							minesDict[command.m_baseTypeName] = command;
						}
					}
				}
			}

			if (command.m_dynamic)
			{
				if (!command.m_done)
				{
					dynamics.Add(command);
				}
			}
			else
			{
				if(command.m_mine || command.m_singleNewDeploy)
					continue;

				//Apply direct updates right away.
				var planetBuildings = BasicSingleton<Playfield>.instance.buildings;
				foreach (var tBuilding in planetBuildings)
				{
					if (tBuilding.typeName == command.m_baseTypeName &&
					    tBuilding.m_level == command.m_directUpgradePreviousLevel)
					{
						if (m_debugVerboseLogs)
						{
							Debug.LogFormat("Applying direct update to {0} from level {1} to {2}.",
								command.m_baseTypeName, command.m_directUpgradePreviousLevel, command.m_directUpgradeLevel);
						}
						BasicSingleton<Playfield>.instance.buildingLevelUp(tBuilding, command.m_directUpgradeLevel, true);
						command.m_done = true;
						break;
					}
				}

			}
		}

		//Special handling for mine instructions. Direct upgrades only; dynamic instructions and new deploys are intentionally skipped.
		foreach (var pair in minesDict)
		{
			var command = pair.Value;

			//We just want non-dynamic instructions for direct upgrades.
			if (command.m_dynamic || command.m_singleNewDeploy)
			{
				continue;
			}

			if (m_debugVerboseLogs)
			{
				Debug.LogFormat("Upgrading all {0} mines to level {1}.", command.m_baseTypeName, command.m_directUpgradeLevel);
			}
			BasicSingleton<Playfield>.instance.minesLevelUp(command.m_baseTypeName, command.m_directUpgradeLevel, true);
			command.m_done = true;
		}

		int resourceBaseCounter = planetData.resourceBaseCounter;
		//Process one dynamic instruction, maintaining the formula for determining index on each invocation.
		for (int m = 0; m < dynamics.Count; m++)
		{
			resourceBaseCounter = (planetData.resourceBaseCounter + m) % dynamics.Count;

			var command = dynamics[resourceBaseCounter];

			if (command.m_done || command.m_skipped)
				continue;

			//Actual upgrades. We upgrade a random candidate of same type and lowest level for each instance.
			while (command.m_dynamicUpgradesCount > 0)
			{
				if (command.m_mine)
				{
					if (m_debugVerboseLogs)
					{
						Debug.LogFormat("Upgrading {0} mines to next level.", command.m_baseTypeName);
					}
					BasicSingleton<Playfield>.instance.minesLevelUp(command.m_baseTypeName, -1, true);
				}
				else
				{
					var planetBuildings = BasicSingleton<Playfield>.instance.buildings;
					var candidates = planetBuildings.FindAll(x => x.typeName == command.m_baseTypeName);

					//There could - and probably will - be several buildings to upgrade. All at
					//lowest level need to be upgraded at some point before comming back again to this.

					int lowestLevel = int.MaxValue;
					foreach (var building in candidates)
					{
						lowestLevel = Mathf.Min(building.m_level, lowestLevel);
					}
					candidates = candidates.FindAll(x => x.m_level == lowestLevel);

					if (candidates.Count == 0)
					{
						if (m_debugVerboseLogs)
						{
							Debug.LogWarningFormat("Wanted to upgrade {0}, but there are no such buildings!", command.m_baseTypeName);
						}
					}
					else
					{
						//Roll to upgrade a random building, by level one step.
						var random = Random.Range(0, candidates.Count);
						if (m_debugVerboseLogs)
						{
							Debug.LogFormat("Upgrading {0}, the random {1}. candidate of {2} possible.", command.m_baseTypeName, random + 1, candidates.Count);
						}

						BasicSingleton<Playfield>.instance.buildingLevelUp(candidates[random], null, true);
					}
				}
				command.m_dynamicUpgradesCount--;
			}

			//Actual new deploys. Mines calculate level like they were upgraded to.
			while (command.m_newBuildingsCount > 0)
			{
				if (command.m_mine)
				{
					//New mines take the level of an existing mine of the same type.
					var planetBuildings = BasicSingleton<Playfield>.instance.buildings;
					var mine = planetBuildings.Find(x => x.typeName == command.m_baseTypeName);

					if (mine != null)
					{
						command.m_newBuildingsLevel = mine.m_level;
					}
					//If no mine was found (because playfield didn't have one), skip this assignment and keep the current newBuildingsLevel.
				}

				if (m_debugVerboseLogs)
				{
					Debug.LogFormat("Deploying new dynamic {0}, level {1}", command.m_baseTypeName, command.m_newBuildingsLevel);
				}

				var newBuilding = BasicSingleton<Playfield>.instance.build(command.m_baseTypeName, command.m_newBuildingsLevel);
				if (newBuilding != null)
				{
					BasicSingleton<Playfield>.instance.ReallyStartBuild(false, command.m_newBuildingsLevel, newBuilding);
				}

				command.m_newBuildingsCount--;
			}

			command.m_done = true;
			break; //One instruction handled - go out and save.
		}

		//Special handling for new deploys entered as direct upgrades with no existing building.
		foreach (var command in commandList)
		{
			if (command.m_singleNewDeploy && !command.m_dynamic && !command.m_done )
			{
				//New mines take the level of an existing mine of the same type.
				if (command.m_mine)
				{
					var planetBuildings = BasicSingleton<Playfield>.instance.buildings;
					var mine = planetBuildings.Find(x => x.typeName == command.m_baseTypeName);

					if (mine != null)
					{
						command.m_newBuildingsLevel = mine.m_level;
					}
					//If no mine was found (because playfield didn't have one), skip this assignment and keep the current newBuildingsLevel.
				}

				if (m_debugVerboseLogs)
				{
					Debug.LogFormat("Deploying new direct {0}, level {1}", command.m_baseTypeName, command.m_newBuildingsLevel);
				}

				var newBuilding = BasicSingleton<Playfield>.instance.build(command.m_baseTypeName, command.m_newBuildingsLevel);
				if (newBuilding != null)
				{
					BasicSingleton<Playfield>.instance.ReallyStartBuild(false, command.m_newBuildingsLevel, newBuilding);
				}
			}
		}

		//Update and done.
		planetData.planetLevel = (sbyte) newLevel;
		//The purpose of processing dynamic upgrades (which are really upgrades based on a random function) in this custom algo: they will always be different on each invocation.
		planetData.resourceBaseCounter = (byte) (resourceBaseCounter + 1);
		BasicSingleton<Playfield>.instance.clearSelectedBuilding();

		return true;
	}

	private string switchExistingBaseRace(Player.eRaceType newRace)
	{
		string newRaceStr = newRace.ToString();
		List<Building> buildingsToReplace = BasicSingleton<Playfield>.instance.buildings;
		if (buildingsToReplace.Count == 0)
		{
			if (m_debugVerboseLogs)
			{
				Debug.LogWarningFormat("Swithing races, but no buildings to replace.");
			}
			return null;
		}

		List<Building> buildingList = new List<Building>();
		buildingList.AddRange(buildingsToReplace);

		foreach (var building in buildingList)
		{
			var newBuildingType = Singleton<GameData>.instance.convertTypeRace(building.typeName, newRace);
			if (newBuildingType != building.typeName)
			{
				if (m_debugVerboseLogs)
				{
					Debug.LogFormat("Switching building race: {0} to {1}.", building.typeName, newBuildingType);
				}
				BasicSingleton<Playfield>.instance.switchBuilding(building, newBuildingType, building.m_level);
			}
		}
		return newRaceStr;
	}

	private void initStateMachine()
	{
		if (m_stateMachine == null)
		{
			m_stateMachine = new StateMachine<StateID>();

			m_stateMachine.addState(StateID.None, onEnterNone);
			m_stateMachine.addState(StateID.Init, onEnterInit, onUpdateInit, onLeaveInit);
			m_stateMachine.addState(StateID.Intro, onEnterIntro, onUpdateIntro, onLeaveIntro);
			m_stateMachine.addState(StateID.StartManage, onEnterStartManage, onUpdateStartManage, onLeaveStartManage);
		}

		m_stateMachine.changeState(StateID.None);
	}

	//==========================================================================
	// State Event Methods
	//==========================================================================
	#region StateMachine

	private void onEnterNone()
	{
	}

	private void onEnterInit()
	{
	}

	private void onUpdateInit()
	{
	}

	private void onLeaveInit()
	{
	}

	private void onEnterIntro()
	{
	}

	private void onUpdateIntro()
	{
	}

	private void onLeaveIntro()
	{
	}

	private void onEnterStartBattle()
	{
	}

	private void onUpdateStartBattle()
	{
	}

	private void onLeaveStartBattle()
	{
	}

	private void onEnterStartManage()
	{
	}

	private void onUpdateStartManage()
	{
	}

	private void onLeaveStartManage()
	{
	}

	#endregion
	//==========================================================================
	// Public Methods
	//==========================================================================
	public void startManage()
	{
		initStateMachine();

		m_stateMachine.changeState(StateID.Init);
	}
}
