/*
 * Carries out one queued economy action when fireOperation is called: it rejects the INVALID and
 * LAST sentinels, records the purchase item with GameStats, then switches on m_operationType to
 * charge m_economyData and hand the work to Playfield, the target Building, GalaxyMapController or
 * GameController. After the switch it may queue the PLAYER_INTERACTION message for the next update
 * and notify BuildScreen and StoryController. Callers fill the public fields first, and which
 * fields matter depends on the type: cancels and rushes use m_targetBuilding, while unit and mine
 * work use m_prefabTypeName.
 */
using UnityEngine;

public class PendingEconomyOperation
{
	/// <summary>
	/// INVALID and LAST bound the usable range and fireOperation refuses both, so new operation
	/// types belong between them.
	/// </summary>
	public enum eOperationType
	{
		INVALID = 0,

		UpgradeBuilding,
		UpgradeBuildingInstant,
		DeployBuilding,
		
		UpgradeMine,
		DeployMine,

		UpgradeUnit,
		LoadUnit,

		RemoveTerrain,
		
		CancelUpgradeBuilding,
		CancelDeployBuilding,

		CancelUpgradeMine,
		CancelDeployMine,
		
		CancelUpgradeUnit,
		CancelLoadUnit,

		ReinforceAllTroops,
		RushAllTroops,

		RushBuilding,
		RushUpgradeUnit,
		RushLoadUnit,

		DiscoverGalaxyMapArea,
		AttackPlanet,

		LAST
	}

    /// <summary>
    /// Message name sent through MessageDispatcher after most operations.
    /// </summary>
    public static string PlayerInteraction = "PLAYER_INTERACTION";

    public eOperationType m_operationType = eOperationType.INVALID;
	public EconomyData m_economyData;
	public Building m_targetBuilding;
    public GalaxyMapArea m_targetGalaxyMapArea;
    public Planet m_targetPlanet;
    public string m_prefabTypeName = string.Empty;
	/// <summary>
	/// Passed on to the Playfield build, load and upgrade calls, and also picks the "started" or
	/// "finished" sound variant.
	/// </summary>
	public bool m_timedUpgrade = true;

