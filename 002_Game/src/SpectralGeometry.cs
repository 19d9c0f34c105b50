/*
 * Turns a group of child renderers and colliders into light-gated geometry. Each frame `Update`
 * asks the shutter, the bounce sensor or both whether the target hue is present. It feeds that
 * answer through a hold timer and a grace timer into a progress value that moves between 0 and 1.
 * `ApplyVisualState` and `ApplyColliderState` then map that progress to materials, outlines and
 * collider enablement. `Awake` must build the renderer slots before the outlines and visuals use
 * them, and `OnDestroy` puts back the renderer state recorded in those slots.
 */
using System.Collections.Generic;
using Game.Nocturne;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Rendering;

namespace Game
{
    [DisallowMultipleComponent]
    public class SpectralGeometry : MonoBehaviour
    {
        public enum GateSource
        {
            BounceSensor,
            ShutterState,
            ShutterAndSensor
        }

        [Header("Gate")]
        [Tooltip("BounceSensor: pure SCGI reading. ShutterState: follows the shutter directly. " +
                 "ShutterAndSensor: both must agree.")]
        [SerializeField] private GateSource m_GateSource = GateSource.BounceSensor;

        /// <summary>
        /// `Awake` and `ResetState` seed progress and solidity from this flag, and every visual and
        /// event choice later branches on it.
        /// </summary>
        [Tooltip("When false (Bridge mode), starts ghostly and solidifies under target bounce light. " +
                 "When true (Barrier Door mode), starts solid blocking passage and dematerializes open under target bounce light.")]
        [SerializeField] private bool m_InvertSolidity = false;

        [Tooltip("Shutter used by the ShutterState and ShutterAndSensor gates.")]
        [SerializeField] private BouncePainterShutter m_SourceShutter;

        [Tooltip("Shutter slide progress (0..1) that counts as 'in the sunbeam'.")]
        [SerializeField, Range(0.5f, 1.0f)] private float m_ShutterInSunProgress = 0.95f;

        [Header("SCGI Sensor Link")]
        [SerializeField] private PhotonicSurfaceSensor m_Sensor;

        [Tooltip("Target indirect bounce hue required to solidify this geometry (linear/sRGB color direction).")]
        [SerializeField] private Color m_TargetColor = new Color(1.0f, 0.48f, 0.08f, 1.0f);

        [Tooltip("Minimum SCGI bounce luminance required on the sensor's receiver plate.")]
        [SerializeField, Min(0f)] private float m_LuminanceThreshold = 0.06f;

        [Tooltip("Minimum RGB cosine similarity between the sensor reading and Target Color.")]
        [SerializeField, Range(0f, 1f)] private float m_ColorMatchThreshold = 0.88f;

        [Tooltip("Minimum color saturation required so neutral white/grey light cannot falsely trigger a colored gate.")]
        [SerializeField, Range(0f, 1f)] private float m_MinSaturation = 0.12f;

        [Header("Solidification & Warning Telegraph")]
        [Tooltip("Seconds the bounce signal must match continuously before solidifying starts.")]
        [SerializeField, Min(0f)] private float m_ActivateHoldSeconds = 0.25f;

        [Tooltip("Grace period in seconds before dissolving after the bounce signal drops. " +
                 "Pulses a warning shimmer during this window.")]
        [SerializeField, Min(0f)] private float m_DeactivateGraceSeconds = 0.65f;

        [Tooltip("Shimmer pulse frequency in Hz shown while the bridge is in its pre-dissolve grace window.")]
        [SerializeField, Min(0f)] private float m_DissolveWarningPulseHz = 8.5f;

        [Tooltip("Speed at which solidification progress transitions between 0 and 1 (units/sec).")]
        [SerializeField, Min(0.1f)] private float m_TransitionSpeed = 2.5f;

        [Tooltip("Solidification progress threshold (0..1) at which colliders are enabled.")]
        [SerializeField, Range(0.05f, 1.0f)] private float m_ColliderEnableThreshold = 0.75f;

