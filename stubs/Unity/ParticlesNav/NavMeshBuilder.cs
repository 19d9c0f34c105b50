// Stand-in for UnityEngine.AI.NavMeshBuilder (Unity engine navigation): collects colliders or renderers as build
// sources, and "builds" a NavMeshData by giving it the requested bounds as its area; the async update is done by the
// start of the next frame.
using System.Collections.Generic;

namespace UnityEngine.AI
{
    public enum NavMeshCollectGeometry
    {
        PhysicsColliders = 1
    }

    public struct NavMeshBuildMarkup
    {
    }

    public struct NavMeshBuildSource
    {
        internal Bounds m_Bounds;
        internal Component m_Component;
        internal int m_Area;
    }

    public static class NavMeshBuilder
    {
        struct PendingBuild
        {
            public AsyncOperation Operation;
            public NavMeshData Data;
            public Bounds Bounds;
        }

        static readonly List<PendingBuild> s_Pending = new List<PendingBuild>();

        static NavMeshBuilder()
        {
            EngineLoop.BeforeFrame += CompletePending;
            EngineLoop.Reset += () => s_Pending.Clear();
        }

        public static void CollectSources(Bounds includedWorldBounds, int includedLayerMask, NavMeshCollectGeometry geometry,
            int defaultArea, List<NavMeshBuildMarkup> markups, List<NavMeshBuildSource> results)
        {
            results.Clear();
            if (geometry == NavMeshCollectGeometry.PhysicsColliders)
            {
                foreach (Collider collider in EngineLoop.FindComponents<Collider>(false))
                {
                    if (collider.enabled && !collider.isTrigger)
                    {
                        AddSource(collider, collider.bounds, includedWorldBounds, includedLayerMask, defaultArea, results);
                    }
                }
            }
            else
            {
                foreach (Renderer renderer in EngineLoop.FindComponents<Renderer>(false))
                {
                    if (renderer.enabled)
                    {
                        AddSource(renderer, renderer.bounds, includedWorldBounds, includedLayerMask, defaultArea, results);
                    }
                }
            }
        }

        public static AsyncOperation UpdateNavMeshDataAsync(NavMeshData data, NavMeshBuildSettings buildSettings,
            List<NavMeshBuildSource> sources, Bounds localBounds)
        {
            var operation = new AsyncOperation();
            s_Pending.Add(new PendingBuild { Operation = operation, Data = data, Bounds = localBounds });
            return operation;
        }

        static void AddSource(Component component, Bounds bounds, Bounds included, int layerMask, int area, List<NavMeshBuildSource> results)
        {
            if ((layerMask & (1 << component.gameObject.layer)) == 0 || !bounds.Intersects(included))
            {
                return;
            }
            results.Add(new NavMeshBuildSource { m_Bounds = bounds, m_Component = component, m_Area = area });
        }

        static void CompletePending()
        {
            if (s_Pending.Count == 0)
            {
                return;
            }
            PendingBuild[] due = s_Pending.ToArray();
            s_Pending.Clear();
            foreach (PendingBuild build in due)
            {
                if (build.Data != null)
                {
                    build.Data.m_HasArea = true;
                    build.Data.m_Area = build.Bounds;
                }
                build.Operation.Complete();
            }
        }
    }
}
