/*
 * Builds a pawn item's visible body, optionally swaps it for a prop model, and hands it to
 * PawnItem. Build creates a root with a Body child and lets the kind's builder add primitive parts
 * under Body. SwapForModel then measures those parts as the target footprint. Colliders are
 * stripped, and PawnItem.Init adds the item collider and places the clue glints. SwapForModel must
 * run before Init, because it rewrites each clue's Spot on the ItemDef's clue objects and Init
 * places glints at those spots. A Tint of exactly white counts as untinted throughout.
 */
using UnityEngine;

namespace DorbeBex
{
    /// <summary>Assembles a pawn item from primitive parts or, where one exists, a prop
    /// model. The parts carry no collider — Init puts a single box collider on the root.</summary>
    public static class ItemFactory
    {
        /// <summary>
        /// A kind missing from the switch leaves Body empty. PawnItem.LocalBounds then finds no
        /// mesh and falls back to its small default box.
        /// </summary>
        public static PawnItem Build(ItemDef def, Transform parent = null)
        {
            var root = new GameObject("Item_" + def.Id);
            // Passing false keeps the root's zero local pose, so the item appears at the parent's
            // origin rather than at the world origin.
            if (parent) root.transform.SetParent(parent, false);
            var body = new GameObject("Body").transform;
            body.SetParent(root.transform, false);

            switch (def.Kind)
            {
                case ItemKind.Chalice: Chalice(body, def); break;
                case ItemKind.Candlestick: Candlestick(body, def); break;
                case ItemKind.Vase: Vase(body, def); break;
                case ItemKind.PocketWatch: Watch(body, def); break;
                case ItemKind.Dagger: Dagger(body, def); break;
                case ItemKind.Ring: Ring(body, def); break;
                case ItemKind.MusicBox: MusicBox(body, def); break;
                case ItemKind.HandMirror: Mirror(body, def); break;
                case ItemKind.Fan: Fan(body, def); break;
                case ItemKind.LuckyCat: LuckyCat(body, def); break;
                case ItemKind.Painting: Painting(body, def); break;
                case ItemKind.Rosary: Rosary(body, def); break;
            }

            // Runs after the kind's builder, so the primitive parts exist to be measured as the
            // footprint the model must fill.
            SwapForModel(root.transform, body, def);
            // Every collider under the root is removed before the item collider arrives.

            foreach (var c in root.GetComponentsInChildren<Collider>()) Object.Destroy(c);
            // Init reads the body in its final form: the collider is sized from Body's meshes, and
            // glints go to the clue spots as SwapForModel left them.
            var pawn = root.AddComponent<PawnItem>();
            pawn.Init(def, body);
            return pawn;
        }

