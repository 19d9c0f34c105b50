/*
 * Builds and animates a splash card: the constructor creates stacked UI children (ground, rings,
 * flare, flash, then a logo group holding the mark and a letter-spaced wordmark), each fed a
 * texture generated once in code and kept in static fields shared by every instance. Tick takes
 * elapsed seconds, re-lays out whenever the card's rect changes, maps time through keyframe tables
 * to each layer's opacity and scale, and, while the logo is visible, rewrites the mark's pixels to
 * sweep an overlay-blended gold gradient across it. FadeOut supplies a separate opacity curve for
 * the closing fade, and a small cubic Bezier struct provides every ease.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace DorbeBex.Splash
{
    /// <summary>The splash card's motion: where the logo lands, golden rings peak behind it and a
    /// spark bursts. There is no animation clip. Every texture is generated here and every value
    /// lives in the script, ready to tune by feel.</summary>
    public sealed class NuezSplash
    {
        /// <summary>The splash's full span in seconds.</summary>
        public const float Duration = 2.6f;

        /// <summary>Length of the fade-out.</summary>
        public const float Fade = 0.38f;

        /// <summary>The delivered logo, loaded through Resources.</summary>
        private const string LogoPath = "Splash/nuez_miami_logo";

        /// <summary>The wordmark's font, loaded through Resources.</summary>
        private const string WordFontPath = "Splash/OutfitMedium";

        /// <summary>
        /// Side length in texels of the mark texture, the rings texture and the per-row shimmer
        /// tables; the shimmer loops index flat arrays as row * MarkN + column.
        /// </summary>
        private const int MarkN = 512;
        /// <summary>
        /// Length of the shimmer gradient lookup; Shimmer clamps its indices to 0..1023 to stay
        /// inside it.
        /// </summary>
        private const int GradN = 1024;

        /// <summary>The largest size the mark is drawn at.</summary>
        private const float MarkMax = 320f;

        /// <summary>
        /// Layout stacks the mark, this gap and one wordmark line of this height into the logo's
        /// total height.
        /// </summary>
        private const float WordGap = 4f, WordLine = 25.2f;

        /// <summary>
        /// Font size of the wordmark letters; multiplied by WordRender it gives the 60 px the
        /// glyphs are actually drawn at.
        /// </summary>
        private const int WordSize = 20;

        /// <summary>The wordmark is rendered at this multiple and scaled back down.</summary>
        private const int WordRender = 3;

        /// <summary>
        /// The sweep repeats every 2.8 s, longer than Duration, so within one splash it passes
        /// across the mark once.
        /// </summary>
        private const float ShimmerPeriod = 2.8f;

        /// <summary>Opacity gamma applied to every fade.</summary>
        private const float BlendGamma = 1.6f;

        /// <summary>Direction of the shimmer gradient, 115 degrees.</summary>
        private const float Sin115 = 0.9063078f, Cos115 = 0.4226183f;
        /// <summary>
        /// Divisor that turns positions along the 115 degree direction into fractions of the
        /// gradient, both in Shimmer's offset and in markRows.
        /// </summary>
        private const float GradLine = 2.4164956f;

        /// <summary>
        /// Generated lazily by the matching properties, then reused; the != null checks also
        /// rebuild a texture that has been destroyed.
        /// </summary>
        private static Texture2D groundTex, ringsTex, flareTex, flashTex;

        private static Texture2D markTex;
        /// <summary>
        /// markBack holds the plain mark pixels and is never modified by Shimmer; markOut is the
        /// scratch buffer it writes each frame and uploads.
        /// </summary>
        private static Color32[] markBack, markOut;
        /// <summary>
        /// Lookup tables filled once by BuildShimmer so the per-pixel blend needs no floating
        /// point.
        /// </summary>
        private static byte[] overlay, gradR, gradG, gradB;

        /// <summary>Each row's starting position in the gradient.</summary>
        private static float[] markRows;

        /// <summary>Whether the mark carries the delivered logo; false until one is in Resources,
        /// and the monogram stands in meanwhile.</summary>
        private static bool logoLoaded;

        /// <summary>
        /// root is the card whose rect drives Layout; logo parents both the mark and the wordmark
        /// so one scale and one alpha move them together.
        /// </summary>
        private readonly RectTransform root, logo, word;
        private readonly RawImage ground, rings, flare, flash, mark;
        private readonly CanvasGroup logoGroup;
        /// <summary>
        /// The size last passed to Layout; Tick compares against it to lay out again only when the
        /// card resizes.
        /// </summary>
        private Vector2 laidOut;

        /// <summary>Whether the untouched mark is already on the texture.</summary>
        private bool bare;

        public NuezSplash(RectTransform card, Font script)
        {
            root = card;
            // Children are created in drawing order, since later UI siblings render over earlier
            // ones: ground, rings, flare, flash, then the logo on top.
            ground = Raw("Ground", card, GroundTex, true);
            rings = Raw("Rings", card, RingsTex, false);
            flare = Raw("Flare", card, FlareTex, false);
            flash = Raw("Flash", card, FlashTex, true);
            logo = Node("Logo", card, Vector2.zero);
            logoGroup = logo.gameObject.AddComponent<CanvasGroup>();
            // Until the logo ships, the monogram stands in.
            mark = Raw("Mark", logo, MarkTex, false);
            if (!logoLoaded && script != null)
                Letter(mark.rectTransform, script, "nuez miami", 64, new Color32(0x3f, 0x47, 0x28, 0xff), Vector2.zero, new Vector2(MarkMax, MarkMax * 0.375f));
            word = Node("Miami", logo, Vector2.zero);
            // The letters are built at WordRender times their size, so scaling the parent by 1/3
            // brings them back to 20 px.
            word.localScale = Vector3.one / WordRender;
            Wordmark(word);
            // Starts every animated layer invisible so nothing shows before the first Tick.
            rings.color = flare.color = flash.color = Color.clear;
            logoGroup.alpha = 0f;
            // Sets sizes against a 1920x1080 default so every child has a size before the first
            // Tick sees the real rect.
            Layout(new Vector2(1920f, 1080f));
        }

        /// <summary>The fade's opacity at progress f.</summary>
        public static float FadeOut(float f)
        {
            // Eases the progress and inverts it, then applies the gamma: f = 0 gives 1, f = 1
            // gives 0.
            return Blend(1f - CssEase.Evaluate(f));
        }

        public void Tick(float t)
        {
            var size = root.rect.size;
            // A zero or negative size, which a rect can have before its first layout pass, is
            // skipped so nothing is sized to zero.
            if (size != laidOut && size.x > 0f && size.y > 0f) Layout(size);
            // Keyframe tables are written in fractions of Duration; t past 2.6 s clamps to the
            // final keys.
            float p = Mathf.Clamp01(t / Duration);
            Pose(rings, Keys(p, RingsAt, RingsOpacity, Swell), Keys(p, RingsAt, RingsScale, Swell));
            Pose(flare, Keys(p, FlareAt, FlareOpacity, Swell), Keys(p, FlareAt, FlareScale, Swell));
            flash.color = new Color(1f, 1f, 1f, Blend(Keys(p, FlashAt, FlashOpacity, Swell)));
            float s = Keys(p, LogoAt, LogoScale, Entrance);
            logo.localScale = new Vector3(s, s, 1f);
            // The drop is multiplied by the scale, so at p = 0 the logo sits at 0.92 * 6 = 5.52
            // units below centre and rises to 0 by p = 0.14.
            logo.anchoredPosition = new Vector2(0f, -s * Keys(p, LogoAt, LogoDrop, Entrance));
            logoGroup.alpha = Blend(Keys(p, LogoAt, LogoOpacity, Entrance));
            // The shimmer loop touches up to 512 x 512 pixels, so it is run only while the logo
            // can be seen.
            if (logoGroup.alpha > 0f) Shimmer(t);
        }

        private void Layout(Vector2 size)
        {
            laidOut = size;
            // One unit is one percent of the shorter side; for 1920x1080, unit = 10.8, rings
            // become 648 px and flare 432 px.
            float unit = Mathf.Min(size.x, size.y) / 100f;
            rings.rectTransform.sizeDelta = new Vector2(60f * unit, 60f * unit);
            flare.rectTransform.sizeDelta = new Vector2(40f * unit, 40f * unit);
            // Both stretched layers receive a uv window whose width works out to half of diag, the
            // screen diagonal, so the radial texture's radius of 1 lands on the card's corners;
            // for 1920x1080, diag is about 4405.8 and the window is about 0.8716 by 0.4903,
            // centred.
            float diag = 2f * Mathf.Sqrt(size.x * size.x + size.y * size.y);
            ground.uvRect = flash.uvRect = new Rect(0.5f - size.x / diag, 0.5f - size.y / diag,
                                                    2f * size.x / diag, 2f * size.y / diag);
            // The mark sits on top and the wordmark below it.
            float mark = Mathf.Min(48f * unit, MarkMax);
            // For 1920x1080 the mark caps at 320, so height = 320 + 4 + 25.2 = 349.2; the mark
            // centre goes to y = 14.6 and the wordmark centre to y = -162.
            float height = mark + WordGap + WordLine;
            logo.sizeDelta = new Vector2(mark, height);
            this.mark.rectTransform.sizeDelta = new Vector2(mark, mark);
            this.mark.rectTransform.anchoredPosition = new Vector2(0f, 0.5f * (height - mark));
            word.anchoredPosition = new Vector2(0f, 0.5f * (WordLine - height));
        }

        /// <summary>Sweeps the gold gradient across the mark with an overlay blend. Only the
        /// columns the sweep has reached are blended, and the rest are copied from the plain mark.
        /// Once the sweep has passed, the plain mark is written back a single time.</summary>
        private void Shimmer(float t)
        {
            // u11 runs from 0 up to 2.4 over each period and sets both how far the sweep has
            // reached and the gradient's offset.
            float u11 = 2.4f * Mathf.Repeat(t, ShimmerPeriod) / ShimmerPeriod;
            // b is the last column still blended; at u11 = 0 it computes 1125 and caps at 511, at
            // u11 = 2.0 it is 101, and it turns negative once u11 passes about 2.199, leaving the
            // final part of each period plain.
            int b = Mathf.Min(MarkN - 1, Mathf.FloorToInt((2.2f - u11) * 512f - 0.5f));
            var back = markBack;
            if (b < 0)
            {
                // bare keeps the plain mark from being re-uploaded on every frame after the sweep
                // ends; any frame that blends clears it again.
                if (bare) return;
                bare = true;
                markTex.SetPixels32(back);
                markTex.Apply(false);
                return;
            }
            bare = false;
            var front = markOut;
            var cover = overlay;
            var gr = gradR; var gg = gradG; var gb = gradB;
            // The gradient offset for this moment in gradient-index units; each row adds its own
            // start from markRows.
            float x = u11 * Sin115 / GradLine * 1023f;
            const float Step = 0.7493684f;   // one column's step along the gradient

            for (int r = 0; r < MarkN; r++)
            {
                int keep = r * MarkN;
                float sum = markRows[r] + x;

                for (int j = 0; j <= b; j++, sum += Step)
                {
                    // Rounds to the nearest gradient entry; positions past either end repeat the
                    // end stop.
                    int i = (int)(sum + 0.5f);
                    i = i < 0 ? 0 : i > 1023 ? 1023 : i;

                    Color32 core = back[keep + j];
                    // Overlay blend per channel, with the mark as base and the gradient colour as
                    // blend layer; alpha is forced opaque.
                    front[keep + j] = new Color32(cover[(core.r << 8) | gr[i]],
                                                  cover[(core.g << 8) | gg[i]],
                                                  cover[(core.b << 8) | gb[i]], 255);
                }

                // Columns beyond b are copied unchanged from the plain mark so no stale blended
                // pixels from an earlier frame remain in the reused buffer.
                if (b < MarkN - 1)
                    Array.Copy(back, keep + b + 1, front, keep + b + 1, MarkN - 1 - b);
            }

            markTex.SetPixels32(front);
            markTex.Apply(false);
        }

        private static void Pose(RawImage img, float opacity, float scale)
        {
            // The image's colour alpha multiplies the texture's own alpha, so a layer's final
            // opacity is both combined.
            img.color = new Color(1f, 1f, 1f, Blend(opacity));
            img.rectTransform.localScale = new Vector3(scale, scale, 1f);
        }

        /// <summary>
        /// Gamma 1.6 darkens mid values: 0.5 becomes about 0.33, while 0 and 1 stay put;
        /// non-positive input returns 0 and skips Pow.
        /// </summary>
        private static float Blend(float a) { return a > 0f ? Mathf.Pow(a, BlendGamma) : 0f; }

        /// <summary>Unclamped linear interpolation between keys, eased within each segment.</summary>
        private static float Keys(float p, float[] at, float[] value, CubicBezier ease)
        {
            // Before the first key or after the last the end values hold; in between, the segment
            // containing p is found by linear scan.
            if (p <= at[0]) return value[0];
            for (int i = 1; i < at.Length; i++)
                if (p <= at[i])
                    return Mathf.LerpUnclamped(value[i - 1], value[i],
                                               ease.Evaluate((p - at[i - 1]) / (at[i] - at[i - 1])));
            // For example, with RingsAt and p = 0.08 the segment is 0 to 0.16, the local fraction
            // is 0.5, and Swell eases it before the lerp from 0 to 0.9.
            return value[value.Length - 1];
        }

        // ---------------- art ----------------

        private static readonly Color32 Night = new Color32(0x12, 0x0c, 0x07, 0xff),
            Bark = new Color32(0x3a, 0x22, 0x0f, 0xff),
            Copper = new Color32(0xc9, 0x7f, 0x3d, 0xff),
            Gold = new Color32(0xf0, 0xc8, 0x79, 0xff),
            Cream = new Color32(0xff, 0xe9, 0xc7, 0xff),
            Sub = new Color32(0xd9, 0xb5, 0x81, 0xff),
            Black = new Color32(0x00, 0x00, 0x00, 0xff),
            // The mark's flat fill while no logo is delivered.
            Tile = new Color32(0xe6, 0xde, 0xd3, 0xff);

        /// <summary>The shimmer gradient's stops.</summary>
        private static readonly float[] ShimmerAt = { 0f, 0.22f, 0.38f, 0.52f, 0.68f, 1f };
        /// <summary>
        /// Paired by index with ShimmerAt; the cycle starts and ends in dark Bark and Gold, with
        /// Cream at 0.38 as the brightest band.
        /// </summary>
        private static readonly Color32[] ShimmerStops = { Bark, Gold, Cream, Copper, Bark, Gold };

        /// <summary>
        /// Each value table pairs with its At table by index, in fractions of Duration: the rings
        /// reach 0.9 opacity at 0.416 s, hold, then balloon to 20 and 30 times as they fade.
        /// </summary>
        private static readonly float[] RingsAt = { 0f, 0.16f, 0.6f, 0.88f, 1f };
        private static readonly float[] RingsOpacity = { 0f, 0.9f, 0.9f, 0.5f, 0f };
        private static readonly float[] RingsScale = { 0.4f, 1f, 1.05f, 20f, 30f };

        /// <summary>
        /// The flare stays invisible until 0.55 (1.43 s), peaks at 0.78 (about 2.03 s) and is gone
        /// at the end while still growing.
        /// </summary>
        private static readonly float[] FlareAt = { 0f, 0.55f, 0.78f, 1f };

        private static readonly float[] FlareOpacity = { 0f, 0f, 0.9f, 0f };
        private static readonly float[] FlareScale = { 0.3f, 0.5f, 1.6f, 3f };

        /// <summary>
        /// The logo finishes entering by 0.14 (0.364 s), holds still, then from 0.62 grows to 2.4
        /// and 3.2 times while fading out in the last segment.
        /// </summary>
        private static readonly float[] LogoAt = { 0f, 0.14f, 0.62f, 0.82f, 1f };
        private static readonly float[] LogoOpacity = { 0f, 1f, 1f, 1f, 0f };
        private static readonly float[] LogoScale = { 0.92f, 1f, 1f, 2.4f, 3.2f };
        /// <summary>
        /// Only the first segment moves; the offset is applied downward and scaled by the logo
        /// scale in Tick.
        /// </summary>
        private static readonly float[] LogoDrop = { 6f, 0f, 0f, 0f, 0f };

        /// <summary>
        /// A full-card white glow that peaks at 0.85 at 0.84 of the span, about 2.18 s.
        /// </summary>
        private static readonly float[] FlashAt = { 0f, 0.72f, 0.84f, 1f };
        private static readonly float[] FlashOpacity = { 0f, 0f, 0.85f, 0f };

        /// <summary>
        /// Swell runs the background layers and the flash; Entrance, which rises steeply and
        /// settles, runs every logo channel.
        /// </summary>
        private static readonly CubicBezier Swell   = new CubicBezier(0.5f, 0f, 0.2f, 1f);
        private static readonly CubicBezier Entrance = new CubicBezier(0.16f, 0.8f, 0.24f, 1f);

        /// <summary>The ease that runs the fade-out.</summary>
        private static readonly CubicBezier CssEase = new CubicBezier(0.25f, 0.1f, 0.25f, 1f);

        private static Texture2D GroundTex
        {
            get
            {
                // Bark at the centre darkening to Night at r = 0.7, then to Black at r = 1;
                // Color32.Lerp clamps, so the texture corners past r = 1 stay Black.
                return groundTex != null ? groundTex : groundTex = Radial("NuezGround", 256, r =>
                        r < 0.7f ? Color32.Lerp(Bark, Night, r / 0.7f)
                        : Color32.Lerp(Night, Black, (r - 0.7f) / 0.3f));
            }
        }

        private static Texture2D RingsTex
        {
            get
            {
                // Built at 512 texels because the fine stripes need the resolution.
                return ringsTex != null ? ringsTex : ringsTex = Radial("NuezRings", MarkN, r =>
                {
                    float total = 0f;
                    // Averages eight offset samples around each ramp position so the thin ring
                    // edges come out antialiased rather than stair-stepped.
                    for (int k = 0; k < 8; k++)   // eight samples across the texel
                        total += RingAlpha(r * 324f + ((k + 0.5f) / 8f - 0.5f) * 1.265625f);
                    // The trailing factor cuts the rings off at r = 1 within about one texel: r =
                    // 1 gives 0.5 and anything beyond it gives 0.
                    return Alpha(Gold, total / 8f * Mathf.Clamp01((1f - r) * 256f + 0.5f));
                });
            }
        }

        /// <summary>One period of the rings, 16 px: a bright edge fading over 3 px, a faint tail
        /// over the next 4, then a gap.</summary>
        private static float RingAlpha(float px)
        {
            // For example, px = 20 gives p = 4, which lies in the tail: lerp(0.03, 0, 0.25) =
            // 0.0225.
            float p = Mathf.Repeat(px, 16f);
            if (p < 3f) return Mathf.Lerp(0.16f, 0.03f, p / 3f);
            if (p < 7f) return Mathf.Lerp(0.03f, 0f, (p - 3f) / 4f);
            return 0f;
        }

        private static Texture2D FlareTex
        {
            get
            {
                return flareTex != null ? flareTex : flareTex = Radial("NuezFlare", 256, r =>
                {
                    float d = r / 1.4142137f;    // normalized so the corner is 1
                    // An opaque core shading Cream to Gold out to d = 0.25, then Gold whose alpha
                    // falls to 0 by d = 0.7.
                    return d < 0.25f ? Color32.Lerp(Cream, Gold, d / 0.25f)
                                     : Alpha(Gold, 1f - (d - 0.25f) / 0.45f);
                });
            }
        }

        private static Texture2D FlashTex
        {
            get
            {
                // Cream whose alpha falls linearly to 0 at r = 0.65; Alpha clamps the negative
                // values further out.
                return flashTex != null ? flashTex : flashTex = Radial("NuezFlash", 256, r =>
                    Alpha(Cream, 1f - r / 0.65f));
            }
        }

        private static Color32 Alpha(Color32 c, float a)
        {
            // Texture alphas also pass through the gamma, and the rounding maps 1 to 255 and 0 to
            // 0.
            c.a = (byte)(Blend(Mathf.Clamp01(a)) * 255f + 0.5f);
            return c;
        }

        /// <summary>A square texture whose colour depends only on the distance from its centre,
        /// sampled from a ramp of four samples per texel.</summary>
        internal static Texture2D Radial(string name, int n, Func<float, Color32> colour)
        {
            // The ramp spans distances from 0 to 1.4143 so the corner texels, the farthest from
            // the centre, still find a sample.
            int samples = 4 * n;
            var ramp = new Color32[samples];
            for (int i = 0; i < samples; i++)
                ramp[i] = colour(i * 1.4143f / (samples - 1));

            var pixels = new Color32[n * n];
            float half = 0.5f * n;
            float scale = (samples - 1) / 1.4143f;
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    // u and v measure each texel centre from the texture centre in half-widths,
                    // running from -1 to 1.
                    float u = (x + 0.5f - half) / half;
                    float v = (y + 0.5f - half) / half;
                    // Nearest ramp sample by distance; for n = 256, a corner texel lies about
                    // 1.4087 out and reads sample 1019 of 1024.
                    pixels[y * n + x] = ramp[Mathf.Min(samples - 1, (int)(Mathf.Sqrt(u * u + v * v) * scale + 0.5f))];
                }

            var tex = new Texture2D(n, n, TextureFormat.RGBA32, false) { name = name };
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            tex.SetPixels32(pixels);
            // The second argument drops the CPU copy, since these textures are never changed
            // again.
            tex.Apply(false, true);
            return tex;
        }

        private static Texture2D MarkTex
        {
            get
            {
                if (markTex != null) return markTex;
                var tex = new Texture2D(MarkN, MarkN, TextureFormat.RGBA32, false) { name = "NuezMark" };
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.filterMode = FilterMode.Bilinear;
                markTex = tex;

                // The pixel tables survive a rebuilt texture, so the logo load and BuildShimmer
                // run once per session and later rebuilds only upload markBack again.
                if (markBack == null)
                {
                    markBack = LogoPixels(markTex);
                    logoLoaded = markBack != null;
                    // Without a logo the mark becomes a flat Tile square, still opaque, so the
                    // shimmer has a base to blend onto.
                    if (!logoLoaded)
                    {
                        markBack = new Color32[MarkN * MarkN];
                        for (int i = 0; i < markBack.Length; i++)
                            markBack[i] = Tile;
                    }
                    markOut = new Color32[MarkN * MarkN];
                    BuildShimmer();
                }
                markTex.SetPixels32(markBack);
                // Apply keeps the texture readable because Shimmer rewrites its pixels every
                // frame.
                markTex.Apply(false);
                return markTex;
            }
        }

        /// <summary>The delivered logo through Resources, resized to the mark.
        /// <para>It needs a readable copy, so the logo is drawn into a throwaway RenderTexture:
        /// Blit, ReadPixels, restore, release.</para></summary>
        private static Color32[] LogoPixels(Texture2D into)
        {
            var logo = Resources.Load<Texture2D>(LogoPath);
            // A Null graphics device cannot Blit, so this path falls back to the plain tile as if
            // no logo were present.
            if (logo == null || SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
                return null;

            var target = RenderTexture.GetTemporary(MarkN, MarkN, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            var active = RenderTexture.active;
            // Blit scales the logo into the 512 x 512 target whatever its source size.
            Graphics.Blit(logo, target);
            RenderTexture.active = target;
            into.ReadPixels(new Rect(0f, 0f, MarkN, MarkN), 0, 0, false);
            // The previous active target is restored before releasing, so other rendering is not
            // left pointing at a released texture.
            RenderTexture.active = active;
            RenderTexture.ReleaseTemporary(target);
            // ReadPixels copied the target into the mark texture itself, so its pixels now hold
            // the resized logo.
            return into.GetPixels32();
        }

        private static void BuildShimmer()
        {
            overlay = new byte[256 * 256];           // overlay blend, indexed by base << 8 | blend
            // Integer overlay with rounding: base 64 and blend 200 give 100, while base 200 and
            // blend 100 give 255 - 67 = 188.
            for (int a = 0; a < 256; a++)
                for (int b = 0; b < 256; b++)
                    overlay[a << 8 | b] = (byte)(a < 128 ? (2 * a * b + 127) / 255 : 255 - (2 * (255 - a) * (255 - b) + 127) / 255);

            gradR = new byte[GradN]; gradG = new byte[GradN]; gradB = new byte[GradN];
            // lo only moves forward since t rises with i; for i = 512, t is about 0.5005, lo stops
            // at 3, and the colour is 86 percent of the way from Cream to Copper.
            for (int i = 0, lo = 1; i < GradN; i++)
            {
                float t = i / (float)(GradN - 1);
                while (lo < ShimmerAt.Length - 1 && t > ShimmerAt[lo]) lo++;
                Color32 c = Color32.Lerp(ShimmerStops[lo - 1], ShimmerStops[lo], (t - ShimmerAt[lo - 1]) / (ShimmerAt[lo] - ShimmerAt[lo - 1]));
                gradR[i] = c.r; gradG[i] = c.g; gradB[i] = c.b;
            }

            markRows = new float[MarkN];
            for (int y = 0; y < MarkN; y++)
            {
                // u2 falls from near 1 at row 0, the bottom row in Unity's pixel order, to near 0
                // at the top, giving a top-down vertical coordinate.
                float u2 = 1f - (y + 0.5f) / 512f;
                markRows[y] = (0.5f + (-0.9960536f + (u2 - 0.5f) * Cos115) / GradLine) * 1023f;
            }
        }

        private static RectTransform Node(string name, Transform parent, Vector2 size)
        {
            var r = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
            // The false argument keeps local position and scale as set rather than preserving the
            // world pose, as UI children need.
            r.SetParent(parent, false);
            r.sizeDelta = size;
            return r;
        }

        private static RawImage Raw(string name, Transform parent, Texture tex, bool stretch)
        {
            var r = Node(name, parent, Vector2.zero);
            // Stretched images fill their parent with zero sizeDelta; the others keep zero size
            // until Layout sizes them.
            if (stretch) { r.anchorMin = Vector2.zero; r.anchorMax = Vector2.one; }
            var img = r.gameObject.AddComponent<RawImage>();
            img.texture = tex;
            img.raycastTarget = false;
            return img;
        }

        private static Text Letter(Transform parent, Font font, string s, int size, Color color, Vector2 pos, Vector2 box)
        {
            var r = Node("Text", parent, box);
            r.anchoredPosition = pos;
            var t = r.gameObject.AddComponent<Text>();
            t.font = font;
            t.fontSize = size;
            t.text = s;
            t.color = color;
            t.alignment = TextAnchor.MiddleCenter;
            // Overflow in both directions keeps a glyph from being wrapped or clipped when it is
            // larger than its box.
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            t.raycastTarget = false;
            return t;
        }

        /// <summary>The tracked wordmark under the mark, one Text per letter, rendered at
        /// WordRender times its size.</summary>
        private static void Wordmark(RectTransform parent)
        {
            const string Letters = "MIAMI";
            const float WordTracking = 10f;

            var font = Resources.Load<Font>(WordFontPath);
            if (font == null)   // a missing asset must still stage something
                font = Font.CreateDynamicFontFromOSFont("Helvetica", WordSize * WordRender);
            // Glyphs must be requested at this size before GetCharacterInfo can report their
            // advances.
            font.RequestCharactersInTexture(Letters, WordSize * WordRender, FontStyle.Normal);

            var advance = new float[Letters.Length];
            float full = WordTracking * WordRender;
            for (int i = 0; i < Letters.Length; i++)
            {
                CharacterInfo info;
                // A glyph the font cannot report gets 0.6 of the render size, 36 px, as its
                // advance.
                advance[i] = font.GetCharacterInfo(Letters[i], out info, WordSize * WordRender, FontStyle.Normal) ? info.advance : WordSize * WordRender * 0.6f;
                full += advance[i] + WordTracking * WordRender;
            }

            // The row is centred on 0: with five 40 px advances, full = 30 + 5 * 70 = 380, so
            // letters are centred from -140 to 140 in steps of 70.
            float x = WordTracking * WordRender - 0.5f * full;
            for (int i = 0; i < Letters.Length; i++)
            {
                Letter(parent, font, Letters[i].ToString(), WordSize * WordRender, Sub,
                       new Vector2(x + 0.5f * advance[i], 0f), new Vector2(advance[i] + WordTracking * WordRender, WordSize * WordRender * 1.26f));
                x += advance[i] + WordTracking * WordRender;
            }
        }
    }

    /// <summary>
    /// Eases in the CSS cubic-bezier form with endpoints at (0,0) and (1,1), stored as polynomial
    /// coefficients; for (0.25, 0.1, 0.25, 1) the x coefficients are 1, -0.75 and 0.75.
    /// </summary>
    internal readonly struct CubicBezier
    {
        private readonly float ax, bx, cx, ay, by, cy;

        public CubicBezier(float x1, float y1, float x2, float y2)
        {
            cx = 3f * x1; bx = 3f * (x2 - x1) - cx; ax = 1f - cx - bx;
            cy = 3f * y1; by = 3f * (y2 - y1) - cy; ay = 1f - cy - by;
        }

        public float Evaluate(float t)
        {
            // Inputs outside 0..1 clamp to the ends, which also pins both endpoints exactly.
            if (t <= 0f) return 0f;
            if (t >= 1f) return 1f;
            float s = t;
            // Each Newton step solves x(s) = t for the curve parameter s and returns y(s) once the
            // error drops below 1e-6.
            for (int i = 0; i < 8; i++)   // Newton's method first, bisection as the fallback
            {
                float f = ((ax * s + bx) * s + cx) * s - t;
                if (Mathf.Abs(f) < 1e-6f) return ((ay * s + by) * s + cy) * s;
                float d = (3f * ax * s + 2f * bx) * s + cx;
                // A near-zero slope would make the step blow up, so it gives up and leaves the
                // rest to bisection.
                if (Mathf.Abs(d) < 1e-6f) break;
                s -= f / d;
            }
            // Reached when Newton stalls or fails to converge in eight steps; bisection starts
            // again from s = t, halves the bracket up to 32 times, and returns y at the final s.
            float lo = 0f, hi = 1f;
            s = t;
            for (int i = 0; i < 32; i++)
            {
                float f = ((ax * s + bx) * s + cx) * s;
                if (Mathf.Abs(f - t) < 1e-6f) break;
                if (f < t) lo = s; else hi = s;
                s = 0.5f * (lo + hi);
            }
            return ((ay * s + by) * s + cy) * s;
        }
    }
}
