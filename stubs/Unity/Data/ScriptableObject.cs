// Stand-in for UnityEngine.ScriptableObject (Unity engine data assets): a plain Object made by CreateInstance, which
// calls the instance's Awake and OnEnable (if it has them) as Unity does; assets can be filled from JSON.
using System;
using System.Reflection;

namespace UnityEngine
{
    public partial class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            return (T)CreateInstance(typeof(T));
        }

        // CreateInstance by a runtime type (Unity's CreateInstance(Type)); used by the stand-in itself.
        internal static ScriptableObject CreateInstance(Type type)
        {
            ScriptableObject instance = Construct(type);
            if ((object)instance != null)
            {
                instance.RunStartMessages();
            }
            return instance;
        }

        // An asset made from its JSON form: fields filled first (OnAfterDeserialize runs), then Awake and OnEnable.
        internal static ScriptableObject CreateFromJson(Type type, string json, string name)
        {
            ScriptableObject instance = Construct(type);
            if ((object)instance == null)
            {
                return null;
            }
            if (name != null)
            {
                instance.name = name;
            }
            JsonUtility.FromJsonOverwrite(json, instance);
            instance.RunStartMessages();
            return instance;
        }

        static ScriptableObject Construct(Type type)
        {
            if (type == null)
            {
                throw new ArgumentNullException(nameof(type));
            }
            if (!typeof(ScriptableObject).IsAssignableFrom(type) || type.IsAbstract || type.ContainsGenericParameters)
            {
                Debug.LogError("Instance of " + type.Name + " couldn't be created: it is not a concrete ScriptableObject type.");
                return null;
            }
            var instance = (ScriptableObject)Activator.CreateInstance(type, true);
            instance.name = "";
            return instance;
        }

        void RunStartMessages()
        {
            Invoke("Awake");
            Invoke("OnEnable");
        }

        void Invoke(string message)
        {
            for (Type t = GetType(); t != null && t != typeof(ScriptableObject); t = t.BaseType)
            {
                MethodInfo method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
                if (method != null)
                {
                    try
                    {
                        method.Invoke(this, null);
                    }
                    catch (TargetInvocationException e)
                    {
                        // Unity logs an exception thrown by a message and carries on.
                        Debug.LogError(e.InnerException != null ? e.InnerException.ToString() : e.ToString());
                    }
                    return;
                }
            }
        }
    }
}
