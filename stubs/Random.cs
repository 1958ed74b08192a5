// Stand-in for the engine's random numbers (UnityEngine.Random): a seeded xorshift generator, so the game's scripts run here.
using System;

namespace UnityEngine
{
    /// <summary>
    /// One global xorshift128 generator. InitState(seed) or restoring a saved <see cref="state"/>
    /// repeats the same sequence; until then it starts from the clock.
    /// </summary>
    public static class Random
    {
        [Serializable]
        public struct State
        {
            [SerializeField] internal uint s0, s1, s2, s3;
        }

        private static State s_state = Seeded(Environment.TickCount);

        public static State state
        {
            get => s_state;
            set => s_state = value;
        }

        public static void InitState(int seed) => s_state = Seeded(seed);

        private static State Seeded(int seed)
        {
            // Each word comes from a step of a 32-bit mixing sequence, so every seed (0 too)
            // gives a non-zero state.
            uint z = (uint)seed;
            uint Next()
            {
                z += 0x9E3779B9u;
                uint m = z;
                m = (m ^ (m >> 16)) * 0x85EBCA6Bu;
                m = (m ^ (m >> 13)) * 0xC2B2AE35u;
                return m ^ (m >> 16);
            }
            var s = new State { s0 = Next(), s1 = Next(), s2 = Next(), s3 = Next() };
            if ((s.s0 | s.s1 | s.s2 | s.s3) == 0) s.s0 = 1;
            return s;
        }

        private static uint NextUInt()
        {
            uint t = s_state.s0 ^ (s_state.s0 << 11);
            s_state.s0 = s_state.s1;
            s_state.s1 = s_state.s2;
            s_state.s2 = s_state.s3;
            s_state.s3 = s_state.s3 ^ (s_state.s3 >> 19) ^ t ^ (t >> 8);
            return s_state.s3;
        }

        /// <summary>A number in [0, 1], both ends included.</summary>
        public static float value => (NextUInt() & 0x7FFFFFu) / (float)0x7FFFFF;

        /// <summary>A number between min and max, both ends included.</summary>
        public static float Range(float min, float max)
        {
            float t = value;
            float r = min * (1f - t) + max * t;
            return Math.Clamp(r, Math.Min(min, max), Math.Max(min, max));
        }

        /// <summary>An integer from min up to but not including max (min itself when they are equal).</summary>
        public static int Range(int min, int max)
        {
            long span = (long)max - min;
            if (span == 0) return min;
            if (span > 0) return (int)(min + NextUInt() % span);
            return (int)(min - NextUInt() % -span);
        }
    }
}
