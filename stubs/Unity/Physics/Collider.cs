// Stand-in for UnityEngine.Collider, BoxCollider, CapsuleCollider (and SphereCollider, MeshCollider) (Unity engine physics): real shapes for the physics queries.
using System;

namespace UnityEngine
{
    public partial class Collider : Component
    {
        bool m_Enabled = true;
        bool m_IsTrigger;

        [NonSerialized]
        PhysicsShapeCache m_ShapeCache;

        public bool enabled
        {
            get => m_Enabled;
            set => m_Enabled = value;
        }

        public bool isTrigger
        {
            get => m_IsTrigger;
            set => m_IsTrigger = value;
        }

        /// <summary>World axis-aligned bounds; empty when the collider is off or its object inactive.</summary>
        public Bounds bounds
        {
            get
            {
                if (!IsLive || !TryGetShape(out PhysicsShape shape))
                {
                    return new Bounds(Vector3.zero, Vector3.zero);
                }
                Vector3 min = shape.Min.ToVector3();
                Vector3 max = shape.Max.ToVector3();
                return new Bounds((min + max) * 0.5f, max - min);
            }
        }

        /// <summary>The Rigidbody this collider moves with: on its object or the nearest parent.</summary>
        internal Rigidbody AttachedBody
        {
            get
            {
                for (Transform t = transform; t != null; t = t.parent)
                {
                    Rigidbody body = t.gameObject.GetComponent<Rigidbody>();
                    if (body != null)
                    {
                        return body;
                    }
                }
                return null;
            }
        }

        /// <summary>Enabled, not destroyed, on an active object: takes part in queries and triggers.</summary>
        internal bool IsLive => !m_Destroyed && m_Enabled && m_GameObject != null && !m_GameObject.m_Destroyed && m_GameObject.activeInHierarchy;

        /// <summary>The world shape at the transform's current pose (kept until a transform above or a shape value changes).</summary>
        internal bool TryGetShape(out PhysicsShape shape)
        {
            Transform t = transform;
            if (t == null)
            {
                shape = default;
                return false;
            }
            if (!CachesShape)
            {
                return BuildShape(t.localToWorldMatrix, out shape);
            }
            if (m_ShapeCache == null)
            {
                m_ShapeCache = new PhysicsShapeCache();
            }
            if (!m_ShapeCache.Matches(t))
            {
                m_ShapeCache.Valid = BuildShape(t.localToWorldMatrix, out m_ShapeCache.Shape);
                m_ShapeCache.Record(t);
            }
            shape = m_ShapeCache.Shape;
            return m_ShapeCache.Valid;
        }

        /// <summary>Whether the shape depends only on the transforms and this collider's own values.</summary>
        internal virtual bool CachesShape => true;

        /// <summary>Forgets the kept shape (a shape value changed).</summary>
        internal void ShapeChanged()
        {
            if (m_ShapeCache != null)
            {
                m_ShapeCache.Forget();
            }
        }

        /// <summary>The world shape with the transform placed at the given pose (keeping its scale).</summary>
        internal bool TryGetShape(Vector3 position, Quaternion rotation, out PhysicsShape shape)
        {
            Transform t = transform;
            Vector3 scale = t != null ? t.lossyScale : Vector3.one;
            return BuildShape(Matrix4x4.TRS(position, rotation, scale), out shape);
        }

        internal virtual bool BuildShape(Matrix4x4 m, out PhysicsShape shape)
        {
            shape = default;
            return false;
        }

        internal override void OnComponentAdded()
        {
            PhysicsWorld.Register(this);
        }

        internal override void OnComponentDestroyed()
        {
            PhysicsWorld.Unregister(this);
        }

        /// <summary>The bounds of the MeshFilter's mesh on this object, if it has one (new colliders fit it).</summary>
        internal bool TryGetMeshBounds(out Bounds meshBounds)
        {
            meshBounds = default;
            MeshFilter filter = m_GameObject != null ? m_GameObject.GetComponent<MeshFilter>() : null;
            if (filter == null)
            {
                return false;
            }
            Mesh mesh = filter.sharedMesh;
            if (mesh == null)
            {
                return false;
            }
            meshBounds = mesh.bounds;
            return true;
        }

        internal static PhysicsVec Column(Matrix4x4 m, int i) =>
            i == 0 ? new PhysicsVec(m.m00, m.m10, m.m20) : (i == 1 ? new PhysicsVec(m.m01, m.m11, m.m21) : new PhysicsVec(m.m02, m.m12, m.m22));

        internal static PhysicsVec Point(Matrix4x4 m, Vector3 p) =>
            new PhysicsVec(
                (double)m.m00 * p.x + (double)m.m01 * p.y + (double)m.m02 * p.z + m.m03,
                (double)m.m10 * p.x + (double)m.m11 * p.y + (double)m.m12 * p.z + m.m13,
                (double)m.m20 * p.x + (double)m.m21 * p.y + (double)m.m22 * p.z + m.m23);

