/*
 * Builds a row of procedurally meshed, hooded figures that walk in single file along a polyline
 * path, each one trailing the leader by a fixed spacing. Build creates the shared materials and
 * robe mesh, spawns one child per figure, stores cumulative path distances and places everyone
 * once. After that, each Update advances the leader's distance, repositions every figure through
 * Place and flickers the candle lights. Place turns each figure's distance into a point and
 * heading through At, and hides figures that have not entered the path yet or stand too close to
 * the main camera.
 */
using UnityEngine;
using System.Collections.Generic;

namespace DorbeBex
{
    /// <summary>La Santa Compaña: an orderly march of hooded souls carrying candles
    /// along a path, built procedurally.</summary>
    public class Procession : MonoBehaviour
    {
        public float Speed = 1.05f;
        public float Spacing = 1.35f;
        public bool Loop;
        public bool Candles = true;
        public float VanishNear;      // ≤0: never vanish; >0: hide a soul within N m of the camera

        Vector3[] m_Path;
        /// <summary>
        /// Cumulative distance from the first path point to each point, so m_Along[0] is 0 and the
        /// last entry equals m_Length.
        /// </summary>
        float[] m_Along;
        float m_Length;
        /// <summary>
        /// Distance of the leading figure along the path, in the path's local units.
        /// </summary>
        float m_Head;
        readonly List<Transform> m_Souls = new List<Transform>();
        readonly List<Light> m_Flames = new List<Light>();

        /// <summary>
        /// Becomes true once Update has clamped the head at the end of a non-looping path.
        /// </summary>
        public bool Arrived => !Loop && m_Head >= m_Length;

        public static Procession Build(Vector3[] path, int souls, float headStart, bool loop = false, bool candles = true, float scale = 1f)
        {
            var go = new GameObject("SantaCompana");
            var p = go.AddComponent<Procession>();
            p.m_Path = path;
            p.m_Along = new float[path.Length];
            // For example, points (0,0,0), (3,0,0) and (3,0,4) give 0, 3 and 7.
            for (int i = 1; i < path.Length; i++) p.m_Along[i] = p.m_Along[i - 1] + Vector3.Distance(path[i - 1], path[i]);
            p.m_Length = p.m_Along[^1];
            p.m_Head = headStart;
            p.Loop = loop;
            p.Candles = candles;

            // Woollen robe: textured when the wool texture is available, otherwise a dark earthen tint
            var wool = new Material(Mats.Lit(Color.white, 0.12f)) { name = "DJ_RobeWool" };
            var woolTex = Resources.Load<Texture2D>("Art/RobeWool");
            if (woolTex)
            {
                wool.SetTexture("_BaseMap", woolTex);
                wool.SetTextureScale("_BaseMap", new Vector2(2, 1));
            }
            else
            {
                wool.SetColor("_BaseColor", new Color(0.20f, 0.18f, 0.17f));
            }
            var wax = Mats.Lit(Mats.Porcelain, 0.4f);
            var flm = Mats.Glow(new Color(1f, 0.78f, 0.45f), 3.5f);
            var robeP = MeshKit.Smooth(new Vector2[] {
                new Vector2(0, 0), new Vector2(.31f, 0), new Vector2(.27f, .4f), new Vector2(.22f, 1.0f),
                new Vector2(.21f, 1.3f), new Vector2(.17f, 1.42f), new Vector2(.165f, 1.58f),
                new Vector2(.14f, 1.7f), new Vector2(.08f, 1.77f), new Vector2(0, 1.79f)}, 6);
            var robe = MeshKit.Lathe("companaRobe", robeP, 20);

            for (int i = 0; i < souls; i++)
            {
                var root = new GameObject("Soul").transform;
                root.SetParent(go.transform, false);
                // Gives each figure a slightly different size: for i = 1, 37 % 10 = 7, so the
                // factor is 0.94 + 0.084 = 1.024. The factor ranges from 0.94 to 1.048.
                root.localScale = Vector3.one * scale * (.94f + (i * 37 % 10) * .012f);
                MeshKit.Part(root, "Robe", robe, wool, Vector3.zero, Vector3.one);
                MeshKit.Part(root, "Hood", MeshKit.Sphere, Mats.Lit(Color.black), new Vector3(0, 1.55f, .11f), new Vector3(.17f, .20f, .09f));
                p.m_Souls.Add(root);
                if (candles)
                {
                    var cpos = new Vector3(.12f, 1.02f, .26f);
                    MeshKit.Part(root, "Candle", MeshKit.Cylinder, wax, cpos, new Vector3(.035f, .11f, .035f));
                    var fl = MeshKit.Part(root, "Flame", MeshKit.Sphere, flm, cpos + new Vector3(0, .14f, 0), new Vector3(.03f, .055f, .03f)).AddComponent<Light>();
                    fl.type = LightType.Point;
                    fl.range = 3.2f;
                    fl.intensity = 1.6f;
                    fl.color = new Color(1f, .72f, .42f);
                    fl.shadows = LightShadows.None;
                    p.m_Flames.Add(fl);
                }
            }
            p.Place();
            return p;
        }

