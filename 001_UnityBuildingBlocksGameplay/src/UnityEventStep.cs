/*
 * Invokes a serialized UnityEvent with the player's GameObject, or with null when the interaction
 * has no player, and completes within the same call.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.Events;

namespace Unity.BuildingBlocks.Gameplay
{
    /// <summary>
    /// Invokes a UnityEvent with the player. Use it when the result is specific to this device,
    /// rather than something the interactable reports about itself: a prompt, a sound, an animation.
    /// </summary>
    [Serializable]
    [InteractionStep("Unity Event")]
    public sealed class UnityEventStep : InteractionStep
    {
        [SerializeField, Tooltip("What happens. The argument is the player's root GameObject, or " +
                                 "nothing.")]
        UnityEvent<GameObject> m_OnApplied = new();

        /// <summary>
        /// Exposed read-only, so listeners can be added from code while the event instance itself
        /// stays the serialized one.
        /// </summary>
        public UnityEvent<GameObject> OnApplied => m_OnApplied;

        public override IEnumerator Run(Interaction interaction)
        {
            KinematicMover held = interaction?.Player;
            // The check on the mover uses Unity's comparison, so a destroyed player is passed as
            // null.
            m_OnApplied.Invoke(held != null ? held.gameObject : null);
            // An event is one statement. Returning null is a complete step rather than an empty
            // coroutine, so this costs the group no frame and no allocation.
            return null;
        }
    }
}
