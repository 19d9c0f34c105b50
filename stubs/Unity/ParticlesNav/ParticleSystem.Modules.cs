// Stand-in for the UnityEngine.ParticleSystem modules (Unity engine particles): small structs whose setters write
// through to the owning system, as in Unity (`var m = ps.main; m.loop = false;` changes ps).
namespace UnityEngine
{
    public sealed partial class ParticleSystem
    {
        public MainModule main => new MainModule(this);

        public EmissionModule emission => new EmissionModule(this);

        public ShapeModule shape => new ShapeModule(this);

        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);

        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);

        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);

        public NoiseModule noise => new NoiseModule(this);

        public CustomDataModule customData => new CustomDataModule(this);

        public struct MainModule
        {
            readonly ParticleSystem m_System;

            internal MainModule(ParticleSystem system)
            {
                m_System = system;
            }

            public float duration
            {
                get => m_System.m_Duration;
                set => m_System.m_Duration = value;
            }

            public bool loop
            {
                get => m_System.m_Loop;
                set => m_System.m_Loop = value;
            }

            public bool playOnAwake
            {
                get => m_System.m_PlayOnAwake;
                set => m_System.m_PlayOnAwake = value;
            }

            public int maxParticles
            {
                get => m_System.m_MaxParticles;
                set => m_System.m_MaxParticles = value;
            }

            public MinMaxCurve startLifetime
            {
                get => m_System.m_StartLifetime;
                set => m_System.m_StartLifetime = value;
            }

            public MinMaxCurve startSpeed
            {
                get => m_System.m_StartSpeed;
                set => m_System.m_StartSpeed = value;
            }

            public MinMaxCurve startSize
            {
                get => m_System.m_StartSize;
                set => m_System.m_StartSize = value;
            }

            public MinMaxGradient startColor
            {
                get => m_System.m_StartColor;
                set => m_System.m_StartColor = value;
            }

            public MinMaxCurve gravityModifier
            {
                get => m_System.m_GravityModifier;
                set => m_System.m_GravityModifier = value;
            }

            public ParticleSystemSimulationSpace simulationSpace
            {
                get => m_System.m_SimulationSpace;
                set => m_System.m_SimulationSpace = value;
            }

            public Transform customSimulationSpace
            {
                get => m_System.m_CustomSimulationSpace;
                set => m_System.m_CustomSimulationSpace = value;
            }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem m_System;

            internal EmissionModule(ParticleSystem system)
            {
                m_System = system;
            }

            public bool enabled
            {
                get => m_System.m_EmissionEnabled;
                set => m_System.m_EmissionEnabled = value;
            }

            public MinMaxCurve rateOverTime
            {
                get => m_System.m_RateOverTime;
                set => m_System.m_RateOverTime = value;
            }
        }

        public struct ShapeModule
        {
            readonly ParticleSystem m_System;

            internal ShapeModule(ParticleSystem system)
            {
                m_System = system;
            }

            public ParticleSystemShapeType shapeType
            {
                get => m_System.m_ShapeType;
                set => m_System.m_ShapeType = value;
            }

            public float radius
            {
                get => m_System.m_ShapeRadius;
                set => m_System.m_ShapeRadius = value;
            }

            public Vector3 rotation
            {
                get => m_System.m_ShapeRotation;
                set => m_System.m_ShapeRotation = value;
            }

            public Vector3 scale
            {
                get => m_System.m_ShapeScale;
                set => m_System.m_ShapeScale = value;
            }
        }

        public struct ColorOverLifetimeModule
        {
            readonly ParticleSystem m_System;

            internal ColorOverLifetimeModule(ParticleSystem system)
            {
                m_System = system;
            }

            public bool enabled
            {
                get => m_System.m_ColorOverLifetimeEnabled;
                set => m_System.m_ColorOverLifetimeEnabled = value;
            }

            public MinMaxGradient color
            {
                get => m_System.m_ColorOverLifetime;
                set => m_System.m_ColorOverLifetime = value;
            }
        }

        public struct SizeOverLifetimeModule
        {
            readonly ParticleSystem m_System;

            internal SizeOverLifetimeModule(ParticleSystem system)
            {
                m_System = system;
            }

            public bool enabled
            {
                get => m_System.m_SizeOverLifetimeEnabled;
                set => m_System.m_SizeOverLifetimeEnabled = value;
            }

            public MinMaxCurve size
            {
                get => m_System.m_SizeOverLifetime;
                set => m_System.m_SizeOverLifetime = value;
            }
        }

        public struct VelocityOverLifetimeModule
        {
            readonly ParticleSystem m_System;

            internal VelocityOverLifetimeModule(ParticleSystem system)
            {
                m_System = system;
            }

            public bool enabled
            {
                get => m_System.m_VelocityOverLifetimeEnabled;
                set => m_System.m_VelocityOverLifetimeEnabled = value;
            }

            public MinMaxCurve orbitalY
            {
                get => m_System.m_OrbitalY;
                set => m_System.m_OrbitalY = value;
            }

            public ParticleSystemSimulationSpace space
            {
                get => m_System.m_VelocitySpace;
                set => m_System.m_VelocitySpace = value;
            }
        }

        public struct NoiseModule
        {
            readonly ParticleSystem m_System;

            internal NoiseModule(ParticleSystem system)
            {
                m_System = system;
            }

            public bool enabled
            {
                get => m_System.m_NoiseEnabled;
                set => m_System.m_NoiseEnabled = value;
            }

            public MinMaxCurve strength
            {
                get => m_System.m_NoiseStrength;
                set => m_System.m_NoiseStrength = value;
            }

            public float frequency
            {
                get => m_System.m_NoiseFrequency;
                set => m_System.m_NoiseFrequency = value;
            }
        }

        public struct CustomDataModule
        {
            readonly ParticleSystem m_System;

            internal CustomDataModule(ParticleSystem system)
            {
                m_System = system;
            }

            public bool enabled
            {
                get => m_System.m_CustomDataEnabled;
                set => m_System.m_CustomDataEnabled = value;
            }
        }
    }
}
