/*
 * Moves particles, and in Play mode chosen transforms, along a path from their start point through
 * waypoints to one of several destinations, all in this object's local space. Rebuild copies the
 * inspector lists into persistent native arrays and samples the speed curve, the noise amplitude
 * curve and the integrated noise frequency curve into lookup tables. It then schedules
 * BakePathsJob, which stores each emitter-destination path as evenly spaced (position, start
 * weight) samples. Each particle system gets a relay holding this owner and its emitter index, and
 * ScheduleFor(index) runs FollowPathJob for that system, which reads the baked samples through
 * PathSampler. Followers get their own baked paths from a copy of the same job and are moved on
 * the main thread in Update. Every job is completed before the arrays are disposed, which
 * OnDisable and Rebuild do first.
 */
using System.Collections.Generic;
// VfxFollowPath.cs
// Attach to an empty GameObject. Particles follow the path through local
// space, so the system stays usable wherever the object is moved.

using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.ParticleSystemJobs;
using UnityEngine.Rendering;

namespace Courtyard.VFX
{
    /// <summary>
    /// ExecuteAlways runs OnEnable, OnDisable and Update in Edit mode too, so paths are rebuilt in
    /// the editor; Update checks Application.isPlaying so followers move only in Play mode.
    /// </summary>
    [ExecuteAlways]
    public class VfxFollowPath : MonoBehaviour
    {
        /// <summary>
        /// Entries in each curve lookup table and straight segments per drawn gizmo path; also the
        /// lower bound of the batch size range.
        /// </summary>
        const int k_CurveSamples = 64;
        /// <summary>
        /// Samples stored per baked path, evenly spaced by distance; every path takes this many
        /// consecutive entries, so path p starts at p * 256. Also the upper bound of the batch size
        /// range.
        /// </summary>
        const int k_BakeSamples = 256;
        /// <summary>
        /// Steps used to measure arc length before resampling; finer than the baked samples so the
        /// distance lookup is accurate.
        /// </summary>
        const int k_RawSamples = 1024;

        /// <summary>
        /// Per-system settings; an empty entry or a missing System is skipped everywhere through
        /// GetSystem.
        /// </summary>
        [System.Serializable]
        public class PathEmitter
        {
            public ParticleSystem System;

            [Tooltip("Scales the path noise for this system's particles. 0 = no noise, 1 = full noise."),
             Range(0f, 1f)]
            public float NoiseMultiplier = 1f;
        }

        /// <summary>
        /// CatmullRom passes through every waypoint; Bezier treats all points as control points of
        /// one curve that touches only the start and the end.
        /// </summary>
        public enum PathMode { CatmullRom, Bezier }

        /// <summary>
        /// Scene object moved along the path in Play mode; its start is captured from its own
        /// position when first synced, not taken from an emitter.
        /// </summary>
        [System.Serializable]
        public class PathFollower
        {
            public Transform Target;

            [Tooltip("Seconds between position updates. 0 = every frame. Raise it for objects that are expensive to move, such as Surface Cache GI emitters: every move rebuilds the GI ray tracing structure, which allocates on the compute backend."),
             Min(0f)]
            public float UpdateInterval;

            [Tooltip("Seconds to travel from the start position to the destination."), Min(0.01f)]
            public float Duration = 5f;

            [Tooltip("Scales the path noise for this object. 0 = no noise, 1 = same as particles."),
             Range(0f, 1f)]
            public float NoiseMultiplier = 1f;
        }

        /// <summary>
        /// Runtime state per follower, parallel to m_Followers by index.
        /// </summary>
        struct FollowerState
        {
            public Transform Target;
            /// <summary>
            /// Start position in this object's local space, left unchanged by replays so
            /// StartFollowers can reset the target to it.
            /// </summary>
            public float3 StartLocal;
            /// <summary>
            /// Chooses the destination slot (Seed % slots) and feeds the noise hash, so a new seed
            /// on replay can pick another destination and wobble.
            /// </summary>
            public uint Seed;
            public float Elapsed;
            public float SinceUpdate;
            public bool Finished;
        }

        // Moves particles along the path. One job per emitter.
        [BurstCompile]
        struct FollowPathJob : IJobParticleSystemParallelForBatch
        {
            // Duplicate of the array in VfxFollowPath. NativeArray only holds a pointer, so the copies stay in sync.
            [ReadOnly] public NativeArray<float4> baked;
            /// <summary>
            /// Offset of this emitter's first path in the shared baked array: index *
            /// destinationSlots * k_BakeSamples.
            /// </summary>
            public int systemBase;
            /// <summary>
            /// Always at least 1, so the modulo in Execute never divides by zero.
            /// </summary>
            public uint destinationSlots;

            /// <summary>
            /// Emitter position in this object's local space at rebuild time; this emitter's baked
            /// paths start here.
            /// </summary>
            public float3 emitterCentre;
            public float4x4 localToSim;  // This system's local space to its simulation space.
            public float4x4 simToLocal;

            [ReadOnly] public NativeArray<float> speedLut;
            [ReadOnly] public NativeArray<float> amplitudeLut;
            [ReadOnly] public NativeArray<float> frequencyIntegralLut;
            public float noiseMultiplier;

            // Size of the time step used for the continuity finite difference.
            const float k_VelocityEpsilon = 0.002f;

