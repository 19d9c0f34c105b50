// Stand-in for UnityEngine.Canvas and UnityEngine.RenderMode (Unity engine UI): render mode, sorting order and camera;
// a root screen-space canvas sizes its RectTransform to the screen (see RectTransform).
namespace UnityEngine
{
    public enum RenderMode
    {
        ScreenSpaceOverlay = 0,
        ScreenSpaceCamera = 1,
        WorldSpace = 2
    }

    [RequireComponent(typeof(RectTransform))]
    [DisallowMultipleComponent]
    public sealed class Canvas : Behaviour
    {
        RenderMode m_RenderMode = RenderMode.ScreenSpaceOverlay;
        int m_SortingOrder;
        Camera m_WorldCamera;

        internal Canvas()
        {
        }

        public RenderMode renderMode
        {
            get => m_RenderMode;
            set => m_RenderMode = value;
        }

        public int sortingOrder
        {
            get => m_SortingOrder;
            set => m_SortingOrder = value;
        }

        public Camera worldCamera
        {
            get => m_WorldCamera;
            set => m_WorldCamera = value;
        }

        // The outermost canvas above (or this one).
        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform t = transform != null ? transform.parent : null; t != null; t = t.parent)
                {
                    Canvas c = t.GetComponent<Canvas>();
                    if (c != null)
                    {
                        root = c;
                    }
                }
                return root;
            }
        }

        internal bool IsRootCanvas => rootCanvas == this;

        // Overlay, or screen-space camera: drawn on the screen, with the root's rect driven by the screen size.
        internal bool IsScreenSpace => m_RenderMode != RenderMode.WorldSpace;

        // The scale from canvas units to screen pixels that a CanvasScaler on this canvas asks for (1 without one).
        internal float ScaleFactor
        {
            get
            {
                UnityEngine.UI.CanvasScaler scaler = GetComponent<UnityEngine.UI.CanvasScaler>();
                if (scaler == null || !scaler.enabled)
                {
                    return 1f;
                }
                float scale = scaler.ComputeScaleFactor(UiGeometry.ScreenSize());
                return scale > 0f && !float.IsNaN(scale) && !float.IsInfinity(scale) ? scale : 1f;
            }
        }

        // The camera that screen points go through for this canvas's root: none for an overlay (or a camera canvas
        // without a camera), the world camera otherwise (Camera.main for a world canvas without one).
        internal Camera EventCamera
        {
            get
            {
                Canvas root = rootCanvas;
                if (root.m_RenderMode == RenderMode.ScreenSpaceOverlay)
                {
                    return null;
                }
                if (root.m_RenderMode == RenderMode.ScreenSpaceCamera)
                {
                    return root.m_WorldCamera;
                }
                return root.m_WorldCamera != null ? root.m_WorldCamera : Camera.main;
            }
        }

        // Drawn over everything a camera draws: overlay, or a camera canvas that has no camera.
        internal bool DrawsAsOverlay
        {
            get
            {
                Canvas root = rootCanvas;
                return root.m_RenderMode == RenderMode.ScreenSpaceOverlay ||
                       (root.m_RenderMode == RenderMode.ScreenSpaceCamera && root.m_WorldCamera == null);
            }
        }

        internal override void OnComponentAdded()
        {
            base.OnComponentAdded();
            if (transform is RectTransform rect)
            {
                rect.m_HasCanvas = true;
            }
        }
    }
}