        [Header("Visual Appearance")]
        [Tooltip("Optional override renderers; auto-gathered from children if empty.")]
        [SerializeField] private Renderer[] m_Renderers;

        [Tooltip("Optional override colliders; auto-gathered from children if empty.")]
        [SerializeField] private Collider[] m_Colliders;

        [Tooltip("Opacity of the ghost while the geometry is not solid.")]
        [SerializeField, Range(0.02f, 0.9f)] private float m_GhostAlpha = 0.22f;

        [Tooltip("Layer the ghost renders on. Must be in Renderer_Common's Transparent Layer Mask (1 = TransparentFX).")]
        [SerializeField] private int m_GhostLayer = 1;

        [SerializeField, Min(0f)] private float m_GhostEmissionIntensity = 0.45f;

        [Tooltip("Glowing edge outline drawn around the ghost so it reads as a spectral frame " +
                 "rather than a solid slab. Rendered on TransparentFX, never shadowed or fed into Surface Cache GI.")]
        [SerializeField] private bool m_GhostOutline = true;

        [SerializeField, Range(0.005f, 0.08f)] private float m_GhostOutlineWidth = 0.035f;

        [SerializeField, Min(0f)] private float m_SolidEmissionIntensity = 0.15f;

        [Header("Live Readout (Play Mode, read-only)")]
        [SerializeField, ReadOnlyInInspector] private bool m_DebugSignalMatching;
        [SerializeField, ReadOnlyInInspector] private float m_DebugHoldElapsed;
        [SerializeField, ReadOnlyInInspector] private float m_DebugGraceRemaining;
        [SerializeField, ReadOnlyInInspector] private float m_DebugProgress;
        [SerializeField, ReadOnlyInInspector] private bool m_DebugIsSolid;

        [Header("Events")]
        [SerializeField] private UnityEvent m_OnSolidified = new UnityEvent();
        [SerializeField] private UnityEvent m_OnDissolveWarning = new UnityEvent();
        [SerializeField] private UnityEvent m_OnDissolved = new UnityEvent();

        /// <summary>
        /// Outline objects always get this layer and rendering-layer mask; `m_GhostLayer` applies
        /// only to the ghost renderers themselves.
        /// </summary>
        private const int GhostVfxLayer = 1;
        private const uint GhostRenderingLayerMask = 128u;

        /// <summary>
        /// One entry per usable renderer, holding what is needed to swap between original and
        /// spectral materials and to restore the renderer later.
        /// </summary>
        private RendererSlots[] m_Slots;
        /// <summary>
        /// Records which material set is currently assigned, so sharedMaterials, shadow mode and
        /// layer are swapped only when the appearance changes.
        /// </summary>
        private bool m_ShowingOriginals;
        /// <summary>
        /// 0 means fully ghost and 1 means fully solid; it moves at `m_TransitionSpeed` per second
        /// toward the target chosen in `Update`.
        /// </summary>
        private float m_Progress;
        private float m_GraceRemaining;
        private float m_HoldElapsed;
        private bool m_IsSolid;
        private bool m_WasWarningDissolve;
        /// <summary>
        /// Stays false until the first visual apply, so the first `Update` always pushes colours
        /// even if progress has not moved.
        /// </summary>
        private bool m_HasAppliedVisuals;

        // Edge-outline ghost rendering: one thin unlit line frame per slot, locked
        // to the renderer. Gives the ghost a readable spectral silhouette instead of
        // a flat transparent slab.
        private LineRenderer[] m_Outlines;
        private Material m_OutlineMaterial;

        private static readonly int PropBaseColor = Shader.PropertyToID("_BaseColor");
        private static readonly int PropColor = Shader.PropertyToID("_Color");
        private static readonly int PropEmissionColor = Shader.PropertyToID("_EmissionColor");
        private static readonly int PropSurface = Shader.PropertyToID("_Surface");
        private static readonly int PropSrcBlend = Shader.PropertyToID("_SrcBlend");
        private static readonly int PropDstBlend = Shader.PropertyToID("_DstBlend");
        private static readonly int PropZWrite = Shader.PropertyToID("_ZWrite");
        private static readonly int PropSrcBlendAlpha = Shader.PropertyToID("_SrcBlendAlpha");
        private static readonly int PropDstBlendAlpha = Shader.PropertyToID("_DstBlendAlpha");
        private static readonly int PropBaseMap = Shader.PropertyToID("_BaseMap");
        private static readonly int PropMainTex = Shader.PropertyToID("_MainTex");

