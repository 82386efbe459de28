/**
 * Whether a UI element's listeners let the element go on with its action.
 */
public enum eProcessControl {
	CONTINUE_PROCESSING,
	STOP_PROCESSING
}
