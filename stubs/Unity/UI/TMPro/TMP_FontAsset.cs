// Stand-in for TMPro.TMP_FontAsset and TMPro.TMP_Settings (TextMesh Pro): a font asset that remembers its source font
// and settings and its fallback list; the settings hand out one default font asset.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.TextCore.LowLevel;

namespace TMPro
{
    public class TMP_FontAsset : ScriptableObject
    {
        internal Font m_SourceFont;
        internal int m_SamplingPointSize;
        internal int m_AtlasPadding;
        internal GlyphRenderMode m_RenderMode;
        internal int m_AtlasWidth;
        internal int m_AtlasHeight;
        internal AtlasPopulationMode m_AtlasPopulationMode;
        List<TMP_FontAsset> m_FallbackFontAssetTable = new List<TMP_FontAsset>();

        public List<TMP_FontAsset> fallbackFontAssetTable
        {
            get => m_FallbackFontAssetTable;
            set => m_FallbackFontAssetTable = value;
        }

        public static TMP_FontAsset CreateFontAsset(Font font, int samplingPointSize, int atlasPadding, GlyphRenderMode renderMode,
            int atlasWidth, int atlasHeight, AtlasPopulationMode atlasPopulationMode = AtlasPopulationMode.Dynamic,
            bool enableMultiAtlasSupport = true)
        {
            if (font == null)
            {
                return null;
            }
            return new TMP_FontAsset
            {
                name = font.name,
                m_SourceFont = font,
                m_SamplingPointSize = samplingPointSize,
                m_AtlasPadding = atlasPadding,
                m_RenderMode = renderMode,
                m_AtlasWidth = atlasWidth,
                m_AtlasHeight = atlasHeight,
                m_AtlasPopulationMode = atlasPopulationMode
            };
        }
    }

    public class TMP_Settings
    {
        static TMP_FontAsset s_DefaultFontAsset;

        static TMP_Settings()
        {
            EngineLoop.Reset += () => s_DefaultFontAsset = null;
        }

        // TextMesh Pro's default font asset (LiberationSans SDF), made on first use.
        public static TMP_FontAsset defaultFontAsset
        {
            get
            {
                if (s_DefaultFontAsset == null)
                {
                    s_DefaultFontAsset = new TMP_FontAsset { name = "LiberationSans SDF" };
                }
                return s_DefaultFontAsset;
            }
        }
    }
}
