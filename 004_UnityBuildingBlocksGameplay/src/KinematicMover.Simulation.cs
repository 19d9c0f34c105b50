using System.Collections.Generic;
using UnityEngine;

namespace Unity.BuildingBlocks.Gameplay
{
    /// <summary>
    /// Kinematic character movement built on a capsule and collision queries.
    /// Registered processors drive its velocity and rotation each tick.
    /// </summary>
    [AddComponentMenu("Building Blocks/Kinematic Mover")]
    [RequireComponent(typeof(CapsuleCollider))]
    [RequireComponent(typeof(Rigidbody))]
    [DisallowMultipleComponent]
    public sealed partial class KinematicMover : MonoBehaviour
    {
        /// <summary>Tolerance to penetration, meters.</summary>
        const float k_DefaultSkinWidth = 0.02f;
        /// <summary>Ground at least this close below is treated as grounded, meters.</summary>
        const float k_DefaultGroundProbeDistance = 0.05f;
        /// <summary>Distance to snap back down to ground lost mid-slide. 0 disables.</summary>
        const float k_DefaultGroundSnapDistance = 0.2f;
        /// <summary>Relative speed of steep walking, as a share of walking speed.</summary>
        const float k_DefaultSpeedAtSlopeLimit = 0.4f;
        const int k_DefaultMaxSlideIterations = 4;

        /// <summary>Displacements shorter than this, meters, are treated as no movement.</summary>
        const float k_MinMoveDistance = 0.00001f;

        /// <summary>Capsule-caster implementation shared by every CollideAndSlide pass this mover owns.</summary>
        ICollisionBackend m_Backend;

        [Header("Capsule")]
        [SerializeField, Min(0.1f)]
        [Tooltip("Total capsule height in meters. Written onto the CapsuleCollider. Do not edit that component by hand.")]
        float m_Height = 1.8f;

        [SerializeField, Min(0.05f)]
        [Tooltip("Capsule radius in meters. Written onto the CapsuleCollider.")]
        float m_Radius = 0.35f;

        [Header("Grounding")]
        [SerializeField, Range(1f, 89f)]
        [Tooltip("Steepest surface, in degrees, the character may stand on AND walk up. One definition on purpose, so the two can never disagree. Lowering this to make grounding stricter also makes more geometry unclimbable.")]
        float m_SlopeLimit = 50f;

        [SerializeField, Min(0f)]
        [Tooltip("Tallest obstruction, in meters, resolved by stepping up rather than blocking. Stairs with risers below this are climbed without a jump.")]
        float m_StepOffset = 0.3f;

        [SerializeField, Range(0f, 1f)]
        [Tooltip("How fast the character walks straight up or down the steepest ramp it can walk (Slope Limit), as a share of walking speed. Flatter ramps blend toward full speed; flat ground and walking across a ramp are always full speed. 1 = ramps cost nothing. Changing Slope Limit moves every ramp's speed with it. Stepped stairs are climbed at full speed either way.")]
        float m_SpeedAtSlopeLimit = k_DefaultSpeedAtSlopeLimit;

        [SerializeField, Min(0f)]
        [Tooltip("How far below the feet the ground probe looks each tick. Coupled to jump speed and tick rate: while Jump Speed × fixedDeltaTime is NOT greater than this, a held jump re-fires and climbs.")]
        float m_GroundProbeDistance = k_DefaultGroundProbeDistance;

        [SerializeField, Min(0f)]
        [Tooltip("How far the character is pulled back down to ground that fell away faster than the probe reaches, such as stepping from level ground onto a descending slope. Also glues you slightly past the lip of a drop.")]
        float m_GroundSnapDistance = k_DefaultGroundSnapDistance;

        [Header("Collision")]
        [SerializeField]
        [Tooltip("Which layers the capsule collides with. Left at Everything so two characters block each other; narrow it for a character that walks through its own kind.")]
        LayerMask m_CollisionMask = ~0;

        [SerializeField, Min(0.0001f)]
        [Tooltip("Gap the solver keeps between the capsule and everything it touches, in meters. Too small causes jitter against geometry; too large makes the character float.")]
        float m_SkinWidth = k_DefaultSkinWidth;

        [SerializeField, Range(1, 8)]
        [Tooltip("How many times one tick's motion may be re-projected after being blocked. Each iteration is one more surface the character can slide along in a single tick. Raise it for tight, complex geometry (corners, clutter), lower it for speed.")]
        int m_MaxSlideIterations = k_DefaultMaxSlideIterations;

