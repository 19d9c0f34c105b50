/*
 * Keeps one static record of the input device kind the player last used, fed by the Input System's
 * raw event stream. At subsystem registration, InstallOnLoad unhooks any earlier handler and
 * clears subscribers. It then picks a starting kind from the platform and hooks OnEvent. OnEvent
 * ignores non-state events, maps the sending device to a kind, and passes it to Set, which raises
 * Changed only when the kind actually differs.
 */
using System;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;

namespace Unity.BuildingBlocks.Gameplay
{
    public static class InputDeviceTracker
    {
        const float k_PressMagnitude = 0.5f;

        static Action<InputEventPtr, InputDevice> s_OnEvent;
        static InputDeviceKind s_Current;

        public static InputDeviceKind Current => s_Current;

        public static event Action<InputDeviceKind> Changed;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void InstallOnLoad()
        {
            // Removing the stored delegate first means running this method again never leaves two
            // handlers registered.
            if (s_OnEvent != null)
            {
                InputSystem.onEvent -= s_OnEvent;
            }

            // Listeners from an earlier run are dropped, so only subscribers added after this
            // point are notified.
            Changed = null;

            s_Current = UsesARightLayout() ? InputDeviceKind.ARightGamepad
                : Application.isMobilePlatform && Touchscreen.current != null ? InputDeviceKind.Touch
                : InputDeviceKind.KeyboardMouse;

            // The delegate is kept in a field so that exactly this instance can be removed on the
            // next run.
            s_OnEvent = OnEvent;
            InputSystem.onEvent += s_OnEvent;
        }

        const string k_ARightPlatformPrefix = "Switch";

        static void OnEvent(InputEventPtr eventPtr, InputDevice device)
        {
            // Only state and delta-state events carry control values, so all other event types are
            // skipped.
            if (device == null || (!eventPtr.IsA<StateEvent>() && !eventPtr.IsA<DeltaStateEvent>()))
            {
                return;
            }

            switch (device)
            {
                case Touchscreen:
                    Set(InputDeviceKind.Touch);
                    break;
                // A gamepad event counts only when some control in it passes k_PressMagnitude
                // (0.5), so an input at 0.3, for example, leaves the current kind unchanged.
                case Gamepad when eventPtr.HasButtonPress(k_PressMagnitude, false):
                    Set(UsesARightLayout() ? InputDeviceKind.ARightGamepad : InputDeviceKind.Gamepad);
                    break;
                // With the default check, mouse movement without a button or key press does not
                // switch to KeyboardMouse.
                case Keyboard or Mouse when eventPtr.HasButtonPress():
                    Set(InputDeviceKind.KeyboardMouse);
                    break;
            }
        }

        static bool UsesARightLayout()
        {
            return Application.platform.ToString().StartsWith(k_ARightPlatformPrefix, StringComparison.Ordinal);
        }

        static void Set(InputDeviceKind kind)
        {
            // Returning on an unchanged kind keeps Changed from firing on every press from the
            // same device.
            if (s_Current == kind)
            {
                return;
            }

            s_Current = kind;
            Changed?.Invoke(kind);
        }
    }
}
