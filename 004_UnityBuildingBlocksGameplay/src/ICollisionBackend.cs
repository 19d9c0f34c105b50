using UnityEngine;

namespace Unity.BuildingBlocks.Gameplay
{
    /// <summary>
    /// Collision queries the mover runs against the world.
    /// </summary>
    internal interface ICollisionBackend
    {
        /// <summary>Casts the shape along a direction; true when something was hit within the distance.</summary>
        bool Sweep(in CapsuleShape shape, Vector3 direction, float distance, out RaycastHit hit);

        /// <summary>Fills <paramref name="results"/> with colliders overlapping the shape and returns how many.</summary>
        int Overlap(in CapsuleShape shape, Collider[] results);

        /// <summary>Computes the direction and distance that separate the shape from another collider.</summary>
        bool Depenetrate(in CapsuleShape shape, Quaternion rotation, Collider other, out Vector3 direction, out float distance);
    }
}
