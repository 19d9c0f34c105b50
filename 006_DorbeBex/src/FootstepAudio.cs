/*
 * Update reads the mover state each frame and adds up distance while grounded and moving. At each
 * stride it asks FindSurface which asset applies, and Play sends that asset's step container to
 * the next pooled source. Air time is accumulated so that the grounded edge can choose between a
 * land sound and nothing. FindSurface raycasts with the mover's collision mask and caches a
 * surface per collider. The stride multiplier of the last stepped surface sets the length of the
 * next stride.
 */
using System.Collections.Generic;
using Unity.BuildingBlocks.Gameplay;
using UnityEngine;

// Footstep system on the player rig. Calls KinematicMover.GetState() each frame and steps when the
// horizontal displacement crosses StrideLength; a land sound plays after enough time in the air.
// Each step plays the AudioResource of the surface underfoot from the pooled sources, so gaps
// between steps are silent.
public class FootstepAudio : MonoBehaviour
{
    // Horizontal distance between steps
    public float StrideLength = 0.7f;

    // Minimum horizontal speed (m/s) for a stride to count as walking — below this the footsteps stop
    public float MinSpeed = 0.5f;

    // Time in the air required before landing plays the land sound, to ignore small hops
    public float MinAirTimeForLand = 0.3f;

    // Raycast length below the feet for the surface check
    public float GroundCheckDistance = 0.5f;

    // Global volume for every footstep and land. Per-surface volume sits in the FootstepSurfaceType assets
    public float FootstepMasterVolume = 0.8f;

    // Surface used when no ground is hit or the hit collider has no FootstepSurface
    public FootstepSurfaceType DefaultSurfaceType;

    // Log the surface underfoot with a 2 s debug ray (red on a miss, green on a hit)
    public bool LogSurfaces;

    // The mover can be on the player rig itself or anywhere above (found by the recursive search).
    KinematicMover m_Mover;

    // Per-collider surface cache — the hierarchy walk happens once per collider instead of every step.
    readonly Dictionary<Collider, FootstepSurfaceType> m_SurfaceCache = new Dictionary<Collider, FootstepSurfaceType>();

    // Stride multiplier of the surface the feet are on — the stride length scales with it.
    float m_CurrentStrideMultiplier = 1f;

    // Pooled one-shot players (no bundled clip) — gathered in Awake.
    AudioSource[] m_AudioSources;
    /// <summary>
    /// Index of the pooled source the next sound uses; it wraps modulo the pool size.
    /// </summary>
    int m_NextAudioSource;

    Vector3 m_LastPosition;
    /// <summary>
    /// Distance accumulated toward the next step; reset to zero on a step or landing, and to half a
    /// stride while standing.
    /// </summary>
    float m_DistanceSinceStep;
    /// <summary>
    /// Seconds spent airborne; cleared on every grounded frame.
    /// </summary>
    float m_AirTime;
    /// <summary>
    /// Previous frame's grounded flag, used to detect the landing edge.
    /// </summary>
    bool m_WasGrounded;

    void Awake()
    {
        m_Mover = GetComponentInParent<KinematicMover>();
        // Every AudioSource on this GameObject joins the pool; with none, Update does nothing.
        m_AudioSources = GetComponents<AudioSource>();
    }

    void Start()
    {
        if (m_Mover != null)
        {
            // Baseline the displacement metric
            MoveState state = m_Mover.GetState();
            m_LastPosition = state.Position;
            m_WasGrounded = state.IsGrounded;
        }

        // Preload half a stride, so the first step comes soon after the player starts moving
        m_DistanceSinceStep = StrideLength * 0.5f;
    }

