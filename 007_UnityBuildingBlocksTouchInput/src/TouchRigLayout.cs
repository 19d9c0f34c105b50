/*
 * Turns a list of touch controls into an Input System layout. Plan walks the controls in order and
 * names each one from its action id through ControlName. It drops nulls, unnamed controls and
 * clashing controls, reporting the last two in problems, and gives the rest back-to-back byte
 * offsets. Build then emits one Stick (VEC2) or Button (FLT) control per entry at its offset and
 * sizes the state to the entries' total, but never below four bytes. BindingPaths makes path
 * strings from the same entries, while Accepts decides on its own, from an action's type and
 * expected control type, whether a control can drive it.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Layouts;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.InputSystem.Utilities;

namespace Unity.BuildingBlocks.TouchInput
{
    /// <summary>
    /// Describes the Input System control layout behind a touch rig, and
    /// turns the rig's touch controls into one. The matching device is
    /// <see cref="TouchRigDevice"/>.
    /// </summary>
    internal static class TouchRigLayout
    {
        /// <summary>What the layout is called.</summary>
        public const string LayoutName = "TouchRig";

        /// <summary>The name a person reading a binding path sees.</summary>
        public const string DisplayName = "Touch Rig";

        /// <summary>One two-axis stick: two floats.</summary>
        public const int StickSizeInBytes = 8;

        /// <summary>One button: a float.</summary>
        public const int ButtonSizeInBytes = 4;

        /// <summary>
        /// The state is never smaller than this, even when the rig has no
        /// controls.
        /// </summary>
        public const int MinimumSizeInBytes = 4;

        /// <summary>The prefix every element of the rig has in a binding path.</summary>
        public const string PathPrefix = "<TouchRig>/";

        /// <summary>The format tag TouchRig's state is tagged with.</summary>
        public static readonly FourCC Format = new FourCC('T', 'R', 'I', 'G');

        /// <summary>
        /// The size, in bytes, an element of <paramref name="kind"/> takes in
        /// the state. A stick is two floats and a button is one.
        /// </summary>
        public static int SizeOf(Kind kind)
        {
            // Anything that is not a stick takes the button width, so Stick gives 8 and Button
            // gives 4.
            return kind == Kind.Stick ? StickSizeInBytes : ButtonSizeInBytes;
        }

        /// <summary>Which kind of element a control becomes, judged by its type alone.</summary>
        public static Kind KindOf(TouchControl control)
        {
            // Only TouchJoystick becomes a stick; every other TouchControl type is laid out as a
            // one-float button.
            return control is TouchJoystick ? Kind.Stick : Kind.Button;
        }

        /// <summary>
        /// The layout element a control becomes, built from its action id:
        /// the letters, digits and underscores, camel-cased across anything
        /// else. <c>"move"</c> is <c>move</c>, <c>"fire-primary"</c>
        /// is <c>firePrimary</c>.
        /// <para>
        /// An id with nothing usable in it gives an empty name.
        /// </para>
        /// </summary>
        public static string ControlName(string actionId)
        {
            if (string.IsNullOrEmpty(actionId))
            {
                // Null and empty both give the empty name, which Plan treats as unusable.
                return "";
            }

            // The name never grows past the id, because each input char adds at most one char.
            var name = new StringBuilder(actionId.Length);
            var nextUpper = false;
            foreach (var c in actionId)
            {
                // Only ASCII letters count, so any other letter acts as a separator and is
                // dropped.
                var isLetter = c >= 'a' && c <= 'z' || c >= 'A' && c <= 'Z';
                var isDigitOrUnderscore = c >= '0' && c <= '9' || c == '_';

                if (isLetter || isDigitOrUnderscore)
                {
                    // The first kept char is always lowercased, so "Move" gives "move" and "_fire"
                    // keeps its leading underscore.
                    if (name.Length == 0)
                    {
                        name.Append(char.ToLowerInvariant(c));
                    }
                    else
                    {
                        // Only the char right after a separator is uppercased and the rest keep
                        // their case, so "FIRE-x" gives "fIREX".
                        name.Append(nextUpper ? char.ToUpperInvariant(c) : c);
                    }

                    nextUpper = false;
                }
                else
                {
                    // Separators before the first kept char set nothing, and runs of separators
                    // act as one, so "--jump" gives "jump".
                    nextUpper = name.Length > 0;
                }
            }

            return name.ToString();
        }

        /// <summary>
        /// The controls of a rig, in the order they appear on the device.
        /// Controls without a usable id, or whose name is already taken, are
        /// left out and reported in <paramref name="problems"/>.
        /// </summary>
        public static Entry[] Plan(
            IReadOnlyList<TouchControl> controls, List<string> problems)
        {
            var entries = new List<Entry>(controls.Count);
            // Names are compared ignoring case, so "fireMode" and "firemode" clash even though
            // ControlName keeps them different.
            var claimed = new Dictionary<string, TouchControl>(
                System.StringComparer.OrdinalIgnoreCase);
            // Offsets advance only for accepted controls, so skipped controls leave no gaps in the
            // state.
            var byteOffset = 0;

            for (var index = 0; index < controls.Count; index++)
            {
                var control = controls[index];
                // A null control is skipped with no message.
                if (control == null)
                {
                    continue;
                }

                var actionId = control.ActionId;
                var name = ControlName(actionId);
                if (name.Length == 0)
                {
                    // problems may be null, as in the Build overload, and then the message is
                    // dropped.
                    problems?.Add(string.IsNullOrEmpty(actionId)
                        ? $"'{control.name}' has no ActionId, so it has no control on <TouchRig>. Give it one."
                        : $"'{control.name}': ActionId \"{actionId}\" has no letter, digit or underscore to name a control after, so it has no control on <TouchRig>.");
                    continue;
                }

                // The earlier control in the list keeps the name and every later one with the same
                // name is dropped.
                if (claimed.TryGetValue(name, out var owner))
                {
                    problems?.Add(
                        $"'{owner.name}' (\"{owner.ActionId}\") and '{control.name}' (\"{actionId}\") both become "
                        + $"<TouchRig>/{name}; '{control.name}' is left off the device. Give one a different ActionId.");
                    continue;
                }

                claimed.Add(name, control);

                // The raw action id becomes the display name, while Name is the cleaned form used
                // in paths.
                var entry = new Entry(control, name, actionId, KindOf(control), byteOffset);
                entries.Add(entry);
                // For stick, button, stick the offsets are 0, 8 and 12, and the state ends at 20.
                byteOffset += entry.SizeInBytes;
            }

            return entries.ToArray();
        }

        /// <summary>The bytes a device with these entries takes.</summary>
        public static int TotalSize(IReadOnlyList<Entry> entries)
        {
            // Gives the same value as Plan's final offset, because entries are packed with no
            // gaps.
            var size = 0;
            for (var index = 0; index < entries.Count; index++)
            {
                size += entries[index].SizeInBytes;
            }

            return size;
        }

        /// <summary>Builds the layout for these entries.</summary>
        public static InputControlLayout Build(IReadOnlyList<Entry> entries)
        {
            // Math.Max keeps an empty rig at a 4-byte state instead of zero.
            var builder = new InputControlLayout.Builder()
                .WithName(LayoutName)
                .WithDisplayName(DisplayName)
                .WithType<TouchRigDevice>()
                .WithFormat(Format)
                .WithSizeInBytes(Math.Max(MinimumSizeInBytes, TotalSize(entries)));

            for (var index = 0; index < entries.Count; index++)
            {
                var entry = entries[index];
                // The cast to uint holds because Plan only ever produces offsets from zero upward.
                var control = builder.AddControl(entry.Name)
                    .WithDisplayName(entry.DisplayName)
                    .WithByteOffset((uint)entry.ByteOffset);

                // VEC2 is two floats and FLT is one, matching the widths SizeOf gives for each
                // kind.
                switch (entry.Kind)
                {
                    case Kind.Stick:
                        control.WithLayout("Stick").WithFormat("VEC2");
                        break;
                    case Kind.Button:
                        control.WithLayout("Button").WithFormat("FLT");
                        break;
                }
            }

            return builder.Build();
        }

        /// <summary>Convenience for callers that only have the rig's controls.</summary>
        public static InputControlLayout Build(IReadOnlyList<TouchControl> controls)
        {
            // Problem messages are thrown away here; callers who need them call Plan themselves.
            return Build(Plan(controls, null));
        }

        /// <summary>
        /// The full binding paths, one per element.
        /// <paramref name="into"/> is cleared first.
        /// </summary>
        public static void BindingPaths(IReadOnlyList<Entry> entries, List<string> into)
        {
            // Clearing first stops a reused list from piling up paths, so into[i] always matches
            // entries[i].
            into.Clear();
            for (var index = 0; index < entries.Count; index++)
            {
                into.Add(PathPrefix + entries[index].Name);
            }
        }

        /// <summary>
        /// Whether an action of <paramref name="type"/> expecting
        /// <paramref name="expectedControlType"/> can be driven by a control
        /// that does or does not give a two-axis value.
        /// </summary>
        public static bool Accepts(
            InputActionType type,
            string expectedControlType,
            bool givesVector2)
        {
            // A null expected type becomes empty, which matches no option, so the action type
            // alone decides.
            var expected = expectedControlType ?? string.Empty;

            if (givesVector2)
            {
                // A Value action expecting "Vector2" is accepted, but any Button action, or one
                // expecting "" or "Axis", is refused.
                return type != InputActionType.Button
                    && IsOneOf(expected, "Vector2", "Stick", "Dpad", "Delta");
            }

            // Any Button action takes a one-value control whatever it expects, and other actions
            // need Button, Axis or Analog, so a Value action expecting "Axis" is accepted.
            return type == InputActionType.Button
                || IsOneOf(expected, "Button", "Axis", "Analog");
        }

        private static bool IsOneOf(string value, params string[] options)
        {
            foreach (var option in options)
            {
                // Matching ignores case, so "vector2" counts as "Vector2".
                if (string.Equals(value, option, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// One control: where it starts in the state, how wide it is, and the
        /// action id it came from.
        /// </summary>
        public readonly struct Entry
        {
            public readonly TouchControl Control;
            public readonly string Name;
            public readonly string DisplayName;
            public readonly Kind Kind;
            public readonly int ByteOffset;
            /// <summary>
            /// Worked out from Kind in the constructor rather than passed in, so width and kind
            /// always agree.
            /// </summary>
            public readonly int SizeInBytes;

            public Entry(TouchControl control, string name, string displayName,
                Kind kind, int byteOffset)
            {
                Control = control;
                Name = name;
                DisplayName = displayName;
                Kind = kind;
                ByteOffset = byteOffset;
                // Plan adds this width to its running offset to place the next entry.
                SizeInBytes = TouchRigLayout.SizeOf(kind);
            }
        }

        /// <summary>
        /// SizeOf treats every value other than Stick as a button, and Build's switch sets a layout
        /// and format only for these two.
        /// </summary>
        public enum Kind
        {
            Stick,
            Button
        }
    }
}
