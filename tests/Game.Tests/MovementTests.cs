// Jobs G1-G7 of the gameplay part (003, 004) through the Courtyard scene, and the movement rules they rest on.
using System.Collections.Generic;
using System.Linq;
using Player;
using Unity.BuildingBlocks.Gameplay;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace Game.Tests
{
    public class MovementTests
    {
        static KinematicMover Mover => Scenes.PlayerObject.GetComponent<KinematicMover>();

        static InputScript Courtyard(string input = "") => World.Scene("Courtyard", input);

        [Fact]
        public void G1_WalksForwardUntilTheWallThenJumpsAndLands()
        {
            InputScript script = Courtyard("5-120 <Keyboard>/w; 140 <Keyboard>/space");
            World.Frames(120, script);
            MoveState walked = Mover.GetState();
            Assert.InRange(walked.Position.z, 5.5f, 5.7f);
            Assert.True(walked.IsGrounded);
            World.Frames(35, script);
            Assert.True(Mover.GetState().Position.y > 0.8f);
            Assert.False(Mover.GetState().IsGrounded);
            World.Frames(80, script);
            Assert.True(Mover.GetState().IsGrounded);
        }

        [Fact]
        public void G1_GamepadStickWalksAndSprintIsFaster()
        {
            World.Frames(40, World.Scene("Courtyard", "1-40 <Gamepad>/leftStick=(1,0)"));
            float walked = Mover.GetState().Position.x;
            Assert.True(walked > 1f);

            Courtyard();
            World.Frames(40, new InputScript("1-40 <Keyboard>/d; 1-40 <Keyboard>/leftShift"));
            Assert.True(Mover.GetState().Position.x > walked * 1.2f);
        }

        [Fact]
        public void StepOffsetClimbsALowStepAndAWallTallerThanItBlocks()
        {
            Courtyard();
            World.Frames(1);
            Mover.Teleport(new Vector3(0f, 0f, 1f), Quaternion.identity);
            World.Frames(40, new InputScript("2-41 <Keyboard>/w"));
            Assert.True(Mover.GetState().Position.z > 3f, "walked over the 0.2 m step");

            Courtyard();
            var block = new GameObject("Ledge");
            block.transform.position = new Vector3(0f, 0.25f, -2.5f);
            block.AddComponent<BoxCollider>().size = new Vector3(3f, 0.5f, 1f);
            World.Frames(60, new InputScript("1-60 <Keyboard>/s"));
            Assert.True(Mover.GetState().Position.z > -2.1f, "a 0.5 m ledge is above the 0.3 m step offset");
        }

        [Fact]
        public void SlopeSteeperThanTheLimitIsNotStandable()
        {
            Courtyard();
            var ramp = new GameObject("Ramp");
            ramp.transform.position = new Vector3(10f, 0f, 0f);
            ramp.transform.rotation = Quaternion.Euler(0f, 0f, 70f);
            ramp.AddComponent<BoxCollider>().size = new Vector3(6f, 0.2f, 4f);
            World.Frames(1);
            Mover.Teleport(new Vector3(10f, 3f, 0f), Quaternion.identity);
            World.Frames(30);
            Assert.False(Mover.GetState().IsGrounded);

            ramp.transform.rotation = Quaternion.Euler(0f, 0f, 20f);
            Mover.Teleport(new Vector3(10f, 2f, 0f), Quaternion.identity);
            World.Frames(60);
            Assert.True(Mover.GetState().IsGrounded);
        }

        [Fact]
        public void CoyoteTimeAllowsAJumpJustAfterLeavingTheEdge()
        {
            foreach ((int delay, bool expectJump) in new[] { (2, true), (20, false) })
            {
                Courtyard();
                var ledge = new GameObject("High");
                ledge.transform.position = new Vector3(0f, 4.5f, 20f);
                ledge.AddComponent<BoxCollider>().size = new Vector3(4f, 1f, 4f);
                World.Frames(1);
                Mover.Teleport(new Vector3(0f, 5.1f, 21.6f), Quaternion.identity);
                World.Frames(20);
                Assert.True(Mover.GetState().IsGrounded);
                int first = Time.frameCount + 1;
                var script = new InputScript($"{first}-{first + 60} <Keyboard>/w");
                int airborne = -1;
                for (int i = 0; i < 60 && airborne < 0; i++)
                {
                    World.Frames(1, script);
                    if (!Mover.GetState().IsGrounded)
                    {
                        airborne = Time.frameCount;
                    }
                }
                World.Frames(delay - 1);
                InputTesting.Set("<Keyboard>/space", 1f);
                World.Frames(1);
                InputTesting.Set("<Keyboard>/space", 0f);
                World.Frames(4);
                Assert.Equal(expectJump, Mover.GetState().Velocity.y > 1f);
            }
        }

        [Fact]
        public void G2_VisualRootBlendsBetweenTicksAndTeleportSnapsIt()
        {
            Courtyard("1-30 <Keyboard>/w");
            World.Frames(30, new InputScript("1-30 <Keyboard>/w"));
            var interpolator = Scenes.PlayerObject.GetComponent<MoveInterpolator>();
            Transform visual = interpolator.VisualRoot;
            float z = visual.position.z;
            Assert.InRange(z, interpolator.PreviousPosition.z - 1e-4f, interpolator.CurrentPosition.z + 1e-4f);

            Mover.Teleport(new Vector3(3f, 0f, -4f), Quaternion.Euler(20f, 90f, 0f));
            Assert.True(visual.position == new Vector3(3f, 0f, -4f));
            Assert.Equal(90f, Mover.GetState().Rotation.eulerAngles.y, 3);
            Assert.Equal(0f, Mover.GetState().Rotation.eulerAngles.x, 3);
        }

        [Fact]
        public void G3_MouseTurnsTheViewEscapeUnlocksAndAClickRelocks()
        {
            InputScript script = Courtyard("10 <Mouse>/delta=(300,-2000); 40 <Keyboard>/escape; 50 <Mouse>/delta=(300,0); 70 <Mouse>/leftButton");
            var rig = Object.FindAnyObjectByType<FirstPersonCameraRig>();
            World.Frames(35, script);
            Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
            Assert.Equal(30f, rig.Yaw, 1);
            Assert.InRange(rig.Pitch, 60f, 90f);
            Assert.Equal(rig.Pitch, rig.PitchTransform.localEulerAngles.x, 1);
            Assert.Equal(rig.Yaw, Camera.main.transform.eulerAngles.y, 1);
            World.Frames(25, script);
            Assert.Equal(CursorLockMode.None, Cursor.lockState);
            Assert.Equal(30f, rig.Yaw, 1);
            World.Frames(20, script);
            Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
            Assert.Equal(rig.EyeHeight, Camera.main.transform.position.y - Mover.GetState().Position.y, 1);
        }

        [Fact]
        public void G4_TheShedCameraTakesTheViewWithItsFieldOfViewAndGivesItBack()
        {
            Courtyard();
            World.Frames(1);
            float baseFov = Camera.main.fieldOfView;
            Transform view = GameObject.Find("Shed Camera").transform;
            var rig = Object.FindAnyObjectByType<FirstPersonCameraRig>();
            Mover.Teleport(new Vector3(-6f, 0f, -4f), Quaternion.identity);
            World.Frames(90);
            Assert.True(rig.IsAnchored);
            Assert.True((Camera.main.transform.position - view.position).magnitude < 0.01f);
            Assert.Equal(40f, Camera.main.fieldOfView, 2);
            World.Frames(130);
            Assert.False(rig.IsAnchored);
            Assert.Equal(baseFov, Camera.main.fieldOfView, 2);
            Assert.True((Camera.main.transform.position - view.position).magnitude > 2f);
        }

        [Fact]
        public void G5_TheDashButtonReachesTheCourtyardProcessorsSlot()
        {
            InputScript script = Courtyard("10-14 <Keyboard>/c");
            var dash = Scenes.PlayerObject.GetComponent<Character>().Processors.OfType<DashProcessor>().Single();
            var logged = new List<string>();
            Debug.s_Sink = logged.Add;
            try
            {
                World.Frames(9, script);
                float z = Mover.GetState().Position.z;
                World.Frames(20, script);
                Assert.True(dash.Slot.IsBound);
                Assert.Equal(-1, Scenes.PlayerObject.GetComponent<PlayerInputSource>().FindButton("NoSuchButton"));
                Assert.Single(logged, line => line.EndsWith("] Dash"));
                Assert.InRange(Mover.GetState().Position.z - z, 0.4f, 2f);
            }
            finally
            {
                Debug.s_Sink = System.Console.WriteLine;
            }
        }

        [Fact]
        public void ButtonBitsOutsideTheMaskReadAsUnset()
        {
            var command = new MoveCommand { PressedButtons = 0b10, HeldButtons = 0b10 };
            Assert.True(command.Held(1));
            Assert.False(command.Held(33));
            Assert.False(command.Pressed(-1));
            Assert.Equal(0u, MoveCommand.MaskOf(32));
            Assert.False(new InputSlot("x").Bound(32).IsBound);
            Assert.Equal(3, new InputSlot("x").Bound(3).Bit);
        }

        [Fact]
        public void G6_LockStopsTheCharacterAndUnlockRestoresOnlyWhatWasOn()
        {
            InputScript script = Courtyard("1-200 <Keyboard>/w");
            var character = Scenes.PlayerObject.GetComponent<Character>();
            var interpolator = Scenes.PlayerObject.GetComponent<MoveInterpolator>();
            var source = Scenes.PlayerObject.GetComponent<PlayerInputSource>();
            var extra = Scenes.PlayerObject.AddComponent<AnimatorDriver>();
            extra.enabled = false;
            character.AlsoDisableWhenLocked = new Behaviour[] { extra };
            int locked = 0, unlocked = 0;
            character.Locked += () => locked++;
            character.Unlocked += () => unlocked++;
            World.Frames(10, script);
            character.Lock();
            character.Lock();
            Assert.Equal(1, locked);
            Assert.False(source.enabled || interpolator.enabled || character.enabled);
            float z = Mover.GetState().Position.z;
            World.Frames(20, script);
            Assert.Equal(z, Mover.GetState().Position.z, 4);
            Assert.True(Object.FindAnyObjectByType<FirstPersonCameraRig>().IsControlLocked);
            character.Unlock();
            Assert.Equal(1, unlocked);
            Assert.True(source.enabled && interpolator.enabled && character.enabled);
            Assert.False(extra.enabled);
            World.Frames(20, script);
            Assert.True(Mover.GetState().Position.z > z + 0.5f);
        }

        [Fact]
        public void G7_AnimatorGetsSpeedGroundedAndJumpEdges()
        {
            InputScript script = Courtyard("1-60 <Keyboard>/w; 61 <Keyboard>/space");
            var animator = Scenes.PlayerObject.GetComponentInChildren<Animator>();
            World.Frames(60, script);
            Assert.True(animator.ReadFloat("Speed") > 2f);
            Assert.True(animator.ReadBool("IsGrounded"));
            Assert.False(animator.IsTriggerSet("Jumped"));
            World.Frames(10, script);
            Assert.True(animator.IsTriggerSet("Jumped"));
            Assert.True(animator.ReadFloat("VerticalSpeed") > 0f);
            Assert.False(animator.ReadBool("IsGrounded"));
            World.Frames(80, script);
            Assert.True(animator.IsTriggerSet("Landed"));
            Assert.True(animator.ReadBool("IsGrounded"));
        }
    }
}
