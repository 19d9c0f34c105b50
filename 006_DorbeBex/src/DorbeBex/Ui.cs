/*
 * Static helpers that build screen-space UI in code from one shared palette and three lazily
 * cached font assets. Every element starts as a RectTransform from Rect. Panel adds an Image to it
 * and, for the paper colour, a sliced gold frame from Frame. Label adds a TextMeshPro text, and
 * Button stacks a dark panel, a tinted frame, a click listener and a centred serif label. No call
 * order is required, because each font is built on its first read and the frame sprite on its
 * first use.
 */
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using TMPro;

namespace DorbeBex
{
    /// <summary>
    /// Screen-space UI built in code - the one look for menus, splash, dressing and character
    /// select. A serif face for titles, a script face, and a clean body face for the rest.
    /// </summary>
    public static class Ui
    {
        /// <summary>
        /// Paper and Night hold the same value, so Panel's colour check also frames a panel passed
        /// Night.
        /// </summary>
        public static readonly Color Paper     = new Color(0.07f, 0.05f, 0.045f, 0.86f);
        public static readonly Color PaperInk  = new Color(0.95f, 0.9f, 0.8f);
        public static readonly Color Night     = new Color(0.07f, 0.05f, 0.045f, 0.86f);
        public static readonly Color Rule      = new Color(0.86f, 0.68f, 0.36f, 0.55f);
        public static readonly Color Muted     = new Color(0.95f, 0.9f, 0.8f, 0.55f);
        public static readonly Color GoldText  = new Color(1.00f, 0.82f, 0.45f);
        public static readonly Color Red       = new Color(0.62f, 0.14f, 0.12f);
        public static readonly Color Cream     = new Color(0.98f, 0.93f, 0.82f);

        static TMP_FontAsset s_Serif, s_Script, s_Body;

        public static TMP_FontAsset Serif
        {
            get
            {
                // The asset is built once. If QualavoProps.Instance is missing at that first read,
                // the TMP default font is cached instead and kept while that asset lives.
                if (!s_Serif) s_Serif = Make(QualavoProps.Instance ? QualavoProps.Instance.Serif : null);
                return s_Serif;
            }
        }

        public static TMP_FontAsset Script
        {
            get
            {
                if (!s_Script) s_Script = Make(QualavoProps.Instance ? QualavoProps.Instance.Script : null);
                return s_Script;
            }
        }

        // The body face for anything that does not ask for a face of its own.
        public static TMP_FontAsset Body
        {
            get
            {
                // Loaded from a Resources folder path. A failed load yields the TMP default font
                // through Make.
                if (!s_Body) s_Body = Make(Resources.Load<Font>("Splash/OutfitMedium"));
                return s_Body;
            }
        }

        /// <summary>Create an atlas, falling back to TMP's own default font asset when the font is
        /// missing.</summary>
        private static TMP_FontAsset Make(Font f)
        {
            // Unity's bool test treats a destroyed Font like null.
            if (!f) return TMP_Settings.defaultFontAsset;
            // A fresh dynamic atlas, with the default font as the glyph fallback.
            TMP_FontAsset t = TMP_FontAsset.CreateFontAsset(f, 90, 9,
                UnityEngine.TextCore.LowLevel.GlyphRenderMode.SDFAA, 1024, 1024,
                AtlasPopulationMode.Dynamic, true);
            // This replaces any existing fallback list, so glyphs the face lacks are drawn from
            // the TMP default asset.
            t.fallbackFontAssetTable = new System.Collections.Generic.List<TMP_FontAsset>
                { TMP_Settings.defaultFontAsset };
            return t;
        }

        /// <summary>
        /// With matchWidthOrHeight 0.5 the width and height ratios are blended logarithmically. At
        /// 3840x1080, for example, the ratios 2 and 1 give a scale of about 1.41.
        /// </summary>
        public static Canvas Canvas(string name, int order)
        {
            GameObject go = new GameObject(name, typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            Canvas c = go.GetComponent<Canvas>();
            c.renderMode = RenderMode.ScreenSpaceOverlay;
            c.sortingOrder = order;
            CanvasScaler s = go.GetComponent<CanvasScaler>();
            s.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            s.referenceResolution = new Vector2(1920, 1080);
            s.matchWidthOrHeight = 0.5f;
            return c;
        }

        /// <summary>
        /// Passing false to SetParent keeps these local values as given instead of preserving a
        /// world position. sizeDelta adds to the span between the anchors, so stretched anchors
        /// with a zero size fill the parent.
        /// </summary>
        public static RectTransform Rect(Transform parent, string name, Vector2 anchorMin, Vector2 anchorMax,
                                         Vector2 pivot, Vector2 pos, Vector2 size)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            RectTransform r = go.transform as RectTransform;
            r.SetParent(parent, false);
            r.anchorMin = anchorMin; r.anchorMax = anchorMax; r.pivot = pivot;
            r.anchoredPosition = pos; r.sizeDelta = size;
            return r;
        }

