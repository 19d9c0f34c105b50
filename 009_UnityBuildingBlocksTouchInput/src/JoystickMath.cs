/*
 * Maps a finger offset into a joystick value, and drags a floating centre along behind the finger,
 * as two stateless functions over screen-pixel vectors. TouchJoystick runs AdvanceLeash first on
 * each move in the leashed mode and then Normalize, so the value is measured from the origin after
 * it has moved.
 */
using UnityEngine;

namespace Unity.BuildingBlocks.TouchInput
{
    /// <summary>
    /// Pure maths behind <see cref="TouchJoystick"/>, kept separate so the dead zone, saturation and floating-origin leash can be
    /// tested without a device.
    /// </summary>
    public static class JoystickMath
    {
        /// <summary>
        /// Converts a finger offset in pixels into a value in the unit disc: the length after the dead zone
        /// ramps to one at saturation and clamps there, so a finger past the edge neither overshoots nor snaps to an axis.
        /// </summary>
        public static Vector2 Normalize(Vector2 delta, float radius, float deadZone, float saturation)
        {
            // A zero or negative radius would divide by zero or flip the sign, so it reads as no
            // deflection.
            if (radius <= 0f)
                return Vector2.zero;
            float length = delta.magnitude;
            if (length <= 0f)
                return Vector2.zero;
            float reach = length / radius; // past 1 once the finger has left the base
            if (reach <= deadZone)
                return Vector2.zero;
            // Worked example with radius 100, dead zone 0.15 and saturation 0.9: a 60-pixel offset
            // gives reach 0.6 and length (0.6 - 0.15) / 0.75 = 0.6. An offset of 10 stays zero and
            // 200 clamps to 1. When saturation is not above the dead zone, any reach past it reads
            // full.
            float magnitude = saturation <= deadZone ? 1f : Mathf.Clamp01((reach - deadZone) / (saturation - deadZone));
            // Scaling by magnitude / length keeps the finger's direction and sets only the length.
            return Vector2.ClampMagnitude(delta * (magnitude / length), 1f);
        }

        /// <summary>
        /// Keeps a floating base under the finger by walking its origin along the drag only once the finger passes the radius,
        /// leaving the origin exactly one radius behind the finger. Returns true when the origin moved.
        /// </summary>
        public static bool AdvanceLeash(ref Vector2 origin, Vector2 finger, float radius)
        {
            Vector2 delta = finger - origin;
            float length = delta.magnitude;
            if (radius < 0f)
                radius = 0f;
            if (length <= radius)
                return false;
            if (length <= 0f)
                return false;

            // Example: origin (0,0), finger (150,0) and radius 100 move the origin to (50,0),
            // exactly 100 pixels behind.
            origin = finger - delta * (radius / length);
            return true;
        }
    }
}
