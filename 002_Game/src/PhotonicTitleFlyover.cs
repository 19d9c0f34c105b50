/*
 * Each LateUpdate reads the session menu's state and advances a three-phase machine. Entering the
 * title state enables the vista camera, hides the HUD objects and starts a loop along the path.
 * Leaving the title state captures the vista pose and field of view, then blends them toward the
 * player camera over the hand-over time. Returning to the title during the blend resumes the
 * flight from where the path clock stands. All timing uses unscaled time, and the vista camera is
 * created in Awake if none is assigned, then kept disabled until a flight begins.
 */
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace Game
{
    /// <summary>
    /// Drives the in-courtyard title vista: while the session is parked on the title state,
    /// a spare camera flies a slow loop around the courtyard (Catmull-Rom path),
    /// with the HUD hidden. When the session leaves the title state the vista camera
    /// eases into the player camera for a smooth hand-over, HUD returns, player camera goes live.
    /// </summary>
    [DisallowMultipleComponent]
    public class PhotonicTitleFlyover : MonoBehaviour
    {
        /// <summary>
        /// Idle means the vista camera is disabled; Flying and HandingOver both keep it enabled.
        /// </summary>
        enum Phase { Idle, Flying, HandingOver }

        [Header("References")]
        [SerializeField] PhotonicSessionMenu m_Menu;
        [Tooltip("Vista camera used only during the title. Created automatically if empty.")]
        [SerializeField] Camera m_VistaCamera;
        [Tooltip("Player camera to hand over to. Uses Camera.main if empty.")]
        [SerializeField] Camera m_PlayerCamera;
        [Tooltip("HUD elements hidden during the title so the vista reads clean (objective card, meters, reticle...).")]
        [SerializeField] GameObject[] m_HideDuringTitle;

        [Header("Flight Path")]
        [Tooltip("World-space points the vista camera flies through (looping Catmull-Rom spline).")]
        [SerializeField] Vector3[] m_PathPoints =
        {
            new Vector3(-6f, 6.5f, -1f),
            new Vector3(0f, 9.5f, -3.5f),
            new Vector3(6.5f, 7f, 2f),
            new Vector3(4f, 5.5f, 12f),
            new Vector3(-5.5f, 8.5f, 11f),
        };
        [Tooltip("Point the camera keeps looking at (the courtyard heart).")]
        [SerializeField] Vector3 m_LookTarget = new Vector3(0f, 2.2f, 5.5f);
        [Tooltip("Seconds for one full loop of the path.")]
        [SerializeField, Min(5f)] float m_LoopSeconds = 48f;
        [SerializeField, Range(30f, 90f)] float m_FieldOfView = 55f;

        [Header("Hand-over")]
        [Tooltip("Seconds the vista camera takes to ease into the player's eye after ENTER COURTYARD.")]
        [SerializeField, Min(0.1f)] float m_HandOverSeconds = 1.4f;

        Phase m_Phase;
        /// <summary>
        /// Unscaled seconds since the flight began, reset only by BeginFlight, so resuming after an
        /// interrupted hand-over continues the loop instead of restarting it.
        /// </summary>
        float m_PathTime;
        float m_HandOverElapsed;
        /// <summary>
        /// Captured once when the hand-over starts, so the blend always interpolates from fixed
        /// values rather than from the camera's current pose.
        /// </summary>
        Vector3 m_HandOverFromPos;
        Quaternion m_HandOverFromRot;
        float m_HandOverFromFov;

        /// <summary>True while the title vista is driving the camera.</summary>
        public bool IsActive => m_Phase != Phase.Idle;

        /// <summary>
        /// Runs before any LateUpdate, so the vista camera already exists and is disabled before
        /// BeginFlight enables it.
        /// </summary>
        void Awake()
        {
            if (m_Menu == null)
            {
                m_Menu = FindAnyObjectByType<PhotonicSessionMenu>();
            }
            EnsureVistaCamera();
            m_VistaCamera.enabled = false;
        }

        void LateUpdate()
        {
            // Without a menu there is no state to follow, so the component stays inert.
            if (m_Menu == null || m_VistaCamera == null)
            {
                return;
            }
            var titleActive = m_Menu.CurrentState == PhotonicSessionMenu.SessionState.Title;
            switch (m_Phase)
            {
                case Phase.Idle:
                    if (titleActive)
                    {
                        BeginFlight();
                    }
                    break;
                case Phase.Flying:
                    if (!titleActive)
                    {
                        // The first frame off the title only captures the pose; the blend starts
                        // moving on the next LateUpdate.
                        BeginHandOver();
                        break;
                    }
                    // Unscaled time keeps the flyover moving even when Time.timeScale is zero.
                    m_PathTime += Time.unscaledDeltaTime;
                    PlaceOnPath(m_PathTime);
                    break;
                case Phase.HandingOver:
                    if (titleActive)
                    {
                        m_Phase = Phase.Flying; // back on the title: resume flight
                        break;
                    }
                    UpdateHandOver();
                    break;
            }
        }

        void BeginFlight()
        {
            m_Phase = Phase.Flying;
            m_PathTime = 0f;
            m_VistaCamera.fieldOfView = m_FieldOfView;
            // Placing the camera before enabling it means the first rendered frame shows the path
            // start, not the camera's previous pose.
            PlaceOnPath(0f);
            m_VistaCamera.enabled = true;
            SetHudHidden(true);
        }

        void BeginHandOver()
        {
            m_Phase = Phase.HandingOver;
            m_HandOverElapsed = 0f;
            m_HandOverFromPos = m_VistaCamera.transform.position;
            m_HandOverFromRot = m_VistaCamera.transform.rotation;
            m_HandOverFromFov = m_VistaCamera.fieldOfView;
        }

        void UpdateHandOver()
        {
            // The target is resolved again every frame, so a player camera that moves during the
            // blend is still reached, with Camera.main as fallback.
            var target = m_PlayerCamera != null ? m_PlayerCamera : Camera.main;
            m_HandOverElapsed += Time.unscaledDeltaTime;
            // Example: with a 1.4 s hand-over at 0.35 s elapsed, t01 is 0.25 and smoothstep gives
            // 0.0625 * 2.5 = 0.15625; at 0.7 s both are 0.5, so the ease starts slowly and ends
            // slowly.
            var t01 = Mathf.Clamp01(m_HandOverElapsed / m_HandOverSeconds);
            float t = t01 * t01 * (3f - 2f * t01); // smoothstep
            // With no distinct target the vista camera holds still, but the timer keeps running,
            // so the phase still ends and the HUD still returns.
            if (target != null && target != m_VistaCamera)
            {
                var tr = target.transform;
                m_VistaCamera.transform.SetPositionAndRotation(
                    Vector3.Lerp(m_HandOverFromPos, tr.position, t),
                    Quaternion.Slerp(m_HandOverFromRot, tr.rotation, t));
                m_VistaCamera.fieldOfView = Mathf.Lerp(m_HandOverFromFov, target.fieldOfView, t);
            }
            if (t01 >= 1f)
            {
                m_Phase = Phase.Idle;
                m_VistaCamera.enabled = false;
                SetHudHidden(false);
            }
        }

        void PlaceOnPath(float time)
        {
            // A spline needs at least two points; with fewer, the camera keeps its last pose.
            if (m_PathPoints == null || m_PathPoints.Length < 2)
            {
                return;
            }
            int count = m_PathPoints.Length;
            // Each segment gets an equal share of the loop. Example: five points and a 48 s loop
            // at time 30 give 30 / 48 = 0.625, times 5 = 3.125, so segment 3 runs from point 3 to
            // point 4 at fraction 0.125.
            float u = Mathf.Repeat(time / m_LoopSeconds, 1f) * count;
            int i = Mathf.FloorToInt(u);
            float f = u - i;
            // Indices wrap modulo count, so the last segment runs from the final point back to the
            // first and closes the loop; adding count keeps i - 1 non-negative when i is 0.
            var p0 = m_PathPoints[(i - 1 + count) % count];
            var p1 = m_PathPoints[i % count];
            var p2 = m_PathPoints[(i + 1) % count];
            var p3 = m_PathPoints[(i + 2) % count];
            var pos = CatmullRom(p0, p1, p2, p3, f);
            // Rotation is derived from the position every frame, so the camera always faces the
            // look target with world up.
            m_VistaCamera.transform.SetPositionAndRotation(pos, Quaternion.LookRotation(m_LookTarget - pos, Vector3.up));
        }

        /// <summary>
        /// At t = 0 the formula yields p1 and at t = 1 it yields p2, while p0 and p3 only shape the
        /// tangents, so the loop passes through every path point.
        /// </summary>
        static Vector3 CatmullRom(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, float t)
        {
            float t2 = t * t, t3 = t2 * t;
            return 0.5f * (2f * p1 + (p2 - p0) * t
                + (2f * p0 - 5f * p1 + 4f * p2 - p3) * t2
                + (3f * p1 - p0 - 3f * p2 + p3) * t3);
        }

        /// <summary>
        /// Null entries are skipped, and showing reactivates every listed object whatever its state
        /// was before the title.
        /// </summary>
        void SetHudHidden(bool hidden)
        {
            if (m_HideDuringTitle == null)
            {
                return;
            }
            foreach (var go in m_HideDuringTitle)
            {
                if (go != null)
                {
                    go.SetActive(!hidden);
                }
            }
        }

        /// <summary>Spare vista camera: high depth, mirrors the player camera's post-processing and anti-aliasing.</summary>
        void EnsureVistaCamera()
        {
            if (m_VistaCamera != null)
            {
                return;
            }
            // Parented without keeping world pose; the flyover writes the world pose directly, so
            // the local placement has no effect.
            var go = new GameObject("TitleVistaCamera");
            go.transform.SetParent(transform, false);
            m_VistaCamera = go.AddComponent<Camera>();
            // Depth 50 makes this camera render after lower-depth cameras, so it draws over them
            // while enabled.
            m_VistaCamera.depth = 50f;
            m_VistaCamera.nearClipPlane = 0.1f;
            m_VistaCamera.farClipPlane = 300f;
            m_VistaCamera.fieldOfView = m_FieldOfView;
            // The URP post-processing and anti-aliasing flags are copied once, at creation; later
            // changes on the player camera are not mirrored.
            var src = m_PlayerCamera != null ? m_PlayerCamera : Camera.main;
            var dstData = m_VistaCamera.GetUniversalAdditionalCameraData();
            if (src != null && dstData != null)
            {
                var srcData = src.GetUniversalAdditionalCameraData();
                if (srcData != null)
                {
                    dstData.renderPostProcessing = srcData.renderPostProcessing;
                    dstData.antialiasing = srcData.antialiasing;
                }
            }
        }
    }
}
