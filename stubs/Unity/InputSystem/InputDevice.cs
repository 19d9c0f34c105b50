// Stand-in for UnityEngine.InputSystem.InputDevice (Input System package): the root control of a device, owning the
// state bytes its controls read, with add/remove/current hooks and an id.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public class InputDevice : InputControl
    {
        internal const int InvalidDeviceId = 0;

        static int s_CurrentCounter;

        internal int m_DeviceId;
        internal bool m_Added;
        internal byte[] m_State = Array.Empty<byte>();
        internal byte[] m_PreviousState = Array.Empty<byte>();
        internal int m_LastUpdate = -1;
        internal int m_CurrentStamp;
        internal FourCC m_StateFormat;
        internal string[] m_LayoutChain = Array.Empty<string>();
        internal readonly List<InputControl> m_AllControls = new List<InputControl>();
        internal readonly List<ButtonControl> m_Buttons = new List<ButtonControl>();
        internal readonly List<InputControl> m_ResettingControls = new List<InputControl>();

        public InputDevice()
        {
            m_Device = this;
        }

        public bool added => m_Added;

        public bool wasUpdatedThisFrame => m_LastUpdate == InputSystem.s_UpdateCount;

        internal override object ReadValueAsObject() => m_State.Clone();

        internal override object ReadObjectFrom(byte[] state) => state.Clone();

        public virtual void MakeCurrent()
        {
            m_CurrentStamp = ++s_CurrentCounter;
        }

        internal virtual void OnAdded()
        {
        }

        protected virtual void OnRemoved()
        {
        }

        internal void CallOnAdded() => OnAdded();

        internal void CallOnRemoved() => OnRemoved();

        // Built-in devices create their controls here; devices made from a registered layout get theirs from it.
        internal virtual void BuildControls()
        {
        }

        // After the update's events have been applied (the touchscreen works out touch phases here).
        internal virtual void AfterEvents()
        {
        }

        // Walks the control tree once the controls exist: lists them, sizes the state.
        internal void FinishSetup(int minimumStateSize)
        {
            m_AllControls.Clear();
            m_Buttons.Clear();
            m_ResettingControls.Clear();
            int size = Math.Max(0, minimumStateSize);
            Collect(this, ref size);
            m_State = new byte[size];
            m_PreviousState = new byte[size];
        }

        void Collect(InputControl control, ref int size)
        {
            foreach (InputControl child in control.m_Children)
            {
                child.m_Device = this;
                m_AllControls.Add(child);
                if (child is ButtonControl button)
                {
                    m_Buttons.Add(button);
                }
                if (child.ResetsEachUpdate)
                {
                    m_ResettingControls.Add(child);
                }
                size = Math.Max(size, child.m_StateOffset + child.m_StateSize);
                Collect(child, ref size);
            }
        }
    }

    public enum InputDeviceChange
    {
        Added,
        Removed,
    }
}
