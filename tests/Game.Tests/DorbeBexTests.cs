// Jobs B1-B4 and B6-B8 of DorbeBex through its scene (CasaDirector with the shop, HUD, menu and night watch it builds)
// played with keys and clicks, and the rules they rest on: haggle patience and the cut a proven lie makes, the
// four-stroke mark that a wrong stroke wipes, and the sigil going out once a curse is sealed or put back at dawn.
// RunSeed 0 is the authored story: Friday brings Mendoza, Paco's "gold" watch, Remedios's candlestick and Inés's
// cursed music box; Saturday Carmen, Álvaro's ring and Lola's cursed fan before Abuela Pura.
using System;
using System.Linq;
using DorbeBex;
using Player;
using Unity.BuildingBlocks.Gameplay;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests
{
    public class DorbeBexTests
    {
        static CasaDirector D => CasaDirector.Instance;

        static string Screen() => string.Join("\n", UiScreen.VisibleTexts());

        static void Start(params string[] sets) => World.Scene("DorbeBex", "", new[] { "CasaDirector.RunSeed=0" }.Concat(sets).ToArray());

        static void Tap(string path)
        {
            InputTesting.Set(path, 1f);
            World.Frames(1);
            InputTesting.Set(path, 0f);
            World.Frames(1);
        }

        static void Press(params string[] keys)
        {
            foreach (string key in keys)
            {
                Tap("<Keyboard>/" + key);
            }
        }

        static void Hold(string key, int frames)
        {
            InputTesting.Set("<Keyboard>/" + key, 1f);
            World.Frames(frames);
            InputTesting.Set("<Keyboard>/" + key, 0f);
            World.Frames(1);
        }

        /// <summary>The price keys with Shift held: ten at a time.</summary>
        static void Tens(string key, int times)
        {
            InputTesting.Set("<Keyboard>/leftShift", 1f);
            for (int i = 0; i < times; i++)
            {
                Press(key);
            }
            InputTesting.Set("<Keyboard>/leftShift", 0f);
        }

        static void Click(float x, float y)
        {
            InputTesting.Set("<Mouse>/position", new Vector2(x, y));
            World.Frames(1);
            Tap("<Mouse>/leftButton");
        }

        /// <summary>Plays on, reading through lines and cards with Space every half second, until done.</summary>
        static void ReadUntil(Func<bool> done, int max = 3000)
        {
            for (int i = 0; i < max && !done(); i++)
            {
                if (i % 30 == 29)
                {
                    Press("space");
                }
                else
                {
                    World.Frames(1);
                }
            }
            Assert.True(done(), "not reached in " + max + " frames; screen:\n" + Screen());
        }

        static void Until(Func<bool> done, int max = 3000)
        {
            for (int i = 0; i < max && !done(); i++)
            {
                World.Frames(1);
            }
            Assert.True(done(), "not reached in " + max + " frames; screen:\n" + Screen());
        }

        static int Patience() => Screen().Split('\n').First(l => l.StartsWith("Patience")).Count(c => c == '●');

        static PawnItem Held(string id) => UnityEngine.Object.FindObjectsByType<PawnItem>(FindObjectsSortMode.None).First(i => i.Def.Id == id);

        static void Stand(Vector3 at, float pitch)
        {
            Scenes.PlayerObject.GetComponent<KinematicMover>().Teleport(at, Quaternion.Euler(0f, 180f, 0f));
            UnityEngine.Object.FindAnyObjectByType<FirstPersonCameraRig>().SetLook(180f, pitch);
            World.Frames(2);
        }

        /// <summary>The scene from the start: the splash cut short with Space, then the title faded in.</summary>
        static void Title()
        {
            Start();
            World.Frames(3);
            Press("space");
            Until(() => Screen().Contains("OPEN THE SHOP"), 200);
            World.Frames(60);
        }

        /// <summary>Friday's goods on the shelves (TestNight); the keeper turns the orrery and night falls.</summary>
        static void Nightfall()
        {
            Start("CasaDirector.SkipIntro=true", "CasaDirector.TestNight=true");
            Until(() => D.Phase == "closing");
            World.Frames(30);
            Assert.Contains("Turn the orrery on the upstairs gallery to bring the night.", Screen());
            Assert.False(D.IsNight);
            Stand(new Vector3(6f, 0.02f, 0f), 5f);
            Press("e");
            Until(() => D.Phase == "night", 1500);
        }

        [Fact]
        public void B1_TheLastDayEndsInTheDebtCountTheEndingCardAndTheSavedTotals()
        {
            int runs = PlayerPrefs.GetInt("dj.runs", 0);
            Start("CasaDirector.SkipIntro=true", "CasaDirector.AutoOpen=true", "CasaDirector.StartDay=2");
            bool counted = false;
            for (int i = 0; i < 6000 && D.Phase != "done"; i++)
            {
                if (i % 30 == 29)
                {
                    Press(D.Haggling ? "x" : "space");
                }
                else
                {
                    World.Frames(1);
                }
                counted |= D.Phase == "ending" && Screen().Contains("120\n...and that's all?");
            }
            Assert.Equal("done", D.Phase);
            Assert.True(counted, "the count rolls up to the purse");
            string card = Screen();
            Assert.Contains("THE HOUSE IS LOST", card);
            Assert.Contains("You were 130 reales short.", card);
            Assert.Contains("Run #0.", card);
            Assert.Equal(120, D.Purse);
            Assert.Equal(runs + 1, PlayerPrefs.GetInt("dj.runs", 0));
        }

        [Fact]
        public void B2_TitleSettingsArePlayerPrefsTheNextRunReadsAndPTogglesThePause()
        {
            PlayerPrefs.SetInt("dj.relaxed", 0);
            PlayerPrefs.SetInt("dj.gfxHigh", 0);
            try
            {
                Title();
                Click(370f, 384f);
                Assert.Contains("Off\nHigh-quality graphics\nOff\nRelaxed clock", Screen());
                Click(1040f, 460f);
                Click(1040f, 380f);
                Assert.Equal(1, PlayerPrefs.GetInt("dj.gfxHigh", 0));
                Assert.Equal(1, PlayerPrefs.GetInt("dj.relaxed", 0));
                Assert.Equal("Desktop_High", QualitySettings.names[QualitySettings.GetQualityLevel()]);
                Click(960f, 280f);
                Press("enter");
                Until(() => D.Phase == "coldopen");
                Press("p");
                Assert.Contains("PAUSED", Screen());
                Assert.Equal(0f, Time.timeScale);
                Press("p");
                Assert.Equal(1f, Time.timeScale);

                Start();
                World.Frames(3);
                Press("p");
                World.Frames(200);
                Assert.DoesNotContain("OPEN THE SHOP", Screen());
                Press("p");
                Until(() => Screen().Contains("OPEN THE SHOP"), 200);
                Assert.Equal(1f, Time.timeScale);

                MainMenu.Relaxed = false;
                Title();
                Assert.True(MainMenu.Relaxed);
                Click(370f, 384f);
                Assert.Contains("On\nHigh-quality graphics\nOn\nRelaxed clock", Screen());
            }
            finally
            {
                PlayerPrefs.SetInt("dj.relaxed", 0);
                PlayerPrefs.SetInt("dj.gfxHigh", 0);
                MainMenu.Relaxed = false;
            }
        }

        [Fact]
        public void B3_TheColdOpenBringsTheProcessionThenTheIntroCardsLeadToTheShop()
        {
            Title();
            Press("enter");
            Until(() => D.Phase == "coldopen");
            Until(() => Screen().Contains("The Santa Compaña. In my house."), 400);
            Assert.NotNull(UnityEngine.Object.FindAnyObjectByType<Procession>());
            Until(() => D.Phase == "intro", 900);
            World.Frames(2);
            Assert.Null(UnityEngine.Object.FindAnyObjectByType<Procession>());
            Assert.Contains("CASA DE EMPEÑOS\n" + Story.Intro[0], Screen());
            Press("space");
            World.Frames(2);
            Assert.Contains(Story.Intro[1], Screen());
            Press("space");
            World.Frames(2);
            Assert.Contains("HOW TO SAVE THE HOUSE", Screen());
            Press("space");
            Until(() => D.Phase == "await_open", 10);
            Assert.Contains("E: open the shop", Screen());
        }

        [Fact]
        public void B4_WalkBehindTheCounterOpenThenAnOfferMeetsACounterAndADealPaysForTheWatch()
        {
            Start("CasaDirector.SkipIntro=true");
            Until(() => D.Phase == "await_open");
            Hold("s", 20);
            Assert.Contains("Go behind the counter to open the shop", Screen());
            Hold("w", 20);
            Assert.Contains("E: open the shop", Screen());
            Press("e");
            ReadUntil(() => D.Haggling);
            Assert.Contains("\"Gold\" pocket watch", Screen());
            Assert.Contains("Patience  ●●●●●", Screen());

            Press("enter");
            Assert.Contains("Fine, 90. You drive a hard bargain, abuelo.", Screen());
            Tens("d", 3);
            Press("a", "a");
            Assert.Contains("worth 20–220      asking 90      you 88", Screen());
            Press("enter");
            ReadUntil(() => !D.Haggling && D.Stock.Count == 1);
            Assert.Equal(32, D.Purse);
            Assert.Equal("watch_paco", D.Stock[0].Def.Id);
            Until(() => Screen().Contains("Purse 32 reales"), 120);
        }

        [Fact]
        public void ACallerTakenFromTheDoorwayMidWalkGoesToTheCounterAtWalkingSpeed()
        {
            // Paco, queued during Mendoza's visit, is still walking in when the visit ends.
            string input = "5 <Keyboard>/space; 90 <Keyboard>/enter; 330 <Keyboard>/space; 500 <Keyboard>/space; "
                + "540 <Keyboard>/space; 580 <Keyboard>/space; 620 <Keyboard>/e; "
                + string.Join("; ", Enumerable.Range(0, 30).Select(i => (1000 + 40 * i) + " <Keyboard>/space"));
            InputScript script = World.Scene("DorbeBex", input, "CasaDirector.RunSeed=0");
            Figurine paco = null;
            for (int i = 0; i < 1600 && (paco == null || paco.LookTarget == null); i++)
            {
                World.Frames(1, script);
                paco = GameObject.Find("Customer_Paco Barrios")?.GetComponent<Figurine>();
            }
            Vector3 taken = paco.transform.position;
            Assert.True(Vector3.Distance(taken, new Vector3(0.75f, 0.02f, -7.9f)) > 0.1f, "taken before the wait spot");
            Vector3[] path = ShopSet.Entry;
            float seconds = (Vector3.Distance(taken, path[path.Length - 2]) + Vector3.Distance(path[path.Length - 2], path[path.Length - 1])) / 1.9f;
            int start = Time.frameCount;
            Until(() => Vector3.Distance(paco.transform.position, ShopSet.CustomerSpot) < 0.05f, 600);
            Assert.InRange(Time.frameCount - start, 0, seconds * 60f + 10f);
        }

        [Fact]
        public void AHaggleCostsPatiencePerCallAProvenLieCutsThePriceAndAtZeroAnAcceptableOfferStands()
        {
            Start("CasaDirector.SkipIntro=true", "CasaDirector.AutoOpen=true");
            ReadUntil(() => D.Haggling);
            Assert.Equal(5, Patience());

            // Called without proof: one call, two patience, and the seller stays.
            Press("l");
            Assert.Equal(3, Patience());
            Assert.True(D.Haggling);
            Assert.Contains("Liar? I'm a sailor, not a thief!", Screen());

            // With the brass under the gold found, the call cuts the ask to 60% and the reserve to 75%.
            Held("watch_paco").Discover(0);
            Press("l");
            Assert.Equal(72, D.Theirs());
            Assert.Equal(16, D.DebugLimit);
            Assert.Equal(5, Patience());
            Assert.Contains("lie called", Screen());

            // Under half the reserve is an insult: two patience, and the ask drops by one.
            Tens("a", 5);
            Press("a", "a", "a", "a", "a");
            Press("enter");
            Assert.Equal(3, Patience());
            Assert.Equal(71, D.Theirs());
            Assert.Contains("For solid gold? Are you blind?", Screen());

            // At the reserve the seller counters while patience lasts, and takes it when it runs out.
            Tens("d", 1);
            Press("d");
            Press("enter");
            Assert.Equal(2, Patience());
            Press("enter");
            Assert.Equal(1, Patience());
            Press("enter");
            ReadUntil(() => !D.Haggling && D.Stock.Count == 1);
            Assert.Equal(104, D.Purse);
        }

        [Fact]
        public void B6_AMissedCurseWakesWithTheNextCallerAndTheMarkSealsItWhileAWrongStrokeWipesIt()
        {
            Start("CasaDirector.SkipIntro=true", "CasaDirector.AutoOpen=true", "CasaDirector.StartDay=1");
            ReadUntil(() => D.Haggling && Screen().Contains("Diamond ring"));
            Press("x");
            ReadUntil(() => D.Haggling && Screen().Contains("Painted silk fan"));
            Tens("d", 1);
            Press("enter");
            Press("enter");
            ReadUntil(() => D.Phase == "erupt");
            PawnItem fan = Held("fan_lola");
            Assert.False(fan.Sealed);
            Until(() => Screen().Contains("before it breaks loose"), 200);
            Assert.Contains("IT WAKES", Screen());

            Press("s", "d");
            Assert.Equal(2, D.SealProgress);
            Press("w");
            Assert.Equal(0, D.SealProgress);
            Assert.Contains("Wrong stroke: the mark is wiped. Start again.", Screen());
            Press("s", "d", "s", "a");
            Until(() => D.Phase == "serving", 200);
            Assert.True(fan.Sealed);
            Assert.Contains(fan, D.Stock);
            Assert.Contains("SEALED", Screen());
            Assert.InRange(D.Purse, 88, 98);
            World.Frames(60);
            Assert.Equal(0f, fan.SigilAlpha);
        }

        [Fact]
        public void B7_TheOrreryBringsTheNightAndDawnReturnsTheNextDay()
        {
            NightWatch.NightSeconds = 3f;
            try
            {
                Nightfall();
                Assert.True(D.IsNight);
                Assert.Equal(0, D.Day);
                // The lantern finds the music box awake; left unsealed, it costs its damage at dawn.
                Until(() => Screen().Contains("Find them by the light."), 300);
                Stand(new Vector3(-5.2f, 0.02f, 1.6f), 12f);
                World.Frames(40);
                PawnItem box = Held("musicbox_ines");
                Assert.True(box.SigilAlpha > 0.5f);
                ReadUntil(() => D.Phase == "await_open", 1200);
                Assert.False(D.IsNight);
                Assert.Equal(1, D.Day);
                Assert.Equal(120 - (12 + 45 / 4), D.Purse);
                Assert.Contains("SATURDAY", Screen());
                Assert.False(box.Sealed);
                Assert.Contains(box, D.Stock);
                Assert.Equal(0f, box.SigilAlpha);
            }
            finally
            {
                NightWatch.NightSeconds = 150f;
            }
        }

        [Fact]
        public void B8_TheMusicBoxWakesAtNightAndTheMarkSealsItAWrongStrokeCostsSixSeconds()
        {
            Nightfall();
            Until(() => Screen().Contains("Find them by the light."), 300);
            Assert.Equal(1, D.Night.AwakeCount);
            Stand(new Vector3(-5.2f, 0.02f, 1.6f), 12f);
            Assert.Contains("E: carve your mark on the walnut music box", Screen());
            Press("e");
            Assert.True(D.Night.Sealing);
            float left = Scenes.Get<float>(D.Night, "m_Left");
            Press("s", "d", "w");
            Assert.Equal(left - 6f, Scenes.Get<float>(D.Night, "m_Left"), 3);
            Press("s", "d", "s", "a");
            PawnItem box = Held("musicbox_ines");
            Assert.True(box.Sealed);
            Until(() => Screen().Contains("All sealed"), 200);
            Assert.Equal(0, D.Night.AwakeCount);
            Assert.True(GameObject.Find("FirefliesToMark").transform.Find("Swarm").gameObject.activeInHierarchy);
            World.Frames(60);
            Assert.Equal(0f, box.SigilAlpha);
        }
    }
}
