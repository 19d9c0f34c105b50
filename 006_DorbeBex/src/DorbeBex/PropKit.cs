/*
 * Builds a named prefab library and, for each legend item, a small figure that trails its
 * searcher's home spot. PropKit loads one asset from Resources and caches it in a static field, so
 * Spawn can find a prefab by exact name and instantiate it under a parent with an extra yaw and
 * scale. LegendSign.Make picks a body from the prefix of the item id, and each builder parents its
 * meshes under the sign. Each frame, Update eases the sign toward the searcher's home and animates
 * the body according to the name of the child kept in m_A. The sign destroys itself once its
 * searcher is destroyed.
 */
using UnityEngine;

namespace DorbeBex
{
    /// <summary>Prefab library loaded from Resources; spawns a prop by its prefab name.</summary>
    public class PropKit : ScriptableObject
    {
        /// <summary>
        /// Spawn matches these by GameObject name, skips null entries, and returns the first match
        /// in array order when names repeat.
        /// </summary>
        public GameObject[] Props;
        /// <summary>
        /// Unity's overloaded bool test treats a destroyed or unloaded asset as missing, so Get
        /// reloads it in that case instead of returning a dead reference.
        /// </summary>
        static PropKit s_Kit;

        /// <summary>
        /// Returns null when no PropKit asset exists at that Resources path, and every later call
        /// tries the load again.
        /// </summary>
        public static PropKit Get()
        {
            if (!s_Kit) s_Kit = Resources.Load<PropKit>("Props/PropKit");
            return s_Kit;
        }

        /// <summary>
        /// Returns null when the kit, its list or a prefab of that name is missing, so callers must
        /// check the result before using it.
        /// </summary>
        public static GameObject Spawn(string name, Transform parent, Vector3 localPos, float yaw = 0f, float scale = 1f)
        {
            var kit = Get();
            if (!kit || kit.Props == null) return null;
            foreach (var p in kit.Props)
                if (p && p.name == name)
                {
                    var go = Instantiate(p, parent);
                    go.transform.localPosition = localPos;
                    // The yaw is applied on top of the prefab's own rotation rather than replacing
                    // it, so a prefab authored tilted keeps its tilt; yaw 90 adds a quarter turn
                    // about the parent's up axis.
                    go.transform.localRotation = Quaternion.Euler(0, yaw, 0) * p.transform.localRotation;
                    // Scale multiplies the prefab's own scale per axis, so a prefab at (1,2,1)
                    // spawned with scale 0.5 ends at (0.5,1,0.5).
                    go.transform.localScale = p.transform.localScale * scale;
                    return go;
                }
            return null;
        }
    }

    /// <summary>`Legend_&lt;itemId&gt;`: a legend's figure that follows its searcher's home spot.</summary>
    public class LegendSign : MonoBehaviour
    {
        /// <summary>
        /// Searcher whose Home the sign follows; Update destroys the sign once this reference tests
        /// false.
        /// </summary>
        Stirring m_St;
        /// <summary>
        /// Update chooses its animation by the name of the child held in m_A; when m_A is null the
        /// switch sees an empty string and only the following step runs.
        /// </summary>
        Transform m_A, m_B;
        /// <summary>
        /// The countdown starts at 0, so the first Update of the duende picks a dart target at
        /// once.
        /// </summary>
        Vector3 m_Dart, m_DartTo; float m_DartT;
        /// <summary>
        /// A random phase in [0,10) is added to Time.time so that several signs don't bob and blink
        /// in step.
        /// </summary>
        float m_Seed;

