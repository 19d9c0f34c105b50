// Stand-in for UnityEngine.AnimationCurve and UnityEngine.Keyframe (Unity engine animation curves): real Hermite evaluation, clamped at the ends.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    [Serializable]
    public struct Keyframe
    {
        [SerializeField] private float m_Time;
        [SerializeField] private float m_Value;
        [SerializeField] private float m_InTangent;
        [SerializeField] private float m_OutTangent;

        public Keyframe(float time, float value)
        {
            m_Time = time;
            m_Value = value;
            m_InTangent = 0f;
            m_OutTangent = 0f;
        }

        internal Keyframe(float time, float value, float inTangent, float outTangent)
        {
            m_Time = time;
            m_Value = value;
            m_InTangent = inTangent;
            m_OutTangent = outTangent;
        }

        internal float time
        {
            get => m_Time;
            set => m_Time = value;
        }

        internal float value
        {
            get => m_Value;
            set => m_Value = value;
        }

        internal float inTangent
        {
            get => m_InTangent;
            set => m_InTangent = value;
        }

        internal float outTangent
        {
            get => m_OutTangent;
            set => m_OutTangent = value;
        }
    }

    [Serializable]
    public class AnimationCurve : IEquatable<AnimationCurve>
    {
        [SerializeField] private List<Keyframe> m_Curve = new List<Keyframe>();

        internal AnimationCurve()
        {
        }

        public AnimationCurve(params Keyframe[] keys)
        {
            this.keys = keys;
        }

        internal Keyframe[] keys
        {
            get => m_Curve.ToArray();
            set
            {
                m_Curve = value == null ? new List<Keyframe>() : new List<Keyframe>(value);
                SortKeys();
            }
        }

        public int length => m_Curve.Count;

        public float Evaluate(float time)
        {
            int count = m_Curve.Count;
            if (count == 0)
            {
                return 0f;
            }
            if (count == 1 || time <= m_Curve[0].time)
            {
                return m_Curve[0].value;
            }
            Keyframe last = m_Curve[count - 1];
            if (time >= last.time)
            {
                return last.value;
            }
            int i = 0;
            while (i < count - 2 && time >= m_Curve[i + 1].time)
            {
                i++;
            }
            Keyframe k0 = m_Curve[i];
            Keyframe k1 = m_Curve[i + 1];
            float dt = k1.time - k0.time;
            if (dt <= 0f)
            {
                return k1.value;
            }
            if (float.IsInfinity(k0.outTangent) || float.IsInfinity(k1.inTangent))
            {
                return k0.value;
            }
            float s = (time - k0.time) / dt;
            float s2 = s * s;
            float s3 = s2 * s;
            float h00 = 2f * s3 - 3f * s2 + 1f;
            float h10 = s3 - 2f * s2 + s;
            float h01 = -2f * s3 + 3f * s2;
            float h11 = s3 - s2;
            return h00 * k0.value + h10 * dt * k0.outTangent + h01 * k1.value + h11 * dt * k1.inTangent;
        }

        public static AnimationCurve Constant(float timeStart, float timeEnd, float value)
        {
            return Linear(timeStart, value, timeEnd, value);
        }

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            if (timeStart == timeEnd)
            {
                return new AnimationCurve(new Keyframe(timeStart, valueStart));
            }
            float tangent = (valueEnd - valueStart) / (timeEnd - timeStart);
            return new AnimationCurve(
                new Keyframe(timeStart, valueStart, 0f, tangent),
                new Keyframe(timeEnd, valueEnd, tangent, 0f));
        }

        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            if (timeStart == timeEnd)
            {
                return new AnimationCurve(new Keyframe(timeStart, valueStart));
            }
            return new AnimationCurve(
                new Keyframe(timeStart, valueStart, 0f, 0f),
                new Keyframe(timeEnd, valueEnd, 0f, 0f));
        }

        private void SortKeys()
        {
            m_Curve = m_Curve.OrderBy(k => k.time).ToList();
        }

        public bool Equals(AnimationCurve other)
        {
            if (other is null)
            {
                return false;
            }
            if (ReferenceEquals(this, other))
            {
                return true;
            }
            if (other.m_Curve.Count != m_Curve.Count)
            {
                return false;
            }
            for (int i = 0; i < m_Curve.Count; i++)
            {
                if (!m_Curve[i].Equals(other.m_Curve[i]))
                {
                    return false;
                }
            }
            return true;
        }

        public override bool Equals(object o)
        {
            return o is AnimationCurve c && Equals(c);
        }

        public override int GetHashCode()
        {
            int h = 17;
            foreach (Keyframe k in m_Curve)
            {
                h = h * 31 + k.GetHashCode();
            }
            return h;
        }
    }
}
