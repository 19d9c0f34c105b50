/*
 * Turns the TouchRig on the same GameObject into a registered Input System device, and feeds that
 * device one full state event before every input update. Activate collects the rig's own controls
 * and plans a layout. It registers a layout builder under "TouchRig", adds the device, and builds
 * one Slot per planned entry. Publish then has each Slot write its stick value or button state
 * into a reused persistent event buffer, and queues that buffer. Rig changes only set a dirty
 * flag: the next Publish re-plans and rebuilds the device only if the plan differs. A static field
 * lets only one bridge be live at a time, and Deactivate unhooks everything and removes the
 * device.
 */
using System;
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;

namespace Unity.BuildingBlocks.TouchInput
{
    /// <summary>
    /// Publishes a Touch Rig's controls as a virtual input device, so gameplay reads a
    /// rig the same way it reads a gamepad.
    /// </summary>
    [RequireComponent(typeof(TouchRig))]
    [DisallowMultipleComponent]
    [AddComponentMenu("Building Blocks/Touch Input/Touch Input Bridge")]
    public sealed class TouchInputBridge : MonoBehaviour
    {
        /// <summary>
        /// The live bridge. Activate sets it, Deactivate clears it only while it still points here,
        /// and ResetStatics clears it at startup.
        /// </summary>
        static TouchInputBridge s_Active;

        public static TouchInputBridge Active => s_Active;

        [SerializeField, Tooltip("Action asset the inspector writes this rig's bindings " +
            "into, or empty for the scene's asset or project-wide actions.")]
        InputActionAsset m_Actions;

        TouchRig m_Rig;
        /// <summary>
        /// Refilled by every collection rather than allocated anew, since the dirty check collects
        /// on every flagged update.
        /// </summary>
        readonly List<TouchControl> m_Found = new List<TouchControl>();
        /// <summary>
        /// Warnings from the most recent layout plan, cleared before each plan.
        /// </summary>
        readonly List<string> m_Problems = new List<string>();

        TouchRigLayout.Entry[] m_Entries = Array.Empty<TouchRigLayout.Entry>();
        Slot[] m_Slots = Array.Empty<Slot>();
        TouchRigDevice m_Device;
        /// <summary>
        /// Persistent buffer holding the device's state event. CreateDevice allocates it and
        /// DestroyDevice disposes it, and m_Event points into it, so m_Event is reset to default
        /// whenever the buffer goes.
        /// </summary>
        NativeArray<byte> m_EventBuffer;
        InputEventPtr m_Event;
        /// <summary>
        /// Created once on first activation, so the instance added to the events in Activate is the
        /// same one removed in Deactivate.
        /// </summary>
        Action m_OnBeforeUpdate;
        Action<TouchRig> m_OnControlsChanged;
        TouchInputBridge m_BlockedBy;
        /// <summary>
        /// True only between a successful Activate and the matching Deactivate; every entry point
        /// checks it so nothing runs or subscribes twice.
        /// </summary>
        bool m_Live;
        /// <summary>
        /// Set by the rig's ControlsChanged event and consumed by the next Publish.
        /// </summary>
        bool m_Dirty;
        int m_RebuildCount;

        /// <summary>The device this bridge publishes, and that gameplay reads.</summary>
        public TouchRigDevice Device => m_Device;

        /// <summary>
        /// Asset this bridge's rig resolves its controls' read actions against, and that
        /// <see cref="TouchRebinding"/> and the resolution preview target. <c>null</c>
        /// means the scene's single asset, or else the project-wide actions.
        /// </summary>
        public InputActionAsset Actions { get => m_Actions; set => m_Actions = value; }

        /// <summary>The control set the device is built from.</summary>
        public TouchRig Rig => m_Rig != null ? m_Rig : GetComponent<TouchRig>();

        /// <summary>The bridge already active, when enabling this one did nothing.</summary>
        internal TouchInputBridge BlockedBy => m_BlockedBy;

