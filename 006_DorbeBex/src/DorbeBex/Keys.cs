/*
 * Turns the current keyboard, mouse and gamepad into per-frame game actions. Every property reads
 * its device live and treats a missing device as not pressed, so any mix of devices works. Most
 * actions are true only on the frame a key or button goes down, so callers must poll them every
 * frame. Several actions share buttons, such as Enter and gamepad south for both Continue and
 * Offer; which one applies is left to the caller.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace DorbeBex
{
    // Input reads via the new Input System. Both schemes always work.
    public static class Keys
    {
        /// <summary>
        /// Re-evaluated on every access, so a device plugged in or removed mid-game is picked up
        /// with no cached reference.
        /// </summary>
        static Keyboard K => Keyboard.current;
        static Mouse M => Mouse.current;
        static Gamepad G => Gamepad.current;

        /// <summary>
        /// Shares gamepad west with CallLie; on keyboard the two are told apart by E and L.
        /// </summary>
        public static bool Interact
        {
            get
            {
                bool k = K != null && K.eKey.wasPressedThisFrame;
                bool p = G != null && G.buttonWest.wasPressedThisFrame;
                return k || p;
            }
        }

        /// <summary>
        /// Enter and gamepad south also fire Offer, so both read true on the same frame.
        /// </summary>
        public static bool Continue
        {
            get
            {
                bool k = K != null && (K.spaceKey.wasPressedThisFrame || K.enterKey.wasPressedThisFrame);
                bool p = G != null && G.buttonSouth.wasPressedThisFrame;
                return k || p;
            }
        }

        /// <summary>
        /// Gamepad east also fires Refuse.
        /// </summary>
        public static bool Back
        {
            get
            {
                bool k = K != null && (K.escapeKey.wasPressedThisFrame || K.backspaceKey.wasPressedThisFrame);
                bool p = G != null && G.buttonEast.wasPressedThisFrame;
                return k || p;
            }
        }

        public static bool Offer
        {
            get
            {
                bool k = K != null && K.enterKey.wasPressedThisFrame;
                bool p = G != null && G.buttonSouth.wasPressedThisFrame;
                return k || p;
            }
        }

        public static bool Refuse
        {
            get
            {
                bool k = K != null && K.xKey.wasPressedThisFrame;
                bool p = G != null && G.buttonEast.wasPressedThisFrame;
                return k || p;
            }
        }

        public static bool CallLie
        {
            get
            {
                bool k = K != null && K.lKey.wasPressedThisFrame;
                bool p = G != null && G.buttonWest.wasPressedThisFrame;
                return k || p;
            }
        }

        public static bool Inspect
        {
            get
            {
                bool k = K != null && K.iKey.wasPressedThisFrame;
                bool p = G != null && G.buttonNorth.wasPressedThisFrame;
                return k || p;
            }
        }

        public static bool Lamp
        {
            get
            {
                bool k = K != null && K.fKey.wasPressedThisFrame;
                bool p = G != null && G.leftShoulder.wasPressedThisFrame;
                return k || p;
            }
        }

        /// <summary>
        /// Click is true on the press frame only; Drag stays true while the button is held.
        /// </summary>
        public static bool Click => M != null && M.leftButton.wasPressedThisFrame;
        public static bool Drag => M != null && M.leftButton.isPressed;
        /// <summary>
        /// Movement since the previous frame, or zero with no mouse.
        /// </summary>
        public static Vector2 MouseDelta => M != null ? M.delta.ReadValue() : Vector2.zero;
        public static Vector2 MousePos => M != null ? M.position.ReadValue() : Vector2.zero;
        /// <summary>
        /// Only vertical scroll is read; horizontal scroll is dropped.
        /// </summary>
        public static float Scroll => M != null ? M.scroll.ReadValue().y : 0;

        // Stepper-style ±1 (shift ±10): A/Left/S/Down decrement, D/Right/W/Up increment,
        // scroll and D-pad map too.
        public static int Adjust
        {
            get
            {
                // Contributions add up, so opposing inputs on one frame cancel: D with A gives 0,
                // and Shift+D with a scroll up gives 11.
                int step = 0;
                if (K != null)
                {
                    // Shift scales only keyboard steps; the gamepad adds +10 through the right
                    // shoulder and has no matching -10.
                    int f = K.shiftKey.isPressed ? 10 : 1;
                    if (K.dKey.wasPressedThisFrame || K.rightArrowKey.wasPressedThisFrame || K.wKey.wasPressedThisFrame || K.upArrowKey.wasPressedThisFrame) step += f;
                    if (K.aKey.wasPressedThisFrame || K.leftArrowKey.wasPressedThisFrame || K.sKey.wasPressedThisFrame || K.downArrowKey.wasPressedThisFrame) step -= f;
                }
                if (G != null)
                {
                    if (G.dpad.right.wasPressedThisFrame || G.dpad.up.wasPressedThisFrame) step++;
                    if (G.dpad.left.wasPressedThisFrame || G.dpad.down.wasPressedThisFrame) step--;
                    if (G.rightShoulder.wasPressedThisFrame) step += 10;
                }
                float s = Scroll;
                // A 0.1 dead band ignores tiny scroll values; any larger scroll counts as a single
                // step, whatever its size.
                if (s > 0.1f) step++; else if (s < -0.1f) step--;
                return step;
            }
        }

        // The stroke alphabet — which stroke was just pressed, if any.
        public static Stroke StrokePressed
        {
            get
            {
                // Checks run Down, Up, Left, Right and return on the first hit, so two strokes on
                // one frame yield only the earlier one, and the keyboard wins over the D-pad.
                if (K != null)
                {
                    if (K.sKey.wasPressedThisFrame || K.downArrowKey.wasPressedThisFrame) return Stroke.Down;
                    if (K.wKey.wasPressedThisFrame || K.upArrowKey.wasPressedThisFrame) return Stroke.Up;
                    if (K.aKey.wasPressedThisFrame || K.leftArrowKey.wasPressedThisFrame) return Stroke.Left;
                    if (K.dKey.wasPressedThisFrame || K.rightArrowKey.wasPressedThisFrame) return Stroke.Right;
                }
                if (G != null)
                {
                    if (G.dpad.down.wasPressedThisFrame) return Stroke.Down;
                    if (G.dpad.up.wasPressedThisFrame) return Stroke.Up;
                    if (G.dpad.left.wasPressedThisFrame) return Stroke.Left;
                    if (G.dpad.right.wasPressedThisFrame) return Stroke.Right;
                }
                return Stroke.None;
            }
        }
    }
}
