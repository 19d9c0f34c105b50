/*
 * Moves a set of agent Transforms as a flock and drives their Animators, switching between three
 * states held in _state. WakeSwarm, RestSwarm and ToggleSwarm only change the state and reset
 * per-agent flags. Update then runs UpdateFollowing or UpdateReturning each frame and always ends
 * with UpdateAnimators, which reads the resulting velocities and landing flags to set Animator
 * parameters. All per-agent data lives in parallel arrays indexed like agents, and public entry
 * points call SyncCaches first so those arrays match the agent count. Rest poses captured in Awake
 * are the targets of the return flight, and once every non-null agent has landed the state falls
 * back to Resting.
 */
using System;
using UnityEngine;

/// <summary>
/// Boids swarm controller.  Three states: Resting (agents sit on their recorded rest poses),
/// Following (agents flock around Target) and Returning (agents fly back to their recorded
/// rest poses and land).  Wake/Rest/Toggle are public and exposed as ContextMenu items.
/// MaxSteerMultiplier scales the steering acceleration at runtime to vary swarm agility.
/// </summary>
public class BoidsSwarm : MonoBehaviour
{
    /// <summary>
    /// Resting moves nothing in Update; only the animators are updated. Returning switches itself
    /// to Resting once every non-null agent has landed.
    /// </summary>
    public enum SwarmState { Resting, Following, Returning }

    /// <summary>
    /// Per-agent animation bookkeeping, reset by CacheAnimators. The has* flags record which
    /// parameters the controller declares, filled once while paramsChecked is false, so Set calls
    /// only target parameters that exist.
    /// </summary>
    struct AgentAnim
    {
        public Animator animator;
        public bool paramsChecked, hasFlying, hasFlapping, hasAboutToLand;
        public ParticleSystem takeOffEffect;
        /// <summary>
        /// Seconds of forced flapping left: counts down while airborne, is refreshed by steep
        /// climbs and take-off, and is zeroed while landed.
        /// </summary>
        public float flapTimer;
        public bool hasIdleIndex;
        /// <summary>
        /// Seconds of idle loop left before the next flourish; only decremented while settled in
        /// the idle-loop state.
        /// </summary>
        public float idleTimer;
        /// <summary>
        /// True from the moment IdleIndex is set to a flourish until it is put back to 0;
        /// pendingTime counts how long it has been set.
        /// </summary>
        public bool flourishPending;
        public float pendingTime;
        /// <summary>
        /// Set once the idle loop's phase has been randomized, or at once if the agent was airborne
        /// when first checked; only CacheAnimators clears it.
        /// </summary>
        public bool idlePhaseSet;
    }

    /// <summary>
    /// Eased final landing: u runs from 0 to 1 at rate per second, blending from the pose captured
    /// in startPos and startRot to the rest pose.
    /// </summary>
    struct LandState
    {
        public bool active;
        public float u, rate;
        public Vector3 startPos;
        public Quaternion startRot;
    }

    [Tooltip("All agent Transforms managed by this swarm.  Null entries are skipped.")]
    public Transform[] agents = new Transform[0];

    [Tooltip("Weight for the separation rule (personal-space avoidance).")]
    [Range(0f, 5f)] public float separationWeight = 1.5f;
    [Tooltip("Agents closer than this push apart (personal space).")]
    [Min(0f)] public float separationRadius = 1.2f;

    [Tooltip("Weight for the alignment rule (match neighbour headings).")]
    [Range(0f, 5f)] public float alignmentWeight = 1.0f;

    [Tooltip("Weight for the cohesion rule (steer toward neighbour centre).")]
    [Range(0f, 5f)] public float cohesionWeight = 1.0f;
    [Tooltip("Agents closer than this count as neighbours for alignment and cohesion.")]
    [Min(0f)] public float neighborRadius = 3f;
    [Tooltip("Weight for seeking and orbiting the target.")]
    [Range(0f, 5f)] public float targetWeight = 1.2f;
    [Tooltip("The Transform agents pursue and swarm around.  BoidsSwarmSequencer moves it.")]
    public Transform target;
    [Tooltip("Desired swarm distance from the target; agents orbit at this radius.")]
    [Min(0f)] public float orbitRadius = 2f;

    [Tooltip("Maximum agent speed (units/s).")]
    [Min(0f)] public float maxSpeed = 6f;
    [Tooltip("Maximum steering acceleration (units/s²).  Scaled at runtime by MaxSteerMultiplier (set per sequencer event).")]
    [Min(0f)] public float maxSteer = 8f;
    [Tooltip("How quickly agents rotate to face their velocity (Slerp rate per second).")]
    [Min(0f)] public float turnSpeed = 8f;
    [Tooltip("Converts horizontal turn rate into a bank (roll) angle.  0 = no banking.")]
    [Min(0f)] public float bankStrength = 1.5f;
    [Tooltip("Maximum roll angle in degrees during a hard turn.")]
    [Range(0f, 89f)] public float maxBankAngle = 45f;
    [Tooltip("How quickly the bank angle eases in and out (higher = snappier).")]
    [Min(0f)] public float bankSmoothing = 6f;
    [Tooltip("0 = the up-vector fully follows the bank, 1 = always strict world-up.")]
    [Range(0f, 1f)] public float worldUpBias = 0.25f;

    // velocities / _positions / _steering hold ALL agents, indexed by the full array.
    Vector3[] _velocities = new Vector3[0];
    /// <summary>
    /// Positions snapshot taken at the start of each Following step, so every agent's steering
    /// reads the same frame.
    /// </summary>
    Vector3[] _positions = new Vector3[0];
    /// <summary>
    /// Steering for every agent, all computed before any agent moves.
    /// </summary>
    Vector3[] _steering = new Vector3[0];
    /// <summary>
    /// Current bank (roll) angle in degrees per agent, eased toward its target in
    /// ComputeOrientation and eased back to zero during the descent.
    /// </summary>
    float[]   _banks = new float[0];

    // Rest state: includes position and rotation per agent.
    Vector3[]    _restPositions  = new Vector3[0];
    Quaternion[] _restRotations  = new Quaternion[0];
    /// <summary>
    /// True once an agent has finished its eased landing in the current return; RestSwarm clears
    /// them all.
    /// </summary>
    bool[]       _rested = new bool[0];
    LandState[]  _land   = new LandState[0];
    /// <summary>
    /// Set once an agent locks onto the descent glide path; it stays set until the eased landing
    /// finishes or WakeSwarm or RestSwarm clears it.
    /// </summary>
    bool[]       _descending = new bool[0];

