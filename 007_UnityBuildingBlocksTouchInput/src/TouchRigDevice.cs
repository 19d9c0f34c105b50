/*
 * Exposes a rig device whose controls are looked up by action id, and tracks its latest current
 * instance in a static. Ids become control names through TouchRigLayout.ControlName, the same
 * naming the rebinding paths use. The static is set on MakeCurrent, cleared on removal and reset
 * at subsystem registration.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace Unity.BuildingBlocks.TouchInput
{
    /// <summary>
    /// The runtime <see cref="InputDevice"/> behind a <c>&lt;TouchRig&gt;</c> that the action asset's bindings
    /// or the player's <see cref="TouchRebinding"/> overrides resolve against. Its buttons are
    /// <see cref="ButtonControl"/>s and its joysticks <see cref="StickControl"/>s, found by action id; on
    /// <see cref="MakeCurrent"/> the device also becomes <see cref="current"/>.
    /// </summary>
    public sealed class TouchRigDevice : InputDevice
    {
        /// <summary>
        /// The rig device most recently made current — set by the device itself on <see cref="MakeCurrent"/>,
        /// cleared on removal.
        /// </summary>
        public static TouchRigDevice current { get; private set; }

        /// <summary>The control name behind an action id.</summary>
        /// <returns>The name a <c>&lt;TouchRig&gt;</c> binding path must address; <c>""</c> for a non-conformant id.</returns>
        public static string ControlNameFor(string actionId)
        {
            return TouchRigLayout.ControlName(actionId);
        }

        /// <summary>The exact binding path an action id drives — <c>&lt;TouchRig&gt;/&lt;action id&gt;</c>.</summary>
        public static string BindingPathFor(string actionId)
        {
            // For example, an id whose control name is jump yields <TouchRig>/jump.
            return "<TouchRig>/" + ControlNameFor(actionId);
        }

        /// <summary>The mirrored joystick by action id, or <c>null</c> when no such control is loaded.</summary>
        public StickControl Stick(string actionId)
        {
            return Find<StickControl>(actionId);
        }

        /// <summary>The mirrored button by action id, or <c>null</c> when no such control is loaded.</summary>
        public ButtonControl Button(string actionId)
        {
            return Find<ButtonControl>(actionId);
        }

        // The device records itself as current whenever the Input System makes it current.
        public override void MakeCurrent()
        {
            base.MakeCurrent();
            // Set after the base call, so current changes only once the Input System has made the
            // device current.
            current = this;
        }

        protected override void OnRemoved()
        {
            base.OnRemoved();
            // Cleared only when this device is the one recorded, so removing an older rig leaves a
            // newer one current.
            if (current == this) current = null;
        }

        T Find<T>(string actionId) where T : InputControl
        {
            string name = ControlNameFor(actionId);
            // An id with no control name answers null without a lookup.
            return name.Length == 0 ? null : TryGetChildControl<T>(name);
        }

        // Static state survives domain reload (Enter Play Mode options); a new play session must not begin
        // with another session's rig still answering as current.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            current = null;
        }
    }
}
