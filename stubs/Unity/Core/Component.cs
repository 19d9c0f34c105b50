// Stand-in for UnityEngine.Component (Unity engine core): the object a component sits on and the component queries.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Component : Object
    {
        internal GameObject m_GameObject;

        /// <summary>OnEnable (or OnComponentEnabled) delivered and not yet undone by OnDisable.</summary>
        internal bool m_Live;

        public GameObject gameObject => m_GameObject;

        public Transform transform => m_GameObject?.m_Transform;

        public string tag
        {
            get => m_GameObject.tag;
            set => m_GameObject.tag = value;
        }

        internal bool CompareTag(string tag) => m_GameObject.CompareTag(tag);

        public T GetComponent<T>() => m_GameObject.GetComponent<T>();

        public bool TryGetComponent<T>(out T component) => m_GameObject.TryGetComponent(out component);

        public T[] GetComponents<T>() => m_GameObject.GetComponents<T>();

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            EngineLoop.CollectChildren(transform, typeof(T), includeInactive, list, true);
            return list.Count > 0 ? list[0] : default;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            EngineLoop.CollectChildren(transform, typeof(T), includeInactive, list, false);
            return list.ToArray();
        }

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            EngineLoop.CollectChildren(transform, typeof(T), includeInactive, results, false);
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy)
                {
                    continue;
                }
                object found = t.gameObject.GetComponent(typeof(T));
                if (found != null)
                {
                    return (T)found;
                }
            }
            return default;
        }

        public T[] GetComponentsInParent<T>(bool includeInactive)
        {
            var list = new List<T>();
            for (Transform t = transform; t != null; t = t.parent)
            {
                if (includeInactive || t.gameObject.activeInHierarchy)
                {
                    t.gameObject.CollectSelf(typeof(T), list);
                }
            }
            return list.ToArray();
        }

        public void SendMessage(string methodName, object value, SendMessageOptions options) =>
            EngineLoop.SendMessage(m_GameObject, methodName, value, options == SendMessageOptions.RequireReceiver);

        public void SendMessage(string methodName, SendMessageOptions options) =>
            EngineLoop.SendMessage(m_GameObject, methodName, null, options == SendMessageOptions.RequireReceiver);

        /// <summary>Right after AddComponent has set gameObject (the object may be inactive).</summary>
        internal virtual void OnComponentAdded()
        {
        }

        /// <summary>When the component becomes active and enabled.</summary>
        internal virtual void OnComponentEnabled()
        {
        }

        /// <summary>When the component stops being active and enabled.</summary>
        internal virtual void OnComponentDisabled()
        {
        }

        /// <summary>Once a frame after Update and coroutines, before LateUpdate, while active and enabled.</summary>
        internal virtual void OnComponentUpdate()
        {
        }

        /// <summary>When the component is destroyed.</summary>
        internal virtual void OnComponentDestroyed()
        {
        }

        /// <summary>Whether the component counts as enabled (Behaviours override).</summary>
        internal virtual bool IsEnabledForEngine => true;
    }
}
