/*
 * Maps each AnchorAxis choice to a unit vector and builds a rotation from a chosen forward axis
 * and up axis. Pairs that lie on the same line are refused.
 */
using UnityEngine;

namespace Unity.BuildingBlocks.Gameplay
{
    public static class AnchorAxes
    {
        /// <summary>The unit vector for an anchor axis.</summary>
        public static Vector3 ToVector(AnchorAxis axis)
        {
            switch (axis)
            {
                case AnchorAxis.PositiveX: return Vector3.right;
                case AnchorAxis.NegativeX: return Vector3.left;
                case AnchorAxis.PositiveY: return Vector3.up;
                case AnchorAxis.NegativeY: return Vector3.down;
                case AnchorAxis.NegativeZ: return Vector3.back;
                // PositiveZ and any unlisted value both fall through to forward.
                default: return Vector3.forward;
            }
        }

        /// <summary>
        /// The rotation that looks along <paramref name="forward"/> with <paramref name="up"/> as its up axis.
        /// False — and correction stays identity — if the axes are not perpendicular.
        /// </summary>
        public static bool TryCorrection(AnchorAxis forward, AnchorAxis up, out Quaternion correction)
        {
            Vector3 forwardVector = ToVector(forward);
            Vector3 upVector = ToVector(up);

            // The vectors are unit and axis-aligned, so the dot product is 0 for perpendicular
            // axes and ±1 for equal or opposite ones. For example, PositiveY with NegativeY gives
            // -1 and is rejected.
            if (Mathf.Abs(Vector3.Dot(forwardVector, upVector)) > 0.5f)
            {
                correction = Quaternion.identity;
                return false;
            }

            correction = Quaternion.LookRotation(forwardVector, upVector);
            return true;
        }
    }
}
