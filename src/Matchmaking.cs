/*
 * Matchmaking assigns an opponent to each planet and records it in the galaxy's enemy list. Init
 * loads layout files from two Resources folders into per-resource-type lists, then fires the
 * MatchmakingInited trigger so any deferred HQ level-ups can run. GeneratePlanetWithOpponent asks
 * Playfab leaderboard matchmaking for resource bases and PC planets, and falls back to a scavenger
 * (NPC) layout when no player is returned or the planet is of another type. NPC layouts are picked
 * by position in the None list, using the player profile's npcPos plus a shuffled offset queue.
 * onHqLevelUp moves npcPos forward as the HQ grows.
 */
using UnityEngine;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using Amazon.DynamoDBv2;
using System;
using Amazon.DynamoDBv2.Model;
using LitJson;

public class Matchmaking : MonoBehaviour
{
    /// <summary>
    /// EXPLORATION lets getScavResourceBase shift the NPC pick forward by up to m_mmAdvance;
    /// INVASION adds no shift.
    /// </summary>
    public enum eGenerateCause
    {
        INVASION,
        EXPLORATION
    }

    /// <summary>
    /// One loaded layout file: its Resources path, the layout id parsed from the name prefix, and a
    /// level. These objects are cached in m_collectedResults and shared, so setting rouletteWeight
    /// or m_planetLevel changes them for later picks too.
    /// </summary>
    public class EnemyBaseResult : RouletteWheel.IRouletteWheel
    {
        public string m_fileName;
        public int m_buildingLayoutId;
        public sbyte m_planetLevel;

        public override string ToString()
        {
            return string.Format("File {0} buildingLayoutId {1}, starting resource base level {2}", m_fileName, m_buildingLayoutId, m_planetLevel);
        }

        public int rouletteWeight { get; set; }
    }

    public const string npcBaseFilesPath = "planets/npc_planets";
    public const string resourceBaseFilesPath = "planets/resource_bases";
    /// <summary>
    /// For a name such as 901_n4_01_jt, group 1 is the layout id "901", group 2 the type letter
    /// "n", group 3 the digits "4" and group 4 "01"; the rest after the next underscore is ignored.
    /// </summary>
    public const string resourceBaseFileNameRegex = "^(.*?)_([NnCcIiUu])(\\d+)_(.*?)_.*";

    private const string ScheduleLeaderboardmatchmaking = "LeaderboardMatchmaking";
    /// <summary>
    /// Scheduler trigger fired at the end of Init; onHqLevelUp parks itself under this key when
    /// called before Init.
    /// </summary>
    private const string MatchmakingInited = "MatchmakingInited";
    bool m_inited = false;

    /// <summary>
    /// Layout lists keyed by resource type, in the order the files were loaded; the None list is
    /// indexed by npcPos, so its order sets NPC difficulty progression.
    /// </summary>
    protected Dictionary<eResourceType, List<EnemyBaseResult>> m_collectedResults = new Dictionary<eResourceType, List<EnemyBaseResult>>();

    /// <summary>
    /// Must run before any opponent generation, since getScavResourceBase returns null for a type
    /// with no list.
    /// </summary>
    public void Init()
    {
        PSLog.Log(PSLog.FileFlag.Game, PSLog.Level.Normal, "Matchmaking init");
        ReadDictionary(resourceBaseFilesPath);
        ReadDictionary(npcBaseFilesPath);
        m_inited = true;

        Singleton<Scheduler>.instance.TriggerActions(MatchmakingInited);
    }

