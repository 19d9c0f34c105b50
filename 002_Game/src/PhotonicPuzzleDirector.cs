/*
 * Watches one player through a staged route every frame. It probes the ground under the player to
 * record, in order, crossing the amber bridge while it is solid and then the cyan bridge while it
 * is solid. Once both are recorded and the player is inside the goal area, it stops the timer and
 * switches to Complete. Until then Update works out the stage from the two crossing flags and from
 * whether each bridge is solid, and raises OnStageChanged only when the stage changes. Prism
 * relics report each pickup through listeners that OnEnable adds and OnDisable removes, and a
 * reset key raises a flag that the next Update turns into a full ResetPuzzle.
 */
using Unity.BuildingBlocks.Gameplay;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;

namespace Game
{
    /// <summary>
    /// Exact tracked implementation of the courtyard route:
    /// - Stage 1 Make Amber Path   : swatch canvas to AMBER, relock beside Amber Bridge.
    /// - Stage 2 Cross Amber Bridge: go through right branch to the tracked 2nd-floor bridge.
    /// - Stage 3 Make Cyan Path    : swatch canvas to CYAN, relock beside Cyan Bridge.
    /// - Stage 4 Cross Cyan Bridge : return and cross 3rd-floor bridge to the 3rd-floor landing.
    /// - Stage 5 Reach Goal        : reach the goal beacon; collecting all Chromatic Prisms lights the mastery crown.
    /// - Stage 6 Complete          : press R to replay.
    /// </summary>
    [DisallowMultipleComponent]
    public class PhotonicPuzzleDirector : MonoBehaviour
    {
        /// <summary>
        /// The values follow the route order. EvaluateStage never returns Complete; only Update's
        /// arrival check sets it.
        /// </summary>
        public enum Stage
        {
            OpenAmberBridge,
            CrossAmberBridge,
            ShiftToCyan,
            CrossCyanBridge,
            ReachGoal,
            Complete
        }

        [Header("Puzzle Pieces")]
        [SerializeField] BouncePainterShutter m_Shutter;
        [Tooltip("Bridge that solidifies under the warm amber bounce (2nd floor).")]
        [SerializeField] SpectralGeometry m_AmberBridge;
        [Tooltip("Bridge that solidifies under the complementary cyan bounce (3rd floor).")]
        [SerializeField] SpectralGeometry m_CyanBridge;
        [Tooltip("Optional bonus alcove bridge solidified via Photonic Grafting (Magenta bounce).")]
        [SerializeField] SpectralGeometry m_MagentaBridge;
        [Tooltip("Optional shaded vault barrier door dematerialized via Photonic Torch SCGI bounce.")]
        [SerializeField] SpectralGeometry m_NocturneVaultDoor;
        [Tooltip("Optional 2nd-floor gallery door unlocked by phase-cloaking an Eclipse Occluder (NoSCGIContribution).")]
        [SerializeField] SpectralGeometry m_EclipseGalleryDoor;
        [Tooltip("Optional North-West sanctum door unlocked by Bichromatic Cyan+Magenta SCGI synthesis.")]
        [SerializeField] SpectralGeometry m_SapphireSanctumDoor;
        [Tooltip("Optional systemic Photonic Grafting controller reset alongside the route.")]
        [SerializeField] ArchitecturalGraftController m_GraftController;
        [Tooltip("Optional handheld Photonic Torch rig reset alongside the route.")]
        [SerializeField] PhotonicTorchRig m_TorchRig;
        [Tooltip("Optional collectible Chromatic Prisms placed across courtyard landmarks.")]
        [SerializeField] PhotonicPrismRelic[] m_PrismRelics;

        [Header("Goal")]
        [Tooltip("Where the route ends. Reaching it after crossing both bridges completes the puzzle.")]
        [SerializeField] Transform m_Goal;
        /// <summary>
        /// Only the horizontal distance is tested against this radius; PlayerNearGoal applies a
        /// fixed vertical tolerance of its own.
        /// </summary>
        [SerializeField, Min(0.3f)] float m_GoalRadius = 1.4f;
        [Tooltip("Optional beacon light at the goal; brightens when the puzzle is complete.")]
        [SerializeField] Light m_GoalLight;
        /// <summary>
        /// ApplyGoalLight picks idle before completion and complete afterwards; mastery replaces
        /// either once every prism is collected.
        /// </summary>
        [SerializeField, Min(0f)] float m_GoalLightIdle = 0.6f;
        [SerializeField, Min(0f)] float m_GoalLightComplete = 3f;
        [SerializeField, Min(0f)] float m_GoalLightMastery = 5.2f;
        [Tooltip("Optional golden Sanctuary Crown visual activated at the Goal when all Chromatic Prisms are collected.")]
        [SerializeField] GameObject m_SanctuaryCrownVisual;

