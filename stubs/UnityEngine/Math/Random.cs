// Stand-in for Unity's Random: a seedable xorshift128 generator shared by the whole game (InitState makes it repeatable).
using System;

namespace UnityEngine
{
    public static class Random
    {
        static readonly object gate = new object();
        static uint s0, s1, s2, s3;

        static Random() { Seed((int)DateTime.UtcNow.Ticks ^ Environment.ProcessId); }

        public static void InitState(int seed) { lock (gate) Seed(seed); }

        // Spreads the seed over the four state words (splitmix64 steps); the state is never all zero.
        static void Seed(int seed)
        {
            ulong z = (ulong)(uint)seed;
            uint Mix()
            {
                z += 0x9E3779B97F4A7C15ul;
                ulong m = z;
                m = (m ^ (m >> 30)) * 0xBF58476D1CE4E5B9ul;
                m = (m ^ (m >> 27)) * 0x94D049BB133111EBul;
                return (uint)((m ^ (m >> 31)) >> 16);
            }
            s0 = Mix(); s1 = Mix(); s2 = Mix(); s3 = Mix();
            if ((s0 | s1 | s2 | s3) == 0) s3 = 1;
        }

        static uint Next()
        {
            uint t = s0 ^ (s0 << 11);
            s0 = s1; s1 = s2; s2 = s3;
            s3 = s3 ^ (s3 >> 19) ^ t ^ (t >> 8);
            return s3;
        }

        // A float in [0, 1], both ends included.
        static float NextFloat() => (Next() >> 9) / (float)0x7FFFFF;

        /// <summary>A float in [0, 1], both ends included.</summary>
        public static float value { get { lock (gate) return NextFloat(); } }

        /// <summary>A float in [minInclusive, maxInclusive].</summary>
        public static float Range(float minInclusive, float maxInclusive)
        {
            float t = value;
            return minInclusive + (maxInclusive - minInclusive) * t;
        }

        /// <summary>An int in [minInclusive, maxExclusive); minInclusive when maxExclusive &lt;= minInclusive.</summary>
        public static int Range(int minInclusive, int maxExclusive)
        {
            if (maxExclusive <= minInclusive) return minInclusive;
            uint span = (uint)((long)maxExclusive - minInclusive);
            uint n;
            lock (gate) n = Next();
            return (int)(minInclusive + n % span);
        }

        /// <summary>A point uniformly distributed inside the unit sphere.</summary>
        public static Vector3 insideUnitSphere
        {
            get
            {
                lock (gate)
                {
                    Vector3 d = Direction();
                    float r = (float)Math.Cbrt(NextFloat());
                    return d * r;
                }
            }
        }

        /// <summary>A point uniformly distributed on the surface of the unit sphere.</summary>
        public static Vector3 onUnitSphere { get { lock (gate) return Direction(); } }

        static Vector3 Direction()
        {
            float z = NextFloat() * 2f - 1f, phi = NextFloat() * 2f * Mathf.PI;
            float rr = (float)Math.Sqrt(Math.Max(0f, 1f - z * z));
            return new Vector3(rr * (float)Math.Cos(phi), rr * (float)Math.Sin(phi), z);
        }
    }
}
