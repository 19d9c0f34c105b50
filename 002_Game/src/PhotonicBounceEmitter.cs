/*
 * Drives a glowing mote particle system and a rim outline on a reflector. Both are built once in
 * Awake and updated every LateUpdate. Each frame, EvaluateShouldEmit decides from a shutter, a
 * grafted panel or the renderer whether the effect runs and which tint it takes. UpdateSunCatch
 * then turns a staggered sun raycast and an optional torch cone into a smoothed 0..1 illumination,
 * which sets the emission rate, mote colour and rim brightness. The motes and rim share one
 * runtime material that this component owns and destroys, while the torch cache and probe-phase
 * counter are static and shared by all emitters.
 */
using Unity.Scripting.LifecycleManagement;
using UnityEngine;

namespace Game
{
    /// <summary>
    /// Drifting-mote and rim effects for a reflector surface.
    /// Owns the lazily created drifting-mote ParticleSystem and the sun-catch rim, reads the emitter-active
    /// state and tint from a shutter, a grafted panel or the source renderer's material, and scales emission
    /// with how strongly the sun or a handheld torch lights the surface.
    /// The mote system lives on TransparentFX with its own rendering layer and casts and receives no shadows.
    /// </summary>
    [DisallowMultipleComponent]
    [NoAutoStaticsCleanup]
    public class PhotonicBounceEmitter : MonoBehaviour
    {
        /// <summary>
        /// Optional; when present it alone decides emission and tint in EvaluateShouldEmit. Filled
        /// from this object in Awake when left empty.
        /// </summary>
        [SerializeField] BouncePainterShutter m_Shutter;
        [SerializeField] GraftedOpticPanel m_GraftPanel;
        /// <summary>
        /// Found in children, including this object, when left empty. It supplies the tint, the
        /// bounds centre used for illumination and raycasts, and the mesh the rim is traced around.
        /// </summary>
        [SerializeField] Renderer m_SourceRenderer;
        /// <summary>
        /// Outward face direction in this object's local space; a near-zero vector falls back to
        /// forward in the illumination and rim code.
        /// </summary>
        [SerializeField] Vector3 m_LocalBounceDirection = Vector3.forward;
        /// <summary>
        /// Full-light motes per second, scaled down toward m_ShadowedEmissionFraction as
        /// illumination drops.
        /// </summary>
        [SerializeField, Range(4f, 40f)] float m_EmissionRate = 14f;

        [Tooltip("Frames between sun-occlusion raycasts (staggered per emitter).")]
        [SerializeField, Range(1, 30)] int m_SunProbeIntervalFrames = 6;
        [Tooltip("Emission fraction kept while the reflector is GI-active but sitting in shadow.")]
        [SerializeField, Range(0f, 1f)] float m_ShadowedEmissionFraction = 0.12f;
        [Header("Sun-Catch Reactivity")]
        [Tooltip("Optional handheld torch; when its cone hits this reflector the motes ignite even in shadow.")]
        [SerializeField] PhotonicTorchRig m_TorchRig;

        [Header("Sun-Catch Rim")]
        [Tooltip("Thin additive outline around the reflector face that glows when sun or torch light hits it and fades in shadow. " +
                 "Drawn on TransparentFX with the NoSCGI rendering layer, so it never feeds GI or probes.")]
        [SerializeField] bool m_ShowSunCatchRim = true;
        [SerializeField, Range(0.002f, 0.05f)] float m_RimWidth = 0.014f;
        [Tooltip("Rim brightness in shadow (0..1 of full).")]
        [SerializeField, Range(0f, 1f)] float m_RimShadowLevel = 0.08f;