        [Header("Player")]
        [Tooltip("Player mover. Found by the Player tag when empty.")]
        [SerializeField] KinematicMover m_Player;
        [Tooltip("Ground probe length used to tell which bridge the player is standing on.")]
        [SerializeField, Min(0.2f)] float m_GroundProbe = 0.6f;

        [Header("HUD")]
        [SerializeField] bool m_ShowHud = true;

        [Header("Live Readout (Play Mode, read-only)")]
        [SerializeField, ReadOnlyInInspector] Stage m_DebugStage;

        [Header("Events")]
        [SerializeField] UnityEvent<Stage> m_OnStageChanged = new UnityEvent<Stage>();
        [SerializeField] UnityEvent<int, int> m_OnPrismCountChanged = new UnityEvent<int, int>();
        [SerializeField] UnityEvent m_OnAllPrismsCollected = new UnityEvent();
        [SerializeField] UnityEvent m_OnCompleted = new UnityEvent();
        [SerializeField] UnityEvent m_OnReset = new UnityEvent();

        /// <summary>
        /// Starts at the enum default, OpenAmberBridge, which is why Start has to force its first
        /// SetStage.
        /// </summary>
        Stage m_Stage;
        /// <summary>
        /// Update is the only place these flags become true, and ResetPuzzle is the only place they
        /// are cleared; cyan can only be set after amber.
        /// </summary>
        bool m_CrossedAmber;
        bool m_CrossedCyan;

        Vector3 m_StartPosition;
        Quaternion m_StartRotation;
        /// <summary>
        /// Stays false if Start finds no player, so ResetPuzzle then skips the teleport.
        /// </summary>
        bool m_HasStartPose;
        float m_StartTime;
        /// <summary>
        /// Seconds from m_StartTime to arrival. ResetPuzzle does not clear it, so it holds the last
        /// finished run until the next completion.
        /// </summary>
        float m_CompleteTime;

        InputAction m_ResetAction;
        /// <summary>
        /// Set by the input callback and consumed by Update, so the reset runs inside the frame
        /// loop rather than inside input dispatch.
        /// </summary>
        bool m_ResetRequested;

        public Stage CurrentStage => m_Stage;
        public bool ShowHud => m_ShowHud;
        public float CompleteTimeSeconds => m_CompleteTime;
        public BouncePainterShutter Shutter => m_Shutter;
        public SpectralGeometry AmberBridge => m_AmberBridge;
        public SpectralGeometry CyanBridge => m_CyanBridge;
        public SpectralGeometry MagentaBridge { get => m_MagentaBridge; set => m_MagentaBridge = value; }
        public ArchitecturalGraftController GraftController { get => m_GraftController; set => m_GraftController = value; }
        public SpectralGeometry NocturneVaultDoor { get => m_NocturneVaultDoor; set => m_NocturneVaultDoor = value; }
        public SpectralGeometry EclipseGalleryDoor { get => m_EclipseGalleryDoor; set => m_EclipseGalleryDoor = value; }
        public SpectralGeometry SapphireSanctumDoor { get => m_SapphireSanctumDoor; set => m_SapphireSanctumDoor = value; }
        public PhotonicTorchRig TorchRig { get => m_TorchRig; set => m_TorchRig = value; }
        public PhotonicPrismRelic[] PrismRelics { get => m_PrismRelics; set => m_PrismRelics = value; }
        /// <summary>
        /// A null array gives zero; null slots still count toward the total.
        /// </summary>
        public int TotalPrismCount => m_PrismRelics == null ? 0 : m_PrismRelics.Length;
        /// <summary>
        /// False when there are no relics. Because null slots count in the total but can never be
        /// collected, any null slot keeps this false.
        /// </summary>
        public bool HasAllPrisms => TotalPrismCount > 0 && CollectedPrismCount >= TotalPrismCount;
        public GameObject SanctuaryCrownVisual { get => m_SanctuaryCrownVisual; set => m_SanctuaryCrownVisual = value; }
        public UnityEvent OnAllPrismsCollected => m_OnAllPrismsCollected;
        /// <summary>
        /// Recounted on every read by walking the whole array and skipping null entries.
        /// </summary>
        public int CollectedPrismCount
        {
            get
            {
                if (m_PrismRelics == null) { return 0; }
                int c = 0;
                for (int i = 0; i < m_PrismRelics.Length; i++)
                {
                    if (m_PrismRelics[i] != null && m_PrismRelics[i].IsCollected) { c++; }
                }
                return c;
            }
        }
        public UnityEvent<int, int> OnPrismCountChanged => m_OnPrismCountChanged;
        /// <summary>
        /// Cyan during stages 3 and 4; amber for every other stage, including ReachGoal and
        /// Complete.
        /// </summary>
        public SpectralGeometry ActiveTargetBridge
            => m_Stage == Stage.ShiftToCyan || m_Stage == Stage.CrossCyanBridge ? m_CyanBridge : m_AmberBridge;
        public UnityEvent<Stage> OnStageChanged => m_OnStageChanged;
        public UnityEvent OnCompleted => m_OnCompleted;
        public UnityEvent OnReset => m_OnReset;

