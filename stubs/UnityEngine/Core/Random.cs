// Engine stand-in: the engine's random numbers (seedable with InitState).
namespace UnityEngine
{
    public static class Random
    {
        static System.Random s_Random = new System.Random();

        public static void InitState(int seed) => s_Random = new System.Random(seed);

        // A float in [0, 1], both ends included.
        public static float value => (float)(s_Random.Next(0, 16777217) / 16777216.0);

        // Floats: min and max included. Ints: max excluded (min when max <= min).
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;
        public static int Range(int minInclusive, int maxExclusive) =>
            maxExclusive <= minInclusive ? minInclusive : s_Random.Next(minInclusive, maxExclusive);
    }
}
