/*
 * Starts a PlayableDirector and, when waiting is on, holds the step until the director is no
 * longer playing; Stop halts the same director. Both paths go through Resolve, which prefers the
 * assigned director and otherwise falls back to one on the interactable.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.Playables;

namespace Unity.BuildingBlocks.Gameplay
{
    /// <summary>
    /// Plays a <see cref="PlayableDirector"/> elsewhere in the scene, or the one on the interactable
    /// itself when none is assigned.
    /// </summary>
    [Serializable]
    [InteractionStep("Play Timeline")]
    public sealed class PlayTimelineStep : InteractionStep
    {
        [SerializeField, Tooltip("The Playable Director to play. Empty looks for one on the " +
             "interactable's GameObject."),
         SceneObject]
        PlayableDirector m_Director;

        /// <summary>
        /// Not serialized: it is found at run time and kept, so later runs and Stop skip the
        /// lookup, which runs again only while this is null.
        /// </summary>
        [NonSerialized] PlayableDirector m_Fallback;

        [SerializeField, Tooltip("Hold the interactable until the director stops. Off fires it and moves on.")]
        bool m_WaitUntilFinished = true;

        public PlayableDirector Director { get => m_Director; set => m_Director = value; }
        public bool WaitUntilFinished { get => m_WaitUntilFinished; set => m_WaitUntilFinished = value; }

        public override IEnumerator Run(Interaction interaction)
        {
            PlayableDirector director = Resolve(interaction);
            if (director == null) yield break;

            director.Play();
            // With waiting off, the step ends in the same frame that Play is called.
            if (!m_WaitUntilFinished) yield break;

            // A frame for the director to start before its state is read.
            yield return null;
            while (director != null && director.state == PlayState.Playing) yield return null;
        }

        public override void Stop(Interaction interaction)
        {
            PlayableDirector held = Resolve(interaction);
            // Only a director that is playing is stopped; a paused or finished one is left as it
            // is.
            if (held != null && held.state == PlayState.Playing) held.Stop();
        }

        PlayableDirector Resolve(Interaction interaction)
        {
            if (m_Director != null) return m_Director;
            if (m_Fallback == null && interaction?.Interactable != null)
                m_Fallback = interaction.Interactable.GetComponent<PlayableDirector>();
            return m_Fallback;
        }
    }
}
