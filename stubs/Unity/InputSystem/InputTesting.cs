// Stand-in helper (no Unity counterpart): lets the host (the Player and the tests) script input. Values are queued as
// delta state events and applied at the next InputSystem.Update, the way a platform backend feeds Unity's Input System.
using System;
using System.Collections.Generic;
using System.Globalization;
using Unity.Collections;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;

namespace UnityEngine.InputSystem
{
    internal static class InputTesting
    {
        // Adds a Keyboard and a Mouse (and a Gamepad / Touchscreen when asked) unless one is there, and makes each current.
        // The mouse comes last, so it is Pointer.current until a touch arrives.
        internal static void EnsureDevices(bool gamepad, bool touchscreen)
        {
            InputSystem.EnsureHooked();
            if (gamepad)
            {
                Ensure<Gamepad>();
            }
            if (touchscreen)
            {
                Ensure<Touchscreen>();
            }
            Ensure<Keyboard>();
            Ensure<Mouse>();
        }

        // Buttons take 1 (pressed) or 0 (released); axes any float.
        internal static void Set(string path, float value)
        {
            InputControl control = Resolve(path);
            if (control == null)
            {
                return;
            }
            if (control is InputControl<float> axis)
            {
                Queue(axis, value);
            }
            else if (control is InputControl<Vector2> vector)
            {
                Queue(vector, new Vector2(value, 0f));
            }
            else if (control is InputControl<TouchPhase> phase)
            {
                Queue(phase, (TouchPhase)(int)value);
            }
            else
            {
                Debug.LogWarning("InputTesting: '" + path + "' (" + control + ") does not take a number.");
            }
        }

        // <Mouse>/delta, <Mouse>/position, <Mouse>/scroll, <Gamepad>/leftStick, <Touchscreen>/primaryTouch/position...
        internal static void Set(string path, Vector2 value)
        {
            InputControl control = Resolve(path);
            if (control == null)
            {
                return;
            }
            if (control is InputControl<Vector2> vector)
            {
                Queue(vector, value);
            }
            else if (control is TouchControl touch)
            {
                Queue(touch.position, value);
            }
            else if (control is InputControl<float> axis)
            {
                Queue(axis, value.x);
            }
            else
            {
                Debug.LogWarning("InputTesting: '" + path + "' (" + control + ") does not take a vector.");
            }
        }

        // The value as a script writes it: "1", "0.5", "(40,0)", "(960, 540)"; false when it is neither.
        internal static bool Set(string path, string value)
        {
            string text = (value ?? string.Empty).Trim();
            if (text.StartsWith("(", StringComparison.Ordinal) && text.EndsWith(")", StringComparison.Ordinal))
            {
                string[] parts = text.Substring(1, text.Length - 2).Split(',');
                if (parts.Length == 2
                    && float.TryParse(parts[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                    && float.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float y))
                {
                    Set(path, new Vector2(x, y));
                    return true;
                }
                return false;
            }
            if (float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float number))
            {
                Set(path, number);
                return true;
            }
            return false;
        }

        // Back to no devices, layouts, queued events or enabled actions (also run on EngineLoop.Reset).
        internal static void ResetAll()
        {
            InputSystem.ResetAll();
        }

        static void Ensure<TDevice>() where TDevice : InputDevice
        {
            foreach (InputDevice device in InputSystem.devices)
            {
                if (device.GetType() == typeof(TDevice))
                {
                    device.MakeCurrent();
                    return;
                }
            }
            InputSystem.AddDevice<TDevice>();
        }

        // The control a path names; when several devices match, the one most recently current wins.
        static InputControl Resolve(string path)
        {
            InputSystem.EnsureHooked();
            List<InputControl> matches = InputSystem.FindControls(path);
            InputControl best = null;
            foreach (InputControl control in matches)
            {
                if (best == null || control.device.m_CurrentStamp > best.device.m_CurrentStamp)
                {
                    best = control;
                }
            }
            if (best == null)
            {
                Debug.LogWarning("InputTesting: no control matches '" + path + "' (is the device added? InputTesting.EnsureDevices).");
            }
            return best;
        }

        static void Queue<TValue>(InputControl<TValue> control, TValue value) where TValue : struct
        {
            NativeArray<byte> buffer = DeltaStateEvent.From(control, out InputEventPtr eventPtr, Allocator.Temp);
            control.WriteValueIntoEvent(value, eventPtr);
            InputSystem.QueueEvent(eventPtr);
            buffer.Dispose();
        }
    }
}
