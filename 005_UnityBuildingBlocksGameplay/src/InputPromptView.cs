/*
 * Builds and drives one screen-space prompt per InputPrompt. A static registration hands
 * InputPrompt a factory, and each view builds its own hierarchy under one shared overlay canvas.
 * The root carries a WorldAnchor that moves it over the target. It has two children that fade
 * separately: a hint dot, and a row holding a glyph box and a label. Present restyles everything
 * from the given content and steps both fades on each call, Contains hit-tests the row, and
 * Release destroys the root, after which the other calls do nothing. The canvas and the default
 * dot sprite are built lazily and shared by all views.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Unity.BuildingBlocks.Gameplay
{
    // An InputPrompt shown as a Canvas overlay: the world pose is followed every frame, with a
    // WorldAnchor driving the on-screen position.
    internal sealed class InputPromptView : IInputPromptView
    {
        GameObject m_Root;
        WorldAnchor m_Anchor;
        CanvasGroup m_DotGroup;
        CanvasGroup m_FullGroup;
        RectTransform m_FullRect;
        Image m_Dot;
        GameObject m_GlyphBox;
        Image m_GlyphBackground;
        Image m_Glyph;
        Text m_GlyphText;
        GameObject m_LabelBox;
        Image m_LabelBackground;
        Text m_Label;

        /// <summary>
        /// Alpha units per second of unscaled time, so a full 0-to-1 fade takes 0.1 s of calls to
        /// Present.
        /// </summary>
        const float k_FadeSpeed = 10f;
        const string k_CanvasName = "Input Prompts";

        /// <summary>
        /// Shared by every view and created by the first one. A destroyed canvas compares equal to
        /// null, so the next view builds a fresh one.
        /// </summary>
        static Canvas s_Canvas;
        static Sprite s_Dot;

        /// <summary>
        /// SubsystemRegistration runs before the first scene loads, so the factory is in place
        /// before any InputPrompt asks for a view.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Register() => InputPrompt.s_DefaultViewFactory = prompt => new InputPromptView(prompt);

        InputPromptView(InputPrompt prompt)
        {
            m_Root = new GameObject(prompt.name + " Prompt", typeof(RectTransform));
            m_Root.transform.SetParent(SharedCanvas().transform, false);

            // Adding the component runs its Awake at once, which gives the root its own
            // CanvasGroup for hiding when the target is behind the camera.
            m_Anchor = m_Root.AddComponent<WorldAnchor>();

            // The seeking state: a small dot at the marker, nothing else.
            m_Dot = NewImage("Hint Dot", m_Root.transform);
            m_DotGroup = m_Dot.gameObject.AddComponent<CanvasGroup>();

            // The rest: the glyph box and the label after it. Together they measure themselves.
            var full = new GameObject("Glyph And Label", typeof(RectTransform));
            m_FullRect = (RectTransform)full.transform;
            m_FullRect.SetParent(m_Root.transform, false);
            // With a left-middle pivot, the row grows rightward from its anchored point as its
            // size fitter widens it for longer labels.
            m_FullRect.pivot = new Vector2(0f, 0.5f);
            m_FullGroup = full.AddComponent<CanvasGroup>();

            var row = full.AddComponent<HorizontalLayoutGroup>();
            row.childAlignment = TextAnchor.MiddleLeft;
            row.spacing = 2f;
            row.childControlWidth = row.childControlHeight = true;
            row.childForceExpandWidth = row.childForceExpandHeight = false;

            var sizer = full.AddComponent<ContentSizeFitter>();
            sizer.horizontalFit = sizer.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            m_GlyphBackground = NewImage("Glyph", m_FullRect);
            m_GlyphBox = m_GlyphBackground.gameObject;
            // Holds the glyph size; Present writes it on every call.
            m_GlyphBox.AddComponent<LayoutElement>();

            m_Glyph = NewImage("Icon", m_GlyphBox.transform);
            m_Glyph.preserveAspect = true;
            // An inset of 0.08 per side leaves the icon the middle 84% of the box on each axis.
            Stretch(m_Glyph.rectTransform, 0.08f);

            m_GlyphText = NewText("Glyph Text", m_GlyphBox.transform, TextAnchor.MiddleCenter);
            Stretch(m_GlyphText.rectTransform, 0f);

            m_LabelBox = new GameObject("Label", typeof(RectTransform));
            m_LabelBox.transform.SetParent(m_FullRect, false);
            m_LabelBackground = NewImage("Background", m_LabelBox.transform);
            // Taken out of the label's layout, the background stretches behind the text instead of
            // being placed beside it as a sibling.
            m_LabelBackground.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            Stretch(m_LabelBackground.rectTransform, 0f);

            var padding = m_LabelBox.AddComponent<HorizontalLayoutGroup>();
            // Left 22, right 26, top 8 and bottom 10 units of space around the label text, inside
            // its background.
            padding.padding = new RectOffset(22, 26, 8, 10);
            padding.childAlignment = TextAnchor.MiddleLeft;
            padding.childControlWidth = padding.childControlHeight = true;

            m_Label = NewText("Text", m_LabelBox.transform, TextAnchor.MiddleLeft);

            // Both parts start invisible and only appear as Present steps their fades.
            m_DotGroup.alpha = m_FullGroup.alpha = 0f;
        }

        public void Present(InputPromptState state, in InputPromptContent content)
        {
            // After Release the root is destroyed and compares equal to null, so late calls are
            // ignored.
            if (m_Root == null)
                return;

            InputPromptStyle style = content.Style;

            m_Anchor.Target = content.Anchor;

            m_Dot.sprite = style.HintDot != null ? style.HintDot : DefaultDot();
            m_Dot.color = style.TextColor;
            m_Dot.rectTransform.sizeDelta = Vector2.one * style.HintDotSize;

            // The pivot is at mid-height, so lifting by half the glyph size rests a glyph-high
            // row's bottom edge on Offset. For example, GlyphSize 48 with Offset (10, 0) gives
            // (10, 24).
            m_FullRect.anchoredPosition = style.Offset + new Vector2(0f, style.GlyphSize * 0.5f);

            bool hasGlyph = content.Glyph != null || !string.IsNullOrEmpty(content.GlyphText);
            m_GlyphBox.SetActive(hasGlyph);
            var glyphSize = m_GlyphBox.GetComponent<LayoutElement>();
            glyphSize.preferredHeight = style.GlyphSize;
            // Setting minWidth as well keeps the box square even when the row has less room than
            // it prefers.
            glyphSize.preferredWidth = glyphSize.minWidth = style.GlyphSize;

            Paint(m_GlyphBackground, style.GlyphBackground);
            m_Glyph.enabled = content.Glyph != null;
            m_Glyph.sprite = content.Glyph;
            // A sprite wins over text: with both given, only the icon shows.
            m_GlyphText.enabled = content.Glyph == null;
            m_GlyphText.text = content.GlyphText;
            // Glyph text is 85% of the label size, rounded: a FontSize of 24 gives 20.4, which
            // becomes 20.
            Style(m_GlyphText, style, Mathf.RoundToInt(style.FontSize * 0.85f));

            Paint(m_LabelBackground, style.LabelBackground);
            m_LabelBox.SetActive(!string.IsNullOrEmpty(content.Label));
            m_Label.text = content.Label;
            Style(m_Label, style, style.FontSize);

            float t = k_FadeSpeed * Time.unscaledDeltaTime;
            // The dot shows in every state but Hidden, so in Full it stays under the full row. Each
            // call moves an alpha by at most t: at 60 fps, t is about 0.167, so a fade takes six
            // calls.
            m_DotGroup.alpha = Mathf.MoveTowards(m_DotGroup.alpha, state != InputPromptState.Hidden ? 1f : 0f, t);
            m_FullGroup.alpha = Mathf.MoveTowards(m_FullGroup.alpha, state == InputPromptState.Full ? 1f : 0f, t);
        }

        /// <summary>
        /// A row counts as hit only once it is more than half faded in and in front of the camera.
        /// The null camera matches the shared canvas's overlay mode.
        /// </summary>
        public bool Contains(Vector2 screenPoint) =>
            m_Root != null && m_FullGroup.alpha > 0.5f && m_Anchor.IsInFront &&
            RectTransformUtility.RectangleContainsScreenPoint(m_FullRect, screenPoint, null);

        public void Release()
        {
            // Destroy happens at the end of the frame, taking every child and component of the
            // prompt with it.
            if (m_Root != null)
                UnityEngine.Object.Destroy(m_Root);
        }

        static void Paint(Image image, Sprite sprite)
        {
            image.sprite = sprite;
            // A white tint shows the sprite as drawn. Without a sprite, the Image fills its rect
            // with a flat fallback colour.
            image.color = sprite != null ? Color.white : new Color(0.14f, 0.2f, 0.33f, 0.9f);
        }

        static void Style(Text text, InputPromptStyle style, int size)
        {
            // Falls back to the font built into Unity when the style brings none.
            text.font = style.Font != null ? style.Font : Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            text.fontSize = size;
            text.color = style.TextColor;
        }

        static Image NewImage(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            var image = go.GetComponent<Image>();
            // Prompts never block UI raycasts; hit testing goes through Contains instead.
            image.raycastTarget = false;
            return image;
        }

        static Text NewText(string name, Transform parent, TextAnchor alignment)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Text));
            go.transform.SetParent(parent, false);
            var text = go.GetComponent<Text>();
            text.alignment = alignment;
            text.fontStyle = FontStyle.Bold;
            text.raycastTarget = false;
            // Without wrapping, the text's preferred width is its full width, so the layout groups
            // size the label to fit it.
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            return text;
        }

        static void Stretch(RectTransform rect, float inset)
        {
            // The inset is a fraction of the parent on each side. Zero offsets then make the rect
            // match its anchors exactly.
            rect.anchorMin = new Vector2(inset, inset);
            rect.anchorMax = new Vector2(1f - inset, 1f - inset);
            rect.offsetMin = rect.offsetMax = Vector2.zero;
        }

        static Canvas SharedCanvas()
        {
            if (s_Canvas != null)
                return s_Canvas;

            var go = new GameObject(k_CanvasName, typeof(Canvas), typeof(CanvasScaler));
            s_Canvas = go.GetComponent<Canvas>();
            s_Canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Order 100 draws the prompts above overlay canvases with a lower sorting order.
            s_Canvas.sortingOrder = 100;

            var scaler = go.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            // Scales against 1920×1080 reference pixels, weighing width and height equally.
            scaler.matchWidthOrHeight = 0.5f;
            return s_Canvas;
        }

        // A white dot with a soft edge, for prompts that do not bring their own hint sprite.
        static Sprite DefaultDot()
        {
            // Built once; HideAndDontSave on the texture and sprite keeps them out of saved scenes
            // and scene unloads.
            if (s_Dot != null)
                return s_Dot;

            const int size = 64;
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
            Vector2 centre = new Vector2(size * 0.5f, size * 0.5f);
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    // Distance from the centre, normalised so 0 is the centre and 1 is the middle
                    // of an edge. Corners go past 1.
                    float t = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), centre) / (size * 0.5f);
                    // Fully opaque inside 0.45, then from 0.6 alpha down to 0 at 1. For example, t
                    // = 0.725 gives (1 − 0.5) × 0.6 = 0.3, and corners clamp to 0.
                    float a = t < 0.45f ? 1f : Mathf.Clamp01(1f - (t - 0.45f) / 0.55f) * 0.6f;
                    texture.SetPixel(x, y, new Color(1f, 1f, 1f, a));
                }
            // Uploads the pixels written by SetPixel to the GPU; without it the sprite would not
            // show them.
            texture.Apply();

            s_Dot = Sprite.Create(texture, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f));
            s_Dot.hideFlags = HideFlags.HideAndDontSave;
            return s_Dot;
        }
    }
}
