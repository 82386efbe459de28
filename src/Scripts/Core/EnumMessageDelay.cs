/**
 * When MessageDispatcher delivers a message: kNextUpdate waits for the next frame.
 */
public enum EnumMessageDelay {
	kNextUpdate
}
