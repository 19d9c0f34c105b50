// Stand-in for TMPro.TMP_Text, TMPro.TMP_TextInfo, TMPro.TextMeshProUGUI and TMPro.TextMeshPro (TextMesh Pro): texts
// that keep their string, colour, size and settings; textInfo.characterCount counts the characters of the text without
// its rich-text tags (as TextMesh Pro counts them, spaces and line breaks included). Nothing is drawn.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_TextInfo
    {
        public int characterCount;

        internal TMP_TextInfo()
        {
        }
    }

    public abstract class TMP_Text : Graphic
    {
        string m_Text = string.Empty;
        TMP_FontAsset m_Font;
        float m_FontSize = 36f;
        float m_FontSizeMin = 18f;
        float m_FontSizeMax = 72f;
        bool m_EnableAutoSizing;
        FontStyles m_FontStyle = FontStyles.Normal;
        TextAlignmentOptions m_Alignment = TextAlignmentOptions.TopLeft;
        float m_CharacterSpacing;
        float m_LineSpacing;
        Vector4 m_Margin = Vector4.zero;
        int m_MaxVisibleCharacters = 99999;
        Color32 m_OutlineColor = new Color32(0, 0, 0, 255);
        float m_OutlineWidth;
        TextOverflowModes m_OverflowMode = TextOverflowModes.Overflow;
        TextWrappingModes m_TextWrappingMode = TextWrappingModes.Normal;
        readonly TMP_TextInfo m_TextInfo = new TMP_TextInfo();
        string m_ParsedText;

        internal TMP_Text()
        {
        }

        public virtual string text
        {
            get => m_Text;
            set => m_Text = value ?? string.Empty;
        }

        public TMP_FontAsset font
        {
            get
            {
                if (m_Font == null)
                {
                    m_Font = TMP_Settings.defaultFontAsset;
                }
                return m_Font;
            }
            set => m_Font = value;
        }

        public float fontSize
        {
            get => m_FontSize;
            set => m_FontSize = value;
        }

        public float fontSizeMin
        {
            get => m_FontSizeMin;
            set => m_FontSizeMin = value;
        }

        public float fontSizeMax
        {
            get => m_FontSizeMax;
            set => m_FontSizeMax = value;
        }

        public bool enableAutoSizing
        {
            get => m_EnableAutoSizing;
            set => m_EnableAutoSizing = value;
        }

        public FontStyles fontStyle
        {
            get => m_FontStyle;
            set => m_FontStyle = value;
        }

        public TextAlignmentOptions alignment
        {
            get => m_Alignment;
            set => m_Alignment = value;
        }

        public float characterSpacing
        {
            get => m_CharacterSpacing;
            set => m_CharacterSpacing = value;
        }

        public float lineSpacing
        {
            get => m_LineSpacing;
            set => m_LineSpacing = value;
        }

        // Left, top, right, bottom.
        public Vector4 margin
        {
            get => m_Margin;
            set => m_Margin = value;
        }

        public int maxVisibleCharacters
        {
            get => m_MaxVisibleCharacters;
            set => m_MaxVisibleCharacters = value;
        }

        public Color32 outlineColor
        {
            get => m_OutlineColor;
            set => m_OutlineColor = value;
        }

        public float outlineWidth
        {
            get => m_OutlineWidth;
            set => m_OutlineWidth = value;
        }

        public TextOverflowModes overflowMode
        {
            get => m_OverflowMode;
            set => m_OverflowMode = value;
        }

        public TextWrappingModes textWrappingMode
        {
            get => m_TextWrappingMode;
            set => m_TextWrappingMode = value;
        }

        // Kept up to date with the text whenever it is read.
        public TMP_TextInfo textInfo
        {
            get
            {
                Parse();
                return m_TextInfo;
            }
        }

        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
        {
            if (forceTextReparsing)
            {
                m_ParsedText = null;
            }
            Parse();
        }

        // The characters shown: the text without its tags, cut at maxVisibleCharacters.
        internal string VisibleText
        {
            get
            {
                string plain = RichText.Strip(m_Text);
                int shown = m_MaxVisibleCharacters < 0 ? 0 : m_MaxVisibleCharacters;
                return plain.Length > shown ? plain.Substring(0, shown) : plain;
            }
        }

        void Parse()
        {
            if (ReferenceEquals(m_ParsedText, m_Text))
            {
                return;
            }
            m_ParsedText = m_Text;
            m_TextInfo.characterCount = RichText.Strip(m_Text).Length;
        }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }

    // The 3D text; it too lives on a RectTransform.
    public class TextMeshPro : TMP_Text
    {
    }
}