            /// <summary>
            /// Runs over one batch of particles. Custom1 holds each particle's spawn point in this
            /// object's local space (xyz) and a flag (w), so the path starts wherever the particle
            /// was emitted. Position and velocity are both overwritten every frame, with velocity
            /// set to the path's own rate of change.
            /// </summary>
            public void Execute(ParticleSystemJobData particles, int startIndex, int count)
            {
                var posX = particles.positions.x;
                var posY = particles.positions.y;
                var posZ = particles.positions.z;

                var velX = particles.velocities.x;
                var velY = particles.velocities.y;
                var velZ = particles.velocities.z;

                // Custom1 xyz: spawn point in this object's local space, written once on the first
                // pass.
                var localX = particles.customData1.x;
                var localY = particles.customData1.y;
                var localZ = particles.customData1.z;
                // Zero marks a particle this job has not seen yet; set to 1 once its spawn point
                // is stored.
                var spawned = particles.customData1.w;

                // Percent of life, 0 to 100.
                var aliveTime = particles.aliveTimePercent;
                var invLifetime = particles.inverseStartLifetimes;
                var seeds = particles.randomSeeds;

                int end = startIndex + count;
                for (int i = startIndex; i < end; i++)
                {
                    // Start lifetime in seconds; the 1e-6 floor keeps the division finite, capping
                    // lifetime at one million seconds.
                    float lifetime = 1f / math.max(invLifetime[i], 1e-6f);
                    // Normalized life 0..1; for example 37.5 percent becomes 0.375.
                    float t = math.saturate(aliveTime[i] * 0.01f);

                    float3 local;
                    // On first sight the particle has already moved since spawn, so its spawn
                    // point is recovered once and reused on every later frame.
                    if (spawned[i] == 0f)
                    {
                        // First update: back out the distance travelled since spawn and store the spawn
                        // point in this object's local space.
                        var storedSim = new float3(posX[i], posY[i], posZ[i]);
                        var storedVel = new float3(velX[i], velY[i], velZ[i]);
                        // Undoes straight-line motion at the stored velocity: position (0,1,0),
                        // velocity (0,2,0), t = 0.1 and lifetime 5 give 0.5 s of travel and a
                        // spawn point of (0,0,0).
                        var raw = storedSim - storedVel * (t * lifetime);

                        // Stored in this object's local space so the path stays attached when this
                        // object moves.
                        local = math.mul(simToLocal, new float4(raw, 1)).xyz;
                        localX[i] = local.x;
                        localY[i] = local.y;
                        localZ[i] = local.z;
                        spawned[i] = 1f;
                    }
                    else
                    {
                        local = new float3(localX[i], localY[i], localZ[i]);
                    }

                    var nonce = seeds[i];
                    // Picks this particle's destination slot from its random seed and offsets into
                    // that path; with 3 destinations, seed 10 gives slot 1 and pathBase =
                    // systemBase + 256.
                    int pathBase = systemBase + (int)(nonce % destinationSlots) * k_BakeSamples;

                    // Spawn offset from the emitter centre; PositionAt adds it scaled by the start
                    // weight, so the particle starts at its own spawn point and the offset fades
                    // along the path.
                    var rawLocal = local - emitterCentre;

                    // Shift the difference into [0, t] so u0 >= 0 near birth.
                    float u0 = t - k_VelocityEpsilon;
                    float u1 = t;
                    // Worked case: t = 0.001 gives u0 = -0.001, so the pair becomes u0 = 0.001 and
                    // u1 = 0.003.
                    if (u0 < 0f) { u0 = t; u1 = t + k_VelocityEpsilon; }

                    var curPos = math.mul(localToSim, new float4(PositionAt(pathBase, rawLocal, u0, lifetime, nonce), 1)).xyz;
                    var nxtPos = math.mul(localToSim, new float4(PositionAt(pathBase, rawLocal, u1, lifetime, nonce), 1)).xyz;

                    // Picks whichever sample was taken at t, so the particle is always placed at
                    // its current life fraction whichever difference was used.
                    var pos = (u1 == t) ? nxtPos : curPos;

                    // The two samples are k_VelocityEpsilon of life apart, i.e. 0.002 * lifetime
                    // seconds; with a 5 s lifetime that is 0.01 s.
                    var vel = (nxtPos - curPos) / (k_VelocityEpsilon * lifetime);

                    posX[i] = pos.x; posY[i] = pos.y; posZ[i] = pos.z;
                    velX[i] = vel.x; velY[i] = vel.y; velZ[i] = vel.z;
                }
            }

            /// <summary>
            /// Forwards to the shared sampler with this emitter's arrays and noise scale, so
            /// particles and followers use the same path maths.
            /// </summary>
            float3 PositionAt(int pathBase, float3 offset, float t, float lifetime, uint seed)
            {
                return VfxFollowPath.PathSampler.PositionAt(
                    baked, pathBase, offset, t, lifetime, seed, noiseMultiplier,
                    speedLut, amplitudeLut, frequencyIntegralLut);
            }
        }

        /// <summary>
        /// Path evaluation shared by the particle job and the main-thread follower update; it only
        /// reads native arrays, so it runs in either place.
        /// </summary>
        static class PathSampler
        {
            /// <summary>
            /// Maps life fraction t to a point: the speed table turns t into a fraction of path
            /// distance, that fraction indexes the baked samples, the start-weighted offset moves
            /// the path start to the caller's spawn point, and noise is added on top.
            /// </summary>
            public static float3 PositionAt(NativeArray<float4> baked, int pathBase, float3 offset, float t,
                                            float lifetime, uint seed, float noiseMultiplier,
                                            NativeArray<float> speedLut, NativeArray<float> amplitudeLut,
                                            NativeArray<float> frequencyIntegralLut)
            {
                // Speed curve output is clamped to 0..1 and scaled to a fractional sample index;
                // 0.5 becomes 127.5, blending samples 127 and 128 equally.
                float s = math.saturate(SampleLut(speedLut, t)) * (k_BakeSamples - 1);
                int s0 = (int)s;
                int s1 = math.min(s0 + 1, k_BakeSamples - 1);

                var sample = math.lerp(baked[pathBase + s0], baked[pathBase + s1], s - s0);
                // Baked w is the share of the start point in this sample, so adding w * offset
                // shifts the path as if it had been baked from the spawn point; w is 1 at the
                // start.
                var pos = sample.xyz + sample.w * offset;

                // A zero amplitude skips the noise, hashing included.
                float amplitude = SampleLut(amplitudeLut, t) * noiseMultiplier;
                if (amplitude != 0f)
                {
                    // The integral of frequency over normalized life, times the lifetime, gives
                    // cycles elapsed: a constant 1 cycle/s at t = 0.5 with a 4 s lifetime gives n
                    // = 2. Each cycle is one noise cell.
                    float n = SampleLut(frequencyIntegralLut, t) * lifetime;
                    pos += amplitude * new float3(
                        ValueNoise(n, seed, 0),
                        ValueNoise(n, seed, 1),
                        ValueNoise(n, seed, 2));
                }
                return pos;
            }

            /// <summary>
            /// Linear lookup with x clamped to 0..1; with 64 entries, x = 0.5 lands at 31.5,
            /// halfway between entries 31 and 32.
            /// </summary>
            public static float SampleLut(NativeArray<float> lut, float x)
            {
                float f = math.saturate(x) * (lut.Length - 1);
                int i0 = (int)f;
                int i1 = math.min(i0 + 1, lut.Length - 1);
                return math.lerp(lut[i0], lut[i1], f - i0);
            }

