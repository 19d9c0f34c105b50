/*
 * Carries no data; it only marks a serialized field for read-only display in the inspector.
 */
using UnityEngine;

namespace Game
{
    /// <summary>
    /// Marks a serialized field to be shown read-only in the inspector.
    /// </summary>
    public sealed class ReadOnlyInInspectorAttribute : PropertyAttribute
    {
        public ReadOnlyInInspectorAttribute() { }
    }
}
