/*
 * Writes an on or off state to each target once, reading each target's present state first so
 * Toggle can flip it and a later Revert can restore it. Run records those states in m_Before by
 * target index. When reverting is on, Run also subscribes Revert to the interactable's Finished
 * and Interrupted events. Revert unsubscribes before it writes anything. The static TryGetState
 * and SetState decide, per object type, what on means.
 */
using System;
using System.Collections;
using UnityEngine;

namespace Unity.BuildingBlocks.Gameplay
{
    /// <summary>
    /// Switches things on or off. A door that hides until it is unlocked, a light that goes out with
    /// the button that opens it, a collider that returns with the door it belongs to.
    ///
    /// Three kinds of object can be switched, and they are different things. A GameObject is active
    /// or not. A Behaviour or a Renderer is enabled or not, which is what a light, a halo or a
    /// particle system mean by it. A Collider is enabled or not as well, through its own checkbox.
    /// A Light component can be off on an active object, so the step switches whatever was
    /// dropped in rather than always calling <c>SetActive</c>.
    ///
    /// The state is written once and is not event driven or per-frame, so the group ends on the
    /// same frame it starts and there is no worker to stop.
    /// </summary>
    [Serializable]
    [InteractionStep("Set Active")]
    public sealed class SetActiveStep : InteractionStep
    {
        [SerializeField,
         Tooltip("What to switch: GameObjects, or components with an enabled checkbox: a Light, a Renderer, a" +
             " Collider, one of your scripts."),
         SceneObject]
        UnityEngine.Object[] m_Targets = Array.Empty<UnityEngine.Object>();

        [SerializeField, Tooltip("On and Off set every target. Toggle flips each one from whatever it is now.")]
        SetActiveMode m_Mode;

        [SerializeField,
         Tooltip("Put every target back the way it was when the interactable ends, whether it finished or was " +
             "stopped. For a prompt or a glow that should only show during the run.")]
        bool m_RevertWhenRunEnds;

        // What each target was, by index, captured before the write so a Toggle reads the
        // pre-state and the revert restores it.
        bool[] m_Before;
        /// <summary>
        /// The interactable whose Finished and Interrupted events currently call Revert; null when
        /// nothing is subscribed.
        /// </summary>
        Interactable m_Watching;
        /// <summary>
        /// Latches the unsupported-target warning to once per step instance.
        /// </summary>
        bool m_WarnedUnsupported;

        public UnityEngine.Object[] Targets { get => m_Targets; set => m_Targets = value ?? Array.Empty<UnityEngine.Object>(); }
        public SetActiveMode Mode { get => m_Mode; set => m_Mode = value; }
        public bool RevertWhenRunEnds { get => m_RevertWhenRunEnds; set => m_RevertWhenRunEnds = value; }

        public override IEnumerator Run(Interaction interaction)
        {
            // Dropping any earlier subscription first keeps a rerun from adding the handlers
            // twice.
            StopWatching();

            // The array is reused while the target count stays the same; entries for targets that
            // cannot be switched keep whatever they held before.
            if (m_Before == null || m_Before.Length != m_Targets.Length)
                m_Before = new bool[m_Targets.Length];

            for (int i = 0; i < m_Targets.Length; i++)
            {
                UnityEngine.Object target = m_Targets[i];
                if (!TryGetState(target, out bool current))
                {
                    WarnUnsupported(target, interaction);
                    continue;
                }

                m_Before[i] = current;
                // On writes true, Off writes false, and Toggle writes the opposite of the state
                // just read; an active GameObject under Toggle is deactivated.
                SetState(target, m_Mode == SetActiveMode.On || (m_Mode == SetActiveMode.Toggle && !current));
            }

            Interactable held = interaction?.Interactable;
            // The revert hook is attached only when there is an interactable to listen to;
            // otherwise only a direct Revert call restores the targets.
            if (m_RevertWhenRunEnds && held != null)
            {
                m_Watching = held;
                held.Finished += OnInteractableEnded;
                held.Interrupted += OnInteractableEnded;
            }
            // Returning null means the step takes no frames.
            return null;
        }

        /// <summary>
        /// Puts every target back the way it was. The step does this itself when the interactable
        /// ends and <see cref="RevertWhenRunEnds"/> is set; it is exposed so other code can do it too.
        /// </summary>
        public void Revert()
        {
            // Unsubscribing first means that whichever of Finished or Interrupted fires second
            // does not revert again.
            StopWatching();
            if (m_Before == null) return;
            // Bounded by both lengths, because Targets can be replaced with an array of another
            // size after the run recorded m_Before.
            for (int i = 0; i < Mathf.Min(m_Before.Length, m_Targets.Length); i++)
            {
                // Targets that cannot be switched, null ones included, are skipped here just as
                // they were in Run.
                if (TryGetState(m_Targets[i], out _)) SetState(m_Targets[i], m_Before[i]);
            }
        }

        /// <summary>
        /// What a target presently is. GameObjects are active or not; Behaviours, Renderers and
        /// Colliders are enabled or not; anything else has no state this step can reach, and says so.
        /// </summary>
        public static bool TryGetState(UnityEngine.Object target, out bool state)
        {
            // Renderer and Collider are components without Behaviour's enabled flag, so they get
            // their own cases; a null target matches none of them and lands in default.
            switch (target)
            {
                // activeSelf is the object's own flag, not whether its parents leave it active, so
                // what is recorded and restored is that flag alone.
                case GameObject g: state = g.activeSelf; return true;
                case Behaviour b: state = b.enabled; return true;
                case Renderer r: state = r.enabled; return true;
                case Collider c: state = c.enabled; return true;
                default: state = false; return false;
            }
        }

        internal static void SetState(UnityEngine.Object target, bool state)
        {
            // Types that TryGetState rejects are left untouched here as well.
            switch (target)
            {
                case GameObject g: g.SetActive(state); break;
                case Behaviour b: b.enabled = state; break;
                case Renderer r: r.enabled = state; break;
                case Collider c: c.enabled = state; break;
            }
        }

        void OnInteractableEnded(Interactable interactable) => Revert();

        void StopWatching()
        {
            if (m_Watching == null) return;
            m_Watching.Finished -= OnInteractableEnded;
            m_Watching.Interrupted -= OnInteractableEnded;
            m_Watching = null;
        }

        void WarnUnsupported(UnityEngine.Object target, Interaction interaction)
        {
            // A null target is skipped without using up the single warning.
            if (m_WarnedUnsupported || target == null) return;
            m_WarnedUnsupported = true;
            Debug.LogWarning($"[Building Blocks] Set Active: '{target.name}' ({target.GetType().Name}) has no " +
                "on/off switch this step knows. Drop in the GameObject, or a Behaviour, Renderer or Collider on it.",
                interaction?.Interactable);
        }
    }
}
