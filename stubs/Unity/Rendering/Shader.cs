// Stand-in for UnityEngine.Shader (Unity engine rendering): compiles and draws nothing. Find hands back one shader
// object per name (never null); PropertyToID gives stable ids; well-known URP and built-in shaders declare their
// usual property names and defaults so Material.HasProperty answers as it would.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> s_ByName = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> s_Ids = new Dictionary<string, int>();
        static readonly List<string> s_IdNames = new List<string>();

        // Declared property ids and their default values (float, Vector4/Color, or null for a texture).
        readonly Dictionary<int, object> m_Declared = new Dictionary<int, object>();

        Shader()
        {
        }

        Shader(string shaderName)
        {
            name = shaderName;
            hideFlags = HideFlags.DontUnloadUnusedAsset;
            Declare(shaderName);
        }

        public static Shader Find(string name)
        {
            string key = name ?? string.Empty;
            if (!s_ByName.TryGetValue(key, out Shader shader) || shader == null)
            {
                shader = new Shader(key);
                s_ByName[key] = shader;
            }
            return shader;
        }

        public static int PropertyToID(string name)
        {
            string key = name ?? string.Empty;
            if (!s_Ids.TryGetValue(key, out int id))
            {
                id = s_IdNames.Count + 1;
                s_Ids[key] = id;
                s_IdNames.Add(key);
            }
            return id;
        }

        // Nothing is compiled, so every shader counts as supported.
        public bool isSupported => true;

        internal int renderQueue => 2000;

        internal bool Declares(int id) => m_Declared.ContainsKey(id);

        internal bool TryGetDefault(int id, out object value) => m_Declared.TryGetValue(id, out value);

        void Declare(string shaderName)
        {
            if (shaderName.StartsWith("Universal Render Pipeline/", System.StringComparison.Ordinal))
            {
                DeclareUrpSurface();
                if (shaderName.Contains("Lit") && !shaderName.Contains("Unlit"))
                {
                    DeclareLit();
                }
                if (shaderName.Contains("Particles"))
                {
                    DeclareParticles();
                }
            }
            else if (shaderName == "Standard" || shaderName == "Standard (Specular setup)")
            {
                DeclareBuiltInStandard();
            }
            else if (shaderName.StartsWith("Particles/", System.StringComparison.Ordinal)
                || shaderName.StartsWith("Legacy Shaders/", System.StringComparison.Ordinal)
                || shaderName.StartsWith("Unlit/", System.StringComparison.Ordinal)
                || shaderName.StartsWith("Sprites/", System.StringComparison.Ordinal)
                || shaderName == "UI/Default")
            {
                Color("_Color", UnityEngine.Color.white);
                Texture("_MainTex");
                if (shaderName.StartsWith("Particles/", System.StringComparison.Ordinal))
                {
                    Color("_EmissionColor", UnityEngine.Color.black);
                    Float("_Mode", 0f);
                    Float("_SrcBlend", 1f);
                    Float("_DstBlend", 0f);
                    Float("_ZWrite", 1f);
                    Float("_Cull", 2f);
                }
            }
        }

        void DeclareUrpSurface()
        {
            Texture("_BaseMap");
            Color("_BaseColor", UnityEngine.Color.white);
            Texture("_MainTex");
            Color("_Color", UnityEngine.Color.white);
            Float("_Cutoff", 0.5f);
            Float("_Surface", 0f);
            Float("_Blend", 0f);
            Float("_AlphaClip", 0f);
            Float("_BlendModePreserveSpecular", 1f);
            Float("_SrcBlend", 1f);
            Float("_DstBlend", 0f);
            Float("_SrcBlendAlpha", 1f);
            Float("_DstBlendAlpha", 0f);
            Float("_ZWrite", 1f);
            Float("_Cull", 2f);
            Float("_AlphaToMask", 0f);
            Float("_QueueOffset", 0f);
        }

        void DeclareLit()
        {
            Float("_WorkflowMode", 1f);
            Float("_Smoothness", 0.5f);
            Float("_Metallic", 0f);
            Texture("_MetallicGlossMap");
            Color("_SpecColor", new Color(0.2f, 0.2f, 0.2f, 1f));
            Texture("_SpecGlossMap");
            Float("_SpecularHighlights", 1f);
            Float("_EnvironmentReflections", 1f);
            Texture("_BumpMap");
            Float("_BumpScale", 1f);
            Texture("_OcclusionMap");
            Float("_OcclusionStrength", 1f);
            Color("_EmissionColor", UnityEngine.Color.black);
            Texture("_EmissionMap");
            Float("_ReceiveShadows", 1f);
        }

        void DeclareParticles()
        {
            Color("_EmissionColor", UnityEngine.Color.black);
            Texture("_EmissionMap");
            Float("_ColorMode", 0f);
            Float("_FlipbookBlending", 0f);
            Float("_SoftParticlesEnabled", 0f);
            Float("_CameraFadingEnabled", 0f);
            Float("_DistortionEnabled", 0f);
        }

        void DeclareBuiltInStandard()
        {
            Color("_Color", UnityEngine.Color.white);
            Texture("_MainTex");
            Float("_Cutoff", 0.5f);
            Float("_Glossiness", 0.5f);
            Float("_GlossMapScale", 1f);
            Float("_Metallic", 0f);
            Texture("_MetallicGlossMap");
            Texture("_BumpMap");
            Float("_BumpScale", 1f);
            Texture("_OcclusionMap");
            Color("_EmissionColor", UnityEngine.Color.black);
            Texture("_EmissionMap");
            Float("_Mode", 0f);
            Float("_SrcBlend", 1f);
            Float("_DstBlend", 0f);
            Float("_ZWrite", 1f);
        }

        void Float(string property, float value) => m_Declared[PropertyToID(property)] = value;

        void Color(string property, Color value) => m_Declared[PropertyToID(property)] = (Vector4)value;

        void Texture(string property) => m_Declared[PropertyToID(property)] = null;
    }
}