            // Smooth noise in [-1, 1].
            static float ValueNoise(float x, uint seed, uint axis)
            {
                // Golden-ratio phase reduces sync across the three axes.
                x += (Hash(seed ^ Hash(axis + 0x9E3779B9u)) & 0x3FFu) * 0.618f;

                // Cell index and fraction within it; each cell end gets its own hashed value.
                float floor = math.floor(x);
                float f = x - floor;
                int cell = (int)floor;

                float a = Hash01((uint)cell, seed, axis);
                float b = Hash01((uint)cell + 1u, seed, axis);
                // Smoothstep, so the slope is zero at each cell boundary and the noise has no
                // kinks; f = 0.5 gives 0.5.
                float smooth = f * f * (3f - 2f * f);
                // Maps the 0..1 blend to -1..1.
                return math.lerp(a, b, smooth) * 2f - 1f;
            }

            /// <summary>
            /// Per-cell value from cell, seed and axis combined, so each particle and each axis
            /// gets its own sequence.
            /// </summary>
            static float Hash01(uint cell, uint seed, uint axis)
            {
                uint h = Hash(cell ^ Hash(seed ^ Hash(axis + 0x9E3779B9u)));
                // Keeps the low 24 bits and divides by 2^24, giving a value in [0, 1) that a float
                // holds exactly.
                return (h & 0xFFFFFFu) * (1f / 16777216f);
            }

            /// <summary>
            /// Integer mixing hash; deterministic, so the same seed always gives the same wobble.
            /// </summary>
            static uint Hash(uint x)
            {
                x = x ^ 61u ^ (x >> 16);
                x *= 9u;
                x ^= x >> 4;
                x *= 0x27d4eb2du;
                x ^= x >> 15;
                return x;
            }
        }

        // Bakes one path per emitter and destination slot, resampled by distance along the path.
        [BurstCompile]
        internal struct BakePathsJob : IJobParallelFor
        {
            /// <summary>
            /// Shared by every path; only the first waypointCount entries are read, since the array
            /// has at least one entry even with no waypoints.
            /// </summary>
            [ReadOnly] public NativeArray<float3> waypoints;
            public int waypointCount;
            [ReadOnly] public NativeArray<float3> destinations;
            /// <summary>
            /// False means every slot ends at the last waypoint, and destinationSlots is 1.
            /// </summary>
            public bool hasDestination;
            public int destinationSlots;
            /// <summary>
            /// Start point for each path group; in the follower bake this holds each follower's
            /// start instead.
            /// </summary>
            [ReadOnly] public NativeArray<float3> emitterCentres;
            public int pathMode;

            // k_BakeSamples (position, start weight) entries per path.
            [NativeDisableParallelForRestriction]
            public NativeArray<float4> baked;

            /// <summary>
            /// Bakes one path. Each index writes k_BakeSamples entries at pathIndex *
            /// k_BakeSamples, outside its own index, which is why the parallel-for write
            /// restriction is lifted on baked.
            /// </summary>
            public void Execute(int pathIndex)
            {
                // Paths are laid out emitter-major: with 3 slots, index 7 is emitter 2, slot 1.
                int emitter = pathIndex / destinationSlots;
                int slot = pathIndex % destinationSlots;

                var destination = hasDestination ? destinations[slot] : float3.zero;
                var path = new PathDef(emitterCentres[emitter], waypoints, waypointCount, destination, hasDestination, pathMode);

                // Cumulative arc length at 1025 evenly spaced parameter values; the Temp
                // allocation is freed at the end of the call.
                var lengths = new NativeArray<float>(k_RawSamples + 1, Allocator.Temp);
                var prev = path.Evaluate(0f);
                lengths[0] = 0;
                for (int i = 1; i <= k_RawSamples; i++)
                {
                    var p = path.Evaluate(i / (float)k_RawSamples);
                    lengths[i] = lengths[i - 1] + math.distance(prev, p);
                    prev = p;
                }
                // Total polyline length, used as the curve length.
                float total = lengths[k_RawSamples];

                int outBase = pathIndex * k_BakeSamples;
                // Targets only grow, so the segment search resumes where it stopped and the whole
                // resampling is linear in k_RawSamples.
                int seg = 0;
                for (int s = 0; s < k_BakeSamples; s++)
                {
                    // Fraction of total length this sample sits at; the first is 0 and the last is
                    // 1.
                    float target = s / (float)(k_BakeSamples - 1);

                    float u;
                    // A path of near zero length has no usable distances, so samples fall back to
                    // even parameter spacing.
                    if (total <= 1e-6f)
                    {
                        u = target;
                    }
                    else
                    {
                        float d = target * total;
                        while (seg < k_RawSamples - 1 && lengths[seg + 1] < d) seg++;

                        // Inverts the length table: finds the raw step whose length range holds d
                        // and interpolates within it, so baked samples are equally far apart along
                        // the path rather than equally spaced in u.
                        float span = lengths[seg + 1] - lengths[seg];
                        float f = span > 1e-9f ? math.saturate((d - lengths[seg]) / span) : 0f;
                        // For example seg = 511 and f = 0.5 give u of about 0.4995.
                        u = (seg + f) / k_RawSamples;
                    }

                    // Stores the position and the start point's weight at u; the weight later
                    // moves the start to each particle's spawn point.
                    baked[outBase + s] = new float4(path.Evaluate(u), path.StartWeight(u));
                }

                lengths.Dispose();
            }
        }

        [Tooltip("Particle systems whose particles follow the path.")]
        [SerializeField] List<PathEmitter> m_Emitters = new();
        public PathMode Mode => m_PathMode;
        [SerializeField] PathMode m_PathMode;
        public List<PathEmitter> Emitters => m_Emitters;
        /// <summary>
        /// Returns null for an empty entry or an unassigned System.
        /// </summary>
        ParticleSystem GetSystem(int i) => m_Emitters[i] == null ? null : m_Emitters[i].System;

        [Tooltip("Path points in order, local to this GameObject.")]
        [SerializeField] List<Vector3> m_Waypoints = new() { new Vector3(0f, 1f, 2f), new Vector3(0f, 2f, 4f) };
        public List<Vector3> Waypoints => m_Waypoints;

        [Tooltip("Each particle ends at one random destination. Empty = end at last waypoint.")]
        [SerializeField] List<Vector3> m_Destinations = new();
        public List<Vector3> Destinations => m_Destinations;

        [Tooltip("X = normalized particle life, Y = normalized distance along the path.")]
        [SerializeField] AnimationCurve m_SpeedCurve = AnimationCurve.Linear(0f, 0f, 1f, 1f);

