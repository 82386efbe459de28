/*
 * Defines the DynamoDB records of the player profile. PlayerProfileTable holds the general player
 * fields, including the ones Opponent.updateCache reads. MyPlayerProfileTable maps to the same
 * table and adds quanta, ratings, tutorial and NPC state, galaxy data and the home base. UnitData
 * and UnitUpgrade are list entries in those records. PreSave writes achievement progress into a
 * stream field before a save and PostLoad hands it back after a load; Clone builds copies through
 * CloneObjects so the subclass reuses the base field copying.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Amazon.DynamoDBv2.DataModel;
using UnityEngine;
using Action = System.Action;
using Math = System.Math;

public class UnitData {

    [DynamoDBProperty]
    public int unitID;
    [DynamoDBProperty]
    public uint unitLoadingStartedAt;
    [DynamoDBProperty]
    public uint unitLoadingTime;
    /// <summary>
    /// Count of ready units kept in a byte, so it holds 0 to 255.
    /// </summary>
    [DynamoDBProperty]
    public byte unitsReady;
    [DynamoDBProperty]
    public byte landingpadlevel;
}

public class UnitUpgrade {
    [DynamoDBProperty]
    public int typeID;
    [DynamoDBProperty]
    public byte level;
    [DynamoDBProperty]
    public uint upgradeStartedAt;
}

[DynamoDBTable("playerprofile")]
public class PlayerProfileTable : ICloneable, IAmazonFunctions
{
    #region database object

    [DynamoDBHashKey]
    public uint playerid;
    [DynamoDBProperty]
    public string name;
    [DynamoDBProperty]
    public byte race;
    [DynamoDBProperty]
    public uint xp;
    [DynamoDBProperty]
    public int iridium;
    [DynamoDBProperty]
    public int carbon;
    [DynamoDBProperty]
    public int uranium;
    [DynamoDBProperty]
    public int medals;
    [DynamoDBProperty]
    public List<UnitData> units;
    [DynamoDBProperty]
    public byte currentRank;
    [DynamoDBProperty]
    public byte currentPlayerState;
    [DynamoDBProperty]
    public uint iridiumLastCollected;
    [DynamoDBProperty]
    public uint carbonLastCollected;
    [DynamoDBProperty]
    public uint uraniumLastCollected;

    [DynamoDBProperty]
    public ushort ver;
    #endregion

    #region compute heavy functions
    public virtual void PreSave()
    {
    }

    public virtual void PostLoad()
    {
    }
	#endregion
    #region ICloneable

    public virtual object Clone() {
        return CloneObjects(new PlayerProfileTable());
    }
    /// <summary>
    /// Copies the base fields into the given instance and returns it. units gets a new list holding
    /// the same UnitData objects, so list edits on the copy stay separate but entry edits do not.
    /// </summary>
    public object CloneObjects(PlayerProfileTable ppt) {
        ppt.playerid = playerid;
        ppt.name = name;
        ppt.race = race;
        ppt.xp = xp;
        ppt.iridium = iridium;
        ppt.carbon = carbon;
        ppt.uranium = uranium;
        ppt.medals = medals;
        ppt.units = this.units == null ? null : new List<UnitData>(this.units);
        ppt.currentRank = currentRank;
        ppt.currentPlayerState = currentPlayerState;
        ppt.iridiumLastCollected = iridiumLastCollected;
        ppt.carbonLastCollected = carbonLastCollected;
        ppt.uraniumLastCollected = uraniumLastCollected;
        ppt.ver = ver;
        return ppt;
    }
    #endregion
}

[DynamoDBTable("playerprofile")]
public class MyPlayerProfileTable : PlayerProfileTable
{
    #region database object

    [DynamoDBProperty]
    public int quanta;
    [DynamoDBProperty]
    public int extraMedalPool;
    [DynamoDBProperty]
    public int attackRating;
    [DynamoDBProperty]
    public int defenseRating;
    [DynamoDBProperty]
    public byte highestRank;
    [DynamoDBProperty]
    public List<UnitUpgrade> unitupgrade;
    [DynamoDBProperty]
    public uint lastKeepAlive;
    [DynamoDBProperty]
    public List<byte> eventQueue;
    [DynamoDBProperty]
    public MemoryStream achievementProgress;
    [DynamoDBProperty]
    public uint dailyRewardLastCollected;
    [DynamoDBProperty]
    public byte tutorialState;
    [DynamoDBProperty]
    public int tutorialPhase;
    [DynamoDBProperty]
    public ushort npcPos;
    [DynamoDBProperty]
    public byte npcWinStreak;
    [DynamoDBProperty]
    public List<byte> npcQueue;
    [DynamoDBProperty]
    public List<byte> storyFirsts;

    [DynamoDBProperty]
    public uint lastInvasion;
    [DynamoDBProperty]
    public byte radar1FastInvCount;

    [DynamoDBProperty]
    public GalaxyData galaxyData;

    [DynamoDBProperty]
    public PlanetData homebase;

    #endregion

    #region compute heavy functions
    /// <summary>
    /// Refreshes the stream field from the achievement controller so the saved record carries
    /// current progress.
    /// </summary>
    public override void PreSave() {
        achievementProgress = PrefabSingleton<AchievementController>.instance.WriteAchievementProgress();
    }

    /// <summary>
    /// Hands the loaded stream to the achievement controller.
    /// </summary>
    public override void PostLoad() {
        PrefabSingleton<AchievementController>.instance.ReadAchievementProgress(achievementProgress);
    }
    #endregion
    #region ICloneable

    public override object Clone() {
        // Subclass fields are set in the initializer, then CloneObjects fills the base fields.
        // Lists get new lists with shared entries, galaxyData and homebase use their own Clone,
        // and the stream starts as a new empty MemoryStream.
        MyPlayerProfileTable ppt = (MyPlayerProfileTable)CloneObjects(new MyPlayerProfileTable() {
            quanta = this.quanta,
            extraMedalPool = this.extraMedalPool,
            attackRating = this.attackRating,
            defenseRating = this.defenseRating,
            highestRank = this.highestRank,
            unitupgrade = this.unitupgrade == null ? null : new List<UnitUpgrade>(this.unitupgrade),
            lastKeepAlive = this.lastKeepAlive,
            eventQueue = this.eventQueue == null ? null : new List<byte>(this.eventQueue),
            dailyRewardLastCollected = this.dailyRewardLastCollected,
            tutorialState = this.tutorialState,
            tutorialPhase = this.tutorialPhase,
            npcPos = this.npcPos,
            npcWinStreak = this.npcWinStreak,
            npcQueue = this.npcQueue == null ? null : new List<byte>(this.npcQueue),
            storyFirsts = this.storyFirsts == null ? null : new List<byte>(this.storyFirsts),
            lastInvasion = this.lastInvasion,
            radar1FastInvCount = this.radar1FastInvCount,
            galaxyData = (GalaxyData)this.galaxyData.Clone(),
            homebase = (PlanetData)this.homebase.Clone(),
            achievementProgress = new MemoryStream()
        });
        // WriteTo copies the whole buffer of the source stream into the clone's stream, whatever
        // the source position is, so the two streams do not share data.
        achievementProgress.WriteTo(ppt.achievementProgress);
        return ppt;
    }
    #endregion
}
