// The Courtyard's own move processor, the library caller's part: it reads the player's custom button row "Dash" (C or the
// gamepad's right shoulder) through its InputSlot. A press logs "Dash" and, while the button is held, the body runs at the
// dash speed along its heading.
using System;
using Unity.BuildingBlocks.Gameplay;
using UnityEngine;

namespace Player
{
    [Serializable]
    public sealed class DashProcessor : MoveProcessor
    {
        [SerializeField, Tooltip("The custom button that dashes.")]
        InputSlot m_Dash = "Dash";

        [SerializeField, Min(0f), Tooltip("Ground speed while the button is held, in m/s.")]
        float m_Speed = 9f;

        /// <summary>The slot, bound to the row's bit once the character takes its commands.</summary>
        public InputSlot Slot => m_Dash;

        public override void UpdateVelocity(ref MoveState state, in MoveCommand command, float deltaTime)
        {
            if (command.Pressed(m_Dash))
            {
                Debug.Log("Dash");
            }
            if (command.Held(m_Dash))
            {
                Vector3 run = state.Rotation * Vector3.forward * m_Speed;
                state.Velocity = new Vector3(run.x, state.Velocity.y, run.z);
            }
        }
    }
}
