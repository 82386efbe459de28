/**
 * The achievements, in the order of the ACHIEVEMENTS sheet.
 */
public enum eAchievements {
	Architect,
	BlazeOfGlory,
	BloodHonor,
	BrothersInArms,
	CarbonFrenzy,
	ChainOfCommand,
	CommandAndConquer,
	DemolitionMan,
	Invictus,
	Marauder,
	MedalOfHonor,
	MetalWarrior,
	Overlord,
	RaidOActive,
	SpaceTycoon,
	Stargazer,
	Starlord,
	TechMaster,
	UnfairAdvantage,
	WarHammer
}
