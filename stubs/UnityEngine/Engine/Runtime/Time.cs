// Stands in for the Unity engine: Time. Game time advances by a fixed step per frame of PlayerLoopHost.
namespace UnityEngine
{
    public static class Time
    {
        private static float s_TimeScale = 1f;

        /// <summary>Scaled game time in seconds since the start (or the last PlayerLoopHost.Reset).</summary>
        public static float time { get { return PlayerLoopHost.s_Time; } }

        public static float deltaTime { get { return PlayerLoopHost.s_DeltaTime; } }

        public static float unscaledTime { get { return PlayerLoopHost.s_UnscaledTime; } }

        /// <summary>Frames run since the start (or the last PlayerLoopHost.Reset).</summary>
        public static int frameCount { get { return PlayerLoopHost.s_FrameCount; } }

        public static float timeScale
        {
            get { return s_TimeScale; }
            set { s_TimeScale = value; }
        }
    }
}