        public bool IsSolid => m_IsSolid;
        /// <summary>
        /// In default mode the gate is open when solid, a walkable bridge. In inverted mode it is
        /// open when not solid, a door that has dissolved.
        /// </summary>
        public bool IsGateUnlocked => m_InvertSolidity ? !m_IsSolid : m_IsSolid;
        /// <summary>
        /// Setting this only flips the flag; progress and colliders are re-seeded from it only in
        /// `Awake` and `ResetState`.
        /// </summary>
        public bool InvertSolidity { get => m_InvertSolidity; set => m_InvertSolidity = value; }
        public float SolidificationProgress => m_Progress;
        /// <summary>
        /// Evaluated fresh on every read, without the hold timer, grace timer or sensor suspension
        /// that `Update` applies.
        /// </summary>
        public bool TargetDetected => EvaluateSensor();
        public bool IsWarningDissolve => m_WasWarningDissolve;
        public GateSource Gate { get => m_GateSource; set => m_GateSource = value; }
        public BouncePainterShutter SourceShutter { get => m_SourceShutter; set => m_SourceShutter = value; }
        public PhotonicSurfaceSensor Sensor { get => m_Sensor; set => m_Sensor = value; }
        public Color TargetColor { get => m_TargetColor; set => m_TargetColor = value; }
        /// <summary>
        /// These setters clamp to the same ranges as the inspector attributes, so script writes
        /// cannot leave the ranges the inspector allows.
        /// </summary>
        public float LuminanceThreshold { get => m_LuminanceThreshold; set => m_LuminanceThreshold = Mathf.Max(0.0f, value); }
        public float ColorMatchThreshold { get => m_ColorMatchThreshold; set => m_ColorMatchThreshold = Mathf.Clamp01(value); }
        public float MinSaturation { get => m_MinSaturation; set => m_MinSaturation = Mathf.Clamp01(value); }
        public float ColliderEnableThreshold { get => m_ColliderEnableThreshold; set => m_ColliderEnableThreshold = Mathf.Clamp(value, 0.05f, 1.0f); }
        public float ActivateHoldSeconds { get => m_ActivateHoldSeconds; set => m_ActivateHoldSeconds = Mathf.Max(0.0f, value); }
        public float DeactivateGraceSeconds { get => m_DeactivateGraceSeconds; set => m_DeactivateGraceSeconds = Mathf.Max(0.0f, value); }

        public UnityEvent OnSolidified => m_OnSolidified;
        public UnityEvent OnDissolveWarning => m_OnDissolveWarning;
        public UnityEvent OnDissolved => m_OnDissolved;

        /// <summary>
        /// The order matters: renderers must be gathered before materials are cloned, and `m_Slots`
        /// must exist before outlines are built and the first visual state is applied.
        /// </summary>
        private void Awake()
        {
            GatherComponents();
            CreateRuntimeMaterials();
            EnsureGhostOutlines();
            m_Progress = m_InvertSolidity ? 1.0f : 0.0f;
            m_IsSolid = m_InvertSolidity;
            m_WasWarningDissolve = false;
            ApplyColliderState(m_IsSolid);
            ApplyVisualState(forceReapply: true);
        }

        /// <summary>
        /// Undoes the renderer swaps made in `ApplyVisualState` and destroys the material instances
        /// this component created with `new Material`.
        /// </summary>
        private void OnDestroy()
        {
            if (m_OutlineMaterial != null)
                Destroy(m_OutlineMaterial);

            if (m_Slots == null)
                return;

            for (int i = 0; i < m_Slots.Length; i++)
            {
                var slot = m_Slots[i];
                if (slot.Renderer != null)
                {
                    slot.Renderer.sharedMaterials = slot.Originals;
                    slot.Renderer.shadowCastingMode = slot.OriginalShadowMode;
                    slot.Renderer.gameObject.layer = slot.OriginalLayer;
                }
                if (slot.Spectral != null)
                    foreach (var spectralMat in slot.Spectral)
                        if (spectralMat != null)
                            Destroy(spectralMat);
            }
        }

