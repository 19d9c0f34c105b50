// Stand-in helper for what Unity's screen would show of the UI (no Unity type of its own): the texts of active
// Text and TMP_Text components drawn by enabled canvases, for the Player's screen listing.
using System.Collections.Generic;
using TMPro;

namespace UnityEngine.UI
{
    internal static class UiScreen
    {
        // Texts in hierarchy order: the component is active and enabled, an enabled Canvas draws it, the product of
        // the CanvasGroup alphas above it is above 0, its own colour alpha is above 0, and it shows at least one
        // character (rich-text tags removed; TMP texts cut at maxVisibleCharacters).
        internal static List<string> VisibleTexts()
        {
            var found = new List<(List<int> key, string text)>();
            foreach (Graphic g in EngineLoop.FindComponents<Graphic>(false))
            {
                string shown;
                if (g is Text legacy)
                {
                    shown = RichText.Strip(legacy.text);
                }
                else if (g is TMP_Text tmp)
                {
                    shown = tmp.VisibleText;
                }
                else
                {
                    continue;
                }
                if (g == null || !g.isActiveAndEnabled || string.IsNullOrWhiteSpace(shown))
                {
                    continue;
                }
                if (g.color.a <= 0f)
                {
                    continue;
                }
                Canvas canvas = UiGraph.DrawingCanvas(g.transform);
                if (canvas == null || !canvas.isActiveAndEnabled)
                {
                    continue;
                }
                if (UiGraph.GroupAlpha(g.transform) <= 0f)
                {
                    continue;
                }
                found.Add((UiGraph.HierarchyKey(g.transform), shown));
            }
            found.Sort((a, b) => UiGraph.CompareHierarchy(a.key, b.key));
            var texts = new List<string>(found.Count);
            foreach (var entry in found)
            {
                texts.Add(entry.text);
            }
            return texts;
        }
    }
}
