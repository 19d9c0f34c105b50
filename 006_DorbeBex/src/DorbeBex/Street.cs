/*
 * Builds the street by hiding one scene wall, then cloning it and other scene props into a new
 * "DorbeBex_Street" root, adding primitive trim, pots and lights around them. Build needs the
 * source props to be in the scene already, because Find locates them by name and ignores anything
 * under the new root, so clones are never picked up as sources. The lantern glow objects are
 * gathered into a list that Build gives to the SunFill component on the fill light. From then on,
 * SunFill reads the directional "Sun" every frame and drives the fill intensity and the lantern
 * on/off state.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DorbeBex
{
    public static class Street
    {
        /// <summary>
        /// Z of the line the wall tiles are aligned to; the trim uses its own outer-face value d
        /// instead.
        /// </summary>
        public const float FacadeZ = -18.4f;

        public static void Build()
        {
            var wall = Find("WallSegment_Subdivision (16)");
            // Without the source wall nothing is built and no root is created.
            if (!wall) { Debug.LogWarning("[Street] zaguán end wall not found; street skipped"); return; }
            Transform root = new GameObject("DorbeBex_Street").transform;
            // The wall's bounds are read while it is active, as an inactive renderer's are empty.
            var wbounds = wall.GetComponent<Renderer>().bounds;
            // The wall is hidden only after it is found; Clone briefly re-activates it so the
            // copies come out active.
            wall.SetActive(false);

            // Textured falls back to an untextured lit material when Resources.Load finds no
            // texture.
            var lime = Textured(Resources.Load<Texture2D>("Art/Whitewash"), Color.white, 0.15f, new Vector2(1f, 1f), "DJ_Whitewash");
            var blue = Mats.Lit(new Color(0.86f, 0.64f, 0.24f), 0.2f);
            var cobbleMat = Textured(Resources.Load<Texture2D>("Art/Cobbles"), Color.white, 0.30f, new Vector2(16f, 5f), "DJ_Cobbles");

            var cobbles = MeshKit.Part(root, "Cobbles", MeshKit.Cube, cobbleMat, new Vector3(0, -0.1f, -15.4f), new Vector3(28f, 0.2f, 7f));
            // Clone strips colliders from every copy, so this box gives the road a surface to
            // collide with.
            cobbles.AddComponent<BoxCollider>();
            MeshKit.Part(root, "Threshold", MeshKit.Cube, Mats.Lit(new Color(0.62f, 0.58f, 0.52f), 0.25f), new Vector3(0, -0.03f, -12.55f), new Vector3(2.6f, 0.06f, 0.4f));

            // -- the zaguán end wall, tiled along the facade line ----------------
            var srcPos = wall.transform.position;
            float srcYaw = wall.transform.eulerAngles.y;
            float lineZ = FacadeZ;
            // Offset that puts each tile's renderer-bounds centre on FacadeZ; if the bounds centre
            // were at z -18.0, wdz is -0.4 and every tile sits 0.4 nearer the back than the
            // source.
            float wdz = lineZ - wbounds.center.z;

            // Three tiers of ten tiles (30 clones): x runs from srcPos.x-12.5 to srcPos.x+10 in
            // 2.5 steps, y is 0, 3.7 and 7.4, and the source yaw keeps each tile's facing.
            for (int tier = 0; tier < 3; tier++)
                for (int i = -5; i < 5; i++)
                {
                    var wall_ = Clone(wall, root, new Vector3(srcPos.x + i * 2.5f, tier * 3.7f, srcPos.z + wdz), srcYaw);
                    if (wall_)
                        foreach (var r in wall_.GetComponentsInChildren<Renderer>())
                            r.sharedMaterial = lime;
                }

            // -- facade trim: plinth, door band, cornice, pilasters -------------
            float d = -18.24f;   // outer face
            // Each trim piece is centred at d plus half its depth, so its back face lies on d and
            // it projects toward the street, e.g. the plinth spans d to d+0.06 and the cornice d
            // to d+0.16.
            MeshKit.Part(root, "Plinth", MeshKit.Cube, blue, new Vector3(0, 0.45f, d + 0.03f), new Vector3(25f, 0.9f, 0.06f));
            MeshKit.Part(root, "Band", MeshKit.Cube, blue, new Vector3(0, 3.62f, d + 0.04f), new Vector3(25f, 0.22f, 0.08f));
            MeshKit.Part(root, "Cornice", MeshKit.Cube, blue, new Vector3(0, 7.3f, d + 0.08f), new Vector3(25f, 0.3f, 0.16f));
            foreach (var px in new[] { -4.4f, 4.4f })
                MeshKit.Part(root, "Pilaster", MeshKit.Cube, blue, new Vector3(px, 3.7f, d + 0.04f), new Vector3(0.5f, 7.4f, 0.08f));

            // zaguán: the blank end wall becomes the street door
            MeshKit.Part(root, "DoorFrame", MeshKit.Cube, blue, new Vector3(-2.6f, 1.45f, d + 0.02f), new Vector3(1.7f, 2.9f, 0.04f));
            // The door spans d+0.025 to d+0.075, proud of its frame (d to d+0.04); the knocker at
            // d+0.09 sits in front of the door face.
            MeshKit.Part(root, "Door", MeshKit.Cube, Mats.Lit(new Color(0.20f, 0.34f, 0.26f), 0.30f), new Vector3(-2.6f, 1.30f, d + 0.05f), new Vector3(1.25f, 2.55f, 0.05f));
            MeshKit.Part(root, "Knocker", MeshKit.Torus(0.07f, 0.012f, 16, 6), Mats.Metal(Mats.Brass, 0.6f),
                         new Vector3(-2.6f, 1.45f, d + 0.09f), new Vector3(1f, 1f, 1f), new Vector3(90f, 0, 0));

            // -- window placement ------------------------------------------------
            Clone(Find("BalconyModule_001"), root, new Vector3(1.25f, 3.75f, d - 0.01f), 0f);
            // Clone has already copied the source's world scale, so this makes the central window
            // 1.25 times the source size.
            var win = Clone(Find("ApartmentWindow (4)"), root, new Vector3(0, 4.75f, d), 0f);
            if (win) win.transform.localScale *= 1.25f;
            Clone(Find("ApartmentWindow (4)"), root, new Vector3(-3.0f, 4.6f, d), 0f);
            Clone(Find("ApartmentWindow (4)"), root, new Vector3(3.0f, 4.6f, d), 0f);
            Clone(Find("ApartmentWindow (4)"), root, new Vector3(-1.5f, 8.4f, d), 0f);
            Clone(Find("ApartmentWindow (4)"), root, new Vector3(1.5f, 8.4f, d), 0f);

            // -- lanterns -------------------------------------------------------
            var lanterns = new List<GameObject>();
            foreach (var lx in new[] { -1.5f, -3.7f })
            {
                // The lamp mesh is a plain clone; the separate glow object holds the light so
                // SunFill can toggle it without touching the lamp.
                Clone(Find("WallLamp_001"), root, new Vector3(lx, 2.45f, d), 0f);
                var glow = new GameObject("LanternGlow");
                glow.transform.SetParent(root, false);
                glow.transform.position = new Vector3(lx, 2.5f, d + 0.28f);
                MeshKit.Part(glow.transform, "Flame", MeshKit.Sphere, Mats.Glow(new Color(1f, 0.7f, 0.35f), 3f),
                             Vector3.zero, Vector3.one * 0.07f);
                var lt = glow.AddComponent<Light>();
                lt.type = LightType.Point;
                lt.range = 4.5f;
                lt.intensity = 2.2f;
                lt.color = new Color(1f, 0.72f, 0.42f);
                lt.shadows = LightShadows.None;
                lanterns.Add(glow);
            }

            // -- geranium pots on the sill, cradles, and rope hooks -------------
            var terra = Mats.Lit(Mats.Terracotta, 0.2f);
            var leaf = Mats.Lit(new Color(0.22f, 0.42f, 0.18f), 0.2f);
            var bloom = Mats.Lit(new Color(0.86f, 0.12f, 0.16f), 0.3f);
            // Four pots at ground level, 0.28 to 0.3 in front of the outer face.
            foreach (var pos in new[] { new Vector3(-0.5f, 0f, d + 0.3f), new Vector3(0.55f, 0f, d + 0.28f), new Vector3(-3.7f, 0f, d + 0.3f), new Vector3(3.3f, 0f, d + 0.3f) })
                Geranium(root, pos, 1.0f, terra, leaf, bloom);

            // first-floor pair: smaller pots set off the facade
            foreach (var fx in new[] { -0.7f, 0.7f })
                Geranium(root, new Vector3(fx, 3.95f, d + 0.55f), 0.7f, terra, leaf, bloom);

            var az = Mats.Lit(Mats.Azulejo, 0.75f);
            var iron = Mats.Metal(Mats.Iron, 0.4f);
            // Hook-pot centres given as x and y only; z is set to d+0.12 below.
            foreach (var c in new[] {
                new Vector3(-0.75f, 1.35f, 0f), new Vector3(0f, 1.75f, 0f), new Vector3(0.75f, 1.35f, 0f),
                new Vector3(-0.4f, 2.2f, 0f), new Vector3(0.4f, 2.2f, 0f) })
            {
                var at = new Vector3(c.x, c.y, d + 0.12f);
                // The hook sits 0.12 above the pot centre and 0.06 back toward the wall.
                MeshKit.Part(root, "Hook", MeshKit.Cube, iron, at + new Vector3(0f, 0.12f, -0.06f), new Vector3(0.02f, 0.02f, 0.14f));
                Geranium(root, at, 0.68f, az, leaf, bloom);
            }

            // -- sun fill at window line, without shadows
            var fillGo = new GameObject("SunFill");
            fillGo.transform.SetParent(root, false);
            fillGo.transform.SetPositionAndRotation(new Vector3(0, 7.0f, -12.6f), Quaternion.Euler(38f, 180f, 0f));
            var fill = fillGo.AddComponent<Light>();
            fill.type = LightType.Spot;
            fill.range = 16f;
            fill.spotAngle = 95f;
            fill.innerSpotAngle = 40f;
            fill.shadows = LightShadows.None;
            // The fill's intensity and colour are left unset here because SunFill rewrites them on
            // every LateUpdate.
            fillGo.AddComponent<SunFill>().Lanterns = lanterns;
        }

        /// <summary>
        /// Builds one potted plant under its own transform scaled by s, so all part offsets below
        /// are in unscaled pot units.
        /// </summary>
        static void Geranium(Transform root, Vector3 at, float s, Material pot, Material leaf,
                             Material bloom)
        {
            Transform g = new GameObject("Geranium").transform;
            g.SetParent(root, false);
            g.position = at;
            g.localScale = Vector3.one * s;
            // Profile points are (radius, height): a 0.13 base flaring to a 0.19 rim between 0.32
            // and 0.35, closed at the axis at the bottom and the top.
            var clay = MeshKit.Lathe("geraniumPot", new[] {
                new Vector2(0f, 0f), new Vector2(0.13f, 0f), new Vector2(0.17f, 0.30f),
                new Vector2(0.19f, 0.32f), new Vector2(0.19f, 0.35f), new Vector2(0f, 0.35f) }, 16);
            MeshKit.Part(g, "Pot", clay, pot, Vector3.zero, Vector3.one);
            // foliage: a cushion of low lobes, then a few blooms up top
            var rng = new System.Random(Mathf.RoundToInt(at.x * 100 + at.y * 10));
            for (int i = 0; i < 9; i++)
            {
                // Nine lobes 40° apart go all the way round, at radius 0.05–0.15 and height
                // 0.38–0.50, just above the 0.35 rim.
                float a = i * 40f * Mathf.Deg2Rad;
                float rr = 0.05f + (float)rng.NextDouble() * 0.10f;
                var lp = new Vector3(Mathf.Cos(a) * rr, 0.38f + (float)rng.NextDouble() * 0.12f, Mathf.Sin(a) * rr);
                MeshKit.Part(g, "Leaf", MeshKit.Sphere, leaf, lp, new Vector3(0.16f, 0.09f, 0.16f));
            }
            for (int i = 0; i < 5; i++)
            {
                // Five blooms 72° apart, turned by 20° against the lobes, at height 0.52–0.62 so
                // they rise above the foliage.
                float a = (i * 72f + 20f) * Mathf.Deg2Rad;
                float rr = 0.04f + (float)rng.NextDouble() * 0.08f;
                MeshKit.Part(g, "Bloom", MeshKit.Sphere, bloom, new Vector3(Mathf.Cos(a) * rr, 0.52f + (float)rng.NextDouble() * 0.10f, Mathf.Sin(a) * rr), Vector3.one * 0.085f);
            }
        }

        static Material Textured(Texture2D tex, Color c, float smooth, Vector2 tiling, string name)
        {
            // Copying the material means the name and texture changes below leave the material
            // returned by Mats.Lit untouched.
            var m = new Material(Mats.Lit(c, smooth)) { name = name };
            // _BaseMap is the URP Lit base texture property.
            if (tex) { m.SetTexture("_BaseMap", tex); m.SetTextureScale("_BaseMap", tiling); }
            return m;
        }

        static GameObject Clone(GameObject src, Transform root, Vector3 pos, float yaw)
        {
            if (!src) return null;
            // The source may be hidden (the end wall); it is activated for the copy so the clone
            // is active, then restored.
            bool was = src.activeSelf;
            src.SetActive(true);
            var o = Object.Instantiate(src, root);
            src.SetActive(was);
            o.name = src.name;
            // This cancels the source's yaw and applies the requested one, keeping any pitch or
            // roll: passing the source's own yaw leaves the rotation unchanged, and passing 0
            // faces the clone along world axes.
            var align = Quaternion.Euler(0, yaw, 0) * Quaternion.Euler(0, -src.transform.eulerAngles.y, 0);
            o.transform.SetPositionAndRotation(pos, align * src.transform.rotation);
            // Assigning world scale as local scale matches the source's size, assuming root has
            // unit scale.
            o.transform.localScale = src.transform.lossyScale;
            foreach (var c in o.GetComponentsInChildren<Collider>())
                Object.Destroy(c);
            return o;
        }

        static GameObject Find(string name)
        {
            // Inactive objects are included so the hidden wall can still be found; the first match
            // in unsorted order wins, so names are expected to be unique.
            foreach (var t in Object.FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                if (t.name == name && t.root.name != "DorbeBex_Street")
                    return t.gameObject;
            return null;
        }
    }

    // Keeps the window fill in step with the sun and lights the lanterns when the sun is low.
    public class SunFill : MonoBehaviour
    {
        public List<GameObject> Lanterns = new List<GameObject>();
        Light m_Fill;
        Light m_Sun;

        /// <summary>
        /// Build adds the Light before this component, so it is already there when Awake runs
        /// inside AddComponent.
        /// </summary>
        void Awake() { m_Fill = GetComponent<Light>(); }

        void LateUpdate()
        {
            // The search repeats every frame until a directional light named "Sun" exists; if
            // several match, the last one found is used.
            if (!m_Sun)
                foreach (var l in Object.FindObjectsByType<Light>(FindObjectsSortMode.None))
                    if (l.type == LightType.Directional && l.name == "Sun")
                        m_Sun = l;
            float s = m_Sun && m_Sun.isActiveAndEnabled ? m_Sun.intensity : 0f;
            // Sun intensity 0.3 or less gives 0, 0.7 gives 0.5 × 9.9 = 4.95, and 1.1 or more gives
            // the full 9.9.
            m_Fill.intensity = Mathf.Clamp01((s - 0.3f) / 0.8f) * 9.9f;
            m_Fill.color = m_Sun ? Color.Lerp(m_Sun.color, new Color(1f, 0.9f, 0.75f), 0.5f) : Color.white;
            // The fill switches off once the sun drops below about 0.304.
            m_Fill.enabled = m_Fill.intensity > 0.05f;
            // Lanterns come on below 0.5, so between about 0.3 and 0.5 the fill and the lanterns
            // both shine; SetActive is called only when the state changes.
            bool night = s < 0.5f;
            foreach (var l in Lanterns)
                if (l && l.activeSelf != night) l.SetActive(night);
        }
    }
}
