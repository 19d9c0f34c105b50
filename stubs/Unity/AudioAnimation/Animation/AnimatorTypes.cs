// Stand-in for UnityEngine's Animator value types (Unity engine animation): state and clip info, controller parameters and their enums.
namespace UnityEngine
{
    public enum AnimatorControllerParameterType
    {
        Float = 1,
        Int = 3,
        Bool = 4,
        Trigger = 9
    }

    public enum AnimatorCullingMode
    {
        AlwaysAnimate = 0
    }

    public partial class AnimatorControllerParameter
    {
        string m_Name = string.Empty;

        public string name
        {
            get => m_Name;
            set => m_Name = value ?? string.Empty;
        }

        public int nameHash => Animator.StringToHash(m_Name);

        public AnimatorControllerParameterType type { get; set; }

        // Values an animator starts with (Float, Int, Bool / Trigger).
        internal float DefaultFloat { get; set; }

        internal int DefaultInt { get; set; }

        internal bool DefaultBool { get; set; }

        internal AnimatorControllerParameter Copy() => new AnimatorControllerParameter
        {
            name = m_Name,
            type = type,
            DefaultFloat = DefaultFloat,
            DefaultInt = DefaultInt,
            DefaultBool = DefaultBool
        };
    }

    public struct AnimatorStateInfo
    {
        int m_FullPathHash;
        int m_ShortNameHash;
        float m_NormalizedTime;
        float m_Length;
        float m_Speed;
        bool m_Loop;
        string m_Name;

        internal AnimatorStateInfo(string stateName, int fullPathHash, int shortNameHash, float normalizedTime, float length,
            float speed, bool loop)
        {
            m_Name = stateName;
            m_FullPathHash = fullPathHash;
            m_ShortNameHash = shortNameHash;
            m_NormalizedTime = normalizedTime;
            m_Length = length;
            m_Speed = speed;
            m_Loop = loop;
        }

        public int fullPathHash => m_FullPathHash;

        public int shortNameHash => m_ShortNameHash;

        // Time in the state over its length: the integer part counts finished loops.
        public float normalizedTime => m_NormalizedTime;

        public bool loop => m_Loop;

        internal float Length => m_Length;

        internal float Speed => m_Speed;

        internal string Name => m_Name;
    }

    public struct AnimatorClipInfo
    {
        AnimationClip m_Clip;
        float m_Weight;

        internal AnimatorClipInfo(AnimationClip clip, float weight)
        {
            m_Clip = clip;
            m_Weight = weight;
        }

        public AnimationClip clip => m_Clip;

        internal float Weight => m_Weight;
    }
}
