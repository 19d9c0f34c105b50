/*
 * Stores a serialized button name and, once resolved, a button bit that is never written to disk.
 * Bound returns a copy that carries the bit. Equality and hashing use only the name, so a bound
 * slot and an unbound slot with the same name compare equal.
 */
using System;
using UnityEngine;

namespace Unity.BuildingBlocks.Gameplay
{
    /// <summary>
    /// A command input named by you: wire a PlayerInputSource button's
    /// <em>Custom Buttons</em> entry to this slot's <see cref="Name"/> and the button's bit is resolved
    /// once when the source builds its command — no code edits. A name that doesn't resolve to a button
    /// comes out as an <see cref="Unbound"/> slot, so a stale name can't throw at runtime.
    /// </summary>
    [Serializable]
    public struct InputSlot : IEquatable<InputSlot>
    {
        public const int Unbound = -1;

        public InputSlot(string name) { m_Name = name; m_BitPlusOne = 0; }

        /// <summary>The name to match against a source's custom buttons.</summary>
        public string Name { get { return m_Name; } }

        /// <summary>The resolved button bit — what <see cref="MoveCommand.Button"/>'s reads take — or <see cref="Unbound"/> if unresolved.</summary>
        public int Bit { get { return m_BitPlusOne - 1; } }

        /// <summary>
        /// A slot is bound only when the stored value is positive. A default or freshly
        /// deserialized slot holds 0, so its Bit reads -1, which is Unbound.
        /// </summary>
        public bool IsBound { get { return m_BitPlusOne > 0; } }

        /// <summary>This slot's resolved <paramref name="bit"/> (an <see cref="InputSlot"/> keeps its name; a bit outside the command's word resolves to unbound).</summary>
        public InputSlot Bound(int bit)
        {
            InputSlot slot = this;
            // The bit is stored plus one so that zero means unbound. Bit 3 stores 4 and Bit then
            // reads 3, while a bit rejected by MoveCommand.IsValidButton stores 0.
            slot.m_BitPlusOne = MoveCommand.IsValidButton(bit) ? bit + 1 : 0;
            return slot;
        }

        public static implicit operator InputSlot(string name) { return new InputSlot(name); }

        /// <summary>
        /// The names are compared ordinally and the bit is ignored. GetHashCode agrees by hashing
        /// only the name, and a null name hashes to 0.
        /// </summary>
        public bool Equals(InputSlot other) { return string.Equals(m_Name, other.m_Name, StringComparison.Ordinal); }
        public override bool Equals(object obj) { return obj is InputSlot && Equals((InputSlot)obj); }
        public override int GetHashCode() { return m_Name == null ? 0 : m_Name.GetHashCode(); }
        public override string ToString() { return IsBound ? string.Format("{0} (button {1})", m_Name, Bit) : m_Name + " (unbound)"; }

        [SerializeField, Tooltip("A custom button on the command source, by name (Player Input Source ▸ Custom Buttons).")]
        string m_Name;

        // Bit + 1: the resolved button, or 0 when unresolved — a fresh value
        // (also what deserializing an asset produces).
        [NonSerialized]
        int m_BitPlusOne;
    }
}
