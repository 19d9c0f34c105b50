/*
 * Dresses the house once the shop is built: the camera grade, the street outside with its sounds,
 * and the atrium's side table carried into the shop, where it stands against the front wall beside
 * the entrance with the candles, the box and the Order's letter on its top. The director calls
 * Apply once, after ShopSet.Build and before the HUD. Each piece copes with missing scene objects
 * on its own: Street skips itself without its source wall, and the table group is left where it is
 * without QualavoProps or its SideTable. The props are expected to stand on their pivots.
 */
using UnityEngine;

namespace DorbeBex
{
    /// <summary>Everything around the shop that makes the house: grade, street and the side table.</summary>
    public static class HouseDressing
    {
        /// <summary>
        /// The side table's spot: inside the front wall (z -5.3), 1.8 m right of the entrance as the
        /// customer walks in, so it stands in the counter view, clear of the path at x 0.
        /// </summary>
        static readonly Vector3 k_TableSpot = new Vector3(1.8f, 0f, -5.2f);
        /// <summary>Table height used when the table has no renderer to measure.</summary>
        const float k_TableHeight = 0.75f;

        public static void Apply()
        {
            Grade.Install();
            Street.Build();
            StreetLife.Install();

            var props = QualavoProps.Instance;
            if (!props || !props.SideTable) return;
            // Facing +z, toward the counter; the things on top are placed in its frame.
            var table = props.SideTable.transform;
            table.SetPositionAndRotation(k_TableSpot, Quaternion.identity);
            float top = Height(props.SideTable);
            Place(props.Candles, table, new Vector3(-0.22f, top, 0f), 0f);
            Place(props.Box, table, new Vector3(0.18f, top, 0.02f), 15f);
            Place(props.Letter, table, new Vector3(0f, top, -0.12f), -10f);
        }

        /// <summary>The height of the object's renderers above its own origin.</summary>
        static float Height(GameObject go)
        {
            bool any = false;
            float top = 0f;
            foreach (var r in go.GetComponentsInChildren<Renderer>())
            {
                top = any ? Mathf.Max(top, r.bounds.max.y) : r.bounds.max.y;
                any = true;
            }
            return any ? top - go.transform.position.y : k_TableHeight;
        }

        /// <summary>Stands a prop on the table at an offset in the table's frame, turned by yaw.</summary>
        static void Place(GameObject prop, Transform table, Vector3 offset, float yaw)
        {
            if (!prop) return;
            prop.transform.SetPositionAndRotation(table.position + table.rotation * offset, table.rotation * Quaternion.Euler(0f, yaw, 0f));
        }
    }
}
