/*
 * Runs a shadow-matching puzzle: the lamp throws props onto a sheet whose rendered pixels m_Screen
 * reads, and this component drives the whole round from title to tally. Start readies the scene,
 * captures the sheet's baseline and waits for Confirm. BeginRiddle then poses the riddle's props
 * at random until a well-sized shadow appears, stores those poses and the captured target, and
 * scatters the props again. During Play, Update lets the player carry, turn and tilt props,
 * compares the live shadow with the goal, and Solve awards stars once the match holds. Many steps
 * wait on the screen's Reads count so the shadow has been read again before it is trusted, and a
 * "-shadow-demo" argument plays every riddle automatically and saves screenshots.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Game.Detective;
using TMPro;
using Unity.BuildingBlocks.Gameplay;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Game.ShadowCourt
{
    public sealed class ShadowCourtGame : MonoBehaviour
    {
        [SerializeField] ShadowCourtUI m_UI;
        [SerializeField] ShadowScreen m_Screen;
        [SerializeField] DetectiveAudio m_Audio;
        /// <summary>
        /// The lamp is switched off briefly on the first riddle so the sheet can be read with and
        /// without it, and the log reports its shadow setting.
        /// </summary>
        [SerializeField] Light m_Lamp;
        /// <summary>
        /// Centre and axes of the box in which riddles are posed; PoseRandomly offsets along its
        /// right and forward axes but along world up for height.
        /// </summary>
        [SerializeField] Transform m_Stage;
        /// <summary>
        /// Where the player is teleported at start, provided it is set and the player has a
        /// KinematicMover.
        /// </summary>
        [SerializeField] Transform m_StartPoint;

        Character m_Player;
        FirstPersonCameraRig m_Rig;
        ShadowProp[] m_Props;
        DetectiveAmbience m_Ambience;

        InputAction m_Interact;
        InputAction m_Confirm;
        InputAction m_Hint;
        InputAction m_Reset;
        InputAction m_TurnL;
        InputAction m_TurnR;
        InputAction m_TiltU;
        InputAction m_TiltD;

        void Awake()
        {
            // Looked up once here; either may be null, and the control code checks for that before
            // using them.
            m_Player = FindAnyObjectByType<Character>();
            m_Rig = FindAnyObjectByType<FirstPersonCameraRig>();
            // Only props active at this moment are collected, so a prop that is inactive now is
            // never part of a riddle and is never sent home.
            m_Props = FindObjectsByType<ShadowProp>(FindObjectsInactive.Exclude);

            // Each action is a button with one or two bindings; Make skips the second when it is
            // null.
            m_Interact = Make("<Keyboard>/e", "<Gamepad>/buttonWest");   // E, Gamepad X
            m_Confirm = Make("<Keyboard>/enter", "<Keyboard>/space");
            m_Hint = Make("<Keyboard>/h", null);
            m_Reset = Make("<Keyboard>/backspace", null);
            m_TurnL = Make("<Keyboard>/q", null);
            m_TurnR = Make("<Keyboard>/r", null);
            m_TiltU = Make("<Keyboard>/t", null);
            m_TiltD = Make("<Keyboard>/g", null);

            // Only these four react to a press; turn and tilt are held keys, polled every frame
            // with IsPressed in UpdateHeld.
            m_Interact.performed += _ => OnInteract();
            m_Confirm.performed += _ => OnConfirm();
            m_Hint.performed += _ => Hint();
            m_Reset.performed += _ => ResetProps();
        }

        static InputAction Make(string a, string b)
        {
            var ac = new InputAction(type: InputActionType.Button);
            ac.AddBinding(a);
            if (b != null) ac.AddBinding(b);
            return ac;
        }

        /// <summary>
        /// Builds a fresh array on every call; it exists so that all eight actions can be enabled,
        /// disabled and disposed together.
        /// </summary>
        IEnumerable<InputAction> All
        {
            get
            {
                return new[] { m_Interact, m_Confirm, m_Hint, m_Reset, m_TurnL, m_TurnR, m_TiltU, m_TiltD };
            }
        }

        /// <summary>
        /// Awake runs before OnEnable, so the actions exist by the time they are enabled here.
        /// </summary>
        void OnEnable() { foreach (var a in All) a.Enable(); }
        void OnDisable() { foreach (var a in All) a.Disable(); }
        void OnDestroy() { foreach (var a in All) a.Dispose(); }

        // ─────────────────────────────────────────────────────────────────────
        //  Flow
        // ─────────────────────────────────────────────────────────────────────

        public enum Mode { Title, Reveal, Play, Solved, Done }
        /// <summary>
        /// Goes Title, Reveal, Play, Solved, then Reveal again for each further riddle, and Done
        /// after the last; the input handlers check it before acting.
        /// </summary>
        Mode m_Mode;
        public Mode CurrentMode { get { return m_Mode; } }

        IEnumerator Start()
        {
            // The demo flag is checked here as well as further down so that the game keeps running
            // unfocused from the start of Start.
            if (!string.IsNullOrEmpty(Arg("-shadow-demo"))) Application.runInBackground = true;

            // The painting hanging off the fairy lights is built for the DJ mark and wears the DJ
            // photo, which belongs to another puzzle. Put the right canvas on it.
            new QualavoDayCycle(null) { TimeOfDay = 19.6f }.SetNight(false);
            // The move goes through the mover rather than the transform, and it is skipped when
            // the start point, the player or the mover is missing.
            if (m_StartPoint != null && m_Player != null && m_Player.TryGetComponent(out KinematicMover mover))
                mover.Teleport(m_StartPoint.position, m_StartPoint.rotation);
            SwapPainting();

            // Added at runtime; Update feeds it Playing, Walking and Tension every frame.
            m_Ambience = gameObject.AddComponent<DetectiveAmbience>();
            m_Ambience.Init(m_Audio);

            // Menu state: the player is locked, the cursor is free and the view is steered toward
            // the sheet until play begins.
            TakeControl(freeCursor: true);
            SteerView(m_Screen.transform.position);
            m_UI.ShowTitle(true);
            m_UI.SetViews(m_Screen.TargetTexture, m_Screen.LiveTexture);

            // Six fresh reads let the sheet settle before the first baseline is taken.
            yield return WaitReads(6);
            m_Screen.CaptureBaseline();
            StartCoroutine(m_UI.FadeTo(0f, 1.6f));

            var demo = Arg("-shadow-demo");
            if (!string.IsNullOrEmpty(demo)) StartCoroutine(Demo(demo));
        }

        /// <summary>
        /// The courtyard was built for the DJ mark and its hidden fireflies. It still has that
        /// model's canvases on it, and the DJ mark has come out of the scene entirely, so this
        /// painting either wears the wrong photograph or the mark's leftover marquee.
        /// </summary>
        static void SwapPainting()
        {
            // If this material cannot be loaded, matching renderers are hidden instead of
            // retextured.
            var canvas = Resources.Load<Material>("Detective/Canvas_Sundial");
            foreach (var r in FindObjectsByType<Renderer>(FindObjectsInactive.Include))
            {
                // sharedMaterials hands back a copy of the array, so the edits below reach the
                // renderer only when the array is written back.
                var mats = r.sharedMaterials;
                bool swapped = false;
                for (int i = 0; i < mats.Length; i++)
                {
                    if (mats[i] == null) continue;
                    if (!mats[i].name.StartsWith("Canvas_Small")) continue;
                    if (canvas != null) mats[i] = canvas;
                    else r.enabled = false;
                    swapped = true;
                    Debug.Log("[ShadowCourt] replaced the DJ canvas on " + r.name);
                }
                // Written back only when a slot matched and the material exists; a renderer that
                // was hidden keeps its old array.
                if (swapped && canvas != null) r.sharedMaterials = mats;
            }

            // These were for the DJ's marker, which is gone. Leave them and a picture of a sundial
            // hangs next to absent fireflies.
            foreach (var t in FindObjectsByType<Transform>(FindObjectsInactive.Include))
                if (t.name.StartsWith("FirefliesToMark") || t.name.StartsWith("DJMark"))
                    t.gameObject.SetActive(false);
        }

        /// <summary>
        /// Yields until the screen has completed n more reads, or until six seconds of unscaled
        /// time pass, so a reader that stops counting cannot stall the flow forever. Example: with
        /// Reads at 40 and n of 3, it waits for 43.
        /// </summary>
        IEnumerator WaitReads(int n)
        {
            var target = m_Screen.Reads + n;
            var until = Time.unscaledTime + 6f;
            while (m_Screen.Reads < target && Time.unscaledTime < until) yield return null;
        }

        // ─────────────────────────────────────────────────────────────────────
        //  Control
        // ─────────────────────────────────────────────────────────────────────

        void TakeControl(bool freeCursor)
        {
            // Locks only when not already locked, so repeated calls do no harm; the rig's own look
            // input is switched off while LookWhileLocked is set, and LateUpdate steers the view
            // with SetLook.
            if (m_Player != null && !m_Player.IsLocked) m_Player.Lock();
            if (m_Rig != null)
            {
                m_Rig.LookWhileLocked = true;
                m_Rig.LookEnabled = false;
                m_Rig.LockCursor = !freeCursor;
            }
            // A free cursor is for the title and the cards, where buttons are clicked; during the
            // reveal the cursor is hidden and locked.
            Cursor.lockState = freeCursor ? CursorLockMode.None : CursorLockMode.Locked;
            Cursor.visible = freeCursor;
        }

        void GiveControl()
        {
            // Steering has to stop here, or LateUpdate would keep pulling the player's view back
            // to the sheet.
            m_Steering = false;
            if (m_Player != null && m_Player.IsLocked) m_Player.Unlock();
            if (m_Rig != null) { m_Rig.LookWhileLocked = false; m_Rig.LookEnabled = true; m_Rig.LockCursor = true; }
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
        }

        bool m_Steering;
        Vector3 m_SteerTarget;

        /// <summary>
        /// Only records the point; LateUpdate turns the view toward it every frame until
        /// GiveControl clears m_Steering.
        /// </summary>
        void SteerView(Vector3 p)
        {
            m_Steering = true;
            m_SteerTarget = p;
        }

        void LateUpdate()
        {
            if (!m_Steering || m_Rig == null || Camera.main == null) return;
            // Yaw and pitch aim at the target: a point ahead along +z gives yaw 0 and one along +x
            // gives 90; pitch is negated, so a point above the camera gives a negative angle.
            var d = m_SteerTarget - Camera.main.transform.position;
            float yaw = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
            float pitch = -Mathf.Atan2(d.y, new Vector2(d.x, d.z).magnitude) * Mathf.Rad2Deg;
            // Exponential easing that behaves the same at any frame rate: at 60 fps k is about
            // 0.08, so each frame closes roughly 8% of the remaining angle. LerpAngle takes the
            // short way round for yaw across ±180.
            float k = 1f - Mathf.Exp(-Time.unscaledDeltaTime * 5f);
            m_Rig.SetLook(Mathf.LerpAngle(m_Rig.Yaw, yaw, k), Mathf.Lerp(m_Rig.Pitch, pitch, k));
        }

        // ─────────────────────────────────────────────────────────────────────
        //  Riddles
        // ─────────────────────────────────────────────────────────────────────

        sealed class Riddle
        {
            public string Title;
            public string Hint;
            /// <summary>
            /// Display names that BeginRiddle matches against each ShadowProp's DisplayName; a name
            /// with no matching prop is skipped.
            /// </summary>
            public string[] Props;

        }

        // Easiest first: each riddle adds one more prop to the beam.
        static readonly Riddle[] s_Riddles =
        {
            new Riddle { Title = "The Shield", Hint = "One shape. Hang it in the light, then turn and tilt it until the edges agree. Nearer the lamp, bigger the shadow.",
                Props = new[] { "the shield" } },
            new Riddle { Title = "A Seat for a Bottle", Hint = "Two things. Distance from the lamp changes the size of a shadow.",
                Props = new[] { "the stool", "the bottle" } },
            new Riddle { Title = "The Smith's Arms", Hint = "Three shapes overlap into one silhouette. Find the biggest first.",
                Props = new[] { "the shield", "the axe", "the sword" } },
            new Riddle { Title = "The Painter's Still Life", Hint = "Four things. Tilt them: a palette edge-on is a line, face-on a moon.",
                Props = new[] { "the palette", "the paint can", "the bottle", "the stool" } },
        };

        /// <summary>
        /// Falls back to 0 when there is no screen; Update reads m_Screen directly instead.
        /// </summary>
        public float Match { get { return m_Screen != null ? m_Screen.Match : 0f; } }
        public IReadOnlyList<ShadowProp> PuzzleProps { get { return m_Puzzle; } }
        public int RiddleCount { get { return s_Riddles.Length; } }
        public int RiddleIndex { get { return m_Index; } }
        int m_Index;

        /// <summary>
        /// From the title, Confirm starts riddle one, and on a solved card it advances; in Reveal,
        /// Play and Done it does nothing.
        /// </summary>
        void OnConfirm()
        {
            if (m_Mode == Mode.Title) { StartCoroutine(BeginRiddle(0)); return; }
            if (m_Mode == Mode.Solved && m_UI.CardOpen) NextRiddle();
        }

        /// <summary>
        /// Reached from Confirm, from the card's button and from the demo; after the last riddle it
        /// shows the finale instead of starting another.
        /// </summary>
        void NextRiddle()
        {
            m_UI.HideCard();
            if (m_Index + 1 < s_Riddles.Length) { StartCoroutine(BeginRiddle(m_Index + 1)); return; }
            Finale();
        }

        /// <summary>
        /// Full extents of the posing box; PoseRandomly uses half of each, so positions span ±0.6,
        /// ±0.5 and ±0.55 around the stage.
        /// </summary>
        [SerializeField] Vector3 m_StageSize = new Vector3(1.2f, 1f, 1.1f);
        /// <summary>
        /// Match needed to solve; it also scales the ambience tension and chooses the prompt text.
        /// </summary>
        [SerializeField] float m_Goal = 0.78f;
        /// <summary>
        /// Longest raycast, in metres, for spotting a prop to pick up.
        /// </summary>
        [SerializeField] float m_Reach = 3.6f;

        /// <summary>
        /// Runs as a coroutine over several seconds; Mode stays Reveal throughout, so the input
        /// handlers ignore the player until it sets Play at the very end.
        /// </summary>
        public IEnumerator BeginRiddle(int index)
        {
            m_Index = index;
            var riddle = s_Riddles[index];

            m_Mode = Mode.Reveal;
            m_UI.ShowTitle(false);
            m_UI.ShowHud(true);
            m_UI.SetPuzzle("RIDDLE " + Roman(index + 1) + " OF " + Roman(s_Riddles.Length), riddle.Title, riddle.Hint);
            TakeControl(freeCursor: false);
            SteerView(m_Screen.transform.position);
            // Anything still held is let go first, so it cannot keep being moved while the riddle
            // is set.
            Drop();
            m_Screen.ClearTarget();

            m_Puzzle.Clear();
            foreach (var name in riddle.Props)
            {
                // The Contains check lets two entries with the same name claim two different props
                // instead of the same one twice.
                var p = Array.Find(m_Props, x => x.DisplayName == name && !m_Puzzle.Contains(x));
                if (p != null) m_Puzzle.Add(p);
            }

            // Everything goes back first so only this riddle's props are left on the stage.
            foreach (var p in m_Props) p.SendHome();

            // A directional light with no shadows throws nothing, and nothing thrown means no screen
            // reader and no puzzle. Say why, loudly, if that is what this pipeline is doing.
            var pipeline = GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;
            Debug.Log("[ShadowCourt] props " + m_Props.Length + ", riddle pieces " + m_Puzzle.Count
                + ", lamp shadows " + (m_Lamp != null ? m_Lamp.shadows.ToString() : "none")
                + ", pipeline " + (pipeline != null ? pipeline.name + " addShadows=" + pipeline.supportsAdditionalLightShadows : "?")
                + ", lamp at " + (m_Lamp != null ? m_Lamp.transform.position.ToString("F2") : "-"));
            // Four reads after everything has gone home, so the sheet is read with the stage
            // empty.
            yield return WaitReads(4);

            // Prove the screen is reading light, not merely reading the painting. If the sheet says
            // the same thing with the lamp off, every "correct" answer is this painting's own shape.
            if (m_Lamp != null && index == 0)
            {
                // Done only on the first riddle; both means are logged for comparison, and play
                // continues whatever they show.
                float lit = m_Screen.LiveMean;
                m_Lamp.enabled = false;
                yield return WaitReads(3);
                Debug.Log("[ShadowCourt] sheet light with lamp " + lit.ToString("F3") + ", without " + m_Screen.LiveMean.ToString("F3"));
                m_Lamp.enabled = true;
                yield return WaitReads(3);
            }

            // The baseline is taken again with the stage empty and the lamp back on, just before
            // any prop is posed.
            m_Screen.CaptureBaseline();
            m_UI.Toast("The lamp is lit. Watch the sheet: the riddle is being set.", 4f);
            foreach (var p in m_Puzzle) p.SetGhost(true);

            // Seeded from the clock, so each playthrough sets different riddles; the index term
            // separates riddles started in the same tick.
            var rng = new System.Random(Environment.TickCount + index * 7919);
            var best = new List<Pose>();
            float bestScore = -1f;
            // Share of the sheet the shadow should cover, which grows with the number of props and
            // is capped at 30%: one prop wants 13% and four want 28%.
            float want = Mathf.Min(0.08f + 0.05f * m_Puzzle.Count, 0.30f);
            // Up to 24 random layouts are tried, each judged after three fresh reads; the best one
            // is kept even if none is good enough to stop early.
            for (int attempt = 0; attempt < 24; attempt++)
            {
                foreach (var p in m_Puzzle) PoseRandomly(p, rng);
                yield return WaitReads(3);

                float cov = m_Screen.Coverage;
                // The score peaks at 1 when coverage equals want and falls off linearly on either
                // side. Example with want 0.13: coverage 0.065 scores 0.5, coverage 0.23 scores 1
                // − 0.10/0.30 ≈ 0.67, and coverage of 0.43 or more scores 0.
                float score = cov <= want ? cov / want : Mathf.Clamp01(1f - (cov - want) / 0.30f);
                // Shadow touching the sheet's border is penalised so that the silhouette sits
                // inside the frame: an edge of 5% keeps 0.7 of the score, and an edge of about
                // 16.7% or more zeroes it.
                score *= Mathf.Clamp01(1f - m_Screen.EdgeShadow * 6f);
                Debug.Log("[ShadowCourt] riddle " + index + " attempt " + attempt + ": shadow covers " + (cov * 100f).ToString("F1") + "% of the sheet, edge " + (m_Screen.EdgeShadow * 100f).ToString("F1") + "%, score " + score.ToString("F2"));
                // bestScore starts at −1, so the first attempt is always recorded and best is
                // never shorter than m_Puzzle.
                if (score > bestScore)
                {
                    bestScore = score;
                    best.Clear();
                    foreach (var p in m_Puzzle) best.Add(new Pose(p.Centre, p.transform.rotation));
                }
                // A score above 0.9 is good enough to stop early.
                if (score > 0.9f) break;
            }
            // best was filled in m_Puzzle order, so index i restores the pose of the same prop.
            for (int i = 0; i < m_Puzzle.Count; i++) m_Puzzle[i].SetPoseByCentre(best[i].position, best[i].rotation);

            yield return WaitReads(3);
            // TargetPose is read back from the props after they have settled, so it matches the
            // shadow captured next; Hint and PlaceAtTargets rely on it.
            foreach (var p in m_Puzzle) p.TargetPose = new Pose(p.Centre, p.transform.rotation);
            m_Screen.CaptureTarget();

            m_Audio.Bell();
            // Pause so the player sees the finished riddle before the props go home.
            yield return new WaitForSecondsRealtime(1.8f);
            m_Audio.Whoosh();
            foreach (var p in m_Puzzle) { p.SendHome(); p.SetGhost(false); }

            m_UI.Toast("Rebuild the riddle. " + Names() + " waiting by the arcades. Hang "
                + (m_Puzzle.Count == 1 ? "it" : "them") + " in the beam.", 6f);
            // The clock and the hint count start only now, so the reveal never costs the player
            // stars.
            m_Hints = 0;
            m_PuzzleStart = Time.unscaledTime;
            m_Mode = Mode.Play;
            GiveControl();
        }

        /// <summary>
        /// Builds the list of props for the toast. Example with three props: "&lt;b&gt;The
        /// shield&lt;/b&gt;, &lt;b&gt;the axe&lt;/b&gt; and &lt;b&gt;the sword&lt;/b&gt; are"; with
        /// one prop it gives "&lt;b&gt;The shield&lt;/b&gt; is".
        /// </summary>
        string Names()
        {
            var parts = new List<string>();
            foreach (var p in m_Puzzle) parts.Add("<b>" + p.DisplayName + "</b>");
            if (parts.Count == 1) return Cap(parts[0]) + " is";
            return Cap(string.Join(", ", parts.GetRange(0, parts.Count - 1)) + " and " + parts[parts.Count - 1]) + " are";
        }

        /// <summary>
        /// Capitalises the first character after the first '&gt;', which is the letter inside the
        /// opening &lt;b&gt; tag; a string with no '&gt;', or one that ends right after it, comes
        /// back unchanged.
        /// </summary>
        static string Cap(string s)
        {
            int gt = s.IndexOf('>') + 1;
            return gt > 0 && gt < s.Length ? s.Substring(0, gt) + char.ToUpperInvariant(s[gt]) + s.Substring(gt + 1) : s;
        }

        void PoseRandomly(ShadowProp p, System.Random rng)
        {
            // Each draw is uniform in [−1, 1); C# evaluates arguments left to right, so a given
            // seed always yields the same layout.
            Func<float> r = () => (float)rng.NextDouble() * 2f - 1f;
            var pos = m_Stage.position
                + m_Stage.right * r() * m_StageSize.x * 0.5f
                + Vector3.up * r() * m_StageSize.y * 0.5f
                + m_Stage.forward * r() * m_StageSize.z * 0.5f;
            // Starts facing along the stage's forward axis, then adds up to ±20° pitch, ±50° yaw
            // and ±35° roll.
            var rot = Quaternion.LookRotation(m_Stage.forward) * Quaternion.Euler(r() * 20f, r() * 50f, r() * 35f);
            p.SetPoseByCentre(pos, rot);
        }

        // ─────────────────────────────────────────────────────────────────────
        //  Play
        // ─────────────────────────────────────────────────────────────────────

        readonly RaycastHit[] m_Hits = new RaycastHit[16];
        /// <summary>
        /// Props of the current riddle, in the riddle's name order; BeginRiddle refills it each
        /// time.
        /// </summary>
        readonly List<ShadowProp> m_Puzzle = new List<ShadowProp>();
        ShadowProp m_Focused;
        ShadowProp m_Held;
        /// <summary>
        /// Carry distance from the camera; it is set on pickup and changed by the scroll wheel.
        /// </summary>
        float m_HoldDist = 1.8f;
        float m_PuzzleStart;
        int m_Hints;
        /// <summary>
        /// Seconds the shadow has stayed at goal with nothing held; Solve fires once this passes
        /// 0.8.
        /// </summary>
        float m_HeldMatch;
        /// <summary>
        /// Stars summed across all riddles for the finale; only reloading the scene resets it.
        /// </summary>
        int m_TotalStars;

        void Update()
        {
            if (m_Ambience != null)
            {
                // Tension rises with the match toward the goal and is capped at 0.8; walking
                // sounds play only while the player's hands are empty.
                m_Ambience.Playing = m_Mode != Mode.Title;
                m_Ambience.Walking = m_Mode == Mode.Play && m_Held == null;
                m_Ambience.Tension = m_Mode == Mode.Play ? Mathf.Clamp01(m_Screen.Match / m_Goal) * 0.8f : 0f;
            }

            if (m_Mode == Mode.Reveal || m_Mode == Mode.Play) m_UI.SetMatch(m_Screen.Match, m_Goal);
            // Outside Play the prompt is cleared, and no picking up, carrying or solving happens.
            if (m_Mode != Mode.Play) { m_UI.SetPrompt(null); return; }

            float t = Time.unscaledTime - m_PuzzleStart;
            // Shows the clock as m:ss, so 75 s reads 1:15, with the hint count appended once a
            // hint has been taken.
            m_UI.SetClock((int)(t / 60f) + ":" + ((int)(t % 60f)).ToString("00") + (m_Hints > 0 ? "  ·  hints " + m_Hints : ""));

            // The held prop moves first, and focus is sought only when the hands are empty, so a
            // carried prop never shows a pick-up prompt.
            UpdateHeld();
            m_Focused = m_Held == null ? FindProp() : null;

            if (m_Held != null)
                m_UI.SetPrompt(m_Screen.Match >= m_Goal
                    ? "<color=" + DetectiveUiKit.Hex(DetectiveUiKit.Gold) + ">[E]</color>  Let go to lock the shadow in"
                    : "<color=" + DetectiveUiKit.Hex(DetectiveUiKit.Gold) + ">[E]</color>  Let go of " + m_Held.DisplayName);
            else
                m_UI.SetPrompt(m_Focused != null ? "<color=" + DetectiveUiKit.Hex(DetectiveUiKit.Gold) + ">[E]</color>  Pick up " + m_Focused.DisplayName : null);

            // Solving needs the match to stay at or above goal for more than 0.8 s with nothing in
            // hand, so passing through a good pose while carrying does not count; any dip resets
            // the timer.
            if (m_Held == null && m_Screen.Match >= m_Goal)
            {
                m_HeldMatch += Time.unscaledDeltaTime;
                if (m_HeldMatch > 0.8f) Solve();
            }
            else m_HeldMatch = 0f;
        }

        ShadowProp FindProp()
        {
            var cam = Camera.main;
            if (cam == null) return null;
            // Casts from the camera straight ahead, triggers included; up to 16 hits come back in
            // no set order, so the nearest hit belonging to a ShadowProp is chosen below.
            int n = Physics.RaycastNonAlloc(new Ray(cam.transform.position, cam.transform.forward), m_Hits, m_Reach, ~0, QueryTriggerInteraction.Collide);
            ShadowProp best = null; float bd = float.MaxValue;
            for (int i = 0; i < n; i++)
            {
                // Colliders on child objects still count, through the nearest ShadowProp above
                // them in the hierarchy.
                var p = m_Hits[i].collider.GetComponentInParent<ShadowProp>();
                if (p != null && m_Hits[i].distance < bd) { best = p; bd = m_Hits[i].distance; }
            }
            return best;
        }

        void UpdateHeld()
        {
            if (m_Held == null) return;
            var cam = Camera.main;
            if (cam == null) return;

            float scroll = Mouse.current != null ? Mouse.current.scroll.ReadValue().y : 0f;
            // Each frame with any scroll moves the prop 0.12 m nearer or farther, whatever the
            // size of the scroll, within 0.7 to 4.5 m.
            if (Mathf.Abs(scroll) > 0.01f) m_HoldDist = Mathf.Clamp(m_HoldDist + Mathf.Sign(scroll) * 0.12f, 0.7f, 4.5f);

            float dt = Time.unscaledDeltaTime;
            var rot = m_Held.transform.rotation;
            // Rotations are pre-multiplied, so they apply in world space: turns are about world up
            // at 110° a second and tilts about the camera's right axis at 80° a second, scaled by
            // frame time.
            if (m_TurnL.IsPressed()) rot = Quaternion.AngleAxis(-110f * dt, Vector3.up) * rot;
            if (m_TurnR.IsPressed()) rot = Quaternion.AngleAxis(110f * dt, Vector3.up) * rot;
            if (m_TiltU.IsPressed()) rot = Quaternion.AngleAxis(-80f * dt, cam.transform.right) * rot;
            if (m_TiltD.IsPressed()) rot = Quaternion.AngleAxis(80f * dt, cam.transform.right) * rot;

            var target = cam.transform.position + cam.transform.forward * m_HoldDist;
            // Position eases toward a point straight ahead, closing about 21% of the gap each
            // frame at 60 fps; rotation is applied at once, without easing.
            var pos = Vector3.Lerp(m_Held.Centre, target, 1f - Mathf.Exp(-dt * 14f));
            m_Held.SetPoseByCentre(pos, rot);
        }

        void OnInteract()
        {
            // Acts only in Play: a press while holding drops the prop, otherwise it takes the
            // focused one.
            if (m_Mode != Mode.Play) return;
            if (m_Held != null) { Drop(); return; }
            if (m_Focused == null) return;
            m_Held = m_Focused;
            m_Held.Held = true;
            // The carry distance starts at the current distance, clamped to 1.1–3 m, so the prop
            // does not jump to a fixed spot when picked up.
            m_HoldDist = Mathf.Clamp(Vector3.Distance(Camera.main.transform.position, m_Held.Centre), 1.1f, 3f);
            m_Audio.Click();
        }

        void Drop()
        {
            // With nothing held it returns without playing a sound.
            if (m_Held == null) return;
            m_Held.Held = false;
            m_Held = null;
            m_Audio.Tick();
        }

        void ResetProps()
        {
            // Only in Play; the held prop is dropped first so that it is not carried away from
            // home on the next frame.
            if (m_Mode != Mode.Play) return;
            Drop();
            foreach (var p in m_Puzzle) p.SendHome();
            m_UI.Toast("Everything back by the arcades.", 2.5f);
        }

        void Hint()
        {
            if (m_Mode != Mode.Play) return;
            // Picks the riddle prop whose centre is farthest from where it hung when the riddle
            // was set; the hint count rises only when a glow is actually shown.
            ShadowProp worst = null; float wr = -1f;
            foreach (var p in m_Puzzle)
            {
                if (!p.TargetPose.HasValue) continue;
                float r = Vector3.Distance(p.Centre, p.TargetPose.Value.position);
                if (r > wr) { wr = r; worst = p; }
            }
            if (worst == null) return;
            m_Hints++;
            StartCoroutine(GlowAt(worst.TargetPose.Value.position));
            m_UI.Toast("A glow marks where " + worst.DisplayName + " hung when the riddle was set.", 4f);
            m_Audio.Chime();
        }

        static IEnumerator GlowAt(Vector3 p)
        {
            var go = new GameObject("HintGlow");
            go.transform.position = p;
            var l = go.AddComponent<Light>();
            l.type = LightType.Point;
            l.color = new Color(0.55f, 0.8f, 1f);
            l.range = 1.6f;
            // The glow light casts no shadows of its own.
            l.shadows = LightShadows.None;
            for (float t = 0f; t < 3.5f; t += Time.unscaledDeltaTime)
            {
                // Intensity follows half a sine over 3.5 s with a fast flicker on top: at 1.75 s
                // it swings between 3.6 and 6.
                l.intensity = Mathf.Sin(Mathf.Clamp01(t / 3.5f) * Mathf.PI) * 6f * (0.8f + 0.2f * Mathf.Sin(t * 12f));
                yield return null;
            }
            UnityEngine.Object.Destroy(go);
        }

        void Solve()
        {
            // The mode changes first, so from the next frame Update stops the hold timer and the
            // prompts.
            m_Mode = Mode.Solved;
            Drop();
            TakeControl(freeCursor: true);
            SteerView(m_Screen.transform.position);
            float t = Time.unscaledTime - m_PuzzleStart;
            // Three stars need no hints and under 90 s; two need at most one hint and under 240 s;
            // anything else earns one. Example: no hints at 120 s fails the first test and earns
            // two.
            int stars = m_Hints == 0 && t < 90f ? 3 : m_Hints <= 1 && t < 240f ? 2 : 1;
            m_TotalStars += stars;
            m_Audio.Solved();

            // Earned stars are solid and the rest hollow and muted, so two stars show as ★★
            // followed by ☆.
            string st = new string('★', stars) + "<color=" + DetectiveUiKit.Hex(DetectiveUiKit.Muted) + ">" + new string('☆', 3 - stars) + "</color>";
            // On the last riddle only the button label changes; both labels call NextRiddle, which
            // runs the finale.
            bool last = m_Index + 1 >= s_Riddles.Length;
            m_UI.ShowCard("RIDDLE " + Roman(m_Index + 1) + "  ·  SOLVED",
                "Shadow matched",
                "The renderer read your shadow off the sheet and found <b>" + Mathf.RoundToInt(m_Screen.Match * 100f) + "%</b> of it where the riddle's shadow fell.\n\n"
                + "<size=150%><color=" + DetectiveUiKit.Hex(DetectiveUiKit.Gold) + ">" + st + "</color></size>\n"
                + "<size=80%><color=" + DetectiveUiKit.Hex(DetectiveUiKit.Muted) + ">" + (int)(t / 60f) + ":" + ((int)(t % 60f)).ToString("00") + (m_Hints > 0 ? "  ·  " + m_Hints + " hint" + (m_Hints > 1 ? "s" : "") : "  ·  no hints") + "</color></size>",
                DetectiveUiKit.Gold,
                (last ? "Take a bow  [Enter]" : "Next riddle  [Enter]", new Action(NextRiddle)));
        }

        void Finale()
        {
            // In Done every input handler ignores presses, so the card's buttons are the only way
            // on.
            m_Mode = Mode.Done;
            m_UI.ShowHud(false);
            TakeControl(freeCursor: true);
            // The maximum is three stars per riddle, 12 for the four riddles.
            m_UI.ShowCard("THE COURT APPLAUDS", "Silhouette Court",
                "Every riddle answered in shadow.\n\n"
                + "<size=150%><color=" + DetectiveUiKit.Hex(DetectiveUiKit.Gold) + ">" + m_TotalStars + " / " + (s_Riddles.Length * 3) + " ★</color></size>\n\n"
                + "<size=85%><color=" + DetectiveUiKit.Hex(DetectiveUiKit.Muted) + ">No answer key was ever stored. Each riddle was a real shadow, and each answer was judged from the pixels Unity rendered on the sheet.</color></size>",
                DetectiveUiKit.Gold,
                ("Play again", new Action(() => SceneManager.LoadScene(SceneManager.GetActiveScene().buildIndex))),
                ("Quit", new Action(Application.Quit)));
        }

        static string Roman(int n)
        {
            // Numerals exist only for 1 to 5; larger numbers fall back to digits.
            switch (n) { case 1: return "I"; case 2: return "II"; case 3: return "III"; case 4: return "IV"; case 5: return "V"; default: return n.ToString(); }
        }

        // Check-out aids: put the first n pieces where their shadows fall without walking over,
        // or the whole set while staying in control, so every riddle can be verified.
        public void PlaceAtTargets(int count = int.MaxValue)
        {
            // count limits how many props, in riddle order, are moved: with count 1 only the first
            // moves, because the second pass finds n equal to 1 and returns. Props with no stored
            // target are left where they are.
            int n = 0;
            foreach (var p in m_Puzzle)
            {
                if (n++ >= count) return;
                if (p.TargetPose.HasValue) p.SetPoseByCentre(p.TargetPose.Value.position, p.TargetPose.Value.rotation);
            }
        }

        /// <summary>
        /// Numbers the shots so that files sort in capture order, for example 01-title.png.
        /// </summary>
        sealed class ScreenshotTaker
        {
            public string folder;
            public int shot;
            public IEnumerator Take(string name, float wait)
            {
                // Waits first so the scene can settle, then pauses briefly after requesting the
                // capture, which Unity takes at the end of a frame.
                yield return new WaitForSecondsRealtime(wait);
                ScreenCapture.CaptureScreenshot(Path.Combine(folder, (++shot).ToString("00") + "-" + name + ".png"));
                yield return new WaitForSecondsRealtime(0.3f);
            }
        }

        /// <summary>
        /// Plays every riddle unattended: it starts each one, waits for Play, moves first one prop
        /// and then all props to their targets, lets Update's hold timer solve, and photographs
        /// each stage.
        /// </summary>
        IEnumerator Demo(string folder)
        {
            var cap = new ScreenshotTaker { folder = folder };
            System.IO.Directory.CreateDirectory(cap.folder);
            Application.runInBackground = true;

            cap.shot = 0;
            yield return cap.Take("title", 3f);
            for (int i = 0; i < s_Riddles.Length; i++)
            {
                // BeginRiddle is started directly rather than through NextRiddle, so the solved
                // card is hidden by hand further down.
                StartCoroutine(BeginRiddle(i));
                yield return cap.Take("riddle-set-" + i, 3.2f);
                while (m_Mode != Mode.Play) yield return null;
                yield return cap.Take("scattered-" + i, 1.2f);

                // check-out: what a correct answer would look like, one step at a time.
                PlaceAtTargets(1);
                if (m_Rig != null) SteerView(m_Screen.transform.position);
                yield return cap.Take("half-" + i, 1.2f);
                // With every prop at its target and nothing held, the match should reach the goal
                // so that Update solves after the hold time.
                PlaceAtTargets();
                while (m_Mode != Mode.Solved) yield return null;
                yield return cap.Take("solved-" + i, 1.5f);

                if (i + 1 < s_Riddles.Length) m_UI.HideCard();
                else
                {
                    NextRiddle();
                    yield return cap.Take("finale", 1.5f);
                }
            }
            Application.Quit();
        }

        static string Arg(string name)
        {
            // Returns the argument that follows the named flag, or null when the flag is absent or
            // is the last argument.
            string[] a = Environment.GetCommandLineArgs();
            for (int i = 0; i < a.Length - 1; i++) if (a[i] == name) return a[i + 1];
            return null;
        }
    }
}
