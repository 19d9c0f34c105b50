// Stand-in for UnityEngine.InputSystem.InputControlExtensions (Input System package): writing a control's value into a
// state event, and asking whether an event presses a button (a control whose value the event changes to past a threshold).
using System;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;

namespace UnityEngine.InputSystem
{
    public static class InputControlExtensions
    {
        public static void WriteValueIntoEvent<TValue>(this InputControl<TValue> control, TValue value, InputEventPtr eventPtr) where TValue : struct
        {
            if (control == null)
            {
                throw new ArgumentNullException(nameof(control));
            }
            if (!eventPtr.valid)
            {
                throw new ArgumentNullException(nameof(eventPtr));
            }
            InputDevice device = control.device;
            InputEventData data = eventPtr.m_Data;
            if (device == null || (data.m_Type != StateEvent.Type && data.m_Type != DeltaStateEvent.Type))
            {
                throw new ArgumentException("Event must be a state or delta state event for the control's device", nameof(eventPtr));
            }
            byte[] full = Overlay(device, data);
            control.WriteValueTo(full, value);
            int length = Math.Min(data.m_State.Length, full.Length - data.m_StateOffset);
            if (length > 0)
            {
                Array.Copy(full, data.m_StateOffset, data.m_State, 0, length);
            }
        }

        public static bool HasButtonPress(this InputEventPtr eventPtr, float magnitude = -1f, bool buttonControlsOnly = true)
        {
            if (!eventPtr.valid || (!eventPtr.IsA<StateEvent>() && !eventPtr.IsA<DeltaStateEvent>()))
            {
                return false;
            }
            InputDevice device = InputSystem.GetDeviceById(eventPtr.deviceId);
            if (device == null)
            {
                return false;
            }
            byte[] after = Overlay(device, eventPtr.m_Data);
            foreach (InputControl control in device.m_AllControls)
            {
                if (buttonControlsOnly && !(control is ButtonControl))
                {
                    continue;
                }
                if (control is TouchControl || control.m_Noisy)
                {
                    continue;
                }
                float actuation = control.MagnitudeIn(after);
                if (actuation < 0f)
                {
                    continue;
                }
                float threshold = magnitude >= 0f ? magnitude
                    : control is ButtonControl button ? button.pressPointOrDefault : InputSystem.k_DefaultButtonPressPoint;
                if (actuation >= threshold && !Equals(control.ReadObjectFrom(after), control.ReadObjectFrom(device.m_State)))
                {
                    return true;
                }
            }
            return false;
        }

        // The device's current state with the event's bytes laid over it.
        static byte[] Overlay(InputDevice device, InputEventData data)
        {
            var full = (byte[])device.m_State.Clone();
            int start = Math.Clamp(data.m_StateOffset, 0, full.Length);
            int length = Math.Min(data.m_State.Length, full.Length - start);
            if (length > 0)
            {
                Array.Copy(data.m_State, 0, full, start, length);
            }
            return full;
        }
    }
}