        /// <summary>Where a model exists for the kind, it replaces the primitive parts;
        /// otherwise the parts stay. The model is scaled into the parts' footprint (measured
        /// in root space), set on the same base, and every clue spot is remapped from the
        /// old bounds to the new ones so it stays on the same relative place.</summary>
        static void SwapForModel(Transform root, Transform body, ItemDef def)
        {
            var key = def.Kind == ItemKind.Candlestick ? "CandleStick_Triple" : def.Kind == ItemKind.MusicBox ? "Chest_Wood" : def.Kind == ItemKind.Chalice ? "Chalice" : def.Kind == ItemKind.Vase ? "Vase_2" : null;
            // Only the four kinds with a key can swap. Everything else, or a missing kit, keeps
            // its primitive parts and its clue spots unchanged.
            if (key == null || !PropKit.Get()) return;
            // The footprint is measured before the parts are destroyed. It is the target both for
            // the model's scale and for remapping the clue spots.
            var lo = LocalBounds(root, body);
            var go = PropKit.Spawn(key, body, Vector3.zero, 0f, 1f);
            // A failed spawn returns before anything is destroyed, so the primitive parts stay.
            if (!go) return;
            // Removes every Body child except the newly spawned model.
            foreach (Transform t in body)
                if (t != go.transform) Object.Destroy(t.gameObject);
            // Measured while unparented, then the fit is applied to the local scale.
            go.transform.SetParent(null, true);
            var mb = LocalBounds(root, go.transform);
            // The fit is uniform, by largest side. A footprint whose largest side is 0.3 against a
            // model whose largest side is 1.2 gives fit 0.25. The 0.001 floor keeps a model
            // without renderers, whose bounds have zero size, from causing a division by zero.
            var fit = Mathf.Max(lo.size.x, Mathf.Max(lo.size.y, lo.size.z)) / Mathf.Max(0.001f, Mathf.Max(mb.size.x, Mathf.Max(mb.size.y, mb.size.z)));
            // Reparenting keeps the world pose, so multiplying the local scale by fit changes the
            // model's measured size by that same factor.
            go.transform.SetParent(body, true);
            go.transform.localScale *= fit;
            var b1 = LocalBounds(root, go.transform);
            // Centres the model on the footprint in x and z, and lowers or raises it so its lowest
            // point meets the footprint's lowest point. This way a model with a mid-height pivot
            // still stands on the same base.
            go.transform.localPosition += new Vector3(-b1.center.x + lo.center.x, -b1.min.y + lo.min.y, -b1.center.z + lo.center.z);
            var b2 = LocalBounds(root, go.transform);
            foreach (var c in def.Clues)
            {
                // Each spot becomes a 0–1 fraction of the old bounds per axis. A spot a quarter of
                // the way across the parts lands a quarter of the way across the model.
                // InverseLerp clamps, so a spot outside the old bounds ends up on a face of the
                // new bounds.
                var u = new Vector3(Mathf.InverseLerp(lo.min.x, lo.max.x, c.Spot.x), Mathf.InverseLerp(lo.min.y, lo.max.y, c.Spot.y), Mathf.InverseLerp(lo.min.z, lo.max.z, c.Spot.z));
                c.Spot = new Vector3(Mathf.Lerp(b2.min.x, b2.max.x, u.x), Mathf.Lerp(b2.min.y, b2.max.y, u.y), Mathf.Lerp(b2.min.z, b2.max.z, u.z));
            }
            // Turns shadow casting on for every model renderer, whatever the prop itself had set.
            foreach (var r in go.GetComponentsInChildren<Renderer>()) r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
        }
        /// <summary>
        /// Returns the axis-aligned box, in root's local space, around the world bounds of every
        /// renderer under the given transform. With no renderers it returns an empty Bounds at the
        /// origin.
        /// </summary>
        static Bounds LocalBounds(Transform root, Transform of)
        {
            var init = true; var b = new Bounds();
            // Renderer bounds, not the mesh pivot: placement rests on the visible base.
            foreach (var r in of.GetComponentsInChildren<Renderer>())
            {
                var xb = r.bounds;
                for (var k = 0; k < 8; k++)
                {
                    // Bits 0, 1 and 2 of k choose the minus or plus side on x, y and z, so k =
                    // 0..7 visits all eight corners. For example, k = 5 (binary 101) gives (+x,
                    // −y, +z).
                    var w = xb.center + Vector3.Scale(xb.extents, new Vector3((k & 1) == 0 ? -1 : 1, (k & 2) == 0 ? -1 : 1, (k & 4) == 0 ? -1 : 1));
                    var l = root.InverseTransformPoint(w);
                    // The first corner seeds a zero-size box. Starting from new Bounds() instead
                    // would always pull the origin into the result.
                    if (init) { b = new Bounds(l, Vector3.zero); init = false; } else b.Encapsulate(l);
                }
            }
            return b;
        }

        /// <summary>
        /// A white Tint means untinted, so the kind's fallback colour is used; any other tint
        /// replaces it.
        /// </summary>
        static Material M(ItemDef d, Color fallback, float smooth = .4f, float metal = .0f)
            => Mats.Lit(d.Tint == Color.white ? fallback : d.Tint, smooth, metal);