        /// <summary>
        /// One frame of the gate: read the signal, advance hold and grace timers, decide the
        /// warning, step progress, refresh visuals, then toggle colliders and raise events.
        /// </summary>
        private void Update()
        {
            // Skip updates while the sensor is suspended.
            // ShutterState gate doesn't touch the sensor at all.
            if (m_GateSource != GateSource.ShutterState
                && m_Sensor != null && m_Sensor.IsSuspended)
            {
                return;
            }

            bool signalMatching = EvaluateSensor();

            // The hold counter restarts at zero on any frame without a match. At the default 0.25
            // s and 60 fps, that is about 15 consecutive matching frames.
            m_HoldElapsed = signalMatching ? (m_HoldElapsed + Time.deltaTime) : 0.0f;

            // The hold applies only while progress is at rest (0, or 1 when inverted). Once
            // progress has left rest, a match re-energizes the geometry at once.
            bool activeEligible = signalMatching
                                  && (m_HoldElapsed >= m_ActivateHoldSeconds
                                      || (m_InvertSolidity ? m_Progress < 1.0f : m_Progress > 0.0f));

            if (activeEligible)
            {
                // Every eligible frame refills the grace window, so grace only counts down after
                // the signal is lost.
                m_GraceRemaining = m_DeactivateGraceSeconds;
            }
            else if (m_GraceRemaining > 0.0f)
            {
                m_GraceRemaining = Mathf.Max(0.0f, m_GraceRemaining - Time.deltaTime);
            }

            bool graceActive = m_GraceRemaining > 0.0f;
            bool unlockedGate = IsGateUnlocked;
            // A warning only makes sense while the gate is currently open: a solid bridge, or an
            // inverted door that has dissolved. Grace is then holding that open state.
            bool isWarningDissolveNow = !activeEligible
                                        && graceActive
                                        && unlockedGate;

            if (isWarningDissolveNow && !m_WasWarningDissolve)
                m_OnDissolveWarning.Invoke();

            bool warningChanged = isWarningDissolveNow != m_WasWarningDissolve;
            m_WasWarningDissolve = isWarningDissolveNow;

            // Grace keeps the geometry energized, so progress does not move back during the
            // warning window. For example, with the default 0.65 s grace, a bridge stays solid for
            // 0.65 s after the light leaves.
            bool energized = activeEligible || graceActive;
            // Energized drives a bridge to 1 and an inverted door to 0. At the default speed of
            // 2.5, a full transition takes 0.4 s.
            float targetProgress = m_InvertSolidity
                ? (energized ? 0.0f : 1.0f)
                : (energized ? 1.0f : 0.0f);

            float newProgress = Mathf.MoveTowards(
                m_Progress,
                targetProgress,
                m_TransitionSpeed * Time.deltaTime);

            bool visualChanged = !Mathf.Approximately(newProgress, m_Progress);

            // While warning, visuals are reapplied every frame because the shimmer depends on
            // `Time.time`, not on progress.
            if (visualChanged || isWarningDissolveNow || warningChanged || !m_HasAppliedVisuals)
            {
                m_Progress = newProgress;
                ApplyVisualState(forceReapply: false);
            }

            // Colliders follow progress, not the visual state. With the default threshold of 0.75
            // and speed of 2.5, a bridge turns walkable 0.3 s after starting to solidify.
            bool wantsSolid = m_Progress >= m_ColliderEnableThreshold;
            if (wantsSolid != m_IsSolid)
            {
                m_IsSolid = wantsSolid;
                ApplyColliderState(m_IsSolid);

                // Events follow the gate rather than the physics. In inverted mode, dissolving
                // open raises `OnSolidified` and becoming solid again raises `OnDissolved`.
                if (IsGateUnlocked)
                    m_OnSolidified.Invoke();
                else
                    m_OnDissolved.Invoke();
            }

            // Debug snapshot
            m_DebugSignalMatching  = signalMatching;
            m_DebugHoldElapsed     = m_HoldElapsed;
            m_DebugGraceRemaining  = m_GraceRemaining;
            m_DebugProgress        = m_Progress;
            m_DebugIsSolid         = m_IsSolid;
        }

