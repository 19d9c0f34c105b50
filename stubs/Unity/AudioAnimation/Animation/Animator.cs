// Stand-in for UnityEngine.Animator (Unity engine animation): its controller's parameters, the state it plays and the state's clip time; poses nothing.
using System.Collections.Generic;
using System.Text;

namespace UnityEngine
{
    public partial class Animator : Behaviour
    {
        RuntimeAnimatorController m_Controller;
        Avatar m_Avatar;
        float m_Speed = 1f;
        bool m_ApplyRootMotion;
        bool m_WriteDefaultValuesOnDisable;
        AnimatorCullingMode m_CullingMode = AnimatorCullingMode.AlwaysAnimate;
        // Play state and parameter values; Instantiate gives the copy a fresh one, as the engine does.
        [System.NonSerialized] Runtime m_Runtime;
        [System.NonSerialized] HashSet<int> m_WarnedStates;

        // ---- Properties ----

        public RuntimeAnimatorController runtimeAnimatorController
        {
            get => m_Controller;
            set
            {
                if (ReferenceEquals(m_Controller, value))
                {
                    return;
                }
                // A new controller starts over: its default state, its parameters' defaults.
                m_Controller = value;
                m_Runtime = null;
            }
        }

        public Avatar avatar
        {
            get => m_Avatar;
            set => m_Avatar = value;
        }

        public bool isHuman => m_Avatar != null && m_Avatar.IsHuman;

        public float speed
        {
            get => m_Speed;
            set => m_Speed = value;
        }

        public bool applyRootMotion
        {
            get => m_ApplyRootMotion;
            set => m_ApplyRootMotion = value;
        }

        public AnimatorCullingMode cullingMode
        {
            get => m_CullingMode;
            set => m_CullingMode = value;
        }

        public bool writeDefaultValuesOnDisable
        {
            get => m_WriteDefaultValuesOnDisable;
            set => m_WriteDefaultValuesOnDisable = value;
        }

        public int layerCount
        {
            get
            {
                RuntimeAnimatorController def = Definition;
                return def == null ? 0 : def.LayerCount;
            }
        }

        // Copies of the controller's parameters; empty without a controller.
        public AnimatorControllerParameter[] parameters
        {
            get
            {
                RuntimeAnimatorController def = Definition;
                if (def == null)
                {
                    return new AnimatorControllerParameter[0];
                }
                AnimatorControllerParameter[] result = new AnimatorControllerParameter[def.ParameterList.Count];
                for (int i = 0; i < result.Length; i++)
                {
                    result[i] = def.ParameterList[i].Copy();
                }
                return result;
            }
        }

        // ---- Hashing ----

        // A stable hash of the name (CRC-32 of its UTF-8 bytes), as used for parameter and state ids.
        public static int StringToHash(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return 0;
            }
            uint crc = 0xFFFFFFFFu;
            foreach (byte b in Encoding.UTF8.GetBytes(name))
            {
                crc = s_CrcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
            }
            return (int)(crc ^ 0xFFFFFFFFu);
        }

        static readonly uint[] s_CrcTable = BuildCrcTable();

        static uint[] BuildCrcTable()
        {
            uint[] table = new uint[256];
            for (uint i = 0; i < 256; i++)
            {
                uint c = i;
                for (int k = 0; k < 8; k++)
                {
                    c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                }
                table[i] = c;
            }
            return table;
        }

        // ---- Parameters (ignored without a controller or a matching parameter) ----

        public void SetFloat(int id, float value)
        {
            Parameter p = Find(id, AnimatorControllerParameterType.Float);
            if (p != null)
            {
                p.Float = value;
                p.Velocity = 0f;
            }
        }

