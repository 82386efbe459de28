/**
 * Who holds a planet (Planet.GetPlanetOwnerType); Scavenger and OtherPlayer are 1 and 2 (PlanetPopup casts them).
 */
public enum ePlanetOwnerType {
	None,
	Scavenger,
	OtherPlayer,
	Me,
	Empty
}