        void OnEnable()
        {
            // A new action is built on each enable and disposed in OnDisable, so disabling and
            // re-enabling does not stack bindings or handlers.
            m_ResetAction = new InputAction("ResetPuzzle", InputActionType.Button);
            m_ResetAction.AddBinding("<Keyboard>/r");
            m_ResetAction.AddBinding("<Gamepad>/select");
            m_ResetAction.performed += OnResetPerformed;
            m_ResetAction.Enable();

            if (m_PrismRelics != null)
            {
                for (int i = 0; i < m_PrismRelics.Length; i++)
                {
                    // Subscriptions follow the array as it is at enable time, and OnDisable
                    // removes them from the same slots.
                    if (m_PrismRelics[i] != null) { m_PrismRelics[i].OnCollected.AddListener(HandlePrismCollected); }
                }
            }
        }

        void OnDisable()
        {
            if (m_PrismRelics != null)
            {
                for (int i = 0; i < m_PrismRelics.Length; i++)
                {
                    if (m_PrismRelics[i] != null) { m_PrismRelics[i].OnCollected.RemoveListener(HandlePrismCollected); }
                }
            }
            if (m_ResetAction != null)
            {
                m_ResetAction.performed -= OnResetPerformed;
                m_ResetAction.Disable();
                m_ResetAction.Dispose();
                m_ResetAction = null;
            }
        }

        void OnResetPerformed(InputAction.CallbackContext context)
        {
            // Reset requests are dropped while the session overlay flag is set.
            if (PhotonicSessionMenu.IsOverlayActive) { return; }
            m_ResetRequested = true;
        }

        void HandlePrismCollected(PhotonicPrismRelic relic)
        {
            // Collection is recounted instead of incremented. With three relics, the third pickup
            // gives (3, 3): the count event fires, the light switches to mastery, and the
            // all-collected event fires.
            int count = CollectedPrismCount;
            int total = TotalPrismCount;
            m_OnPrismCountChanged.Invoke(count, total);
            ApplyGoalLight();
            // This fires on every report once the count reaches the total, not just the first
            // time.
            if (total > 0 && count >= total) { m_OnAllPrismsCollected.Invoke(); }
        }

        void Start()
        {
            // Falls back to the object tagged Player and searches its children for the mover.
            if (m_Player == null)
            {
                GameObject playerObject = GameObject.FindWithTag("Player");
                if (playerObject != null) { m_Player = playerObject.GetComponentInChildren<KinematicMover>(); }
            }

            if (m_Player != null)
            {
                m_StartPosition = m_Player.transform.position;
                m_StartRotation = m_Player.transform.rotation;
                m_HasStartPose = true;
            }
            m_StartTime = Time.time;

            // Forced so listeners get the first stage even though m_Stage already holds this
            // value.
            SetStage(Stage.OpenAmberBridge, true);
            ApplyGoalLight();
        }

