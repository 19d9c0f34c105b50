/*
 * Runs the night phase as one coroutine. Every unsealed cursed stock item is lifted from its
 * place, given a Stirring component and camped at a spread-out spot in the house. A per-frame loop
 * then counts down the night, measures how much lantern light falls on each item, moves items left
 * unlit too long, and opens the sealing minigame when the player looks at one and presses
 * interact. Sealing pauses the clock and the slipping, needs four strokes in a fixed order, and
 * glides the item back to its recorded home. Setup must run before Run, and StowLantern and
 * Cleanup come afterwards; NightWatch owns the awake list, home records and free spots, while each
 * Stirring follows the home point NightWatch moves.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using Unity.BuildingBlocks.Gameplay;

namespace DorbeBex
{
    /// <summary>
    /// The night watch: the shop's closing ritual. Every cursed, unsealed thing in the stock wakes,
    /// glowing and whispering, and camps somewhere in the house. You find it by lamplight and
    /// carve your mark on it to seal it. Whatever stays out of the light too long slips to a new
    /// spot. Dawn costs 12r per thing still awake plus a quarter of its true value.
    /// </summary>
    public class NightWatch : MonoBehaviour
    {
        /// <summary>
        /// Length of the night in seconds; it is static and writable, and Run copies it into m_Left
        /// at the start. The default of 150 shows on the clock as 2:30.
        /// </summary>
        public static float NightSeconds = 150f;

        CasaDirector m_D;
        Character m_Player;
        Camera m_Cam;
        ToggleTorchLight m_Torch;        // the wall lantern
        Interactable m_EquipTorch;       // "equip_torch" – played to take the handheld lantern
        Interactable m_StowTorch;        // "reset_torch" – played to take it off again
        /// <summary>
        /// Seconds left until dawn. Run counts it down, and a wrong stroke in Seal takes six
        /// seconds off it, never going below zero.
        /// </summary>
        float m_Left;

        /// <summary>
        /// Finds the scene objects by type and by name substring. Run depends on all of them, so
        /// this must be called first. Interactables that are inactive are included, so a disabled
        /// lantern interactable is still found.
        /// </summary>
        public void Setup(CasaDirector d)
        {
            // The sky firefly field plays only once everything is sealed, so stop it playing
            // on its own.
            foreach (var ii in Object.FindObjectsByType<Interactable>(FindObjectsInactive.Include))
                if (ii.name.Contains("FirefliesTo"))
                {
                    m_SkyMark = ii;
                    // Set to Manual so the sky effect waits for Run to call Play on it when
                    // everything is sealed.
                    ii.PlayOn = InteractablePlayOn.Manual;
                }
            m_D = d;
            m_Player = Object.FindAnyObjectByType<Character>();
            m_Cam = Camera.main;
            m_Torch = Object.FindAnyObjectByType<ToggleTorchLight>(FindObjectsInactive.Include);
            // If several interactables share a substring, the last one found wins.
            foreach (var ii in Object.FindObjectsByType<Interactable>(FindObjectsInactive.Include))
            {
                if (ii.name.Contains("equip_torch")) m_EquipTorch = ii;
                if (ii.name.Contains("reset_torch")) m_StowTorch = ii;
            }
        }

        // Where the wakers make camp for the night.
        static readonly Vector3[] s_Spots =
        {
            new Vector3(-5.2f, 3f, -1.2f), new Vector3(5.2f, 3f, -1f),
            new Vector3(-5.4f, 3f, 7.2f),  new Vector3(5.4f, 3f, 8.4f),
            new Vector3(0.2f, 3f, 9.6f),   new Vector3(-8.2f, 3f, 3.2f),
            new Vector3(-2.2f, 3f, 1.2f),  new Vector3(2.4f, 3f, 4.4f),
            // Upstairs.
            new Vector3(-6.3f, 7f, 0.4f), new Vector3(6.3f, 7f, 0.6f),
            new Vector3(-6.3f, 7f, 7.6f), new Vector3(6.2f, 7f, 8.2f),
            new Vector3(0f, 7f, 10.4f),  new Vector3(3.2f, 7f, 5f),
        };

        public const float SlipAfter = 40f;   // seconds unlit before something slips free

        /// <summary>
        /// Set from outside to act as a pressed stroke. Seal reads it only when no real stroke key
        /// is down this frame, then resets it to None so it counts once.
        /// </summary>
        public static Stroke InjectStroke;
        /// <summary>
        /// Set from outside to act as an interact press. Run clears it only when it is actually
        /// used on a target.
        /// </summary>
        public static bool InjectInteract;

        // Safe ground near a spot: snap down onto whatever floor is under it.
        static Vector3 Ground(Vector3 from)
        {
            // Casts four units straight down, ignoring triggers. A hit gives a point 0.95 above
            // the floor. A miss falls back to two units below the spot, so the result is never
            // left hanging at spot height.
            if (Physics.Raycast(from, Vector3.down, out var hit, 4f, ~0, QueryTriggerInteraction.Ignore))
                return hit.point + Vector3.up * 0.95f;
            return from + Vector3.down * 2f;
        }

        // The sky fireflies that show the completed sign, played when everything is sealed.
        Interactable m_SkyMark;

        /// <summary>
        /// Drives the whole night and returns only at dawn or when everything is sealed. The day
        /// number seeds where the items camp, so a given day always lays them out the same way.
        /// </summary>
        public IEnumerator Run(int day)
        {
            var hud = m_D.Hud;
            var cursed = new List<PawnItem>();
            foreach (var it in m_D.Stock) if (it.Def.Cursed && !it.Sealed) cursed.Add(it);

            // With no unsealed cursed stock the night is skipped after a short banner: no lantern,
            // no clock.
            if (cursed.Count == 0)
            {
                hud.Banner("A quiet night", "Nothing in the house is cursed. Don José sleeps.", 4f);
                yield return new WaitForSeconds(4.5f);
                yield break;
            }
            // Take the handheld lantern; you keep it through the night.
            if (m_EquipTorch && m_EquipTorch.gameObject.activeInHierarchy)
            {
                // One frame is yielded before IsPlaying is polled, so the wait begins after the
                // play has started.
                m_EquipTorch.Play();
                yield return null;
                while (m_EquipTorch.IsPlaying) yield return null;
            }
            // Disabled so the lantern cannot be put away mid-night. StowLantern turns it back on.
            if (m_StowTorch) m_StowTorch.enabled = false;
            hud.Tip("night", "Find them by lamplight and listen for whispers. Look at one, press E, then carve D J: S, D, S, A.", 9f);
            hud.Banner("The cursed things wake", cursed.Count == 1
                ? "Something is moving in the house."
                : $"{cursed.Count} things are moving in the house.", 5f);
            // A copy of the spots, so that taking spots out never changes the static table.
            var free = new List<Vector3>(s_Spots);
            // Shared with the slip logic below. Spots used at setup stay out of it, and spots
            // later vacated are added back.
            m_FreeSpots = free;
            for (int i = 0; i < cursed.Count; i++)
            {
                var it = cursed[i];
                // Recorded before unparenting, because Home and Cleanup need the original parent
                // and local pose. SetParent keeps the world position, and Begin then moves the
                // item to its camp.
                m_Homes[it] = (it.transform.parent, it.transform.localPosition, it.transform.localRotation);
                // Worked example for day 2: the first item takes (6+0)%14=6 and leaves 13 spots,
                // and the second takes (6+5)%13=11. The step of five spreads consecutive items
                // apart.
                int pick = (day * 3 + i * 5) % free.Count;
                Vector3 at = Ground(free[pick]);
                free.RemoveAt(pick);
                it.transform.SetParent(null, true);
                var st = it.gameObject.AddComponent<Stirring>();
                st.Begin(it, at);
                m_Awake.Add(st);
            }
            m_Left = NightSeconds;
            // Ends when time runs out or when the last item has been sealed and removed from
            // m_Awake.
            while (m_Left > 0 && m_Awake.Count > 0)
            {
                // The clock stops while a mark is being carved.
                if (!Sealing) m_Left -= Time.deltaTime;
                // Worked example: with 75.4 seconds left, m=1 and s=15, so the clock reads "Dawn
                // in 1:15".
                int m = Mathf.FloorToInt(m_Left / 60f), s = Mathf.FloorToInt(m_Left % 60f);
                hud.Clock($"Dawn in {m}:{s:00}\n<size=20>{m_Awake.Count} still awake</size>");
                // Runs before the slip check, so the Lit flag it sets is current for this frame.
                UpdateLamp();

                // Whatever stays outside the light too long slips away to a free spot.
                if (!Sealing) foreach (var st in m_Awake)
                {
                    // Any frame in the light resets the count, so only SlipAfter seconds of
                    // unbroken darkness moves an item.
                    st.Unlit = st.Lit ? 0f : st.Unlit + Time.deltaTime;
                    // Needs a free spot and no slip already in progress. Unlit is also reset to
                    // zero so the count starts over after the move.
                    if (st.Unlit > SlipAfter && m_FreeSpots.Count > 0 && !st.Moving)
                    {
                        int pick = UnityEngine.Random.Range(0, m_FreeSpots.Count);
                        Vector3 to = Ground(m_FreeSpots[pick]);
                        m_FreeSpots.RemoveAt(pick);
                        // The spot it leaves is free again.
                        m_FreeSpots.Add(st.Home - Vector3.up * 0.95f + Vector3.up * 3f);
                        st.Unlit = 0f;
                        StartCoroutine(st.SlipTo(to));
                        hud.Toast("Something moved in the dark…", 2.5f);
                    }
                }

                if (!Sealing)
                {
                    // Looked up every frame. The prompt changes to name the item and its curse as
                    // soon as one is in reach.
                    var target = LookedAt();
                    bool lit = m_Torch && m_Torch.IsLightOn;
                    if (target)
                        hud.Prompt($"E: carve your mark on the {target.Item.Def.Name.ToLower()}  ·  it {target.Item.Def.CurseName}");
                    else
                        hud.Prompt(lit ? "Find them by the light. Listen for the whispers." : "Take your lantern (E) and find them by its light.");

                    if (target && (Keys.Interact || InjectInteract))
                    {
                        InjectInteract = false;
                        // Run waits here until Seal finishes, so the night loop, the clock and
                        // slipping all hold during the carve.
                        yield return Seal(target);
                    }
                }
                yield return null;
            }
            hud.Prompt("");
            hud.Clock("");

            // —— Dawn ——
            if (m_Awake.Count > 0)
            {
                int total = 0;
                var lines = new System.Text.StringBuilder();
                foreach (var st in m_Awake)
                {
                    // Integer division. A true value of 100 costs 12+25=37, and a value of 30
                    // costs 12+7=19.
                    int cost = 12 + st.Item.Def.TrueValue / 4;
                    total += cost;
                    lines.Append($"The {st.Item.Def.Name.ToLower()} {st.Item.Def.CurseName}. −{cost} r\n");
                }
                yield return m_D.Hud.Fade(0.85f, 1f);
                hud.Banner("Dawn", lines.ToString().TrimEnd(), 6f);
                // Charged only after the banner appears, with the itemised lines the player has
                // just read.
                m_D.Spend(total, "the night's damage");
                yield return new WaitForSeconds(6f);
            }
            else
            {
                hud.Banner("All sealed", "The fireflies carry your mark into the sky.", 5f);
                if (m_SkyMark && m_SkyMark.gameObject.activeInHierarchy) m_SkyMark.Play();
                Sfx.Seal(m_Cam.transform.position);
                // A slow-motion beat: 0.4 speed for 1.6 real seconds, then a ramp back to 1 over
                // about one real second. Unscaled time is used so the ramp is not itself slowed.
                Time.timeScale = 0.4f;
                yield return new WaitForSecondsRealtime(1.6f);
                for (float t = 0f; t < 1f; t += Time.unscaledDeltaTime)
                {
                    Time.timeScale = Mathf.Lerp(0.4f, 1f, t);
                    yield return null;
                }
                Time.timeScale = 1f;
                yield return new WaitForSeconds(5f);
            }
        }

        // —— The glow over the stock, and the one you're looking at ——

        readonly List<Stirring> m_Awake = new List<Stirring>();
        // Each one's home parent, position and spin, so it can be put back where it was found.
        readonly Dictionary<PawnItem, (Transform, Vector3, Quaternion)> m_Homes = new();
        List<Vector3> m_FreeSpots = new List<Vector3>();   // spots where nothing camps yet

        /// <summary>
        /// Number of items still unsealed, read from the same list the night loop checks.
        /// </summary>
        public int AwakeCount => m_Awake.Count;

        /// <summary>
        /// Sets each item's lantern exposure from 0 to 1 based on how far it sits off the
        /// spotlight's axis, and flags it Lit above 0.3. Nothing glows if the lantern has no
        /// spotlight or the light is off.
        /// </summary>
        void UpdateLamp()
        {
            bool lit = m_Torch && m_Torch.IsLightOn && m_Torch.SpotLight;
            foreach (var st in m_Awake)
            {
                float e = 0f;
                if (lit)
                {
                    var cone = m_Torch.SpotLight.transform;
                    var to = st.transform.position - cone.position;
                    float angle = Vector3.Angle(cone.forward, to);
                    // Worked example with a spot angle of 40: edge is 28. Exposure is full up to
                    // 16.8°, and at 22.4° it is 1−(5.6/11.2)=0.5. Lit holds up to about 24.6°, and
                    // only within nine units of the lantern.
                    float edge = m_Torch.SpotLight.spotAngle * 0.5f + 8f;
                    if (to.magnitude < 9f && angle < edge)
                        e = 1f - Mathf.Clamp01((angle - edge * 0.6f) / (edge * 0.4f));
                }
                st.Item.SetLampExposure(e);
                // The Lit flag resets the slip timer and doubles the Stirring glow.
                st.Lit = e > 0.3f;
            }
        }

        /// <summary>
        /// Picks the awake item within 3.2 units that sits nearest the centre of the view, under
        /// 12°. A wall or any other collider between the camera and the item rules it out. It
        /// returns null when nothing qualifies.
        /// </summary>
        Stirring LookedAt()
        {
            var ray = new Ray(m_Cam.transform.position, m_Cam.transform.forward);
            Stirring best = null;
            float bestAngle = 12f;
            foreach (var st in m_Awake)
            {
                var to = st.transform.position - ray.origin;
                if (to.magnitude > 3.2f) continue;
                float angle = Vector3.Angle(ray.direction, to);
                if (angle >= bestAngle) continue;
                // Hitting a collider that belongs to the item itself still counts as a clear line
                // of sight.
                if (Physics.Linecast(ray.origin, st.transform.position, out var hit, ~0, QueryTriggerInteraction.Ignore)
                    && hit.collider.GetComponentInParent<PawnItem>() != st.Item) continue;
                best = st; bestAngle = angle;
            }
            return best;
        }

        // —— Sealing: hold still and carve the mark ——

        public bool Sealing { get; private set; }

        /// <summary>
        /// Freezes the player and quietens the item, floats the gold mark between them, and waits
        /// for the four strokes in DJMark order. Back abandons the carve. Success seals the item,
        /// and either way the mark fades and the player is freed.
        /// </summary>
        IEnumerator Seal(Stirring st)
        {
            Sealing = true;
            var hud = m_D.Hud;
            m_Player.Lock();
            st.Hold = true;
            hud.Prompt("");

            // The glyph hangs in the air between you and it.
            var plane = new GameObject("Mark").transform;
            var away = m_Cam.transform.position - st.transform.position;
            // The mark sits 0.15 toward the camera, or 20% of the distance if that is smaller: 0.1
            // when the camera is 0.5 away.
            plane.position = st.transform.position + away.normalized * Mathf.Min(0.15f, away.magnitude * 0.2f);
            // Faces the plane away from the camera, using the camera's up, so the glyph reads
            // upright from where the player stands.
            plane.rotation = Quaternion.LookRotation(plane.position - m_Cam.transform.position, m_Cam.transform.up);
            // Each stroke lights up as you carve it, in order; a wrong one wipes the mark.
            var mat = Mats.Glow(Mats.MarkGold, 3f);
            var strokes = DJMark.Draw(plane, mat, height: 0.24f, width: 0.022f);
            foreach (var s in strokes) s.enabled = false;    // the carve, not the answer sheet
            int done = 0;
            bool wrong = false;
            hud.MarkGuide(true, 0, false);
            while (done < 4)
            {
                // Leaving leaves done below 4, which takes the unsealed branch after the loop.
                if (Keys.Back) break;
                var pressed = Keys.StrokePressed;
                if (pressed == Stroke.None && InjectStroke != Stroke.None)
                {
                    pressed = InjectStroke;
                    InjectStroke = Stroke.None;
                }
                if (pressed != Stroke.None)
                {
                    // Strokes must match in order, so the index of the next correct stroke is the
                    // number already carved.
                    if (pressed == DJMark.Strokes[done])
                    {
                        strokes[done].enabled = true;
                        Sfx.Stroke(st.transform.position, done);
                        StartCoroutine(Pulse(strokes[done]));
                        done++;
                        wrong = false;
                    }
                    else
                    {
                        Sfx.Lash(st.transform.position);
                        st.Lash();
                        StartCoroutine(Shake(0.35f, 0.06f));
                        // Any wrong stroke wipes all lit strokes and costs six seconds of night,
                        // even though the clock is paused.
                        foreach (var s in strokes) s.enabled = false;
                        done = 0;
                        wrong = true;
                        m_Left = Mathf.Max(0f, m_Left - 6f);
                    }
                    hud.MarkGuide(true, done, wrong);
                }
                yield return null;
            }
            hud.MarkGuide(false, 0, false);
            if (done == 4)
            {
                Sfx.Seal(st.transform.position);
                hud.Toast("Sealed: " + st.Item.Def.Name, 3f);
                st.Item.Sealed = true;
                m_D.NoteSealed();
                m_D.Hud.Ledger(m_D.Day, m_D.Purse, 250, m_D.DebtPaid);
                st.Item.SetLampExposure(0f);
                yield return new WaitForSeconds(0.6f);
                // Removed before End, because End destroys the Stirring component and the night
                // loop must not touch it again.
                m_Awake.Remove(st);
                st.End();
                // It went home.
                StartCoroutine(Home(st.Item, 1.2f));
            }
            else st.Hold = false;

            // Fade the mark out.
            for (float a = 1f; a > 0f; a -= Time.deltaTime * 2f)
            { mat.SetColor("_BaseColor", Mats.MarkGold * (2.5f * a)); yield return null; }
            Object.Destroy(plane.gameObject);
            m_Player.Unlock();
            Sealing = false;
        }

        /// <summary>
        /// Flares the stroke's width from 0.07 down to 0.03 over about a third of a second. It
        /// stops early if the renderer has been destroyed along with the mark.
        /// </summary>
        IEnumerator Pulse(LineRenderer lr)
        {
            float t = 0f;
            while (t < 1f)
            {
                if (!lr) yield break;
                lr.widthMultiplier = Mathf.Lerp(0.07f, 0.03f, t);
                yield return null;
                t += Time.deltaTime * 3f;
            }
        }

        /// <summary>
        /// Jitters the camera by an offset that fades to zero over the given seconds, then puts it
        /// back exactly at its starting local position.
        /// </summary>
        IEnumerator Shake(float seconds, float amount)
        {
            var cam = m_Cam.transform;
            var start = cam.localPosition;
            for (float t = 0f; t < seconds; t += Time.deltaTime)
            {
                cam.localPosition = start + Random.insideUnitSphere * amount * (1f - t / seconds);
                yield return null;
            }
            cam.localPosition = start;
        }

        /// <summary>The sealed thing glides back to where it was found.</summary>
        IEnumerator Home(PawnItem item, float seconds)
        {
            // With no record, or a home parent that no longer exists, the item stays where it is.
            if (!m_Homes.TryGetValue(item, out var home) || !home.Item1) yield break;
            // The world position is kept, so the glide starts from where the item floats now,
            // expressed in the home parent's space.
            item.transform.SetParent(home.Item1, true);
            Vector3 p0 = item.transform.localPosition;
            Quaternion r0 = item.transform.localRotation;
            for (float t = 0f; t < 1f; t += Time.deltaTime / seconds)
            {
                // Smoothstep easing: t=0.25 gives about 0.16 and t=0.5 gives 0.5, so the glide
                // starts and ends gently.
                float e = t * t * (3f - 2f * t);
                item.transform.localPosition = Vector3.Lerp(p0, home.Item2, e);
                item.transform.localRotation = Quaternion.Slerp(r0, home.Item3, e);
                yield return null;
            }
            item.transform.localPosition = home.Item2;
            item.transform.localRotation = home.Item3;
        }

        /// <summary>Put the lantern up at dawn, back to the wall, as it was before close.</summary>
        public IEnumerator StowLantern()
        {
            // Waits at most six seconds for the stow play, so a play that never ends cannot stall
            // dawn.
            if (!m_StowTorch) yield break;
            m_StowTorch.enabled = true;    // Run turns it off for the night
            if (!m_StowTorch.gameObject.activeInHierarchy) yield break;
            m_StowTorch.Play();
            yield return null;
            float t0 = Time.time;
            while (m_StowTorch.IsPlaying && Time.time - t0 < 6f) yield return null;
        }

        /// <summary>
        /// Snaps every still-awake item straight back to its home and drops their effects. It also
        /// clears all night state and releases the player and the mark guide if a carve was in
        /// progress.
        /// </summary>
        public void Cleanup()
        {
            foreach (var st in m_Awake)
            {
                st.End();
                if (m_Homes.TryGetValue(st.Item, out var home) && home.Item1)
                {
                    // Put the thing back where it was found (it had floated free while it stirred).
                    st.Item.transform.SetParent(home.Item1, false);
                    st.Item.transform.localPosition = home.Item2;
                    st.Item.transform.localRotation = home.Item3;
                }
                st.Item.SetLampExposure(0f);
            }
            m_Awake.Clear();
            m_Homes.Clear();
            if (Sealing) { m_Player.Unlock(); Sealing = false; }
            m_D.Hud.MarkGuide(false, 0, false);
        }
    }

    // The stock while it's waking: a whisper, a faint glow, drifting motes and a shiver.
    // A wrong stroke makes it lash out.
    public class Stirring : MonoBehaviour
    {
        /// <summary>
        /// Set once by Begin; it is the stock item this Stirring animates.
        /// </summary>
        public PawnItem Item { get; private set; }
        /// <summary>
        /// Set by NightWatch while a carve is underway. It cuts the shiver to 30% and stops the
        /// slow spin.
        /// </summary>
        public bool Hold;
        public bool Lit;
        public Vector3 Home => m_Home;

        /// <summary>Over a couple of seconds it arcs across to a new spot and camps there;
        /// its whisper goes with it.</summary>
        public IEnumerator SlipTo(Vector3 to)
        {
            Moving = true;
            Vector3 from = m_Home;
            if (m_Motes) m_Motes.Emit(30);
            for (float t = 0f; t < 1f; t += Time.deltaTime / 2.2f)
            {
                float e = t * t * (3f - 2f * t);
                m_Home = Vector3.Lerp(from, to, e) + Vector3.up * Mathf.Sin(e * Mathf.PI) * 1.2f;
                yield return null;
            }
            m_Home = to;
            Moving = false;
            // Re-centres the whisper on the item after the move.
            if (m_Voice) m_Voice.transform.localPosition = Vector3.zero;
        }
        /// <summary>
        /// True for the length of a SlipTo. NightWatch checks it so an item never starts a second
        /// slip.
        /// </summary>
        public bool Moving;
        Vector3 m_Home;
        float m_Seed, m_Lash;
        public float Unlit;
        AudioSource m_Voice;
        Light m_Glow;
        ParticleSystem m_Motes;
        static Material s_MoteMat;

        /// <summary>
        /// Builds a world-space violet mote cloud around the item. Motes fade and shrink in and out
        /// over their life, and orbit while they drift upward.
        /// </summary>
        void Motes()
        {
            var go = new GameObject("CurseMotes");
            go.transform.SetParent(transform, false);
            m_Motes = go.AddComponent<ParticleSystem>();
            // Stopped and cleared first, so the configuration below is in place before any
            // particle is emitted. Play at the end starts it.
            m_Motes.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = m_Motes.main;
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.6f, 2.8f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.05f, 0.2f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.04f, 0.09f);
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(0.75f, 0.45f, 1f, 0.9f), new Color(0.45f, 0.2f, 1f, 0.7f));
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 120;
            main.gravityModifier = -0.02f;
            var emission = m_Motes.emission;
            emission.rateOverTime = 40f;
            var shape = m_Motes.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.3f;
            var vel = m_Motes.velocityOverLifetime;
            vel.enabled = true;
            vel.orbitalY = new ParticleSystem.MinMaxCurve(1.2f);
            vel.space = ParticleSystemSimulationSpace.Local;
            var col = m_Motes.colorOverLifetime;
            col.enabled = true;
            var g = new Gradient();
            g.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.2f), new GradientAlphaKey(0f, 1f) });
            col.color = g;
            var r = go.GetComponent<ParticleSystemRenderer>();
            // The material is static and shared by every Stirring, so it is made only once.
            if (!s_MoteMat) s_MoteMat = Mats.Glow(Mats.CurseViolet, 3.5f);
            r.renderMode = ParticleSystemRenderMode.Mesh;
            r.mesh = MeshKit.Sphere;
            r.sharedMaterial = s_MoteMat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            main.startSize = new ParticleSystem.MinMaxCurve(0.015f, 0.035f);
            var size = m_Motes.sizeOverLifetime;
            size.enabled = true;
            size.size = new ParticleSystem.MinMaxCurve(1f,
                new AnimationCurve(new Keyframe(0f, 0), new Keyframe(0.2f, 1), new Keyframe(1f, 0)));
            m_Motes.Play();
        }

        /// <summary>
        /// Camps the item at its spot and gives it its glow, a looping voice that follows the
        /// transform, motes and a sign. The music box kind plays its own clip at a fixed 1, while
        /// others whisper at a random value between 0.8 and 1.15.
        /// </summary>
        public void Begin(PawnItem item, Vector3 at)
        {
            Item = item; m_Home = at;
            // A random phase offset so that items awake together do not bob and spin in step.
            m_Seed = Random.value * 10f;
            transform.position = at;
            var go = new GameObject("CurseGlow");
            go.transform.SetParent(transform, false);
            m_Glow = go.AddComponent<Light>();
            m_Glow.type = LightType.Point;
            m_Glow.color = Mats.CurseViolet;
            m_Glow.range = 1.4f;
            m_Glow.intensity = 0.35f;
            m_Voice = Sfx.Play(item.Def.Kind == ItemKind.MusicBox ? Sfx.MusicBox : Sfx.Whisper,
                at, 0.8f, item.Def.Kind == ItemKind.MusicBox ? 1f : Random.Range(0.8f, 1.15f), true, true, transform);
            // Keep the whisper from carrying through the whole house.
            m_Voice.maxDistance = 14f;
            Motes();
            m_Sign = LegendSign.Make(this);
        }
        LegendSign m_Sign;

        public void Lash()
        {
            // The lash decays at two per second in Update, so a flinch lasts half a second.
            m_Lash = 1f;
            if (m_Motes) m_Motes.Emit(40);
        }

        public void End()
        {
            if (m_Voice) Object.Destroy(m_Voice.gameObject);
            if (m_Glow) Object.Destroy(m_Glow.gameObject);
            // Motes live up to 2.8 seconds, so a three-second delay lets those already emitted
            // finish before the object goes.
            if (m_Motes) { m_Motes.Stop(); Object.Destroy(m_Motes.gameObject, 3f); }
            if (m_Sign) Object.Destroy(m_Sign.gameObject);
            // Only this component is destroyed, so the item's own object stays.
            Object.Destroy(this);
        }

        void Update()
        {
            // Every frame the position is rebuilt from m_Home, which is why moving m_Home is
            // enough to move the item.
            float t = Time.time + m_Seed;
            m_Lash = Mathf.MoveTowards(m_Lash, 0f, Time.deltaTime * 2f);
            // Normal shiver is 0.012, and while held it is 0.0036. A fresh lash adds 0.08 and
            // lifts the item 0.15.
            float shake = (Hold ? 0.3f : 1f) * 0.012f + m_Lash * 0.08f;
            transform.position = m_Home + new Vector3(
                Mathf.Sin(t * 31f) * shake,
                Mathf.Sin(t * 1.7f) * 0.06f + m_Lash * 0.15f,
                Mathf.Cos(t * 27f) * shake);
            if (!Hold) transform.Rotate(0f, Mathf.Sin(t * 0.8f) * 40f * Time.deltaTime, 0f, Space.World);
            // The glow pulses between 0.13 and 0.37, doubled while lit.
            if (m_Glow) m_Glow.intensity = (0.25f + 0.12f * Mathf.Sin(t * 3f)) * (Lit ? 2f : 1f);
        }
    }
}
