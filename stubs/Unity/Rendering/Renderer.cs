// Stand-in for UnityEngine.Renderer, MeshRenderer and MeshFilter (Unity engine rendering): draws nothing; holds
// materials (an instance is made on first .material access), shadow settings and property blocks, and gives a
// real world-space bounds from the mesh and the transform.
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Keeps renderer state in plain fields and draws nothing. The first read of .material copies
    /// slot 0 into an instance for this renderer. The m_Instanced flags mark which slots hold such
    /// copies, so later reads return the same copy. bounds is built here from the MeshFilter's mesh
    /// bounds, carried through the transform's local-to-world matrix.
    /// </summary>
    public class Renderer : Component
    {
        static readonly Material[] k_NoMaterials = new Material[0];

        bool m_Enabled = true;
        Material[] m_Materials = k_NoMaterials;
        // Which slots already hold this renderer's own instance (made by .material / .materials); a copy made by
        // Instantiate starts with none, so it makes its own instances.
        [System.NonSerialized]
        bool[] m_Instanced = new bool[0];
        ShadowCastingMode m_ShadowCastingMode = ShadowCastingMode.On;
        bool m_ReceiveShadows = true;
        uint m_RenderingLayerMask = 1u;
        MaterialPropertyBlock m_PropertyBlock;

        public bool enabled
        {
            get => m_Enabled;
            set => m_Enabled = value;
        }

        public ShadowCastingMode shadowCastingMode
        {
            get => m_ShadowCastingMode;
            set => m_ShadowCastingMode = value;
        }

        public bool receiveShadows
        {
            get => m_ReceiveShadows;
            set => m_ReceiveShadows = value;
        }

        public uint renderingLayerMask
        {
            get => m_RenderingLayerMask;
            set => m_RenderingLayerMask = value;
        }

        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set
            {
                var materials = (Material[])m_Materials.Clone();
                if (materials.Length == 0)
                {
                    materials = new Material[1];
                }
                materials[0] = value;
                var instanced = new bool[materials.Length];
                for (int i = 1; i < instanced.Length; i++)
                {
                    instanced[i] = IsInstanced(i);
                }
                m_Materials = materials;
                m_Instanced = instanced;
            }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])m_Materials.Clone();
            set
            {
                Material[] given = value ?? k_NoMaterials;
                var instanced = new bool[given.Length];
                for (int i = 0; i < given.Length && i < m_Materials.Length; i++)
                {
                    instanced[i] = IsInstanced(i) && ReferenceEquals(given[i], m_Materials[i]);
                }
                m_Materials = (Material[])given.Clone();
                m_Instanced = instanced;
            }
        }

        // The renderer's own copy of its first material, made on first access.
        public Material material
        {
            get
            {
                if (m_Materials.Length == 0)
                {
                    return null;
                }
                InstanceSlot(0);
                return m_Materials[0];
            }
            set
            {
                sharedMaterial = value;
                m_Instanced[0] = true;
            }
        }

        bool IsInstanced(int index) => index < m_Instanced.Length && m_Instanced[index];

        void InstanceSlot(int index)
        {
            Material shared = m_Materials[index];
            if (IsInstanced(index) || shared == null)
            {
                return;
            }
            var instance = new Material(shared);
            instance.name = shared.name + " (Instance)";
            var materials = (Material[])m_Materials.Clone();
            materials[index] = instance;
            var instanced = new bool[materials.Length];
            for (int i = 0; i < instanced.Length; i++)
            {
                instanced[i] = i == index || IsInstanced(i);
            }
            m_Materials = materials;
            m_Instanced = instanced;
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null)
            {
                m_PropertyBlock = null;
                return;
            }
            m_PropertyBlock = new MaterialPropertyBlock();
            m_PropertyBlock.CopyFrom(properties);
        }

        // World-space box around what this renderer would draw; empty at the origin while its object is inactive.
        public Bounds bounds => gameObject != null && gameObject.activeInHierarchy ? ComputeWorldBounds() : new Bounds();

        internal virtual Bounds ComputeWorldBounds()
        {
            Transform t = transform;
            MeshFilter filter = gameObject != null ? gameObject.GetComponent<MeshFilter>() : null;
            Mesh mesh = filter != null ? filter.sharedMesh : null;
            if (mesh == null)
            {
                return new Bounds(t != null ? t.position : Vector3.zero, Vector3.zero);
            }
            return TransformBounds(mesh.bounds, t.localToWorldMatrix);
        }

        // The world box around a local box carried by a matrix (all eight corners).
        internal static Bounds TransformBounds(Bounds local, Matrix4x4 matrix)
        {
            Vector3 center = matrix.MultiplyPoint3x4(local.center);
            Vector3 e = local.extents;
            Vector3 ax = matrix.MultiplyVector(new Vector3(e.x, 0f, 0f));
            Vector3 ay = matrix.MultiplyVector(new Vector3(0f, e.y, 0f));
            Vector3 az = matrix.MultiplyVector(new Vector3(0f, 0f, e.z));
            var extents = new Vector3(
                Mathf.Abs(ax.x) + Mathf.Abs(ay.x) + Mathf.Abs(az.x),
                Mathf.Abs(ax.y) + Mathf.Abs(ay.y) + Mathf.Abs(az.y),
                Mathf.Abs(ax.z) + Mathf.Abs(ay.z) + Mathf.Abs(az.z));
            return new Bounds(center, extents * 2f);
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public sealed class MeshFilter : Component
    {
        Mesh m_Mesh;

        public Mesh sharedMesh
        {
            get => m_Mesh;
            set
            {
                m_Mesh = value;
            }
        }
    }
}
