/*
 * Drives the on-screen HUD each frame by reading puzzle state from a director, a graft controller,
 * a torch rig and several light sensors and gates, then pushing text, colours and alphas into
 * Unity UI and TextMeshPro elements. OnEnable creates a field-guide toggle action, subscribes
 * ApplyStage to stage changes and does one forced refresh. Update then re-runs the sensor meter,
 * prism tracker, control hints and reticle, and eases the banner and guide alphas. The meter
 * chooses one active sensor and gate by a fixed priority among the puzzle phases. Status text and
 * control hints are rebuilt only when a compact state key changes, so unchanged frames reuse the
 * last string.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using TMPro;

namespace Game
{
    /// <summary>
    /// Aura Glass HUD for the Courtyard of the Smeared Reflection.
    /// Features a glowing objective strip, a live SCGI spectral meter, prism tracker,
    /// animated field guide, and a completion banner.
    /// </summary>
    [DisallowMultipleComponent]
    public class PhotonicPuzzleHud : MonoBehaviour
    {
        /// <summary>
        /// Scene objects the HUD reads from; m_Sensor is the fallback meter source when no specific
        /// phase below applies.
        /// </summary>
        [Header("Data Sources")]
        [SerializeField] private PhotonicPuzzleDirector m_Director = default;
        [SerializeField] private PhotonicSurfaceSensor m_Sensor = default;
        [SerializeField] private ArchitecturalGraftController m_GraftController = default;
        [SerializeField] private PhotonicTorchRig m_TorchRig = default;

        /// <summary>
        /// Sensor and gate pairs for each later puzzle phase. A phase can only drive the meter when
        /// both its sensor and its gate are assigned.
        /// </summary>
        [SerializeField] private PhotonicSurfaceSensor m_MagentaSensor = default;
        [SerializeField] private SpectralGeometry m_MagentaBridge = default;
        [SerializeField] private PhotonicSurfaceSensor m_NocturneSensor = default;
        [SerializeField] private SpectralGeometry m_NocturneDoor = default;
        [SerializeField] private PhotonicSurfaceSensor m_EclipseSensor = default;
        [SerializeField] private SpectralGeometry m_EclipseDoor = default;
        [SerializeField] private GraftedOpticPanel m_EclipseOccluder = default;
        [SerializeField] private PhotonicSurfaceSensor m_SynthesisSensor = default;
        [SerializeField] private SpectralGeometry m_SynthesisDoor = default;
        [SerializeField] private GraftedOpticPanel m_SynthesisBaffle = default;

        /// <summary>
        /// Objective card elements; the accent strip and header colour follow the stage through
        /// AccentForStage.
        /// </summary>
        [Header("Objective Card (Top-Left)")]
        [SerializeField] private CanvasGroup m_RootGroup = default;
        [SerializeField] private Image m_ObjectiveAccentStrip = default;
        [SerializeField] private TMP_Text m_StageHeaderText = default;
        [SerializeField] private TMP_Text m_ObjectiveBodyText = default;

        /// <summary>
        /// Meter elements: a live swatch, a target swatch, a fill bar sized through its anchorMax
        /// and a status line.
        /// </summary>
        [Header("SCGI Spectrum Meter (Top-Right)")]
        [SerializeField] private TMP_Text m_SensorHeaderText = default;
        [SerializeField] private Image m_LiveSwatchImage = default;
        [SerializeField] private Image m_TargetSwatchImage = default;
        [SerializeField] private RectTransform m_MeterFillRect = default;
        [SerializeField] private Image m_MeterFillImage = default;
        [SerializeField] private TMP_Text m_SensorStatusText = default;

        /// <summary>
        /// m_PrismPipImages is matched by index to the director's PrismRelics array; extra entries
        /// on either side are ignored.
        /// </summary>
        [Header("Prisms & Controls & Banner")]
        [SerializeField] private TMP_Text m_PrismTrackerText = default;
        [SerializeField] private Image[] m_PrismPipImages = default;
        [SerializeField] private TMP_Text m_ControlsHintText = default;
        [SerializeField] private CanvasGroup m_CompletionBannerGroup = default;
        [SerializeField] private TMP_Text m_CompletionBannerTitle = default;
        [SerializeField] private TMP_Text m_CompletionSubtext = default;

        /// <summary>
        /// Every reticle image gets the same tint, and the tag group is shown only when
        /// RefreshReticle produces non-empty text.
        /// </summary>
        [Header("Center Reticle & Field Guide")]
        [SerializeField] private Image[] m_ReticleGraphics = default;
        [SerializeField] private CanvasGroup m_ReticleTagGroup = default;
        [SerializeField] private TMP_Text m_ReticleTagText = default;
        [SerializeField] private CanvasGroup m_FieldGuideGroup = default;

        /// <summary>
        /// Public accessors let these references be wired from code as well as from the inspector;
        /// they only swap the stored reference.
        /// </summary>
        public PhotonicPuzzleDirector Director { get => m_Director; set => m_Director = value; }
        public PhotonicSurfaceSensor Sensor { get => m_Sensor; set => m_Sensor = value; }
        public ArchitecturalGraftController GraftController { get => m_GraftController; set => m_GraftController = value; }
        public PhotonicSurfaceSensor MagentaSensor { get => m_MagentaSensor; set => m_MagentaSensor = value; }
        public SpectralGeometry MagentaBridge { get => m_MagentaBridge; set => m_MagentaBridge = value; }
        public PhotonicTorchRig TorchRig { get => m_TorchRig; set => m_TorchRig = value; }
        public PhotonicSurfaceSensor NocturneSensor { get => m_NocturneSensor; set => m_NocturneSensor = value; }
        public SpectralGeometry NocturneDoor { get => m_NocturneDoor; set => m_NocturneDoor = value; }
        public PhotonicSurfaceSensor EclipseSensor { get => m_EclipseSensor; set => m_EclipseSensor = value; }
        public SpectralGeometry EclipseDoor { get => m_EclipseDoor; set => m_EclipseDoor = value; }
        public GraftedOpticPanel EclipseOccluder { get => m_EclipseOccluder; set => m_EclipseOccluder = value; }
        public PhotonicSurfaceSensor SynthesisSensor { get => m_SynthesisSensor; set => m_SynthesisSensor = value; }
        public SpectralGeometry SynthesisDoor { get => m_SynthesisDoor; set => m_SynthesisDoor = value; }
        public GraftedOpticPanel SynthesisBaffle { get => m_SynthesisBaffle; set => m_SynthesisBaffle = value; }

        /// <summary>
        /// Shared HUD palette; the alpha values below 1 on the panel tokens are kept wherever they
        /// are used without an alpha override.
        /// </summary>
        public static readonly Color TokenPanelBg = new Color(0.06f, 0.08f, 0.11f, 0.92f);
        public static readonly Color TokenPanelSubtle = new Color(0.14f, 0.17f, 0.22f, 0.96f);
        public static readonly Color TokenBorderBrass = new Color(0.85f, 0.73f, 0.50f, 0.52f);
        public static readonly Color TokenTextPrimary = new Color(0.97f, 0.95f, 0.91f, 1.0f);
        public static readonly Color TokenTextSecondary = new Color(0.80f, 0.78f, 0.73f, 1.0f);
        public static readonly Color TokenAmber = new Color(1.0f, 0.58f, 0.16f, 1.0f);
        public static readonly Color TokenCyan = new Color(0.18f, 0.88f, 1.0f, 1.0f);
        public static readonly Color TokenMagenta = new Color(0.96f, 0.24f, 0.76f, 1.0f);
        public static readonly Color TokenSuccess = new Color(0.38f, 0.90f, 0.60f, 1.0f);
        public static readonly Color TokenWarning = new Color(1.0f, 0.44f, 0.34f, 1.0f);

        /// <summary>
        /// Last hash of the hint inputs. RefreshInputHint compares against it to skip rebuilding,
        /// and OnEnable forces a rebuild regardless of its value.
        /// </summary>
        private int m_CachedHintStateHash = -2147483648;

        /// <summary>
        /// Sticky device choice: it only flips when a gamepad, keyboard or mouse reports input in a
        /// frame.
        /// </summary>
        private bool m_UsingGamepad = false;
        /// <summary>
        /// Current faded alphas, stepped toward their targets each frame rather than snapped.
        /// </summary>
        private float m_BannerAlpha = 0f;
        private float m_GuideAlpha = 0f;
        private bool m_ShowFieldGuide = false;
        private UnityEngine.InputSystem.InputAction m_ToggleGuideAction;

        /// <summary>
        /// Writing this has the same effect as the toggle action: UpdateFieldGuide fades toward the
        /// new target.
        /// </summary>
        public bool ShowFieldGuide { get => m_ShowFieldGuide; set => m_ShowFieldGuide = value; }

        private void OnEnable()
        {
            // A new action is built on every enable, and OnDisable disposes it, so the two calls
            // must stay paired.
            m_ToggleGuideAction = new UnityEngine.InputSystem.InputAction(
                "ToggleFieldGuide", UnityEngine.InputSystem.InputActionType.Button);
            m_ToggleGuideAction.AddBinding("<Keyboard>/tab");
            m_ToggleGuideAction.AddBinding("<Gamepad>/start");
            m_ToggleGuideAction.performed += OnToggleGuidePerformed;
            m_ToggleGuideAction.Enable();

            // Subscribing and then applying the current stage right away fills the objective card
            // even if no stage change fires later.
            if (m_Director != null)
            {
                m_Director.OnStageChanged.AddListener(ApplyStage);
                ApplyStage(m_Director.CurrentStage);
            }
            // Forced so the hint text is written on enable even when the hashed state matches the
            // cached value.
            RefreshInputHint(true);
            RefreshSensorMeter();
            RefreshPrismTracker();
            RefreshReticle();
        }

        private void OnDisable()
        {
            // Unsubscribing before Dispose means no callback reaches this component after it is
            // disabled.
            if (m_ToggleGuideAction != null)
            {
                m_ToggleGuideAction.performed -= OnToggleGuidePerformed;
                m_ToggleGuideAction.Disable();
                m_ToggleGuideAction.Dispose();
                m_ToggleGuideAction = null;
            }

            if (m_Director != null)
            {
                m_Director.OnStageChanged.RemoveListener(ApplyStage);
            }
        }

        /// <summary>
        /// Only flips the flag; the visible fade happens later in UpdateFieldGuide.
        /// </summary>
        private void OnToggleGuidePerformed(UnityEngine.InputSystem.InputAction.CallbackContext ctx)
        {
            m_ShowFieldGuide = !m_ShowFieldGuide;
        }

        private void Update()
        {
            // Only the alpha changes when the director hides the HUD; every refresh below still
            // runs while hidden.
            if (m_RootGroup != null && m_Director != null)
                m_RootGroup.alpha = m_Director.ShowHud ? 1f : 0f;

            RefreshInputHint(false);
            RefreshSensorMeter();
            RefreshPrismTracker();
            RefreshReticle();
            UpdateCompletionBanner();
            UpdateFieldGuide();
        }

        /// <summary>
        /// Runs on every OnStageChanged event and once from OnEnable; it writes the objective card
        /// and, for the Complete stage, the banner text.
        /// </summary>
        public void ApplyStage(PhotonicPuzzleDirector.Stage stage)
        {
            if (m_StageHeaderText != null)
                m_StageHeaderText.text = PhotonicPuzzleDirector.GetStageHeader(stage);

            if (m_ObjectiveBodyText != null && m_Director != null)
                m_ObjectiveBodyText.text = m_Director.GetObjectiveText(stage);

            Color accent = AccentForStage(stage);
            if (m_ObjectiveAccentStrip != null) m_ObjectiveAccentStrip.color = accent;
            // Blends the header 35% toward primary text so it reads as a tint of the accent, not
            // the raw accent.
            if (m_StageHeaderText != null) m_StageHeaderText.color = Color.Lerp(accent, TokenTextPrimary, 0.35f);

            // Banner text is built once per stage change, not per frame; the "Select"/"R" prompt
            // reflects the device in use at that moment.
            if (stage == PhotonicPuzzleDirector.Stage.Complete && m_Director != null)
            {
                if (m_CompletionBannerTitle != null)
                    m_CompletionBannerTitle.text = m_Director.HasAllPrisms ? "GRAND OPTICS SANCTUARY" : "COURTYARD RESTORED";
                if (m_CompletionSubtext != null)
                {
                    // The prism part is left out when the level has no prisms, e.g. "Restored in
                    // 42.3s · Press R to replay" instead of including "Prisms 3/5".
                    string prismSummary = m_Director.TotalPrismCount > 0
                        ? $"   ·   Prisms {m_Director.CollectedPrismCount}/{m_Director.TotalPrismCount}" : string.Empty;
                    m_CompletionSubtext.text = $"Restored in {m_Director.CompleteTimeSeconds:F1}s{prismSummary}" +
                        $"   ·   Press {(m_UsingGamepad ? "Select" : "R")} to replay";
                }
            }
        }

        /// <summary>
        /// Chooses which sensor and gate the meter tracks, then maps that sensor's colour and
        /// luminance onto a swatch, a fill bar and a status line relative to the gate's threshold.
        /// </summary>
        public void RefreshSensorMeter()
        {
            GraftedOpticPanel aimedPanel = m_GraftController != null ? m_GraftController.AimedPanel : null;
            // Priority runs synthesis, then eclipse, then nocturne, then magenta, then the default
            // sensor; each later phase requires all earlier ones to be false. A phase stays
            // selected once its gate is unlocked.
            bool synthesisPhase =
                m_SynthesisSensor != null && m_SynthesisDoor != null
                && ((m_SynthesisBaffle != null && aimedPanel == m_SynthesisBaffle) || m_SynthesisDoor.IsGateUnlocked);
            // Eclipse becomes active when the occluder is aimed at or phase-cloaked, or the
            // eclipse door is already open.
            bool eclipsePhase = !synthesisPhase
                && m_EclipseSensor != null && m_EclipseDoor != null
                && ((m_EclipseOccluder != null && (aimedPanel == m_EclipseOccluder
                   || m_EclipseOccluder.IsPhaseCloaked)) || m_EclipseDoor.IsGateUnlocked);
            // Nocturne becomes active while the torch is on or after its door opens.
            bool nocturnePhase = !synthesisPhase && !eclipsePhase
                && m_NocturneSensor != null && m_NocturneDoor != null
                && ((m_TorchRig != null && m_TorchRig.IsTorchOn) || m_NocturneDoor.IsGateUnlocked);
            // Magenta becomes active in graft mode, while any panel is aimed at, or once the
            // bridge is open.
            bool magentaPhase = !synthesisPhase && !eclipsePhase && !nocturnePhase
                && m_MagentaSensor != null && m_MagentaBridge != null
                && ((m_GraftController != null && (m_GraftController.IsGraftModeActive || aimedPanel != null))
                   || m_MagentaBridge.IsGateUnlocked);

            PhotonicSurfaceSensor activeSensor = synthesisPhase ? m_SynthesisSensor :
                eclipsePhase ? m_EclipseSensor : nocturnePhase ? m_NocturneSensor :
                magentaPhase ? m_MagentaSensor : m_Sensor;
            // In the default case the target gate comes from the director instead of a serialized
            // field, and it can be null.
            SpectralGeometry activeTargetBridge = synthesisPhase ? m_SynthesisDoor :
                eclipsePhase ? m_EclipseDoor : nocturnePhase ? m_NocturneDoor :
                magentaPhase ? m_MagentaBridge : (m_Director != null ? m_Director.ActiveTargetBridge : null);

            if (m_SensorHeaderText != null)
            {
                m_SensorHeaderText.text = synthesisPhase ? "SAPPHIRE SYNTHESIS  |  16x16"
                    : eclipsePhase ? "ECLIPSE ARCH PROBE  |  16x16"
                    : nocturnePhase ? "NOCTURNE VAULT PROBE  |  16x16"
                    : magentaPhase ? "ALCOVE GRAFT PROBE  |  16x16" : "SCGI BOUNCE PROBE  |  16x16";
            }

            // Amber and a 0.01 threshold stand in when there is no target gate; the 0.001 floor
            // keeps the divisions below away from zero.
            Color targetHue = activeTargetBridge != null ? activeTargetBridge.TargetColor : TokenAmber;
            float bridgeThreshold = activeTargetBridge != null
                ? Mathf.Max(0.001f, activeTargetBridge.LuminanceThreshold) : 0.01f;

            if (m_TargetSwatchImage != null)
            {
                Color opaqueTarget = targetHue;
                opaqueTarget.a = 1f;
                m_TargetSwatchImage.color = opaqueTarget;
            }

            // Until the sensor is warmed up, the meter shows an empty dark bar and the warming
            // message and returns early, leaving the target swatch already set.
            if (activeSensor == null || !activeSensor.IsWarmedUp)
            {
                SetMeterVisuals(new Color(0.15f, 0.16f, 0.19f, 1f), 0f, TokenTextSecondary, "WARMING SCGI CACHE...");
                return;
            }

            Color liveColor = activeSensor.CurrentColor;
            float liveLuminance = activeSensor.CurrentLuminance;

            // Dividing by the brightest channel keeps the hue but removes brightness, e.g. (0.2,
            // 0.1, 0.05) becomes (1, 0.5, 0.25). Alpha is forced back to 1 afterwards.
            float peakChannel = Mathf.Max(liveColor.r, Mathf.Max(liveColor.g, liveColor.b));
            Color normalizedHue = peakChannel > 0.0001f ? liveColor / peakChannel : Color.clear;
            // The swatch reaches the full hue at 1.25× threshold: with threshold 0.2 and luminance
            // 0.15 it sits 0.6 of the way from dark grey to the hue.
            Color swatchColor = peakChannel > 0.0001f
                ? Color.Lerp(new Color(0.14f, 0.15f, 0.18f, 1f), normalizedHue, Mathf.Clamp01(liveLuminance / (bridgeThreshold * 1.25f)))
                : new Color(0.14f, 0.15f, 0.18f, 1f);
            swatchColor.a = 1f;

            // The bar is full at 1.5× threshold: threshold 0.2 fills at 0.3, and luminance 0.15
            // gives half a bar.
            float fill01 = Mathf.Clamp01(liveLuminance / (bridgeThreshold * 1.5f));

            bool achromatic = activeSensor.IsAchromaticHighlight;
            bool warningState = activeTargetBridge != null && activeTargetBridge.IsWarningDissolve;
            bool opener = activeTargetBridge != null && activeTargetBridge.IsGateUnlocked;

            Color barColor;
            string statusString;
            // Branch order is the precedence: direct white beats a dissolving gate, which beats an
            // open gate, which beats the plain reading.
            if (achromatic)
            {
                barColor = TokenWarning;
                swatchColor = new Color(0.92f, 0.92f, 0.94f, 1.0f);
                statusString = "DIRECT WHITE  ·  BOUNCE IT!";
            }
            else if (warningState)
            {
                barColor = TokenWarning;
                statusString = "SIGNAL LOST  ·  CLOSING";
            }
            else if (opener)
            {
                barColor = targetHue;
                barColor.a = 1f;
                bool solidDoor = activeTargetBridge != null && activeTargetBridge.InvertSolidity;
                // Kinds 1 and 2 mark the open-gate wording and kind 3 the plain reading, so
                // switching wording changes the key even at the same luminance. The string is only
                // rebuilt when the key differs; otherwise the cached m_StatusText is reused.
                statusString = StatusChanged(solidDoor ? 1 : 2, liveLuminance, 0f)
                    ? m_StatusText = $"{(solidDoor ? "VAULT OPEN" : "BRIDGE SOLID")}  ·  ΔL {liveLuminance:F3}"
                    : m_StatusText;
            }
            else
            {
                // The bar shifts from grey toward the target hue as fill grows, so a half-full bar
                // is a half blend.
                barColor = Color.Lerp(TokenTextSecondary, targetHue, fill01);
                barColor.a = 1f;
                statusString = StatusChanged(3, liveLuminance, bridgeThreshold)
                    ? m_StatusText = $"SCGI ΔL {liveLuminance:F3} / {bridgeThreshold:F3}"
                    : m_StatusText;
            }

            SetMeterVisuals(swatchColor, fill01, barColor, statusString);
        }

        public void RefreshPrismTracker()
        {
            // Without a director there is nothing to count, so both the text and the pips are left
            // as they are.
            if (m_Director == null) return;
            int total = m_Director.TotalPrismCount;
            int collected = m_Director.CollectedPrismCount;

            // With zero prisms the tracker text is left as it is, although pips may still be
            // tinted.
            if (m_PrismTrackerText != null && total > 0)
            {
                m_PrismTrackerText.text = collected >= total
                    ? $"PRISMS  {collected}/{total}  |  CROWN LIT"
                    : $"CHROMATIC PRISMS   {collected} / {total}";

                m_PrismTrackerText.color = collected >= total ? TokenSuccess : TokenTextPrimary;
            }

            PhotonicPrismRelic[] prisms = m_Director.PrismRelics;
            if (m_PrismPipImages != null && prisms != null)
            {
                // Only indices present in both arrays are touched; null entries on either side are
                // skipped, not treated as errors.
                int count = Mathf.Min(m_PrismPipImages.Length, prisms.Length);
                for (int i = 0; i < count; i++)
                {
                    if (m_PrismPipImages[i] == null || prisms[i] == null) continue;
                    
                    Color pipColor = prisms[i].PrismColor;
                    pipColor.a = 1f;
                    // An uncollected prism shows as a dim pip, 22% of the way from the subtle
                    // panel colour to its own colour.
                    m_PrismPipImages[i].color = prisms[i].IsCollected ? pipColor : Color.Lerp(TokenPanelSubtle, pipColor, 0.22f);
                }
            }
        }

        /// <summary>
        /// Key and text of the last built status string; the key starts at a value that marks
        /// nothing built yet.
        /// </summary>
        private long m_StatusKey = long.MinValue;
        private string m_StatusText = string.Empty;

        /// <summary>
        /// Packs the status kind, luminance and threshold, each rounded to thousandths, into one
        /// long. Equal keys mean the F3-formatted text would match, e.g. luminance 0.1234 and
        /// 0.1231 both round to 123. It returns true and stores the key only when the key differs.
        /// </summary>
        private bool StatusChanged(int kind, float lum, float threshold)
        {
            long key = ((long)kind << 48)
                     ^ ((long)Mathf.RoundToInt(lum * 1000f) << 24)
                     ^ Mathf.RoundToInt(threshold * 1000f);
            if (key == m_StatusKey) return false;
            m_StatusKey = key;
            return true;
        }

        /// <summary>
        /// The fill is drawn by moving the rect's right anchor to fill01 of its parent's width.
        /// Status text is assigned only when it differs, so TextMeshPro does not rebuild its mesh
        /// every frame.
        /// </summary>
        private void SetMeterVisuals(Color swatch, float fill01, Color barColor, string status)
        {
            if (m_LiveSwatchImage != null) m_LiveSwatchImage.color = swatch;
            if (m_MeterFillRect != null) m_MeterFillRect.anchorMax = new Vector2(Mathf.Clamp01(fill01), 1f);
            if (m_MeterFillImage != null) m_MeterFillImage.color = barColor;
            if (m_SensorStatusText != null && m_SensorStatusText.text != status) m_SensorStatusText.text = status;
        }

        /// <summary>Edge-triggered device glyphs: writes each label only when its state changes.</summary>
        private void RefreshInputHint(bool force)
        {
            // When a gamepad and a keyboard or mouse both report input in the same frame, the
            // gamepad wins. With no input the previous choice stands.
            bool usingGamepad = m_UsingGamepad;
            if (UnityEngine.InputSystem.Gamepad.current != null
                && UnityEngine.InputSystem.Gamepad.current.wasUpdatedThisFrame)
                usingGamepad = true;
            else if ((UnityEngine.InputSystem.Keyboard.current != null
                      && UnityEngine.InputSystem.Keyboard.current.wasUpdatedThisFrame)
                     || (UnityEngine.InputSystem.Mouse.current != null
                         && UnityEngine.InputSystem.Mouse.current.wasUpdatedThisFrame))
                usingGamepad = false;

            bool graftMode = m_GraftController != null && m_GraftController.IsGraftModeActive;
            bool aimedAtPanel = m_GraftController != null && m_GraftController.AimedPanel != null;
            string pigmentName = m_GraftController != null ? m_GraftController.ActivePigmentName : string.Empty;
            bool phaseCloaked = m_GraftController != null && m_GraftController.ActivePhaseCloaked;
            bool torchOn = m_TorchRig != null && m_TorchRig.IsTorchOn;

            // Any change in device, graft mode, aim, pigment name, cloak state or torch state
            // gives a new hash and a rebuilt hint string.
            int stateHash = System.HashCode.Combine(
                usingGamepad, graftMode, aimedAtPanel, pigmentName, phaseCloaked, torchOn);
            if (!force && stateHash == m_CachedHintStateHash) return;
            // State is cached before the null check on the text, so a missing label does not cause
            // a rebuild on every frame.
            m_UsingGamepad = usingGamepad;
            m_CachedHintStateHash = stateHash;

            if (m_ControlsHintText == null) return;

            string torchHex = torchOn ? "#4AE89A" : "#38D6FF"; // Spectral Green when ON, Cyan when OFF
            string torchText = torchOn ? "Torch: ON" : "Torch";

            // Graft controls replace the default hints while graft mode is on or a panel is under
            // the aim, even outside graft mode.
            if (graftMode || aimedAtPanel)
            {
                string cloakState = phaseCloaked ? "NoSCGI Cloak" : "GI Solid";
                if (m_UsingGamepad)
                {
                    m_ControlsHintText.text =
                        "<color=#F562C8><b>[Up]</b></color> Graft" + "  ·  " +
                        "<color=#FFAE42><b>[RT]</b></color> Place" + "  ·  " +
                        "<color=#FFAE42><b>[Right]</b></color> " + pigmentName + "  ·  " +
                        "<color=#FFAE42><b>[Y]</b></color> " + cloakState + "  ·  " +
                        $"<color={torchHex}><b>[Down]</b></color> {torchText}";
                    return;
                }
                // On mouse and keyboard, the Place hint only appears while graft mode is on; when
                // only aiming at a panel it shows just the Graft key.
                string mouseLead = graftMode
                    ? "<color=#F562C8><b>[G]</b></color> Graft: ON" + "  ·  " +
                      "<color=#FFAE42><b>[LMB]</b></color> Place" + "  ·  "
                    : "<color=#F562C8><b>[G]</b></color> Graft" + "  ·  ";
                m_ControlsHintText.text = mouseLead +
                    "<color=#FFAE42><b>[Q]</b></color> " + pigmentName + "  ·  " +
                    "<color=#FFAE42><b>[T/Scroll]</b></color> Angle" + "  ·  " +
                    "<color=#FFAE42><b>[F]</b></color> " + cloakState + "  ·  " +
                    $"<color={torchHex}><b>[L]</b></color> {torchText}";
                return;
            }
            m_ControlsHintText.text = m_UsingGamepad
                ? "<color=#FFAE42><b>[West]</b></color> Interact" + "  ·  " +
                  "<color=#F562C8><b>[D-Up]</b></color> Graft" + "  ·  " +
                  $"<color={torchHex}><b>[D-Down]</b></color> {torchText}" + "  ·  " +
                  "<color=#FFAE42><b>[Start]</b></color> Guide"
                : "<color=#FFAE42><b>[E]</b></color> Interact" + "  ·  " +
                  "<color=#F562C8><b>[G]</b></color> Graft" + "  ·  " +
                  $"<color={torchHex}><b>[L]</b></color> {torchText}" + "  ·  " +
                  "<color=#FFAE42><b>[Tab]</b></color> Guide" + "  ·  " +
                  "<color=#FFAE42><b>[R]</b></color> Reset";
        }

        /// <summary>
        /// Tints every reticle image and sets the tag text from what the player aims at. An aimed
        /// panel takes precedence over the graft-mode preview.
        /// </summary>
        public void RefreshReticle()
        {
            GraftedOpticPanel aimedPanel = m_GraftController != null ? m_GraftController.AimedPanel : null;
            bool graftModeActive = m_GraftController != null && m_GraftController.IsGraftModeActive;
            // The preview pose is read only in graft mode, which also guarantees the controller is
            // not null on that path.
            bool hasValidPreview = graftModeActive && m_GraftController.HasValidPreviewPose;

            Color neutralColor = new Color(0.92f, 0.88f, 0.78f, 0.62f);
            string tagText = null;

            if (aimedPanel != null)
            {
                // aimedPanel is non-null only when m_GraftController exists, so the controller
                // calls in this block are reached only with a controller present.
                bool isLocked = aimedPanel.LockPigmentAndAngle;
                string customModeName = !string.IsNullOrEmpty(aimedPanel.CustomDisplayName)
                    ? aimedPanel.CustomDisplayName
                    : m_GraftController.GetPigmentName(aimedPanel.PigmentIndex) + " Reflector";
                
                // Locked panels are tinted green when cloaked and amber when solid; unlocked
                // panels take the colour of their pigment.
                neutralColor = isLocked ? (aimedPanel.IsPhaseCloaked ? TokenSuccess : TokenAmber) : m_GraftController.GetPigmentColor(aimedPanel.PigmentIndex);
                neutralColor.a = 0.96f;
                
                if (isLocked)
                    tagText = (aimedPanel.IsPhaseCloaked ? customModeName + "  ·  NoSCGI Cloak (Light Passes Through!)" 
                                                         : customModeName + "  ·  GI Solid Occluder  —  Press [F] to Phase-Cloak");
                else
                    tagText = customModeName + "  ·  " + (aimedPanel.IsPhaseCloaked ? "NoSCGI Cloak" : "GI Solid") + "  ([Q] Hue · [T] Angle · [F] Phase)";
            }
            else if (graftModeActive)
            {
                // In graft mode without an aimed panel, magenta means the preview has a valid spot
                // and dim grey means it does not.
                neutralColor = hasValidPreview
                    ? TokenMagenta
                    : TokenTextSecondary;
                neutralColor.a = hasValidPreview ? 0.95f : 0.55f;
                tagText = hasValidPreview
                    ? "Place " + m_GraftController.ActivePigmentName + " Graft  ([LMB] Place · [Q] Hue)"
                    : "Aim at Courtyard Stone within 8.5m";
            }

            if (m_ReticleGraphics != null)
            {
                for (int i = 0; i < m_ReticleGraphics.Length; i++)
                    if (m_ReticleGraphics[i] != null)
                        m_ReticleGraphics[i].color = neutralColor;
            }

            if (m_ReticleTagGroup != null)
            {
                // tagText stays null with no aimed panel and graft mode off, which hides the tag
                // group but keeps its last text.
                bool show = !string.IsNullOrEmpty(tagText);
                m_ReticleTagGroup.alpha = show ? 1f : 0f;
                if (show && m_ReticleTagText != null)
                    m_ReticleTagText.text = tagText;
            }
        }

        private void UpdateFieldGuide()
        {
            // Moves the guide alpha at 6 units per second on unscaled time, so a full fade takes
            // about 0.17s and still runs while the game's time scale is zero.
            if (m_FieldGuideGroup == null) return;
            float targetAlpha = m_ShowFieldGuide ? 1f : 0f;
            if (!Mathf.Approximately(m_GuideAlpha, targetAlpha))
            {
                m_GuideAlpha = Mathf.MoveTowards(m_GuideAlpha, targetAlpha, 6f * Time.unscaledDeltaTime);
                m_FieldGuideGroup.alpha = m_GuideAlpha;
            }
        }

        private void UpdateCompletionBanner()
        {
            // The banner follows the director's current stage each frame, not the stage event, so
            // it also fades out if the stage leaves Complete.
            if (m_CompletionBannerGroup == null || m_Director == null) return;
            float targetAlpha = m_Director.CurrentStage == PhotonicPuzzleDirector.Stage.Complete ? 1f : 0f;
            if (!Mathf.Approximately(m_BannerAlpha, targetAlpha))
            {
                // At 4 units per second on scaled time, the banner takes 0.25s to appear and does
                // not move while the time scale is zero.
                m_BannerAlpha = Mathf.MoveTowards(m_BannerAlpha, targetAlpha, 4f * Time.deltaTime);
                m_CompletionBannerGroup.alpha = m_BannerAlpha;
            }
        }

        /// <summary>
        /// Stages not listed here, and any new ones, fall back to amber.
        /// </summary>
        private static Color AccentForStage(PhotonicPuzzleDirector.Stage stage)
        {
            switch (stage)
            {
                case PhotonicPuzzleDirector.Stage.OpenAmberBridge: return TokenAmber;
                case PhotonicPuzzleDirector.Stage.ShiftToCyan:
                case PhotonicPuzzleDirector.Stage.CrossCyanBridge: return TokenCyan;
                case PhotonicPuzzleDirector.Stage.Complete: return TokenSuccess;
                default: return TokenAmber;
            }
        }
    }
}
