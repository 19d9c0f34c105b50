// Stand-in for UnityEngine.RuntimeAnimatorController (Unity engine animation): the parameters and states (with clips) an Animator plays; built in code.
using System.Collections.Generic;

namespace UnityEngine
{
    // One state of the controller's single state machine (layer 0).
    internal sealed class AnimatorControllerState
    {
        internal string Name;
        internal int ShortNameHash;
        internal int FullPathHash;
        internal AnimationClip Clip;
        internal float Speed = 1f;
    }

    public partial class RuntimeAnimatorController : Object
    {
        const string k_DefaultLayerName = "Base Layer";

        readonly List<AnimatorControllerParameter> m_Parameters = new List<AnimatorControllerParameter>();
        readonly List<AnimatorControllerState> m_States = new List<AnimatorControllerState>();
        AnimatorControllerState m_DefaultState;

        internal RuntimeAnimatorController()
        {
        }

        internal RuntimeAnimatorController(string name)
        {
            this.name = name;
        }

        // ---- Internal building API for scenes and tests ----

        // Name of layer 0; full path hashes are made from "<LayerName>.<state>".
        internal string LayerName { get; set; } = k_DefaultLayerName;

        internal int LayerCount { get; set; } = 1;

        // Whether layer 0 has its IK pass on (OnAnimatorIK is sent for humanoid avatars).
        internal bool IKPass { get; set; } = true;

        // defaultValue: the float, the int (rounded) or the bool (non-zero) the parameter starts at.
        internal AnimatorControllerParameter AddParameter(string parameterName, AnimatorControllerParameterType type,
            float defaultValue = 0f)
        {
            AnimatorControllerParameter p = new AnimatorControllerParameter
            {
                name = parameterName,
                type = type,
                DefaultFloat = type == AnimatorControllerParameterType.Float ? defaultValue : 0f,
                DefaultInt = type == AnimatorControllerParameterType.Int ? (int)System.Math.Round(defaultValue) : 0,
                DefaultBool = type == AnimatorControllerParameterType.Bool && defaultValue != 0f
            };
            m_Parameters.Add(p);
            return p;
        }

        // The first state added is the default state unless SetDefaultState says otherwise.
        internal void AddState(string stateName, AnimationClip clip, float speed = 1f)
        {
            AnimatorControllerState s = new AnimatorControllerState
            {
                Name = stateName,
                ShortNameHash = Animator.StringToHash(stateName),
                FullPathHash = Animator.StringToHash(LayerName + "." + stateName),
                Clip = clip,
                Speed = speed
            };
            m_States.Add(s);
            if (m_DefaultState == null)
            {
                m_DefaultState = s;
            }
        }

        internal void SetDefaultState(string stateName)
        {
            AnimatorControllerState s = FindState(stateName);
            if (s != null)
            {
                m_DefaultState = s;
            }
        }

        // ---- What an Animator reads ----

        // The controller that holds parameters and states (an override controller answers with its base's).
        internal virtual RuntimeAnimatorController Definition => this;

        // The clip a state's clip plays as (an override controller substitutes its overrides).
        internal virtual AnimationClip ResolveClip(AnimationClip clip) => clip;

        internal IReadOnlyList<AnimatorControllerParameter> ParameterList => m_Parameters;

        internal IReadOnlyList<AnimatorControllerState> StateList => m_States;

        internal AnimatorControllerState DefaultState => m_DefaultState;

        // Every distinct clip the states play, after overrides.
        internal AnimationClip[] Clips
        {
            get
            {
                List<AnimationClip> clips = new List<AnimationClip>();
                RuntimeAnimatorController def = Definition;
                if (def == null)
                {
                    return clips.ToArray();
                }
                foreach (AnimatorControllerState s in def.m_States)
                {
                    AnimationClip c = ResolveClip(s.Clip);
                    if (c != null && !clips.Contains(c))
                    {
                        clips.Add(c);
                    }
                }
                return clips.ToArray();
            }
        }

        internal AnimatorControllerState FindState(string stateName)
        {
            if (string.IsNullOrEmpty(stateName))
            {
                return null;
            }
            string prefix = LayerName + ".";
            foreach (AnimatorControllerState s in m_States)
            {
                if (s.Name == stateName || prefix + s.Name == stateName)
                {
                    return s;
                }
            }
            return null;
        }

        internal AnimatorControllerState FindState(int hash)
        {
            foreach (AnimatorControllerState s in m_States)
            {
                if (s.ShortNameHash == hash || s.FullPathHash == hash)
                {
                    return s;
                }
            }
            return null;
        }
    }
}
