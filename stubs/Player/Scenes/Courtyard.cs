// The Courtyard scene: the place every game was made in. A floor, a wall, a low step and the first-person player with
// a Dash custom button.
using System.Collections.Generic;
using Unity.BuildingBlocks.Gameplay;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Player
{
    public static partial class Scenes
    {
        /// <summary>The player object built by the last Courtyard.</summary>
        public static GameObject PlayerObject { get; private set; }

        public static void Courtyard()
        {
            Box("Floor", new Vector3(0f, -0.5f, 0f), new Vector3(40f, 1f, 40f));
            Box("Wall", new Vector3(0f, 1.5f, 6.5f), new Vector3(8f, 3f, 1f));
            Box("Step", new Vector3(0f, 0.1f, 2.5f), new Vector3(3f, 0.2f, 1f));

            var player = new GameObject("Player");
            player.tag = "Player";
            PlayerObject = player;
            player.AddComponent<CapsuleCollider>();
            player.AddComponent<Rigidbody>().isKinematic = true;
            player.AddComponent<KinematicMover>();
            var source = player.AddComponent<PlayerInputSource>();
            // A custom button row that the scene's own DashProcessor reads through its InputSlot.
            var dash = new InputAction("Dash", InputActionType.Button);
            dash.AddBinding("<Keyboard>/c");
            dash.AddBinding("<Gamepad>/rightShoulder");
            source.CustomButtons.Add(new CommandButton("Dash", dash));
            var visual = new GameObject("Visual");
            visual.transform.SetParent(player.transform, false);
            var controller = new RuntimeAnimatorController("Locomotion");
            controller.AddParameter("Speed", AnimatorControllerParameterType.Float);
            controller.AddParameter("VerticalSpeed", AnimatorControllerParameterType.Float);
            controller.AddParameter("IsGrounded", AnimatorControllerParameterType.Bool);
            controller.AddParameter("Jumped", AnimatorControllerParameterType.Trigger);
            controller.AddParameter("Landed", AnimatorControllerParameterType.Trigger);
            visual.AddComponent<Animator>().runtimeAnimatorController = controller;
            var interpolator = player.AddComponent<MoveInterpolator>();
            Set(interpolator, "m_VisualRoot", visual.transform);
            var character = player.AddComponent<Character>();
            Set(character, "m_Processors", new List<MoveProcessor>
            {
                new GroundLocomotionProcessor(),
                new JumpProcessor(),
                new YawRotationProcessor(),
                new DashProcessor(),
            });

            player.AddComponent<AnimatorDriver>();

            var rig = new GameObject("CameraRig");
            rig.transform.SetParent(player.transform, false);
            var pitch = new GameObject("Main Camera");
            pitch.tag = "MainCamera";
            pitch.transform.SetParent(rig.transform, false);
            pitch.AddComponent<Camera>();
            var rigComponent = rig.AddComponent<FirstPersonCameraRig>();
            Set(rigComponent, "m_PitchTransform", pitch.transform);
            Set(source, "m_YawSource", rig.transform);
            CourtyardInteraction();
            CourtyardSky();
            CourtyardComponents();
        }
    }
}
