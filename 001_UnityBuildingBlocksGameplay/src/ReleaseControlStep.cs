/*
 * Gives the player back to the game through the interactable's ReleasePlayer and finishes without
 * waiting a frame.
 */
using System;
using System.Collections;

namespace Unity.BuildingBlocks.Gameplay
{
    /// <summary>
    /// Hands the player back to the rest of the game. The run has already taken it off them when it
    /// began; this is the matching other half of that bracket, for work in the middle of the group
    /// that should still be the interactable's business by the end of it.
    ///
    /// A no-op when control was never taken.
    /// </summary>
    [Serializable]
    [InteractionStep("Release Control")]
    public sealed class ReleaseControlStep : InteractionStep
    {
        public override IEnumerator Run(Interaction interaction)
        {
            // With no interaction or no interactable, the null-conditional chain skips the call.
            interaction?.Interactable?.ReleasePlayer();
            return null;
        }
    }
}