        static void Chalice(Transform b, ItemDef d)
        {
            var profile = MeshKit.Smooth(new[] { new Vector2(0, 0), new Vector2(.055f, 0), new Vector2(.05f, .012f),
                new Vector2(.016f, .03f), new Vector2(.012f, .07f), new Vector2(.022f, .085f), new Vector2(.012f, .1f),
                new Vector2(.02f, .12f), new Vector2(.048f, .15f), new Vector2(.058f, .2f), new Vector2(.054f, .205f),
                new Vector2(.045f, .16f), new Vector2(0, .15f) }, 6);
            // Gold is used unless a non-white tint is set, the same white-means-untinted rule that
            // M applies.
            MeshKit.Part(b, "Cup", MeshKit.Lathe("chalice", profile, 32), Mats.Metal(d.Tint == Color.white ? Mats.Gold : d.Tint, .75f), Vector3.zero, Vector3.one);
            // Gems around the bowl at fixed quarter turns, alternating colours.
            for (var g = 0; g < 4; g++)
            {
                // g × 90° gives 0°, 90°, 180° and 270°. Cosine and sine at radius .052 put the
                // gems on the ±x and ±z axes, so g = 1 sits at (0, .175, .052). Even g takes
                // oxblood and odd g takes azulejo.
                var ang = g * 90 * Mathf.Deg2Rad;
                MeshKit.Part(b, "Gem", MeshKit.Sphere, Mats.Lit(g % 2 == 0 ? Mats.Oxblood : Mats.Azulejo, .9f),
                    new Vector3(Mathf.Cos(ang) * .052f, .175f, Mathf.Sin(ang) * .052f), Vector3.one * .012f);
            }
        }

        static void Candlestick(Transform b, ItemDef d)
        {
            var profile = MeshKit.Smooth(new[] { new Vector2(0, 0), new Vector2(.07f, 0), new Vector2(.065f, .015f),
                new Vector2(.025f, .03f), new Vector2(.018f, .08f), new Vector2(.03f, .1f), new Vector2(.014f, .12f),
                new Vector2(.016f, .22f), new Vector2(.04f, .24f), new Vector2(.04f, .255f), new Vector2(.015f, .255f), new Vector2(0, .25f) }, 6);
            // Brass is used unless a non-white tint replaces it.
            MeshKit.Part(b, "Stick", MeshKit.Lathe("candlestick", profile, 32), Mats.Metal(d.Tint == Color.white ? Mats.Brass : d.Tint, .7f), Vector3.zero, Vector3.one);
            // The candle and wick are stacked above the stick at fixed heights, .3 and .355.
            MeshKit.Part(b, "Candle", MeshKit.Cylinder, Mats.Lit(Mats.Cream, .2f), new Vector3(0, .3f, 0), new Vector3(.026f, .05f, .026f));
            MeshKit.Part(b, "Wick", MeshKit.Cylinder, Mats.Lit(Mats.Ink, .35f), new Vector3(0, .355f, 0), new Vector3(.003f, .008f, .003f));
        }

        static void Vase(Transform b, ItemDef d)
        {
            // Profile lathed about the axis: the form reads as a ceramic jar from any angle.
            var profile = MeshKit.Smooth(new[] { new Vector2(0, 0), new Vector2(.05f, 0), new Vector2(.08f, .05f),
                new Vector2(.095f, .12f), new Vector2(.07f, .2f), new Vector2(.035f, .25f), new Vector2(.04f, .29f),
                new Vector2(.05f, .3f), new Vector2(.03f, .29f), new Vector2(0, .24f) }, 6);
            MeshKit.Part(b, "Jar", MeshKit.Lathe("vase", profile, 32), Mats.Lit(Mats.Porcelain, .85f), Vector3.zero, Vector3.one);
            // The band radius .0955 is just over the .095 profile point near that height, so the
            // ring wraps the jar's surface rather than sinking into it.
            MeshKit.Part(b, "Band1", MeshKit.Lathe("vaseband", new[] { new Vector2(.0955f, 0), new Vector2(.0955f, .02f) }, 32), M(d, Mats.Azulejo, .85f), new Vector3(0, .11f, 0), Vector3.one);
            MeshKit.Part(b, "Band2", MeshKit.Lathe("vaseband2", new[] { new Vector2(.072f, 0), new Vector2(.064f, .012f) }, 32), M(d, Mats.Azulejo, .85f), new Vector3(0, .195f, 0), Vector3.one);
        }

