/*
 * Runs a four-state session overlay (Playing, Title, Paused, Victory) over a first-person rig.
 * Every non-Playing state sets Time.timeScale to 0, so the scene keeps rendering while gameplay
 * stops. Entering from Playing snapshots the cursor and parks the camera rig's look and cursor
 * control, and leaving restores both. Keyboard and gamepad actions are built in OnEnable and
 * disposed in OnDisable, alongside button and director listeners. The director's completion and
 * prism events feed the victory card and the local best time and prism records in PlayerPrefs.
 * These records are also shown on the title and pause cards.
 */
using System;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TMPro;
using Unity.BuildingBlocks.Gameplay;
using Unity.Scripting.LifecycleManagement;

namespace Game
{
    /// <summary>
    /// Session overlay for the Photonic route — three full-screen modal states
    /// over the FirstPersonCameraRig, all driven with <c>Time.timeScale = 0</c>
    /// so the world stays visible behind the cards:
    /// <list type="bullet">
    /// <item><b>Title</b> (first frame of play): title card with the local best records.</item>
    /// <item><b>Pause</b> (Esc / P / Start): session controls + quit, reversible at
    /// any time.</item>
    /// <item><b>Victory</b> (route complete): run time and prism collection results,
    /// with the local best-result comparison.</item>
    /// </list>
    /// The cards are assigned as serialized references and shown or hidden through
    /// their canvas groups.
    /// </summary>
    [DisallowMultipleComponent]
    [NoAutoStaticsCleanup]
    public class PhotonicSessionMenu : MonoBehaviour
    {
        /// <summary>
        /// Playing is the only state in which time runs. Each other state shows exactly one card.
        /// </summary>
        public enum SessionState { Playing, Title, Paused, Victory }

        public const string PrefKeyBestTime = "Qualavo_Photonic_BestTimeSec";
        public const string PrefKeyBestPrisms = "Qualavo_Photonic_BestPrisms";

        [Header("References")]
        [SerializeField] private PhotonicPuzzleDirector m_Director;
        [SerializeField] private GraphicRaycaster m_GraphicRaycaster;
        [SerializeField] private CanvasGroup m_PauseCardGroup;
        [SerializeField] private TMP_Text m_BestRecordText;
        [SerializeField] private Button m_ResumeButton;
        [SerializeField] private Button m_RestartButton;
        [SerializeField] private Button m_QuitButton;
        [SerializeField] private CanvasGroup m_TitleCardGroup;
        [SerializeField] private TMP_Text m_TitleRecordText;
        [SerializeField] private Button m_EnterButton;

        [Header("Opening Title Vista")]
        [Tooltip("Shown on launch in Play Mode/standalone; world keeps rendering behind it while gameplay time is frozen.")]
        [SerializeField] private bool m_ShowTitleOnStart = true;

        [Header("Sanctuary Completion Modal")]
        [SerializeField] private CanvasGroup m_VictoryCardGroup;
        [SerializeField] private TMP_Text m_VictoryHeadlineText;
        [SerializeField] private TMP_Text m_VictoryStatsText;
        [SerializeField] private Button m_VictoryContinueButton;
        [SerializeField] private Button m_VictoryRestartButton;

        /// <summary>
        /// The starting value matters: EnterOverlay snapshots the cursor and rig only when leaving
        /// Playing.
        /// </summary>
        private SessionState m_State = SessionState.Playing;
        private InputAction m_PauseAction;
        private InputAction m_ConfirmAction;
        private CursorLockMode m_PriorLockMode = CursorLockMode.Locked;
        /// <summary>
        /// These cursor fields are read only once m_HasSavedCursorState is true, which means one
        /// snapshot has been taken from Playing.
        /// </summary>
        private bool m_PriorCursorVisible;
        private bool m_HasSavedCursorState;
        private FirstPersonCameraRig m_CameraRig;
        /// <summary>
        /// This flag guards against a second suspend overwriting the rig's real settings with the
        /// false values written during suspension.
        /// </summary>
        private bool m_RigSuspended;
        private bool m_RigPriorLookEnabled = true;
        private bool m_RigPriorLockCursor = true;

