using System.Collections.Generic;

namespace RMGlib.Core.Utility
{
    public static class ListUtil
    {
        /// <summary>
        /// Fisher-Yates shuffle in place, drawing only from NativeRandom. After the same reset, two
        /// lists of equal length get the same permutation.
        /// </summary>
        public static void Shuffle<T>(List<T> list)
        {
            for (int i = list.Count - 1; i > 0; i--)
            {
                int j = NativeRandom.nextInt(i + 1);
                T temp = list[i];
                list[i] = list[j];
                list[j] = temp;
            }
        }
    }
}
