// Jobs P1-P7 of the Photonic game (002) through the Photonic scene, and the rules they rest on: stage order, crossing
// only while a bridge is solid, the reset, the records, the sensor's reading, the gate's timers and the panel pool.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Player;
using StylizedSky;
using Unity.BuildingBlocks.Gameplay;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;
using Stage = Game.PhotonicPuzzleDirector.Stage;

namespace Game.Tests
{
    public class PhotonicTests
    {
        // Enter, turn round, walk to the canvas prompt and press E, cross the amber bridge to the walkway prompt, press
        // E, cross the cyan bridge to the lantern (the README's Photonic run).
        const string k_Route = "10 <Keyboard>/enter; 12 <Mouse>/delta=(1800,0); 14-46 <Keyboard>/w; 50 <Keyboard>/e; "
            + "130-205 <Keyboard>/w; 215 <Keyboard>/e; 260-360 <Keyboard>/w";

        static readonly Color k_Amber = new Color(1f, 0.48f, 0.08f, 1f);
        static readonly Color k_Cyan = new Color(0.08f, 0.82f, 1f, 1f);

        static T Find<T>() where T : Object => Object.FindAnyObjectByType<T>();

        static PhotonicPuzzleDirector Director => Find<PhotonicPuzzleDirector>();

        static string ScreenText => string.Join("\n", UiScreen.VisibleTexts());

        /// <summary>The scene with its title card left off, in play from the first frame.</summary>
        static void Playing() => World.Scene("Photonic", "", "PhotonicSessionMenu.m_ShowTitleOnStart=false");

        static void Press(string path)
        {
            InputTesting.Set(path, 1f);
            World.Frames(1);
            InputTesting.Set(path, 0f);
            World.Frames(1);
        }

        static void StandAt(Vector3 position, float yaw = 180f)
        {
            Scenes.PlayerObject.GetComponent<KinematicMover>().Teleport(position, Quaternion.Euler(0f, yaw, 0f));
            Find<FirstPersonCameraRig>().SetLook(yaw, 0f);
            World.Frames(3);
        }

        static bool DeckSolid(SpectralGeometry bridge) => bridge.GetComponentInChildren<Collider>(true).enabled;

        [Fact]
        public void P1_TitleFreezesTimeUntilEnterThenEscapePausesAndResumes()
        {
            InputScript script = World.Scene("Photonic", "10 <Keyboard>/enter; 120 <Keyboard>/escape; 140 <Keyboard>/escape");
            var menu = Find<PhotonicSessionMenu>();
            var flyover = Find<PhotonicTitleFlyover>();
            World.Frames(5, script);
            Assert.Equal(PhotonicSessionMenu.SessionState.Title, menu.CurrentState);
            Assert.Equal(0f, Time.timeScale);
            Assert.True(flyover.IsActive);
            Assert.Contains("ENTER COURTYARD", ScreenText);
            Assert.DoesNotContain("STAGE 1 OF 5", ScreenText);

            World.Frames(105, script);
            Assert.Equal(PhotonicSessionMenu.SessionState.Playing, menu.CurrentState);
            Assert.Equal(1f, Time.timeScale);
            Assert.False(flyover.IsActive);
            Assert.Contains("STAGE 1 OF 5  |  AMBER BOUNCE", ScreenText);
            Assert.DoesNotContain("ENTER COURTYARD", ScreenText);

            World.Frames(15, script);
            Assert.True(menu.IsPaused);
            Assert.True(PhotonicSessionMenu.IsOverlayActive);
            Assert.Equal(0f, Time.timeScale);
            Assert.Contains("RESTART ROUTE", ScreenText);
            World.Frames(20, script);
            Assert.Equal(PhotonicSessionMenu.SessionState.Playing, menu.CurrentState);
            Assert.Equal(1f, Time.timeScale);
        }