        /// <summary>The device's controls, in layout order.</summary>
        internal IReadOnlyList<TouchRigLayout.Entry> Entries => m_Entries;

        /// <summary>
        /// Times the device has been rebuilt because the control set changed, after it
        /// is made. 0 for a rig left alone.
        /// </summary>
        internal int RebuildCount => m_RebuildCount;

        /// <summary>
        /// Whether <see cref="Publish"/> has work to do, so the preview does not
        /// republish a bridge that has nothing to send.
        /// </summary>
        internal bool HasPendingChanges => m_Dirty;

        /// <summary>
        /// Re-reads the Rig and remakes the device. Safe mid-game: the next update
        /// publishes from it.
        /// </summary>
        public void Rebuild()
        {
            // There is no device to replace when not live. Unlike ApplyPendingChanges, this always
            // rebuilds, even if the plan is unchanged.
            if (!m_Live)
                return;

            CollectControls(m_Rig, m_Found);
            RebuildFrom(m_Found);
        }

        /// <summary>
        /// Writes all the device's slots and queues the event. Runs on
        /// <see cref="InputSystem.onBeforeUpdate"/>; safe to call by hand, which is how
        /// the preview drives the device from the edit loop.
        /// </summary>
        public void Publish()
        {
            // Pending rig changes are settled first, so the event is written through slots that
            // match the current controls.
            if (m_Dirty && m_Live)
                ApplyPendingChanges();

            // Before activation or after Deactivate there is no device or buffer to write.
            if (m_Device == null || !m_EventBuffer.IsCreated)
                return;

            // Every slot writes into the same event, so each update queues the device's whole
            // state, not just what changed.
            for (int i = 0; i < m_Slots.Length; i++)
                m_Slots[i].Write(m_Event);

            m_Event.time = InputState.currentTime;
            InputSystem.QueueEvent(m_Event);
        }

        void OnEnable() => Activate();

        void OnDisable() => Deactivate();

        /// <summary>Registers and starts publishing, unless another bridge already has.</summary>
        internal void Activate()
        {
            if (m_Live)
                return;

            // Two bridges cannot share a rig: its rebind listener, dirty flag and ended
            // touches belong to one of them. Say so instead of failing quietly later.
            if (s_Active != null && s_Active != this)
            {
                m_BlockedBy = s_Active;
                Debug.LogWarning($"TouchInputBridge '{name}': '{s_Active.name}' already " +
                    "publishes a rig as <TouchRig>, and there is one bridge at a time. This " +
                    "one is disabled; remove it or disable the other first.", this);
                // Disabling calls OnDisable, and so Deactivate, which returns at once because
                // m_Live is still false, leaving the active bridge untouched.
                enabled = false;
                return;
            }

            m_Live = true;
            m_BlockedBy = null;
            s_Active = this;
            m_Rig = GetComponent<TouchRig>();
            m_OnBeforeUpdate ??= Publish;
            m_OnControlsChanged ??= OnControlsChanged;

            CollectControls(m_Rig, m_Found);
            CreateDevice(m_Found);

            InputSystem.onBeforeUpdate += m_OnBeforeUpdate;

            // A change to the rig may come before its own configuration has settled, so
            // settle on the Input System's thread, at flush, instead of inside
            // OnValidate. Several in a frame still rebuild once.
            if (m_Rig != null)
                m_Rig.ControlsChanged += m_OnControlsChanged;
        }

        /// <summary>Stops publishing, removing the device.</summary>
        internal void Deactivate()
        {
            if (!m_Live)
                return;

            m_Live = false;
            // Any pending change is dropped with the device; the next Activate reads the rig
            // afresh anyway.
            m_Dirty = false;

            InputSystem.onBeforeUpdate -= m_OnBeforeUpdate;
            if (m_Rig != null)
                m_Rig.ControlsChanged -= m_OnControlsChanged;

            DestroyDevice();
            // A bridge that was never the active one must not clear another's claim.
            if (s_Active == this)
                s_Active = null;
        }

