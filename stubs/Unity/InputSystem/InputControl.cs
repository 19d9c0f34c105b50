// Stand-in for UnityEngine.InputSystem.InputControl and InputControl<TValue> (Input System package): a named node in a
// device's control tree that reads its value from the device's state bytes at its byte offset.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public abstract class InputControl
    {
        internal string m_Name = string.Empty;
        internal string m_DisplayName;
        internal string m_Layout = string.Empty;
        internal InputDevice m_Device;
        internal InputControl m_Parent;
        internal readonly List<InputControl> m_Children = new List<InputControl>();
        internal int m_StateOffset;
        internal int m_StateSize;
        internal FourCC m_Format;
        // Noisy controls (pointer position and delta) change without the user meaning to press anything.
        internal bool m_Noisy;

        internal InputControl()
        {
        }

        public string name => m_Name;

        internal string displayName => string.IsNullOrEmpty(m_DisplayName) ? m_Name : m_DisplayName;

        public InputDevice device => m_Device;

        internal string path => m_Parent == null ? "/" + m_Name : m_Parent.path + "/" + m_Name;

        internal abstract object ReadValueAsObject();

        internal float EvaluateMagnitude()
        {
            return m_Device != null ? MagnitudeIn(m_Device.m_State) : -1f;
        }

        public InputControl TryGetChildControl(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return null;
            }
            string[] parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
            InputControl current = this;
            foreach (string part in parts)
            {
                InputControl next = null;
                foreach (InputControl child in current.m_Children)
                {
                    if (part == "*" || string.Equals(child.m_Name, part, StringComparison.OrdinalIgnoreCase))
                    {
                        next = child;
                        break;
                    }
                }
                if (next == null)
                {
                    return null;
                }
                current = next;
            }
            return current;
        }

        public TControl TryGetChildControl<TControl>(string path) where TControl : InputControl
        {
            return TryGetChildControl(path) as TControl;
        }

        public override string ToString() => m_Layout + ":" + path;

        // The value this control has in a given copy of its device's state.
        internal abstract object ReadObjectFrom(byte[] state);

        // How far the control is actuated in a given state; -1 for controls that have no magnitude.
        internal virtual float MagnitudeIn(byte[] state) => -1f;

        // Creates the control's own children (x/y of a vector, the parts of a touch...).
        internal virtual void OnSetup()
        {
        }

        // True for controls whose value is a per-update accumulation that returns to zero at each update.
        internal virtual bool ResetsEachUpdate => false;

        internal TControl AddChild<TControl>(string childName, string childLayout, int offset) where TControl : InputControl, new()
        {
            var control = new TControl();
            AttachChild(control, childName, childLayout, offset);
            return control;
        }

        internal void AttachChild(InputControl control, string childName, string childLayout, int offset)
        {
            control.m_Name = childName;
            control.m_Layout = childLayout;
            control.m_Parent = this;
            control.m_Device = m_Device;
            control.m_StateOffset = offset;
            m_Children.Add(control);
            control.OnSetup();
        }

        internal bool IsOrIsUnder<TControl>() where TControl : InputControl
        {
            for (InputControl c = this; c != null; c = c.m_Parent)
            {
                if (c is TControl)
                {
                    return true;
                }
            }
            return false;
        }
    }

    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        public TValue ReadValue()
        {
            return m_Device != null ? ReadValueFrom(m_Device.m_State) : default(TValue);
        }

        internal override object ReadValueAsObject() => ReadValue();

        internal override object ReadObjectFrom(byte[] state) => ReadValueFrom(state);

        internal abstract TValue ReadValueFrom(byte[] state);

        internal abstract void WriteValueTo(byte[] state, TValue value);
    }

    // Reads and writes the plain values the stand-in keeps in device state (little-endian floats and ints).
    internal static class StateBytes
    {
        internal static float ReadFloat(byte[] state, int offset)
        {
            if (state == null || offset < 0 || offset + 4 > state.Length)
            {
                return 0f;
            }
            return BitConverter.ToSingle(state, offset);
        }

        internal static void WriteFloat(byte[] state, int offset, float value)
        {
            if (state == null || offset < 0 || offset + 4 > state.Length)
            {
                return;
            }
            BitConverter.TryWriteBytes(new Span<byte>(state, offset, 4), value);
        }

        internal static int ReadInt(byte[] state, int offset)
        {
            if (state == null || offset < 0 || offset + 4 > state.Length)
            {
                return 0;
            }
            return BitConverter.ToInt32(state, offset);
        }

        internal static void WriteInt(byte[] state, int offset, int value)
        {
            if (state == null || offset < 0 || offset + 4 > state.Length)
            {
                return;
            }
            BitConverter.TryWriteBytes(new Span<byte>(state, offset, 4), value);
        }
    }
}
