/**
 * The resources; the value indexes per-resource arrays.
 */
public enum eResourceType {
	Iridium,
	Carbon,
	Uranium,
	Quanta,
	None
}