        [Tooltip("X = normalized particle life, Y = noise offset in this GameObject's local units.")]
        [SerializeField] AnimationCurve m_NoiseAmplitude = new AnimationCurve(
            new Keyframe(0f, 0f), new Keyframe(0.5f, 0.25f), new Keyframe(1f, 0f));

        [Tooltip("X = normalized particle life, Y = noise frequency in cycles per second.")]
        [SerializeField] AnimationCurve m_NoiseFrequency = AnimationCurve.Constant(0f, 1f, 1f);

        /// <summary>
        /// The range bounds reuse the curve and bake sample counts.
        /// </summary>
        [Tooltip("Particles per worker-thread batch."), Range(k_CurveSamples, k_BakeSamples)]
        [SerializeField] int m_BatchSize = 128;

        [Tooltip("GameObjects moved along the path in Play mode, after StartFollowers() is called. Start = position at the first call.")]
        [SerializeField] List<PathFollower> m_Followers = new();
        public List<PathFollower> Followers => m_Followers;

        [SerializeField] float m_GizmoSize = 0.1f;

        // Persistent arrays sized once per rebuild.
        NativeArray<float3> m_WaypointsNative;
        NativeArray<float3> m_DestinationsNative;
        NativeArray<float3> m_EmitterCentres;
        NativeArray<float4> m_BakedPaths;     // (position, base weight) per sample
        NativeArray<float> m_SpeedLut;
        NativeArray<float> m_AmplitudeLut;
        NativeArray<float> m_FrequencyIntegralLut;

        JobHandle m_BakeHandle;
        /// <summary>
        /// False while a scheduled bake may still be running; the first ScheduleFor completes it.
        /// </summary>
        bool m_BakeCompleted;
        /// <summary>
        /// One handle per emitter index, kept so CompleteAllJobs can wait on them before arrays are
        /// freed.
        /// </summary>
        JobHandle[] m_ParticleHandles = new JobHandle[0];
        int m_DestinationSlots;
        /// <summary>
        /// True only after Rebuild has allocated the arrays; ScheduleFor, BakeFollowers and
        /// UpdateFollowers do nothing while it is false.
        /// </summary>
        bool m_Valid;
        bool m_Dirty;

        /// <summary>
        /// Relays claimed by this component; released on rebuild and disable so another owner can
        /// claim them.
        /// </summary>
        readonly List<VfxFollowPathRelay> m_Relays = new();
        readonly List<VfxFollowPathRelay> m_RelayScratch = new();
        /// <summary>
        /// Emitter positions in this object's local space at rebuild time; a missing system gets
        /// the origin. Moving an emitter later does not move its baked paths until the next
        /// Rebuild.
        /// </summary>
        readonly List<Vector3> m_BakedCentres = new();
        readonly List<Vector4> m_CustomDataScratch = new();

        // one baked path per follower - unlike a particle's, a follower's path is static between updates
        readonly List<FollowerState> m_FollowerStates = new();
        /// <summary>
        /// Start position per follower, used as emitterCentres in the follower bake.
        /// </summary>
        NativeArray<float3> m_FollowerStarts;
        /// <summary>
        /// Baked follower paths, laid out like m_BakedPaths with one group of destination slots per
        /// follower.
        /// </summary>
        NativeArray<float4> m_FollowerPaths;
        JobHandle m_FollowerBakeHandle;
        bool m_FollowerBakeCompleted;
        /// <summary>
        /// Set by the first StartFollowers; later calls replay, and Rebuild rebakes follower paths
        /// only while it is set.
        /// </summary>
        bool m_FollowersStarted;

        // built in Rebuild() from the current waypoints, then copied by the follower bake
        BakePathsJob m_BakeJobTemplate;

        /// <summary>
        /// Allocates and schedules everything on enable, in Edit mode too.
        /// </summary>
        void OnEnable() { Rebuild(); }
        /// <summary>
        /// Waits for jobs before freeing the arrays they read or write.
        /// </summary>
        void OnDisable()
        {
            CompleteAllJobs();
            ReleaseRelays();
            DisposeNative();
            m_Valid = false;
        }

        void Update()
        {
            if (m_Dirty) Rebuild();
            if (Application.isPlaying) UpdateFollowers();
        }

        public void MarkDirty() => m_Dirty = true;

        /// Start moving the objects in Followers along the path.
        /// Safe to call again, e.g. at the start of a new level.
        public void StartFollowers()
        {
            // Followers are driven from Update only in Play mode.
            if (!Application.isPlaying)
            {
                Debug.LogWarning("[VfxFollowPath] StartFollowers() only works in Play mode.", this);
                return;
            }

            // Once started, StartFollowers() means "replay from now".
            if (m_FollowersStarted && m_FollowerStates.Count > 0)
            {
                ReplayFromStoredStart();
                return;
            }

            // First start: states are rebuilt from the followers' current positions before baking.
            m_FollowerStates.Clear();
            m_FollowersStarted = true;
            BakeFollowers();
        }

        /// <summary>
        /// Replays without rebaking: each follower's start is unchanged, so its baked paths still
        /// hold. A fresh seed may pick another destination and noise pattern.
        /// </summary>
        void ReplayFromStoredStart()
        {
            for (int i = 0; i < m_FollowerStates.Count; i++)
            {
                var state = m_FollowerStates[i];
                if (state.Target != null)
                    state.Target.position = transform.TransformPoint(state.StartLocal);
                state.Seed = NewSeed();
                state.Elapsed = 0f;
                state.SinceUpdate = 0f;
                state.Finished = false;
                m_FollowerStates[i] = state;
            }
        }

