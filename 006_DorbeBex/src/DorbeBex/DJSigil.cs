/*
 * Builds an inactive line-art sigil as a child of an item, sized from the item's local bounds.
 * Every part is a LineRenderer in local space under one root placed at the bounds centre, so the
 * Spin on the root turns the ring, threads and loop together around local y. The caller must
 * activate the returned root to show it.
 */
using UnityEngine;

namespace DorbeBex
{
    // The curse sigil — a guide ring around an item, six jittered
    // threads rising from it and a small loop riding above, the whole
    // turning slowly. Built hidden; the caller shows it.
    public static class Sigil
    {
        public static GameObject Build(Transform item, Material mat, Bounds local)
        {
            var root = new GameObject("CurseSigil");
            root.transform.SetParent(item, false);
            root.transform.localPosition = local.center;

            // The radius is the larger horizontal half-extent plus 0.04: extents (0.1, 0.2, 0.15)
            // give R 0.19.
            float R = Mathf.Max(local.extents.x, local.extents.z) + 0.04f;
            // Seeded from the item's name, so items with the same name get identical threads.
            var rnd = new System.Random(item.name.GetHashCode());

            // a single guide circle around the item
            var ring = NewLine(root.transform, mat, 0.004f);
            ring.loop = true;
            ring.positionCount = 48;
            for (int i = 0; i < 48; i++)
            {
                float a = i / 48f * Mathf.PI * 2f;
                ring.SetPosition(i, new Vector3(Mathf.Cos(a) * R, 0, Mathf.Sin(a) * R));
            }

            // six jittered threads rising from the ring
            for (int k = 0; k < 6; k++)
            {
                float a = k / 6f * Mathf.PI * 2f;
                var anchor = new Vector3(Mathf.Cos(a) * R, 0, Mathf.Sin(a) * R);
                var g = NewLine(root.transform, mat, 0.003f);
                g.positionCount = 4;
                // Each point is the anchor plus an offset within ±0.0175 across and 0 to 0.049
                // upward.
                for (int i = 0; i < 4; i++)
                    g.SetPosition(i, anchor + new Vector3(
                        (float)rnd.NextDouble() - 0.5f, (float)rnd.NextDouble() * 1.4f,
                        (float)rnd.NextDouble() - 0.5f) * 0.035f);
            }

            // the sign riding above; the whole sigil turns slowly
            var sigil = NewLine(root.transform, mat, 0.004f);
            sigil.positionCount = 13;
            sigil.loop = true;
            // Thirteen points over i/12, so the last repeats the first; sine times its own sign is
            // |sin|, which folds the lower half up, making a loop 0.1 wide rising 0.018 above
            // extents.y + 0.06.
            for (int i = 0; i < 13; i++)
            {
                float a = i / 12f * Mathf.PI * 2f;
                sigil.SetPosition(i, new Vector3(
                    Mathf.Cos(a) * 0.05f,
                    local.extents.y + 0.06f + Mathf.Sin(a) * 0.018f * Mathf.Sign(Mathf.Sin(a)), 0));
            }
            // 25 degrees per second, replacing Spin's default of 30.
            root.AddComponent<Spin>().Speed = 25f;

            // Stays inactive, and Spin does not run, until the caller enables it.
            root.SetActive(false);
            return root;
        }

        static LineRenderer NewLine(Transform p, Material m, float w)
        {
            var go = new GameObject("Glyph");
            go.transform.SetParent(p, false);
            var lr = go.AddComponent<LineRenderer>();
            lr.useWorldSpace = false;
            lr.sharedMaterial = m;
            lr.widthMultiplier = w;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return lr;
        }
    }

    public class Spin : MonoBehaviour
    {
        public float Speed = 30f;
        /// <summary>
        /// Scaling by deltaTime keeps the turn rate the same at any frame rate.
        /// </summary>
        void Update() { transform.Rotate(0, Speed * Time.deltaTime, 0, Space.Self); }
    }
}
