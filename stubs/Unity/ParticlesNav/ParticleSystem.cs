// Stand-in for UnityEngine.ParticleSystem (Unity engine particles): draws nothing, but its particles live: they are
// spawned at the emission rate while playing (and by Emit), move by their velocity, and die after their lifetime.
using System.Collections.Generic;

namespace UnityEngine
{
    // A particle system always comes with its renderer (added first, so a copied object gets exactly one).
    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed partial class ParticleSystem : Component
    {
        enum PlayState
        {
            Stopped,
            Playing,
            Paused
        }

        const float k_Gravity = -9.81f;
        const int k_InitialCapacity = 16;

        static int s_NextSeed = 1;

        // Main module (Unity's defaults for a new system).
        internal float m_Duration = 5f;
        internal bool m_Loop = true;
        internal bool m_PlayOnAwake = true;
        internal int m_MaxParticles = 1000;
        internal MinMaxCurve m_StartLifetime = new MinMaxCurve(5f);
        internal MinMaxCurve m_StartSpeed = new MinMaxCurve(5f);
        internal MinMaxCurve m_StartSize = new MinMaxCurve(1f);
        internal MinMaxGradient m_StartColor = new MinMaxGradient(Color.white);
        internal MinMaxCurve m_GravityModifier = new MinMaxCurve(0f);
        internal ParticleSystemSimulationSpace m_SimulationSpace = ParticleSystemSimulationSpace.Local;
        internal Transform m_CustomSimulationSpace;

        // Emission module.
        internal bool m_EmissionEnabled = true;
        internal MinMaxCurve m_RateOverTime = new MinMaxCurve(10f);

        // Shape module.
        internal ParticleSystemShapeType m_ShapeType = ParticleSystemShapeType.Cone;
        internal float m_ShapeRadius = 1f;
        internal Vector3 m_ShapeRotation = Vector3.zero;
        internal Vector3 m_ShapeScale = Vector3.one;

        // Modules held plainly.
        internal bool m_ColorOverLifetimeEnabled;
        internal MinMaxGradient m_ColorOverLifetime = new MinMaxGradient(Color.white);
        internal bool m_SizeOverLifetimeEnabled;
        internal MinMaxCurve m_SizeOverLifetime = new MinMaxCurve(1f);
        internal bool m_VelocityOverLifetimeEnabled;
        internal MinMaxCurve m_OrbitalY = new MinMaxCurve(0f);
        internal ParticleSystemSimulationSpace m_VelocitySpace = ParticleSystemSimulationSpace.Local;
        internal bool m_NoiseEnabled;
        internal MinMaxCurve m_NoiseStrength = new MinMaxCurve(1f);
        internal float m_NoiseFrequency = 0.5f;
        internal bool m_CustomDataEnabled;

        // Playback state.
        PlayState m_State = PlayState.Stopped;
        bool m_Emitting;
        float m_Time;
        float m_EmitAccumulator;
        [System.NonSerialized]
        System.Random m_Random;

        // The live particles, structure of arrays; the first m_Count entries are alive.
        int m_Count;
        internal Vector3[] m_Positions = new Vector3[0];
        internal Vector3[] m_Velocities = new Vector3[0];
        internal float[] m_Ages = new float[0];
        internal float[] m_Lifetimes = new float[0];
        internal float[] m_StartSizes = new float[0];
        internal Color[] m_StartColors = new Color[0];
        internal uint[] m_Seeds = new uint[0];
        internal Vector4[] m_Custom1 = new Vector4[0];

        internal bool isPlaying => m_State == PlayState.Playing;

        internal int particleCount => m_Count;

        System.Random Rng
        {
            get
            {
                if (m_Random == null)
                {
                    m_Random = new System.Random(s_NextSeed++);
                }
                return m_Random;
            }
        }

        static ParticleSystem()
        {
            EngineLoop.Reset += () => s_NextSeed = 1;
        }

        public void Play() => Play(true);

        public void Play(bool withChildren)
        {
            foreach (ParticleSystem system in Systems(withChildren))
            {
                system.PlaySelf();
            }
        }

        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (ParticleSystem system in Systems(withChildren))
            {
                system.StopSelf(stopBehavior);
            }
        }

        public void Emit(int count)
        {
            for (int i = 0; i < count; i++)
            {
                if (!SpawnParticle())
                {
                    break;
                }
            }
        }

        public int GetCustomParticleData(List<Vector4> customData, ParticleSystemCustomData streamIndex)
        {
            customData.Clear();
            for (int i = 0; i < m_Count; i++)
            {
                customData.Add(m_Custom1[i]);
            }
            return m_Count;
        }

