/*
 * Adds a fill extension that sets every element of any two-dimensional array to one value; an
 * empty array is left unchanged.
 */
namespace RMGlib.Core.Utility
{
    public static class ArrayUtils
    {
        public static void fill<T>(this T[,] array, T value)
        {
            for (int i = 0; i < array.GetLength(0); i++)
            {
                for (int j = 0; j < array.GetLength(1); j++)
                {
                    array[i, j] = value;
                }
            }
        }
    }
}
