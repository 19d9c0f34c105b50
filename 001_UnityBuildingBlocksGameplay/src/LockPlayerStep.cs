/*
 * A step that finishes immediately after asking the interactable to take the player's control at
 * the chosen scope.
 */
using System.Collections;
using UnityEngine;

namespace Unity.BuildingBlocks.Gameplay
{
    /// <summary>
    ///   Takes the player's control until the run ends (or the next <see cref="LockPlayerStep"/>
    ///   changes what it takes), so a <see cref="LookAtStep"/> or <see cref="MoveToPoseStep"/> cannot
    ///   be fought by the player's own input. How much is taken is set by <see cref="Lock"/>.
    /// </summary>
    [System.Serializable]
    [InteractionStep ("Lock Player")]
    public sealed class LockPlayerStep : InteractionStep
    {
        [SerializeField]
        [Tooltip("What the player loses until the run ends: walking and looking, or walking only so they can still look around.")]
        PlayerLockScope m_Lock;

        public PlayerLockScope Lock { get => m_Lock; set => m_Lock = value; }

        public override IEnumerator Run(Interaction interaction)
        {
            // Both null-conditional operators make the step a no-op when there is no run or no
            // interactable. Returning null tells the host the step is already done.
            interaction?.Interactable?.TryLockPlayer (m_Lock);
            return null;
        }
    }
}
