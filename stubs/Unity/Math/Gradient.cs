// Stand-in for UnityEngine.Gradient, GradientColorKey and GradientAlphaKey (Unity engine math): real blended colour/alpha evaluation.
using System;
using System.Linq;

namespace UnityEngine
{
    [Serializable]
    public struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color col, float time)
        {
            color = col;
            this.time = time;
        }
    }

    [Serializable]
    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;

        public GradientAlphaKey(float alpha, float time)
        {
            this.alpha = alpha;
            this.time = time;
        }
    }

    [Serializable]
    public class Gradient : IEquatable<Gradient>
    {
        [SerializeField] private GradientColorKey[] m_ColorKeys =
        {
            new GradientColorKey(Color.white, 0f),
            new GradientColorKey(Color.white, 1f)
        };

        [SerializeField] private GradientAlphaKey[] m_AlphaKeys =
        {
            new GradientAlphaKey(1f, 0f),
            new GradientAlphaKey(1f, 1f)
        };

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            m_ColorKeys = Sorted(colorKeys);
            m_AlphaKeys = Sorted(alphaKeys);
        }

        public Color Evaluate(float time)
        {
            Color c = EvaluateColor(time);
            c.a = EvaluateAlpha(time);
            return c;
        }

        private Color EvaluateColor(float time)
        {
            if (m_ColorKeys.Length == 0)
            {
                return Color.white;
            }
            if (time <= m_ColorKeys[0].time)
            {
                return m_ColorKeys[0].color;
            }
            for (int i = 1; i < m_ColorKeys.Length; i++)
            {
                GradientColorKey next = m_ColorKeys[i];
                if (time <= next.time)
                {
                    GradientColorKey prev = m_ColorKeys[i - 1];
                    float span = next.time - prev.time;
                    float t = span > 0f ? (time - prev.time) / span : 1f;
                    return Color.LerpUnclamped(prev.color, next.color, t);
                }
            }
            return m_ColorKeys[m_ColorKeys.Length - 1].color;
        }

        private float EvaluateAlpha(float time)
        {
            if (m_AlphaKeys.Length == 0)
            {
                return 1f;
            }
            if (time <= m_AlphaKeys[0].time)
            {
                return m_AlphaKeys[0].alpha;
            }
            for (int i = 1; i < m_AlphaKeys.Length; i++)
            {
                GradientAlphaKey next = m_AlphaKeys[i];
                if (time <= next.time)
                {
                    GradientAlphaKey prev = m_AlphaKeys[i - 1];
                    float span = next.time - prev.time;
                    float t = span > 0f ? (time - prev.time) / span : 1f;
                    return Mathf.LerpUnclamped(prev.alpha, next.alpha, t);
                }
            }
            return m_AlphaKeys[m_AlphaKeys.Length - 1].alpha;
        }

        private static GradientColorKey[] Sorted(GradientColorKey[] keys)
        {
            return keys == null ? new GradientColorKey[0] : keys.OrderBy(k => k.time).ToArray();
        }

        private static GradientAlphaKey[] Sorted(GradientAlphaKey[] keys)
        {
            return keys == null ? new GradientAlphaKey[0] : keys.OrderBy(k => k.time).ToArray();
        }

        public bool Equals(Gradient other)
        {
            if (other is null)
            {
                return false;
            }
            if (ReferenceEquals(this, other))
            {
                return true;
            }
            if (m_ColorKeys.Length != other.m_ColorKeys.Length || m_AlphaKeys.Length != other.m_AlphaKeys.Length)
            {
                return false;
            }
            for (int i = 0; i < m_ColorKeys.Length; i++)
            {
                if (!m_ColorKeys[i].Equals(other.m_ColorKeys[i]))
                {
                    return false;
                }
            }
            for (int i = 0; i < m_AlphaKeys.Length; i++)
            {
                if (!m_AlphaKeys[i].Equals(other.m_AlphaKeys[i]))
                {
                    return false;
                }
            }
            return true;
        }

        public override bool Equals(object o)
        {
            return o is Gradient g && Equals(g);
        }

        public override int GetHashCode()
        {
            return m_ColorKeys.Length * 31 + m_AlphaKeys.Length;
        }
    }
}
