/*
 * Runs one whole mystery case from a single component. The Mode value decides which input handlers
 * act, whether the daylight clock runs and what Update shows. Several sets hold the case state
 * that every step reads: flags, alibis heard, clues, residents met, topics asked and light tests.
 * Start builds the case twice. A traced pass gives an answer at once, and a coroutine then reads
 * rendered light meters and may replace it. Play waits on m_CaseReady before it begins. Checking
 * an alibi runs orrery hour, TestAlibi, StartBet, OnBet and then Showdown, which writes m_Tests
 * for the notebook, the objective and the proof page that Accuse judges.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using TMPro;
using Unity.BuildingBlocks.Gameplay;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Game.Detective
{
    /// <summary>
    /// A detective game: question the residents, collect their alibis and the evidence, set the
    /// orrery to the hour of the theft and check each alibi against the light, then accuse the
    /// thief before sundown.
    /// </summary>
    public sealed class DetectiveGame : MonoBehaviour
    {
        /// <summary>
        /// Only one mode is active at a time. The daylight clock counts down only in Explore,
        /// Dialogue, Orrery and Bet. During Showdown no input handler reacts, so the light verdict
        /// cannot be skipped. Card remembers the mode it interrupted in m_ModeBeforeCard and
        /// returns to it when the card closes.
        /// </summary>
        public enum Mode { Title, Explore, Dialogue, Orrery, Page, Card, Ending, Bet, Showdown }

        // ===================================================================== state
        private readonly HashSet<string> m_Flags = new HashSet<string>();
        /// <summary>
        /// Claim ids are also suspect ids: the notebook calls HasClaim with a suspect id, and the
        /// demo fills this set from DetectiveCase.Order. UpdateObjective compares its count with
        /// Order.Length to tell when every alibi has been heard.
        /// </summary>
        private readonly HashSet<string> m_Claims = new HashSet<string>();
        /// <summary>
        /// A list, not a set, so the notebook shows evidence in the order it was found. AddClue
        /// appends without checking for duplicates, so callers test HasClue first.
        /// </summary>
        private readonly List<string> m_Clues = new List<string>();
        /// <summary>
        /// HashSet.Add returns false for a resident already met, and BeginDialogue uses that result
        /// to play the greeting only on the first visit.
        /// </summary>
        private readonly HashSet<string> m_Met = new HashSet<string>();
        /// <summary>
        /// Keys have the form "suspectId/topicId", built by Key. A topic in this set is drawn as
        /// already said in the topic list.
        /// </summary>
        private readonly HashSet<string> m_Asked = new HashSet<string>();
        /// <summary>
        /// Maps a claim id to whether the light matched the alibi. A missing key means untested. A
        /// false entry is a contradiction: ContradictionCount counts it, and the proof page offers
        /// it as a "lie_" item.
        /// </summary>
        private readonly Dictionary<string, bool> m_Tests = new Dictionary<string, bool>();

        private DetectiveResident m_Speaker;
        private Topic m_Topic;
        /// <summary>
        /// Index into m_Topic.Lines. PickTopic and Present reset it to 0 before the first line is
        /// said.
        /// </summary>
        private int m_LineIndex;
        /// <summary>
        /// The topics currently listed. Button index and number key index both refer to this list,
        /// so it must be rebuilt whenever the list is shown.
        /// </summary>
        private List<Topic> m_Offered = new List<Topic>();
        /// <summary>
        /// True while a list of choices is on screen. AdvanceDialogue then ignores confirm presses,
        /// and PickTopic acts only while it is set.
        /// </summary>
        private bool m_ChoosingTopic;

        // the fun bits
        [Header("Fun")]
        [SerializeField, Tooltip("Real seconds of daylight to solve the case in.")] private float m_DaylightSeconds = 720f;
        /// <summary>
        /// LoseDaylight applies this penalty and never lets the clock drop below one second. A
        /// wrong presentation therefore never triggers sundown by itself.
        /// </summary>
        [SerializeField, Tooltip("Daylight lost for presenting the wrong evidence.")] private float m_WrongPresentPenalty = 30f;
        /// <summary>
        /// Counts down in unscaled real seconds, so a change to Time.timeScale does not slow the
        /// deadline.
        /// </summary>
        private float m_Daylight;
        private bool m_ClockRunning;
        /// <summary>
        /// Set only by Sundown. When it is set, any failed accusation ends the game, the accuse
        /// page hides its way back, and the scoreboard leaves out the best-time record.
        /// </summary>
        private bool m_Forced;
        /// <summary>
        /// Showdown counts every light call here, and counts the matching ones in m_CallsRight.
        /// UpdateFun shows the ratio once the first call is made.
        /// </summary>
        private int m_Calls;
        private int m_CallsRight;
        private DetectiveAmbience m_Ambience;

        // Per-case rendered truth: each alibi mark measures its own light.
        private readonly Dictionary<DetectiveAlibiMark, DetectiveLightMeter> m_Meters = new Dictionary<DetectiveAlibiMark, DetectiveLightMeter>();
        /// <summary>
        /// Stays negative until RenderedCase finds a clean split. RenderedSunlit uses the rendered
        /// reading only when this is positive.
        /// </summary>
        private float m_SunThreshold = -1f;
        /// <summary>
        /// Unscaled time at which the shake ends. ApplyShake uses the time left to scale the jitter
        /// down.
        /// </summary>
        private float m_ShakeUntil;
        private float m_ShakeStrength;
        /// <summary>
        /// Each flag makes its bell and toast fire once, at 180 and 60 seconds of daylight left.
        /// </summary>
        private bool m_Warned3;
        private bool m_Warned1;
        /// <summary>
        /// Set at the end of RenderedCase. BeginCase and RevealTitleWhenReady each wait up to ten
        /// seconds for it before going on.
        /// </summary>
        private bool m_CaseReady;
        /// <summary>
        /// True only when the current case came from rendered readings, not from the traced
        /// fallback.
        /// </summary>
        private bool m_RenderedTruth;
        /// <summary>
        /// The mark the pending call is about. OnBet refuses to act when it is null, and OnBack
        /// clears it when the call is cancelled.
        /// </summary>
        private DetectiveAlibiMark m_BetMark;
        /// <summary>
        /// Ids selected on the proof page: clue ids such as "sword", or "lie_" plus a suspect id
        /// for a contradiction. Accuse decides only from this set.
        /// </summary>
        private readonly HashSet<string> m_Presented = new HashSet<string>();

        /// <summary>
        /// While true, dialogue indices refer to m_Confront.Present and not to m_Offered.
        /// </summary>
        private bool m_Presenting;
        private Topic m_Confront;
        private string m_AccuseSuspect;
        /// <summary>
        /// Set to 1 to 3 by a successful Accuse. Ending draws that many filled stars out of three.
        /// </summary>
        private int m_Stars;

        [SerializeField] private DetectiveUI m_UI;
        [SerializeField] private DetectiveSun m_Sun;
        [SerializeField] private DetectiveAudio m_Audio;

        [SerializeField, Tooltip("Where the inspector stands when the case opens, facing the courtyard.")]
        private Transform m_StartPoint;
        [SerializeField] private Transform m_StartLookAt;

        /// <summary>
        /// Holds the enum default, Title, until BeginCase switches it. That is why OnConfirm can
        /// start the case from the title screen.
        /// </summary>
        private Mode m_Mode;
        private Mode m_ModeBeforeCard;

        // world
        private Character m_Player;
        private FirstPersonCameraRig m_Rig;
        private DetectiveTarget m_Focused;
        /// <summary>
        /// Found in Awake, inactive ones included. Case generation, metering and per-frame refresh
        /// all iterate this array.
        /// </summary>
        private DetectiveAlibiMark[] m_Marks;

        // input
        private InputAction m_Interact, m_Notebook, m_Back, m_Confirm, m_Left, m_Right, m_Number;
        /// <summary>
        /// Maximum length of the focus sphere cast in FindTarget.
        /// </summary>
        [SerializeField] private float m_ReachDistance = 3.2f;
        /// <summary>
        /// Reused hit buffer for SphereCastNonAlloc. Hits beyond the first sixteen are not
        /// reported.
        /// </summary>
        private readonly RaycastHit[] m_Hits = new RaycastHit[16];

        // scripted camera
        private bool m_Steering;
        /// <summary>
        /// World point that LateUpdate eases the camera towards while m_Steering is set.
        /// </summary>
        private Vector3 m_SteerTarget;

        private DetectiveOrrery m_Orrery;

        // =================================================================== story API

        public bool HasFlag(string f) { return m_Flags.Contains(f); }
        public void SetFlag(string f) { m_Flags.Add(f); }
        public bool HasClue(string id) { return m_Clues.Contains(id); }
        public bool HasClaim(string id) { return m_Claims.Contains(id); }

        /// <summary>
        /// Recomputed on every read by scanning m_Tests for false entries. UpdateFun reads it every
        /// frame.
        /// </summary>
        public int ContradictionCount
        {
            get
            {
                int n = 0;
                foreach (var kv in m_Tests)
                    if (!kv.Value) n++;
                return n;
            }
        }

        /// <summary>
        /// An empty requirement always holds. Any other requirement is met by either a clue id or a
        /// flag of the same name, so clues and flags share one namespace.
        /// </summary>
        private bool Holds(string requirement)
        {
            return string.IsNullOrEmpty(requirement) || HasClue(requirement) || HasFlag(requirement);
        }

        public string AlibiStatus(string claimId)
        {
            // The hard-coded confession flag outranks any test result for that one suspect, so a
            // contradiction already explained in dialogue shows as explained.
            if (claimId == "sela" && HasFlag("sela_confessed"))
                return "<color=" + DetectiveUiKit.Hex(DetectiveUiKit.Muted) + ">EXPLAINED</color>";

            // Untested alibis show what the suspect claimed at the crime hour. The claim is looked
            // up directly, so claimId must exist in DetectiveCase.Claims.
            if (!m_Tests.TryGetValue(claimId, out bool agrees))
                return "untested · says " + (DetectiveCase.Claims[claimId].SaidSunlit ? "sun" : "shade") +
                       " at " + DetectiveCase.FormatHour(DetectiveCase.CrimeHour);
            return agrees
                ? "<color=" + DetectiveUiKit.Hex(DetectiveUiKit.Green) + ">THE LIGHT AGREES</color>"
                : "<color=" + DetectiveUiKit.Hex(DetectiveUiKit.Red) + ">CONTRADICTED</color>";
        }

        // =================================================================== dialogue

        public void BeginDialogue(DetectiveResident resident)
        {
            m_Speaker = resident;
            m_Mode = Mode.Dialogue;
            TakeControl(freeCursor: true);
            // Aims just below the head position.
            SteerView(resident.HeadPosition - Vector3.up * 0.05f);
            resident.SetTalking(true);
            var data = resident.Data;
            m_UI.OpenDialogue(data.Name, data.Role);

            m_Topic = null;
            m_ChoosingTopic = false;

            // On a first meeting only the greeting is said. The next confirm reaches
            // AdvanceDialogue with no topic and falls through to ShowTopicsForCurrent.
            if (m_Met.Add(data.Id))
                m_UI.SayLine(data.Name, data.Greeting, false);
            else
                ShowTopicsForCurrent();
        }

        /// <summary>
        /// Builds the visible topic list from the speaker's topics in authored order. The list is
        /// rebuilt from current flags and clues every time it is shown.
        /// </summary>
        private void ShowTopicsForCurrent()
        {
            if (m_Speaker == null) return;
            m_Offered.Clear();
            foreach (var t in m_Speaker.Data.Topics)
            {
                if (!Holds(t.Requires)) continue;
                // A topic appears only after its requirement holds and disappears once its
                // HiddenBy condition holds. For example, a topic needing clue X and hidden by flag
                // Y shows between finding X and setting Y.
                if (!string.IsNullOrEmpty(t.HiddenBy) && Holds(t.HiddenBy)) continue;
                m_Offered.Add(t);
            }

            var labels = new string[m_Offered.Count];
            var said = new bool[m_Offered.Count];
            var locked = new bool[m_Offered.Count];
            for (int i = 0; i < labels.Length; i++)
            {
                labels[i] = m_Offered[i].Label;
                said[i] = m_Asked.Contains(Key(m_Offered[i]));
                // True only for an unasked topic that carries a requirement. The filter above has
                // already confirmed that the requirement holds.
                locked[i] = !said[i] && !string.IsNullOrEmpty(m_Offered[i].Requires);
            }
            m_ChoosingTopic = true;
            // Choices go to PickTopic, and closing the list goes to EndDialogue.
            m_UI.ShowTopics(labels, said, locked, PickTopic, EndDialogue);
        }

        /// <summary>
        /// Reads m_Speaker, so it must only be called while a conversation is open.
        /// </summary>
        private string Key(Topic t) { return m_Speaker.SuspectId + "/" + t.Id; }

        private void PickTopic(int index)
        {
            // Number keys and the UI both call this method, so out-of-mode calls and negative
            // indices are dropped here. The demo passes -1 when FindIndex finds nothing.
            if (m_Mode != Mode.Dialogue || !m_ChoosingTopic || index < 0) return;

            // In presenting mode the index selects a piece of evidence from m_Confront.Present,
            // and the upper bound is checked against that array instead.
            if (m_Presenting)
            {
                if (m_Confront == null || index >= m_Confront.Present.Length) return;
                m_Audio.Blip();
                Present(index);
                return;
            }

            if (index >= m_Offered.Count) return;
            m_Audio.Blip();

            var chosen = m_Offered[index];
            // A topic that carries a Present array is a confrontation. It opens an evidence list
            // in place of playing lines.
            if (chosen.Present != null)
            {
                OfferPresentations(chosen);
                return;
            }

            m_Topic = chosen;
            m_LineIndex = 0;
            m_ChoosingTopic = false;
            m_Speaker.Play(m_Topic.Animation, 0.25f);   // one clip plays for the whole topic
            SayCurrentLine();
        }

        /// <summary>
        /// An empty Speaker marks narration and shows no name. Any other value is a suspect id
        /// resolved through DetectiveCase.Suspects.
        /// </summary>
        private void SayCurrentLine()
        {
            var line = m_Topic.Lines[m_LineIndex];
            bool narration = string.IsNullOrEmpty(line.Speaker);
            m_UI.SayLine(narration ? null : DetectiveCase.Suspects[line.Speaker].Name, line.Text, narration);
        }

        /// <summary>
        /// Called on confirm. Each press does one thing: it finishes the line still typing, moves
        /// to the next line, or closes the topic.
        /// </summary>
        private void AdvanceDialogue()
        {
            if (m_ChoosingTopic) return;

            // If the line is still typing out, the first press finishes it.
            if (m_UI.LineTyping)
            {
                m_UI.FinishLine();
                return;
            }

            // Moves on while lines remain. With three lines, indices 0, 1 and 2 are said, and the
            // fourth press closes the topic.
            if (m_Topic != null && m_LineIndex + 1 < m_Topic.Lines.Length)
            {
                m_LineIndex++;
                SayCurrentLine();
                return;
            }
            if (m_Topic != null)
            {
                // The topic is cleared before its effects run, so a card opened by ApplyTopic does
                // not find a topic still in progress.
                var topic = m_Topic;
                m_Topic = null;
                // Marked as asked before its effects run, so the rebuilt list already shows it as
                // said.
                m_Asked.Add(Key(topic));
                if (m_Speaker != null) m_Speaker.SetTalking(true);

                if (ApplyTopic(topic)) return;   // evidence found: wait for them to close the card
            }
            ShowTopicsForCurrent();
        }

        /// <summary>
        /// Applies a finished topic's effects: flag, alibi and clue. Returns true only when a new
        /// clue card opened. In that case the card recorded Dialogue as the prior mode, and
        /// OnCardClosed shows the topics and updates the objective.
        /// </summary>
        private bool ApplyTopic(Topic t)
        {
            if (!string.IsNullOrEmpty(t.SetsFlag)) SetFlag(t.SetsFlag);

            // When the culprit cracks, point the player at the roof terrace.
            if (t.SetsFlag == "cracked_" + DetectiveCase.Culprit && !HasFlag("told_crack"))
            {
                // told_crack makes this hint fire only once. barrel_hint is set as a flag that
                // Holds can test.
                SetFlag("told_crack");
                SetFlag("barrel_hint");
                m_UI.Toast(
                    "<color=" + DetectiveUiKit.Hex(DetectiveUiKit.Gold) + ">" + DetectiveCase.Suspects[DetectiveCase.Culprit].First + " cracked.</color>  " +
                    "Did you see where those eyes went? The <b>roof terrace</b>.", 6f);
            }

            // HashSet.Add returns false for an alibi already noted, so the toast fires only the
            // first time.
            if (!string.IsNullOrEmpty(t.GivesClaim) && m_Claims.Add(t.GivesClaim))
            {
                var claim = DetectiveCase.Claims[t.GivesClaim];
                m_Audio.PageTurn();
                m_UI.Toast("<color=" + DetectiveUiKit.Hex(DetectiveUiKit.Gold) + ">Alibi noted.</color>  " +
                           DetectiveCase.Suspects[claim.SuspectId].Name + ": " + claim.Place + ", " +
                           (claim.SaidSunlit ? "in the sun" : "in shade") + ". A marker now shows the spot.", 5f);
            }

            // A clue the player already holds does not reopen its card, and the topic list returns
            // straight away.
            if (!string.IsNullOrEmpty(t.GivesClue) && !HasClue(t.GivesClue))
            {
                AddClue(t.GivesClue);
                return true;
            }

            UpdateObjective();
            return false;
        }

        /// <summary>
        /// Back while choosing evidence returns to the topic list instead of leaving the
        /// conversation.
        /// </summary>
        private void EndDialogue()
        {
            if (m_Mode != Mode.Dialogue) return;
            if (m_Presenting)
            {
                CancelPresent();
                return;
            }
            if (m_Speaker != null) m_Speaker.SetTalking(false);
            m_Speaker = null;
            m_UI.CloseDialogue();
            m_Mode = Mode.Explore;
            GiveControl();
            UpdateObjective();
        }

        // =================================================================== evidence

        public void FindClue(string id)
        {
            // A first find adds the clue and shows its card. Later finds only show the card again,
            // so the clue count never grows twice.
            if (!HasClue(id))
            {
                AddClue(id);
                return;
            }

            // Already found: show its card again.
            var c = DetectiveCase.Clues[id];
            ShowCard("EVIDENCE", c.Title, c.Description, DetectiveUiKit.Gold);
        }

        private void AddClue(string id)
        {
            // The kicker counts clues after the append. The third clue found reads "3 FOUND".
            m_Clues.Add(id);
            var c = DetectiveCase.Clues[id];
            m_Audio.PageTurn();
            ShowCard("NEW EVIDENCE  ·  " + m_Clues.Count + " FOUND", c.Title,
                     c.Description + "\n\n<size=80%><color=" + DetectiveUiKit.Hex(DetectiveUiKit.Muted) + ">Added to your notebook [Tab].</color></size>",
                     DetectiveUiKit.Gold);
        }

        /// <summary>
        /// Checks an alibi at its marker. The orrery must show the claim's hour; an alibi already
        /// checked shows its verdict again, an unchecked one asks the player to call it first.
        /// </summary>
        public void TestAlibi(DetectiveAlibiMark mark)
        {
            // Both lookups throw if the mark's ClaimId is not in the case tables.
            var claim = DetectiveCase.Claims[mark.ClaimId];
            var suspect = DetectiveCase.Suspects[claim.SuspectId];
            string first = suspect.Name.Split(' ')[0];

            // The orrery's target hour must equal the claim's hour within 0.01 and the sun must
            // have stopped moving. With the orrery on 13.5 and a claim at 13, the player gets the
            // toast and nothing is tested.
            if (Mathf.Abs(m_Sun.TargetHour - claim.Hour) > 0.01f || m_Sun.Sweeping)
            {
                m_UI.Toast("The orrery shows <b>" + DetectiveCase.FormatHour(m_Sun.TargetHour) +
                           "</b>, but " + first + "'s story is about <b>" + DetectiveCase.FormatHour(claim.Hour) +
                           "</b>. Set the orrery to that hour first.", 5f);
                return;
            }

            // An alibi already checked shows its stored verdict again and is never called or
            // measured a second time.
            if (m_Tests.TryGetValue(claim.Id, out bool agreed))
            {
                // The wording comes from the case's stored truth when it has an entry for the
                // claim, and from the traced test only otherwise.
                bool truthNow = DetectiveCase.Truth.TryGetValue(claim.Id, out bool g) ? g : m_Sun.Sunlit(mark.SamplePoint) >= 0.5f;
                ShowCard("ALIBI CHECKED  ·  " + DetectiveCase.FormatHour(claim.Hour),
                         agreed ? "The light agrees" : "Contradiction",
                         "<b>" + claim.Place + "</b> at " + DetectiveCase.FormatHour(claim.Hour) +
                         ": <b>" + (truthNow ? "in full sun" : "in shadow") + "</b>.\n\n" +
                         suspect.Name + " said: <i>“" + claim.Quote + "”</i>",
                         agreed ? DetectiveUiKit.Green : DetectiveUiKit.Red);
                return;
            }

            StartBet(mark);
        }

        /// <summary>
        /// The stages are checked in order and the first one not yet met sets the text. The
        /// evidence and contradiction counts are appended to every stage.
        /// </summary>
        private void UpdateObjective()
        {
            string t;
            if (!m_Met.Contains("lucan"))
                t = "Find <b>Lucan Merrow</b> at the orrery on the second floor.";
            else if (m_Claims.Count < DetectiveCase.Order.Length)
                t = "Ask every resident where they were at " + DetectiveCase.HourWords(DetectiveCase.CrimeHour) + ".  " +
                    "<color=" + DetectiveUiKit.Hex(DetectiveUiKit.Gold) + ">" + m_Claims.Count + "/" + DetectiveCase.Order.Length + "</color>";
            else if (!HasFlag("used_orrery") || (Mathf.Abs(m_Sun.TargetHour - DetectiveCase.CrimeHour) > 0.01f && m_Tests.Count == 0))
                t = "Set the <b>orrery</b> to <b>" + DetectiveCase.FormatHour(DetectiveCase.CrimeHour) + "</b>, " +
                    "then check each alibi where it was given.";
            else if (m_Tests.Count < DetectiveCase.Order.Length && ContradictionCount < 2)
                t = "Check the alibis at their markers.  <color=" + DetectiveUiKit.Hex(DetectiveUiKit.Gold) + ">" +
                    m_Tests.Count + "/" + DetectiveCase.Order.Length + " checked</color>";
            else
                t = "<b>Confront</b> the liars with the light, find proof of the theft, then open your notebook " +
                    "<color=" + DetectiveUiKit.Hex(DetectiveUiKit.Gold) + ">[Tab]</color> and accuse.";

            t += "\n<size=80%><color=" + DetectiveUiKit.Hex(DetectiveUiKit.Muted) +
                 ">Evidence " + m_Clues.Count + "  ·  Contradictions " + ContradictionCount + "  ·  Notebook [Tab]</color></size>";
            m_UI.SetObjective(t);
        }

        // =================================================================== screenshot demo (editor automation)

        private static string DemoFolder()
        {
            // Returns the argument after -detective-demo, or null if it is absent. Start skips the
            // demo on null or empty.
            return Arg("-detective-demo");
        }

        private static string ResidentsFolder()
        {
            return Arg("-detective-residents");
        }

        /// <summary>
        /// A bare switch with no value. Its presence alone starts LightCalibration.
        /// </summary>
        private static bool LightLog()
        {
            foreach (string a in Environment.GetCommandLineArgs())
                if (a == "-detective-lightlog") return true;
            return false;
        }

        /// <summary>
        /// For every candidate hour and every alibi mark: let the meter settle, log its
        /// reading, and log the sun's own traced answer for the same place.
        /// </summary>
        private IEnumerator LightCalibration()
        {
            // runInBackground keeps frames coming while the window is unfocused, so the real-time
            // waits below still elapse.
            Application.runInBackground = true;
            // The rendered pass moves the sun until the case is ready.
            while (!m_CaseReady) yield return null;
            yield return new WaitForSecondsRealtime(2f);
            foreach (float h in DetectiveCase.CandidateHours)
            {
                m_Sun.SetHour(h, true);
                // Every meter is restarted for the new hour before the 2.5-second settle, then
                // read once.
                foreach (var m in m_Marks) MeterFor(m).Measure(m_Sun.ToSun);
                yield return new WaitForSecondsRealtime(2.5f);
                foreach (var m in m_Marks)
                {
                    var meter = MeterFor(m);
                    Color c = meter.Colour;
                    Debug.Log("[LightCal] " + DetectiveCase.FormatHour(h) + " " + m.ClaimId +
                              " lum=" + meter.Luminance.ToString("F4") +
                              " ready=" + meter.Ready +
                              " rgb=" + c.r.ToString("F3") + "," + c.g.ToString("F3") + "," + c.b.ToString("F3") +
                              " ray=" + m_Sun.Sunlit(m.SamplePoint).ToString("F2"));
                }
            }
            // The calibration run ends the application when it finishes.
            Application.Quit();
        }

        /// <summary>
        /// Stops one short of the end, so a name given as the last argument with no value returns
        /// null.
        /// </summary>
        private static string Arg(string name)
        {
            var args = Environment.GetCommandLineArgs();
            for (int i = 0; i < args.Length - 1; i++)
                if (args[i] == name) return args[i + 1];
            return null;
        }

        /// <summary>
        /// For every resident: capture them idle from three sides, while talking, during the
        /// Hit_Chest gesture, and after the dialogue closes.
        /// </summary>
        private IEnumerator ResidentTour(string folder)
        {
            Directory.CreateDirectory(folder);
            Application.runInBackground = true;
            yield return new WaitForSecondsRealtime(2f);
            // Waits for case generation and the fade, just as a real start would.
            yield return BeginCase();
            // Every resident is marked as met, so BeginDialogue goes straight to topics without a
            // greeting.
            m_Met.UnionWith(DetectiveCase.Order);

            // Stand at points around the resident, computed from live transforms.
            foreach (var r in FindObjectsByType<DetectiveResident>(FindObjectsInactive.Exclude))
            {
                // Leaves the tour when there is no player with a KinematicMover, since every shot
                // depends on teleporting.
                if (m_Player == null || !m_Player.TryGetComponent(out KinematicMover mover)) break;
                string id = r.SuspectId;

                // the idle look is asymmetric, so sample its circle.
                for (int angle = 0; angle < 360; angle += 120)
                {
                    Vector3 dir = Quaternion.Euler(0f, angle, 0f) * r.transform.forward;
                    Vector3 p = r.transform.position + dir * 1.8f;
                    mover.Teleport(p, Quaternion.LookRotation(r.transform.position - p));
                    SteerView(r.HeadPosition - Vector3.up * 0.4f);
                    TakeControl(freeCursor: false);
                    for (int shot = 0; shot < 3; shot++)
                    {
                        yield return new WaitForSecondsRealtime(0.7f);
                        ScreenCapture.CaptureScreenshot(Path.Combine(folder, id + "-idle-" + angle + "-" + shot + ".png"));
                    }
                }

                Vector3 front = r.transform.position + r.transform.forward * 1.6f;
                mover.Teleport(front, Quaternion.LookRotation(r.transform.position - front));
                yield return new WaitForSecondsRealtime(0.5f);
                // A real BeginDialogue, so the talking state and view steering match live play.
                BeginDialogue(r);
                for (int shot = 0; shot < 4; shot++)
                {
                    yield return new WaitForSecondsRealtime(0.6f);
                    ScreenCapture.CaptureScreenshot(Path.Combine(folder, id + "-talk-" + shot + ".png"));
                }

                // Play the gesture directly.
                r.Play("Hit_Chest", 0.2f);
                for (int shot = 0; shot < 4; shot++)
                {
                    yield return new WaitForSecondsRealtime(0.35f);
                    ScreenCapture.CaptureScreenshot(Path.Combine(folder, id + "-hit-" + shot + ".png"));
                }
                // Closing the dialogue returns to Explore before the after shots are taken.
                EndDialogue();

                for (int shot = 0; shot < 3; shot++)
                {
                    yield return new WaitForSecondsRealtime(0.6f);
                    ScreenCapture.CaptureScreenshot(Path.Combine(folder, id + "-after-" + shot + ".png"));
                }
            }

            yield return new WaitForSecondsRealtime(0.5f);
            Application.Quit();
        }

        /// <summary>
        /// Plays the case through on its own - the culprit's alibi, the confrontation, the
        /// notebook and the accusation - capturing a numbered screenshot at each beat.
        /// </summary>
        private IEnumerator Demo(string folder)
        {
            Directory.CreateDirectory(folder);
            Application.runInBackground = true;
            int shot = 0;

            // Waits, increments the counter and saves a file with a two-digit prefix, for example
            // "03-call-it.png", then pauses 0.4 seconds so the capture can finish.
            IEnumerator Shot(string name, float wait = 1f)
            {
                yield return new WaitForSecondsRealtime(wait);
                shot++;
                ScreenCapture.CaptureScreenshot(Path.Combine(folder, shot.ToString("00") + "-" + name + ".png"));
                yield return new WaitForSecondsRealtime(0.4f);
            }

            yield return Shot("title", 3f);
            yield return BeginCase();
            yield return Shot("investigating", 2f);

            string culprit = DetectiveCase.Culprit;
            // Skips questioning by recording every alibi and meeting, then snaps the sun to the
            // crime hour.
            m_Claims.UnionWith(DetectiveCase.Order);
            m_Met.UnionWith(DetectiveCase.Order);
            m_Sun.SetHour(DetectiveCase.CrimeHour, false);
            yield return new WaitForSecondsRealtime(2.5f);

            // Stand on the shadow side of the culprit's mark, looking at it.
            var mark = MarkFor(culprit);
            if (m_Player != null && m_Player.TryGetComponent(out KinematicMover mover))
            {
                // The sun direction flattened onto the ground. Stepping 2.2 units against it puts
                // the player on the side of the mark away from the sun.
                Vector3 flat = new Vector3(m_Sun.ToSun.x, 0f, m_Sun.ToSun.z);
                Vector3 p = mark.transform.position - flat.normalized * 2.2f;
                mover.Teleport(p, Quaternion.LookRotation(mark.transform.position - p));
            }
            yield return new WaitForSecondsRealtime(1f);

            // With the sun on the crime hour and the alibi untested, this opens the bet.
            TestAlibi(mark);
            yield return Shot("call-it", 1.2f);
            // Choice 0 calls "In the sun". The demo then waits for the verdict card.
            OnBet(0);
            yield return Shot("beam", 1f);
            while (m_Mode != Mode.Card) yield return null;
            yield return Shot("verdict", 0.8f);
            m_UI.CloseCard();

            DetectiveResident resident = null;
            foreach (var r in FindObjectsByType<DetectiveResident>(FindObjectsInactive.Exclude))
                if (r.SuspectId == culprit) resident = r;

            if (resident != null && m_Player != null && m_Player.TryGetComponent(out KinematicMover mover2))
            {
                Vector3 front = resident.transform.position + resident.transform.forward * 1.6f;
                mover2.Teleport(front, Quaternion.LookRotation(resident.transform.position - front));
                yield return new WaitForSecondsRealtime(0.6f);
                BeginDialogue(resident);
                yield return new WaitForSecondsRealtime(0.5f);

                ShowTopicsForCurrent();
                // Picks the first confrontation topic. PickTopic ignores the call when the index
                // is -1.
                PickTopic(m_Offered.FindIndex(t => t.Present != null));
                yield return Shot("confront", 1.2f);
                // Presents the correct evidence, which starts the confrontation lines.
                PickTopic(Array.FindIndex(m_Confront.Present, pr => pr.Correct));
                yield return Shot("cracked", 1.6f);

                // Advances at most twelve times, stopping as soon as the culprit's cracked flag is
                // set.
                for (int i = 0; i < 12 && !HasFlag("cracked_" + culprit); i++)
                {
                    AdvanceDialogue();
                    yield return new WaitForSecondsRealtime(0.15f);
                }
                EndDialogue();
            }

            // Adds the two clues directly, so no evidence cards appear in the shots.
            m_Clues.Add("gnomon");
            m_Clues.Add("sword");
            OpenNotebook();
            yield return Shot("notebook", 1f);

            // Selects the culprit's lie and both clues, the full proof Accuse needs for a solved
            // ending.
            OpenAccuse();
            OpenProof(culprit);
            TogglePresented("lie_" + culprit);
            TogglePresented("gnomon");
            TogglePresented("sword");
            yield return Shot("accusation", 0.8f);

            Accuse();
            yield return Shot("reveal", 1.6f);
            while (m_Mode != Mode.Ending) yield return null;
            yield return Shot("case-closed", 4f);
            Application.Quit();
        }




        // ================================================================
        //  Per-case rendered light
        // ================================================================

        private DetectiveLightMeter MeterFor(DetectiveAlibiMark mark)
        {
            // Creates a meter the first time a mark is measured, and again if the stored entry
            // compares null.
            if (!m_Meters.TryGetValue(mark, out var meter) || meter == null)
            {
                meter = DetectiveLightMeter.Create(mark.transform, mark.SamplePoint);
                m_Meters[mark] = meter;
            }
            return meter;
        }

        /// <summary>
        /// Builds the case in two passes. GenerateCase answers at once from traced rays.
        /// RenderedCase, as a coroutine, may replace that answer with one from rendered light.
        /// </summary>
        private void SetupFun()
        {
            DetectiveLightMeter.HideFrom(Camera.main);
            SwapPainting();

            // Seeded from the tick count so every run differs. The same generator is passed on, so
            // the rendered pass continues its sequence.
            var rng = new System.Random(Environment.TickCount);
            GenerateCase(rng);
            m_UI.SetPremise(DetectiveCase.Premise);
            StartCoroutine(RenderedCase(rng));
            m_Daylight = m_DaylightSeconds;
            m_UI.SetDaylight(m_Daylight, m_DaylightSeconds, false);
            m_Ambience = gameObject.AddComponent<DetectiveAmbience>();
            m_Ambience.Init(m_Audio);
        }

        /// <summary>
        /// Draws the culprit, then the first candidate hour at which every alibi spot is
        /// clearly in sun or in shade by the traced test; without one, the authored case at 13:00.
        /// </summary>
        public void GenerateCase(System.Random rng)
        {
            string culprit = DetectiveCase.CandidateCulprits[rng.Next(DetectiveCase.CandidateCulprits.Length)];

            // Fisher–Yates shuffle, so every candidate hour is equally likely to be tried first.
            var hours = new List<float>(DetectiveCase.CandidateHours);
            for (int i = hours.Count - 1; i > 0; i--)
            {
                int j = rng.Next(i + 1);
                (hours[i], hours[j]) = (hours[j], hours[i]);
            }

            var marks = new Dictionary<string, UnityEngine.Vector3>();
            // Sample points keyed by claim id. Duplicate claim ids on marks keep the last one.
            foreach (var m in m_Marks) marks[m.ClaimId] = m.SamplePoint;

            float chosen = -1f;
            var truth = new Dictionary<string, bool>();
            // Tracing runs only when there is one mark per suspect in the case order and a sun to
            // trace against.
            if (marks.Count == DetectiveCase.Order.Length && m_Sun != null)
            {
                foreach (float h in hours)
                {
                    m_Sun.SetHour(h, true);
                    truth.Clear();
                    bool clean = true;
                    foreach (string id in DetectiveCase.Order)
                    {
                        float v = m_Sun.Sunlit(marks[id]);
                        // Readings above 0.15 and below 0.85 reject the whole hour. A spot reading
                        // 0.9 counts as sun, 0.1 as shade, and 0.5 makes the hour unusable.
                        if (v > 0.15f && v < 0.85f) { clean = false; break; }  // a soft edge
                        truth[id] = v >= 0.5f;
                    }
                    if (clean) { chosen = h; break; }
                }
                // Probing moved the sun, so it snaps back to 10.5 afterwards.
                m_Sun.SetHour(10.5f, true);
            }
            // Reached when tracing could not run or no hour split cleanly. The fixed 13:00 case
            // with its stored truth is used instead.
            if (chosen < 0f)
            {
                // No hour could be traced in this setup; fall back to the authored case.
                chosen = 13f;
                truth = new Dictionary<string, bool>(DetectiveCase.AuthoredTruthAt13);
            }

            DetectiveCase.Generate(culprit, chosen, truth);
            Debug.Log("[Detective] Case: thief " + culprit + " at " + DetectiveCase.FormatHour(chosen));
        }

        /// <summary>
        /// Finds materials named "Canvas_Small" on every renderer, inactive ones included, and
        /// replaces them with a resource material when that material loads. It also deactivates
        /// every transform whose name starts with "FirefliesToMark". Both changes go through shared
        /// materials and scene objects, so they last for the loaded scene.
        /// </summary>
        private static void SwapPainting()
        {
            var off = Resources.Load<Material>("Detective/Canvas_Sundial");
            if (off != null)
            {
                foreach (var r in GameObject.FindObjectsByType<Renderer>(FindObjectsInactive.Include))
                {
                    var mats = r.sharedMaterials;
                    bool changed = false;
                    for (int i = 0; i < mats.Length; i++)
                    {
                        if (mats[i] != null && mats[i].name == "Canvas_Small") { mats[i] = off; changed = true; }
                    }
                    // sharedMaterials returns an array copy in Unity, so edits only take effect
                    // when the array is assigned back.
                    if (changed) r.sharedMaterials = mats;
                }
            }

            // Hide the baked fireflies that ship with the scene.
            foreach (var t in GameObject.FindObjectsByType<Transform>(FindObjectsInactive.Include))
                if (t.name.StartsWith("FirefliesToMark")) t.gameObject.SetActive(false);
        }

        private static float SunSignal(DetectiveLightMeter m)
        {
            // The signal is the blue channel of the measured light.
            return m.Colour.b;
        }

        /// <summary>
        /// Set each candidate hour in random order, let the meters settle, and read the
        /// courtyard with them. The first hour whose readings split cleanly into sun and
        /// shade becomes the case, with the threshold taken from that same reading.
        /// </summary>
        private IEnumerator RenderedCase(System.Random rng)
        {
            // Keeps the culprit that GenerateCase drew. Only the hour and the truth table can
            // change here.
            string culprit = DetectiveCase.Culprit;
            var hours = new List<float>(DetectiveCase.CandidateHours);
            for (int i = hours.Count - 1; i > 0; i--)
            {
                int j = rng.Next(i + 1);
                (hours[i], hours[j]) = (hours[j], hours[i]);
            }

            foreach (float h in hours)
            {
                m_Sun.SetHour(h, true);
                // Restarts every meter at the new sun direction before the settling loop reads
                // them.
                foreach (var m in m_Marks) MeterFor(m).Measure(m_Sun.ToSun);

                // Settle until the readings hold still.
                float started = Time.unscaledTime;
                int frames = 0;
                var last = new float[m_Marks.Length];
                float steadySince = -1f;
                float nextSample = 0f;
                // Settling is capped at 3000 frames or 14 seconds, whichever comes first.
                while (frames < 3000 && Time.unscaledTime - started < 14f)
                {
                    frames++;
                    yield return null;
                    bool all = true;
                    foreach (var m in m_Marks) all &= MeterFor(m).Ready;
                    // Samples every 0.25 seconds, and only once every meter reports Ready.
                    if (!all || Time.unscaledTime < nextSample) continue;
                    nextSample = Time.unscaledTime + 0.25f;
                    float worst = 0f;
                    for (int k = 0; k < m_Marks.Length; k++)
                    {
                        float s = SunSignal(MeterFor(m_Marks[k]));
                        // Worst relative change since the last sample, with a 0.02 floor on the
                        // divisor. A reading going from 0.50 to 0.52 gives 0.02 / 0.52 ≈ 0.038,
                        // which is above 0.03 and so not steady.
                        worst = Mathf.Max(worst, Mathf.Abs(s - last[k]) / Mathf.Max(0.02f, s));
                        last[k] = s;
                    }
                    // Any jump restarts the steady timer. A first steady sample starts it if it
                    // was not already running.
                    if (worst > 0.03f) steadySince = Time.unscaledTime;
                    else if (steadySince < 0f) steadySince = Time.unscaledTime;
                    // Stops only after 2.5 seconds in total and at least 0.5 seconds of steady
                    // samples.
                    if (Time.unscaledTime - started > 2.5f && worst <= 0.03f && Time.unscaledTime - steadySince >= 0.5f)
                        break;
                }

                var readings = new List<(string id, float v)>();
                bool seen = true;
                foreach (var m in m_Marks)
                {
                    var meter = MeterFor(m);
                    seen &= meter.Ready;
                    readings.Add((m.ClaimId, SunSignal(meter)));
                }
                // Meters that never became ready end the search. The traced case stays, and
                // m_RenderedTruth stays false.
                if (!seen)
                {
                    Debug.Log("[Detective] Light meters never warmed up; keeping the traced case.");
                    break;
                }

                // Sorted darkest first, so the largest ratio between neighbours marks the gap
                // between shade and sun.
                readings.Sort((a, b) => a.v.CompareTo(b.v));
                int idx = -1;
                float best = 0f;
                for (int k = 0; k < readings.Count - 1; k++)
                {
                    // Readings of 0.05, 0.06, 0.30 and 0.35 give ratios of 1.2, 5.0 and 1.17, so
                    // idx is 1 with best 5.0. The 0.01 floor keeps near-black readings from
                    // producing huge ratios.
                    float den = Mathf.Max(readings[k].v, 0.01f);
                    float ratio = readings[k + 1].v / den;
                    if (ratio > best) { best = ratio; idx = k; }
                }

                Debug.Log("[Detective] Rendered light at " + DetectiveCase.FormatHour(h) + ": " +
                          string.Join(", ", readings.ConvertAll(r => r.id + " " + r.v.ToString("F3"))) +
                          "  (split x" + best.ToString("F2") + ")");

                // A best ratio under 1.3 is too weak a split, so the next hour is tried. If no
                // hour passes, the traced case stays.
                if (best < 1.3f) continue;

                var truth = new Dictionary<string, bool>();
                // Every reading above the gap counts as sunlit.
                for (int k = 0; k < readings.Count; k++)
                    truth[readings[k].id] = k > idx;

                // Threshold between the two readings, geometric middle.
                m_SunThreshold = Mathf.Sqrt(readings[idx].v * readings[idx + 1].v);
                m_RenderedTruth = true;
                DetectiveCase.Generate(culprit, h, truth);
                m_UI.SetPremise(DetectiveCase.Premise);
                Debug.Log("[Detective] Case (rendered): thief " + culprit + " at " + DetectiveCase.FormatHour(h) +
                          ", sun threshold " + m_SunThreshold.ToString("F3"));
                break;
            }

            // Stop the meters; their last readings are the measurement.
            foreach (var m in m_Meters.Values) m.Stop();
            m_Sun.SetHour(10.5f, instant: true);
            m_CaseReady = true;
        }

        /// <summary>
        /// Waits up to ten seconds for the case, then fades the screen in over two seconds.
        /// </summary>
        private IEnumerator RevealTitleWhenReady()
        {
            // the title holds until the case exists
            for (float t = 0f; !m_CaseReady && t < 10f; t += Time.unscaledDeltaTime) yield return null;
            yield return m_UI.FadeTo(0f, 2f);
        }

        /// <summary>
        /// Where the sun actually reaches this mark: by the rendered reading when the case
        /// came from one, otherwise by the traced test.
        /// </summary>
        private bool RenderedSunlit(DetectiveAlibiMark mark, out string evidence)
        {
            var m = MeterFor(mark);
            if (m_RenderedTruth && m.Ready && m_SunThreshold > 0f)
            {
                float v = SunSignal(m);
                bool sunlit = v >= m_SunThreshold;
                // Ten blocks with the threshold at five. With a line of 0.134, a reading of 0.30
                // gives 0.30 / 0.268 × 10 ≈ 11, which is clamped to 10.
                int filled = Mathf.Clamp(Mathf.RoundToInt(v / (m_SunThreshold * 2f) * 10f), 0, 10);
                Color c = m.Colour;
                evidence = "<size=80%><color=" + DetectiveUiKit.Hex(DetectiveUiKit.Gold) + ">THE RENDERER'S READING</color>  " +
                           "<color=" + DetectiveUiKit.Hex(sunlit ? DetectiveUiKit.Gold : DetectiveUiKit.Muted) + ">" + new string('▮', filled) + "</color>" +
                           "<color=#555555>" + new string('▯', 10 - filled) + "</color>  " +
                           "sunlight " + v.ToString("F2") + " vs line " + m_SunThreshold.ToString("F2") +
                           "  ·  light colour <color=#" + ColorUtility.ToHtmlStringRGB(new Color(Mathf.Clamp01(c.r), Mathf.Clamp01(c.g), Mathf.Clamp01(c.b))) + ">■</color> " +
                           (c.b < c.r * 0.45f ? "warm bounce off the walls" : "white daylight") + "</size>";
                return sunlit;
            }
            evidence = "";
            return m_Sun.Sunlit(mark.SamplePoint) >= 0.5f;
        }

        /// <summary>
        /// Called every Update. It ticks the clock, fires the warnings, shows the call ratio and
        /// drives the ambience.
        /// </summary>
        private void UpdateFun()
        {
            // Unscaled time, and only while the player can act, so cards, pages, the showdown and
            // the ending pause the deadline.
            if (m_ClockRunning && (m_Mode == Mode.Explore || m_Mode == Mode.Dialogue || m_Mode == Mode.Orrery || m_Mode == Mode.Bet))
            {
                m_Daylight -= Time.unscaledDeltaTime;
                if (!m_Warned3 && m_Daylight <= 180f)
                {
                    m_Warned3 = true;
                    m_Audio.Bell();
                    m_UI.Toast("The bells ring the hour. <b>Three minutes</b> of daylight left. The thief will be gone by dark.", 5f);
                }
                if (!m_Warned1 && m_Daylight <= 60f)
                {
                    m_Warned1 = true;
                    m_Audio.Bell();
                    m_UI.Toast("<color=" + DetectiveUiKit.Hex(DetectiveUiKit.Red) + ">One minute until sundown.</color> Make your accusation.", 5f);
                }
                // Sundown fires once, because it stops the clock that this branch depends on.
                if (m_Daylight <= 0f) Sundown();
            }
            m_UI.SetDaylight(m_Daylight, m_DaylightSeconds, m_ClockRunning);

            if (m_Calls > 0)
            {
                m_UI.SetEye("Detective's eye  <color=" + DetectiveUiKit.Hex(DetectiveUiKit.Gold) + ">" +
                            m_CallsRight + "/" + m_Calls + "</color> light calls right");
            }

            if (m_Ambience != null)
            {
                // Rises from 0 at 240 seconds left to 1 at 30 seconds. At 135 seconds it is 0.5.
                float dusk = Mathf.InverseLerp(240f, 30f, m_Daylight);
                // Each contradiction adds 0.35 and the culprit cracking adds 0.3. Two
                // contradictions plus a crack reach 1.0 after clamping.
                float tension = Mathf.Clamp01((ContradictionCount * 0.35f) + (HasFlag("cracked_" + DetectiveCase.Culprit) ? 0.3f : 0f));
                m_Ambience.Tension = m_ClockRunning ? Mathf.Max(dusk, tension) : 0f;
                m_Ambience.Playing = m_Mode != Mode.Title;
                m_Ambience.Walking = m_Mode == Mode.Explore;
            }

        }

        /// <summary>
        /// Refills the daylight to the full amount each time it is called.
        /// </summary>
        private void StartClock()
        {
            m_ClockRunning = true;
            m_Daylight = m_DaylightSeconds;
        }

        /// <summary>
        /// Does nothing before the clock starts or after it stops. The floor of one second leaves
        /// sundown to UpdateFun.
        /// </summary>
        private void LoseDaylight(float seconds, string why)
        {
            if (!m_ClockRunning) return;
            m_Daylight = Mathf.Max(1f, m_Daylight - seconds);
            m_UI.Toast("<color=" + DetectiveUiKit.Hex(DetectiveUiKit.Red) + ">−" + Mathf.RoundToInt(seconds) +
                       "s of daylight.</color>  " + why, 3.5f);
        }

        /// <summary>
        /// A new shake replaces any shake still running; strengths are not added together.
        /// </summary>
        private void Shake(float seconds, float strength)
        {
            m_ShakeUntil = Time.unscaledTime + seconds;
            m_ShakeStrength = strength;
        }

        /// <summary>
        /// Amplitude is the time left times the strength. Shake(0.5, 2) starts at about ±1 in yaw
        /// and ±0.6 in pitch and falls linearly to zero. It runs before the steering step in
        /// LateUpdate.
        /// </summary>
        private void ApplyShake()
        {
            if (m_Rig == null || Time.unscaledTime > m_ShakeUntil) return;
            float amp = (m_ShakeUntil - Time.unscaledTime) * m_ShakeStrength;
            m_Rig.SetLook(m_Rig.Yaw + UnityEngine.Random.Range(-amp, amp),
                          m_Rig.Pitch + UnityEngine.Random.Range(-amp, amp) * 0.6f);
        }

        // --------------------------------------------------------- betting on the light

        private void StartBet(DetectiveAlibiMark mark)
        {
            var claim = DetectiveCase.Claims[mark.ClaimId];
            var suspect = DetectiveCase.Suspects[claim.SuspectId];
            m_BetMark = mark;
            m_Mode = Mode.Bet;
            // Frees the cursor for the two buttons and turns the camera towards the spot being
            // judged.
            TakeControl(freeCursor: true);
            SteerView(mark.SamplePoint);
            m_Audio.Tick();

            // Button 0 is sun and button 1 is shadow. OnBet receives that index, as do number keys
            // 1 and 2.
            m_UI.ShowChoice(
                "CALL IT  ·  " + DetectiveCase.FormatHour(claim.Hour),
                "Was " + suspect.First + " in the sun, or in shadow?",
                suspect.Name + " says: <i>“" + claim.Quote + "”</i>\n" +
                "<size=80%><color=" + DetectiveUiKit.Hex(DetectiveUiKit.Muted) + ">Make your call, then watch the light decide.</color></size>",
                new[] { "In the sun", "In shadow" }, OnBet);
        }

        /// <summary>
        /// Ignores late clicks once the mode has left Bet. The mark is read before the coroutine
        /// starts.
        /// </summary>
        private void OnBet(int choice)
        {
            if (m_Mode != Mode.Bet || m_BetMark == null) return;
            m_UI.HideChoice();
            StartCoroutine(Showdown(m_BetMark, choice == 0));
        }

        /// <summary>
        /// Your call comes first, and then the sun gives its answer: the meter measures the
        /// spot, a beam is drawn towards the sun, and the verdict card compares the light
        /// with the alibi.
        /// </summary>
        private IEnumerator Showdown(DetectiveAlibiMark mark, bool calledSun)
        {
            // Showdown mode blocks input and pauses the clock until the verdict card takes over.
            m_Mode = Mode.Showdown;
            var claim = DetectiveCase.Claims[mark.ClaimId];
            var suspect = DetectiveCase.Suspects[claim.SuspectId];
            Vector3 from = mark.SamplePoint;

            // Let the meter at the spot take its reading.
            var meter = MeterFor(mark);
            meter.Measure(m_Sun.ToSun);
            // Waits up to three seconds for the meter, then a further quarter second before
            // reading.
            for (float t = 0f; t < 3f && !meter.Ready; t += Time.unscaledDeltaTime) yield return null;
            yield return new WaitForSecondsRealtime(0.25f);

            // The case's truth wins if the live reading has drifted from it.
            string evidence;
            // The stored case truth overrides the live reading whenever the two disagree, so a
            // verdict always matches the case that was generated.
            bool sunlit = RenderedSunlit(mark, out evidence);
            {
                bool g;
                if (DetectiveCase.Truth.TryGetValue(claim.Id, out g) && g != sunlit)
                {
                    Debug.LogWarning("[Detective] Live reading at " + claim.Id + " drifted from the case's rendered truth; using the truth.");
                    sunlit = g;
                }
            }

            // The beam is drawn to the traced hit, but its length is adjusted to match the
            // verdict. A shadow verdict with an open path draws a 1.4-unit stub, and a sun verdict
            // with a blocked path draws the full 18 units.
            bool path_open = m_Sun.TraceToSun(from, 18f, out Vector3 hit);
            if (!sunlit && path_open) hit = from + m_Sun.ToSun * 1.4f;   // in shadow: a short beam
            if (sunlit && !path_open) hit = from + m_Sun.ToSun * 18f;
            // A shadow verdict whose hit lies on the start point still draws a 2-unit beam, so the
            // beam is visible.
            if (!sunlit && (hit - from).sqrMagnitude < 0.01f) hit = from + m_Sun.ToSun * 2f;

            m_UI.ShowProbe(meter.View,
                           "THE RENDERER'S VIEW  ·  " + suspect.First.ToUpperInvariant() + "'S SPOT");
            m_Audio.Whoosh();

            SteerView(from + m_Sun.ToSun * 1.6f);
            yield return DetectiveFx.Beam(from, hit, sunlit, 1.1f);

            // Every showdown counts towards the detective's-eye score.
            m_Calls++;
            bool right = calledSun == sunlit;
            if (right) m_CallsRight++;

            bool agrees = sunlit == claim.SaidSunlit;
            // Read before the write below, so the chime or sting sounds only on an alibi's first
            // test.
            bool first = !m_Tests.ContainsKey(claim.Id);
            m_Tests[claim.Id] = agrees;

            string lightText = sunlit ? "in full sun" : "in shadow";
            string quote = "<i>“" + claim.Quote + "”</i>";
            string call = right
                ? "<color=" + DetectiveUiKit.Hex(DetectiveUiKit.Green) + ">You called it.</color> "
                : "<color=" + DetectiveUiKit.Hex(DetectiveUiKit.Muted) + ">Your hunch was wrong. The light wasn't.</color> ";

            if (agrees)
            {
                if (first) m_Audio.Chime();
                yield return new WaitForSecondsRealtime(0.4f);
                ShowCard("ALIBI CHECKED  ·  " + DetectiveCase.FormatHour(claim.Hour), "The light agrees",
                         call + "\n\n<b>" + claim.Place + "</b> at " + DetectiveCase.FormatHour(claim.Hour) +
                         ": <b>" + lightText + "</b>.\n" + evidence +
                         "\n\n" + suspect.Name + " said: " + quote,
                         DetectiveUiKit.Green);
            }
            else
            {
                // This flag can unlock dialogue topics through Holds, such as the confrontation
                // with this suspect.
                SetFlag("contradiction_" + claim.SuspectId);
                if (first) m_Audio.Sting();
                Shake(0.45f, 1.6f);
                yield return new WaitForSecondsRealtime(0.4f);
                ShowCard("ALIBI CHECKED  ·  " + DetectiveCase.FormatHour(claim.Hour), "Contradiction",
                         call + "\n\n<b>" + claim.Place + "</b> at " + DetectiveCase.FormatHour(claim.Hour) +
                         ": <b>" + lightText + "</b>.\n" + evidence +
                         "\n\n" + suspect.Name + " said: " + quote +
                         "\n\n<color=" + DetectiveUiKit.Hex(DetectiveUiKit.Gold) + ">Someone is lying about the light. Confront " + suspect.First + " with it.</color>",
                         DetectiveUiKit.Red);
            }

            // ShowCard recorded Showdown as the prior mode. Overwriting it makes closing the
            // verdict card return to exploring with control given back.
            m_ModeBeforeCard = Mode.Explore;
            m_BetMark = null;

            // Leave the meter reading up while the verdict is on the desk.
            StartCoroutine(StopMeterWhenCardCloses(meter));
        }

        /// <summary>
        /// Keeps the meter's view on screen until the verdict card closes, then hides it and stops
        /// the meter.
        /// </summary>
        private IEnumerator StopMeterWhenCardCloses(DetectiveLightMeter meter)
        {
            while (m_Mode == Mode.Card) yield return null;
            m_UI.HideProbe();
            meter.Stop();
        }

        /// <summary>Offer each piece of evidence that can be put to the speaker.</summary>
        private void OfferPresentations(Topic t)
        {
            m_Confront = t;
            m_Presenting = true;
            // Lets PickTopic accept the evidence indices while m_Presenting routes them to
            // Present.
            m_ChoosingTopic = true;
            m_UI.SayLine(null, "What do you put to " + m_Speaker.Data.First + "?", true);

            var labels = new string[t.Present.Length];
            // No evidence entry is ever marked as said or locked.
            var said = new bool[t.Present.Length];
            var locked = new bool[t.Present.Length];
            for (int i = 0; i < labels.Length; i++) labels[i] = "Present: " + t.Present[i].Label;
            // Cancelling returns to the ordinary topic list, as does Back through EndDialogue.
            m_UI.ShowTopics(labels, said, locked, PickTopic, CancelPresent);
        }

        /// <summary>
        /// Leaves presenting mode and rebuilds the speaker's topic list.
        /// </summary>
        private void CancelPresent()
        {
            m_Presenting = false;
            m_Confront = null;
            ShowTopicsForCurrent();
        }

        /// <summary>
        /// Present the wrong thing and they shrug it off - and you lose daylight for the
        /// waste (consequence, not a dead end: the wrong evidence unlocks nothing).
        /// </summary>
        private void Present(int index)
        {
            var t = m_Confront;
            // Presenting state is cleared before any line plays, so confirm presses advance lines
            // normally again.
            m_Presenting = false;
            m_Confront = null;
            m_ChoosingTopic = false;
            m_LineIndex = 0;

            // Correct evidence plays the confrontation topic's own lines. When they finish,
            // ApplyTopic applies its flag, alibi and clue as usual.
            if (t.Present[index].Correct)
            {
                m_Audio.Sting();
                Shake(0.5f, 2f);
                m_Topic = t;
                m_Speaker.Play(t.Animation, 0.2f);   // same clip as the topic itself
            }
            else
            {
                m_Audio.Failed();
                LoseDaylight(m_WrongPresentPenalty, m_Speaker.Data.First + " shrugs it off.");
                // A wrong choice plays a throwaway topic built from the rebuff lines. It has no
                // effects, and its "_rebuff" id is only recorded in m_Asked.
                m_Topic = new Topic { Id = t.Id + "_rebuff", Lines = t.Rebuff };
            }
            SayCurrentLine();
        }

        // =================================================================== the clock

        private void Sundown()
        {
            m_ClockRunning = false;
            m_Daylight = 0f;
            m_Forced = true;
            m_Audio.Bell();

            if (m_Mode == Mode.Dialogue) EndDialogue();
            if (m_Mode == Mode.Orrery) LeaveOrrery();
            if (m_Mode == Mode.Bet) { m_UI.HideChoice(); m_Mode = Mode.Explore; }

            // Sweeps the sun to the latest hour the orrery allows instead of snapping.
            m_Sun.SetHour(m_Sun.MaxHour, instant: false);
            m_Mode = Mode.Page;
            TakeControl(freeCursor: true);
            m_UI.ShowHud(false);
            m_UI.Toast("<b>Sundown.</b> Someone is packing a bag upstairs. Name the thief now.", 6f);
            // m_Forced is already set, so this accuse page has no way back to the notebook.
            OpenAccuse();
        }

        private IEnumerator Reveal(string suspectId)
        {
            DetectiveResident actor = null;
            foreach (var r in FindObjectsByType<DetectiveResident>(FindObjectsInactive.Exclude))
                if (r.SuspectId == suspectId) actor = r;

            var cam = Camera.main;
            if (actor == null || cam == null) yield break;

            actor.Play("Hit_Chest", 0.3f);
            SteerView(actor.HeadPosition);
            m_Audio.Gasp();
            float fov = cam.fieldOfView;
            for (float t = 0f; t < 2.2f; t += Time.unscaledDeltaTime)
            {
                // Narrows the field of view to 55% of its starting value over 2.2 seconds, eased
                // by SmoothStep. This method does not restore it.
                cam.fieldOfView = Mathf.Lerp(fov, fov * 0.55f, Mathf.SmoothStep(0f, 1f, t / 2.2f));
                yield return null;
            }
        }

        /// <summary>
        /// Whole minutes and zero-padded seconds. 125.7 seconds becomes "2:05", and negative values
        /// show "0:00".
        /// </summary>
        private static string Clock(float seconds)
        {
            seconds = Mathf.Max(0f, seconds);
            return ((int)(seconds / 60f)).ToString() + ":" + ((int)(seconds % 60f)).ToString("00");
        }

        private string Scoreboard(bool solved)
        {
            string s = "Detective's eye: " + m_CallsRight + "/" + m_Calls + " light calls right";
            // Daylight left and the best record count only for a solve before sundown.
            if (solved && !m_Forced)
            {
                float left = m_Daylight;
                s += "   ·   Daylight left: " + Clock(left);
                // The stored default of -1 means the first solve always sets a new best.
                float best = PlayerPrefs.GetFloat("hots_best_daylight", -1f);
                if (left > best) { PlayerPrefs.SetFloat("hots_best_daylight", left); PlayerPrefs.Save(); s += "   ·   <color=" + DetectiveUiKit.Hex(DetectiveUiKit.Gold) + ">New best!</color>"; }
                else s += "   ·   Best: " + Clock(best);
            }
            return s;
        }

        /// <summary>
        /// Linear search by claim id. Returns null when no mark has the id.
        /// </summary>
        public DetectiveAlibiMark MarkFor(string claimId)
        {
            foreach (var m in m_Marks) if (m.ClaimId == claimId) return m;
            return null;
        }

        public float DaylightLeft { get { return m_Daylight; } }

        public bool HasTest(string claimId, out bool agrees) { return m_Tests.TryGetValue(claimId, out agrees); }

        // =================================================================== notebook & verdict

        private void OpenNotebook()
        {
            m_Mode = Mode.Page;
            TakeControl(freeCursor: true);
            m_UI.ShowHud(false);
            m_Audio.PageTurn();

            var root = m_UI.OpenPage("Notebook");
            // Each time the notebook opens, a horizontal layout is added to the fresh page root,
            // splitting testimony and evidence into two stretched columns.
            var h = root.gameObject.AddComponent<HorizontalLayoutGroup>();
            h.spacing = 60f;
            h.childControlWidth = true;
            h.childControlHeight = true;
            h.childForceExpandWidth = true;
            h.childForceExpandHeight = true;

            var tes = new System.Text.StringBuilder();
            // Follows the case's suspect order. Residents not yet met show only their name.
            foreach (string id in DetectiveCase.Order)
            {
                var s = DetectiveCase.Suspects[id];
                if (!m_Met.Contains(id))
                {
                    tes.Append("<color=").Append(DetectiveUiKit.Hex(DetectiveUiKit.Muted)).Append(">")
                       .Append(s.Name).Append("  ·  not yet questioned</color>\n\n");
                    continue;
                }
                tes.Append("<b>").Append(s.Name).Append("</b>  <color=")
                   .Append(DetectiveUiKit.Hex(DetectiveUiKit.Muted)).Append(">").Append(s.Role).Append("</color>\n");
                if (HasClaim(id))
                {
                    var c = DetectiveCase.Claims[id];
                    tes.Append("<size=85%>At ").Append(DetectiveCase.FormatHour(DetectiveCase.CrimeHour)).Append(": ")
                       .Append(c.Place).Append(", ").Append(c.SaidSunlit ? "in the sun" : "in shade").Append("\n")
                       .Append(AlibiStatus(id)).Append("</size>\n\n");
                }
                else
                {
                    tes.Append("<size=85%><color=").Append(DetectiveUiKit.Hex(DetectiveUiKit.Muted))
                       .Append(">Hasn't given an alibi yet.</color></size>\n\n");
                }
            }

            var evidenceText = new System.Text.StringBuilder();
            if (m_Clues.Count == 0)
                evidenceText.Append("<color=").Append(DetectiveUiKit.Hex(DetectiveUiKit.Muted))
                    .Append(">Nothing yet. Look around the courtyard and the galleries.</color>");
            foreach (string id in m_Clues)
            {
                var c = DetectiveCase.Clues[id];
                evidenceText.Append("<b>").Append(c.Title).Append("</b>\n<size=85%>").Append(c.Description).Append("</size>\n\n");
            }

            Column(root, "TESTIMONY", tes.ToString());
            Column(root, "EVIDENCE", evidenceText.ToString());

            m_UI.AddPageButton("Close  [Tab]", ClosePage, DetectiveUiKit.Muted, 220f);
            // Opens the accusation page from the notebook.
            m_UI.AddPageButton("Make an accusation", OpenAccuse, DetectiveUiKit.Gold, 330f);
        }

        private static void Column(RectTransform parent, string heading, string body)
        {
            // Anchors stretch from zero to one so the parent layout group controls each column's
            // size.
            var col = DetectiveUiKit.Rect(parent, heading, Vector2.zero, Vector2.one, new Vector2(0.5f, 0.5f));
            DetectiveUiKit.Column(col.gameObject, 14f);

            var head = DetectiveUiKit.Text(col, "Heading", heading, 22f, DetectiveUiKit.Gold, bold: true,
                                           align: TextAlignmentOptions.TopLeft);
            DetectiveUiKit.Layout(head, 34f);

            var text = DetectiveUiKit.Text(col, "Body", body, 25f, DetectiveUiKit.Ivory, false,
                                           TextAlignmentOptions.TopLeft);
            text.lineSpacing = 4f;
            // Auto-sizing shrinks the body from 25 down to 16 points when the text overflows its
            // 640-unit height.
            text.enableAutoSizing = true;
            text.fontSizeMin = 16f; text.fontSizeMax = 25f;
            DetectiveUiKit.Layout(text, 640f);
        }

        /// <summary>
        /// Used both for the notebook and for Back from the accusation pages. It always returns to
        /// exploring.
        /// </summary>
        private void ClosePage()
        {
            m_UI.ClosePage();
            m_UI.ShowHud(true);
            m_Mode = Mode.Explore;
            GiveControl();
            UpdateObjective();
        }

        private void OpenAccuse()
        {
            m_Audio.Click();
            var root = m_UI.OpenPage("Who broke the sundial?");
            DetectiveUiKit.Column(root.gameObject, 12f);
            DetectiveUiKit.Layout(DetectiveUiKit.Text(root, "Intro",
                "Name the thief. You'll then lay out your proof. Accuse the wrong person and the real thief walks free.",
                26f, DetectiveUiKit.Ivory, false, TextAlignmentOptions.TopLeft), 80f);

            foreach (string id in DetectiveCase.Order)
            {
                // The id is captured per iteration, so each button opens the proof page for its
                // own suspect.
                string sid = id;
                var s = DetectiveCase.Suspects[id];
                DetectiveUiKit.Button(root, "<b>" + s.Name + "</b>   <color=" + DetectiveUiKit.Hex(DetectiveUiKit.Muted) + ">" + s.Role + "</color>",
                                      () => OpenProof(sid), 64f, 28f);
            }
            // Under sundown there is no way back, which forces a choice.
            if (!m_Forced) m_UI.AddPageButton("Back to notebook", OpenNotebook, DetectiveUiKit.Muted, 300f);
        }

        /// <summary>
        /// Starting a case against a suspect clears anything selected against the previous one.
        /// </summary>
        private void OpenProof(string suspectId)
        {
            m_Audio.Click();
            m_AccuseSuspect = suspectId;
            m_Presented.Clear();
            BuildProofPage();
        }

        /// <summary>
        /// Rebuilt from scratch after every toggle, so the boxes always reflect m_Presented.
        /// </summary>
        private void BuildProofPage()
        {
            var s = DetectiveCase.Suspects[m_AccuseSuspect];
            var root = m_UI.OpenPage("The case against " + s.Name);
            DetectiveUiKit.Column(root.gameObject, 10f);
            DetectiveUiKit.Layout(DetectiveUiKit.Text(root, "Intro",
                "Choose what you'll present. A conviction needs proof that they lied about where they were, " +
                "and proof that ties them to the theft.",
                25f, DetectiveUiKit.Ivory, false, TextAlignmentOptions.TopLeft), 76f);

            // Every broken alibi and every piece of evidence can be presented.
            var items = new List<(string id, string label)>();
            // Every contradiction is offered, not only the accused's. Accuse checks for the
            // accused's own "lie_" id.
            foreach (var kv in m_Tests)
                if (!kv.Value) items.Add(("lie_" + kv.Key, "Contradiction: " + DetectiveCase.Suspects[kv.Key].Name +
                                                          "'s alibi fails at " + DetectiveCase.FormatHour(DetectiveCase.CrimeHour)));
            foreach (string c in m_Clues)
                items.Add((c, "Evidence: " + DetectiveCase.Clues[c].Title));

            if (items.Count == 0)
                DetectiveUiKit.Layout(DetectiveUiKit.Text(root, "None", "You have nothing to present yet.",
                    25f, DetectiveUiKit.Muted, false, TextAlignmentOptions.TopLeft), 40f);

            foreach ((string iid, string label) in items)
            {
                bool on = m_Presented.Contains(iid);
                string box = on ? "<color=" + DetectiveUiKit.Hex(DetectiveUiKit.Gold) + ">■</color>" : "<color=" + DetectiveUiKit.Hex(DetectiveUiKit.Muted) + ">□</color>";
                DetectiveUiKit.Button(root, box + "   " + label, () => TogglePresented(iid), 56f, 25f,
                                      on ? DetectiveUiKit.Ivory : DetectiveUiKit.Muted);
            }

            m_UI.AddPageButton("Back", OpenAccuse, DetectiveUiKit.Muted, 160f);
            m_UI.AddPageButton("Accuse " + s.Name.Split(' ')[0], Accuse, DetectiveUiKit.Red, 300f);
        }

        /// <summary>
        /// Remove returns false when the id is absent, so one call flips the selection either way.
        /// </summary>
        private void TogglePresented(string id)
        {
            m_Audio.Blip();
            if (!m_Presented.Remove(id)) m_Presented.Add(id);
            BuildProofPage();
        }

        private void Accuse()
        {
            string who = m_AccuseSuspect;
            var s = DetectiveCase.Suspects[who];
            // Only the accused's own contradiction counts as proof that they lied.
            bool lied = m_Presented.Contains("lie_" + who);
            bool confessed = who == "sela" && HasFlag("sela_confessed");

            // Accusing an innocent ends in failure when their lie is presented and not explained
            // by a confession, or at any point after sundown. Otherwise the magistrate refuses and
            // play continues.
            if (who != DetectiveCase.Culprit)
            {
                if ((lied && !confessed) || m_Forced) StartCoroutine(Ending(solved: false));
                else
                {
                    m_UI.ClosePage();
                    m_UI.ShowHud(true);
                    m_Mode = Mode.Explore;
                    ShowCard("THE MAGISTRATE", "Not enough",
                             confessed
                                ? "Sela's lie is already explained: she was steaming open other people's letters. That's shameful, but it isn't theft."
                                : "You can't show that " + s.Name + " lied about where they stood at " +
                                  DetectiveCase.HourWords(DetectiveCase.CrimeHour) + ". The magistrate sends you back to work.",
                             DetectiveUiKit.Gold);
                }
                return;
            }

            bool sword = m_Presented.Contains("sword");
            bool gnomon = m_Presented.Contains("gnomon");
            // The culprit needs their own lie plus at least one of the two physical clues. After
            // sundown, a shortfall loses the game.
            if (!lied || !(sword || gnomon))
            {
                if (m_Forced) StartCoroutine(Ending(solved: false));
                else
                {
                    m_UI.ClosePage();
                    m_UI.ShowHud(true);
                    m_Mode = Mode.Explore;
                    string place = DetectiveCase.Claims[who].Place;
                    string missing = !lied
                        ? "“I was where I said I was,” " + s.First + " says, and you can't prove otherwise. " +
                          "Show that " + s.Possessive + " alibi fails: " + place + "."
                        : "“So my memory's poor. Where's the proof I touched it?” " +
                          "You need evidence that ties " + (s.Pronoun == "he" ? "him" : s.Pronoun == "she" ? "her" : "them") + " to the theft itself.";
                    ShowCard("THE MAGISTRATE", "Not enough to hold him", missing, DetectiveUiKit.Gold);
                }
                return;
            }

            // One star for a conviction, one for the "pawn" evidence, one for both physical clues.
            // Lie, sword, gnomon and pawn give 3; lie and gnomon alone give 1.
            m_Stars = 1 + (m_Presented.Contains("pawn") ? 1 : 0) + ((sword && gnomon) ? 1 : 0);
            StartCoroutine(Ending(solved: true));
        }

        private IEnumerator Ending(bool solved)
        {
            m_Mode = Mode.Ending;
            // escaped means the sun set before a successful accusation.
            bool escaped = m_Forced && !solved;
            m_ClockRunning = false;
            m_UI.ClosePage();
            m_UI.ShowHud(false);
            // Alibi marks are hidden for the ending.
            foreach (var m in m_Marks) m.gameObject.SetActive(false);
            TakeControl(freeCursor: true);

            if (solved)
            {
                // Only a solve plays the reveal zoom on the culprit before the fade.
                yield return Reveal(DetectiveCase.Culprit);
                m_Audio.Solved();
            }
            else m_Audio.Failed();
            yield return m_UI.FadeTo(1f, 1.1f);

            string title, body;
            Color accent;
            if (solved)
            {
                title = "CASE CLOSED";
                accent = DetectiveUiKit.Gold;
                // Filled stars followed by muted empty ones. Two stars gives ★★☆.
                string stars = new string('★', m_Stars) + "<color=" + DetectiveUiKit.Hex(DetectiveUiKit.Muted) + ">" + new string('☆', 3 - m_Stars) + "</color>";
                body = DetectiveCase.Confession + "\n\n<size=150%><color=" + DetectiveUiKit.Hex(DetectiveUiKit.Gold) + ">" + stars +
                       "</color></size>\n<size=80%><color=" + DetectiveUiKit.Hex(DetectiveUiKit.Muted) + ">" +
                       StarNote() + "\n" + Scoreboard(true) + "</color></size>";
            }
            else
            {
                var accused = DetectiveCase.Suspects[m_AccuseSuspect];
                var culprit = DetectiveCase.Suspects[DetectiveCase.Culprit];
                var ct = DetectiveCase.Claims[DetectiveCase.Culprit];
                // The culprit's true light comes from the case's stored truth. A missing entry
                // reads as shadow.
                string lightSeen = DetectiveCase.Truth.TryGetValue(DetectiveCase.Culprit, out var seen) && seen ? "in full sun" : "in shadow";
                string reveal = "A week later the gilded gnomon turns up in a pawnshop in the lower town. " +
                                "It was sold by <b>" + culprit.Name + "</b>, who was never where " + culprit.Pronoun + " said at " +
                                DetectiveCase.HourWords(DetectiveCase.CrimeHour) + ". At that hour, " + ct.Place.ToLowerInvariant() + " stood " + lightSeen + ".";
                accent = DetectiveUiKit.Red;
                // Three failure endings: the right thief named too late, the wrong suspect held at
                // sundown, or the wrong suspect convicted in daylight.
                if (escaped && m_AccuseSuspect == DetectiveCase.Culprit)
                {
                    title = "GONE BY DARK";
                    body = "You named the right person, but the magistrate needs proof, and the sun has set.\n\n" +
                           culprit.Name + " is gone by morning.\n\n" + reveal;
                }
                else if (escaped)
                {
                    title = "GONE BY DARK";
                    body = accused.Name + " is held overnight, protesting.\n\nBy morning, " + culprit.Name + "'s room is empty.\n\n" + reveal;
                }
                else
                {
                    title = "THE WRONG HOUR";
                    body = accused.Name + " is led away, protesting.\n\n" +
                           (accused.Id == "sela" ? "She was guilty of reading other people's letters, not of theft.\n\n" : "") + reveal;
                }
                body += "\n\n<size=80%><color=" + DetectiveUiKit.Hex(DetectiveUiKit.Muted) + ">" + Scoreboard(false) + "</color></size>";
            }

            m_UI.ShowEnding(title, body, accent, Restart, Quit);
            yield return m_UI.FadeTo(0f, 1.4f);
        }

        /// <summary>
        /// The note depends only on the star count and whether "pawn" was presented.
        /// </summary>
        private string StarNote()
        {
            if (m_Stars == 3) return "A perfect case: the lie, both pieces of proof and the motive.";
            if (m_Stars == 2) return "A strong case. " + (m_Presented.Contains("pawn") ? "Did you find the gnomon itself, and the sword?" : "Did you learn why they did it?");
            return "Enough to convict. A sharper inspector would have found the motive and the stolen gnomon itself.";
        }

        // =================================================================== the shell

        public Mode CurrentMode { get { return m_Mode; } }

        private void Awake()
        {
            m_Player = FindAnyObjectByType<Character>();
            m_Rig = FindAnyObjectByType<FirstPersonCameraRig>();
            // Includes inactive marks, so marks enabled later still take part in case generation.
            m_Marks = FindObjectsByType<DetectiveAlibiMark>(FindObjectsInactive.Include);

            // Each action is created in code with two bindings, and enabled, disabled and disposed
            // with this component.
            m_Interact = Make("Interact", "<Keyboard>/e", "<Gamepad>/buttonWest");
            m_Notebook = Make("Notebook", "<Keyboard>/tab", "<Gamepad>/select");
            m_Back = Make("Back", "<Keyboard>/escape", "<Gamepad>/buttonEast");
            m_Confirm = Make("Confirm", "<Keyboard>/enter", "<Keyboard>/space");
            m_Confirm.AddBinding("<Mouse>/leftButton");
            m_Confirm.AddBinding("<Gamepad>/buttonSouth");
            m_Left = Make("Left", "<Keyboard>/a", "<Keyboard>/leftArrow");
            m_Right = Make("Right", "<Keyboard>/d", "<Keyboard>/rightArrow");
            m_Number = new InputAction("Number", InputActionType.Button);
            for (int i = 1; i <= 9; i++) m_Number.AddBinding("<Keyboard>/" + i);

            m_Interact.performed += _ => OnInteract();
            m_Notebook.performed += _ => OnNotebook();
            m_Back.performed += _ => OnBack();
            // Passes whether the press came from the mouse. A left click then neither starts the
            // case from the title nor closes a card; those need a key or gamepad button.
            m_Confirm.performed += c => OnConfirm(c.control.device is Mouse);
            // Left and right step the orrery by half an hour. StepOrrery ignores them outside
            // Orrery mode.
            m_Left.performed += _ => StepOrrery(-0.5f);
            m_Right.performed += _ => StepOrrery(0.5f);
            // The control name is the digit, "1" to "9", and OnNumber parses it.
            m_Number.performed += c => OnNumber(c.control.name);
        }

        private static InputAction Make(string name, string a, string b)
        {
            var act = new InputAction(name, InputActionType.Button);
            act.AddBinding(a);
            act.AddBinding(b);
            return act;
        }

        private void OnEnable()
        {
            // Actions created in Awake exist by the time OnEnable runs, since Awake comes first.
            foreach (var a in new[] { m_Interact, m_Notebook, m_Back, m_Confirm, m_Left, m_Right, m_Number }) a.Enable();
        }

        private void OnDisable()
        {
            foreach (var a in new[] { m_Interact, m_Notebook, m_Back, m_Confirm, m_Left, m_Right, m_Number }) a.Disable();
        }

        private void OnDestroy()
        {
            foreach (var a in new[] { m_Interact, m_Notebook, m_Back, m_Confirm, m_Left, m_Right, m_Number }) a.Dispose();
        }

        private void Start()
        {
            // Case generation starts before the sun is set to 10.5 and before the title shows. The
            // rendered pass then runs as a coroutine behind the title.
            SetupFun();
            m_Sun.SetHour(10.5f, instant: true);
            if (m_StartPoint != null && m_Player != null && m_Player.TryGetComponent(out KinematicMover mover))
            {
                mover.Teleport(m_StartPoint.position, m_StartPoint.rotation);
            }
            TakeControl(freeCursor: true);
            if (m_StartLookAt != null) SteerView(m_StartLookAt.position);
            m_UI.ShowTitle(true);
            StartCoroutine(RevealTitleWhenReady());

            // The demo, calibration and resident tour run only when their command-line argument is
            // present.
            string demo = DemoFolder();
            if (!string.IsNullOrEmpty(demo)) StartCoroutine(Demo(demo));

            if (LightLog()) StartCoroutine(LightCalibration());

            string residents = ResidentsFolder();
            if (!string.IsNullOrEmpty(residents)) StartCoroutine(ResidentTour(residents));
        }

        /// <summary>
        /// Locks the character and gives look control to this class's own SetLook calls, with the
        /// cursor either freed for UI or locked for scripted views.
        /// </summary>
        private void TakeControl(bool freeCursor)
        {
            if (m_Player != null && !m_Player.IsLocked) m_Player.Lock();
            if (m_Rig != null)
            {
                m_Rig.LookWhileLocked = true;
                m_Rig.LookEnabled = false;          // our code feeds yaw/pitch via SetLook
                m_Rig.LockCursor = !freeCursor;
            }
            Cursor.lockState = freeCursor ? CursorLockMode.None : CursorLockMode.Locked;
            Cursor.visible = freeCursor;
        }

        /// <summary>
        /// Stops any scripted steering so the rig's own look input is not overridden.
        /// </summary>
        private void GiveControl()
        {
            m_Steering = false;
            if (m_Player != null && m_Player.IsLocked) m_Player.Unlock();
            if (m_Rig != null)
            {
                m_Rig.LookWhileLocked = false;
                m_Rig.LookEnabled = true;
                m_Rig.LockCursor = true;
            }
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
        }

        /// <summary>Turn the camera towards a world point.</summary>
        private void SteerView(Vector3 worldPoint)
        {
            m_Steering = true;
            m_SteerTarget = worldPoint;
        }

        private void LateUpdate()
        {
            // Shake is applied before steering, so steering then eases from the jittered view.
            ApplyShake();

            if (!m_Steering || m_Rig == null || Camera.main == null) return;
            Vector3 to = m_SteerTarget - Camera.main.transform.position;
            // Yaw is measured from +z towards +x, and pitch is negative for targets above the
            // camera.
            float yaw = Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg;
            float pitch = -Mathf.Atan2(to.y, new Vector2(to.x, to.z).magnitude) * Mathf.Rad2Deg;
            // Frame-rate independent easing. At 60 fps k ≈ 1 − e^−0.1 ≈ 0.095 of the remaining
            // angle per frame.
            float k = 1f - Mathf.Exp(-Time.unscaledDeltaTime * 6f);
            m_Rig.SetLook(Mathf.LerpAngle(m_Rig.Yaw, yaw, k), Mathf.Lerp(m_Rig.Pitch, pitch, k));
        }

        private void Update()
        {
            // The label says whether the sun is moving, whether it sits on the crime hour, or what
            // that hour is.
            m_UI.SetClock(m_Sun.TargetHour,
                          m_Sun.Sweeping ? "the sun is moving"
                          : Mathf.Abs(m_Sun.TargetHour - DetectiveCase.CrimeHour) < 0.01f ? "the hour of the crime"
                          : "crime: " + DetectiveCase.FormatHour(DetectiveCase.CrimeHour));

            UpdateFun();

            if (m_Mode == Mode.Orrery)
                m_UI.SetOrreryHour(m_Sun.ShownHour, m_Sun.TargetHour);

            // Every mark refreshes each frame against the current game state.
            foreach (var m in m_Marks) m.Refresh(this);

            // Outside Explore there is no focus and no prompt, so Interact does nothing.
            if (m_Mode != Mode.Explore)
            {
                m_Focused = null;
                m_UI.SetPrompt(null);
                return;
            }

            m_Focused = FindTarget();
            m_UI.SetPrompt(m_Focused != null ? m_Focused.Prompt(this) : null);
        }

        private DetectiveTarget FindTarget()
        {
            var cam = Camera.main;
            if (cam == null) return null;

            // Sphere cast of radius 0.12 on every layer, triggers included, so trigger-only
            // targets can be focused.
            int n = Physics.SphereCastNonAlloc(new Ray(cam.transform.position, cam.transform.forward),
                                               0.12f, m_Hits, m_ReachDistance, int.MaxValue,
                                               QueryTriggerInteraction.Collide);

            DetectiveTarget best = null;
            float bestDist = float.MaxValue, wall = float.MaxValue;
            for (int i = 0; i < n; i++)
            {
                var hit = m_Hits[i];
                var t = hit.collider.GetComponentInParent<DetectiveTarget>();
                if (t != null)
                {
                    // The nearest available target wins, and unavailable targets are skipped
                    // without blocking others.
                    if (t.Available(this) && hit.distance < bestDist) { best = t; bestDist = hit.distance; }
                    continue;
                }
                // Other triggers and characters, the player included, never count as walls.
                if (hit.collider.isTrigger) continue;
                if (hit.collider.GetComponentInParent<Character>() != null) continue;
                wall = Mathf.Min(wall, hit.distance);
            }

            // A target counts only if no solid hit lies more than 0.05 in front of it.
            return (best != null && bestDist <= wall + 0.05f) ? best : null;
        }

        // --------------------------------------------------------------- keys

        private void OnInteract()
        {
            switch (m_Mode)
            {
                case Mode.Explore:
                    // Clicks and hands the focused target this instance so it can call back into
                    // the public story API.
                    if (m_Focused != null) { m_Audio.Click(); m_Focused.Interact(this); }
                    break;
                // Interact in orrery mode leaves the orrery, the same as Back.
                case Mode.Orrery:
                    LeaveOrrery();
                    break;
            }
        }

        private void OnNotebook()
        {
            if (m_Mode == Mode.Explore) OpenNotebook();
            else if (m_Mode == Mode.Page) ClosePage();
        }

        private void OnBack()
        {
            switch (m_Mode)
            {
                case Mode.Dialogue: EndDialogue(); break;
                case Mode.Orrery: LeaveOrrery(); break;
                case Mode.Page: ClosePage(); break;
                case Mode.Card: m_UI.CloseCard(); break;
                // Cancelling a call before it is made leaves the alibi untested and gives control
                // back.
                case Mode.Bet: m_UI.HideChoice(); m_BetMark = null; m_Mode = Mode.Explore; GiveControl(); break;
                case Mode.Ending: break;
            }
        }

        private void OnConfirm(bool mouse)
        {
            switch (m_Mode)
            {
                case Mode.Title: if (!mouse) StartCoroutine(BeginCase()); break;
                case Mode.Dialogue: AdvanceDialogue(); break;
                // Only a key or gamepad press closes a card, not a mouse click.
                case Mode.Card: if (!mouse) m_UI.CloseCard(); break;
            }
        }

        private void OnNumber(string key)
        {
            if (!int.TryParse(key, out int n)) return;
            // Key 1 picks index 0. In Bet only keys 1 and 2 count.
            if (m_Mode == Mode.Dialogue) PickTopic(n - 1);
            else if (m_Mode == Mode.Bet && n >= 1 && n <= 2) OnBet(n - 1);
        }

        private IEnumerator BeginCase()
        {
            // Waits up to ten seconds for the case, then starts even without one.
            for (float t = 0f; !m_CaseReady && t < 10f; t += Time.unscaledDeltaTime) yield return null;

            // Leaving Title at once means further confirm presses during the fade cannot start the
            // case twice.
            m_Mode = Mode.Explore;
            m_Audio.Chime();
            yield return m_UI.FadeTo(1f, 0.5f);   // black again while the title goes
            m_UI.ShowTitle(false);
            m_UI.ShowHud(true);
            GiveControl();
            DetectiveUiKit.SetLayer(m_UI.transform, 5);
            UpdateObjective();
            // The clock starts at full daylight once the HUD is up and before the fade-in ends.
            StartClock();
            yield return m_UI.FadeTo(0f, 0.8f);
            m_UI.Toast("Start with <b>Lucan Merrow</b>, the keeper of the orrery, on the second floor. Solve it before <b>sundown</b>.", 6f);
        }

        /// <summary>
        /// Reloads the active scene by build index, which rebuilds all of the case state.
        /// </summary>
        private void Restart()
        {
            SceneManager.LoadScene(SceneManager.GetActiveScene().buildIndex);
        }

        private static void Quit() { Application.Quit(); }

        // =================================================================== orrery panel

        public void EnterOrrery(DetectiveOrrery orrery)
        {
            m_Orrery = orrery;
            m_Mode = Mode.Orrery;
            TakeControl(freeCursor: false);
            SteerView(orrery.ViewTarget);
            m_UI.ShowOrrery(true, m_Sun.MinHour, m_Sun.MaxHour);
            // UpdateObjective reads this flag to move past the orrery stage.
            SetFlag("used_orrery");
        }

        private void StepOrrery(float hours)
        {
            if (m_Mode != Mode.Orrery) return;
            float before = m_Sun.TargetHour;
            // Rounds to the nearest half hour. 12.7 plus 0.5 is 13.2, and round(26.4) / 2 gives
            // 13.0.
            m_Sun.SetHour((Mathf.Round((m_Sun.TargetHour + hours) * 2f) / 2f), instant: false);
            // The tick sounds only when the hour actually changed.
            if (!Mathf.Approximately(before, m_Sun.TargetHour))
            {
                m_Audio.Tick();
                // A bell on the hour of the crime.
                if (Mathf.Abs(m_Sun.TargetHour - DetectiveCase.CrimeHour) < 0.01f) m_Audio.Bell();
            }
            if (m_Orrery != null) m_Orrery.ShowHour(m_Sun.TargetHour);
        }

        private void LeaveOrrery()
        {
            m_UI.ShowOrrery(false, m_Sun.MinHour, m_Sun.MaxHour);
            m_Mode = Mode.Explore;
            GiveControl();
            UpdateObjective();

            // The first time the player leaves with the orrery on the crime hour, a one-time toast
            // says to go to the marks.
            if (Mathf.Abs(m_Sun.TargetHour - DetectiveCase.CrimeHour) < 0.01f && !HasFlag("told_test"))
            {
                SetFlag("told_test");
                m_UI.Toast("The courtyard now shows the light of <b>" + DetectiveCase.FormatHour(DetectiveCase.CrimeHour) +
                           "</b>. Go to where each resident says they stood.", 6f);
            }
        }

        private void ShowCard(string kicker, string title, string body, Color accent)
        {
            // When a card replaces another card, the mode from before the first card is kept.
            if (m_Mode != Mode.Card) m_ModeBeforeCard = m_Mode;
            m_Mode = Mode.Card;
            TakeControl(freeCursor: true);
            m_UI.ShowCard(kicker, title, body, accent, OnCardClosed);
        }

        private void OnCardClosed()
        {
            // Returns to the mode the card interrupted. From Dialogue the topic list is rebuilt,
            // and from Explore control is given back.
            m_Mode = m_ModeBeforeCard == Mode.Card ? Mode.Explore : m_ModeBeforeCard;
            if (m_Mode == Mode.Explore) GiveControl();
            else if (m_Mode == Mode.Dialogue) ShowTopicsForCurrent();
            UpdateObjective();
        }
    }
}