    public void GeneratePlanetWithOpponent(uint playerid, short planetid, GalaxyData gd, Action<short> finishedOpponentGeneration, eGenerateCause cause)
    {
        Planet planet = Singleton<PlanetController>.instance.getPlanet(planetid);
        PSLog.Log(PSLog.FileFlag.Game, PSLog.Level.Normal, "GeneratePlanetWithOpponent playerid {0}, planetid {1}, type {2}, resourcebase {3}", playerid, planetid, planet.colonyType, planet.isResourceBase());

        // Any previous opponent for this planet is dropped first so the planet ends up with one
        // entry after OpponentGenerated adds the new one.
        GalaxyData.Opponent opp = planet.GetOpponent();
        if (opp != null)
        {
            gd.enemyPlanets.Remove(opp);
        }

        if (planet.isResourceBase())
        {
            // Resource bases use a per-planet key ("vp_" plus the id) and pass the previous
            // opponent's Playfab id; a null answer becomes oppid 0, which ResbaseOpponentGenerated
            // turns into a scavenger layout.
            Singleton<Playfab>.instance.LeaderboardMatchmaking("vp_" + planetid, true,
                (Playfab.MMAnswer opponent) =>
                {
                    PSLog.Log(PSLog.FileFlag.Game, PSLog.Level.Normal, "  opponent generated {0}, planetid {1}", opponent == null ? 0 : opponent.uid, planetid);
                    ResbaseOpponentGenerated(gd, playerid, planet, opponent == null ? 0 : opponent.uid, opponent == null ? string.Empty : opponent.pfid, finishedOpponentGeneration, cause);
                },
                opp == null ? string.Empty : opp.opponentPlayfabId);
        }
        else if (planet.getColonyType() == Planet.eColonyType.PC_PLANET)
        {
            // A found player gets scavenger layout 0; a null answer falls back to a scavenger
            // layout.
            Singleton<Playfab>.instance.LeaderboardMatchmaking("vp", false, (Playfab.MMAnswer opponent) =>
            {
                if (opponent == null)
                {
                    PSLog.Log(PSLog.FileFlag.Game, PSLog.Level.Warning, "  leaderboard matchmaking failed");
                    generateScavengerOpp_Wrapper(playerid, planetid, gd, finishedOpponentGeneration, planet, cause);
                }
                else
                {
                    PSLog.Log(PSLog.FileFlag.Game, PSLog.Level.Normal, "  opponent generated {0}, pfab {2}, planetid {1}", opponent.uid, planetid, opponent.pfid);
                    OpponentGenerated(gd, planetid, opponent.uid, opponent.pfid, finishedOpponentGeneration, 0);
                }

            }, string.Empty);
        }
        else
        {
            generateScavengerOpp_Wrapper(playerid, planetid, gd, finishedOpponentGeneration, planet, cause);
        }    
    }

    private void generateScavengerOpp_Wrapper(uint playerid, short planetid, GalaxyData gd, Action<short> finishedOpponentGeneration, Planet planet, eGenerateCause cause)
    {
        // A layout id of 0 means no layout was found; the cast to short on the next call stores it
        // in Opponent.scavengerLayoutId.
        int idLayout = GenerateScavengerOpponent(playerid, planet, cause);
        PSLog.Log(PSLog.FileFlag.Game, PSLog.Level.Normal, "  generated scavenger layout {0} on base {1}", idLayout, planet.planetid);
        OpponentGenerated(gd, planetid, 0, string.Empty, finishedOpponentGeneration, (short)idLayout);
    }

    private int GenerateScavengerOpponent(uint playerid, Planet planet, eGenerateCause cause)
    {
        // The planet is fetched again by id to read its resourceType, which picks the layout list.
        Planet origposition = Singleton<PlanetController>.instance.getPlanet(planet.planetid);

        EnemyBaseResult result = getScavResourceBase(origposition.resourceType, planet.planetid, cause);
        if (result == null)
            return 0;

        // Only resource bases get a PlanetData built and saved to DynamoDB with the chosen layout
        // id and level.
        if (planet.isResourceBase())
        {
            SavePlanetFromTxtToAWS(playerid, planet.planetid, planet.planetName, (uint)result.m_buildingLayoutId, result.m_planetLevel);
        }

        return result.m_buildingLayoutId;
    }

    /// <summary>
    /// Runs for every resource-base answer, found or not; the story hook fires in both cases after
    /// the opponent is recorded.
    /// </summary>
    public void ResbaseOpponentGenerated(GalaxyData gd, uint playerid, Planet planet, uint oppid, string oppplayfabid, Action<short> finishedOpponentGeneration, eGenerateCause cause)
    {
        int idLayout = 0;

        if (oppid == 0)
        {
            idLayout = GenerateScavengerOpponent(playerid, planet, cause);
            PSLog.Log(PSLog.FileFlag.Game, PSLog.Level.Normal, "  generating scavenger layout {0} on resourcebase {1}", idLayout, planet.planetid);
        }

        OpponentGenerated(gd, planet.planetid, oppid, oppplayfabid, finishedOpponentGeneration, (short)idLayout);
        Singleton<StoryController>.instance.onResourcebaseFound();
    }

