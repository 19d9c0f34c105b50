// Stand-in for UnityEngine.Camera (Unity engine rendering): draws nothing; holds its settings and does the real
// projection math (world, viewport and screen points, rays) from its transform, field of view and aspect.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum CameraClearFlags
    {
        Skybox = 1,
        SolidColor = 2,
    }

    public enum CameraType
    {
        Game = 1,
    }

    public class Camera : Behaviour
    {
        // Cameras that are active and enabled, in the order they became so.
        static readonly List<Camera> s_Enabled = new List<Camera>();

        float m_FieldOfView = 60f;
        float m_NearClipPlane = 0.3f;
        float m_FarClipPlane = 1000f;
        bool m_Orthographic;
        float m_OrthographicSize = 5f;
        float m_Aspect;
        bool m_AspectSet;
        int m_CullingMask = -1;
        CameraClearFlags m_ClearFlags = CameraClearFlags.Skybox;
        Color m_BackgroundColor = new Color(0.19215687f, 0.3019608f, 0.4745098f, 0f);
        RenderTexture m_TargetTexture;
        float m_Depth;
        Rect m_Rect = new Rect(0f, 0f, 1f, 1f);
        CameraType m_CameraType = CameraType.Game;
        bool m_AllowHDR = true;
        bool m_AllowMSAA = true;

        static Camera()
        {
            EngineLoop.Reset += s_Enabled.Clear;
        }

        // The first enabled camera tagged MainCamera on an active object.
        public static Camera main
        {
            get
            {
                foreach (Camera camera in s_Enabled)
                {
                    if (camera != null && camera.isActiveAndEnabled && camera.CompareTag("MainCamera"))
                    {
                        return camera;
                    }
                }
                return null;
            }
        }

        public float fieldOfView
        {
            get => m_FieldOfView;
            set => m_FieldOfView = Mathf.Clamp(value, 1e-05f, 179f);
        }

        public float nearClipPlane
        {
            get => m_NearClipPlane;
            set => m_NearClipPlane = value;
        }

        public float farClipPlane
        {
            get => m_FarClipPlane;
            set => m_FarClipPlane = value;
        }

        public bool orthographic
        {
            get => m_Orthographic;
            set => m_Orthographic = value;
        }

        public float orthographicSize
        {
            get => m_OrthographicSize;
            set => m_OrthographicSize = value;
        }

        // Width over height of the pixel rect unless a value was set.
        public float aspect
        {
            get
            {
                if (m_AspectSet)
                {
                    return m_Aspect;
                }
                int h = pixelHeight;
                return h > 0 ? (float)pixelWidth / h : 1f;
            }
            set
            {
                m_Aspect = value;
                m_AspectSet = true;
            }
        }

        public int cullingMask
        {
            get => m_CullingMask;
            set => m_CullingMask = value;
        }

        public CameraClearFlags clearFlags
        {
            get => m_ClearFlags;
            set => m_ClearFlags = value;
        }

        public Color backgroundColor
        {
            get => m_BackgroundColor;
            set => m_BackgroundColor = value;
        }

        public RenderTexture targetTexture
        {
            get => m_TargetTexture;
            set => m_TargetTexture = value;
        }

        public float depth
        {
            get => m_Depth;
            set => m_Depth = value;
        }

        public CameraType cameraType
        {
            get => m_CameraType;
            set => m_CameraType = value;
        }

        public bool allowHDR
        {
            get => m_AllowHDR;
            set => m_AllowHDR = value;
        }

        public bool allowMSAA
        {
            get => m_AllowMSAA;
            set => m_AllowMSAA = value;
        }

        internal int pixelWidth => Mathf.RoundToInt(Mathf.Clamp01(m_Rect.width) * TargetWidth);

        internal int pixelHeight => Mathf.RoundToInt(Mathf.Clamp01(m_Rect.height) * TargetHeight);

        int TargetWidth => m_TargetTexture != null ? m_TargetTexture.width : Screen.width;

        int TargetHeight => m_TargetTexture != null ? m_TargetTexture.height : Screen.height;

        float PixelX => Mathf.Clamp01(m_Rect.x) * TargetWidth;

        float PixelY => Mathf.Clamp01(m_Rect.y) * TargetHeight;

        internal Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 local = ToCameraSpace(position);
            float z = local.z;
            float halfHeight;
            float halfWidth;
            if (m_Orthographic)
            {
                halfHeight = m_OrthographicSize;
                halfWidth = halfHeight * aspect;
            }
            else
            {
                halfHeight = z * Mathf.Tan(m_FieldOfView * 0.5f * Mathf.Deg2Rad);
                halfWidth = halfHeight * aspect;
            }
            float nx = halfWidth != 0f ? local.x / halfWidth : 0f;
            float ny = halfHeight != 0f ? local.y / halfHeight : 0f;
            return new Vector3((nx + 1f) * 0.5f, (ny + 1f) * 0.5f, z);
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 viewport = WorldToViewportPoint(position);
            return new Vector3(PixelX + viewport.x * pixelWidth, PixelY + viewport.y * pixelHeight, viewport.z);
        }

        // Camera space here is the transform's rotation and position, without scale, looking down +z.
        Vector3 ToCameraSpace(Vector3 world)
        {
            Transform t = transform;
            return Quaternion.Inverse(t.rotation) * (world - t.position);
        }

        internal override void OnComponentEnabled()
        {
            if (!s_Enabled.Contains(this))
            {
                s_Enabled.Add(this);
            }
        }

        internal override void OnComponentDisabled()
        {
            s_Enabled.Remove(this);
        }

        internal override void OnComponentDestroyed()
        {
            s_Enabled.Remove(this);
        }
    }
}
