// Stand-in for UnityEngine.Audio.AudioMixer and AudioMixerGroup (Unity engine audio): exposed parameters held by name; mixes nothing.
using System.Collections.Generic;

namespace UnityEngine.Audio
{
    public partial class AudioMixer : Object
    {
        // Exposed parameter name -> value authored in the mixer asset.
        readonly Dictionary<string, float> m_Authored = new Dictionary<string, float>();
        // Exposed parameter name -> value set from script (SetFloat), until ClearFloat.
        readonly Dictionary<string, float> m_Set = new Dictionary<string, float>();
        readonly List<AudioMixerGroup> m_Groups = new List<AudioMixerGroup>();

        internal AudioMixer()
        {
        }

        internal AudioMixer(string name)
        {
            this.name = name;
        }

        // Scenes and tests declare the parameters the asset exposes, with their authored values.
        internal void ExposeParameter(string parameterName, float authoredValue)
        {
            m_Authored[parameterName] = authoredValue;
        }

        internal AudioMixerGroup AddGroup(string groupName)
        {
            AudioMixerGroup group = new AudioMixerGroup(this, groupName);
            m_Groups.Add(group);
            return group;
        }

        internal IReadOnlyList<AudioMixerGroup> Groups => m_Groups;

        internal IReadOnlyDictionary<string, float> SetValues => m_Set;

        internal bool IsExposed(string parameterName) => parameterName != null && m_Authored.ContainsKey(parameterName);

        // False (and nothing stored) when the name is not an exposed parameter.
        public bool SetFloat(string name, float value)
        {
            if (!IsExposed(name))
            {
                return false;
            }
            m_Set[name] = value;
            return true;
        }

        // The value set from script, or the authored one after ClearFloat; false when not exposed.
        public bool GetFloat(string name, out float value)
        {
            if (!IsExposed(name))
            {
                value = 0f;
                return false;
            }
            if (!m_Set.TryGetValue(name, out value))
            {
                value = m_Authored[name];
            }
            return true;
        }

        // Returns the parameter to its authored value.
        public bool ClearFloat(string name)
        {
            if (!IsExposed(name))
            {
                return false;
            }
            m_Set.Remove(name);
            return true;
        }
    }

    public partial class AudioMixerGroup : Object
    {
        AudioMixer m_Mixer;

        internal AudioMixerGroup()
        {
        }

        internal AudioMixerGroup(AudioMixer mixer, string groupName)
        {
            m_Mixer = mixer;
            name = groupName;
        }

        internal AudioMixer Mixer
        {
            get => m_Mixer;
            set => m_Mixer = value;
        }
    }
}