        static void Watch(Transform b, ItemDef d)
        {
            // The case material is shared by the case, crown and bow, so a tint colours all three.
            var cas = Mats.Metal(d.Tint == Color.white ? Mats.Gold : d.Tint, .8f);
            MeshKit.Part(b, "Case", MeshKit.Cylinder, cas, new Vector3(0, .012f, 0), new Vector3(.09f, .012f, .09f));
            MeshKit.Part(b, "Face", MeshKit.Cylinder, Mats.Lit(Mats.Cream, .9f), new Vector3(0, .025f, 0), new Vector3(.075f, .001f, .075f));
            // The hands are flat cubes turned 30° and −70° about y. They sit at height .027, just
            // above the face at .025, so they are drawn over it.
            MeshKit.Part(b, "HandH", MeshKit.Cube, Mats.Lit(Mats.Ink, .35f), new Vector3(.008f, .027f, .01f), new Vector3(.003f, .001f, .022f), new Vector3(0, 30, 0));
            MeshKit.Part(b, "HandM", MeshKit.Cube, Mats.Lit(Mats.Ink, .35f), new Vector3(-.012f, .027f, .005f), new Vector3(.002f, .001f, .032f), new Vector3(0, -70, 0));
            // The crown and bow are turned 90° about x so they stand out from the case's +z edge.
            MeshKit.Part(b, "Crown", MeshKit.Cylinder, cas, new Vector3(0, .012f, .052f), new Vector3(.012f, .006f, .012f), new Vector3(90, 0, 0));
            MeshKit.Part(b, "Bow", MeshKit.Torus(.014f, .003f), cas, new Vector3(0, .012f, .066f), Vector3.one, new Vector3(90, 0, 0));
        }

        static void Dagger(Transform b, ItemDef d)
        {
            var st = Mats.Metal(Mats.Silver, .85f);
            MeshKit.Part(b, "Blade", MeshKit.Cube, st, new Vector3(0, .012f, .1f), new Vector3(.03f, .006f, .2f));
            // The tip is a small square turned 45° about y, which makes a diamond at the blade's
            // front end.
            MeshKit.Part(b, "Tip", MeshKit.Cube, st, new Vector3(0, .012f, .205f), new Vector3(.021f, .006f, .021f), new Vector3(0, 45, 0));
            MeshKit.Part(b, "Guard", MeshKit.Cube, Mats.Metal(Mats.Brass, .6f), new Vector3(0, .012f, -.005f), new Vector3(.09f, .014f, .014f));
            // Only the grip follows the tint; the blade, guard and pommel keep fixed silver and
            // brass.
            MeshKit.Part(b, "Grip", MeshKit.Cylinder, M(d, Mats.Oxblood, .3f), new Vector3(0, .012f, -.05f), new Vector3(.022f, .04f, .022f), new Vector3(90, 0, 0));
            MeshKit.Part(b, "Pommel", MeshKit.Sphere, Mats.Metal(Mats.Brass, .6f), new Vector3(0, .012f, -.095f), Vector3.one * .03f);
        }