        /// <summary>
        /// Puts the element back into its starting state from the current `m_InvertSolidity`
        /// without raising any event, and reapplies colliders and visuals.
        /// </summary>
        public void ResetState()
        {
            m_Progress = m_InvertSolidity ? 1.0f : 0.0f;
            m_HoldElapsed = 0.0f;
            m_GraceRemaining = 0.0f;
            m_IsSolid = m_InvertSolidity;
            m_WasWarningDissolve = false;
            ApplyColliderState(m_IsSolid);
            ApplyVisualState(forceReapply: true);
        }

        /// <summary>
        /// Checks against `m_Colliders`, which after `Awake` may be the auto-gathered set rather
        /// than the inspector list.
        /// </summary>
        public bool Owns(Collider c)
        {
            if (c == null || m_Colliders == null)
                return false;

            for (int i = 0; i < m_Colliders.Length; i++)
            {
                if (m_Colliders[i] == c)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// The default branch covers `BounceSensor`. `ShutterAndSensor` reads the shutter first and
        /// reads the bounce only if the shutter passes.
        /// </summary>
        private bool EvaluateSensor()
        {
            switch (m_GateSource)
            {
                case GateSource.ShutterState:
                    return EvaluateShutter();
                case GateSource.ShutterAndSensor:
                    return EvaluateShutter() && EvaluateBounce();
                default:
                    return EvaluateBounce();
            }
        }

        /// <summary>
        /// Luminance, colour match and saturation thresholds are all handed to the sensor; the
        /// sensor must also report a valid reading.
        /// </summary>
        private bool EvaluateBounce()
        {
            return m_Sensor != null
                && m_Sensor.HasValidReading
                && m_Sensor.MatchesColor(
                    m_TargetColor,
                    m_LuminanceThreshold,
                    m_ColorMatchThreshold,
                    m_MinSaturation);
        }

        /// <summary>
        /// A shutter counts only when slid in, at least `m_ShutterInSunProgress` of the way, and
        /// close enough in chromaticity. The luminance and saturation thresholds are not used here.
        /// </summary>
        private bool EvaluateShutter()
        {
            if (m_SourceShutter == null) return false;
            if (!m_SourceShutter.IsSlidIn) return false;
            if (m_SourceShutter.SlideProgress < m_ShutterInSunProgress) return false;
            float sim = PhotonicSurfaceSensor.ComputeChromaticitySimilarity(
                m_SourceShutter.CurrentColor, m_TargetColor);
            return sim >= m_ColorMatchThreshold;
        }

        /// <summary>
        /// Uses children including inactive ones and this object itself, and only when the
        /// inspector array is empty. Outline objects are created later, so they are never gathered.
        /// </summary>
        private void GatherComponents()
        {
            if (m_Renderers == null || m_Renderers.Length == 0)
                m_Renderers = GetComponentsInChildren<Renderer>(true);

            if (m_Colliders == null || m_Colliders.Length == 0)
                m_Colliders = GetComponentsInChildren<Collider>(true);
        }

        /// <summary>
        /// A per-renderer snapshot: the spectral array matches `Originals` index for index, so each
        /// submesh keeps its own ghost material.
        /// </summary>
        private sealed class RendererSlots
        {
            public Renderer Renderer;
            public Material[] Originals;
            public Material[] Spectral;
            public ShadowCastingMode OriginalShadowMode;
            public int OriginalLayer;
        }

        /// <summary>
        /// Clones one spectral material per original material slot and records the renderer's
        /// original shadow mode and layer for later restoring. `Shader.Find` returns null when the
        /// URP Lit shader is unavailable, and `CreateSpectralMaterial` handles that case.
        /// </summary>
        private void CreateRuntimeMaterials()
        {
            var slots = new List<RendererSlots>();
            Shader litShader = Shader.Find("Universal Render Pipeline/Lit");

            if (m_Renderers != null)
            {
                foreach (var renderer in m_Renderers)
                {
                    if (renderer == null)
                        continue;

                    var original = renderer.sharedMaterials;
                    var spectral = new Material[original.Length];
                    for (int i = 0; i < original.Length; i++)
                    {
                        spectral[i] = CreateSpectralMaterial(
                            original[i], litShader,
                            $"{name}_Spectral_{slots.Count}_{i}");
                    }

                    slots.Add(new RendererSlots
                    {
                        Renderer = renderer,
                        Originals = original,
                        Spectral = spectral,
                        OriginalShadowMode = renderer.shadowCastingMode,
                        OriginalLayer = renderer.gameObject.layer
                    });
                }
            }

            m_Slots = slots.ToArray();
            m_ShowingOriginals = true;
        }

        /// <summary>
        /// Three cases apply. A source with a `_Surface` property is copied with its settings. Any
        /// other material is rebuilt on URP Lit with its base or main texture carried over. With no
        /// Lit shader, the source itself is returned untouched.
        /// </summary>
        private static Material CreateSpectralMaterial(Material source, Shader litShader, string materialName)
        {
            Material mat;
            if (source != null && source.HasProperty(PropSurface))
            {
                mat = new Material(source);
            }
            else if (litShader != null)
            {
                mat = new Material(litShader);
                if (source != null)
                {
                    var tex = source.HasProperty(PropBaseMap) ? source.GetTexture(PropBaseMap)
                            : source.HasProperty(PropMainTex) ? source.GetTexture(PropMainTex)
                            : null;
                    if (tex != null)
                        mat.SetTexture(PropBaseMap, tex);
                }
            }
            else
            {
                return source;
            }

            mat.name = materialName;
            mat.EnableKeyword("_EMISSION");
            // The spectral material is excluded from global illumination, so its emission does not
            // feed lighting.
            mat.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None;
            SetUrpTransparent(mat);
            return mat;
        }

        private void ApplyColliderState(bool solid)
        {
            if (m_Colliders == null) return;
            for (int i = 0; i < m_Colliders.Length; i++)
            {
                if (m_Colliders[i] != null)
                    m_Colliders[i].enabled = solid;
            }
        }

        /// <summary>
        /// Maps progress to appearance. A fully solid bridge gets its original materials back;
        /// every other state uses the spectral materials tinted by solidity or by the warning
        /// pulse.
        /// </summary>
        private void ApplyVisualState(bool forceReapply)
        {
            m_HasAppliedVisuals = true;
            if (m_Slots == null) return;

            // SmoothStep eases both ends; a progress of 0.5 stays 0.5, while 0.1 becomes 0.028.
            float solidity = Mathf.SmoothStep(0f, 1f, m_Progress);

            // Only the default bridge mode restores its original materials once fully
            // solid; inverted mode always renders through the spectral materials.
            bool solidAppearance = solidity >= 0.99f && !m_WasWarningDissolve && !m_InvertSolidity;
            // Passing 1 when solid hides the outlines entirely. Otherwise they fade as solidity
            // rises.
            UpdateGhostOutlines(solidAppearance ? 1f : solidity);

            if (solidAppearance)
            {
                if (!m_ShowingOriginals || forceReapply)
                {
                    for (int i = 0; i < m_Slots.Length; i++)
                    {
                        var slot = m_Slots[i];
                        slot.Renderer.sharedMaterials = slot.Originals;
                        slot.Renderer.shadowCastingMode = slot.OriginalShadowMode;
                        slot.Renderer.gameObject.layer = slot.OriginalLayer;
                    }
                    m_ShowingOriginals = true;
                }
                return;
            }

            // Example at solidity 0.5: a bridge gets alpha Lerp(0.22, 1, 0.5) = 0.61 and emission
            // 0.30. An inverted door gets alpha 0.5 and emission 0.415.
            float targetSolidAlpha = m_InvertSolidity ? 0.88f : 1.0f;
            float alpha = Mathf.Lerp(m_InvertSolidity ? 0.12f : m_GhostAlpha, targetSolidAlpha, solidity);
            float emission = m_InvertSolidity
                ? Mathf.Lerp(0.18f, 0.65f, solidity)
                : Mathf.Lerp(m_GhostEmissionIntensity, m_SolidEmissionIntensity, solidity);

            if (m_WasWarningDissolve)
            {
                // `pulseT` swings between 0 and 1 at `m_DissolveWarningPulseHz`, and replaces the
                // progress-based alpha and emission for the whole warning.
                float pulseT = 0.5f + 0.5f * Mathf.Sin(Time.time * m_DissolveWarningPulseHz * Mathf.PI * 2.0f);
                alpha = Mathf.Lerp(0.45f, 0.92f, pulseT);
                emission = Mathf.Lerp(0.35f, 1.15f, pulseT);
            }

            // With the default target (1, 0.48, 0.08) at solidity 0, the tint is (1, 0.662,
            // 0.402): the target pulled 35% toward white. It reaches pure white at solidity 1.
            Color ghostTint = Color.Lerp(
                Color.Lerp(m_TargetColor, Color.white, 0.35f),
                Color.white,
                solidity);
            ghostTint.a = alpha;

            Color emissionColor = m_TargetColor * emission;

            for (int i = 0; i < m_Slots.Length; i++)
            {
                var slot = m_Slots[i];

                // Material, shadow and layer swaps happen only on entering the ghost look or when
                // forced; colours below are rewritten on every call.
                if (m_ShowingOriginals || forceReapply)
                {
                    slot.Renderer.sharedMaterials = slot.Spectral;
                    slot.Renderer.shadowCastingMode = ShadowCastingMode.Off;
                    slot.Renderer.gameObject.layer = m_GhostLayer;
                }

                foreach (var mat in slot.Spectral)
                {
                    if (mat == null)
                        continue;

                    if (mat.HasProperty(PropBaseColor)) mat.SetColor(PropBaseColor, ghostTint);
                    if (mat.HasProperty(PropColor))     mat.SetColor(PropColor,     ghostTint);
                    if (mat.HasProperty(PropEmissionColor)) mat.SetColor(PropEmissionColor, emissionColor);
                }
            }

            m_ShowingOriginals = false;
        }

        /// <summary>
        /// Configures a URP material for standard alpha blending with no depth writes, and caps
        /// smoothness at 0.2. It also disables the depth-only and shadow-caster passes, so the
        /// ghost stays out of depth prepasses and shadow maps.
        /// </summary>
        private static void SetUrpTransparent(Material mat)
        {
            if (mat.HasProperty(PropSurface)) mat.SetFloat(PropSurface, 1.0f);
            if (mat.HasProperty(PropSrcBlend)) mat.SetFloat(PropSrcBlend, (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
            if (mat.HasProperty(PropDstBlend)) mat.SetFloat(PropDstBlend, (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            if (mat.HasProperty(PropSrcBlendAlpha)) mat.SetFloat(PropSrcBlendAlpha, (float)UnityEngine.Rendering.BlendMode.One);
            if (mat.HasProperty(PropDstBlendAlpha)) mat.SetFloat(PropDstBlendAlpha, (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            if (mat.HasProperty(PropZWrite)) mat.SetFloat(PropZWrite, 0f);
            if (mat.HasProperty("_BlendModePreserveSpecular")) mat.SetFloat("_BlendModePreserveSpecular", 0f);
            if (mat.HasProperty("_Smoothness"))
            {
                float smoothness = Mathf.Min(mat.GetFloat("_Smoothness"), 0.2f);
                mat.SetFloat("_Smoothness", smoothness);
            }

            mat.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            mat.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");

            mat.SetOverrideTag("RenderType", "Transparent");
            mat.SetShaderPassEnabled("DepthOnly", false);
            mat.SetShaderPassEnabled("ShadowCaster", false);
            mat.renderQueue = (int)RenderQueue.Transparent;
        }

        // One thin unlit LineRenderer quad per renderer slot, framing the mesh
        // bounds' largest face. Lines draw on TransparentFX and fade out as the
        // geometry solidifies via UpdateGhostOutlines().
        private void EnsureGhostOutlines()
        {
            if (!m_GhostOutline || m_Outlines != null || m_Slots == null || m_Slots.Length == 0)
                return;

            // Missing this shader silently skips outlines, and `m_Outlines` then stays null, so
            // `UpdateGhostOutlines` does nothing.
            Shader outlineShader = Shader.Find("Universal Render Pipeline/Particles/Unlit");
            if (outlineShader == null)
                return;

            m_OutlineMaterial = new Material(outlineShader) { name = name + "_GhostOutline" };
            NocturneFx.MakeAdditive(m_OutlineMaterial);

            var outlines = new List<LineRenderer>();
            foreach (var slot in m_Slots)
            {
                var meshFilter = slot.Renderer != null ? slot.Renderer.GetComponent<MeshFilter>() : null;
                if (meshFilter == null || meshFilter.sharedMesh == null)
                    continue;

                Bounds b = meshFilter.sharedMesh.bounds;
                Vector3 ext = b.extents;
                // The thinnest axis is taken as the face normal. For extents (2, 0.1, 1) the axis
                // is y, and the frame spans z and x across the largest face.
                int axis;
                if (ext.x <= ext.y && ext.x <= ext.z) axis = 0;
                else if (ext.y <= ext.z)               axis = 1;
                else                                   axis = 2;

                int axU = (axis + 1) % 3;
                int axV = (axis + 2) % 3;

                // Corners sit on the positive face of that axis, pushed 0.01 outward; `su` and
                // `sv` of ±1 select the four corners in the mesh's local space.
                Vector3 Corner(float su, float sv)
                {
                    Vector3 p = b.center;
                    p[axis] += ext[axis] + 0.01f;
                    p[axU] += su * ext[axU];
                    p[axV] += sv * ext[axV];
                    return p;
                }

                var go = new GameObject("GhostOutline_VFX") { layer = GhostVfxLayer };
                // Parenting without keeping world position, combined with local-space line points,
                // keeps the frame locked to the renderer as it moves.
                go.transform.SetParent(slot.Renderer.transform, false);

                var lr = go.AddComponent<LineRenderer>();
                lr.useWorldSpace = false;
                lr.loop = true;
                lr.positionCount = 4;
                lr.SetPositions(new[] { Corner(-1f, -1f), Corner(1f, -1f), Corner(1f, 1f), Corner(-1f, 1f) });
                lr.widthMultiplier = m_GhostOutlineWidth;
                lr.numCornerVertices = 2;
                lr.sharedMaterial = m_OutlineMaterial;
                lr.shadowCastingMode = ShadowCastingMode.Off;
                lr.receiveShadows = false;
                lr.renderingLayerMask = GhostRenderingLayerMask;
                outlines.Add(lr);
            }

            m_Outlines = outlines.ToArray();
        }

        /// <summary>
        /// Outline alpha is 1 minus solidity and the lines are disabled below 0.02, so at full
        /// solidity they cost nothing. The tint is the target colour lightly whitened and boosted
        /// by 1.4.
        /// </summary>
        private void UpdateGhostOutlines(float solidity)
        {
            if (m_Outlines == null)
                return;

            float alpha = 1f - Mathf.Clamp01(solidity);
            bool visible = alpha > 0.02f;
            Color tint = Color.Lerp(m_TargetColor, Color.white, 0.2f) * 1.4f;
            tint.a = alpha;

            for (int i = 0; i < m_Outlines.Length; i++)
            {
                var lr = m_Outlines[i];
                if (lr == null)
                    continue;

                lr.enabled = visible;
                if (!visible)
                    continue;

                lr.startColor = tint;
                lr.endColor = tint;
            }
        }
    }
}
