/*
 * Builds the pawnshop room at runtime under one root object, mostly in world coordinates. Build
 * creates the root and calls Make once. Make adds the counter with its scales, bell and anchors,
 * two shelf units, lamps and signs, then changes doors already in the scene, adds PropKit props
 * and hides SetDressing renderers that fall inside the room. The public anchors and lists are
 * filled only by that single Make call and are read afterwards. DressWithProps depends on Shelves
 * and HangingLamp having already run, so the order of calls in Make matters.
 */
using System.Collections.Generic;
using TMPro;
using Unity.BuildingBlocks.Gameplay;
using UnityEngine;

namespace DorbeBex
{
    /// <summary>
    /// The shop interior: counter, scales, bell, shelves, lamps and signs, all built as children of
    /// the DorbeBex_Shop object.
    /// </summary>
    public class ShopSet : MonoBehaviour
    {
        /// <summary>Height of the counter surface, where items, the scales and the bell stand.</summary>
        public const float CounterTop = 1.02f;

        public const int DoorIndex = 3;

        /// <summary>
        /// World-space spots. The customer stands at z -4.68, in front of the counter at z -3.78,
        /// and the keeper stands behind it at z -3, so the two face each other across the counter.
        /// </summary>
        public static readonly Vector3 CounterCentre = new Vector3(0f, 0f, -3.78f);
        public static readonly Vector3 CustomerSpot = new Vector3(0f, 0.02f, -4.68f);
        public static readonly Vector3 KeeperSpot = new Vector3(0f, 0.02f, -3f);

        /// <summary>Waypoints a customer walks from the street to the counter, ending at CustomerSpot.</summary>
        public static readonly Vector3[] Entry =
        {
            new Vector3(-2.4f, 0.02f, -14.4f),
            new Vector3(0f, 0.02f, -13.1f),
            new Vector3(0f, 0.02f, -11.6f),
            new Vector3(0f, 0.02f, -9.85f),
            new Vector3(0f, 0.02f, -7.4f),
            new Vector3(0f, 0.02f, -5.5f),
            CustomerSpot,
        };

        public static readonly Vector3 StreetDoorZ = new Vector3(0f, 0f, -9.85f);

        /// <summary>
        /// These stay null until Make has run through Build.
        /// </summary>
        public Transform CounterItemSpot { get; private set; }
        public Transform CameraAnchor { get; private set; }
        public Transform InspectAnchor { get; private set; }
        public Transform Bell { get; private set; }
        public Light CounterLamp { get; private set; }

        /// <summary>
        /// Each shelf unit adds 12 slots (three boards with four slots each), so there are 24 after
        /// Make. They are ordered by unit, then board from the bottom up, then x from left to
        /// right. Lamps holds the counter lamp, the hanging lamp light and the two wall lights,
        /// which all flicker; the customer key light is not in this list.
        /// </summary>
        public readonly List<Transform> ShelfSlots = new List<Transform>();
        public readonly List<Light> Lamps = new List<Light>();

        /// <summary>
        /// Holds the two shelf roots in creation order: first the unit at x -3.5, then the unit at
        /// x 3.37. DressWithProps treats index 0 differently.
        /// </summary>
        readonly List<Transform> m_Shelves = new List<Transform>();
        /// <summary>
        /// OpenInnerDoors fills this with entrance door leaves whose world z is below -9.
        /// SetStreetDoor then swings only these.
        /// </summary>
        public readonly List<Transform> StreetLeaves = new List<Transform>();

        /// <summary>
        /// Make is private, so this is the only way to get a populated shop. Adding a ShopSet
        /// component any other way leaves every anchor null.
        /// </summary>
        public static ShopSet Build()
        {
            var go = new GameObject("DorbeBex_Shop");
            var set = go.AddComponent<ShopSet>();
            set.Make();
            return set;
        }