        [Fact]
        public void P2_TheRouteCrossesBothBridgesToTheGoalAndTheVictoryCardShowsTheTime()
        {
            InputScript script = World.Scene("Photonic", k_Route);
            World.Frames(130, script);
            Assert.Equal(Stage.CrossAmberBridge, Director.CurrentStage);
            Assert.Contains("STAGE 2 OF 5", ScreenText);
            Assert.Contains("SOLID  ΔL 0.000", ScreenText);

            World.Frames(270, script);
            Assert.Equal(Stage.Complete, Director.CurrentStage);
            Assert.InRange(Director.CompleteTimeSeconds, 5f, 6f);
            Assert.Equal(1, Director.CollectedPrismCount);
            Assert.Contains("ROUTE COMPLETE", ScreenText);
            Assert.Contains("SANCTUARY REACHED", ScreenText);
            Assert.Contains("RUN TIME  " + PhotonicSessionMenu.FormatClock(Director.CompleteTimeSeconds), ScreenText);
            Assert.Contains("CHROMATIC PRISMS  1 / 3", ScreenText);
            // Feedback: amber solidified, warned and dissolved; cyan solidified; a prism chime and the completion stinger.
            Assert.Equal(3, Director.AmberBridge.GetComponent<AudioSource>().OneShotCount);
            Assert.Equal(1, Director.CyanBridge.GetComponent<AudioSource>().OneShotCount);
            Assert.Equal(2, GameObject.Find("GoalLantern").GetComponent<AudioSource>().OneShotCount);
        }

        [Fact]
        public void P3_ThePromptsSlideAndRecolourTheCanvasAndTheBridgesFollowIt()
        {
            Playing();
            var shutter = Director.Shutter;
            StandAt(new Vector3(0f, 0f, -3.5f));
            Press("<Keyboard>/e");
            Assert.True(shutter.IsSlidIn);
            World.Frames(70);
            Assert.Equal(-1.8f, shutter.transform.position.z, 2);
            Assert.True(Director.AmberBridge.IsSolid && DeckSolid(Director.AmberBridge));
            Assert.False(Director.CyanBridge.IsSolid || DeckSolid(Director.CyanBridge));

            StandAt(new Vector3(0f, 0f, -10f));
            Press("<Keyboard>/e");
            Assert.Equal(1, shutter.ColorIndex);
            World.Frames(90);
            Assert.False(Director.AmberBridge.IsSolid || DeckSolid(Director.AmberBridge));
            Assert.True(Director.CyanBridge.IsSolid && DeckSolid(Director.CyanBridge));
        }

        [Fact]
        public void P4_GraftModePlacesRecoloursTurnsCloaksAndRecallsAPanel()
        {
            Playing();
            var graft = Find<ArchitecturalGraftController>();
            World.Frames(2);
            Press("<Keyboard>/g");
            Assert.True(graft.IsGraftModeActive && graft.HasValidPreviewPose);
            Press("<Mouse>/leftButton");
            Assert.Equal(1, graft.ActivePlacedCount);
            GraftedOpticPanel panel = graft.TargetPanel;
            Assert.Equal(6f - 0.18f, panel.transform.position.z, 3);
            Assert.Same(panel, graft.AimedPanel);

            Press("<Keyboard>/q");
            Assert.Equal(0, panel.PigmentIndex);
            Press("<Keyboard>/t");
            Assert.Equal(15f, panel.YawOffsetDegrees, 3);
            Press("<Keyboard>/f");
            Assert.True(panel.IsPhaseCloaked);
            Assert.Equal(GraftedOpticPanel.RenderingLayerNoScgi, panel.ActiveRenderingLayerMask);
            Press("<Keyboard>/f");
            Assert.False(panel.IsPhaseCloaked);
            Press("<Mouse>/rightButton");
            Assert.Equal(0, graft.ActivePlacedCount);
        }

