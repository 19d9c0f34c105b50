/*
 * Applies the command's yaw to the body rotation on each tick, either snapping to it or turning
 * toward it at a capped rate, and leaves velocity to other processors.
 */
using System;
using UnityEngine;

namespace Unity.BuildingBlocks.Gameplay
{
    /// <summary>
    /// Turns the whole body to face the command's yaw.
    /// </summary>
    /// <remarks>
    /// The body follows the commanded yaw at <see cref="TurnRate"/> degrees a second,
    /// or instantly when the rate is 0.
    /// </remarks>
    [Serializable]
    public sealed class YawRotationProcessor : MoveProcessor
    {
        internal const float k_DefaultTurnRate = 0f;

        [SerializeField, Min(0f)]
        [Tooltip("Degrees per second the character turns toward the commanded heading. 0 = instant, which is the default and what a first-person body wants: a body that lags the camera driving it reads as input latency. Raise above 0 for a third-person character that should visibly turn.")]
        float m_TurnRate = k_DefaultTurnRate;

        /// <summary>
        /// Degrees per second the heading is pursued at; 0 turns instantly.
        /// </summary>
        public float TurnRate => m_TurnRate;

        public override void UpdateVelocity(ref MoveState state, in MoveCommand command, float deltaTime)
        {
            // Deliberately empty: this processor only rotates.
        }

        public override void UpdateRotation(ref MoveState state, in MoveCommand command, float deltaTime)
        {
            // A rate of zero or less snaps, so the body matches the commanded heading on the same
            // tick; the inspector's Min(0) keeps the field from being set negative there.
            if (m_TurnRate <= 0f)
            {
                state.Rotation = Quaternion.Euler(0f, command.Yaw, 0f);
                return;
            }

            // Turns from the yaw it already has at a fixed rate, so the body does not
            // snap when the camera moves.
            var yaw = Mathf.MoveTowardsAngle(state.Rotation.eulerAngles.y, command.Yaw, m_TurnRate * deltaTime);
            // Example: at 180 degrees a second and a 0.02 s tick, the step is 3.6 degrees. From
            // 350 toward 10, MoveTowardsAngle takes the short way through 360, giving 353.6; pitch
            // and roll are dropped.
            state.Rotation = Quaternion.Euler(0f, yaw, 0f);
        }
    }
}
