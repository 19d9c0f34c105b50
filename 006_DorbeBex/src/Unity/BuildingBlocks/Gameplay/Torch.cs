/*
 * Swaps an Animator's controller for the length of an interaction step and can put the old one
 * back later. Run picks a target, then optionally attaches or reuses a CameraPitchAnimatorDriver.
 * It records the old controller and speed in a snapshot, assigns the replacement, and waits for
 * the duration. Revert restores from that snapshot and removes the driver only if Run added it.
 * Revert is reached through Stop or, when reverting on run end is set, through the interactable's
 * Finished or Interrupted events. The snapshot and the event subscription are instance fields, so
 * one step instance tracks one swap at a time.
 */
using System.Collections;
using UnityEngine;

namespace Unity.BuildingBlocks.Gameplay
{
    /// <summary>
    /// Interaction step that temporarily replaces the player's Animator Controller
    /// with a new one (e.g. a lantern-holding state) for the duration of the run.
    /// </summary>
    [System.Serializable]
    [InteractionStep("Torch")]
    public sealed class Torch : InteractionStep
    {
        [SerializeField]
        [SceneObject]
        [Tooltip("The Animator to replace the controller on. If left empty, resolves the player's Animator (first Animator under the player character).")]
        private Animator m_TargetAnimator;

        [SerializeField]
        [Tooltip("The RuntimeAnimatorController to assign to the target Animator.")]
        private RuntimeAnimatorController m_ReplacementController;

        [SerializeField]
        [Min(0.01f)]
        [Tooltip("Playback speed of the target animator after assignment. 1 is normal speed.")]
        private float m_Speed = 1f;

        [SerializeField]
        [Tooltip("Optional name of the state in the new controller to play immediately. Leave empty to play default state.")]
        private string m_StartingState;

        [SerializeField]
        [Min(0f)]
        [Tooltip("Seconds to hold this step before completing. 0 finishes immediately.")]
        private float m_Duration;

        [SerializeField]
        [Tooltip("Put the target Animator back to its original controller when the interactable ends, whether it finished or was stopped.")]
        private bool m_RevertWhenRunEnds;

        [Header("Camera Pitch Blend")]
        [SerializeField]
        [Tooltip("Drive a float parameter on the Animator (e.g. 'Blend') based on player camera pitch: -1 when looking down, 0 straight, 1 up.")]
        private bool m_LinkPitchToBlend = true;

        [SerializeField]
        [Tooltip("The float parameter in the controller to drive with camera pitch.")]
        private string m_PitchParameterName = "Blend";

        public Animator TargetAnimator { get => m_TargetAnimator; set => m_TargetAnimator = value; }
        public RuntimeAnimatorController ReplacementController { get => m_ReplacementController; set => m_ReplacementController = value; }
        /// <summary>
        /// The setter clamps the same way the Min attribute does in the inspector: assigning 0
        /// stores 0.01.
        /// </summary>
        public float Speed { get => m_Speed; set => m_Speed = Mathf.Max(0.01f, value); }
        public string StartingState { get => m_StartingState; set => m_StartingState = value; }
        /// <summary>
        /// Negative values are clamped, so assigning -2 stores 0 and the step finishes at once.
        /// </summary>
        public float Duration { get => m_Duration; set => m_Duration = Mathf.Max(0f, value); }
        public bool RevertWhenRunEnds { get => m_RevertWhenRunEnds; set => m_RevertWhenRunEnds = value; }
        public bool LinkPitchToBlend { get => m_LinkPitchToBlend; set => m_LinkPitchToBlend = value; }
        public string PitchParameterName { get => m_PitchParameterName; set => m_PitchParameterName = value; }

        /// <summary>
        /// Alias of TargetAnimator that reads and writes the same field; Controller below does the
        /// same for ReplacementController.
        /// </summary>
        public Animator Target { get => TargetAnimator; set => TargetAnimator = value; }
        public RuntimeAnimatorController Controller { get => ReplacementController; set => ReplacementController = value; }

        /// <summary>
        /// Values captured just before the swap so Revert can restore them; AddedDriver marks a
        /// driver component this step created rather than found.
        /// </summary>
        private struct TargetSnapshot
        {
            public Animator Animator;
            public RuntimeAnimatorController Controller;
            public float Speed;
            public bool AddedDriver;
        }

        /// <summary>
        /// Meaningful only while m_HasSnapshot is true; Revert resets both.
        /// </summary>
        private TargetSnapshot m_Snapshot;
        private bool m_HasSnapshot;
        private Interactable m_Watching;
        /// <summary>
        /// One-shot flags, so a misconfigured step warns once per instance rather than on every
        /// run.
        /// </summary>
        private bool m_WarnedNoTarget;
        private bool m_WarnedNoController;