        /// <summary>
        /// Handed out one per emitter in Awake so that sun probes of different emitters fall on
        /// different frames.
        /// </summary>
        static int s_NextProbePhase;
        int m_ProbePhase;
        int m_FrameCounter;
        /// <summary>
        /// Starts occluded, so an emitter counts as shadowed until its first probe runs.
        /// </summary>
        bool m_SunOccluded = true;
        /// <summary>
        /// Raw illumination from the latest frame; m_SmoothedCatch01 chases it at a limited rate,
        /// so a change in a probe result fades in instead of popping.
        /// </summary>
        float m_SunCatch01;
        float m_SmoothedCatch01;
        ParticleSystem m_Particles;
        LineRenderer m_Rim;
        ParticleSystemRenderer m_ParticleRenderer;
        Material m_ParticleMaterial;
        /// <summary>
        /// Torch found by scene search, shared by every emitter that has no torch assigned.
        /// </summary>
        static PhotonicTorchRig s_SharedTorch;
        static float s_NextTorchSearchTime;

        static readonly int PropBaseColor = Shader.PropertyToID("_BaseColor");
        static readonly int PropColor = Shader.PropertyToID("_Color");

        /// <summary>Smoothed (0..1) sun/torch illumination of the reflector surface; drives emission.</summary>
        public float SunCatch01 => m_SmoothedCatch01;

        /// <summary>True while the last sun-occlusion probe found a clear path to the sun.</summary>
        public bool IsSunlit => !m_SunOccluded;

        void Awake()
        {
            if (m_Shutter == null)
            {
                m_Shutter = GetComponent<BouncePainterShutter>();
            }

            if (m_GraftPanel == null)
            {
                m_GraftPanel = GetComponent<GraftedOpticPanel>();
            }

            if (m_SourceRenderer == null)
            {
                m_SourceRenderer = GetComponentInChildren<Renderer>();
            }

            // Post-increment gives emitters 0, 1, 2 and so on in Awake order. With a six-frame
            // interval, every sixth emitter shares a probe frame.
            m_ProbePhase = s_NextProbePhase++;
            EnsureParticleSystem();
            // Must follow EnsureParticleSystem, because the rim reuses the mote material and is
            // skipped while that material is missing.
            EnsureRim();
        }

        /// <summary>
        /// Runs before the first scene loads, so the statics start fresh even when the domain is
        /// not reloaded between play sessions.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStaticPhase()
        {
            s_NextProbePhase = 0;
            s_SharedTorch = null;
            s_NextTorchSearchTime = 0f;
        }

        static PhotonicTorchRig FindSharedTorch()
        {
            // Searches at most once every two seconds of unscaled time while no torch is cached,
            // so a scene without a torch is not searched every frame. A destroyed torch compares
            // equal to null and triggers a new search.
            if (s_SharedTorch == null && Time.unscaledTime >= s_NextTorchSearchTime)
            {
                s_SharedTorch = FindAnyObjectByType<PhotonicTorchRig>();
                s_NextTorchSearchTime = Time.unscaledTime + 2f;
            }

            return s_SharedTorch;
        }

        /// <summary>
        /// Shared illumination model: how strongly a reflector surface is lit, 0..1.
        /// Sun contribution is magnitude-symmetric, so the outward normal is not signed against the sun
        /// direction. Torch contribution is a cone test: points near the cone axis and close to the torch
        /// are lit most strongly.
        /// </summary>
        public static float ComputeIllumination(
            Vector3 point,
            Vector3 normal,
            Vector3 sunForward,
            float sunIntensity,
            bool sunOccluded,
            bool torchOn,
            Vector3 torchPosition,
            Vector3 torchForward,
            float torchRange,
            float torchOuterAngle)
        {
            float sun = 0f;
            if (!sunOccluded && sunIntensity > 0.01f)
            {
                // The absolute dot product lets a face turned away from the sun catch as much
                // light as one facing it. Example: a normal at 60 degrees to the light, with
                // intensity 1.2 clamped to 1, gives 0.5.
                sun = Mathf.Clamp01(Mathf.Abs(Vector3.Dot(normal.normalized, -sunForward.normalized)) * Mathf.Clamp01(sunIntensity));
            }

            float torch = 0f;
            if (torchOn && torchRange > 0.01f)
            {
                Vector3 toPoint = point - torchPosition;
                float distance = toPoint.magnitude;
                if (distance > 0.001f && distance <= torchRange)
                {
                    float offAxis = Vector3.Angle(torchForward, toPoint / distance);
                    float halfAngle = torchOuterAngle * 0.5f;
                    if (offAxis <= halfAngle)
                    {
                        // Max(1, ...) keeps the divisor at least one degree, so a zero spot angle
                        // cannot divide by zero.
                        float coneWeight = 1f - Mathf.Clamp01(offAxis / Mathf.Max(1f, halfAngle));
                        float distanceWeight = 1f - Mathf.Clamp01(distance / torchRange);
                        // Cone and distance each keep a floor (0.35 and 0.4), so a point at the
                        // edge of the cone or the range is still lit. Example: outer angle 60
                        // gives half 30; 15 degrees off axis gives cone weight 0.5 and factor
                        // 0.675. At 5 units into a 10-unit range, distance weight 0.5 gives factor
                        // 0.9, so torch = 0.6075.
                        torch = Mathf.Clamp01(0.35f + 0.65f * coneWeight) * Mathf.Clamp01(0.4f + distanceWeight);
                    }
                }
            }

            // The stronger source wins; sun and torch are never added.
            return Mathf.Clamp01(Mathf.Max(sun, torch));
        }

