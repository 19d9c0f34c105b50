/*
 * A serializable row pairing a button name with an input action and a slot among the command's 32
 * custom button bits. The constructors set only the name and the action, so the bit starts at -1
 * until something assigns it through Bit. The action is held as an InputActionProperty, which can
 * carry either a reference to an asset action or an inline one.
 */
using System;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Unity.BuildingBlocks.Gameplay
{
    /// <summary>
    /// One button a character command source offers: a name, and an <c>InputActionReference</c> that must be Button type.
    /// </summary>
    [Serializable]
    public sealed class CommandButton
    {
        [SerializeField] [Tooltip("What a processor calls this button: the name it picks in its InputSlot dropdown. Case and surrounding spaces do not matter.")] string m_Name = "";
        [SerializeField] [Tooltip("A Button action. Drag one in from your .inputactions asset, or untick Use Reference and bind one inline. A Value action reports every change as a press.")] InputActionProperty m_Action = new InputActionProperty((InputActionReference)null);
        /// <summary>
        /// -1 marks an unassigned bit; the tooltip describes the valid range and how duplicate bits
        /// are handled.
        /// </summary>
        [SerializeField] [Tooltip("Which of the command's 32 custom buttons this row is. Assigned automatically to the lowest free bit and then kept stable, so recordings made with this table stay valid. Two rows on the same bit is an error: the later row is ignored until you change it.")] int m_Bit = -1;

        public CommandButton() {}
        public CommandButton(string name) { m_Name = name; }
        /// <summary>
        /// Wraps an inline action, while the next overload wraps an asset reference; both are read
        /// back through Action.
        /// </summary>
        public CommandButton(string name, InputAction action) { m_Name = name; m_Action = new InputActionProperty(action); }
        public CommandButton(string name, InputActionReference reference) { m_Name = name; m_Action = new InputActionProperty(reference); }

        public string Name { get { return m_Name; } set { m_Name = value; } }

        /// <summary>The bound action, or null.</summary>
        public InputAction Action { get { return m_Action.action; } }

        /// <summary>True when an action is bound.</summary>
        public bool HasAction { get { return m_Action.action != null; } }

        /// <summary>The property wrapping the bound action, for UIs that draw it with a standard object field.</summary>
        public InputActionProperty ActionProperty { get { return m_Action; } set { m_Action = value; } }

        /// <summary>
        /// Which of the command's 32 custom buttons this row is, or -1 when unset.
        /// </summary>
        public int Bit { get { return m_Bit; } set { m_Bit = value; } }
    }
}
