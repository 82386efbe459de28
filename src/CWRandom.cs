/**
 * The game's own seedable random numbers: the same seed gives the same sequence on every platform, so a
 * battle replays as it was fought. A 32-bit xorshift generator; counter tells how many numbers were drawn.
 */
public static class CWRandom {

	static int m_seed;
	static uint m_state = mix(0);
	static int m_counter;

	public static int seed {
		get { return m_seed; }
		set {
			m_seed = value;
			m_state = mix(value);
			m_counter = 0;
		}
	}

	public static int counter {
		get { return m_counter; }
	}

	// min inclusive, max exclusive (min when max <= min), like UnityEngine.Random.Range(int, int)
	public static int Range(int min, int max) {
		if (max <= min) {
			return min;
		}
		return min + (int)(((ulong)next() * (ulong)((long)max - min)) >> 32);
	}

	// both ends inclusive, like UnityEngine.Random.Range(float, float)
	public static float Range(float min, float max) {
		return min + (max - min) * ((next() >> 8) / 16777215f);
	}

	static uint next() {
		m_counter++;
		m_state ^= m_state << 13;
		m_state ^= m_state >> 17;
		m_state ^= m_state << 5;
		return m_state;
	}

	// spreads the seed's bits (MurmurHash3's finalizer) so that nearby seeds start far apart; never 0, which xorshift can't leave
	static uint mix(int seed) {
		uint x = (uint)seed + 0x9E3779B9u;
		x = (x ^ (x >> 16)) * 0x85ebca6bu;
		x = (x ^ (x >> 13)) * 0xc2b2ae35u;
		x ^= x >> 16;
		return x != 0 ? x : 1u;
	}
}
