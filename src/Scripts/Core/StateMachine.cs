/**
 * A state machine without an owner: CWStateMachine with no KillableController, so no state FX and no
 * invokes. When logToFile is set, each state change goes to that log.
 */
public class StateMachine<TLabel> : CWStateMachine<TLabel> {

	public PSLog.FileFlag? logToFile;

	public StateMachine() : base(null) {
	}

	public new void changeState(TLabel newState) {
		if (logToFile.HasValue) {
			PSLog.Log(logToFile.Value, PSLog.Level.Normal, "{0} -> {1}", typeof(TLabel).FullName.Replace('+', '.'), newState);
		}
		base.changeState(newState);
	}
}
