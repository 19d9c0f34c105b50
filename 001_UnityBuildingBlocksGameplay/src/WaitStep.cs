/*
 * Holds its group for a set number of seconds by returning the interaction's own wait routine.
 */
using System;
using System.Collections;
using UnityEngine;

namespace Unity.BuildingBlocks.Gameplay
{
    /// <summary>
    /// Holds the interactable for a set time. Use it between steps that should not read as one
    /// motion: a pause after pressing a button, so the animation playback under way is understood
    /// rather than mid-stroke when another starts.
    /// </summary>
    [Serializable]
    [InteractionStep("Wait")]
    public sealed class WaitStep : InteractionStep
    {
        [SerializeField, Min(0f), Tooltip("Seconds to wait before the group is done.")]
        float m_Seconds = 1f;

        /// <summary>
        /// Negative values set through code become 0, matching the inspector's minimum.
        /// </summary>
        public float Seconds { get => m_Seconds; set => m_Seconds = Mathf.Max(0f, value); }

        /// <summary>
        /// The routine is built fresh on each run from the current Seconds.
        /// </summary>
        public override IEnumerator Run(Interaction interaction) => interaction.Wait(m_Seconds);
    }
}