        public SessionState CurrentState => m_State;
        /// <summary>
        /// Static so that other scripts can test for the overlay without holding a reference.
        /// ApplyOverlayVisuals keeps it in step with the state.
        /// </summary>
        public static bool IsOverlayActive { get; private set; }

        /// <summary>
        /// SubsystemRegistration runs before the first scene loads, so a stale true from an earlier
        /// play session cannot survive when domain reload is off.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            IsOverlayActive = false;
        }

        public bool IsPaused => m_State == SessionState.Paused;
        public bool IsGameplayFrozen => m_State != SessionState.Playing;

        public PhotonicPuzzleDirector Director
        {
            get => m_Director;
            set => m_Director = value;
        }

        public bool ShowTitleOnStart
        {
            get => m_ShowTitleOnStart;
            set => m_ShowTitleOnStart = value;
        }

        /// <summary>
        /// -1 means no record; every reader treats any value of 0 or below as unset.
        /// </summary>
        public float BestTimeSeconds => PlayerPrefs.GetFloat(PrefKeyBestTime, -1f);

        public int BestPrismCount => PlayerPrefs.GetInt(PrefKeyBestPrisms, 0);

        public string LastVictorySummary { get; private set; } = string.Empty;

        private void Awake()
        {
            // The state is still Playing here, so all cards start hidden and the raycaster
            // disabled before Start may open the title.
            ApplyOverlayVisuals();
        }

        private void Start()
        {
            // The title is shown only in play, and only when a title card exists to show it.
            if (Application.isPlaying && m_ShowTitleOnStart && m_TitleCardGroup != null)
            {
                ShowTitle();
            }
        }

        private void OnEnable()
        {
            // Fresh actions are created on each enable and disposed on disable, so handlers and
            // bindings never pile up across enable cycles.
            m_PauseAction = new InputAction("TogglePauseMenu", InputActionType.Button);
            m_PauseAction.AddBinding("<Keyboard>/escape");
            m_PauseAction.AddBinding("<Keyboard>/p");
            m_PauseAction.AddBinding("<Gamepad>/start");
            m_PauseAction.performed += OnPausePerformed;
            m_PauseAction.Enable();

            m_ConfirmAction = new InputAction("ConfirmSessionOverlay", InputActionType.Button);
            m_ConfirmAction.AddBinding("<Keyboard>/enter");
            m_ConfirmAction.AddBinding("<Keyboard>/space");
            m_ConfirmAction.AddBinding("<Gamepad>/buttonSouth");
            m_ConfirmAction.performed += OnConfirmPerformed;
            m_ConfirmAction.Enable();

            if (m_ResumeButton != null)
            {
                m_ResumeButton.onClick.AddListener(Resume);
            }

            if (m_RestartButton != null)
            {
                m_RestartButton.onClick.AddListener(RestartRoute);
            }

            if (m_QuitButton != null)
            {
                m_QuitButton.onClick.AddListener(QuitToDesktop);
            }

            if (m_EnterButton != null)
            {
                m_EnterButton.onClick.AddListener(EnterCourtyard);
            }

            if (m_VictoryContinueButton != null)
            {
                m_VictoryContinueButton.onClick.AddListener(ContinueExploring);
            }

            if (m_VictoryRestartButton != null)
            {
                m_VictoryRestartButton.onClick.AddListener(RestartRoute);
            }

            // The director is subscribed only here. A director assigned through the property while
            // the component is enabled gets no listeners until the next enable, and OnDisable
            // unsubscribes whichever director is set then.
            if (m_Director != null)
            {
                m_Director.OnCompleted.AddListener(HandleRouteCompleted);
                m_Director.OnPrismCountChanged.AddListener(HandlePrismCountChanged);
            }

            RefreshRecordDisplay();
        }

