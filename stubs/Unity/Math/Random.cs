// Stand-in for UnityEngine.Random (Unity engine math): a real seedable xorshift128 generator; a fixed seed at start and on each world reset, so runs repeat.
using System;

namespace UnityEngine
{
    public static class Random
    {
        private const int k_DefaultSeed = 0x2A;

        private static uint s_X;
        private static uint s_Y;
        private static uint s_Z;
        private static uint s_W;

        static Random()
        {
            InitState(k_DefaultSeed);
            // A fresh world starts from the same sequence, so runs repeat.
            EngineLoop.Reset += () => InitState(k_DefaultSeed);
        }

        internal static void InitState(int seed)
        {
            // Spread the seed over the four state words with a simple linear congruential step.
            uint s = (uint)seed;
            s_X = s;
            s_Y = s_X * 1812433253u + 1u;
            s_Z = s_Y * 1812433253u + 1u;
            s_W = s_Z * 1812433253u + 1u;
            if ((s_X | s_Y | s_Z | s_W) == 0u)
            {
                s_W = 1u;
            }
        }

        private static uint NextUInt()
        {
            uint t = s_X ^ (s_X << 11);
            s_X = s_Y;
            s_Y = s_Z;
            s_Z = s_W;
            s_W = s_W ^ (s_W >> 19) ^ t ^ (t >> 8);
            return s_W;
        }

        // In [0, 1], both ends included.
        public static float value => (NextUInt() & 0x7FFFFFu) / 8388607f;

        // Float range: both ends included.
        public static float Range(float minInclusive, float maxInclusive)
        {
            float t = value;
            return minInclusive + (maxInclusive - minInclusive) * t;
        }

        // Int range: max excluded (when max < min, the result lies in (max, min]).
        public static int Range(int minInclusive, int maxExclusive)
        {
            if (minInclusive == maxExclusive)
            {
                return minInclusive;
            }
            if (minInclusive < maxExclusive)
            {
                uint span = (uint)(maxExclusive - minInclusive);
                return (int)(minInclusive + NextUInt() % span);
            }
            uint back = (uint)(minInclusive - maxExclusive);
            return (int)(minInclusive - NextUInt() % back);
        }

        public static Vector3 insideUnitSphere
        {
            get
            {
                while (true)
                {
                    Vector3 p = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f));
                    if (p.sqrMagnitude <= 1f)
                    {
                        return p;
                    }
                }
            }
        }
    }
}
