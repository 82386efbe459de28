/*
 * EconomyData holds one cost-and-requirement bundle: minimum building and XP levels, four currency
 * amounts, a build time, instant and rush costs in quanta, and an XP reward. It is checked against
 * the live player (Player.instance profile and special building levels) by isFulfilled, and
 * purchase and rush then deduct from that profile through Player.AddResource and refresh the
 * resource HUD. Time and resource shortfalls are turned into quanta through EconomyController.
 * Static helpers do field-by-field arithmetic on bundles, and getPlayerEconomy packs the player's
 * current state into the same shape so canFulfillIf can test hypothetical states. In tutorial mode
 * the rush and instant quanta values are forced to zero.
 */
using UnityEngine;

public class EconomyData {

	public int		m_hqLevel			= 0;					// pre-requirement for upgrade. 
	public int		m_xpLevel			= 0;					// pre-requirement for upgrade.
	public int		m_factoryLevel		= 0;					// pre-requirement
	public int		m_barracksLevel		= 0;					// pre-requirement
	public int		m_radarLevel		= 0;					// pre-requirement
	public int		m_researchCenterLevel = 0;					// pre-requirement
	public int		m_carbon			= 0;					// required carbon for upgrade
	public int		m_uranium			= 0;					// required uranium for upgrade
	public int		m_iridium			= 0;					// required iridium for upgrade
	public int		m_quanta			= 0;					// required quanta for upgrade
	public int		m_instantQuanta		= 0;					// cost to upgrade instantly
	public int		m_timeToFinish		= 0;					// upgrade time
	public int		m_xpReward			= 0;					// reward xp for upgrade or deployment

	/// <summary>
	/// Backing field for rushQuanta; the property setter writes 0 here while the tutorial is
	/// active.
	/// </summary>
	int		rQ; // rush quanta
	/// <summary>
	/// Backing field for remainingRushQuanta, with the same tutorial rule as rQ.
	/// </summary>
	int		rRq; // remaining rush quanta

	public int rushQuanta 
	{
		get 
		{
			return rQ;
		}
		set 
		{
			// Whatever value is assigned, tutorial mode stores 0, so every computed or copied rush
			// cost reads as free during the tutorial.
			rQ = Singleton<StoryController>.instance.isInTutorialMode() ? 0 : value;
		}
	}

	public int remainingRushQuanta 
	{
		get 
		{
			return rRq;
		}
		set 
		{
			rRq = Singleton<StoryController>.instance.isInTutorialMode() ? 0 : value;
		}
	}

	/// <summary>
	/// Converts the full m_timeToFinish into quanta and stores it in rushQuanta, so later calls to
	/// calculateRemainingRushQuanta can reuse it.
	/// </summary>
	public int calculateRushQuanta() {
		rushQuanta = Singleton<StoryController>.instance.isInTutorialMode() ? 0 : Singleton<EconomyController>.instance.timeToQuanta( m_timeToFinish );

		return rushQuanta;
	}

	/// <summary>
	/// Scales the full rush cost by the fraction of time left and rounds up. Example:
	/// m_timeToFinish 600, rushQuanta 30, remainingSeconds 100 gives 100/600*30 = 5; 101 seconds
	/// gives 5.05, which becomes 6. The float division keeps fractions before the ceiling.
	/// </summary>
	public int calculateRemainingRushQuanta( float remainingSeconds ) {

		if( Singleton<StoryController>.instance.isInTutorialMode() )
			return 0;

		if( m_timeToFinish == 0 || remainingSeconds <= 0 )
			return 0;

		// The rush cost is computed lazily. If timeToQuanta yields 0, it is recomputed on every
		// call.
		if( rushQuanta == 0 ) {
			calculateRushQuanta();
		}

		// m_timeToFinish is already non-zero here, so only a zero rushQuanta takes the 0 branch.
		// The result is also stored for rush and canFulfillRemainingRush.
		remainingRushQuanta = ( m_timeToFinish * rushQuanta ) != 0 ? Mathf.CeilToInt( remainingSeconds / m_timeToFinish * rushQuanta ) : 0;

		return remainingRushQuanta;
	}