        public void SetCustomParticleData(List<Vector4> customData, ParticleSystemCustomData streamIndex)
        {
            int n = Mathf.Min(m_Count, customData.Count);
            for (int i = 0; i < n; i++)
            {
                m_Custom1[i] = customData[i];
            }
        }

        internal override void OnComponentEnabled()
        {
            if (m_PlayOnAwake)
            {
                PlaySelf();
            }
        }

        internal override void OnComponentDisabled()
        {
            // Deactivating the object stops the system and removes its particles.
            m_State = PlayState.Stopped;
            m_Emitting = false;
            m_Count = 0;
            m_Time = 0f;
        }

        internal override void OnComponentUpdate()
        {
            if (m_State == PlayState.Paused)
            {
                return;
            }
            if (m_State == PlayState.Stopped && m_Count == 0)
            {
                return;
            }
            Step(Time.deltaTime);
            if (m_State == PlayState.Playing || m_Count > 0)
            {
                // Scripts on the object may schedule particle jobs for this update.
                EngineLoop.SendMessageTo(this, "OnParticleUpdateJobScheduled", null);
            }
        }

        List<ParticleSystem> Systems(bool withChildren)
        {
            var list = new List<ParticleSystem>();
            if (withChildren && gameObject != null)
            {
                list.AddRange(gameObject.GetComponentsInChildren<ParticleSystem>(true));
            }
            if (!list.Contains(this))
            {
                list.Insert(0, this);
            }
            return list;
        }

        void PlaySelf()
        {
            if (m_State == PlayState.Paused)
            {
                m_State = PlayState.Playing;
                return;
            }
            if (m_State == PlayState.Playing && m_Emitting)
            {
                return;
            }
            m_State = PlayState.Playing;
            m_Emitting = true;
            m_Time = 0f;
            m_EmitAccumulator = 0f;
        }