        void Update()
        {
            // Looping wraps the head back to the start. Otherwise it stops at the path length,
            // which makes Arrived true.
            m_Head = Loop ? (m_Head + Speed * Time.deltaTime) % m_Length
                          : Mathf.Min(m_Length, m_Head + Speed * Time.deltaTime);
            Place();
            for (int i = 0; i < m_Flames.Count; i++)   // guttering: the candle flames flicker, never settled
                if (m_Flames[i]) m_Flames[i].intensity = 1.4f + Mathf.PerlinNoise(Time.time * 7f, i * 3.1f) * .6f;
        }

        void Place()
        {
            for (int i = 0; i < m_Souls.Count; i++)
            {
                // Figure i trails the head by i * Spacing. With head 1, spacing 1.35 and i = 2, d
                // is -1.7, so that figure has not entered the path yet.
                float d = m_Head - i * Spacing;
                // Wraps a trailing distance onto the loop's end: -1.7 on a 20-unit path becomes
                // 18.3. The small offset keeps d above zero, so looping figures always stay
                // active.
                if (Loop) d = Mathf.Repeat(d, m_Length) + 0.001f;
                var s = m_Souls[i];
                var pos = At(d, out var dir);
                bool active = d > 0f;
                if (active && VanishNear > 0f && Camera.main)
                {
                    var cp = Camera.main.transform.position;
                    // The path is in this object's local space, so the point is moved to world
                    // space before it is compared with the camera.
                    var wp = transform.TransformPoint(pos);
                    // Zeroing both heights makes the vanish test a horizontal distance only.
                    cp.y = wp.y = 0f;
                    active = Vector3.Distance(cp, wp) > VanishNear;
                }
                // Calls SetActive only when the state actually changes.
                if (s.gameObject.activeSelf != active) s.gameObject.SetActive(active);
                if (!active) continue;
                pos.y += Mathf.Sin(Time.time * 1.7f + i) * .03f;
                s.localPosition = pos;
                // Skips rotation when the segment has no horizontal length, so a vertical or zero
                // segment keeps the previous facing.
                if (dir.sqrMagnitude > .001f)
                    s.localRotation = Quaternion.LookRotation(dir) *
                        Quaternion.Euler(0f, 0f, Mathf.Sin(Time.time * 1.1f + i) * 2f);
            }
        }

        Vector3 At(float d, out Vector3 dir)
        {
            for (int i = 1; i < m_Path.Length; i++)
            {
                // Linear search for the first segment whose end distance reaches d. The last
                // segment also takes any d past the path end.
                if (d <= m_Along[i] || i == m_Path.Length - 1)
                {
                    float seg = m_Along[i] - m_Along[i - 1];
                    // Clamping holds the point on the segment's ends for out-of-range d, and a
                    // zero-length segment snaps to its end point.
                    float f = seg > 0f ? Mathf.Clamp01((d - m_Along[i - 1]) / seg) : 1f;
                    dir = (m_Path[i] - m_Path[i - 1]);
                    // The heading is flattened so figures turn but never pitch up or down on
                    // sloped paths.
                    dir.y = 0f;
                    dir.Normalize();
                    return Vector3.Lerp(m_Path[i - 1], m_Path[i], f);
                }
            }
            // Reached only when the path has fewer than two points.
            dir = Vector3.forward;
            return m_Path[0];
        }

        public void Snuff()
        {
            // Deactivates each flame object, hiding both the glowing sphere and its light.
            foreach (var f in m_Flames) if (f) f.transform.gameObject.SetActive(false);
        }
    }
}