	/// <summary>
	/// amount multiplies every currency cost. A failed isFulfilled(amount) returns false before
	/// anything is deducted or logged.
	/// </summary>
	public bool purchase(int amount = 1)
	{
		if(!isFulfilled(amount))
		{
			return false;
		}
		
		// Catch edge case: Purchasing 0 amount (do not know how this can happen).
		if(amount == 0)
		{
			Debug.LogWarningFormat("Purchasing 0 amount!");
			return true;
		}
		
		// Deduct resources, but only if there are any. (Otherwise the Purchase FX gets triggered incorrectly.)
		if(m_carbon != 0 || m_iridium != 0 || m_uranium != 0 || m_quanta != 0)
		{
			// Costs are passed negated and scaled. For example, amount 2 with m_carbon 50 sends
			// carbonAmount -100.
			Player.instance.AddResource( new TransactionParams(){ 
				carbonAmount = -amount * m_carbon, 
				iridiumAmount = -amount * m_iridium, 
				uraniumAmount = -amount * m_uranium, 
				quantaAmount = -amount * m_quanta
			} );
		}
		
		// Debug logging.
		if(Player.instance.m_debugEconomyActions)
		{
			// Placeholders 4 and 5 print the amount and an "s" suffix for any amount other than 1.
			Debug.LogFormat("Purchasing {4} amount{5}. Spending total:\n{0} carbon\n{1} iridium\n{2} uranium\n{3} quanta",
				amount * m_carbon, amount * m_iridium, amount * m_uranium, amount * m_quanta,
				amount, amount == 1 ? string.Empty : "s");
		}
		
		// Refresh HUD.
		if((Mathf.Abs(m_carbon) + Mathf.Abs(m_iridium) + Mathf.Abs(m_uranium) + Mathf.Abs(m_quanta)) != 0 && ResourceHUDScreenController.instance != null)
		{
			// The absolute-value sum is non-zero whenever any currency cost is set, including a
			// negative one. The HUD is touched only if its instance exists.
			ResourceHUDScreenController.instance.setRefresh(false);
		}
		
		return true;
	}
	
	/// <summary>
	/// Compares against the remaining rush cost last stored, not the full rushQuanta.
	/// </summary>
	public bool canFulfillRemainingRush() {
		return Player.instance.m_playerProfile.quanta >= remainingRushQuanta;
	}
	
	/// <summary>
	/// Spends exactly the remainingRushQuanta value stored at this moment, so
	/// calculateRemainingRushQuanta has to run first for the cost to reflect the time left.
	/// </summary>
	public bool rush() {
		if( !canFulfillRemainingRush() )
			return false;
		
		Player.instance.AddResource( new TransactionParams(){
			quantaAmount = -remainingRushQuanta,
			showOverflowNotification = false
		});
		
		if(Player.instance.m_debugEconomyActions)
		{
			Debug.LogFormat("Spending {0} quanta with rush", remainingRushQuanta);
		}
		
		// Both rush values are cleared, so the next calculateRemainingRushQuanta recomputes
		// rushQuanta from m_timeToFinish.
		rushQuanta = 0;
		remainingRushQuanta = 0;
		
		ResourceHUDScreenController.instance.setRefresh(false);
		
		return true;
	}
	    
    /// <summary>
    /// Returns null when everything is met. Otherwise it returns a new bundle holding only the
    /// currency shortfalls, clamped at zero (need 300 carbon, have 120, gives 180). Levels are not
    /// carried over, so a bundle that fails only on a level comes back with all-zero currencies.
    /// </summary>
    public EconomyData getMissingResources()
    {
    	if(isFulfilled()) return null;

    	PlayerProfileData profile = Player.instance.m_playerProfile;

    	return new EconomyData() {
    		m_carbon  = Mathf.Max(0, m_carbon  - profile.carbon),
    		m_iridium = Mathf.Max(0, m_iridium - profile.iridium),
    		m_uranium = Mathf.Max(0, m_uranium - profile.uranium),
    		m_quanta  = Mathf.Max(0, m_quanta  - profile.quanta)
    	};
    }

