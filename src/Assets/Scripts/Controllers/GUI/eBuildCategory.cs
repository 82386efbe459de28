/**
 * What a killable is built as: the build screen's tabs; the value x 100 is in the prefab catalog's user data.
 */
public enum eBuildCategory {
	Infantry,
	Mechanized,
	Hero,
	Weaponry,
	Economy,
	Support,
	Defense,
	Mine
}