        void Update()
        {
            // A pending reset comes first, and the return skips tracking for that frame.
            if (m_ResetRequested)
            {
                m_ResetRequested = false;
                ResetPuzzle();
                return;
            }

            // After completion nothing is tracked until a reset.
            if (m_Stage == Stage.Complete) { return; }

            Collider ground = GroundUnderPlayer();
            if (ground != null)
            {
                // Standing on the bridge counts only while it is solid at that moment.
                if (!m_CrossedAmber && m_AmberBridge != null && m_AmberBridge.IsSolid && m_AmberBridge.Owns(ground))
                {
                    m_CrossedAmber = true;
                }
                // Gated on amber, so stepping on the cyan bridge first records nothing; both can
                // be recorded in the same frame.
                if (m_CrossedAmber && !m_CrossedCyan && m_CyanBridge != null && m_CyanBridge.IsSolid && m_CyanBridge.Owns(ground))
                {
                    m_CrossedCyan = true;
                }
            }

            // Checked before EvaluateStage so the arrival frame goes straight to Complete.
            // Standing at the goal before both crossings does nothing.
            if (m_CrossedAmber && m_CrossedCyan && PlayerNearGoal())
            {
                // For example, starting at 10.0 and arriving at 52.5 stores 42.5, which the
                // objective text shows as 42.5s.
                m_CompleteTime = Time.time - m_StartTime;
                SetStage(Stage.Complete, false);
                ApplyGoalLight();
                m_OnCompleted.Invoke();
                return;
            }

            // Runs every frame; SetStage drops values that have not changed.
            SetStage(EvaluateStage(), false);
        }

        /// <summary>
        /// The stage can move backward: if the amber bridge stops being solid before it is crossed,
        /// this returns OpenAmberBridge again, and the same applies to cyan with ShiftToCyan.
        /// </summary>
        Stage EvaluateStage()
        {
            if (!m_CrossedAmber)
            {
                if (m_AmberBridge == null || !m_AmberBridge.IsSolid) { return Stage.OpenAmberBridge; }
                return Stage.CrossAmberBridge;
            }

            if (!m_CrossedCyan)
            {
                if (m_CyanBridge == null || !m_CyanBridge.IsSolid) { return Stage.ShiftToCyan; }
                return Stage.CrossCyanBridge;
            }

            return Stage.ReachGoal;
        }

        void SetStage(Stage stage, bool force)
        {
            // Force lets Start and ResetPuzzle re-announce a stage that has not changed.
            if (stage == m_Stage && !force) { return; }
            m_Stage = stage;
            m_DebugStage = stage;
            m_OnStageChanged.Invoke(stage);
        }

        [ContextMenu("Reset Puzzle")]
        public void ResetPuzzle()
        {
            // Each optional piece is reset only if it is assigned.
            if (m_Shutter != null) { m_Shutter.ResetState(); }
            if (m_AmberBridge != null) { m_AmberBridge.ResetState(); }
            if (m_CyanBridge != null) { m_CyanBridge.ResetState(); }
            if (m_MagentaBridge != null) { m_MagentaBridge.ResetState(); }
            if (m_NocturneVaultDoor != null) { m_NocturneVaultDoor.ResetState(); }
            if (m_EclipseGalleryDoor != null) { m_EclipseGalleryDoor.ResetState(); }
            if (m_SapphireSanctumDoor != null) { m_SapphireSanctumDoor.ResetState(); }
            if (m_GraftController != null) { m_GraftController.ResetGrafts(); }
            if (m_TorchRig != null) { m_TorchRig.SetTorchActive(false, true); }
            if (m_PrismRelics != null)
            {
                for (int i = 0; i < m_PrismRelics.Length; i++)
                {
                    if (m_PrismRelics[i] != null) { m_PrismRelics[i].ResetRelic(); }
                }
                // Reports zero collected right after the relics reset; it fires only when the
                // array is assigned.
                m_OnPrismCountChanged.Invoke(0, TotalPrismCount);
            }

            m_CrossedAmber = false;
            m_CrossedCyan = false;
            // Restarts the run timer so the next completion time is measured from this reset.
            m_StartTime = Time.time;

            if (m_Player != null && m_HasStartPose)
            {
                m_Player.Teleport(m_StartPosition, m_StartRotation);
                // Sets the camera to the start yaw with zero pitch so the view matches the body
                // after the teleport.
                FirstPersonCameraRig camera = m_Player.GetComponentInChildren<FirstPersonCameraRig>();
                if (camera != null) { camera.SetLook(m_StartRotation.eulerAngles.y, 0f); }
            }

            // The stage is set before ApplyGoalLight so the light is chosen from the reset stage,
            // not from Complete.
            SetStage(Stage.OpenAmberBridge, true);
            ApplyGoalLight();
            m_OnReset.Invoke();
        }

