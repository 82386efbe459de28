using System.Diagnostics;

/**
 * Measures how long a piece of work takes, in milliseconds.
 */
public class Profiler {

	readonly Stopwatch m_stopwatch;

	Profiler() {
		m_stopwatch = Stopwatch.StartNew();
	}

	public static Profiler start(string name) {
		return new Profiler();
	}

	public long elapsedTime {
		get { return m_stopwatch.ElapsedMilliseconds; }
	}

	public long stop() {
		m_stopwatch.Stop();
		return m_stopwatch.ElapsedMilliseconds;
	}
}
