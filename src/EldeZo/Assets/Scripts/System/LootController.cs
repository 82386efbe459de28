/*
 * Computes resource loot for raids. GetLoot walks a planet's buildings, summing mined but
 * uncollected output from Miner prefabs and noting a protecting Warehouse and the HQ. GenerateLoot
 * stores a Loot on the planet's opponent. It uses hourly resource-base output, or a PvP formula
 * built on GetLoot and clamped by PvpLootCalc against HQ-level limits. A zero opponentId instead
 * gets random resource-base amounts or normally distributed NPC amounts. HomebaseRaided works the
 * other way, deducting loot from the local player after an attack.
 */
using System.Linq;
using UnityEngine;

using System;

public static class LootController
{
	/// <summary>
	/// Bunker and hq stay null when no building matches; if several match, the last one in the list
	/// wins.
	/// </summary>
	public static Loot GetLoot(Planet pp, out Warehouse bunker, out Building hq)
	{
		bunker = null;
		hq = null;
		var loot = new Loot();
		foreach (var b in pp.data.buildings)
		{
			// Reads data from the prefab for the building's id and level, not from a live
			// instance.
			var bp = Singleton<CWFactory>.instance.getPrefab(Singleton<CWFactory>.instance.getBuildingPrefabName((int)b.buildingId), b.level);
			if (bp == null)
			{
				PSLog.Log(PSLog.FileFlag.Game, PSLog.Level.Error, "LootController.GetLoot(): Could not find building (name) from hash {0}, level {1}, poisitioned at {2},{3}! This should not happen ever. Now skipping this building.", b.buildingId, b.level, b.xpos, b.ypos);
				continue;
			}

			var miner = bp.GetComponent<Miner>();
			if (miner)
			{
				// Uncollected output is the hourly rate times the seconds since the last
				// collection, divided by 3600 and floored at 0. A rate of 120 with 1800 s elapsed
				// gives 60.
				var amount = Math.Max(0,
					(int)(miner.m_miningAmount * (TimeUtil.UtcNowInUnix() - b.resourceCollectedAt)/3600f));
				switch (miner.m_miningType)
				{
					case eResourceType.Iridium:
						loot.Iridium += amount;
						break;
					case eResourceType.Carbon:
						loot.Carbon += amount;
						break;
					case eResourceType.Uranium:
						loot.Uranium += amount;
						break;
					default:
						// A mining type other than these three aborts the whole calculation.
						throw new ArgumentOutOfRangeException();
				}
			}
			//loot from the warehouse
			var wh = bp.GetComponent<Warehouse>();
			// Only a warehouse with a positive protect percentage counts as the bunker.
			if (wh && (wh.m_protectPercent > 0))
				bunker = wh;

			var bld = bp.GetComponent<Building>();
			if (bld && bld.m_specialBuildingType == Building.eSpecialBuildingType.Hq)
				hq = bld;

		}
		return loot;
	}

