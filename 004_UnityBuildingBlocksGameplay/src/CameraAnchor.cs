/*
 * Defines the axis choices for aligning an anchor, and a camera contract for following an anchor
 * transform with timed blends on attach and release.
 */
using UnityEngine;

namespace Unity.BuildingBlocks.Gameplay
{
    /// <summary>
    /// Axis directions an anchor can be aligned to.
    /// </summary>
    public enum AnchorAxis
    {
        PositiveX,
        NegativeX,
        PositiveY,
        NegativeY,
        PositiveZ,
        NegativeZ,
    }

    /// <summary>
    /// A camera that can be handed over to follow an anchor transform.
    /// </summary>
    public interface ICameraAnchor
    {
        /// <summary>True while attached to an anchor.</summary>
        bool IsAnchored { get; }

        /// <summary>Attaches to a moving anchor's forward, corrected by <paramref name="correction"/>.</summary>
        void AttachTo(Transform anchor, Quaternion correction, bool copyFieldOfView, float blendSeconds);

        /// <summary>
        /// Counterpart to AttachTo, taking its own blend time in seconds.
        /// </summary>
        void Release(float blendSeconds);
    }
}
