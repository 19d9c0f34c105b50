// Stand-in for UnityEngine.Physics (Unity engine physics): real, plainly geometric raycasts, sphere and capsule casts, overlaps and penetration against the live colliders.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);

        const int k_AllLayers = ~0;

        static readonly List<RaycastHit> s_Hits = new List<RaycastHit>();
        static readonly List<Collider> s_Overlaps = new List<Collider>();

        // ------------------------------------------------------------------ raycasts

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            PhysicsShape ray = PhysicsShape.Rounded(PhysicsVec.From(origin), PhysicsVec.From(origin), 0.0);
            Cast(ray, direction, maxDistance, layerMask, queryTriggerInteraction, true);
            return Closest(out hitInfo);
        }

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        }

        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            PhysicsShape point = PhysicsShape.Rounded(PhysicsVec.From(ray.origin), PhysicsVec.From(ray.origin), 0.0);
            Cast(point, ray.direction, maxDistance, layerMask, queryTriggerInteraction, true);
            return CopyHits(results);
        }

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Vector3 delta = end - start;
            float length = delta.magnitude;
            if (length <= 0f)
            {
                hitInfo = default;
                return false;
            }
            return Raycast(start, delta / length, out hitInfo, length, layerMask, queryTriggerInteraction);
        }

        // ------------------------------------------------------------------ sphere and capsule casts

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            // As in Unity, the single cast does not see colliders the sphere starts in (the NonAlloc form reports them at distance 0).
            PhysicsShape sphere = PhysicsShape.Rounded(PhysicsVec.From(origin), PhysicsVec.From(origin), radius);
            Cast(sphere, direction, maxDistance, layerMask, queryTriggerInteraction, false, true);
            return Closest(out hitInfo);
        }

        public static int SphereCastNonAlloc(Ray ray, float radius, RaycastHit[] results, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            PhysicsShape sphere = PhysicsShape.Rounded(PhysicsVec.From(ray.origin), PhysicsVec.From(ray.origin), radius);
            Cast(sphere, ray.direction, maxDistance, layerMask, queryTriggerInteraction, false);
            return CopyHits(results);
        }

        public static int CapsuleCastNonAlloc(Vector3 point1, Vector3 point2, float radius, Vector3 direction, RaycastHit[] results,
            float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            PhysicsShape capsule = PhysicsShape.Rounded(PhysicsVec.From(point1), PhysicsVec.From(point2), radius);
            Cast(capsule, direction, maxDistance, layerMask, queryTriggerInteraction, false);
            return CopyHits(results);
        }

        // ------------------------------------------------------------------ overlaps

        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = k_AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Overlap(PhysicsShape.Rounded(PhysicsVec.From(point0), PhysicsVec.From(point1), radius), layerMask, queryTriggerInteraction);
            return s_Overlaps.ToArray();
        }

        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask = k_AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            if (results == null)
            {
                return 0;
            }
            Overlap(PhysicsShape.Rounded(PhysicsVec.From(point0), PhysicsVec.From(point1), radius), layerMask, queryTriggerInteraction);
            int count = Math.Min(results.Length, s_Overlaps.Count);
            for (int i = 0; i < count; i++)
            {
                results[i] = s_Overlaps[i];
            }
            return count;
        }

        // ------------------------------------------------------------------ penetration

        /// <summary>
        /// The shortest move of colliderA, placed at positionA/rotationA, out of colliderB placed at
        /// positionB/rotationB: a unit direction and a distance. False when they do not overlap.
        /// </summary>
        public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA, Collider colliderB, Vector3 positionB,
            Quaternion rotationB, out Vector3 direction, out float distance)
        {
            direction = Vector3.zero;
            distance = 0f;
            if (colliderA == null || colliderB == null)
            {
                return false;
            }
            if (!colliderA.TryGetShape(positionA, rotationA, out PhysicsShape a) || !colliderB.TryGetShape(positionB, rotationB, out PhysicsShape b))
            {
                return false;
            }
            if (!PhysicsGeometry.Penetration(a, b, out PhysicsVec dir, out double depth))
            {
                return false;
            }
            direction = dir.ToVector3();
            distance = (float)depth;
            return true;
        }

        // ------------------------------------------------------------------ shared

        /// <summary>Whether a query with this layer mask and trigger setting sees the collider.</summary>
        internal static bool Sees(Collider c, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            if (!c.IsLive)
            {
                return false;
            }
            if (((1 << c.m_GameObject.layer) & layerMask) == 0)
            {
                return false;
            }
            if (c.isTrigger)
            {
                if (queryTriggerInteraction == QueryTriggerInteraction.Ignore)
                {
                    return false;
                }
                if (queryTriggerInteraction == QueryTriggerInteraction.UseGlobal && !PhysicsWorld.s_QueriesHitTriggers)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Sweeps the shape against every collider the query sees; fills s_Hits (one hit per collider, nearest first).
        /// A shape that starts overlapping a collider hits it at distance 0, point zero, normal against the direction.
        /// </summary>
        static void Cast(in PhysicsShape mover, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction, bool isRay,
            bool skipStartedInside = false)
        {
            s_Hits.Clear();
            PhysicsVec dir = PhysicsVec.From(direction);
            double length = dir.Length;
            if (length < 1e-12 || float.IsNaN(maxDistance) || maxDistance < 0f)
            {
                return;
            }
            dir = dir / length;
            double moverReach = (mover.B - mover.A).Length * 0.5 + mover.Radius;
            foreach (Collider c in PhysicsWorld.Colliders)
            {
                if (!Sees(c, layerMask, queryTriggerInteraction) || !c.TryGetShape(out PhysicsShape target))
                {
                    continue;
                }
                double reach = maxDistance;
                if (double.IsInfinity(reach))
                {
                    // Nothing past the far side of the target's bounds can be hit.
                    reach = (target.Center - mover.Center).Length + (target.Max - target.Min).Length + moverReach + 1.0;
                }
                if (!PhysicsGeometry.Sweep(mover, dir, reach, target, isRay, out PhysicsSweepHit sweep) || (skipStartedInside && sweep.StartedInside))
                {
                    continue;
                }
                s_Hits.Add(new RaycastHit
                {
                    m_Point = sweep.Point.ToVector3(),
                    m_Normal = sweep.Normal.ToVector3(),
                    m_Distance = (float)sweep.Distance,
                    m_Collider = c,
                });
            }
            if (s_Hits.Count > 1)
            {
                // Stable: equal distances keep the colliders' order.
                RaycastHit[] sorted = s_Hits.ToArray();
                int[] keys = new int[sorted.Length];
                for (int i = 0; i < keys.Length; i++)
                {
                    keys[i] = i;
                }
                Array.Sort(keys, (x, y) =>
                {
                    int byDistance = sorted[x].m_Distance.CompareTo(sorted[y].m_Distance);
                    return byDistance != 0 ? byDistance : x.CompareTo(y);
                });
                s_Hits.Clear();
                foreach (int k in keys)
                {
                    s_Hits.Add(sorted[k]);
                }
            }
        }

        static bool Closest(out RaycastHit hitInfo)
        {
            if (s_Hits.Count == 0)
            {
                hitInfo = default;
                return false;
            }
            hitInfo = s_Hits[0];
            return true;
        }

        static int CopyHits(RaycastHit[] results)
        {
            if (results == null)
            {
                return 0;
            }
            int count = Math.Min(results.Length, s_Hits.Count);
            for (int i = 0; i < count; i++)
            {
                results[i] = s_Hits[i];
            }
            return count;
        }

        static void Overlap(in PhysicsShape shape, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            s_Overlaps.Clear();
            foreach (Collider c in PhysicsWorld.Colliders)
            {
                if (!Sees(c, layerMask, queryTriggerInteraction) || !c.TryGetShape(out PhysicsShape other))
                {
                    continue;
                }
                if (PhysicsGeometry.Overlaps(shape, other))
                {
                    s_Overlaps.Add(c);
                }
            }
        }
    }
}
