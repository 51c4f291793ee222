// Stands in for the Unity engine: Random, a seeded random source (InitState, ColorHSV).
namespace UnityEngine
{
    public static class Random
    {
        private static System.Random s_Random = new System.Random();

        public static void InitState(int seed)
        {
            s_Random = new System.Random(seed);
        }

        public static Color ColorHSV()
        {
            return Color.HSVToRGB((float)s_Random.NextDouble(), (float)s_Random.NextDouble(), (float)s_Random.NextDouble());
        }
    }
}