        /// <summary>
        /// Rebuilds all native data from the inspector values. Every job is completed before
        /// disposing, since the jobs hold these same arrays.
        /// </summary>
        void Rebuild()
        {
            m_Dirty = false;
            CompleteAllJobs();
            ReleaseRelays();
            DisposeNative();
            m_Valid = false;

            int emitterCount = m_Emitters.Count;
            int waypointCount = m_Waypoints.Count;
            int destCount = m_Destinations.Count;

            // Followers only count in Play mode, so in Edit mode a component with no emitters
            // builds nothing.
            bool followersReady = Application.isPlaying && m_Followers.Count > 0;

            m_BakedCentres.Clear();
            for (int i = 0; i < emitterCount; i++)
            {
                var ps = GetSystem(i);
                m_BakedCentres.Add(ps != null ? (Vector3)transform.InverseTransformPoint(ps.transform.position) : Vector3.zero);
            }

            // Nothing to move, or no points past the start: returns with m_Valid still false.
            if ((emitterCount == 0 && !followersReady) || (waypointCount == 0 && destCount == 0)) return;

            // At least one slot, so path counts and the modulo stay valid with no destinations; 2
            // emitters and 3 destinations give 6 paths and 6 * 256 baked entries.
            m_DestinationSlots = math.max(destCount, 1);
            int totalPaths = emitterCount * m_DestinationSlots;

            // Each array gets at least one entry so it exists and can be bound to jobs even when
            // its count is zero.
            m_WaypointsNative    = new NativeArray<float3>(math.max(waypointCount, 1), Allocator.Persistent);
            m_DestinationsNative = new NativeArray<float3>(math.max(destCount, 1), Allocator.Persistent);
            m_EmitterCentres     = new NativeArray<float3>(math.max(emitterCount, 1), Allocator.Persistent);
            m_BakedPaths         = new NativeArray<float4>(math.max(totalPaths, 1) * k_BakeSamples, Allocator.Persistent);
            m_SpeedLut           = new NativeArray<float>(k_CurveSamples, Allocator.Persistent);
            m_AmplitudeLut       = new NativeArray<float>(k_CurveSamples, Allocator.Persistent);
            m_FrequencyIntegralLut = new NativeArray<float>(k_CurveSamples, Allocator.Persistent);

            for (int i = 0; i < waypointCount; i++) m_WaypointsNative[i] = m_Waypoints[i];
            for (int i = 0; i < destCount; i++) m_DestinationsNative[i] = m_Destinations[i];
            for (int i = 0; i < emitterCount; i++) m_EmitterCentres[i] = m_BakedCentres[i];

            BakeCurve(m_SpeedCurve, m_SpeedLut);
            BakeCurve(m_NoiseAmplitude, m_AmplitudeLut);
            // The frequency curve is integrated rather than sampled, so the noise phase advances
            // smoothly when frequency changes over life instead of jumping.
            BakeIntegral(m_NoiseFrequency, m_FrequencyIntegralLut);

            var bakeJobTemplate = new BakePathsJob
            {
                waypoints          = m_WaypointsNative, waypointCount = waypointCount,
                destinations       = m_DestinationsNative, hasDestination = destCount > 0, destinationSlots = m_DestinationSlots,
                emitterCentres     = m_EmitterCentres,
                pathMode           = (int)m_PathMode,
                baked              = m_BakedPaths
            };

            // Batch size 1 because each path is a full arc-length bake. With followers only there
            // are no particle paths, and the bake counts as done.
            if (totalPaths > 0)
            {
                m_BakeHandle = bakeJobTemplate.Schedule(totalPaths, 1);
                m_BakeCompleted = false;
            }
            else
            {
                m_BakeHandle = default;
                m_BakeCompleted = true;
            }

            // Kept so BakeFollowers can reuse the same waypoint, destination and mode settings
            // with its own starts and output.
            m_BakeJobTemplate = bakeJobTemplate;
            m_ParticleHandles = new JobHandle[emitterCount];
            CreateRelays();
            m_Valid = true;

            // waypoints may have just changed, so followers need their own paths baked
            if (m_FollowersStarted && followersReady) BakeFollowers();
        }

        /// <summary>
        /// Bakes each follower's paths from its stored start, using the same waypoints and
        /// destinations as the particles.
        /// </summary>
        void BakeFollowers()
        {
            // The previous follower bake may still be writing its arrays, so it is completed
            // before they are freed.
            m_FollowerBakeHandle.Complete();

            if (m_FollowerStarts.IsCreated) m_FollowerStarts.Dispose();
            if (m_FollowerPaths.IsCreated) m_FollowerPaths.Dispose();

            int count = m_Followers.Count;
            // Needs the shared arrays from a valid Rebuild; otherwise nothing is baked, and
            // UpdateFollowers skips because m_FollowerPaths is not created.
            if (!m_Valid || count == 0) return;

            // States must match the followers first, since their StartLocal values become the path
            // starts.
            SyncFollowerStates();

            m_FollowerStarts = new NativeArray<float3>(count, Allocator.Persistent);
            for (int i = 0; i < count; i++) m_FollowerStarts[i] = m_FollowerStates[i].StartLocal;

            // count * m_DestinationSlots paths of k_BakeSamples entries each.
            m_FollowerPaths = new NativeArray<float4>(count * m_DestinationSlots * k_BakeSamples, Allocator.Persistent);

            // Struct copy: shares the template's waypoint and destination arrays but gets its own
            // starts and output.
            var job = m_BakeJobTemplate;
            job.emitterCentres = m_FollowerStarts;
            job.baked = m_FollowerPaths;
            m_FollowerBakeHandle = job.Schedule(count * m_DestinationSlots, 1);
            m_FollowerBakeCompleted = false;
        }

        /// <summary>
        /// Claims one relay per assigned particle system and records this owner and the emitter
        /// index on it.
        /// </summary>
        void CreateRelays()
        {
            for (int i = 0; i < m_Emitters.Count; i++)
            {
                var ps = GetSystem(i);
                if (ps == null) continue;
                // FollowPathJob uses Custom1 as its own per-particle storage, so an enabled Custom
                // Data module is reported.
                if (ps.customData.enabled)
                    Debug.LogWarning($"[VfxFollowPath] '{ps.name}': disable the Custom Data module. It overwrites Custom1, which stores spawn positions.", ps);

                // w = 0 in Custom1 marks particles whose spawn point has not been stored yet
                ps.GetCustomParticleData(m_CustomDataScratch, ParticleSystemCustomData.Custom1);
                ps.SetCustomParticleData(m_CustomDataScratch, ParticleSystemCustomData.Custom1);

                // Reuses an unowned relay already on the object before adding a new one, so
                // repeated rebuilds don't stack components.
                var relay = FindFreeRelay(ps.gameObject);
                if (relay == null)
                {
                    relay = ps.gameObject.AddComponent<VfxFollowPathRelay>();
                    // Hidden and not saved, so the relay never appears in the inspector or the
                    // saved scene.
                    relay.hideFlags = HideFlags.HideAndDontSave;
                }
                relay.Owner = this;
                relay.Index = i;
                m_Relays.Add(relay);
            }
        }