        /// <summary>
        /// Min and max anchors are the same point, so size is absolute in reference-resolution
        /// units.
        /// </summary>
        public static Image Panel(Transform parent, string name, Vector2 anchor, Vector2 pivot,
                                  Vector2 pos, Vector2 size, Color color)
        {
            Image img = Rect(parent, name, anchor, anchor, pivot, pos, size).gameObject.AddComponent<Image>();
            img.color = color;
            // Paper panels get the gold rule frame; panels of another colour keep theirs.
            if (color == Paper) Frame(img);
            return img;
        }

        /// <summary>An 8x8 sliced frame: the border pixels white so any tint shows through, the
        /// inside clear.</summary>
        static Sprite s_Rule;
        static Sprite RuleSprite
        {
            get
            {
                // The texture and sprite are made on first use and shared by every frame after
                // that.
                if (s_Rule) return s_Rule;
                Texture2D t = new Texture2D(8, 8, TextureFormat.RGBA32, false)
                    { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
                for (int y = 0; y < 8; y++)
                    for (int x = 0; x < 8; x++)
                        t.SetPixel(x, y, x == 0 || y == 0 || x == 7 || y == 7 ? Color.white : Color.clear);
                t.Apply();
                // The 3-pixel border on each side stays unstretched when sliced, so only the
                // middle two pixels of each row and column stretch.
                return s_Rule = Sprite.Create(t, new Rect(0, 0, 8, 8), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, new Vector4(3, 3, 3, 3));
            }
        }

        /// <summary>A hollow gold rule over a panel - the frame on every paper panel and every
        /// button.</summary>
        public static Image Frame(Image img, Color? color = null)
        {
            // Stretched anchors with zero offsets make the rule cover the whole panel.
            Image f = Rect(img.transform, "Rule", Vector2.zero, Vector2.one, new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero).gameObject.AddComponent<Image>();
            f.sprite = RuleSprite; f.type = Image.Type.Sliced; f.fillCenter = false;
            // Not a raycast target, so clicks reach the panel or button beneath.
            f.pixelsPerUnitMultiplier = 1f; f.color = color ?? Rule; f.raycastTarget = false;
            return f;
        }

        public static TextMeshProUGUI Label(Transform parent, string name, string text, float size,
                                            Color color, TextAlignmentOptions align,
                                            TMP_FontAsset font = null,
                                            Vector2? anchorMin = null, Vector2? anchorMax = null,
                                            Vector4? margins = null)
        {
            // Without anchors the label stretches over its whole parent.
            Vector2 amin = anchorMin ?? Vector2.zero, amax = anchorMax ?? Vector2.one;
            TextMeshProUGUI t = Rect(parent, name, amin, amax, new Vector2(0.5f, 0.5f), Vector2.zero,
                                     Vector2.zero).gameObject.AddComponent<TextMeshProUGUI>();
            // Unstyled labels use the body face.
            t.font = font ? font : Body;
            t.text = text; t.fontSize = size; t.color = color; t.alignment = align;
            t.textWrappingMode = TextWrappingModes.Normal;
            t.raycastTarget = false;
            // A TMP margin insets the text as left, top, right, bottom.
            if (margins.HasValue) t.margin = margins.Value;
            return t;
        }

        public static Button Button(Transform parent, string name, string text, Vector2 anchor,
                                    Vector2 pos, Vector2 size, Action onClick, Color? bg = null)
        {
            // The accent colour tints both the frame and the text.
            Color c = bg ?? GoldText;
            // This dark colour is not Paper, so Panel adds no frame, and the next line adds one at
            // 0.7 alpha.
            Image img = Panel(parent, name, anchor, new Vector2(0.5f, 0.5f), pos, size, new Color(0.12f, 0.09f, 0.07f, 0.92f));
            Frame(img, new Color(c.r, c.g, c.b, 0.7f));
            Button b = img.gameObject.AddComponent<Button>();
            ColorBlock colors = b.colors;
            // Tints above one brighten the graphic on hover, and 0.8 dims it when pressed.
            colors.highlightedColor = new Color(1.25f, 1.20f, 1.10f);
            colors.pressedColor = new Color(0.80f, 0.80f, 0.80f);
            b.colors = colors;
            // The null-conditional call makes a null onClick a harmless no-op.
            b.onClick.AddListener(() => onClick?.Invoke());
            // The text is 55% of the way from Cream to the accent. With GoldText that gives about
            // (0.99, 0.87, 0.62).
            Label(img.transform, "Text", text, 24, Color.Lerp(Cream, new Color(c.r, c.g, c.b), 0.55f),
                    TextAlignmentOptions.Center, Serif).characterSpacing = 4f;
            return b;
        }
    }
}