        [Fact]
        public void P5_TheTorchTogglesFollowsTheCameraAndLightsTheCanvasEmitter()
        {
            Playing();
            var torch = Find<PhotonicTorchRig>();
            var emitter = Find<PhotonicBounceEmitter>();
            StandAt(new Vector3(3f, 0f, -1.5f));
            Press("<Keyboard>/l");
            Assert.True(torch.IsTorchOn && torch.SpotLight.enabled);
            World.Frames(30);
            Transform eye = Camera.main.transform;
            Assert.True((torch.SpotLight.transform.position - eye.TransformPoint(new Vector3(0.22f, -0.16f, 0.18f))).magnitude < 1e-3f);
            Assert.True(Quaternion.Angle(torch.SpotLight.transform.rotation, eye.rotation) < 0.01f);
            Assert.True(emitter.SunCatch01 > 0.75f);
            Press("<Keyboard>/l");
            Assert.False(torch.IsTorchOn || torch.SpotLight.enabled);
        }

        [Fact]
        public void P6_TheSundialStepsNoonGoldenNocturneAndTheResetReturnsToNoon()
        {
            World.Fresh();
            World.Build(() =>
            {
                Scenes.Photonic();
                if (Find<SkyLightController>() == null)
                {
                    var sun = new GameObject("Sun");
                    sun.AddComponent<Light>().type = LightType.Directional;
                    sun.AddComponent<SkyLightController>();
                }
                Find<PhotonicSessionMenu>().ShowTitleOnStart = false;
            });
            var dial = Find<PhotonicSundial>();
            var sky = Find<SkyLightController>();
            InputPrompt prompt = GameObject.Find("SundialPrompt").GetComponent<InputPrompt>();
            sky.TimeOfDay = 12f;
            World.Frames(2);
            Assert.Equal("Sun: NOON  →  GOLDEN", prompt.Label);
            StandAt(new Vector3(-3f, 0f, -2f));
            foreach ((PhotonicSundial.SolarPhase phase, float hour) in new[]
            {
                (PhotonicSundial.SolarPhase.GoldenAzimuth, 17.2f),
                (PhotonicSundial.SolarPhase.Nocturne, 21.5f),
                (PhotonicSundial.SolarPhase.Noon, 11.5f),
            })
            {
                Press("<Keyboard>/e");
                Assert.Equal(phase, dial.CurrentPhase);
                Assert.True(dial.IsSweeping);
                World.Frames(185);
                Assert.False(dial.IsSweeping);
                Assert.Equal(hour, sky.TimeOfDay, 2);
            }

            Press("<Keyboard>/e");
            World.Frames(60);
            Press("<Keyboard>/r");
            Assert.Equal(PhotonicSundial.SolarPhase.Noon, dial.CurrentPhase);
            Assert.False(dial.IsSweeping);
            Assert.Equal(11.5f, sky.TimeOfDay, 3);
            Assert.Equal("Sun: NOON  →  GOLDEN", prompt.Label);
        }

        [Fact]
        public void P7_ThePerfProbeAveragesOneWindowOfMeasuredFrames()
        {
            Playing();
            var probe = Find<PhotonicPerfProbe>();
            World.Frames(200);
            Assert.Equal(180, probe.SampledFrames);
            double fast = probe.AverageMainThreadMs;
            Assert.True(fast > 0d && probe.AverageGcBytesPerFrame > 0d && probe.MaxGcBytesInAFrame > 0);
            Assert.StartsWith("frames=180 ", probe.Summary);

            probe.StartCoroutine(SlowFrames());
            World.Frames(1);
            probe.ResetStats();
            World.Frames(10);
            Assert.Equal(10, probe.SampledFrames);
            Assert.True(probe.AverageMainThreadMs >= 40d && probe.AverageMainThreadMs > fast, probe.Summary);
        }

        static IEnumerator SlowFrames()
        {
            while (true)
            {
                System.Threading.Thread.Sleep(40);
                yield return null;
            }
        }