        /// <summary>An oriented box from a matrix and a local centre and size (scale taken from the matrix axes).</summary>
        internal static bool BoxShape(Matrix4x4 m, Vector3 center, Vector3 size, out PhysicsShape shape)
        {
            PhysicsVec c = Point(m, center);
            PhysicsVec ax = Column(m, 0);
            PhysicsVec ay = Column(m, 1);
            PhysicsVec az = Column(m, 2);
            double sx = ax.Length;
            double sy = ay.Length;
            double sz = az.Length;
            PhysicsVec ux = sx > 1e-12 ? ax / sx : new PhysicsVec(1.0, 0.0, 0.0);
            PhysicsVec uy = sy > 1e-12 ? ay / sy : new PhysicsVec(0.0, 1.0, 0.0);
            // Re-orthonormalise (a skewed parent chain would otherwise give a non-box).
            PhysicsVec uz = PhysicsVec.Cross(ux, uy).Normalized();
            if (uz.SqrLength < 0.5)
            {
                uz = sz > 1e-12 ? az / sz : new PhysicsVec(0.0, 0.0, 1.0);
            }
            else if (PhysicsVec.Dot(uz, az) < 0.0)
            {
                uz = -uz;
            }
            uy = PhysicsVec.Cross(uz, ux).Normalized();
            if (PhysicsVec.Dot(uy, ay) < 0.0)
            {
                uy = -uy;
            }
            PhysicsVec half = new PhysicsVec(Math.Abs(size.x) * sx * 0.5, Math.Abs(size.y) * sy * 0.5, Math.Abs(size.z) * sz * 0.5);
            shape = PhysicsShape.Box(c, ux, uy, uz, half);
            return true;
        }
    }

    public partial class BoxCollider : Collider
    {
        Vector3 m_Center = Vector3.zero;
        Vector3 m_Size = Vector3.one;

        public Vector3 center
        {
            get => m_Center;
            set
            {
                m_Center = value;
                ShapeChanged();
            }
        }

        public Vector3 size
        {
            get => m_Size;
            set
            {
                m_Size = value;
                ShapeChanged();
            }
        }

        internal override void OnComponentAdded()
        {
            // A new box fits the object's mesh, as Unity does when one is added.
            if (TryGetMeshBounds(out Bounds b))
            {
                m_Center = b.center;
                m_Size = b.size;
            }
            base.OnComponentAdded();
        }

        internal override bool BuildShape(Matrix4x4 m, out PhysicsShape shape) => BoxShape(m, m_Center, m_Size, out shape);
    }

    public partial class CapsuleCollider : Collider
    {
        Vector3 m_Center = Vector3.zero;
        float m_Radius = 0.5f;
        float m_Height = 2f;
        int m_Direction = 1;

        public Vector3 center
        {
            get => m_Center;
            set
            {
                m_Center = value;
                ShapeChanged();
            }
        }

        public float radius
        {
            get => m_Radius;
            set
            {
                m_Radius = value;
                ShapeChanged();
            }
        }

        public float height
        {
            get => m_Height;
            set
            {
                m_Height = value;
                ShapeChanged();
            }
        }

        /// <summary>The capsule's axis in local space: 0 = X, 1 = Y, 2 = Z.</summary>
        public int direction
        {
            get => m_Direction;
            set
            {
                m_Direction = value;
                ShapeChanged();
            }
        }

        internal override void OnComponentAdded()
        {
            // A new capsule fits the object's mesh: along its longest side, as wide as the others.
            if (TryGetMeshBounds(out Bounds b))
            {
                Vector3 s = b.size;
                int axis = 1;
                if (s.x > s.y && s.x >= s.z)
                {
                    axis = 0;
                }
                else if (s.z > s.y && s.z > s.x)
                {
                    axis = 2;
                }
                m_Direction = axis;
                m_Center = b.center;
                m_Height = s[axis];
                m_Radius = Mathf.Max(s[(axis + 1) % 3], s[(axis + 2) % 3]) * 0.5f;
            }
            base.OnComponentAdded();
        }

        internal override bool BuildShape(Matrix4x4 m, out PhysicsShape shape)
        {
            int axis = m_Direction < 0 || m_Direction > 2 ? 1 : m_Direction;
            PhysicsVec c = Point(m, m_Center);
            PhysicsVec along = Column(m, axis);
            double axisScale = along.Length;
            double radiusScale = Math.Max(Column(m, (axis + 1) % 3).Length, Column(m, (axis + 2) % 3).Length);
            PhysicsVec unit = axisScale > 1e-12 ? along / axisScale : new PhysicsVec(0.0, 1.0, 0.0);
            double r = Math.Abs(m_Radius) * radiusScale;
            double half = Math.Max(0.0, Math.Abs(m_Height) * axisScale * 0.5 - r);
            shape = PhysicsShape.Rounded(c - unit * half, c + unit * half, r);
            return true;
        }
    }