    /// <summary>
    /// Prices the shortfall in quanta. For each currency, the whole cost is converted by
    /// EconomyController and scaled by the fraction missing, then floored. For example, m_carbon
    /// 200, missing 50, conversion 40 gives 50/200*40 = 10. Max(1, …) adds at least 1 for every
    /// non-zero currency cost, even one with nothing missing. A quanta shortfall is added as-is.
    /// </summary>
    public int getMissingResourcesInQuanta()
    {
    	if( (m_carbon + m_iridium + m_uranium + m_quanta + m_instantQuanta) == 0 )
    		return 0;

    	EconomyData missingResources = getMissingResources();

    	// Null means isFulfilled passed, so nothing needs buying.
    	if( missingResources == null ) return 0;

        int q = 0;

    	q += m_carbon 	== 0 ? 0 : Mathf.Max(1, Mathf.FloorToInt(		missingResources.m_carbon		/ (float)m_carbon  * Singleton<EconomyController>.instance.carbonOrUraniumToQuanta(m_carbon) ) );
    	q += m_iridium 	== 0 ? 0 : Mathf.Max(1, Mathf.FloorToInt(		missingResources.m_iridium		/ (float)m_iridium * Singleton<EconomyController>.instance.iridiumToQuanta(m_iridium) ) );
    	q += m_uranium 	== 0 ? 0 : Mathf.Max(1, Mathf.FloorToInt(		missingResources.m_uranium		/ (float)m_uranium * Singleton<EconomyController>.instance.carbonOrUraniumToQuanta(m_uranium) ) );
    	q += m_quanta 	== 0 ? 0 : 	missingResources.m_quanta;

    	// Reports the missing amounts to GameStats on every call, whether or not the caller goes
    	// on to buy them.
    	Singleton<GameStats>.instance.ResourcePurchasedWithQuanta( missingResources.m_iridium, missingResources.m_carbon, missingResources.m_uranium );

    	return q;
    }

    /// <summary>
    /// Instant cost is the resource conversion plus the full rush cost. calculateRushQuanta also
    /// overwrites rushQuanta as a side effect.
    /// </summary>
    public void calculateResourcesAndTimeToQuanta()
    {
    	m_instantQuanta = Singleton<StoryController>.instance.isInTutorialMode() ? 0 : Singleton<EconomyController>.instance.resourcesToQuanta(this) + calculateRushQuanta();
    }
	
	/// <summary>
	/// A requirement of zero or less is skipped. Currency requirements scale with amount, so amount
	/// 3 with m_uranium 40 needs at least 120 uranium. Building levels come from
	/// Player.getSpecialBuildingLevel, and the XP level from Player.m_xpLevel.
	/// </summary>
	public bool isFulfilled(int amount = 1)
	{
		PlayerProfileData profile = Player.instance.m_playerProfile;

		int hqLevel = Player.instance.getSpecialBuildingLevel( Building.eSpecialBuildingType.Hq );
		int barracksLevel = Player.instance.getSpecialBuildingLevel( Building.eSpecialBuildingType.Barracks );
		int factoryLevel = Player.instance.getSpecialBuildingLevel( Building.eSpecialBuildingType.Factory );
		int radarLevel = Player.instance.getSpecialBuildingLevel( Building.eSpecialBuildingType.Radar );
		int researchCenterLevel = Player.instance.getSpecialBuildingLevel( Building.eSpecialBuildingType.ResearchCenter );


        // Make sure all required systems are built
        return 		(m_hqLevel 	 		<= 0 || hqLevel 			>= m_hqLevel)
        		&&  (m_xpLevel 		<= 0 || Player.instance.m_xpLevel 		>= m_xpLevel)
        		&&  (m_factoryLevel <= 0 || factoryLevel		>= m_factoryLevel)
        		&&  (m_barracksLevel <= 0 || barracksLevel		>= m_barracksLevel)
        		&&  (m_radarLevel <= 0 || radarLevel 		>= m_radarLevel)
        		&&  (m_researchCenterLevel <= 0 || researchCenterLevel >= m_researchCenterLevel)

        		&&  (m_carbon * amount 		<= 0 || profile.carbon 	>= m_carbon * amount)
        		&&  (m_uranium * amount 	<= 0 || profile.uranium	>= m_uranium * amount)
        		&&  (m_iridium * amount 	<= 0 || profile.iridium >= m_iridium * amount)

        		&&  (m_quanta * amount 		<= 0 || profile.quanta 	>= m_quanta * amount);
	}

