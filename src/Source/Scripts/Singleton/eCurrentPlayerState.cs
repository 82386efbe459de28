/**
 * A player's state as the profile table stores it (0: neither).
 */
public enum eCurrentPlayerState : byte {
	STATE_ONLINE = 1,
	STATE_UNDER_ATTACK
}
