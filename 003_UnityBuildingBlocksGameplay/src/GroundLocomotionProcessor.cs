/*
 * Advances a character's velocity by one tick. The vertical component is either pinned to zero on
 * the ground or gets gravity, which is stronger while falling and clamped at a terminal speed. The
 * horizontal component steps toward a target built from the commanded direction and a top speed.
 * That top speed stacks the sprint, crouch and direction multipliers; the direction one comes from
 * DirectionalSpeedMultiplier using the state's rotation. In the air, acceleration and deceleration
 * are scaled down by the air factors, and rotation is never written here.
 */
using System;
using UnityEngine;

namespace Unity.BuildingBlocks.Gameplay
{
    /// <summary>
    /// Gravity on the Y axis plus an accelerate/decelerate pass toward the commanded horizontal
    /// velocity. Reads <see cref="MoveState.IsGrounded"/> to decide whether gravity and air
    /// control apply.
    ///
    /// Rotation is deliberately not written here. Pair this processor with one that handles
    /// facing.
    /// </summary>
    [Serializable]
    public sealed class GroundLocomotionProcessor : MoveProcessor
    {
        internal const float k_DefaultGravity = -9.81f;
        internal const float k_DefaultFallGravityMultiplier = 1.0f;
        internal const float k_DefaultMaxFallSpeed = 55.0f;
        internal const float k_DefaultBackwardSpeedMultiplier = 1.0f;
        internal const float k_DefaultStrafeSpeedMultiplier = 1.0f;
        /// <summary>
        /// At the default 0.5, a 5 m/s walk becomes 2.5 m/s while crouching.
        /// </summary>
        internal const float k_DefaultCrouchSpeedMultiplier = 0.5f;
        internal const float k_DefaultAirDeceleration = 0.3f;

        internal const float k_DefaultMaxSpeed = 5.0f;
        internal const float k_DefaultSprintMultiplier = 1.6f;
        internal const float k_DefaultAcceleration = 50.0f;
        internal const float k_DefaultDeceleration = 60.0f;
        internal const float k_DefaultAirControl = 0.3f;

        [Header("Gravity")]
        [SerializeField]
        [Tooltip("Downward acceleration in m/s². Negative. Not read from Project Settings, because a project setting is not captured in a MoveState snapshot.")]
        float m_Gravity = k_DefaultGravity;

        /// <summary>
        /// Used only when vy is already below zero, so the rising half of a jump and the apex at vy
        /// = 0 both use plain Gravity.
        /// </summary>
        [SerializeField]
        [Min(0.0f)]
        [Tooltip("Extra gravity applied while falling, as a multiple of Gravity. 1 = symmetric arc. Above 1 gives the classic 'floaty up, snappy down' jump; this is the single biggest lever on how a jump reads.")]
        float m_FallGravityMultiplier = k_DefaultFallGravityMultiplier;

        /// <summary>
        /// Checked against vy after gravity is added, so the clamp never lets a single tick
        /// overshoot the cap; 0 skips the check entirely.
        /// </summary>
        [SerializeField]
        [Min(0.0f)]
        [Tooltip("Terminal velocity in m/s. Caps how fast a long fall gets. 0 = uncapped.")]
        float m_MaxFallSpeed = k_DefaultMaxFallSpeed;

        [Header("Speed")]
        [SerializeField]
        [Min(0.0f)]
        [Tooltip("Top ground speed in m/s when moving forward unsprinted.")]
        float m_MaxSpeed = k_DefaultMaxSpeed;

        [SerializeField]
        [Min(1.0f)]
        [Tooltip("Top speed multiplier while the Sprint input is held.")]
        float m_SprintMultiplier = k_DefaultSprintMultiplier;

        /// <summary>
        /// Together with the strafe multiplier, a value of 1 lets DirectionalSpeedMultiplier skip
        /// its rotation math.
        /// </summary>
        [SerializeField]
        [Range(0.0f, 1.0f)]
        [Tooltip("Top speed multiplier while moving backwards. 1 = no penalty.")]
        float m_BackwardSpeedMultiplier = k_DefaultBackwardSpeedMultiplier;

