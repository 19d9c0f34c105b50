/*
 * Runs as one step of an interaction. It finds an Interactable on the target or its children,
 * starts it for the interaction's player, and then waits only if that start took effect. Finished
 * and Interrupted are subscribed only around the Play call, so a play that ends at once is still
 * seen. The handlers are always removed afterwards.
 */
using System.Collections;
using Unity.BuildingBlocks.Gameplay;
using UnityEngine;

/// <summary>
/// An <see cref="InteractionStep"/> that plays a target <see cref="Interactable"/>, then optionally waits.
///
/// Skips when the target is missing, inactive, has no <see cref="Interactable"/>, or cannot play.
/// The delay is only applied if the target started playing or ended during the call to play it.
/// </summary>
[System.Serializable]
[InteractionStep("Trigger Interactable")]
public class TriggerInteractableStep : InteractionStep
{
    [SceneObject]
    [Tooltip("The GameObject in the scene that has an Interactable component.")]
    public GameObject Target;

    [Min(0f)]
    [Tooltip("Seconds to wait after the target interactable starts. Skipped if it cannot be triggered.")]
    public float DelayAfterTrigger = 0f;

    public override IEnumerator Run(Interaction interaction)
    {
        if (Target == null || !Target.activeInHierarchy) yield break;

        // Prefers an Interactable on the target itself; the fallback searches the target and its
        // descendants.
        if (!Target.TryGetComponent(out Interactable targetInteractable))
            targetInteractable = Target.GetComponentInChildren<Interactable>();
        if (targetInteractable == null || !targetInteractable.CanPlay) yield break;

        // The local handler sets this if Play finishes or is interrupted before it returns.
        // IsPlaying alone would already be false again by then.
        bool endedDuringPlay = false;
        void OnPlayEnded(Interactable _) => endedDuringPlay = true;

        targetInteractable.Finished += OnPlayEnded;
        targetInteractable.Interrupted += OnPlayEnded;
        // finally removes both handlers even if Play throws, so the step never leaves a
        // subscription behind.
        try
        {
            targetInteractable.Play(interaction?.Player);
        }
        finally
        {
            targetInteractable.Finished -= OnPlayEnded;
            targetInteractable.Interrupted -= OnPlayEnded;
        }

        // Only wait if the target actually started, whether it is still playing or already ended.
        bool played = endedDuringPlay || (targetInteractable != null && targetInteractable.IsPlaying);
        if (played && DelayAfterTrigger > 0f)
        {
            // Uses the interaction's own wait when there is one; otherwise it falls back to
            // WaitForSeconds, which runs on scaled time.
            if (interaction != null) yield return interaction.Wait(DelayAfterTrigger);
            else yield return new WaitForSeconds(DelayAfterTrigger);
        }
    }

    public override void Stop(Interaction interaction) { }
}
