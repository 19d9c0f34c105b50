/*
 * Lets the player place, recolour, rotate, make translucent and recall panels from a fixed pool.
 * Each frame a camera-forward raycast either picks an existing GraftedOpticPanel or works out a
 * placement pose, which a collider-less ghost copy of the prefab shows. Awake builds one opaque
 * and one cloaked material per pigment plus a preview material, hands the same arrays to every
 * panel, and fills the pool; placements then reuse inactive pool members in turn. Input actions
 * live from OnEnable to OnDisable, and every handler stands down while
 * PhotonicSessionMenu.IsOverlayActive is true.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Events;

namespace Game
{
    /// <summary>
    /// Owns the pooled panels, their shared material palettes, the preview ghost and the input
    /// actions. The attribute allows one per GameObject, so two instances can't both build pools
    /// and bind the same keys.
    /// </summary>
    [DisallowMultipleComponent]
    public class ArchitecturalGraftController : MonoBehaviour
    {
        [Header("Prefabs & Camera")]
        [Tooltip("Real Qualavo architectural/canvas prefab instantiated for pooled panels and holographic preview.")]
        [SerializeField] private GameObject m_PanelPrefab;
        [Tooltip("Optional pre-placed scene GraftedOpticPanel that players can tune directly and reset with R.")]
        [SerializeField] private GraftedOpticPanel m_SceneStarterPanel;
        /// <summary>
        /// These four values, not the scene transform, give the starter panel its pigment, yaw
        /// offset, tilt and cloak state at startup and again on every ResetGrafts; only its
        /// position and heading come from the scene.
        /// </summary>
        [SerializeField] private int m_StarterInitialPigment = 0;
        [SerializeField] private float m_StarterInitialYawOffset = -35f;
        [SerializeField] private float m_StarterInitialTilt = -20f;
        [SerializeField] private bool m_StarterInitialCloaked = false;
        [Tooltip("Additional pre-placed scene GraftedOpticPanels (e.g. Eclipse Occluder, Nocturne Baffle) bound to palettes and un-cloaked on R reset.")]
        [SerializeField] private GraftedOpticPanel[] m_AdditionalScenePanels;
        [Tooltip("Player aim camera; resolved from Camera.main when left unassigned.")]
        [SerializeField] private Camera m_AimCamera;

        [Header("Placement & Pooling")]
        [SerializeField, Range(1, 8)] private int m_PoolSize = 4;
        /// <summary>
        /// Length of the aim ray; surfaces and panels farther away are neither previewed nor
        /// targeted.
        /// </summary>
        [SerializeField, Min(1.5f)] private float m_MaxGraftDistance = 8.5f;
        /// <summary>
        /// Height above a floor-like hit at which a placed panel floats; wall hits use a fixed 0.18
        /// offset along the surface normal instead.
        /// </summary>
        [SerializeField, Min(0f)] private float m_SurfaceStandOff = 0.58f;
        /// <summary>
        /// Layers the aim ray tests; a panel's colliders must be on an included layer for it to be
        /// aimed at, since targeting uses the same ray.
        /// </summary>
        [SerializeField] private LayerMask m_GraftSurfaceMask = unchecked((int)0xFFFFFFD9);
        /// <summary>
        /// Degrees per rotate press; mouse-wheel rotation uses half this per frame of scrolling,
        /// 7.5 degrees at the default 15.
        /// </summary>
        [SerializeField] private float m_RotationStepDegrees = 15f;

        /// <summary>
        /// Entry i here and in m_PigmentNames describe the same pigment; the lengths may differ
        /// because every lookup clamps into its own array. BuildPalettes makes one material pair
        /// per colour and only runs when palettes are missing, so later edits here don't reach the
        /// materials.
        /// </summary>
        [Header("Pigment Albedo Palette (SCGI)")]
        [SerializeField]
        private Color[] m_PigmentColors = new Color[]
        {
            new Color(1.0f, 0.48f, 0.08f, 1.0f),
            new Color(0.08f, 0.82f, 1.0f, 1.0f),
            new Color(0.92f, 0.10f, 0.90f, 1.0f)
        };
        [SerializeField] private string[] m_PigmentNames = new string[] { "Amber", "Cyan", "Magenta" };

        [Header("Events")]
        [SerializeField] private UnityEvent m_OnPanelPlaced = new UnityEvent();
        [SerializeField] private UnityEvent<Color> m_OnPigmentChanged = new UnityEvent<Color>();
        [SerializeField] private UnityEvent<bool> m_OnPhaseChanged = new UnityEvent<bool>();

        /// <summary>
        /// Filled once by InitializePalettesAndPool; membership here decides which panels the
        /// recall input may deactivate.
        /// </summary>
        private readonly List<GraftedOpticPanel> m_Pool = new List<GraftedOpticPanel>();
        /// <summary>
        /// Index where the next placement scan starts, kept in [0, pool count) by modulo.
        /// </summary>
        private int m_NextPoolCursor;
        /// <summary>
        /// Pigment for the preview and new placements; starts at 2, the third palette entry, and is
        /// clamped wherever it indexes an array.
        /// </summary>
        private int m_SelectedPigmentIndex = 2;
        private GameObject m_PreviewInstance;
        private Renderer[] m_PreviewRenderers;
        /// <summary>
        /// One material shared by every preview renderer, so a single tint update recolours the
        /// whole ghost.
        /// </summary>
        private Material m_PreviewMaterial;
        /// <summary>
        /// Created in BuildPalettes, destroyed in ReleaseMaterials, and passed to every panel
        /// through BindMaterialPalettes.
        /// </summary>
        private Material[] m_OpaquePalette;
        private Material[] m_CloakedPalette;
        private bool m_GraftModeActive;
        /// <summary>
        /// Preview yaw relative to the surface heading, wrapped into [-180, 180) by RotateActiveYaw
        /// and passed to new placements.
        /// </summary>
        private float m_PreviewYawOffset;
        private float m_PreviewTiltDegrees = -20f;
        private bool m_PreviewPhaseCloaked;
        /// <summary>
        /// True only for a frame in which graft mode is on and the ray hit a non-panel surface;
        /// gates both the ghost and placement.
        /// </summary>
        private bool m_HasValidPreviewPose;
        private Vector3 m_PreviewWorldPos;
        /// <summary>
        /// Heading taken from the surface or camera, before m_PreviewYawOffset and tilt are
        /// applied.
        /// </summary>
        private Quaternion m_PreviewBaseYaw = Quaternion.identity;
        private GraftedOpticPanel m_AimedPanel;
        /// <summary>
        /// Last panel placed, aimed at or reset, so edits keep going to it after the aim moves off.
        /// It may point at a panel that has since been recalled, which is why the editing methods
        /// check activeInHierarchy.
        /// </summary>
        private GraftedOpticPanel m_LastActivePanel;
        private Vector3 m_StarterInitialPosition;
        private Quaternion m_StarterInitialBaseYaw = Quaternion.identity;
        /// <summary>
        /// Makes the starter capture happen once, so later calls can't overwrite the saved pose
        /// with a moved one.
        /// </summary>
        private bool m_CapturedStarterPose;
        /// <summary>
        /// Makes the additional scene panel capture happen once, so later calls keep their original
        /// state for ResetGrafts.
        /// </summary>
        private bool m_CapturedAdditionalPanels;

        private InputAction m_ToggleModeAction;
        private InputAction m_PlaceAction;
        private InputAction m_RecallAction;
        private InputAction m_PigmentAction;
        private InputAction m_RotateAction;
        private InputAction m_PhaseAction;

        /// <summary>
        /// IDs are computed once; materials are probed with HasProperty before each set, so
        /// properties a shader lacks are simply skipped.
        /// </summary>
        private static readonly int PropBaseColor = Shader.PropertyToID("_BaseColor");
        private static readonly int PropColor = Shader.PropertyToID("_Color");
        private static readonly int PropBaseMap = Shader.PropertyToID("_BaseMap");
        private static readonly int PropMainTex = Shader.PropertyToID("_MainTex");
        private static readonly int PropEmissionColor = Shader.PropertyToID("_EmissionColor");
        private static readonly int PropSmoothness = Shader.PropertyToID("_Smoothness");
        private static readonly int PropCull = Shader.PropertyToID("_Cull");
        private static readonly int PropSurface = Shader.PropertyToID("_Surface");
        private static readonly int PropSrcBlend = Shader.PropertyToID("_SrcBlend");
        private static readonly int PropDstBlend = Shader.PropertyToID("_DstBlend");
        private static readonly int PropZWrite = Shader.PropertyToID("_ZWrite");

        public bool IsGraftModeActive => m_GraftModeActive;
        public bool HasValidPreviewPose => m_HasValidPreviewPose;
        public int SelectedPigmentIndex => m_SelectedPigmentIndex;
        public GraftedOpticPanel AimedPanel => m_AimedPanel;
        /// <summary>
        /// The aimed panel wins; otherwise the last active panel, which may be inactive.
        /// </summary>
        public GraftedOpticPanel TargetPanel => m_AimedPanel != null ? m_AimedPanel : m_LastActivePanel;
        public GraftedOpticPanel[] AdditionalScenePanels { get => m_AdditionalScenePanels; set => m_AdditionalScenePanels = value; }

        /// <summary>
        /// Out-of-range indices clamp to the nearest name: with three names, -1 gives the first and
        /// 5 the third. Only a null or empty array yields the generated label.
        /// </summary>
        public string GetPigmentName(int index)
        {
            if (m_PigmentNames != null && m_PigmentNames.Length > 0)
                return m_PigmentNames[Mathf.Clamp(index, 0, m_PigmentNames.Length - 1)];
            return $"Pigment {index}";
        }

        /// <summary>
        /// Clamps the same way as GetPigmentName; white when no colours are set.
        /// </summary>
        public Color GetPigmentColor(int index)
        {
            if (m_PigmentColors != null && m_PigmentColors.Length > 0)
                return m_PigmentColors[Mathf.Clamp(index, 0, m_PigmentColors.Length - 1)];
            return Color.white;
        }
        public GraftedOpticPanel SceneStarterPanel { get => m_SceneStarterPanel; set => m_SceneStarterPanel = value; }
        public GameObject PanelPrefab { get => m_PanelPrefab; set => m_PanelPrefab = value; }

        /// <summary>
        /// Counts pooled panels whose own active flag is on; scene panels are never counted.
        /// </summary>
        public int ActivePlacedCount
        {
            get
            {
                int count = 0;
                for (int i = 0; i < m_Pool.Count; i++)
                    if (m_Pool[i] != null && m_Pool[i].gameObject.activeSelf) count++;
                return count;
            }
        }

        /// <summary>
        /// In graft mode this reports the selected pigment for the next placement; outside it, the
        /// target panel's pigment when there is one.
        /// </summary>
        public string ActivePigmentName
        {
            get
            {
                var panel = TargetPanel;
                int idx = (!m_GraftModeActive && panel != null) ? panel.PigmentIndex : m_SelectedPigmentIndex;
                if (m_PigmentNames != null && m_PigmentNames.Length > 0)
                    return m_PigmentNames[Mathf.Clamp(idx, 0, m_PigmentNames.Length - 1)];
                return $"Pigment {idx}";
            }
        }

        public Color ActivePigmentColor
        {
            get
            {
                var panel = TargetPanel;
                int idx = (!m_GraftModeActive && panel != null) ? panel.PigmentIndex : m_SelectedPigmentIndex;
                if (m_PigmentColors != null && m_PigmentColors.Length > 0)
                    return m_PigmentColors[Mathf.Clamp(idx, 0, m_PigmentColors.Length - 1)];
                return Color.white;
            }
        }

        /// <summary>
        /// Unlike the pigment properties, this prefers the target panel even in graft mode and
        /// falls back to the preview flag only when no panel has been targeted.
        /// </summary>
        public bool ActivePhaseCloaked
        {
            get
            {
                var panel = TargetPanel;
                return panel != null ? panel.IsPhaseCloaked : m_PreviewPhaseCloaked;
            }
        }

        public UnityEvent OnPanelPlaced => m_OnPanelPlaced;
        public UnityEvent<Color> OnPigmentChanged => m_OnPigmentChanged;
        public UnityEvent<bool> OnPhaseChanged => m_OnPhaseChanged;

        /// <summary>
        /// Awake runs before OnEnable binds input, so palettes, pool and preview exist before any
        /// handler can fire.
        /// </summary>
        private void Awake()
        {
            InitializePalettesAndPool();
        }

        private void OnEnable()
        {
            BindInputActions();
        }

        /// <summary>
        /// Hides the ghost so it isn't left standing at its last pose while no Update runs.
        /// </summary>
        private void OnDisable()
        {
            UnbindInputActions();
            if (m_PreviewInstance != null)
                m_PreviewInstance.SetActive(false);
        }

        private void OnDestroy()
        {
            ReleaseMaterials();
        }

        /// <summary>
        /// Camera.main is queried again every frame while no camera is set. Aiming runs before
        /// scrolling so rotation sees this frame's aimed panel.
        /// </summary>
        private void Update()
        {
            if (m_AimCamera == null)
                m_AimCamera = Camera.main;

            UpdateAimAndPreview();
            HandleScrollRotation();
        }

        /// <summary>
        /// Each part is guarded against repeat work, since PlaceAt calls this every time: palettes
        /// are built only when missing, the starter is set up once, and the pool and preview only
        /// while the pool is empty. The additional scene panels go through capture, bind and
        /// restore once.
        /// </summary>
        public void InitializePalettesAndPool()
        {
            if (m_OpaquePalette == null || m_OpaquePalette.Length == 0)
            {
                BuildPalettes();
            }

            // Bind and capture pre-placed scene starter panel
            if (m_SceneStarterPanel != null && !m_CapturedStarterPose)
            {
                // ResetGrafts returns the starter to this pose. Only the heading around Y is kept;
                // tilt comes from m_StarterInitialTilt.
                m_StarterInitialPosition = m_SceneStarterPanel.transform.position;
                // Baseline yaw captured directly from the initial scene transform
                m_StarterInitialBaseYaw = Quaternion.Euler(0f, m_SceneStarterPanel.transform.eulerAngles.y, 0f);
                m_CapturedStarterPose = true;

                m_SceneStarterPanel.BindMaterialPalettes(m_OpaquePalette, m_CloakedPalette);
                // Ensure initial mount preserves its scene baseline floating exactly
                m_SceneStarterPanel.Mount(m_StarterInitialPosition, m_StarterInitialBaseYaw, m_StarterInitialPigment, m_StarterInitialYawOffset, m_StarterInitialTilt, m_StarterInitialCloaked);
                m_LastActivePanel = m_SceneStarterPanel;
            }

            // Bind and capture pre-placed additional scene panels
            if (m_AdditionalScenePanels != null && !m_CapturedAdditionalPanels)
            {
                m_CapturedAdditionalPanels = true;
                for (int i = 0; i < m_AdditionalScenePanels.Length; i++)
                {
                    if (m_AdditionalScenePanels[i] != null)
                    {
                        // Capture runs before binding, then restore reapplies the recorded state
                        // with the palettes now bound.
                        m_AdditionalScenePanels[i].CaptureInitialState();
                        m_AdditionalScenePanels[i].BindMaterialPalettes(m_OpaquePalette, m_CloakedPalette);
                        m_AdditionalScenePanels[i].RestoreInitialState();
                    }
                }
            }

            // The pool and the preview exist only when a prefab is set; without one, PlaceAt
            // returns null and no ghost appears.
            if (m_PanelPrefab != null && m_Pool.Count == 0)
            {
                for (int i = 0; i < m_PoolSize; i++)
                {
                    GameObject poolGo = Instantiate(m_PanelPrefab, transform);
                    poolGo.name = $"GraftedOpticPanel_Pool_{i}";
                    var panel = poolGo.GetComponent<GraftedOpticPanel>();
                    // A prefab without the component still works, because one is added so every
                    // pool entry is a GraftedOpticPanel.
                    if (panel == null) panel = poolGo.AddComponent<GraftedOpticPanel>();
                    panel.BindMaterialPalettes(m_OpaquePalette, m_CloakedPalette);
                    // Pooled panels start inactive; being active is what marks an entry as in use.
                    poolGo.SetActive(false);
                    m_Pool.Add(panel);
                }

                // Build holographic preview ghost instance
                m_PreviewInstance = Instantiate(m_PanelPrefab, transform);
                m_PreviewInstance.name = "GraftedOpticPanel_HoloPreview";
                var previewPanel = m_PreviewInstance.GetComponent<GraftedOpticPanel>();
                // With the component removed, GetComponentInParent can't return the ghost as a
                // panel.
                if (previewPanel != null) Destroy(previewPanel);

                // Disabling every collider, including those on inactive children, keeps the aim
                // raycast from hitting the ghost itself.
                foreach (var c in m_PreviewInstance.GetComponentsInChildren<Collider>(true))
                    c.enabled = false;

                m_PreviewRenderers = m_PreviewInstance.GetComponentsInChildren<Renderer>(true);
                for (int i = 0; i < m_PreviewRenderers.Length; i++)
                {
                    if (m_PreviewRenderers[i] == null) continue;
                    // Ghost renderers get this fixed rendering layer mask and layer, cast no
                    // shadows, and take the preview material as their shared material.
                    m_PreviewRenderers[i].renderingLayerMask = 0x80u;
                    m_PreviewRenderers[i].shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    m_PreviewRenderers[i].gameObject.layer = 1;
                    if (m_PreviewMaterial != null)
                        m_PreviewRenderers[i].sharedMaterial = m_PreviewMaterial;
                }
                m_PreviewInstance.SetActive(false);
            }
        }

        /// <summary>
        /// Leaving graft mode hides the ghost at once; entering it shows the ghost only after the
        /// next Update finds a valid pose.
        /// </summary>
        public void SetGraftMode(bool active)
        {
            m_GraftModeActive = active;
            if (!m_GraftModeActive && m_PreviewInstance != null)
            {
                m_PreviewInstance.SetActive(false);
            }
        }

        public void ToggleGraftMode()
        {
            SetGraftMode(!m_GraftModeActive);
        }

        /// <summary>
        /// Scans from m_NextPoolCursor for the first inactive panel and moves the cursor past it.
        /// For example, with four panels, cursor 3, panel 3 active and panel 0 free, it takes panel
        /// 0 and sets the cursor to 1. If all are active, the panel at the cursor is remounted and
        /// the cursor advances, so placements recycle in turn. A negative pigmentIndex means the
        /// selected pigment. Returns null only when the pool is empty.
        /// </summary>
        public GraftedOpticPanel PlaceAt(Vector3 worldPosition, Quaternion baseYawRotation, int pigmentIndex = -1, float yawOffset = 0f, float tiltDegrees = -20f, bool phaseCloaked = false)
        {
            InitializePalettesAndPool();

            if (m_Pool.Count == 0) return null;

            GraftedOpticPanel chosen = null;
            for (int scan = 0; scan < m_Pool.Count; scan++)
            {
                int idx = (m_NextPoolCursor + scan) % m_Pool.Count;
                if (!m_Pool[idx].gameObject.activeSelf)
                {
                    chosen = m_Pool[idx];
                    m_NextPoolCursor = (idx + 1) % m_Pool.Count;
                    break;
                }
            }

            if (chosen == null)
            {
                chosen = m_Pool[m_NextPoolCursor];
                m_NextPoolCursor = (m_NextPoolCursor + 1) % m_Pool.Count;
            }

            int effectivePigment = pigmentIndex >= 0 ? pigmentIndex : m_SelectedPigmentIndex;

            // The panel is activated before palettes are rebound and it is mounted, then becomes
            // the target for later edits.
            chosen.gameObject.SetActive(true);
            chosen.BindMaterialPalettes(m_OpaquePalette, m_CloakedPalette);
            chosen.Mount(worldPosition, baseYawRotation, effectivePigment, yawOffset, tiltDegrees, phaseCloaked);
            m_LastActivePanel = chosen;
            m_OnPanelPlaced.Invoke();

            return chosen;
        }

        /// <summary>
        /// Clears aim and pose, then casts one ray along the camera's forward axis, ignoring
        /// triggers. A hit on any collider under a GraftedOpticPanel targets that panel and gives
        /// no preview pose; any other hit yields a pose only in graft mode. With no camera, both
        /// stay cleared.
        /// </summary>
        private void UpdateAimAndPreview()
        {
            m_AimedPanel = null;
            m_HasValidPreviewPose = false;

            if (m_AimCamera == null) return;

            Ray ray = new Ray(m_AimCamera.transform.position, m_AimCamera.transform.forward);
            if (Physics.Raycast(ray, out RaycastHit hit, m_MaxGraftDistance, m_GraftSurfaceMask, QueryTriggerInteraction.Ignore))
            {
                m_AimedPanel = hit.collider.GetComponentInParent<GraftedOpticPanel>();
                if (m_AimedPanel != null)
                {
                    m_LastActivePanel = m_AimedPanel;
                }
                else if (m_GraftModeActive)
                {
                    m_HasValidPreviewPose = true;
                    Vector3 surfaceNormal = hit.normal;
                    // Normals with Y above 0.55 count as floor-like; walls, steep slopes and
                    // ceilings take the other branch.
                    bool horizontalFloorOrPedestal = surfaceNormal.y > 0.55f;

                    // Upright floor / pedestal standing preview
                    m_PreviewWorldPos = horizontalFloorOrPedestal
                        ? hit.point + Vector3.up * m_SurfaceStandOff
                        : hit.point + surfaceNormal * 0.18f;

                    // Preview orientation facing the player
                    Vector3 faceForward = horizontalFloorOrPedestal
                        ? Vector3.ProjectOnPlane(-m_AimCamera.transform.forward, Vector3.up)
                        : Vector3.ProjectOnPlane(surfaceNormal, Vector3.up);

                    // Flattening can leave almost nothing, as on a floor hit while looking
                    // straight down or a ceiling whose normal points down; world forward is then
                    // used so LookRotation gets a usable direction.
                    if (faceForward.sqrMagnitude < 0.0001f) faceForward = Vector3.forward;
                    m_PreviewBaseYaw = Quaternion.LookRotation(faceForward.normalized, Vector3.up);
                }
            }

            // Update holographic ghost preview
            if (m_PreviewInstance != null)
            {
                bool showPreview = m_GraftModeActive && m_HasValidPreviewPose;
                if (m_PreviewInstance.activeSelf != showPreview)
                    m_PreviewInstance.SetActive(showPreview);

                if (showPreview)
                {
                    m_PreviewInstance.transform.position = m_PreviewWorldPos;
                    // Base heading first, then the yaw offset around Y, then tilt about the
                    // resulting local X, so the tilt follows the turned panel.
                    Quaternion yaw = m_PreviewBaseYaw * Quaternion.Euler(0f, m_PreviewYawOffset, 0f);
                    m_PreviewInstance.transform.rotation = yaw * Quaternion.Euler(m_PreviewTiltDegrees, 0f, 0f);
                    // The tint is reapplied on every shown frame, so pigment changes reach the
                    // ghost without any extra call.
                    RefreshPreviewTint();
                }
            }
        }

        /// <summary>
        /// Reads the wheel directly each frame. Any delta above 0.05 in either direction turns by
        /// half a rotate step, and only its sign is used, so faster scrolling doesn't turn further
        /// in one frame.
        /// </summary>
        private void HandleScrollRotation()
        {
            if (Mouse.current == null || PhotonicSessionMenu.IsOverlayActive) return;
            // Allow scroll rotation when in graft mode OR when aiming at a grafted panel
            if (!m_GraftModeActive && m_AimedPanel == null) return;

            float scrollY = Mouse.current.scroll.ReadValue().y;
            if (Mathf.Abs(scrollY) > 0.05f)
            {
                float dir = Mathf.Sign(scrollY);
                RotateActiveYaw(dir * (m_RotationStepDegrees * 0.5f));
            }
        }

        private void RefreshPreviewTint()
        {
            // Always uses the selected pigment, not the target panel's. With the default Magenta
            // (0.92, 0.10, 0.90), blending 35% toward (0.55, 0.95, 1) gives about (0.79, 0.40,
            // 0.94) at alpha 0.38, with emission at 55% of the base colour.
            if (m_PreviewMaterial == null || m_PigmentColors == null || m_PigmentColors.Length == 0) return;
            Color baseC = m_PigmentColors[Mathf.Clamp(m_SelectedPigmentIndex, 0, m_PigmentColors.Length - 1)];
            Color holographicC = Color.Lerp(baseC, new Color(0.55f, 0.95f, 1f, 1f), 0.35f);
            holographicC.a = 0.38f;

            if (m_PreviewMaterial.HasProperty(PropBaseColor))
                m_PreviewMaterial.SetColor(PropBaseColor, holographicC);
            if (m_PreviewMaterial.HasProperty(PropColor))
                m_PreviewMaterial.SetColor(PropColor, holographicC);
            if (m_PreviewMaterial.HasProperty(PropEmissionColor))
                m_PreviewMaterial.SetColor(PropEmissionColor, baseC * 0.55f);
        }

        /// <summary>
        /// Wraps the preview offset into [-180, 180): 170 plus 15 becomes 365 after the +180 shift,
        /// repeats to 5, and ends as -175. The same delta also turns the target panel when it is
        /// active, so preview and panel turn together.
        /// </summary>
        public void RotateActiveYaw(float deltaDegrees)
        {
            m_PreviewYawOffset = Mathf.Repeat(m_PreviewYawOffset + deltaDegrees + 180f, 360f) - 180f;
            var panel = TargetPanel;
            if (panel != null && panel.gameObject.activeInHierarchy)
            {
                panel.RotateYawStep(deltaDegrees);
            }
        }

        /// <summary>
        /// Toggles an active target and copies its result into the preview flag so the next
        /// placement matches; with no active target, only the preview flag flips. Either way,
        /// listeners get the new state.
        /// </summary>
        public void ToggleActivePhase()
        {
            var panel = TargetPanel;
            if (panel != null && panel.gameObject.activeInHierarchy)
            {
                panel.TogglePhaseCloak();
                m_PreviewPhaseCloaked = panel.IsPhaseCloaked;
                m_OnPhaseChanged.Invoke(panel.IsPhaseCloaked);
            }
            else
            {
                m_PreviewPhaseCloaked = !m_PreviewPhaseCloaked;
                m_OnPhaseChanged.Invoke(m_PreviewPhaseCloaked);
            }
        }

        /// <summary>
        /// Advances an active target's pigment with wrap-around, for example from 2 to 0 with three
        /// colours, and adopts it as the selection; otherwise only the selection advances. The
        /// event reports ActivePigmentColor, which is the selection in graft mode and the target's
        /// colour outside it.
        /// </summary>
        public void CycleActivePigment()
        {
            if (m_PigmentColors == null || m_PigmentColors.Length == 0) return;

            var panel = TargetPanel;
            if (panel != null && panel.gameObject.activeInHierarchy)
            {
                int next = (panel.PigmentIndex + 1) % m_PigmentColors.Length;
                panel.SetPigmentIndex(next, m_PigmentColors.Length);
                m_SelectedPigmentIndex = next;
            }
            else
            {
                m_SelectedPigmentIndex = (m_SelectedPigmentIndex + 1) % m_PigmentColors.Length;
            }

            RefreshPreviewTint();
            m_OnPigmentChanged.Invoke(ActivePigmentColor);
        }

        /// <summary>
        /// Recalls all pooled panels first. It then remounts the starter at its captured pose with
        /// the inspector values and makes it the target, and finally restores each additional
        /// panel. Without a captured starter, m_LastActivePanel may still point at a recalled pool
        /// panel.
        /// </summary>
        public void ResetGrafts()
        {
            RecallAllPooled();

            if (m_SceneStarterPanel != null && m_CapturedStarterPose)
            {
                m_SceneStarterPanel.Mount(m_StarterInitialPosition, m_StarterInitialBaseYaw,
                    m_StarterInitialPigment, m_StarterInitialYawOffset, m_StarterInitialTilt,
                    m_StarterInitialCloaked);
                m_LastActivePanel = m_SceneStarterPanel;
            }

            if (m_AdditionalScenePanels != null)
            {
                for (int i = 0; i < m_AdditionalScenePanels.Length; i++)
                {
                    if (m_AdditionalScenePanels[i] != null)
                    {
                        m_AdditionalScenePanels[i].RestoreInitialState();
                    }
                }
            }
        }

        /// <summary>
        /// Deactivation alone frees a panel; the cursor returns to 0 so the next placement scans
        /// from the first entry.
        /// </summary>
        public void RecallAllPooled()
        {
            for (int i = 0; i < m_Pool.Count; i++)
            {
                if (m_Pool[i] != null)
                    m_Pool[i].gameObject.SetActive(false);
            }
            m_NextPoolCursor = 0;
        }

        /// <summary>
        /// Releases earlier materials first so a rebuild doesn't leave old ones alive. Opaque
        /// copies take the material of the prefab's first renderer, keeping its shader and
        /// settings. Cloaked and preview materials always use URP Lit, or Standard when that isn't
        /// found. An empty colour list still yields one white pair, so the palettes are never
        /// empty.
        /// </summary>
        private void BuildPalettes()
        {
            ReleaseMaterials();

            Material sourceMat = null;
            if (m_PanelPrefab != null)
            {
                var r = m_PanelPrefab.GetComponentInChildren<Renderer>(true);
                if (r != null) sourceMat = r.sharedMaterial;
            }

            Shader shader = Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Standard");
            int count = (m_PigmentColors != null && m_PigmentColors.Length > 0) ? m_PigmentColors.Length : 1;
            m_OpaquePalette = new Material[count];
            m_CloakedPalette = new Material[count];

            for (int i = 0; i < count; i++)
            {
                Color baseC = (m_PigmentColors != null && i < m_PigmentColors.Length) ? m_PigmentColors[i] : Color.white;
                baseC.a = 1f;

                Material opaque = sourceMat != null ? new Material(sourceMat) : new Material(shader);
                opaque.name = $"GraftPigment_Opaque_{i}";
                // White textures replace any base map so the tint alone sets the colour; a _Cull
                // of 0 is CullMode.Off, which draws both faces.
                if (opaque.HasProperty(PropBaseMap)) opaque.SetTexture(PropBaseMap, Texture2D.whiteTexture);
                if (opaque.HasProperty(PropMainTex)) opaque.SetTexture(PropMainTex, Texture2D.whiteTexture);
                if (opaque.HasProperty(PropBaseColor)) opaque.SetColor(PropBaseColor, baseC);
                if (opaque.HasProperty(PropColor)) opaque.SetColor(PropColor, baseC);
                if (opaque.HasProperty(PropSmoothness)) opaque.SetFloat(PropSmoothness, 0.1f);
                if (opaque.HasProperty(PropCull)) opaque.SetFloat(PropCull, 0f);
                m_OpaquePalette[i] = opaque;

                Material cloaked = new Material(shader);
                cloaked.name = $"GraftPigment_NoSCGI_{i}";
                SetUrpTransparent(cloaked);

                // For Amber (1, 0.48, 0.08), 45% toward (0.75, 0.85, 1) gives about (0.89, 0.65,
                // 0.49) at alpha 0.34, with emission at a quarter of the base colour.
                Color transparent = Color.Lerp(baseC, new Color(0.75f, 0.85f, 1f, 1f), 0.45f);
                transparent.a = 0.34f;
                if (cloaked.HasProperty(PropBaseColor)) cloaked.SetColor(PropBaseColor, transparent);
                if (cloaked.HasProperty(PropColor)) cloaked.SetColor(PropColor, transparent);
                cloaked.EnableKeyword("_EMISSION");
                if (cloaked.HasProperty(PropEmissionColor)) cloaked.SetColor(PropEmissionColor, baseC * 0.25f);

                // Disable GI contribution in cloaked state
                cloaked.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None;

                m_CloakedPalette[i] = cloaked;
            }

            m_PreviewMaterial = new Material(shader);
            m_PreviewMaterial.name = "GraftHoloPreview_Mat";
            m_PreviewMaterial.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None;
            SetUrpTransparent(m_PreviewMaterial);
            m_PreviewMaterial.EnableKeyword("_EMISSION");
            RefreshPreviewTint();
        }

        /// <summary>
        /// Switches a URP Lit material to alpha blending: _Surface 1 is transparent, blending is
        /// source alpha over one-minus-source-alpha, depth writes are off and both faces draw.
        /// Dropping the DepthOnly and ShadowCaster passes keeps it out of the depth prepass and
        /// shadows. Queue 3000 draws it with transparent geometry after opaque objects.
        /// </summary>
        private static void SetUrpTransparent(Material mat)
        {
            if (mat.HasProperty(PropSurface)) mat.SetFloat(PropSurface, 1f);
            if (mat.HasProperty(PropSrcBlend)) mat.SetFloat(PropSrcBlend, (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
            if (mat.HasProperty(PropDstBlend)) mat.SetFloat(PropDstBlend, (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            if (mat.HasProperty(PropZWrite)) mat.SetFloat(PropZWrite, 0f);
            if (mat.HasProperty(PropCull)) mat.SetFloat(PropCull, 0f);
            if (mat.HasProperty(PropSmoothness)) mat.SetFloat(PropSmoothness, 0.15f);

            mat.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            mat.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            mat.SetOverrideTag("RenderType", "Transparent");
            mat.SetShaderPassEnabled("DepthOnly", false);
            mat.SetShaderPassEnabled("ShadowCaster", false);
            mat.renderQueue = 3000;
        }

        private void ReleaseMaterials()
        {
            DestroyMaterialArray(ref m_OpaquePalette);
            DestroyMaterialArray(ref m_CloakedPalette);
            if (m_PreviewMaterial != null)
            {
                DestroyObj(m_PreviewMaterial);
                m_PreviewMaterial = null;
            }
        }

        /// <summary>
        /// Nulls the caller's field through ref, which lets InitializePalettesAndPool see missing
        /// palettes after a release.
        /// </summary>
        private static void DestroyMaterialArray(ref Material[] arr)
        {
            if (arr == null) return;
            for (int i = 0; i < arr.Length; i++)
                if (arr[i] != null) DestroyObj(arr[i]);
            arr = null;
        }

        /// <summary>
        /// Destroy is used in play mode and DestroyImmediate outside it, where deferred Destroy
        /// isn't allowed.
        /// </summary>
        private static void DestroyObj(UnityEngine.Object obj)
        {
            if (Application.isPlaying) Destroy(obj);
            else DestroyImmediate(obj);
        }

        /// <summary>
        /// Actions are built in code with keyboard or mouse and gamepad bindings, not loaded from
        /// an asset; each enable makes fresh actions, and UnbindInputActions disposes them.
        /// </summary>
        private void BindInputActions()
        {
            m_ToggleModeAction = new InputAction(name: "ToggleGraftMode", type: InputActionType.Button);
            m_ToggleModeAction.AddBinding("<Keyboard>/g");
            m_ToggleModeAction.AddBinding("<Gamepad>/dpad/up");
            m_ToggleModeAction.performed += OnToggleModePerformed;
            m_ToggleModeAction.Enable();

            m_PlaceAction = new InputAction(name: "PlaceGraftPanel", type: InputActionType.Button);
            m_PlaceAction.AddBinding("<Mouse>/leftButton");
            m_PlaceAction.AddBinding("<Gamepad>/rightTrigger");
            m_PlaceAction.performed += OnPlacePerformed;
            m_PlaceAction.Enable();

            m_RecallAction = new InputAction(name: "RecallGraftPanel", type: InputActionType.Button);
            m_RecallAction.AddBinding("<Mouse>/rightButton");
            m_RecallAction.AddBinding("<Gamepad>/leftTrigger");
            m_RecallAction.performed += OnRecallPerformed;
            m_RecallAction.Enable();

            m_PigmentAction = new InputAction(name: "CycleGraftPigment", type: InputActionType.Button);
            m_PigmentAction.AddBinding("<Keyboard>/q");
            m_PigmentAction.AddBinding("<Gamepad>/dpad/right");
            m_PigmentAction.performed += OnPigmentPerformed;
            m_PigmentAction.Enable();

            m_RotateAction = new InputAction(name: "RotateGraftPanel", type: InputActionType.Button);
            m_RotateAction.AddBinding("<Keyboard>/t");
            m_RotateAction.AddBinding("<Gamepad>/dpad/left");
            m_RotateAction.performed += OnRotatePerformed;
            m_RotateAction.Enable();

            m_PhaseAction = new InputAction(name: "ToggleGraftPhase", type: InputActionType.Button);
            m_PhaseAction.AddBinding("<Keyboard>/f");
            m_PhaseAction.AddBinding("<Gamepad>/buttonNorth");
            m_PhaseAction.performed += OnPhasePerformed;
            m_PhaseAction.Enable();
        }

        private void UnbindInputActions()
        {
            DisposeAction(ref m_ToggleModeAction, OnToggleModePerformed);
            DisposeAction(ref m_PlaceAction, OnPlacePerformed);
            DisposeAction(ref m_RecallAction, OnRecallPerformed);
            DisposeAction(ref m_PigmentAction, OnPigmentPerformed);
            DisposeAction(ref m_RotateAction, OnRotatePerformed);
            DisposeAction(ref m_PhaseAction, OnPhasePerformed);
        }

        /// <summary>
        /// The null check makes repeated unbinding harmless, and nulling the field stops anything
        /// later from touching a disposed action.
        /// </summary>
        private static void DisposeAction(ref InputAction action, System.Action<InputAction.CallbackContext> handler)
        {
            if (action == null) return;
            action.performed -= handler;
            action.Disable();
            action.Dispose();
            action = null;
        }

        private void OnToggleModePerformed(InputAction.CallbackContext ctx)
        {
            if (PhotonicSessionMenu.IsOverlayActive) return;
            ToggleGraftMode();
        }

        /// <summary>
        /// Places with the same pose, pigment, yaw offset, tilt and cloak state the ghost showed
        /// this frame.
        /// </summary>
        private void OnPlacePerformed(InputAction.CallbackContext ctx)
        {
            if (PhotonicSessionMenu.IsOverlayActive || !m_GraftModeActive || !m_HasValidPreviewPose) return;
            PlaceAt(m_PreviewWorldPos, m_PreviewBaseYaw, m_SelectedPigmentIndex, m_PreviewYawOffset, m_PreviewTiltDegrees, m_PreviewPhaseCloaked);
        }

        /// <summary>
        /// Only pooled panels can be recalled; pool membership is checked, so scene panels are
        /// never deactivated here. Clearing m_AimedPanel keeps the hidden panel from being reported
        /// as aimed until the next Update.
        /// </summary>
        private void OnRecallPerformed(InputAction.CallbackContext ctx)
        {
            if (PhotonicSessionMenu.IsOverlayActive || !m_GraftModeActive) return;
            if (m_AimedPanel != null && m_Pool.Contains(m_AimedPanel))
            {
                m_AimedPanel.gameObject.SetActive(false);
                m_AimedPanel = null;
            }
        }

        /// <summary>
        /// Pigment, rotate and phase inputs work in graft mode or while aiming at a panel.
        /// </summary>
        private void OnPigmentPerformed(InputAction.CallbackContext ctx)
        {
            if (PhotonicSessionMenu.IsOverlayActive || (!m_GraftModeActive && m_AimedPanel == null)) return;
            CycleActivePigment();
        }

        private void OnRotatePerformed(InputAction.CallbackContext ctx)
        {
            if (PhotonicSessionMenu.IsOverlayActive || (!m_GraftModeActive && m_AimedPanel == null)) return;
            RotateActiveYaw(m_RotationStepDegrees);
        }

        private void OnPhasePerformed(InputAction.CallbackContext ctx)
        {
            if (PhotonicSessionMenu.IsOverlayActive || (!m_GraftModeActive && m_AimedPanel == null)) return;
            ToggleActivePhase();
        }
    }
}
