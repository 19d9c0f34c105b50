/*
 * Holds an immutable capsule as two end-sphere centres and a radius. It is built either directly
 * or by Upright from a feet position, an up axis and a height. Translated shifts both centres by
 * the same offset, so a swept result can move the shape without changing its size or orientation.
 */
using UnityEngine;

namespace Unity.BuildingBlocks.Gameplay
{
    /// <summary>
    /// The mover's collision volume as a capsule: <see cref="Bottom"/>/<see cref="Top"/> are the centres
    /// of the two end spheres, <see cref="Radius"/> is their radius.
    /// </summary>
    readonly struct CapsuleShape
    {
        /// <summary>
        /// Centre of the lower (-capsule.Up) sphere — i.e. also the start of the swept capsule.
        /// </summary>
        public readonly Vector3 Bottom;

        /// <summary>
        /// Centre of the upper (+capsule.Up) sphere, i.e. also the end of the swept capsule.
        /// </summary>
        public readonly Vector3 Top;

        public readonly float Radius;

        public CapsuleShape(Vector3 bottom, Vector3 top, float radius)
        {
            Bottom = bottom;
            Top = top;
            Radius = radius;
        }

        /// <summary>
        /// Capsule aligned to <c>up</c>, sitting on <c>feet</c>.
        /// </summary>
        public static CapsuleShape Upright(Vector3 feet, Vector3 up, float height, float radius)
        {
            // This is the distance from the middle to each sphere centre. It is clamped at zero,
            // so a height below twice the radius collapses the capsule to a sphere: height 2 with
            // radius 0.5 gives 0.5, and height 0.8 with radius 0.5 gives 0.
            float halfCapsuleHeight = Mathf.Max(0f, height * 0.5f - radius);
            Vector3 center = feet + up * (height * 0.5f);
            return new CapsuleShape(center - up * halfCapsuleHeight, center + up * halfCapsuleHeight, radius);
        }

        /// <summary>
        /// This capsule moved along <paramref name="offset"/> (e.g. by a sweep's resolved hit
        /// displacement), keeping size and orientation.
        /// </summary>
        public CapsuleShape Translated(Vector3 offset) => new CapsuleShape(Bottom + offset, Top + offset, Radius);
    }
}
