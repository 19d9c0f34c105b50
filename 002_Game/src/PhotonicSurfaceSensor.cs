/*
 * Renders a receiver plate through a small orthographic probe camera into a private render
 * texture, pulls the texels back with AsyncGPUReadback, and averages them into one linear RGB
 * reading. Each LateUpdate first updates proximity sleep and membership in the staggered pool. It
 * then takes one of two paths. The normal path renders every frame and requests a readback every
 * few frames. The staggered path lets one pooled camera render per frame and reads it back on the
 * next frame. A completed readback passes through warm-up counting, temporal smoothing, adaptive
 * and manual baseline tracking, and baseline compensation before ReadingUpdated fires. The static
 * pool list and phase-slot counter are shared by every instance and are cleared at subsystem
 * registration.
 */
using System;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Scripting.LifecycleManagement;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Game
{
    /// <summary>
    /// Reads diffuse bounce light off a receiver plate through a tiny low-resolution probe camera,
    /// using the Surface Cache GI output. AsyncGPUReadback pulls the probe target back a few texels
    /// at a time and the sensor averages them into one linear RGB reading.
    ///
    /// The reading can be compensated by a resting (closed-shutter) baseline so only the extra
    /// bounce light counts, and <see cref="MatchesColor"/> checks it against a target color by
    /// luminance, saturation and chromaticity.
    ///
    /// The probe camera renders with post-processing off and a narrowed culling mask into its own
    /// render texture, so it never shows up in the game view.
    /// </summary>
    [DisallowMultipleComponent]
    [NoAutoStaticsCleanup]
    public class PhotonicSurfaceSensor : MonoBehaviour
    {
        /// <summary>
        /// Clamped again to 4..64 in EnsureRenderTexture, and it only takes effect on the next
        /// ConfigureProbe (Awake, OnEnable or the context menu). At 16, each readback averages 256
        /// texels.
        /// </summary>
        [Header("Probe Setup")]
        [Tooltip("Square RenderTexture resolution for the probe camera (e.g. 16 = 16x16).")]
        [SerializeField, Range(4, 64)] private int m_Resolution = 16;
        /// <summary>
        /// When this is null, EnsureProbeCamera creates a child camera. Whether created or
        /// assigned, its settings are overwritten on every ConfigureProbe.
        /// </summary>
        [Tooltip("Orthographic probe camera aimed at the receiver plate. Created automatically if left unassigned.")]
        [SerializeField] private Camera m_ProbeCamera;
        /// <summary>
        /// The camera aspect is forced to 1, so the default 0.2 covers a 0.4 m square of the plate.
        /// </summary>
        [Tooltip("Orthographic half-size of the probe camera frustum in meters.")]
        [SerializeField, Min(0.02f)] private float m_OrthographicSize = 0.2f;
        /// <summary>
        /// Also sets the far clip plane as max(0.5, distance + 1); the default 0.35 gives 1.35.
        /// </summary>
        [Tooltip("Distance in front of the receiver plate at which an auto-placed probe camera sits.")]
        [SerializeField, Min(0.05f)] private float m_ProbeDistance = 0.35f;
        /// <summary>
        /// Its bounds center anchors both camera placement and the proximity-sleep distance. When
        /// it is null, placement is skipped and sleep measures from this transform.
        /// </summary>
        [Tooltip("Matte white receiver plate renderer whose reflected bounce light is sampled.")]
        [SerializeField] private Renderer m_ReceiverPlate;
        /// <summary>
        /// A vector with near-zero length falls back to Vector3.back. The plate's rotation carries
        /// it into world space.
        /// </summary>
        [Tooltip("Local-space direction from the receiver plate center toward the probe camera when auto-positioning.")]
        [SerializeField] private Vector3 m_ReceiverLocalNormal = Vector3.back;
        /// <summary>
        /// Placement happens only inside ConfigureProbe, so a plate that moves later leaves the
        /// camera where it was.
        /// </summary>
        [Tooltip("Automatically position the probe camera facing the receiver plate on enable.")]
        [SerializeField] private bool m_AutoPositionCamera = true;
        /// <summary>
        /// Both -1 and 0 resolve to the built-in probe mask. Any other value is ANDed with that
        /// mask, so layers 1 and 5 are always culled.
        /// </summary>
        [Tooltip("Layers rendered by the probe camera. Narrow to the receiver plate layer if desired.")]
        [SerializeField] private LayerMask m_ProbeCullingMask = -1;
        /// <summary>
        /// Read every LateUpdate. Turning it on or off takes effect through UpdateStaggerMembership
        /// on the next frame.
        /// </summary>
        [Tooltip("Round-robin the awake probe cameras so only one renders per frame, reading it back the next frame. Cuts per-frame probe cost by the number of awake sensors, but each probe then accumulates Surface Cache GI on fewer frames; verify readings before enabling.")]
        [SerializeField] private bool m_StaggerProbeRendering = false;

        /// <summary>
        /// Awake, enabled sensors participating in staggered rendering, in registration order.
        /// </summary>
        private static readonly List<PhotonicSurfaceSensor> s_StaggeredAwake = new List<PhotonicSurfaceSensor>();
        /// <summary>
        /// Set on the frame this camera gets its turn, then consumed on the next LateUpdate to
        /// request the readback of that render.
        /// </summary>
        private bool m_StaggerRenderPending = false;
        /// <summary>
        /// Built once by the ??= at the first request and reused by every later request on both
        /// paths.
        /// </summary>
        private System.Action<AsyncGPUReadbackRequest> m_ReadbackCallback;
        /// <summary>
        /// Advanced once per sensor, the first time InitializeStaggerPhase runs for it; released
        /// slots are not handed out again.
        /// </summary>
        private static int s_NextReadbackPhaseSlot;

        /// <summary>
        /// Runs before the first scene loads, so a play session that starts without a domain reload
        /// does not inherit slots or pool entries from the previous one.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStaticStaggerSlots()
        {
            s_NextReadbackPhaseSlot = 0;
            s_StaggeredAwake.Clear();
        }

        /// <summary>
        /// Resets only the counter. The pool list and slots already held by live sensors are left
        /// as they are, so those sensors keep their phase.
        /// </summary>
        public static void ResetStaggerCounterForTesting()
        {
            s_NextReadbackPhaseSlot = 0;
        }

        /// <summary>
        /// Null means closed-shutter tracking never happens, so only sun-transition readbacks can
        /// update the adaptive baseline.
        /// </summary>
        [Tooltip("Optional linked shutter: while fully retracted (SlideProgress <= 0.02), the sensor continuously tracks resting courtyard ambient light so time-of-day or quality-tier changes never drift.")]
        [SerializeField] private BouncePainterShutter m_ReferenceShutter;

        [Header("Sampling & Readback")]
        [Tooltip("Render into an HDR linear RenderTexture when supported so intense bounce values are not clipped.")]
        [SerializeField] private bool m_UseHDR = true;
        [Tooltip("Frames between AsyncGPUReadback requests (1 = every frame). The probe camera itself must keep rendering every frame: Surface Cache GI accumulates per camera, and on-demand renders read black.")]
        [SerializeField, Min(1)] private int m_ReadbackIntervalFrames = 5;
        [Tooltip("Initial readbacks skipped on startup while the probe camera's Surface Cache GI warms up.")]
        [SerializeField, Range(0, 32)] private int m_WarmupReadbacks = 10;
        [Tooltip("Exponential smoothing applied across readbacks (0 = raw, higher = smoother).")]
        [SerializeField, Range(0f, 0.95f)] private float m_TemporalSmoothing = 0.25f;

        [Header("Proximity Sleep (performance)")]
        [Tooltip("The probe camera stops rendering while the player's camera is farther than this from the receiver plate (each probe costs about 0.5 ms of main-thread time). 0 keeps it always awake.")]
        [SerializeField, Min(0f)] private float m_WakeRadius = 20f;
        [Tooltip("Extra distance beyond Wake Radius before the probe goes to sleep, so it does not flicker at the edge.")]
        [SerializeField, Min(0f)] private float m_SleepHysteresis = 4f;

        [Header("Baseline Calibration")]
        [Tooltip("Subtract the resting (closed-shutter) indirect light from every reading, so only the extra bounce added by the shutter counts toward luminance, saturation and hue.")]
        [SerializeField] private bool m_UseBaselineCompensation = true;
        [Tooltip("Smoothing rate (0..1) when adapting baseline while Reference Shutter is closed.")]
        [SerializeField, Range(0.02f, 1f)] private float m_AdaptiveBaselineRate = 0.2f;
        [Tooltip("Fallback linear RGB baseline subtracted before adaptive tracking has a closed-shutter sample.")]
        [SerializeField] private Color m_BaselineColor = Color.black;
        [Tooltip("Readbacks averaged when manually capturing the baseline via context menu.")]
        [SerializeField, Range(1, 120)] private int m_BaselineCaptureSamples = 16;

        [Header("Debug")]
        [SerializeField] private bool m_DrawGizmos = true;

        [Header("Live Readout (Play Mode, read-only)")]
        [Tooltip("Unsmoothed linear RGB average from the most recent GPU readback.")]
        [SerializeField, ReadOnlyInInspector] private Color m_DebugRawColor;
        [Tooltip("Baseline currently subtracted (black when compensation is off).")]
        [SerializeField, ReadOnlyInInspector] private Color m_DebugBaselineColor;
        [Tooltip("Smoothed reading after baseline compensation. This is what MatchesColor evaluates.")]
        [SerializeField, ReadOnlyInInspector] private Color m_DebugCurrentColor;
        [SerializeField, ReadOnlyInInspector] private float m_DebugCurrentLuminance;
        [SerializeField, ReadOnlyInInspector] private float m_DebugCurrentSaturation;
        [SerializeField, ReadOnlyInInspector] private bool m_DebugWarmedUp;
        [SerializeField, ReadOnlyInInspector] private bool m_DebugAchromaticHighlight;

        /// <summary>
        /// -1 means no slot has been assigned yet. The first slot assigned is kept across disable
        /// and enable cycles.
        /// </summary>
        private int m_AssignedReadbackSlot = -1;
        /// <summary>
        /// The negative sentinel means no sun has been sampled yet, so the first sample is recorded
        /// without starting a transition.
        /// </summary>
        private float m_LastSunIntensity = -1f;

        private RenderTexture m_ProbeRT;
        /// <summary>
        /// Allows only one outstanding readback. The completion callback clears it first, even for
        /// errored or rejected requests.
        /// </summary>
        private bool m_ReadbackInFlight;
        private bool m_Asleep;
        /// <summary>
        /// Set when waking, so IsSuspended covers the warm-up after sleep but not the first warm-up
        /// at startup.
        /// </summary>
        private bool m_WokeFromSleep;
        private int m_FramesSinceReadback;
        /// <summary>
        /// Counts every readback with at least one accepted texel, including warm-up readbacks;
        /// waking and OnEnable reset it to zero.
        /// </summary>
        private int m_CompletedReadbacks;
        private Color m_RawColor;
        private Color m_SmoothedRawColor;
        private Color m_AdaptiveBaseline;
        private bool m_HasAdaptiveBaseline;
        private Color m_CurrentColor;
        private float m_CurrentLuminance;
        private float m_CurrentSaturation;
        private bool m_IsAchromaticHighlight;
        private bool m_HasValidReading;
        private Vector3 m_LastSunDirection;
        /// <summary>
        /// Countdown, set to 10 when the sun moves or changes intensity, during which desaturated
        /// readings retune the baseline quickly.
        /// </summary>
        private int m_SunTransitionReadbacks;
        /// <summary>
        /// A value above zero means a manual capture is averaging readbacks; MatchesColor refuses
        /// to match while it runs.
        /// </summary>
        private int m_BaselineSamplesRemaining;
        private Vector3 m_BaselineAccumulator;
        private int m_BaselineAccumulatedCount;

        private void Awake()
        {
            // Builds the texture and camera before the first OnEnable. The size-and-format check
            // in EnsureRenderTexture keeps the repeat call in OnEnable from reallocating.
            ConfigureProbe();
        }

        private void OnEnable()
        {
            // Re-enabling restarts warm-up and forgets the adaptive baseline, so a stale ambient
            // sample is not subtracted. The camera is turned back on because OnDisable turned it
            // off.
            m_ReadbackInFlight = false;
            InitializeStaggerPhase();
            m_CompletedReadbacks = 0;
            m_HasAdaptiveBaseline = false;
            ConfigureProbe();
            if (m_ProbeCamera != null)
            {
                m_ProbeCamera.enabled = true;
            }
        }

        /// <summary>
        /// Offsets the frame counter by slot modulo interval so sensors spread their readback
        /// requests across frames. With an interval of 5, slot 0 requests on its 5th LateUpdate,
        /// slot 3 on its 2nd and slot 4 on its 1st. Slot 5 lines up with slot 0 again.
        /// </summary>
        public void InitializeStaggerPhase()
        {
            if (m_AssignedReadbackSlot < 0)
            {
                m_AssignedReadbackSlot = s_NextReadbackPhaseSlot++;
            }
            int ri = Mathf.Max(1, m_ReadbackIntervalFrames);
            m_FramesSinceReadback = m_AssignedReadbackSlot % ri;
        }

        private void OnDisable()
        {
            // Leaves the pool and drops any pending staggered readback. The render texture
            // survives until OnDestroy, so re-enabling reuses it.
            s_StaggeredAwake.Remove(this);
            m_StaggerRenderPending = false;
            m_ReadbackInFlight = false;
            if (m_ProbeCamera != null)
            {
                m_ProbeCamera.enabled = false;
            }
        }

        private void OnDestroy()
        {
            ReleaseRenderTexture();
        }

        /// <summary>When enabled, this sensor rejoins the staggered pool on the next LateUpdate.</summary>
        public bool StaggerProbeRendering { get => m_StaggerProbeRendering; set => m_StaggerProbeRendering = value; }

        private void LateUpdate()
        {
            // Sleep is evaluated first so that the membership check and the choice of path both
            // see the current sleep state.
            UpdateProximitySleep();
            UpdateStaggerMembership();
            if (m_StaggerProbeRendering && !m_Asleep)
            {
                StaggeredLateUpdate();
                return;
            }

            // While a request is outstanding the frame counter does not advance, so the next
            // interval starts only after the callback returns.
            if (m_Asleep || m_ProbeCamera == null || m_ProbeRT == null || m_ReadbackInFlight)
            {
                return;
            }

            // The probe camera renders every frame (its Surface Cache GI accumulates per
            // camera, and on-demand renders read back black); only the GPU readback is
            // throttled to one request each interval.
            m_FramesSinceReadback++;
            // The counter is incremented before this check, so an interval of 1 requests on every
            // frame the sensor is idle.
            if (m_FramesSinceReadback < m_ReadbackIntervalFrames)
            {
                return;
            }

            m_FramesSinceReadback = 0;
            m_ReadbackInFlight = true;
            // Reads mip 0 as RGBAFloat, four floats per texel, which matches the Color layout that
            // OnReadbackComplete passes to GetData.
            AsyncGPUReadback.Request(m_ProbeRT, 0, TextureFormat.RGBAFloat, m_ReadbackCallback ??= OnReadbackComplete);
        }

        /// <summary>
        /// Keeps this sensor in the shared pool exactly when it is staggering, awake and enabled.
        /// List order is join order, and join order sets the turn order.
        /// </summary>
        private void UpdateStaggerMembership()
        {
            bool shouldStagger = m_StaggerProbeRendering && !m_Asleep && isActiveAndEnabled;
            int index = s_StaggeredAwake.IndexOf(this);
            if (shouldStagger && index < 0)
            {
                s_StaggeredAwake.Add(this);
            }
            else if (!shouldStagger && index >= 0)
            {
                s_StaggeredAwake.RemoveAt(index);
                // Sleeping cameras are left disabled here because SetAsleep owns their state.
                if (!m_Asleep && m_ProbeCamera != null)
                {
                    // Staggered rendering may have left this camera disabled while it was in
                    // the pool; restore it before readbacks go back to the normal path.
                    m_ProbeCamera.enabled = true;
                }
            }
        }

        /// <summary>
        /// Each frame this first requests the readback for a render queued on the previous frame.
        /// It then decides whether this camera renders now.
        /// </summary>
        private void StaggeredLateUpdate()
        {
            if (m_ProbeCamera == null || m_ProbeRT == null)
            {
                return;
            }

            // Read back the frame rendered last LateUpdate, before the turn shifts to another
            // probe.
            if (m_StaggerRenderPending && !m_ReadbackInFlight)
            {
                m_StaggerRenderPending = false;
                m_ReadbackInFlight = true;
                AsyncGPUReadback.Request(m_ProbeRT, 0, TextureFormat.RGBAFloat, m_ReadbackCallback ??= OnReadbackComplete);
            }

            int count = s_StaggeredAwake.Count;
            // Turn index is frameCount modulo pool size. With 3 sensors, frame 301 picks index 1.
            // Any join or leave reshuffles which frames belong to which sensor.
            bool isMyTurn = count > 0 && s_StaggeredAwake[Time.frameCount % count] == this;
            // Off-turn cameras are disabled, so each probe renders on only one frame in every
            // pool-size frames.
            m_ProbeCamera.enabled = isMyTurn;
            if (isMyTurn)
            {
                // Render on this frame only; the readback is requested on the next
                // LateUpdate, once this camera has rendered.
                m_StaggerRenderPending = true;
            }
        }

        /// <summary>
        /// A wake radius of 0 or an active baseline capture keeps the probe awake, so a capture
        /// always gets its readbacks. With no main camera, or when the main camera is the probe
        /// itself, the current state is kept.
        /// </summary>
        private void UpdateProximitySleep()
        {
            if (m_WakeRadius <= 0f || IsCapturingBaseline)
            {
                SetAsleep(false);
                return;
            }

            Camera player = Camera.main;
            if (player == null || player == m_ProbeCamera)
            {
                return;
            }

            Vector3 anchor = m_ReceiverPlate != null ? m_ReceiverPlate.bounds.center : transform.position;
            // Squared distances are compared against squared radii, which avoids a square root per
            // frame.
            float squaredDistance = (player.transform.position - anchor).sqrMagnitude;
            float sleepDistance = m_WakeRadius + m_SleepHysteresis;
            if (!m_Asleep && squaredDistance > sleepDistance * sleepDistance)
            {
                SetAsleep(true);
            }
            else if (m_Asleep && squaredDistance < m_WakeRadius * m_WakeRadius)
            {
                SetAsleep(false);
            }
        }

        /// <summary>
        /// Returning early on an unchanged state matters: otherwise every frame spent awake would
        /// reset warm-up.
        /// </summary>
        private void SetAsleep(bool asleep)
        {
            if (asleep == m_Asleep)
            {
                return;
            }

            m_Asleep = asleep;
            if (m_ProbeCamera != null)
            {
                m_ProbeCamera.enabled = !asleep;
            }

            if (!asleep)
            {
                // Waking restarts warmup: the skipped frames left the GI cache cold,
                // so until warmup completes the sensor reports IsSuspended.
                m_CompletedReadbacks = 0;
                m_WokeFromSleep = true;
            }
        }

        /// <summary>True while the probe camera is disabled by the proximity-wake gate.</summary>
        public bool IsAsleep => m_Asleep;

        /// <summary>
        /// True while the sensor is asleep, or has woken from sleep and not yet finished
        /// its warm-up readbacks.
        /// </summary>
        public bool IsSuspended
        {
            // After waking, this stays true until completed readbacks again exceed the warm-up
            // count.
            get { return m_Asleep || (m_WokeFromSleep && !IsWarmedUp); }
        }

        /// <summary>Frames counted since the last readback request.</summary>
        public int FramesSinceReadback => m_FramesSinceReadback;

        /// <summary>
        /// Raised after each accepted readback with the baseline-compensated reading
        /// and its luminance.
        /// </summary>
        public event Action<Color, float> ReadingUpdated;

        /// <summary>Most recent sampled color (linear RGB, alpha 1, baseline-compensated).</summary>
        public Color CurrentColor => m_CurrentColor;

        /// <summary>Live raw readback average before temporal smoothing or compensation.</summary>
        public Color RawColor => m_RawColor;

        /// <summary>Temporally smoothed raw readback before baseline compensation.</summary>
        public Color SmoothedRawColor => m_SmoothedRawColor;

        /// <summary>
        /// Linear RGB baseline in effect: the adaptive current-baseline capture when tracking has
        /// a valid closed-shutter sample, otherwise the manual fallback. Black when compensation
        /// is disabled.
        /// </summary>
        public Color ActiveBaselineColor => m_UseBaselineCompensation ? (m_HasAdaptiveBaseline ? m_AdaptiveBaseline : m_BaselineColor) : Color.black;

        /// <summary>Linear RGB subtracted from every reading before luminance/hue evaluation.</summary>
        public Color BaselineColor { get => m_BaselineColor; set { m_BaselineColor = value; m_AdaptiveBaseline = value; RecomputeCompensatedReading(); } }

        /// <summary>Optional linked shutter that gates adaptive current-baseline updates.</summary>
        public BouncePainterShutter ReferenceShutter { get => m_ReferenceShutter; set => m_ReferenceShutter = value; }

        /// <summary>Whether the resting baseline is subtracted from readings.</summary>
        public bool UseBaselineCompensation { get => m_UseBaselineCompensation; set { m_UseBaselineCompensation = value; RecomputeCompensatedReading(); } }

        /// <summary>Perceptual luminance (Rec. 709 coefficients) of the current baseline-compensated reading.</summary>
        public float CurrentLuminance => m_CurrentLuminance;

        /// <summary>
        /// HSV-style saturation (0..1) of the current baseline-compensated reading: (max-min)/max,
        /// so achromatic whites and greys read 0 regardless of brightness.
        /// </summary>
        public float CurrentSaturation => m_CurrentSaturation;

        /// <summary>
        /// True when the delta from the baseline was a bright, near-neutral white/grey highlight.
        /// </summary>
        public bool IsAchromaticHighlight => m_IsAchromaticHighlight;

        /// <summary>At least one valid (non-NaN) readback has landed.</summary>
        public bool HasValidReading => m_HasValidReading && IsWarmedUp;

        /// <summary>Whether the initial warm-up readbacks have completed.</summary>
        public bool IsWarmedUp => m_CompletedReadbacks > m_WarmupReadbacks;

        /// <summary>True while a baseline capture is averaging readbacks.</summary>
        public bool IsCapturingBaseline => m_BaselineSamplesRemaining > 0;

        /// <summary>
        /// Raised in Play Mode once a baseline capture has averaged all requested readbacks,
        /// with the resulting baseline color.
        /// </summary>
        public event Action<Color> BaselineCaptured;

        /// <summary>The probe camera rendering into this sensor's low-resolution texture.</summary>
        public Camera ProbeCamera { get => m_ProbeCamera; set => m_ProbeCamera = value; }

        /// <summary>The probe's low-resolution render target (null until ConfigureProbe allocates it).</summary>
        public RenderTexture ProbeTexture => m_ProbeRT;

        /// <summary>Proximity-sleep radius; 0 keeps the probe always awake.</summary>
        public float WakeRadius { get => m_WakeRadius; set => m_WakeRadius = Mathf.Max(0f, value); }

        /// <summary>Receiver used to auto-position the probe camera.</summary>
        public Renderer ReceiverPlate { get => m_ReceiverPlate; set => m_ReceiverPlate = value; }

        /// <summary>Stable phase slot used by the sensor's existing readback round-robin.</summary>
        public int ReadbackStaggerSlot => m_AssignedReadbackSlot;

        /// <summary>
        /// Creates the probe RenderTexture, configures the orthographic probe camera
        /// (URP: no post-processing, narrowed culling mask), and places it in front of
        /// the receiver plate. Idempotent; safe to call from the context menu or before OnEnable.
        /// </summary>
        [ContextMenu("Configure Probe")]
        public void ConfigureProbe()
        {
            // The texture must exist before the camera is configured, because EnsureProbeCamera
            // binds the current texture as its target. Positioning needs the camera.
            EnsureRenderTexture();
            EnsureProbeCamera();
            PositionCameraAtReceiver();
        }

        /// <summary>
        /// Averages the next several readbacks and installs the result as the ambient baseline,
        /// turning on baseline compensation. Call it while the shutter is closed so only the
        /// shutter's added bounce light counts afterwards. Requires Play Mode.
        /// </summary>
        [ContextMenu("Capture Closed-Shutter Baseline")]
        public void CaptureClosedShutterBaseline()
        {
            // Readbacks are issued from LateUpdate, which only runs in Play Mode, so a capture
            // started in the editor could never finish.
            if (!Application.isPlaying)
            {
                Debug.LogWarning($"[{nameof(PhotonicSurfaceSensor)}] '{name}': baseline capture needs Play Mode, because SCGI readbacks only run while playing.", this);
                return;
            }

            m_BaselineAccumulator = Vector3.zero;
            m_BaselineAccumulatedCount = 0;
            // Arming the countdown is enough to start a capture. Each later warmed-up readback
            // feeds AccumulateBaselineSample until the count reaches zero.
            m_BaselineSamplesRemaining = Mathf.Max(1, m_BaselineCaptureSamples);
        }

        /// <summary>Drops any captured baseline and resets the baseline color to black.</summary>
        [ContextMenu("Clear Baseline")]
        public void ClearBaseline()
        {
            // Stops any running capture and drops the adaptive baseline. The BaselineColor setter
            // then writes black to both baselines and recomputes the reading, which with a black
            // baseline falls to the plain residual.
            m_BaselineSamplesRemaining = 0;
            m_HasAdaptiveBaseline = false;
            BaselineColor = Color.black;
        }

        /// <summary>
        /// True when the sensor is warmed up and the most recent sample is bright enough AND
        /// chromatic enough to match the target color. Chromaticity is a cosine similarity between the normalized
        /// sample and target vectors.
        /// </summary>
        public bool MatchesColor(Color targetColor, float minLuminance, float minChromaticitySimilarity = 0.9f, float minSaturation = 0.12f)
        {
            // Gates run in order of cost. Example: a reading of (0.3, 0.1, 0.02) has luminance
            // about 0.137 and saturation 0.93. Against target (1, 0.4, 0) its similarity is about
            // 0.996, so it passes the defaults if 0.137 meets minLuminance.
            if (!HasValidReading || IsCapturingBaseline)
            {
                return false;
            }

            // Require enough bounce light (luminance gate), not just correct hue at any
            // intensity; both checks run on the baseline-compensated reading.
            if (m_CurrentLuminance < minLuminance)
            {
                return false;
            }

            // Near-neutral readings fail the colored target check.
            if (m_CurrentSaturation < minSaturation)
            {
                return false;
            }

            return ComputeChromaticitySimilarity(m_CurrentColor, targetColor) >= minChromaticitySimilarity;
        }

        /// <summary>
        /// Test hook: feeds one raw linear RGB sample as if a readback completed, running the
        /// baseline-compensation / saturation / ReadingUpdated pipeline. No NaN/negative
        /// sanitization happens here, so callers must pass sane linear values.
        /// </summary>
        public void InjectSampleForTesting(Color rawLinearSample, bool markWarmedUp = true)
        {
            // Writes both raw and smoothed directly, bypassing smoothing, adaptive baseline
            // tracking and capture accumulation. With markWarmedUp false, the completed count is
            // untouched, so HasValidReading can stay false.
            m_RawColor = rawLinearSample;
            m_SmoothedRawColor = rawLinearSample;
            m_HasValidReading = true;
            if (markWarmedUp)
            {
                m_CompletedReadbacks = m_WarmupReadbacks + 1;
            }

            RecomputeCompensatedReading();
            ReadingUpdated?.Invoke(m_CurrentColor, m_CurrentLuminance);
        }

        /// <summary>
        /// Rec. 709 perceptual luminance of a linear RGB color: 71.52% green, 21.26% red,
        /// 7.22% blue, so two colors with the same numeric sum can read very differently.
        /// </summary>
        public static float ComputeLuminance(Color linearColor)
        {
            // Example: pure green at 1 reads 0.7152, while pure blue at 1 reads only 0.0722.
            return 0.2126f * linearColor.r + 0.7152f * linearColor.g + 0.0722f * linearColor.b;
        }

        /// <summary>
        /// HSV saturation, (max-min)/max, in [0, 1]. 0 = achromatic (white, grey, black),
        /// 1 = fully saturated primary/secondary.
        /// </summary>
        public static float ComputeSaturation(Color linearColor)
        {
            // Example: (0.6, 0.3, 0.3) gives (0.6 - 0.3) / 0.6 = 0.5.
            float min = linearColor.r;
            float max = linearColor.r;
            max = Mathf.Max(max, linearColor.g);
            max = Mathf.Max(max, linearColor.b);
            min = Mathf.Min(min, linearColor.g);
            min = Mathf.Min(min, linearColor.b);

            // Guard black: 0/0 is NaN, and "zero light" is as achromatic as it gets.
            if (max <= 0.00001f)
            {
                return 0f;
            }

            // The clamp bounds inputs with negative channels: (1, 0, -1) gives 2, which clamps to
            // 1.
            return Mathf.Clamp01((max - min) / max);
        }

        /// <summary>
        /// Cosine similarity between two linear RGB color DIRECTIONS, [0, 1]: 1 = identical hue,
        /// 0 = orthogonal (e.g. pure red vs pure green). Negative channels are clamped to zero first.
        /// Brightness-invariant by design: (0.1, 0.04, 0) reports 1.0 against target (1, 0.4, 0),
        /// so a dim glow never fails the check merely for being dim.
        /// </summary>
        public static float ComputeChromaticitySimilarity(Color a, Color b)
        {
            // Clamp negatives to zero first: a negative channel inside a dot product
            // would otherwise distort the similarity.
            Vector3 va = new Vector3(Mathf.Max(0f, a.r), Mathf.Max(0f, a.g), Mathf.Max(0f, a.b));
            // The target is clamped the same way, so a negative target channel counts as zero.
            Vector3 vb = new Vector3(Mathf.Max(0f, b.r), Mathf.Max(0f, b.g), Mathf.Max(0f, b.b));
            float magnitudeA = va.magnitude;
            float magnitudeB = vb.magnitude;

            // The zero-magnitude guard runs before any division, so a black sample or a
            // black target is a clean 0, never NaN.
            if (magnitudeA <= 0.00001f || magnitudeB <= 0.00001f)
            {
                return 0f;
            }

            // For nonnegative unit vectors the dot product already lies in [0, 1]; Clamp01 only
            // trims floating-point overshoot.
            return Mathf.Clamp01(Vector3.Dot(va / magnitudeA, vb / magnitudeB));
        }

        private void EnsureRenderTexture()
        {
            // Format and size are rechecked on every call, so changing the HDR toggle or the
            // resolution makes the next ConfigureProbe rebuild the texture.
            int target = Mathf.Clamp(m_Resolution, 4, 64);
            RenderTextureFormat desiredFormat = m_UseHDR && SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.DefaultHDR)
                ? RenderTextureFormat.DefaultHDR
                : RenderTextureFormat.ARGB32;

            // An unchanged size and format keeps the existing texture, so ConfigureProbe can run
            // repeatedly without reallocating.
            if (m_ProbeRT != null && m_ProbeRT.width == target && m_ProbeRT.height == target && m_ProbeRT.format == desiredFormat)
            {
                return;
            }

            ReleaseRenderTexture();
            // The texture has a 16-bit depth buffer and linear read/write, so values are not
            // sRGB-converted. Point filtering and no mips or MSAA leave each texel as rendered.
            m_ProbeRT = new RenderTexture(target, target, 16, desiredFormat, RenderTextureReadWrite.Linear)
            {
                name = $"{name}_SCGIProbeRT",
                useMipMap = false,
                autoGenerateMips = false,
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp,
                antiAliasing = 1
            };
            m_ProbeRT.Create();
        }

        /// <summary>
        /// Unbinds the texture from the camera and from RenderTexture.active before destroying it.
        /// Destroy cannot be used in edit mode, which is why DestroyImmediate is used there.
        /// </summary>
        private void ReleaseRenderTexture()
        {
            if (m_ProbeCamera != null && m_ProbeCamera.targetTexture == m_ProbeRT)
            {
                m_ProbeCamera.targetTexture = null;
            }

            if (m_ProbeRT != null)
            {
                if (RenderTexture.active == m_ProbeRT)
                {
                    RenderTexture.active = null;
                }

                m_ProbeRT.Release();
                if (Application.isPlaying)
                {
                    Destroy(m_ProbeRT);
                }
                else
                {
                    DestroyImmediate(m_ProbeRT);
                }

                m_ProbeRT = null;
            }
        }

        /// <summary>
        /// An auto-created camera is parented with local identity. PositionCameraAtReceiver moves
        /// it afterwards when auto-positioning is on.
        /// </summary>
        private void EnsureProbeCamera()
        {
            if (m_ProbeCamera == null)
            {
                GameObject camObj = new GameObject("SCGIProbeCamera");
                camObj.transform.SetParent(transform, false);
                m_ProbeCamera = camObj.AddComponent<Camera>();
            }

            m_ProbeCamera.cameraType = CameraType.Game;
            m_ProbeCamera.orthographic = true;
            m_ProbeCamera.orthographicSize = m_OrthographicSize;
            m_ProbeCamera.aspect = 1f;
            m_ProbeCamera.nearClipPlane = 0.05f;
            m_ProbeCamera.farClipPlane = Mathf.Max(0.5f, m_ProbeDistance + 1f);
            // The background clears to black, so any part of the frame not covered by the plate
            // adds zeros and pulls the average down.
            m_ProbeCamera.clearFlags = CameraClearFlags.SolidColor;
            m_ProbeCamera.backgroundColor = Color.black;
            m_ProbeCamera.allowHDR = m_UseHDR;
            m_ProbeCamera.allowMSAA = false;
            // A depth of -100 places this camera before cameras with higher depth in Unity's
            // camera ordering.
            m_ProbeCamera.depth = -100f;

            // Every layer except 1 and 5 (TransparentFX and UI by default).
            const int probeLayerMask = ~((1 << 1) | (1 << 5));
            // Inspector may still hold the Everything default; clamp to the probe layers.
            m_ProbeCamera.cullingMask = (int)m_ProbeCullingMask == 0 || (int)m_ProbeCullingMask == -1
                ? probeLayerMask
                : (int)m_ProbeCullingMask & probeLayerMask;

            m_ProbeCamera.targetTexture = m_ProbeRT;

            UniversalAdditionalCameraData data = m_ProbeCamera.GetUniversalAdditionalCameraData();
            if (data != null)
            {
                data.renderPostProcessing = false;
                data.antialiasing = AntialiasingMode.None;
                // Shadows stay on because the plate's bounce light includes shadowing.
                data.renderShadows = true;
                data.requiresDepthOption = CameraOverrideOption.On;
            }
        }

        private void PositionCameraAtReceiver()
        {
            if (!m_AutoPositionCamera || m_ProbeCamera == null || m_ReceiverPlate == null)
            {
                return;
            }

            // Places the camera the probe distance along the world normal from the plate center,
            // looking back along it with the plate's up as camera up. Example: an unrotated plate
            // at the origin with the default normal puts the camera at (0, 0, -0.35), looking
            // along +z.
            Vector3 normal = m_ReceiverLocalNormal.sqrMagnitude > 0.0001f
                ? m_ReceiverLocalNormal.normalized
                : Vector3.back;
            Vector3 worldCenter = m_ReceiverPlate.bounds.center;
            Vector3 worldNormal = m_ReceiverPlate.transform.TransformDirection(normal).normalized;
            m_ProbeCamera.transform.position = worldCenter + worldNormal * m_ProbeDistance;
            m_ProbeCamera.transform.rotation = Quaternion.LookRotation(-worldNormal, m_ReceiverPlate.transform.up);
        }

        private void OnReadbackComplete(AsyncGPUReadbackRequest request)
        {
            // Clearing this flag first lets the next request go out even when this one is rejected
            // below.
            m_ReadbackInFlight = false;
            // The this == null check uses Unity's destroyed-object comparison, so a callback
            // arriving after destruction exits early.
            if (this == null || !isActiveAndEnabled || request.hasError || !request.done)
            {
                return;
            }

            NativeArray<Color> data = request.GetData<Color>();
            int texelCount = data.Length;
            if (texelCount == 0)
            {
                return;
            }

            // Sums are kept in double for precision. Negative channels are clamped to zero but
            // their texels still count toward the average. NaN texels are left out of both the sum
            // and the count: with 4 NaN texels out of 256, the divisor is 252.
            double sumR = 0d, sumG = 0d, sumB = 0d;
            int accepted = 0;
            for (int i = 0; i < texelCount; i++)
            {
                Color c = data[i];
                // NaN pixels are dropped; bounce light is HDR linear light and is
                // never clamped to an artificial ceiling.
                if (float.IsNaN(c.r) || float.IsNaN(c.g) || float.IsNaN(c.b))
                {
                    continue;
                }
                sumR += Mathf.Max(0f, c.r);
                sumG += Mathf.Max(0f, c.g);
                sumB += Mathf.Max(0f, c.b);
                accepted++;
            }

            if (accepted == 0)
            {
                return;
            }

            m_RawColor = new Color((float)(sumR / accepted), (float)(sumG / accepted), (float)(sumB / accepted), 1f);
            // The count advances before the warm-up check, so warm-up readbacks count toward
            // finishing warm-up.
            m_CompletedReadbacks++;

            // Keep the first frames out of the color checks: probe Surface Cache GI can
            // warm up over several frames.
            if (!IsWarmedUp)
            {
                m_DebugRawColor = m_RawColor;
                m_DebugWarmedUp = false;
                return;
            }

            // The first valid reading seeds the smoothed color directly instead of blending from
            // whatever color was left before.
            if (!m_HasValidReading || m_TemporalSmoothing <= 0f)
            {
                m_SmoothedRawColor = m_RawColor;
            }
            else
            {
                float blend = 1f - m_TemporalSmoothing;
                m_SmoothedRawColor = Color.Lerp(m_SmoothedRawColor, m_RawColor, blend);
                m_SmoothedRawColor.a = 1f;
            }

            m_HasValidReading = true;
            // Order matters. The adaptive baseline and a manual capture both take the raw average,
            // and compensation then uses the updated baseline.
            UpdateAdaptiveBaseline();
            AccumulateBaselineSample();
            RecomputeCompensatedReading();

            ReadingUpdated?.Invoke(m_CurrentColor, m_CurrentLuminance);
        }

        /// <summary>
        /// Watches RenderSettings.sun. A turn of more than 1.5 degrees or an intensity change above
        /// 0.08 starts a 10-readback transition. A disabled sun reads as intensity 0, so toggling a
        /// bright sun also starts a transition.
        /// </summary>
        private void UpdateAdaptiveBaseline()
        {
            if (!m_UseBaselineCompensation)
            {
                return;
            }

            Light sun = RenderSettings.sun;
            if (sun != null)
            {
                Vector3 sunDir = sun.transform.forward;
                float sunIntensity = sun.isActiveAndEnabled ? sun.intensity : 0f;
                if (m_LastSunIntensity < 0f)
                {
                    m_LastSunDirection = sunDir;
                    m_LastSunIntensity = sunIntensity;
                }
                else if (Vector3.Angle(m_LastSunDirection, sunDir) > 1.5f || Mathf.Abs(sunIntensity - m_LastSunIntensity) > 0.08f)
                {
                    m_LastSunDirection = sunDir;
                    m_LastSunIntensity = sunIntensity;
                    m_SunTransitionReadbacks = 10;
                }
            }

            // Without a linked shutter this is always false.
            bool shutterClosed = m_ReferenceShutter != null && !m_ReferenceShutter.IsSlidIn && m_ReferenceShutter.SlideProgress <= 0.02f;
            bool sunTransition = m_SunTransitionReadbacks > 0;
            if (sunTransition)
            {
                m_SunTransitionReadbacks--;
            }

            // When a reference shutter is linked, only accept closed-shutter ambient samples.
            // Sun-transition frames still count as ambient updates when the reading is
            // fairly desaturated, so lighting changes do not leave stale residue in the delta.
            if (shutterClosed || (sunTransition && ComputeSaturation(m_RawColor) < 0.35f))
            {
                // Example: with a baseline of 0.1 and a raw reading of 0.2, the default rate 0.2
                // gives 0.12, while a transition rate of 0.55 gives 0.155.
                float rate = sunTransition ? 0.55f : m_AdaptiveBaselineRate;
                if (!m_HasAdaptiveBaseline)
                {
                    m_AdaptiveBaseline = m_RawColor;
                    m_HasAdaptiveBaseline = true;
                }
                else
                {
                    m_AdaptiveBaseline = Color.Lerp(m_AdaptiveBaseline, m_RawColor, rate);
                    m_AdaptiveBaseline.a = 1f;
                }
            }
        }

        /// <summary>
        /// Only runs while a capture is armed. Once the last sample lands, it writes the average
        /// into both baselines, forces compensation on and raises BaselineCaptured.
        /// </summary>
        private void AccumulateBaselineSample()
        {
            if (m_BaselineSamplesRemaining <= 0)
            {
                return;
            }

            // Averaging several raw readbacks makes the baseline the resting room
            // signature instead of a single noisy sample.
            m_BaselineAccumulator += new Vector3(m_RawColor.r, m_RawColor.g, m_RawColor.b);
            m_BaselineAccumulatedCount++;
            m_BaselineSamplesRemaining--;

            if (m_BaselineSamplesRemaining > 0)
            {
                return;
            }

            Vector3 average = m_BaselineAccumulator / Mathf.Max(1, m_BaselineAccumulatedCount);
            m_BaselineColor = new Color(average.x, average.y, average.z, 1f);
            m_AdaptiveBaseline = m_BaselineColor;
            m_HasAdaptiveBaseline = true;
            m_UseBaselineCompensation = true;
            Debug.Log($"[{nameof(PhotonicSurfaceSensor)}] '{name}': captured closed-shutter baseline " +
                      $"RGB({average.x:F4}, {average.y:F4}, {average.z:F4}) from {m_BaselineAccumulatedCount} readbacks.", this);
            BaselineCaptured?.Invoke(m_BaselineColor);
        }

        /// <summary>
        /// Picks one of three branches to compute the compensated reading. Ratio example: baseline
        /// (0.1, 0.1, 0.1), luminance 0.1, and smoothed (0.3, 0.15, 0.1) give ratios 3, 1.5 and 1.
        /// Subtracting the smallest ratio and scaling by 0.1 gives (0.2, 0.05, 0). Highlight
        /// example: smoothed (0.2, 0.19, 0.18) gives a drop of 0.08 and residual saturation 0.2, so
        /// the residual is kept.
        /// </summary>
        private void RecomputeCompensatedReading()
        {
            Color smoothed = m_SmoothedRawColor;
            Color baseline = ActiveBaselineColor;
            float baselineLuminance = ComputeLuminance(baseline);
            m_IsAchromaticHighlight = false;

            // Delta-from-baseline readings. A bright, near-neutral residual is kept as an
            // achromatic highlight; otherwise, with a usable baseline, each channel's ratio
            // to the baseline minus the smallest ratio gives the added color, scaled by the
            // baseline's luminance. Without compensation the plain residual is used.
            Color residual = new Color(
                Mathf.Max(0f, smoothed.r - baseline.r),
                Mathf.Max(0f, smoothed.g - baseline.g),
                Mathf.Max(0f, smoothed.b - baseline.b),
                1f);
            // This is the smallest signed channel increase over the baseline. It is positive only
            // when every channel rose.
            float achromaticDrop = Mathf.Min(smoothed.r - baseline.r, Mathf.Min(smoothed.g - baseline.g, smoothed.b - baseline.b));
            float residualSaturation = ComputeSaturation(residual);

            if (m_UseBaselineCompensation && achromaticDrop > 0.035f && residualSaturation < 0.25f)
            {
                m_IsAchromaticHighlight = true;
                m_CurrentColor = residual;
            }
            else if (m_UseBaselineCompensation && baseline.r > 0.0001f && baseline.g > 0.0001f && baseline.b > 0.0001f
                     && baselineLuminance > 0.0001f)
            {
                float rRatio = Mathf.Max(0f, smoothed.r) / baseline.r;
                float gRatio = Mathf.Max(0f, smoothed.g) / baseline.g;
                float bRatio = Mathf.Max(0f, smoothed.b) / baseline.b;
                float ratioMin = Mathf.Min(rRatio, Mathf.Min(gRatio, bRatio));
                m_CurrentColor = new Color(
                    Mathf.Max(0f, rRatio - ratioMin) * baselineLuminance,
                    Mathf.Max(0f, gRatio - ratioMin) * baselineLuminance,
                    Mathf.Max(0f, bRatio - ratioMin) * baselineLuminance,
                    1f);
            }
            else
            {
                m_CurrentColor = residual;
            }
            m_CurrentLuminance = ComputeLuminance(m_CurrentColor);
            m_CurrentSaturation = ComputeSaturation(m_CurrentColor);

            // Inspector debug readout (read-only fields via ReadOnlyInInspector).
            m_DebugRawColor = m_RawColor;
            m_DebugBaselineColor = baseline;
            m_DebugCurrentColor = m_CurrentColor;
            m_DebugCurrentLuminance = m_CurrentLuminance;
            m_DebugCurrentSaturation = m_CurrentSaturation;
            m_DebugWarmedUp = IsWarmedUp;
            m_DebugAchromaticHighlight = m_IsAchromaticHighlight;
        }

        private void OnValidate()
        {
            // Forces baseline alpha to 1 after inspector edits and refreshes the readout. Before
            // any reading the smoothed color is black, so the readout stays black.
            m_BaselineColor.a = 1f;
            RecomputeCompensatedReading();
        }

        private void OnDrawGizmosSelected()
        {
            if (!m_DrawGizmos)
            {
                return;
            }

            if (m_ReceiverPlate != null)
            {
                // The plate's bounds are tinted with the current reading once it is valid, and
                // drawn white before then.
                Gizmos.color = HasValidReading ? m_CurrentColor : Color.white;
                Gizmos.DrawWireCube(m_ReceiverPlate.bounds.center, m_ReceiverPlate.bounds.size);
            }

            if (m_ProbeCamera != null)
            {
                Gizmos.color = Color.yellow;
                Vector3 camPos = m_ProbeCamera.transform.position;
                Gizmos.DrawWireSphere(camPos, 0.05f);
                // The line runs along the camera's forward for the probe distance, so for an
                // auto-placed camera it ends at the plate center.
                Gizmos.DrawLine(camPos, camPos + m_ProbeCamera.transform.forward * m_ProbeDistance);
            }
        }
    }
}
