// Stand-in for UnityEngine.InputSystem.InputAction (Input System package): an action with bindings and composites
// (2DVector/Dpad, 1DAxis/Axis, ButtonWithOneModifier/OneModifier), re-evaluated at each InputSystem.Update, moving through
// Waiting/Started/Performed/Canceled and raising started/performed/canceled then. Interactions and processors are held only.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public enum InputActionType
    {
        Value,
        Button,
        PassThrough
    }

    internal enum InputActionPhase
    {
        Disabled,
        Waiting,
        Started,
        Performed,
        Canceled
    }

    [Serializable]
    public sealed class InputAction : IDisposable
    {
        // A pressed button reads as released once it drops below this share of the press point.
        const float k_ReleaseFraction = 0.75f;

        static readonly List<InputControl> s_Controls = new List<InputControl>();
        static readonly List<InputControl> s_PartControls = new List<InputControl>();

        [SerializeField] internal string m_Name;
        [SerializeField] internal InputActionType m_Type;
        [SerializeField] internal string m_ExpectedControlType;
        [SerializeField] internal string m_Id;
        [SerializeField] internal string m_Processors;
        [SerializeField] internal string m_Interactions;
        [SerializeField] internal InputBinding[] m_SingletonActionBindings;

        [NonSerialized] internal InputActionMap m_ActionMap;
        [NonSerialized] bool m_Enabled;
        [NonSerialized] InputActionPhase m_Phase;
        [NonSerialized] object m_Value;
        [NonSerialized] float m_Magnitude;
        [NonSerialized] InputControl m_ActiveControl;
        [NonSerialized] bool m_Pressed;
        [NonSerialized] bool m_IgnoreUntilRelease;
        [NonSerialized] int m_PressedUpdate = -1;
        [NonSerialized] double m_Time;

        public InputAction()
        {
        }

        public InputAction(string name = null, InputActionType type = default(InputActionType), string binding = null,
            string interactions = null, string processors = null, string expectedControlType = null)
        {
            m_Name = name;
            m_Type = type;
            m_Interactions = interactions;
            m_Processors = processors;
            m_ExpectedControlType = expectedControlType;
            if (binding != null)
            {
                var first = new InputBinding(binding, name);
                first.id = Guid.NewGuid();
                m_SingletonActionBindings = new[] { first };
            }
        }

        internal event Action<CallbackContext> started;

        public event Action<CallbackContext> performed;

        internal event Action<CallbackContext> canceled;

        public string name => m_Name;

        public InputActionType type => m_Type;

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

        public string expectedControlType
        {
            get => m_ExpectedControlType;
            set => m_ExpectedControlType = value;
        }

        public InputActionMap actionMap => m_ActionMap;

        public ReadOnlyArray<InputBinding> bindings => new ReadOnlyArray<InputBinding>(BindingArray);

        public bool enabled => m_Enabled;

        public InputControl activeControl => IsInProgress() || (m_Enabled && m_Type == InputActionType.PassThrough) ? m_ActiveControl : null;

        internal InputBinding[] BindingArray => m_SingletonActionBindings ?? (m_SingletonActionBindings = Array.Empty<InputBinding>());

        public void Enable()
        {
            if (m_Enabled)
            {
                return;
            }
            InputSystem.EnsureHooked();
            m_Enabled = true;
            m_Phase = InputActionPhase.Waiting;
            m_Value = null;
            m_Magnitude = 0f;
            m_ActiveControl = null;
            m_Pressed = false;
            m_IgnoreUntilRelease = false;
            if (m_Type != InputActionType.Value)
            {
                // A button already held when the action is enabled does not press it; a pass-through starts from now.
                Candidate current = Measure();
                m_IgnoreUntilRelease = m_Type == InputActionType.Button && current.m_Magnitude > 0f;
                if (m_Type == InputActionType.PassThrough)
                {
                    m_Value = current.m_Value;
                    m_ActiveControl = current.m_Control;
                }
            }
            InputSystem.s_EnabledActions.Add(this);
        }

        public void Disable()
        {
            if (!m_Enabled)
            {
                return;
            }
            m_Enabled = false;
            InputSystem.s_EnabledActions.Remove(this);
            if (m_Phase == InputActionPhase.Started || m_Phase == InputActionPhase.Performed)
            {
                Fire(InputActionPhase.Canceled, m_ActiveControl, null, 0f);
            }
            ResetSilently();
        }

        public void Dispose()
        {
            Disable();
        }

        public TValue ReadValue<TValue>() where TValue : struct
        {
            if (!m_Enabled || (!IsInProgress() && m_Type != InputActionType.PassThrough))
            {
                return default(TValue);
            }
            return ConvertValue<TValue>(m_Value, this);
        }

        public bool IsPressed() => m_Enabled && m_Pressed && !m_IgnoreUntilRelease;

        internal bool IsInProgress() => m_Phase == InputActionPhase.Started || m_Phase == InputActionPhase.Performed;

        public bool WasPressedThisFrame() => m_Enabled && m_PressedUpdate == InputSystem.s_UpdateCount;

        public override string ToString()
        {
            string text = m_ActionMap != null ? m_ActionMap.name + "/" + m_Name : m_Name ?? "<Unnamed>";
            var paths = new List<string>();
            foreach (InputBinding binding in BindingArray)
            {
                if (!binding.isPartOfComposite)
                {
                    paths.Add(binding.effectivePath);
                }
            }
            return text + "[" + string.Join(",", paths) + "]";
        }

        // Called by InputSystem.Update for enabled actions: reads the bound controls and moves the phase on.
        internal void Evaluate()
        {
            Candidate best = Measure();
            float magnitude = best.m_Magnitude;
            int update = InputSystem.s_UpdateCount;
            m_Time = InputState.currentTime;
            float pressPoint = InputSystem.k_DefaultButtonPressPoint;
            bool pressed = m_Pressed ? magnitude >= pressPoint * k_ReleaseFraction : magnitude >= pressPoint;

            if (m_IgnoreUntilRelease)
            {
                if (magnitude > 0f)
                {
                    return;
                }
                m_IgnoreUntilRelease = false;
            }

            if (pressed && !m_Pressed)
            {
                m_PressedUpdate = update;
            }
            m_Pressed = pressed;

            object previous = m_Value;
            m_Value = best.m_Value;
            m_Magnitude = magnitude;
            InputControl previousControl = m_ActiveControl;
            if (best.m_Control != null && (magnitude > 0f || m_Type == InputActionType.PassThrough))
            {
                m_ActiveControl = best.m_Control;
            }

            switch (m_Type)
            {
                case InputActionType.Button:
                    if (m_Phase == InputActionPhase.Waiting)
                    {
                        if (magnitude > 0f)
                        {
                            Fire(InputActionPhase.Started, best.m_Control, best.m_Value, magnitude);
                            if (pressed && m_Enabled)
                            {
                                Fire(InputActionPhase.Performed, best.m_Control, best.m_Value, magnitude);
                            }
                        }
                    }
                    else if (m_Phase == InputActionPhase.Started)
                    {
                        if (pressed)
                        {
                            Fire(InputActionPhase.Performed, best.m_Control, best.m_Value, magnitude);
                        }
                        else if (magnitude <= 0f)
                        {
                            Fire(InputActionPhase.Canceled, previousControl, best.m_Value, magnitude);
                        }
                    }
                    else if (m_Phase == InputActionPhase.Performed && !pressed)
                    {
                        Fire(InputActionPhase.Canceled, previousControl, best.m_Value, magnitude);
                    }
                    break;

                case InputActionType.Value:
                    bool actuated = magnitude > 0f;
                    if (m_Phase == InputActionPhase.Waiting)
                    {
                        if (actuated)
                        {
                            Fire(InputActionPhase.Started, best.m_Control, best.m_Value, magnitude);
                            if (m_Enabled)
                            {
                                Fire(InputActionPhase.Performed, best.m_Control, best.m_Value, magnitude);
                            }
                        }
                    }
                    else if (!actuated)
                    {
                        Fire(InputActionPhase.Canceled, previousControl, best.m_Value, magnitude);
                    }
                    else if (best.m_DeltaDriven || !Equals(previous, best.m_Value))
                    {
                        Fire(InputActionPhase.Performed, best.m_Control, best.m_Value, magnitude);
                    }
                    break;

                case InputActionType.PassThrough:
                    if ((best.m_DeltaDriven && magnitude > 0f) || !Equals(previous, best.m_Value))
                    {
                        Fire(InputActionPhase.Performed, best.m_Control, best.m_Value, magnitude);
                    }
                    break;
            }
        }

        // Turns the action off without callbacks (Disable's tail, and InputSystem's reset).
        internal void ResetSilently()
        {
            m_Enabled = false;
            m_Phase = InputActionPhase.Disabled;
            m_Value = null;
            m_Magnitude = 0f;
            m_ActiveControl = null;
            m_Pressed = false;
            m_IgnoreUntilRelease = false;
        }

        void Fire(InputActionPhase phase, InputControl control, object value, float magnitude)
        {
            m_Phase = phase;
            Action<CallbackContext> listeners = phase == InputActionPhase.Started ? started
                : phase == InputActionPhase.Performed ? performed
                : canceled;
            if (listeners != null)
            {
                var context = new CallbackContext
                {
                    m_Action = this,
                    m_Phase = phase,
                    m_Control = control,
                    m_Value = value,
                    m_Time = m_Time,
                };
                foreach (Delegate listener in listeners.GetInvocationList())
                {
                    try
                    {
                        ((Action<CallbackContext>)listener)(context);
                    }
                    catch (Exception exception)
                    {
                        Debug.LogException(exception);
                    }
                }
            }
            if (phase == InputActionPhase.Canceled && m_Phase == InputActionPhase.Canceled)
            {
                m_Phase = m_Enabled ? InputActionPhase.Waiting : InputActionPhase.Disabled;
                m_ActiveControl = null;
            }
        }

        struct Candidate
        {
            internal bool m_Found;
            internal float m_Magnitude;
            internal object m_Value;
            internal InputControl m_Control;
            internal bool m_DeltaDriven;
        }

        // The binding actuated the most drives the action (on a tie, the control already driving it stays).
        Candidate Measure()
        {
            var best = new Candidate();
            InputBinding[] list = BindingArray;
            for (int i = 0; i < list.Length; i++)
            {
                InputBinding binding = list[i];
                if (binding.isComposite)
                {
                    int end = i + 1;
                    while (end < list.Length && list[end].isPartOfComposite)
                    {
                        end++;
                    }
                    if (EvaluateComposite(binding.compositeName, list, i + 1, end, out Candidate composite))
                    {
                        Consider(ref best, composite);
                    }
                    i = end - 1;
                    continue;
                }
                if (binding.isPartOfComposite)
                {
                    continue;
                }
                string path = binding.effectivePath;
                if (string.IsNullOrEmpty(path))
                {
                    continue;
                }
                s_Controls.Clear();
                InputSystem.FindControls(path, s_Controls);
                foreach (InputControl control in s_Controls)
                {
                    if (control is InputDevice)
                    {
                        continue;
                    }
                    Consider(ref best, new Candidate
                    {
                        m_Found = true,
                        m_Magnitude = Math.Max(0f, control.EvaluateMagnitude()),
                        m_Value = control.ReadValueAsObject(),
                        m_Control = control,
                        m_DeltaDriven = control.IsOrIsUnder<DeltaControl>(),
                    });
                }
            }
            return best;
        }

        void Consider(ref Candidate best, Candidate candidate)
        {
            if (!best.m_Found || candidate.m_Magnitude > best.m_Magnitude
                || (candidate.m_Magnitude == best.m_Magnitude && candidate.m_Magnitude > 0f && candidate.m_Control == m_ActiveControl && candidate.m_Control != null))
            {
                best = candidate;
            }
        }

        static bool EvaluateComposite(string composite, InputBinding[] list, int from, int to, out Candidate result)
        {
            result = new Candidate { m_Found = true };
            float pressPoint = InputSystem.k_DefaultButtonPressPoint;
            InputControl driver = null;
            float driverValue = 0f;
            switch (composite.ToLowerInvariant())
            {
                case "2dvector":
                case "dpad":
                {
                    float up = Part(list, from, to, "up", ref driver, ref driverValue) >= pressPoint ? 1f : 0f;
                    float down = Part(list, from, to, "down", ref driver, ref driverValue) >= pressPoint ? 1f : 0f;
                    float left = Part(list, from, to, "left", ref driver, ref driverValue) >= pressPoint ? 1f : 0f;
                    float right = Part(list, from, to, "right", ref driver, ref driverValue) >= pressPoint ? 1f : 0f;
                    var vector = new Vector2(right - left, up - down);
                    if (vector.x != 0f && vector.y != 0f)
                    {
                        vector = vector.normalized;
                    }
                    result.m_Value = vector;
                    result.m_Magnitude = vector.magnitude;
                    break;
                }
                case "1daxis":
                case "axis":
                {
                    float negative = Part(list, from, to, "negative", ref driver, ref driverValue);
                    float positive = Part(list, from, to, "positive", ref driver, ref driverValue);
                    float value = Math.Clamp(positive - negative, -1f, 1f);
                    result.m_Value = value;
                    result.m_Magnitude = Math.Abs(value);
                    break;
                }
                case "buttonwithonemodifier":
                case "onemodifier":
                {
                    InputControl ignored = null;
                    float ignoredValue = 0f;
                    float modifier = Part(list, from, to, "modifier", ref ignored, ref ignoredValue);
                    float button = Math.Max(Part(list, from, to, "button", ref driver, ref driverValue),
                        Part(list, from, to, "binding", ref driver, ref driverValue));
                    float value = modifier >= pressPoint ? button : 0f;
                    result.m_Value = value;
                    result.m_Magnitude = Math.Abs(value);
                    break;
                }
                case "buttonwithtwomodifiers":
                case "twomodifiers":
                {
                    InputControl ignored = null;
                    float ignoredValue = 0f;
                    float first = Part(list, from, to, "modifier1", ref ignored, ref ignoredValue);
                    float second = Part(list, from, to, "modifier2", ref ignored, ref ignoredValue);
                    float button = Math.Max(Part(list, from, to, "button", ref driver, ref driverValue),
                        Part(list, from, to, "binding", ref driver, ref driverValue));
                    float value = first >= pressPoint && second >= pressPoint ? button : 0f;
                    result.m_Value = value;
                    result.m_Magnitude = Math.Abs(value);
                    break;
                }
                default:
                    return false;
            }
            result.m_Control = driver;
            return true;
        }

        // The largest value among the controls bound to one named part of a composite.
        static float Part(InputBinding[] list, int from, int to, string partName, ref InputControl driver, ref float driverValue)
        {
            float best = 0f;
            for (int j = from; j < to; j++)
            {
                if (!string.Equals(list[j].name, partName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                s_PartControls.Clear();
                InputSystem.FindControls(list[j].effectivePath, s_PartControls);
                foreach (InputControl control in s_PartControls)
                {
                    float value = control is AxisControl axis ? axis.ReadValue() : Math.Max(0f, control.EvaluateMagnitude());
                    if (value > best)
                    {
                        best = value;
                    }
                    if (value > driverValue)
                    {
                        driverValue = value;
                        driver = control;
                    }
                }
            }
            return best;
        }

        internal static TValue ConvertValue<TValue>(object value, InputAction action) where TValue : struct
        {
            if (value == null)
            {
                return default(TValue);
            }
            if (value is TValue typed)
            {
                return typed;
            }
            if (value is float number)
            {
                if (typeof(TValue) == typeof(double))
                {
                    return (TValue)(object)(double)number;
                }
                if (typeof(TValue) == typeof(int))
                {
                    return (TValue)(object)(int)number;
                }
                if (typeof(TValue) == typeof(bool))
                {
                    return (TValue)(object)(number >= InputSystem.k_DefaultButtonPressPoint);
                }
            }
            throw new InvalidOperationException("Cannot read value of type '" + typeof(TValue).Name + "' from action '"
                + (action != null ? action.ToString() : "?") + "' (its value is a '" + value.GetType().Name + "')");
        }

        public struct CallbackContext
        {
            internal InputAction m_Action;
            internal InputActionPhase m_Phase;
            internal InputControl m_Control;
            internal object m_Value;
            internal double m_Time;

            public InputAction action => m_Action;

            public InputControl control => m_Control;

            public TValue ReadValue<TValue>() where TValue : struct => ConvertValue<TValue>(m_Value, m_Action);

            public override string ToString()
            {
                return "{ action=" + m_Action + " phase=" + m_Phase + " time=" + m_Time + " control=" + m_Control + " value=" + m_Value + " }";
            }
        }
    }
}
