// Stand-in helper for rich text in Unity UI and TextMesh Pro (no Unity type of its own): strips tags such as
// <color=#fff>, </b> or <size=70%> to give the characters that are shown.
using System.Text;

namespace UnityEngine.UI
{
    internal static class RichText
    {
        internal static string Strip(string text)
        {
            if (string.IsNullOrEmpty(text) || text.IndexOf('<') < 0)
            {
                return text ?? string.Empty;
            }
            var sb = new StringBuilder(text.Length);
            int i = 0;
            while (i < text.Length)
            {
                int end = TagEnd(text, i);
                if (end > i)
                {
                    i = end + 1;
                    continue;
                }
                sb.Append(text[i]);
                i++;
            }
            return sb.ToString();
        }

        // When a tag starts at i, the index of its closing '>'; otherwise -1.
        static int TagEnd(string text, int i)
        {
            if (text[i] != '<' || i + 1 >= text.Length)
            {
                return -1;
            }
            char first = text[i + 1];
            if (!(char.IsLetter(first) || first == '/' || first == '#'))
            {
                return -1;
            }
            for (int j = i + 1; j < text.Length; j++)
            {
                char c = text[j];
                if (c == '>')
                {
                    return j;
                }
                if (c == '<' || c == '\n')
                {
                    return -1;
                }
            }
            return -1;
        }
    }
}