        void UpdateSunCatch()
        {
            Vector3 outward = transform.TransformDirection(
                m_LocalBounceDirection.sqrMagnitude > 0.0001f ? m_LocalBounceDirection.normalized : Vector3.forward);
            Vector3 center = m_SourceRenderer != null ? m_SourceRenderer.bounds.center : transform.position;

            Light sun = RenderSettings.sun;
            // Without a sun light, the direction defaults to straight down and the intensity to
            // zero, which keeps the sun term at zero.
            Vector3 sunForward = sun != null ? sun.transform.forward : Vector3.down;
            float sunIntensity = sun != null && sun.isActiveAndEnabled ? sun.intensity : 0f;

            int probeInterval = Mathf.Max(1, m_SunProbeIntervalFrames);
            // The raycast runs only on frames where counter plus phase divides by the interval;
            // between probes, occlusion keeps its last result. Example: with interval 6 and phase
            // 2, probes run when the counter is 4, 10, 16 and so on.
            if ((m_FrameCounter++ + m_ProbePhase) % probeInterval == 0)
            {
                // A missing or dim sun counts as occluded, leaving ComputeIllumination with torch
                // light only.
                if (sun == null || sunIntensity <= 0.01f)
                {
                    m_SunOccluded = true;
                }
                else
                {
                    Vector3 lightDir = -sunForward.normalized;
                    // Starts the ray just outside the renderer's bounds so it does not hit the
                    // reflector itself; 0.6 is used when there is no renderer.
                    float surfaceOffset = m_SourceRenderer != null ? m_SourceRenderer.bounds.extents.magnitude + 0.05f : 0.6f;
                    // Any hit within 60 units toward the sun marks the surface shadowed. Triggers
                    // and layers 1, 2 and 5 are ignored, and layer 1 is where the motes and rim
                    // are placed.
                    m_SunOccluded = Physics.Raycast(
                        center + lightDir * surfaceOffset,
                        lightDir,
                        60f,
                        ~((1 << 1) | (1 << 2) | (1 << 5)),
                        QueryTriggerInteraction.Ignore);
                }
            }

            bool torchOn = false;
            Vector3 torchPosition = Vector3.zero;
            Vector3 torchForward = Vector3.forward;
            float torchRange = 0f;
            float torchOuterAngle = 0f;
            if (m_TorchRig == null)
            {
                // Only fills an empty slot, so an assigned torch rig is never replaced by the
                // shared one.
                m_TorchRig = FindSharedTorch();
            }

            // The torch counts only when switched on and holding a spot light; otherwise its zero
            // range keeps the torch term at zero.
            if (m_TorchRig != null && m_TorchRig.IsTorchOn && m_TorchRig.SpotLight != null)
            {
                Light beam = m_TorchRig.SpotLight;
                torchOn = true;
                torchPosition = beam.transform.position;
                torchForward = beam.transform.forward;
                torchRange = beam.range;
                torchOuterAngle = beam.spotAngle;
            }

            m_SunCatch01 = ComputeIllumination(
                center, outward, sunForward, sunIntensity, m_SunOccluded,
                torchOn, torchPosition, torchForward, torchRange, torchOuterAngle);

            // At 3.5 per second, a jump from 0 to 1 takes about 0.29 s to settle.
            m_SmoothedCatch01 = Mathf.MoveTowards(m_SmoothedCatch01, m_SunCatch01, 3.5f * Time.deltaTime);
        }

