/*
 * Tracks whether the player last used touch or physical controls, and whether a touchscreen
 * exists, by listening to every Input System event and device change and writing the result into
 * TouchInputHints. Install runs before the first scene loads: it drops any earlier subscription,
 * resets the hints, subscribes, and then takes a first touchscreen reading. Uninstall reverses
 * this and resets the hints again. Events from the touch rig's own device are ignored, so the
 * virtual gamepad never counts as physical input.
 */
using System;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;

namespace Unity.BuildingBlocks.TouchInput
{
    /// <summary>
    /// Keeps <see cref="TouchInputHints"/> current: it has <c>onEvent</c> to read and the
    /// hints do not.
    /// </summary>
    static class TouchInputHintsReporter
    {
        /// <summary>
        /// Actuation a gamepad, joystick or keyboard control must pass to count as a press, so
        /// small stick movement does not switch the hints to physical.
        /// </summary>
        const float k_PressMagnitude = 0.5f;

        static Action<InputEventPtr, InputDevice> s_OnEvent;
        static Action<InputDevice, InputDeviceChange> s_OnDeviceChange;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void InstallOnLoad() => Install();

        /// <summary>Installs the event reporting.</summary>
        internal static void Install()
        {
            // Uninstalling first means a second Install replaces the handlers instead of
            // subscribing them twice.
            Uninstall();
            TouchInputHints.Reset();

            s_OnEvent = OnEvent;
            // Any device change, including an add or a removal, re-reads Touchscreen.current.
            s_OnDeviceChange = (_, __) => UpdateTouchscreen();
            InputSystem.onEvent += s_OnEvent;
            InputSystem.onDeviceChange += s_OnDeviceChange;
            UpdateTouchscreen();
        }

        /// <summary>Uninstalls the event reporting.</summary>
        internal static void Uninstall()
        {
            if (s_OnEvent != null)
                InputSystem.onEvent -= s_OnEvent;
            if (s_OnDeviceChange != null)
                InputSystem.onDeviceChange -= s_OnDeviceChange;
            s_OnEvent = null;
            s_OnDeviceChange = null;
            TouchInputHints.Reset();
        }

        static void UpdateTouchscreen() =>
            TouchInputHints.TouchscreenPresent = Touchscreen.current != null;

        static void OnEvent(InputEventPtr eventPtr, InputDevice device)
        {
            // The rig device's events come from the bridge's on-screen controls and would
            // otherwise read as gamepad presses.
            if (device == null || device is TouchRigDevice)
                return;

            // Only device state events carry presses.
            if (!eventPtr.IsA<StateEvent>() && !eventPtr.IsA<DeltaStateEvent>())
                return;

            if (device is Touchscreen)
            {
                // Any state event from a touchscreen counts as touch, whether or not it contains a
                // press.
                TouchInputHints.LastInputWasTouch = true;
            }

            // In the editor a mouse click stands in for a touch.
            else if (device is Mouse)
            {
                // Only in the editor, and only for a click; mouse movement alone changes nothing.
                if (Application.isEditor && eventPtr.HasButtonPress())
                    TouchInputHints.LastInputWasTouch = true;
            }
            else if (device is Gamepad || device is Joystick || device is Keyboard)
            {
                // With buttonControlsOnly false, any control past 0.5 counts, including sticks and
                // triggers, not just buttons.
                if (eventPtr.HasButtonPress(k_PressMagnitude, false))
                    TouchInputHints.LastInputWasTouch = false;
            }
        }
    }
}
