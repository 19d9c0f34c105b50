/*
 * Carries one tick of player intent: a world-space move vector with the yaw it was built against,
 * three fixed flags, and two 32-bit button masks. Edge bits in PressedButtons mark only the tick a
 * button went down, and level bits in HeldButtons mark every tick it stays down. Buttons are read
 * either by slot or by raw bit position, and any position outside 0..31 reads as not set.
 */
using UnityEngine;

namespace Unity.BuildingBlocks.Gameplay
{
    /// <summary>
    /// Per-tick player intent.
    /// </summary>
    public struct MoveCommand
    {
        /// <summary>How many move buttons a command carries bits in.</summary>
        public const int ButtonCount = 32;

        /// <summary>World-space movement input.</summary>
        public Vector3 MoveDirection;

        /// <summary>World-space yaw the movement direction was computed relative to, degrees.</summary>
        public float Yaw;

        /// <summary>Jump requested.</summary>
        public bool Jump;

        /// <summary>Sprint requested.</summary>
        public bool Sprint;

        /// <summary>Crouch requested.</summary>
        public bool Crouch;

        /// <summary>
        /// Button press edges as bits, one per button position: set for the tick the
        /// button went down.
        /// </summary>
        public uint PressedButtons;

        /// <summary>
        /// Button levels as bits, one per button position: set for every tick the
        /// button is down.
        /// </summary>
        public uint HeldButtons;

        /// <summary>True for the tick the named slot's button went down.</summary>
        public bool Pressed(InputSlot slot)
            => slot.IsBound && (PressedButtons & (1u << slot.Bit)) != 0;

        /// <summary>True for every tick the named slot's button is down.</summary>
        public bool Held(InputSlot slot)
            => slot.IsBound && (HeldButtons & (1u << slot.Bit)) != 0;

        /// <summary>Bit-addressed form for name-resolved slots: a bit outside the mask's width is not held, not an error.</summary>
        internal bool Pressed(int bit) => IsValidButton(bit) && (PressedButtons & (1u << bit)) != 0;
        /// <summary>
        /// The range check must run before the shift. C# takes a uint shift count modulo 32, so
        /// without it bit 33 would test bit 1. For example, bit 3 tests mask value 8.
        /// </summary>
        internal bool Held(int bit) => IsValidButton(bit) && (HeldButtons & (1u << bit)) != 0;

        /// <summary>True when the bit fits the button mask.</summary>
        public static bool IsValidButton(int bit) => bit >= 0 && bit < ButtonCount;

        /// <summary>
        /// The mask bit for a button position, or 0 when the position lies outside the mask.
        /// </summary>
        public static uint MaskOf(int bit) => IsValidButton(bit) ? 1u << bit : 0u;
    }
}