        void OnDestroy()
        {
            // The material was created in EnsureParticleSystem. DestroyImmediate covers teardown
            // outside play mode, where Destroy is not allowed.
            if (m_ParticleMaterial != null)
            {
                if (Application.isPlaying)
                {
                    Destroy(m_ParticleMaterial);
                }
                else
                {
                    DestroyImmediate(m_ParticleMaterial);
                }
            }
        }

        void LateUpdate()
        {
            // If no particle system exists, illumination and the rim are not updated either.
            if (m_Particles == null)
            {
                return;
            }

            Color tint;
            // Emission is decided before UpdateSunCatch, while the rim and emission below read the
            // illumination smoothed in this same frame.
            bool shouldEmit = EvaluateShouldEmit(out tint);

            UpdateSunCatch();
            UpdateRim(shouldEmit, tint);

            ParticleSystem.EmissionModule emission = m_Particles.emission;
            // Turning emission off lets live motes finish their lifetime instead of vanishing.
            emission.enabled = shouldEmit;
            if (shouldEmit)
            {
                // Example with defaults: a shadowed fraction of 0.12 and a smoothed catch of 0.5
                // give 0.56, so 14 × 0.56 = 7.84 motes per second.
                float rateFraction = Mathf.Lerp(m_ShadowedEmissionFraction, 1f, m_SmoothedCatch01);
                emission.rateOverTime = m_EmissionRate * rateFraction;
                ParticleSystem.MainModule main = m_Particles.main;
                // Motes are washed toward white by 12 to 34 percent, and their alpha runs from
                // 0.22 to 0.7 as illumination rises; startColor affects only newly emitted motes.
                Color moteColor = Color.Lerp(tint, Color.white, Mathf.Lerp(0.12f, 0.34f, m_SmoothedCatch01));
                moteColor.a = Mathf.Lerp(0.22f, 0.7f, m_SmoothedCatch01);
                main.startColor = moteColor;
            }
        }

        bool EvaluateShouldEmit(out Color tint)
        {
            tint = Color.white;

            // Sources are checked in the order shutter, grafted panel, renderer; the first one
            // present decides and the rest are ignored.
            if (m_Shutter != null)
            {
                tint = m_Shutter.CurrentColor;
                // Emits only once the shutter is slid in and past the midpoint of its slide.
                return m_Shutter.IsSlidIn && m_Shutter.SlideProgress > 0.5f;
            }

            if (m_GraftPanel != null)
            {
                // A cloaked or locked panel never emits, whatever its material.
                if (m_GraftPanel.IsPhaseCloaked || m_GraftPanel.LockPigmentAndAngle)
                {
                    return false;
                }

                if (m_SourceRenderer != null && m_SourceRenderer.sharedMaterial != null)
                {
                    Material mat = m_SourceRenderer.sharedMaterial;
                    if (mat.HasProperty(PropBaseColor))
                    {
                        tint = mat.GetColor(PropBaseColor);
                    }
                    else if (mat.HasProperty(PropColor))
                    {
                        tint = mat.GetColor(PropColor);
                    }
                }

                return true;
            }

            if (m_SourceRenderer != null && m_SourceRenderer.sharedMaterial != null)
            {
                Material mat = m_SourceRenderer.sharedMaterial;
                if (mat.HasProperty(PropBaseColor))
                {
                    tint = mat.GetColor(PropBaseColor);
                }

                // Emits only when the rendering layer mask is exactly 1, so any extra layer bit
                // turns the effect off.
                return m_SourceRenderer.renderingLayerMask == 1u;
            }

            // With no shutter, panel or renderer, the effect never emits and the tint stays white.
            return false;
        }

