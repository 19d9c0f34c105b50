/*
 * Plays one clip on every listed Animator from a single playable graph, fades its weight against
 * each Animator's controller, and can hand the player's view to an animated object for the length
 * of the clip. Run builds the graph and takes the first usable clip playable as the lead. Each
 * frame it reads the lead's time to set one shared weight, until that time reaches the clip
 * length. BeginRide and EndRide bracket that loop around the player's ICameraAnchor. Stop does the
 * same teardown as the end of Run, so ending early and ending normally release the view and the
 * graph in the same order. The graph, the lead and the ridden anchor are kept in fields between
 * these calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;

namespace Unity.BuildingBlocks.Gameplay
{
    /// <summary>
    /// Animation routed through a playable graph rather than <c>Animator.Play</c>, for two reasons
    /// neither of which is available otherwise: several Animators play the same clip in sync from
    /// one driven node, and the clip blends its first and last frame with whatever the player was
    /// already doing. <c>Animator.Play</c> can do neither, and crossfading into the animator's own
    /// state machine has nowhere to send it back to once the clip is still holding its last frame
    /// because nothing is advancing it. Blending a clip back out to a state machine is the thing
    /// only a graph can do, so the step builds one.
    ///
    /// A door is the usual subject: the door animator and the player's own hands animator, same
    /// clip, same speed, and the lid cannot read as opening at one speed while the hands move at
    /// another. Both are driven by that one clip from one playable node each, so they start
    /// together and cannot drift.
    /// </summary>
    [Serializable]
    [InteractionStep("Play Animation")]
    public sealed class PlayAnimationStep : InteractionStep
    {
        /// <summary>
        /// Default for both camera blend times, in seconds.
        /// </summary>
        const float k_DefaultCameraBlend = 0.25f;

        [SerializeField, Tooltip("Every Animator that plays the clip: the door's, the player's hands. Each " +
             "is bound to its own output on the same graph, so they cannot drift apart."),
         SceneObject]
        Animator[] m_Animators = Array.Empty<Animator>();

        [SerializeField, Tooltip("The clip every listed Animator plays, in lockstep, from one graph.")]
        AnimationClip m_Clip;

        [SerializeField, Min(0.01f), Tooltip("Playback speed. 1 is the clip as authored, 2 twice as fast. The step ends " +
             "when the clip does at this speed.")]
        float m_Speed = 1f;

        [SerializeField, Min(0f), Tooltip("Seconds to fade the clip in over whatever the Animator was playing. Only an " +
             "Animator with an Animator Controller can fade; one without snaps in.")]
        float m_BlendIn;

        [SerializeField, Min(0f), Tooltip("Seconds to fade back to the Animator Controller before the clip ends. An " +
             "Animator without a controller keeps the clip's last pose instead.")]
        float m_BlendOut;

        [Header("Camera"), SerializeField, SceneObject,
         Tooltip("Optional. An object the clip moves, usually the camera node exported with the door. The player " +
             "sees through it while the clip plays, then the view comes back to the head. Any object works; add a " +
             "Camera to it only if the clip animates field of view.")]
        GameObject m_PointOfView;

        [SerializeField, Tooltip("Which of the Point Of View's local axes points where the artist was looking. +Z for " +
             "a Unity camera. A camera from a DCC often arrives looking down -Z or another axis; change this until the " +
             "shot looks the right way instead of fixing the export.")]
        AnchorAxis m_CameraForward = AnchorAxis.PositiveZ;

        [SerializeField, Tooltip("Which of the Point Of View's local axes is up. +Y for a Unity camera.")]
        AnchorAxis m_CameraUp = AnchorAxis.PositiveY;

        [SerializeField, Min(0f), Tooltip("Seconds for the view to ease from the player's head onto the camera " +
             "when the clip starts. 0 snaps.")]
        float m_CameraBlendIn = k_DefaultCameraBlend;

        [SerializeField, Min(0f), Tooltip("Seconds for the view to ease back onto the head when the clip ends or " +
             "is stopped. 0 snaps.")]
        float m_CameraBlendOut = k_DefaultCameraBlend;

        [SerializeField, Tooltip("Take the field of view from the Camera on the Point Of View too, and put the " +
             "player's own back afterwards. Does nothing when that object has no Camera.")]
        bool m_CopyFieldOfView = true;

        /// <summary>
        /// Outputs whose Animator has a controller; only these receive the fading weight, and the
        /// rest keep the output's default weight for the whole clip.
        /// </summary>
        readonly List<AnimationPlayableOutput> m_Blended = new();
        /// <summary>
        /// Last weight written to every entry of m_Blended, read back through BlendWeight;
        /// DestroyGraph resets it to 1.
        /// </summary>
        float m_Weight = 1f;
        /// <summary>
        /// The anchor attached in BeginRide; it is non-null only while a ride is active, and
        /// EndRide is where it is cleared.
        /// </summary>
        ICameraAnchor m_Ridden;
        /// <summary>
        /// Each warning flag latches per step instance, so a misconfigured step logs once, not on
        /// every run.
        /// </summary>
        bool m_WarnedNoAnchor;
        bool m_WarnedAxes;
        bool m_WarnedEnabled;
        /// <summary>
        /// The default value is not a valid graph, so IsPlaying, ClipTime and DestroyGraph all act
        /// as idle before the first Run.
        /// </summary>
        PlayableGraph m_Graph;
        /// <summary>
        /// The first clip playable created; every clip shares its speed and its start, so its time
        /// stands for all of them.
        /// </summary>
        AnimationClipPlayable m_Lead;

        public AnimationClip Clip { get => m_Clip; set => m_Clip = value; }
        public Animator[] Animators { get => m_Animators; set => m_Animators = value ?? Array.Empty<Animator>(); }
        /// <summary>
        /// The setter keeps speed at 0.01 or more, which is what lets Duration and WeightAt divide
        /// by it.
        /// </summary>
        public float Speed { get => m_Speed; set => m_Speed = Mathf.Max(0.01f, value); }
        public float BlendIn { get => m_BlendIn; set => m_BlendIn = Mathf.Max(0f, value); }
        public float BlendOut { get => m_BlendOut; set => m_BlendOut = Mathf.Max(0f, value); }
        public GameObject PointOfView { get => m_PointOfView; set => m_PointOfView = value; }
        public AnchorAxis CameraForward { get => m_CameraForward; set => m_CameraForward = value; }
        public AnchorAxis CameraUp { get => m_CameraUp; set => m_CameraUp = value; }
        public float CameraBlendIn { get => m_CameraBlendIn; set => m_CameraBlendIn = Mathf.Max(0f, value); }
        public float CameraBlendOut { get => m_CameraBlendOut; set => m_CameraBlendOut = Mathf.Max(0f, value); }
        public bool CopyFieldOfView { get => m_CopyFieldOfView; set => m_CopyFieldOfView = value; }

        /// <summary>True while the view is riding the camera. Cleared the moment the clip ends.</summary>
        public bool IsRidingCamera => m_Ridden != null;

        /// <summary>
        /// The rotation from the anchor's axes to the head's axes, the same one the step applies when
        /// the ride begins. Exposed so an asset can be checked against the preview without playing it.
        /// </summary>
        public Quaternion CameraCorrection => AnchorAxes.TryCorrection(m_CameraForward, m_CameraUp, out Quaternion q)
            ? q
            : Quaternion.identity;

        /// <summary>The clip's length at the current speed: the run ends when the clip does.</summary>
        public float Duration => m_Clip == null ? 0f : m_Clip.length / m_Speed;

        /// <summary>True while the graph is alive, including the crossfade into the state machine.</summary>
        public bool IsPlaying => m_Graph.IsValid();

        /// <summary>
        /// The clip time the lead playable is at; 0 when nothing is playing. Exposed so a preview window
        /// can scrub against the numbers the step is actually using instead of guessing at its speed.
        /// </summary>
        public float ClipTime => m_Graph.IsValid() && m_Lead.IsValid() ? (float)m_Lead.GetTime() : 0f;

        /// <summary>
        /// The weight this run is blending in at right now, 0 to 1. One value across every Animator
        /// on the graph, since they fade together.
        /// </summary>
        public float BlendWeight => m_Graph.IsValid() ? m_Weight : 1f;

        /// <summary>
        /// Coroutine body: ends at once with no clip or no Animators, otherwise yields once a frame
        /// until the lead clip reaches its end, then releases the view and the graph.
        /// </summary>
        public override IEnumerator Run(Interaction interaction)
        {
            if (m_Clip == null || m_Animators.Length == 0) yield break;
            // A previous run's graph is torn down before the field is overwritten, so it is not
            // left running with nothing to destroy it.
            DestroyGraph();

            // The graph's name carries the interactable's name, or a fixed label without one, so
            // several running graphs can be told apart.
            string held = interaction?.Interactable != null ? interaction.Interactable.name : "Interactable";
            m_Graph = PlayableGraph.Create(held + " (Play Animation)");
            // GameTime advances the graph by scaled game time, so a time scale of 0 also holds the
            // clip.
            m_Graph.SetTimeUpdateMode(DirectorUpdateMode.GameTime);

            m_Blended.Clear();
            bool haveLead = false;
            for (int i = 0; i < m_Animators.Length; i++)
            {
                Animator a = m_Animators[i];
                // Null entries are skipped: they get no output and cannot become the lead.
                if (a == null) continue;

                // Each Animator gets its own clip playable and output, all at the same speed and
                // all started by the single Play call below.
                var clip = AnimationClipPlayable.Create(m_Graph, m_Clip);
                clip.SetSpeed(m_Speed);
                var output = AnimationPlayableOutput.Create(m_Graph, a.name, a);
                output.SetSourcePlayable(clip);

                // A blend needs somewhere to blend back to, and that somewhere is the animator's
                // state machine. An avatar or an empty animator has none, so its clip plays over
                // its pose and cuts when it ends.
                if (a.runtimeAnimatorController != null) m_Blended.Add(output);

                // The lead is the clip of the first non-null Animator; with [null, door, hands] it
                // is the door's.
                if (!haveLead)
                {
                    m_Lead = clip;
                    haveLead = true;
                }
            }

            // Every entry was null, so the empty graph is dropped and the step ends at once.
            if (!haveLead)
            {
                DestroyGraph();
                yield break;
            }

            // Length is in clip seconds and is compared with the lead's time directly, because a
            // clip playable's time already advances at the set speed.
            float length = m_Clip.length;
            // The starting weight is written before Play, so the first frame already uses it: 0
            // when BlendIn is above zero, otherwise 1.
            SetWeight(WeightAt(0f, length));
            m_Graph.Play();

            // The ride starts after Play, so the view moves onto a Point Of View that the clip is
            // already driving.
            BeginRide(interaction);
            // The validity check ends the loop when Stop destroys the graph mid-run; otherwise the
            // loop ends on the frame the lead's time reaches the clip length.
            while (m_Graph.IsValid() && (float)m_Lead.GetTime() < length)
            {
                SetWeight(WeightAt((float)m_Lead.GetTime(), length));
                yield return null;
            }

            // Before the graph goes, so the player camera has its own view back in the same frame
            // the door stops opening.
            EndRide();
            DestroyGraph();
        }

        public override void Stop(Interaction interaction)
        {
            // Both calls return early when there is no ride or no graph, so calling Stop on an
            // idle step changes nothing.
            EndRide();
            DestroyGraph();
        }

        /// <summary>
        /// Attaches the player's ICameraAnchor to the Point Of View; returns without a ride when
        /// there is no Point Of View or the player has no anchor.
        /// </summary>
        void BeginRide(Interaction interaction)
        {
            if (m_PointOfView == null) return;

            Interactable held = interaction?.Interactable;
            KinematicMover player = interaction?.Player;
            // The anchor is looked up on the player and its children on every run, not cached.
            ICameraAnchor head =
                player != null ? player.GetComponentInChildren<ICameraAnchor>() : null;

            if (head == null)
            {
                if (!m_WarnedNoAnchor)
                {
                    m_WarnedNoAnchor = true;
                    // The `held ? held : null` context uses Unity's object truth test, so a
                    // destroyed interactable passes null rather than a dead reference.
                    Debug.LogWarning("[Building Blocks] Play Animation: a Point Of View is assigned but the " +
                        "player has no view that can ride it. Give the character a First Person Camera " +
                        "Rig, or anything implementing ICameraAnchor.", held ? held : null);
                }
                return;
            }

            // An authored camera almost never has +Z forward and +Y up, and building one in Unity to
            // those axes is a round trip every asset in the project should not have to make. The step
            // says which of the node's own axes the artist was using and writes the difference
            // through: the same shot whatever the export did, and the correction is plain to undo.
            if (!AnchorAxes.TryCorrection(m_CameraForward, m_CameraUp, out Quaternion _) && !m_WarnedAxes)
            {
                m_WarnedAxes = true;
                Debug.LogWarning("[Building Blocks] Play Animation: Camera Forward and Camera Up are the same " +
                    "axis, so they cannot describe an orientation. Using the node as is.", held ? held : null);
            }

            // A Camera on the node that is allowed to render would add a second view for the frames
            // the ride is taking the player's one away, so it is switched off here. The clip still has
            // a camera to animate and its field of view is still read from it.
            Camera exported = m_PointOfView.GetComponent<Camera>();
            // Only an enabled Camera is switched off and warned about; a disabled one is left as
            // it is.
            if (exported != null && exported.enabled)
            {
                exported.enabled = false;
                if (!m_WarnedEnabled)
                {
                    m_WarnedEnabled = true;
                    Debug.LogWarning($"[Building Blocks] Play Animation: '{m_PointOfView.name}' has a Camera " +
                        "that was enabled and would render too. Switched it off; the player's camera plays " +
                        "the shot. Untick its Camera component to silence this.", exported);
                }
            }

            head.AttachTo(m_PointOfView.transform, CameraCorrection, m_CopyFieldOfView, m_CameraBlendIn);
            // m_Ridden is set only after AttachTo, so EndRide releases only an anchor that was
            // actually attached.
            m_Ridden = head;
        }

        /// <summary>
        /// Releases the ridden anchor with the blend-out time, at most once per ride.
        /// </summary>
        void EndRide()
        {
            ICameraAnchor held = m_Ridden;
            // The field is cleared before Release, so a second EndRide, as when Run's end is
            // followed by Stop, finds nothing to release.
            m_Ridden = null;
            // A reference held as an interface skips Unity's overloaded null check, so the cast to
            // UnityEngine.Object catches an anchor whose object has been destroyed.
            if (held == null || held is UnityEngine.Object o && o == null) return;
            held.Release(m_CameraBlendOut);
        }

        /// <summary>
        /// The weight at this point in the clip: ramps in over BlendIn, held at 1, then ramps out
        /// over BlendOut so there is still room for the state machine to take over before the clip
        /// ends. The two ramps meet in the middle on a clip shorter than both together.
        /// </summary>
        public float WeightAt(float clipTime, float length)
        {
            // Both values are real seconds, found by dividing clip time by speed. With speed 2,
            // length 2, BlendIn 0.5, BlendOut 0.5 and clip time 0.5, the in side is 0.25 s and the
            // out side is 0.75 s. The two ramps give 0.5 and 1.5, so the result is 0.5.
            float inWeight = clipTime / m_Speed;
            float outWeight = (length - clipTime) / m_Speed;
            float weight = 1f;
            // A zero blend time leaves that ramp out; with both at zero the weight stays 1 for the
            // whole clip.
            if (m_BlendIn > 0f) weight = Mathf.Min(weight, inWeight / m_BlendIn);
            if (m_BlendOut > 0f) weight = Mathf.Min(weight, outWeight / m_BlendOut);
            // The clamp keeps the result between 0 and 1 even when a caller passes a time past the
            // length and outWeight turns negative.
            return Mathf.Clamp01(weight);
        }

        /// <summary>
        /// Writes one weight to every blended output, so all controlled Animators fade together.
        /// </summary>
        void SetWeight(float weight)
        {
            m_Weight = weight;
            for (int i = 0; i < m_Blended.Count; i++) m_Blended[i].SetWeight(weight);
        }

        /// <summary>
        /// Destroying the graph also destroys its outputs, so the list that held them is cleared at
        /// the same time.
        /// </summary>
        void DestroyGraph()
        {
            // The validity check makes repeated calls do nothing.
            if (m_Graph.IsValid()) m_Graph.Destroy();
            m_Blended.Clear();
            m_Weight = 1f;
        }
    }
}
