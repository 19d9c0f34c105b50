/*
 * Drives a creature on the NavMesh through a small state machine (Dormant, Waking, Hunting,
 * Halted, Burning). Every state choice rests on one luminance reading per frame from its own
 * meter. Awaken puts the agent on the mesh and starts the wake timer. Update then runs the state
 * logic and calls Decide every 0.2 s. Decide chases the player's sampled position unless the path
 * crosses cells held in a timed lit-cell memory, while breadcrumbs tagged with the luminance read
 * at each give Retreat dark points to fall back to. LateUpdate owns rotation and gait-driven speed
 * after the agent has moved.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

namespace Game.Nocturne
{
    // The Hollow.
    //
    //  * It advances only where its own meter reads dark.
    //  * Light it steps into stops it where it stands while the player is
    //    lit; otherwise it recoils.
    //  * Being burned sends it back toward the darkness it came from.
    //  * A player standing in light is not taken.
    //  * The silhouette carries a faint aura: brighter as it closes, and
    //    guttering while it is lit.
    [RequireComponent(typeof(NavMeshAgent))]
    public class NocturneStalker : MonoBehaviour
    {
        /// <summary>
        /// Waking is a timed stand-still, and IsHunting counts both Hunting and Halted. Burning is
        /// a timed recoil that ends only once the meter also reads below m_HaltLux.
        /// </summary>
        public enum State { Dormant, Waking, Hunting, Halted, Burning }

        [Header("Targets")]
        [SerializeField] private Transform m_Player;

        [Tooltip("Rendered light meter on the player; the Hollow will not take a player standing in real light.")]
        [SerializeField] private PhotonicSurfaceSensor m_PlayerMeter;

        [Header("Its Light Meter")]
        [SerializeField] private PhotonicSurfaceSensor m_SelfMeter;

        [Header("Presence")]
        [SerializeField] private Light m_Aura;
        [SerializeField] private AudioSource m_Audio;
        [SerializeField] private AudioClip[] m_GrindClips;
        [SerializeField] private AudioClip m_BurnClip;

        [Tooltip("Measured luminance where it stops advancing (the edge of the light).")]
        [SerializeField, Min(0f)] private float m_HaltLux = 0.06f;

        /// <summary>
        /// Update enters Burning at this level, while Decide already recoils at m_HaltLux when the
        /// player is unlit. UpdateBurnVisuals ramps from half of m_HaltLux up to this value.
        /// </summary>
        [Tooltip("Measured luminance that burns it: it recoils to the last dark spot it stood on.")]
        [SerializeField, Min(0f)] private float m_BurnLux = 0.16f;

        [Tooltip("Player meter luminance above which the player is protected by light.")]
        [SerializeField, Min(0f)] private float m_PlayerSafeLux = 0.08f;

        [Tooltip("Seconds it remembers a spot that burned or halted it (light can change, so it re-tests).")]
        [SerializeField, Min(1f)] private float m_LightMemorySeconds = 7f;

        [Header("Movement (m/s)")]
        [SerializeField, Min(0.5f)] private float m_HuntSpeed = 4.2f;
        /// <summary>
        /// Added to m_HuntSpeed both in Decide and in the per-frame gait speed while Enraged is
        /// set.
        /// </summary>
        [SerializeField, Min(0f)] private float m_EnragedBonus = 1.3f;
        [SerializeField, Min(0.5f)] private float m_RecoilSpeed = 5.5f;
        /// <summary>
        /// Minimum length of a recoil entered from Update; a recoil started by Decide uses 0.4 s
        /// instead.
        /// </summary>
        [SerializeField, Min(0.2f)] private float m_RecoilSeconds = 1.3f;

        [Header("Contact")]
        [SerializeField, Min(0.5f)] private float m_CatchDistance = 1.35f;
        [SerializeField, Min(0f)] private float m_WakeSeconds = 3.5f;

        /// <summary>
        /// Horizontal edge of a lit-memory cell in metres; cells are 2 m tall (see Cell). Retreat
        /// compares this value against a squared distance, so crumbs within about 1.22 m are
        /// skipped.
        /// </summary>
        private const float CellSize = 1.5f;

        private NavMeshAgent m_Agent;
        private State m_State = State.Dormant;
        /// <summary>
        /// End time of Waking or Burning; Waking also derives its aura ramp's start from it.
        /// </summary>
        private float m_StateUntil;
        private float m_NextDecision;
        private float m_NextGrind;
        private float m_AuraBase;
        private float m_Burn01;          // 0 calm .. 1 being burned (visuals ramp)
        private bool m_Enraged;
        /// <summary>
        /// Moved only where the reading is below 60% of m_HaltLux and more than 1 m from its last
        /// value; Awaken seeds it with the spawn point.
        /// </summary>
        private Vector3 m_LastDark;
        private bool m_HasLastDark;
        /// <summary>
        /// Throttles re-retreats while burning to one every 0.35 s.
        /// </summary>
        private float m_NextRetreatCheck;
        private Texture2D m_SparkTexture;

        // Body motion: a lurching, animated look without animation rigs.
        // Pitch leans it into its travel and rolls with the gait so the
        // absence reads as having weight and balance.
        private float m_Gait;
        /// <summary>
        /// Heading written only by UpdateBodyMotion, because Awaken turns off agent rotation;
        /// FacePlayer nudges it.
        /// </summary>
        private float m_Yaw;
        private ParticleSystem m_Wisps;
        private ParticleSystem m_BurnSparks;
        private Material m_SparkMaterial;

        // Where it stood, with the luminance it measured there; it
        // retreats along these.
        private readonly List<Vector3> m_Crumbs = new List<Vector3>();
        /// <summary>
        /// Parallel to m_Crumbs: entry i is the reading taken at m_Crumbs[i]. Both lists are
        /// trimmed together so the indices stay aligned.
        /// </summary>
        private readonly List<float> m_CrumbLux = new List<float>();
        /// <summary>
        /// Lit cells keyed by Cell(); each value is the Time.time at which that memory lapses.
        /// </summary>
        private readonly Dictionary<Vector3Int, float> m_LitMemory = new Dictionary<Vector3Int, float>();
        /// <summary>
        /// Scratch list reused by ForgetOldLight so keys are removed after enumeration, since
        /// removing from a Dictionary while enumerating it throws.
        /// </summary>
        private readonly List<Vector3Int> m_Expired = new List<Vector3Int>();

        /// <summary>
        /// Invoked once and then cleared in Update, so later catches do nothing unless a handler is
        /// attached again.
        /// </summary>
        public System.Action Caught;

        public State CurrentState => m_State;
        public bool Enraged { get => m_Enraged; set => m_Enraged = value; }
        /// <summary>
        /// Infinity when no player is assigned keeps every distance test false.
        /// </summary>
        public float DistanceToPlayer => m_Player != null ? Vector3.Distance(transform.position, m_Player.position) : Mathf.Infinity;

        public bool IsHunting => m_State == State.Hunting || m_State == State.Halted;

        // Its own illumination and the player's: what the rules act on.
        public float MeasuredLux => m_SelfMeter != null && m_SelfMeter.HasValidReading ? m_SelfMeter.CurrentLuminance : 0f;
        /// <summary>
        /// Reads 0 without a valid reading, so the player then counts as unlit.
        /// </summary>
        public float PlayerLux => m_PlayerMeter != null && m_PlayerMeter.HasValidReading ? m_PlayerMeter.CurrentLuminance : 0f;
        /// <summary>
        /// Inclusive threshold. With no valid reading the player is protected only if
        /// m_PlayerSafeLux is 0.
        /// </summary>
        public bool PlayerInLight => PlayerLux >= m_PlayerSafeLux;
        public float HaltLux => m_HaltLux;
        public float BurnLux => m_BurnLux;
        public float PlayerSafeLux => m_PlayerSafeLux;
        public PhotonicSurfaceSensor SelfMeter => m_SelfMeter;
        public PhotonicSurfaceSensor PlayerMeter => m_PlayerMeter;
        /// <summary>
        /// May include expired entries that ForgetOldLight has not purged yet.
        /// </summary>
        public int RememberedLitSpots => m_LitMemory.Count;

        private void Awake()
        {
            m_Agent = GetComponent<NavMeshAgent>();
            // Kept off while Dormant; Awaken turns it on only after finding mesh within 6 m.
            m_Agent.enabled = false;
            // Captured once; UpdateAura scales every later intensity from this authored value.
            m_AuraBase = m_Aura != null ? m_Aura.intensity : 0f;
            CreateSparks();
        }

        private void OnDestroy()
        {
            // The runtime material and texture from CreateSparks are not freed with the
            // GameObject, so they are released here.
            if (m_SparkMaterial != null) Destroy(m_SparkMaterial);
            if (m_SparkTexture != null) Destroy(m_SparkTexture);
        }

        public void Awaken()
        {
            // Awaken can run again: the enable-and-warp step happens only once, but the agent
            // settings and the Waking timer reset on every call.
            if (!m_Agent.enabled)
            {
                // On failure the agent stays disabled and the state stays Dormant.
                if (!NavMesh.SamplePosition(transform.position, out NavMeshHit hit, 6f, NavMesh.AllAreas))
                {
                    Debug.LogWarning("[NocturneStalker] No NavMesh near the spawn point; the Hollow cannot move.", this);
                    return;
                }
                m_Agent.enabled = true;
                m_Agent.Warp(hit.position);
            }
            // Without braking it does not slow on approach, and Decide re-targets it every 0.2 s
            // anyway.
            m_Agent.autoBraking = false;
            m_Agent.acceleration = 16f;
            m_Agent.angularSpeed = 540f;
            // Rotation is owned by UpdateBodyMotion from here on.
            m_Agent.updateRotation = false;
            // Seeds the yaw from the current heading so the first LateUpdate does not snap it
            // round.
            m_Yaw = transform.eulerAngles.y;
            m_State = State.Waking;
            m_StateUntil = Time.time + m_WakeSeconds;
            m_LastDark = transform.position;
            m_HasLastDark = true;
            Grind(0.9f);
        }

        // Runs after the agent has moved: it leans into its travel, rolls
        // with the gait, and turns on the spot toward the player while it
        // stands and watches.
        private void LateUpdate()
        {
            if (m_State == State.Dormant || !m_Agent.enabled || !m_Agent.isOnNavMesh)
                return;

            UpdateBodyMotion();
        }

        private void UpdateBodyMotion()
        {
            Vector3 v = m_Agent.velocity;
            v.y = 0f;
            float speed = v.magnitude;

            // Heading follows velocity only above 0.25 m/s. Slower than that, it turns toward the
            // player at 120°/s while Halted or Waking, and otherwise keeps its yaw.
            if (speed > 0.25f)
            {
                // Atan2(x, z) gives Unity's yaw: +z is 0° and +x is 90°.
                float target = Mathf.Atan2(v.x, v.z) * Mathf.Rad2Deg;
                m_Yaw = Mathf.MoveTowardsAngle(m_Yaw, target, 360f * Time.deltaTime);
            }
            else if (m_Player != null && (m_State == State.Halted || m_State == State.Waking))
            {
                Vector3 to = m_Player.position - transform.position;
                if (to.sqrMagnitude > 0.01f)
                {
                    float target = Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg;
                    m_Yaw = Mathf.MoveTowardsAngle(m_Yaw, target, 120f * Time.deltaTime);
                }
            }

            // The phase advances 1.6 per metre travelled. One sine period is 2 phase units, so a
            // full stride cycle covers 1.25 m.
            m_Gait += speed * Time.deltaTime * 1.6f;
            float stride = Mathf.Sin(m_Gait * Mathf.PI);
            // Reaches 1 at 3 m/s.
            float run = Mathf.Clamp01(speed / 3f);

            // Leans forward up to 7°. Burning adds −10°, so a full-speed recoil leans back 3°.
            float pitch = run * 7f + (m_State == State.Burning ? -10f : 0f);
            float roll = stride * 4f * run;
            transform.rotation = Quaternion.Euler(pitch, m_Yaw, roll);

            // Overrides the speed Decide set, every frame while hunting. With the default 4.2 the
            // speed swings from 0.7×4.2 = 2.94 to 1.25×4.2 = 5.25 m/s over a stride.
            if (m_State == State.Hunting && !m_Agent.isStopped)
            {
                float baseSpeed = m_HuntSpeed + (m_Enraged ? m_EnragedBonus : 0f);
                m_Agent.speed = baseSpeed * (0.7f + 0.55f * Mathf.Abs(stride));
            }

            // The wisps run a little faster under her hem when she runs.
            if (m_Wisps != null)
            {
                var em = m_Wisps.emission;
                // From 6 particles/s at rest to 24 at a run.
                em.rateOverTime = 6f + 18f * run;
            }
        }

        private void Update()
        {
            // ONE measurement per frame, shared by the decisions below and
            // the visuals, so the number the rules act on and the number
            // the player sees cannot disagree.
            float lux = MeasuredLux;
            // Runs before the early returns, so the sparks still fade out while Dormant.
            UpdateBurnVisuals(lux);

            if (m_State == State.Dormant || m_Player == null || !m_Agent.enabled || !m_Agent.isOnNavMesh)
            {
                UpdateAura(0f);
                return;
            }

            if (m_State == State.Waking)
            {
                m_Agent.isStopped = true;
                FacePlayer();
                // Ramps from 0 to 1 over the wake time. If m_WakeSeconds is 0, InverseLerp gets
                // equal bounds and returns 0, and Waking ends the same frame.
                UpdateAura(Mathf.InverseLerp(m_StateUntil - m_WakeSeconds, m_StateUntil, Time.time));
                if (Time.time >= m_StateUntil)
                    m_State = State.Hunting;
                return;
            }

            // Purges expired cells before any check reads the memory this frame.
            ForgetOldLight();

            // Checked before the Burning branch, so the first recoil frame also runs that branch
            // below.
            if (lux >= m_BurnLux && m_State != State.Burning)
            {
                Remember(transform.position);
                m_State = State.Burning;
                m_StateUntil = Time.time + m_RecoilSeconds;
                m_Agent.isStopped = false;
                m_Agent.speed = m_RecoilSpeed;
                // Heads for the nearest dark crumb that is not under its feet.
                Retreat(0);
                if (m_Audio != null && m_BurnClip != null)
                {
                    m_Audio.pitch = Random.Range(1.4f, 1.7f);
                    m_Audio.PlayOneShot(m_BurnClip, 0.9f);
                }
            }

            if (m_State == State.Burning)
            {
                // Every cell it burns in stays remembered for as long as it is lit there.
                if (lux >= m_BurnLux)
                    Remember(transform.position);

                // Keep putting ground between it and the light for as
                // long as the light holds it, and only stand down once it
                // is actually walking in dark.
                if (Time.time >= m_NextRetreatCheck && lux >= m_HaltLux)
                {
                    // "Arrived" means no path or less than 0.6 m left. Retreat(1) then passes over
                    // the nearest dark crumb for an older one, and the recoil is kept at least 0.5
                    // s from now.
                    bool arrived = !m_Agent.hasPath
                                   || m_Agent.remainingDistance < 0.6f;
                    if (arrived)
                    {
                        m_NextRetreatCheck = Time.time + 0.35f;
                        m_StateUntil = Mathf.Max(m_StateUntil,
                            Time.time + 0.5f);
                        Retreat(1);
                    }
                }

                // Needs both the timer to expire and a reading below m_HaltLux; light alone keeps
                // it Burning indefinitely.
                if (Time.time >= m_StateUntil && lux < m_HaltLux)
                    m_State = State.Hunting;
                UpdateAura(0.2f);
                return;
            }

            // Where the dark is, in good dark only: a spot measured in
            // a pool is not a place to return to.
            if (lux < m_HaltLux * 0.6f
                && (!m_HasLastDark || (transform.position - m_LastDark).sqrMagnitude > 1f))
            {
                m_LastDark = transform.position;
                m_HasLastDark = true;
            }

            // A new crumb is added once it is more than about 0.71 m (√0.5) from the last one.
            if (m_Crumbs.Count == 0 || (transform.position - m_Crumbs[m_Crumbs.Count - 1]).sqrMagnitude > 0.5f)
            {
                m_Crumbs.Add(transform.position);
                m_CrumbLux.Add(lux);
                // Keeps the newest 40 and drops the oldest from both lists.
                if (m_Crumbs.Count > 40)
                {
                    m_Crumbs.RemoveAt(0);
                    m_CrumbLux.RemoveAt(0);
                }
            }

            float distance = DistanceToPlayer;
            bool safe = PlayerInLight;

            // Only light protects the player: a player in the dark is
            // taken within reach.
            if (!safe && distance <= m_CatchDistance && Mathf.Abs(m_Player.position.y - transform.position.y) < 1.8f)
            {
                m_Agent.isStopped = true;
                Caught?.Invoke();
                Caught = null;
                return;
            }

            if (Time.time >= m_NextDecision)
            {
                // Decide runs at most every 0.2 s, even though the catch and the aura above run
                // every frame.
                m_NextDecision = Time.time + 0.2f;
                Decide(lux, safe);
            }

            // Grind itself schedules the next one 4.5–8 s ahead.
            if (m_State == State.Hunting && distance < 12f && Time.time >= m_NextGrind)
                Grind(0.5f);

            // Closeness runs from 0 at 14 m to 1 at 2 m; for example, 8 m gives (8−14)/(2−14) =
            // 0.5.
            UpdateAura(m_State == State.Hunting ? Mathf.InverseLerp(14f, 2f, distance) : 0.35f);
        }

        private void Decide(float lux, bool playerLit)
        {
            // Reset on each decision; the recoil below or the gait modulation may overwrite it.
            m_Agent.speed = m_HuntSpeed + (m_Enraged ? m_EnragedBonus : 0f);

            // Only Hunting and Halted reach here, because Burning returns earlier in Update.
            if (lux >= m_HaltLux)
            {
                // Lit where it stands: remember the spot. With the player
                // in light it stands off and watches; otherwise it
                // recoils toward the dark.
                Remember(transform.position);
                if (playerLit)
                {
                    m_State = State.Halted;
                    m_Agent.isStopped = true;
                    FacePlayer();
                    return;
                }
                m_State = State.Burning;
                // A shorter timer than m_RecoilSeconds, but ending still needs dark.
                m_StateUntil = Time.time + 0.4f;
                m_Agent.speed = m_RecoilSpeed;
                Retreat(0);
                return;
            }

            // Move toward the player only where no remembered light sits
            // on the way.
            if (!NavMesh.SamplePosition(m_Player.position, out NavMeshHit hit, 2.5f, NavMesh.AllAreas))
                return;

            // If there was no mesh within 2.5 m of the player, it returned above, keeping its old
            // destination and state.
            m_Agent.isStopped = false;
            m_Agent.SetDestination(hit.position);

            // The check reads whatever path the agent holds at this moment.
            bool lit = false;
            if (m_Agent.hasPath)
            {
                Vector3[] corners = m_Agent.path.corners;
                // Tests the first three segments at most, both their end corners and their
                // midpoints, against the lit memory.
                for (int i = 1; i < corners.Length && i < 4; i++)
                {
                    if (IsRemembered(corners[i]) || IsRemembered(Vector3.Lerp(corners[i - 1], corners[i], 0.5f)))
                    {
                        lit = true;
                        break;
                    }
                }
            }
            // It also stands off when a lit player is standing in a remembered cell.
            if (lit || (playerLit && IsRemembered(m_Player.position)))
            {
                m_State = State.Halted;
                m_Agent.isStopped = true;
                FacePlayer();
                return;
            }

            // A clear route turns Halted back into Hunting.
            m_State = State.Hunting;
        }

        /// <summary>
        /// skip is how many qualifying crumbs to pass over, newest first. If none qualify, the
        /// fallback is 3 m behind its facing.
        /// </summary>
        private void Retreat(int skip)
        {
            // Back along its own path to a place that measured dark
            // (below four fifths of the halting luminance).
            Vector3 destination = transform.position - transform.forward * 3f;
            int found = 0;
            for (int i = m_Crumbs.Count - 1; i >= 0; i--)
            {
                // With the default 0.06, only crumbs read below 0.048 qualify.
                if (m_CrumbLux[i] >= m_HaltLux * 0.8f)
                    continue;
                // Squared distance against CellSize: crumbs within about 1.22 m are skipped.
                if ((m_Crumbs[i] - transform.position).sqrMagnitude <= CellSize)
                    continue;

                if (found++ >= skip)
                {
                    destination = m_Crumbs[i];
                    break;
                }
            }

            // If no mesh lies within 3 m of the chosen point, the current destination stands.
            if (NavMesh.SamplePosition(destination, out NavMeshHit hit, 3f, NavMesh.AllAreas))
            {
                m_Agent.isStopped = false;
                m_Agent.SetDestination(hit.position);
            }
        }

        private static Vector3Int Cell(Vector3 p)
        {
            // Cells of 1.5 × 2 × 1.5 m, and flooring sends negatives downward. For example, (2.0,
            // 3.9, −0.1) maps to (1, 1, −1).
            return new Vector3Int(Mathf.FloorToInt(p.x / CellSize), Mathf.FloorToInt(p.y / 2f), Mathf.FloorToInt(p.z / CellSize));
        }

        private void Remember(Vector3 p)
        {
            // Overwrites any older stamp, extending the memory.
            m_LitMemory[Cell(p)] = Time.time + m_LightMemorySeconds;
        }

        private bool IsRemembered(Vector3 p)
        {
            // Expired entries not yet purged read as not remembered.
            return m_LitMemory.TryGetValue(Cell(p), out float expiry) && expiry > Time.time;
        }

        private void ForgetOldLight()
        {
            if (m_LitMemory.Count == 0)
                return;

            m_Expired.Clear();
            foreach (KeyValuePair<Vector3Int, float> entry in m_LitMemory)
            {
                if (entry.Value <= Time.time)
                    m_Expired.Add(entry.Key);
            }
            for (int i = 0; i < m_Expired.Count; i++)
                m_LitMemory.Remove(m_Expired[i]);
        }

        private void FacePlayer()
        {
            Vector3 to = m_Player.position - transform.position;
            to.y = 0f;
            if (to.sqrMagnitude > 0.01f)
            {
                // Standing still and watching still interpolates, so the
                // absence turns toward the player instead of snapping.
                if (m_Agent != null && m_Agent.enabled && !m_Agent.updateRotation)
                {
                    m_Yaw = Mathf.LerpAngle(m_Yaw, Quaternion.LookRotation(to).eulerAngles.y, 0.25f);
                    return;
                }
                transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(to), 0.25f);
            }
        }

        private void Grind(float volume)
        {
            // The next grind is scheduled even when no audio is set up.
            m_NextGrind = Time.time + Random.Range(4.5f, 8f);
            if (m_Audio == null || m_GrindClips == null || m_GrindClips.Length == 0)
                return;
            m_Audio.pitch = Random.Range(0.45f, 0.65f);
            m_Audio.PlayOneShot(m_GrindClips[Random.Range(0, m_GrindClips.Length)], volume);
        }

        private void UpdateAura(float closeness)
        {
            if (m_Aura == null)
                return;

            // It gutters while lit, brightens as it closes: the silhouette
            // carries its own sight.
            float flicker = 0.8f + 0.2f * Mathf.Sin(Time.time * (3f + closeness * 6f));
            // For example, at closeness 1 and full burn the intensity is base × 1.6 × flicker ×
            // 0.3.
            m_Aura.intensity = m_AuraBase * Mathf.Lerp(0.5f, 1.6f, closeness) * flicker * (1f - 0.7f * m_Burn01);
        }

        // Past the halting line it is being burned and sparks peel away
        // from it.
        private void UpdateBurnVisuals(float lux)
        {
            // With the defaults, the ramp runs from 0.03 to 0.16, so a reading of 0.095 gives 0.5.
            // At 4 units per second, a full ramp takes 0.25 s.
            float target = Mathf.InverseLerp(m_HaltLux * 0.5f, m_BurnLux, lux);
            m_Burn01 = Mathf.MoveTowards(m_Burn01, target, Time.deltaTime * 4f);

            if (m_BurnSparks != null)
            {
                var em = m_BurnSparks.emission;
                // Squared so sparks stay sparse at low burn: 0.5 gives 17.5 particles/s, and the
                // peak is 70.
                em.rateOverTime = 70f * m_Burn01 * m_Burn01;
            }
        }

        // Two particle systems: burn sparks gated on the lux it already
        // measures, and wisps at its hem.
        private void CreateSparks()
        {
            // If the shader is missing, neither particle system is built and the fields stay null,
            // which the other methods check.
            Shader unlit = Shader.Find("Universal Render Pipeline/Particles/Unlit");
            if (unlit == null)
                return;

            var sparksGo = new GameObject("BurnSparks_VFX") { layer = 1 };
            sparksGo.transform.SetParent(transform, false);
            sparksGo.transform.localPosition = new Vector3(0f, 1.6f, 0f);
            m_BurnSparks = sparksGo.AddComponent<ParticleSystem>();
            var sm = m_BurnSparks.main;
            sm.startLifetime = new ParticleSystem.MinMaxCurve(0.5f, 1.1f);
            sm.startSpeed = new ParticleSystem.MinMaxCurve(0.6f, 2.2f);
            sm.startSize = new ParticleSystem.MinMaxCurve(0.03f, 0.08f);
            sm.startColor = new ParticleSystem.MinMaxGradient(new Color(0.55f, 1f, 0.92f, 0.9f), new Color(1f, 0.95f, 0.8f, 0.9f));
            sm.gravityModifier = -0.15f;
            sm.maxParticles = 160;
            // World space, so the particles trail behind it as it moves.
            sm.simulationSpace = ParticleSystemSimulationSpace.World;
            var sem = m_BurnSparks.emission;
            // Starts at zero; UpdateBurnVisuals drives the rate.
            sem.rateOverTime = 0f;
            var shape = m_BurnSparks.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            shape.scale = new Vector3(0.7f, 2.4f, 0.5f);
            var sRend = sparksGo.GetComponent<ParticleSystemRenderer>();
            sRend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            sRend.receiveShadows = false;
            sRend.renderingLayerMask = 128;
            m_SparkMaterial = new Material(unlit) { name = "HollowBurnSparks" };
            NocturneFx.MakeAdditive(m_SparkMaterial);
            m_SparkTexture = new Texture2D(32, 32, TextureFormat.RGBA32, false)
            {
                name = "HollowSparkSprite",
                wrapMode = TextureWrapMode.Clamp
            };
            // Radial falloff: alpha is (1−d)², where d is the distance from the centre over 16 px,
            // clamped to 0 past the rim. A pixel 8 px out gets 0.25 × 255 ≈ 63, and RGB equals
            // alpha.
            var pixels = new Color32[32 * 32];
            for (int y = 0; y < 32; y++)
            {
                for (int x = 0; x < 32; x++)
                {
                    float d = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(16f, 16f)) / 16f;
                    byte a = (byte)(Mathf.Clamp01(1f - d) * Mathf.Clamp01(1f - d) * 255f);
                    pixels[y * 32 + x] = new Color32(a, a, a, a);
                }
            }
            m_SparkTexture.SetPixels32(pixels);
            // No mipmaps, and the CPU copy of the pixels is released.
            m_SparkTexture.Apply(false, true);
            // The texture is assigned only if the shader exposes _BaseMap.
            if (m_SparkMaterial.HasProperty("_BaseMap"))
                m_SparkMaterial.SetTexture("_BaseMap", m_SparkTexture);

            var wispsGo = new GameObject("Wisps_VFX") { layer = 1 };
            wispsGo.transform.SetParent(transform, false);
            wispsGo.transform.localPosition = new Vector3(0f, 0.3f, 0f);
            m_Wisps = wispsGo.AddComponent<ParticleSystem>();
            var wm = m_Wisps.main;
            wm.startLifetime = new ParticleSystem.MinMaxCurve(1.4f, 2.4f);
            wm.startSpeed = new ParticleSystem.MinMaxCurve(0.1f, 0.4f);
            wm.startSize = new ParticleSystem.MinMaxCurve(0.25f, 0.6f);
            wm.startColor = new ParticleSystem.MinMaxGradient(new Color(0.2f, 0.75f, 0.68f, 0.18f), new Color(0.1f, 0.4f, 0.45f, 0.12f));
            wm.gravityModifier = -0.04f;
            wm.maxParticles = 80;
            wm.simulationSpace = ParticleSystemSimulationSpace.World;
            var em = m_Wisps.emission;
            em.rateOverTime = 6f;
            var ws = m_Wisps.shape;
            ws.shapeType = ParticleSystemShapeType.Circle;
            ws.radius = 0.45f;
            ws.rotation = new Vector3(90, 0, 0);
            var col = m_Wisps.colorOverLifetime;
            col.enabled = true;
            Gradient grad = new Gradient();
            // Wisps fade in over the first 30% of their life and fade out by its end.
            grad.SetKeys(
                new GradientColorKey[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new GradientAlphaKey[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.3f), new GradientAlphaKey(0f, 1f) });
            col.color = grad;
            var wRend = wispsGo.GetComponent<ParticleSystemRenderer>();
            wRend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            wRend.receiveShadows = false;
            wRend.renderingLayerMask = 128;
            // Both systems share the one material, which OnDestroy frees.
            wRend.sharedMaterial = m_SparkMaterial;
            sRend.sharedMaterial = m_SparkMaterial;
        }
    }
}