        void EnsureParticleSystem()
        {
            if (m_Particles != null)
            {
                return;
            }

            GameObject vfxObject = new GameObject("PhotonicBounceMotes_VFX");
            // Layer 1 is skipped by the sun raycast, so the motes never shadow their own
            // reflector.
            vfxObject.layer = 1;
            vfxObject.transform.SetParent(transform, false);
            // Sits 0.08 units out along the face direction. When that direction is non-zero,
            // LookRotation aims the box emitter's local Z along it.
            vfxObject.transform.localPosition = m_LocalBounceDirection.normalized * 0.08f;

            if (m_LocalBounceDirection.sqrMagnitude > 0.0001f)
            {
                vfxObject.transform.localRotation = Quaternion.LookRotation(m_LocalBounceDirection.normalized, Vector3.up);
            }

            m_Particles = vfxObject.AddComponent<ParticleSystem>();
            ParticleSystem.MainModule main = m_Particles.main;
            main.loop = true;
            main.playOnAwake = true;
            // World simulation leaves emitted motes where they are when the reflector moves.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.1f, 1.9f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.28f, 0.65f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.018f, 0.038f);
            // Caps live motes at 48. With lifetimes up to 1.9 s, a rate near 40 per second reaches
            // this cap, and emission is then held back.
            main.maxParticles = 48;

            ParticleSystem.EmissionModule emission = m_Particles.emission;
            emission.rateOverTime = m_EmissionRate;

            ParticleSystem.ShapeModule shape = m_Particles.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            // A thin box about the size of the face, 0.05 deep, so motes spawn across the face.
            shape.scale = new Vector3(0.95f, 0.65f, 0.05f);

            ParticleSystem.ColorOverLifetimeModule color = m_Particles.colorOverLifetime;
            color.enabled = true;
            Gradient gradient = new Gradient();
            // Colour stays white so the tint comes from startColor; alpha fades in over the first
            // quarter of life and out over the last quarter.
            gradient.SetKeys(
                new[]
                {
                    new GradientColorKey(Color.white, 0f),
                    new GradientColorKey(Color.white, 1f)
                },
                new[]
                {
                    new GradientAlphaKey(0f, 0f),
                    new GradientAlphaKey(0.65f, 0.25f),
                    new GradientAlphaKey(0.45f, 0.75f),
                    new GradientAlphaKey(0f, 1f)
                });
            color.color = gradient;

            m_ParticleRenderer = vfxObject.GetComponent<ParticleSystemRenderer>();
            // Sets rendering layer bit 7 only, the same mask the rim uses.
            m_ParticleRenderer.renderingLayerMask = 128u;
            m_ParticleRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            m_ParticleRenderer.receiveShadows = false;

            // Runtime additive material with a soft dot texture, shared by the motes and the rim.
            Shader particleShader = Shader.Find("Universal Render Pipeline/Particles/Unlit")
                ?? Shader.Find("Particles/Standard Unlit");
            // If neither shader is found, no material is made and EnsureRim then builds no rim.
            if (particleShader != null)
            {
                m_ParticleMaterial = new Material(particleShader) { name = "PhotonicMote_RuntimeMat" };
                Nocturne.NocturneFx.MakeAdditive(m_ParticleMaterial);
                if (m_ParticleMaterial.HasProperty("_BaseMap"))
                {
                    m_ParticleMaterial.SetTexture("_BaseMap", Nocturne.NocturneFx.SoftDot);
                }

                if (m_ParticleMaterial.HasProperty(PropBaseColor))
                {
                    m_ParticleMaterial.SetColor(PropBaseColor, Color.white);
                }

                m_ParticleMaterial.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
                m_ParticleRenderer.sharedMaterial = m_ParticleMaterial;
            }
        }

