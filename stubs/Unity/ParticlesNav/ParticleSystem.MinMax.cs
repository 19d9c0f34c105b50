// Stand-in for UnityEngine.ParticleSystem.MinMaxCurve and MinMaxGradient (Unity engine particles): a constant, two
// constants picked between at random, or a scaled curve; a colour, two colours, or a gradient.
namespace UnityEngine
{
    public sealed partial class ParticleSystem
    {
        internal enum CurveMode
        {
            Constant,
            TwoConstants,
            Curve
        }

        internal enum GradientMode
        {
            Color,
            TwoColors,
            Gradient
        }

        public struct MinMaxCurve
        {
            internal CurveMode m_Mode;
            internal float m_ConstantMin;
            internal float m_ConstantMax;
            internal float m_CurveMultiplier;
            internal AnimationCurve m_Curve;

            public MinMaxCurve(float constant)
            {
                m_Mode = CurveMode.Constant;
                m_ConstantMin = constant;
                m_ConstantMax = constant;
                m_CurveMultiplier = 1f;
                m_Curve = null;
            }

            public MinMaxCurve(float min, float max)
            {
                m_Mode = CurveMode.TwoConstants;
                m_ConstantMin = min;
                m_ConstantMax = max;
                m_CurveMultiplier = 1f;
                m_Curve = null;
            }

            public MinMaxCurve(float multiplier, AnimationCurve curve)
            {
                m_Mode = CurveMode.Curve;
                m_ConstantMin = 0f;
                m_ConstantMax = multiplier;
                m_CurveMultiplier = multiplier;
                m_Curve = curve;
            }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);

            /// <summary>The value at normalized time t (0..1) with lerp factor between the two constants.</summary>
            internal float Evaluate(float t, float lerpFactor)
            {
                switch (m_Mode)
                {
                    case CurveMode.TwoConstants:
                        return m_ConstantMin + (m_ConstantMax - m_ConstantMin) * lerpFactor;
                    case CurveMode.Curve:
                        return m_Curve == null ? m_CurveMultiplier : m_Curve.Evaluate(t) * m_CurveMultiplier;
                    default:
                        return m_ConstantMax;
                }
            }
        }

        public struct MinMaxGradient
        {
            internal GradientMode m_Mode;
            internal Color m_ColorMin;
            internal Color m_ColorMax;
            internal Gradient m_Gradient;

            internal MinMaxGradient(Color color)
            {
                m_Mode = GradientMode.Color;
                m_ColorMin = color;
                m_ColorMax = color;
                m_Gradient = null;
            }

            public MinMaxGradient(Color min, Color max)
            {
                m_Mode = GradientMode.TwoColors;
                m_ColorMin = min;
                m_ColorMax = max;
                m_Gradient = null;
            }

            internal MinMaxGradient(Gradient gradient)
            {
                m_Mode = GradientMode.Gradient;
                m_ColorMin = Color.white;
                m_ColorMax = Color.white;
                m_Gradient = gradient;
            }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);

            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);

            internal Color Evaluate(float t, float lerpFactor)
            {
                switch (m_Mode)
                {
                    case GradientMode.TwoColors:
                        return Color.Lerp(m_ColorMin, m_ColorMax, lerpFactor);
                    case GradientMode.Gradient:
                        return m_Gradient == null ? Color.white : m_Gradient.Evaluate(t);
                    default:
                        return m_ColorMax;
                }
            }
        }
    }
}
