// Stand-in for Unity's engine (UnityEngine): the frame clock, advanced by Host.Frame (1/60 s a frame).
namespace UnityEngine {
    public static class Time {
        internal const double FrameSeconds = 1.0 / 60.0;
        internal static double s_Time, s_UnscaledTime;
        internal static float s_DeltaTime, s_UnscaledDeltaTime;

        public static float time { get { return (float)s_Time; } }
        public static float unscaledTime { get { return (float)s_UnscaledTime; } }
        public static float deltaTime { get { return s_DeltaTime; } }
        public static float unscaledDeltaTime { get { return s_UnscaledDeltaTime; } }
        // The stand-in's real time is its frame clock, so runs are repeatable.
        public static float realtimeSinceStartup { get { return (float)s_UnscaledTime; } }
        public static int frameCount { get; internal set; }
        public static float timeScale { get; set; } = 1f;

        internal static void Advance() {
            frameCount++;
            s_UnscaledDeltaTime = (float)FrameSeconds;
            s_DeltaTime = (float)(FrameSeconds * timeScale);
            s_UnscaledTime += FrameSeconds;
            s_Time += FrameSeconds * timeScale;
        }

        internal static void Reset() {
            s_Time = s_UnscaledTime = 0;
            s_DeltaTime = s_UnscaledDeltaTime = 0f;
            frameCount = 0;
            timeScale = 1f;
        }
    }
}
