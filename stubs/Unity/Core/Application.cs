// Stand-in for UnityEngine.Application and UnityEngine.Cursor (Unity engine core): a Linux player that is playing.
using System;
using System.IO;

namespace UnityEngine
{
    public static class Application
    {
        static string s_PersistentDataPath;

        public static bool isPlaying => true;

        public static bool isEditor => false;

        public static bool isMobilePlatform => false;

        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;

        public static bool runInBackground { get; set; }

        public static int targetFrameRate { get; set; } = -1;

        /// <summary>UNITY_PERSISTENT_DATA_PATH if set, else a folder under the user's data folder.</summary>
        public static string persistentDataPath
        {
            get
            {
                if (s_PersistentDataPath == null)
                {
                    string path = Environment.GetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH");
                    if (string.IsNullOrEmpty(path))
                    {
                        path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "game-standin");
                    }
                    Directory.CreateDirectory(path);
                    s_PersistentDataPath = path;
                }
                return s_PersistentDataPath;
            }
        }

        public static void Quit() => EngineLoop.s_QuitRequested = true;

        internal static void ResetPaths() => s_PersistentDataPath = null;
    }

    public enum CursorLockMode
    {
        None = 0,
        Locked = 1,
    }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }

        public static bool visible { get; set; } = true;
    }

    public struct LayerMask
    {
        int m_Mask;

        public int value
        {
            get => m_Mask;
            set => m_Mask = value;
        }

        public static implicit operator int(LayerMask mask) => mask.m_Mask;

        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };
    }
}