	/// <summary>
	/// Builds a readable list with one line per positive field and a pass/fail or
	/// possible/not-possible verdict from the live profile. Verdicts use a single unit, with no
	/// amount multiplier. Levels are listed for HQ, XP, factory and barracks.
	/// </summary>
	public override string ToString()
	{
		PlayerProfileData profile = Player.instance.m_playerProfile;

		string data = string.Empty;

        if( m_hqLevel 			> 0 ) 	data += string.Format("HQ Level: {0} - {1}\n",							m_hqLevel, Player.instance.getSpecialBuildingLevel( Building.eSpecialBuildingType.Hq ) >= m_hqLevel ? "success" : "fail");
        if( m_xpLevel		> 0 ) 	data += string.Format("XP Level: {0} - {1}\n",							m_xpLevel, Player.instance.m_xpLevel >= m_xpLevel ? "success" : "fail");
        if( m_factoryLevel 		> 0 ) 	data += string.Format("Factory Level: {0} - {1}\n",						m_factoryLevel, Player.instance.getSpecialBuildingLevel( Building.eSpecialBuildingType.Factory ) >= m_factoryLevel ? "success" : "fail");
        if( m_barracksLevel 	> 0 ) 	data += string.Format("Barracks Level: {0} - {1}\n",					m_barracksLevel, Player.instance.getSpecialBuildingLevel( Building.eSpecialBuildingType.Barracks ) >= m_barracksLevel ? "success" : "fail");
		if( m_carbon            > 0 ) 	data += string.Format("Carbon Amount: {0} - {1}\n",						m_carbon, profile.carbon >= m_carbon ? "success" : "fail");
		if( m_uranium           > 0 ) 	data += string.Format("Uranium Amount: {0} - {1}\n",					m_uranium, profile.uranium >= m_uranium ? "success" : "fail");
		if( m_iridium           > 0 ) 	data += string.Format("Iridium Amount: {0} - {1}\n",					m_iridium, profile.iridium >= m_iridium ? "success" : "fail");
		if( m_quanta            > 0 ) 	data += string.Format("Quanta Amount: {0} - {1}\n",						m_quanta, profile.quanta >= m_quanta ? "success" : "fail");
		if( m_timeToFinish      > 0 ) 	data += string.Format("Time to finish: {0}\n",							m_timeToFinish);
		if( rushQuanta			> 0 )	data += string.Format("Quanta Amount to rush: {0} - {1}\n",				rushQuanta, profile.quanta >= rushQuanta ? "possible" : "not possible");
		if( m_instantQuanta     > 0 ) 	data += string.Format("Quanta Amount to build instantly: {0} - {1}\n",	m_instantQuanta, profile.quanta >= m_instantQuanta ? "possible" : "not possible");
		if( m_xpReward          > 0 ) 	data += string.Format("XP Reward: {0}\n",							m_xpReward);

        return (string.IsNullOrEmpty(data) ? "Upgrade/build requirements: none" : "Upgrade/build requirements:\n" + data);
	}