	//generates loot of a given PlanetPosition and saves it to the Loot property
	//returns false if there were any errors or the loot is not a resources planet or player's base
	public static bool GenerateLoot(Planet pp)
	{
		var opp = pp.GetOpponent();
		// Loot is generated only once: with no opponent, or with loot already present, this
		// returns false and changes nothing.
		if (opp == null || !opp.loot.isEmpty())
			return false;
		var loot = new Loot();
		// Stored before filling, so the branches below write straight into the opponent's loot.
		opp.loot = loot;
		
		//generate resources loot from a resource planet
		if (opp.opponentId != 0)
		{
			var pppt = pp.m_ownerPlayerProfile;
            if (pp.isResourceBase())
            {
                switch (pp.resourceType)
				    {
					    case eResourceType.Carbon:
					    // Hourly output since the owner last collected this resource.
					    loot.Carbon = (int)(pp.resourcePerHour * (TimeUtil.UtcNowInUnix() - pppt.carbonLastCollected) / 3600f);
					    break;
				    case eResourceType.Uranium:
					    loot.Uranium= (int)(pp.resourcePerHour * (TimeUtil.UtcNowInUnix() - pppt.uraniumLastCollected) / 3600f);
					    break;
				    default:
					    throw new ArgumentOutOfRangeException();
				}
			}
			
			else
			{
				//if the other player's base
				Building hq;
				Warehouse wh;
				// Replaces the stored loot with the buildings' uncollected output; the edits below
				// apply to this new object.
				opp.loot = loot = GetLoot(pp, out wh, out hq);
				float p = 1;
				int wh_ir = 0, wh_c = 0, wh_u = 0;
				if (wh)
				{
					// p is the unprotected fraction: 30% protection gives 0.7.
					p = (100.0f-wh.m_protectPercent)/100.0f;
					wh_ir = wh.m_iridiumCapacity;
					wh_c = wh.m_carbonCapacity;
					wh_u = wh.m_uraniumCapacity;
				}

				// Stored resources plus uncollected output, minus the bunker's capacity, scaled by
				// p. For example, (100 + 500 − 200) × 0.7 = 280.
				loot.Iridium = (int)((loot.Iridium + pppt.iridium - wh_ir)*p);
				loot.Carbon = (int)((loot.Carbon + pppt.carbon - wh_c)*p);
				loot.Uranium = (int)((loot.Uranium + pppt.uranium - wh_u)*p);
				PSLog.Log(PSLog.FileFlag.Game, PSLog.Level.Normal, "PVP opponent's unprotected resources: Ir {0} C {1} U {2}", loot.Iridium, loot.Carbon, loot.Uranium);

				// Reads hq.m_level directly, so GetLoot must have found an HQ on this planet.
				PvpLootCalc(ref loot.Iridium, GameData.LootInfo.eResTypes.Iridium, hq.m_level);
				PvpLootCalc(ref loot.Carbon, GameData.LootInfo.eResTypes.Carbon, hq.m_level);
				PvpLootCalc(ref loot.Uranium, GameData.LootInfo.eResTypes.Uranium, hq.m_level);
				PSLog.Log(PSLog.FileFlag.Game, PSLog.Level.Normal, "PVP opponent's final loot: Ir {0} C {1} U {2} (Hq lvl {3})", loot.Iridium, loot.Carbon, loot.Uranium, hq.m_level);
			}
		}
		else
		{
			if (pp.isResourceBase())
			{
				switch (pp.resourceType)
				{
					case eResourceType.Carbon:
						// With int arguments Range excludes 5, so this gives 1 to 4 hours of
						// output.
						loot.Carbon = (int)(pp.resourcePerHour * UnityEngine.Random.Range(1, 5));
						break;
					case eResourceType.Uranium:
						loot.Uranium = (int)(pp.resourcePerHour * UnityEngine.Random.Range(1, 5));
						break;
					default:
						throw new ArgumentOutOfRangeException();
				}

			}
		  else
			{
				//NPC loot
				if (opp.scavengerLayoutId != 0)
				{
					// The layout id indexes the level table, and its CCLevel, counted from 1,
					// picks the NPC loot row.
					var levInfo = Singleton<GameData>.instance.m_LevelInfos[(int)opp.scavengerLayoutId];
					var npcLoot = Singleton<GameData>.instance.m_NPCLootInfo[levInfo.CCLevel - 1];

					if (npcLoot.Iridium > 0)
					{
						// Feeding a uniform draw to the inverse CDF samples a normal distribution.
						// Its mean is the base amount and its deviation a tenth of it, so a base
						// of 1000 mostly yields about 800 to 1200.
						var d = new Meta.Numerics.Statistics.Distributions.NormalDistribution(npcLoot.Iridium, npcLoot.Iridium/10f);
						loot.Iridium = (int) d.InverseLeftProbability( UnityEngine.Random.Range(0.0f, 1.0f) );
					}
					if (npcLoot.Carbon > 0)
					{
						var d = new Meta.Numerics.Statistics.Distributions.NormalDistribution(npcLoot.Carbon, npcLoot.Carbon/10f);
						loot.Carbon = (int)d.InverseLeftProbability( UnityEngine.Random.Range(0.0f, 1.0f) );
					}
					if (npcLoot.Uranium > 0)
					{
						var d = new Meta.Numerics.Statistics.Distributions.NormalDistribution(npcLoot.Uranium, npcLoot.Uranium/10f);
						loot.Uranium = (int)d.InverseLeftProbability( UnityEngine.Random.Range(0.0f, 1.0f) );
					}
				}
				
			}
		}
	
		return true;
	}


