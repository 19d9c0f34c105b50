// Stand-in for Unity's physics scene (Unity engine physics): the live colliders and bodies, the plain simulation step and the trigger enter/exit messages.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    internal static class PhysicsWorld
    {
        const int k_ContactPasses = 2;

        internal static Vector3 s_Gravity = new Vector3(0f, -9.81f, 0f);
        internal static bool s_QueriesHitTriggers = true;

        static readonly List<Collider> s_Colliders = new List<Collider>();
        static readonly HashSet<Collider> s_ColliderSet = new HashSet<Collider>(ReferenceEqualityComparer.Instance);
        static readonly List<Rigidbody> s_Bodies = new List<Rigidbody>();
        static readonly HashSet<Rigidbody> s_BodySet = new HashSet<Rigidbody>(ReferenceEqualityComparer.Instance);
        static HashSet<ColliderPair> s_TriggerPairs = new HashSet<ColliderPair>();
        static readonly List<ColliderPair> s_TriggerOrder = new List<ColliderPair>();
        static bool s_Hooked;

        /// <summary>Two colliders touching, compared by identity whatever their order.</summary>
        internal readonly struct ColliderPair : IEquatable<ColliderPair>
        {
            public readonly Collider First;
            public readonly Collider Second;

            public ColliderPair(Collider a, Collider b)
            {
                if (a.GetInstanceID() <= b.GetInstanceID())
                {
                    First = a;
                    Second = b;
                }
                else
                {
                    First = b;
                    Second = a;
                }
            }

            public bool Equals(ColliderPair other) => ReferenceEquals(First, other.First) && ReferenceEquals(Second, other.Second);

            public override bool Equals(object obj) => obj is ColliderPair other && Equals(other);

            public override int GetHashCode() => RuntimeHelpers.GetHashCode(First) * 31 + RuntimeHelpers.GetHashCode(Second);
        }

        /// <summary>A collider taking part in this step, with its body and world shape.</summary>
        struct LiveCollider
        {
            public Collider Collider;
            public Rigidbody Body;
            public PhysicsShape Shape;
        }

        static void EnsureHooked()
        {
            if (s_Hooked)
            {
                return;
            }
            s_Hooked = true;
            EngineLoop.PhysicsStep += Step;
            EngineLoop.Reset += Clear;
        }

        internal static void Register(Collider c)
        {
            EnsureHooked();
            if (s_ColliderSet.Add(c))
            {
                s_Colliders.Add(c);
            }
        }

        internal static void Unregister(Collider c)
        {
            if (s_ColliderSet.Remove(c))
            {
                s_Colliders.Remove(c);
            }
        }

        internal static void Register(Rigidbody body)
        {
            EnsureHooked();
            if (s_BodySet.Add(body))
            {
                s_Bodies.Add(body);
            }
        }

        internal static void Unregister(Rigidbody body)
        {
            if (s_BodySet.Remove(body))
            {
                s_Bodies.Remove(body);
            }
        }

        /// <summary>Every registered collider (some may be off or inactive; queries check).</summary>
        internal static List<Collider> Colliders => s_Colliders;

        static void Clear()
        {
            s_Colliders.Clear();
            s_ColliderSet.Clear();
            s_Bodies.Clear();
            s_BodySet.Clear();
            s_TriggerPairs.Clear();
            s_TriggerOrder.Clear();
            s_Gravity = new Vector3(0f, -9.81f, 0f);
            s_QueriesHitTriggers = true;
        }

        // ------------------------------------------------------------------ the step

        internal static void Step(float dt)
        {
            var moved = new List<Rigidbody>();
            foreach (Rigidbody body in s_Bodies.ToArray())
            {
                if (body.IsSimulated)
                {
                    body.Integrate(dt);
                    moved.Add(body);
                }
            }

            List<LiveCollider> live = CollectLive();
            if (moved.Count > 0)
            {
                ResolveContacts(moved, live);
            }
            UpdateTriggers(live);
        }

        static List<LiveCollider> CollectLive()
        {
            var live = new List<LiveCollider>(s_Colliders.Count);
            foreach (Collider c in s_Colliders)
            {
                if (!c.IsLive || !c.TryGetShape(out PhysicsShape shape))
                {
                    continue;
                }
                live.Add(new LiveCollider { Collider = c, Body = c.AttachedBody, Shape = shape });
            }
            return live;
        }

        /// <summary>A plain stop: a moving body's solid colliders are pushed out of other solid colliders and lose the speed into them.</summary>
        static void ResolveContacts(List<Rigidbody> moved, List<LiveCollider> live)
        {
            foreach (Rigidbody body in moved)
            {
                for (int pass = 0; pass < k_ContactPasses; pass++)
                {
                    bool pushed = false;
                    for (int i = 0; i < live.Count; i++)
                    {
                        LiveCollider own = live[i];
                        if (!ReferenceEquals(own.Body, body) || own.Collider.isTrigger)
                        {
                            continue;
                        }
                        for (int j = 0; j < live.Count; j++)
                        {
                            LiveCollider other = live[j];
                            if (ReferenceEquals(other.Body, body) || other.Collider.isTrigger)
                            {
                                continue;
                            }
                            if (!PhysicsGeometry.Penetration(live[i].Shape, other.Shape, out PhysicsVec dir, out double depth))
                            {
                                continue;
                            }
                            PhysicsVec push = dir * depth;
                            Vector3 delta = push.ToVector3();
                            if (body.transform != null)
                            {
                                body.transform.position += delta;
                            }
                            for (int k = 0; k < live.Count; k++)
                            {
                                if (ReferenceEquals(live[k].Body, body))
                                {
                                    LiveCollider moving = live[k];
                                    moving.Shape = moving.Shape.Translated(push);
                                    live[k] = moving;
                                }
                            }
                            Vector3 normal = dir.ToVector3();
                            float into = Vector3.Dot(body.m_Velocity, normal);
                            if (into < 0f)
                            {
                                body.m_Velocity -= normal * into;
                            }
                            pushed = true;
                        }
                    }
                    if (!pushed)
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>Trigger pairs: a trigger overlapping another collider, with a Rigidbody on either side.</summary>
        static void UpdateTriggers(List<LiveCollider> live)
        {
            var current = new HashSet<ColliderPair>();
            var order = new List<ColliderPair>();
            var withBody = new List<int>();
            for (int i = 0; i < live.Count; i++)
            {
                if (live[i].Body != null)
                {
                    withBody.Add(i);
                }
            }

            for (int i = 0; i < live.Count; i++)
            {
                LiveCollider trigger = live[i];
                if (!trigger.Collider.isTrigger)
                {
                    continue;
                }
                if (trigger.Body != null)
                {
                    for (int j = 0; j < live.Count; j++)
                    {
                        TryPair(trigger, live[j], j == i, current, order);
                    }
                }
                else
                {
                    foreach (int j in withBody)
                    {
                        TryPair(trigger, live[j], j == i, current, order);
                    }
                }
            }

            var exits = new List<ColliderPair>();
            foreach (ColliderPair pair in s_TriggerOrder)
            {
                if (!current.Contains(pair))
                {
                    exits.Add(pair);
                }
            }
            var enters = new List<ColliderPair>();
            foreach (ColliderPair pair in order)
            {
                if (!s_TriggerPairs.Contains(pair))
                {
                    enters.Add(pair);
                }
            }
            s_TriggerPairs = current;
            s_TriggerOrder.Clear();
            s_TriggerOrder.AddRange(order);

            foreach (ColliderPair pair in exits)
            {
                Send(pair.First, "OnTriggerExit", pair.Second);
                Send(pair.Second, "OnTriggerExit", pair.First);
            }
            foreach (ColliderPair pair in enters)
            {
                // A callback may have switched either side off already.
                if (!pair.First.IsLive || !pair.Second.IsLive)
                {
                    continue;
                }
                Send(pair.First, "OnTriggerEnter", pair.Second);
                Send(pair.Second, "OnTriggerEnter", pair.First);
            }
        }

        static void TryPair(in LiveCollider trigger, in LiveCollider other, bool same, HashSet<ColliderPair> current, List<ColliderPair> order)
        {
            if (same || ReferenceEquals(trigger.Collider, other.Collider))
            {
                return;
            }
            if (trigger.Body == null && other.Body == null)
            {
                return;
            }
            if (trigger.Body != null && ReferenceEquals(trigger.Body, other.Body))
            {
                return;
            }
            var pair = new ColliderPair(trigger.Collider, other.Collider);
            if (current.Contains(pair))
            {
                return;
            }
            if (!PhysicsGeometry.Overlaps(trigger.Shape, other.Shape))
            {
                return;
            }
            current.Add(pair);
            order.Add(pair);
        }

        /// <summary>The message to the collider's object, and to its Rigidbody's object when that is another one.</summary>
        static void Send(Collider self, string message, Collider other)
        {
            if (self is null || self.m_Destroyed || self.m_GameObject == null || self.m_GameObject.m_Destroyed || !self.m_GameObject.activeInHierarchy)
            {
                return;
            }
            EngineLoop.SendMessageTo(self, message, other);
            Rigidbody body = self.m_Destroyed ? null : self.AttachedBody;
            if (body != null && !ReferenceEquals(body.gameObject, self.gameObject))
            {
                EngineLoop.SendMessageTo(body, message, other);
            }
        }
    }
}
