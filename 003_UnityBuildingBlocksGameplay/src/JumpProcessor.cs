/*
 * Overwrites vertical velocity with a fixed jump speed on any tick where the jump command is set
 * and CanJump allows it. Horizontal velocity and rotation are left alone. CanJump accepts a
 * grounded state, or one airborne no longer than the coyote window and not rising. Gravity is not
 * applied here, so this processor only sets the starting upward speed.
 */
using System;
using UnityEngine;

namespace Unity.BuildingBlocks.Gameplay
{
    /// <summary>
    /// Sets the jump impulse (vertical velocity) when the jump input is pressed, gated by
    /// grounded state and a coyote-time window.
    /// </summary>
    /// <remarks>
    /// Pairs with <see cref="GroundLocomotionProcessor"/>: that processor owns gravity; this one
    /// only sets the jump impulse. For full functionality use both on the same mover.
    /// </remarks>
    [Serializable]
    public sealed class JumpProcessor : MoveProcessor
    {
        internal const float k_DefaultJumpSpeed = 4.5f;
        internal const float k_DefaultCoyoteTime = 0.1f;

        [SerializeField]
        [Min(0.0f)]
        [Tooltip("Upward velocity applied on jump, in m/s. Apex height is this and gravity together: height = v² / 2g. At the defaults (4.5 m/s, -9.81 m/s²) that is about 1.03 m.")]
        float m_JumpSpeed = k_DefaultJumpSpeed;

        [SerializeField]
        [Min(0.0f)]
        [Tooltip("How long after walking off a ledge a jump is still accepted, in seconds. Forgives leaving a ledge; never forgives being airborne by your own doing: a rising character is refused regardless of this value.")]
        float m_CoyoteTime = k_DefaultCoyoteTime;

        /// <summary>Upward velocity applied on jump, in m/s.</summary>
        public float JumpSpeed => m_JumpSpeed;

        /// <summary>Window after leaving the ground during which a jump is still allowed, in seconds.</summary>
        public float CoyoteTime => m_CoyoteTime;

        /// <inheritdoc />
        public override void UpdateVelocity(ref MoveState state, in MoveCommand command, float deltaTime)
        {
            // When airborne, a rising character fails CanJump, so holding Jump cannot stack
            // impulses in mid-air.
            if (!command.Jump || !CanJump(in state))
            {
                return;
            }

            var velocity = state.Velocity;
            // Sets rather than adds: downward speed picked up during the coyote window is
            // replaced, so a late jump starts as fast as one from the ground.
            velocity.y = m_JumpSpeed;
            state.Velocity = velocity;
        }

        /// <summary>
        /// Example with the 0.1 s default: stepping off a ledge and pressing jump 0.08 s later with
        /// vy = -0.8 passes, while at 0.12 s it fails.
        /// </summary>
        bool CanJump(in MoveState state)
        {
            // Being grounded passes outright, whatever the vertical speed.
            if (state.IsGrounded)
            {
                return true;
            }

            // A jump already underway is never re-triggerable: a character with positive vertical
            // speed has, by definition, left the ground through its own action. Coyote time only
            // forgives walking off a ledge, never the player deliberately jumping again mid-air.
            return state.TimeSinceGrounded <= m_CoyoteTime && state.Velocity.y <= 0.0f;
        }

        /// <inheritdoc />
        public override void UpdateRotation(ref MoveState state, in MoveCommand command, float deltaTime)
        {
        }
    }
}
