/**
 * The kinds of event that happen to a player while away; the byte value is stored with the event.
 */
public enum eOfflineEventTypes : byte {
	None,
	NoEvent,
	HomebaseAttacked,
	ResourcebaseAttacked,
	HomebaseScouted,
	AttackedInfoUpload,
	ColonyLost,
	AddFriend
}