        static void Ring(Transform b, ItemDef d)
        {
            MeshKit.Part(b, "Box", MeshKit.Cube, Mats.Lit(Mats.Oxblood, .3f), new Vector3(0, .025f, 0), new Vector3(.08f, .05f, .08f));
            // The lid tilts back 15° about x at the box's rear edge, leaving the velvet and ring
            // visible.
            MeshKit.Part(b, "Lid", MeshKit.Cube, Mats.Lit(Mats.Oxblood, .3f), new Vector3(0, .075f, -.035f), new Vector3(.08f, .05f, .012f), new Vector3(-15, 0, 0));
            MeshKit.Part(b, "Velvet", MeshKit.Cube, Mats.Lit(Mats.Ink, .1f), new Vector3(0, .051f, 0), new Vector3(.07f, .002f, .07f));
            MeshKit.Part(b, "Band", MeshKit.Torus(.014f, .003f), Mats.Metal(d.Tint == Color.white ? Mats.Gold : d.Tint, .85f), new Vector3(0, .066f, 0), Vector3.one, new Vector3(90, 0, 0));
            MeshKit.Part(b, "Stone", MeshKit.Sphere, Mats.Lit(new Color(.6f, .9f, 1f), .95f), new Vector3(0, .082f, 0), Vector3.one * .01f);
        }

        static void MusicBox(Transform b, ItemDef d)
        {
            var wood = M(d, Mats.Walnut, .5f);
            MeshKit.Part(b, "Box", MeshKit.Cube, wood, new Vector3(0, .04f, 0), new Vector3(.16f, .08f, .11f));
            MeshKit.Part(b, "Lid", MeshKit.Cube, wood, new Vector3(0, .085f, 0), new Vector3(.165f, .012f, .115f));
            // The inlay sits at .0915, just above the lid, so it shows on top.
            MeshKit.Part(b, "Inlay", MeshKit.Cube, Mats.Metal(Mats.Gold, .7f), new Vector3(0, .0915f, 0), new Vector3(.11f, .002f, .06f));
            MeshKit.Part(b, "Crank", MeshKit.Cylinder, Mats.Metal(Mats.Brass, .6f), new Vector3(.09f, .04f, 0), new Vector3(.008f, .012f, .008f), new Vector3(0, 0, 90));
            MeshKit.Part(b, "Knob", MeshKit.Sphere, Mats.Metal(Mats.Brass, .6f), new Vector3(.1f, .055f, 0), Vector3.one * .014f);
        }

        static void Mirror(Transform b, ItemDef d)
        {
            var frame = Mats.Metal(d.Tint == Color.white ? Mats.Silver : d.Tint, .75f);
            MeshKit.Part(b, "Frame", MeshKit.Cylinder, frame, new Vector3(0, .01f, .06f), new Vector3(.13f, .008f, .16f));
            // Smoothness and metallic are both 1, and the glass sits .009 above the frame's centre
            // height.
            MeshKit.Part(b, "Glass", MeshKit.Cylinder, Mats.Lit(new Color(.75f, .8f, .85f), 1f, 1f), new Vector3(0, .019f, .06f), new Vector3(.112f, .001f, .142f));
            MeshKit.Part(b, "Handle", MeshKit.Cylinder, frame, new Vector3(0, .01f, -.07f), new Vector3(.02f, .06f, .02f), new Vector3(90, 0, 0));
        }

        static void Fan(Transform b, ItemDef d)
        {
            var slat = M(d, Mats.Oxblood, .3f);
            for (int i = 0; i < 9; i++)
            {
                // Nine slats run from −60° to +60° in 15° steps, with i = 4 pointing straight
                // ahead. Even slats take the tint and odd slats are cream.
                var ang = -60 + i * 15f;
                // The position is set after creation. Rotating (0, h, .1) by the slat's angle puts
                // its centre 0.1 out along its own direction, so every slat radiates from the pin
                // at the origin. Each slat sits 0.0004 higher than the one before, so overlapping
                // slats never share one plane.
                MeshKit.Part(b, "Slat", MeshKit.Cube, i % 2 == 0 ? slat : Mats.Lit(Mats.Cream, .3f), Vector3.zero, new Vector3(.045f, .003f, .2f), new Vector3(0, ang, 0)).transform.localPosition =
                    Quaternion.Euler(0, ang, 0) * new Vector3(0, .003f + i * .0004f, .1f);
            }
            MeshKit.Part(b, "Pin", MeshKit.Cylinder, Mats.Metal(Mats.Gold, .7f), new Vector3(0, .006f, 0), new Vector3(.012f, .006f, .012f));
        }