        private void OnDisable()
        {
            // Closing any open overlay on disable puts back the time scale, cursor and rig before
            // the input that could close it is torn down.
            if (m_State != SessionState.Playing)
            {
                ExitOverlay();
            }

            DisposeAction(ref m_PauseAction, OnPausePerformed);
            DisposeAction(ref m_ConfirmAction, OnConfirmPerformed);

            if (m_ResumeButton != null)
            {
                m_ResumeButton.onClick.RemoveListener(Resume);
            }

            if (m_RestartButton != null)
            {
                m_RestartButton.onClick.RemoveListener(RestartRoute);
            }

            if (m_QuitButton != null)
            {
                m_QuitButton.onClick.RemoveListener(QuitToDesktop);
            }

            if (m_EnterButton != null)
            {
                m_EnterButton.onClick.RemoveListener(EnterCourtyard);
            }

            if (m_VictoryContinueButton != null)
            {
                m_VictoryContinueButton.onClick.RemoveListener(ContinueExploring);
            }

            if (m_VictoryRestartButton != null)
            {
                m_VictoryRestartButton.onClick.RemoveListener(RestartRoute);
            }

            if (m_Director != null)
            {
                m_Director.OnCompleted.RemoveListener(HandleRouteCompleted);
                m_Director.OnPrismCountChanged.RemoveListener(HandlePrismCountChanged);
            }
        }

        private void OnDestroy()
        {
            IsOverlayActive = false;
            // Time scale is reset only when it is exactly 0, so another value set elsewhere is
            // left alone.
            if (Time.timeScale == 0f)
            {
                Time.timeScale = 1f;
            }
        }

        // ------------------------------------------------------------------
        // Public surface (button OnClick targets are component+method pairs).
        // ------------------------------------------------------------------

        public void TogglePause()
        {
            SetPaused(!IsPaused);
        }

        public void Resume()
        {
            SetPaused(false);
        }

        /// <summary>
        /// Pausing works only from Playing, and unpausing only from Paused, so neither can end a
        /// title or victory state.
        /// </summary>
        public void SetPaused(bool paused)
        {
            if (paused)
            {
                if (m_State == SessionState.Playing)
                {
                    RefreshRecordDisplay();
                    EnterOverlay(SessionState.Paused);
                }
            }
            else if (m_State == SessionState.Paused)
            {
                ExitOverlay();
            }
        }

        /// <summary>
        /// Opens the title card over the live courtyard. Gameplay time freezes
        /// while the world stays visible behind the card until the player commits.
        /// </summary>
        public void ShowTitle()
        {
            RefreshRecordDisplay();
            EnterOverlay(SessionState.Title);
        }

        /// <summary>
        /// Toggles the icon field guide. Pure view state; allowed while frozen too.
        /// </summary>
        public void ToggleControls()
        {
            // The HUD on this object is tried first, then any HUD in the scene. With neither, the
            // call does nothing.
            PhotonicPuzzleHud hud = GetComponent<PhotonicPuzzleHud>();
            if (hud == null)
            {
                hud = FindAnyObjectByType<PhotonicPuzzleHud>();
            }

            if (hud != null)
            {
                hud.ShowFieldGuide = !hud.ShowFieldGuide;
            }
        }

        /// <summary>
        /// Commits the title vista and releases the thawed course to the player.
        /// </summary>
        public void EnterCourtyard()
        {
            // This guard keeps the confirm key and the enter button from dismissing pause or
            // victory.
            if (m_State != SessionState.Title)
            {
                return;
            }

            // Only a HUD on this object has its guide closed; a HUD found elsewhere by
            // ToggleControls stays as it is.
            PhotonicPuzzleHud hud = GetComponent<PhotonicPuzzleHud>();
            if (hud != null)
            {
                hud.ShowFieldGuide = false;
            }

            ExitOverlay();
        }

        /// <summary>
        /// Dismisses the sanctuary modal, keeps the course state, and thaws time scale.
        /// </summary>
        public void ContinueExploring()
        {
            if (m_State != SessionState.Victory)
            {
                return;
            }

            ExitOverlay();
        }

        /// <summary>
        /// Host-installable restart intent. When unset, the pause modal performs a
        /// courtyard-local puzzle reset. Hosts can route the intent to a full world
        /// restore without this component taking ownership of it.
        /// </summary>
        public event System.Action RestartRequested;

        /// <summary>
        /// Presents a host-authored outcome view for another route while reusing the
        /// same reversible Victory overlay and record plumbing.
        /// </summary>
        public void PresentOutcome(string headline, string stats)
        {
            if (m_VictoryHeadlineText != null)
            {
                m_VictoryHeadlineText.text = headline;
            }

            if (m_VictoryStatsText != null)
            {
                m_VictoryStatsText.text = stats;
            }

            LastVictorySummary = stats;
            // When another overlay is already open, only the state and cards change. The cursor
            // and rig snapshot taken from Playing is kept.
            if (m_State == SessionState.Playing)
            {
                EnterOverlay(SessionState.Victory);
            }
            else
            {
                m_State = SessionState.Victory;
                ApplyOverlayVisuals();
            }
        }

