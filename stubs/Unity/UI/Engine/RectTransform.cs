// Stand-in for UnityEngine.RectTransform (Unity engine UI geometry): anchors, pivot, sizeDelta and the rect they give,
// with localPosition kept consistent with anchoredPosition; a root screen-space canvas is sized and placed in screen pixels.
namespace UnityEngine
{
    /// <summary>
    /// Works out a UI rect from its anchors, pivot, sizeDelta and the parent's rect. On a root
    /// screen-space canvas, Drive rewrites those values each time anchoredPosition, sizeDelta, the
    /// offsets, rect or the local position is read, and writes to the local position are dropped;
    /// Unity instead has the canvas keep that rect current on its own.
    /// </summary>
    public sealed class RectTransform : Transform
    {
        Vector2 m_AnchorMin = new Vector2(0.5f, 0.5f);
        Vector2 m_AnchorMax = new Vector2(0.5f, 0.5f);
        Vector2 m_AnchoredPosition = Vector2.zero;
        Vector2 m_SizeDelta = new Vector2(100f, 100f);
        Vector2 m_Pivot = new Vector2(0.5f, 0.5f);

        // Set while a Canvas sits on this object; a root screen-space canvas drives its own geometry.
        internal bool m_HasCanvas;

        internal RectTransform()
        {
        }

        /// <summary>
        /// The anchorMin, anchorMax and pivot getters never run Drive, so on a root screen-space
        /// canvas they give stored values until a driven getter has run; Unity reports that rect
        /// with zero anchors and a centred pivot at all times.
        /// </summary>
        public Vector2 anchorMin
        {
            get => m_AnchorMin;
            set => m_AnchorMin = value;
        }

        public Vector2 anchorMax
        {
            get => m_AnchorMax;
            set => m_AnchorMax = value;
        }

        public Vector2 anchoredPosition
        {
            get
            {
                Drive();
                return m_AnchoredPosition;
            }
            set => m_AnchoredPosition = value;
        }

        public Vector2 sizeDelta
        {
            get
            {
                Drive();
                return m_SizeDelta;
            }
            set => m_SizeDelta = value;
        }

        public Vector2 pivot
        {
            get => m_Pivot;
            set => m_Pivot = value;
        }

        // The lower-left corner relative to the lower-left anchor.
        public Vector2 offsetMin
        {
            get
            {
                Drive();
                return new Vector2(m_AnchoredPosition.x - m_SizeDelta.x * m_Pivot.x,
                                   m_AnchoredPosition.y - m_SizeDelta.y * m_Pivot.y);
            }
            set
            {
                Vector2 current = offsetMin;
                Vector2 change = new Vector2(value.x - current.x, value.y - current.y);
                m_SizeDelta = new Vector2(m_SizeDelta.x - change.x, m_SizeDelta.y - change.y);
                m_AnchoredPosition = new Vector2(m_AnchoredPosition.x + change.x * (1f - m_Pivot.x),
                                                 m_AnchoredPosition.y + change.y * (1f - m_Pivot.y));
            }
        }

        // The upper-right corner relative to the upper-right anchor.
        public Vector2 offsetMax
        {
            get
            {
                Drive();
                return new Vector2(m_AnchoredPosition.x + m_SizeDelta.x * (1f - m_Pivot.x),
                                   m_AnchoredPosition.y + m_SizeDelta.y * (1f - m_Pivot.y));
            }
            set
            {
                Vector2 current = offsetMax;
                Vector2 change = new Vector2(value.x - current.x, value.y - current.y);
                m_SizeDelta = new Vector2(m_SizeDelta.x + change.x, m_SizeDelta.y + change.y);
                m_AnchoredPosition = new Vector2(m_AnchoredPosition.x + change.x * m_Pivot.x,
                                                 m_AnchoredPosition.y + change.y * m_Pivot.y);
            }
        }

        // The rectangle in this transform's local space: its pivot sits at the origin.
        public Rect rect
        {
            get
            {
                Vector2 size = GetSize();
                return new Rect(-m_Pivot.x * size.x, -m_Pivot.y * size.y, size.x, size.y);
            }
        }

        // Bottom-left, top-left, top-right, bottom-right, in world space.
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            if (fourCornersArray == null || fourCornersArray.Length < 4)
            {
                Debug.LogError("Calling GetWorldCorners with an array that is null or has less than 4 elements.");
                return;
            }
            GetLocalCornersInto(fourCornersArray);
            Matrix4x4 toWorld = localToWorldMatrix;
            for (int i = 0; i < 4; i++)
            {
                fourCornersArray[i] = toWorld.MultiplyPoint3x4(fourCornersArray[i]);
            }
        }