    public void OpponentGenerated(GalaxyData gd, short planetid, uint oppid, string oppplayfabid, Action<short> finishedOpponentGeneration, short scavengerLayoutId)
    {
        // discoverTime is stamped with the current Unix time, so regenerating a planet resets it.
        gd.enemyPlanets.Add(new GalaxyData.Opponent { opponentId = oppid, planetId = planetid, opponentPlayfabId = oppplayfabid, scavengerLayoutId = scavengerLayoutId, discoverTime = TimeUtil.UtcNowInUnix()});

        // The callback receives the planet id, not the opponent, once the entry is in
        // gd.enemyPlanets.
        if(finishedOpponentGeneration != null)
            finishedOpponentGeneration(planetid);
    }

    /// <summary>
    /// Parses planettxt into a playfield and converts its buildings into a PlanetData. With saveAWS
    /// false it only returns the data, and callback is not used.
    /// </summary>
    public static PlanetData SavePlanetFromTxtToAWS(uint playerid, short planetId, string planettxt, uint buildingLayoutID, sbyte planetLevel, Action<AmazonDynamoDBResult> callback = null, bool saveAWS = true)
    {
        PlayfieldData playfieldData = new PlayfieldData();
        playfieldData.load(planettxt);

        PlanetData npctbd = new PlanetData();
        npctbd.planetId = planetId;
        npctbd.playerId = playerid;
        npctbd.buildingLayoutId = buildingLayoutID;
        npctbd.planetLevel = planetLevel;

        npctbd._npcTerrainName = playfieldData.m_playfieldSaveLoadData.m_terrainPrefabName;

        List<BuildingData> bdl = new List<BuildingData>();
        foreach (PlayfieldSaveLoadData.sBuildingData building in playfieldData.m_playfieldSaveLoadData.m_buildingData)
        {
            string prefabname = building.PrefabName;
            // When CWUtil.prefabclassHasLevel returns false the level is appended, e.g. prefab "X"
            // at level 3 is looked up as "X_3".
            if (!CWUtil.prefabclassHasLevel(prefabname))
            {
                prefabname += "_" + building.Level;
            }

            bdl.Add(new BuildingData 
            { 
                buildingId = (uint)CWFactory.instance.getBuildingPrefabID(prefabname),
                xpos = (short)building.PosX,
                ypos = (short)building.PosY,
                resourceCollectedAt = TimeUtil.UtcNowInUnix(),
                level = (byte)building.Level
            });
        }

        npctbd.buildings = bdl;

        if (saveAWS)
            AmazonCloud.instance.saveAsync<PlanetData>(npctbd, callback);

        return npctbd;
    }