        // First relay without an owner. Newly created relays also start without one.
        VfxFollowPathRelay FindFreeRelay(GameObject go)
        {
            // Fills the reused scratch list instead of allocating one per call.
            go.GetComponents(m_RelayScratch);
            foreach (var r in m_RelayScratch)
                if (r.Owner == null) return r;
            return null;
        }

        void ReleaseRelays()
        {
            // Only relays still owned by this component are cleared, so ones another component has
            // claimed are left alone.
            foreach (var r in m_Relays)
                if (r != null && r.Owner == this) r.Owner = null;
            m_Relays.Clear();
        }

        /// <summary>
        /// Must run before any native array is disposed.
        /// </summary>
        void CompleteAllJobs()
        {
            m_BakeHandle.Complete();
            m_FollowerBakeHandle.Complete();
            for (int i = 0; i < m_ParticleHandles.Length; i++) m_ParticleHandles[i].Complete();
        }

        /// <summary>
        /// Each IsCreated check lets this run when nothing, or only some of the arrays, were
        /// allocated.
        /// </summary>
        void DisposeNative()
        {
            if (m_WaypointsNative.IsCreated) m_WaypointsNative.Dispose();
            if (m_DestinationsNative.IsCreated) m_DestinationsNative.Dispose();
            if (m_EmitterCentres.IsCreated) m_EmitterCentres.Dispose();
            if (m_BakedPaths.IsCreated) m_BakedPaths.Dispose();
            if (m_SpeedLut.IsCreated) m_SpeedLut.Dispose();
            if (m_AmplitudeLut.IsCreated) m_AmplitudeLut.Dispose();
            if (m_FrequencyIntegralLut.IsCreated) m_FrequencyIntegralLut.Dispose();
            if (m_FollowerStarts.IsCreated) m_FollowerStarts.Dispose();
            if (m_FollowerPaths.IsCreated) m_FollowerPaths.Dispose();
        }

        /// <summary>
        /// Samples the curve at evenly spaced x from 0 to 1 inclusive; with 64 entries the step is
        /// 1/63. A null curve gives all zeros.
        /// </summary>
        static void BakeCurve(AnimationCurve curve, NativeArray<float> lut)
        {
            float step = 1f / (lut.Length - 1);
            for (int i = 0; i < lut.Length; i++)
                lut[i] = curve != null ? curve.Evaluate(i * step) : 0f;
        }

        /// <summary>
        /// Running integral of the curve over 0..1, so entry i holds the area up to x = i/63; a
        /// constant curve of 1 gives 1 in the last entry.
        /// </summary>
        static void BakeIntegral(AnimationCurve curve, NativeArray<float> lut)
        {
            float step = 1f / (lut.Length - 1);
            float prev = curve != null ? curve.Evaluate(0f) : 0f;
            lut[0] = 0f;
            for (int i = 1; i < lut.Length; i++)
            {
                float cur = curve != null ? curve.Evaluate(i * step) : 0f;
                // Trapezoid rule: average of the two ends times the step.
                lut[i] = lut[i - 1] + (prev + cur) * 0.5f * step;
                prev = cur;
            }
        }

        // Followers start at their transform when first synced. Moving a transform here would overwrite
        // the object's own start position whenever follow paths are rebuilt.
        void SyncFollowerStates()
        {
            // Keeps a state whose index still has the same target, so its start survives rebuilds;
            // a new or changed target captures its current position as the start and gets a new
            // seed.
            for (int i = 0; i < m_Followers.Count; i++)
            {
                var target = m_Followers[i] != null ? m_Followers[i].Target : null;
                if (i < m_FollowerStates.Count && m_FollowerStates[i].Target == target) continue;

                var state = new FollowerState
                {
                    Target     = target,
                    StartLocal = target != null ? (float3)transform.InverseTransformPoint(target.position) : float3.zero,
                    Seed       = NewSeed()
                };
                if (i < m_FollowerStates.Count) m_FollowerStates[i] = state;
                else m_FollowerStates.Add(state);
            }

            // Drops states for followers removed from the end of the list.
            if (m_FollowerStates.Count > m_Followers.Count)
                m_FollowerStates.RemoveRange(m_Followers.Count, m_FollowerStates.Count - m_Followers.Count);
        }

        // UnityEngine.Random rather than Unity.Mathematics: the latter doesn't reseed on Domain Reload and
        // would repeat the same sequence every play session. Int32.MaxValue is exclusive in UnityEngine.Random.
        static uint NewSeed() => (uint)UnityEngine.Random.Range(int.MinValue, int.MaxValue);

        // Advances each follower along its baked path and moves the transform, on the main thread.
        // Duration is the time to reach the end, so Elapsed is compared against it unscaled.
        void UpdateFollowers()
        {
            // Also covers the time before StartFollowers and the case where no follower paths were
            // baked.
            if (!m_Valid || !m_FollowerPaths.IsCreated) return;

            // Completed once here rather than per follower, so the bake can run until the first
            // frame that needs it.
            if (!m_FollowerBakeCompleted)
            {
                m_FollowerBakeHandle.Complete();
                m_FollowerBakeCompleted = true;
            }

            float dt = Time.deltaTime;
            // The follower list can change in the inspector without a rebake, so only indices with
            // both a state and a baked start are moved.
            int n = math.min(math.min(m_Followers.Count, m_FollowerStates.Count), m_FollowerStarts.Length);
            for (int i = 0; i < n; i++)
            {
                var follower = m_Followers[i];
                var state = m_FollowerStates[i];
                if (follower == null || state.Target == null || state.Finished) continue;

                // Matches the inspector minimum and keeps the division below nonzero.
                float duration = math.max(follower.Duration, 0.01f);
                // Clamped so the last step lands exactly on the end: Duration 5, Elapsed 4.99 and
                // dt 0.02 give 5.
                state.Elapsed = math.min(state.Elapsed + dt, duration);
                state.SinceUpdate += dt;
                // Finished followers are skipped from the next frame on, holding their final
                // position.
                state.Finished = state.Elapsed >= duration;

                // even when holding still, fall through so publish a corrected transform once at the end
                if (state.SinceUpdate >= follower.UpdateInterval || state.Finished)
                {
                    // Duration 5, UpdateInterval 0.5 and 50 frames per second write the transform
                    // about every 25 frames, at t near 0.1, 0.2 and so on, plus once at t = 1.
                    float t = state.Elapsed / duration;
                    // Same layout as the particle paths: follower i owns slots i * slots through i
                    // * slots + slots - 1, and Seed picks one.
                    int pathBase = (i * m_DestinationSlots + (int)(state.Seed % (uint)m_DestinationSlots)) * k_BakeSamples;

                    // duration stands in for the particle lifetime; followers have no start offset
                    var local = PathSampler.PositionAt(m_FollowerPaths, pathBase, float3.zero, t, duration, state.Seed,
                                                       follower.NoiseMultiplier, m_SpeedLut, m_AmplitudeLut, m_FrequencyIntegralLut);
                    // Baked in this object's local space, so the world position follows this
                    // object if it has moved.
                    state.Target.position = transform.TransformPoint(local);
                    state.SinceUpdate = 0f;
                }

                m_FollowerStates[i] = state;
            }
        }

