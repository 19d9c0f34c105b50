// Stand-in for UnityEngine.InputSystem.InputActionMap, InputActionAsset, InputActionReference, InputActionProperty and
// InputControlScheme (Input System package): named groups of actions, found by name or id, enabled together.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    [Serializable]
    public sealed class InputActionMap : IDisposable
    {
        [SerializeField] internal string m_Name;
        [SerializeField] internal string m_Id;
        [SerializeField] internal InputAction[] m_Actions;

        [NonSerialized] internal InputActionAsset m_Asset;

        internal InputActionMap()
        {
        }

        internal InputActionMap(string name)
        {
            m_Name = name;
        }

        public string name => m_Name;

        public InputActionAsset asset => m_Asset;

        internal Guid id
        {
            get
            {
                if (string.IsNullOrEmpty(m_Id) || !Guid.TryParse(m_Id, out Guid guid))
                {
                    guid = Guid.NewGuid();
                    m_Id = guid.ToString();
                }
                return guid;
            }
        }

        // The actions, each pointed back at this map (the back reference is not serialized).
        internal InputAction[] ActionArray
        {
            get
            {
                if (m_Actions == null)
                {
                    m_Actions = Array.Empty<InputAction>();
                }
                foreach (InputAction action in m_Actions)
                {
                    if (action != null && action.m_ActionMap == null)
                    {
                        action.m_ActionMap = this;
                    }
                }
                return m_Actions;
            }
        }

        internal InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            if (actionNameOrId == null)
            {
                throw new ArgumentNullException(nameof(actionNameOrId));
            }
            string wanted = actionNameOrId.Trim();
            if (wanted.StartsWith("{", StringComparison.Ordinal) && wanted.EndsWith("}", StringComparison.Ordinal))
            {
                wanted = wanted.Substring(1, wanted.Length - 2);
            }
            bool isId = Guid.TryParse(wanted, out Guid id);
            foreach (InputAction action in ActionArray)
            {
                if ((isId && action.id == id) || string.Equals(action.name, wanted, StringComparison.OrdinalIgnoreCase))
                {
                    return action;
                }
            }
            if (throwIfNotFound)
            {
                throw new ArgumentException("No action '" + actionNameOrId + "' in map '" + m_Name + "'", nameof(actionNameOrId));
            }
            return null;
        }

        internal void Enable()
        {
            foreach (InputAction action in ActionArray)
            {
                action.Enable();
            }
        }

        internal void Disable()
        {
            foreach (InputAction action in ActionArray)
            {
                action.Disable();
            }
        }

        public void Dispose()
        {
            Disable();
        }

        public override string ToString() => (m_Asset != null ? m_Asset.name + ":" : string.Empty) + m_Name;
    }

    public class InputActionAsset : ScriptableObject
    {
        [SerializeField] internal InputActionMap[] m_ActionMaps;
        [SerializeField] internal InputControlScheme[] m_ControlSchemes;

        public ReadOnlyArray<InputControlScheme> controlSchemes => new ReadOnlyArray<InputControlScheme>(m_ControlSchemes ?? Array.Empty<InputControlScheme>());

        public IEnumerable<InputBinding> bindings
        {
            get
            {
                foreach (InputActionMap map in MapArray)
                {
                    foreach (InputAction action in map.ActionArray)
                    {
                        foreach (InputBinding binding in action.BindingArray)
                        {
                            yield return binding;
                        }
                    }
                }
            }
        }

        internal InputActionMap[] MapArray
        {
            get
            {
                if (m_ActionMaps == null)
                {
                    m_ActionMaps = Array.Empty<InputActionMap>();
                }
                foreach (InputActionMap map in m_ActionMaps)
                {
                    if (map != null && (object)map.m_Asset == null)
                    {
                        map.m_Asset = this;
                    }
                }
                return m_ActionMaps;
            }
        }

        // "Map/Action", a plain action name (first match), or an action id.
        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            if (actionNameOrId == null)
            {
                throw new ArgumentNullException(nameof(actionNameOrId));
            }
            int slash = actionNameOrId.IndexOf('/');
            if (slash >= 0)
            {
                InputActionMap map = FindActionMap(actionNameOrId.Substring(0, slash));
                InputAction inMap = map != null ? map.FindAction(actionNameOrId.Substring(slash + 1)) : null;
                if (inMap != null)
                {
                    return inMap;
                }
            }
            else
            {
                foreach (InputActionMap map in MapArray)
                {
                    InputAction action = map.FindAction(actionNameOrId);
                    if (action != null)
                    {
                        return action;
                    }
                }
            }
            if (throwIfNotFound)
            {
                throw new ArgumentException("No action '" + actionNameOrId + "' in '" + name + "'", nameof(actionNameOrId));
            }
            return null;
        }

        internal InputActionMap FindActionMap(string nameOrId, bool throwIfNotFound = false)
        {
            if (nameOrId == null)
            {
                throw new ArgumentNullException(nameof(nameOrId));
            }
            bool isId = Guid.TryParse(nameOrId.Trim('{', '}'), out Guid id);
            foreach (InputActionMap map in MapArray)
            {
                if ((isId && map.id == id) || string.Equals(map.name, nameOrId, StringComparison.OrdinalIgnoreCase))
                {
                    return map;
                }
            }
            if (throwIfNotFound)
            {
                throw new ArgumentException("No action map '" + nameOrId + "' in '" + name + "'", nameof(nameOrId));
            }
            return null;
        }

        internal void Enable()
        {
            foreach (InputActionMap map in MapArray)
            {
                map.Enable();
            }
        }
    }

    public class InputActionReference : ScriptableObject
    {
        [SerializeField] internal InputActionAsset m_Asset;
        [SerializeField] internal string m_ActionId;

        [NonSerialized] InputAction m_Action;

        internal InputAction action
        {
            get
            {
                if (m_Action == null && m_Asset != null && !string.IsNullOrEmpty(m_ActionId))
                {
                    m_Action = m_Asset.FindAction(m_ActionId);
                }
                return m_Action;
            }
        }
    }

    [Serializable]
    public struct InputActionProperty : IEquatable<InputActionProperty>
    {
        [SerializeField] bool m_UseReference;
        [SerializeField] InputAction m_Action;
        [SerializeField] InputActionReference m_Reference;

        public InputActionProperty(InputAction action)
        {
            m_UseReference = false;
            m_Action = action;
            m_Reference = null;
        }

        public InputActionProperty(InputActionReference reference)
        {
            m_UseReference = true;
            m_Action = null;
            m_Reference = reference;
        }

        public InputAction action => m_UseReference ? (m_Reference != null ? m_Reference.action : null) : m_Action;

        public InputActionReference reference => m_UseReference ? m_Reference : null;

        public bool Equals(InputActionProperty other)
        {
            return m_UseReference == other.m_UseReference && ReferenceEquals(m_Action, other.m_Action) && m_Reference == other.m_Reference;
        }

        public override bool Equals(object obj) => obj is InputActionProperty other && Equals(other);

        public override int GetHashCode() => m_UseReference ? (m_Reference != null ? m_Reference.GetHashCode() : 0) : (m_Action != null ? m_Action.GetHashCode() : 0);

        public static bool operator ==(InputActionProperty left, InputActionProperty right) => left.Equals(right);

        public static bool operator !=(InputActionProperty left, InputActionProperty right) => !left.Equals(right);
    }

    [Serializable]
    public struct InputControlScheme : IEquatable<InputControlScheme>
    {
        [SerializeField] string m_Name;
        [SerializeField] string m_BindingGroup;
        [SerializeField] DeviceRequirement[] m_DeviceRequirements;

        public string bindingGroup
        {
            get => m_BindingGroup;
            set => m_BindingGroup = value;
        }

        public ReadOnlyArray<DeviceRequirement> deviceRequirements => new ReadOnlyArray<DeviceRequirement>(m_DeviceRequirements ?? Array.Empty<DeviceRequirement>());

        public bool Equals(InputControlScheme other)
        {
            return string.Equals(m_Name, other.m_Name, StringComparison.OrdinalIgnoreCase)
                && string.Equals(m_BindingGroup, other.m_BindingGroup, StringComparison.OrdinalIgnoreCase);
        }

        public override bool Equals(object obj) => obj is InputControlScheme other && Equals(other);

        public override int GetHashCode() => (m_Name ?? string.Empty).ToLowerInvariant().GetHashCode();

        public override string ToString() => m_Name;

        [Serializable]
        public struct DeviceRequirement : IEquatable<DeviceRequirement>
        {
            [SerializeField] string m_ControlPath;
            [SerializeField] bool m_Optional;

            public string controlPath
            {
                get => m_ControlPath;
                set => m_ControlPath = value;
            }

            public bool Equals(DeviceRequirement other)
            {
                return string.Equals(m_ControlPath, other.m_ControlPath, StringComparison.OrdinalIgnoreCase) && m_Optional == other.m_Optional;
            }

            public override bool Equals(object obj) => obj is DeviceRequirement other && Equals(other);

            public override int GetHashCode() => (m_ControlPath ?? string.Empty).ToLowerInvariant().GetHashCode();

            public override string ToString() => m_ControlPath + (m_Optional ? " (Optional)" : string.Empty);
        }
    }
}
