// Stand-in for UnityEngine.InputSystem.InputBinding (Input System package): one binding of an action (a control path,
// or a composite and its parts), with a runtime override path that is not serialized.
using System;

namespace UnityEngine.InputSystem
{
    [Serializable]
    public struct InputBinding : IEquatable<InputBinding>
    {
        [Flags]
        internal enum Flags
        {
            None = 0,
            Composite = 1 << 2,
            PartOfComposite = 1 << 3,
        }

        [SerializeField] string m_Name;
        [SerializeField] internal string m_Id;
        [SerializeField] string m_Path;
        [SerializeField] string m_Interactions;
        [SerializeField] string m_Processors;
        [SerializeField] string m_Groups;
        [SerializeField] string m_Action;
        [SerializeField] internal Flags m_Flags;

        [NonSerialized] string m_OverridePath;
        [NonSerialized] string m_OverrideInteractions;
        [NonSerialized] string m_OverrideProcessors;

        internal InputBinding(string path, string action = null, string groups = null, string processors = null, string interactions = null, string name = null)
        {
            m_Name = name;
            m_Id = null;
            m_Path = path;
            m_Interactions = interactions;
            m_Processors = processors;
            m_Groups = groups;
            m_Action = action;
            m_Flags = Flags.None;
            m_OverridePath = null;
            m_OverrideInteractions = null;
            m_OverrideProcessors = null;
        }

        public string name
        {
            get => m_Name;
            set => m_Name = value;
        }

        public Guid id
        {
            get => !string.IsNullOrEmpty(m_Id) && Guid.TryParse(m_Id, out Guid guid) ? guid : default(Guid);
            set => m_Id = value.ToString();
        }

        public string path
        {
            get => m_Path;
            set => m_Path = value;
        }

        public string overridePath
        {
            get => m_OverridePath;
            set => m_OverridePath = value;
        }

        public string effectivePath => m_OverridePath ?? m_Path;

        internal string overrideInteractions
        {
            get => m_OverrideInteractions;
            set => m_OverrideInteractions = value;
        }

        internal string effectiveInteractions => m_OverrideInteractions ?? m_Interactions;

        internal string overrideProcessors
        {
            get => m_OverrideProcessors;
            set => m_OverrideProcessors = value;
        }

        internal string effectiveProcessors => m_OverrideProcessors ?? m_Processors;

        public string groups
        {
            get => m_Groups;
            set => m_Groups = value;
        }

        internal string action
        {
            get => m_Action;
            set => m_Action = value;
        }

        public bool isComposite
        {
            get => (m_Flags & Flags.Composite) != 0;
            set => m_Flags = value ? m_Flags | Flags.Composite : m_Flags & ~Flags.Composite;
        }

        public bool isPartOfComposite
        {
            get => (m_Flags & Flags.PartOfComposite) != 0;
            set => m_Flags = value ? m_Flags | Flags.PartOfComposite : m_Flags & ~Flags.PartOfComposite;
        }

        public bool hasOverrides => m_OverridePath != null || m_OverrideInteractions != null || m_OverrideProcessors != null;

        // The composite's type name without its parameters ("2DVector(mode=2)" is "2DVector").
        internal string compositeName
        {
            get
            {
                string text = effectivePath ?? string.Empty;
                int paren = text.IndexOf('(');
                return (paren >= 0 ? text.Substring(0, paren) : text).Trim();
            }
        }

        internal void RemoveOverrides()
        {
            m_OverridePath = null;
            m_OverrideInteractions = null;
            m_OverrideProcessors = null;
        }

        public bool Equals(InputBinding other)
        {
            return string.Equals(effectivePath, other.effectivePath, StringComparison.OrdinalIgnoreCase)
                && string.Equals(effectiveInteractions, other.effectiveInteractions, StringComparison.OrdinalIgnoreCase)
                && string.Equals(effectiveProcessors, other.effectiveProcessors, StringComparison.OrdinalIgnoreCase)
                && string.Equals(m_Groups, other.m_Groups, StringComparison.OrdinalIgnoreCase)
                && string.Equals(m_Action, other.m_Action, StringComparison.OrdinalIgnoreCase);
        }

        public override bool Equals(object obj) => obj is InputBinding other && Equals(other);

        public override int GetHashCode() => (effectivePath ?? string.Empty).ToLowerInvariant().GetHashCode();

        public override string ToString()
        {
            string text = (m_Action != null ? m_Action + ":" : string.Empty) + (effectivePath ?? string.Empty);
            return string.IsNullOrEmpty(m_Groups) ? text : text + "[" + m_Groups + "]";
        }
    }
}