    public EnemyBaseResult getScavResourceBase(eResourceType resourceBaseType, short planetid, eGenerateCause cause)
    {
        PSLog.Log(PSLog.FileFlag.Game, PSLog.Level.Normal, "  generating planet type {0} planetid {1}", resourceBaseType, planetid);

        // The tutorial galaxy always gets fixed layouts: planet 2 gets 901, any other planet 902,
        // both with level -100, without reading the loaded lists.
        if (Singleton<StoryController>.instance.isInTutorialMode() && Singleton<StoryController>.instance.isInTutorialGalaxy())
        {
            return new EnemyBaseResult 
            {
                m_fileName = (planetid == 2 ? "901_n4_01_jt" : "902_n2_01_jt"),
                m_buildingLayoutId = (planetid == 2 ? 901 : 902),
                m_planetLevel = -100
            };
        }

        if (!m_collectedResults.ContainsKey(resourceBaseType) || m_collectedResults[resourceBaseType].Count == 0)
        {
            PSLog.Log(PSLog.FileFlag.Game, PSLog.Level.Error, "  could not find suitable base for resourceBaseType {0}!", resourceBaseType);
            return null;
        }
        else if (resourceBaseType == eResourceType.None)
        {
            CreateNPCQueueIfZeroCount();

            // Shift for exploration, capped so the pick stays in the list: count 40, npcPos 10,
            // m_mmRange 5, m_mmAdvance 3 gives min(40-15, 3) = 3.
            int invasionModifier = cause == eGenerateCause.EXPLORATION ? Math.Min(m_collectedResults[eResourceType.None].Count - (Player.instance.m_playerProfile.npcPos + Singleton<GameController>.instance.m_mmRange), Singleton<GameController>.instance.m_mmAdvance) : 0;

            string debugstr = string.Format("Generating NPC colony, cause {0}, pos {1}, modifier {2}, range {3}, winstreak {4}/{5}, advance {6}, mapcount {7}, queue [", cause, Player.instance.m_playerProfile.npcPos, invasionModifier, Singleton<GameController>.instance.m_mmRange, Player.instance.m_playerProfile.npcWinStreak, Singleton<GameController>.instance.m_mmStreak, Singleton<GameController>.instance.m_mmAdvance, m_collectedResults[eResourceType.None].Count);
            for (int i=0; i<Player.instance.m_playerProfile.npcQueue.Count; i++)
            {
                debugstr += Player.instance.m_playerProfile.npcQueue[i];
                if (i != Player.instance.m_playerProfile.npcQueue.Count - 1)
                    debugstr += ", ";
            }

            PSLog.Log(PSLog.FileFlag.Game, PSLog.Level.Normal, debugstr + "]");

            // Index = npcPos + queue head + shift; with the numbers above and a head of 0..4 this
            // picks entries 13..17, at most count-1 while the shift is not negative.
            var result = m_collectedResults[eResourceType.None][Player.instance.m_playerProfile.npcPos + Player.instance.m_playerProfile.npcQueue[0] + invasionModifier];
            // Consuming the head means each offset in the shuffled window is used once before
            // CreateNPCQueueIfZeroCount builds a new queue.
            Player.instance.m_playerProfile.npcQueue.RemoveAt(0);

            PSLog.Log(PSLog.FileFlag.Game, PSLog.Level.Normal, "  scavenger layout '{0}' has been chosen as result.", result);
            return result;

        }
        else
        {
            Planet planet = Singleton<PlanetController>.instance.getPlanet(planetid);
            // Matches the m_fileName format built in ReadDictionary, so only a resource-base file
            // named exactly like the planet matches.
            string resBasePath = planet != null ? resourceBaseFilesPath + "/" + planet.planetName : string.Empty;

            foreach (var res in m_collectedResults[resourceBaseType])
            {
                if (planet != null && res.m_fileName == resBasePath)
              {
                    // The sheet is a JSON array of objects; the smallest non-zero integer key
                    // across all of them becomes the base's level, e.g. keys "0", "3", "5" give 3.
                    string resId = string.Format("SheetCache/ResourceBases/{0}", res.m_buildingLayoutId);

                    try
                    {
                        var textAsset = Resources.Load<TextAsset>(resId);
                        var jsonParent = JsonMapper.ToObject<JsonData[]>(textAsset.text);

                        int lvlKey = 0;
                        int minLevel = int.MaxValue;
                        foreach (var jsonData in jsonParent)
                        {
                            foreach (string key in jsonData.Keys)
                            {
                                if (int.TryParse(key, out lvlKey) && lvlKey != 0 && lvlKey < minLevel)
                                    minLevel = lvlKey;
                            }
                        }

                        // If no usable key exists the level loaded in ReadDictionary stays.
                        if (minLevel != int.MaxValue)
                            res.m_planetLevel = (sbyte)minLevel;

                        // A matching file returns at once, bypassing the roulette.
                        return res;
                    }
                    catch
                    {
                        Debug.LogErrorFormat("ResourceBase: Error parsing {0}", resId);
                    }
                }

                // Every visited entry gets the same weight, so the spin is uniform across the
                // type's list.
                res.rouletteWeight = 5;
            }

            EnemyBaseResult result = RouletteWheel.Spin(m_collectedResults[resourceBaseType]) as EnemyBaseResult;
            PSLog.Log(PSLog.FileFlag.Game, PSLog.Level.Normal, "  scavenger layout '{0}' has been chosen as result.", result);
            return result;
        }
    }