        // Moves toward value, damped over dampTime seconds, for a frame of deltaTime.
        public void SetFloat(int id, float value, float dampTime, float deltaTime)
        {
            Parameter p = Find(id, AnimatorControllerParameterType.Float);
            if (p == null)
            {
                return;
            }
            if (dampTime <= 0f || deltaTime <= 0f)
            {
                if (dampTime <= 0f)
                {
                    p.Float = value;
                    p.Velocity = 0f;
                }
                return;
            }
            // Critically damped spring toward the target (the same shape as Mathf.SmoothDamp).
            float omega = 2f / dampTime;
            float x = omega * deltaTime;
            float exp = 1f / (1f + x + 0.48f * x * x + 0.235f * x * x * x);
            float change = p.Float - value;
            float temp = (p.Velocity + omega * change) * deltaTime;
            p.Velocity = (p.Velocity - omega * temp) * exp;
            float result = value + (change + temp) * exp;
            if ((value - p.Float > 0f) == (result > value))
            {
                result = value;
                p.Velocity = 0f;
            }
            p.Float = result;
        }

        public float GetFloat(int id)
        {
            Parameter p = Find(id, AnimatorControllerParameterType.Float);
            return p == null ? 0f : p.Float;
        }

        public void SetInteger(int id, int value)
        {
            Parameter p = Find(id, AnimatorControllerParameterType.Int);
            if (p != null)
            {
                p.Int = value;
            }
        }

        public int GetInteger(int id)
        {
            Parameter p = Find(id, AnimatorControllerParameterType.Int);
            return p == null ? 0 : p.Int;
        }

        public void SetBool(int id, bool value)
        {
            Parameter p = Find(id, AnimatorControllerParameterType.Bool);
            if (p != null)
            {
                p.Bool = value;
            }
        }

        public void SetBool(string name, bool value)
        {
            SetBool(StringToHash(name), value);
        }

        // Sets the trigger; it stays set until a transition consumes it (the stand-in has none).
        public void SetTrigger(int id)
        {
            Parameter p = Find(id, AnimatorControllerParameterType.Trigger);
            if (p != null)
            {
                p.Bool = true;
            }
        }

        public void SetTrigger(string name)
        {
            SetTrigger(StringToHash(name));
        }

        // ---- States ----

