// Jobs S1 and S2 of the ShadowCourt game through its scene, and the rules they rest on: coverage and edge shadow read
// against the baseline, the match with and without a riddle, the hold time before a solve, stars by time and hints,
// and carrying, turning and tilting a prop. The renderer draws nothing, so the tests paint the sheet's texture
// themselves: lit while the lamp is on, with a dark block while a riddle prop hangs in the beam.
using System.Linq;
using Game.ShadowCourt;
using Player;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests
{
    public class ShadowCourtTests
    {
        const int k_N = 64;
        // Play begins near frame 140 after Enter on frame 10; the shield's home is 76° to the player's left.
        const string k_TakeShield = "10 <Keyboard>/enter; 200 <Mouse>/delta=(-760,0); 205 <Keyboard>/e";

        static ShadowCourtGame Game => Object.FindAnyObjectByType<ShadowCourtGame>();
        static ShadowScreen Sheet => Object.FindAnyObjectByType<ShadowScreen>();
        static string Screen => string.Join("\n", UiScreen.VisibleTexts());

        /// <summary>Paints the sheet's texture: lit (or dark with the lamp off), then the given blocks in shadow.</summary>
        static void Paint(ShadowScreen sheet, float light, params (int x, int y, int w, int h)[] shadows)
        {
            var live = (RenderTexture)sheet.LiveTexture;
            for (int y = 0; y < k_N; y++)
                for (int x = 0; x < k_N; x++)
                    live.WriteTexel(x, y, Color.white * (shadows.Any(r => x >= r.x && x < r.x + r.w && y >= r.y && y < r.y + r.h) ? 0.2f * light : light));
        }

        /// <summary>Runs frames with the sheet painted as a renderer would: a 24x24 block while a riddle prop is in the beam.</summary>
        static void Run(int frames, InputScript script = null)
        {
            Vector3 stage = GameObject.Find("Stage").transform.position;
            for (int i = 0; i < frames; i++)
            {
                bool inBeam = Game.PuzzleProps.Any(p => Vector3.Distance(p.Centre, stage) < 1f);
                Paint(Sheet, GameObject.Find("Lamp").GetComponent<Light>().enabled ? 1f : 0f,
                    inBeam ? new[] { (20, 20, 24, 24) } : new (int, int, int, int)[0]);
                World.Frames(1, script);
            }
        }

        static void Until(System.Func<bool> done)
        {
            for (int i = 0; i < 600 && !done(); i++)
            {
                Run(1);
            }
        }

        static ShadowProp Shield => Object.FindObjectsByType<ShadowProp>(FindObjectsInactive.Exclude).First(p => p.DisplayName == "the shield");

        /// <summary>The scene with riddle I set and in Play by frame 190; the input starts with Enter on frame 10.</summary>
        static InputScript Playing(string input = "10 <Keyboard>/enter")
        {
            InputScript script = World.Scene("ShadowCourt", input);
            Run(190, script);
            Assert.Equal(ShadowCourtGame.Mode.Play, Game.CurrentMode);
            return script;
        }

        static ShadowScreen BareScreen()
        {
            World.Fresh();
            ShadowScreen screen = null;
            World.Build(() => screen = new GameObject("Sheet").AddComponent<ShadowScreen>());
            Paint(screen, 1f);
            World.Frames(2);
            screen.CaptureBaseline();
            return screen;
        }

        [Fact]
        public void S1_TheRiddleIsPosedUntilAWellSizedShadowFallsThenCapturedAndThePropsSentHome()
        {
            Playing();
            ShadowProp shield = Game.PuzzleProps.Single();
            Assert.Same(Shield, shield);
            Assert.True(Vector3.Distance(shield.TargetPose.Value.position, GameObject.Find("Stage").transform.position) < 1f);
            Assert.Equal(shield.Home, shield.transform.position);
            Assert.Equal(24 * 24, ((Texture2D)Sheet.TargetTexture).GetPixels32().Count(c => c.a > 0));
            Assert.Contains("RIDDLE I OF IV\nThe Shield", Screen);
            Assert.Contains("The shield is waiting by the arcades", Screen);
        }

        [Fact]
        public void S2_TheShieldCarriedIntoTheBeamAndLetGoMatchesSolvesWithThreeStarsAndTheFourthRiddleEndsInTheFinale()
        {
            InputScript script = Playing(k_TakeShield + "; 230 <Mouse>/delta=(760,0); 280 <Keyboard>/e");
            Run(80, script);
            Assert.True(Shield.Held);
            Assert.Contains("100% MATCH", Screen);
            Assert.Contains("Let go to lock the shadow in", Screen);
            Run(60, script);
            Assert.Equal(ShadowCourtGame.Mode.Solved, Game.CurrentMode);
            Assert.Contains("RIDDLE I  ·  SOLVED", Screen);
            Assert.Contains("★★★", Screen);

            for (int riddle = 1; riddle < 4; riddle++)
            {
                Run(2, new InputScript((Time.frameCount + 1) + " <Keyboard>/enter"));
                Until(() => Game.CurrentMode == ShadowCourtGame.Mode.Play);
                Assert.Equal(riddle, Game.RiddleIndex);
                Game.PlaceAtTargets();
                Run(60);
                Assert.Equal(ShadowCourtGame.Mode.Solved, Game.CurrentMode);
            }
            Run(2, new InputScript((Time.frameCount + 1) + " <Keyboard>/enter"));
            Assert.Equal(ShadowCourtGame.Mode.Done, Game.CurrentMode);
            Assert.Contains("THE COURT APPLAUDS", Screen);
            Assert.Contains("12 / 12 ★", Screen);
        }

        [Fact]
        public void CoverageAndEdgeShadowCountTexelsWellBelowTheirBaselineOverTheSheetAndItsBorder()
        {
            ShadowScreen screen = BareScreen();
            Paint(screen, 1f, (16, 16, 32, 32));
            World.Frames(2);
            Assert.Equal(0.25f, screen.Coverage, 3);
            Assert.Equal(0f, screen.EdgeShadow);

            // The left column joins: 64 of the border's 64*64 - 54*54 texels (a band of 5).
            Paint(screen, 1f, (16, 16, 32, 32), (0, 0, 1, 64));
            World.Frames(2);
            Assert.Equal((1024 + 64) / 4096f, screen.Coverage, 4);
            Assert.Equal(64f / 1180f, screen.EdgeShadow, 4);
        }

        [Fact]
        public void TheBaselineDecidesWhatIsShadowADimmingToSixtyPercentAndAnUnlitTexelNeverAre()
        {
            ShadowScreen screen = BareScreen();
            var live = (RenderTexture)screen.LiveTexture;
            live.WriteTexel(0, 0, Color.white * 0.7f);
            live.WriteTexel(1, 0, Color.white * 0.5f);
            World.Frames(2);
            Assert.Equal(1f / 4096f, screen.Coverage, 6);

            // A dark sheet taken as the baseline: nothing on it reads as shadow.
            Paint(screen, 0f);
            World.Frames(2);
            screen.CaptureBaseline();
            Assert.Equal(0f, screen.LiveMean);
            Assert.Equal(0f, screen.Coverage);
        }

        [Fact]
        public void MatchIsZeroWithoutARiddleAndOtherwiseTheShareOfYourShadowInItsCountedAgainstTheLarger()
        {
            ShadowScreen screen = BareScreen();
            var riddle = (16, 16, 32, 32);
            Paint(screen, 1f, riddle);
            World.Frames(2);
            Assert.Equal(0f, screen.Match);
            screen.CaptureTarget();
            Assert.Equal(1f, screen.Match);

            Paint(screen, 1f, (16, 16, 32, 16));
            World.Frames(2);
            Assert.Equal(0.5f, screen.Match, 3);
            Paint(screen, 1f, (16, 16, 32, 64 - 16));
            World.Frames(2);
            Assert.Equal(32f / 48f, screen.Match, 3);
            Paint(screen, 1f, (0, 0, 8, 8));
            World.Frames(2);
            Assert.Equal(0f, screen.Match);

            Paint(screen, 1f, riddle);
            World.Frames(2);
            screen.ClearTarget();
            Assert.Equal(0f, screen.Match);
        }

        [Fact]
        public void TheMatchMustHoldPastEightTenthsOfASecondWithNothingInHandBeforeASolve()
        {
            InputScript script = Playing(k_TakeShield + "; 230 <Mouse>/delta=(760,0); 330 <Keyboard>/e");
            Run(139, script);
            Assert.True(Shield.Held);
            Assert.Equal(1f, Game.Match);
            Assert.Equal(ShadowCourtGame.Mode.Play, Game.CurrentMode);
            Run(47, script);
            Assert.Equal(ShadowCourtGame.Mode.Play, Game.CurrentMode);
            Run(3, script);
            Assert.Equal(ShadowCourtGame.Mode.Solved, Game.CurrentMode);
        }

        [Theory]
        [InlineData(0, 80f, "★★★")]
        [InlineData(0, 120f, "★★☆")]
        [InlineData(1, 200f, "★★☆")]
        [InlineData(2, 10f, "★☆☆")]
        public void StarsComeFromTheTimeTakenAndTheHintsShown(int hints, float seconds, string stars)
        {
            Playing();
            for (int i = 0; i < hints; i++)
            {
                Run(2, new InputScript((Time.frameCount + 1) + " <Keyboard>/h"));
            }
            Scenes.Set(Game, "m_PuzzleStart", Time.unscaledTime - seconds);
            Game.PlaceAtTargets();
            Run(60);
            Assert.Contains(stars, Screen);
        }

        [Fact]
        public void ACarriedPropRidesAheadOfTheViewTurnsAboutUpAndTiltsAboutTheViewsRight()
        {
            InputScript script = Playing(k_TakeShield + "; 230-289 <Keyboard>/r; 300-329 <Keyboard>/t; 340-349 <Keyboard>/q");
            Run(160, script);
            Assert.True(Shield.Held);
            Transform eye = Camera.main.transform;
            Assert.True(Vector3.Distance(Shield.Centre, eye.position + eye.forward * 3f) < 0.05f);
            // 60 frames of R: 110° about up; 30 of T: 40° about the view's right (-x); 10 of Q: back 18.3° about up.
            Quaternion expected = Quaternion.AngleAxis(-110f / 6f, Vector3.up) * Quaternion.AngleAxis(-40f, eye.right)
                * Quaternion.AngleAxis(110f, Vector3.up);
            Assert.True(Quaternion.Angle(expected, Shield.transform.rotation) < 0.5f);
        }
    }
}
