// Stand-in for UnityEngine.Time (Unity engine core): game time advanced by the frame loop, 1/60 s a frame.
namespace UnityEngine
{
    public static class Time
    {
        internal static float s_DeltaTime;
        internal static float s_UnscaledDeltaTime;
        internal static double s_Time;
        internal static double s_UnscaledTime;
        internal static double s_FixedTime;
        internal static int s_FrameCount;
        internal static bool s_InFixedStep;
        static float s_TimeScale = 1f;
        static float s_FixedDeltaTime = 0.02f;

        public static float deltaTime => s_InFixedStep ? s_FixedDeltaTime : s_DeltaTime;

        public static float unscaledDeltaTime => s_UnscaledDeltaTime;

        public static float time => s_InFixedStep ? (float)s_FixedTime : (float)s_Time;

        public static float unscaledTime => (float)s_UnscaledTime;

        public static double unscaledTimeAsDouble => s_UnscaledTime;

        public static float fixedTime => (float)s_FixedTime;

        public static int frameCount => s_FrameCount;

        public static float timeScale
        {
            get => s_TimeScale;
            set => s_TimeScale = value < 0f ? 0f : value;
        }

        public static float fixedDeltaTime
        {
            get => s_FixedDeltaTime;
            set => s_FixedDeltaTime = value;
        }

        internal static void ResetClock()
        {
            s_DeltaTime = 0f;
            s_UnscaledDeltaTime = 0f;
            s_Time = 0;
            s_UnscaledTime = 0;
            s_FixedTime = 0;
            s_FrameCount = 0;
            s_InFixedStep = false;
            s_TimeScale = 1f;
            s_FixedDeltaTime = 0.02f;
        }
    }
}
