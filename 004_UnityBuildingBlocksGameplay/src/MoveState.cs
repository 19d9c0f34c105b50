/*
 * Holds everything the mover carries from one tick to the next as a plain value struct, so a copy
 * can be stored and later handed back through ApplyState. MovementMode is a byte code: 0 means
 * grounded, 1 means airborne, and values from 64 up are left for game-defined modes. Default
 * starts airborne with an upward ground normal, so the first ground probe decides whether the
 * character is grounded.
 */
using UnityEngine;

namespace Unity.BuildingBlocks.Gameplay
{
    /// <summary>
    /// The kinematic character's mutable, rollback-safe state.
    /// </summary>
    public struct MoveState
    {
        /// <summary>
        /// MovementMode discriminant values. Byte rather than enum so game code can take
        /// values 64–255 without forking this schema.
        /// </summary>
        public const byte ModeGrounded = 0;
        /// <summary>
        /// A failed ground probe writes this value, and Default starts with it. Values 2 through 63
        /// have no name here.
        /// </summary>
        public const byte ModeAirborne = 1;

        /// <summary>First MovementMode value reserved for game-defined states.</summary>
        public const byte ModeCustomStart = 64;

        /// <summary>World position of the character.</summary>
        public Vector3 Position;

        /// <summary>World rotation.</summary>
        public Quaternion Rotation;

        /// <summary>World-space linear velocity in meters per second.</summary>
        public Vector3 Velocity;

        /// <summary>True when the last resolution probe found standable ground.</summary>
        public bool IsGrounded;

        /// <summary>Surface normal of the standing ground, or up when airborne.</summary>
        public Vector3 GroundNormal;

        /// <summary>
        /// Discrete movement state such as Grounded or Airborne, or a game-defined value
        /// from ModeCustomStart up.
        /// </summary>
        public byte MovementMode;

        /// <summary>Seconds since the character was last grounded; 0 while grounded.</summary>
        public float TimeSinceGrounded;

        /// <summary>A fresh state at the world origin with identity rotation, an upward
        /// ground normal, and airborne mode.</summary>
        public static readonly MoveState Default = new MoveState
        {
            Position = Vector3.zero,
            Rotation = Quaternion.identity,
            Velocity = Vector3.zero,
            IsGrounded = false,
            GroundNormal = Vector3.up,
            MovementMode = ModeAirborne,
            TimeSinceGrounded = 0f
        };
    }
}
