// Stand-in for UnityEngine.Mesh, BoneWeight, MeshTopology and UnityEngine.Rendering.IndexFormat (Unity engine
// meshes): holds real vertex and index data; bounds, normals and tangents are really calculated.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    internal enum IndexFormat
    {
        UInt16 = 0,
    }
}

namespace UnityEngine
{
    public enum MeshTopology
    {
        Triangles = 0,
    }

    public struct BoneWeight
    {
        int m_BoneIndex0;
        int m_BoneIndex1;
        int m_BoneIndex2;
        int m_BoneIndex3;
        float m_Weight0;
        float m_Weight1;
        float m_Weight2;
        float m_Weight3;

        public int boneIndex0 { get => m_BoneIndex0; set => m_BoneIndex0 = value; }
        public int boneIndex1 { get => m_BoneIndex1; set => m_BoneIndex1 = value; }
        public int boneIndex2 { get => m_BoneIndex2; set => m_BoneIndex2 = value; }
        public int boneIndex3 { get => m_BoneIndex3; set => m_BoneIndex3 = value; }
        public float weight0 { get => m_Weight0; set => m_Weight0 = value; }
        public float weight1 { get => m_Weight1; set => m_Weight1 = value; }
        public float weight2 { get => m_Weight2; set => m_Weight2 = value; }
        public float weight3 { get => m_Weight3; set => m_Weight3 = value; }
    }

    // Arrays held here are never changed in place (every change stores a new array), so copies that share them stay
    // independent.
    public sealed class Mesh : Object
    {
        struct SubMesh
        {
            public int[] Indices;
            public MeshTopology Topology;
        }

        Vector3[] m_Vertices = new Vector3[0];
        Vector3[] m_Normals = new Vector3[0];
        Vector4[] m_Tangents = new Vector4[0];
        Vector2[] m_Uv = new Vector2[0];
        Color[] m_Colors = new Color[0];
        BoneWeight[] m_BoneWeights = new BoneWeight[0];
        Matrix4x4[] m_Bindposes = new Matrix4x4[0];
        SubMesh[] m_SubMeshes = { new SubMesh { Indices = new int[0], Topology = MeshTopology.Triangles } };
        Bounds m_Bounds;
        IndexFormat m_IndexFormat = IndexFormat.UInt16;

        public Mesh()
        {
        }

        public bool isReadable => true;

        public Bounds bounds
        {
            get => m_Bounds;
            set => m_Bounds = value;
        }

        public Vector3[] vertices
        {
            get => (Vector3[])m_Vertices.Clone();
            set => m_Vertices = value != null ? (Vector3[])value.Clone() : new Vector3[0];
        }

        public Vector3[] normals
        {
            get => (Vector3[])m_Normals.Clone();
            set => m_Normals = value != null ? (Vector3[])value.Clone() : new Vector3[0];
        }

        public Vector2[] uv
        {
            get => (Vector2[])m_Uv.Clone();
            set => m_Uv = value != null ? (Vector2[])value.Clone() : new Vector2[0];
        }

        public BoneWeight[] boneWeights
        {
            get => (BoneWeight[])m_BoneWeights.Clone();
            set => m_BoneWeights = value != null ? (BoneWeight[])value.Clone() : new BoneWeight[0];
        }

        public int subMeshCount
        {
            get => m_SubMeshes.Length;
            set
            {
                int count = Mathf.Max(0, value);
                var subMeshes = new SubMesh[count];
                for (int i = 0; i < count; i++)
                {
                    subMeshes[i] = i < m_SubMeshes.Length
                        ? m_SubMeshes[i]
                        : new SubMesh { Indices = new int[0], Topology = MeshTopology.Triangles };
                }
                m_SubMeshes = subMeshes;
            }
        }

