// Stand-in for UnityEngine.UI.Text (Unity UI legacy text): holds the string and its settings; the screen listing reads it.
namespace UnityEngine.UI
{
    public class Text : Graphic
    {
        string m_Text = string.Empty;
        Font m_Font;
        int m_FontSize = 14;
        FontStyle m_FontStyle = FontStyle.Normal;
        TextAnchor m_Alignment = TextAnchor.UpperLeft;
        HorizontalWrapMode m_HorizontalOverflow = HorizontalWrapMode.Wrap;
        VerticalWrapMode m_VerticalOverflow = VerticalWrapMode.Truncate;

        internal Text()
        {
            // Unity's legacy text starts dark grey.
            color = new Color(50f / 255f, 50f / 255f, 50f / 255f, 1f);
        }

        public virtual string text
        {
            get => m_Text;
            set => m_Text = value ?? string.Empty;
        }

        public Font font
        {
            get => m_Font;
            set => m_Font = value;
        }

        public int fontSize
        {
            get => m_FontSize;
            set => m_FontSize = value;
        }

        public FontStyle fontStyle
        {
            get => m_FontStyle;
            set => m_FontStyle = value;
        }

        public TextAnchor alignment
        {
            get => m_Alignment;
            set => m_Alignment = value;
        }

        public HorizontalWrapMode horizontalOverflow
        {
            get => m_HorizontalOverflow;
            set => m_HorizontalOverflow = value;
        }

        public VerticalWrapMode verticalOverflow
        {
            get => m_VerticalOverflow;
            set => m_VerticalOverflow = value;
        }
    }
}
