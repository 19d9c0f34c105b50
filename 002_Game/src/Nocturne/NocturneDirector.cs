/*
 * Runs a single night as a state machine over Phase. Title waits for the session menu. Dusk eases
 * the day cycle's hour toward night while candles are gathered. Night and Escape run the battery,
 * the sun-burst and the exit check until EndRun sets Ended. Start binds the candles and the
 * stalker's Caught callback and starts building the NavMesh, and nightfall waits until that
 * NavMesh is ready. Candles report back through OnCandleTaken and the sundial calls SunBurst. Each
 * frame the stalker's light readings feed the HUD meters and the overlay, and Restart reloads the
 * active scene instead of resetting fields.
 */
using System.Collections.Generic;
using TMPro;
using Unity.BuildingBlocks;
using Unity.BuildingBlocks.Gameplay;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Game.Nocturne
{
    /// <summary>
    /// Runs one night: at dusk the player gathers candles while the sky
    /// darkens; at nightfall the Hollow wakes and hunts. The torch drains a
    /// battery that recharges in the light, the sundial can bring back the sun
    /// a few times, and the run ends when the player is caught or reaches the
    /// exit with every candle. Also drives the HUD meters and the Light View
    /// Overlay [V].
    /// </summary>
    public class NocturneDirector : MonoBehaviour
    {
        /// <summary>
        /// Phases advance in one direction: Title, then Dusk, then Night or Escape, then Ended.
        /// Escape comes straight from Dusk if every candle was taken before nightfall, or from
        /// Night when the last candle is taken.
        /// </summary>
        public enum Phase { Title, Dusk, Night, Escape, Ended }

        [Header("Session")]
        [SerializeField] private PhotonicSessionMenu m_Menu;

        [Header("Actors")]
        [SerializeField] private KinematicMover m_Player;
        [SerializeField] private PhotonicTorchRig m_Torch;
        [SerializeField] private NocturneStalker m_Stalker;
        [Tooltip("The decorative fountain statue, hidden while the Hollow stands in its place.")]
        [SerializeField] private GameObject m_FountainStatue;

        [Header("Objectives")]
        [SerializeField] private NocturneCandle[] m_Candles;
        [Tooltip("Reach this point with every candle to escape.")]
        [SerializeField] private Transform m_Exit;
        /// <summary>
        /// This radius is measured horizontally only; UpdateNight separately requires the player to
        /// be within 2 units of the exit's height.
        /// </summary>
        [SerializeField, Min(0.5f)] private float m_ExitRadius = 2.2f;

        [Header("Day/Night (hours)")]
        [SerializeField] private float m_DuskStartHour = 17.6f;
        [SerializeField] private float m_NightHour = 21.6f;
        [SerializeField, Min(3f)] private float m_DuskSeconds = 22f;

        [Header("Navigation")]
        [Tooltip("NavMesh baked in the editor (Qualavo's collider meshes are not CPU-readable in players, so runtime baking only works in the editor). Bake with NocturneDirector.BakeNavMeshAsset.")]
        [SerializeField] private NavMeshData m_BakedNavMesh;

        [Header("HUD")]
        [SerializeField] private TMP_Text m_HeaderText;
        [SerializeField] private TMP_Text m_BodyText;
        [SerializeField] private TMP_Text m_MeterLabel;
        [SerializeField] private RectTransform m_MeterFill;
        [SerializeField] private Image m_MeterFillImage;
        [SerializeField] private TMP_Text m_StatusText;
        [SerializeField] private TMP_Text m_ControlsText;

        [Tooltip("Second meter: the light the Hollow itself measures.")]
        [SerializeField] private RectTransform m_HollowMeterFill;
        [SerializeField] private Image m_HollowMeterFillImage;
        [SerializeField] private TMP_Text m_HollowMeterText;
        [Tooltip("Threshold ticks on the two meters (player safe line, Hollow halt line).")]
        [SerializeField] private RectTransform m_PlayerSafeTick;
        [SerializeField] private RectTransform m_HollowHaltTick;

        [Header("Light View Overlay [V]")]
        [SerializeField] private CanvasGroup m_LightViewGroup;
        [SerializeField] private RawImage m_PlayerProbeImage;
        [SerializeField] private RawImage m_HollowProbeImage;
        [SerializeField] private TMP_Text m_LightViewText;

        [Tooltip("Teal danger volume whose weight follows how close the hunting Hollow is.")]
        [SerializeField] private Volume m_DangerVolume;

        [Header("Polish")]
        [SerializeField] private NocturneAudio m_Audio;
        [SerializeField] private NocturneCinematics m_Cinematics;
        [SerializeField] private NocturneCameraFeel m_Feel;

        [Header("Sundial Sun-Burst")]
        [SerializeField, Min(0)] private int m_SunBursts = 2;
        [SerializeField, Min(1f)] private float m_SunBurstHold = 5f;
        [Tooltip("How long the Hollow stays enraged (faster) after a sun-burst ends: the price of daylight.")]
        [SerializeField, Min(0f)] private float m_EnrageSeconds = 20f;
        [Tooltip("Extra NavMesh links (start, end pairs) bridging seams the bake leaves open, e.g. the 3rd-floor north thresholds.")]
        [SerializeField] private Vector3[] m_NavLinks = {
            new Vector3(-5f, 8f, 9.3f), new Vector3(-5f, 8f, 10.7f),
            new Vector3( 5f, 8f, 9.3f), new Vector3( 5f, 8f, 10.7f)
        };
        /// <summary>
        /// Both runtime source collection and the async build are limited to this box, which is
        /// also exposed through NavBounds.
        /// </summary>
        [SerializeField] private Bounds m_NavBounds = new Bounds(new Vector3(-3f, 6f, 1f), new Vector3(36f, 20f, 32f));

        [Header("Torch Battery")]
        [SerializeField, Min(5f)] private float m_TorchSeconds = 38f;
        [Tooltip("Seconds to recharge fully while standing in an ember sanctuary.")]
        [SerializeField, Min(1f)] private float m_RechargeSeconds = 9f;

        [Header("Audio")]
        [SerializeField] private AudioSource m_StingSource;
        [SerializeField] private AudioClip m_WakeSting;
        [SerializeField] private AudioClip m_CandleClip;
        [SerializeField] private AudioClip m_SunClip;

        [Tooltip("Meters show 0..this luminance.")]
        [SerializeField, Min(0.01f)] private float m_MeterFullLux = 0.3f;

        private Phase m_Phase = Phase.Title;
        private QualavoDayCycle m_DayCycle;
        private float m_PhaseTime;
        private float m_RunStart;
        private int m_Gathered;
        private float m_Battery = 1f;
        private int m_BurstsLeft;
        /// <summary>
        /// A value of -1 means no burst is running; a positive value is the Time.time at which the
        /// current burst's hold ends.
        /// </summary>
        private float m_BurstUntil = -1f;
        /// <summary>
        /// This is true during the 1.5 second ease from noon back to the night hour, and a new
        /// burst is refused while it lasts.
        /// </summary>
        private bool m_BurstReturning;
        private float m_BurstReturnStart;
        /// <summary>
        /// Starts at 0, so the stalker is not enraged by this timer until a first burst has fully
        /// returned to night.
        /// </summary>
        private float m_EnragedUntil;
        private NavMeshData m_NavData;
        private NavMeshDataInstance m_NavInstance;
        private readonly List<NavMeshLinkInstance> m_Links = new List<NavMeshLinkInstance>();
        /// <summary>
        /// Stays null on the prebaked path, so NavMeshReady then depends only on whether the
        /// instance is valid.
        /// </summary>
        private AsyncOperation m_NavBuild;
        private InputAction m_ResetAction;
        private string m_Flash;
        private float m_FlashUntil;

        public Phase CurrentPhase => m_Phase;
        public float Battery => m_Battery;
        public int Gathered => m_Gathered;
        public int CandleCount => m_Candles == null ? 0 : m_Candles.Length;
        /// <summary>
        /// Gates the end of dusk: the stalker is not awakened until the NavMesh data is registered
        /// and any async build has finished.
        /// </summary>
        public bool NavMeshReady => m_NavInstance.valid && (m_NavBuild == null || m_NavBuild.isDone);
        public Bounds NavBounds => m_NavBounds;

        private void Awake()
        {
            // Every TimeOfDay write in this class is guarded by HasSun, so the cycle is only
            // driven when a sun exists.
            m_DayCycle = new QualavoDayCycle(null);
            m_BurstsLeft = m_SunBursts;
            if (m_FountainStatue != null) m_FountainStatue.SetActive(false);
            if (m_DayCycle.HasSun) m_DayCycle.TimeOfDay = m_DuskStartHour;
            if (m_DangerVolume != null) m_DangerVolume.weight = 0f;
        }

        private void OnEnable()
        {
            // Actions are created here and disposed in OnDisable, so disabling and re-enabling the
            // component does not stack bindings or handlers.
            m_ResetAction = new InputAction("NocturneRestart", InputActionType.Button);
            m_ResetAction.AddBinding("<Keyboard>/r");
            m_ResetAction.AddBinding("<Gamepad>/select");
            // Restart is bound to R or the gamepad's select button and reloads the scene in any
            // phase, including Ended.
            m_ResetAction.performed += _ => Restart();
            m_ResetAction.Enable();
            if (m_Menu != null) m_Menu.RestartRequested += Restart;
            m_LightViewAction = new InputAction("NocturneLightView", InputActionType.Button);
            m_LightViewAction.AddBinding("<Keyboard>/v");
            m_LightViewAction.AddBinding("<Gamepad>/rightStickPress");
            // Only the flag flips here; UpdateLightReadouts fades the overlay toward it every
            // frame.
            m_LightViewAction.performed += _ => m_ShowLightView = !m_ShowLightView;
            m_LightViewAction.Enable();
        }

        private void OnDisable()
        {
            m_ResetAction?.Disable();
            m_ResetAction?.Dispose();
            m_ResetAction = null;
            if (m_Menu != null) m_Menu.RestartRequested -= Restart;
            m_LightViewAction?.Disable();
            m_LightViewAction?.Dispose();
            m_LightViewAction = null;
            // Removes the links and NavMesh data this component registered, so none of it is left
            // in the global NavMesh after the component goes away.
            foreach (var link in m_Links)
                if (NavMesh.IsLinkValid(link)) NavMesh.RemoveLink(link);
            m_Links.Clear();
            if (m_NavInstance.valid) NavMesh.RemoveNavMeshData(m_NavInstance);
            // Resetting to default makes valid false, so NavMeshReady reports false afterwards.
            m_NavInstance = default;
        }

        private void Start()
        {
            if (m_Candles != null)
                foreach (var candle in m_Candles)
                    if (candle != null) candle.Bind(this, m_Player != null ? m_Player.transform : null);
            // This assignment replaces any handler already on Caught rather than adding to it.
            if (m_Stalker != null) m_Stalker.Caught = OnCaught;
            BuildNavMesh();
            // Without a menu the run starts at once; otherwise the Title case in Update waits for
            // the menu to reach InGame.
            if (m_Menu == null) BeginDusk();
        }

        /// <summary>
        /// Uses the prebaked asset when assigned; otherwise bakes from the
        /// physics colliders at runtime.
        /// </summary>
        private void BuildNavMesh()
        {
            if (m_BakedNavMesh != null)
            {
                // The prebaked asset is usable immediately, so m_NavBuild stays null and
                // NavMeshReady depends only on this instance.
                m_NavInstance = NavMesh.AddNavMeshData(m_BakedNavMesh);
                AddNavLinks();
                return;
            }
            var sources = new List<NavMeshBuildSource>();
            // The mask takes every layer except 1, 2, 5 and 8, so colliders on those layers do not
            // shape the walkable surface.
            int layerMask = ~((1 << 1) | (1 << 2) | (1 << 5) | (1 << 8));
            NavMeshBuilder.CollectSources(m_NavBounds, layerMask, NavMeshCollectGeometry.PhysicsColliders, 0, new List<NavMeshBuildMarkup>(), sources);
            // The settings for agent type 0 are copied and their size, step and slope values are
            // overridden for this bake only.
            var settings = NavMesh.GetSettingsByID(0);
            settings.agentRadius = 0.4f;
            settings.agentHeight = 2.0f;
            settings.agentClimb = 0.45f;
            settings.agentSlope = 46f;
            // Empty data is registered first and then filled asynchronously; until m_NavBuild
            // finishes, NavMeshReady is false and dusk cannot end.
            m_NavData = new NavMeshData(settings.agentTypeID);
            m_NavInstance = NavMesh.AddNavMeshData(m_NavData);
            m_NavBuild = NavMeshBuilder.UpdateNavMeshDataAsync(m_NavData, settings, sources, m_NavBounds);
        }

        private void AddNavLinks()
        {
            if (m_NavLinks == null) return;
            // The loop steps two at a time and stops before an unpaired tail; five entries give
            // links (0,1) and (2,3).
            for (int i = 0; i + 1 < m_NavLinks.Length; i += 2)
            {
                var linkData = new NavMeshLinkData
                {
                    startPosition = m_NavLinks[i],
                    endPosition = m_NavLinks[i + 1],
                    width = 1.2f,
                    bidirectional = true,
                    costModifier = -1f,
                    area = 0,
                    agentTypeID = 0
                };
                m_Links.Add(NavMesh.AddLink(linkData));
            }
        }

        private void Update()
        {
            m_PhaseTime += Time.deltaTime;
            switch (m_Phase)
            {
                case Phase.Title:
                    // Dusk starts only once the menu reports Playing and more than two frames have
                    // run, so it never begins on the opening frames.
                    if (m_Menu != null && m_Menu.CurrentState == PhotonicSessionMenu.SessionState.Playing && Time.frameCount > 2)
                        BeginDusk();
                    break;
                case Phase.Dusk:
                    UpdateDusk();
                    break;
                case Phase.Night:
                case Phase.Escape:
                    UpdateNight();
                    break;
            }
            // The HUD is refreshed in every phase, including Title and Ended.
            UpdateHud();
        }

        private void BeginDusk()
        {
            m_Phase = Phase.Dusk;
            m_PhaseTime = 0f;
            m_RunStart = Time.time;
            Flash("The sun is going down. Gather the candles before the dark comes.", 6f);
        }

        private void UpdateDusk()
        {
            // t goes from 0 to 1 over m_DuskSeconds and is smoothstepped. At t = 0.25 the eased
            // value is 0.15625, which gives 17.6 + 0.15625 * 4 = 18.225 hours.
            float t = Mathf.Clamp01(m_PhaseTime / m_DuskSeconds);
            if (m_DayCycle.HasSun)
                m_DayCycle.TimeOfDay = Mathf.Lerp(m_DuskStartHour, m_NightHour, t * t * (3f - 2f * t));
            UpdateBattery();
            // Once t reaches 1, dusk holds at the night hour until the NavMesh is ready, and the
            // battery keeps updating meanwhile.
            if (t >= 1f && NavMeshReady)
            {
                // If every candle was taken during dusk, the run skips Night and goes straight to
                // Escape.
                m_Phase = m_Gathered >= CandleCount ? Phase.Escape : Phase.Night;
                m_PhaseTime = 0f;
                if (m_Stalker != null) m_Stalker.Awaken();
                m_DayCycle.SetNightMaterials(true);
                if (m_Audio != null) { m_Audio.PlayWake(); m_Audio.SetNightActive(true); }
                else Play(m_WakeSting, 1f);
                if (m_Feel != null) m_Feel.Kick(0.35f);
                Flash("The fountain is empty. Something walks the courtyard. Stay in the ember light.", 6f);
            }
        }

        private void UpdateNight()
        {
            UpdateBattery();
            UpdateSunBurst();
            if (m_Stalker != null)
            {
                // The stalker is enraged for the window after a sun-burst and for the whole Escape
                // phase.
                m_Stalker.Enraged = Time.time < m_EnragedUntil || CurrentPhase == Phase.Escape;
                // Danger tint: teal rises as it closes in, so the dark is never silent.
                float proximity = m_Stalker.IsHunting
                    ? Mathf.InverseLerp(12f, 2f, m_Stalker.DistanceToPlayer)
                    : 0f;
                // InverseLerp(12, 2, d) gives 0 at 12 units or farther, 1 at 2 or closer and 0.5
                // at 7. The weight moves 2 per second, so a full swing takes half a second.
                if (m_DangerVolume != null)
                    m_DangerVolume.weight = Mathf.MoveTowards(m_DangerVolume.weight, proximity, Time.deltaTime * 2f);
            }
            if (m_Phase == Phase.Escape && m_Exit != null && m_Player != null)
            {
                var offset = m_Player.transform.position - m_Exit.position;
                // An offset of (1.5, 0.5, 1.5) has a horizontal length of about 2.12, which is
                // within 2.2, so the run is won. After EndRun sets Ended, this method no longer
                // runs.
                if (Mathf.Abs(offset.y) < 2f && new Vector2(offset.x, offset.z).magnitude <= m_ExitRadius)
                    EndRun(true);
            }
        }

        private void UpdateBattery()
        {
            if (m_Torch == null) return;
            // Recharging depends on the stalker's PlayerInLight, so without a stalker the battery
            // never refills.
            bool lit = m_Stalker != null && m_Stalker.PlayerInLight;
            // The battery drains whenever the torch is on, even in light; it recharges only with
            // the torch off and the player lit.
            if (m_Torch.IsTorchOn)
                m_Battery -= Time.deltaTime / m_TorchSeconds;
            else if (lit)
                m_Battery += Time.deltaTime / m_RechargeSeconds;
            m_Battery = Mathf.Clamp01(m_Battery);
            // When the battery is empty, the torch is switched off once; later frames skip this
            // because IsTorchOn is then false.
            if (m_Battery <= 0f && m_Torch.IsTorchOn)
            {
                m_Torch.SetTorchActive(false);
                Flash("The torch is dead. Find an ember lantern to recharge it.", 4f);
            }
        }

        /// <summary>Sundial Engine: the real sun comes out for a few seconds.</summary>
        public void SunBurst()
        {
            // Calls outside Night and Escape, or while a burst or its return is in progress, are
            // ignored without spending a charge.
            if ((m_Phase != Phase.Night && m_Phase != Phase.Escape) || m_BurstUntil > 0f || m_BurstReturning) return;
            if (m_BurstsLeft <= 0) { Flash("The sundial is spent.", 3f); return; }
            m_BurstsLeft--;
            m_BurstUntil = Time.time + m_SunBurstHold;
            // The sun is set to a midday hour for the hold; UpdateSunBurst then eases it back.
            if (m_DayCycle.HasSun) m_DayCycle.TimeOfDay = 12.5f;
            if (m_Audio != null) m_Audio.PlaySun(); else Play(m_SunClip, 0.9f);
            Flash($"The real sun is back for a moment: it burns in the sunlight, but not in the shadows. ({m_BurstsLeft} left)", m_SunBurstHold);
        }

        private void UpdateSunBurst()
        {
            // When the hold ends, the burst is cleared to -1 and the 1.5 second return toward the
            // night hour begins.
            if (m_BurstUntil > 0f && Time.time >= m_BurstUntil)
            {
                m_BurstUntil = -1f;
                m_BurstReturning = true;
                m_BurstReturnStart = Time.time;
            }
            if (!m_BurstReturning) return;
            float t = Mathf.Clamp01((Time.time - m_BurstReturnStart) / 1.5f);
            if (m_DayCycle.HasSun) m_DayCycle.TimeOfDay = Mathf.Lerp(12f, m_NightHour, t);
            if (t >= 1f)
            {
                m_BurstReturning = false;
                // Enrage starts only after the return ends. With the defaults, that is a 5 second
                // hold plus 1.5 seconds of return, followed by 20 seconds of rage.
                m_EnragedUntil = Time.time + m_EnrageSeconds;
                Play(m_WakeSting, 0.8f);
            }
        }

        public void OnCandleTaken(NocturneCandle candle)
        {
            // Each call counts as one candle, and reaching CandleCount unlocks the exit.
            m_Gathered++;
            if (m_Audio != null) m_Audio.PlayCandle(); else Play(m_CandleClip, 0.9f);
            if (m_Gathered >= CandleCount)
            {
                // During Dusk the phase stays Dusk; UpdateDusk then sees the full count and goes
                // to Escape at nightfall.
                if (m_Phase == Phase.Night) m_Phase = Phase.Escape;
                Flash("All candles gathered. Get back out through the entrance. It knows.", 6f);
            }
            else Flash($"Candle {m_Gathered} of {CandleCount}.", 3f);
        }

        private void OnCaught()
        {
            // This guard keeps a catch after an escape, or a second catch, from ending the run
            // again.
            if (m_Phase == Phase.Ended) return;
            EndRun(false);
        }

        private void EndRun(bool escaped)
        {
            m_Phase = Phase.Ended;
            // The run time is taken before any cinematic plays, so the cinematic is not counted.
            float seconds = Time.time - m_RunStart;
            if (m_Torch != null) m_Torch.SetTorchActive(false);
            if (m_Cinematics != null)
            {
                var cameraRig = m_Player != null ? m_Player.GetComponentInChildren<FirstPersonCameraRig>() : null;
                // The callback captures the outcome and the time, so the result screen shows the
                // values from the moment the run ended.
                System.Action showOutcome = () => ShowOutcome(escaped, seconds);
                if (escaped) m_Cinematics.PlayEscape(showOutcome);
                else m_Cinematics.PlayCaught(m_Stalker != null ? m_Stalker.transform : null, cameraRig, showOutcome);
            }
            else
            {
                // Without cinematics, the danger tint jumps straight to clear on escape or to full
                // on capture.
                if (m_DangerVolume != null) m_DangerVolume.weight = escaped ? 0f : 1f;
                ShowOutcome(escaped, seconds);
            }
        }

        private void ShowOutcome(bool escaped, float seconds)
        {
            // 75.3 seconds formats as "1:15.3"; anything under a minute, such as 42.4, formats as
            // "42.4s".
            string time = seconds >= 60f ? $"{(int)(seconds / 60f)}:{seconds % 60f:00.0}" : $"{seconds:F1}s";
            // The outcome is only shown through the menu; with no menu assigned, nothing is
            // presented.
            if (m_Menu != null)
                m_Menu.PresentOutcome(escaped ? "YOU ESCAPED THE NOCTURNE" : "THE HOLLOW TOOK YOU",
                    escaped
                        ? $"TIME  {time}\nCANDLES  {m_Gathered} / {CandleCount}\nSUNDIAL CHARGES LEFT  {m_BurstsLeft}"
                        : $"SURVIVED  {time}\nCANDLES  {m_Gathered} / {CandleCount}\nStay in the ember light. The beam buys you seconds.");
        }

        public void Restart()
        {
            // The menu sits on Time.timeScale = 0; a fresh session starts running.
            Time.timeScale = 1f;
            // A scene outside the build list has a build index of -1, so index 0 is loaded in that
            // case.
            var scene = SceneManager.GetActiveScene();
            SceneManager.LoadScene(scene.buildIndex >= 0 ? scene.buildIndex : 0);
        }

        private void Flash(string text, float seconds)
        {
            // There is a single flash slot, so a newer message replaces an older one and restarts
            // its timer.
            m_Flash = text;
            m_FlashUntil = Time.time + seconds;
        }

        private void Play(AudioClip clip, float volume)
        {
            if (m_StingSource != null && clip != null) m_StingSource.PlayOneShot(clip, volume);
        }

        private void UpdateHud()
        {
            string header, body;
            switch (m_Phase)
            {
                case Phase.Title:
                case Phase.Dusk:
                    header = "DUSK";
                    body = $"Gather the candles ({m_Gathered}/{CandleCount}) while there is still light.";
                    break;
                case Phase.Night:
                    header = "NIGHT  ·  IT IS HUNTING";
                    body = $"Candles {m_Gathered}/{CandleCount}. Keep to the ember light. The torch beam drives it back.";
                    break;
                case Phase.Escape:
                    header = "ESCAPE";
                    body = "Run for the entrance. It is faster now.";
                    break;
                default:
                    header = "";
                    body = "";
                    break;
            }
            // An active flash replaces the phase's body text, while the header still follows the
            // phase.
            if (Time.time < m_FlashUntil && !string.IsNullOrEmpty(m_Flash)) body = m_Flash;
            SetText(m_HeaderText, header);
            SetText(m_BodyText, body);
            UpdateLightReadouts();
            // The battery is shown as a rounded percentage, so 0.456 reads "TORCH 46%".
            SetText(m_StatusText, $"TORCH {Mathf.RoundToInt(m_Battery * 100f)}%  ·  CANDLES {m_Gathered}/{CandleCount}  ·  " +
                (m_BurstsLeft > 0 ? $"SUNDIAL x{m_BurstsLeft}" : "SUNDIAL SPENT"));
        }

        /// <summary>
        /// These colours are shared by the two meters: Ember for lit or halted, and Teal for the
        /// Hollow's dark readings.
        /// </summary>
        private static readonly Color Ember = new Color(1f, 0.62f, 0.25f);
        private static readonly Color Teal = new Color(0.35f, 0.95f, 0.85f);

        /// <summary>
        /// This is set by the V binding in OnEnable and read by the overlay fade below.
        /// </summary>
        private bool m_ShowLightView;
        private InputAction m_LightViewAction;
        /// <summary>
        /// The countdown uses unscaled time, so the text readouts keep refreshing every 0.2 seconds
        /// even while the menu pauses time.
        /// </summary>
        private float m_ReadoutTimer;

        /// <summary>The renderer's numbers made visible: the two eyes side by side.</summary>
        private void UpdateLightReadouts()
        {
            if (m_Stalker == null) return;
            // PlayerLux is the light at the player and MeasuredLux is the light the stalker reads
            // at itself, both on the same meter scale.
            float player = m_Stalker.PlayerLux, hollow = m_Stalker.MeasuredLux;
            SetBar(m_MeterFill, player);
            if (m_MeterFillImage != null)
            {
                // The player bar turns ember while the stalker counts the player as lit, and
                // blue-grey otherwise.
                m_MeterFillImage.color = m_Stalker.PlayerInLight
                    ? Ember : new Color(0.32f, 0.42f, 0.62f);
            }
            SetBar(m_HollowMeterFill, hollow);
            if (m_HollowMeterFillImage != null)
            {
                // White at the burn line, ember at the halt line, teal below.
                m_HollowMeterFillImage.color = hollow >= m_Stalker.BurnLux
                    ? Color.white
                    : (hollow >= m_Stalker.HaltLux ? Ember : Teal);
            }

            // The ticks use the same lux scale as the bars, so a bar reaching its tick means that
            // threshold has been crossed.
            SetTick(m_PlayerSafeTick, m_Stalker.PlayerSafeLux);
            SetTick(m_HollowHaltTick, m_Stalker.HaltLux);

            if (m_LightViewGroup != null)
            {
                // The fade runs 6 alpha per second in unscaled time, so it takes about 0.17
                // seconds and works while paused.
                m_LightViewGroup.alpha = Mathf.MoveTowards(m_LightViewGroup.alpha,
                    m_ShowLightView ? 1f : 0f, Time.unscaledDeltaTime * 6f);
                if (m_ShowLightView)
                {
                    // Probe textures are reassigned only while the overlay is shown and the meters
                    // exist.
                    if (m_PlayerProbeImage != null && m_Stalker.PlayerMeter != null)
                        m_PlayerProbeImage.texture = m_Stalker.PlayerMeter.ProbeTexture;
                    if (m_HollowProbeImage != null && m_Stalker.SelfMeter != null)
                        m_HollowProbeImage.texture = m_Stalker.SelfMeter.ProbeTexture;
                }
            }

            m_ReadoutTimer -= Time.unscaledDeltaTime;
            if (m_ReadoutTimer > 0f) return;
            m_ReadoutTimer = 0.2f;
            // Bars, ticks and the fade run every frame; only these strings are throttled.
            string state = m_Stalker.CurrentState switch
            {
                NocturneStalker.State.Burning => "BURNING",
                NocturneStalker.State.Halted => "HELD AT THE LIGHT'S EDGE",
                NocturneStalker.State.Hunting => "HUNTING IN THE DARK",
                NocturneStalker.State.Waking => "WAKING",
                _ => "STILL",
            };
            SetText(m_HollowMeterText, $"IT  {hollow:F3}  ·  {state}");
            SetText(m_MeterLabel, (m_Stalker.PlayerInLight)
                ? $"YOU  {player:F3}  ·  IN LIGHT" : $"YOU  {player:F3}  ·  IN THE DARK");
            SetText(m_LightViewText,
                $"LIGHT VIEW  ·  what the renderer measures\n" +
                $"<color=#FFB060>YOU</color>  {player:F3}  (safe ≥ {m_Stalker.PlayerSafeLux:F2})      " +
                $"<color=#5FF2D9>IT</color>  {hollow:F3}  (halts ≥ {m_Stalker.HaltLux:F2}, burns ≥ {m_Stalker.BurnLux:F2})\n" +
                $"Remembered lit spots: {m_Stalker.RememberedLitSpots}      [V] close");
        }

        private void SetBar(RectTransform fill, float lux)
        {
            // Only anchorMax.x changes, so the bar's width is the clamped fraction; 0.45 lux on a
            // 0.3 scale clamps to a full bar.
            if (fill != null) fill.anchorMax = new Vector2(Mathf.Clamp01(lux / m_MeterFullLux), 1f);
        }

        private void SetTick(RectTransform tick, float lux)
        {
            if (tick == null) return;
            // Setting min and max to the same x pins the tick to one point along the bar, while
            // its vertical anchors stay as they were.
            float t = Mathf.Clamp01(lux / m_MeterFullLux);
            tick.anchorMin = new Vector2(t, tick.anchorMin.y);
            tick.anchorMax = new Vector2(t, tick.anchorMax.y);
        }

        private static void SetText(TMP_Text t, string value)
        {
            // Comparing first avoids assigning an unchanged string to the text component every
            // frame.
            if (t != null && t.text != value) t.text = value;
        }
    }
}
