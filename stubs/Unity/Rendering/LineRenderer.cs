// Stand-in for UnityEngine.LineRenderer (Unity engine rendering): draws nothing; holds its points, widths, colours
// and settings, and its bounds are the box around its points.
namespace UnityEngine
{
    public sealed class LineRenderer : Renderer
    {
        Vector3[] m_Positions = { Vector3.zero, new Vector3(0f, 0f, 1f) };
        float m_StartWidth = 1f;
        float m_EndWidth = 1f;
        float m_WidthMultiplier = 1f;
        Color m_StartColor = Color.white;
        Color m_EndColor = Color.white;
        bool m_UseWorldSpace = true;
        bool m_Loop;
        int m_NumCapVertices;
        int m_NumCornerVertices;

        // Growing keeps the old points and adds points at the origin.
        public int positionCount
        {
            get => m_Positions.Length;
            set
            {
                var positions = new Vector3[Mathf.Max(0, value)];
                System.Array.Copy(m_Positions, positions, Mathf.Min(m_Positions.Length, positions.Length));
                m_Positions = positions;
            }
        }

        public void SetPosition(int index, Vector3 position)
        {
            if (index < 0 || index >= m_Positions.Length)
            {
                Debug.LogError("LineRenderer.SetPosition index " + index + " is out of bounds (" + m_Positions.Length + " points).");
                return;
            }
            var positions = (Vector3[])m_Positions.Clone();
            positions[index] = position;
            m_Positions = positions;
        }

        // Sets the first positionCount points from the array.
        public void SetPositions(Vector3[] positions)
        {
            if (positions == null)
            {
                return;
            }
            var copy = (Vector3[])m_Positions.Clone();
            System.Array.Copy(positions, copy, Mathf.Min(positions.Length, copy.Length));
            m_Positions = copy;
        }

        public float widthMultiplier
        {
            get => m_WidthMultiplier;
            set => m_WidthMultiplier = value;
        }

        public Color startColor
        {
            get => m_StartColor;
            set => m_StartColor = value;
        }

        public Color endColor
        {
            get => m_EndColor;
            set => m_EndColor = value;
        }

        public bool useWorldSpace
        {
            get => m_UseWorldSpace;
            set => m_UseWorldSpace = value;
        }

        public bool loop
        {
            get => m_Loop;
            set => m_Loop = value;
        }

        public int numCapVertices
        {
            get => m_NumCapVertices;
            set => m_NumCapVertices = value;
        }

        public int numCornerVertices
        {
            get => m_NumCornerVertices;
            set => m_NumCornerVertices = value;
        }

        internal override Bounds ComputeWorldBounds()
        {
            if (m_Positions.Length == 0)
            {
                return new Bounds(transform.position, Vector3.zero);
            }
            Matrix4x4 toWorld = m_UseWorldSpace ? Matrix4x4.identity : transform.localToWorldMatrix;
            var b = new Bounds(toWorld.MultiplyPoint3x4(m_Positions[0]), Vector3.zero);
            foreach (Vector3 p in m_Positions)
            {
                b.Encapsulate(toWorld.MultiplyPoint3x4(p));
            }
            float half = Mathf.Max(m_StartWidth, m_EndWidth) * m_WidthMultiplier * 0.5f;
            b.Expand(half * 2f);
            return b;
        }
    }
}