        void Make()
        {
            // Mats defaults, replaced by tinted copies of the QualavoProps wood material when that
            // material exists. Because new Material(...) makes a copy, the tint does not change
            // the prop material itself.
            var walnut = Mats.Lit(Mats.Walnut, 0.45f, 0f);
            var oak = Mats.Lit(Mats.Oak, 0.55f, 0f);
            var props = QualavoProps.Instance;
            if (props && props.WoodMat)
            {
                walnut = new Material(props.WoodMat) { name = "DJ_Walnut" };
                walnut.SetColor("_BaseColor", new Color(0.62f, 0.42f, 0.30f));
                oak = new Material(props.WoodMat) { name = "DJ_Oak" };
                oak.SetColor("_BaseColor", new Color(1.00f, 0.86f, 0.70f));
            }
            var brass = Mats.Metal(Mats.Brass, 0.65f);
            var azulejo = Mats.Lit(Mats.Azulejo, 0.8f, 0f);
            var cream = Mats.Lit(Mats.Cream, 0.5f, 0f);

            var root = transform;

            // The counter root sits at CounterCentre, and everything under it uses local offsets,
            // so moving CounterCentre moves the bell, scales and item spot along with it.
            var counter = new GameObject("Counter").transform;
            counter.SetParent(root, false);
            counter.position = CounterCentre;

            // Solid adds a BoxCollider, so the body, top and shelf boards block movement. The
            // decorative pieces made with MeshKit.Part alone have no collider added here.
            Solid(counter, "Body", MeshKit.Cube, walnut, new Vector3(-0.2f, 0.5f, 0f), new Vector3(2.8f, 0.98f, 0.62f));

            // Counter top: a warm plain material, textured with planks when the art is present.
            var top = Mats.Lit(new Color(1f, 0.93f, 0.85f), 0.45f, 0f);
            // Resources.Load returns null when the texture is missing, and the plain warm material
            // is then used as it is.
            var planks = Resources.Load<Texture2D>("Art/Planks");
            if (planks)
            {
                top = new Material(top) { name = "DJ_CounterTop" };
                top.SetTexture("_BaseMap", planks);
                top.SetTextureScale("_BaseMap", new Vector2(2.2f, 1f));
            }
            Solid(counter, "Top", MeshKit.Cube, top,
                new Vector3(-0.2f, 1f, 0f), new Vector3(2.95f, 0.05f, 0.74f)).transform.localRotation = Quaternion.identity;

            // Front panels with painted tiles.
            for (int i = 0; i < 4; i++)
            {
                // The four x values are -1.25, -0.55, 0.15 and 0.85, centred on -0.2 like the
                // body. Panel, tile and diamond move slightly further toward -z each time, so each
                // layer sits in front of the one before it on the customer side.
                float x = -1.05f + i * 0.7f - 0.2f;
                MeshKit.Part(counter, "Panel", MeshKit.Cube, oak, new Vector3(x, 0.52f, -0.315f), new Vector3(0.56f, 0.7f, 0.02f), default(Vector3));
                MeshKit.Part(counter, "Tile", MeshKit.Cube, azulejo, new Vector3(x, 0.52f, -0.327f), new Vector3(0.36f, 0.46f, 0.01f), default(Vector3));
                // The 45° roll turns the small square into a diamond in the middle of each tile.
                MeshKit.Part(counter, "TileC", MeshKit.Cube, cream, new Vector3(x, 0.52f, -0.333f), new Vector3(0.14f, 0.14f, 0.01f), new Vector3(0f, 0f, 45f));
            }
            MeshKit.Part(counter, "Rail", MeshKit.Cube, brass, new Vector3(-0.2f, 0.06f, -0.33f), new Vector3(2.8f, 0.04f, 0.02f), default(Vector3));
            MeshKit.Part(counter, "Ledger", MeshKit.Cube, Mats.Lit(Mats.Oxblood, 0.3f, 0f), new Vector3(0.95f, 1.04f, 0.12f), new Vector3(0.32f, 0.04f, 0.24f), new Vector3(0f, -12f, 0f));
            MeshKit.Part(counter, "LedgerPages", MeshKit.Cube, cream, new Vector3(0.95f, 1.065f, 0.12f), new Vector3(0.3f, 0.01f, 0.22f), new Vector3(0f, -12f, 0f));

            // The scales stand at the left end of the counter top, in counter-local coordinates.
            Scales(counter, brass, new Vector3(-1.2f, CounterTop, 0.1f));

            // The bell is kept as a public transform for other code. Its base, dome and knob are
            // stacked upward from the counter top.
            Bell = new GameObject("Bell").transform;
            Bell.SetParent(counter, false);
            Bell.localPosition = new Vector3(0.62f, CounterTop, -0.2f);
            MeshKit.Part(Bell, "Base", MeshKit.Cylinder, walnut, new Vector3(0f, 0.01f, 0f), new Vector3(0.09f, 0.01f, 0.09f), default(Vector3));
            // The radius/height profile is smoothed and then turned into a 32-sided lathe mesh,
            // going from a 0.045 rim up to a point at 0.055.
            MeshKit.Part(Bell, "Dome", MeshKit.Lathe("bell", MeshKit.Smooth(new[]
            {
                new Vector2(0.045f, 0f), new Vector2(0.04f, 0.02f), new Vector2(0.025f, 0.045f), new Vector2(0f, 0.055f),
            }, 5), 32), brass, new Vector3(0f, 0.02f, 0f), Vector3.one, default(Vector3));
            MeshKit.Part(Bell, "Knob", MeshKit.Sphere, brass, new Vector3(0f, 0.08f, 0f), Vector3.one * 0.015f, default(Vector3));

            // World position = CounterCentre + (0.22, 1.02, 0.16) = (0.22, 1.02, -3.62), just
            // right of centre on the top.
            CounterItemSpot = new GameObject("ItemSpot").transform;
            CounterItemSpot.SetParent(counter, false);
            CounterItemSpot.localPosition = new Vector3(0.22f, CounterTop, 0.16f);

            CameraAnchor = new GameObject("CounterView").transform;
            CameraAnchor.SetParent(root, false);
            // World position (0, 1.66, -2.95) at about eye height above the keeper. A yaw of 180°
            // looks toward -z, at the counter and the customer, and the 11° pitch tilts the view
            // down.
            CameraAnchor.position = KeeperSpot + new Vector3(0f, 1.64f, 0.05f);
            CameraAnchor.rotation = Quaternion.Euler(11f, 180f, 0f);

            // Parented to the camera anchor, so it stays 0.5 in front of and just below the view
            // wherever that anchor is moved.
            InspectAnchor = new GameObject("InspectSpot").transform;
            InspectAnchor.SetParent(CameraAnchor, false);
            InspectAnchor.localPosition = new Vector3(0f, -0.05f, 0.5f);

            // The units stand at opposite walls and are yawed ±90°. Their boards, at local +z,
            // face the middle of the room.
            Shelves(root, walnut, oak, new Vector3(-3.5f, 0f, -3.8f), 90f);
            Shelves(root, walnut, oak, new Vector3(3.37f, 0f, -3.8f), -90f);

            // Lamp takes a world position, so this lamp sits on the left of the counter top at z
            // -3.55.
            CounterLamp = Lamp(root, brass, new Vector3(-1.05f, CounterTop, -3.55f), 1.1f, 4f, true);
            Lamps.Add(CounterLamp);
            Lamps.Add(HangingLamp(root, brass, new Vector3(0f, 3f, -3.9f)));

            // Key light on the customer's face.
            var customerKey = new GameObject("CustomerKey").AddComponent<Light>();
            customerKey.transform.SetParent(root, false);
            customerKey.transform.position = KeeperSpot + new Vector3(0.7f, 2.2f, 0.2f);
            // Aimed 1.55 above CustomerSpot, about face height.
            customerKey.transform.LookAt(CustomerSpot + Vector3.up * 1.55f);
            customerKey.type = LightType.Spot;
            customerKey.spotAngle = 38f;
            customerKey.innerSpotAngle = 18f;
            customerKey.range = 5f;
            customerKey.intensity = 2.2f;
            customerKey.color = new Color(1f, 0.82f, 0.62f);
            customerKey.shadows = LightShadows.Soft;

            // isLocal is false, so these positions are world positions for two plain wall lights
            // beside the shelf units.
            Lamps.Add(Light(root, new Vector3(-2.9f, 2.2f, -3.8f), 0.6f, 3f, false, false));
            Lamps.Add(Light(root, new Vector3(2.8f, 2.2f, -3.8f), 0.6f, 3f, false, false));

            // Doors are handled after the room is built. Props come next because DressWithProps
            // needs m_Shelves, ShelfSlots and the HangingLamp child.
            Sign(root, oak, brass);
            DoorBoard(root);
            OpenInnerDoors();
            DressWithProps();

            // Hide scene dressing that would sit inside the shop room.
            var dressing = GameObject.Find("SetDressing");
            if (dressing)
            {
                foreach (var r in dressing.GetComponentsInChildren<Renderer>())
                {
                    var c = r.bounds.center;
                    // The box is z between -5.3 and -2.3, |x| under 3.8 and y under 2.6. A
                    // renderer centred at (1, 1, -4) has its whole GameObject turned off, while
                    // one at (1, 3, -4) stays.
                    if (c.z < -2.3f && c.z > -5.3f && Mathf.Abs(c.x) < 3.8f && c.y < 2.6f)
                        r.gameObject.SetActive(false);
                }
            }
        }

