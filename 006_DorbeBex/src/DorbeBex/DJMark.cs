/*
 * Defines the two-letter mark both as an ordered list of input strokes and as polylines in a small
 * mark space, and turns those polylines into LineRenderers. Shape gives stroke i's points,
 * spanning x from 0 to 1.65 and y from about -0.25 to 1.25. Draw shifts the points by (0.9, 0.5)
 * and scales them by height so the mark sits around the parent's origin. FromVector maps a stick
 * vector onto the same Stroke values that Strokes lists.
 */
using UnityEngine;

namespace DorbeBex
{
    // The curse mark — a "D" then a "J", drawn as four strokes:
    //     Down  (D) — the spine, a straight vertical
    //     Right (D) — the bowl, a half-ellipse of 14 segments
    //     Down  (J) — the stem, a straight vertical
    //     Left  (J) — the hook, a 10-segment half-ellipse
    public static class DJMark
    {
        // Four strokes: down · right-bowl · down · left
        public static readonly Stroke[] Strokes = { Stroke.Down, Stroke.Right, Stroke.Down, Stroke.Left };
        /// <summary>
        /// Parallel to Strokes: index i labels Strokes[i] and Shape(i).
        /// </summary>
        public static readonly string[] Names = { "D · spine", "D · bowl", "J · stem", "J · hook" };

        // abstract runes in mark space, D at the left, J at the right
        public static Vector2[] Shape(int i)
        {
            // Any index other than 0, 1 or 2 falls through to the hook, so Draw with a count above
            // 4 repeats it. The bowl runs from (0, 1.25) through (0.5, 0.5) to (0, -0.25).
            switch (i)
            {
                // D · spine (Down): smooth vertical
                case 0: return new[] { new Vector2(0f, 1f), new Vector2(0f, 0f) };
                // D · bowl (Right): half-ellipse from top to bottom
                case 1: return Arc(new Vector2(0f, 0.5f), 0.5f, 0.75f, 90f, -90f, 14);
                // J · stem (Down): the J's vertical
                case 2: return new[] { new Vector2(1.65f, 1f), new Vector2(1.65f, 0.3f) };
                // J · hook (Left): a 10-step 180° arc below the stem
                default: return Arc(new Vector2(1.38f, 0.3f), 0.27f, 0.30f, 0f, -180f, 10);
            }
        }

        /// <summary>
        /// Returns n+1 points, both ends included, at evenly spaced angles on an ellipse around c
        /// with radii rx and ry.
        /// </summary>
        static Vector2[] Arc(Vector2 c, float rx, float ry, float from, float to, int n)
        {
            var p = new Vector2[n + 1];
            for (int i = 0; i <= n; i++)
            {
                // The angle step is (to - from)/n degrees: 180/14, about 12.9°, for the bowl.
                float a = Mathf.Lerp(from, to, i / (float)n) * Mathf.Deg2Rad;
                p[i] = c + new Vector2(Mathf.Cos(a) * rx, Mathf.Sin(a) * ry);
            }
            return p;
        }

        // Sticks → the abstract alphabet. Dead zone 0.25; the dominant axis
        // picks right/left or up/down.
        public static Stroke FromVector(Vector2 v, float dead = 0.25f)
        {
            // The squared comparison avoids a square root: with dead 0.25, (0.2, 0.1) gives 0.05,
            // which is below 0.0625, so the result is None.
            if (v.sqrMagnitude < dead * dead) return Stroke.None;
            // Ties between the axes go vertical: (0.5, -0.5) gives Down.
            if (Mathf.Abs(v.x) > Mathf.Abs(v.y)) return v.x > 0 ? Stroke.Right : Stroke.Left;
            return v.y > 0 ? Stroke.Up : Stroke.Down;
        }

        // Draw the mark as `count` LineRenderers parented to `parent`,
        // roughly centred on the parent's origin, ~`height` tall. Runes read
        // D (left) then J (right).
        public static System.Collections.Generic.List<LineRenderer> Draw(
            Transform parent, Material mat, float height, float width, int count = 4)
        {
            var list = new System.Collections.Generic.List<LineRenderer>();
            for (int k = 0; k < count; k++)
            {
                // Each stroke gets its own child with local-space points, so moving or rotating
                // the parent moves the whole mark.
                var go = new GameObject("Stroke" + k);
                go.transform.SetParent(parent, false);
                var lr = go.AddComponent<LineRenderer>();
                lr.useWorldSpace = false;
                lr.sharedMaterial = mat;
                lr.widthMultiplier = width;
                lr.numCapVertices = 4;
                lr.numCornerVertices = 3;
                lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                var pts = Shape(k);
                lr.positionCount = pts.Length;
                for (int j = 0; j < pts.Length; j++)
                    lr.SetPosition(j, new Vector3((pts[j].x - 0.9f) * height, (pts[j].y - 0.5f) * height, 0));
                list.Add(lr);
            }
            // Renderers come back in stroke order, matching Strokes and Names.
            return list;
        }
    }
}