	/// <summary>
	/// Returns false only for INVALID or LAST; every other type returns true, even when null fields
	/// make its case do nothing.
	/// </summary>
	public bool fireOperation()
	{
		if(m_operationType == eOperationType.INVALID || m_operationType == eOperationType.LAST)
			return false;

		// Example: a timed operation with m_timeToFinish of 30 gives "started"; a zero time, a
		// null m_economyData or m_timedUpgrade false gives "finished".
		string timedUpgradeString = m_timedUpgrade && m_economyData != null && m_economyData.m_timeToFinish != 0 ? "started" : "finished";

		
		string resourceName = m_prefabTypeName;
		// The building's type name is used only when no prefab name was set.
		if(m_prefabTypeName.Length == 0 && m_targetBuilding)
		{
			resourceName = m_targetBuilding.typeName;
		}
		
		// Recorded before the switch, so the item is recorded even if the chosen case then does
		// nothing.
		Singleton<GameStats>.instance.SetPurchaseItem(resourceName, m_operationType);

		switch( m_operationType )
		{
			case eOperationType.DeployBuilding :
			{

				if( m_economyData != null )
				{
					m_economyData.purchase();
				
					CWUtil.playSoundGroup("GUI/Homebase/Deploy "+timedUpgradeString+"/Building");
				
					// Without a given building, a new one is built from m_prefabTypeName at level
					// 1 before its build is started.
					if( m_targetBuilding == null )
						m_targetBuilding = BasicSingleton<Playfield>.instance.build( m_prefabTypeName, 1 );
					BasicSingleton<Playfield>.instance.ReallyStartBuild( m_timedUpgrade, 1, m_targetBuilding );
				}
            }
            break;

			case eOperationType.DeployMine :
            {
				if( m_economyData != null )
					m_economyData.purchase();

                if (!string.IsNullOrEmpty(m_prefabTypeName))
                {
                    // The level comes from EconomyController for the prefab name; m_targetBuilding
                    // is passed as it stands and may be null.
                    BasicSingleton<Playfield>.instance.ReallyStartBuild(m_timedUpgrade, Singleton<EconomyController>.instance.getMineLevel(m_prefabTypeName), m_targetBuilding);
                }
            }
            break;

			case eOperationType.LoadUnit :
            {
				if( m_economyData != null )
					m_economyData.purchase();

                if (!string.IsNullOrEmpty(m_prefabTypeName))
                {
					CWUtil.playSoundGroup("GUI/Homebase/Deploy "+timedUpgradeString+"/Unit");

                    BasicSingleton<Playfield>.instance.landingPadStartUnitLoad(m_prefabTypeName, m_timedUpgrade);
					// LoadUnit is excluded from the notification after the switch, so this is its
					// only StoryController event.
					Singleton<StoryController>.instance.onEconomyEvent( this, false );
				}
            }
            break;

			case eOperationType.UpgradeUnit :
            {
				if( m_economyData != null )
					m_economyData.purchase();

                if (!string.IsNullOrEmpty(m_prefabTypeName))
                {
					CWUtil.playSoundGroup("GUI/Homebase/Upgrade "+timedUpgradeString+"/Unit");

                    BasicSingleton<Playfield>.instance.researchCenterStartUnitUpgrade(m_prefabTypeName, m_timedUpgrade);
                }
            }
            break;

            case eOperationType.UpgradeBuildingInstant :
            {
                if (m_economyData != null)
                {
					m_economyData.purchase();
                    // The XP reward is granted at once because an instant upgrade has no timer to
                    // wait for.
                    Player.instance.addXp(m_economyData.m_xpReward, true);
                }

                if (m_targetBuilding != null)
                {
                    // The result is stored back so the sounds and the story event use the returned
                    // building; this type also gets a second StoryController event, with false,
                    // after the switch.
                    m_targetBuilding = BasicSingleton<Playfield>.instance.buildingLevelUp(m_targetBuilding, null, true);
					m_targetBuilding.playFinishSounds( m_operationType, false );

					Singleton<StoryController>.instance.onEconomyEvent( this, true );
				}
            }
            break;

			case eOperationType.UpgradeBuilding :
            {
                if (m_economyData != null)
					m_economyData.purchase();
			
                if (m_targetBuilding != null)
                {
					CWUtil.playSoundGroup("GUI/Homebase/Upgrade "+timedUpgradeString+"/Building");

					// The timer starts from the current UTC time, then scaffolding is added.
					m_targetBuilding.startTimedUpgrade(System.DateTime.UtcNow, false);
                    m_targetBuilding.addScaff(true);
                }
            }
            break;

			case eOperationType.UpgradeMine :
            {
                if (m_economyData != null)
					m_economyData.purchase();

                if (!string.IsNullOrEmpty(m_prefabTypeName))
                {
					CWUtil.playSoundGroup("GUI/Homebase/Upgrade "+timedUpgradeString+"/Unit");

					BasicSingleton<Playfield>.instance.researchCenterStartUnitUpgrade(m_prefabTypeName, m_timedUpgrade);
                }
            }
            break;

			case eOperationType.RemoveTerrain :
            {
                if (m_economyData != null)
					m_economyData.purchase();

                if (m_targetBuilding != null)
                {
					CWUtil.playSoundGroup("GUI/Homebase/Terrain removed");

					// The selected building is removed from the playfield before the target's
					// OnRemoved runs.
					BasicSingleton<Playfield>.instance.removeSelectedBuilding();
                    m_targetBuilding.OnRemoved();
                }
            }
            break;

			case eOperationType.CancelUpgradeBuilding :
            case eOperationType.CancelDeployBuilding :
			case eOperationType.CancelUpgradeMine :
			case eOperationType.CancelDeployMine :
			case eOperationType.CancelUpgradeUnit :
			case eOperationType.CancelLoadUnit :
            {
                // Cancels charge nothing here; all six cancel types share this call on the target
                // building.
                if (m_targetBuilding != null)
                {
					CWUtil.playSoundGroup("GUI/Homebase/Cancel");
					
					m_targetBuilding.cancelUpgrade();
                }
            }
            break;			

			case eOperationType.RushAllTroops :
            {

				// Purchases are accumulated from here until the flush below, so rushing every
				// troop is tracked as one batch.
				Singleton<TrackingManager>.instance.EnableAccumlatedPurchaseItem();


				CWUtil.playSoundGroup("GUI/Homebase/Deploy finished/All units");

				BasicSingleton<Playfield>.instance.rushAllTroops();


				Singleton<TrackingManager>.instance.FlushAccumlatedPurchases();
            }
            break;

			case eOperationType.ReinforceAllTroops :
            {
				CWUtil.playSoundGroup("GUI/Homebase/Deploy started/Unit");

				BasicSingleton<Playfield>.instance.reinforceAllTroops();

                // Unlike the other cases, the charge comes after the troops are reinforced.
                if (m_economyData != null)
					m_economyData.purchase();
            }
            break;

			case eOperationType.RushBuilding :
			case eOperationType.RushUpgradeUnit :
			case eOperationType.RushLoadUnit :
            {
                // Rush types do not touch m_economyData here.
                if (m_targetBuilding != null)
                    m_targetBuilding.rush();
            }
            break;

            case eOperationType.DiscoverGalaxyMapArea :
            {
                if (m_economyData != null)
				m_economyData.purchase();

                if (m_targetGalaxyMapArea != null)
                {
                    CWUtil.playSoundGroup("GUI/GalaxyMap/Area unlocked");
                    BasicSingleton<GalaxyMapController>.instance.discoverArea(m_targetGalaxyMapArea);
                }
            }
            break;

            case eOperationType.AttackPlanet :
            {
                if (m_economyData != null)
				m_economyData.purchase();

                if (m_targetPlanet != null)
                    Singleton<GameController>.instance.attackPlanet(m_targetPlanet);
            }
            break;
		}

        // Galaxy map and planet attack operations skip the message; INVALID already returned
        // earlier.
        switch (m_operationType)
        {
		case eOperationType.DiscoverGalaxyMapArea:
		case eOperationType.AttackPlanet:
		case eOperationType.INVALID:
            break;

		default:
            MessageDispatcher.sendMessage(PlayerInteraction, EnumMessageDelay.kNextUpdate);
            break;
        }

        // These five types skip BuildScreen and the generic StoryController event; LoadUnit
        // already sent its own.
        if(m_operationType != eOperationType.CancelLoadUnit
		&& m_operationType != eOperationType.CancelUpgradeUnit
		&& m_operationType != eOperationType.LoadUnit
		&& m_operationType != eOperationType.RemoveTerrain
		&& m_operationType != eOperationType.UpgradeUnit)
		{
			BuildScreen.economyChanged();

			Singleton<StoryController>.instance.onEconomyEvent( this, false );
		}

		return true;
	}

	/// <summary>
	/// True only for DeployBuilding, DeployMine and UpgradeBuilding; instant upgrades and unit work
	/// return false.
	/// </summary>
	public bool requiresBuildTeam()
	{
		return m_operationType == eOperationType.DeployBuilding || 
				m_operationType == eOperationType.DeployMine || 
				m_operationType == eOperationType.UpgradeBuilding;
	}
}
