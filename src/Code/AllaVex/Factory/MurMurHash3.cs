/*
 * Hash reads the UTF-8 bytes four at a time as little-endian words and folds each into the running
 * hash through mixK and rotl. It then mixes in the one to three leftover bytes and the length, and
 * finishes with shifts and multiplies.
 */
using System.Text;

/**
 * MurmurHash3 x86_32 (seed 0) of a string's UTF-8 bytes: the stable type ids saved in profiles and replays.
 */
public static class MurMurHash3 {

	const uint kC1 = 0xcc9e2d51;
	const uint kC2 = 0x1b873593;

	public static int Hash(string text) {
		byte[] data = Encoding.UTF8.GetBytes(text);
		int length = data.Length;
		// Length rounded down to a multiple of 4; e.g. 11 bytes give blockEnd 8 and 3 tail bytes.
		int blockEnd = length & ~3;
		uint h = 0;
		uint k;

		for (int i = 0; i < blockEnd; i += 4) {
			k = (uint)(data[i] | data[i + 1] << 8 | data[i + 2] << 16 | data[i + 3] << 24);
			h ^= mixK(k);
			h = rotl(h, 13) * 5 + 0xe6546b64;
		}

		k = 0;
		switch (length & 3) {
			case 3:
				k ^= (uint)data[blockEnd + 2] << 16;
				goto case 2;
			case 2:
				k ^= (uint)data[blockEnd + 1] << 8;
				goto case 1;
			case 1:
				k ^= data[blockEnd];
				h ^= mixK(k);
				break;
		}

		h ^= (uint)length;
		h ^= h >> 16;
		h *= 0x85ebca6b;
		h ^= h >> 13;
		h *= 0xc2b2ae35;
		h ^= h >> 16;
		return (int)h;
	}

	static uint mixK(uint k) {
		k *= kC1;
		k = rotl(k, 15);
		return k * kC2;
	}

	static uint rotl(uint x, int r) {
		return (x << r) | (x >> (32 - r));
	}
}
