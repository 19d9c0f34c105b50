// Stand-in for UnityEngine.Avatar (Unity engine animation): says whether it is humanoid and names its bones.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed partial class Avatar : Object
    {
        readonly Dictionary<HumanBodyBones, string> m_BoneNames = new Dictionary<HumanBodyBones, string>();

        internal Avatar()
        {
        }

        internal Avatar(string name, bool isHuman = true)
        {
            this.name = name;
            IsHuman = isHuman;
        }

        internal bool IsHuman { get; set; } = true;

        // The transform name a bone maps to; unmapped bones are looked up by the bone's own name.
        internal void MapBone(HumanBodyBones bone, string transformName)
        {
            m_BoneNames[bone] = transformName;
        }

        internal string BoneName(HumanBodyBones bone) =>
            m_BoneNames.TryGetValue(bone, out string n) ? n : bone.ToString();
    }

    public enum HumanBodyBones
    {
        Spine = 7,
        Chest = 8,
        Head = 10,
        UpperChest = 54
    }
}
