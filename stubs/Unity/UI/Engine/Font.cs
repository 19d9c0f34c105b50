// Stand-in for UnityEngine.Font and UnityEngine.CharacterInfo (Unity engine legacy text): a font that reports a plain
// fixed advance (0.6 of the size) for characters requested at a size and style.
using System.Collections.Generic;

namespace UnityEngine
{
    public struct CharacterInfo
    {
        int m_Advance;

        public int advance
        {
            get => m_Advance;
            set => m_Advance = value;
        }
    }

    public sealed class Font : Object
    {
        const float k_AdvancePerSize = 0.6f;
        const int k_DefaultSize = 16;

        readonly HashSet<(char, int, FontStyle)> m_Requested = new HashSet<(char, int, FontStyle)>();
        int m_DefaultSize = k_DefaultSize;

        internal Font()
        {
        }

        public Font(string name)
        {
            this.name = name;
        }

        public static Font CreateDynamicFontFromOSFont(string fontname, int size)
        {
            var font = new Font(fontname);
            font.m_DefaultSize = size > 0 ? size : k_DefaultSize;
            return font;
        }

        public void RequestCharactersInTexture(string characters, int size = 0, FontStyle style = FontStyle.Normal)
        {
            if (characters == null)
            {
                return;
            }
            int actual = size > 0 ? size : m_DefaultSize;
            foreach (char c in characters)
            {
                m_Requested.Add((c, actual, style));
            }
        }

        // True once the character was requested at that size and style, as with a dynamic font.
        public bool GetCharacterInfo(char ch, out CharacterInfo info, int size = 0, FontStyle style = FontStyle.Normal)
        {
            int actual = size > 0 ? size : m_DefaultSize;
            info = default;
            if (!m_Requested.Contains((ch, actual, style)))
            {
                return false;
            }
            info.advance = Mathf.RoundToInt(actual * k_AdvancePerSize);
            return true;
        }
    }
}