        /// <summary>
        /// Schedules FollowPathJob for one emitter index, the same index stored on its relay; the
        /// handle is kept so CompleteAllJobs can wait for it.
        /// </summary>
        internal void ScheduleFor(int index)
        {
            if (!m_Valid || index < 0 || index >= m_Emitters.Count) return;
            var ps = GetSystem(index);
            if (ps == null) return;

            // Only the sampled table needs baking before particle jobs.
            if (!m_BakeCompleted) { m_BakeHandle.Complete(); m_BakeCompleted = true; }

            // The job works in this object's local space; this matrix takes its results to the
            // system's simulation space, and its inverse takes stored particle positions back.
            var localToSim = GetLocalToSimulationMatrix(ps);

            var job = new FollowPathJob
            {
                baked          = m_BakedPaths,
                systemBase     = index * m_DestinationSlots * k_BakeSamples,
                destinationSlots = (uint)m_DestinationSlots,
                emitterCentre  = m_EmitterCentres[index],
                localToSim     = ToFloat4x4(localToSim),
                simToLocal     = ToFloat4x4(localToSim.inverse),
                speedLut       = m_SpeedLut,
                amplitudeLut   = m_AmplitudeLut,
                frequencyIntegralLut = m_FrequencyIntegralLut,
                noiseMultiplier = m_Emitters[index].NoiseMultiplier,
            };

            // ScheduleBatch ties the job to this particle system's update, with m_BatchSize
            // particles per batch.
            m_ParticleHandles[index] = job.ScheduleBatch(ps, m_BatchSize);
        }

        /// <summary>
        /// Builds the matrix from this object's local space to the space the system simulates in.
        /// </summary>
        Matrix4x4 GetLocalToSimulationMatrix(ParticleSystem ps)
        {
            var main = ps.main;
            switch (main.simulationSpace)
            {
                case ParticleSystemSimulationSpace.World:
                    return transform.localToWorldMatrix;
                case ParticleSystemSimulationSpace.Local:
                    // Local simulation: into world space, then into the system's own local space.
                    return ps.transform.worldToLocalMatrix * transform.localToWorldMatrix;
                default:
                    if (main.customSimulationSpace != null)
                        return main.customSimulationSpace.worldToLocalMatrix * transform.localToWorldMatrix;
                    // A custom space without a transform is treated as world.
                    return transform.localToWorldMatrix;
            }
        }

        /// <summary>
        /// Copies column by column; float4x4's four-vector constructor takes columns, so the layout
        /// matches Matrix4x4.
        /// </summary>
        static float4x4 ToFloat4x4(Matrix4x4 m)
        {
            var c0 = m.GetColumn(0); var c1 = m.GetColumn(1);
            var c2 = m.GetColumn(2); var c3 = m.GetColumn(3);
            return new float4x4(
                new float4(c0.x, c0.y, c0.z, c0.w),
                new float4(c1.x, c1.y, c1.z, c1.w),
                new float4(c2.x, c2.y, c2.z, c2.w),
                new float4(c3.x, c3.y, c3.z, c3.w));
        }

        /// <summary>
        /// Draws in world space: waypoints, destinations, then paths from each emitter's current
        /// position and from each follower target's current position, so the drawing follows edits
        /// without a rebuild.
        /// </summary>
        void OnDrawGizmosSelected()
        {
            Gizmos.color = new Color(0.2f, 0.85f, 1f, 1f);
            foreach (var p in m_Waypoints) Gizmos.DrawSphere(transform.TransformPoint(p), m_GizmoSize);

            Gizmos.color = new Color(1f, 0.45f, 0.1f, 1f);
            foreach (var p in m_Destinations) Gizmos.DrawSphere(transform.TransformPoint(p), m_GizmoSize);

            // With no points past the start there is no path to draw.
            int count = m_Waypoints.Count;
            if (count == 0 && m_Destinations.Count == 0) return;

            // At least one entry so PathDef can hold it with no waypoints; disposed at the end of
            // the method.
            var worldWaypoints = new NativeArray<float3>(math.max(count, 1), Allocator.Temp);
            for (int j = 0; j < count; j++) worldWaypoints[j] = transform.TransformPoint(m_Waypoints[j]);

            Gizmos.color = Color.yellow;
            // Tracks whether any emitter drew, so a component whose entries are all empty still
            // shows a path.
            bool hasSystems = false;
            for (int i = 0; i < m_Emitters.Count; i++)
            {
                var ps = GetSystem(i);
                if (ps == null) continue;
                hasSystems = true;
                DrawPathsFrom(ps.transform.position, worldWaypoints, count);
            }

            // no emitter system to take the start point from, so draw from the object itself instead
            if (!hasSystems)
                DrawPathsFrom(transform.position, worldWaypoints, count);

            Gizmos.color = new Color(0.3f, 1f, 0.4f, 1f);
            foreach (var follower in m_Followers)
                if (follower != null && follower.Target != null)
                    DrawPathsFrom(follower.Target.position, worldWaypoints, count);
            worldWaypoints.Dispose();
        }

        /// <summary>
        /// One curve per destination, or a single one ending at the last waypoint when there are
        /// none.
        /// </summary>
        void DrawPathsFrom(Vector3 start, NativeArray<float3> worldWaypoints, int waypointCount)
        {
            // no destinations: one open path along the waypoints
            if (m_Destinations.Count == 0)
            {
                DrawPath(new PathDef(start, worldWaypoints, waypointCount, default, false, (int)m_PathMode));
                return;
            }

            foreach (var dest in m_Destinations)
                DrawPath(new PathDef(start, worldWaypoints, waypointCount, transform.TransformPoint(dest), true, (int)m_PathMode));
        }

