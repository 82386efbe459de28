/*
 * Holds the galaxy state saved with the player profile: opponents the player has found, a byte
 * list of explored areas and a per-planet level cache, each stored as a DynamoDB property. The
 * constructor starts all three lists empty. Clone copies each list into a new one, so adding or
 * removing entries on a clone leaves the source alone, though the Opponent and LevelCache objects
 * are shared between both. Each Opponent keeps a cached copy of another player's profile fields,
 * which updateCache refreshes from a PlayerProfileTable, reporting whether anything changed.
 */
using System;
using System.Collections.Generic;
using Amazon.DynamoDBv2.DataModel;
using UnityEngine;


[Serializable]
[DynamoDBTable("galaxydata")]
public class GalaxyData : ICloneable, IAmazonFunctions {
	public GalaxyData() {
        enemyPlanets = new List<Opponent>();
        planetLevelCache = new List<LevelCache>();
        exploredAreas = new List<byte>();
	}
	
	/// <summary>
	/// Save and load hooks of IAmazonFunctions; both do nothing for this class.
	/// </summary>
	public void PreSave() {
	}
	
	public void PostLoad() {
	}

    public object Clone() {
        return new GalaxyData() {
            enemyPlanets = this.enemyPlanets == null ? null : new List<Opponent>(this.enemyPlanets),
            exploredAreas = this.exploredAreas == null ? null : new List<byte>(this.exploredAreas),
            planetLevelCache = this.planetLevelCache == null ? null : new List<LevelCache>(this.planetLevelCache)
        };
	}

    #region plain enemies

    [DynamoDBProperty]
    public List<Opponent> enemyPlanets { get; set; }

    #endregion

    #region compression variables

    [DynamoDBProperty]
    public List<byte> exploredAreas { get; set; }

    #endregion

    #region level planet store

    [DynamoDBProperty]
    public List<LevelCache> planetLevelCache { get; set; }

    #endregion

    public class Opponent {

        /// <summary>
        /// Starts with an empty Loot so loot is not null on new opponents.
        /// </summary>
        public Opponent() {
            this.loot = new Loot();
        }
        [DynamoDBProperty]
        public uint opponentId { get; set; }
        [DynamoDBProperty]
        public string opponentPlayfabId { get; set; }
        [DynamoDBProperty]
        public short planetId { get; set; }
        [DynamoDBProperty]
        public short scavengerLayoutId { get; set; }
        [DynamoDBProperty]
        public Loot loot { get; set; }

        #region cached
        [DynamoDBProperty]
        public string cached_opponentName { get; set; }
        [DynamoDBProperty]
        public sbyte cached_opponentRank { get; set; }
        [DynamoDBProperty]
        public byte cached_opponentRace { get; set; }
        [DynamoDBProperty]
        public byte cached_opponentXPLevel { get; set; }
        [DynamoDBProperty]
        public ushort cached_opponentMedals { get; set; }
        [DynamoDBProperty]
        public uint discoverTime { get; set; }

        #endregion
        /// <summary>
        /// Compares each cached field with the profile and overwrites only the ones that differ, so
        /// a false result means the cache already matched. The XP level is recomputed from ptt.xp
        /// through GameData rather than stored on the profile.
        /// </summary>
        public bool updateCache(PlayerProfileTable ptt) {
            bool changed = false;
            if (ptt.currentRank != cached_opponentRank) {
                cached_opponentRank = (sbyte)ptt.currentRank;
                changed = true;
            }
            if (ptt.name != cached_opponentName) {
                cached_opponentName = ptt.name;
                changed = true;
            }
            if (ptt.race != cached_opponentRace) {
                cached_opponentRace = ptt.race;
                changed = true;
            }
            if (Singleton<GameData>.instance.getXpLevel(ptt.xp) != cached_opponentXPLevel) {
                cached_opponentXPLevel = (byte)Singleton<GameData>.instance.getXpLevel(ptt.xp);
                changed = true;
            }
            if (ptt.medals != cached_opponentMedals) {
                cached_opponentMedals = (ushort)ptt.medals;
                changed = true;
            }
            return changed;
        }
	}

    public class LevelCache{
        public LevelCache() {
        }

        [DynamoDBProperty]
        public short planetId { get; set; }

        [DynamoDBProperty]
        public sbyte level { get; set; }
    }
}
