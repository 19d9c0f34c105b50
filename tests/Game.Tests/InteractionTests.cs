// Jobs G8-G12 of the interaction part (001, 005) through the Courtyard's lever, and the rules they rest on.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Player;
using Unity.BuildingBlocks.Gameplay;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests
{
    public class InteractionTests
    {
        // Walks left into the lever's zone (in by frame 60) and presses E at frame 90; the run ends near frame 182.
        const string k_Pull = "10-65 <Keyboard>/a; 90 <Keyboard>/e";

        static KinematicMover Mover => Scenes.PlayerObject.GetComponent<KinematicMover>();
        static Collider PlayerCollider => Scenes.PlayerObject.GetComponent<Collider>();
        static Interactable Lever => GameObject.Find("Lever").GetComponent<Interactable>();
        static InputPrompt Prompt => GameObject.Find("Lever").GetComponent<InputPrompt>();

        static TriggerVolume Volume(string name, float x, float width, int priority)
        {
            var go = new GameObject(name);
            go.transform.position = new Vector3(x, 0f, 0f);
            var volume = go.AddComponent<TriggerVolume>();
            var box = go.GetComponent<BoxCollider>();
            box.isTrigger = true;
            box.size = new Vector3(width, 2f, 2f);
            box.center = Vector3.up;
            volume.Priority = priority;
            return volume;
        }

        static void StandAt(float x)
        {
            Mover.Teleport(new Vector3(x, 0f, 0f), Quaternion.identity);
            World.Frames(3);
        }

        static Interactable Thing(params StepGroup[] groups)
        {
            Interactable thing = null;
            World.Build(() =>
            {
                thing = new GameObject("Thing").AddComponent<Interactable>();
                thing.Groups.AddRange(groups);
            });
            return thing;
        }

        [Fact]
        public void G8_TheLeverZoneReportsThePlayerWalkingInAndOut()
        {
            InputScript script = World.Scene("Courtyard", "10-65 <Keyboard>/a; 100-160 <Keyboard>/d");
            var zone = GameObject.Find("Lever Zone").GetComponent<TriggerVolume>();
            var seen = new List<string>();
            zone.TriggerEntered += (v, c) => seen.Add("in " + c.name);
            zone.TriggerExited += (v, c) => seen.Add("out " + c.name);
            World.Frames(90, script);
            Assert.True(zone.Contains(PlayerCollider));
            World.Frames(80, script);
            Assert.False(zone.IsOccupied);
            Assert.Equal(new[] { "in Player", "out Player" }, seen);
        }

        [Fact]
        public void AHigherPriorityVolumeTakesTheColliderAndHandsItBack()
        {
            World.Scene("Courtyard");
            TriggerVolume low = Volume("Low", 10f, 4f, 0);
            TriggerVolume high = Volume("High", 11f, 2f, 2);
            var lowSeen = new List<string>();
            low.TriggerEntered += (v, c) => lowSeen.Add("in");
            low.TriggerExited += (v, c) => lowSeen.Add("out");
            World.Frames(1);
            StandAt(8.8f);
            Assert.True(low.Contains(PlayerCollider) && !high.IsInside(PlayerCollider));
            StandAt(11f);
            Assert.True(high.Contains(PlayerCollider));
            Assert.False(low.Contains(PlayerCollider));
            Assert.True(low.IsInside(PlayerCollider));
            StandAt(8.8f);
            Assert.True(low.Contains(PlayerCollider));
            StandAt(20f);
            Assert.Equal(new[] { "in", "out", "in", "out" }, lowSeen);
        }

        [Fact]
        public void AGroupCountsOneEntryAndOneExitAcrossItsVolumes()
        {
            World.Scene("Courtyard");
            var glow = new GameObject("Glow");
            glow.SetActive(false);
            var group = new GameObject("Rooms").AddComponent<TriggerVolumeGroup>();
            group.AddVolume(Volume("A", 10f, 2f, 0));
            group.AddVolume(Volume("B", 11.5f, 2f, 0));
            group.ActiveWhileInside = new Object[] { glow };
            int entered = 0, exited = 0;
            group.EnteredAny += (g, c) => entered++;
            group.ExitedAll += (g, c) => exited++;
            World.Frames(1);
            StandAt(10f);
            Assert.True(glow.activeSelf);
            StandAt(10.8f);
            StandAt(12f);
            Assert.True(group.Contains(PlayerCollider));
            Assert.Equal((1, 0), (entered, exited));
            StandAt(20f);
            Assert.Equal((1, 1), (entered, exited));
            Assert.False(glow.activeSelf);
        }

        [Fact]
        public void G9_PressingEInTheZoneRunsTheLeverGroupsToTheEnd()
        {
            InputScript script = World.Scene("Courtyard", "5 <Keyboard>/e; " + k_Pull);
            int finished = 0;
            Lever.Finished += _ => finished++;
            World.Frames(89, script);
            Assert.False(Lever.IsPlaying);
            World.Frames(1, script);
            Assert.True(Lever.IsPlaying);
            Assert.Equal(Mover, Lever.CurrentActor);
            World.Frames(40, script);
            Assert.Equal(1, Lever.CurrentGroupIndex);
            World.Frames(70, script);
            Assert.False(Lever.IsPlaying);
            Assert.True(Lever.HasPlayed);
            Assert.Equal(1, finished);
        }

        [Fact]
        public void G10_TheLeverTakesThePlayerMovesAndTurnsThemThenLetsGo()
        {
            InputScript script = World.Scene("Courtyard", k_Pull + "; 200-230 <Keyboard>/d");
            var character = Scenes.PlayerObject.GetComponent<Character>();
            World.Frames(91, script);
            Assert.True(character.IsLocked);
            World.Frames(35, script);
            Assert.True((Mover.GetState().Position - new Vector3(-6f, 0f, 0.5f)).magnitude < 0.01f);
            World.Frames(40, script);
            Assert.Equal(315f, Mover.GetState().Rotation.eulerAngles.y, 1);
            Assert.True(Camera.main.transform.eulerAngles.x > 330f, "tilted up toward the lamp");
            World.Frames(30, script);
            Assert.False(character.IsLocked);
            World.Frames(34, script);
            Assert.True(Mover.GetState().Position.x > -5f);
        }

        [Fact]
        public void G11_TheLeverSwitchesTheLampForTheRunHandsOverTheKeyAndCallsItsEvent()
        {
            InputScript script = World.Scene("Courtyard", k_Pull);
            var lamp = (GameObject)Lever.Groups[1].Steps.OfType<SetActiveStep>().Single().Targets[0];
            var key = GameObject.Find("Key").transform;
            var heard = new List<GameObject>();
            Lever.Groups[1].Steps.OfType<UnityEventStep>().Single().OnApplied.AddListener(heard.Add);
            World.Frames(130, script);
            Assert.True(lamp.activeSelf);
            Assert.Equal(Camera.main.transform, key.parent);
            Assert.True((key.localPosition - new Vector3(0.25f, -0.2f, 0.4f)).magnitude < 1e-4f);
            Assert.Equal(new[] { Scenes.PlayerObject }, heard);
            World.Frames(40, script);
            Assert.True(lamp.activeSelf, "the Wait holds the group");
            World.Frames(30, script);
            Assert.False(lamp.activeSelf);
        }

        [Fact]
        public void G12_ThePromptShowsTheDotNearbyAndEPullTheLeverInTheZone()
        {
            InputScript script = World.Scene("Courtyard", k_Pull.Replace("90 <Keyboard>/e", "80 <Gamepad>/buttonNorth"));
            World.Frames(1, script);
            Assert.Equal(InputPromptState.Hidden, Prompt.State);
            World.Frames(39, script);
            Assert.Equal(InputPromptState.Hint, Prompt.State);
            Assert.Empty(UiScreen.VisibleTexts());
            World.Frames(35, script);
            Assert.Equal(InputPromptState.Full, Prompt.State);
            Assert.Equal(new[] { "E", "Pull the lever" }, UiScreen.VisibleTexts());
            World.Frames(10, script);
            Assert.Equal(new[] { "A", "Pull the lever" }, UiScreen.VisibleTexts());
        }

        [Fact]
        public void ThePromptHidesWhileItsGateIsOffOrThePlayerIsLockedAndDropsToTheDotWhenTheGateRefuses()
        {
            InputScript script = World.Scene("Courtyard", k_Pull);
            World.Frames(80, script);
            Lever.enabled = false;
            World.Frames(1, script);
            Assert.Equal(InputPromptState.Hidden, Prompt.State);
            Lever.enabled = true;
            Lever.RequireLook = true;
            Lever.LookPoint = GameObject.Find("Floor").transform;
            World.Frames(1, script);
            Assert.Equal(InputPromptState.Hint, Prompt.State);
            Lever.RequireLook = false;
            World.Frames(10, script);
            Assert.Equal(InputPromptState.Hidden, Prompt.State);
            Assert.True(Lever.IsPlaying);
        }

        [Fact]
        public void APressOnlyCountsWhileTheFullPromptShows()
        {
            InputScript script = World.Scene("Courtyard", "30 <Gamepad>/buttonSouth; 80 <Gamepad>/buttonSouth; 100 <Gamepad>/buttonSouth; " + k_Pull);
            int pressed = 0;
            Prompt.Pressed += _ => pressed++;
            World.Frames(79, script);
            Assert.Equal(0, pressed);
            World.Frames(1, script);
            Assert.Equal(1, pressed);
            World.Frames(30, script);
            Assert.Equal(1, pressed);
        }

        [Fact]
        public void WhenAnyFinishesOpensTheNextGroupWhileTheLongStepRunsOnWhenAllWaits()
        {
            foreach (StepGroupAdvance advance in new[] { StepGroupAdvance.WhenAnyFinishes, StepGroupAdvance.WhenAllFinish })
            {
                World.Fresh();
                var slow = new WaitStep { Seconds = 0.5f };
                Interactable thing = Thing(new StepGroup(advance, new WaitStep { Seconds = 0.1f }, slow),
                    new StepGroup(new WaitStep { Seconds = 0.1f }));
                thing.Play();
                World.Frames(12);
                bool any = advance == StepGroupAdvance.WhenAnyFinishes;
                Assert.Equal(any ? 1 : 0, thing.CurrentGroupIndex);
                Assert.True(thing.IsRunning(slow));
                World.Frames(20);
                Assert.Equal(!any, thing.IsPlaying);
            }
        }

        [Fact]
        public void G11_AnimationStepsSetAParameterWaitForATimelineAndRideAClipsCamera()
        {
            World.Scene("Courtyard");
            var door = new GameObject("Door").AddComponent<Animator>();
            var controller = new RuntimeAnimatorController("Door");
            controller.AddParameter("Open", AnimatorControllerParameterType.Bool);
            door.runtimeAnimatorController = controller;
            var view = new GameObject("Door Camera");
            var clip = new PlayAnimationStep { Animators = new[] { door }, Clip = AnimationClip.Make("Open", 0.5f), PointOfView = view };
            Interactable thing = Thing(new StepGroup(new SetAnimatorParameterStep { Animator = door, Parameter = "Open" }, new PlayTimelineStep()),
                new StepGroup(clip));
            thing.gameObject.AddComponent<UnityEngine.Playables.PlayableDirector>().Duration = 0.3;
            var rig = Object.FindAnyObjectByType<FirstPersonCameraRig>();
            thing.Play();
            Assert.True(door.ReadBool("Open"));
            World.Frames(15);
            Assert.Equal(0, thing.CurrentGroupIndex);
            World.Frames(20);
            Assert.Equal(1, thing.CurrentGroupIndex);
            Assert.True(clip.IsPlaying && clip.ClipTime > 0f);
            Assert.True(rig.IsAnchored);
            World.Frames(40);
            Assert.False(thing.IsPlaying || clip.IsPlaying || rig.IsAnchored);
        }

        sealed class StopsTheRun : InteractionStep
        {
            public override IEnumerator Run(Interaction interaction)
            {
                yield return null;
                interaction.Interactable.Stop();
            }
        }

        sealed class Ticks : InteractionStep
        {
            public int Count, Stops;

            public override IEnumerator Run(Interaction interaction)
            {
                while (true)
                {
                    Count++;
                    yield return null;
                }
            }

            public override void Stop(Interaction interaction) => Stops++;
        }

        [Fact]
        public void AStopAskedDuringAdvanceLetsTheTickFinishThenRunsTheInterruptedGroups()
        {
            World.Fresh();
            var ticks = new Ticks();
            var cleanup = new UnityEventStep();
            Interactable thing = Thing(new StepGroup(new StopsTheRun(), ticks));
            thing.InterruptedGroups.Add(new StepGroup(cleanup));
            var events = new List<string>();
            cleanup.OnApplied.AddListener(_ => events.Add("cleanup"));
            thing.Finished += _ => events.Add("finished");
            thing.Interrupted += _ => events.Add("interrupted");
            thing.Play();
            World.Frames(3);
            Assert.Equal((2, 1), (ticks.Count, ticks.Stops));
            Assert.Equal(new[] { "cleanup", "interrupted" }, events);
            Assert.False(thing.IsPlaying || thing.HasPlayed);
        }

        [Fact]
        public void ACooldownRefusesPlayUntilItRunsOut()
        {
            World.Fresh();
            Interactable thing = Thing(new StepGroup(new WaitStep { Seconds = 0.1f }));
            thing.Cooldown = 0.5f;
            thing.Play();
            World.Frames(10);
            Assert.False(thing.IsPlaying);
            thing.Play();
            Assert.False(thing.IsPlaying);
            World.Frames(30);
            thing.Play();
            Assert.True(thing.IsPlaying);
            thing.Stop();
            Assert.False(thing.CanPlay);
        }

        [Fact]
        public void SetActiveRevertsWhenTheRunFinishesAndWhenItIsStopped()
        {
            World.Fresh();
            var lamp = new GameObject("Lamp");
            lamp.SetActive(false);
            var on = new SetActiveStep { Targets = new Object[] { lamp }, Mode = SetActiveMode.On, RevertWhenRunEnds = true };
            Interactable thing = Thing(new StepGroup(on, new WaitStep { Seconds = 0.2f }));
            thing.Play();
            Assert.True(lamp.activeSelf);
            World.Frames(20);
            Assert.False(thing.IsPlaying || lamp.activeSelf);
            thing.Play();
            Assert.True(lamp.activeSelf);
            thing.Stop();
            Assert.False(lamp.activeSelf);
        }
    }
}
