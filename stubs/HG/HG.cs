// Stand-in for HG (not the game's library): array helpers.
using System;

namespace HG
{
    public static class ArrayUtils
    {
        public static void ArrayAppend<T>(ref T[] array, in T value)
        {
            Array.Resize(ref array, (array?.Length ?? 0) + 1);
            array[array.Length - 1] = value;
        }
    }
}
