/*
 * Hands out URP materials from a colour and surface settings, reusing one instance per distinct
 * setting through a string-keyed cache. Lit, Cloth and Metal are cached and share the Lit shader;
 * Cloth starts from a cached Lit material and turns off back-face culling. Glow and GlowFade build
 * a fresh unlit material on every call. Shaders come from a material stored in Resources when
 * present, and otherwise from a lookup by shader name.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DorbeBex
{
    // URP-Lit material factory. Colors + smoothness + emission are what sell
    // this scene; no textures are assigned.
    public static class Mats
    {
        /// <summary>
        /// Keys are made from the colour and float text; an entry whose material was destroyed
        /// fails the check on lookup and is rebuilt.
        /// </summary>
        static readonly Dictionary<string, Material> s_Cache = new Dictionary<string, Material>();
        static Shader s_Lit, s_Unlit;
        static Shader RefShader(string resource, string fallback)
        {
            // The name-based Shader.Find fallback is used only when this material is absent.
            var m = Resources.Load<Material>(resource);     // a referenced material keeps the shader in builds
            return m ? m.shader : Shader.Find(fallback);
        }

        public static readonly Color Gold = new Color(0.86f, 0.66f, 0.30f);
        public static readonly Color Brass = new Color(0.72f, 0.55f, 0.28f);
        public static readonly Color Silver = new Color(0.80f, 0.80f, 0.82f);
        public static readonly Color Iron = new Color(0.22f, 0.22f, 0.24f);
        public static readonly Color Azulejo = new Color(0.16f, 0.30f, 0.62f);
        public static readonly Color Porcelain = new Color(0.93f, 0.91f, 0.86f);
        public static readonly Color Oxblood = new Color(0.48f, 0.10f, 0.10f);
        public static readonly Color Walnut = new Color(0.33f, 0.19f, 0.10f);
        public static readonly Color Oak = new Color(0.55f, 0.36f, 0.20f);
        public static readonly Color Ink = new Color(0.10f, 0.11f, 0.16f);
        public static readonly Color Terracotta = new Color(0.74f, 0.36f, 0.20f);
        public static readonly Color Ochre = new Color(0.84f, 0.62f, 0.26f);
        public static readonly Color Cream = new Color(0.95f, 0.90f, 0.78f);
        public static readonly Color Olive = new Color(0.40f, 0.42f, 0.20f);
        public static readonly Color Skin1 = new Color(0.93f, 0.74f, 0.60f);
        public static readonly Color Skin2 = new Color(0.78f, 0.56f, 0.40f);
        public static readonly Color Skin3 = new Color(0.55f, 0.36f, 0.24f);
        public static readonly Color CurseViolet = new Color(0.62f, 0.25f, 1f);
        public static readonly Color MarkGold = new Color(1f, 0.78f, 0.36f);

        public static Material Lit(Color c, float smooth = 0.35f, float metal = 0f)
        {
            // The key uses the default text of the colour and floats, so two inputs that format
            // the same share one material.
            string k = $"lit{c}{smooth}{metal}";
            if (s_Cache.TryGetValue(k, out var m) && m) return m;
            if (!s_Lit) s_Lit = RefShader("DJ_LitRef", "Universal Render Pipeline/Lit");
            m = new Material(s_Lit) { name = "DJ_" + k };
            m.SetColor("_BaseColor", c);
            m.SetFloat("_Smoothness", smooth);
            m.SetFloat("_Metallic", metal);
            s_Cache[k] = m;
            return m;
        }

        public static Material Cloth(Color c, float smooth = 0.25f)
        {
            string k = $"cloth{c}{smooth}";
            if (s_Cache.TryGetValue(k, out var m) && m) return m;
            // Copies the cached Lit material, so it inherits colour, smoothness and zero metallic
            // before culling is changed.
            m = new Material(Lit(c, smooth)) { name = "DJ_" + k };
            m.SetFloat("_Cull", 0); // draped cloth has backs
            m.doubleSidedGI = true;
            s_Cache[k] = m;
            return m;
        }

        /// <summary>
        /// Metallic 1 with a higher default smoothness, cached through Lit's key.
        /// </summary>
        public static Material Metal(Color c, float smooth = 0.7f) => Lit(c, smooth, 1f);

        public static Material Glow(Color c, float intensity = 2f)
        {
            if (!s_Unlit) s_Unlit = RefShader("DJ_UnlitRef", "Universal Render Pipeline/Unlit");
            // Not cached: every call creates a separate material.
            var m = new Material(s_Unlit) { name = "DJ_Glow" };
            // Scaling pushes channels above 1, for example MarkGold at intensity 2 has red 2.0,
            // which clears the day bloom threshold of 1.05 and the night one of 0.9; alpha is
            // scaled too.
            m.SetColor("_BaseColor", c * intensity);
            return m;
        }

        public static Material GlowFade(Color c, float intensity = 2f)
        {
            var m = Glow(c, intensity);
            // Switches the unlit material to transparent additive blending: source times alpha
            // added to the destination, no depth write, and queue 3100 so it draws after opaque
            // geometry.
            m.SetFloat("_Surface", 1); m.SetFloat("_Blend", 1);
            m.SetOverrideTag("RenderType", "Transparent");
            m.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            m.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.One);
            m.SetInt("_ZWrite", 0);
            m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            m.renderQueue = 3100;
            return m;
        }
    }
}