        void StopSelf(ParticleSystemStopBehavior stopBehavior)
        {
            m_Emitting = false;
            m_EmitAccumulator = 0f;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear)
            {
                m_Count = 0;
            }
            if (m_Count == 0)
            {
                m_State = PlayState.Stopped;
                m_Time = 0f;
            }
            else if (m_State == PlayState.Paused)
            {
                m_State = PlayState.Playing;
            }
        }

        float NormalizedTime => m_Duration > 0f ? Mathf.Clamp01(m_Time / m_Duration) : 0f;

        /// <summary>One simulation step: ages and moves the live particles, then emits new ones.</summary>
        internal void Step(float dt)
        {
            if (dt < 0f)
            {
                dt = 0f;
            }

            // Age, cull and move the live particles, keeping their order.
            float gravity = k_Gravity * m_GravityModifier.Evaluate(NormalizedTime, (float)Rng.NextDouble());
            Vector3 gravityStep = new Vector3(0f, gravity * dt, 0f);
            if (m_SimulationSpace == ParticleSystemSimulationSpace.Local && gravity != 0f && transform != null)
            {
                gravityStep = transform.InverseTransformDirection(gravityStep);
            }
            int alive = 0;
            for (int i = 0; i < m_Count; i++)
            {
                float age = m_Ages[i] + dt;
                if (age >= m_Lifetimes[i])
                {
                    continue;
                }
                Vector3 velocity = m_Velocities[i] + gravityStep;
                m_Positions[alive] = m_Positions[i] + velocity * dt;
                m_Velocities[alive] = velocity;
                m_Ages[alive] = age;
                m_Lifetimes[alive] = m_Lifetimes[i];
                m_StartSizes[alive] = m_StartSizes[i];
                m_StartColors[alive] = m_StartColors[i];
                m_Seeds[alive] = m_Seeds[i];
                m_Custom1[alive] = m_Custom1[i];
                alive++;
            }
            m_Count = alive;

            if (m_State != PlayState.Playing)
            {
                return;
            }

            float emitSeconds = dt;
            if (m_Emitting)
            {
                float before = m_Time;
                m_Time += dt;
                if (m_Duration > 0f && m_Time >= m_Duration)
                {
                    if (m_Loop)
                    {
                        m_Time %= m_Duration;
                    }
                    else
                    {
                        emitSeconds = Mathf.Max(0f, m_Duration - before);
                        m_Time = m_Duration;
                        m_Emitting = false;
                    }
                }
                if (m_EmissionEnabled)
                {
                    m_EmitAccumulator += Mathf.Max(0f, m_RateOverTime.Evaluate(NormalizedTime, (float)Rng.NextDouble())) * emitSeconds;
                    int due = (int)m_EmitAccumulator;
                    m_EmitAccumulator -= due;
                    for (int i = 0; i < due; i++)
                    {
                        if (!SpawnParticle())
                        {
                            break;
                        }
                    }
                }
            }

            if (!m_Emitting && m_Count == 0)
            {
                m_State = PlayState.Stopped;
                m_Time = 0f;
            }
        }

        /// <summary>Adds one particle from the shape; false when the system is full.</summary>
        bool SpawnParticle()
        {
            if (m_Count >= m_MaxParticles)
            {
                return false;
            }
            System.Random rng = Rng;
            float t = NormalizedTime;
            float lifetime = m_StartLifetime.Evaluate(t, (float)rng.NextDouble());
            if (lifetime <= 0f)
            {
                return true;
            }
            EnsureCapacity(m_Count + 1);

            SamplePointInShape(rng, out Vector3 point, out Vector3 direction);
            Quaternion shapeRotation = Quaternion.Euler(m_ShapeRotation);
            point = shapeRotation * point;
            direction = shapeRotation * direction;
            float speed = m_StartSpeed.Evaluate(t, (float)rng.NextDouble());
            Vector3 velocity = direction * speed;
            if (m_SimulationSpace == ParticleSystemSimulationSpace.World && transform != null)
            {
                point = transform.TransformPoint(point);
                velocity = transform.TransformDirection(velocity);
            }

            int i = m_Count;
            m_Positions[i] = point;
            m_Velocities[i] = velocity;
            m_Ages[i] = 0f;
            m_Lifetimes[i] = lifetime;
            m_StartSizes[i] = m_StartSize.Evaluate(t, (float)rng.NextDouble());
            m_StartColors[i] = m_StartColor.Evaluate(t, (float)rng.NextDouble());
            m_Seeds[i] = (uint)rng.Next();
            m_Custom1[i] = Vector4.zero;
            m_Count++;
            return true;
        }

        void SamplePointInShape(System.Random rng, out Vector3 point, out Vector3 direction)
        {
            switch (m_ShapeType)
            {
                case ParticleSystemShapeType.Box:
                {
                    point = new Vector3(
                        ((float)rng.NextDouble() - 0.5f) * m_ShapeScale.x,
                        ((float)rng.NextDouble() - 0.5f) * m_ShapeScale.y,
                        ((float)rng.NextDouble() - 0.5f) * m_ShapeScale.z);
                    direction = Vector3.forward;
                    return;
                }
                case ParticleSystemShapeType.Sphere:
                {
                    Vector3 unit = RandomUnitVector(rng);
                    float r = m_ShapeRadius * (float)System.Math.Cbrt(rng.NextDouble());
                    point = Vector3.Scale(unit * r, m_ShapeScale);
                    direction = unit;
                    return;
                }
                case ParticleSystemShapeType.Circle:
                {
                    float angle = (float)(rng.NextDouble() * 2.0 * System.Math.PI);
                    var unit = new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0f);
                    float r = m_ShapeRadius * Mathf.Sqrt((float)rng.NextDouble());
                    point = Vector3.Scale(unit * r, m_ShapeScale);
                    direction = unit;
                    return;
                }
                default:
                {
                    // Cone: from a disc of the shape radius in the XY plane, opening 25 degrees along +Z.
                    const float k_ConeAngle = 25f;
                    float angle = (float)(rng.NextDouble() * 2.0 * System.Math.PI);
                    float fraction = Mathf.Sqrt((float)rng.NextDouble());
                    var radial = new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0f);
                    point = Vector3.Scale(radial * (m_ShapeRadius * fraction), m_ShapeScale);
                    float spread = Mathf.Sin(k_ConeAngle * Mathf.Deg2Rad) * fraction;
                    direction = (Vector3.forward * Mathf.Cos(k_ConeAngle * Mathf.Deg2Rad * fraction) + radial * spread).normalized;
                    return;
                }
            }
        }

        static Vector3 RandomUnitVector(System.Random rng)
        {
            float z = (float)rng.NextDouble() * 2f - 1f;
            float angle = (float)(rng.NextDouble() * 2.0 * System.Math.PI);
            float r = Mathf.Sqrt(Mathf.Max(0f, 1f - z * z));
            return new Vector3(r * Mathf.Cos(angle), r * Mathf.Sin(angle), z);
        }

        void EnsureCapacity(int needed)
        {
            if (m_Positions.Length >= needed)
            {
                return;
            }
            int capacity = Mathf.Max(k_InitialCapacity, m_Positions.Length * 2);
            while (capacity < needed)
            {
                capacity *= 2;
            }
            System.Array.Resize(ref m_Positions, capacity);
            System.Array.Resize(ref m_Velocities, capacity);
            System.Array.Resize(ref m_Ages, capacity);
            System.Array.Resize(ref m_Lifetimes, capacity);
            System.Array.Resize(ref m_StartSizes, capacity);
            System.Array.Resize(ref m_StartColors, capacity);
            System.Array.Resize(ref m_Seeds, capacity);
            System.Array.Resize(ref m_Custom1, capacity);
        }
    }
}