        // Takes effect at the next update (the frame's, or Update(dt)). A hash of 0 means the current
        // state; normalizedTime -Infinity keeps the time when the state is already playing.
        public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity)
        {
            RequestPlay(FindState(stateName), stateName, false, layer, normalizedTime);
        }

        public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity)
        {
            Runtime rt = GetRuntime();
            if (rt == null)
            {
                return;
            }
            if (stateNameHash == 0)
            {
                RequestPlay(null, null, true, layer, normalizedTime);
                return;
            }
            AnimatorControllerState s = Definition.FindState(stateNameHash);
            RequestPlay(s, s == null ? stateNameHash.ToString() : s.Name, false, layer, normalizedTime);
        }

        // Transition length is a fraction of the current state's length; the offset is normalized too.
        public void CrossFade(string stateName, float normalizedTransitionDuration, int layer = -1,
            float normalizedTimeOffset = float.NegativeInfinity, float normalizedTransitionTime = 0f)
        {
            Runtime rt = GetRuntime();
            AnimatorControllerState target = FindState(stateName);
            if (rt == null || !CheckState(target, stateName))
            {
                return;
            }
            float currentLength = rt.Current == null ? 0f : LengthOf(rt.Current);
            float offset = float.IsNegativeInfinity(normalizedTimeOffset) ? 0f : normalizedTimeOffset * LengthOf(target);
            rt.Pending = new Request
            {
                Kind = RequestKind.CrossFade,
                State = target,
                Time = offset,
                Duration = normalizedTransitionDuration * currentLength,
                TransitionTime = normalizedTransitionTime
            };
        }

        // Transition length and offset in seconds.
        public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration, int layer = -1,
            float fixedTimeOffset = 0f, float normalizedTransitionTime = 0f)
        {
            Runtime rt = GetRuntime();
            AnimatorControllerState target = FindState(stateName);
            if (rt == null || !CheckState(target, stateName))
            {
                return;
            }
            rt.Pending = new Request
            {
                Kind = RequestKind.CrossFade,
                State = target,
                Time = float.IsNegativeInfinity(fixedTimeOffset) ? 0f : fixedTimeOffset,
                Duration = fixedTransitionDuration,
                TransitionTime = normalizedTransitionTime
            };
        }

        public bool IsInTransition(int layerIndex)
        {
            Runtime rt = GetRuntime();
            return rt != null && rt.Next != null;
        }

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            Runtime rt = GetRuntime();
            if (rt == null || rt.Current == null)
            {
                return default;
            }
            AnimatorControllerState s = rt.Current;
            float length = LengthOf(s);
            AnimationClip clip = ClipOf(s);
            return new AnimatorStateInfo(s.Name, s.FullPathHash, s.ShortNameHash, rt.CurrentTime / length, length,
                s.Speed, clip != null && clip.Looping);
        }

        public AnimatorClipInfo[] GetCurrentAnimatorClipInfo(int layerIndex)
        {
            Runtime rt = GetRuntime();
            AnimationClip clip = rt == null || rt.Current == null ? null : ClipOf(rt.Current);
            if (clip == null)
            {
                return new AnimatorClipInfo[0];
            }
            float weight = 1f;
            if (rt.Next != null && rt.TransitionDuration > 0f)
            {
                weight = 1f - System.Math.Min(1f, rt.TransitionElapsed / rt.TransitionDuration);
            }
            return new[] { new AnimatorClipInfo(clip, weight) };
        }

        // Applies pending Play / CrossFade calls and moves the states on by deltaTime * speed.
        public void Update(float deltaTime)
        {
            Advance(deltaTime);
        }

        // Starts over: default state, parameters at their defaults.
        public void Rebind()
        {
            m_Runtime = null;
            RebindCount++;
        }

        // Poses nothing; counted.
        public void WriteDefaultValues()
        {
            WriteDefaultValuesCount++;
        }

        // ---- Bones and IK (plain) ----

        // The descendant transform named after the bone (or the avatar's mapping, or "prefix:Bone");
        // null unless the avatar is humanoid.
        public Transform GetBoneTransform(HumanBodyBones humanBoneId)
        {
            if (!isHuman)
            {
                return null;
            }
            string boneName = m_Avatar.BoneName(humanBoneId);
            return FindBone(transform, boneName);
        }

        public void SetLookAtWeight(float weight, float bodyWeight = 0f, float headWeight = 1f, float eyesWeight = 0f,
            float clampWeight = 0.5f)
        {
            LookAtWeight = weight;
            LookAtBodyWeight = bodyWeight;
            LookAtHeadWeight = headWeight;
            LookAtEyesWeight = eyesWeight;
            LookAtClampWeight = clampWeight;
        }

        public void SetLookAtPosition(Vector3 lookAtPosition)
        {
            LookAtPosition = lookAtPosition;
        }

        // ---- Engine hooks ----

        internal override void OnComponentUpdate()
        {
            base.OnComponentUpdate();
            RuntimeAnimatorController def = Definition;
            if (def == null)
            {
                return;
            }
            Advance(Time.deltaTime);
            if (isHuman && def.IKPass)
            {
                EngineLoop.SendMessageTo(this, "OnAnimatorIK", 0);
            }
        }

        internal override void OnComponentDisabled()
        {
            base.OnComponentDisabled();
            // Without keepAnimatorStateOnDisable the engine forgets the state and parameter values.
            m_Runtime = null;
        }

        // ---- Internal view for scenes and tests ----

        internal int RebindCount { get; private set; }

        internal int WriteDefaultValuesCount { get; private set; }

        internal float LookAtWeight { get; private set; }

        internal float LookAtBodyWeight { get; private set; }

        internal float LookAtHeadWeight { get; private set; }

        internal float LookAtEyesWeight { get; private set; }

        internal float LookAtClampWeight { get; private set; }

        internal Vector3 LookAtPosition { get; private set; }

        internal string CurrentStateName => GetRuntime()?.Current?.Name;

        // Seconds into the current state.
        internal float CurrentStateTime => GetRuntime()?.CurrentTime ?? 0f;

        internal string NextStateName => GetRuntime()?.Next?.Name;

        internal bool HasState(string stateName) => FindState(stateName) != null;

        internal float ReadFloat(string parameterName) => GetFloat(StringToHash(parameterName));

        internal int ReadInteger(string parameterName) => GetInteger(StringToHash(parameterName));

        internal bool ReadBool(string parameterName) =>
            Find(StringToHash(parameterName), AnimatorControllerParameterType.Bool)?.Bool ?? false;

        internal bool IsTriggerSet(string parameterName) =>
            Find(StringToHash(parameterName), AnimatorControllerParameterType.Trigger)?.Bool ?? false;

        internal void ResetTriggerInternal(string parameterName)
        {
            Parameter p = Find(StringToHash(parameterName), AnimatorControllerParameterType.Trigger);
            if (p != null)
            {
                p.Bool = false;
            }
        }

        // ---- Runtime state ----

        enum RequestKind
        {
            Play,
            CrossFade
        }

        sealed class Request
        {
            internal RequestKind Kind;
            internal AnimatorControllerState State;
            // Play: keep the current state and only move its time.
            internal bool CurrentState;
            // Play: normalized time (-Infinity keeps the time of a state already playing).
            // CrossFade: seconds into the target state.
            internal float Time;
            internal float Duration;
            internal float TransitionTime;
        }

        sealed class Parameter
        {
            internal AnimatorControllerParameterType Type;
            internal float Float;
            internal int Int;
            internal bool Bool;
            internal float Velocity;
        }

        sealed class Runtime
        {
            internal RuntimeAnimatorController Controller;
            internal readonly Dictionary<int, Parameter> Parameters = new Dictionary<int, Parameter>();
            internal AnimatorControllerState Current;
            internal float CurrentTime;
            internal AnimatorControllerState Next;
            internal float NextTime;
            internal float TransitionDuration;
            internal float TransitionElapsed;
            internal Request Pending;
        }

        RuntimeAnimatorController Definition => m_Controller == null ? null : m_Controller.Definition;

        Runtime GetRuntime()
        {
            if (m_Controller == null)
            {
                return null;
            }
            RuntimeAnimatorController def = m_Controller.Definition;
            if (def == null)
            {
                return null;
            }
            if (m_Runtime != null && ReferenceEquals(m_Runtime.Controller, m_Controller))
            {
                return m_Runtime;
            }
            Runtime rt = new Runtime { Controller = m_Controller, Current = def.DefaultState };
            foreach (AnimatorControllerParameter p in def.ParameterList)
            {
                int hash = p.nameHash;
                if (rt.Parameters.ContainsKey(hash))
                {
                    continue;
                }
                rt.Parameters[hash] = new Parameter
                {
                    Type = p.type,
                    Float = p.DefaultFloat,
                    Int = p.DefaultInt,
                    Bool = p.type == AnimatorControllerParameterType.Bool && p.DefaultBool
                };
            }
            m_Runtime = rt;
            return rt;
        }

        Parameter Find(int id, AnimatorControllerParameterType type)
        {
            Runtime rt = GetRuntime();
            if (rt == null || !rt.Parameters.TryGetValue(id, out Parameter p) || p.Type != type)
            {
                return null;
            }
            return p;
        }

        AnimatorControllerState FindState(string stateName)
        {
            RuntimeAnimatorController def = Definition;
            return def == null ? null : def.FindState(stateName);
        }

        AnimationClip ClipOf(AnimatorControllerState s) => m_Controller == null ? s.Clip : m_Controller.ResolveClip(s.Clip);

        // Seconds of the state's clip; 1 for a state with no clip (or an empty one).
        float LengthOf(AnimatorControllerState s)
        {
            AnimationClip clip = ClipOf(s);
            return clip != null && clip.length > 0f ? clip.length : 1f;
        }

        bool CheckState(AnimatorControllerState s, string stateName)
        {
            if (s != null)
            {
                return true;
            }
            if (m_WarnedStates == null)
            {
                m_WarnedStates = new HashSet<int>();
            }
            if (m_WarnedStates.Add(StringToHash(stateName ?? string.Empty)))
            {
                Debug.LogWarning("Animator.GotoState: State could not be found (" + stateName + ") on '" + gameObject.name + "'.");
            }
            return false;
        }

        void RequestPlay(AnimatorControllerState s, string stateName, bool currentState, int layer, float normalizedTime)
        {
            Runtime rt = GetRuntime();
            if (rt == null)
            {
                return;
            }
            if (!currentState && !CheckState(s, stateName))
            {
                return;
            }
            rt.Pending = new Request
            {
                Kind = RequestKind.Play,
                State = s,
                CurrentState = currentState,
                Time = normalizedTime
            };
        }

        void ApplyPending(Runtime rt)
        {
            Request r = rt.Pending;
            if (r == null)
            {
                return;
            }
            rt.Pending = null;
            if (r.Kind == RequestKind.Play)
            {
                AnimatorControllerState target = r.CurrentState ? rt.Current : r.State;
                if (target == null)
                {
                    return;
                }
                bool same = ReferenceEquals(target, rt.Current);
                rt.Next = null;
                if (float.IsNegativeInfinity(r.Time))
                {
                    if (!same)
                    {
                        rt.CurrentTime = 0f;
                    }
                }
                else
                {
                    rt.CurrentTime = r.Time * LengthOf(target);
                }
                rt.Current = target;
                return;
            }

            if (rt.Current == null || r.Duration <= 0f)
            {
                rt.Current = r.State;
                rt.CurrentTime = r.Time;
                rt.Next = null;
                return;
            }
            rt.Next = r.State;
            rt.NextTime = r.Time;
            rt.TransitionDuration = r.Duration;
            rt.TransitionElapsed = r.TransitionTime * r.Duration;
        }

        void Advance(float deltaTime)
        {
            Runtime rt = GetRuntime();
            if (rt == null)
            {
                return;
            }
            ApplyPending(rt);
            if (rt.Current == null)
            {
                return;
            }
            float step = deltaTime * m_Speed;
            AnimatorControllerState current = rt.Current;
            float from = rt.CurrentTime;
            rt.CurrentTime += step * current.Speed;
            ClipOf(current)?.FireEvents(this, from, rt.CurrentTime);
            if (rt.Next == null)
            {
                return;
            }
            AnimatorControllerState next = rt.Next;
            from = rt.NextTime;
            rt.NextTime += step * next.Speed;
            ClipOf(next)?.FireEvents(this, from, rt.NextTime);
            rt.TransitionElapsed += step;
            if (rt.TransitionElapsed >= rt.TransitionDuration)
            {
                rt.Current = rt.Next;
                rt.CurrentTime = rt.NextTime;
                rt.Next = null;
            }
        }

        static Transform FindBone(Transform root, string boneName)
        {
            string suffix = ":" + boneName;
            Stack<Transform> stack = new Stack<Transform>();
            for (int i = root.childCount - 1; i >= 0; i--)
            {
                stack.Push(root.GetChild(i));
            }
            while (stack.Count > 0)
            {
                Transform t = stack.Pop();
                string n = t.gameObject.name;
                if (n == boneName || n.EndsWith(suffix, System.StringComparison.Ordinal))
                {
                    return t;
                }
                for (int i = t.childCount - 1; i >= 0; i--)
                {
                    stack.Push(t.GetChild(i));
                }
            }
            return null;
        }
    }
}