        /// <summary>
        /// Only flags the change; the work waits for Publish, so a burst of changes in one frame is
        /// checked once.
        /// </summary>
        void OnControlsChanged(TouchRig rig) => m_Dirty = true;

        internal void ApplyPendingChanges()
        {
            // Cleared before the check, so one batch of changes is examined once whether or not it
            // leads to a rebuild.
            m_Dirty = false;

            if (!m_Live)
                return;

            CollectControls(m_Rig, m_Found);
            // If the re-plan matches entry for entry, the device, its slots and its event buffer
            // survive, along with any latched presses.
            if (SameControls(m_Found))
                return;

            RebuildFrom(m_Found);
        }

        /// <summary>
        /// Whether the controls are still the device's: the same ones, in the same
        /// order, with the same names. Then the device is left alone.
        /// </summary>
        bool SameControls(List<TouchControl> controls)
        {
            m_Problems.Clear();
            // The plan's problems are collected but not logged here; CreateDevice logs them again
            // if a rebuild follows.
            var layout = TouchRigLayout.Plan(controls, m_Problems);
            if (layout.Length != m_Entries.Length)
                return false;

            for (int i = 0; i < layout.Length; i++)
            {
                var a = layout[i];
                var b = m_Entries[i];
                // Entries are compared position by position, so the same controls in a new order
                // count as a change.
                if (a.Control != b.Control || a.Kind != b.Kind
                    || !string.Equals(a.Name, b.Name, StringComparison.Ordinal)
                    || !string.Equals(a.DisplayName, b.DisplayName, StringComparison.Ordinal))
                    return false;
            }

            return true;
        }

        void RebuildFrom(List<TouchControl> controls)
        {
            // Every collected control except joysticks is cancelled before the device is swapped.
            // Null entries, such as destroyed objects, are skipped.
            for (int i = 0; i < controls.Count; i++)
            {
                var control = controls[i];
                if (control != null && control is not TouchJoystick)
                    control.Cancel();
            }

            DestroyDevice();
            CreateDevice(controls);
            // Counts only replacements; the first CreateDevice in Activate does not add to it.
            m_RebuildCount++;
        }

        void CreateDevice(List<TouchControl> controls)
        {
            // The device is about to reflect the rig as read now, so any pending flag is stale.
            m_Dirty = false;

            m_Problems.Clear();
            var entries = TouchRigLayout.Plan(controls, m_Problems);
            foreach (var problem in m_Problems)
                Debug.LogWarning($"TouchInputBridge '{name}': {problem}", this);
            m_Entries = entries;

            // The builder captures this plan's entries. Re-registering "TouchRig" on every
            // creation makes AddDevice build the device from the current controls.
            InputSystem.RegisterLayoutBuilder(() => TouchRigLayout.Build(entries), "TouchRig");
            m_Device = (TouchRigDevice)InputSystem.AddDevice("TouchRig");
            // One Slot per entry, in the same order as m_Entries.
            m_Slots = new Slot[entries.Length];
            for (int i = 0; i < entries.Length; i++)
                m_Slots[i] = new Slot(entries[i], m_Device);
            // StateEvent.From sizes a buffer for the device's state and points m_Event at it.
            // Persistent allocation lets the buffer live across frames until DestroyDevice.
            m_EventBuffer = StateEvent.From(m_Device, out m_Event, Allocator.Persistent);
        }

        void DestroyDevice()
        {
            // Slots detach first, so button Pressed handlers stop writing into slots that are
            // being thrown away.
            for (int i = 0; i < m_Slots.Length; i++)
                m_Slots[i].Detach();
            m_Slots = Array.Empty<Slot>();
            m_Entries = Array.Empty<TouchRigLayout.Entry>();

            // Removed only if the device is still added, so a device already taken out of the
            // Input System is not removed twice.
            if (m_Device != null && m_Device.added)
                InputSystem.RemoveDevice(m_Device);
            m_Device = null;

            if (m_EventBuffer.IsCreated)
                m_EventBuffer.Dispose();
            m_Event = default;
        }