        void DressWithProps()
        {
            // Without a prop kit the room keeps only its built meshes.
            if (!PropKit.Get())
                return;

            var root = transform;
            // Counter props are world positions relative to CounterCentre. The key uses a y of
            // 1.025 instead of CounterTop.
            PropKit.Spawn("Coin_Pile_2", root, CounterCentre + new Vector3(-0.85f, CounterTop, 0.22f), 25f, 1f);
            PropKit.Spawn("Candle_2", root, CounterCentre + new Vector3(-1.4f, CounterTop, 0.26f), 0f, 1f);
            PropKit.Spawn("Key_Gold", root, CounterCentre + new Vector3(0.62f, 1.025f, 0.3f), 70f, 1f);
            PropKit.Spawn("Scroll_1", root, CounterCentre + new Vector3(-0.45f, CounterTop, 0.3f), 80f, 1f);

            for (int i = 0; i < m_Shelves.Count; i++)
            {
                var shelf = m_Shelves[i];
                bool first = i == 0;
                // The y of 1.97 sits just above the top board at 1.95, which has no slots. The
                // first unit gets books, a potion and a chest, and the second gets other books, a
                // candlestick and a barrel.
                PropKit.Spawn(first ? "BookGroup_Small_1" : "BookGroup_Small_2", shelf, new Vector3(-0.7f, 1.97f, 0.2f), 0f, 1f);
                PropKit.Spawn("SmallBottles_1", shelf, new Vector3(-0.2f, 1.97f, 0.22f), 0f, 1f);
                PropKit.Spawn(first ? "Potion_2" : "CandleStick_Triple", shelf, new Vector3(0.3f, 1.97f, 0.2f), 0f, 1f);
                PropKit.Spawn("Book_Stack_1", shelf, new Vector3(0.72f, 1.97f, 0.2f), 15f, 1f);
                // The chest or barrel stands on the floor 0.75 out in front of the unit. The chest
                // is turned 180° and scaled 0.55, and the barrel is scaled 0.7.
                PropKit.Spawn(first ? "Chest_Wood" : "Barrel", shelf, new Vector3(first ? 0.3f : -0.55f, 0f, 0.75f), first ? 180f : 0f, first ? 0.55f : 0.7f);
            }

            var small = new[] { "Potion_1", "Mug", "BookGroup_Small_3", "Pouch_Large", "Candle_1", "SmallBottle", "Book_7", "Bottle_1" };
            // Fills every third slot starting at 2: with 24 slots that is 2, 5, …, 23, giving
            // eight props, one per name. The yaw n*37%60-30 gives -30 for n=0, 7 for n=1 and -16
            // for n=2. If there are more slots, the names wrap around.
            for (int slot = 2, n = 0; slot < ShelfSlots.Count; slot += 3, n++)
                PropKit.Spawn(small[n % small.Length], ShelfSlots[slot], Vector3.zero, n * 37 % 60 - 30, 1f);

            PropKit.Spawn("Crate_Wooden", root, new Vector3(-2.95f, 0f, -4.6f), 10f, 0.7f);
            PropKit.Spawn("Bag", root, new Vector3(-2.3f, 0f, -4.75f), -20f, 0.7f);
            PropKit.Spawn("Barrel", root, new Vector3(2.9f, 0f, -4.65f), 0f, 0.75f);

            // A chandelier replaces the built hanging lamp's meshes; its light stays.
            var hanging = transform.Find("HangingLamp");
            if (PropKit.Spawn("Chandelier", root, new Vector3(0f, 3.72f, -3.9f), 0f, 0.8f) && hanging)
            {
                foreach (var r in hanging.GetComponentsInChildren<Renderer>())
                    r.enabled = false;
            }
        }

