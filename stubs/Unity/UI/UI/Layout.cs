// Stand-in for Unity UI's layout components (LayoutGroup, HorizontalOrVerticalLayoutGroup, HorizontalLayoutGroup,
// VerticalLayoutGroup, LayoutElement, ContentSizeFitter) and the layout pass: before the EventSystem handles pointers
// each frame, fitted rects take their preferred size and each group sizes and places its active children along its
// axis (padding, spacing, child alignment, child control and force-expand, LayoutElement sizes). Widths are laid out
// before heights, as a wrapped text's height needs its width; a text measures with a plain advance of 0.6 of its
// size and lines 1.2 of its size apart.
using System.Collections.Generic;
using TMPro;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    [DisallowMultipleComponent]
    public abstract class LayoutGroup : MonoBehaviour
    {
        RectOffset m_Padding = new RectOffset();
        TextAnchor m_ChildAlignment = TextAnchor.UpperLeft;

        public RectOffset padding
        {
            get => m_Padding;
            set => m_Padding = value;
        }

        public TextAnchor childAlignment
        {
            get => m_ChildAlignment;
            set => m_ChildAlignment = value;
        }
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        float m_Spacing;
        bool m_ChildForceExpandWidth = true;
        bool m_ChildForceExpandHeight = true;
        bool m_ChildControlWidth = true;
        bool m_ChildControlHeight = true;

        public float spacing
        {
            get => m_Spacing;
            set => m_Spacing = value;
        }

        public bool childForceExpandWidth
        {
            get => m_ChildForceExpandWidth;
            set => m_ChildForceExpandWidth = value;
        }

        public bool childForceExpandHeight
        {
            get => m_ChildForceExpandHeight;
            set => m_ChildForceExpandHeight = value;
        }

        public bool childControlWidth
        {
            get => m_ChildControlWidth;
            set => m_ChildControlWidth = value;
        }

        public bool childControlHeight
        {
            get => m_ChildControlHeight;
            set => m_ChildControlHeight = value;
        }

        bool IsMain(int axis) => (axis == 0) == (this is HorizontalLayoutGroup);

        float Padding(int axis) => axis == 0 ? padding.left + padding.right : padding.top + padding.bottom;

        // The active children that take part: RectTransforms not marked ignoreLayout.
        List<RectTransform> Children()
        {
            var list = new List<RectTransform>();
            for (int i = 0; i < transform.childCount; i++)
            {
                if (transform.GetChild(i) is RectTransform child && child.gameObject.activeSelf &&
                    !(child.TryGetComponent(out LayoutElement e) && e.ignoreLayout))
                {
                    list.Add(child);
                }
            }
            return list;
        }

        // A child as this group sees it: its own sizes when the group controls them, else its current size;
        // force-expand makes it flexible.
        (float min, float pref, float flex) ChildSizes(RectTransform child, int axis)
        {
            var s = LayoutPass.Sizes(child, axis);
            if (!(axis == 0 ? m_ChildControlWidth : m_ChildControlHeight))
            {
                s.min = s.pref = LayoutPass.Get(child.rect.size, axis);
            }
            if (axis == 0 ? m_ChildForceExpandWidth : m_ChildForceExpandHeight)
            {
                s.flex = Mathf.Max(s.flex, 1f);
            }
            return s;
        }

        // The group's own sizes: the children's summed along its axis (with spacing), their largest across it.
        internal (float min, float pref, float flex) Sizes(int axis)
        {
            float min = 0f, pref = 0f, flex = 0f;
            List<RectTransform> children = Children();
            foreach (RectTransform child in children)
            {
                var s = ChildSizes(child, axis);
                if (IsMain(axis))
                {
                    min += s.min;
                    pref += s.pref;
                    flex += s.flex;
                }
                else
                {
                    min = Mathf.Max(min, s.min);
                    pref = Mathf.Max(pref, s.pref);
                    flex = Mathf.Max(flex, s.flex);
                }
            }
            float pad = Padding(axis) + (IsMain(axis) && children.Count > 1 ? m_Spacing * (children.Count - 1) : 0f);
            return (min + pad, pref + pad, flex);
        }

        // Sizes and places the children along one axis inside the padding. Along the group's axis each child gets
        // between its min and preferred size as the room allows, room beyond that goes to the flexible ones, and
        // what is left shifts them all by the alignment; across it, a flexible child fills the room and another
        // takes its preferred size within it. A child whose size is not controlled keeps it and is aligned in its cell.
        internal void Arrange(int axis)
        {
            var rt = (RectTransform)transform;
            List<RectTransform> children = Children();
            var sizes = new List<(float min, float pref, float flex)>();
            float sumMin = 0f, sumPref = 0f, sumFlex = 0f;
            foreach (RectTransform child in children)
            {
                var s = ChildSizes(child, axis);
                sizes.Add(s);
                sumMin += s.min;
                sumPref += s.pref;
                sumFlex += s.flex;
            }
            bool control = axis == 0 ? m_ChildControlWidth : m_ChildControlHeight;
            float inner = LayoutPass.Get(rt.rect.size, axis) - Padding(axis);
            float start = axis == 0 ? padding.left : padding.top;
            // 0, 0.5 or 1 from the left (horizontally) or from the top (vertically).
            float align = (axis == 0 ? (int)childAlignment % 3 : (int)childAlignment / 3) * 0.5f;
            bool main = IsMain(axis);
            float room = inner - (main && children.Count > 1 ? m_Spacing * (children.Count - 1) : 0f);
            float t = sumPref > sumMin ? Mathf.Clamp01((room - sumMin) / (sumPref - sumMin)) : 1f;
            float extra = Mathf.Max(0f, room - sumPref);
            var cells = new List<float>();
            float used = 0f;
            for (int i = 0; i < children.Count; i++)
            {
                var s = sizes[i];
                float cell = main
                    ? Mathf.Lerp(s.min, s.pref, t) + (sumFlex > 0f ? extra * s.flex / sumFlex : 0f)
                    : s.flex > 0f ? Mathf.Max(s.min, inner) : Mathf.Clamp(inner, s.min, s.pref);
                cells.Add(cell);
                used += cell;
            }
            float pos = start + (main ? room - used : 0f) * align;
            for (int i = 0; i < children.Count; i++)
            {
                float size = control ? cells[i] : LayoutPass.Get(children[i].rect.size, axis);
                float slot = main ? cells[i] : inner;
                LayoutPass.Place(children[i], axis, pos + (slot - size) * align, size);
                if (main)
                {
                    pos += cells[i] + m_Spacing;
                }
            }
        }
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
    }

    [RequireComponent(typeof(RectTransform))]
    public class LayoutElement : MonoBehaviour
    {
        bool m_IgnoreLayout;
        float m_MinWidth = -1f;
        float m_PreferredWidth = -1f;
        float m_PreferredHeight = -1f;
        float m_FlexibleWidth = -1f;

        public virtual bool ignoreLayout
        {
            get => m_IgnoreLayout;
            set => m_IgnoreLayout = value;
        }

        public virtual float minWidth
        {
            get => m_MinWidth;
            set => m_MinWidth = value;
        }

        public virtual float preferredWidth
        {
            get => m_PreferredWidth;
            set => m_PreferredWidth = value;
        }

        public virtual float preferredHeight
        {
            get => m_PreferredHeight;
            set => m_PreferredHeight = value;
        }

        public virtual float flexibleWidth
        {
            get => m_FlexibleWidth;
            set => m_FlexibleWidth = value;
        }
    }

    [RequireComponent(typeof(RectTransform))]
    [DisallowMultipleComponent]
    public class ContentSizeFitter : MonoBehaviour
    {
        public enum FitMode
        {
            Unconstrained = 0,
            PreferredSize = 2
        }

        FitMode m_HorizontalFit = FitMode.Unconstrained;
        FitMode m_VerticalFit = FitMode.Unconstrained;

        public FitMode horizontalFit
        {
            get => m_HorizontalFit;
            set => m_HorizontalFit = value;
        }

        public FitMode verticalFit
        {
            get => m_VerticalFit;
            set => m_VerticalFit = value;
        }
    }

    internal static class LayoutPass
    {
        // Runs the pass over every active group and fitter: widths, then heights, each outermost first.
        internal static void Run()
        {
            var rects = new List<RectTransform>();
            foreach (MonoBehaviour b in EngineLoop.FindComponents<MonoBehaviour>(false))
            {
                if ((b is HorizontalOrVerticalLayoutGroup || b is ContentSizeFitter) && b.isActiveAndEnabled &&
                    b.transform is RectTransform rt && !rects.Contains(rt))
                {
                    rects.Add(rt);
                }
            }
            var keys = new Dictionary<RectTransform, List<int>>();
            foreach (RectTransform rt in rects)
            {
                keys[rt] = UiGraph.HierarchyKey(rt);
            }
            rects.Sort((a, b) => UiGraph.CompareHierarchy(keys[a], keys[b]));
            for (int axis = 0; axis < 2; axis++)
            {
                foreach (RectTransform rt in rects)
                {
                    if (rt.TryGetComponent(out ContentSizeFitter fitter) && fitter.isActiveAndEnabled &&
                        (axis == 0 ? fitter.horizontalFit : fitter.verticalFit) == ContentSizeFitter.FitMode.PreferredSize)
                    {
                        // The size between the anchors stays; sizeDelta makes up the rest.
                        rt.sizeDelta = With(rt.sizeDelta, axis, Get(rt.sizeDelta, axis) + Sizes(rt, axis).pref - Get(rt.rect.size, axis));
                    }
                    if (rt.TryGetComponent(out HorizontalOrVerticalLayoutGroup group) && group.isActiveAndEnabled)
                    {
                        group.Arrange(axis);
                    }
                }
            }
        }

        // An element's min, preferred and flexible size along an axis: its group's or its text's, overridden by a
        // LayoutElement's settings that are not negative.
        internal static (float min, float pref, float flex) Sizes(RectTransform rt, int axis)
        {
            var s = (min: 0f, pref: 0f, flex: 0f);
            if (rt.TryGetComponent(out HorizontalOrVerticalLayoutGroup group) && group.isActiveAndEnabled)
            {
                s = group.Sizes(axis);
            }
            else if (rt.TryGetComponent(out TMP_Text tmp) && tmp.isActiveAndEnabled)
            {
                Vector4 m = tmp.margin;
                float width = rt.rect.width - m.x - m.z;
                s.pref = TextSize(tmp.text, tmp.fontSize, tmp.lineSpacing, tmp.textWrappingMode != TextWrappingModes.NoWrap, width, axis) +
                         (axis == 0 ? m.x + m.z : m.y + m.w);
            }
            else if (rt.TryGetComponent(out Text text) && text.isActiveAndEnabled)
            {
                s.pref = TextSize(text.text, text.fontSize, 0f, text.horizontalOverflow == HorizontalWrapMode.Wrap, rt.rect.width, axis);
            }
            if (rt.TryGetComponent(out LayoutElement e) && e.isActiveAndEnabled)
            {
                if (axis == 0 && e.minWidth >= 0f)
                {
                    s.min = e.minWidth;
                }
                float pref = axis == 0 ? e.preferredWidth : e.preferredHeight;
                if (pref >= 0f)
                {
                    s.pref = pref;
                }
                if (axis == 0 && e.flexibleWidth >= 0f)
                {
                    s.flex = e.flexibleWidth;
                }
            }
            s.pref = Mathf.Max(s.min, s.pref);
            return s;
        }

        // The widest line, or the height of the lines once wrapped at the width; lineSpacing adds hundredths of
        // the size between lines.
        static float TextSize(string text, float size, float lineSpacing, bool wrap, float width, int axis)
        {
            string plain = RichText.Strip(text);
            float advance = size * 0.6f;
            int lines = 0;
            float widest = 0f;
            if (plain.Length > 0)
            {
                foreach (string line in plain.Split('\n'))
                {
                    float w = line.Length * advance;
                    widest = Mathf.Max(widest, w);
                    lines += wrap && width > 0f && w > width ? Mathf.CeilToInt(w / width) : 1;
                }
            }
            if (axis == 0)
            {
                return widest;
            }
            return lines == 0 ? 0f : lines * size * 1.2f + (lines - 1) * lineSpacing * size * 0.01f;
        }

        // Sets a child's size along an axis and puts its edge pos from the parent's left or top edge; its anchors on
        // that axis go to that edge.
        internal static void Place(RectTransform child, int axis, float pos, float size)
        {
            float edge = axis == 0 ? 0f : 1f;
            child.anchorMin = With(child.anchorMin, axis, edge);
            child.anchorMax = With(child.anchorMax, axis, edge);
            child.sizeDelta = With(child.sizeDelta, axis, size);
            float at = axis == 0 ? pos + size * child.pivot.x : -pos - size * (1f - child.pivot.y);
            child.anchoredPosition = With(child.anchoredPosition, axis, at);
        }

        internal static float Get(Vector2 v, int axis) => axis == 0 ? v.x : v.y;

        static Vector2 With(Vector2 v, int axis, float value) => axis == 0 ? new Vector2(value, v.y) : new Vector2(v.x, value);
    }
}