	/// <summary>
	/// Limits are the max loot for the HQ level (counted from 1) times the low and high fractions
	/// in Percentages columns 0 and 2. A result outside them becomes the mean of the column-1
	/// average and a random in-range value. With max 1000 and fractions 0.2/0.5/0.8, the limits are
	/// 200 to 800 and the new value falls between 350 and 650.
	/// </summary>
	private static void PvpLootCalc(ref int result, GameData.LootInfo.eResTypes res, int hqLevel)
	{
		var perc = Singleton<GameData>.instance.m_LootInfo.Percentages;
		var maxLoot = Singleton<GameData>.instance.m_LootInfo.MaxLoot;
		var lowLim = maxLoot[hqLevel-1, (int)res]*perc[(int)res, 0];
		var uppLim = maxLoot[hqLevel-1, (int)res]*perc[(int)res, 2];
		var debugMsg = string.Format("Limits for resource {0} is [{1}-{2}]", res, lowLim, uppLim);
		if (lowLim > result || uppLim < result)
		{
			var fAvg = maxLoot[hqLevel-1, (int)res]*perc[(int)res, 1];
			var rLoot = UnityEngine.Random.Range(lowLim, uppLim);
			result = (int) ((fAvg+rLoot)/2);
			debugMsg += ", randomizing new value of "+result;
		}
		PSLog.Log(PSLog.FileFlag.Game, PSLog.Level.Normal, debugMsg);
	}

	public static void HomebaseRaided(HomebaseAttacked hba)
	{
		// A raid on the home base costs the local player two medals.
		PrefabSingleton<Player>.instance.m_playerProfile.medals -= 2;

		var bl = BasicSingleton<Playfield>.instance.getActiveBuildings();
		// Only indices 1 to 3 are used, for the iridium, carbon and uranium capacity totals.
		var r = new int[5];
		float totalProt = 0;
		foreach (var b in bl)
		{
			var wh = b.GetComponent<Warehouse>();
			if (!wh || wh.m_protectPercent <= 0)
				continue;
			r[1] += wh.m_iridiumCapacity;
			r[2] += wh.m_carbonCapacity;
			r[3] += wh.m_uraniumCapacity;

			// Protection fractions add across warehouses, so two at 20% give 0.4.
			totalProt += wh.m_protectPercent/100.0f;
		}

		// Loot is stored resources minus total protected capacity, floored at 0, times (1 − total
		// protection). For example, 1000 carbon with 300 capacity and 0.4 protection gives 420.
		hba.attackInfo.loot.Carbon = (int)(Math.Max(0, PrefabSingleton<Player>.instance.m_playerProfile.carbon - r[2])*(1-totalProt));
		hba.attackInfo.loot.Iridium = (int)(Math.Max(0, PrefabSingleton<Player>.instance.m_playerProfile.iridium - r[1])*(1-totalProt));
		hba.attackInfo.loot.Uranium = (int)(Math.Max(0, PrefabSingleton<Player>.instance.m_playerProfile.uranium - r[3])*(1-totalProt));
		// Negative amounts subtract the computed loot from the player.
		PrefabSingleton<Player>.instance.AddResource(new TransactionParams { iridiumAmount = -(hba.attackInfo.loot.Iridium), carbonAmount = -(hba.attackInfo.loot.Carbon), uraniumAmount=-(hba.attackInfo.loot.Uranium)});
	}
}