        [SerializeField]
        [Range(0.0f, 1.0f)]
        [Tooltip("Top speed multiplier while strafing sideways. Blended smoothly with the forward/backward multiplier, so a diagonal is not a sudden change of gear.")]
        float m_StrafeSpeedMultiplier = k_DefaultStrafeSpeedMultiplier;

        [SerializeField]
        [Range(0.0f, 1.0f)]
        [Tooltip("Top speed multiplier while the Crouch input is held. This is the only thing that reads MoveCommand.Crouch. The capsule does not resize.")]
        float m_CrouchSpeedMultiplier = k_DefaultCrouchSpeedMultiplier;

        [Header("Control")]
        [SerializeField]
        [Min(0.0f)]
        [Tooltip("How fast velocity climbs toward the commanded speed, in m/s². Far above anything physical on purpose: this is responsiveness, not realism.")]
        float m_Acceleration = k_DefaultAcceleration;

        [SerializeField]
        [Min(0.0f)]
        [Tooltip("How fast velocity bleeds off when there is no input, in m/s². Higher stops sharper.")]
        float m_Deceleration = k_DefaultDeceleration;

        [SerializeField]
        [Range(0.0f, 1.0f)]
        [Tooltip("Scales Acceleration while airborne. 0 = no steering in the air.")]
        float m_AirControl = k_DefaultAirControl;

        [SerializeField]
        [Range(0.0f, 1.0f)]
        [Tooltip("Scales Deceleration while airborne: how much the character coasts after releasing input mid-jump. Separate from Air Control so drifting and steering can be tuned apart.")]
        float m_AirDeceleration = k_DefaultAirDeceleration;

        /// <summary>Downward acceleration, m/s². Negative.</summary>
        public float Gravity => m_Gravity;

        /// <summary>Top horizontal speed in m/s, walking and unsprinted.</summary>
        public float MaxSpeed => m_MaxSpeed;

        /// <summary>Speed multiplier while sprint is commanded.</summary>
        public float SprintMultiplier => m_SprintMultiplier;

        /// <summary>Acceleration toward the target velocity, m/s².</summary>
        public float Acceleration => m_Acceleration;

        /// <summary>Deceleration back toward zero with no input, m/s².</summary>
        public float Deceleration => m_Deceleration;

        /// <summary>Fraction of acceleration available in the air.</summary>
        public float AirControl => m_AirControl;

        /// <summary>Fraction of deceleration (coast) applied in the air.</summary>
        public float AirDeceleration => m_AirDeceleration;

        /// <summary>Extra gravity multiplier while falling (vy &lt; 0) to shorten the jump arc.</summary>
        public float FallGravityMultiplier => m_FallGravityMultiplier;

        /// <summary>Terminal fall speed in m/s; 0 or less means uncapped.</summary>
        public float MaxFallSpeed => m_MaxFallSpeed;

        /// <summary>Speed multiplier while moving backwards.</summary>
        public float BackwardSpeedMultiplier => m_BackwardSpeedMultiplier;

        /// <summary>Speed multiplier while strafing sideways.</summary>
        public float StrafeSpeedMultiplier => m_StrafeSpeedMultiplier;

        /// <summary>Speed multiplier while Crouch is commanded.</summary>
        public float CrouchSpeedMultiplier => m_CrouchSpeedMultiplier;