        internal void GetLocalCornersInto(Vector3[] corners)
        {
            Rect r = rect;
            corners[0] = new Vector3(r.xMin, r.yMin, 0f);
            corners[1] = new Vector3(r.xMin, r.yMax, 0f);
            corners[2] = new Vector3(r.xMax, r.yMax, 0f);
            corners[3] = new Vector3(r.xMax, r.yMin, 0f);
        }

        internal override Vector3 GetLocalPosition()
        {
            if (Drive())
            {
                return m_LocalPosition;
            }
            Vector2 reference = AnchorReference();
            return new Vector3(reference.x + m_AnchoredPosition.x, reference.y + m_AnchoredPosition.y, m_LocalPosition.z);
        }

        internal override void SetLocalPosition(Vector3 value)
        {
            if (Drive())
            {
                return;
            }
            Vector2 reference = AnchorReference();
            m_AnchoredPosition = new Vector2(value.x - reference.x, value.y - reference.y);
            m_LocalPosition = value;
        }

        internal override void OnComponentAdded()
        {
            base.OnComponentAdded();
            if (GetComponent<Canvas>() != null)
            {
                m_HasCanvas = true;
            }
            // A plain Transform that became a RectTransform keeps where it was.
            if (m_LocalPosition.x != 0f || m_LocalPosition.y != 0f)
            {
                SetLocalPosition(m_LocalPosition);
            }
        }

        // The parent's rect, or an empty rect at the origin when the parent is not a RectTransform.
        Rect ParentRect()
        {
            var parentRect = m_Parent as RectTransform;
            return parentRect != null ? parentRect.rect : new Rect(0f, 0f, 0f, 0f);
        }

        // Where the anchors sit in the parent's space, blended by the pivot when they are apart.
        Vector2 AnchorReference()
        {
            Rect p = ParentRect();
            float ax = m_AnchorMin.x + (m_AnchorMax.x - m_AnchorMin.x) * m_Pivot.x;
            float ay = m_AnchorMin.y + (m_AnchorMax.y - m_AnchorMin.y) * m_Pivot.y;
            return new Vector2(p.xMin + p.width * ax, p.yMin + p.height * ay);
        }

        Vector2 GetSize()
        {
            if (Drive())
            {
                return m_SizeDelta;
            }
            Rect p = ParentRect();
            return new Vector2(p.width * (m_AnchorMax.x - m_AnchorMin.x) + m_SizeDelta.x,
                               p.height * (m_AnchorMax.y - m_AnchorMin.y) + m_SizeDelta.y);
        }

        // A root canvas in screen space owns its rect: screen size over the scale factor, centred on the screen
        // (overlay), or set in front of its camera (screen-space camera). Returns true when this rect is so driven.
        bool Drive()
        {
            if (!m_HasCanvas || m_GameObject == null)
            {
                return false;
            }
            Canvas canvas = GetComponent<Canvas>();
            if (canvas == null)
            {
                m_HasCanvas = false;
                return false;
            }
            if (!canvas.IsRootCanvas || !canvas.IsScreenSpace)
            {
                return false;
            }
            Vector2 screen = UiGeometry.ScreenSize();
            float scale = canvas.ScaleFactor;
            m_AnchorMin = Vector2.zero;
            m_AnchorMax = Vector2.zero;
            m_Pivot = new Vector2(0.5f, 0.5f);
            m_SizeDelta = new Vector2(screen.x / scale, screen.y / scale);
            m_AnchoredPosition = new Vector2(screen.x * 0.5f, screen.y * 0.5f);

            Vector3 worldPosition;
            Quaternion worldRotation;
            float worldScale;
            Camera cam = canvas.renderMode == RenderMode.ScreenSpaceCamera ? canvas.worldCamera : null;
            if (cam != null)
            {
                // A camera canvas always sits 100 units in front of its camera here, whereas Unity
                // places it at the Canvas's planeDistance, which can be set.
                UiGeometry.CanvasInFrontOf(cam, screen, out worldPosition, out worldRotation, out worldScale);
                worldScale *= scale;
            }
            else
            {
                worldPosition = new Vector3(screen.x * 0.5f, screen.y * 0.5f, 0f);
                worldRotation = Quaternion.identity;
                worldScale = scale;
            }

            if (m_Parent == null)
            {
                m_LocalPosition = worldPosition;
                m_LocalRotation = worldRotation;
                m_LocalScale = new Vector3(worldScale, worldScale, worldScale);
            }
            else
            {
                Vector3 parentScale = m_Parent.lossyScale;
                m_LocalPosition = m_Parent.InverseTransformPoint(worldPosition);
                m_LocalRotation = Quaternion.Inverse(m_Parent.rotation) * worldRotation;
                m_LocalScale = new Vector3(Div(worldScale, parentScale.x), Div(worldScale, parentScale.y), Div(worldScale, parentScale.z));
            }
            return true;
        }

        static float Div(float a, float b) => System.Math.Abs(b) < 1e-12f ? a : a / b;
    }
}
