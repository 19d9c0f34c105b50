// Jobs G8-G12 of the interaction part (001, 005) through the Courtyard's lever and shed, and the rules they rest on.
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

        // On the line through the lever and the shed: z -4 is in the shed's yard only, -6 in the yard and the step, -2 outside.
        static void StandAt(float z)
        {
            Mover.Teleport(new Vector3(-6f, 0f, z), Quaternion.identity);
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
        public void G8_TheShedGroupCountsOneEntryAndExitWhileItsVolumesHandThePlayerOver()
        {
            World.Scene("Courtyard");
            var group = Object.FindAnyObjectByType<TriggerVolumeGroup>();
            TriggerVolume yard = group.Volumes[0], step = group.Volumes[1];
            var door = GameObject.Find("Shed Door").GetComponent<Interactable>();
            var seen = new List<string>();
            group.EnteredAny += (g, c) => seen.Add("entered");
            group.ExitedAll += (g, c) => seen.Add("left");
            yard.TriggerEntered += (v, c) => seen.Add("yard in");
            yard.TriggerExited += (v, c) => seen.Add("yard out");
            World.Frames(1);
            StandAt(-4f);
            Assert.True(door.enabled);
            StandAt(-6f);
            Assert.True(step.Contains(PlayerCollider) && yard.IsInside(PlayerCollider) && !yard.Contains(PlayerCollider));
            StandAt(-4f);
            StandAt(-2f);
            Assert.False(door.enabled);
            Assert.Equal(new[] { "entered", "yard in", "yard out", "yard in", "left", "yard out" }, seen);
        }

        [Fact]
        public void EqualPriorityVolumesBothTakeThePlayerBackFromAHigherOne()
        {
            World.Scene("Courtyard");
            TriggerVolume yard = Object.FindAnyObjectByType<TriggerVolumeGroup>().Volumes[0], twin = null;
            World.Build(() =>
            {
                twin = new GameObject("Shed Twin").AddComponent<TriggerVolume>();
                twin.transform.position = yard.transform.position;
                var box = twin.GetComponent<BoxCollider>();
                box.size = new Vector3(4f, 2f, 3f);
                box.isTrigger = true;
            });
            World.Frames(1);
            StandAt(-6f);
            Assert.False(yard.Contains(PlayerCollider) || twin.Contains(PlayerCollider));
            StandAt(-4f);
            Assert.True(yard.Contains(PlayerCollider) && twin.Contains(PlayerCollider));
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
        public void G12_ThePromptShowsTheDotNearbyAndItsGlyphPullsTheLeverInTheZone()
        {
            InputScript script = World.Scene("Courtyard", k_Pull.Replace("90 <Keyboard>/e", "80 <Gamepad>/buttonNorth; 84 <Gamepad>/buttonSouth; 90 <Gamepad>/buttonWest"));
            World.Frames(1, script);
            Assert.Equal(InputPromptState.Hidden, Prompt.State);
            World.Frames(39, script);
            Assert.Equal(InputPromptState.Hint, Prompt.State);
            Assert.Empty(UiScreen.VisibleTexts());
            World.Frames(35, script);
            Assert.Equal(InputPromptState.Full, Prompt.State);
            Assert.Equal(new[] { "E", "Pull the lever" }, UiScreen.VisibleTexts());
            World.Frames(10, script);
            Assert.Equal(new[] { "X", "Pull the lever" }, UiScreen.VisibleTexts());
            Assert.False(Lever.IsPlaying, "A jumps and leaves the lever be");
            World.Frames(5, script);
            Assert.True(Lever.IsPlaying);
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
            InputScript script = World.Scene("Courtyard", "30 <Gamepad>/buttonWest; 80 <Gamepad>/buttonWest; 100 <Gamepad>/buttonWest; " + k_Pull);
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
        public void G11_TheShedDoorSetsItsParameterWaitsForItsTimelineThenPlaysItsClip()
        {
            World.Scene("Courtyard");
            var door = GameObject.Find("Shed Door").GetComponent<Interactable>();
            var clip = door.Groups[1].Steps.OfType<PlayAnimationStep>().Single();
            World.Frames(1);
            StandAt(-4f);
            Assert.True(door.IsPlaying && door.GetComponent<Animator>().ReadBool("Open"));
            World.Frames(50);
            Assert.Equal(0, door.CurrentGroupIndex);
            World.Frames(20);
            Assert.Equal(1, door.CurrentGroupIndex);
            Assert.True(clip.IsPlaying && clip.ClipTime > 0f);
            World.Frames(130);
            Assert.False(door.IsPlaying || clip.IsPlaying);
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
