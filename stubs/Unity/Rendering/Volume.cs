// Stand-in for UnityEngine.Rendering.Volume, VolumeProfile, VolumeComponent and VolumeParameter<T> (Unity's SRP core
// volume framework): nothing is post-processed; volumes, profiles and parameters hold their values and hand them back.
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine.Rendering
{
    public abstract class VolumeParameter
    {
        internal bool overrideState { get; set; }
    }

    public class VolumeParameter<T> : VolumeParameter
    {
        T m_Value;

        internal VolumeParameter()
        {
        }

        internal VolumeParameter(T value, bool overrideState = false)
        {
            m_Value = value;
            this.overrideState = overrideState;
        }

        internal virtual T value
        {
            get => m_Value;
            set => m_Value = value;
        }

        // Sets the value and marks it as overriding.
        public void Override(T x)
        {
            overrideState = true;
            value = x;
        }
    }

    public class VolumeComponent : ScriptableObject
    {
        // Every VolumeParameter field of the component (declared ones, base classes included).
        internal IEnumerable<VolumeParameter> Parameters()
        {
            for (System.Type t = GetType(); t != null && t != typeof(VolumeComponent); t = t.BaseType)
            {
                foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (typeof(VolumeParameter).IsAssignableFrom(field.FieldType) && field.GetValue(this) is VolumeParameter parameter)
                    {
                        yield return parameter;
                    }
                }
            }
        }
    }

    public sealed class VolumeProfile : ScriptableObject
    {
        internal List<VolumeComponent> components = new List<VolumeComponent>();

        // Adds a component of type T; overrides sets every parameter's override state. A profile holds one of each type.
        public T Add<T>(bool overrides = false) where T : VolumeComponent
        {
            foreach (VolumeComponent existing in components)
            {
                if (existing.GetType() == typeof(T))
                {
                    throw new System.InvalidOperationException("Component already exists in the volume");
                }
            }
            var component = (T)CreateInstance(typeof(T));
            component.name = typeof(T).Name;
            foreach (VolumeParameter parameter in component.Parameters())
            {
                parameter.overrideState = overrides;
            }
            components.Add(component);
            return component;
        }
    }

    public class Volume : MonoBehaviour
    {
        bool m_IsGlobal = true;
        float m_Priority;
        float m_Weight = 1f;
        VolumeProfile m_Profile;
        VolumeProfile m_SharedProfile;

        public bool isGlobal
        {
            get => m_IsGlobal;
            set => m_IsGlobal = value;
        }

        public float priority
        {
            get => m_Priority;
            set => m_Priority = value;
        }

        public float weight
        {
            get => m_Weight;
            set => m_Weight = value;
        }

        // This volume's own profile: made on first access as a copy of the shared profile (empty when there is none).
        public VolumeProfile profile
        {
            get
            {
                if (m_Profile == null)
                {
                    m_Profile = ScriptableObject.CreateInstance<VolumeProfile>();
                    if (m_SharedProfile != null)
                    {
                        m_Profile.name = m_SharedProfile.name + " (Instance)";
                        foreach (VolumeComponent component in m_SharedProfile.components)
                        {
                            if (component != null)
                            {
                                m_Profile.components.Add(Instantiate(component));
                            }
                        }
                    }
                }
                return m_Profile;
            }
            set => m_Profile = value;
        }
    }
}
