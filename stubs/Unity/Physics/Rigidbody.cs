// Stand-in for UnityEngine.Rigidbody (Unity engine physics): velocity, gravity and forces integrated plainly each physics step; no friction, no joints.
namespace UnityEngine
{
    public partial class Rigidbody : Component
    {
        const float k_MaxAngularSpeed = 50f;

        float m_Mass = 1f;
        bool m_UseGravity = true;
        bool m_IsKinematic;
        RigidbodyInterpolation m_Interpolation = RigidbodyInterpolation.None;
        float m_Drag;
        float m_AngularDrag = 0.05f;

        internal Vector3 m_Velocity;
        internal Vector3 m_AngularVelocity;
        Vector3 m_PendingAcceleration;
        Vector3 m_PendingAngularAcceleration;

        public float mass
        {
            get => m_Mass;
            set => m_Mass = Mathf.Max(1e-7f, value);
        }

        public bool useGravity
        {
            get => m_UseGravity;
            set => m_UseGravity = value;
        }

        public bool isKinematic
        {
            get => m_IsKinematic;
            set
            {
                m_IsKinematic = value;
                if (value)
                {
                    m_Velocity = Vector3.zero;
                    m_AngularVelocity = Vector3.zero;
                    m_PendingAcceleration = Vector3.zero;
                    m_PendingAngularAcceleration = Vector3.zero;
                }
            }
        }

        public RigidbodyInterpolation interpolation
        {
            get => m_Interpolation;
            set => m_Interpolation = value;
        }

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (m_IsKinematic)
            {
                return;
            }
            switch (mode)
            {
                case ForceMode.Force:
                    m_PendingAcceleration += force / m_Mass;
                    break;
                case ForceMode.Acceleration:
                    m_PendingAcceleration += force;
                    break;
                case ForceMode.Impulse:
                    m_Velocity += force / m_Mass;
                    break;
                case ForceMode.VelocityChange:
                    m_Velocity += force;
                    break;
            }
        }

        /// <summary>Torque turns the body as if its inertia were that of a solid sphere the size of its colliders.</summary>
        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force)
        {
            if (m_IsKinematic)
            {
                return;
            }
            float inertia = mode == ForceMode.Acceleration || mode == ForceMode.VelocityChange ? 1f : Inertia();
            switch (mode)
            {
                case ForceMode.Force:
                case ForceMode.Acceleration:
                    m_PendingAngularAcceleration += torque / inertia;
                    break;
                default:
                    m_AngularVelocity += torque / inertia;
                    break;
            }
        }

        float Inertia()
        {
            float radius = 0.5f;
            Collider[] colliders = GetComponentsInChildren<Collider>();
            if (colliders.Length > 0)
            {
                Bounds b = colliders[0].bounds;
                for (int i = 1; i < colliders.Length; i++)
                {
                    b.Encapsulate(colliders[i].bounds);
                }
                radius = Mathf.Max(0.01f, b.extents.magnitude);
            }
            return Mathf.Max(1e-6f, 0.4f * m_Mass * radius * radius);
        }

        internal bool IsSimulated => !m_Destroyed && !m_IsKinematic && m_GameObject != null && !m_GameObject.m_Destroyed && m_GameObject.activeInHierarchy;

        /// <summary>One plain step: gravity and pending forces into velocity, then velocity into the pose.</summary>
        internal void Integrate(float dt)
        {
            Vector3 acceleration = m_PendingAcceleration;
            if (m_UseGravity)
            {
                acceleration += PhysicsWorld.s_Gravity;
            }
            m_Velocity += acceleration * dt;
            m_AngularVelocity += m_PendingAngularAcceleration * dt;
            m_PendingAcceleration = Vector3.zero;
            m_PendingAngularAcceleration = Vector3.zero;

            m_Velocity *= Mathf.Max(0f, 1f - m_Drag * dt);
            m_AngularVelocity *= Mathf.Max(0f, 1f - m_AngularDrag * dt);
            if (m_AngularVelocity.magnitude > k_MaxAngularSpeed)
            {
                m_AngularVelocity = m_AngularVelocity.normalized * k_MaxAngularSpeed;
            }

            Transform t = transform;
            t.position += m_Velocity * dt;
            float speed = m_AngularVelocity.magnitude;
            if (speed > 1e-6f)
            {
                Quaternion turn = Quaternion.AngleAxis(speed * dt * Mathf.Rad2Deg, m_AngularVelocity / speed);
                t.rotation = turn * t.rotation;
            }
        }

        internal override void OnComponentAdded()
        {
            PhysicsWorld.Register(this);
        }

        internal override void OnComponentDestroyed()
        {
            PhysicsWorld.Unregister(this);
        }
    }
}