        /// <summary>
        /// Draws 64 straight segments evenly spaced in u, not by distance, so segment lengths can
        /// vary along the curve.
        /// </summary>
        static void DrawPath(PathDef path)
        {
            var prev = (Vector3)path.Evaluate(0f);
            for (int i = 1; i <= k_CurveSamples; i++)
            {
                var next = (Vector3)path.Evaluate(i / (float)k_CurveSamples);
                Gizmos.DrawLine(prev, next);
                prev = next;
            }
        }

        /// <summary>
        /// Ordered control points: index 0 is the start, 1..waypointCount the waypoints, then the
        /// destination if there is one. Holds the waypoint array without owning it.
        /// </summary>
        struct PathDef
        {
            readonly float3 m_Start;
            readonly NativeArray<float3> m_Waypoints;  // waypoints only; start and destination are held separately
            readonly int m_WaypointCount;
            readonly float3 m_Destination;
            readonly int m_Mode;
            readonly int m_Count;

            public PathDef(float3 start, NativeArray<float3> waypoints, int waypointCount,
                           float3 destination, bool hasDestination, int mode)
            {
                m_Start = start;
                m_Waypoints = waypoints;
                m_WaypointCount = waypointCount;
                m_Destination = destination;
                m_Mode = mode;
                // Start plus waypoints plus optional destination: 2 waypoints and a destination
                // give 4.
                m_Count = 1 + waypointCount + (hasDestination ? 1 : 0);
            }

            float3 Point(int k)
            {
                // Without a destination the last index equals waypointCount, so the path ends at
                // the last waypoint.
                if (k <= 0) return m_Start;
                if (k <= m_WaypointCount) return m_Waypoints[k - 1];
                return m_Destination;
            }

            // Out-of-range positions extend the adjacent segment.
            float3 PointMirrored(int k)
            {
                // Reflects the neighbour through the end point: start (0,0,0) and next point
                // (1,0,0) give (-1,0,0), so the first and last segments still have four points.
                if (k < 0)         return 2f * Point(0) - Point(1);
                if (k >= m_Count)  return 2f * Point(m_Count - 1) - Point(m_Count - 2);
                return Point(k);
            }

            // Weight of the start point in slot k, mirrored slots included.
            float StartWeightOfSlot(int k)
            {
                if (k < 0)        return 2f;
                if (k >= m_Count) return m_Count == 2 ? -1f : 0f;  // m_Count==2: the mirrored end is 2*P1 - P0
                return k == 0 ? 1f : 0f;
            }

            /// <summary>
            /// Uniform Catmull-Rom blend weights for points i-1..i+2. They sum to 1 for every f; f
            /// = 0 gives (0,1,0,0) and f = 1 gives (0,0,1,0), so the curve passes through each
            /// point.
            /// </summary>
            static float4 CatmullRomCoefficients(float f) => 0.5f * new float4(
                -f + 2f * (f * f) - (f * f * f),
                2f - 5f * (f * f) + 3f * (f * f * f),
                f + 4f * (f * f) - 3f * (f * f * f),
                -(f * f) + (f * f * f));

            // Uniform Catmull-Rom: segment index and fraction within it for u.
            void CatmullRomSegment(float u, out int i, out float f)
            {
                // Segments join consecutive points, each covering an equal share of u whatever its
                // length.
                int segments = m_Count - 1;
                float g = u * segments;
                // Clamped so u = 1 lands at the end of the last segment with f = 1; with 4 points,
                // u = 0.5 gives segment 1 and f = 0.5.
                i = math.min((int)math.floor(g), segments - 1);
                f = g - i;
            }

            /// <summary>
            /// Position at parameter u clamped to 0..1.
            /// </summary>
            public float3 Evaluate(float u)
            {
                // A single point has no segment to evaluate.
                if (m_Count < 2) return m_Start;
                u = math.saturate(u);

                if (m_Mode == (int)PathMode.Bezier)
                    return EvaluateBezier(u);

                CatmullRomSegment(u, out int i, out float f);
                var c = CatmullRomCoefficients(f);
                return c.x * PointMirrored(i - 1)
                     + c.y * Point(i)
                     + c.z * Point(i + 1)
                     + c.w * PointMirrored(i + 2);
            }

            /// <summary>
            /// The start point's share of Evaluate(u). Both modes are linear in the points, so
            /// moving the start by d moves Evaluate(u) by StartWeight(u) * d; the particle job
            /// relies on this.
            /// </summary>
            public float StartWeight(float u)
            {
                if (m_Count < 2) return 1f;
                u = math.saturate(u);

                if (m_Mode == (int)PathMode.Bezier)
                {
                    // Bernstein weight of the start point: (1 - u)^n.
                    float a = 1f - u;
                    float prod = 1f;
                    // n = m_Count - 1 factors; for 3 points at u = 0.5 the weight is 0.25.
                    for (int k = 0; k < m_Count - 1; k++) prod *= a;
                    return prod;
                }

                CatmullRomSegment(u, out int i, out float f);
                var c = CatmullRomCoefficients(f);
                // The same blend weights applied to each slot's share of the start point, mirrored
                // slots included.
                return c.x * StartWeightOfSlot(i - 1)
                     + c.y * StartWeightOfSlot(i)
                     + c.z * StartWeightOfSlot(i + 1)
                     + c.w * StartWeightOfSlot(i + 2);
            }

            /// <summary>
            /// One Bezier curve of degree m_Count - 1 over all points, summed as Bernstein terms.
            /// </summary>
            float3 EvaluateBezier(float u)
            {
                // Bernstein sum taken from the nearer end, so t / (1 - t) stays at most 1.
                int n = m_Count - 1;
                // u = 0.8 is evaluated as t = 0.2 from the far end; u = 1 gives t = 0 and returns
                // Point(n) exactly.
                bool rev = u > 0.5f;
                float t = rev ? 1f - u : u;

                float s = 1f - t;
                float prod = 1f;
                // The first term's weight, s^n.
                for (int k = 0; k < n; k++) prod *= s;

                float ratio = t / s;
                var pos = float3.zero;
                for (int k = 0; k <= n; k++)
                {
                    // With rev set the points are read from the end, since the Bernstein weights
                    // are symmetric.
                    pos += prod * Point(rev ? n - k : k);
                    // Steps the weight from C(n,k) t^k s^(n-k) to the next term without computing
                    // binomials: for n = 2 and t = 0.5 the weights run 0.25, 0.5, 0.25.
                    prod *= (n - k) / (float)(k + 1) * ratio;
                }
                return pos;
            }
        }
    }
}
