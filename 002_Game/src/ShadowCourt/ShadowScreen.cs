/*
 * Reads the shadow on the sheet. The sheet is rendered through its own orthographic camera into a
 * small render texture, and AsyncGPUReadback pulls the texels back, as the photonic surface
 * sensor does. Each completed read becomes a luminance per texel and bumps Reads. CaptureBaseline
 * keeps the lit, empty sheet; a texel is in shadow when it reads well below its baseline. From that
 * mask come Coverage (the shadowed share of the sheet), EdgeShadow (the shadowed share of its
 * border), and Match against the riddle's mask that CaptureTarget stores. LiveTexture is the render
 * target and TargetTexture shows the riddle's mask; each stays one object for the whole session,
 * because the UI binds them once.
 */
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;

namespace Game.ShadowCourt
{
    /// <summary>
    /// The sheet the lamp throws shadows on, and the renderer's reading of it.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class ShadowScreen : MonoBehaviour
    {
        [Tooltip("Camera that looks straight at the sheet; created in front of it when left empty.")]
        [SerializeField] Camera m_Camera;

        [Tooltip("Square resolution of the reading, in texels.")]
        [SerializeField, Range(16, 256)] int m_Resolution = 64;

        [Tooltip("Half the sheet's height in metres, for an auto-created camera.")]
        [SerializeField, Min(0.1f)] float m_HalfHeight = 1f;

        [Tooltip("A texel is in shadow when it reads below this share of its baseline.")]
        [SerializeField, Range(0.1f, 0.95f)] float m_ShadowBelow = 0.6f;

        [Tooltip("Width of the border EdgeShadow looks at, as a share of the sheet.")]
        [SerializeField, Range(0.02f, 0.25f)] float m_EdgeBand = 0.08f;

        RenderTexture m_Live;
        Texture2D m_Target;
        float[] m_Luma;
        float[] m_Baseline;
        bool[] m_TargetMask;
        bool m_HasTarget;
        bool m_InFlight;
        System.Action<AsyncGPUReadbackRequest> m_Callback;

        /// <summary>Completed reads since the screen woke.</summary>
        public int Reads { get; private set; }

        /// <summary>The sheet as the camera sees it, live.</summary>
        public Texture LiveTexture { get { Ensure(); return m_Live; } }

        /// <summary>The riddle's shadow: dark where it fell, clear elsewhere.</summary>
        public Texture TargetTexture { get { Ensure(); return m_Target; } }

        /// <summary>Mean luminance of the last read.</summary>
        public float LiveMean { get; private set; }

        /// <summary>Share of the sheet in shadow, against the baseline.</summary>
        public float Coverage
        {
            get
            {
                if (m_Luma == null) return 0f;
                int shadowed = 0;
                for (int i = 0; i < m_Luma.Length; i++) if (InShadow(i)) shadowed++;
                return shadowed / (float)m_Luma.Length;
            }
        }

        /// <summary>Share of the sheet's border band in shadow.</summary>
        public float EdgeShadow
        {
            get
            {
                if (m_Luma == null) return 0f;
                int n = m_Resolution, band = Mathf.Max(1, Mathf.RoundToInt(n * m_EdgeBand));
                int border = 0, shadowed = 0;
                for (int y = 0; y < n; y++)
                    for (int x = 0; x < n; x++)
                    {
                        if (x >= band && x < n - band && y >= band && y < n - band) continue;
                        border++;
                        if (InShadow(y * n + x)) shadowed++;
                    }
                return border == 0 ? 0f : shadowed / (float)border;
            }
        }

        /// <summary>
        /// The share of your shadow that falls where the riddle's shadow fell; a shadow smaller than
        /// the riddle's counts against the riddle's size instead, so one piece of the answer in place
        /// is not the whole answer. 0 with no riddle set or no shadow on the sheet.
        /// </summary>
        public float Match
        {
            get
            {
                if (!m_HasTarget || m_Luma == null) return 0f;
                int mine = 0, inside = 0, target = 0;
                for (int i = 0; i < m_Luma.Length; i++)
                {
                    if (m_TargetMask[i]) target++;
                    if (!InShadow(i)) continue;
                    mine++;
                    if (m_TargetMask[i]) inside++;
                }
                return mine == 0 ? 0f : inside / (float)Mathf.Max(mine, target);
            }
        }

        /// <summary>Keeps the current reading as the lit, empty sheet.</summary>
        public void CaptureBaseline()
        {
            if (m_Luma == null) return;
            m_Baseline = (float[])m_Luma.Clone();
        }

        /// <summary>Stores the current shadow as the riddle and draws it into TargetTexture.</summary>
        public void CaptureTarget()
        {
            Ensure();
            var pixels = new Color32[m_Resolution * m_Resolution];
            for (int i = 0; i < pixels.Length; i++)
            {
                m_TargetMask[i] = m_Luma != null && InShadow(i);
                pixels[i] = m_TargetMask[i] ? new Color32(20, 18, 16, 255) : new Color32(0, 0, 0, 0);
            }
            m_Target.SetPixels32(pixels);
            m_Target.Apply();
            m_HasTarget = true;
        }

        /// <summary>Forgets the riddle and clears TargetTexture.</summary>
        public void ClearTarget()
        {
            Ensure();
            System.Array.Clear(m_TargetMask, 0, m_TargetMask.Length);
            m_Target.SetPixels32(new Color32[m_Resolution * m_Resolution]);
            m_Target.Apply();
            m_HasTarget = false;
        }

        void OnEnable()
        {
            Ensure();
            m_Camera.enabled = true;
        }

        void OnDisable()
        {
            if (m_Camera != null) m_Camera.enabled = false;
        }

        void OnDestroy()
        {
            if (m_Live != null) { m_Live.Release(); Destroy(m_Live); }
            if (m_Target != null) Destroy(m_Target);
        }

        void LateUpdate()
        {
            // One request in flight at a time; the camera renders every frame on its own.
            if (m_InFlight || m_Live == null) return;
            m_InFlight = true;
            AsyncGPUReadback.Request(m_Live, 0, TextureFormat.RGBA32, m_Callback ??= OnRead);
        }

        void OnRead(AsyncGPUReadbackRequest request)
        {
            m_InFlight = false;
            if (this == null || request.hasError || !request.done) return;
            NativeArray<Color32> data = request.GetData<Color32>();
            if (data.Length != m_Luma.Length) return;
            double sum = 0d;
            for (int i = 0; i < data.Length; i++)
            {
                Color32 c = data[i];
                // Rec. 709 weights, as the surface sensor reads light.
                m_Luma[i] = (0.2126f * c.r + 0.7152f * c.g + 0.0722f * c.b) / 255f;
                sum += m_Luma[i];
            }
            LiveMean = (float)(sum / data.Length);
            Reads++;
        }

        bool InShadow(int i) =>
            m_Baseline != null && m_Baseline[i] > 0.02f && m_Luma[i] < m_Baseline[i] * m_ShadowBelow;

        /// <summary>Creates the textures and the camera once; later calls do nothing.</summary>
        void Ensure()
        {
            if (m_Live != null) return;
            int n = m_Resolution;
            m_Live = new RenderTexture(n, n, 16, RenderTextureFormat.ARGB32) { name = name + " Live" };
            m_Live.Create();
            m_Target = new Texture2D(n, n, TextureFormat.RGBA32, false) { name = name + " Target" };
            m_Luma = new float[n * n];
            m_TargetMask = new bool[n * n];
            if (m_Camera == null)
            {
                // The sheet faces along its forward axis; the camera stands in front of it and
                // looks back at it.
                var go = new GameObject("ShadowScreenCamera");
                go.transform.SetParent(transform, false);
                go.transform.localPosition = Vector3.forward * 2f;
                go.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
                m_Camera = go.AddComponent<Camera>();
                m_Camera.orthographic = true;
                m_Camera.orthographicSize = m_HalfHeight;
                // Only the sheet itself lies between the clip planes, so the props hanging in
                // the beam between the camera and the sheet are not read as the sheet.
                m_Camera.nearClipPlane = 1.9f;
                m_Camera.farClipPlane = 2.1f;
            }
            m_Camera.aspect = 1f;
            m_Camera.clearFlags = CameraClearFlags.SolidColor;
            m_Camera.backgroundColor = Color.black;
            m_Camera.targetTexture = m_Live;
        }
    }
}
