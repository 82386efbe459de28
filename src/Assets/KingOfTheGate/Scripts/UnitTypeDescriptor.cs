/*
 * Holds one unit type's level, its build and upgrade requirements from GameData, and a timer for a
 * pending upgrade. The timer is stored as UTC start and end times, and a start of zero ticks means
 * no upgrade is running. The constructor reloads the requirements and rebuilds the timer from a
 * saved start time. finishUpgrade and cancelUpgrade both clear the timer.
 */
using System;

using UnityEngine;

// Basicly a constant type of growable unit with economy datas.
// defined at GameController.data
public class UnitTypeDescriptor {
	public int m_level;
	public string  m_unitType;  
	public int m_slotsNeeded;
	public EconomyData m_buildEconomy;
	public EconomyData m_upgradeEconomy;
	/// <summary>
	/// Seconds left on the timer when it was last computed, clamped at 0; it is not updated as time
	/// passes.
	/// </summary>
	public float m_upgradeDuration=0f;
	
	public DateTime m_upgradeStartTimeUtc = new DateTime(0);
	public DateTime m_upgradeEndTimeUtc = new DateTime(0);
	
	
	public UnitTypeDescriptor( string prefabName, int level, DateTime? upgradeStartTimeUtc=null ) {
		m_unitType=prefabName;
		m_level=level;
		
		getValues();
		m_upgradeStartTimeUtc = upgradeStartTimeUtc.HasValue ? upgradeStartTimeUtc.Value : new DateTime(0);
		
		
		startUpgradeTimer(false); //calculate values from save
	}
	
	/// <summary>
	/// With no upgrade requirement or a zero finish time, nothing happens. Example: timeToFinish
	/// 300 and a start 120 s ago give an end 300 s after the start and a duration of 180 s; a start
	/// 400 s ago gives -100, clamped to 0.
	/// </summary>
	private void  startUpgradeTimer(bool startFromNow) {
		if (m_upgradeEconomy==null || m_upgradeEconomy.m_timeToFinish==0) return;
		DateTime now=DateTime.UtcNow;
		
		if (startFromNow) {
			m_upgradeStartTimeUtc = now;
		}
		
		if (m_upgradeStartTimeUtc.Ticks == 0)return;
		m_upgradeEndTimeUtc = m_upgradeStartTimeUtc.AddSeconds(m_upgradeEconomy.m_timeToFinish);
		m_upgradeDuration = (float)(m_upgradeEndTimeUtc - now).TotalSeconds;
		
		if (m_upgradeStartTimeUtc.Ticks == 0) {
			clearTimer();
		} else if (m_upgradeDuration <= 0f) {
			m_upgradeDuration = 0f;
		}
	}
	
	public void  startUpgrade( bool timedUpgrade ) {
		if (timedUpgrade) {
			startUpgradeTimer(true);
		} else {
			finishUpgrade();
		}
	}

	public void finishUpgrade(){
		// XP comes from the requirement of the level being upgraded to, so it must be read before
		// getValues replaces m_upgradeEconomy.
		PrefabSingleton<Player>.instance.addXp(m_upgradeEconomy.m_xpReward, true);
		++m_level;
		getValues();
		clearTimer();
		
		if (Singleton<CWFactory>.instance.isMine(m_unitType) && Singleton<GameController>.instance.isAtHomeBase()) {
			BasicSingleton<Playfield>.instance.minesLevelUp(m_unitType,m_level,false);
		}
		
		SystemMessages.showMessage(SystemMessages.upgradeFinishedTerm, null, CWUtil.getDisplayName(m_unitType), m_level);
		if (ResourceHUDScreenController.instance) {
			ResourceHUDScreenController.instance.setRefresh(false);
		}
		
		PrefabSingleton<AchievementController>.instance.GetAchievement(eAchievements.TechMaster).Increment();
	}

	public void cancelUpgrade(){
		// Half of the upgrade requirement is passed to purchase with -1, and m_level stays
		// unchanged.
		EconomyData e=EconomyData.multiply(m_upgradeEconomy,0.5f);
		e.purchase(-1);
		clearTimer();
	}

	/// <summary>
	/// Build cost and slots use the current level, and the upgrade cost uses the next level. With
	/// no type or a level of 0 or less, the old values remain.
	/// </summary>
	public void getValues() {
		if (	string.IsNullOrEmpty(m_unitType) || m_level<=0)
			return;
		m_buildEconomy = Singleton<GameData>.instance.getBuildRequirement(m_unitType, m_level);
		m_upgradeEconomy = Singleton<GameData>.instance.getUpgradeRequirement(m_unitType, m_level+1);
		m_slotsNeeded = Singleton<GameData>.instance.getUnitSlotsNeeded(m_unitType, m_level);
	}

	public bool isUpgradable(){
		return m_upgradeEconomy!=null && m_upgradeEconomy.isFulfilled();
	}

	public bool isLoadable() {
		return !isUpgrading() && (m_buildEconomy == null || m_buildEconomy.isFulfilled());
	}

	public void clearTimer() {
		m_upgradeStartTimeUtc = new DateTime(0);
		m_upgradeEndTimeUtc = new DateTime(0);
		m_upgradeDuration = 0;
	}

	public bool checkUpgradeFinished() {
		bool isFinished = m_upgradeStartTimeUtc.Ticks != 0 && m_upgradeEndTimeUtc < DateTime.UtcNow;
		return isFinished;
	}

	/// <summary>
	/// Stays true after the end time has passed until clearTimer runs, through finishUpgrade or
	/// cancelUpgrade.
	/// </summary>
	public bool isUpgrading() {
		checkUpgradeFinished();
		return !(m_upgradeStartTimeUtc.Ticks == 0);
	}

	public Sprite getIcon() {
		// The icon is always looked up at level 1, whatever m_level is.
		return Singleton<GameData>.instance.getSprite(m_unitType,1, eSpriteSize.Big);
	}
}