        // Every triangle submesh's indices, one after another.
        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                foreach (SubMesh sub in m_SubMeshes)
                {
                    if (sub.Topology == MeshTopology.Triangles)
                    {
                        all.AddRange(sub.Indices);
                    }
                }
                return all.ToArray();
            }
            set
            {
                subMeshCount = 1;
                SetIndices(value, MeshTopology.Triangles, 0, true, 0);
            }
        }

        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices?.ToArray();

        public void SetNormals(List<Vector3> inNormals) => normals = inNormals?.ToArray();

        // Only the first UV channel is held.
        public void SetUVs(int channel, List<Vector2> uvs)
        {
            if (channel == 0)
            {
                uv = uvs?.ToArray();
            }
        }

        public void SetTriangles(List<int> triangles, int submesh) => SetTriangles(triangles, submesh, true, 0);

        internal void SetTriangles(List<int> triangles, int submesh, bool calculateBounds, int baseVertex) =>
            SetIndices(triangles?.ToArray(), MeshTopology.Triangles, submesh, calculateBounds, baseVertex);

        internal void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds, int baseVertex)
        {
            CheckSubMesh(submesh);
            int[] stored = indices != null ? (int[])indices.Clone() : new int[0];
            for (int i = 0; i < stored.Length; i++)
            {
                stored[i] += baseVertex;
                if (stored[i] < 0 || stored[i] >= m_Vertices.Length)
                {
                    Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices. IndexCount: "
                        + stored.Length + ", VertexCount: " + m_Vertices.Length);
                    return;
                }
            }
            var subMeshes = (SubMesh[])m_SubMeshes.Clone();
            subMeshes[submesh] = new SubMesh { Indices = stored, Topology = topology };
            m_SubMeshes = subMeshes;
            if (calculateBounds)
            {
                RecalculateBounds();
            }
        }

        internal void Clear() => Clear(true);

        internal void Clear(bool keepVertexLayout)
        {
            m_Vertices = new Vector3[0];
            m_Normals = new Vector3[0];
            m_Tangents = new Vector4[0];
            m_Uv = new Vector2[0];
            m_Colors = new Color[0];
            m_BoneWeights = new BoneWeight[0];
            m_SubMeshes = new[] { new SubMesh { Indices = new int[0], Topology = MeshTopology.Triangles } };
            m_Bounds = new Bounds();
        }

        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0)
            {
                m_Bounds = new Bounds();
                return;
            }
            Vector3 min = m_Vertices[0];
            Vector3 max = m_Vertices[0];
            foreach (Vector3 v in m_Vertices)
            {
                min = Vector3.Min(min, v);
                max = Vector3.Max(max, v);
            }
            var b = new Bounds();
            b.SetMinMax(min, max);
            m_Bounds = b;
        }

        // Each vertex gets the area-weighted sum of the normals of the triangles that use it.
        public void RecalculateNormals()
        {
            var sums = new Vector3[m_Vertices.Length];
            ForEachTriangle((a, b, c) =>
            {
                Vector3 face = Vector3.Cross(m_Vertices[b] - m_Vertices[a], m_Vertices[c] - m_Vertices[a]);
                sums[a] += face;
                sums[b] += face;
                sums[c] += face;
            });
            for (int i = 0; i < sums.Length; i++)
            {
                sums[i] = sums[i].sqrMagnitude > 0f ? sums[i].normalized : Vector3.zero;
            }
            m_Normals = sums;
        }

        // Tangents follow the U direction of the first UV channel, made perpendicular to the normal; w is the
        // handedness of the bitangent.
        public void RecalculateTangents()
        {
            int n = m_Vertices.Length;
            var tan = new Vector3[n];
            var bitan = new Vector3[n];
            bool hasUv = m_Uv.Length == n;
            ForEachTriangle((a, b, c) =>
            {
                if (!hasUv)
                {
                    return;
                }
                Vector3 e1 = m_Vertices[b] - m_Vertices[a];
                Vector3 e2 = m_Vertices[c] - m_Vertices[a];
                Vector2 d1 = m_Uv[b] - m_Uv[a];
                Vector2 d2 = m_Uv[c] - m_Uv[a];
                float det = d1.x * d2.y - d2.x * d1.y;
                if (Mathf.Abs(det) < 1e-12f)
                {
                    return;
                }
                float r = 1f / det;
                Vector3 t = (e1 * d2.y - e2 * d1.y) * r;
                Vector3 bt = (e2 * d1.x - e1 * d2.x) * r;
                tan[a] += t;
                tan[b] += t;
                tan[c] += t;
                bitan[a] += bt;
                bitan[b] += bt;
                bitan[c] += bt;
            });
            var result = new Vector4[n];
            for (int i = 0; i < n; i++)
            {
                Vector3 normal = i < m_Normals.Length ? m_Normals[i] : Vector3.zero;
                Vector3 t = tan[i] - normal * Vector3.Dot(normal, tan[i]);
                if (t.sqrMagnitude < 1e-12f)
                {
                    result[i] = new Vector4(1f, 0f, 0f, 1f);
                    continue;
                }
                t = t.normalized;
                float w = Vector3.Dot(Vector3.Cross(normal, t), bitan[i]) < 0f ? -1f : 1f;
                result[i] = new Vector4(t.x, t.y, t.z, w);
            }
            m_Tangents = result;
        }

        void ForEachTriangle(System.Action<int, int, int> visit)
        {
            foreach (SubMesh sub in m_SubMeshes)
            {
                if (sub.Topology != MeshTopology.Triangles)
                {
                    continue;
                }
                int[] idx = sub.Indices;
                for (int i = 0; i + 2 < idx.Length; i += 3)
                {
                    visit(idx[i], idx[i + 1], idx[i + 2]);
                }
            }
        }

        void CheckSubMesh(int submesh)
        {
            if (submesh < 0 || submesh >= m_SubMeshes.Length)
            {
                throw new System.IndexOutOfRangeException("Mesh: submesh " + submesh + " is out of range (" + m_SubMeshes.Length + " submeshes).");
            }
        }

        internal void CopyFrom(Mesh source)
        {
            m_Vertices = source.m_Vertices;
            m_Normals = source.m_Normals;
            m_Tangents = source.m_Tangents;
            m_Uv = source.m_Uv;
            m_Colors = source.m_Colors;
            m_BoneWeights = source.m_BoneWeights;
            m_Bindposes = source.m_Bindposes;
            m_SubMeshes = source.m_SubMeshes;
            m_Bounds = source.m_Bounds;
            m_IndexFormat = source.m_IndexFormat;
        }

        // Direct access for the stand-in itself (no copy); never change the arrays handed out.
        internal Vector3[] VerticesNoCopy => m_Vertices;

        internal Vector3[] NormalsNoCopy => m_Normals;

        internal BoneWeight[] BoneWeightsNoCopy => m_BoneWeights;

        internal Matrix4x4[] BindposesNoCopy => m_Bindposes;

        internal void SetVerticesAndNormalsNoCopy(Vector3[] vertices, Vector3[] normals)
        {
            m_Vertices = vertices;
            m_Normals = normals;
        }
    }
}
