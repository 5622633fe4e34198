// Stand-in for UnityEngine (not Unity): Random, one seeded generator.
namespace UnityEngine
{
    public static class Random
    {
        static System.Random rng = new(12345);
        public static void InitState(int seed) => rng = new System.Random(seed);
        public static float value => (float)rng.NextDouble();
        public static float Range(float min, float max) => min + (max - min) * value;
    }
}
