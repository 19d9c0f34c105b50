/*
 * Collects the lookups every step makes the same way: the player, found through the Player tag and
 * the mover above it; the eye that steps aim from; and a detached copy of an input action.
 * s_EyeOverride is shared static state, so setting it redirects Eye for every caller until it is
 * set back to null.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace Unity.BuildingBlocks.Gameplay
{
    /// <summary>What the steps share: who the player is, where their head is.</summary>
    internal static class InteractionUtility
    {
        /// <summary>Points the steps at another head to look through. Null uses the main camera.</summary>
        internal static System.Func<Transform> s_EyeOverride;

        /// <summary>The player: the mover behind the object tagged Player in the scene.</summary>
        internal static KinematicMover FindPlayer()
        {
            var tagged = GameObject.FindWithTag ("Player");
            // The search goes upward from the tagged object, so the tag may sit on a child of the
            // mover. With no tagged object the result is null.
            return tagged != null ? tagged.GetComponentInParent<KinematicMover> () : null;
        }

        /// <summary>Where the player is looking from: the override if set, else the main camera.</summary>
        internal static Transform Eye()
        {
            // A set override always wins, even when it returns null. With no override and no main
            // camera the result is null.
            return s_EyeOverride != null ? s_EyeOverride () : Camera.main != null ? Camera.main.transform : null;
        }

        /// <summary>A fresh copy of the action, made by passing it through its JSON form.</summary>
        internal static InputAction Uncached(InputAction action)
        {
            var copy = new InputAction();
            // Serializing to JSON and writing it over a new instance rebuilds the action's
            // serialized settings on a separate object.
            JsonUtility.FromJsonOverwrite (JsonUtility.ToJson (action), copy);
            return copy;
        }
    }
}
