// Stand-in for UnityEngine.AI.NavMesh (Unity engine navigation): a registry of loaded NavMesh data and links that
// answers from straight lines: a point is on the NavMesh when it lies in (or is projected onto) a loaded data's area.
using System.Collections.Generic;

namespace UnityEngine.AI
{
    public static class NavMesh
    {
        public const int AllAreas = -1;

        static readonly Dictionary<int, NavMeshData> s_Data = new Dictionary<int, NavMeshData>();
        static readonly Dictionary<int, NavMeshLinkData> s_Links = new Dictionary<int, NavMeshLinkData>();
        static int s_NextId = 1;

        static NavMesh()
        {
            EngineLoop.Reset += () =>
            {
                s_Data.Clear();
                s_Links.Clear();
                s_NextId = 1;
            };
        }

        public static NavMeshDataInstance AddNavMeshData(NavMeshData navMeshData)
        {
            if (navMeshData == null)
            {
                Debug.LogError("AddNavMeshData: the NavMesh data is null.");
                return default;
            }
            int id = s_NextId++;
            s_Data[id] = navMeshData;
            return new NavMeshDataInstance(id);
        }

        public static void RemoveNavMeshData(NavMeshDataInstance handle)
        {
            s_Data.Remove(handle.m_Id);
        }

        public static NavMeshLinkInstance AddLink(NavMeshLinkData link)
        {
            int id = s_NextId++;
            s_Links[id] = link;
            return new NavMeshLinkInstance(id);
        }

        public static bool IsLinkValid(NavMeshLinkInstance handle) => s_Links.ContainsKey(handle.m_Id);

        public static void RemoveLink(NavMeshLinkInstance handle)
        {
            s_Links.Remove(handle.m_Id);
        }

        /// <summary>Settings of agent type 0 are Unity's Humanoid; an unknown id gives agentTypeID -1.</summary>
        public static NavMeshBuildSettings GetSettingsByID(int agentTypeID)
        {
            var settings = NavMeshBuildSettings.Humanoid();
            if (agentTypeID != 0)
            {
                settings.agentTypeID = -1;
            }
            return settings;
        }

        /// <summary>
        /// The nearest point on a loaded data's area within maxDistance of the source: a data built from bounds covers
        /// those bounds (the source is clamped into them); a data with no built area covers everywhere (the source itself).
        /// False when no data is loaded or none is near enough.
        /// </summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            bool found = false;
            float best = float.PositiveInfinity;
            Vector3 bestPoint = sourcePosition;
            foreach (NavMeshData data in s_Data.Values)
            {
                if (data == null)
                {
                    continue;
                }
                Vector3 point = data.ClosestPoint(sourcePosition);
                float distance = Vector3.Distance(point, sourcePosition);
                if (distance <= maxDistance && distance < best)
                {
                    best = distance;
                    bestPoint = point;
                    found = true;
                }
            }
            hit = found
                ? new NavMeshHit(bestPoint, best, true)
                : new NavMeshHit(new Vector3(float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity), float.PositiveInfinity, false);
            return found;
        }

        internal static bool IsDataValid(int id) => s_Data.ContainsKey(id);
    }

    public struct NavMeshHit
    {
        Vector3 m_Position;
        float m_Distance;
        bool m_Hit;

        internal NavMeshHit(Vector3 position, float distance, bool hit)
        {
            m_Position = position;
            m_Distance = distance;
            m_Hit = hit;
        }

        public Vector3 position
        {
            get => m_Position;
            set => m_Position = value;
        }
    }

    public struct NavMeshDataInstance
    {
        internal int m_Id;

        internal NavMeshDataInstance(int id)
        {
            m_Id = id;
        }

        public bool valid => m_Id != 0 && NavMesh.IsDataValid(m_Id);
    }

    public struct NavMeshLinkInstance
    {
        internal int m_Id;

        internal NavMeshLinkInstance(int id)
        {
            m_Id = id;
        }
    }

    public struct NavMeshLinkData
    {
        Vector3 m_StartPosition;
        Vector3 m_EndPosition;
        float m_CostModifier;
        bool m_Bidirectional;
        float m_Width;
        int m_Area;
        int m_AgentTypeID;

        public Vector3 startPosition
        {
            get => m_StartPosition;
            set => m_StartPosition = value;
        }

        public Vector3 endPosition
        {
            get => m_EndPosition;
            set => m_EndPosition = value;
        }

        public float costModifier
        {
            get => m_CostModifier;
            set => m_CostModifier = value;
        }

        public bool bidirectional
        {
            get => m_Bidirectional;
            set => m_Bidirectional = value;
        }

        public float width
        {
            get => m_Width;
            set => m_Width = value;
        }

        public int area
        {
            get => m_Area;
            set => m_Area = value;
        }

        public int agentTypeID
        {
            get => m_AgentTypeID;
            set => m_AgentTypeID = value;
        }
    }

    public struct NavMeshBuildSettings
    {
        int m_AgentTypeID;
        float m_AgentRadius;
        float m_AgentHeight;
        float m_AgentSlope;
        float m_AgentClimb;

        internal static NavMeshBuildSettings Humanoid() => new NavMeshBuildSettings
        {
            m_AgentTypeID = 0,
            m_AgentRadius = 0.5f,
            m_AgentHeight = 2f,
            m_AgentSlope = 45f,
            m_AgentClimb = 0.75f
        };

        public int agentTypeID
        {
            get => m_AgentTypeID;
            set => m_AgentTypeID = value;
        }

        public float agentRadius
        {
            get => m_AgentRadius;
            set => m_AgentRadius = value;
        }

        public float agentHeight
        {
            get => m_AgentHeight;
            set => m_AgentHeight = value;
        }

        public float agentSlope
        {
            get => m_AgentSlope;
            set => m_AgentSlope = value;
        }

        public float agentClimb
        {
            get => m_AgentClimb;
            set => m_AgentClimb = value;
        }
    }

    public sealed class NavMeshPath
    {
        internal Vector3[] m_Corners = new Vector3[0];

        internal NavMeshPath()
        {
        }

        /// <summary>A copy of the path's corners, from the start to the end.</summary>
        public Vector3[] corners => (Vector3[])m_Corners.Clone();
    }
}