    [Tooltip("Within this distance of the landing gate, agents slow from Max Speed down to the descent's start speed, so they never overshoot.")]
    [Min(0.01f)] public float returnSlowRadius = 4f;
    [Tooltip("Maximum sideways offset of the approach waypoint, used when the resting facing is opposite the agent's current facing (aligned = straight in).")]
    [Min(0f)] public float swingWidth = 4f;
    [Tooltip("Multiplies steering and turn rate while returning, tightening the approach arc so agents spiral into the landing gate instead of orbiting it.  1 = no boost.")]
    [Min(1f)] public float restTurnBoost = 2.5f;
    [Tooltip("Height of the landing gate above the resting point.  The final approach always descends from here.")]
    [Min(0f)] public float landingApproachHeight = 1.5f;
    [Tooltip("How far behind the resting point (opposite its facing) the landing gate sits, so the descent glides forward-and-down.  0 = straight down.")]
    [Min(0f)] public float landingApproachDistance = 0.75f;
    [Tooltip("Agents begin the descent within this distance of the landing gate (or of the glide path when already on it).  Also the look-ahead that keeps them on the path.")]
    [Min(0.01f)] public float descentEntryRadius = 0.6f;
    [Tooltip("Descent speed (units/s) at the landing gate.  Drawn with Descent Min Speed as one Descent Speed range.")]
    [Min(0.01f)] public float descentSpeed = 2f;
    [Tooltip("Descent speed (units/s) just above the resting point.  Drawn with Descent Speed as one range.")]
    [Min(0.01f)] public float descentMinSpeed = 0.3f;
    [Tooltip("Distance from the resting point at which the final eased landing begins.")]
    [Min(0f)] public float arriveRadius = 0.4f;

    [Tooltip("Animator bool set while the agent is flying (anything other than landed at rest).")]
    public string flyingParameter = "Flying";
    [Tooltip("Animator bool set while the agent is flapping.")]
    public string flappingParameter = "Flapping";
    [Tooltip("Seconds of flapping when an agent takes off from its resting pose.")]
    [Min(0f)] public float takeOffFlapDuration = 1.2f;
    [Tooltip("Climb angle (degrees above horizontal) at or above which an agent flaps.")]
    [Range(0f, 90f)] public float steepClimbAngle = 35f;
    [Tooltip("Minimum speed (units/s) for a climb to count as steep, so hovering agents don't flap.")]
    [Min(0f)] public float steepClimbMinSpeed = 0.5f;
    [Tooltip("Seconds flapping continues after a steep climb ends.")]
    [Min(0f)] public float steepClimbFlapDuration = 0.5f;

    [Tooltip("While returning, agents flap from this distance to the resting point, and throughout the descent.")]
    [Min(0f)] public float landingFlapDistance = 1.875f;
    [Tooltip("Flapping stops this many seconds before touch-down, so the agent glides onto its resting pose.  At or above Landing Flying Stop Time, the agent flaps on into the blend to idle.  0 = flap until landed.")]
    [Min(0f)] public float landingFlapStopTime = 0.6f;
    [Tooltip("Flying clears this many seconds before touch-down, so the landing / idle animation starts ahead of touch-down.  Set it to the time from the start of the landing clip to its touch-down frame (1 s).  0 = clear on touch-down.")]
    [Min(0f)] public float landingFlyingStopTime = 1f;
    [Tooltip("Animator bool set while the agent is about to land.")]
    public string aboutToLandParameter = "AboutToLand";
    [Tooltip("The AboutToLand Animator bool is set this many seconds before touch-down.  Only drives that parameter; Flying and Flapping use their own stop times.")]
    [Min(0f)] public float landingTriggerLeadTime = 2.5f;
    [Tooltip("Name of the child ParticleSystem on each agent that plays when the agent takes off from its resting pose.  Empty = none.")]
    public string takeOffEffectName = "Feathers";
    [Tooltip("Animator state of the landed idle loop.  Flourishes only trigger while settled in it, and each agent starts it at a random point.")]
    public string idleLoopState = "Idle Loop";
    [Tooltip("Animator int that picks an idle flourish (1..Idle Flourish Count); 0 = plain idle loop.")]
    public string idleIndexParameter = "IdleIndex";
    [Tooltip("Number of idle flourishes; one is picked at random (IdleIndex 1..count).  0 = no flourishes.")]
    [Min(0)] public int idleFlourishCount = 2;
    [Tooltip("Minimum seconds of idle loop between flourishes.  Drawn with the max as one Flourish Interval range.")]
    [Min(0f)] public float idleFlourishIntervalMin = 4f;
    [Tooltip("Maximum seconds of idle loop between flourishes.")]
    [Min(0f)] public float idleFlourishIntervalMax = 10f;
    /// <summary>
    /// One entry per agent, kept the same length as agents by SyncCaches.
    /// </summary>
    AgentAnim[] _anim = new AgentAnim[0];

    /// <summary>
    /// These hashes are computed only in CacheAnimators, so edits to the parameter name fields at
    /// runtime take effect after another CacheAnimators call.
    /// </summary>
    int _flyingHash;
    int _flappingHash;
    int _aboutToLandHash;
    int _idleIndexHash;
    int _idleLoopStateHash;
    /// <summary>
    /// Seconds IdleIndex may stay non-zero without the Animator leaving the idle loop before it is
    /// forced back to 0.
    /// </summary>
    const float FlourishPendingTimeout = 1f;

    /// <summary>
    /// Cache per-agent Animators for runtime control.  Safe to call multiple times; reads
    /// Flying/Flapping parameter hashes from the inspector fields each call.
    /// </summary>
    public void CacheAnimators()
    {
        // Resizes _anim to one entry per agent before the loop below indexes both arrays together.
        SyncCaches();
        _flyingHash = Animator.StringToHash(flyingParameter);
        _flappingHash = Animator.StringToHash(flappingParameter);
        _aboutToLandHash = Animator.StringToHash(aboutToLandParameter);
        _idleIndexHash = Animator.StringToHash(idleIndexParameter);
        _idleLoopStateHash = Animator.StringToHash(idleLoopState);
        for (int i = 0; i < _anim.Length; i++)
        {
            // With includeInactive set, the search also covers the agent itself and inactive
            // children; the first Animator found is used.
            _anim[i].animator = agents[i] != null
                ? agents[i].GetComponentInChildren<Animator>(true) : null;
            // Makes the next UpdateAnimators re-check which parameters this Animator has.
            _anim[i].paramsChecked = false;
            _anim[i].flapTimer = 0f;
            // Each agent draws its own first interval, so flourishes across the flock are
            // staggered.
            _anim[i].idleTimer = RandomFlourishInterval();
            _anim[i].flourishPending = false;
            _anim[i].idlePhaseSet = false;
            _anim[i].takeOffEffect = FindTakeOffEffect(agents[i]);
        }
    }

