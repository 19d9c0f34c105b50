/*
 * Holds one built item's state on the counter: which clues are found, which claims have been
 * called, the value range these imply, and the curse sigil driven by the lamp. Init must run once,
 * right after the component is added, because every other member reads Def, Body or the glints it
 * creates. Callers set glint visibility with ShowGlints, may thin and scale glints with
 * FocusGlints, and fade the sigil with SetLampExposure. Discover records finds, which Estimate,
 * ProvenLie and CurseKnown then read.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DorbeBex
{
    /// <summary>A pawn item on the counter: its clues, what they have revealed, the
    /// value estimate they narrow, and the curse sigil shown under the lamp.</summary>
    public class PawnItem : MonoBehaviour
    {
        public ItemDef Def { get; private set; }
        public Transform Body { get; private set; }
        /// <summary>
        /// Holds indices into Def.Clues. Because it is a set, finding the same clue twice counts
        /// once.
        /// </summary>
        public readonly HashSet<int> Found = new HashSet<int>();
        public readonly HashSet<string> Called = new HashSet<string>();

        /// <summary>
        /// Returns the Exposes string of a found clue that is not yet in Called, taken in the set's
        /// enumeration order. Returns null when no found clue exposes anything or every exposed
        /// claim has already been called.
        /// </summary>
        public string ProvenLie()
        {
            foreach (var i in Found)
            {
                var e = Def.Clues[i].Exposes;
                if (!string.IsNullOrEmpty(e) && !Called.Contains(e)) return e;
            }
            return null;
        }

        public bool CurseKnown { get; private set; }
        readonly List<GameObject> m_Glints = new List<GameObject>();
        GameObject m_Sigil;
        Material m_SigilMat;
        float m_SigilAlpha;
        /// <summary>Whether the last call asked the sigil out, and the frame it came in.</summary>
        bool m_SigilOut;
        int m_SigilAskedAt;
        LineRenderer[] m_SigilLines;
        float[] m_SigilWidths;

        public bool Sealed { get; set; }
        public int PaidPrice { get; set; }
        public string PledgedBy { get; set; }

        public BoxCollider Collider { get; private set; }

        public void Init(ItemDef def, Transform body)
        {
            Def = def;
            Body = body;
            // Collider sized from the body's mesh bounds, with a small margin.
            var l = LocalBounds();
            Collider = gameObject.AddComponent<BoxCollider>();
            Collider.center = l.center;
            // Adding .02 to each side length leaves a 1 cm margin on every face.
            Collider.size = l.size + Vector3.one * .02f;

            for (int i = 0; i < def.Clues.Length; i++)
            {
                var g = MeshKit.Part(transform, "Glint" + i, MeshKit.Sphere,
                    Mats.Glow(new Color(1f, .9f, .6f), 3f), def.Clues[i].Spot, Vector3.one * .012f);
                // Every glint starts hidden; ShowGlints decides visibility later.
                g.SetActive(false);
                m_Glints.Add(g);
            }
            if (def.Cursed)
            {
                m_SigilMat = Mats.Glow(Mats.CurseViolet, 1.4f);
                m_Sigil = Sigil.Build(transform, m_SigilMat, l);
                m_SigilLines = m_Sigil.GetComponentsInChildren<LineRenderer>(true);
                m_SigilWidths = new float[m_SigilLines.Length];
                // The original widths are kept so SetLampExposure scales each line from its own
                // base width instead of compounding.
                for (int i = 0; i < m_SigilLines.Length; i++) m_SigilWidths[i] = m_SigilLines[i].widthMultiplier;
            }
        }

        /// <summary>Bounds of the body's meshes in this item's local space.</summary>
        public Bounds LocalBounds()
        {
            var rs = Body.GetComponentsInChildren<Renderer>();
            // When no renderer has a mesh, a 0.05 cube at the origin is returned.
            var b = new Bounds(Vector3.zero, Vector3.one * .05f); bool init = true;
            // Mesh bounds ignore the parts' transforms, so every corner is carried
            // through the part's transform into this item's space before it is measured.
            // Renderers without a mesh filter are skipped.
            foreach (var r in rs)
            {
                var mf = r.GetComponent<MeshFilter>();
                if (mf && mf.sharedMesh)
                {
                    var xb = mf.sharedMesh.bounds;
                    var tr = r.transform;
                    for (int k = 0; k < 8; k++)
                    {
                        var p = xb.center + Vector3.Scale(xb.extents, new Vector3((k & 1) == 0 ? -1 : 1, (k & 2) == 0 ? -1 : 1, (k & 4) == 0 ? -1 : 1));
                        var w = transform.InverseTransformPoint(tr.TransformPoint(p));
                        if (init) { b = new Bounds(w, Vector3.zero); init = false; } else b.Encapsulate(w);
                    }
                }
            }
            return b;
        }

        /// <summary>Nearness is measured in screen space around the focus point: glints
        /// outside the radius are hidden, nearer ones grow larger.</summary>
        public void FocusGlints(Camera cam, Vector2 focus, float radius)
        {
            for (int i = 0; i < m_Glints.Count; i++)
            {
                var g = m_Glints[i];
                if (!g.activeSelf) continue;
                var s = cam.WorldToScreenPoint(g.transform.position);
                var d = Vector2.Distance(focus, new Vector2(s.x, s.y));
                // Glints beyond the radius are hidden. Inside it, the scale last set by ShowGlints
                // is multiplied by 1.4 at the focus, falling to 0.5 at the edge; halfway out the
                // factor is 0.95.
                if (d > radius) g.SetActive(false);
                else g.transform.localScale *= Mathf.Lerp(1.4f, .5f, d / radius);
            }
        }

        public void ShowGlints(bool on, bool lamp)
        {
            for (int i = 0; i < m_Glints.Count; i++)
            {
                // Found clues stay hidden; lamp-only clues show only under the lamp.
                var show = on && !Found.Contains(i) && (!Def.Clues[i].NeedsLamp || lamp);
                m_Glints[i].SetActive(show);
                // The scale pulses between .009 and .015 with a period of about 1.05 s (2π/6).
                // Adding i offsets each glint's phase.
                if (show) m_Glints[i].transform.localScale = Vector3.one * .012f + Vector3.one * Mathf.Sin(Time.time * 6 + i) * .003f;
            }
        }

        /// <summary>
        /// Spot is in this item's local space, the same space SwapForModel remapped it in.
        /// </summary>
        public Vector3 GlintWorld(int i) => transform.TransformPoint(Def.Clues[i].Spot);

        public void Discover(int i)
        {
            if (!Found.Add(i)) return;
            // CurseKnown only ever becomes true here; nothing in this class sets it back to false.
            if (Def.Clues[i].RevealsCurse) CurseKnown = true;
        }

        /// <summary>The estimated value range in whole coin. Without clues it is the
        /// kind's own range; each found clue scales the centre by its value factor, and
        /// the range narrows toward the true value as more clues are found.</summary>
        public Vector2Int Estimate()
        {
            float lo = Def.KindMin, hi = Def.KindMax;
            float mul = 1f;
            foreach (var i in Found) mul *= Def.Clues[i].ValueFactor;
            // Max(1, …) keeps a def with no clues from dividing by zero; its found fraction is
            // then 0.
            int total = Mathf.Max(1, Def.Clues.Length);
            float f = (float)Found.Count / total;
            // Example: KindMin 100, KindMax 300, TrueValue 500, four clues, two found with factors
            // 1.5 and 1.2. That gives mul 1.8, f 0.5 and a base centre of 360. The centre moves
            // 40% toward 500, reaching 416. The half-width moves from 100 toward 60, reaching 80.
            // The result is (336, 496).
            float centre = Mathf.Lerp((lo + hi) * .5f * mul, Def.TrueValue, f * .8f);
            float half = Mathf.Lerp((hi - lo) * .5f, Def.TrueValue * .12f, f);
            // The lower bound is floored at 1 coin.
            return new Vector2Int(Mathf.Max(1, Mathf.RoundToInt(centre - half)), Mathf.RoundToInt(centre + half));
        }

        public void SetLampExposure(float exposure)
        {
            // Only cursed items get a sigil material, so every other item returns here.
            if (!m_SigilMat) return;
            // Moves at 2.5 per second, so a full fade between 0 and 1 takes 0.4 s. A sealed item
            // always fades out, whatever the exposure.
            m_SigilAlpha = Mathf.MoveTowards(m_SigilAlpha, Sealed ? 0f : exposure, Time.deltaTime * 2.5f);
            m_SigilOut = Sealed || exposure <= 0f;
            m_SigilAskedAt = Time.frameCount;
            for (int i = 0; i < m_SigilLines.Length; i++)
                m_SigilLines[i].widthMultiplier = m_SigilWidths[i] * m_SigilAlpha;
            // Below .01 the sigil object is switched off entirely rather than drawn with near-zero
            // width.
            m_Sigil.SetActive(m_SigilAlpha > .01f);
        }

        public float SigilAlpha => m_SigilAlpha;

        /// <summary>
        /// Sealing and the dawn clean-up ask the sigil out only once, so a sigil whose last call
        /// asked it out, and which no caller is easing any more, goes on fading here.
        /// </summary>
        void Update()
        {
            if (m_SigilOut && m_SigilAlpha > 0f && Time.frameCount - m_SigilAskedAt > 1) SetLampExposure(0f);
        }
    }
}