        public void RestartRoute()
        {
            // The overlay is left first, so time runs again and the rig is restored before any
            // reset logic executes.
            if (m_State != SessionState.Playing)
            {
                ExitOverlay();
            }

            // A subscriber to RestartRequested replaces the director reset completely; the two
            // never both run.
            if (RestartRequested != null)
            {
                RestartRequested.Invoke();
            }
            else if (m_Director != null)
            {
                m_Director.ResetPuzzle();
            }
        }

        public void QuitToDesktop()
        {
            // Time scale is restored before quitting. Application.Quit has no effect in the
            // editor, and the scale change remains there.
            Time.timeScale = 1f;
            Application.Quit();
        }

        // ------------------------------------------------------------------
        // Victory + local records (PlayerPrefs; intentionally storefront-agnostic).
        // ------------------------------------------------------------------

        /// <summary>
        /// Presents the sanctuary modal from host-authored facts. Returns true
        /// when this presentation set a new fastest-completion record.
        /// </summary>
        public bool PresentVictory(float completionSeconds, int collectedPrisms, int totalPrisms)
        {
            float previousBest = BestTimeSeconds;
            // This is evaluated before RecordRunMetrics overwrites the stored best. For example, a
            // previous best of 95 s and a run of 90 s give true, and a first run with no record
            // gives true for any positive time.
            bool newBest = completionSeconds > 0f && (previousBest <= 0f || completionSeconds < previousBest);
            RecordRunMetrics(completionSeconds, collectedPrisms);

            LastVictorySummary = BuildVictorySummary(completionSeconds, previousBest, collectedPrisms, totalPrisms);
            // Mastery needs a positive total, so a route with no prisms never counts as mastered.
            bool mastery = totalPrisms > 0 && collectedPrisms >= totalPrisms;
            if (m_VictoryHeadlineText != null)
            {
                m_VictoryHeadlineText.text = mastery ? "SANCTUARY ILLUMINATED" : "SANCTUARY REACHED";
            }

            if (m_VictoryStatsText != null)
            {
                m_VictoryStatsText.text = LastVictorySummary;
            }

            if (m_State == SessionState.Playing)
            {
                EnterOverlay(SessionState.Victory);
            }
            else
            {
                m_State = SessionState.Victory;
                ApplyOverlayVisuals();
            }

            return newBest;
        }

        public static string BuildVictorySummary(float completionSeconds, float previousBestSeconds, int collectedPrisms, int totalPrisms)
        {
            // A run of 90 s against a previous 95 s gives "RUN TIME  1:30.0", then "NEW BEST
            // −5.0s", then the prism line. A run time of 0 or less drops the record line entirely.
            string timeLine = completionSeconds > 0f
                ? $"RUN TIME  {FormatClock(completionSeconds)}"
                : "RUN TIME  —";

            string recordLine;
            if (completionSeconds <= 0f)
            {
                recordLine = string.Empty;
            }
            else if (previousBestSeconds <= 0f)
            {
                recordLine = "<color=#FFAE42>FIRST RECORDED ASCENT</color>";
            }
            else if (completionSeconds < previousBestSeconds)
            {
                recordLine = $"<color=#7CF2A6>NEW BEST  −{previousBestSeconds - completionSeconds:F1}s</color>";
            }
            else
            {
                recordLine = $"<color=#B9C0CC>BEST {FormatClock(previousBestSeconds)}  (+{completionSeconds - previousBestSeconds:F1}s)</color>";
            }

            // A negative total is shown as 0, and with a total of 0 the mastery line is never
            // chosen.
            int safeTotal = Mathf.Max(0, totalPrisms);
            string prismLine = safeTotal > 0 && collectedPrisms >= safeTotal
                ? $"<color=#FFE066>CHROMATIC PRISMS  {collectedPrisms} / {safeTotal}  ·  MASTERY</color>"
                : $"CHROMATIC PRISMS  {collectedPrisms} / {safeTotal}";

            return string.IsNullOrEmpty(recordLine)
                ? $"{timeLine}\n{prismLine}"
                : $"{timeLine}\n{recordLine}\n{prismLine}";
        }

