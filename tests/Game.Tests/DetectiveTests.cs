// Jobs D1-D5 of the Detective game through the Detective scene, and the case rules they rest on.
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Game.Detective;
using Player;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests
{
    public class DetectiveTests
    {
        // The Player run of the README: Sela's alibi, the sundial, the orrery to one o'clock, the bet at Sela's bench.
        const string k_Interview = "780 <Keyboard>/enter; 880 <Keyboard>/e; 960 <Keyboard>/enter; 980 <Keyboard>/2; " +
                                   "1100 <Keyboard>/enter; 1120 <Keyboard>/escape; 1140-1176 <Keyboard>/d; 1190 <Keyboard>/e";
        const string k_Orrery = "; 1230 <Keyboard>/enter; 1250-1322 <Keyboard>/a; 1340 <Keyboard>/e; 1360 <Keyboard>/d; " +
                                "1380 <Keyboard>/d; 1400 <Keyboard>/d; 1420 <Keyboard>/d; 1440 <Keyboard>/d; 1480 <Keyboard>/e; " +
                                "1500-1536 <Keyboard>/a; 1550 <Keyboard>/e; 1570 <Keyboard>/1";

        static DetectiveGame Game => Object.FindAnyObjectByType<DetectiveGame>();
        static DetectiveSun Sun => Object.FindAnyObjectByType<DetectiveSun>();
        static string Screen => string.Join("\n", UiScreen.VisibleTexts());

        /// <summary>The scene past its title, exploring.</summary>
        static DetectiveGame Started(params string[] sets)
        {
            World.Frames(880, World.Scene("Detective", "780 <Keyboard>/enter", sets));
            return Game;
        }

        static void Press(string key, int frames = 30) =>
            World.Frames(frames, new InputScript((Time.frameCount + 1) + " <Keyboard>/" + key));

        /// <summary>Opens a conversation at its topic list (past the greeting on a first meeting).</summary>
        static void Open(string suspect)
        {
            Game.BeginDialogue(Object.FindObjectsByType<DetectiveResident>(FindObjectsInactive.Exclude).First(r => r.SuspectId == suspect));
            World.Frames(150);
            Press("enter");
        }

        /// <summary>Asks the topic of the open conversation; its lines are played through.</summary>
        static void Pick(string suspect, string topicId)
        {
            List<Topic> topics = DetectiveCase.Suspects[suspect].Topics;
            int index = topics.FindIndex(t => t.Id == topicId);
            Press((index + 1).ToString(), 200);
            foreach (Line line in topics[index].Lines)
            {
                Press("enter", 200);
            }
        }

        static void Ask(string suspect, string topicId)
        {
            Open(suspect);
            Pick(suspect, topicId);
        }

        /// <summary>Clicks the labelled button with the mouse, at the middle of where the layout put it.</summary>
        static void Click(string label)
        {
            World.Frames(1);
            var corners = new Vector3[4];
            ((RectTransform)Object.FindObjectsByType<Button>(FindObjectsInactive.Exclude)
                .First(b => b.transform.Find("Label")?.GetComponent<TMP_Text>().text.Contains(label) == true).transform)
                .GetWorldCorners(corners);
            Vector3 middle = (corners[0] + corners[2]) * 0.5f;
            int f = Time.frameCount + 1;
            World.Frames(4, new InputScript(System.FormattableString.Invariant($"{f} <Mouse>/position=({middle.x},{middle.y}); {f + 1} <Mouse>/leftButton")));
        }

        static void CallAt(string claimId, string key)
        {
            Sun.SetHour(DetectiveCase.CrimeHour, true);
            Game.TestAlibi(Game.MarkFor(claimId));
            Press(key, 400);
        }

        [Fact]
        public void D1_TheTracedPassFindsTheOneCleanHourAndTheRenderedPassKeepsIt()
        {
            World.Scene("Detective");
            World.Frames(200);
            Assert.Equal(13f, DetectiveCase.CrimeHour);
            Assert.Equal(new[] { false, true, true, false, false }, DetectiveCase.Order.Select(id => DetectiveCase.Truth[id]));
            Assert.Contains(Sun.TargetHour, DetectiveCase.CandidateHours);
            World.Frames(600);
            Assert.Equal(10.5f, Sun.TargetHour);
            Assert.Equal(13f, DetectiveCase.CrimeHour);
            Assert.Contains("Yesterday, as the bells rang one", Screen);
        }

        [Fact]
        public void D2_InterviewGivesTheAlibiAndExaminingGivesTheClueCard()
        {
            World.Frames(1200, World.Scene("Detective", k_Interview));
            Assert.True(Game.HasClaim("sela"));
            Assert.True(Game.HasClue("sundial"));
            Assert.Contains("NEW EVIDENCE  ·  1 FOUND\nThe broken sundial", Screen);
        }

        [Fact]
        public void D3_TheOrreryTurnsToOneAndTheBetAtSelasBenchContradictsHer()
        {
            World.Frames(1905, World.Scene("Detective", k_Interview + k_Orrery));
            Assert.Equal(13f, Sun.TargetHour);
            Assert.True(Game.HasTest("sela", out bool agrees));
            Assert.False(agrees);
            Assert.Contains("Your hunch was wrong. The light wasn't.", Screen);
            Assert.Contains("Contradiction", Screen);
        }

        [Fact]
        public void D4_AProvenAccusationEndsWithStarsAndBestDaylightThenRestarts()
        {
            PlayerPrefs.SetFloat("hots_best_daylight", -1f);
            Started();
            string culprit = DetectiveCase.Culprit;
            Ask(culprit, "where");
            Press("escape");
            Sun.SetHour(DetectiveCase.CrimeHour, true);
            Game.TestAlibi(Game.MarkFor(culprit));
            Click("In shadow");
            World.Frames(400);
            Assert.True(Game.HasTest(culprit, out bool agrees) && !agrees);
            Press("enter");
            Game.FindClue("gnomon");
            Press("enter");
            Press("tab");
            Assert.Contains("Notebook", Screen);
            Click("Make an accusation");
            Click(DetectiveCase.Suspects[culprit].Name);
            Click("Contradiction: " + DetectiveCase.Suspects[culprit].Name);
            Click("Evidence: The gnomon");
            Click("Accuse ");
            World.Frames(400);
            Assert.Contains("CASE CLOSED", Screen);
            Assert.Contains("★☆☆", Screen);
            Assert.Contains("New best!", Screen);
            Assert.InRange(PlayerPrefs.GetFloat("hots_best_daylight", -1f), 600f, 720f);

            Click("Take the case again");
            World.Frames(2);
            Assert.Equal(DetectiveGame.Mode.Title, Game.CurrentMode);
        }

        [Fact]
        public void D5_TheLightLogArgumentLogsEveryMarkAtEveryHourAndQuits()
        {
            string player = typeof(Program).Assembly.Location;
            var run = new ProcessStartInfo("dotnet", "\"" + player + "\" Detective --frames 1700 -- -detective-lightlog")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
            };
            run.Environment["UNITY_PERSISTENT_DATA_PATH"] = Path.GetTempPath();
            using Process p = Process.Start(run);
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            Assert.Equal(25, output.Split('\n').Count(l => l.Contains("[LightCal]")));
            Assert.Contains("[LightCal] 3:00 PM bram lum=", output);
            // Only at one o'clock do the beams leave Odile's easel in full sun.
            Assert.EndsWith("ray=1.00", output.Split('\n').First(l => l.Contains("[LightCal] 1:00 PM odile")).Trim());
            Assert.Contains("application quit", output);
        }

        [Fact]
        public void ClaimsAreHonestExceptTheCulpritsAndSelas()
        {
            var truth = new Dictionary<string, bool> { { "lucan", true }, { "wren", false }, { "odile", true }, { "sela", true } };
            foreach (string culprit in DetectiveCase.CandidateCulprits)
            {
                DetectiveCase.Generate(culprit, 14f, truth);
                foreach (string id in DetectiveCase.Order)
                {
                    bool lit = truth.TryGetValue(id, out bool v) && v;
                    Assert.Equal(id == culprit || id == "sela" ? !lit : lit, DetectiveCase.Claims[id].SaidSunlit);
                }
                Assert.Equal(14f, DetectiveCase.Claims[culprit].Hour);
            }
        }

        [Fact]
        public void TopicsOpenWithTheirClueOrFlagAndCloseWithTheirHidingFlag()
        {
            Started();
            Ask("sela", "who");
            Assert.Contains("Did you see anything?", Screen);
            Assert.DoesNotContain("Show the steamed-open letters", Screen);
            Assert.DoesNotContain("CONFRONT", Screen);
            Press("escape");

            Game.FindClue("letters");
            Press("enter");
            Game.SetFlag("contradiction_sela");
            Open("sela");
            Assert.Contains("Show the steamed-open letters", Screen);
            Assert.Contains("CONFRONT", Screen);
            Pick("sela", "letters");
            Press("enter");
            Assert.Contains("Who are you?", Screen);
            Assert.DoesNotContain("Show the steamed-open letters", Screen);
            Assert.DoesNotContain("CONFRONT", Screen);
            Assert.DoesNotContain("Did you see anything?", Screen);
            Assert.True(Game.HasFlag("sela_confessed"));
            Assert.True(Game.HasClue("pawn"));
        }

        [Fact]
        public void WrongEvidenceCostsDaylightAndTheRightOnePlaysTheConfession()
        {
            Started();
            Game.SetFlag("contradiction_sela");
            Ask("sela", "lie");
            float before = Game.DaylightLeft;
            Press("2", 200);
            Assert.InRange(before - Game.DaylightLeft, 30f, 34f);
            Assert.Contains("Gossip and broken bronze.", Screen);
            Press("enter", 60);

            Press("4", 30);
            before = Game.DaylightLeft;
            Press("1", 200);
            Assert.InRange(before - Game.DaylightLeft, 0f, 4f);
            Assert.Contains("Then I have the time wrong.", Screen);
        }

        [Fact]
        public void AnAlibiIsTestedOnlyAtItsHourAndOnceThenItsVerdictIsShownAgain()
        {
            Started();
            string honest = DetectiveCase.Order.First(id => id != DetectiveCase.Culprit && id != "sela");
            Ask(honest, "where");
            Press("escape");
            Game.TestAlibi(Game.MarkFor(honest));
            Assert.Equal(DetectiveGame.Mode.Explore, Game.CurrentMode);
            Assert.Contains("Set the orrery to that hour first.", Screen);

            CallAt(honest, DetectiveCase.Truth[honest] ? "1" : "2");
            Assert.Contains("You called it.", Screen);
            Assert.Contains("The light agrees", Screen);
            Press("enter");
            Game.TestAlibi(Game.MarkFor(honest));
            Assert.Equal(DetectiveGame.Mode.Card, Game.CurrentMode);
            Assert.Contains("The light agrees", Screen);
            Assert.True(Game.HasTest(honest, out bool agrees) && agrees);
        }

        [Fact]
        public void StarsCountTheProofAndAnOlderBestDaylightStands()
        {
            PlayerPrefs.SetFloat("hots_best_daylight", 5000f);
            Started();
            string culprit = DetectiveCase.Culprit;
            string name = DetectiveCase.Suspects[culprit].Name;
            Ask(culprit, "where");
            Press("escape");
            CallAt(culprit, "1");
            Press("enter");
            foreach (string clue in new[] { "sword", "gnomon", "pawn" })
            {
                Game.FindClue(clue);
                Press("enter");
            }
            Press("tab");
            Click("Make an accusation");
            Click(name);
            Click("Contradiction: " + name);
            Click("Accuse ");
            Assert.Contains("Not enough to hold him", Screen);
            Press("enter");

            Press("tab");
            Click("Make an accusation");
            Click(name);
            foreach (string item in new[] { "Contradiction: " + name, "Evidence: The gold", "Evidence: The gnomon", "Evidence: A " })
            {
                Click(item);
            }
            Click("Accuse ");
            World.Frames(400);
            Assert.Contains("★★★", Screen);
            Assert.Contains("Best: 83:20", Screen);
            Assert.Equal(5000f, PlayerPrefs.GetFloat("hots_best_daylight", -1f));
        }

        [Fact]
        public void AtSundownTheAccusationIsForcedAndAFailedOneEndsTheCase()
        {
            Started("DetectiveGame.m_DaylightSeconds=2");
            World.Frames(150);
            Assert.Contains("Who broke the sundial?", Screen);
            Assert.DoesNotContain("Back to notebook", Screen);
            string innocent = DetectiveCase.Order.First(id => id != DetectiveCase.Culprit);
            Click(DetectiveCase.Suspects[innocent].Name);
            Click("Accuse ");
            World.Frames(200);
            Assert.Contains("GONE BY DARK", Screen);
        }
    }
}
