// Stand-in for UnityEngine.QualitySettings (Unity engine settings): plain quality levels. The names come from the
// project's settings file, one level a line, level 0 first (the host calls ReadNames); the current level starts at
// level 0. Until a file is read there is one level, "Default".
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public sealed class QualitySettings : Object
    {
        internal static string[] s_Names = { "Default" };
        static int s_Level;

        QualitySettings()
        {
        }

        public static string[] names => (string[])s_Names.Clone();

        public static int GetQualityLevel() => s_Level;

        // Out-of-range levels are ignored, as in Unity.
        public static void SetQualityLevel(int index, bool applyExpensiveChanges = true)
        {
            if (index < 0 || index >= s_Names.Length)
            {
                return;
            }
            s_Level = index;
        }

        // For the host: reads the project's level names from the file; a missing or empty file leaves one "Default" level.
        internal static void ReadNames(string file)
        {
            string[] names = File.Exists(file)
                ? File.ReadAllLines(file).Select(line => line.Trim()).Where(line => line.Length > 0).ToArray()
                : new string[0];
            s_Names = names.Length > 0 ? names : new[] { "Default" };
            s_Level = 0;
        }
    }
}
