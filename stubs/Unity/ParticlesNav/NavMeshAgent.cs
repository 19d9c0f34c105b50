// Stand-in for UnityEngine.AI.NavMeshAgent (Unity engine navigation): placed on the NavMesh when enabled or warped,
// it walks a straight path toward its destination at its speed (accelerating, braking near the end if autoBraking)
// and turns toward where it goes when updateRotation is on.
namespace UnityEngine.AI
{
    public sealed class NavMeshAgent : Behaviour
    {
        // How far from the NavMesh an agent may be and still be placed on it.
        const float k_PlacementDistance = 2f;

        float m_Speed = 3.5f;
        float m_AngularSpeed = 120f;
        float m_Acceleration = 8f;
        bool m_AutoBraking = true;
        bool m_UpdateRotation = true;
        bool m_IsStopped;

        bool m_OnNavMesh;
        bool m_HasPath;
        Vector3 m_Destination;
        Vector3 m_Velocity;

        public float speed
        {
            get => m_Speed;
            set => m_Speed = value;
        }

        public float angularSpeed
        {
            get => m_AngularSpeed;
            set => m_AngularSpeed = value;
        }

        public float acceleration
        {
            get => m_Acceleration;
            set => m_Acceleration = value;
        }

        public bool autoBraking
        {
            get => m_AutoBraking;
            set => m_AutoBraking = value;
        }

        public bool updateRotation
        {
            get => m_UpdateRotation;
            set => m_UpdateRotation = value;
        }

        public bool isStopped
        {
            get => m_IsStopped;
            set => m_IsStopped = value;
        }

        public bool isOnNavMesh => m_OnNavMesh && isActiveAndEnabled;

        public bool hasPath => m_HasPath && isOnNavMesh;

        public Vector3 velocity
        {
            get => isOnNavMesh ? m_Velocity : Vector3.zero;
            set => m_Velocity = value;
        }

        /// <summary>Straight-line distance left to the destination; 0 with no path.</summary>
        public float remainingDistance => hasPath ? Vector3.Distance(transform.position, m_Destination) : 0f;

        /// <summary>The straight path from where the agent stands to its destination.</summary>
        public NavMeshPath path
        {
            get
            {
                var result = new NavMeshPath();
                if (hasPath)
                {
                    result.m_Corners = new[] { transform.position, m_Destination };
                }
                return result;
            }
        }

        public bool Warp(Vector3 newPosition)
        {
            if (!isActiveAndEnabled)
            {
                return false;
            }
            ClearPath();
            m_OnNavMesh = NavMesh.SamplePosition(newPosition, out NavMeshHit hit, k_PlacementDistance, NavMesh.AllAreas);
            transform.position = m_OnNavMesh ? hit.position : newPosition;
            return m_OnNavMesh;
        }

        public bool SetDestination(Vector3 target)
        {
            if (!isOnNavMesh)
            {
                Debug.LogError("\"SetDestination\" can only be called on an active agent that has been placed on a NavMesh.");
                return false;
            }
            if (!NavMesh.SamplePosition(target, out NavMeshHit hit, float.PositiveInfinity, NavMesh.AllAreas))
            {
                return false;
            }
            m_Destination = hit.position;
            m_HasPath = true;
            return true;
        }

        internal override void OnComponentEnabled()
        {
            m_OnNavMesh = NavMesh.SamplePosition(transform.position, out NavMeshHit hit, k_PlacementDistance, NavMesh.AllAreas);
            if (m_OnNavMesh)
            {
                transform.position = hit.position;
            }
        }

        internal override void OnComponentDisabled()
        {
            m_OnNavMesh = false;
            ClearPath();
        }

        internal override void OnComponentUpdate()
        {
            float dt = Time.deltaTime;
            if (!m_OnNavMesh || dt <= 0f)
            {
                return;
            }
            Vector3 position = transform.position;
            Vector3 desired = Vector3.zero;
            float distance = 0f;
            if (m_HasPath && !m_IsStopped)
            {
                Vector3 toTarget = m_Destination - position;
                distance = toTarget.magnitude;
                if (distance > 0.0001f)
                {
                    float targetSpeed = m_Speed;
                    if (m_AutoBraking)
                    {
                        targetSpeed = Mathf.Min(targetSpeed, Mathf.Sqrt(2f * Mathf.Max(m_Acceleration, 0.0001f) * distance));
                    }
                    desired = toTarget / distance * targetSpeed;
                }
            }
            m_Velocity = Vector3.MoveTowards(m_Velocity, desired, Mathf.Max(m_Acceleration, 0f) * dt);

            Vector3 step = m_Velocity * dt;
            if (m_HasPath && !m_IsStopped && step.magnitude >= distance)
            {
                // Arrived: stand on the destination and drop the path.
                position = m_Destination;
                m_HasPath = false;
                if (m_AutoBraking)
                {
                    m_Velocity = Vector3.zero;
                }
            }
            else
            {
                position += step;
            }
            transform.position = position;

            Vector3 flat = new Vector3(m_Velocity.x, 0f, m_Velocity.z);
            if (m_UpdateRotation && flat.sqrMagnitude > 0.000001f)
            {
                Quaternion target = Quaternion.LookRotation(flat, Vector3.up);
                transform.rotation = Quaternion.RotateTowards(transform.rotation, target, m_AngularSpeed * dt);
            }
        }

        void ClearPath()
        {
            m_HasPath = false;
            m_Velocity = Vector3.zero;
        }
    }
}