    void Update()
    {
        // With no mover or no pooled sources, no footsteps play.
        if (m_Mover == null || m_AudioSources.Length == 0)
        {
            return;
        }

        MoveState state = m_Mover.GetState();

        // Horizontal displacement since last frame — the step distance metric
        Vector3 delta = state.Position - m_LastPosition;
        m_LastPosition = state.Position;

        // Safety net: a teleport must not read as walking
        if (delta.sqrMagnitude > 4f)
        {
            delta = Vector3.zero;
        }

        if (state.IsGrounded)
        {
            // Landing thud — fires once on the airborne -> grounded edge, with min air time to skip small hops
            if (!m_WasGrounded && m_AirTime >= MinAirTimeForLand)
            {
                FootstepSurfaceType surface = FindSurface(state.Position);
                if (surface != null)
                {
                    Play(surface.LandAudioRandomContainer, surface.Volume);
                }

                // Restarting the stride count after a landing means a full stride must pass before
                // the next step, so no step fires right on top of the land sound.
                m_DistanceSinceStep = 0f;
            }

            m_AirTime = 0f;

            // Step on horizontal speed only, so vertical motion while standing still doesn't step
            Vector3 horizontalVelocity = new Vector3(state.Velocity.x, 0f, state.Velocity.z);
            if (horizontalVelocity.magnitude >= MinSpeed)
            {
                // The added distance is the whole frame displacement, vertical part included, so
                // the climb of a slope also counts toward the stride.
                m_DistanceSinceStep += delta.magnitude;

                // Example: StrideLength 0.7 on a surface with StrideMultiplier 0.8 steps every
                // 0.56 m.
                if (m_DistanceSinceStep >= StrideLength * m_CurrentStrideMultiplier)
                {
                    m_DistanceSinceStep = 0f;

                    FootstepSurfaceType surface = FindSurface(state.Position);
                    if (surface != null)
                    {
                        // The multiplier changes only when a step plays, so a new surface's stride
                        // applies from the following step.
                        m_CurrentStrideMultiplier = surface.StrideMultiplier;
                        Play(surface.StepAudioRandomContainer, surface.Volume);
                    }
                }
            }
            else
            {
                // Standing still: preload half a stride, so the first step takes about half a stride
                m_DistanceSinceStep = StrideLength * m_CurrentStrideMultiplier * 0.5f;
            }
        }
        else
        {
            m_AirTime += Time.deltaTime;
        }

        m_WasGrounded = state.IsGrounded;
    }

    // Ray from above the feet straight down to find the collider underfoot and its FootstepSurface
    FootstepSurfaceType FindSurface(Vector3 feetPosition)
    {
        // Starting 0.5 above the feet and casting 0.5 plus GroundCheckDistance reaches
        // GroundCheckDistance below them, for example 1 m in total with the default 0.5.
        Vector3 origin = feetPosition + Vector3.up * 0.5f;
        float distance = 0.5f + GroundCheckDistance;

        // Uses the mover's CollisionMask and ignores triggers, so only solid colliders the mover
        // collides with count.
        if (!Physics.Raycast(origin, Vector3.down, out RaycastHit hit, distance, m_Mover.CollisionMask, QueryTriggerInteraction.Ignore))
        {
            if (LogSurfaces)
            {
                Debug.DrawRay(origin, Vector3.down * distance, Color.red, 2f);
                Debug.Log("Footstep: no ground hit below " + feetPosition + " (using default surface)", this);
            }

            return DefaultSurfaceType;
        }

        if (LogSurfaces)
        {
            Debug.DrawLine(origin, hit.point, Color.green, 2f);
        }

        // Each collider is resolved once, including one that falls back to the default, and the
        // cache is never cleared, so swapping a FootstepSurface at runtime never reaches a
        // collider already cached.
        if (!m_SurfaceCache.TryGetValue(hit.collider, out FootstepSurfaceType surfaceType))
        {
            FootstepSurface surface = hit.collider.GetComponentInParent<FootstepSurface>();
            // The nearest FootstepSurface on the collider or its ancestors wins; one with no
            // SurfaceType falls back to the default.
            surfaceType = surface != null && surface.SurfaceType != null ? surface.SurfaceType : DefaultSurfaceType;
            m_SurfaceCache[hit.collider] = surfaceType;
        }

        if (LogSurfaces)
        {
            Debug.Log("Footstep on " + hit.collider.name + " (" + (surfaceType != null ? surfaceType.name : "none") + ")", hit.collider);
        }

        return surfaceType;
    }

    void Play(UnityEngine.Audio.AudioResource audioRandomContainer, float volume)
    {
        // A surface without the requested container stays silent and does not advance the pool
        // index.
        if (audioRandomContainer == null)
        {
            return;
        }

        // Round-robin through the pooled sources, so a new step never cuts off one still playing
        AudioSource source = m_AudioSources[m_NextAudioSource];
        // Example: with three sources the order is 0, 1, 2, 0.
        m_NextAudioSource = (m_NextAudioSource + 1) % m_AudioSources.Length;

        source.resource = audioRandomContainer;
        // Example: a surface Volume of 0.5 times a master of 0.8 plays at 0.4.
        source.volume = volume * FootstepMasterVolume;
        source.Play();
    }
}