	/// <summary>
	/// Difference between the specified upgrade targets, or between fully upgraded and unupgraded, etc.
	/// Final values are next - current, such that all properties are set to zero if currentEconomy == nextEconomy.
	/// </summary>
	/// <returns>The difference.</returns>
	/// <param name="nextEconomy">Final state / next state.</param>
	/// <param name="currentEconomy">Except state / current state.</param>
	/// <param name="currenciesOnly">If set to <c>true</c> don't include levels or other unchangeable requirements.</param>
	public static EconomyData difference(EconomyData nextEconomy, EconomyData currentEconomy, bool currenciesOnly)
	{
        // Stuff can be null, returning null does not make sense though. Instead, return something that 
        // can be combined with the current economy and will result in it no changing, as in "difference from now".
        if(nextEconomy == null) return null;
		// Hands back the nextEconomy instance itself rather than a copy, so changes to the result
		// also change nextEconomy.
		if(currentEconomy == null) return nextEconomy;
		
		EconomyData economyDifference;

		// The clone keeps nextEconomy's levels, time and XP reward untouched, and only currencies
		// and quanta are then replaced by differences. The fresh object starts at zero and gets
		// every field differenced below.
		if(currenciesOnly)
		{
			// Clone the next target state, then subtract the current resources from it to get the difference.
			economyDifference = (EconomyData)nextEconomy.MemberwiseClone();
        }
        else
        {
            economyDifference = new EconomyData();
		}

		// Actually calculate the difference and store it.
		economyDifference.m_carbon  = nextEconomy.m_carbon  - currentEconomy.m_carbon;
		economyDifference.m_uranium = nextEconomy.m_uranium - currentEconomy.m_uranium;
		economyDifference.m_iridium = nextEconomy.m_iridium - currentEconomy.m_iridium;
		economyDifference.m_quanta  = nextEconomy.m_quanta  - currentEconomy.m_quanta;
		economyDifference.m_instantQuanta = nextEconomy.m_instantQuanta - currentEconomy.m_instantQuanta;

		// These writes go through the property setters, so both differences are 0 in tutorial
		// mode.
		economyDifference.rushQuanta = nextEconomy.rushQuanta - currentEconomy.rushQuanta;
		economyDifference.remainingRushQuanta = nextEconomy.remainingRushQuanta - currentEconomy.remainingRushQuanta;

		// If we're only looking at currencies, just return the difference. Also skip the local difference.
		if(currenciesOnly) return economyDifference;

		// Calculate the actual rest of the difference.
		economyDifference.m_hqLevel = nextEconomy.m_hqLevel - currentEconomy.m_hqLevel;
		economyDifference.m_xpLevel = nextEconomy.m_xpLevel - currentEconomy.m_xpLevel;
		economyDifference.m_factoryLevel = nextEconomy.m_factoryLevel - currentEconomy.m_factoryLevel;
		economyDifference.m_barracksLevel = nextEconomy.m_barracksLevel - currentEconomy.m_barracksLevel;
		economyDifference.m_radarLevel = nextEconomy.m_radarLevel - currentEconomy.m_radarLevel;
		economyDifference.m_researchCenterLevel = nextEconomy.m_researchCenterLevel - currentEconomy.m_researchCenterLevel;

		economyDifference.m_timeToFinish = nextEconomy.m_timeToFinish - currentEconomy.m_timeToFinish;
		economyDifference.m_xpReward = nextEconomy.m_xpReward - currentEconomy.m_xpReward;

		return economyDifference;
	}