    /// <summary>A sphere collider (not called by the game; here for primitives and scenes).</summary>
    internal partial class SphereCollider : Collider
    {
        Vector3 m_Center = Vector3.zero;
        float m_Radius = 0.5f;

        public Vector3 center
        {
            get => m_Center;
            set
            {
                m_Center = value;
                ShapeChanged();
            }
        }

        public float radius
        {
            get => m_Radius;
            set
            {
                m_Radius = value;
                ShapeChanged();
            }
        }

        internal override void OnComponentAdded()
        {
            if (TryGetMeshBounds(out Bounds b))
            {
                m_Center = b.center;
                m_Radius = Mathf.Max(b.extents.x, Mathf.Max(b.extents.y, b.extents.z));
            }
            base.OnComponentAdded();
        }

        internal override bool BuildShape(Matrix4x4 m, out PhysicsShape shape)
        {
            PhysicsVec c = Point(m, m_Center);
            double scale = Math.Max(Column(m, 0).Length, Math.Max(Column(m, 1).Length, Column(m, 2).Length));
            shape = PhysicsShape.Rounded(c, c, Math.Abs(m_Radius) * scale);
            return true;
        }
    }

    /// <summary>A mesh collider, answered as the box of its mesh's bounds (not called by the game; here for primitives and scenes).</summary>
    internal partial class MeshCollider : Collider
    {
        Mesh m_SharedMesh;
        bool m_Convex;

        public Mesh sharedMesh
        {
            get => m_SharedMesh;
            set => m_SharedMesh = value;
        }

        internal override bool CachesShape => false;

        public bool convex
        {
            get => m_Convex;
            set => m_Convex = value;
        }

        internal override void OnComponentAdded()
        {
            MeshFilter filter = m_GameObject != null ? m_GameObject.GetComponent<MeshFilter>() : null;
            if (filter != null)
            {
                m_SharedMesh = filter.sharedMesh;
            }
            base.OnComponentAdded();
        }

        internal override bool BuildShape(Matrix4x4 m, out PhysicsShape shape)
        {
            if (m_SharedMesh == null)
            {
                shape = default;
                return false;
            }
            Bounds b = m_SharedMesh.bounds;
            return BoxShape(m, b.center, b.size, out shape);
        }
    }

    /// <summary>A collider's world shape with the transform chain it was built from, to tell when it is stale.</summary>
    internal sealed class PhysicsShapeCache
    {
        public PhysicsShape Shape;
        public bool Valid;

        Transform[] m_Chain = new Transform[4];
        Vector3[] m_Positions = new Vector3[4];
        Quaternion[] m_Rotations = new Quaternion[4];
        Vector3[] m_Scales = new Vector3[4];
        int m_Count = -1;

        public void Forget() => m_Count = -1;

        public bool Matches(Transform t)
        {
            if (m_Count < 0)
            {
                return false;
            }
            int i = 0;
            for (Transform x = t; x != null; x = x.m_Parent, i++)
            {
                if (i >= m_Count || !ReferenceEquals(m_Chain[i], x))
                {
                    return false;
                }
                Vector3 p = x.localPosition;
                Vector3 cp = m_Positions[i];
                Quaternion r = x.m_LocalRotation;
                Quaternion cr = m_Rotations[i];
                Vector3 s = x.m_LocalScale;
                Vector3 cs = m_Scales[i];
                if (p.x != cp.x || p.y != cp.y || p.z != cp.z
                    || r.x != cr.x || r.y != cr.y || r.z != cr.z || r.w != cr.w
                    || s.x != cs.x || s.y != cs.y || s.z != cs.z)
                {
                    return false;
                }
            }
            return i == m_Count;
        }

        public void Record(Transform t)
        {
            int i = 0;
            for (Transform x = t; x != null; x = x.m_Parent, i++)
            {
                if (i >= m_Chain.Length)
                {
                    Array.Resize(ref m_Chain, i * 2);
                    Array.Resize(ref m_Positions, i * 2);
                    Array.Resize(ref m_Rotations, i * 2);
                    Array.Resize(ref m_Scales, i * 2);
                }
                m_Chain[i] = x;
                m_Positions[i] = x.localPosition;
                m_Rotations[i] = x.m_LocalRotation;
                m_Scales[i] = x.m_LocalScale;
            }
            m_Count = i;
        }
    }
}
