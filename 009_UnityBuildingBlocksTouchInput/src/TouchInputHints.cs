/*
 * Holds two process-wide input hints in static fields that the rig reads on every visibility
 * check; only code in this assembly can set or reset them.
 */
using UnityEngine;

namespace Unity.BuildingBlocks.TouchInput
{
    /// <summary>
    /// The two presence hints behind TouchShowWhen: whether a touchscreen is present, and whether the most recent input
    /// was a touch.
    /// </summary>
    public static class TouchInputHints
    {
        /// <summary>
        /// Null means nothing has been reported yet, which defers to the platform's mobile flag.
        /// </summary>
        static bool? s_TouchscreenPresent;
        static bool s_LastInputWasTouch = true;

        /// <summary>
        /// Whether a touchscreen has been reported; until one value has been set, isMobilePlatform.
        /// </summary>
        public static bool TouchscreenPresent
        {
            get => s_TouchscreenPresent ?? UnityEngine.Device.Application.isMobilePlatform;
            internal set => s_TouchscreenPresent = value;
        }

        /// <summary>
        /// Whether a touch, not any other kind of input, arrived most recently. Starts true so a TouchscreenPresent window
        /// begins shown.
        /// </summary>
        public static bool LastInputWasTouch
        {
            get => s_LastInputWasTouch;
            internal set => s_LastInputWasTouch = value;
        }

        /// <summary>
        /// Returns both hints to their starting state, so the touchscreen answer falls back to the
        /// mobile flag again.
        /// </summary>
        internal static void Reset()
        {
            s_TouchscreenPresent = null;
            s_LastInputWasTouch = true;
        }
    }
}