        /// <summary>
        /// Static and independent of instance state. Complete, and any value not listed, falls
        /// through to the default text.
        /// </summary>
        public static string GetStageHeader(Stage stage)
        {
            switch (stage)
            {
                case Stage.OpenAmberBridge: return "STAGE 1 OF 5  |  AMBER BOUNCE";
                case Stage.CrossAmberBridge: return "STAGE 2 OF 5  |  2ND-FLOOR CROSSING";
                case Stage.ShiftToCyan: return "STAGE 3 OF 5  |  COMPLEMENTARY SHIFT";
                case Stage.CrossCyanBridge: return "STAGE 4 OF 5  |  3RD-FLOOR CROSSING";
                case Stage.ReachGoal: return "STAGE 5 OF 5  |  LANTERN BEACON";
                default: return "ROUTE COMPLETE";
            }
        }

        public string GetObjectiveText(Stage stage)
        {
            switch (stage)
            {
                case Stage.OpenAmberBridge:
                    return "Slide the big studio canvas into the sunbeam while it is AMBER (E at the canvas).";
                case Stage.CrossAmberBridge:
                    return "Warm amber bounce holds the 2nd-floor bridge. Climb the north stairs and cross it.";
                case Stage.ShiftToCyan:
                    return "Climb to the 3rd floor. From the west walkway, shift the canvas to CYAN (E).";
                case Stage.CrossCyanBridge:
                    return "Cool cyan bounce holds the 3rd-floor bridge. Cross it toward the lantern.";
                case Stage.ReachGoal:
                    return "Reach the glowing lantern at the end of the upper walkway.";
                default:
                    // Formats the stored completion time with one decimal place.
                    return string.Format("Courtyard restored in {0:F1}s. Press R to replay the route.", m_CompleteTime);
            }
        }

        Collider GroundUnderPlayer()
        {
            if (m_Player == null) { return null; }
            // Starting 0.3 above the pivot keeps the ray from starting inside the ground. It
            // checks all layers (~0) and ignores triggers, so only solid colliders count.
            Vector3 origin = m_Player.transform.position + Vector3.up * 0.3f;
            if (Physics.Raycast(origin, Vector3.down, out RaycastHit hit, 0.3f + m_GroundProbe, ~0,
                    QueryTriggerInteraction.Ignore))
            {
                return hit.collider;
            }
            return null;
        }

        bool PlayerNearGoal()
        {
            if (m_Player == null || m_Goal == null) { return false; }
            Vector3 delta = m_Player.transform.position - m_Goal.position;
            // A height gap of 2.5 or more rejects the goal, so standing on another floor directly
            // above or below it never completes the route.
            if (Mathf.Abs(delta.y) >= 2.5f) { return false; }
            // Squared distances avoid a square root. With radius 1.4 the limit is 1.96, so a
            // horizontal offset of (1, 1) gives 2 and is rejected.
            return new Vector2(delta.x, delta.z).sqrMagnitude <= m_GoalRadius * m_GoalRadius;
        }

        void ApplyGoalLight()
        {
            bool mastery = HasAllPrisms;
            if (m_SanctuaryCrownVisual != null) { m_SanctuaryCrownVisual.SetActive(mastery); }
            if (m_GoalLight == null) { return; }
            // Only Start, completion, reset and prism pickups call this, so other stage changes
            // leave the intensity unchanged.
            m_GoalLight.intensity = mastery ? m_GoalLightMastery : (m_Stage == Stage.Complete ? m_GoalLightComplete : m_GoalLightIdle);
        }
    }
}