        void OpenInnerDoors()
        {
            // Every Interactable whose name contains "_door", active or not, is shut off: its Zone
            // object, the component and its own GameObject.
            foreach (var interactable in FindObjectsByType<Interactable>(FindObjectsInactive.Include))
            {
                if (!interactable.name.Contains("_door"))
                    continue;
                if (interactable.Zone)
                    interactable.Zone.gameObject.SetActive(false);
                interactable.enabled = false;
                interactable.gameObject.SetActive(false);
            }

            // Animators on the leaf or its parents are disabled, so they cannot overwrite the
            // rotations set here or in SetStreetDoor.
            foreach (var leaf in FindObjectsByType<Transform>(FindObjectsInactive.Include))
            {
                if (!leaf.name.StartsWith("Geo_EntranceDoor_"))
                    continue;
                foreach (var animator in leaf.GetComponentsInParent<Animator>(true))
                    animator.enabled = false;
                bool left = leaf.name.EndsWith("Left");
                // Leaves beyond z -9 are the street doors and are only recorded. Inner leaves are
                // swung open to -100° for a name ending in Left and +100° otherwise.
                if (leaf.position.z < -9f)
                    StreetLeaves.Add(leaf);
                else
                    leaf.localRotation = Quaternion.Euler(0f, left ? -100f : 100f, 0f);
            }
        }

