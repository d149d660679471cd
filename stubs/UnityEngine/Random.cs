// Stand-in for the Unity engine: Random, the engine's shared random numbers.
namespace UnityEngine
{
    public static class Random
    {
        private static readonly System.Random Source = new System.Random();

        /// <summary>A float from min to max, both included.</summary>
        public static float Range(float min, float max) => min + (float)Source.NextDouble() * (max - min);

        /// <summary>An int from min up to max, max excluded; min when max is not above it.</summary>
        public static int Range(int min, int max) => max > min ? Source.Next(min, max) : min;
    }
}
