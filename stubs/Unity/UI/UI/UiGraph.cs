// Stand-in helper for Unity UI (no Unity type of its own): which canvas draws an element, the CanvasGroup chain
// above it (alpha, interactable, blocksRaycasts) and hierarchy order (depth-first, later siblings on top).
using System.Collections.Generic;

namespace UnityEngine.UI
{
    internal static class UiGraph
    {
        // The nearest enabled Canvas at or above t, or null when there is none or a disabled Canvas hides t.
        internal static Canvas DrawingCanvas(Transform t)
        {
            Canvas nearest = null;
            for (Transform at = t; at != null; at = at.parent)
            {
                Canvas c = at.GetComponent<Canvas>();
                if (c == null)
                {
                    continue;
                }
                if (!c.enabled)
                {
                    return null;
                }
                if (nearest == null)
                {
                    nearest = c;
                }
            }
            return nearest;
        }

        // Product of the alphas of the enabled CanvasGroups at and above t.
        internal static float GroupAlpha(Transform t)
        {
            float alpha = 1f;
            for (Transform at = t; at != null; at = at.parent)
            {
                foreach (CanvasGroup g in at.GetComponents<CanvasGroup>())
                {
                    if (g.enabled)
                    {
                        alpha *= g.alpha;
                    }
                }
            }
            return alpha;
        }

        internal static bool GroupsBlockRaycasts(Transform t)
        {
            for (Transform at = t; at != null; at = at.parent)
            {
                foreach (CanvasGroup g in at.GetComponents<CanvasGroup>())
                {
                    if (g.enabled && !g.blocksRaycasts)
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        internal static bool GroupsInteractable(Transform t)
        {
            for (Transform at = t; at != null; at = at.parent)
            {
                foreach (CanvasGroup g in at.GetComponents<CanvasGroup>())
                {
                    if (g.enabled && !g.interactable)
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        // The path from the root: the root object's creation order, then the sibling index at each level.
        internal static List<int> HierarchyKey(Transform t)
        {
            var key = new List<int>();
            for (Transform at = t; at != null; at = at.parent)
            {
                key.Add(at.m_Parent == null ? at.gameObject.GetInstanceID() : at.m_Parent.m_Children.IndexOf(at));
            }
            key.Reverse();
            return key;
        }

        // Depth-first order: negative when a comes first (is drawn below b).
        internal static int CompareHierarchy(List<int> a, List<int> b)
        {
            int n = a.Count < b.Count ? a.Count : b.Count;
            for (int i = 0; i < n; i++)
            {
                if (a[i] != b[i])
                {
                    return a[i] < b[i] ? -1 : 1;
                }
            }
            return a.Count.CompareTo(b.Count);
        }
    }
}