        MoveState m_State = MoveState.Default;

        /// <summary>Processors run every Simulate call, in registration order.</summary>
        readonly List<IMoveProcessor> m_Processors = new List<IMoveProcessor>();

        /// <summary>Overlap results a single depenetration pass handles.</summary>
        const int k_OverlapBufferCapacity = 8;

        /// <summary>Overlap query results; one slot beyond the capacity, cleared after each read.</summary>
        readonly Collider[] m_OverlapBuffer = new Collider[k_OverlapBufferCapacity + 1];

        /// <summary>How many depenetration passes run before the capsule is accepted as is.</summary>
        const int k_MaxDepenetrationIterations = 3;

        /// <summary>How far past a contact, horizontally, the surface beyond it is looked for, meters.</summary>
        const float k_SurfaceProbeInset = 0.03f;
        /// <summary>Height above a contact, meters, from which the surface beyond it is looked for.</summary>
        const float k_SurfaceProbeHeight = 0.05f;
        /// <summary>Radius, meters, of the capsule used to look past a contact.</summary>
        const float k_SurfaceProbeRadius = 0.01f;
        /// <summary>Margin by which a step landing must be flatter than the facet that blocked it.</summary>
        const float k_FlatterEpsilon = 0.001f;

        /// <summary>Normals whose vertical component is at or below this are never probed past.</summary>
        const float k_SurfaceProbeMinRise = 0.05f;

        /// <summary>Current capsule height in meters.</summary>
        public float Height => m_Height;

        /// <summary>Current capsule radius in meters.</summary>
        public float Radius => m_Radius;

        /// <summary>Slope angle in degrees beyond which ground no longer counts as walkable.</summary>
        public float SlopeLimit => m_SlopeLimit;

        /// <summary>Tallest obstruction, in meters, the mover will step onto without jumping.</summary>
        public float StepOffset => m_StepOffset;

        /// <summary>Relative speed along the steepest walkable slope. 1 = no slow-down.</summary>
        public float SpeedAtSlopeLimit
        {
            get => m_SpeedAtSlopeLimit;
            set => m_SpeedAtSlopeLimit = Mathf.Clamp01(value);
        }

        /// <summary>
        /// Relative speed of the same motion on ground tilted <paramref name="degrees"/>: 1
        /// on flat, lower above.
        /// </summary>
        public float SpeedOnSlope(float degrees)
        {
            float sin = Mathf.Sin(Mathf.Clamp(degrees, 0f, 90f) * Mathf.Deg2Rad);
            return SlopeFactor(sin * sin);
        }

        /// <summary>Ground within this distance below the feet counts as grounded.</summary>
        public float GroundProbeDistance => m_GroundProbeDistance;

        /// <summary>How far down the mover snaps back to an unexpected drop. 0 disables.</summary>
        public float GroundSnapDistance => m_GroundSnapDistance;

        /// <summary>Tolerance to penetration kept between the capsule and geometry, in meters.</summary>
        public float SkinWidth => m_SkinWidth;

        /// <summary>Layers the capsule collides with.</summary>
        public LayerMask CollisionMask => m_CollisionMask;

        /// <summary>
        /// Hard cap on how many times CollideAndSlide re-resolves one tick's motion after
        /// hitting something. Also the cap on surfaces the capsule may slide along within
        /// a single tick.
        /// </summary>
        public int MaxSlideIterations => m_MaxSlideIterations;

        internal ICollisionBackend Backend
        {
            get => m_Backend;
            set => m_Backend = value;
        }

        public MoveState GetState() => m_State;

        /// <summary>Replaces position and rotation, for reconciliation and teleports.</summary>
        public void ApplyState(in MoveState state)
        {
            m_State = state;
            transform.SetPositionAndRotation(state.Position, state.Rotation);
        }

        /// <summary>Subscribes a processor; it then runs every Simulate call, in registration order.</summary>
        public void RegisterProcessor(IMoveProcessor processor)
        {
            if (processor == null)
                return;

            m_Processors.Add(processor);
        }

        /// <summary>Unsubscribes a processor. Returns false when it was not registered.</summary>
        public bool UnregisterProcessor(IMoveProcessor processor)
            => processor != null && m_Processors.Remove(processor);

