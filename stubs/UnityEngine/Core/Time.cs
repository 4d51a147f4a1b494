// Engine stand-in: frame time, advanced by the host's frame loop (Host/EngineHost.cs).
namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; } = 1f / 60f;
        public static float unscaledTime { get; internal set; }
        internal static float unscaledDeltaTime { get; set; } = 1f / 60f;
        /// <summary>
        /// Advanced by frame steps, not read from a real clock as in Unity.
        /// </summary>
        public static float realtimeSinceStartup { get; internal set; }
        public static int frameCount { get; internal set; }
        public static float timeScale { get; set; } = 1f;

        internal static void Advance(float unscaledDelta)
        {
            unscaledDeltaTime = unscaledDelta;
            deltaTime = unscaledDelta * timeScale;
            unscaledTime += unscaledDelta;
            realtimeSinceStartup += unscaledDelta;
            time += deltaTime;
            frameCount++;
        }
    }
}