        [Fact]
        public void CrossingCountsOnlyOnASolidBridgeAndTheCyanBridgeOnlyAfterTheAmber()
        {
            Playing();
            var shutter = Director.Shutter;
            StandAt(new Vector3(0f, 0f, -7f));
            Assert.Equal(Stage.OpenAmberBridge, Director.CurrentStage);

            shutter.SetColorIndex(1);
            shutter.SlideIn();
            World.Frames(80);
            Assert.True(Director.CyanBridge.IsSolid);
            StandAt(new Vector3(0f, 0.2f, -13f));
            StandAt(new Vector3(0f, 0f, -16.5f));
            Assert.Equal(Stage.OpenAmberBridge, Director.CurrentStage);

            shutter.SetColorIndex(0);
            World.Frames(80);
            Assert.Equal(Stage.CrossAmberBridge, Director.CurrentStage);
            shutter.SlideOut();
            World.Frames(80);
            Assert.Equal(Stage.OpenAmberBridge, Director.CurrentStage);

            shutter.SlideIn();
            World.Frames(80);
            StandAt(new Vector3(0f, 0.2f, -7f));
            Assert.Equal(Stage.ShiftToCyan, Director.CurrentStage);
        }

        [Fact]
        public void TheResetKeyPutsTheCanvasBridgesPrismsAndPlayerBackButNotBehindAMenu()
        {
            Playing();
            var shutter = Director.Shutter;
            shutter.SlideIn();
            World.Frames(80);
            StandAt(new Vector3(0f, 0.2f, -7f));
            StandAt(new Vector3(0f, 0f, -9.5f));
            Assert.Equal(Stage.ShiftToCyan, Director.CurrentStage);
            Assert.Equal(1, Director.CollectedPrismCount);

            Press("<Keyboard>/r");
            Assert.Equal(Stage.OpenAmberBridge, Director.CurrentStage);
            Assert.False(shutter.IsSlidIn);
            Assert.Equal(-5f, shutter.transform.position.z, 3);
            Assert.False(Director.AmberBridge.IsSolid || DeckSolid(Director.AmberBridge));
            Assert.Equal(0, Director.CollectedPrismCount);
            Assert.True(Scenes.PlayerObject.transform.position.magnitude < 0.05f);

            var menu = Find<PhotonicSessionMenu>();
            shutter.SlideIn();
            World.Frames(80);
            StandAt(new Vector3(0f, 0.2f, -7f));
            menu.SetPaused(true);
            Press("<Keyboard>/r");
            menu.SetPaused(false);
            World.Frames(2);
            Assert.Equal(Stage.ShiftToCyan, Director.CurrentStage);
        }

        [Fact]
        public void BestTimeAndPrismRecordsOnlyImproveAndTheNextRunShowsThem()
        {
            Playing();
            PlayerPrefs.SetFloat(PhotonicSessionMenu.PrefKeyBestTime, -1f);
            PlayerPrefs.SetInt(PhotonicSessionMenu.PrefKeyBestPrisms, 0);
            var menu = Find<PhotonicSessionMenu>();
            Assert.True(menu.PresentVictory(95f, 2, 3));
            Assert.Equal("RUN TIME  1:35.0\n<color=#FFAE42>FIRST RECORDED ASCENT</color>\nCHROMATIC PRISMS  2 / 3", menu.LastVictorySummary);
            menu.ContinueExploring();
            Assert.True(menu.PresentVictory(90f, 1, 3));
            Assert.Contains("NEW BEST  −5.0s", menu.LastVictorySummary);
            Assert.Equal(2, menu.BestPrismCount);
            menu.ContinueExploring();
            Assert.False(menu.PresentVictory(100f, 3, 3));
            Assert.Contains("BEST 1:30.0  (+10.0s)", menu.LastVictorySummary);
            Assert.Contains("3 / 3  ·  MASTERY", menu.LastVictorySummary);
            Assert.Contains("SANCTUARY ILLUMINATED", ScreenText);
            Assert.Equal(90f, menu.BestTimeSeconds);
            Assert.Equal(3, menu.BestPrismCount);

            World.Scene("Photonic");
            World.Frames(2);
            Assert.Contains("BEST TIME  1:30.0     ·     BEST PRISMS  3 / 3", ScreenText);
        }

