/*
 * Generates and caches one procedural glow texture on first use, and reconfigures a URP material
 * in place so it renders as additive, transparent and shadowless. The texture getter and the
 * material helper share no state and can be called in any order.
 */
using UnityEngine;

namespace Game.Nocturne
{
    /// <summary>
    /// Shared GPU-side primitives for the game's effects: a generated soft dot
    /// texture and a helper that switches a material to additive blending.
    /// Additive over a near-black scene is what gives the light-in-dark look.
    /// </summary>
    public static class NocturneFx
    {
        /// <summary>
        /// Cached texture, null until the first SoftDot read. Every caller then gets this same
        /// instance.
        /// </summary>
        static Texture2D s_SoftDot;

        /// <summary>
        /// A 32x32 soft falloff disc (white, full at the centre, zero at the
        /// rim). Generated once and kept, so no asset on disk is needed.
        /// </summary>
        public static Texture2D SoftDot
        {
            get
            {
                // Unity's overloaded null check also treats a destroyed texture as null, so a
                // destroyed cache is rebuilt on the next read.
                if (s_SoftDot != null) return s_SoftDot;

                // No mipmaps, and Clamp wrapping so texels at the rim are not tiled into
                // neighbouring samples.
                s_SoftDot = new Texture2D(32, 32, TextureFormat.RGBA32, false)
                {
                    name = "NocturneSoftDot",
                    wrapMode = TextureWrapMode.Clamp,
                };

                var pixels = new Color32[32 * 32];
                var centre = new Vector2(16f, 16f);
                for (var y = 0; y < 32; y++)
                {
                    for (var x = 0; x < 32; x++)
                    {
                        // Distance from the texel centre to the texture centre, scaled so 0 is the
                        // middle and 1 is the rim. Texel (15,15) gives about 0.044, so a is about
                        // 0.91 after squaring and the byte is 233. Corner texels exceed 1 and
                        // clamp to 0.
                        var d = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), centre) / 16f;
                        var a = Mathf.Clamp01(1f - d);
                        a *= a;              // squared falloff: bright core, no hard edge
                        var b = (byte)(a * 255f);
                        // Colour and alpha carry the same value, so brightness and coverage fade
                        // together.
                        pixels[y * 32 + x] = new Color32(b, b, b, b);
                    }
                }
                s_SoftDot.SetPixels32(pixels);
                // Passing true as the second argument frees the CPU-side copy, so the pixels
                // cannot be read or rewritten after this call.
                s_SoftDot.Apply(false, true);
                return s_SoftDot;
            }
        }

        /// <summary>
        /// Turns a URP Lit material into one that accumulates light instead of
        /// occluding it. Additive means both source factors are One; transparent
        /// URP shaders also want ZWrite off and queue 3000 so the surface cannot
        /// punch holes into something further along the queue.
        /// </summary>
        public static void MakeAdditive(Material m)
        {
            // A null material is ignored silently.
            if (m == null) return;
            // Each property is guarded, so shaders that lack it are skipped rather than failing.
            if (m.HasProperty("_Surface")) m.SetFloat("_Surface", 1f);
            if (m.HasProperty("_Blend")) m.SetFloat("_Blend", 2f);   // Additive blend mode enum
            if (m.HasProperty("_SrcBlend")) m.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.One);
            if (m.HasProperty("_DstBlend")) m.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.One);
            if (m.HasProperty("_SrcBlendAlpha")) m.SetFloat("_SrcBlendAlpha", (float)UnityEngine.Rendering.BlendMode.One);
            if (m.HasProperty("_DstBlendAlpha")) m.SetFloat("_DstBlendAlpha", (float)UnityEngine.Rendering.BlendMode.One);
            if (m.HasProperty("_ZWrite")) m.SetFloat("_ZWrite", 0f);
            m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            m.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            m.SetOverrideTag("RenderType", "Transparent");
            // An additive glow should neither write depth nor cast a shadow, so
            // both passes are turned off on this material instance.
            m.SetShaderPassEnabled("DepthOnly", false);
            m.SetShaderPassEnabled("ShadowCaster", false);
            // Transparent is queue 3000.
            m.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
        }
    }
}
