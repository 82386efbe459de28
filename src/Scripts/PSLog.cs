using UnityEngine;

/**
 * The game's log: each line is tagged with its log file and written to Unity's console at its level.
 */
public static class PSLog {

	public enum FileFlag {
		Game,
		Network,
		Story,
		Analytics,
		Common
	}

	public enum Level {
		Normal,
		Warning,
		Error,
		Exception
	}

	public static void Log(FileFlag file, Level level, string format, params object[] args) {
		string text = "[" + file + "] " + (args == null || args.Length == 0 ? format : string.Format(format, args));
		switch (level) {
			case Level.Warning:
				Debug.LogWarning(text);
				break;
			case Level.Error:
			case Level.Exception:
				Debug.LogError(text);
				break;
			default:
				Debug.Log(text);
				break;
		}
	}
}