        /// <summary>
        /// Sets an absolute local yaw scaled by open: 0 gives zero rotation, 1 gives ±95°, and 0.5
        /// gives ±47.5°. Left leaves turn negative. Values are not clamped, and nothing happens
        /// when StreetLeaves is empty.
        /// </summary>
        public void SetStreetDoor(float open)
        {
            foreach (var leaf in StreetLeaves)
                leaf.localRotation = Quaternion.Euler(0f, (leaf.name.EndsWith("Left") ? -95f : 95f) * open, 0f);
        }

        static GameObject Solid(Transform p, string n, Mesh m, Material mat, Vector3 pos, Vector3 scale)
        {
            var go = MeshKit.Part(p, n, m, mat, pos, scale, default(Vector3));
            go.AddComponent<BoxCollider>();
            return go;
        }

        /// <summary>
        /// Built in counter-local space at the given point: foot, post and beam, then a chain and a
        /// lathed pan at x = -0.15 and x = 0.15.
        /// </summary>
        void Scales(Transform p, Material brass, Vector3 at)
        {
            var scales = new GameObject("Scales").transform;
            scales.SetParent(p, false);
            scales.localPosition = at;
            MeshKit.Part(scales, "Foot", MeshKit.Cylinder, brass, new Vector3(0f, 0.01f, 0f), new Vector3(0.12f, 0.01f, 0.12f), default(Vector3));
            MeshKit.Part(scales, "Post", MeshKit.Cylinder, brass, new Vector3(0f, 0.15f, 0f), new Vector3(0.015f, 0.14f, 0.015f), default(Vector3));
            MeshKit.Part(scales, "Beam", MeshKit.Cube, brass, new Vector3(0f, 0.29f, 0f), new Vector3(0.32f, 0.01f, 0.012f), default(Vector3));
            foreach (var x in new[] { -0.15f, 0.15f })
            {
                MeshKit.Part(scales, "Chain", MeshKit.Cylinder, brass, new Vector3(x, 0.2f, 0f), new Vector3(0.003f, 0.09f, 0.003f), default(Vector3));
                MeshKit.Part(scales, "Pan", MeshKit.Lathe("pan", new[]
                {
                    new Vector2(0f, 0f), new Vector2(0.06f, 0.015f), new Vector2(0.065f, 0.02f),
                }, 32), brass, new Vector3(x, 0.1f, 0f), Vector3.one, default(Vector3));
            }
        }

