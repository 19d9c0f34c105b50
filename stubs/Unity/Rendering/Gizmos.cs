// Stand-in for UnityEngine.Gizmos (Unity editor scene drawing): draws nothing; the colour is held.
namespace UnityEngine
{
    public static class Gizmos
    {
        static Color s_Color = Color.white;

        public static Color color
        {
            get => s_Color;
            set => s_Color = value;
        }

        public static void DrawLine(Vector3 from, Vector3 to)
        {
        }

        public static void DrawRay(Vector3 from, Vector3 direction)
        {
        }

        public static void DrawSphere(Vector3 center, float radius)
        {
        }

        public static void DrawWireSphere(Vector3 center, float radius)
        {
        }

        public static void DrawWireCube(Vector3 center, Vector3 size)
        {
        }
    }
}
