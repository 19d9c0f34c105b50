// Stand-in for TextMesh Pro's enums (FontStyles, TextAlignmentOptions, TextOverflowModes, TextWrappingModes,
// AtlasPopulationMode): the members the project uses.
using System;

namespace TMPro
{
    [Flags]
    public enum FontStyles
    {
        Normal = 0,
        Bold = 1,
        Italic = 2
    }

    // Horizontal flags (Left 1, Center 2, Right 4) combined with vertical ones (Top 256, Middle 512, Bottom 1024,
    // Midline 4096).
    public enum TextAlignmentOptions
    {
        TopLeft = 1 | 256,
        Top = 2 | 256,
        TopRight = 4 | 256,
        Center = 2 | 512,
        Right = 4 | 512,
        BottomLeft = 1 | 1024,
        Bottom = 2 | 1024,
        BottomRight = 4 | 1024,
        MidlineLeft = 1 | 4096,
        MidlineRight = 4 | 4096
    }

    public enum TextOverflowModes
    {
        Overflow = 0
    }

    public enum TextWrappingModes
    {
        NoWrap = 0,
        Normal = 1
    }

    public enum AtlasPopulationMode
    {
        Dynamic = 1
    }
}
