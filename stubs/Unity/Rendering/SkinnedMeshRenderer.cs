// Stand-in for UnityEngine.SkinnedMeshRenderer (Unity engine rendering): draws nothing; holds its mesh, bones and
// bounds, and BakeMesh really skins the vertices by the bones' current pose (linear blend of bind poses).
namespace UnityEngine
{
    public class SkinnedMeshRenderer : Renderer
    {
        static readonly Transform[] k_NoBones = new Transform[0];

        Mesh m_SharedMesh;
        Transform[] m_Bones = k_NoBones;
        Transform m_RootBone;
        Bounds m_LocalBounds;
        bool m_LocalBoundsSet;
        bool m_UpdateWhenOffscreen;

        public Mesh sharedMesh
        {
            get => m_SharedMesh;
            set => m_SharedMesh = value;
        }

        public Transform[] bones
        {
            get => (Transform[])m_Bones.Clone();
            set => m_Bones = value != null ? (Transform[])value.Clone() : k_NoBones;
        }

        public Transform rootBone
        {
            get => m_RootBone;
            set => m_RootBone = value;
        }

        public bool updateWhenOffscreen
        {
            get => m_UpdateWhenOffscreen;
            set => m_UpdateWhenOffscreen = value;
        }

        // Bounds in the root bone's space (the renderer's own when there is no root bone); the mesh's until set.
        internal Bounds localBounds
        {
            get => m_LocalBoundsSet ? m_LocalBounds : (m_SharedMesh != null ? m_SharedMesh.bounds : new Bounds());
            set
            {
                m_LocalBounds = value;
                m_LocalBoundsSet = true;
            }
        }

        internal override Bounds ComputeWorldBounds()
        {
            Transform space = m_RootBone != null ? m_RootBone : transform;
            if (m_SharedMesh == null && !m_LocalBoundsSet)
            {
                return new Bounds(space.position, Vector3.zero);
            }
            return TransformBounds(localBounds, space.localToWorldMatrix);
        }

        public void BakeMesh(Mesh mesh) => BakeMesh(mesh, false);

        // The skinned pose in this renderer's space; without useScale the space leaves out the renderer's scale.
        internal void BakeMesh(Mesh mesh, bool useScale)
        {
            if (mesh == null)
            {
                throw new System.ArgumentNullException(nameof(mesh));
            }
            if (m_SharedMesh == null)
            {
                mesh.Clear();
                return;
            }
            Transform t = transform;
            Matrix4x4 toBaked = useScale
                ? t.worldToLocalMatrix
                : Matrix4x4.TRS(t.position, t.rotation, Vector3.one).inverse;
            Matrix4x4 rendererToWorld = t.localToWorldMatrix;

            Vector3[] source = m_SharedMesh.VerticesNoCopy;
            Vector3[] sourceNormals = m_SharedMesh.NormalsNoCopy;
            BoneWeight[] weights = m_SharedMesh.BoneWeightsNoCopy;
            Matrix4x4[] bindposes = m_SharedMesh.BindposesNoCopy;
            bool skinned = weights.Length == source.Length && bindposes.Length > 0 && m_Bones.Length > 0;

            Matrix4x4[] skin = null;
            if (skinned)
            {
                skin = new Matrix4x4[Mathf.Min(bindposes.Length, m_Bones.Length)];
                for (int i = 0; i < skin.Length; i++)
                {
                    Transform bone = m_Bones[i];
                    skin[i] = bone != null ? bone.localToWorldMatrix * bindposes[i] : rendererToWorld;
                }
            }

            var vertices = new Vector3[source.Length];
            var normals = new Vector3[sourceNormals.Length == source.Length ? source.Length : 0];
            for (int v = 0; v < source.Length; v++)
            {
                Vector3 world;
                Vector3 worldNormal = Vector3.zero;
                bool hasNormal = normals.Length > 0;
                if (skinned)
                {
                    BoneWeight w = weights[v];
                    world = Vector3.zero;
                    float total = 0f;
                    Accumulate(skin, w.boneIndex0, w.weight0, source[v], hasNormal ? sourceNormals[v] : Vector3.zero, ref world, ref worldNormal, ref total);
                    Accumulate(skin, w.boneIndex1, w.weight1, source[v], hasNormal ? sourceNormals[v] : Vector3.zero, ref world, ref worldNormal, ref total);
                    Accumulate(skin, w.boneIndex2, w.weight2, source[v], hasNormal ? sourceNormals[v] : Vector3.zero, ref world, ref worldNormal, ref total);
                    Accumulate(skin, w.boneIndex3, w.weight3, source[v], hasNormal ? sourceNormals[v] : Vector3.zero, ref world, ref worldNormal, ref total);
                    if (total <= 0f)
                    {
                        world = rendererToWorld.MultiplyPoint3x4(source[v]);
                        worldNormal = hasNormal ? rendererToWorld.MultiplyVector(sourceNormals[v]) : Vector3.zero;
                    }
                    else if (Mathf.Abs(total - 1f) > 1e-4f)
                    {
                        world /= total;
                    }
                }
                else
                {
                    world = rendererToWorld.MultiplyPoint3x4(source[v]);
                    worldNormal = hasNormal ? rendererToWorld.MultiplyVector(sourceNormals[v]) : Vector3.zero;
                }
                vertices[v] = toBaked.MultiplyPoint3x4(world);
                if (hasNormal)
                {
                    normals[v] = toBaked.MultiplyVector(worldNormal).normalized;
                }
            }

            mesh.CopyFrom(m_SharedMesh);
            mesh.SetVerticesAndNormalsNoCopy(vertices, normals);
            mesh.RecalculateBounds();
        }

        static void Accumulate(Matrix4x4[] skin, int bone, float weight, Vector3 vertex, Vector3 normal,
            ref Vector3 world, ref Vector3 worldNormal, ref float total)
        {
            if (weight <= 0f || bone < 0 || bone >= skin.Length)
            {
                return;
            }
            world += skin[bone].MultiplyPoint3x4(vertex) * weight;
            worldNormal += skin[bone].MultiplyVector(normal) * weight;
            total += weight;
        }
    }
}
