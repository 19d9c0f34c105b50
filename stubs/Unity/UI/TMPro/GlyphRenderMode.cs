// Stand-in for UnityEngine.TextCore.LowLevel.GlyphRenderMode (Unity TextCore): how glyphs would be rasterised.
namespace UnityEngine.TextCore.LowLevel
{
    public enum GlyphRenderMode
    {
        SDFAA = 4169
    }
}