        /// <summary>
        /// For 65.2 s: minutes = 1, rest = 5.2, giving "1:05.2". For 42 s: minutes = 0, giving
        /// "42.0s". Zero or negative input gives a dash.
        /// </summary>
        public static string FormatClock(float seconds)
        {
            if (seconds <= 0f)
            {
                return "—";
            }

            int minutes = Mathf.FloorToInt(seconds / 60f);
            float rest = seconds - minutes * 60f;
            return minutes > 0 ? $"{minutes}:{rest:00.0}" : $"{rest:F1}s";
        }

        /// <summary>
        /// Time is stored only when it is positive and faster than the record, and prisms only when
        /// the count exceeds the record. Disk is written only if something changed, and the record
        /// text always refreshes.
        /// </summary>
        public void RecordRunMetrics(float completionSeconds, int collectedPrisms)
        {
            bool saved = false;
            if (completionSeconds > 0f)
            {
                float best = BestTimeSeconds;
                if (best <= 0f || completionSeconds < best)
                {
                    PlayerPrefs.SetFloat(PrefKeyBestTime, completionSeconds);
                    saved = true;
                }
            }

            if (collectedPrisms > BestPrismCount)
            {
                PlayerPrefs.SetInt(PrefKeyBestPrisms, collectedPrisms);
                saved = true;
            }

            if (saved)
            {
                PlayerPrefs.Save();
            }

            RefreshRecordDisplay();
        }

        public void RefreshRecordDisplay()
        {
            // With no director, or a director reporting zero prisms, the display falls back to a
            // total of 5.
            int total = m_Director != null && m_Director.TotalPrismCount > 0 ? m_Director.TotalPrismCount : 5;
            // The live collected count is shown when it is higher than the stored best, so a run
            // in progress appears before it is saved.
            int bestPrisms = Mathf.Max(BestPrismCount, m_Director != null ? m_Director.CollectedPrismCount : 0);
            float bestTime = BestTimeSeconds;
            string timeLabel = bestTime > 0f ? $"BEST TIME  {FormatClock(bestTime)}" : "BEST TIME  —";
            string record = $"{timeLabel}     ·     BEST PRISMS  {bestPrisms} / {total}";
            if (m_BestRecordText != null)
            {
                m_BestRecordText.text = record;
            }

            if (m_TitleRecordText != null)
            {
                m_TitleRecordText.text = record;
            }
        }

        // ------------------------------------------------------------------
        // Internals.
        // ------------------------------------------------------------------

        private void EnterOverlay(SessionState state)
        {
            // The snapshot is taken only from Playing. Moving Title to Victory, for example, keeps
            // the cursor and rig settings from before the first overlay.
            if (m_State == SessionState.Playing)
            {
                m_PriorLockMode = Cursor.lockState;
                m_PriorCursorVisible = Cursor.visible;
                m_HasSavedCursorState = true;
                SuspendCameraRig();
            }

            m_State = state;
            Time.timeScale = 0f;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            ApplyOverlayVisuals();
        }

        private void ExitOverlay()
        {
            // Time always restarts here, whichever overlay was open.
            m_State = SessionState.Playing;
            Time.timeScale = 1f;

            // Restore the rig FIRST so its next Update applies its own cursor
            // policy, then override with our saved preference if the rig did
            // not end up re-locking (look disabled / lock-cursor off).
            bool rigWillLock = m_RigSuspended && m_RigPriorLockCursor;
            RestoreCameraRig();
            if (m_HasSavedCursorState)
            {
                // If the rig had LockCursor on, the cursor ends locked and hidden. If neither the
                // rig nor the earlier lock mode locked it, the cursor is freed with its earlier
                // visibility.
                bool lockCursor = rigWillLock || m_PriorLockMode != CursorLockMode.None;
                Cursor.lockState = lockCursor ? CursorLockMode.Locked : CursorLockMode.None;
                Cursor.visible = !lockCursor && m_PriorCursorVisible;
            }

            ApplyOverlayVisuals();
        }

