/*
 * Defines the base that every step derives from. The group's host reads the serialized Delay and
 * Enabled settings, drives the Run coroutine frame by frame, and calls Stop to clean up when a run
 * is cut short. An attribute gives each step class the name shown in the step list.
 */
using System.Collections;
using UnityEngine;

namespace Unity.BuildingBlocks.Gameplay
{
    /// <summary>One thing an interactable does when it runs: a step in one of its groups.</summary>
    [System.Serializable]
    public abstract class InteractionStep
    {
        /// <summary>
        /// Min keeps the delay at zero or above in the Inspector. Because steps overlap, a delay
        /// staggers a step rather than queuing it after the others.
        /// </summary>
        [Min(0f), Tooltip("Seconds after the group starts before this step runs. The other steps in the group are already going by then.")]
        public float Delay;

        [Tooltip("Off skips this step; it keeps its place in the list.")]
        public bool Enabled = true;

        /// <summary>Runs the step; a null result means it finished at once.</summary>
        public abstract IEnumerator Run(Interaction interaction);

        /// <summary>Called when the run is cut short, to undo what the step holds.</summary>
        public virtual void Stop(Interaction interaction)
        {
        }
    }

    /// <summary>The name a step goes by in the list of steps.</summary>
    [System.AttributeUsage (System.AttributeTargets.Class, Inherited = false)]
    public sealed class InteractionStepAttribute : System.Attribute
    {
        public string DisplayName { get; }

        /// <summary>
        /// The name is stored as given, with no check for null or empty.
        /// </summary>
        public InteractionStepAttribute(string displayName)
        {
            DisplayName = displayName;
        }
    }
}
