/*
 * Holds one stage of an interactable's script: a label, the rule for when the next stage may
 * start, and the steps that run together in this stage.
 */
using System;
using System.Collections.Generic;

namespace Unity.BuildingBlocks.Gameplay
{
    /// <summary>
    /// One stage of an interactable's script: its steps run together, then control moves to the
    /// next stage. A group's steps can each hold differently, so a descent can move, turn and zoom
    /// the camera in one stage.
    /// </summary>
    [Serializable]
    public sealed class StepGroup
    {
        [UnityEngine.Tooltip("A label for this group. Optional.")]
        public string Name;

        [UnityEngine.Tooltip("When All Finish: the next group waits for every step here. When Any " +
             "Finishes: the next group starts as soon as one step here ends; the rest keep running.")]
        public StepGroupAdvance Advance;

        /// <summary>
        /// SerializeReference lets one list keep each step's own subclass and its fields when
        /// saved.
        /// </summary>
        [UnityEngine.SerializeReference]
        public List<InteractionStep> Steps = new();

        public StepGroup() { }

        public StepGroup(params InteractionStep[] steps)
        {
            // A null params array leaves the list empty rather than failing.
            if (steps != null) Steps.AddRange(steps);
        }

        public StepGroup(StepGroupAdvance advance, params InteractionStep[] steps) : this(steps)
        {
            Advance = advance;
        }
    }
}
