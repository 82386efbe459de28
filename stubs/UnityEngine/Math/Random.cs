// Stand-in for Unity's UnityEngine.Random (stubs/UnityEngine/Math): a seedable xorshift128 generator.
namespace UnityEngine
{
    public static class Random
    {
        const int DefaultSeed = 1;
        static uint s_x, s_y, s_z, s_w;

        /// <summary>
        /// The generator starts from the fixed seed 1, so every run yields the same sequence until
        /// InitState is called; Unity seeds its generator differently at startup, so its unseeded
        /// sequence changes between runs.
        /// </summary>
        static Random() { ResetState(); }

        public static void InitState(int seed)
        {
            s_x = (uint)seed;
            s_y = s_x * 1812433253u + 1u;
            s_z = s_y * 1812433253u + 1u;
            s_w = s_z * 1812433253u + 1u;
        }

        // Not Unity API: the Engine reseeds to this fixed state between tests.
        public static void ResetState() => InitState(DefaultSeed);

        static uint next()
        {
            uint t = s_x ^ (s_x << 11);
            s_x = s_y;
            s_y = s_z;
            s_z = s_w;
            s_w = s_w ^ (s_w >> 19) ^ t ^ (t >> 8);
            return s_w;
        }

        public static float value => (next() & 0x7FFFFFu) / 8388607f;

        public static float Range(float min, float max) => min + (max - min) * value;

        public static int Range(int min, int max)
        {
            if (min < max) return min + (int)(next() % (uint)(max - min));
            if (min > max) return min - (int)(next() % (uint)(min - max));
            return min;
        }

        public static float RandomRange(float min, float max) => Range(min, max);
    }
}