        static void LuckyCat(Transform b, ItemDef d)
        {
            // Uses the atrium's maneki-neko model when present: a posed copy with its
            // animators disabled, scaled to the 0.24 m height of the primitive.
            var kit = QualavoProps.Instance;
            if (kit && kit.ManekiNeko)
            {
                var cat = Object.Instantiate(kit.ManekiNeko, b);
                cat.transform.localPosition = Vector3.zero; cat.transform.localRotation = Quaternion.identity;
                foreach (var anim in cat.GetComponentsInChildren<Animator>()) anim.enabled = false;
                var bb = new Bounds(); bool init = true;
                // Bounds are taken from world-space renderer bounds. With no renderers, bb keeps
                // zero size, and the .01 floor below keeps the scale finite.
                foreach (var r in cat.GetComponentsInChildren<Renderer>()) if (init) { bb = r.bounds; init = false; } else bb.Encapsulate(r.bounds);
                // For example, a model 0.6 tall gives s = 0.4.
                var s = .24f / Mathf.Max(.01f, bb.size.y);
                cat.transform.localScale *= s;
            }
            else
            {
                // Primitive fallback kept for environments where the pack is absent.
                MeshKit.Part(b, "Cat", MeshKit.Capsule, Mats.Lit(Mats.Porcelain, .9f), new Vector3(0, .1f, 0), new Vector3(.12f, .1f, .1f));
            }
        }

        /// <summary>Plain canvas until the painting material is available — then the
        /// artwork sits inside the frame.</summary>
        static void Painting(Transform b, ItemDef d)
        {
            var kit = QualavoProps.Instance;
            MeshKit.Part(b, "Frame", MeshKit.Cube, Mats.Metal(Mats.Gold, .5f), new Vector3(0, .01f, 0), new Vector3(.30f, .02f, .24f));
            // Uses the atrium kit's painting material when both the kit and that material exist;
            // otherwise it uses a plain olive lit material.
            MeshKit.Part(b, "Canvas", MeshKit.Cube, (kit && kit.PaintingMat) ? kit.PaintingMat : Mats.Lit(Mats.Olive, .35f), new Vector3(0, .021f, 0), new Vector3(.26f, .002f, .20f));
        }

        static void Rosary(Transform b, ItemDef d)
        {
            var wood = M(d, Mats.Walnut, .7f);
            for (int i = 0; i < 24; i++)
            {
                // Places 24 beads 15° apart on an ellipse with radius .07 in x and .09 in z,
                // shifted +.03 in z. The loop's nearest point is at z = −.06, so the cross at −.10
                // hangs beyond it.
                var a = (i / 24f) * Mathf.PI * 2;
                MeshKit.Part(b, "Bead", MeshKit.Sphere, wood, new Vector3(Mathf.Cos(a) * .07f, .008f, Mathf.Sin(a) * .09f + .03f), Vector3.one * .014f);
            }
            MeshKit.Part(b, "CrossV", MeshKit.Cube, Mats.Metal(Mats.Silver, .7f), new Vector3(0, .006f, -.10f), new Vector3(.010f, .006f, .050f));
            MeshKit.Part(b, "CrossH", MeshKit.Cube, Mats.Metal(Mats.Silver, .7f), new Vector3(0, .006f, -.090f), new Vector3(.032f, .006f, .010f));
        }
    }
}