        /// <summary>
        /// Runs one fixed-step tick: processors, a sweep, overlap recovery, grounding, then writes the transform.
        /// </summary>
        public void Simulate(in MoveCommand command, float deltaTime)
        {
            for (int i = 0; i < m_Processors.Count; i++)
                m_Processors[i].UpdateVelocity(ref m_State, command, deltaTime);

            for (int i = 0; i < m_Processors.Count; i++)
                m_Processors[i].UpdateRotation(ref m_State, command, deltaTime);

            ICollisionBackend backend = ResolveBackend();
            Vector3 motion = SlowedDownhill(m_State.Velocity * deltaTime);

            CollideAndSlide(backend, motion);
            ResolveOverlaps(backend);

            // Grounding from before this tick's probe decides whether snapping may apply.
            bool wasGrounded = m_State.IsGrounded;

            ProbeGround(backend);
            SnapToGround(backend, wasGrounded);
            AccumulateAirTime(deltaTime);

            transform.SetPositionAndRotation(m_State.Position, m_State.Rotation);
        }

        /// <summary>
        /// Moves by <paramref name="motion"/>, clipping against whatever it hits and
        /// sliding along the surface, until the motion is used up or the iteration cap is reached.
        /// </summary>
        void CollideAndSlide(ICollisionBackend backend, Vector3 motion)
        {
            bool climbedSteep = false;

            for (int i = 0; i < m_MaxSlideIterations; i++)
            {
                float remaining = motion.magnitude;
                if (remaining <= k_MinMoveDistance)
                    return;

                Vector3 direction = motion / remaining;
                CapsuleShape shape = CurrentShape();

                if (!backend.Sweep(shape, direction, remaining + m_SkinWidth, out RaycastHit hit))
                {
                    m_State.Position += motion;
                    return;
                }

                // The sweep distance includes the skin, so subtracting keeps the capsule
                // off the surface.
                float travel = hit.distance - m_SkinWidth;

                if (travel >= remaining)
                {
                    m_State.Position += motion;
                    return;
                }

                if (travel > 0f)
                {
                    m_State.Position += direction * travel;
                    motion -= direction * travel;
                }

                if (TryStepOver(backend, hit, ref motion))
                    continue;

                bool landsOnStandable = IsStandableContact(backend, hit, out Vector3 standableNormal);

                float verticalBefore = motion.y;
                float fallingBefore = m_State.Velocity.y;
                Vector3 inboundMotion = motion;
                Vector3 inboundVelocity = m_State.Velocity;

                ClipAgainstPlane(ref motion, hit.normal);
                ClipAgainstPlane(ref m_State.Velocity, hit.normal);

                if (!landsOnStandable)
                {
                    // Surfaces that cannot be stood on never lift the motion.
                    LimitClimb(ref motion, verticalBefore);
                }

                if (!landsOnStandable || m_State.IsGrounded)
                {
                    LimitClimb(ref m_State.Velocity, fallingBefore);
                }

                // Walking up a standable slope once per tick: the horizontal motion is slowed
                // by the slope factor and redirected along the surface.
                if (climbedSteep || !landsOnStandable || !m_State.IsGrounded || standableNormal.y <= 0f)
                    continue;

                Vector3 inboundHorizontal = new Vector3(inboundMotion.x, 0f, inboundMotion.z);
                if (Vector3.Dot(inboundHorizontal, standableNormal) >= 0f)
                    continue;

                float horizontalLength = Horizontal(inboundMotion);
                if (horizontalLength <= k_MinMoveDistance)
                    continue;

                climbedSteep = true;

                float share = SlopeFactor(standableNormal, inboundHorizontal / horizontalLength);
                Vector3 along = new Vector3(inboundMotion.x * share, 0f, inboundMotion.z * share);

                float flatAlong = -(standableNormal.x * along.x + standableNormal.z * along.z) / standableNormal.y;
                float intoSurface = Mathf.Max(Vector3.Dot(inboundMotion, standableNormal), 0f) / standableNormal.y;

                motion = new Vector3(along.x, flatAlong + intoSurface, along.z);
                m_State.Velocity.x = inboundVelocity.x;
                m_State.Velocity.z = inboundVelocity.z;
            }
        }

