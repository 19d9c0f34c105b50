/*
 * Keeps the list of controls registered beneath it and answers lookups by ActionId, always
 * returning the earliest registered match. Controls add and remove themselves when enabled and
 * disabled, and every change to the list or to a name raises ControlsChanged so listeners can
 * refresh. Visibility is computed on demand from ShowOn, ShowWhen and the platform and input
 * hints, and disabling the rig cancels all its controls.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.BuildingBlocks.TouchInput
{
    /// <summary>
    /// When a rig shows on a matching platform: always, with a touchscreen, or after the last input was a touch.
    /// </summary>
    public enum TouchShowWhen
    {
        Always,
        TouchscreenPresent,
        LastInputWasTouch
    }

    /// <summary>
    /// Root of a set of touch controls: holds every control registered beneath it in registration order and decides where
    /// and when they are shown.
    /// </summary>
    [AddComponentMenu("Building Blocks/Touch Input/Touch Rig")]
    [DisallowMultipleComponent]
    public sealed class TouchRig : MonoBehaviour
    {
        [SerializeField]
        [Tooltip("Platforms that show these controls; untick ones played with a gamepad or keyboard.")]
        TouchPlatforms m_ShowOn = TouchPlatform.All;

        [SerializeField]
        [Tooltip("When the controls show: always, with a touchscreen, or after the last input was a touch.")]
        TouchShowWhen m_ShowWhen;

        readonly List<TouchControl> m_Controls = new List<TouchControl>();
        /// <summary>
        /// Ids already warned about, so a duplicate id warns only once for the rig's lifetime.
        /// </summary>
        readonly HashSet<string> m_ReportedDuplicates = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>The platforms these controls appear on.</summary>
        public TouchPlatforms ShowOn { get => m_ShowOn; set => m_ShowOn = value; }

        /// <summary>When they appear, given a platform ShowOn already allows.</summary>
        public TouchShowWhen ShowWhen { get => m_ShowWhen; set => m_ShowWhen = value; }

        /// <summary>
        /// True when the current platform and ShowOn agree and ShowWhen is satisfied right now. Evaluated on every read.
        /// </summary>
        public bool IsShown => ShouldShow(m_ShowOn, m_ShowWhen, TouchPlatform.Current, TouchInputHints.TouchscreenPresent, TouchInputHints.LastInputWasTouch);

        /// <summary>The platform test and the presence test as a pure function, so every (Platforms x Show When) cell is testable without a device.</summary>
        public static bool ShouldShow(TouchPlatforms showOn, TouchShowWhen when, TouchPlatforms current, bool touchscreenPresent, bool lastInputWasTouch)
        {
            // Example: a ShowOn of Android and IOS fails here on WebMobile whatever ShowWhen says.
            // On Android with TouchscreenPresent, the result is the touchscreen hint.
            if ((showOn & current) == 0)
                return false;
            switch (when)
            {
                case TouchShowWhen.TouchscreenPresent: return touchscreenPresent;
                case TouchShowWhen.LastInputWasTouch: return lastInputWasTouch;
                // Any other ShowWhen value shows as soon as the platform matches.
                default: return true;
            }
        }

        /// <summary>Registered controls in registration order.</summary>
        public IReadOnlyList<TouchControl> Controls => m_Controls;

        /// <summary>Fired after a control registers, deregisters, is renamed or is destroyed.</summary>
        public event Action<TouchRig> ControlsChanged;

        /// <summary>
        /// Cancels every registered control, so each one returns to rest and notifies if it was not already there.
        /// </summary>
        public void CancelAll()
        {
            for (int i = 0; i < m_Controls.Count; ++i)
            {
                // Unity's null test also skips destroyed controls that are still listed.
                if (m_Controls[i] != null)
                    m_Controls[i].Cancel();
            }
        }

        /// <summary>Finds the first registered control of type T whose ActionId is actionId, or null.</summary>
        /// <typeparam name="T">TouchControl subtype to return.</typeparam>
        /// <param name="actionId">Exact ActionId to match; empty and null return null without a search.</param>
        public T Get<T>(string actionId) where T : TouchControl
        {
            if (string.IsNullOrEmpty(actionId))
                return null;
            for (int i = 0; i < m_Controls.Count; ++i)
            {
                // The type test comes first, so a control with the right name but another type is
                // passed over, and a later control of type T can still match.
                if (m_Controls[i] is T control && string.Equals(control.ActionId, actionId, StringComparison.Ordinal))
                    return control;
            }
            return null;
        }

        /// <summary>Like Get, for a control of any type.</summary>
        /// <param name="actionId">Exact ActionId to match.</param>
        public TouchControl Find(string actionId)
        {
            if (string.IsNullOrEmpty(actionId))
                return null;
            for (int i = 0; i < m_Controls.Count; ++i)
            {
                TouchControl control = m_Controls[i];
                if (control != null && string.Equals(control.ActionId, actionId, StringComparison.Ordinal))
                    return control;
            }
            return null;
        }

        /// <summary>Warns once per id when a control reuses an ActionId already registered, then appends the control in registration order.</summary>
        internal void Register(TouchControl control)
        {
            // Controls already listed are ignored, which keeps each control in the list once.
            if (control == null || m_Controls.Contains(control))
                return;

            string id = control.ActionId;
            // Empty ids are not checked, since Get and Find never match them.
            if (!string.IsNullOrEmpty(id) && !m_ReportedDuplicates.Contains(id))
            {
                for (int i = 0; i < m_Controls.Count; ++i)
                {
                    TouchControl other = m_Controls[i];
                    if (other == null || !string.Equals(other.ActionId, id, StringComparison.Ordinal))
                        continue;

                    m_ReportedDuplicates.Add(id);
                    // The warning names the earlier control because lookups scan in registration
                    // order and stop at the first match.
                    Debug.LogWarning($"TouchRig '{name}': '{other.name}' and '{control.name}' both use ActionId \"{id}\". " +
                        $"Get<T>(\"{id}\") returns '{other.name}'; give the other a different id.", this);
                    break;
                }
            }

            // A duplicate is still added; it stays reachable through Controls, but not by name
            // while the earlier one is listed.
            m_Controls.Add(control);
            NotifyControlsChanged();
        }

        internal void Unregister(TouchControl control)
        {
            // Notifies only when the control was actually in the list.
            if (m_Controls.Remove(control))
                NotifyControlsChanged();
        }

        internal void NotifyControlsChanged() => ControlsChanged?.Invoke(this);

        /// <summary>
        /// Resets every control, and with it any stick value, when the rig is disabled.
        /// </summary>
        void OnDisable() => CancelAll();
    }
}