        /// <inheritdoc />
        public override void UpdateVelocity(ref MoveState state, in MoveCommand command, float deltaTime)
        {
            // Works on a local copy and writes it back once at the end, so each step below sees
            // the velocity from the start of this tick.
            var velocity = state.Velocity;

            // Gravity never builds up while standing. A grounded state with positive vy, such as
            // right after a jump impulse, takes the gravity branch so the jump is not cancelled.
            if (state.IsGrounded && velocity.y <= 0.0f)
            {
                velocity.y = 0.0f;
            }
            else
            {
                // Example: vy = -2, multiplier 2, Gravity -9.81, dt 0.02 gives vy += -9.81 * 2 *
                // 0.02 = -0.3924, so vy becomes -2.3924.
                float gravityMultiplier = velocity.y < 0.0f ? m_FallGravityMultiplier : 1.0f;
                velocity.y += m_Gravity * gravityMultiplier * deltaTime;

                // Example: with the cap at 55, a vy of -56 is clamped to -55.
                if (m_MaxFallSpeed > 0.0f && velocity.y < -m_MaxFallSpeed)
                {
                    velocity.y = -m_MaxFallSpeed;
                }
            }

            // Only x and z of the command count; any vertical part of MoveDirection is dropped.
            var wish = new Vector3(command.MoveDirection.x, 0.0f, command.MoveDirection.z);
            float wishMagnitude = wish.magnitude;
            // Longer inputs are scaled to length 1, while shorter ones keep their length so a
            // half-pushed stick asks for half speed. For example, (1,0,1) of length 1.414 becomes
            // (0.707,0,0.707).
            if (wishMagnitude > 1.0f)
            {
                wish /= wishMagnitude;
            }

            // Multipliers stack: 5 m/s sprinting at 1.6 gives 8 m/s, and crouching as well halves
            // that to 4 m/s.
            float maxSpeed = m_MaxSpeed * (command.Sprint ? m_SprintMultiplier : 1.0f);
            if (command.Crouch)
            {
                maxSpeed *= m_CrouchSpeedMultiplier;
            }
            maxSpeed *= DirectionalSpeedMultiplier(wish, state.Rotation);

            var target = wish * maxSpeed;
            // False when the input is centred or when a multiplier drove maxSpeed to zero; either
            // way the deceleration rate then pulls velocity to zero.
            bool hasInput = target.sqrMagnitude > 0.0f;

            float accel = hasInput ? m_Acceleration : m_Deceleration;
            if (!state.IsGrounded)
            {
                // Example: airborne with input, 50 m/s² times 0.3 gives 15 m/s² of steering.
                accel *= hasInput ? m_AirControl : m_AirDeceleration;
            }

            var horizontal = new Vector3(velocity.x, 0.0f, velocity.z);
            // MoveTowards moves at most accel * dt and never overshoots. From 0 toward 5 m/s at 50
            // m/s² with dt 0.02, it moves 1 m/s per tick and reaches 5 m/s after five ticks.
            horizontal = Vector3.MoveTowards(horizontal, target, accel * deltaTime);

            // Horizontal comes from the steering step and vertical from the gravity step.
            state.Velocity = new Vector3(horizontal.x, velocity.y, horizontal.z);
        }

        // Backward and sideways movement are scaled by their multipliers, measured against the
        // character's facing.
        //
        // Strafing is blended in by how sideways it is, rather than switched on, so a diagonal
        // between "forward" and "across" is not a sudden change of gear.
        float DirectionalSpeedMultiplier(Vector3 wish, Quaternion rotation)
        {
            // With both multipliers at 1 there is nothing to scale, so the rotation math is
            // skipped.
            if (m_BackwardSpeedMultiplier >= 1.0f && m_StrafeSpeedMultiplier >= 1.0f)
            {
                return 1.0f;
            }

            float magnitude = wish.magnitude;
            // A zero wish would divide by zero below; with no input there is no direction to
            // penalise.
            if (magnitude <= 0.0f)
            {
                return 1.0f;
            }

            // Rotates the unit wish into the character's local frame, where +z is forward and x is
            // sideways.
            var local = Quaternion.Inverse(rotation) * (wish / magnitude);

            // Straight sideways (z = 0) counts as forward, so only a real backward component picks
            // up the backward penalty.
            float forwardFactor = local.z >= 0.0f ? 1.0f : m_BackwardSpeedMultiplier;
            float strafeFactor  = Mathf.Clamp01(Mathf.Abs(local.x));
            // Example with strafe 0.5: pure sideways (|x| = 1) gives 0.5. A forward 45° diagonal
            // (|x| ≈ 0.707) gives 1 - 0.5 * 0.707 ≈ 0.646.
            return Mathf.Lerp(forwardFactor, m_StrafeSpeedMultiplier, strafeFactor);
        }

        /// <summary>
        /// Not handled here. See the class remarks.
        /// </summary>
        public override void UpdateRotation(ref MoveState state, in MoveCommand command, float deltaTime)
        {
        }
    }
}