        /// <summary>
        /// Resolves an obstruction the character can step over: raises the capsule by up to
        /// the step offset, moves it forward, and sets it down onto a standable landing.
        /// Restores the position and returns false when no such step exists.
        /// </summary>
        bool TryStepOver(ICollisionBackend backend, in RaycastHit blocking, ref Vector3 motion)
        {
            if (m_StepOffset <= 0f || !m_State.IsGrounded)
                return false;

            Vector3 horizontal = new Vector3(motion.x, 0f, motion.z);
            float horizontalMagnitude = horizontal.magnitude;
            if (horizontalMagnitude <= k_MinMoveDistance)
                return false;

            Vector3 forward = horizontal / horizontalMagnitude;
            Vector3 origin = m_State.Position;
            float riseTaken = m_StepOffset;

            CapsuleShape shape = CurrentShape();
            if (backend.Sweep(shape, Vector3.up, m_StepOffset + m_SkinWidth, out RaycastHit raised))
                riseTaken = Mathf.Min(riseTaken, raised.distance - m_SkinWidth);

            if (riseTaken <= m_SkinWidth)
                return false;

            m_State.Position = origin + Vector3.up * riseTaken;

            float horizontalTaken = horizontalMagnitude;

            shape = CurrentShape();
            if (backend.Sweep(shape, forward, horizontalMagnitude + m_SkinWidth, out RaycastHit advanced))
                horizontalTaken = Mathf.Min(horizontalTaken, advanced.distance - m_SkinWidth);

            if (horizontalTaken <= m_SkinWidth)
            {
                m_State.Position = origin;
                return false;
            }

            m_State.Position += forward * horizontalTaken;

            shape = CurrentShape();
            if (!backend.Sweep(shape, Vector3.down, riseTaken + m_SkinWidth, out RaycastHit landing)
                || !IsStepLanding(backend, blocking, landing, origin.y))
            {
                m_State.Position = origin;
                return false;
            }

            m_State.Position += Vector3.down * Mathf.Max(0f, landing.distance - m_SkinWidth);

            motion -= forward * horizontalTaken;

            return true;
        }

        /// <summary>
        /// Whether a step's landing is standable, flatter than the facet that blocked the
        /// motion, and no higher above the starting height than the step offset allows.
        /// </summary>
        bool IsStepLanding(ICollisionBackend backend, in RaycastHit blocking, in RaycastHit landing, float originHeight)
        {
            Vector3 normal = landing.normal;
            Vector3 point = landing.point;

            if (!IsStandable(normal))
            {
                if (normal.y <= k_SurfaceProbeMinRise
                    || !TrySurfacePast(backend, landing, out normal, out point)
                    || !IsStandable(normal))
                {
                    return false;
                }
            }

            if (normal.y <= blocking.normal.y + k_FlatterEpsilon)
                return false;

            return point.y - originHeight <= m_StepOffset + m_SkinWidth;
        }

        /// <summary>
        /// Whether the contact can be stood on. A contact too steep by its own normal still
        /// counts when the surface just past it is standable and within step reach; the
        /// normal reported is then that surface's.
        /// </summary>
        bool IsStandableContact(ICollisionBackend backend, in RaycastHit contact, out Vector3 normal)
        {
            normal = contact.normal;

            if (IsStandable(normal))
                return true;

            if (normal.y <= k_SurfaceProbeMinRise)
                return false;

            if (!TrySurfacePast(backend, contact, out Vector3 flatter, out Vector3 ahead) || !IsStandable(flatter))
                return false;

            if (ahead.y - m_State.Position.y > m_StepOffset)
                return false;

            normal = flatter;
            return true;
        }

        /// <summary>
        /// Finds the surface just past a contact: drops a small capsule from slightly above
        /// the contact, a short way beyond it, and reports the normal and point it lands on.
        /// </summary>
        static bool TrySurfacePast(ICollisionBackend backend, in RaycastHit contact, out Vector3 normal, out Vector3 point)
        {
            normal = Vector3.zero;
            point = Vector3.zero;

            Vector3 away = new Vector3(-contact.normal.x, 0f, -contact.normal.z);
            float awayMagnitude = away.magnitude;
            if (awayMagnitude <= k_MinMoveDistance)
                return false;

            Vector3 origin = contact.point + away * (k_SurfaceProbeInset / awayMagnitude)
                + Vector3.up * k_SurfaceProbeHeight;
            CapsuleShape cap = new CapsuleShape(origin, origin, k_SurfaceProbeRadius);
            if (!backend.Sweep(cap, Vector3.down, k_SurfaceProbeHeight * 2f, out RaycastHit landed))
                return false;

            normal = landed.normal;
            point = landed.point;
            return true;
        }