    // Child ParticleSystem with the take-off name, found once at CacheAnimators; stopped immediately.
    ParticleSystem FindTakeOffEffect(Transform agent)
    {
        // An empty effect name disables the take-off effect.
        if (agent == null || string.IsNullOrEmpty(takeOffEffectName)) return null;
        var systems = agent.GetComponentsInChildren<ParticleSystem>(true);
        for (int i = 0; i < systems.Length; i++)
        {
            if (systems[i].name != takeOffEffectName) continue;
            // Stopped and cleared here so nothing from it shows at start; WakeSwarm plays it when
            // a landed agent takes off. Only the first child with a matching name is used.
            systems[i].Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            return systems[i];
        }
        return null;
    }

    // Landed: resting, or returning and resting on its landing pose. Following agents never are.
    bool IsLanded(int i)
    {
        // Uses the swarm-wide state, so during Resting every agent counts as landed whether or not
        // it sits exactly on its pose.
        return _state == SwarmState.Resting
            || (_state == SwarmState.Returning && _rested[i]);
    }

    // Returning and not yet rested: descending, in the eased landing, or within
    // landingFlapDistance of the resting point.
    bool IsNearLanding(int i)
    {
        if (_state != SwarmState.Returning || _rested[i]) return false;
        if (_descending[i] || _land[i].active) return true;
        // Squared distances avoid a square root; the default 1.875 compares against 3.515625.
        return (_restPositions[i] - agents[i].position).sqrMagnitude
            <= landingFlapDistance * landingFlapDistance;
    }

    // leadTime <= 0 never triggers.
    bool IsAboutToLand(int i, float leadTime)
    {
        // A zero lead time means the parameter it gates clears only when the agent actually lands.
        if (leadTime <= 0f) return false;
        if (_state != SwarmState.Returning || _rested[i]) return false;
        return EstimatedTimeToLand(i) <= leadTime;
    }

    /// <summary>
    /// Seconds until touch-down, or infinity when no estimate can be made. During the eased landing
    /// it is the remaining progress divided by the rate; on the glide path it is the glide time to
    /// arriveRadius plus the eased landing time.
    /// </summary>
    float EstimatedTimeToLand(int i)
    {
        // Example: u = 0.4 and rate = 0.5 give (1 - 0.4) / 0.5 = 1.2 s.
        if (_land[i].active)
            return _land[i].rate > 0f ? (1f - _land[i].u) / _land[i].rate : 0f;
        // No estimate before the descent, so lead-time triggers wait until the agent is on the
        // glide path.
        if (!_descending[i])
            return float.PositiveInfinity;
        float speed = _velocities[i].magnitude;
        if (speed < 0.0001f)
            return float.PositiveInfinity;
        float dist = (_restPositions[i] - agents[i].position).magnitude;
        // Example: speed 2, dist 1.4, arriveRadius 0.4 give glideT = 1.0 / 2 = 0.5 s, easeT = 3 *
        // 0.4 / 2 = 0.6 s, so 1.1 s in all.
        float glideT = Mathf.Max(0f, dist - arriveRadius) / speed;
        float easeSpeed = Mathf.Max(speed, maxSpeed * 0.05f);
        // The factor 3 matches the eased landing, whose rate is entry speed / (3 * entry
        // distance), with the same 5%-of-maxSpeed floor on the speed.
        float easeT = 3f * Mathf.Min(dist, arriveRadius) / easeSpeed;
        return glideT + easeT;
    }

    // Steep upward climb test; hovering (below min speed) is not steep.
    bool IsClimbingSteeply(int i)
    {
        Vector3 v = _velocities[i];
        float speed = v.magnitude;
        // Compares the sine of the climb angle: velocity (0, 3, 4) has speed 5 and v.y / speed =
        // 0.6, which meets the default 35 degrees (sine about 0.574).
        if (speed < Mathf.Max(0.0001f, steepClimbMinSpeed)) return false;
        return v.y / speed >= Mathf.Sin(steepClimbAngle * Mathf.Deg2Rad);
    }

    void UpdateAnimators(float dt)
    {
        for (int i = 0; i < _anim.Length; i++)
        {
            if (agents[i] == null) continue;
            bool landed = IsLanded(i);
            // Landed clears immediately; otherwise tick the flap timer down, refreshed while
            // climbing steeply.  The timer drives the Flapping bool.
            if (landed)
            {
                _anim[i].flapTimer = 0f;
            }
            else
            {
                // Counts down without going below zero; a steep climb raises it back to at least
                // steepClimbFlapDuration.
                _anim[i].flapTimer = Mathf.Max(0f, _anim[i].flapTimer - dt);
                if (IsClimbingSteeply(i))
                    _anim[i].flapTimer = Mathf.Max(_anim[i].flapTimer, steepClimbFlapDuration);
            }
            var a = _anim[i].animator;
            // The flap timer is updated above this check, so it keeps counting down while the
            // Animator is missing or disabled.
            if (a == null || !a.isActiveAndEnabled) continue;
            if (!_anim[i].paramsChecked)
            {
                _anim[i].hasFlying = HasParameter(a, _flyingHash, AnimatorControllerParameterType.Bool);
                _anim[i].hasFlapping = HasParameter(a, _flappingHash, AnimatorControllerParameterType.Bool);
                _anim[i].hasAboutToLand = HasParameter(a, _aboutToLandHash, AnimatorControllerParameterType.Bool);
                _anim[i].hasIdleIndex = HasParameter(a, _idleIndexHash, AnimatorControllerParameterType.Int);
                _anim[i].paramsChecked = true;
            }
            // Flying clears before touch-down: with landingFlyingStopTime 1, an agent estimated
            // 0.9 s from landing already has Flying false.
            bool wantFlying = !landed && !IsAboutToLand(i, landingFlyingStopTime);
            // Flapping needs Flying, must be outside its own stop time, and then comes from the
            // flap timer or from being near the landing.
            bool wantFlapping = wantFlying && !IsAboutToLand(i, landingFlapStopTime)
                && (_anim[i].flapTimer > 0f || IsNearLanding(i));
            if (_anim[i].hasFlying)
                a.SetBool(_flyingHash, wantFlying);
            if (_anim[i].hasFlapping)
                a.SetBool(_flappingHash, wantFlapping);
            if (_anim[i].hasAboutToLand)
                a.SetBool(_aboutToLandHash, !landed && IsAboutToLand(i, landingTriggerLeadTime));
            // Called every frame until idlePhaseSet is true.
            if (!_anim[i].idlePhaseSet)
                RandomizeIdlePhase(i, a, landed);
            if (_anim[i].hasIdleIndex)
                UpdateIdleFlourish(i, a, landed, dt);
        }
    }