        /// <summary>
        /// The unit is placed in world space with the given yaw and registered in m_Shelves before
        /// its parts are made.
        /// </summary>
        void Shelves(Transform p, Material walnut, Material oak, Vector3 at, float yaw)
        {
            var shelves = new GameObject("Shelves").transform;
            shelves.SetParent(p, false);
            shelves.position = at;
            shelves.rotation = Quaternion.Euler(0f, yaw, 0f);
            m_Shelves.Add(shelves);

            Solid(shelves, "Back", MeshKit.Cube, walnut, new Vector3(0f, 1.1f, 0.02f), new Vector3(2.1f, 2.2f, 0.04f));
            Solid(shelves, "SideL", MeshKit.Cube, walnut, new Vector3(-1.05f, 1.1f, 0.2f), new Vector3(0.05f, 2.2f, 0.4f));
            Solid(shelves, "SideR", MeshKit.Cube, walnut, new Vector3(1.05f, 1.1f, 0.2f), new Vector3(0.05f, 2.2f, 0.4f));
            foreach (var y in new[] { 0.45f, 0.95f, 1.45f, 1.95f })
            {
                Solid(shelves, "Board", MeshKit.Cube, oak, new Vector3(0f, y, 0.2f), new Vector3(2.1f, 0.04f, 0.4f));
                // The top board carries the fixed props; the lower ones get slots.
                if (y <= 1.9f)
                {
                    for (int i = 0; i < 4; i++)
                    {
                        var slot = new GameObject("Slot").transform;
                        slot.SetParent(shelves, false);
                        // Slot x values are -0.75, -0.25, 0.25 and 0.75, placed 0.02 above the
                        // board and yawed 180° within the unit.
                        slot.localPosition = new Vector3(-0.75f + i * 0.5f, y + 0.02f, 0.22f);
                        slot.localRotation = Quaternion.Euler(0f, 180f, 0f);
                        ShelfSlots.Add(slot);
                    }
                }
            }
            Solid(shelves, "Kick", MeshKit.Cube, walnut, new Vector3(0f, 0.08f, 0.2f), new Vector3(2.1f, 0.16f, 0.4f));
        }

        /// <summary>
        /// Places a lathed brass base and a glowing glass chimney at a world position. It returns
        /// the flickering light 0.26 above the base, at the top of the glass.
        /// </summary>
        Light Lamp(Transform p, Material brass, Vector3 at, float intensity, float range, bool shadows)
        {
            var lamp = new GameObject("OilLamp").transform;
            lamp.SetParent(p, false);
            lamp.position = at;
            MeshKit.Part(lamp, "Base", MeshKit.Lathe("lampbase", MeshKit.Smooth(new[]
            {
                new Vector2(0f, 0f), new Vector2(0.07f, 0f), new Vector2(0.06f, 0.03f), new Vector2(0.03f, 0.06f),
                new Vector2(0.05f, 0.12f), new Vector2(0.02f, 0.16f), new Vector2(0f, 0.16f),
            }, 4), 32), brass, Vector3.zero, Vector3.one, default(Vector3));
            MeshKit.Part(lamp, "Glass", MeshKit.Lathe("lampglass", MeshKit.Smooth(new[]
            {
                new Vector2(0.02f, 0f), new Vector2(0.05f, 0.06f), new Vector2(0.03f, 0.18f), new Vector2(0.025f, 0.22f),
            }, 4), 32), Mats.Glow(new Color(1f, 0.75f, 0.45f), 1.6f), new Vector3(0f, 0.16f, 0f), Vector3.one, default(Vector3));
            return Light(lamp, new Vector3(0f, 0.26f, 0f), intensity, range, shadows, true);
        }

        /// <summary>
        /// Its name is the one DressWithProps looks up to hide these meshes under a chandelier. The
        /// light sits just below the flame sphere.
        /// </summary>
        Light HangingLamp(Transform p, Material brass, Vector3 at)
        {
            var lamp = new GameObject("HangingLamp").transform;
            lamp.SetParent(p, false);
            lamp.position = at;
            MeshKit.Part(lamp, "Chain", MeshKit.Cylinder, brass, new Vector3(0f, 0.35f, 0f), new Vector3(0.01f, 0.35f, 0.01f), default(Vector3));
            MeshKit.Part(lamp, "Cage", MeshKit.Lathe("lantern", MeshKit.Smooth(new[]
            {
                new Vector2(0.02f, -0.25f), new Vector2(0.1f, -0.2f), new Vector2(0.13f, -0.05f), new Vector2(0.1f, 0.08f), new Vector2(0.03f, 0.12f),
            }, 4), 8), brass, Vector3.zero, Vector3.one, default(Vector3));
            MeshKit.Part(lamp, "Flame", MeshKit.Sphere, Mats.Glow(new Color(1f, 0.7f, 0.35f), 3f), new Vector3(0f, -0.08f, 0f), new Vector3(0.05f, 0.09f, 0.05f), default(Vector3));
            return Light(lamp, new Vector3(0f, -0.12f, 0f), 1.6f, 5.5f, true, true);
        }