	/// <summary>
	/// A null source gives an all-zero bundle. Otherwise currencies, quanta, time and XP reward are
	/// scaled and rounded to int (amount 1.5 with m_carbon 30 gives 45), while level requirements
	/// are copied unchanged from the clone.
	/// </summary>
	public static EconomyData multiply(EconomyData sourceEconomy, float amount) 
	{
		EconomyData economyMultiply = new EconomyData();

		if( sourceEconomy == null )
			return economyMultiply;

		economyMultiply = (EconomyData)sourceEconomy.MemberwiseClone();

		economyMultiply.m_carbon = Mathf.RoundToInt( amount * economyMultiply.m_carbon );
		economyMultiply.m_uranium = Mathf.RoundToInt( amount * economyMultiply.m_uranium );
		economyMultiply.m_iridium = Mathf.RoundToInt( amount * economyMultiply.m_iridium );
		economyMultiply.m_quanta = Mathf.RoundToInt( amount * economyMultiply.m_quanta );
		economyMultiply.m_instantQuanta = Mathf.RoundToInt( amount * economyMultiply.m_instantQuanta );
		economyMultiply.m_timeToFinish = Mathf.RoundToInt( amount * economyMultiply.m_timeToFinish );

		economyMultiply.rushQuanta = Mathf.RoundToInt( amount * economyMultiply.rushQuanta );
		economyMultiply.remainingRushQuanta = Mathf.RoundToInt( amount * economyMultiply.remainingRushQuanta );

		economyMultiply.m_xpReward = Mathf.RoundToInt( amount * economyMultiply.m_xpReward );


		// Remove all benefits of using quanta for tutorial
		if(Singleton<StoryController>.instance.isInTutorialMode())
		{
			economyMultiply.rushQuanta = 0;
			economyMultiply.m_instantQuanta = 0;
			economyMultiply.m_timeToFinish = Mathf.Min(economyMultiply.m_timeToFinish, 3);
		}

		return economyMultiply;
	}
    
	/// <summary>
	/// Same rules as isFulfilled, but tested against a supplied bundle, for example from
	/// getPlayerEconomy or a modified copy of it. A null state always fails.
	/// </summary>
	public bool canFulfillIf(EconomyData theoreticalState, int amount)
	{
		if(theoreticalState == null) return false;
		
        // Make sure all required systems are built
        return 		(m_hqLevel 	 			<= 0 || theoreticalState.m_hqLevel 	 			>= m_hqLevel)
        		&&  (m_xpLevel 		<= 0 || theoreticalState.m_xpLevel 		>= m_xpLevel)
        		&&  (m_factoryLevel 	<= 0 || theoreticalState.m_factoryLevel 		>= m_factoryLevel)
        		&&  (m_barracksLevel 	<= 0 || theoreticalState.m_barracksLevel 		>= m_barracksLevel)
        		&&  (m_radarLevel 	<= 0 || theoreticalState.m_radarLevel 		>= m_radarLevel)
        		&&  (m_researchCenterLevel 	<= 0 || theoreticalState.m_researchCenterLevel 		>= m_researchCenterLevel)

        		&&  (m_carbon * amount 		<= 0 || theoreticalState.m_carbon 	>= m_carbon * amount)
        		&&  (m_uranium * amount 	<= 0 || theoreticalState.m_uranium	>= m_uranium * amount)
        		&&  (m_iridium * amount 	<= 0 || theoreticalState.m_iridium 	>= m_iridium * amount)
        		

        		&&  (m_quanta * amount 		<= 0 || theoreticalState.m_quanta 	>= m_quanta * amount);
	}

	/// <summary>
	/// Snapshot of the player's current building levels, XP level and four currencies. Time, rush,
	/// instant and reward fields stay zero.
	/// </summary>
	public static EconomyData getPlayerEconomy()
	{
		EconomyData result = new EconomyData();

		PlayerProfileData playerProfile = Player.instance.m_playerProfile;

		result.m_hqLevel = Player.instance.getSpecialBuildingLevel(Building.eSpecialBuildingType.Hq);
        result.m_barracksLevel = Player.instance.getSpecialBuildingLevel(Building.eSpecialBuildingType.Barracks);
        result.m_factoryLevel = Player.instance.getSpecialBuildingLevel(Building.eSpecialBuildingType.Factory);
        result.m_radarLevel = Player.instance.getSpecialBuildingLevel(Building.eSpecialBuildingType.Radar);
        result.m_researchCenterLevel = Player.instance.getSpecialBuildingLevel(Building.eSpecialBuildingType.ResearchCenter);

		result.m_xpLevel = Player.instance.m_xpLevel;

		result.m_carbon = playerProfile.carbon;
		result.m_uranium = playerProfile.uranium;
		result.m_iridium = playerProfile.iridium;
		result.m_quanta = playerProfile.quanta;

		return result;
	}