        /// <summary>
        /// Pulls overlapping colliders out along their deepest-penetration directions, repeating up to a fixed budget.
        /// </summary>
        void ResolveOverlaps(ICollisionBackend backend)
        {
            Vector3 pushed = Vector3.zero;

            for (int pass = 0; pass < k_MaxDepenetrationIterations; pass++)
            {
                CapsuleShape shape = CurrentShape();
                int count = backend.Overlap(shape, m_OverlapBuffer);

                bool anyPushed = false;

                for (int i = 0; i < count; i++)
                {
                    Collider other = m_OverlapBuffer[i];
                    // Null before the next query: the buffer's results are read once.
                    m_OverlapBuffer[i] = null;

                    if (other == null)
                        continue;

                    if (!backend.Depenetrate(shape, m_State.Rotation, other, out Vector3 direction, out float distance))
                        continue;

                    m_State.Position += direction * distance;
                    pushed += direction * distance;
                    anyPushed = true;

                    shape = CurrentShape();
                }

                if (!anyPushed)
                {
                    StepClear(backend, pushed);
                    return;
                }
            }
        }

        /// <summary>
        /// Separates the capsule from what the overlap pass shoved it onto.
        /// </summary>
        /// <remarks>
        /// Steps one skin further along the total push direction; where that position still
        /// overlaps something, the step is undone.
        /// </remarks>
        void StepClear(ICollisionBackend backend, Vector3 pushed)
        {
            float distance = pushed.magnitude;
            if (distance <= k_MinMoveDistance)
                return;

            Vector3 before = m_State.Position;
            m_State.Position += pushed / distance * m_SkinWidth;

            int count = backend.Overlap(CurrentShape(), m_OverlapBuffer);
            for (int i = 0; i < count; i++)
                m_OverlapBuffer[i] = null;

            if (count > 0)
                m_State.Position = before;
        }

        void ProbeGround(ICollisionBackend backend)
        {
            m_State.IsGrounded = false;
            m_State.GroundNormal = Vector3.up;
            m_State.MovementMode = MoveState.ModeAirborne;

            CapsuleShape capsule = CurrentShape().Translated(Vector3.up * m_SkinWidth);

            if (!backend.Sweep(capsule, Vector3.down, m_GroundProbeDistance + m_SkinWidth, out RaycastHit hit))
                return;

            if (!IsStandableContact(backend, hit, out Vector3 standableNormal))
                return;

            m_State.IsGrounded = true;
            m_State.GroundNormal = standableNormal;
            m_State.MovementMode = MoveState.ModeGrounded;
        }

        /// <summary>
        /// Pulls the mover back down to ground lost since the last tick. Steps down stairs,
        /// hugs slopes, and glues slightly past a lip of a drop.
        /// </summary>
        void SnapToGround(ICollisionBackend backend, bool wasGrounded)
        {
            if (!wasGrounded || m_State.IsGrounded || m_GroundSnapDistance <= 0f)
                return;

            // Moving upward never snaps.
            if (Vector3.Dot(m_State.Velocity, Vector3.up) > 0f)
                return;

            CapsuleShape capsule = CurrentShape().Translated(Vector3.up * m_SkinWidth);

            if (!backend.Sweep(capsule, Vector3.down, m_GroundSnapDistance + m_SkinWidth, out RaycastHit hit))
                return;

            if (!IsStandableContact(backend, hit, out Vector3 standableNormal))
                return;

            m_State.Position += Vector3.down * Mathf.Max(0f, hit.distance - 2f * m_SkinWidth);
            m_State.IsGrounded = true;
            m_State.GroundNormal = standableNormal;
            m_State.MovementMode = MoveState.ModeGrounded;
        }

        void AccumulateAirTime(float deltaTime)
        {
            m_State.TimeSinceGrounded = m_State.IsGrounded ? 0f : m_State.TimeSinceGrounded + deltaTime;
        }

        bool IsStandable(Vector3 normal)
            => Vector3.Dot(normal, Vector3.up) >= Mathf.Cos(m_SlopeLimit * Mathf.Deg2Rad);

