// Stand-in for UnityEngine.TextAnchor, FontStyle, HorizontalWrapMode and VerticalWrapMode (Unity engine text enums).
namespace UnityEngine
{
    public enum TextAnchor
    {
        UpperLeft = 0,
        MiddleLeft = 3,
        MiddleCenter = 4,
        MiddleRight = 5,
        LowerLeft = 6,
    }

    public enum FontStyle
    {
        Normal = 0,
        Bold = 1,
    }

    public enum HorizontalWrapMode
    {
        Wrap = 0,
        Overflow = 1
    }

    public enum VerticalWrapMode
    {
        Truncate = 0,
        Overflow = 1
    }
}
