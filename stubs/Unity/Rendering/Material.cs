// Stand-in for UnityEngine.Material, MaterialPropertyBlock and MaterialGlobalIlluminationFlags (Unity engine
// rendering): draw nothing; hold their properties by name or Shader.PropertyToID id, keywords, tags and passes, and
// hand them back. Values a material never set come from its shader's declared defaults.
using System.Collections.Immutable;

namespace UnityEngine
{
    [System.Flags]
    public enum MaterialGlobalIlluminationFlags
    {
        None = 0,
        EmissiveIsBlack = 4
    }

    // The property tables are immutable and replaced on every change, so a copy (new Material(m), Instantiate) that
    // shares them stays independent.
    public class Material : Object
    {
        static readonly Vector4 k_DefaultST = new Vector4(1f, 1f, 0f, 0f);

        Shader m_Shader;
        ImmutableDictionary<int, float> m_Floats = ImmutableDictionary<int, float>.Empty;
        ImmutableDictionary<int, Vector4> m_Vectors = ImmutableDictionary<int, Vector4>.Empty;
        ImmutableDictionary<int, Texture> m_Textures = ImmutableDictionary<int, Texture>.Empty;
        ImmutableDictionary<int, Vector4> m_TextureST = ImmutableDictionary<int, Vector4>.Empty;
        ImmutableHashSet<string> m_Keywords = ImmutableHashSet<string>.Empty;
        ImmutableDictionary<string, string> m_Tags = ImmutableDictionary<string, string>.Empty;
        ImmutableHashSet<string> m_DisabledPasses = ImmutableHashSet<string>.Empty;
        int m_RenderQueue = -1;
        MaterialGlobalIlluminationFlags m_GlobalIlluminationFlags = MaterialGlobalIlluminationFlags.EmissiveIsBlack;
        bool m_DoubleSidedGI;

        // For copies made by Instantiate.
        Material()
        {
        }

        public Material(Shader shader)
        {
            m_Shader = shader;
        }

        public Material(Material source)
        {
            if (source == null)
            {
                throw new System.ArgumentNullException(nameof(source));
            }
            m_Shader = source.m_Shader;
            name = source.name;
            CopyPropertiesFromMaterial(source);
        }

        public Shader shader
        {
            get => m_Shader;
            set => m_Shader = value;
        }

        public Texture mainTexture
        {
            get => GetTexture(MainTextureId);
            set => SetTexture(MainTextureId, value);
        }

        // -1 (unset) reads as the shader's queue.
        public int renderQueue
        {
            get => m_RenderQueue >= 0 ? m_RenderQueue : (m_Shader != null ? m_Shader.renderQueue : 2000);
            set => m_RenderQueue = value;
        }

        public MaterialGlobalIlluminationFlags globalIlluminationFlags
        {
            get => m_GlobalIlluminationFlags;
            set => m_GlobalIlluminationFlags = value;
        }

        public bool doubleSidedGI
        {
            get => m_DoubleSidedGI;
            set => m_DoubleSidedGI = value;
        }

        int MainTextureId
        {
            get
            {
                int baseMap = Shader.PropertyToID("_BaseMap");
                return m_Shader != null && m_Shader.Declares(baseMap) || m_Textures.ContainsKey(baseMap) ? baseMap : Shader.PropertyToID("_MainTex");
            }
        }

        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));

        public bool HasProperty(int nameID)
        {
            return (m_Shader != null && m_Shader.Declares(nameID))
                || m_Floats.ContainsKey(nameID)
                || m_Vectors.ContainsKey(nameID)
                || m_Textures.ContainsKey(nameID);
        }

        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);

        public void SetFloat(int nameID, float value) => m_Floats = m_Floats.SetItem(nameID, value);

        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));

        public float GetFloat(int nameID)
        {
            if (m_Floats.TryGetValue(nameID, out float value))
            {
                return value;
            }
            return m_Shader != null && m_Shader.TryGetDefault(nameID, out object d) && d is float f ? f : 0f;
        }

        // Integers are held as floats, as Unity does for SetInt.
        public void SetInt(string name, int value) => SetFloat(name, value);

        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);

        public void SetColor(int nameID, Color value) => m_Vectors = m_Vectors.SetItem(nameID, value);

        internal Color GetColor(string name) => GetColor(Shader.PropertyToID(name));

        public Color GetColor(int nameID) => GetVector(nameID);

        internal Vector4 GetVector(int nameID)
        {
            if (m_Vectors.TryGetValue(nameID, out Vector4 value))
            {
                return value;
            }
            return m_Shader != null && m_Shader.TryGetDefault(nameID, out object d) && d is Vector4 v ? v : Vector4.zero;
        }

        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);

        public void SetTexture(int nameID, Texture value) => m_Textures = m_Textures.SetItem(nameID, value);

        public Texture GetTexture(int nameID) => m_Textures.TryGetValue(nameID, out Texture value) ? value : null;

        public void SetTextureScale(string name, Vector2 value) => SetTextureScale(Shader.PropertyToID(name), value);

        internal void SetTextureScale(int nameID, Vector2 value)
        {
            Vector4 st = GetTextureST(nameID);
            m_TextureST = m_TextureST.SetItem(nameID, new Vector4(value.x, value.y, st.z, st.w));
        }

        Vector4 GetTextureST(int nameID) => m_TextureST.TryGetValue(nameID, out Vector4 st) ? st : k_DefaultST;

        public void EnableKeyword(string keyword) => m_Keywords = m_Keywords.Add(keyword ?? string.Empty);

        public void DisableKeyword(string keyword) => m_Keywords = m_Keywords.Remove(keyword ?? string.Empty);

        public void SetOverrideTag(string tag, string val)
        {
            if (string.IsNullOrEmpty(val))
            {
                m_Tags = m_Tags.Remove(tag ?? string.Empty);
                return;
            }
            m_Tags = m_Tags.SetItem(tag ?? string.Empty, val);
        }

        public void SetShaderPassEnabled(string passName, bool enabled)
        {
            string key = (passName ?? string.Empty).ToUpperInvariant();
            m_DisabledPasses = enabled ? m_DisabledPasses.Remove(key) : m_DisabledPasses.Add(key);
        }

        // Every property, keyword, tag and setting of the other material (the shader stays).
        internal void CopyPropertiesFromMaterial(Material mat)
        {
            if (mat == null)
            {
                throw new System.ArgumentNullException(nameof(mat));
            }
            m_Floats = mat.m_Floats;
            m_Vectors = mat.m_Vectors;
            m_Textures = mat.m_Textures;
            m_TextureST = mat.m_TextureST;
            m_Keywords = mat.m_Keywords;
            m_Tags = mat.m_Tags;
            m_DisabledPasses = mat.m_DisabledPasses;
            m_RenderQueue = mat.m_RenderQueue;
            m_GlobalIlluminationFlags = mat.m_GlobalIlluminationFlags;
            m_DoubleSidedGI = mat.m_DoubleSidedGI;
        }
    }

    public sealed class MaterialPropertyBlock
    {
        ImmutableDictionary<int, float> m_Floats = ImmutableDictionary<int, float>.Empty;
        ImmutableDictionary<int, Vector4> m_Vectors = ImmutableDictionary<int, Vector4>.Empty;

        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);

        internal void SetColor(int nameID, Color value) => m_Vectors = m_Vectors.SetItem(nameID, value);

        internal void CopyFrom(MaterialPropertyBlock other)
        {
            m_Floats = other.m_Floats;
            m_Vectors = other.m_Vectors;
        }
    }
}
