// Stand-in for UnityEngine.Debug (Unity engine core): log lines go to standard output as "[frame N] ...".
using System;

namespace UnityEngine
{
    public static class Debug
    {
        /// <summary>Where log lines go; the Player prints them, tests may listen.</summary>
        internal static Action<string> s_Sink = Console.WriteLine;

        public static bool isDebugBuild => false;

        public static void Log(object message) => Write(null, message);

        public static void Log(object message, Object context) => Write(null, message);

        public static void LogWarning(object message) => Write("warning: ", message);

        public static void LogWarning(object message, Object context) => Write("warning: ", message);

        internal static void LogError(object message) => Write("error: ", message);

        public static void LogError(object message, Object context) => Write("error: ", message);

        public static void LogException(Exception exception) => Write("exception: ", exception);

        public static void LogException(Exception exception, Object context) => Write("exception: ", exception);

        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration)
        {
        }

        public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration)
        {
        }

        static void Write(string mark, object message)
        {
            s_Sink?.Invoke("[frame " + Time.frameCount + "] " + mark + message);
        }
    }
}
