/*
 * Answers collision queries for a capsule mover through Unity physics. Sweep finds the nearest
 * blocking hit along a move, Overlap lists the colliders the capsule touches now, and Depenetrate
 * measures the push needed to leave one of them. Every query uses the layer mask and trigger
 * setting fixed at construction, and the mover's own collider is dropped from the results. One hit
 * buffer is reused by every Sweep call.
 */
using UnityEngine;

namespace Unity.BuildingBlocks.Gameplay
{
    /// <summary>
    /// <see cref="ICollisionBackend"/> via <see cref="Physics.CapsuleCastNonAlloc"/> /
    /// <see cref="Physics.OverlapCapsuleNonAlloc"/> for geometry queries, plus a fresh
    /// <see cref="Physics.ComputePenetration"/> per <see cref="Depenetrate"/> (pushing out of a
    /// <i>current</i> overlap, which a sweep can't answer). The own collider is left out of all results.
    /// </summary>
    sealed class CapsuleSweepBackend : ICollisionBackend
    {
        public CapsuleSweepBackend(CapsuleCollider self, int layerMask, QueryTriggerInteraction triggerInteraction = QueryTriggerInteraction.Ignore, int sweepBufferCapacity = DefaultSweepBufferCapacity)
        {
            m_Self = self;
            m_LayerMask = layerMask;
            m_TriggerInteraction = triggerInteraction;
            // The buffer is clamped to at least one slot. CapsuleCastNonAlloc reports no more hits
            // than the buffer holds.
            m_SweepBuffer = new RaycastHit[Mathf.Max(1, sweepBufferCapacity)];
        }

        /// <summary>
        /// Casts the capsule (<see cref="Physics.CapsuleCastNonAlloc"/> against the whole scene)
        /// and reports the closest hit that is not our own collider and lies at a positive distance.
        /// </summary>
        public bool Sweep(in CapsuleShape shape, Vector3 direction, float distance, out RaycastHit hit)
        {
            hit = default;
            // A zero or negative distance, or a zero direction, reports no hit without querying
            // physics.
            if (distance <= 0f || direction.sqrMagnitude <= 0f)
                return false;

            int numHits = Physics.CapsuleCastNonAlloc(shape.Bottom, shape.Top, shape.Radius, direction, m_SweepBuffer, distance, m_LayerMask, m_TriggerInteraction);

            // Skip our own collider and zero-distance hits; keep the closest other hit.
            bool found = false;
            float best = float.PositiveInfinity;
            for (int index = 0; index < numHits; ++index)
            {
                RaycastHit candidateHit = m_SweepBuffer[index];
                // Hits at distance zero are colliders already overlapping at the start, not
                // obstacles along the move, so they are skipped. The >= best test keeps the first
                // of several equally close hits.
                if (candidateHit.collider == m_Self || candidateHit.distance <= 0f || candidateHit.distance >= best)
                    continue;
                best = candidateHit.distance;
                hit = candidateHit;
                found = true;
            }

            return found;
        }

        /// <summary>
        /// <see cref="Physics.OverlapCapsuleNonAlloc"/> against the whole scene, with exact
        /// self-exclusion.
        /// </summary>
        public int Overlap(in CapsuleShape shape, Collider[] results)
        {
            // A null or empty array returns 0 before physics is queried.
            if (results == null || results.Length == 0)
                return 0;

            int total = Physics.OverlapCapsuleNonAlloc(shape.Bottom, shape.Top, shape.Radius, results, m_LayerMask, m_TriggerInteraction);
            // With no own collider there is nothing to filter out, so the raw count is returned
            // unchanged.
            if (m_Self == null)
                return total;

            // Compact out the self-collider, leaving a contiguous front filled, nulling out
            // the tail so a stale tail entry can't read as an extra entry.
            int kept = 0;
            for (int index = 0; index < total; ++index)
            {
                if (results[index] == m_Self)
                    continue;
                results[kept++] = results[index];
            }

            for (int index = kept; index < total; ++index)
                results[index] = null;

            return kept;
        }

        /// <summary>
        /// <see cref="Physics.ComputePenetration"/> per call: pushes us out of a <i>current</i>
        /// overlap, which is a different question than <see cref="Sweep"/>'s "where would we
        /// first hit if we moved along a direction?".
        /// <para>
        /// Our collider is placed so its centre sits at the middle of <paramref name="shape"/>, turned by
        /// <paramref name="rotation"/>; <paramref name="direction"/> and <paramref name="distance"/> are
        /// the push-out needed to separate it from <paramref name="other"/>.
        /// </para>
        /// </summary>
        public bool Depenetrate(in CapsuleShape shape, Quaternion rotation, Collider other, out Vector3 direction, out float distance)
        {
            direction = Vector3.zero;
            distance = 0f;

            // This needs our own collider and a different other collider. Otherwise it returns
            // false and both outputs stay zero.
            if (m_Self == null || other == null || other == m_Self)
                return false;

            Vector3 capsuleCenter = (shape.Bottom + shape.Top) * 0.5f;
            // The collider's local centre offset is scaled to world size and rotated by rotation
            // on the next line. Subtracting it from the capsule middle gives the position that
            // puts the collider centre there: centre (0,1,0), scale 1, identity rotation and
            // middle (5,1,0) give (5,0,0).
            Vector3 colliderCenter = Vector3.Scale(m_Self.center, m_Self.transform.lossyScale);
            Vector3 centerAdjustment = capsuleCenter - rotation * colliderCenter;

            // The other collider is tested at its current transform pose. It returns false when
            // the two do not overlap.
            return Physics.ComputePenetration(m_Self, centerAdjustment, rotation, other, other.transform.position, other.transform.rotation, out direction, out distance);
        }

        bool ICollisionBackend.Sweep(in CapsuleShape shape, Vector3 direction, float distance, out RaycastHit hit) => Sweep(shape, direction, distance, out hit);

        int ICollisionBackend.Overlap(in CapsuleShape shape, Collider[] results) => Overlap(shape, results);

        bool ICollisionBackend.Depenetrate(in CapsuleShape shape, Quaternion rotation, Collider other, out Vector3 direction, out float distance) => Depenetrate(shape, rotation, other, out direction, out distance);

        /// <summary>
        /// This is the hit-buffer size used when the caller passes none.
        /// </summary>
        internal const int DefaultSweepBufferCapacity = 16;

        readonly CapsuleCollider m_Self;
        readonly int m_LayerMask;
        readonly QueryTriggerInteraction m_TriggerInteraction;
        readonly RaycastHit[] m_SweepBuffer;
    }
}