        public override IEnumerator Run(Interaction interaction)
        {
            // Drops any event subscription left from an earlier run so the handler is not added
            // twice; it does not undo an earlier swap.
            StopWatching();

            Animator target = ResolveTarget(interaction);
            if (target == null)
            {
                if (!m_WarnedNoTarget)
                {
                    m_WarnedNoTarget = true;
                    Debug.LogWarning("[Building Blocks] Torch: no target Animator specified and could not find an Animator on the player.", interaction?.Interactable);
                }
                // Ends the step at once without touching the Animator.
                yield break;
            }

            if (m_ReplacementController == null)
            {
                if (!m_WarnedNoController)
                {
                    m_WarnedNoController = true;
                    Debug.LogWarning("[Building Blocks] Torch: no Replacement Controller assigned.", interaction?.Interactable);
                }
                yield break;
            }

            bool addedDriver = false;
            // An existing driver is reused, and addedDriver is set only when one had to be
            // created, so Revert never destroys a driver it did not add.
            if (m_LinkPitchToBlend)
            {
                CameraPitchAnimatorDriver driver = target.GetComponent<CameraPitchAnimatorDriver>();
                if (driver == null)
                {
                    driver = target.gameObject.AddComponent<CameraPitchAnimatorDriver>();
                    addedDriver = true;
                }
                driver.ParameterName = m_PitchParameterName;
                driver.enabled = true;
            }

            // A second Run on the same Animator before Revert keeps the first snapshot, so the
            // controller recorded stays the one in place before the first swap.
            if (m_HasSnapshot && m_Snapshot.Animator == target)
            {
                m_Snapshot.AddedDriver |= addedDriver;
            }
            else
            {
                m_Snapshot = new TargetSnapshot
                {
                    Animator = target,
                    Controller = target.runtimeAnimatorController,
                    Speed = target.speed,
                    AddedDriver = addedDriver,
                };
            }
            m_HasSnapshot = true;

            // Bake the controller's default values into the currently active state before the
            // swap. Parameters driven from outside the graph (e.g. the Blend float set by
            // CameraPitchAnimatorDriver) lose their value when the controller is replaced, and
            // without this the next state transitions toward the constructor default instead
            // of the driven value. When the Animator is disabled (object under an inactive
            // parent), Unity has already baked that same default state on OnDisable.
            if (target.isActiveAndEnabled)
            {
                target.WriteDefaultValues();
            }
            // Keeps the same baking behaviour for later disables while the new controller is
            // assigned.
            target.writeDefaultValuesOnDisable = true;
            target.runtimeAnimatorController = m_ReplacementController;
            target.speed = m_Speed;
            if (!string.IsNullOrEmpty(m_StartingState))
            {
                // Layer 0 at normalized time 0, so the named state starts from its beginning on
                // the base layer.
                target.Play(m_StartingState, 0, 0f);
            }

            Interactable interactable = interaction?.Interactable;
            // With the flag off or no interactable, nothing reverts automatically, and Stop or a
            // direct Revert call is needed.
            if (m_RevertWhenRunEnds && interactable != null)
            {
                m_Watching = interactable;
                interactable.Finished += OnInteractableEnded;
                interactable.Interrupted += OnInteractableEnded;
            }

            // With a duration of 0 the coroutine ends in the same frame, and the swap stays in
            // place until Revert.
            if (m_Duration > 0f)
            {
                yield return interaction.Wait(m_Duration);
            }
        }

        public override void Stop(Interaction interaction)
        {
            Revert();
        }

        /// <summary>
        /// Calling this with no snapshot only unsubscribes and clears state, so repeated calls
        /// change nothing further.
        /// </summary>
        public void Revert()
        {
            StopWatching();

            // Restoring is skipped when the Animator has been destroyed since the swap.
            if (m_HasSnapshot && m_Snapshot.Animator != null)
            {
                m_Snapshot.Animator.runtimeAnimatorController = m_Snapshot.Controller;
                m_Snapshot.Animator.speed = m_Snapshot.Speed;

                if (m_Snapshot.AddedDriver)
                {
                    CameraPitchAnimatorDriver driver = m_Snapshot.Animator.GetComponent<CameraPitchAnimatorDriver>();
                    if (driver != null)
                    {
                        Object.Destroy(driver);
                    }
                }
            }

            // Cleared even when the Animator was gone, so a later Revert does nothing.
            m_HasSnapshot = false;
            m_Snapshot = default;
        }

        /// <summary>
        /// Tries the explicit field first, then the first Animator in the player's hierarchy (the
        /// player object included), then the interactable's hierarchy; returns null when all fail.
        /// </summary>
        private Animator ResolveTarget(Interaction interaction)
        {
            if (m_TargetAnimator != null)
            {
                return m_TargetAnimator;
            }

            KinematicMover player = interaction?.Player;
            Animator fromPlayer = player != null ? player.GetComponentInChildren<Animator>() : null;
            if (fromPlayer != null)
            {
                return fromPlayer;
            }

            if (interaction?.Interactable != null)
            {
                Animator fromInteractable = interaction.Interactable.GetComponentInChildren<Animator>();
                if (fromInteractable != null)
                {
                    return fromInteractable;
                }
            }

            return null;
        }

        /// <summary>
        /// Shared handler for Finished and Interrupted; the argument is ignored because the watched
        /// interactable is already stored.
        /// </summary>
        private void OnInteractableEnded(Interactable interactable)
        {
            Revert();
        }

        /// <summary>
        /// Unsubscribes from the watched interactable, or returns early when nothing is watched.
        /// </summary>
        private void StopWatching()
        {
            if (m_Watching == null)
            {
                return;
            }

            m_Watching.Finished -= OnInteractableEnded;
            m_Watching.Interrupted -= OnInteractableEnded;
            m_Watching = null;
        }
    }
}
