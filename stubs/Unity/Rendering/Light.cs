// Stand-in for UnityEngine.Light, LightType, LightShadows, ReflectionProbe and RenderSettings (Unity engine
// lighting): nothing is lit; each holds the values it is given and hands them back.
namespace UnityEngine
{
    public enum LightType
    {
        Spot = 0,
        Directional = 1,
        Point = 2
    }

    public enum LightShadows
    {
        None = 0,
        Soft = 2
    }

    public sealed class Light : Behaviour
    {
        LightType m_Type = LightType.Point;
        Color m_Color = Color.white;
        float m_Intensity = 1f;
        float m_Range = 10f;
        float m_SpotAngle = 30f;
        float m_InnerSpotAngle = 21.80208f;
        LightShadows m_Shadows = LightShadows.None;
        float m_BounceIntensity = 1f;
        int m_RenderingLayerMask = 1;

        public LightType type
        {
            get => m_Type;
            set => m_Type = value;
        }

        public Color color
        {
            get => m_Color;
            set => m_Color = value;
        }

        public float intensity
        {
            get => m_Intensity;
            set => m_Intensity = value;
        }

        public float range
        {
            get => m_Range;
            set => m_Range = value;
        }

        public float spotAngle
        {
            get => m_SpotAngle;
            set => m_SpotAngle = value;
        }

        public float innerSpotAngle
        {
            get => m_InnerSpotAngle;
            set => m_InnerSpotAngle = value;
        }

        public LightShadows shadows
        {
            get => m_Shadows;
            set => m_Shadows = value;
        }

        public float bounceIntensity
        {
            get => m_BounceIntensity;
            set => m_BounceIntensity = value;
        }

        public int renderingLayerMask
        {
            get => m_RenderingLayerMask;
            set => m_RenderingLayerMask = value;
        }
    }

    public sealed class ReflectionProbe : Behaviour
    {
        float m_Intensity = 1f;

        public float intensity
        {
            get => m_Intensity;
            set => m_Intensity = value;
        }
    }

    public sealed class RenderSettings : Object
    {
        static Light s_Sun;
        static Material s_Skybox;
        static float s_AmbientIntensity = 1f;

        static RenderSettings()
        {
            EngineLoop.Reset += () =>
            {
                s_Sun = null;
                s_Skybox = null;
                s_AmbientIntensity = 1f;
            };
        }

        RenderSettings()
        {
        }

        public static Light sun
        {
            get => s_Sun;
            set => s_Sun = value;
        }

        public static Material skybox
        {
            get => s_Skybox;
            set => s_Skybox = value;
        }

        public static float ambientIntensity
        {
            get => s_AmbientIntensity;
            set => s_AmbientIntensity = value;
        }
    }
}