	/// <summary>
	/// Null data is treated as zero; otherwise defers to the instance check.
	/// </summary>
	/// <returns><c>true</c>, if null or zero, <c>false</c> otherwise.</returns>
	/// <param name="economyData">Economy data.</param>
	public static bool isNullOrZero(EconomyData economyData)
	{
		if(economyData == null)
			return true;

		return economyData.isZero();
    }

    /// <summary>
    /// Tests the sum of all fields, so for bundles with no negative fields a true result means
    /// every field is zero.
    /// </summary>
    public bool isZero() {
		
		return (this.m_hqLevel + this.m_xpLevel + this.m_factoryLevel + this.m_barracksLevel + 
                this.m_radarLevel + this.m_researchCenterLevel + this.m_carbon + this.m_uranium +
                this.m_iridium +  this.m_quanta + this.m_instantQuanta + this.m_timeToFinish + 
                this.rushQuanta + this.remainingRushQuanta + this.m_xpReward) == 0;
	}
	/// <summary>
	/// Returns a copy where negative currencies and rush values become 0, as can occur in results
	/// of difference. Levels, time, instant quanta and XP reward are copied as they are.
	/// </summary>
	public EconomyData clampToZero() {
		EconomyData result = (EconomyData)this.MemberwiseClone();
		result.m_carbon = Mathf.Max (0, result.m_carbon);
		result.m_iridium = Mathf.Max (0, result.m_iridium);
		result.m_uranium = Mathf.Max (0, result.m_uranium);
		result.m_quanta = Mathf.Max (0, result.m_quanta);
		result.rushQuanta = Mathf.Max (0, result.rushQuanta);
		result.remainingRushQuanta = Mathf.Max (0, result.remainingRushQuanta);
		return result;
	}


	/// <summary>
	/// Only barracks, factory and research center can match, so HQ and radar always give false. A
	/// matching type needs its level field to be non-zero.
	/// </summary>
	public bool matchesSpecialBuilding( Building.eSpecialBuildingType buildingType ) {
		return  ( buildingType == Building.eSpecialBuildingType.Barracks && m_barracksLevel!=0 ) ||
				( buildingType == Building.eSpecialBuildingType.Factory && m_factoryLevel!=0 ) ||
				( buildingType == Building.eSpecialBuildingType.ResearchCenter && m_researchCenterLevel!=0 );
	}
	
	/// <summary>
	/// Returns the first building below its required level, checked in the fixed order barracks,
	/// factory, HQ, research center, radar. It returns None when all are met or none is required.
	/// </summary>
	public Building.eSpecialBuildingType getSpecialBuildingTypeNeeded() {
		if (m_barracksLevel != 0 && Player.instance.getSpecialBuildingLevel( Building.eSpecialBuildingType.Barracks ) < m_barracksLevel)
			return Building.eSpecialBuildingType.Barracks;
		if (m_factoryLevel != 0 && Player.instance.getSpecialBuildingLevel( Building.eSpecialBuildingType.Factory ) < m_factoryLevel)
			return Building.eSpecialBuildingType.Factory;
		if (m_hqLevel != 0 && Player.instance.getSpecialBuildingLevel( Building.eSpecialBuildingType.Hq ) < m_hqLevel)
			return Building.eSpecialBuildingType.Hq;
		if (m_researchCenterLevel != 0 && Player.instance.getSpecialBuildingLevel( Building.eSpecialBuildingType.ResearchCenter ) < m_researchCenterLevel)
			return Building.eSpecialBuildingType.ResearchCenter;
		if (m_radarLevel != 0 && Player.instance.getSpecialBuildingLevel( Building.eSpecialBuildingType.Radar ) < m_radarLevel)
			return Building.eSpecialBuildingType.Radar;
		return Building.eSpecialBuildingType.None;
	}
}