        /// <summary>
        /// isLocal chooses whether the position is local to p or in world space. Every light made
        /// here is a warm point light with Flicker.
        /// </summary>
        static Light Light(Transform p, Vector3 local, float intensity, float range, bool shadows = false, bool isLocal = false)
        {
            var go = new GameObject("Light");
            go.transform.SetParent(p, false);
            if (isLocal)
                go.transform.localPosition = local;
            else
                go.transform.position = local;
            var light = go.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(1f, 0.72f, 0.45f);
            light.intensity = intensity;
            light.range = range;
            light.shadows = shadows ? LightShadows.Soft : LightShadows.None;
            // Flicker reads the Light in its Awake, so the Light must be added first. Base is set
            // to the starting intensity so the flicker varies around it.
            go.AddComponent<Flicker>().Base = intensity;
            return light;
        }

        void DoorBoard(Transform p)
        {
            var board = new GameObject("DoorBoard").transform;
            board.SetParent(p, false);
            // Hangs at z -4.9, just beyond the customer spot, on the far side of the customer as
            // seen from the keeper.
            board.position = new Vector3(0f, 2.36f, -4.9f);
            board.rotation = Quaternion.identity;
            MeshKit.Part(board, "Board", MeshKit.Cube, Mats.Lit(new Color(0.42f, 0.1f, 0.09f), 0.35f, 0f), Vector3.zero, new Vector3(1.3f, 0.26f, 0.04f), default(Vector3));
            MeshKit.Part(board, "Trim", MeshKit.Cube, Mats.Metal(Mats.Gold, 0.5f), new Vector3(0f, 0f, -0.006f), new Vector3(1.36f, 0.31f, 0.03f), default(Vector3));

            var text = new GameObject("Text").AddComponent<TextMeshPro>();
            text.transform.SetParent(board, false);
            text.transform.localPosition = new Vector3(0f, 0.005f, 0.024f);
            // Turned 180° inside the unrotated board so the lettering reads from +z, where the
            // counter view is.
            text.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
            text.font = Ui.Serif;
            text.fontSize = 0.95f;
            text.alignment = TextAlignmentOptions.Center;
            text.color = new Color(1f, 0.86f, 0.52f);
            text.rectTransform.sizeDelta = new Vector2(1.26f, 0.24f);
            text.text = "SE COMPRA · SE VENDE · SE EMPEÑA";
        }

        void Sign(Transform p, Material oak, Material brass)
        {
            var sign = new GameObject("ShopSign").transform;
            sign.SetParent(p, false);
            sign.position = new Vector3(0f, 3.42f, -2.9f);
            // The board is yawed 180° and its texts are turned another 180° within it, so the
            // lettering ends up facing -z, toward the customer arriving along Entry.
            sign.rotation = Quaternion.Euler(0f, 180f, 0f);
            MeshKit.Part(sign, "Board", MeshKit.Cube, Mats.Lit(new Color(0.2f, 0.28f, 0.5f), 0.4f, 0f), Vector3.zero, new Vector3(2.6f, 0.55f, 0.05f), default(Vector3));
            MeshKit.Part(sign, "Frame", MeshKit.Cube, Mats.Metal(Mats.Gold, 0.5f), new Vector3(0f, 0f, 0.01f), new Vector3(2.7f, 0.63f, 0.03f), default(Vector3));

            var title = new GameObject("Text").AddComponent<TextMeshPro>();
            title.transform.SetParent(sign, false);
            title.transform.localPosition = new Vector3(0f, 0.06f, 0.04f);
            title.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
            title.font = Ui.Serif;
            title.fontSize = 2.6f;
            title.alignment = TextAlignmentOptions.Center;
            title.color = new Color(1f, 0.85f, 0.5f);
            title.rectTransform.sizeDelta = new Vector2(2.5f, 0.4f);
            title.text = "CASA DE EMPEÑOS";

            var sub = new GameObject("Sub").AddComponent<TextMeshPro>();
            sub.transform.SetParent(sign, false);
            sub.transform.localPosition = new Vector3(0f, -0.16f, 0.04f);
            sub.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
            sub.font = Ui.Script;
            sub.fontSize = 1.5f;
            sub.alignment = TextAlignmentOptions.Center;
            sub.color = Mats.Cream;
            sub.rectTransform.sizeDelta = new Vector2(2.5f, 0.3f);
            sub.text = "de Don José de la Piedra";
        }
    }
}
