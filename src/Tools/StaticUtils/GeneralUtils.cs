namespace Elravo.Tools.StaticUtils
{
    public static class GeneralUtils
    {
        /// <summary>
        /// Compares two version number arrays element by element (missing elements count as 0).
        /// </summary>
        /// <returns>&lt; 0 when aFirst is lower, 0 when equal, &gt; 0 when aFirst is higher.</returns>
        public static int CompareVersionNumbers(int[] aFirst, int[] aSecond)
        {
            var lFirst = aFirst ?? new int[0];
            var lSecond = aSecond ?? new int[0];
            int lCount = lFirst.Length > lSecond.Length ? lFirst.Length : lSecond.Length;
            for (int i = 0; i < lCount; i++)
            {
                int lA = i < lFirst.Length ? lFirst[i] : 0;
                int lB = i < lSecond.Length ? lSecond[i] : 0;
                if (lA != lB)
                {
                    return lA < lB ? -1 : 1;
                }
            }

            return 0;
        }
    }
}
