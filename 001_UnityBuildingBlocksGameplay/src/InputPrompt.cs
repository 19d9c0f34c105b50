/*
 * Shows a world-anchored press prompt and fires its events when the player presses. Each frame,
 * Update calls Tick, which picks the device look from the style, works out Hidden, Hint or Full,
 * and hands the result to a view made on demand. The state comes from ComputeState: the
 * ShowWhileEnabled component, the player's control lock, the colliders currently in the zone, and
 * the camera's distance to the anchor. The button action and the zone's enter and exit events are
 * wired in OnEnable and unwired in OnDisable, with m_Live gating rewiring from the setters. Both a
 * button press and a touch tap end in Fire, which only runs once the state is Full.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;

namespace Unity.BuildingBlocks.Gameplay
{
    /// <summary>
    /// Inspector attribute that renames a field's label without changing how
    /// it serializes, so existing scene and prefab data keeps loading.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class InspectorLabelAttribute : PropertyAttribute
    {
        /// <summary>
        /// The label the inspector shows in place of the field's own name.
        /// </summary>
        public readonly string Name;

        public InspectorLabelAttribute(string name)
        {
            Name = name;
        }
    }

    /// <summary>
    /// One device's look: its glyph, the text drawn in it, and which prompt
    /// text to show, so "Press E" can become "Tap to open" on touch and
    /// nothing at all on a device that cannot use it.
    /// </summary>
    [Serializable]
    public sealed class InputPromptDeviceLook
    {
        /// <summary>
        /// Checked before m_GlyphText, so setting an image here makes the glyph text unused.
        /// </summary>
        [SerializeField, Tooltip("Glyph image, such as the E key or the A button. Wins over Glyph Text.")]
        Sprite m_Glyph;

        [SerializeField, Tooltip("Text drawn in the glyph box when there is no glyph image, such as \"Tap\". Empty with no image shows no glyph box.")]
        string m_GlyphText;

        [SerializeField, Tooltip("Replaces the prompt's label on this device, such as \"Tap to open\". Empty keeps the prompt's label.")]
        string m_Label;

        [SerializeField, Tooltip("Show nothing on this device, hint dot included.")]
        bool m_Hide;

        /// <summary>
        /// Creates a look with the given glyph text.
        /// </summary>
        public InputPromptDeviceLook(string glyphText)
        {
            m_GlyphText = glyphText;
        }

        public Sprite Glyph { get => m_Glyph; set => m_Glyph = value; }
        public string GlyphText { get => m_GlyphText; set => m_GlyphText = value; }
        public string Label { get => m_Label; set => m_Label = value; }
        public bool Hide { get => m_Hide; set => m_Hide = value; }

        /// <summary>
        /// True once anything in this row has been set. An untouched A-Right
        /// row falls back to Gamepad.
        /// </summary>
        internal bool IsSet =>
            m_Glyph != null || !string.IsNullOrEmpty(m_GlyphText) || !string.IsNullOrEmpty(m_Label) || m_Hide;
    }

    /// <summary>
    /// The press prompt: a button glyph and a label beside a world point.
    /// While the player is inside the zone, the button or a tap on the prompt
    /// fires On Pressed.
    /// </summary>
    /// <remarks>
    /// Each device has its own glyph and prompt text in the style: "Press E"
    /// can become "Tap to open" on touch, and a hidden device shows nothing.
    /// </remarks>
    [AddComponentMenu("Building Blocks/Input Prompt (Experimental)")]
    [DisallowMultipleComponent]
    public sealed class InputPrompt : MonoBehaviour, ISerializationCallbackReceiver
    {
        /// <summary>Forces one device's look, for testing. Auto follows the device the player last used.</summary>
        public enum DevicePreview
        {
            /// <summary>
            /// Auto must stay first: Device subtracts one from the other values to turn them into
            /// InputDeviceKind.
            /// </summary>
            Auto,
            KeyboardMouse,
            Gamepad,
            Touch,

            [InspectorName("A-Right Gamepad")]
            ARightGamepad,
        }

        /// <summary>
        /// The initializer gives each new component its own inline action bound to E and the
        /// gamepad south button.
        /// </summary>
        [SerializeField, Tooltip("The button that fires On Pressed. Use Reference to point at your input asset's Interact action.")]
        InputActionProperty m_Button = new InputActionProperty(DefaultInputAction());

        [SerializeField, Tooltip("The full prompt shows and the button works while the player is inside this volume.")]
        TriggerVolume m_Zone;

        [SerializeField, Tooltip("Where the prompt sits in the world, such as the door handle. Empty uses this object.")]
        Transform m_Anchor;

        [SerializeField, Tooltip("Hidden while this component is off, and only the dot shows while it turns a press away, such as an Interactable the player is not looking at. Empty shows it regardless.")]
        Behaviour m_ShowWhileEnabled;

        [SerializeField, Tooltip("Short description shown next to the glyph, such as \"Open\".")]
        string m_Label = "Interact";

        [SerializeField, Tooltip("Glyphs, text and backgrounds per device. Empty uses plain E, A and Tap.")]
        InputPromptStyle m_Style;

        [SerializeField, Tooltip("Replaces the built-in look: a prefab with a component that implements IInputPromptView.")]
        GameObject m_ViewPrefab;

        [SerializeField, Tooltip("Show a small dot before the player reaches the zone.")]
        bool m_ShowHint = true;

        [SerializeField, Min(0f), Tooltip("The dot shows when the camera is closer than this to the anchor, in metres.")]
        float m_HintDistance = 6f;

        [SerializeField, Tooltip("Force one device's glyph, for testing. Auto follows the device the player used last.")]
        DevicePreview m_Preview;

        [SerializeField, Tooltip("Runs when the button is pressed, or the prompt tapped, while the full prompt shows.")]
        UnityEvent m_OnPressed = new UnityEvent();

        /// <summary>
        /// Created lazily by Style and shared by every prompt that has no style assigned.
        /// </summary>
        static InputPromptStyle s_DefaultStyle;

        // Set by an optional view package, such as the uGUI one.
        internal static Func<InputPrompt, IInputPromptView> s_DefaultViewFactory;

        /// <summary>
        /// Colliders currently inside m_Zone, with no duplicates. Filled from the zone's events and
        /// occupant list, cleared on every unwire, and pruned of destroyed colliders by
        /// PlayerInZone.
        /// </summary>
        readonly List<Collider> m_InZone = new List<Collider>();
        /// <summary>
        /// The volume whose events are subscribed now. It can differ from m_Zone until WireZone
        /// runs, so UnwireZone unsubscribes from this one.
        /// </summary>
        TriggerVolume m_ListeningTo;
        InputAction m_WiredAction;
        /// <summary>
        /// True only for inline actions, so UnwireInput disables an action this prompt enabled but
        /// leaves a referenced asset action enabled.
        /// </summary>
        bool m_OwnsWiredAction;
        IInputPromptView m_View;
        GameObject m_ViewInstance;
        bool m_WarnedNoView;
        InputPromptState m_State;
        /// <summary>
        /// True between OnEnable and OnDisable. The Zone and Button setters only rewire while it is
        /// set, and OnEnable wires whatever was stored while the component was disabled.
        /// </summary>
        bool m_Live;

        /// <summary>
        /// Runs after the player has pressed while the full prompt is showing,
        /// before On Pressed.
        /// </summary>
        public event Action<InputPrompt> Pressed;

        /// <summary>
        /// Runs when the button is pressed, or the prompt is tapped, while the
        /// full prompt is showing. Never fires on its own.
        /// </summary>
        public UnityEvent OnPressed => m_OnPressed;

        /// <summary>
        /// Which prompt is on screen: hidden, the hint dot, or the full prompt.
        /// </summary>
        public InputPromptState State => m_State;

        /// <summary>
        /// Replaces the prompt's zone and moves the listening to it.
        /// </summary>
        public TriggerVolume Zone
        {
            get => m_Zone;
            set
            {
                if (m_Zone == value)
                {
                    return;
                }

                // Unwiring always happens, even when disabled, so the old zone never keeps calling
                // into this prompt.
                UnwireZone();
                m_Zone = value;
                if (m_Live)
                {
                    WireZone();
                }
            }
        }

        /// <summary>
        /// Replaces the prompt's button and moves the listening to it.
        /// </summary>
        public InputActionProperty Button
        {
            get => m_Button;
            set
            {
                // Runs even when the same value is set again. WireInput then subscribes afresh, so
                // the handler is still attached only once.
                UnwireInput();
                m_Button = value;
                if (m_Live)
                {
                    WireInput();
                }
            }
        }

        /// <summary>
        /// Replaces the prompt's label text, so one shared prompt can read for
        /// whichever action its controller says is possible now.
        /// </summary>
        public string Label { get => m_Label; set => m_Label = value; }

        /// <summary>Replaces the world point the prompt sits beside.</summary>
        public Transform Anchor
        {
            get => m_Anchor != null ? m_Anchor : transform;
            set => m_Anchor = value;
        }

        /// <summary>
        /// Hidden while this component is off, and only the dot shows while
        /// it has turned a press away.
        /// </summary>
        public Behaviour ShowWhileEnabled { get => m_ShowWhileEnabled; set => m_ShowWhileEnabled = value; }

        /// <summary>Shows the hint dot from far away.</summary>
        public bool ShowHint { get => m_ShowHint; set => m_ShowHint = value; }

        /// <summary>
        /// The dot shows when the camera is closer than this to the anchor,
        /// in metres.
        /// </summary>
        public float HintDistance { get => m_HintDistance; set => m_HintDistance = Mathf.Max(0f, value); }

        /// <summary>Glyphs, text and backgrounds per device.</summary>
        public InputPromptStyle Style
        {
            get
            {
                // An assigned asset wins. Otherwise every prompt without a style shares one
                // runtime instance with the built-in defaults.
                if (m_Style != null)
                {
                    return m_Style;
                }

                if (s_DefaultStyle == null)
                {
                    // HideAndDontSave: never saved with a scene.
                    s_DefaultStyle = ScriptableObject.CreateInstance<InputPromptStyle>();
                    s_DefaultStyle.hideFlags = HideFlags.HideAndDontSave;
                }

                return s_DefaultStyle;
            }
            set => m_Style = value;
        }

        /// <summary>The device the prompt is showing, with the preview applied.</summary>
        public InputDeviceKind Device
        {
            get
            {
                // A forced preview overrides the tracked device. Gamepad (2) is cast to
                // InputDeviceKind value 1, so both enums must keep the same order after Auto.
                if (m_Preview != DevicePreview.Auto)
                {
                    return (InputDeviceKind)((int)m_Preview - 1);
                }

                return InputDeviceTracker.Current;
            }
        }

        /// <summary>
        /// Fires the prompt from a script, but only while the full prompt is
        /// showing on a device that is not hidden.
        /// </summary>
        public void Press()
        {
            // Both the button path and any script call pass through here, so a hidden device or a
            // non-Full state never fires.
            if (Style.For(Device).Hide || ComputeState() != InputPromptState.Full)
            {
                return;
            }

            Fire();
        }

        void Fire()
        {
            // The C# event runs before the UnityEvent. A handler that throws in Pressed stops On
            // Pressed from running.
            Pressed?.Invoke(this);
            m_OnPressed.Invoke();
        }

        void OnEnable()
        {
            m_Live = true;
            WireZone();
            WireInput();
        }

        void OnDisable()
        {
            m_Live = false;
            UnwireInput();
            UnwireZone();
            // Clearing the state here keeps State from reporting a stale Full after the component
            // is disabled.
            m_State = InputPromptState.Hidden;
            ReleaseView();
        }

        void Update()
        {
            Tick();
        }

        /// <summary>
        /// One frame's prompt state and drawing, testable without player loop.
        /// </summary>
        internal void Tick()
        {
            var device = Device;
            var style = Style;
            var look = style.For(device);
            // A hidden device skips ComputeState altogether, so neither the zone, the lock nor the
            // distance matters for it.
            m_State = look.Hide ? InputPromptState.Hidden : ComputeState();

            // Once a view exists, it still receives Hidden states so it can clear itself. The
            // early return only avoids creating a view that would show nothing.
            if (m_State == InputPromptState.Hidden && m_View == null)
            {
                // Nothing to show, so no view is created yet.
                return;
            }

            var view = EnsureView();
            if (view == null)
            {
                return;
            }

            // A per-device label, such as "Tap to open", replaces the prompt's own label. An empty
            // one keeps m_Label.
            var label = string.IsNullOrEmpty(look.Label) ? m_Label : look.Label;
            view.Present(m_State, new InputPromptContent(this, Anchor, device, look.Glyph, look.GlyphText, label, style));

            // Tapping only counts on the touch look with the full prompt showing. The press must
            // start this frame, and its screen position must fall inside the view, so a held
            // finger fires once.
            if (m_State == InputPromptState.Full && device == InputDeviceKind.Touch)
            {
                var pointer = Pointer.current;
                if (pointer != null && pointer.press.wasPressedThisFrame
                    && view.Contains(pointer.position.ReadValue()))
                {
                    Fire();
                }
            }
        }

        InputPromptState ComputeState()
        {
            // A gate component that is disabled, or whose object is inactive, hides everything,
            // hint dot included. With no gate assigned, this check is skipped.
            if (m_ShowWhileEnabled != null && !(m_ShowWhileEnabled.enabled && m_ShowWhileEnabled.gameObject.activeInHierarchy))
            {
                return InputPromptState.Hidden;
            }

            // inZone can be true while player is null, when the live occupant has no
            // KinematicMover above it. The fallback below then looks the player up another way.
            var player = PlayerInZone(out var inZone);

            // Falls back to finding the player when nobody is in the zone.
            if (player == null)
            {
                player = InteractionUtility.FindPlayer();
            }

            var controlLock = player != null ? player.GetComponent<IControlLock>() : null;
            // A locked player hides the prompt even inside the zone. With no player found, or no
            // IControlLock on it, this check is skipped.
            if (controlLock != null && controlLock.IsLocked)
            {
                return InputPromptState.Hidden;
            }

            if (inZone)
            {
                // A gate that refuses the press drops the prompt to the dot, or to nothing when
                // the camera is out of range. This way the player sees that something is there but
                // cannot use it yet.
                if (m_ShowWhileEnabled != null && m_ShowWhileEnabled is IPressGate gate && !gate.AdmitsPress())
                {
                    return HintOrHidden();
                }

                return InputPromptState.Full;
            }

            return HintOrHidden();
        }

        InputPromptState HintOrHidden()
        {
            if (m_ShowHint)
            {
                var eye = InteractionUtility.Eye();
                // Compares squared lengths to avoid a square root. With HintDistance 6, the limit
                // is 36, so a camera 5 m away (25) shows the dot and one 7 m away (49) does not.
                if (eye != null && (eye.position - Anchor.position).sqrMagnitude <= m_HintDistance * m_HintDistance)
                {
                    return InputPromptState.Hint;
                }
            }

            return InputPromptState.Hidden;
        }

        /// <summary>
        /// The player inside the zone, if any, pruning dead occupants as a
        /// side effect.
        /// </summary>
        KinematicMover PlayerInZone(out bool inZone)
        {
            inZone = false;
            if (m_Zone == null)
            {
                return null;
            }

            // Walks backwards so RemoveAt never shifts an entry not yet visited. Unity's
            // overloaded == reports destroyed colliders as null.
            for (var i = m_InZone.Count - 1; i >= 0; i--)
            {
                if (m_InZone[i] == null)
                {
                    m_InZone.RemoveAt(i);
                    continue;
                }

                // Stops at the first live collider, the one added last, and uses the
                // KinematicMover on it or on one of its parents.
                inZone = true;
                return m_InZone[i].GetComponentInParent<KinematicMover>();
            }

            return null;
        }

        /// <summary>Instantiates the prefab or borrows the default view.</summary>
        IInputPromptView EnsureView()
        {
            if (m_View != null)
            {
                return m_View;
            }

            if (m_ViewPrefab != null)
            {
                // A prefab takes priority over the default factory. The instance is owned here and
                // destroyed by ReleaseView.
                m_ViewInstance = Instantiate(m_ViewPrefab);
                m_View = m_ViewInstance.GetComponentInChildren<IInputPromptView>();
                if (m_View == null)
                {
                    Debug.LogWarning($"{name}: the view prefab has no component that implements IInputPromptView.", this);
                    Destroy(m_ViewInstance);
                    m_ViewInstance = null;
                }
            }
            else if (s_DefaultViewFactory != null)
            {
                m_View = s_DefaultViewFactory(this);
            }

            // m_WarnedNoView limits this warning to once per component, although EnsureView is
            // retried every non-hidden frame while no view exists.
            if (m_View == null && !m_WarnedNoView)
            {
                m_WarnedNoView = true;
                Debug.LogWarning($"{name}: Input Prompt has nothing to draw with. Install the uGUI package or assign a view prefab.", this);
            }

            return m_View;
        }

        internal void ReleaseView()
        {
            // The view is dropped on every disable, so the next non-hidden Tick after re-enabling
            // builds a new one.
            m_View?.Release();
            m_View = null;

            if (m_ViewInstance != null)
            {
                Destroy(m_ViewInstance);
            }

            m_ViewInstance = null;
        }

        /// <summary>
        /// Subscribes to the button's action and enables it; only an action
        /// the prompt owns is disabled again when unwired.
        /// </summary>
        void WireInput()
        {
            var action = m_Button.action;
            // Skips the work when the same action is already wired, so repeated calls never add
            // the handler twice.
            if (action == null || m_WiredAction == action)
            {
                return;
            }

            UnwireInput();
            // An action with no reference is the inline one this component created, so only that
            // one is marked as owned.
            m_OwnsWiredAction = m_Button.reference == null;
            action.performed += OnInputPerformed;
            action.Enable();
            m_WiredAction = action;
        }

        void UnwireInput()
        {
            if (m_WiredAction == null)
            {
                return;
            }

            m_WiredAction.performed -= OnInputPerformed;
            if (m_OwnsWiredAction)
            {
                m_WiredAction.Disable();
            }

            m_WiredAction = null;
        }

        void OnInputPerformed(InputAction.CallbackContext context)
        {
            // Press checks the prompt state, so the button does nothing while
            // the full prompt is not showing.
            Press();
        }

        internal void WireZone()
        {
            // Skips the work with no zone, or when already listening to this one, so no handler is
            // subscribed twice.
            if (m_Zone == null || m_ListeningTo == m_Zone)
            {
                return;
            }

            UnwireZone();
            m_ListeningTo = m_Zone;
            m_Zone.TriggerEntered += OnZoneEntered;
            m_Zone.TriggerExited += OnZoneExited;

            // Seeds the list from the colliders already inside. Without this, a player standing in
            // the zone when the prompt is enabled would count as outside until they left and came
            // back.
            var occupants = m_Zone.Occupants;
            for (var i = 0; i < occupants.Count; i++)
            {
                if (occupants[i] != null && !m_InZone.Contains(occupants[i]))
                {
                    m_InZone.Add(occupants[i]);
                }
            }
        }

        internal void UnwireZone()
        {
            if (m_ListeningTo != null)
            {
                m_ListeningTo.TriggerEntered -= OnZoneEntered;
                m_ListeningTo.TriggerExited -= OnZoneExited;
                m_ListeningTo = null;
            }

            // Clears the list even with no subscription, so occupants of a replaced zone never
            // carry over.
            m_InZone.Clear();
        }

        void OnZoneEntered(TriggerVolume volume, Collider collider)
        {
            // The duplicate check keeps the list holding each collider at most once, so a single
            // exit removes it.
            if (!m_InZone.Contains(collider))
            {
                m_InZone.Add(collider);
            }
        }

        void OnZoneExited(TriggerVolume volume, Collider collider)
        {
            m_InZone.Remove(collider);
        }

        void ISerializationCallbackReceiver.OnBeforeSerialize()
        {
        }

        void ISerializationCallbackReceiver.OnAfterDeserialize()
        {
            // Only inline actions are passed through InteractionUtility.Uncached after loading.
            // Referenced asset actions are kept as they are.
            if (m_Button.reference == null && m_Button.action != null)
            {
                m_Button = new InputActionProperty(InteractionUtility.Uncached(m_Button.action));
            }
        }

        static InputAction DefaultInputAction()
        {
            var action = new InputAction("Interact", InputActionType.Button);
            action.AddBinding("<Keyboard>/e");
            action.AddBinding("<Gamepad>/buttonSouth");
            return action;
        }
    }
}