        /// <summary>
        /// Gathers the rig's controls, skipping any that belong to a nested rig: that
        /// rig has its own bridge and its own device.
        /// </summary>
        internal static void CollectControls(TouchRig rig, List<TouchControl> into)
        {
            into.Clear();
            if (rig == null)
                return;

            // The true argument includes inactive children.
            rig.GetComponentsInChildren(true, into);
            // Walking backward lets RemoveAt drop items without shifting the ones still to visit.
            for (int i = into.Count - 1; i >= 0; i--)
            {
                // Keeps a control only if its nearest TouchRig is this one. Example: in Rig A >
                // Rig B > Button, the button's nearest rig is B, so A's list drops it.
                if (into[i].GetComponentInParent<TouchRig>(true) != rig)
                    into.RemoveAt(i);
            }
        }

        /// <summary>
        /// Binds one planned entry to the matching child control on the device, and writes that
        /// control's value each publish.
        /// </summary>
        sealed class Slot
        {
            readonly TouchRigLayout.Kind m_Kind;
            readonly TouchControl m_Source;
            readonly TouchJoystick m_Joystick;
            readonly TouchButton m_Button;
            readonly StickControl m_Stick;
            readonly ButtonControl m_Pressed;
            readonly Action m_OnPressed;
            /// <summary>
            /// Latched by the button's Pressed event, so a tap that starts and ends between two
            /// publishes still reaches the device.
            /// </summary>
            bool m_PressedSincePublish;

            public Slot(in TouchRigLayout.Entry entry, TouchRigDevice device)
            {
                m_Kind = entry.Kind;
                m_Source = entry.Control;

                switch (m_Kind)
                {
                    case TouchRigLayout.Kind.Stick:
                        m_Joystick = (TouchJoystick)entry.Control;
                        m_Stick = device.TryGetChildControl<StickControl>(entry.Name);
                        break;

                    case TouchRigLayout.Kind.Button:
                        m_Pressed = device.TryGetChildControl<ButtonControl>(entry.Name);
                        // A Button-kind control that is not a TouchButton gets no latch; it is
                        // read only through IsPressed.
                        m_Button = entry.Control as TouchButton;
                        if (m_Button != null)
                        {
                            m_OnPressed = () => m_PressedSincePublish = true;
                            m_Button.Pressed += m_OnPressed;
                        }
                        break;
                }
            }

            /// <summary>Writes this control's state into the frame's event.</summary>
            public void Write(InputEventPtr stateEvent)
            {
                switch (m_Kind)
                {
                    case TouchRigLayout.Kind.Stick:
                        // A destroyed or missing joystick writes zero.
                        m_Stick.WriteValueIntoEvent(
                            m_Joystick != null ? m_Joystick.Value : Vector2.zero, stateEvent);
                        break;

                    case TouchRigLayout.Kind.Button:
                        // Example: a tap pressed and released between publishes leaves IsPressed
                        // false but the latch true, so this update writes 1. The latch then
                        // clears, and the next update writes 0 unless the control is still held.
                        bool pressed = m_PressedSincePublish
                            || (m_Source != null && m_Source.IsPressed);
                        m_PressedSincePublish = false;
                        m_Pressed.WriteValueIntoEvent(pressed ? 1f : 0f, stateEvent);
                        break;
                }
            }

            public void Detach()
            {
                if (m_Button != null)
                    m_Button.Pressed -= m_OnPressed;
            }
        }

        /// <summary>
        /// Runs at play start before any scene loads, so a static left over from an earlier session
        /// is never taken for a live bridge.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => s_Active = null;
    }
}
