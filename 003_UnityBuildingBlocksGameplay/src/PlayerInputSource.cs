/*
 * Turns device input into one MoveCommand per tick by splitting the work between frame-rate events
 * and the tick. Update rebuilds held state every frame: stick, sprint, crouch and custom held
 * bits. Performed callbacks latch one-shot events, namely jump and custom presses, and sum look
 * deltas. ReadCommand folds all of this into a command and clears the latches and the look sum, so
 * each reaches only one tick. OnEnable resolves the five slot actions and the custom rows into
 * cached fields and subscribes them. OnDisable undoes exactly that, disabling only actions this
 * component built itself; custom rows get stable bits from AssignButtonBits before they are
 * subscribed.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Unity.BuildingBlocks.Gameplay
{
    /// <summary>
    /// Feeds a character from the local player's devices.
    /// </summary>
    /// <remarks>
    /// <para>
    /// It produces a <see cref="MoveCommand"/> each time a tick asks for one, the same
    /// way any other command source does.
    /// </para>
    /// <para>
    /// <b>Actions are referenced, not buried.</b> Move, Look, Jump, Sprint and Crouch are
    /// each an <see cref="InputActionProperty"/> slot with working default bindings baked
    /// in, and a tick on <c>Use Reference</c> that swaps in your asset's action so its
    /// settings and bindings stay the single source of truth.
    /// </para>
    /// <para>
    /// <b>Custom buttons extend the command without extending the component.</b> Each
    /// <see cref="CommandButton"/> row names a bit and holds an action the same way
    /// the built-in slots hold theirs. Presses and held state of those actions are
    /// reported in the command's button masks.
    /// </para>
    /// <para>
    /// <b>Look is accumulated from performed callbacks</b>, so every delta that arrives
    /// between two ticks is counted once.
    /// </para>
    /// <para>
    /// <b>Point <see cref="YawSource"/> at the camera rig to drive the body from it.</b>
    /// Otherwise this component integrates the look input into yaw itself, with
    /// <c>Look Sensitivity</c>.
    /// </para>
    /// <para>
    /// <b>Jump is a one-shot latch</b>, cleared only when the tick consumes it. Movement
    /// intent is rebuilt from held state every frame, which is what lets movement run on
    /// the fixed tick while this reads every frame.
    /// </para>
    /// </remarks>
    [AddComponentMenu("Building Blocks/Player Input Source")]
    [DisallowMultipleComponent]
    public sealed class PlayerInputSource : MonoBehaviour, IMoveCommandSource, IMoveCommandLayout
    {
        /// <summary>
        /// The initializer gives each component instance its own inline default action; serialized
        /// data loaded for the component replaces it.
        /// </summary>
        [Header("Actions")]
        [SerializeField]
        [Tooltip("Walk direction. Inline WASD and the left stick by default; tick Use Reference to drag in your asset's Move action.")]
        InputActionProperty m_Move = new InputActionProperty(DefaultMoveAction());
        [SerializeField]
        [Tooltip("Look delta. Mouse delta by default; only integrated by this component when no Yaw Source is assigned.")]
        InputActionProperty m_Look = new InputActionProperty(DefaultLookAction());
        [SerializeField]
        [Tooltip("Jump. Space and the south face button by default. A press reaches exactly one tick.")]
        InputActionProperty m_Jump = new InputActionProperty(DefaultJumpAction());
        [SerializeField]
        [Tooltip("Sprint, while held. Left shift and the left stick press by default.")]
        InputActionProperty m_Sprint = new InputActionProperty(DefaultSprintAction());
        [SerializeField]
        [Tooltip("Crouch, while held. Left control and the east face button by default.")]
        InputActionProperty m_Crouch = new InputActionProperty(DefaultCrouchAction());

        /// <summary>
        /// Row order decides conflicts: when two rows hold the same bit, the earlier one is live
        /// and the later one is ignored by FindButton, AssignButtonBits and SubscribeCustomButtons
        /// alike.
        /// </summary>
        [Space(6f)]
        [SerializeField]
        [Tooltip("Buttons your own processors read. Name a row and drag a Button action in; the processor picks the name in its InputSlot field. The Bit is assigned automatically and kept stable.")]
        List<CommandButton> m_CustomButtons = new List<CommandButton>();

        /// <summary>
        /// While this is set, the Look action is still subscribed and its deltas still summed, but
        /// ReadCommand discards the sum each tick instead of turning it into yaw.
        /// </summary>
        [Header("Look")]
        [SerializeField]
        [Tooltip("The transform whose world yaw becomes the character's heading, normally the camera rig. Leave empty and this component integrates the look input itself, which is useful before a rig exists but means two things own looking.")]
        Transform m_YawSource;

        /// <summary>
        /// Example: at 0.1, a mouse delta of 40 pixels along x between two ticks turns the yaw by 4
        /// degrees.
        /// </summary>
        [SerializeField, Min(0f)]
        [Tooltip("Degrees of yaw per unit of look input (per mouse pixel). Ignored when Yaw Source is assigned. The rig's own sensitivity applies instead.")]
        float m_LookSensitivity = k_DefaultLookSensitivity;

        /// <summary>
        /// The transform yaw is read from, or <c>null</c> when this component integrates
        /// look input itself.
        /// </summary>
        /// <remarks>
        /// Assignable at runtime, which is what a rig that arrives a frame after the
        /// character needs.
        /// </remarks>
        public Transform YawSource { get => m_YawSource; set => m_YawSource = value; }

        /// <summary>
        /// Degrees per look unit applied when this component integrates yaw itself.
        /// </summary>
        public float LookSensitivity => m_LookSensitivity;

        /// <summary>Last known yaw, in degrees, whether read or integrated.</summary>
        public float Yaw => m_YawSource != null ? m_YawSource.eulerAngles.y : m_Yaw;

        /// <summary>The walk-direction action.</summary>
        public InputAction MoveAction => m_Move.action;

        /// <summary>The look action.</summary>
        public InputAction LookAction => m_Look.action;

        /// <summary>The jump action.</summary>
        public InputAction JumpAction => m_Jump.action;

        /// <summary>The sprint action.</summary>
        public InputAction SprintAction => m_Sprint.action;

        /// <summary>The crouch action.</summary>
        public InputAction CrouchAction => m_Crouch.action;

        /// <summary>The custom button rows. See <see cref="FindButton"/> for looking one up.</summary>
        public List<CommandButton> CustomButtons => m_CustomButtons;

        /// <summary>
        /// The bit a row holds, for a processor naming it in its <c>InputSlot</c> field.
        /// </summary>
        /// <remarks>
        /// Names are matched case-insensitively after trimming. A row whose bit is invalid
        /// or already used by an earlier row is not live.
        /// </remarks>
        /// <returns>The bit 0..31, or -1 when no live row holds <paramref name="name"/>.</returns>
        public int FindButton(string name)
        {
            // Blank or whitespace-only names never match any row, even an unnamed one.
            if (string.IsNullOrWhiteSpace(name))
            {
                return -1;
            }

            var wanted = name.Trim();
            var used = 0u;
            for (var i = 0; i < m_CustomButtons.Count; i++)
            {
                var row = m_CustomButtons[i];
                if (row == null)
                {
                    continue;
                }

                // Liveness is claimed for every row in list order before names are compared, so a
                // matching row is live only if no earlier row, named or not, already took its bit.
                // Example: with rows Dash (bit 2) then Use (bit 2), looking up Use first claims
                // bit 2 for Dash, so Use returns -1.
                var live = IsLiveRow(row, ref used);
                if (!string.IsNullOrWhiteSpace(row.Name)
                    && string.Equals(row.Name.Trim(), wanted, StringComparison.OrdinalIgnoreCase))
                {
                    // The first row with the name decides; a later row with the same name is never
                    // considered, even when this one is not live.
                    return live ? row.Bit : -1;
                }
            }

            return -1;
        }

        /// <summary>
        /// Whether a row's bit is valid and not yet claimed by an earlier row, claiming it
        /// in <paramref name="used"/> if so.
        /// </summary>
        static bool IsLiveRow(CommandButton row, ref uint used)
        {
            // A zero mask marks a bit that cannot be used, so such rows are never live and claim
            // nothing.
            var mask = MoveCommand.MaskOf(row.Bit);
            if (mask == 0u || (used & mask) != 0u)
            {
                return false;
            }

            used |= mask;
            return true;
        }

        /// <summary>
        /// Adds to <paramref name="labels"/> the label of each built-in slot whose action is
        /// missing or has no bindings, and returns how many were added.
        /// </summary>
        public int MissingActions(List<string> labels)
        {
            // Labels are appended, not cleared, so a caller can collect them from several sources;
            // labels must not be null.
            void Check(string label, InputAction action, List<string> into)
            {
                // An action with zero bindings counts as missing too, because it can never produce
                // input.
                if (action == null || action.bindings.Count == 0)
                {
                    into.Add(label);
                }
            }

            var before = labels.Count;
            Check("Move", m_Move.action, labels);
            Check("Look", m_Look.action, labels);
            Check("Jump", m_Jump.action, labels);
            Check("Sprint", m_Sprint.action, labels);
            Check("Crouch", m_Crouch.action, labels);
            return labels.Count - before;
        }

        /// <summary>
        /// Reassigns bits and rebuilds the custom subscriptions after the rows change at runtime.
        /// Unsubscribing clears the pressed latch and the held mask, so a custom press not yet read
        /// by a tick is dropped.
        /// </summary>
        public void RefreshCustomButtons()
        {
            AssignButtonBits();
            if (!isActiveAndEnabled)
            {
                // The next OnEnable subscribes them.
                return;
            }

            UnsubscribeCustomButtons();
            SubscribeCustomButtons();
        }

        /// <summary>
        /// Produces one command from the current input state.
        /// </summary>
        /// <remarks>
        /// Walk direction is remapped from the stick into world horizontal space by the
        /// current yaw, so pushing the stick away from the camera walks the character away
        /// from the camera instead of in fixed world directions.
        /// </remarks>
        public MoveCommand ReadCommand(float deltaTime)
        {
            // With a rig, the yaw is copied from it. Without one, the summed look x-delta is
            // integrated and the result is not wrapped, so it can grow past 360 or below 0.
            if (m_YawSource != null)
            {
                if (m_YawStale)
                {
                    // Every tick of one update has the same input, so the rig must not be
                    // read again for them.
                    m_Yaw = m_YawSource.eulerAngles.y;
                    m_YawStale = false;
                }
            }
            else
            {
                // Because the delta is zeroed below, a second tick in the same frame adds nothing:
                // 40 pixels at 0.1 turn the first command by 4 degrees and the next by 0.
                m_Yaw += m_LookDelta.x * m_LookSensitivity;
            }

            // The accumulated delta is carried by exactly one command.
            m_LookDelta = Vector2.zero;

            var stick = m_Move2D;
            // Only vectors longer than 1 are scaled down, so partial stick deflection keeps its
            // analog speed: (1, 1) becomes about (0.707, 0.707), while (0.5, 0) passes through
            // unchanged.
            if (stick.sqrMagnitude > 1f)
            {
                stick.Normalize();
            }

            var flat = new Vector3(stick.x, 0f, stick.y);
            // The stick's y becomes forward along z and is turned about the vertical axis by the
            // yaw. Example: at yaw 90, a straight-forward stick (0, 1) becomes world direction (1,
            // 0, 0).
            var moveDirection = Quaternion.Euler(0f, m_Yaw, 0f) * flat;

            // Latches are read and then cleared, so the first tick after a press carries it and
            // later ticks in the same frame do not. Held values are copied without clearing, so
            // every tick sees them.
            var jump = m_JumpLatched;
            m_JumpLatched = false;

            var pressed = m_PressedLatch;
            m_PressedLatch = 0u;

            return new MoveCommand
            {
                MoveDirection = moveDirection,
                Yaw = m_Yaw,
                Jump = jump,
                Sprint = m_SprintHeld,
                Crouch = m_CrouchHeld,
                PressedButtons = pressed,
                HeldButtons = m_HeldButtons,
            };
        }

        void Update()
        {
            // Held state is rebuilt here, every frame, which is what makes the fixed tick
            // see it at all: the tick never reads a device itself.
            m_Move2D = IsLive(m_MoveAction) ? m_MoveAction.ReadValue<Vector2>() : Vector2.zero;
            // IsLive skips a disabled action, so an action its owner has turned off reads as not
            // held instead of being read.
            m_SprintHeld = IsLive(m_SprintAction) && m_SprintAction.IsPressed();
            m_CrouchHeld = IsLive(m_CrouchAction) && m_CrouchAction.IsPressed();

            // Custom held bits are OR'd over the subscribed actions, so an action shared by two
            // rows sets both of its bits.
            var held = 0u;
            for (var i = 0; i < m_SubscribedCount; i++)
            {
                var action = m_SubscribedActions[i];
                if (IsLive(action) && action.IsPressed())
                {
                    held |= m_SubscribedMasks[i];
                }
            }

            m_HeldButtons = held;
            // Marks the rig's yaw for one reread on the next tick, so all ticks between two frames
            // use the same heading.
            m_YawStale = true;
        }

        void OnEnable()
        {
            // Resolved once rather than per frame.
            m_MoveAction = m_Move.action;
            // Caching the resolved actions lets OnDisable unsubscribe and disable the very
            // instances subscribed here, even if a slot is changed while enabled.
            m_LookAction = m_Look.action;
            m_JumpAction = m_Jump.action;
            m_SprintAction = m_Sprint.action;
            m_CrouchAction = m_Crouch.action;

            // Ownership is decided now, while the slot still shows whether it is inline or a
            // reference, and is remembered for OnDisable.
            m_OwnsMove = Owns(m_Move);
            m_OwnsLook = Owns(m_Look);
            m_OwnsJump = Owns(m_Jump);
            m_OwnsSprint = Owns(m_Sprint);
            m_OwnsCrouch = Owns(m_Crouch);

            // Jump and Look are event-driven, so they get performed callbacks; Move, Sprint and
            // Crouch are polled in Update instead.
            if (m_JumpAction != null)
            {
                m_JumpAction.performed += OnJumpPerformed;
            }
            if (m_LookAction != null)
            {
                m_LookAction.performed += OnLookPerformed;
            }

            // Referenced actions are enabled here too, so input works even when their asset has
            // not enabled them, but OnDisable leaves them enabled.
            Enable(m_MoveAction);
            Enable(m_LookAction);
            Enable(m_JumpAction);
            Enable(m_SprintAction);
            Enable(m_CrouchAction);

            // Bits are assigned before subscribing, because SubscribeCustomButtons only subscribes
            // rows whose bit is valid and unclaimed.
            AssignButtonBits();
            SubscribeCustomButtons();

            // Reading the rig now gives the Yaw property and the first command a current heading;
            // the stale flag still forces the first tick to read it again.
            if (m_YawSource != null)
            {
                m_Yaw = m_YawSource.eulerAngles.y;
            }
            m_YawStale = true;
        }

        void OnDisable()
        {
            if (m_JumpAction != null)
            {
                m_JumpAction.performed -= OnJumpPerformed;
            }
            if (m_LookAction != null)
            {
                m_LookAction.performed -= OnLookPerformed;
            }

            // Only what was built here is turned off. Disabling an action somebody else
            // owns would fight their code.
            DisableOwned(m_MoveAction, m_OwnsMove);
            DisableOwned(m_LookAction, m_OwnsLook);
            DisableOwned(m_JumpAction, m_OwnsJump);
            DisableOwned(m_SprintAction, m_OwnsSprint);
            DisableOwned(m_CrouchAction, m_OwnsCrouch);
            // Unsubscribing the custom rows also clears their pressed and held bits.
            UnsubscribeCustomButtons();

            m_MoveAction = null;
            m_LookAction = null;
            m_JumpAction = null;
            m_SprintAction = null;
            m_CrouchAction = null;

            // A press latched just before disabling belongs to nothing.
            m_JumpLatched = false;
            // Clearing held state means a command read while disabled carries no movement, sprint,
            // crouch or buttons, and re-enabling starts from rest; the yaw itself is kept.
            m_LookDelta = Vector2.zero;
            m_Move2D = Vector2.zero;
            m_SprintHeld = false;
            m_CrouchHeld = false;
            m_PressedLatch = 0u;
            m_HeldButtons = 0u;
        }

        void OnJumpPerformed(InputAction.CallbackContext context)
        {
            // Set on each performed press and cleared only by ReadCommand or OnDisable, so several
            // presses before one tick still produce one jump.
            m_JumpLatched = true;
        }

        /// <summary>
        /// Accumulates a look delta between two of our ticks.
        /// </summary>
        /// <remarks>
        /// Summing every performed callback means no motion that arrives between two
        /// ticks is lost or overwritten.
        /// </remarks>
        void OnLookPerformed(InputAction.CallbackContext context)
        {
            // Example: performed deltas (3, 0) and (5, 1) within one frame leave (8, 1) for the
            // next ReadCommand.
            m_LookDelta += context.ReadValue<Vector2>();
        }

        void OnCustomButtonPerformed(InputAction.CallbackContext context)
        {
            // The whole table is scanned because the callback carries only the action. Since each
            // action appears once, its mask may hold several bits, and all of them are latched.
            for (var i = 0; i < m_SubscribedCount; i++)
            {
                if (ReferenceEquals(m_SubscribedActions[i], context.action))
                {
                    m_PressedLatch |= m_SubscribedMasks[i];
                }
            }
        }

        /// <summary>
        /// Gives every row without a valid bit the lowest free one, and logs rows that
        /// share a bit.
        /// </summary>
        /// <remarks>
        /// A row that already holds a valid bit keeps it, so the numbers stay stable.
        /// </remarks>
        public void AssignButtonBits()
        {
            // The first pass collects every bit any row holds, duplicates included, so a row given
            // a new bit can never take one that a later row in the list already holds.
            var taken = 0u;
            for (var i = 0; i < m_CustomButtons.Count; i++)
            {
                var row = m_CustomButtons[i];
                if (row != null)
                {
                    taken |= MoveCommand.MaskOf(row.Bit);
                }
            }

            var kept = 0u;
            for (var i = 0; i < m_CustomButtons.Count; i++)
            {
                var row = m_CustomButtons[i];
                if (row == null)
                {
                    continue;
                }

                var bit = row.Bit;
                if (!MoveCommand.IsValidButton(bit))
                {
                    // Example: for rows A (invalid bit), B (bit 0) and C (bit 0), taken is {0}. A
                    // gets bit 1, B keeps bit 0, and C is reported as a duplicate of B. When all
                    // 32 bits are in use, the row receives -1.
                    bit = LowestFreeBit(kept | taken);
                    row.Bit = bit;
                }
                else if ((kept & MoveCommand.MaskOf(bit)) != 0u)
                {
                    // Two rows would read one bit. The later row keeps its bit but is
                    // ignored until it is given another one.
                    Debug.LogError(
                        $"{name}: custom buttons '{RowLabel(FirstRowWithBit(bit))}' and '{RowLabel(row)}' both use "
                        + $"bit {bit}. '{RowLabel(row)}' is ignored until you give it another bit.",
                        this);
                    // Skipping keeps the later row's bit out of kept, so only the first holder
                    // counts as claiming it.
                    continue;
                }

                kept |= MoveCommand.MaskOf(bit);
            }
        }

        /// <summary>
        /// Returns the first row in list order with the bit, which for a reported duplicate is the
        /// earlier, live holder.
        /// </summary>
        CommandButton FirstRowWithBit(int bit)
        {
            for (var i = 0; i < m_CustomButtons.Count; i++)
            {
                var row = m_CustomButtons[i];
                if (row != null && row.Bit == bit)
                {
                    return row;
                }
            }

            return null;
        }

        static string RowLabel(CommandButton row)
        {
            return row != null && !string.IsNullOrWhiteSpace(row.Name) ? row.Name.Trim() : "(unnamed)";
        }

        static int LowestFreeBit(uint used)
        {
            // Scans upward from bit 0. Example: used = 0b0111 returns 3.
            for (var bit = 0; bit < 32; bit++)
            {
                if ((used & (1u << bit)) == 0u)
                {
                    return bit;
                }
            }

            // Every bit is taken.
            return -1;
        }

        void SubscribeCustomButtons()
        {
            var rows = m_CustomButtons.Count;
            // The arrays only grow, to the row count, which is enough because each row adds at
            // most one entry. Reallocating loses nothing, since the count restarts at zero below.
            if (m_SubscribedActions.Length < rows)
            {
                m_SubscribedActions = new InputAction[rows];
                m_SubscribedMasks = new uint[rows];
                m_SubscribedOwned = new bool[rows];
            }

            m_SubscribedCount = 0;
            var used = 0u;
            for (var i = 0; i < rows; i++)
            {
                var row = m_CustomButtons[i];
                // Rows with an invalid or already claimed bit are skipped.
                if (row == null || !IsLiveRow(row, ref used))
                {
                    continue;
                }

                var action = row.Action;
                var mask = MoveCommand.MaskOf(row.Bit);
                if (action == null || mask == 0u)
                {
                    continue;
                }

                // Example: one action on rows with bits 1 and 4 is subscribed once with mask
                // 0b10010, so a single press sets both bits.
                var existing = IndexOfSubscribed(action);
                if (existing >= 0)
                {
                    // One action feeding two bits is legitimate.
                    m_SubscribedMasks[existing] |= mask;
                    continue;
                }

                // Each action gets the callback once, so a press is latched once however many rows
                // share it.
                action.performed += OnCustomButtonPerformed;
                action.Enable();
                m_SubscribedActions[m_SubscribedCount] = action;
                m_SubscribedMasks[m_SubscribedCount] = mask;
                // Ownership is stored per entry, so UnsubscribeCustomButtons disables only row
                // actions built inline.
                m_SubscribedOwned[m_SubscribedCount] = Owns(row.ActionProperty);
                m_SubscribedCount++;
            }
        }

        int IndexOfSubscribed(InputAction action)
        {
            for (var i = 0; i < m_SubscribedCount; i++)
            {
                if (ReferenceEquals(m_SubscribedActions[i], action))
                {
                    return i;
                }
            }

            return -1;
        }

        void UnsubscribeCustomButtons()
        {
            for (var i = 0; i < m_SubscribedCount; i++)
            {
                var action = m_SubscribedActions[i];
                if (action != null)
                {
                    action.performed -= OnCustomButtonPerformed;
                    DisableOwned(action, m_SubscribedOwned[i]);
                }

                // Entries are cleared so the arrays hold no action references between
                // subscriptions.
                m_SubscribedActions[i] = null;
                m_SubscribedMasks[i] = 0u;
                m_SubscribedOwned[i] = false;
            }

            m_SubscribedCount = 0;
            // Bits latched or held under the old layout may belong to different rows once bits are
            // reassigned, so they are dropped.
            m_PressedLatch = 0u;
            m_HeldButtons = 0u;
        }

        static bool IsLive(InputAction action)
        {
            return action != null && action.enabled;
        }

        static void Enable(InputAction action)
        {
            if (action != null)
            {
                action.Enable();
            }
        }

        static void DisableOwned(InputAction action, bool owned)
        {
            if (owned && action != null)
            {
                action.Disable();
            }
        }

        /// <summary>
        /// True when this slot's action is the one built here, rather than one the
        /// project asset supplied.
        /// </summary>
        static bool Owns(InputActionProperty property)
        {
            // Example: an inline slot has no reference and a built action, so it is owned. A slot
            // switched to Use Reference has a reference, so the asset owns it.
            return property.reference == null && property.action != null;
        }

        // The inline default actions are built in code, which is why each is a method
        // rather than a literal.

        static InputAction DefaultMoveAction()
        {
            var action = new InputAction(
                name: "Move",
                type: InputActionType.Value,
                expectedControlType: "Vector2");
            // Composite parts must follow their composite binding directly, which is why the four
            // parts come before the gamepad binding.
            action.AddCompositeBinding("2DVector");
            AddCompositePart(action, "Up", "<Keyboard>/w");
            AddCompositePart(action, "Down", "<Keyboard>/s");
            AddCompositePart(action, "Left", "<Keyboard>/a");
            AddCompositePart(action, "Right", "<Keyboard>/d");
            action.AddBinding("<Gamepad>/leftStick");
            return action;
        }

        static void AddCompositePart(InputAction action, string name, string path)
        {
            // isPartOfComposite attaches the binding to the composite added just before it, and
            // the name picks which direction it supplies.
            action.AddBinding(new InputBinding { name = name, path = path, isPartOfComposite = true });
        }

        static InputAction DefaultLookAction()
        {
            var action = new InputAction(
                name: "Look",
                type: InputActionType.Value,
                expectedControlType: "Vector2");
            // Mouse delta reports motion since the last event, which is why OnLookPerformed sums
            // it.
            action.AddBinding("<Mouse>/delta");
            return action;
        }

        static InputAction DefaultJumpAction()
        {
            var action = new InputAction(
                name: "Jump",
                type: InputActionType.Button);
            // The Button type makes performed fire on a press, which OnJumpPerformed latches.
            action.AddBinding("<Keyboard>/space");
            action.AddBinding("<Gamepad>/buttonSouth");
            return action;
        }

        static InputAction DefaultSprintAction()
        {
            var action = new InputAction(
                name: "Sprint",
                type: InputActionType.Button);
            action.AddBinding("<Keyboard>/leftShift");
            action.AddBinding("<Gamepad>/leftStickPress");
            return action;
        }

        static InputAction DefaultCrouchAction()
        {
            var action = new InputAction(
                name: "Crouch",
                type: InputActionType.Button);
            action.AddBinding("<Keyboard>/leftCtrl");
            action.AddBinding("<Gamepad>/buttonEast");
            return action;
        }

        const float k_DefaultLookSensitivity = 0.1f;

        /// <summary>
        /// Set by OnJumpPerformed and cleared by ReadCommand and OnDisable.
        /// </summary>
        bool m_JumpLatched;

        Vector2 m_LookDelta;
        Vector2 m_Move2D;
        bool m_SprintHeld;
        bool m_CrouchHeld;
        /// <summary>
        /// Degrees, either copied from the rig or integrated from look input, and reused by every
        /// command until one of those changes it.
        /// </summary>
        float m_Yaw;
        /// <summary>
        /// Bits of custom actions performed since the last command; m_HeldButtons, by contrast, is
        /// rebuilt every Update.
        /// </summary>
        uint m_PressedLatch;
        uint m_HeldButtons;

        InputAction m_MoveAction;
        InputAction m_LookAction;
        InputAction m_JumpAction;
        InputAction m_SprintAction;
        InputAction m_CrouchAction;
        bool m_OwnsMove;
        bool m_OwnsLook;
        bool m_OwnsJump;
        bool m_OwnsSprint;
        bool m_OwnsCrouch;

        /// <summary>
        /// Parallel arrays: index i holds one subscribed action, the bits it feeds and whether this
        /// component owns it. Only the first m_SubscribedCount entries are in use.
        /// </summary>
        InputAction[] m_SubscribedActions = Array.Empty<InputAction>();
        uint[] m_SubscribedMasks = Array.Empty<uint>();
        bool[] m_SubscribedOwned = Array.Empty<bool>();
        int m_SubscribedCount;

        /// <summary>
        /// True until the next tick rereads the rig; it starts true so the first tick reads it.
        /// </summary>
        bool m_YawStale = true;
    }
}
