/**
 * Who holds a planet (Planet.GetPlanetOwnerType); Scavenger and OtherPlayer are 1 and 2 (PlanetPopup casts them).
 * Empty, an explored planet without opponent (one the player conquered: PlanetConqueredByMe drops its opponent), is Me.
 */
public enum ePlanetOwnerType {
	None,
	Scavenger,
	OtherPlayer,
	Me,
	Empty = Me
}