    /// <summary>
    /// Builds a random permutation of 0..m_mmRange-1 by drawing and removing a random remaining
    /// value each step, so each offset appears exactly once. It runs only when the queue is empty,
    /// and a null queue is replaced with an empty list first.
    /// </summary>
    private static void CreateNPCQueueIfZeroCount()
    {
        if (Player.instance.m_playerProfile.npcQueue == null)
            Player.instance.m_playerProfile.npcQueue = new List<byte>();

        if (Player.instance.m_playerProfile.npcQueue.Count == 0)
        {
            PSLog.Log(PSLog.FileFlag.Game, PSLog.Level.Normal, "NPC queue generation");

            // generate fisher yates queue
            var seeds = new List<byte>();
            for (byte i = 0; i < Singleton<GameController>.instance.m_mmRange; i++)
                seeds.Add(i);

            for (byte i = 0; i < Singleton<GameController>.instance.m_mmRange; i++)
            {
                int pos = UnityEngine.Random.Range(0, seeds.Count);
                Player.instance.m_playerProfile.npcQueue.Add(seeds[pos]);
                seeds.RemoveAt(pos);
            }
        }
    }

    /// <summary>
    /// Adds every file under path whose name fits resourceBaseFileNameRegex to the list for its
    /// type letter; files with a non-numeric prefix are skipped.
    /// </summary>
    void ReadDictionary(string path)
    {
        Regex filenameRegex = new Regex(resourceBaseFileNameRegex);
        var files = Resources.LoadAll<TextAsset>(path);

        foreach (var file in files)
        {
            GroupCollection groups = filenameRegex.Match(file.name).Groups;
            // Five groups are the whole match plus the four captures in the pattern.
            if (groups.Count != 5)
                continue;

            EnemyBaseResult result = new EnemyBaseResult();
            // Letters outside the switch would leave the type as None.
            eResourceType type = eResourceType.None;

            switch (groups[2].Value.ToUpper()[0])
            {
                case 'C':
                    type = eResourceType.Carbon;
                    break;
                case 'I':
                    type = eResourceType.Iridium;
                    break;
                case 'N':
                    type = eResourceType.None;
                    int.TryParse(groups[0].Value, out result.m_buildingLayoutId);
                    break;
                case 'U':
                    type = eResourceType.Uranium;
                    break;
            }

            // The layout id always comes from the name prefix in group 1, also for the N case
            // above.
            if (!int.TryParse(groups[1].Value, out result.m_buildingLayoutId))
                continue;

            // Level comes from the GameData rating for that layout id; without an entry it stays
            // 0.
            if (GameData.instance.m_LevelInfos.ContainsKey(result.m_buildingLayoutId))
                result.m_planetLevel = (sbyte)GameData.instance.m_LevelInfos[result.m_buildingLayoutId].Rating;

            result.m_fileName = string.Format("{0}/{1}", path, file.name);

            if (!m_collectedResults.ContainsKey(type))
                m_collectedResults[type] = new List<EnemyBaseResult>();

            m_collectedResults[type].Add(result);
        }        
    }

    public void onHqLevelUp(int mNewBuildingLevel)
    {
        // Before Init the None list may not exist yet, so the call is replayed from the
        // MatchmakingInited trigger.
        if (!m_inited)
        {
            PSLog.Log(PSLog.FileFlag.Game, PSLog.Level.Normal, "HqLevelUp scheduled after init");
            Singleton<Scheduler>.instance.SaveTriggeredAction(MatchmakingInited, () => { onHqLevelUp(mNewBuildingLevel); });
        }
        else
        {
            // Skips NPC layouts rated more than two below the new HQ level, e.g. level 5 skips
            // entries below 3, while keeping npcPos + m_mmRange within the list.
            while (Player.instance.m_playerProfile.npcPos < m_collectedResults[eResourceType.None].Count - Singleton<GameController>.instance.m_mmRange && m_collectedResults[eResourceType.None][Player.instance.m_playerProfile.npcPos].m_planetLevel < mNewBuildingLevel - 2)
            {
                Player.instance.m_playerProfile.npcPos++;
                // Each step resets the win streak and clears the queue, so the next NPC pick draws
                // a fresh permutation around the new position.
                Player.instance.m_playerProfile.npcWinStreak = 0;
                if (Player.instance.m_playerProfile.npcQueue != null)
                    Player.instance.m_playerProfile.npcQueue.Clear();
            }
        }
    }
}
