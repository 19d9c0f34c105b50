// Stand-in for UnityEngine.Object (Unity engine core): names, Unity's null, Destroy, Instantiate and the Find* queries.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61
    }

    public enum FindObjectsInactive
    {
        Exclude = 0,
        Include = 1
    }

    public enum FindObjectsSortMode
    {
        None = 0,
    }

    public partial class Object
    {
        static int s_NextInstanceId = 1;

        readonly int m_InstanceId;
        internal bool m_Destroyed;
        string m_Name = string.Empty;

        internal Object()
        {
            m_InstanceId = s_NextInstanceId++;
        }

        public string name
        {
            get => this is Component c && c.m_GameObject != null ? c.m_GameObject.name : m_Name;
            set
            {
                if (this is Component c && c.m_GameObject != null)
                {
                    c.m_GameObject.name = value;
                }
                else
                {
                    m_Name = value ?? string.Empty;
                }
            }
        }

        public HideFlags hideFlags { get; set; }

        internal int GetInstanceID() => m_InstanceId;

        public override string ToString() => m_Name + " (" + GetType().FullName + ")";

        public override int GetHashCode() => m_InstanceId;

        public override bool Equals(object other) => other is Object o && this == o;

        static bool IsNullOrDestroyed(Object o) => o is null || o.m_Destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = IsNullOrDestroyed(a);
            bool bNull = IsNullOrDestroyed(b);
            if (aNull || bNull)
            {
                return aNull && bNull;
            }
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => !IsNullOrDestroyed(o);

        public static void Destroy(Object obj) => EngineLoop.Destroy(obj, 0f);

        public static void Destroy(Object obj, float t) => EngineLoop.Destroy(obj, t);

        public static void DestroyImmediate(Object obj) => EngineLoop.DestroyNow(obj);

        public static T Instantiate<T>(T original) where T : Object => (T)EngineLoop.Clone(original, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)EngineLoop.Clone(original, parent);

        public static T FindAnyObjectByType<T>() where T : Object => FindAnyObjectByType<T>(FindObjectsInactive.Exclude);

        public static T FindAnyObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object
        {
            foreach (T found in EngineLoop.FindObjects<T>(findObjectsInactive == FindObjectsInactive.Include))
            {
                return found;
            }
            return null;
        }

        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive) where T : Object =>
            EngineLoop.FindObjects<T>(findObjectsInactive == FindObjectsInactive.Include).ToArray();

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object =>
            EngineLoop.FindObjects<T>(false).ToArray();

        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object =>
            EngineLoop.FindObjects<T>(findObjectsInactive == FindObjectsInactive.Include).ToArray();
    }
}
