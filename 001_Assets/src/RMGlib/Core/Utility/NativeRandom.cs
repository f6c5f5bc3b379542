using System;

namespace RMGlib.Core.Utility
{
    /// <summary>
    /// One process-wide generator: the 48-bit linear congruential generator of java.util.Random.
    /// Each generation stage calls reset with its own seed, so the same seeds give the same map.
    /// </summary>
    public static class NativeRandom
    {
        private const long multiplier = 0x5DEECE66DL;
        private const long addend = 0xBL;
        private const long mask = (1L << 48) - 1;

        private static long seed = (0L ^ multiplier) & mask;

        public static void reset(long newSeed)
        {
            seed = (newSeed ^ multiplier) & mask;
        }

        private static int next(int bits)
        {
            seed = (seed * multiplier + addend) & mask;
            return (int)((ulong)seed >> (48 - bits));
        }

        /// <summary>
        /// A value in [0, bound). A bound of 0 or less throws, as there is no value to return.
        /// </summary>
        public static int nextInt(int bound)
        {
            if (bound <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(bound), "bound must be positive: " + bound);
            }

            // A power of two takes the high bits directly.
            if ((bound & -bound) == bound)
            {
                return (int)((bound * (long)next(31)) >> 31);
            }

            int bits, value;
            do
            {
                bits = next(31);
                value = bits % bound;
            } while (bits - value + (bound - 1) < 0);
            return value;
        }

        /// <summary>
        /// A value in [min, max).
        /// </summary>
        public static int nextIntRange(int min, int max)
        {
            return min + nextInt(max - min);
        }

        /// <summary>
        /// A value in [0, 1).
        /// </summary>
        public static double nextDouble()
        {
            return (((long)next(26) << 27) + next(27)) * (1.0 / (1L << 53));
        }
    }
}
