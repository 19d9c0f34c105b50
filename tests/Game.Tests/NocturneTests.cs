// Jobs N1 and N2 of the Nocturne game through its scene, and the rules they rest on: dusk waits for the NavMesh, the
// torch battery, the sun-burst's enraged window, escape only with every candle, the Hollow's states by light reading,
// and being caught only when unlit.
using System.Linq;
using Game.Nocturne;
using Player;
using Unity.BuildingBlocks.Gameplay;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests
{
    public class NocturneTests
    {
        static NocturneDirector Director => Object.FindAnyObjectByType<NocturneDirector>();
        static NocturneStalker Hollow => Object.FindAnyObjectByType<NocturneStalker>();
        static NocturneCandle[] Candles => Scenes.Get<NocturneCandle[]>(Director, "m_Candles");
        static Vector3 Exit => Scenes.Get<Transform>(Director, "m_Exit").position;

        /// <summary>The scene past its title (Enter on frame 3), with a dusk of 3 s: night falls near frame 183.</summary>
        static InputScript Night(string input = "", params string[] sets)
        {
            InputScript script = World.Scene("Nocturne", input == "" ? "3 <Keyboard>/enter" : "3 <Keyboard>/enter; " + input,
                new[] { "NocturneDirector.m_DuskSeconds=3" }.Concat(sets).ToArray());
            World.Frames(5, script);
            return script;
        }

        static void Teleport(Vector3 p) => Scenes.PlayerObject.GetComponent<KinematicMover>().Teleport(new Vector3(p.x, 0f, p.z), Quaternion.identity);

        /// <summary>A meter held at one reading: its own readbacks (of a black probe) stop.</summary>
        static void Lux(PhotonicSurfaceSensor meter, float lux)
        {
            meter.enabled = false;
            meter.InjectSampleForTesting(new Color(lux, lux, lux));
        }

        static void Take(params int[] candles)
        {
            foreach (int i in candles)
            {
                Teleport(Candles[i].transform.position);
                World.Frames(2);
            }
        }

        [Fact]
        public void N1_CandlesAtDuskThenTheExitAtNightfallEndsInEscapeAndRRestarts()
        {
            InputScript script = Night("400 <Keyboard>/r");
            Assert.Contains("TORCH 100%  ·  CANDLES 0/3  ·  SUNDIAL x2", UiScreen.VisibleTexts());
            Take(0, 1, 2);
            Assert.Equal(3, Director.Gathered);
            Teleport(Exit);
            World.Frames(180, script);
            Assert.Equal(NocturneDirector.Phase.Ended, Director.CurrentPhase);
            World.Frames(150, script);
            Assert.Contains("YOU ESCAPED THE NOCTURNE", UiScreen.VisibleTexts());

            World.Frames(100, script);
            Assert.Equal(NocturneDirector.Phase.Title, Director.CurrentPhase);
            Assert.Contains("NOCTURNE", UiScreen.VisibleTexts());
        }

        [Fact]
        public void N2_AtNightfallTheHollowWakesThenHuntsThePlayerAcrossTheNavMesh()
        {
            InputScript script = Night();
            World.Frames(185, script);
            Assert.Equal(NocturneDirector.Phase.Night, Director.CurrentPhase);
            Assert.Equal(NocturneStalker.State.Waking, Hollow.CurrentState);
            float far = Hollow.DistanceToPlayer;
            World.Frames(270, script);
            Assert.Equal(NocturneStalker.State.Hunting, Hollow.CurrentState);
            Assert.True(Hollow.DistanceToPlayer < far - 3f);
        }

        [Fact]
        public void DuskHoldsUntilTheNavMeshIsReady()
        {
            Night();
            Director.enabled = false; // drops the NavMesh it built
            Director.enabled = true;
            World.Frames(300);
            Assert.False(Director.NavMeshReady);
            Assert.Equal(NocturneDirector.Phase.Dusk, Director.CurrentPhase);
            Assert.Equal(NocturneStalker.State.Dormant, Hollow.CurrentState);
        }

        [Fact]
        public void TheTorchDrainsTheBatteryAndDiesThenRechargesOnlyWhenOffInTheLight()
        {
            InputScript script = Night("10 <Keyboard>/l", "NocturneDirector.m_TorchSeconds=5");
            World.Frames(150, script);
            Assert.InRange(Director.Battery, 0.5f, 0.54f);
            World.Frames(200, script);
            Assert.Equal(0f, Director.Battery);
            Assert.False(Scenes.Get<PhotonicTorchRig>(Director, "m_Torch").IsTorchOn);
            Assert.Contains("The torch is dead. Find an ember lantern to recharge it.", UiScreen.VisibleTexts());

            World.Frames(60);
            Assert.Equal(0f, Director.Battery);
            Lux(Hollow.PlayerMeter, 0.2f);
            World.Frames(90);
            Assert.InRange(Director.Battery, 0.15f, 0.18f);
        }

        [Fact]
        public void ASunBurstOnlyAtNightThenEnragesTheHollowForAWindowAndChargesRunOut()
        {
            string press = "100 <Keyboard>/e; 200 <Keyboard>/e; 300 <Keyboard>/e; 500 <Keyboard>/e";
            InputScript script = Night(press, "NocturneDirector.m_SunBursts=1", "NocturneDirector.m_SunBurstHold=1",
                "NocturneDirector.m_EnrageSeconds=2");
            Teleport(new Vector3(-2.5f, 0f, 5f));
            World.Frames(100, script);
            Assert.Equal(1, Scenes.Get<int>(Director, "m_BurstsLeft"));

            World.Frames(110, script);
            Assert.Equal(0, Scenes.Get<int>(Director, "m_BurstsLeft"));
            World.Frames(120, script);
            Assert.False(Hollow.Enraged);
            World.Frames(40, script);
            Assert.True(Hollow.Enraged);
            World.Frames(130, script);
            Assert.False(Hollow.Enraged);
            Assert.Contains("The sundial is spent.", UiScreen.VisibleTexts());
        }

        [Fact]
        public void TheExitOpensOnlyWithEveryCandle()
        {
            InputScript script = Night();
            Take(0, 1);
            Teleport(Exit);
            World.Frames(200, script);
            Assert.Equal(NocturneDirector.Phase.Night, Director.CurrentPhase);
            Take(2);
            Assert.Equal(NocturneDirector.Phase.Escape, Director.CurrentPhase);
            Teleport(Exit);
            World.Frames(2);
            Assert.Equal(NocturneDirector.Phase.Ended, Director.CurrentPhase);
        }

        [Fact]
        public void TheHollowHaltsBurnsAndHuntsByTheLightItMeasures()
        {
            InputScript script = Night();
            Teleport(new Vector3(-14f, 0f, -12f));
            World.Frames(400, script);
            Assert.Equal(NocturneStalker.State.Hunting, Hollow.CurrentState);

            Lux(Hollow.PlayerMeter, 0.2f);
            Lux(Hollow.SelfMeter, 0.1f);
            World.Frames(15);
            Assert.Equal(NocturneStalker.State.Halted, Hollow.CurrentState);
            Lux(Hollow.PlayerMeter, 0f);
            World.Frames(15);
            Assert.Equal(NocturneStalker.State.Burning, Hollow.CurrentState);
            Lux(Hollow.SelfMeter, 0f);
            World.Frames(40);
            Assert.Equal(NocturneStalker.State.Hunting, Hollow.CurrentState);
            Lux(Hollow.SelfMeter, 0.2f);
            World.Frames(1);
            Assert.Equal(NocturneStalker.State.Burning, Hollow.CurrentState);
        }

        [Fact]
        public void WithinReachTheHollowTakesThePlayerOnlyInTheDark()
        {
            InputScript script = Night();
            Lux(Hollow.PlayerMeter, 0.2f);
            World.Frames(700, script);
            Assert.True(Hollow.DistanceToPlayer < 1f);
            Assert.Equal(NocturneDirector.Phase.Night, Director.CurrentPhase);

            Lux(Hollow.PlayerMeter, 0f);
            World.Frames(1);
            Assert.Equal(NocturneDirector.Phase.Ended, Director.CurrentPhase);
            World.Frames(200);
            Assert.Contains("THE HOLLOW TOOK YOU", UiScreen.VisibleTexts());
        }
    }
}
