// Stand-in for UnityEngine.AI.NavMeshData (Unity engine navigation): holds its agent type and, once built, the area
// it covers (the build bounds); data never built covers everywhere.
namespace UnityEngine.AI
{
    public sealed class NavMeshData : Object
    {
        internal int m_AgentTypeID;
        internal bool m_HasArea;
        internal Bounds m_Area;
        internal Vector3 m_Position = Vector3.zero;
        internal Quaternion m_Rotation = Quaternion.identity;

        internal NavMeshData()
        {
        }

        public NavMeshData(int agentTypeID)
        {
            m_AgentTypeID = agentTypeID;
        }

        /// <summary>The point of this data's area nearest to a world position.</summary>
        internal Vector3 ClosestPoint(Vector3 worldPosition)
        {
            if (!m_HasArea)
            {
                return worldPosition;
            }
            Vector3 local = Quaternion.Inverse(m_Rotation) * (worldPosition - m_Position);
            Vector3 min = m_Area.min;
            Vector3 max = m_Area.max;
            var clamped = new Vector3(
                Mathf.Clamp(local.x, min.x, max.x),
                Mathf.Clamp(local.y, min.y, max.y),
                Mathf.Clamp(local.z, min.z, max.z));
            return m_Position + m_Rotation * clamped;
        }
    }
}