    /// <summary>
    /// Idle flourishes: while landed and settled in the idle loop, set IdleIndex random
    /// seconds apart for one triggered clip, then reset to plain idle loop.
    /// </summary>
    void UpdateIdleFlourish(int i, Animator animator, bool landed, float dt)
    {
        // While airborne, or with flourishes disabled, any pending index is put back to 0. The
        // timer is re-drawn only while airborne, so after landing a full fresh interval is waited.
        if (!landed || idleFlourishCount <= 0)
        {
            if (_anim[i].flourishPending)
                animator.SetInteger(_idleIndexHash, 0);
            _anim[i].flourishPending = false;
            if (!landed) _anim[i].idleTimer = RandomFlourishInterval();
            return;
        }

        // Settled means layer 0 is not in a transition and its current state's short name hash is
        // the idle-loop state.
        bool inIdleLoop = !animator.IsInTransition(0)
            && animator.GetCurrentAnimatorStateInfo(0).shortNameHash == _idleLoopStateHash;

        if (_anim[i].flourishPending)
        {
            // The flourish has left the idle-loop state: reset. Bail out after a timeout
            // if it never does.
            _anim[i].pendingTime += dt;
            // Leaving the idle loop means the flourish clip has started, so the index can go back
            // to 0 without retriggering it.
            if (!inIdleLoop || _anim[i].pendingTime >= FlourishPendingTimeout)
            {
                animator.SetInteger(_idleIndexHash, 0);
                _anim[i].flourishPending = false;
                _anim[i].idleTimer = RandomFlourishInterval();
            }
            return;
        }

        // Time spent in transitions or other states does not count toward the interval.
        if (!inIdleLoop) return;
        _anim[i].idleTimer -= dt;
        if (_anim[i].idleTimer > 0f) return;
        // The int overload of Random.Range excludes the upper bound, so a count of 2 picks 1 or 2.
        animator.SetInteger(_idleIndexHash, UnityEngine.Random.Range(1, idleFlourishCount + 1));
        _anim[i].flourishPending = true;
        _anim[i].pendingTime = 0f;
    }

    // Snap a newly landed agent's idle loop to a random normalized time.
    void RandomizeIdlePhase(int i, Animator animator, bool landed)
    {
        if (!landed)
        {
            _anim[i].idlePhaseSet = true;
            return;
        }
        // Waits until layer 0 is settled in the idle-loop state before changing its phase.
        if (animator.IsInTransition(0)) return;
        AnimatorStateInfo state = animator.GetCurrentAnimatorStateInfo(0);
        if (state.shortNameHash != _idleLoopStateHash) return;
        // Restarts the current state at a random normalized time between 0 and 1.
        animator.Play(state.fullPathHash, 0, UnityEngine.Random.value);
        _anim[i].idlePhaseSet = true;
    }

    float RandomFlourishInterval()
    {
        // The float overload includes both ends; OnValidate keeps max at or above min when edited
        // in the inspector.
        return UnityEngine.Random.Range(idleFlourishIntervalMin, idleFlourishIntervalMax);
    }

