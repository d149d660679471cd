// Stand-in for the Unity engine: Time, advanced by the frame loop that the GameHost runs.
namespace UnityEngine
{
    public static class Time
    {
        private static float _fixedAccumulator;

        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float realtimeSinceStartup => (float)System.Diagnostics.Stopwatch.GetTimestamp() / System.Diagnostics.Stopwatch.Frequency - _startup;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        /// <summary>The most game time one frame may take, as the engine's project settings give it.</summary>
        public static float maximumDeltaTime { get; set; } = 1f / 3f;
        public static float fixedTime { get; private set; }
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }
        /// <summary>True while FixedUpdate runs.</summary>
        public static bool inFixedTimeStep { get; internal set; }

        private static readonly float _startup = (float)System.Diagnostics.Stopwatch.GetTimestamp() / System.Diagnostics.Stopwatch.Frequency;

        internal static void Advance(float unscaled)
        {
            frameCount++;
            unscaledDeltaTime = unscaled;
            unscaledTime += unscaled;
            // deltaTime is never clamped to maximumDeltaTime here, whereas Unity caps it there.
            // The only limit is the ten fixed steps per frame in TakeFixedSteps.
            deltaTime = unscaled * timeScale;
            time += deltaTime;
            _fixedAccumulator += deltaTime;
        }

        internal static int TakeFixedSteps()
        {
            int steps = 0;
            while (_fixedAccumulator >= fixedDeltaTime && steps < 10)
            {
                _fixedAccumulator -= fixedDeltaTime;
                fixedTime += fixedDeltaTime;
                steps++;
            }
            if (steps == 10) _fixedAccumulator = 0f;
            return steps;
        }
    }
}