        /// <summary>
        /// Sun-Catch Rim: a thin additive outline traced around the front face of the reflector mesh.
        /// VFX only — lives on TransparentFX with its own rendering layer and casts and receives no shadows.
        /// </summary>
        void EnsureRim()
        {
            // Needs a rim setting, the mote material and a source renderer with a mesh. Any
            // missing piece leaves m_Rim null, and UpdateRim then does nothing.
            if (!m_ShowSunCatchRim || m_Rim != null || m_SourceRenderer == null || m_ParticleMaterial == null)
            {
                return;
            }

            MeshFilter filter = m_SourceRenderer.GetComponent<MeshFilter>();
            if (filter == null || filter.sharedMesh == null)
            {
                return;
            }

            Bounds bounds = filter.sharedMesh.bounds;
            Transform host = m_SourceRenderer.transform;
            // Carries the bounce direction from this object's space through world space into the
            // host renderer's space, where the mesh bounds live.
            Vector3 faceInHost = host.InverseTransformDirection(
                transform.TransformDirection(
                    m_LocalBounceDirection.sqrMagnitude > 0.0001f ? m_LocalBounceDirection.normalized : Vector3.forward));

            Vector3 abs = new Vector3(Mathf.Abs(faceInHost.x), Mathf.Abs(faceInHost.y), Mathf.Abs(faceInHost.z));
            // Picks the dominant axis as the face normal and the other two as the outline's plane.
            // Example: (0.1, 0, -0.9) gives axis 2, u = 0, v = 1 and side -1, so the outline lies
            // on the -z face.
            int axis = abs.x >= abs.y && abs.x >= abs.z ? 0 : (abs.y >= abs.z ? 1 : 2);
            int u = (axis + 1) % 3;
            int v = (axis + 2) % 3;
            float side = Mathf.Sign(faceInHost[axis]);

            Vector3 Corner(float su, float sv)
            {
                Vector3 point = bounds.center;
                // The 0.004 lifts the outline just off the face so it does not sit inside the
                // surface.
                point[axis] += side * (bounds.extents[axis] + 0.004f);
                point[u] += su * bounds.extents[u];
                point[v] += sv * bounds.extents[v];
                return point;
            }

            if (side == 0f)
            {
                side = 1f;
            }

            GameObject rimObject = new GameObject("SunCatchRim_VFX");
            rimObject.layer = 1;
            // Parented to the host renderer, so the local-space corners follow that mesh's
            // transform.
            rimObject.transform.SetParent(m_SourceRenderer.transform, false);

            m_Rim = rimObject.AddComponent<LineRenderer>();
            m_Rim.useWorldSpace = false;
            m_Rim.loop = true;
            m_Rim.positionCount = 4;
            m_Rim.SetPositions(new[] { Corner(-1f, -1f), Corner(1f, -1f), Corner(1f, 1f), Corner(-1f, 1f) });
            m_Rim.widthMultiplier = m_RimWidth;
            m_Rim.numCornerVertices = 2;
            m_Rim.sharedMaterial = m_ParticleMaterial;
            m_Rim.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            m_Rim.receiveShadows = false;
            m_Rim.renderingLayerMask = 128u;
            // Starts hidden; UpdateRim shows it only while the effect is active.
            m_Rim.enabled = false;
        }

        void UpdateRim(bool active, Color tint)
        {
            if (m_Rim == null)
            {
                return;
            }

            m_Rim.enabled = active;
            if (!active)
            {
                return;
            }

            float intensity = Mathf.Lerp(m_RimShadowLevel, 1f, m_SmoothedCatch01);
            // The 0.6 to 2.2 multiplier also scales alpha, so alpha is overwritten next. RGB above
            // 1 brightens the additive material. Example: with catch 0, RGB is 0.6 of the
            // lightened tint and alpha is 0.08.
            Color rimColor = Color.Lerp(tint, Color.white, 0.25f) * Mathf.Lerp(0.6f, 2.2f, m_SmoothedCatch01);
            rimColor.a = intensity;
            m_Rim.startColor = rimColor;
            m_Rim.endColor = rimColor;
        }
    }
}