        /// <summary>
        /// Scales the horizontal part of <paramref name="motion"/> by ground speed when
        /// walking down a slope, and adds the vertical motion that keeps the slowed step
        /// on the slope plane.
        /// </summary>
        Vector3 SlowedDownhill(Vector3 motion)
        {
            if (!m_State.IsGrounded || motion.y > 0f)
                return motion;

            Vector3 normal = m_State.GroundNormal;
            Vector3 horizontal = new Vector3(motion.x, 0f, motion.z);
            float magnitude = horizontal.magnitude;

            // Only a walk down the slope needs it: flat ground and an
            // across-slope walk both leave this untouched.
            if (magnitude <= k_MinMoveDistance
                || normal.y <= 0f
                || Vector3.Dot(horizontal, new Vector3(normal.x, 0f, normal.z)) <= 0f)
            {
                return motion;
            }

            float factor = m_SpeedAtSlopeLimit < 1f
                ? SlopeFactor(normal, horizontal / magnitude)
                : 1f;

            float x = motion.x * factor;
            float z = motion.z * factor;

            // Descent that keeps the slowed horizontal step on the slope plane.
            float fall = -(normal.x * x + normal.z * z) / normal.y;

            return new Vector3(x, motion.y + fall, z);
        }

        /// <summary>
        /// Ground speed as a factor of walking speed for moving along <paramref name="direction"/>
        /// on ground with <paramref name="normal"/>: 1 on flat ground and across a slope,
        /// lower as the slope along the direction steepens.
        /// </summary>
        float SlopeFactor(Vector3 normal, Vector3 direction)
        {
            float descent = direction.x * normal.x + direction.z * normal.z;
            return SlopeFactor(descent * descent);
        }

        /// <summary>
        /// Speed factor for a slope whose squared sine is <paramref name="sinSquared"/>:
        /// falls linearly from 1 on flat ground to SpeedAtSlopeLimit at the slope limit.
        /// </summary>
        float SlopeFactor(float sinSquared)
        {
            float limitSinSquared = Mathf.Sin(m_SlopeLimit * Mathf.Deg2Rad);
            limitSinSquared *= limitSinSquared;

            if (limitSinSquared <= 0f)
                return 1f;

            return Mathf.Clamp01(1f - (1f - m_SpeedAtSlopeLimit) * sinSquared / limitSinSquared);
        }

        /// <summary>Magnitude of a vector's x-z components: 0 when the vector is straight up or down.</summary>
        static float Horizontal(Vector3 vector) => new Vector2(vector.x, vector.z).magnitude;

        /// <summary>
        /// Projects a motion vector onto the plane defined by a surface's normal, removing any velocity into that surface.
        /// </summary>
        static void ClipAgainstPlane(ref Vector3 vector, Vector3 normal)
        {
            float into = Vector3.Dot(vector, normal);
            if (into < 0f)
                vector -= normal * into;
        }

        /// <summary>
        /// Caps the upward part of <paramref name="vector"/> at
        /// <paramref name="verticalBefore"/> — what it held before the plane it just
        /// slid along was met — so a blocking surface never feeds runaway upward
        /// velocity. A downward part is never touched.
        /// </summary>
        static void LimitClimb(ref Vector3 vector, float verticalBefore)
        {
            float heldBack = Mathf.Max(verticalBefore, 0f);
            if (vector.y > heldBack)
                vector.y = heldBack;
        }

        /// <summary>Capsule at the mover's current position, for collision queries.</summary>
        CapsuleShape CurrentShape() => CapsuleShape.Upright(m_State.Position, Vector3.up, m_Height, m_Radius);

        ICollisionBackend ResolveBackend()
            => m_Backend ?? (m_Backend = new CapsuleSweepBackend(
                GetComponent<CapsuleCollider>(),
                m_CollisionMask,
                QueryTriggerInteraction.Ignore,
                16));

        /// <summary>
        /// Writes the serialized dimensions onto the CapsuleCollider, upright with its
        /// base at the transform's origin.
        /// </summary>
        void SyncCollider()
        {
            if (!TryGetComponent(out CapsuleCollider capsule))
                return;

            capsule.direction = 1;
            capsule.height = m_Height;
            capsule.radius = m_Radius;
            capsule.center = new Vector3(0f, m_Height * 0.5f, 0f);
        }

        /// <summary>
        /// Configures the required Rigidbody for kinematic use: no gravity and no
        /// interpolation.
        /// </summary>
        void ConfigureBody()
        {
            if (!TryGetComponent(out Rigidbody body))
                return;

            body.isKinematic = true;
            body.useGravity = false;
            body.interpolation = RigidbodyInterpolation.None;
        }

        void Awake()
        {
            m_State.Position = transform.position;
            m_State.Rotation = transform.rotation;
            m_State.GroundNormal = Vector3.up;
            m_State.MovementMode = MoveState.ModeAirborne;

            SyncCollider();
            ConfigureBody();
            ResolveBackend();
        }

        void OnValidate()
        {
            SyncCollider();
            ConfigureBody();
        }
    }
}
