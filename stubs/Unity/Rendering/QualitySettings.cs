// Stand-in for UnityEngine.QualitySettings (Unity engine settings): plain quality levels. The names come from the
// project's settings (the host calls SetNames); until then Low, Medium and High, starting at the highest.
namespace UnityEngine
{
    public sealed class QualitySettings : Object
    {
        internal static string[] s_Names = { "Low", "Medium", "High" };
        static int s_Level = 2;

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

        // For the host: the project's level names; the current level becomes the last (highest) one.
        internal static void SetNames(string[] names)
        {
            s_Names = names != null && names.Length > 0 ? (string[])names.Clone() : new[] { "Default" };
            s_Level = s_Names.Length - 1;
        }
    }
}
