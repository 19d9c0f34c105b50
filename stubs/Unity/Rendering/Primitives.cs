// Stand-in for UnityEngine.GameObject.CreatePrimitive and PrimitiveType (Unity engine built-in shapes): an object
// named as Unity names it, with a MeshFilter holding a real small mesh of the shape (Unity's sizes: unit cube,
// sphere of radius 0.5, capsule and cylinder 2 high, 10x10 plane, 1x1 quad), a MeshRenderer with the default
// material, and the matching collider.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum PrimitiveType
    {
        Sphere = 0,
        Capsule = 1,
        Cylinder = 2,
        Cube = 3,
        Plane = 4,
        Quad = 5
    }

    public sealed partial class GameObject
    {
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = PrimitiveMeshes.Get(type);
            go.AddComponent<MeshRenderer>().sharedMaterial = PrimitiveMeshes.DefaultMaterial;
            switch (type)
            {
                case PrimitiveType.Cube:
                    go.AddComponent<BoxCollider>();
                    break;
                case PrimitiveType.Sphere:
                    go.AddComponent<SphereCollider>();
                    break;
                case PrimitiveType.Capsule:
                case PrimitiveType.Cylinder:
                    go.AddComponent<CapsuleCollider>();
                    break;
                default:
                    go.AddComponent<MeshCollider>();
                    break;
            }
            return go;
        }
    }

    // The built-in meshes, made once and shared (as Unity shares its built-in mesh assets).
    internal static class PrimitiveMeshes
    {
        const int k_Segments = 24;
        const int k_Rings = 12;

        static readonly Dictionary<PrimitiveType, Mesh> s_Meshes = new Dictionary<PrimitiveType, Mesh>();
        static Material s_DefaultMaterial;

        internal static Material DefaultMaterial
        {
            get
            {
                if (s_DefaultMaterial == null)
                {
                    s_DefaultMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Lit" };
                }
                return s_DefaultMaterial;
            }
        }

        internal static Mesh Get(PrimitiveType type)
        {
            if (!s_Meshes.TryGetValue(type, out Mesh mesh) || mesh == null)
            {
                mesh = Build(type);
                s_Meshes[type] = mesh;
            }
            return mesh;
        }

        static Mesh Build(PrimitiveType type)
        {
            var b = new Builder();
            switch (type)
            {
                case PrimitiveType.Cube:
                    b.Face(Vector3.right * 0.5f, Vector3.right, Vector3.up, 0.5f, 0.5f);
                    b.Face(Vector3.left * 0.5f, Vector3.left, Vector3.up, 0.5f, 0.5f);
                    b.Face(Vector3.up * 0.5f, Vector3.up, Vector3.forward, 0.5f, 0.5f);
                    b.Face(Vector3.down * 0.5f, Vector3.down, Vector3.forward, 0.5f, 0.5f);
                    b.Face(Vector3.forward * 0.5f, Vector3.forward, Vector3.up, 0.5f, 0.5f);
                    b.Face(Vector3.back * 0.5f, Vector3.back, Vector3.up, 0.5f, 0.5f);
                    break;
                case PrimitiveType.Quad:
                    b.Face(Vector3.zero, Vector3.back, Vector3.up, 0.5f, 0.5f);
                    break;
                case PrimitiveType.Plane:
                    b.Grid(10, 10f);
                    break;
                case PrimitiveType.Sphere:
                    b.Lathe(SphereProfile(0f, 0.5f, -90f, 90f, k_Rings));
                    break;
                case PrimitiveType.Capsule:
                {
                    var profile = SphereProfile(-0.5f, 0.5f, -90f, 0f, k_Rings / 2);
                    profile.AddRange(SphereProfile(0.5f, 0.5f, 0f, 90f, k_Rings / 2));
                    b.Lathe(profile);
                    break;
                }
                case PrimitiveType.Cylinder:
                    b.Lathe(new List<Vector4> { new Vector4(0.5f, -1f, 1f, 0f), new Vector4(0.5f, 1f, 1f, 0f) });
                    b.Cap(1f, Vector3.up);
                    b.Cap(-1f, Vector3.down);
                    break;
            }
            Mesh mesh = b.ToMesh(type.ToString());
            mesh.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return mesh;
        }

        // Profile points (radius, height, normal radius part, normal height part) of a sphere's arc.
        static List<Vector4> SphereProfile(float centerY, float radius, float fromDegrees, float toDegrees, int steps)
        {
            var points = new List<Vector4>();
            for (int i = 0; i <= steps; i++)
            {
                float a = Mathf.Lerp(fromDegrees, toDegrees, (float)i / steps) * Mathf.Deg2Rad;
                float c = Mathf.Cos(a);
                float s = Mathf.Sin(a);
                points.Add(new Vector4(radius * c, centerY + radius * s, c, s));
            }
            return points;
        }

        sealed class Builder
        {
            readonly List<Vector3> m_Vertices = new List<Vector3>();
            readonly List<Vector3> m_Normals = new List<Vector3>();
            readonly List<Vector2> m_Uv = new List<Vector2>();
            readonly List<int> m_Triangles = new List<int>();

            int Add(Vector3 position, Vector3 normal, Vector2 uv)
            {
                m_Vertices.Add(position);
                m_Normals.Add(normal);
                m_Uv.Add(uv);
                return m_Vertices.Count - 1;
            }

            // A triangle wound so that its front (Unity: clockwise seen from the front) faces along its normals;
            // degenerate ones are left out.
            void Triangle(int a, int b, int c)
            {
                Vector3 face = Vector3.Cross(m_Vertices[b] - m_Vertices[a], m_Vertices[c] - m_Vertices[a]);
                if (face.sqrMagnitude < 1e-12f)
                {
                    return;
                }
                Vector3 wanted = m_Normals[a] + m_Normals[b] + m_Normals[c];
                m_Triangles.Add(a);
                if (Vector3.Dot(face, wanted) >= 0f)
                {
                    m_Triangles.Add(b);
                    m_Triangles.Add(c);
                }
                else
                {
                    m_Triangles.Add(c);
                    m_Triangles.Add(b);
                }
            }

            void Quad(int bottomLeft, int topLeft, int topRight, int bottomRight)
            {
                Triangle(bottomLeft, topLeft, topRight);
                Triangle(bottomLeft, topRight, bottomRight);
            }

            // A rectangle around center facing normal, up along up.
            public void Face(Vector3 center, Vector3 normal, Vector3 up, float halfWidth, float halfHeight)
            {
                Vector3 right = Vector3.Cross(normal, up);
                Vector3 u = right * halfWidth;
                Vector3 v = up * halfHeight;
                int bl = Add(center - u - v, normal, new Vector2(0f, 0f));
                int tl = Add(center - u + v, normal, new Vector2(0f, 1f));
                int tr = Add(center + u + v, normal, new Vector2(1f, 1f));
                int br = Add(center + u - v, normal, new Vector2(1f, 0f));
                Quad(bl, tl, tr, br);
            }

            // A square of cells on XZ facing up.
            public void Grid(int cells, float size)
            {
                int start = m_Vertices.Count;
                for (int j = 0; j <= cells; j++)
                {
                    for (int i = 0; i <= cells; i++)
                    {
                        float x = (i / (float)cells - 0.5f) * size;
                        float z = (j / (float)cells - 0.5f) * size;
                        Add(new Vector3(x, 0f, z), Vector3.up, new Vector2(1f - i / (float)cells, 1f - j / (float)cells));
                    }
                }
                int row = cells + 1;
                for (int j = 0; j < cells; j++)
                {
                    for (int i = 0; i < cells; i++)
                    {
                        int bl = start + j * row + i;
                        Quad(bl, bl + row, bl + row + 1, bl + 1);
                    }
                }
            }

            // Revolves profile points (radius, y, normal radius part, normal y part) about the Y axis.
            public void Lathe(List<Vector4> profile)
            {
                int start = m_Vertices.Count;
                int row = k_Segments + 1;
                for (int p = 0; p < profile.Count; p++)
                {
                    Vector4 point = profile[p];
                    for (int s = 0; s <= k_Segments; s++)
                    {
                        float a = s * 2f * Mathf.PI / k_Segments;
                        float c = Mathf.Cos(a);
                        float sn = Mathf.Sin(a);
                        var normal = new Vector3(point.z * c, point.w, point.z * sn);
                        Add(new Vector3(point.x * c, point.y, point.x * sn), normal.normalized,
                            new Vector2(s / (float)k_Segments, profile.Count > 1 ? p / (float)(profile.Count - 1) : 0f));
                    }
                }
                for (int p = 0; p + 1 < profile.Count; p++)
                {
                    for (int s = 0; s < k_Segments; s++)
                    {
                        int a = start + p * row + s;
                        Quad(a, a + row, a + row + 1, a + 1);
                    }
                }
            }

            // A flat disc of radius 0.5 at height y facing normal.
            public void Cap(float y, Vector3 normal)
            {
                int center = Add(new Vector3(0f, y, 0f), normal, new Vector2(0.5f, 0.5f));
                int first = m_Vertices.Count;
                for (int s = 0; s <= k_Segments; s++)
                {
                    float a = s * 2f * Mathf.PI / k_Segments;
                    float c = Mathf.Cos(a);
                    float sn = Mathf.Sin(a);
                    Add(new Vector3(0.5f * c, y, 0.5f * sn), normal, new Vector2(0.5f + 0.5f * c, 0.5f + 0.5f * sn));
                }
                for (int s = 0; s < k_Segments; s++)
                {
                    Triangle(center, first + s, first + s + 1);
                }
            }

            public Mesh ToMesh(string name)
            {
                var mesh = new Mesh { name = name };
                mesh.SetVertices(m_Vertices);
                mesh.SetNormals(m_Normals);
                mesh.SetUVs(0, m_Uv);
                mesh.SetTriangles(m_Triangles, 0);
                mesh.RecalculateBounds();
                mesh.RecalculateTangents();
                return mesh;
            }
        }
    }
}
