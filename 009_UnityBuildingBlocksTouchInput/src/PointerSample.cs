/*
 * Carries one immutable pointer event, made of finger id, rebased position, phase and timestamp,
 * which TouchControl.Feed routes by its phase and owner id.
 */
using UnityEngine;

namespace Unity.BuildingBlocks.TouchInput
{
    /// <summary>
    /// The stage of a pointer's contact that a sample reports.
    /// </summary>
    public enum PointerPhase
    {
        Began,
        Moved,
        Ended,
        Canceled
    }

    /// <summary>
    /// One pointer event, handed to controls already rebased into the rig's own screen space.
    /// </summary>
    public readonly struct PointerSample
    {
        public readonly int PointerId;

        /// <summary>
        /// Position in pixels, measured from the rig's lower-left corner with Y up.
        /// </summary>
        public readonly Vector2 ScreenPosition;

        public readonly PointerPhase Phase;

        /// <summary>Seconds since startup; feeds hold duration.</summary>
        public readonly double Time;

        public PointerSample(int pointerId, Vector2 screenPosition, PointerPhase phase, double time)
        {
            PointerId = pointerId;
            ScreenPosition = screenPosition;
            Phase = phase;
            Time = time;
        }

        /// <summary>
        /// Debug text made of the id, phase, position and time in seconds, with at most three
        /// decimals.
        /// </summary>
        public override string ToString() => $"#{PointerId} {Phase} {ScreenPosition} @{Time:0.###}s";
    }
}