        // The rig rewrites Cursor.lockState/visible from its own presentation
        // settings every Update while it is enabled; it must be parked for the
        // duration of the overlay. Suspending LookEnabled/LockCursor stops cursor
        // ownership while leaving the rig itself enabled.
        private void SuspendCameraRig()
        {
            // Edit-mode calls never touch the rig.
            if (!Application.isPlaying)
            {
                return;
            }

            if (m_CameraRig == null)
            {
                m_CameraRig = FindAnyObjectByType<FirstPersonCameraRig>();
            }

            // Without a rig there is nothing to park. The already-suspended check keeps the first
            // saved settings.
            if (m_CameraRig == null || m_RigSuspended)
            {
                return;
            }

            m_RigPriorLookEnabled = m_CameraRig.LookEnabled;
            m_RigPriorLockCursor = m_CameraRig.LockCursor;
            m_CameraRig.LookEnabled = false;
            m_CameraRig.LockCursor = false;
            m_RigSuspended = true;
        }

        private void RestoreCameraRig()
        {
            // The flag is cleared even when the rig has since been destroyed, so the next suspend
            // takes a fresh snapshot.
            if (!m_RigSuspended || m_CameraRig == null)
            {
                m_RigSuspended = false;
                return;
            }

            m_CameraRig.LookEnabled = m_RigPriorLookEnabled;
            m_CameraRig.LockCursor = m_RigPriorLockCursor;
            m_RigSuspended = false;
        }

        private void ApplyOverlayVisuals()
        {
            // This is the single place where the static flag, the raycaster and the three cards
            // are synced with the state.
            bool active = m_State != SessionState.Playing;
            IsOverlayActive = active;

            if (m_GraphicRaycaster != null)
            {
                m_GraphicRaycaster.enabled = active;
            }

            SetGroupVisible(m_PauseCardGroup, m_State == SessionState.Paused);
            SetGroupVisible(m_TitleCardGroup, m_State == SessionState.Title);
            SetGroupVisible(m_VictoryCardGroup, m_State == SessionState.Victory);
        }

        private static void SetGroupVisible(CanvasGroup group, bool visible)
        {
            if (group == null)
            {
                return;
            }

            // Zero alpha alone would leave a hidden card catching clicks, so interactivity and
            // raycast blocking are switched off with it.
            group.alpha = visible ? 1f : 0f;
            group.interactable = visible;
            group.blocksRaycasts = visible;
        }

        private void HandleRouteCompleted()
        {
            if (m_Director == null)
            {
                return;
            }

            // Without a victory card the run is only recorded, and play continues with no state
            // change.
            if (m_VictoryCardGroup != null)
            {
                PresentVictory(
                    m_Director.CompleteTimeSeconds,
                    m_Director.CollectedPrismCount,
                    m_Director.TotalPrismCount);
            }
            else
            {
                RecordRunMetrics(m_Director.CompleteTimeSeconds, m_Director.CollectedPrismCount);
            }
        }

        private void HandlePrismCountChanged(int collected, int total)
        {
            // A time of -1 skips the time record, so each collection saves only a higher prism
            // count.
            RecordRunMetrics(-1f, collected);
        }

        // ------------------------------------------------------------------
        // Input handling.
        // ------------------------------------------------------------------

        private void OnPausePerformed(InputAction.CallbackContext ctx)
        {
            // Pause toggles Paused, dismisses Victory, and does nothing on Title, which only
            // confirm can leave.
            switch (m_State)
            {
                case SessionState.Playing:
                    SetPaused(true);
                    break;
                case SessionState.Paused:
                    SetPaused(false);
                    break;
                case SessionState.Victory:
                    ContinueExploring();
                    break;
                case SessionState.Title:
                    break;
            }
        }

        private void OnConfirmPerformed(InputAction.CallbackContext ctx)
        {
            // Confirm keys act only on the title card; in every other state they do nothing here.
            if (m_State == SessionState.Title)
            {
                EnterCourtyard();
            }
        }

        /// <summary>
        /// The handler is unsubscribed, and the action disabled, disposed and cleared through ref,
        /// so a repeat call returns early.
        /// </summary>
        private static void DisposeAction(ref InputAction action, Action<InputAction.CallbackContext> handler)
        {
            if (action == null)
            {
                return;
            }

            action.performed -= handler;
            action.Disable();
            action.Dispose();
            action = null;
        }
    }
}
