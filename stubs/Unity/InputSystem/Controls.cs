// Stand-in for UnityEngine.InputSystem.Controls (Input System package): axis, button, key, vector, stick, dpad, delta and
// touch controls, each reading floats from its device's state at its byte offset.
using System;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem.Controls
{
    public class AxisControl : InputControl<float>
    {
        internal static readonly FourCC k_FormatFloat = new FourCC('F', 'L', 'T');

        public AxisControl()
        {
            m_StateSize = 4;
            m_Format = k_FormatFloat;
        }

        internal override float ReadValueFrom(byte[] state) => StateBytes.ReadFloat(state, m_StateOffset);

        internal override void WriteValueTo(byte[] state, float value) => StateBytes.WriteFloat(state, m_StateOffset, value);

        internal override float MagnitudeIn(byte[] state) => Math.Abs(ReadValueFrom(state));
    }

    public class ButtonControl : AxisControl
    {
        internal float pressPoint = -1f;

        // The update number (InputSystem.Update count) in which the button last went down.
        internal int m_PressedUpdate = -1;

        internal float pressPointOrDefault => pressPoint > 0f ? pressPoint : InputSystem.k_DefaultButtonPressPoint;

        internal bool IsValueConsideredPressed(float value) => value >= pressPointOrDefault;

        public bool isPressed => IsValueConsideredPressed(ReadValue());

        public bool wasPressedThisFrame => m_Device != null && m_PressedUpdate == InputSystem.s_UpdateCount;
    }

    public class KeyControl : ButtonControl
    {
        internal Key keyCode { get; set; }
    }

    // A button that reads as pressed when either of two other buttons is (Keyboard.shiftKey and friends).
    internal sealed class EitherButtonControl : ButtonControl
    {
        internal ButtonControl m_First;
        internal ButtonControl m_Second;

        internal override float ReadValueFrom(byte[] state)
        {
            return Math.Max(m_First.ReadValueFrom(state), m_Second.ReadValueFrom(state));
        }

        internal override void WriteValueTo(byte[] state, float value) => m_First.WriteValueTo(state, value);
    }

    public class Vector2Control : InputControl<Vector2>
    {
        internal static readonly FourCC k_FormatVector2 = new FourCC('V', 'E', 'C', '2');

        internal AxisControl x { get; set; }

        internal AxisControl y { get; set; }

        public Vector2Control()
        {
            m_StateSize = 8;
            m_Format = k_FormatVector2;
        }

        internal override void OnSetup()
        {
            x = AddChild<AxisControl>("x", "Axis", m_StateOffset);
            y = AddChild<AxisControl>("y", "Axis", m_StateOffset + 4);
        }

        internal override Vector2 ReadValueFrom(byte[] state)
        {
            return new Vector2(StateBytes.ReadFloat(state, m_StateOffset), StateBytes.ReadFloat(state, m_StateOffset + 4));
        }

        internal override void WriteValueTo(byte[] state, Vector2 value)
        {
            StateBytes.WriteFloat(state, m_StateOffset, value.x);
            StateBytes.WriteFloat(state, m_StateOffset + 4, value.y);
        }

        internal override float MagnitudeIn(byte[] state) => ReadValueFrom(state).magnitude;
    }

    public class StickControl : Vector2Control
    {
    }

    public class DeltaControl : Vector2Control
    {
        internal override bool ResetsEachUpdate => true;
    }

    public class DpadControl : Vector2Control
    {
        public ButtonControl up { get; internal set; }

        public ButtonControl down { get; internal set; }

        public ButtonControl left { get; internal set; }

        public ButtonControl right { get; internal set; }

        public DpadControl()
        {
            m_StateSize = 16;
        }

        internal override void OnSetup()
        {
            up = AddChild<ButtonControl>("up", "Button", m_StateOffset);
            down = AddChild<ButtonControl>("down", "Button", m_StateOffset + 4);
            left = AddChild<ButtonControl>("left", "Button", m_StateOffset + 8);
            right = AddChild<ButtonControl>("right", "Button", m_StateOffset + 12);
        }

        internal override Vector2 ReadValueFrom(byte[] state)
        {
            float h = (right.IsValueConsideredPressed(right.ReadValueFrom(state)) ? 1f : 0f)
                - (left.IsValueConsideredPressed(left.ReadValueFrom(state)) ? 1f : 0f);
            float v = (up.IsValueConsideredPressed(up.ReadValueFrom(state)) ? 1f : 0f)
                - (down.IsValueConsideredPressed(down.ReadValueFrom(state)) ? 1f : 0f);
            var value = new Vector2(h, v);
            return h != 0f && v != 0f ? value.normalized : value;
        }

        internal override void WriteValueTo(byte[] state, Vector2 value)
        {
            up.WriteValueTo(state, value.y > 0f ? 1f : 0f);
            down.WriteValueTo(state, value.y < 0f ? 1f : 0f);
            left.WriteValueTo(state, value.x < 0f ? 1f : 0f);
            right.WriteValueTo(state, value.x > 0f ? 1f : 0f);
        }
    }

    internal class TouchPhaseControl : InputControl<TouchPhase>
    {
        public TouchPhaseControl()
        {
            m_StateSize = 4;
        }

        internal override TouchPhase ReadValueFrom(byte[] state) => (TouchPhase)StateBytes.ReadInt(state, m_StateOffset);

        internal override void WriteValueTo(byte[] state, TouchPhase value) => StateBytes.WriteInt(state, m_StateOffset, (int)value);
    }

    // One finger: press, position, delta and phase. Its own value (ReadValueAsObject) is the position.
    public class TouchControl : InputControl
    {
        internal const int k_SizeInBytes = 24;

        public ButtonControl press { get; internal set; }

        internal Vector2Control position { get; set; }

        internal Vector2Control delta { get; set; }

        internal TouchPhaseControl phase { get; set; }

        public TouchControl()
        {
            m_StateSize = k_SizeInBytes;
        }

        internal override object ReadValueAsObject() => position != null ? position.ReadValue() : Vector2.zero;

        internal override object ReadObjectFrom(byte[] state) => position.ReadValueFrom(state);

        internal override void OnSetup()
        {
            press = AddChild<ButtonControl>("press", "Button", m_StateOffset);
            position = AddChild<Vector2Control>("position", "Vector2", m_StateOffset + 4);
            delta = AddChild<Vector2Control>("delta", "Vector2", m_StateOffset + 12);
            phase = AddChild<TouchPhaseControl>("phase", "TouchPhase", m_StateOffset + 20);
        }
    }
}

namespace UnityEngine.InputSystem
{
    public enum TouchPhase
    {
        None,
        Began,
        Moved,
        Ended,
        Canceled,
        Stationary
    }
}