    /// <summary>
    /// True only if the controller declares a parameter with this hash and type; a parameter with
    /// the right name but another type does not count.
    /// </summary>
    static bool HasParameter(Animator animator, int hash,
        AnimatorControllerParameterType type)
    {
        // With no controller there are no parameters to find.
        if (animator.runtimeAnimatorController == null) return false;
        var parameters = animator.parameters;
        for (int i = 0; i < parameters.Length; i++)
        {
            if (parameters[i].nameHash == hash && parameters[i].type == type)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Three passes: snapshot positions, compute all steering from that snapshot, then integrate.
    /// Moving an agent inside the steering pass would make later agents react to a partly updated
    /// flock.
    /// </summary>
    void UpdateFollowing(float dt)
    {
        for (int i = 0; i < agents.Length; i++)
            if (agents[i] != null)
                _positions[i] = agents[i].position;

        for (int i = 0; i < agents.Length; i++)
            _steering[i] = ComputeSteering(i);

        for (int i = 0; i < agents.Length; i++)
        {
            if (agents[i] == null) continue;
            // Explicit Euler step: the acceleration is applied for dt and the speed is clamped to
            // maxSpeed.
            _velocities[i] += _steering[i] * dt;
            if (_velocities[i].sqrMagnitude > maxSpeed * maxSpeed)
                _velocities[i] = _velocities[i].normalized * maxSpeed;

            _positions[i] += _velocities[i] * dt;
            agents[i].position = _positions[i];

            // Rotation is left unchanged when nearly stationary, since the velocity gives no
            // direction.
            if (_velocities[i].sqrMagnitude > 0.0001f)
            {
                Quaternion target = ComputeOrientation(i, _velocities[i], dt);
                // Slerp clamps its fraction; turnSpeed 8 at dt 0.016 closes about 12.8% of the
                // remaining angle this frame.
                agents[i].rotation = Quaternion.Slerp(
                    agents[i].rotation, target, turnSpeed * dt);
            }
        }
    }

    /// <summary>
    /// Sums four weighted rules, each capped by SteerTowards, so the total can exceed
    /// EffectiveMaxSteer: with default weights 1.5 + 1 + 1 + 1.2 and maxSteer 8 it can reach 4.7 *
    /// 8 = 37.6.
    /// </summary>
    Vector3 ComputeSteering(int i)
    {
        if (agents[i] == null) return Vector3.zero;

        Vector3 myPos = _positions[i];

        Vector3 sepForce = Vector3.zero;
        Vector3 alignSum = Vector3.zero;
        Vector3 cohSum = Vector3.zero;
        Vector3 cohCentroid = Vector3.zero;
        int neighborCount = 0;
        int sepCount = 0;

        float sepR2 = separationRadius * separationRadius;
        float nbrR2 = neighborRadius * neighborRadius;

        for (int j = 0; j < agents.Length; j++)
        {
            if (j == i) continue;
            if (agents[j] == null) continue;

            Vector3 diff = myPos - _positions[j];
            float dist2 = diff.sqrMagnitude;

            // The lower bound skips agents at the same position, where diff / dist2 would blow up.
            if (dist2 < sepR2 && dist2 > 1e-8f)
            {
                // diff / dist2 has length 1 / distance, so a neighbour 0.5 away pushes twice as
                // hard as one 1.0 away.
                sepForce += diff / dist2;
                sepCount++;
            }
            if (dist2 < nbrR2)
            {
                alignSum += _velocities[j];
                cohCentroid += _positions[j];
                neighborCount++;
            }
        }

        Vector3 sepSteer = Vector3.zero;
        if (sepCount > 0)
        {
            Vector3 desired = sepForce / sepCount;
            sepSteer = SteerTowards(desired, _velocities[i]) * separationWeight;
        }

        Vector3 alignSteer = Vector3.zero;
        if (neighborCount > 0)
        {
            // Only the heading of the average neighbour velocity matters, since SteerTowards
            // normalizes the desired vector.
            Vector3 desired = alignSum / neighborCount;
            alignSteer = SteerTowards(desired, _velocities[i]) * alignmentWeight;
        }

        Vector3 cohSteer = Vector3.zero;
        if (neighborCount > 0)
        {
            Vector3 centroid = cohCentroid / neighborCount;
            Vector3 desired = centroid - myPos;
            cohSteer = SteerTowards(desired, _velocities[i]) * cohesionWeight;
        }

        Vector3 targetSteer = Vector3.zero;
        if (target != null)
        {
            Vector3 toTarget = target.position - myPos;
            float dist = toTarget.magnitude;
            Vector3 desired;
            // Outside orbitRadius the desired vector points at the target, inside it points away.
            // Example: orbitRadius 2 gives length 3 toward the target at distance 5 and length 1
            // away at distance 1. Its length only matters for the dead zone in SteerTowards, so
            // within 0.01 of the orbit radius there is no target steering.
            if (dist > orbitRadius)
                desired = toTarget.normalized * (dist - orbitRadius);
            else if (dist > 0.0001f)
                desired = -toTarget.normalized * (orbitRadius - dist);
            else
                desired = Vector3.zero;
            targetSteer = SteerTowards(desired, _velocities[i]) * targetWeight;
        }

        return sepSteer + alignSteer + cohSteer + targetSteer;
    }

    /// <summary>
    /// Returns the change from the current velocity to full maxSpeed along desired, clamped to
    /// EffectiveMaxSteer. An agent already at top speed in that direction gets zero, and a desired
    /// vector shorter than 0.01 gives zero.
    /// </summary>
    Vector3 SteerTowards(Vector3 desired, Vector3 currentVelocity)
    {
        if (desired.sqrMagnitude < 0.0001f) return Vector3.zero;
        // EffectiveMaxSteer caps the steering acceleration, so MaxSteerMultiplier
        // scales how sharply agents can change course.
        Vector3 steer = desired.normalized * maxSpeed - currentVelocity;
        float effective = EffectiveMaxSteer;
        if (steer.magnitude > effective)
            steer = steer.normalized * effective;
        return steer;
    }

    /// <summary>
    /// Builds a facing rotation along the velocity, rolled by a smoothed bank that follows the
    /// horizontal turn rate. The turn rate is the signed angle between the agent's present
    /// flattened facing and its flattened velocity heading, divided by dt.
    /// </summary>
    Quaternion ComputeOrientation(int i, Vector3 velocity, float dt)
    {
        Vector3 forward = velocity.normalized;

        Vector3 prevForwardXZ = agents[i].rotation * Vector3.forward;
        prevForwardXZ = new Vector3(prevForwardXZ.x, 0f, prevForwardXZ.z);
        Vector3 curForwardXZ = new Vector3(forward.x, 0f, forward.z);

        float turnRate = 0f;
        // A vertical facing or velocity leaves no horizontal direction, so the turn rate stays 0
        // and the bank eases back toward level.
        if (prevForwardXZ.sqrMagnitude > 0.0001f
            && curForwardXZ.sqrMagnitude > 0.0001f && dt > 0f)
            turnRate = Vector3.SignedAngle(
                prevForwardXZ.normalized, curForwardXZ.normalized, Vector3.up) / dt;

        // Example: a turn rate of 20 deg/s with bankStrength 1.5 targets -30 degrees; 40 deg/s
        // would target -60 and be clamped to -45.
        float bankTarget = Mathf.Clamp(-turnRate * bankStrength, -maxBankAngle, maxBankAngle);
        _banks[i] = Mathf.Lerp(_banks[i], bankTarget, bankSmoothing * dt);

        // Tilts world-up about the forward axis by the bank, then blends it back toward world-up
        // by worldUpBias; at 0.25 the roll shown is about three quarters of the bank.
        Vector3 smoothUp = Vector3.Lerp(
            Quaternion.AngleAxis(_banks[i], forward) * Vector3.up,
            Vector3.up, worldUpBias);

        // Guards LookRotation against a zero up vector.
        if (smoothUp.sqrMagnitude < 0.0001f)
            smoothUp = Vector3.up;

        return Quaternion.LookRotation(forward, smoothUp);
    }

    // Glide to the landing gate behind the resting point until the agent locks onto the
    // descent glide path (inside descentEntryRadius with its velocity still pointing
    // toward the touch-down point), then fly that path down onto the resting point.
    void UpdateReturning(float dt)
    {
        // Stays true only if no agent needed work this frame, which also holds when every entry is
        // null.
        bool allRested = true;
        for (int i = 0; i < agents.Length; i++)
        {
            if (agents[i] == null || _rested[i]) continue;
            allRested = false;

            Vector3 pos = agents[i].position;
            Quaternion rot = agents[i].rotation;
            Vector3 restPos = _restPositions[i];
            Quaternion restRot = _restRotations[i];

            Vector3 toRest = restPos - pos;
            float distToRest = toRest.magnitude;

            // Descending within arriveRadius, or an eased landing already running:
            // ease onto the resting pose directly.  The rate is fixed from the speed at entry
            // (cubic ease-out), so the settle takes a set time.
            if (_land[i].active || (_descending[i] && distToRest <= arriveRadius))
            {
                if (!_land[i].active)
                {
                    // Entry speed is floored at 5% of maxSpeed so a slow arrival still settles in
                    // bounded time.
                    float entrySpeed = Mathf.Max(_velocities[i].magnitude, maxSpeed * 0.05f);
                    float entryDist = Mathf.Max(distToRest, 0.0001f);
                    _land[i].active = true;
                    _land[i].u = 0f;
                    _land[i].startPos = pos;
                    _land[i].startRot = rot;
                    // Cubic ease-out 1 - (1 - u)^3 starts with slope 3, so this rate makes the
                    // initial speed equal the entry speed. Example: speed 2 at 0.4 away gives rate
                    // 2 / 1.2, about 1.67, so the settle takes 0.6 s.
                    _land[i].rate = entrySpeed / (entryDist * 3f);
                }
                _land[i].u = Mathf.Clamp01(_land[i].u + _land[i].rate * dt);
                float u = _land[i].u;
                float inv = 1f - u;
                float e = 1f - (inv * inv * inv);
                Vector3 newPos = Vector3.Lerp(_land[i].startPos, restPos, e);
                Quaternion newRot = Quaternion.Slerp(_land[i].startRot, restRot, e);
                // The velocity is derived from the actual step, so the time-to-land estimate and
                // flap tests still see real motion.
                _velocities[i] = dt > 0f ? (newPos - pos) / dt : Vector3.zero;
                agents[i].position = newPos;
                agents[i].rotation = newRot;
                if (u >= 1f)
                {
                    // Snaps exactly onto the rest pose and clears the per-agent return state.
                    agents[i].position = restPos;
                    agents[i].rotation = restRot;
                    _velocities[i] = Vector3.zero;
                    _banks[i] = 0f;
                    _rested[i] = true;
                    _land[i].active = false;
                    _descending[i] = false;
                }
                continue;
            }

            // The turn boost widens only the steering cap here, never below the normal cap.
            float steerCap = EffectiveMaxSteer * Mathf.Max(1f, restTurnBoost);
            Vector3 gate = LandingGate(i);
            Vector3 gateToRest = restPos - gate;
            float gateDist = gateToRest.magnitude;
            // Unit direction from gate to rest point; when both approach settings are 0 the gate
            // coincides with the rest point and straight down is used.
            Vector3 down = gateDist > 0.0001f ? gateToRest / gateDist : Vector3.down;
            // Progress along the glide path: the projection of the agent's offset from the gate
            // onto that direction, clamped between gate and rest point.
            float gateProgress = Mathf.Clamp(
                Vector3.Dot(pos - gate, down), 0f, gateDist);

            // Lock onto the glide path, inside the final approach: within
            // descentEntryRadius of the gate, or of the glide path with the velocity
            // still pointing toward the touch-down point, and not below the resting height.
            if (!_descending[i])
            {
                float entryR2 = descentEntryRadius * descentEntryRadius;
                bool nearGate = (pos - gate).sqrMagnitude <= entryR2;
                // On the path means not already within descentEntryRadius of its end, within that
                // radius of the nearest path point, and moving with a positive component along the
                // path direction.
                bool onPath = gateProgress <= gateDist - descentEntryRadius
                    && (pos - (gate + down * gateProgress)).sqrMagnitude <= entryR2
                    && Vector3.Dot(_velocities[i], down) > 0f;
                // Lock-on also requires being at or above the resting height, so an agent below it
                // keeps approaching the gate.
                if ((nearGate || onPath) && pos.y >= restPos.y)
                    _descending[i] = true;
            }

            if (_descending[i])
            {
                // Glide path: eased cruise speed from descentMinSpeed (above the resting
                // point) up to descentSpeed (at the gate), capped by the current distance
                // so the agent never overshoots the resting point.
                float glideT = Mathf.Clamp01(distToRest / Mathf.Max(0.0001f, gateDist));
                // Example: with the default gate, gateDist is about 1.677; halfway down glideT is
                // 0.5, so speed is the lerp of 0.3 to 2 at 0.5 = 1.15.
                float speed = Mathf.Lerp(descentMinSpeed, descentSpeed, glideT);
                // Caps the speed so a single step cannot carry the agent past the rest point.
                speed = Mathf.Min(speed, distToRest / dt);
                // Track the glide path descentEntryRadius ahead of the current progress.
                Vector3 lookAhead = gate + down * Mathf.Min(
                    gateDist, gateProgress + descentEntryRadius) - pos;
                // At the end of the path the look-ahead point can coincide with the agent, so it
                // aims straight at the rest point instead.
                if (lookAhead.sqrMagnitude < 0.0001f) lookAhead = toRest;
                Vector3 wishVel = lookAhead.sqrMagnitude > 0.0001f
                    ? lookAhead.normalized * speed : Vector3.zero;
                // The same capped-steer and speed-clamp scheme as the gate approach, using the
                // glide speed.
                Vector3 glideSteer = wishVel - _velocities[i];
                if (glideSteer.magnitude > steerCap)
                    glideSteer = glideSteer.normalized * steerCap;
                _velocities[i] += glideSteer * dt;
                if (_velocities[i].magnitude > speed)
                    _velocities[i] = _velocities[i].normalized * speed;

                // Never drop below the resting height.
                Vector3 newPos = pos + _velocities[i] * dt;
                if (newPos.y < restPos.y)
                {
                    newPos.y = restPos.y;
                    // Zeroing the downward speed stops the next step from pressing into the
                    // resting height again.
                    if (_velocities[i].y < 0f) _velocities[i].y = 0f;
                }
                agents[i].position = newPos;

                // Face the horizontal velocity, blending toward the resting facing as the
                // agent nears the resting point.
                Vector3 flatVel = new Vector3(_velocities[i].x, 0f, _velocities[i].z);
                Quaternion faceRot = flatVel.sqrMagnitude > 0.01f
                    ? Quaternion.LookRotation(flatVel, Vector3.up) : restRot;
                // The blend weight is squared: at glideT 0.5 the facing goes a quarter of the way
                // to the resting facing, and fully only at the rest point.
                float holdWeight = 1f - glideT;
                Quaternion desiredRot = Quaternion.Slerp(
                    faceRot, restRot, holdWeight * holdWeight);
                agents[i].rotation = Quaternion.Slerp(
                    agents[i].rotation, desiredRot, turnSpeed * dt);
                // Roll eases back to level during the descent.
                _banks[i] = Mathf.Lerp(_banks[i], 0f, bankSmoothing * dt);
                continue;
            }

            // Glide toward the landing gate, swinging out sideways when the resting facing
            // differs from the current heading.
            Vector3 toGate = gate - pos;
            float gateDistToGate = toGate.magnitude;
            Vector3 forward = restRot * Vector3.forward;
            Vector3 curDir = _velocities[i].sqrMagnitude > 0.0001f
                ? _velocities[i].normalized : agents[i].rotation * Vector3.forward;
            // Maps heading agreement to 0..1: 0 when already facing the resting direction, 1 when
            // facing opposite.
            float mismatch = (1f - Vector3.Dot(curDir, forward)) * 0.5f;
            // Horizontal perpendicular to the resting facing; falls back to a perpendicular of
            // both headings, then to world right, when the facing is vertical.
            Vector3 lateral = Vector3.Cross(Vector3.up, forward);
            if (lateral.sqrMagnitude < 0.0001f)
                lateral = Vector3.Cross(curDir, forward);
            lateral = lateral.sqrMagnitude > 0.0001f ? lateral.normalized : Vector3.right;
            // Shrinks the sideways swing near the gate. Example: swingWidth 4, opposite facing, 2
            // units from the gate and returnSlowRadius 4 give an offset of 4 * 1 * 0.5 = 2.
            float prox = Mathf.Clamp01(gateDistToGate / Mathf.Max(0.0001f, returnSlowRadius));
            float offset = swingWidth * Mathf.Clamp01(mismatch) * prox;
            Vector3 wp1 = gate + lateral * offset;
            Vector3 wp2 = gate - lateral * offset;
            // Picks the waypoint on the side that needs less turning from the current heading.
            float d1 = Vector3.Dot((wp1 - pos).normalized, curDir);
            float d2 = Vector3.Dot((wp2 - pos).normalized, curDir);
            Vector3 target = (d1 >= d2 ? wp1 : wp2) - pos;
            // Falls back to the gate, then the rest point, when the chosen waypoint is where the
            // agent already is.
            if (target.sqrMagnitude < 0.0001f) target = toGate;
            if (target.sqrMagnitude < 0.0001f) target = toRest;

            // Ease from maxSpeed down to the descent speed near the gate rather than
            // crossing it at full speed.
            float approachT = Mathf.Clamp01(
                (gateDistToGate - descentEntryRadius) / Mathf.Max(0.0001f, returnSlowRadius));
            // Example: 2.6 from the gate with entry radius 0.6 and slow radius 4 gives approachT
            // 0.5, so wantSpeed is the lerp of 2 to 6 at 0.5 = 4.
            float wantSpeed = Mathf.Lerp(
                Mathf.Min(descentSpeed, maxSpeed), maxSpeed, approachT);
            Vector3 steer = target.normalized * wantSpeed - _velocities[i];
            if (steer.magnitude > steerCap)
                steer = steer.normalized * steerCap;
            _velocities[i] += steer * dt;
            if (_velocities[i].magnitude > wantSpeed)
                _velocities[i] = _velocities[i].normalized * wantSpeed;
            agents[i].position += _velocities[i] * dt;

            if (_velocities[i].sqrMagnitude > 0.0001f)
            {
                // The turn boost also speeds up the rotation toward the banked facing while
                // approaching.
                Quaternion target2 = ComputeOrientation(i, _velocities[i], dt);
                agents[i].rotation = Quaternion.Slerp(
                    agents[i].rotation, target2, turnSpeed * Mathf.Max(1f, restTurnBoost) * dt);
            }
        }

        // Only reached after a full pass with no agent still flying.
        if (allRested)
            _state = SwarmState.Resting;
    }

    // Landing gate: gateway above and behind an agent's own resting point, opposite its
    // facing, so the descent arrives forward-moving instead of straight down.
    Vector3 LandingGate(int i)
    {
        return LandingGate(_restPositions[i], _restRotations[i]);
    }

    Vector3 LandingGate(Vector3 restPos, Quaternion restRot)
    {
        // The backward direction is flattened; a rest pose facing straight up or down gives zero,
        // putting the gate directly above the rest point.
        Vector3 back = restRot * Vector3.back;
        back.y = 0f;
        back = back.sqrMagnitude > 0.0001f ? back.normalized : Vector3.zero;
        // Defaults place the gate 0.75 behind and 1.5 above the rest point, about 1.677 from it.
        return restPos + back * landingApproachDistance
            + Vector3.up * landingApproachHeight;
    }

    public SwarmState State => _state;

    /// <summary>
    /// Not serialized, so it starts at 1 and any value set earlier is not saved with the component.
    /// </summary>
    [NonSerialized] private float _maxSteerMultiplier = 1f;
    public float MaxSteerMultiplier
    {
        get => _maxSteerMultiplier;
        // Negative values clamp to 0, which removes all steering.
        set => _maxSteerMultiplier = Mathf.Max(0f, value);
    }
    public float EffectiveMaxSteer => maxSteer * _maxSteerMultiplier;

    SwarmState _state = SwarmState.Resting;

    void Awake()
    {
        // Arrays are sized before the rest poses are captured and before CacheAnimators fills the
        // animation entries.
        SyncCaches();
        CaptureRestState();
        CacheAnimators();
        _state = SwarmState.Resting;
    }

    void Update()
    {
        if (agents == null || agents.Length == 0) return;
        float dt = Time.deltaTime;
        // A zero time step, such as a paused time scale, skips both movement and animator updates.
        if (dt <= 0f) return;

        switch (_state)
        {
            case SwarmState.Following: UpdateFollowing(dt); break;
            case SwarmState.Returning: UpdateReturning(dt); break;
        }
        // Animators update in every state, including Resting, which only needs idle handling.
        UpdateAnimators(dt);
    }

    [ContextMenu("Wake Swarm")]
    public void WakeSwarm()
    {
        SyncCaches();
        for (int i = 0; i < _anim.Length; i++)
        {
            // IsLanded reads the state before it changes to Following below, so only agents
            // sitting at rest get the take-off flap and effect.
            if (IsLanded(i))
            {
                // Flap briefly when taking off from the resting pose.
                _anim[i].flapTimer = Mathf.Max(_anim[i].flapTimer, takeOffFlapDuration);
                if (_anim[i].takeOffEffect != null)
                    _anim[i].takeOffEffect.Play(true);
            }
            // Clears glide-path lock so a later return starts the gate approach again.
            _descending[i] = false;
        }
        _state = SwarmState.Following;
    }

    [ContextMenu("Rest Swarm")]
    public void RestSwarm()
    {
        SyncCaches();
        _state = SwarmState.Returning;
        // Clears every rested flag, so each agent goes through the return path before Resting is
        // reached.
        for (int i = 0; i < _rested.Length; i++)
            _rested[i] = false;
        for (int i = 0; i < _land.Length; i++)
            _land[i].active = false;
        for (int i = 0; i < _descending.Length; i++)
            _descending[i] = false;
    }

    [ContextMenu("Toggle Swarm")]
    public void ToggleSwarm()
    {
        // From Resting or Returning this wakes the swarm; only Following leads to a return.
        if (_state == SwarmState.Following) RestSwarm();
        else WakeSwarm();
    }

    [ContextMenu("Capture Rest State")]
    public void CaptureRestState()
    {
        SyncCaches();
        // SyncCaches has already sized every array to zero when agents is null.
        if (agents == null) return;
        for (int i = 0; i < agents.Length; i++)
        {
            if (agents[i] == null) continue;
            // Null entries keep whatever pose they last held.
            _restPositions[i] = agents[i].position;
            _restRotations[i] = agents[i].rotation;
            _velocities[i] = Vector3.zero;
            _banks[i] = 0f;
        }
    }

    // --- OnValidate ---

    void OnValidate()
    {
        // Keeps each min/max pair ordered so the random draws and lerps run low to high.
        descentMinSpeed = Mathf.Min(descentMinSpeed, descentSpeed);
        idleFlourishIntervalMax = Mathf.Max(idleFlourishIntervalMin, idleFlourishIntervalMax);
        // Resizes the arrays when the agents list is edited in the inspector.
        SyncCaches();
    }

    // --- Gizmos ---

    void OnDrawGizmosSelected()
    {
        Gizmos.color = new Color(0.2f, 0.8f, 0.2f, 0.3f);
        // Radii are drawn around this component's own Transform, not around each agent.
        Gizmos.DrawWireSphere(transform.position, neighborRadius);

        Gizmos.color = new Color(1f, 0.5f, 0f, 0.3f);
        Gizmos.DrawWireSphere(transform.position, separationRadius);

        if (target != null)
        {
            Gizmos.color = new Color(0.3f, 0.7f, 1f, 0.4f);
            Gizmos.DrawWireSphere(target.position, orbitRadius);
            Gizmos.color = Color.cyan;
            Gizmos.DrawLine(transform.position, target.position);
        }

        if (agents != null)
        {
            foreach (var agent in agents)
            {
                if (agent == null) continue;
                Gizmos.color = Color.blue;
                Gizmos.DrawRay(agent.position, agent.forward * 0.8f);
                Gizmos.color = Color.green;
                Gizmos.DrawRay(agent.position, agent.up * 0.5f);
            }
        }

        // Rest positions: a cube, the facing ray, and a sphere at the arrival threshold.
        if (_restPositions != null && _restRotations != null)
        {
            int count = Mathf.Min(_restPositions.Length, _restRotations.Length);
            for (int i = 0; i < count; i++)
            {
                Vector3 rp = _restPositions[i];
                Quaternion rr = _restRotations[i];
                // A rest position exactly at the origin is skipped.
                if (rp == Vector3.zero) continue;

                Gizmos.color = new Color(1f, 1f, 0.2f, 0.7f);
                Gizmos.DrawWireCube(rp, Vector3.one * 0.25f);
                Gizmos.color = new Color(1f, 0.8f, 0f, 0.9f);
                Gizmos.DrawRay(rp, rr * Vector3.forward * 0.6f);

                Gizmos.color = new Color(1f, 1f, 0.2f, 0.25f);
                Gizmos.DrawWireSphere(rp, arriveRadius);

                // Landing gate, its line to the resting point, and the descent entry zone.
                Gizmos.color = new Color(1f, 0.6f, 0.2f, 0.6f);
                // Uses the same gate formula as the return flight, so the drawing matches where
                // agents aim.
                Vector3 gate = LandingGate(rp, rr);
                Gizmos.DrawLine(gate, rp);
                Gizmos.DrawWireSphere(gate, 0.1f);
                Gizmos.color = new Color(1f, 0.6f, 0.2f, 0.2f);
                Gizmos.DrawWireSphere(gate, descentEntryRadius);
            }
        }
    }

    // --- Parallel-array helpers ---

    void SyncCaches()
    {
        // Every per-agent array follows agents.Length; new entries get level banks, unrested
        // flags, identity rotations and default values elsewhere.
        int n = agents != null ? agents.Length : 0;
        _velocities = Resize(_velocities, n);
        _positions = Resize(_positions, n);
        _steering = Resize(_steering, n);
        _restPositions = Resize(_restPositions, n);
        _banks = Resize(_banks, n, 0f);
        _rested = Resize(_rested, n, false);
        _restRotations = Resize(_restRotations, n, Quaternion.identity);
        _land = Resize(_land, n);
        _descending = Resize(_descending, n, false);
        _anim = Resize(_anim, n);
    }

    static T[] Resize<T>(T[] src, int count, T fill = default)
    {
        // An array already of the right length is returned unchanged, so existing data survives
        // repeated calls.
        if (src != null && src.Length == count) return src;
        var dst = new T[count];
        // Keeps the leading entries that still fit and fills the rest with the fill value;
        // shrinking drops entries from the end.
        int copy = src != null ? Mathf.Min(src.Length, count) : 0;
        if (copy > 0) Array.Copy(src, dst, copy);
        for (int i = copy; i < count; i++) dst[i] = fill;
        return dst;
    }
}
