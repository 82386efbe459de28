/**
 * Why the game stopped at the network error screen.
 */
public enum NetworkError {
	ConnectionLost,
	BaseIsUnderAttack
}
