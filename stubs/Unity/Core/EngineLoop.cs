// Stand-in for the Unity player loop (Unity engine core): the live objects, the lifecycle messages (Awake, OnEnable,
// Start, FixedUpdate, Update, LateUpdate, OnDisable, OnDestroy), coroutines, Destroy at the end of the frame,
// Instantiate's copy of a hierarchy, SendMessage and scene reloads. The host (stubs/Player, tests) drives it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    internal static class EngineLoop
    {
        internal const float k_FrameSeconds = 1f / 60f;
        const BindingFlags k_AnyInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        internal static readonly List<GameObject> Objects = new List<GameObject>();
        static readonly List<MonoBehaviour> s_PendingStart = new List<MonoBehaviour>();
        static readonly List<Coroutine> s_Coroutines = new List<Coroutine>();
        static readonly List<Object> s_PendingDestroy = new List<Object>();
        static readonly List<(Object obj, double at)> s_TimedDestroy = new List<(Object, double)>();
        static readonly Dictionary<(Type, string), MethodInfo> s_Methods = new Dictionary<(Type, string), MethodInfo>();
        static readonly Dictionary<Type, int> s_Order = new Dictionary<Type, int>();
        static string s_PendingScene;
        static bool s_Loading;

        internal static bool s_QuitRequested;

        /// <summary>Wall-clock nanoseconds the last completed frame's work took (the profiler's "Main Thread").</summary>
        internal static long s_LastFrameNanoseconds;

        /// <summary>Start of each frame, after Time advanced (the Input System applies queued events here).</summary>
        internal static event Action BeforeFrame;

        /// <summary>After each FixedUpdate pass, with the fixed step (physics integrates and fires triggers).</summary>
        internal static event Action<float> PhysicsStep;

        /// <summary>Clear all static engine state for a fresh world.</summary>
        internal static event Action Reset;

        /// <summary>Builds a scene by name; set by the host. SceneManager.LoadScene goes through it.</summary>
        internal static Action<string> SceneBuilder;

        internal static string SceneName { get; set; } = string.Empty;

        internal static int FrameCount => Time.s_FrameCount;

        // ---------------------------------------------------------------- world

        internal static void ResetWorld()
        {
            foreach (GameObject go in Objects.ToArray())
            {
                go.m_Destroyed = true;
                foreach (Component c in go.m_Components)
                {
                    c.m_Destroyed = true;
                }
            }
            Objects.Clear();
            s_PendingStart.Clear();
            s_Coroutines.Clear();
            s_PendingDestroy.Clear();
            s_TimedDestroy.Clear();
            s_PendingScene = null;
            s_QuitRequested = false;
            SceneName = string.Empty;
            Time.ResetClock();
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            Application.ResetPaths();
            Reset?.Invoke();
        }

        internal static void Register(GameObject go) => Objects.Add(go);

        internal static void RequestSceneLoad(string name) => s_PendingScene = name;

        /// <summary>While a scene is built, objects get their fields first; Awake and OnEnable wait for EndSceneLoad.</summary>
        internal static void BeginSceneLoad() => s_Loading = true;

        /// <summary>Awake and OnEnable for every active object built since BeginSceneLoad, in creation order.</summary>
        internal static void EndSceneLoad()
        {
            s_Loading = false;
            foreach (GameObject go in Objects.ToArray())
            {
                if (!go.m_Destroyed && go.activeInHierarchy)
                {
                    foreach (Component c in go.m_Components.ToArray())
                    {
                        Activate(c);
                    }
                }
            }
        }

        internal static void LoadSceneNow(string name)
        {
            foreach (GameObject go in Objects.ToArray())
            {
                if (go.m_Transform.m_Parent == null && !go.m_DontDestroyOnLoad && !go.m_Destroyed)
                {
                    DestroyNow(go);
                }
            }
            SceneName = name;
            BeginSceneLoad();
            try
            {
                SceneBuilder?.Invoke(name);
            }
            finally
            {
                EndSceneLoad();
            }
        }

        internal static List<T> FindComponents<T>(bool includeInactive)
        {
            var list = new List<T>();
            foreach (GameObject go in Objects)
            {
                if (go.m_Destroyed || (!includeInactive && !go.activeInHierarchy))
                {
                    continue;
                }
                go.CollectSelf(typeof(T), list);
            }
            return list;
        }

        internal static List<T> FindObjects<T>(bool includeInactive) where T : Object
        {
            if (typeof(T) == typeof(GameObject))
            {
                var gos = new List<T>();
                foreach (GameObject go in Objects)
                {
                    if (!go.m_Destroyed && (includeInactive || go.activeInHierarchy))
                    {
                        gos.Add((T)(Object)go);
                    }
                }
                return gos;
            }
            return FindComponents<T>(includeInactive);
        }

        internal static void CollectChildren<T>(Transform t, Type type, bool includeInactive, List<T> into, bool firstOnly)
        {
            if (t == null || (!includeInactive && !t.gameObject.activeInHierarchy))
            {
                return;
            }
            t.gameObject.CollectSelf(type, into);
            foreach (Transform child in t.m_Children)
            {
                if (firstOnly && into.Count > 0)
                {
                    return;
                }
                CollectChildren(child, type, includeInactive, into, firstOnly);
            }
        }

        // ---------------------------------------------------------------- messages

        static MethodInfo FindMethod(Type type, string name)
        {
            if (s_Methods.TryGetValue((type, name), out MethodInfo found))
            {
                return found;
            }
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                foreach (MethodInfo m in t.GetMethods(k_AnyInstance | BindingFlags.DeclaredOnly))
                {
                    if (m.Name == name && m.GetParameters().Length <= 1)
                    {
                        found = m;
                        break;
                    }
                }
                if (found != null)
                {
                    break;
                }
            }
            s_Methods[(type, name)] = found;
            return found;
        }

        static bool HasMethod(Component c, string name) => FindMethod(c.GetType(), name) != null;

        internal static object Call(Component target, string name, object arg = null)
        {
            MethodInfo method = FindMethod(target.GetType(), name);
            if (method == null)
            {
                return null;
            }
            try
            {
                object[] args = method.GetParameters().Length == 1 ? new[] { arg } : null;
                return method.Invoke(target, args);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
                return null;
            }
        }

        internal static void SendMessage(GameObject go, string method, object value, bool requireReceiver)
        {
            bool received = false;
            foreach (Component c in go.m_Components.ToArray())
            {
                if (c is MonoBehaviour && !c.m_Destroyed && HasMethod(c, method))
                {
                    received = true;
                    Call(c, method, value);
                }
            }
            if (!received && requireReceiver)
            {
                Debug.LogError("SendMessage " + method + " has no receiver!");
            }
        }

        /// <summary>Calls a message by name on every MonoBehaviour of the component's object (e.g. OnTriggerEnter).</summary>
        internal static void SendMessageTo(Component c, string method, object arg)
        {
            if (c != null && c.m_GameObject != null && !c.m_GameObject.m_Destroyed)
            {
                SendMessage(c.m_GameObject, method, arg, false);
            }
        }

        // ---------------------------------------------------------------- lifecycle

        static bool Enabled(Component c) => c.IsEnabledForEngine;

        internal static void ComponentAdded(Component c)
        {
            if (!s_Loading && c.m_GameObject.activeInHierarchy)
            {
                Activate(c);
            }
        }

        /// <summary>A component on an active object: Awake once, then OnEnable when enabled.</summary>
        static void Activate(Component c)
        {
            if (c.m_Destroyed)
            {
                return;
            }
            if (c is MonoBehaviour mb)
            {
                if (!mb.m_Awoken)
                {
                    mb.m_Awoken = true;
                    Call(mb, "Awake");
                    if (mb.m_Destroyed || !mb.m_GameObject.activeInHierarchy)
                    {
                        return;
                    }
                }
                if (mb.enabled)
                {
                    EnableNow(mb);
                }
            }
            else if (Enabled(c) && !c.m_Live)
            {
                c.m_Live = true;
                c.OnComponentEnabled();
            }
        }

        static void EnableNow(MonoBehaviour mb)
        {
            if (mb.m_Live)
            {
                return;
            }
            mb.m_Live = true;
            Call(mb, "OnEnable");
            if (!mb.m_Started && !s_PendingStart.Contains(mb))
            {
                s_PendingStart.Add(mb);
            }
        }

        static void Deactivate(Component c)
        {
            if (!c.m_Live)
            {
                return;
            }
            c.m_Live = false;
            if (c is MonoBehaviour mb)
            {
                Call(mb, "OnDisable");
            }
            else
            {
                c.OnComponentDisabled();
            }
        }

        internal static void EnabledChanged(Behaviour b)
        {
            if (b.m_GameObject == null || !b.m_GameObject.activeInHierarchy || b.m_Destroyed || s_Loading)
            {
                return;
            }
            if (b is MonoBehaviour mb && !mb.m_Awoken)
            {
                return;
            }
            if (b.enabled)
            {
                Activate(b);
            }
            else
            {
                Deactivate(b);
            }
        }

        internal static void ActivationChanged(GameObject go, bool active)
        {
            if (s_Loading)
            {
                return;
            }
            var objects = new List<GameObject>();
            CollectAffected(go.m_Transform, objects);
            foreach (GameObject o in objects)
            {
                foreach (Component c in o.m_Components.ToArray())
                {
                    if (active)
                    {
                        Activate(c);
                    }
                    else
                    {
                        Deactivate(c);
                        if (c is MonoBehaviour mb)
                        {
                            mb.StopAllCoroutines();
                        }
                    }
                }
            }
        }

        static void CollectAffected(Transform t, List<GameObject> into)
        {
            into.Add(t.gameObject);
            foreach (Transform child in t.m_Children.ToArray())
            {
                if (child.gameObject.m_ActiveSelf)
                {
                    CollectAffected(child, into);
                }
            }
        }

        // ---------------------------------------------------------------- destroy

        internal static void Destroy(Object obj, float delay)
        {
            if (obj is null || obj.m_Destroyed)
            {
                return;
            }
            if (delay > 0f)
            {
                s_TimedDestroy.Add((obj, Time.s_Time + delay));
            }
            else if (!s_PendingDestroy.Contains(obj))
            {
                s_PendingDestroy.Add(obj);
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj is null || obj.m_Destroyed)
            {
                return;
            }
            switch (obj)
            {
                case GameObject go:
                    DestroyGameObject(go);
                    break;
                case Transform t:
                    DestroyGameObject(t.gameObject);
                    break;
                case Component c:
                    DestroyComponent(c, true);
                    break;
                default:
                    obj.m_Destroyed = true;
                    break;
            }
        }

        static void DestroyGameObject(GameObject go)
        {
            if (go.m_Destroyed)
            {
                return;
            }
            bool wasActive = go.activeInHierarchy;
            foreach (Transform child in go.m_Transform.m_Children.ToArray())
            {
                DestroyGameObject(child.gameObject);
            }
            foreach (Component c in go.m_Components.ToArray())
            {
                if (wasActive)
                {
                    Deactivate(c);
                }
                if (c is MonoBehaviour mb)
                {
                    mb.StopAllCoroutines();
                    if (mb.m_Awoken)
                    {
                        Call(mb, "OnDestroy");
                    }
                }
                c.OnComponentDestroyed();
                c.m_Destroyed = true;
            }
            go.m_Transform.m_Parent?.m_Children.Remove(go.m_Transform);
            go.m_Transform.m_Parent = null;
            go.m_Destroyed = true;
            Objects.Remove(go);
        }

        static void DestroyComponent(Component c, bool notify)
        {
            if (c.m_Destroyed)
            {
                return;
            }
            if (c is Transform)
            {
                return;
            }
            if (notify && c.m_GameObject.activeInHierarchy)
            {
                Deactivate(c);
            }
            if (c is MonoBehaviour mb)
            {
                mb.StopAllCoroutines();
                if (mb.m_Awoken)
                {
                    Call(mb, "OnDestroy");
                }
            }
            c.OnComponentDestroyed();
            c.m_Destroyed = true;
            c.m_GameObject.m_Components.Remove(c);
        }

        // ---------------------------------------------------------------- coroutines

        internal static void StartCoroutine(Coroutine co)
        {
            s_Coroutines.Add(co);
            co.m_LastStepFrame = Time.s_FrameCount;
            Advance(co);
        }

        /// <summary>Runs the coroutine until it yields something to wait on, or ends.</summary>
        static void Advance(Coroutine co)
        {
            while (!co.m_Done)
            {
                if (co.m_Stack.Count == 0)
                {
                    Finish(co);
                    return;
                }
                IEnumerator top = co.m_Stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    Finish(co);
                    return;
                }
                if (co.m_Done)
                {
                    return;
                }
                if (!more)
                {
                    co.m_Stack.Pop();
                    continue;
                }
                object yielded = top.Current;
                switch (yielded)
                {
                    case IEnumerator nested:
                        co.m_Stack.Push(nested);
                        continue;
                    case WaitForSeconds w:
                        co.m_Waiting = w;
                        co.m_Realtime = false;
                        co.m_ResumeAt = Time.s_Time + w.m_Seconds;
                        return;
                    case WaitForSecondsRealtime r:
                        co.m_Waiting = r;
                        co.m_Realtime = true;
                        co.m_ResumeAt = Time.s_UnscaledTime + r.m_Seconds;
                        return;
                    default:
                        co.m_Waiting = yielded;
                        return;
                }
            }
        }

        static void Finish(Coroutine co)
        {
            co.m_Done = true;
            co.m_Stack.Clear();
            co.m_Owner.m_Coroutines.Remove(co);
        }

        static bool Ready(Coroutine co)
        {
            switch (co.m_Waiting)
            {
                case null:
                    return true;
                case WaitForSeconds _:
                    return Time.s_Time >= co.m_ResumeAt - 1e-6;
                case WaitForSecondsRealtime _:
                    return Time.s_UnscaledTime >= co.m_ResumeAt - 1e-6;
                case Coroutine other:
                    return other.m_Done;
                case AsyncOperation op:
                    return op.isDone;
                default:
                    return true;
            }
        }

        static void StepCoroutines()
        {
            foreach (Coroutine co in s_Coroutines.ToArray())
            {
                if (co.m_Done || co.m_LastStepFrame == Time.s_FrameCount)
                {
                    continue;
                }
                if (co.m_Owner.m_Destroyed || !Ready(co))
                {
                    continue;
                }
                co.m_LastStepFrame = Time.s_FrameCount;
                co.m_Waiting = null;
                Advance(co);
            }
            s_Coroutines.RemoveAll(c => c.m_Done);
        }

        // ---------------------------------------------------------------- the frame

        static int OrderOf(Type type)
        {
            if (!s_Order.TryGetValue(type, out int order))
            {
                var attr = (DefaultExecutionOrder)Attribute.GetCustomAttribute(type, typeof(DefaultExecutionOrder), true);
                order = attr?.order ?? 0;
                s_Order[type] = order;
            }
            return order;
        }

        static List<MonoBehaviour> Receivers(string message)
        {
            var list = new List<MonoBehaviour>();
            foreach (GameObject go in Objects)
            {
                if (go.m_Destroyed || !go.activeInHierarchy)
                {
                    continue;
                }
                foreach (Component c in go.m_Components)
                {
                    if (c is MonoBehaviour mb && mb.m_Started && mb.enabled && !mb.m_Destroyed && HasMethod(mb, message))
                    {
                        list.Add(mb);
                    }
                }
            }
            SortByOrder(list);
            return list;
        }

        static void SortByOrder(List<MonoBehaviour> list)
        {
            var indexed = new List<(MonoBehaviour mb, int i)>();
            for (int i = 0; i < list.Count; i++)
            {
                indexed.Add((list[i], i));
            }
            indexed.Sort((a, b) =>
            {
                int c = OrderOf(a.mb.GetType()).CompareTo(OrderOf(b.mb.GetType()));
                return c != 0 ? c : a.i.CompareTo(b.i);
            });
            for (int i = 0; i < list.Count; i++)
            {
                list[i] = indexed[i].mb;
            }
        }

        static void Broadcast(string message)
        {
            foreach (MonoBehaviour mb in Receivers(message))
            {
                if (!mb.m_Destroyed && mb.isActiveAndEnabled)
                {
                    Call(mb, message);
                }
            }
        }

        internal static void RunStarts()
        {
            while (s_PendingStart.Count > 0)
            {
                var batch = new List<MonoBehaviour>(s_PendingStart);
                s_PendingStart.Clear();
                SortByOrder(batch);
                foreach (MonoBehaviour mb in batch)
                {
                    if (mb.m_Started || mb.m_Destroyed)
                    {
                        continue;
                    }
                    if (!mb.isActiveAndEnabled)
                    {
                        continue;
                    }
                    mb.m_Started = true;
                    // A Start that returns IEnumerator runs as a coroutine, as in Unity.
                    if (Call(mb, "Start") is IEnumerator routine)
                    {
                        mb.StartCoroutine(routine);
                    }
                }
            }
        }

        /// <summary>Runs one frame of game time (1/60 s scaled by Time.timeScale).</summary>
        internal static void Step()
        {
            long started = System.Diagnostics.Stopwatch.GetTimestamp();
            Time.s_FrameCount++;
            Time.s_UnscaledDeltaTime = k_FrameSeconds;
            Time.s_DeltaTime = k_FrameSeconds * Time.timeScale;
            Time.s_UnscaledTime += k_FrameSeconds;
            Time.s_Time += Time.s_DeltaTime;

            BeforeFrame?.Invoke();
            RunStarts();

            while (Time.s_FixedTime + Time.fixedDeltaTime <= Time.s_Time + 1e-6)
            {
                Time.s_FixedTime += Time.fixedDeltaTime;
                Time.s_InFixedStep = true;
                try
                {
                    RunStarts();
                    Broadcast("FixedUpdate");
                    PhysicsStep?.Invoke(Time.fixedDeltaTime);
                }
                finally
                {
                    Time.s_InFixedStep = false;
                }
            }

            RunStarts();
            Broadcast("Update");
            StepCoroutines();
            foreach (GameObject go in Objects.ToArray())
            {
                if (go.m_Destroyed || !go.activeInHierarchy)
                {
                    continue;
                }
                foreach (Component c in go.m_Components.ToArray())
                {
                    if (!c.m_Destroyed && !(c is MonoBehaviour) && c.IsEnabledForEngine)
                    {
                        c.OnComponentUpdate();
                    }
                }
            }
            Broadcast("LateUpdate");
            EndOfFrame();
            s_LastFrameNanoseconds = System.Diagnostics.Stopwatch.GetElapsedTime(started).Ticks * 100L;
        }

        static void EndOfFrame()
        {
            for (int i = s_TimedDestroy.Count - 1; i >= 0; i--)
            {
                if (Time.s_Time >= s_TimedDestroy[i].at - 1e-6)
                {
                    Destroy(s_TimedDestroy[i].obj, 0f);
                    s_TimedDestroy.RemoveAt(i);
                }
            }
            while (s_PendingDestroy.Count > 0)
            {
                var batch = new List<Object>(s_PendingDestroy);
                s_PendingDestroy.Clear();
                foreach (Object obj in batch)
                {
                    DestroyNow(obj);
                }
            }
            if (s_PendingScene != null)
            {
                string scene = s_PendingScene;
                s_PendingScene = null;
                LoadSceneNow(scene);
            }
        }

        // ---------------------------------------------------------------- transforms and copies

        internal static Transform ReplaceTransform(GameObject go, Type type)
        {
            Transform old = go.m_Transform;
            var replacement = (Transform)Activator.CreateInstance(type, true);
            replacement.m_GameObject = go;
            replacement.m_Parent = old.m_Parent;
            replacement.m_LocalPosition = old.m_LocalPosition;
            replacement.m_LocalRotation = old.m_LocalRotation;
            replacement.m_LocalScale = old.m_LocalScale;
            replacement.m_Children.AddRange(old.m_Children);
            foreach (Transform child in replacement.m_Children)
            {
                child.m_Parent = replacement;
            }
            if (old.m_Parent != null)
            {
                int index = old.m_Parent.m_Children.IndexOf(old);
                old.m_Parent.m_Children[index] = replacement;
            }
            go.m_Components[go.m_Components.IndexOf(old)] = replacement;
            go.m_Transform = replacement;
            old.m_Destroyed = true;
            replacement.OnComponentAdded();
            return replacement;
        }

        /// <summary>Instantiate: a copy of the hierarchy whose references inside it point into the copy.</summary>
        internal static Object Clone(Object original, Transform parent)
        {
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null)
            {
                var map0 = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
                Object copy = (Object)CreateLike(original.GetType());
                map0[original] = copy;
                CopyFields(original, copy, map0);
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject root = CloneHierarchy(source, map);
            root.name = source.name + "(Clone)";
            foreach (KeyValuePair<object, object> pair in new List<KeyValuePair<object, object>>(map))
            {
                if (pair.Key is Component from)
                {
                    CopyFields(from, pair.Value, map);
                    (pair.Value as ISerializationCallbackReceiver)?.OnAfterDeserialize();
                }
            }
            Transform rt = root.m_Transform;
            if (parent != null)
            {
                rt.m_Parent = parent;
                parent.m_Children.Add(rt);
                rt.OnParentChanged();
            }
            if (root.activeInHierarchy)
            {
                var objects = new List<GameObject>();
                CollectAffected(rt, objects);
                foreach (GameObject go in objects)
                {
                    foreach (Component c in go.m_Components.ToArray())
                    {
                        Activate(c);
                    }
                }
            }
            return (Object)map[original];
        }

        static GameObject CloneHierarchy(GameObject source, Dictionary<object, object> map)
        {
            var go = new GameObject(source.name);
            go.m_ActiveSelf = source.m_ActiveSelf;
            go.tag = source.tag;
            go.layer = source.layer;
            go.hideFlags = source.hideFlags;
            map[source] = go;
            if (source.m_Transform.GetType() != typeof(Transform))
            {
                ReplaceTransform(go, source.m_Transform.GetType());
            }
            Transform t = go.m_Transform;
            Transform st = source.m_Transform;
            t.m_LocalPosition = st.m_LocalPosition;
            t.m_LocalRotation = st.m_LocalRotation;
            t.m_LocalScale = st.m_LocalScale;
            map[st] = t;
            foreach (Component c in source.m_Components)
            {
                if (c is Transform || c.m_Destroyed)
                {
                    continue;
                }
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                go.AttachComponent(copy);
                map[c] = copy;
            }
            foreach (Transform child in st.m_Children)
            {
                GameObject childCopy = CloneHierarchy(child.gameObject, map);
                childCopy.m_Transform.m_Parent = t;
                t.m_Children.Add(childCopy.m_Transform);
            }
            return go;
        }

        static object CreateLike(Type type)
        {
            ConstructorInfo ctor = type.GetConstructor(k_AnyInstance, null, Type.EmptyTypes, null);
            return ctor != null ? ctor.Invoke(null) : System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(type);
        }

        static bool IsEngineType(Type t) => t.Assembly == typeof(Object).Assembly;

        static bool Serialized(FieldInfo f)
        {
            if (f.IsStatic || f.IsLiteral || f.IsNotSerialized)
            {
                return false;
            }
            if (typeof(Delegate).IsAssignableFrom(f.FieldType))
            {
                return false;
            }
            if (IsEngineType(f.DeclaringType))
            {
                return true;
            }
            return (f.IsPublic && !f.IsInitOnly) || f.IsDefined(typeof(SerializeField), false) || f.IsDefined(typeof(SerializeReference), false);
        }

        static readonly Dictionary<Type, bool> s_HoldsReferences = new Dictionary<Type, bool>();

        static bool HoldsReferences(Type type)
        {
            if (!s_HoldsReferences.TryGetValue(type, out bool holds))
            {
                foreach (FieldInfo f in type.GetFields(k_AnyInstance))
                {
                    Type ft = f.FieldType;
                    if (!ft.IsPrimitive && !ft.IsEnum && ft != typeof(string) && (!ft.IsValueType || (ft != type && HoldsReferences(ft))))
                    {
                        holds = true;
                        break;
                    }
                }
                s_HoldsReferences[type] = holds;
            }
            return holds;
        }

        static void CopyFields(object from, object to, Dictionary<object, object> map)
        {
            for (Type t = from.GetType(); t != null && t != typeof(object); t = t.BaseType)
            {
                if (t == typeof(Object) || t == typeof(Component) || t == typeof(Behaviour) || t == typeof(MonoBehaviour) || t == typeof(Transform))
                {
                    break;
                }
                foreach (FieldInfo f in t.GetFields(k_AnyInstance | BindingFlags.DeclaredOnly))
                {
                    if (Serialized(f))
                    {
                        f.SetValue(to, CopyValue(f.GetValue(from), map));
                    }
                }
            }
        }

        static object CopyValue(object value, Dictionary<object, object> map)
        {
            if (value == null)
            {
                return null;
            }
            if (value is Object obj)
            {
                return map.TryGetValue(obj, out object mapped) ? mapped : obj;
            }
            Type type = value.GetType();
            if (type.IsPrimitive || type.IsEnum || value is string || value is Delegate)
            {
                return value;
            }
            if (type.IsValueType)
            {
                // A struct copies by value, but what it holds (an InputActionProperty's action)
                // belongs to the copy too.
                if (!HoldsReferences(type))
                {
                    return value;
                }
                object boxed = System.Runtime.CompilerServices.RuntimeHelpers.GetObjectValue(value);
                CopyFields(value, boxed, map);
                return boxed;
            }
            if (map.TryGetValue(value, out object done))
            {
                return done;
            }
            if (value is Array array)
            {
                var copy = Array.CreateInstance(type.GetElementType(), array.Length);
                map[value] = copy;
                for (int i = 0; i < array.Length; i++)
                {
                    copy.SetValue(CopyValue(array.GetValue(i), map), i);
                }
                return copy;
            }
            if (value is IList list && type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var copy = (IList)Activator.CreateInstance(type);
                map[value] = copy;
                foreach (object item in list)
                {
                    copy.Add(CopyValue(item, map));
                }
                return copy;
            }
            if (type.IsSerializable || IsEngineType(type))
            {
                object copy = CreateLike(type);
                map[value] = copy;
                CopyFields(value, copy, map);
                return copy;
            }
            return value;
        }
    }
}