        [Fact]
        public void TheSensorWarmsUpSmoothsTracksTheClosedShutterBaselineAndMatchesTheBounceColour()
        {
            Playing();
            var sensor = Find<PhotonicSurfaceSensor>();
            void Shine(Color c)
            {
                var tex = new Texture2D(1, 1, TextureFormat.RGBAFloat, false, true);
                tex.SetPixels(new[] { c });
                tex.Apply();
                Graphics.Blit(tex, sensor.ProbeTexture);
            }

            Shine(new Color(0.1f, 0.1f, 0.1f, 1f));
            World.Frames(50);
            Assert.False(sensor.IsWarmedUp || sensor.HasValidReading);
            World.Frames(20);
            Assert.True(sensor.HasValidReading);
            Assert.Equal(0.1f, sensor.ActiveBaselineColor.g, 3);
            Assert.True(sensor.CurrentLuminance < 0.001f);
            Assert.False(sensor.MatchesColor(k_Amber, 0.06f, 0.88f, 0.12f));

            Director.Shutter.SlideIn();
            World.Frames(40);
            Shine(new Color(0.4f, 0.24f, 0.12f, 1f));
            for (int i = 0; i < 12 && sensor.SmoothedRawColor.r < 0.11f; i++)
            {
                World.Frames(1);
            }
            Assert.Equal(0.1f + 0.75f * 0.3f, sensor.SmoothedRawColor.r, 3);
            World.Frames(40);
            Assert.Equal(0.1f, sensor.ActiveBaselineColor.r, 3);
            Assert.True(sensor.MatchesColor(k_Amber, 0.06f, 0.88f, 0.12f));
            Assert.False(sensor.MatchesColor(k_Cyan, 0.06f, 0.88f, 0.12f));
            Assert.False(sensor.MatchesColor(k_Amber, 0.2f, 0.88f, 0.12f));

            Shine(new Color(0.3f, 0.3f, 0.3f, 1f));
            World.Frames(40);
            Assert.True(sensor.IsAchromaticHighlight);
            Assert.False(sensor.MatchesColor(k_Amber, 0.06f, 0.88f, 0.12f));
        }

        [Fact]
        public void TheGateHoldsBeforeSolidifyingAndWarnsThroughItsGraceBeforeDissolving()
        {
            Playing();
            var shutter = Director.Shutter;
            SpectralGeometry amber = Director.AmberBridge;
            var events = new List<string>();
            amber.OnSolidified.AddListener(() => events.Add("solid"));
            amber.OnDissolveWarning.AddListener(() => events.Add("warning"));
            amber.OnDissolved.AddListener(() => events.Add("dissolved"));
            shutter.SlideIn();
            while (shutter.SlideProgress < 0.95f)
            {
                World.Frames(1);
            }
            World.Frames(12);
            Assert.Equal(0f, amber.SolidificationProgress);
            World.Frames(8);
            Assert.True(amber.SolidificationProgress > 0f && !amber.IsSolid);
            World.Frames(25);
            Assert.True(amber.IsSolid);

            shutter.SlideOut();
            World.Frames(30);
            Assert.True(amber.IsSolid && amber.IsWarningDissolve);
            World.Frames(30);
            Assert.False(amber.IsSolid || amber.IsWarningDissolve);
            Assert.Equal(new[] { "solid", "warning", "dissolved" }, events);
        }

        [Fact]
        public void AFullPoolRecyclesPanelsInTurnAndAFreedPanelIsTakenFirst()
        {
            Playing();
            var graft = Find<ArchitecturalGraftController>();
            World.Frames(1);
            List<GraftedOpticPanel> placed = Enumerable.Range(0, 5)
                .Select(i => graft.PlaceAt(new Vector3(2f * i - 4f, 1f, 12f), Quaternion.identity))
                .ToList();
            Assert.Equal(4, placed.Distinct().Count());
            Assert.Same(placed[0], placed[4]);
            Assert.Equal(new Vector3(4f, 1f, 12f), placed[0].transform.position);
            Assert.Equal(4, graft.ActivePlacedCount);

            placed[2].gameObject.SetActive(false);
            Assert.Same(placed[2], graft.PlaceAt(Vector3.zero, Quaternion.identity));
            graft.RecallAllPooled();
            Assert.Equal(0, graft.ActivePlacedCount);
            Assert.Same(placed[0], graft.PlaceAt(Vector3.zero, Quaternion.identity));
        }
    }
}