        /// <summary>
        /// st must be non-null. The body is chosen by the text before the first underscore, so
        /// "ring_02" gives "ring" and an id without an underscore is used whole. A null Id becomes
        /// "", falls to default, and the half-built object is destroyed and null returned.
        /// </summary>
        public static LegendSign Make(Stirring st)
        {
            string id = st.Item.Def.Id ?? "";
            var o = new GameObject("Legend_" + id).AddComponent<LegendSign>();
            o.m_St  = st;
            o.m_Seed = Random.value * 10f;
            // Starting exactly at Home means the ease in Update begins with no gap to close.
            o.transform.position = st.Home;
            switch (id.Split('_')[0])
            {
                case "musicbox": o.Compana(3, true, 0.62f); break;    // Santa Compaña itself
                case "ring":     o.Compana(2, false, 0.7f); break;    // the Grail Knights
                case "fan":      o.Duende(); break;                   // the Lost Duende
                case "dagger":   o.Candil(); break;                   // The Silver Lamp
                case "mirror":   o.Barber(); break;                   // the Wandering Barber
                case "candle":   o.Skull(); break;                    // the skull
                case "watch":    o.Eye(); break;                      // the evil eye
                default: Destroy(o.gameObject); return null;
            }
            return o;
        }

        // --- known legends: distinct geometric bodies built from simple meshes
        // Santa Compaña: figures processing in single file around a small circle.
        void Compana(int souls, bool candles, float scale)
        {
            // There are 17 points for 16 steps, so the first and last both sit at angle 0 and
            // close the ring of radius 1.1; for example, i = 4 gives t = π/2 and the point (0, 0,
            // 1.1).
            var loop = new Vector3[17];
            for (int i = 0; i < loop.Length; i++)
            {
                float t = i / 16f * Mathf.PI * 2f;
                loop[i] = new Vector3(Mathf.Cos(t) * 1.1f, 0f, Mathf.Sin(t) * 1.1f);
            }
            var p = Procession.Build(loop, souls, 2.5f, true, candles, scale);
            p.Speed = 0.55f; p.Spacing = 2.2f; p.VanishNear = 1.5f;
            p.transform.SetParent(transform, false);
        }
        // The duende: just a pair of golden glint eyes (a). Eyeballs dart (b);
        // he looks at the player always (d) and blinks (c).
        void Duende()
        {
            m_A = new GameObject("DuendeEyes").transform; m_A.SetParent(transform, false);
            var mat = Mats.Glow(new Color(1f, .75f, .2f), 4f);
            MeshKit.Part(m_A, "L", MeshKit.Sphere, mat, new Vector3(-.035f, 0f, 0f), new Vector3(.03f, .02f, .02f), default);
            MeshKit.Part(m_A, "R", MeshKit.Sphere, mat, new Vector3( .035f, 0f, 0f), new Vector3(.03f, .02f, .02f), default);
            // The current and target offsets start equal, so the eyes hold still until the first
            // timer expiry picks a new target.
            m_Dart = m_DartTo = new Vector3(.6f, .35f, 0f);
        }
        // The silver lamp: a tiny lit lamp; its flame is a real point light.
        void Candil()
        {
            m_A = new GameObject("Candil").transform; m_A.SetParent(transform, false);
            m_A.localScale = Vector3.one * 1.8f;
            var brass = Mats.Metal(Mats.Brass, 0.6f);
            MeshKit.Part(m_A, "Bowl", MeshKit.Lathe("candilBowl", new Vector2[]{ new Vector2(0,0), new Vector2(.07f,.01f), new Vector2(.09f,.04f), new Vector2(.06f,.06f), new Vector2(0,.06f) }, 16),
                brass, Vector3.zero, Vector3.one);
            MeshKit.Part(m_A, "Spout", MeshKit.Cylinder, brass, new Vector3(0,.045f,.1f), new Vector3(.025f,.04f,.025f), new Vector3(70,0,0));
            MeshKit.Part(m_A, "Hook",  MeshKit.Torus(.04f, .006f, 12, 6), brass, new Vector3(0,.12f,-.03f), Vector3.one, new Vector3(0,90,0));
            var flame = MeshKit.Part(m_A, "Flame", MeshKit.Sphere, Mats.Glow(new Color(1f,.7f,.35f), 4f), new Vector3(0,.085f,.13f), new Vector3(.025f,.05f,.025f));
            var lt = flame.AddComponent<Light>(); lt.type = LightType.Point; lt.range = 3.5f; lt.intensity = 1.8f; lt.color = new Color(1f,.72f,.42f); lt.shadows = LightShadows.None;
        }
        // The wandering barber: a single still procession figure with pale glowing eyes.
        void Barber()
        {
            var h = Procession.Build(new Vector3[]{ new Vector3(.75f, 0f, 0f), new Vector3(.75f, 0f, .01f) }, 1, 0.01f, false, false, 0.95f);
            h.transform.SetParent(transform, false);
            // Disabling the component stops Unity calling its Update, which keeps the single
            // figure standing still.
            h.enabled = false;
            m_A = h.transform;
            var eyeMat = Mats.Glow(new Color(.75f,.85f,1f), 3f);
            // Assumes Build created at least one child; GetChild(0) throws if there is none.
            var figure = h.transform.GetChild(0);
            MeshKit.Part(figure, "EyeL", MeshKit.Sphere, eyeMat, new Vector3(-.045f,1.58f,.17f), Vector3.one*.022f);
            MeshKit.Part(figure, "EyeR", MeshKit.Sphere, eyeMat, new Vector3( .045f,1.58f,.17f), Vector3.one*.022f);
        }
        // The skull: a bone-pale skull with dark sockets and a faint cold light in front of it.
        void Skull()
        {
            m_A = new GameObject("Skull").transform; m_A.SetParent(transform, false);
            m_A.localScale = Vector3.one * 1.7f;
            var bone = Mats.Lit(new Color(.86f,.82f,.72f), .25f, 0f);
            var black = Mats.Lit(Color.black, 0f, 0f);
            MeshKit.Part(m_A, "Cranium", MeshKit.Sphere, bone, Vector3.zero, new Vector3(.20f,.20f,.22f));
            MeshKit.Part(m_A, "Jaw", MeshKit.Sphere, bone, new Vector3(0,-.09f,.04f), new Vector3(.13f,.08f,.13f));
            MeshKit.Part(m_A, "EyeL", MeshKit.Sphere, black, new Vector3(-.045f,0,.09f), new Vector3(.055f,.06f,.04f));
            MeshKit.Part(m_A, "EyeR", MeshKit.Sphere, black, new Vector3( .045f,0,.09f), new Vector3(.055f,.06f,.04f));
            MeshKit.Part(m_A, "Nose", MeshKit.Sphere, black, new Vector3(0,-.045f,.10f), new Vector3(.025f,.035f,.02f));
            // The parent's 1.7 scale also scales this local offset, placing the light about 0.51
            // units in front of the skull when the sign itself is unscaled.
            var g = new GameObject("Pale").AddComponent<Light>(); g.transform.SetParent(m_A, false); g.transform.localPosition = new Vector3(0,0,.3f);
            g.type = LightType.Point; g.range = 1.2f; g.intensity = .8f; g.color = new Color(.7f,.85f,1f); g.shadows = LightShadows.None;
        }
        // The evil eye: no body — just white, iris and pupil, drifting and blinking while fixed on you.
        void Eye()
        {
            m_A = new GameObject("EvilEye").transform; m_A.SetParent(transform, false);
            MeshKit.Part(m_A, "White", MeshKit.Sphere, Mats.Glow(new Color(.95f,.93f,.9f), 1.4f), Vector3.zero, new Vector3(.24f,.16f,.10f));
            MeshKit.Part(m_A, "Iris",  MeshKit.Sphere, Mats.Glow(new Color(.15f,.35f,.9f), 2f), new Vector3(0,0,.04f), new Vector3(.10f,.10f,.04f));
            MeshKit.Part(m_A, "Pupil", MeshKit.Sphere, Mats.Lit(Color.black, 0f, 0f), new Vector3(0,0,.055f), new Vector3(.045f,.045f,.02f));
        }
        void Update()
        {
            if (!m_St) { Destroy(gameObject); return; }    // the searcher is gone → dismiss
            // Each frame closes a fraction deltaTime*3 of the gap, about 5% at 60 fps; frames
            // longer than a third of a second push the factor to 1 and the sign snaps to Home.
            transform.position = Vector3.Lerp(transform.position, m_St.Home, Time.deltaTime * 3f);
            float t = Time.time + m_Seed;
            var cam = Camera.main;
            switch (m_A ? m_A.name : "")
            {
                case "DuendeEyes":
                    // (b) the eyes dart to a new spot around the home point every so often
                    m_DartT -= Time.deltaTime;
                    if (m_DartT <= 0f)
                    {
                        // The next dart comes after 0.6 to 1.6 seconds, toward a point on a ring
                        // of radius 0.5 to 1.4 at a height of 0.15 to 0.9.
                        m_DartT = Random.Range(0.6f, 1.6f);
                        float a = Random.value * Mathf.PI * 2f, dist = Random.Range(0.5f, 1.4f);
                        m_DartTo = new Vector3(Mathf.Cos(a) * dist, Random.Range(0.15f, 0.9f), Mathf.Sin(a) * dist);
                    }
                    m_Dart = Vector3.Lerp(m_Dart, m_DartTo, Time.deltaTime * 9f);
                    m_A.localPosition = m_Dart;
                    if (cam) m_A.rotation = Quaternion.LookRotation(cam.transform.position - m_A.position);   // (d) eye contact
                    // (c) blink: flatten the balls periodically
                    m_A.localScale = new Vector3(1.8f, Mathf.Repeat(t, 2.7f) < 0.12f ? 0.18f : 1.8f, 1.8f);
                    return;

                case "Candil":
                    // circles slowly around its spot at head height, bobbing and swaying
                    m_A.localPosition = new Vector3(Mathf.Sin(t*.5f)*.5f, 1.7f + Mathf.Sin(t*1.3f)*.06f, Mathf.Cos(t*.5f)*.5f);
                    // It spins 20 degrees a second, one full turn per 18 s, while pitching by up
                    // to 6 degrees.
                    m_A.localRotation = Quaternion.Euler(Mathf.Sin(t*1.1f)*6f, t*20f, 0);
                    return;

                case "Skull":
                    // watches the player without approaching; faces him slowly
                    m_A.localPosition = new Vector3(0, 1.55f + Mathf.Sin(t*.9f)*.05f, 0);
                    // Slerp with deltaTime*1.5 turns the skull gradually, and because the full
                    // vector is used it also tilts up or down toward the camera.
                    if (cam) m_A.rotation = Quaternion.Slerp(m_A.rotation, Quaternion.LookRotation(cam.transform.position - m_A.position), Time.deltaTime*1.5f);
                    return;

                case "EvilEye":
                    // hangs in the air, drifting, faces the player and blinks
                    m_A.localPosition = new Vector3(0, 1.5f + Mathf.Sin(t*.7f)*.04f, 0);
                    if (cam) m_A.rotation = Quaternion.LookRotation(cam.transform.position - m_A.position);
                    // Closes the eye for 0.15 s in every 3.3 s.
                    m_A.localScale = new Vector3(1.6f, Mathf.Repeat(t, 3.3f) < 0.15f ? 0.12f : 1.6f, 1.6f);
                    return;

                case "SantaCompana":
                    // the first figure turns slowly to face the player
                    if (cam && m_A.childCount > 0)
                    {
                        var far = m_A.GetChild(0);
                        // Zeroing y limits the turn to yaw, and the 0.01 squared-length guard
                        // skips turning when the camera is within 0.1 horizontally, where the
                        // direction would be near zero.
                        var toP = cam.transform.position - far.position; toP.y = 0;
                        if (toP.sqrMagnitude > .01f) far.rotation = Quaternion.Slerp(far.rotation, Quaternion.LookRotation(toP), Time.deltaTime * 2f);
                    }
                    return;
            }
        }
    }
}
