using System;
using System.Collections;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;
using UnityEngine.InputSystem;
using Unity.BuildingBlocks.Gameplay;

/// <summary>
/// Pet a cat. The character walks up to it, petting plays, and the character walks on.
///
/// A FEEL STEP: the beats interleave rather than stack. While walking, the player's
/// view eases toward the handoff pose, so by the time they arrive they are already
/// looking near where the clip starts, and the cut to the clip camera is small.
///
/// SCENE CONTRACT (match these names or rewire the fields):
///   Player/Hand Anchor/Scene_Sketchbook   the prefab root, director-bound in Timeline
///     Arms_optimized                      the first-person arms Animator (= Arms Animator)
///       cam                               the one keyframed transform (= Clip Camera)
///         worldCamera                     inside it (= Look Point, if any)
///   Story/Cat/Cat_2                       the clip's own look + walk Animator (= Also Play On)
///
/// Author the clip's start pose: arms at rest, cam where the player's head is.
/// </summary>
[Serializable]
[InteractionStep("Pet Cat")]
public class PetCatStep : InteractionStep
{
    /// <summary>How close the point it is heading for counts as reached. Repositioning,
    /// not a wait: this only decides when motion stops issuing.</summary>
    const float k_ArriveTolerance = 0.03f;

    /// <summary>Within this many degrees of where the clip starts to face counts as settled.</summary>
    const float k_SettledAngle = 0.25f;

    #region Authored in the Inspector

    /// <summary>
    /// The stand spot gives both the walk target and the yaw frame in which the clip's first camera
    /// pose is re-expressed. Its height is ignored when Keep Feet On Floor is on.
    /// </summary>
    [Header("Setup")]
    [SerializeField, SceneObject]
    [Tooltip("Where the player's feet stand while the clip plays (the cat's Start Point). The clip's camera is authored relative to this spot and its facing.")]
    Transform m_StandSpot;

    [SerializeField]
    [Tooltip("The petting clip. Plays on the Arms Animator and on everything in Also Play On.")]
    AnimationClip m_Clip;

    /// <summary>
    /// Defaults to an empty array so the loops in StartClip never see null. The property setter
    /// keeps the same rule. Null entries are skipped by AddOutput.
    /// </summary>
    [SerializeField, SceneObject]
    [Tooltip("Other Animators that play the same clip at the same time, such as the cat. These fade in and out (see Clip > Also Play On Blend In / Out).")]
    Animator[] m_AlsoPlayOn = Array.Empty<Animator>();

    [SerializeField, SceneObject]
    [Tooltip("The player's first-person arms Animator. Its GameObject is switched on for the clip and back off after.")]
    Animator m_ArmsAnimator;

    [SerializeField, SceneObject]
    [Tooltip("The camera bone the clip moves, under the Arms Animator. The player sees through it while the clip plays.")]
    Transform m_ClipCamera;

    /// <summary>
    /// These two axes feed CameraCorrection. That rotation is applied both while riding the clip
    /// camera and when reading the clip's start and end poses.
    /// </summary>
    [SerializeField]
    [Tooltip("Which local axis of the Clip Camera looks forward. +Z for a Unity camera.")]
    AnchorAxis m_CameraForward = AnchorAxis.PositiveZ;

    [SerializeField]
    [Tooltip("Which local axis of the Clip Camera is up. +Y for a Unity camera.")]
    AnchorAxis m_CameraUp = AnchorAxis.PositiveY;

    [SerializeField]
    [Tooltip("Also copy field of view from a Camera component on the Clip Camera, if it has one.")]
    bool m_CopyFieldOfView;

    [SerializeField, SceneObject]
    [Tooltip("Objects hidden while the clip plays and shown again after (a prompt, a HUD). A Held Torch lowers itself and does not need to be listed.")]
    GameObject[] m_HideWhilePetting = Array.Empty<GameObject>();

    [Header("View While Walking")]
    [SerializeField]
    [Tooltip("What the view looks at while walking. Where The Clip Starts lands on the shot with no extra turn (smoothest). Look Point aims at something first, such as the cat's head.")]
    PetCatLookTarget m_LookAt;

    [SerializeField, SceneObject]
    [Tooltip("Used when Look At is Look Point.")]
    Transform m_LookPoint;

    [Header("Walk Up")]
    [SerializeField, Min(0.1f)]
    [Tooltip("Top walking speed in m/s. Slower than normal walking reads as calm and gentle.")]
    float m_WalkSpeed = 1.2f;

    [SerializeField, Min(0.1f)]
    [Tooltip("How fast the walk speeds up, in m/s². Lower is a softer start.")]
    float m_Acceleration = 3f;

    [SerializeField, Min(0.1f)]
    [Tooltip("How fast the walk slows to a stop at the stand spot, in m/s². Lower starts slowing earlier and stops more gently.")]
    float m_Deceleration = 2f;

    /// <summary>
    /// Acts only as a lower bound. Settling also waits for the view to face the clip start, and
    /// gives up one second after this time.
    /// </summary>
    [SerializeField, Min(0)]
    [Tooltip("Pause at the stand spot before the clip starts, in seconds, while the view settles.")]
    float m_SettleTime;

    [SerializeField, Min(0)]
    [Tooltip("Up-down head bob while walking, in meters. 0 turns it off.")]
    float m_HeadBob = 0.012f;

    [SerializeField, Min(0)]
    [Tooltip("Over the last this many meters the view (and body) turn into the clip's first frame, tilt included. Longer is softer.")]
    float m_TurnInDistance = 1.1f;

    [Header("Clip")]
    [SerializeField, Min(0.05f)]
    [Tooltip("Playback speed. 1 is as authored.")]
    float m_Speed = 1f;

    [SerializeField, Min(0)]
    [Tooltip("Start the clip this many seconds in. Trims the start.")]
    float m_StartTime;

    [SerializeField, Min(0)]
    [Tooltip("Stop the clip at this time in seconds. 0 plays to the end. Trims the end.")]
    float m_EndTime;

    [SerializeField, Min(0)]
    [Tooltip("Seconds the Also Play On animators (the cat) fade into the clip.")]
    float m_AlsoPlayOnBlendIn = 0.6f;

    [SerializeField, Min(0)]
    [Tooltip("Seconds the Also Play On animators fade back out before the clip ends.")]
    float m_AlsoPlayOnBlendOut = 0.8f;

    [Header("Skip")]
    [SerializeField]
    [Tooltip("Let the player fast-forward the clip with the Skip Button.")]
    bool m_AllowSkip;

    /// <summary>
    /// Built inline by DefaultSkipAction. With no action reference assigned, EnableSkip makes a
    /// private copy of it rather than enabling this instance.
    /// </summary>
    [SerializeField]
    [Tooltip("The button that fast-forwards. E, gamepad west and the touch Action button by default: the same button that starts petting, so Skip After keeps the first press from skipping.")]
    InputActionProperty m_SkipButton = new(DefaultSkipAction());

    [SerializeField, Min(0)]
    [Tooltip("Seconds into the clip before Skip works.")]
    float m_SkipAfter = 1f;

    [SerializeField, Min(1)]
    [Tooltip("Playback speed while skipping. Higher is quicker but rushes the motion.")]
    float m_SkipSpeed = 2.5f;

    [Header("Hand Back")]
    [SerializeField, Min(0)]
    [Tooltip("Start handing back this many seconds before the clip ends. Use it when the " +
             "clip's camera holds still at the end, so there is no pause. The arms and cat " +
             "finish the clip anyway.")]
    float m_HandBackEarly = 0.5f;

    [SerializeField, Min(0)]
    [Tooltip("Seconds for the view to ease off the clip camera back to the player's head.")]
    float m_ReleaseBlend = 0.35f;

    [SerializeField]
    [Tooltip("Ease the view up from the clip's last (downward) look before giving control back. Off: control comes back looking where the clip ended.")]
    bool m_LevelView;

    /// <summary>
    /// Uses the same sign convention as PitchOf, where positive pitch means looking down. At the
    /// end of the hand-back this value is passed straight to the rig's SetPitch.
    /// </summary>
    [SerializeField, Range(-30f, 60f)]
    [Tooltip("Pitch to level to, in degrees. Positive looks down. 0 is straight ahead.")]
    float m_LevelPitch = 10f;

    [SerializeField, Min(0f)]
    [Tooltip("Seconds to level the view. Runs alongside Release Blend.")]
    float m_LevelTime = 0.7f;

    [SerializeField, Min(0f)]
    [Tooltip("Extra seconds the player stays still after the view settles.")]
    float m_HoldAfter;

    [SerializeField]
    [Tooltip("Log each phase and how long it took to the Console.")]
    bool m_LogPhases;

    [Header("Advanced")]
    [SerializeField, Min(0.01f)]
    [Tooltip("Seconds the view takes to catch up with where it wants to look. Higher is lazier and softer; lower is snappier.")]
    float m_ViewSmoothing = 0.25f;

    [SerializeField, Min(10f)]
    [Tooltip("Fastest the view may turn, in degrees per second.")]
    float m_MaxTurnSpeed = 140f;

    [SerializeField, Min(10f)]
    [Tooltip("How fast the view may speed up or slow down its turning, in degrees per second². Stops the view from kicking into a turn.")]
    float m_MaxTurnAcceleration = 600f;

    /// <summary>
    /// UpdateView clamps this curve's output to 0..1. A curve with no keys falls back to the linear
    /// turn value.
    /// </summary>
    [SerializeField]
    [Tooltip("How the view blends into the clip's first frame over Turn In Distance. Input 0 = start of turn-in, 1 = arrived.")]
    AnimationCurve m_TurnInCurve = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);

    [SerializeField, Min(0.1f)]
    [Tooltip("Meters per step, for the head bob rhythm.")]
    float m_StepLength = 0.7f;

    /// <summary>
    /// The flat distance is measured once, when the step begins. At or below this distance no
    /// walker is installed, and Glide covers the whole move.
    /// </summary>
    [SerializeField, Min(0)]
    [Tooltip("Closer than this, the player is eased into place instead of taking steps.")]
    float m_MinWalkDistance = 0.2f;

    /// <summary>
    /// Counted from the start of the walk, not from the last progress made. When exceeded, the walk
    /// loop breaks and hands its current closing speed to Glide.
    /// </summary>
    [SerializeField, Min(0.5f)]
    [Tooltip("If walking takes longer than this, the rest of the way is eased instead.")]
    float m_MaxWalkTime = 5f;

    [SerializeField]
    [Tooltip("Keep the player's feet on the floor they walk on instead of at the stand " +
             "spot's exact height. Avoids a small bob when the stand spot sits slightly " +
             "above or below the floor.")]
    bool m_KeepFeetOnFloor = true;

    [SerializeField, Min(0)]
    [Tooltip("Seconds the view blends from the walk-up onto the clip camera once the clip " +
             "starts. The walk already lines them up; a longer blend softens the change " +
             "into the clip's own camera move.")]
    float m_HandOffBlend = 0.6f;

    #endregion

    #region State

    /// <summary>Where the run is. Watching it is how to spot a stage that never ends.</summary>
    public PetCatPhase Phase => m_Phase;

    /// <summary>How long the walk took, in seconds.</summary>
    public float WalkSeconds => m_WalkSeconds;

    /// <summary>True when the player was far enough away to walk there at all.</summary>
    public bool Walked { get; private set; }

    /// <summary>True when the player used Skip During Petting.</summary>
    public bool Skipped => m_Skipping;

    public Transform StandSpot
    {
        get => m_StandSpot;
        set => m_StandSpot = value;
    }

    public AnimationClip Clip
    {
        get => m_Clip;
        set => m_Clip = value;
    }

    public Animator ArmsAnimator
    {
        get => m_ArmsAnimator;
        set => m_ArmsAnimator = value;
    }

    /// <summary>
    /// Assigning null stores an empty array, so StartClip can iterate without a null check.
    /// </summary>
    public Animator[] AlsoPlayOn
    {
        get => m_AlsoPlayOn;
        set => m_AlsoPlayOn = value ?? Array.Empty<Animator>();
    }

    public Transform ClipCamera
    {
        get => m_ClipCamera;
        set => m_ClipCamera = value;
    }

    public Transform LookPoint
    {
        get => m_LookPoint;
        set => m_LookPoint = value;
    }

    public GameObject[] HideWhilePetting
    {
        get => m_HideWhilePetting;
        set => m_HideWhilePetting = value ?? Array.Empty<GameObject>();
    }

    /// <summary>
    /// The setters clamp to the same lower bounds as the matching Min attributes, so code cannot
    /// push below what the Inspector allows.
    /// </summary>
    public float WalkSpeed
    {
        get => m_WalkSpeed;
        set => m_WalkSpeed = Mathf.Max(0.1f, value);
    }

    public float Speed
    {
        get => m_Speed;
        set => m_Speed = Mathf.Max(0.05f, value);
    }

    public bool AllowSkip
    {
        get => m_AllowSkip;
        set => m_AllowSkip = value;
    }

    public bool LogPhases
    {
        get => m_LogPhases;
        set => m_LogPhases = value;
    }

    [NonSerialized] PetCatPhase m_Phase;
    [NonSerialized] Interaction m_Interaction;
    [NonSerialized] KinematicMover m_Actor;
    [NonSerialized] Character m_Character;
    [NonSerialized] FirstPersonCameraRig m_Rig;
    [NonSerialized] Transform m_Body;
    /// <summary>
    /// Written by SampleClipCamera, in a yaw-only frame that has no position. UpdateClipStartWorld
    /// turns it into m_ClipStartWorld for whatever stand position and yaw are current.
    /// </summary>
    [NonSerialized] Pose m_ClipStartLocal;            // in the stand spot's frame: the clip's first frame
    [NonSerialized] Pose m_ClipStartWorld;
    /// <summary>
    /// Starts as the stand spot's position, possibly dropped to floor height. Glide then overwrites
    /// it with the exact position the player ended on.
    /// </summary>
    [NonSerialized] Vector3 m_StandPosition;
    [NonSerialized] float m_StandYaw;
    [NonSerialized] GameObject m_StandIn;             // the view's driven target under the player
    [NonSerialized] PetCatViewDriver m_Driver;
    [NonSerialized] Vector3 m_ViewEuler;              // the ridden anchor's euler angles, eased
    [NonSerialized] Vector3 m_ViewVelocity;           // its angular velocity, the limiter's memory
    [NonSerialized] float m_BobPhase;
    /// <summary>
    /// Once set, UpdateView treats the turn-in as complete whatever the distance. Settling sets it
    /// because the body is already on the spot.
    /// </summary>
    [NonSerialized] bool m_ViewArrived;
    [NonSerialized] Walker m_Walker;
    /// <summary>
    /// The Character's move source from before the walk, put back by RemoveWalker.
    /// </summary>
    [NonSerialized] IMoveCommandSource m_OldSource;
    /// <summary>
    /// Guards RemoveWalker so the source and enabled flags are restored only once, even when both
    /// Body and Cleanup call it.
    /// </summary>
    [NonSerialized] bool m_WalkerInstalled;
    [NonSerialized] bool m_HostWasEnabled;
    [NonSerialized] bool m_InterpolatorWasEnabled;
    /// <summary>
    /// m_GlideSpeed is the starting speed handed to Glide. m_GlideSpeedNow is Glide's live speed,
    /// which UpdateView reads for head bob after the walker is gone.
    /// </summary>
    [NonSerialized] float m_GlideSpeed;

    // Clip player.
    [NonSerialized] PlayableGraph m_Graph;
    [NonSerialized] System.Collections.Generic.List<AnimationClipPlayable> m_Playables;
    [NonSerialized] System.Collections.Generic.List<AnimationPlayableOutput> m_Fading;
    [NonSerialized] bool m_ArmsWereActive;
    /// <summary>
    /// True only between StartClip and StopClip. It ensures the arms' active state is restored only
    /// if StartClip actually changed it.
    /// </summary>
    [NonSerialized] bool m_ArmsTouched;
    [NonSerialized] Camera m_DisabledClipCamera;
    /// <summary>
    /// Holds the prior active state of each hidden object. Null means nothing is currently hidden.
    /// </summary>
    [NonSerialized] bool[] m_HiddenWereActive;

    [NonSerialized] ICameraAnchor m_Ridden;
    [NonSerialized] InputAction m_SkipAction;
    [NonSerialized] bool m_Skipping;
    [NonSerialized] float m_PhaseStarted;
    [NonSerialized] float m_WalkSeconds;
    [NonSerialized] float m_GlideSpeedNow;

    #endregion

    #region Lifecycle

    /// <summary>
    /// Clears anything left by an earlier run before building the coroutine, so one step instance
    /// can run again.
    /// </summary>
    public override IEnumerator Run(Interaction interaction)
    {
        ResetRunState();
        return Guarded(Body(interaction));
    }

    /// <summary>
    /// Unwinds active children itself. Stop is only guaranteed against the outer Run
    /// object, so without this an exception would leak a camera ride and a disabled walker.
    /// </summary>
    IEnumerator Guarded(IEnumerator body)
    {
        // Iterative unwinding: nested coroutines must not grow the stack.
        var stack = new System.Collections.Generic.Stack<IEnumerator>();
        // Works as a trampoline. A yielded IEnumerator is pushed and stepped in place of its
        // parent, and any other yielded value (null, for example) is passed up to the caller. For
        // example, Body yielding Glide runs Glide's frames here until it finishes, then Body
        // resumes.
        stack.Push(body);
        while (stack.Count > 0)
        {
            bool stepped;
            try { stepped = stack.Peek().MoveNext(); }
            catch (Exception exception)
            {
                Debug.LogException(exception);
                // Any exception from any nested level ends the whole step. Cleanup restores the
                // walker, view, clip and hidden objects before the coroutine stops.
                Cleanup(k_SettledAngle);
                yield break;
            }

            // An exhausted enumerator is popped, and its parent is stepped again at once within
            // the same frame. This lets a finished child's parent continue without losing a frame.
            if (!stepped) { stack.Pop(); continue; }

            var child = stack.Peek().Current as IEnumerator;
            if (child != null) stack.Push(child);
            else yield return stack.Peek().Current;
        }
    }

    IEnumerator Body(Interaction interaction)
    {
        KinematicMover actor = interaction?.Player;
        Interactable owner = interaction?.Interactable;
        // A missing player, stand spot or clip ends the step before any state is touched, so
        // nothing needs undoing.
        if (actor == null || m_StandSpot == null || m_Clip == null)
        {
            Debug.LogWarning("Pet Cat: needs a player, a Stand Spot and a Clip. Skipping.", owner);
            yield break;
        }

        m_Interaction = interaction;
        m_Actor = actor;
        m_Character = actor.GetComponent<Character>();
        m_Rig = actor.GetComponentInChildren<FirstPersonCameraRig>();
        // The view follows the interpolated visual root when there is one, because that is what
        // the player sees. Otherwise it follows the mover's own transform.
        m_Body = m_Character != null && m_Character.Interpolator != null && m_Character.Interpolator.VisualRoot != null
            ? m_Character.Interpolator.VisualRoot
            : actor.transform;

        // Everything after this point uses m_Rig (HeadOffset, BeginView), so the rig check must
        // come before SampleClipCamera.
        if (m_Rig == null)
        {
            Debug.LogWarning("Pet Cat: the player has no First Person Camera Rig. Skipping.", owner);
            yield break;
        }

        // Take the player lock, but do not run when something else already holds the player.
        if (!owner.TryLockPlayer(PlayerLockScope.MovementAndLook)
            && m_Character != null && m_Character.IsLocked)
        {
            Debug.LogWarning("Pet Cat: something else already controls the player. Skipping.", owner);
            yield break;
        }

        // SampleClipCamera needs m_Body and m_Rig, which are set above. It must also run before
        // UpdateClipStartWorld, which reads its result.
        Validate(owner);
        SampleClipCamera();

        m_StandPosition = m_StandSpot.position;
        // Walk on the floor the player stands on, not at the stand spot's exact height.
        if (m_KeepFeetOnFloor) m_StandPosition.y = actor.GetState().Position.y;
        m_StandYaw = m_StandSpot.eulerAngles.y;
        UpdateClipStartWorld();

        EnterPhase(PetCatPhase.Walking);
        BeginView();

        // Flat distance only: height differences never count toward walking or arriving.
        float remaining = FlatDistance(actor.GetState().Position, m_StandPosition);
        // Walking needs a Character, because the walker is installed as that Character's move
        // source. Without one, the player is eased the whole way by Glide.
        Walked = m_Character != null && remaining > m_MinWalkDistance;
        float walkStart = interaction.Elapsed;
        m_GlideSpeed = 0f;

        if (Walked)
        {
            // ---- WALK UP: real locomotion, not a yank ---------------------------------
            InstallWalker();
            float blockedFor = 0f;
            // Each frame, the Character reads the walker's command; this loop only watches for
            // arrival or for the walk going wrong.
            while (!m_Walker.Arrived)
            {
                MoveState state = actor.GetState();
                float toGo = FlatDistance(state.Position, m_StandPosition);
                Vector3 actual = state.Velocity; actual.y = 0f;
                Vector3 flatTo = m_StandPosition - state.Position; flatTo.y = 0f;
                // The part of the actual horizontal velocity that points at the target; sideways
                // or backward motion gives a low or negative value.
                float forward = flatTo.sqrMagnitude > 1e-6f
                    ? Vector3.Dot(actual, flatTo.normalized) : 0f;

                // Two ways to be stuck: wanting to move and barely doing it, and moving
                // without getting closer.
                bool wanting = m_Walker.CurrentSpeed > 0.3f && actual.magnitude < 0.05f;
                // Sidling means moving at more than 0.1 m/s but with under 35% of that speed
                // heading toward the spot, which is roughly more than 70 degrees off course.
                bool sidling = actual.magnitude > 0.1f && forward < 0.35f * actual.magnitude;
                // The blocked timer resets on any good frame and never accumulates within 0.1 m of
                // the spot. Stuck conditions must therefore last 0.5 s in a row before the walk is
                // abandoned.
                blockedFor = toGo > 0.1f && (wanting || sidling)
                    ? blockedFor + interaction.DeltaTime : 0f;
                bool blocked = blockedFor > 0.5f;
                bool tooLong = (interaction.Elapsed - walkStart) > m_MaxWalkTime;
                if (blocked || tooLong)
                {
                    // Ease the leftover instead, and say why.
                    Debug.LogWarning(
                        $"Pet Cat: the walk to the stand spot was {(blocked ? "blocked" : "too long")} " +
                        $"{toGo:F2} m out; easing the rest of the way. Check the path is clear.", owner);
                    break;
                }
                yield return null;
            }
            // Hand over with whatever speed is left.
            m_GlideSpeed = m_Walker.Arrived ? m_Walker.HandOffSpeed : ClosingSpeed();
            // The walker is removed before Glide because Glide teleports the mover directly, and a
            // live move source would fight those teleports.
            RemoveWalker();
        }

        // Whatever walking left over is eased onto the stand position.
        yield return Glide(interaction, m_GlideSpeed);
        // Glide may have rewritten m_StandPosition to the exact resting point, so the clip's world
        // start pose is rebuilt from it.
        UpdateClipStartWorld();

        m_WalkSeconds = interaction.Elapsed - walkStart;

        // ---- SETTLE: a breath at the spot before the clip starts -----------------------
        EnterPhase(PetCatPhase.Settling);
        // From here, UpdateView aims the full way at the clip's first frame, with no further
        // distance-based turn-in.
        m_ViewArrived = true;
        float settleStart = interaction.Elapsed;
        while (true)
        {
            float elapsed = interaction.Elapsed - settleStart;
            // The timer is a floor: the view also has to have turned to the clip's first
            // frame, with a second's grace before giving up on that.
            bool settled = elapsed >= m_SettleTime && ViewAngleToClipStart() < k_SettledAngle
                && m_ViewVelocity.magnitude < 5f;
            // Example with a Settle Time of 0: the loop ends as soon as the view is within 0.25
            // degrees and turning slower than 5 deg/s. In any case it ends after one second.
            bool ready = settled || elapsed >= m_SettleTime + 1f;
            if (ready) break;
            yield return null;
        }

        // ---- CLIP -----------------------------------------------------------------
        EnterPhase(PetCatPhase.Petting);
        // Hidden before the clip starts, and shown again on every exit path below.
        SetHidden(true);
        // StartClip fails only when no Animator could take an output. Then the walk-up view is
        // released with the normal release blend, and the step ends early.
        if (!StartClip(owner))
        {
            EndView(m_ReleaseBlend);
            SetHidden(false);
            yield break;
        }

        if (m_ClipCamera != null)
        {
            // Drop the walk-up view without releasing the rig, then ride the clip camera.
            EndView(-1f);
            m_Rig.AttachTo(m_ClipCamera, CameraCorrection(), m_CopyFieldOfView, m_HandOffBlend);
            m_Ridden = m_Rig;
        }
        else
        {
            // No clip camera: nothing continues the motion, so the rig blends out from
            // the walk-up view itself.
            EndView(m_HandOffBlend);
        }
        // Enabled only now, so presses during the walk and settle are never read. Skip After then
        // adds a further delay measured in clip time.
        EnableSkip();

        float start = ClipStart;
        float end = ClipEnd;
        float speedNow = m_Speed;
        // The graph being destroyed elsewhere (for example by Cleanup) also ends this loop.
        while (m_Graph.IsValid())
        {
            float now = ClipTime;
            // Remaining real seconds at the current speed. Example: end 4 s, now 3.6 s, speed 1
            // gives 0.4 s, which is within the default Hand Back Early of 0.5 s, so hand-back
            // begins.
            float remainingAnimation = (end - now) / Mathf.Max(0.05f, speedNow);
            if (remainingAnimation <= m_HandBackEarly || now >= end)
                break;

            if (!m_Skipping && m_AllowSkip && m_SkipAction != null && now - start >= m_SkipAfter
                && m_SkipAction.WasPressedThisFrame())
            {
                m_Skipping = true;
                if (m_LogPhases) Debug.Log($"Pet Cat: skipped at {now:F2} s.", owner);
            }

            if (m_Skipping)
            {
                // Ramps the playback speed at four times Skip Speed per second. Going from 1 to
                // 2.5 at 10 per second takes 0.15 s, so skipping accelerates instead of jumping.
                speedNow = Mathf.MoveTowards(speedNow, m_SkipSpeed, m_SkipSpeed * 4f * interaction.DeltaTime);
                SetSpeed(speedNow);
            }
            UpdateFade(now);
            yield return null;
        }
        DisableSkip();

        // ---- HAND BACK: the camera's own last pose, walked onto the head ----------
        EnterPhase(PetCatPhase.HandingBack);
        // The camera's world pose with the view correction applied: the player ends on it.
        Pose clipEnd = m_ClipCamera != null
            ? new Pose(m_ClipCamera.position, m_ClipCamera.rotation * CameraCorrection())
            : new Pose(m_ClipStartWorld.position, m_ClipStartWorld.rotation);

        // The rig blends from the clip camera back onto the head over Release Blend, while the
        // teleport below moves the head under the clip camera's last pose.
        ReleaseRide(m_ReleaseBlend);

        // Stand the player so their head lands where the clip's camera ended, feet on the floor.
        float endYaw = YawOf(clipEnd.rotation);
        Quaternion endFacing = Quaternion.Euler(0f, endYaw, 0f);
        // This reverses HeadOffset for the end yaw: eye height, eye-forward and the pitch pivot's
        // horizontal offset are taken away, so the eye lands on the camera's last position.
        Vector3 feet = clipEnd.position
            - Vector3.up * m_Rig.EyeHeight - endFacing * Vector3.forward * m_Rig.EyeForward;
        if (m_Rig.PitchTransform != null)
            feet -= endFacing * Vector3.ProjectOnPlane(m_Rig.PitchTransform.localPosition, Vector3.up);
        // Height is pinned to the floor recorded at the start, whatever height the camera ended
        // at.
        feet.y = m_StandPosition.y;

        // The clip's last frame can stand the player in geometry: fall back to the Stand
        // Spot when blocked, then nudge clear of anything still touching during the hand-back.
        if (Blocked(feet)) feet = m_StandPosition;
        // The Blocked fallback means the feet are placed either at the clip's end position or back
        // at the stand spot.
        actor.Teleport(feet, endFacing);
        Vector3 depenetrate = Penetration(feet);

        // Hold while the view releases and levels, and until the clip has played out.
        float startPitch = PitchOf(clipEnd.rotation);
        // With Level View on and the defaults, this is max(0.35, 0.7) = 0.7 s. The loop can also
        // run longer, while the clip is still short of its end.
        float handBackTime = Mathf.Max(m_ReleaseBlend, m_LevelView ? m_LevelTime : 0f);
        float handBackStart = interaction.Elapsed;
        while (interaction.Elapsed - handBackStart < handBackTime || (m_Graph.IsValid() && ClipTime < end))
        {
            float easing = interaction.Elapsed - handBackStart;

            // Level the view as the rig leaves.
            if (m_LevelView && m_LevelTime > 0f && easing <= m_LevelTime)
            {
                float t = Mathf.Clamp01(easing / m_LevelTime);
                // Smoothstep: a raw t of 0.25 becomes about 0.16, so levelling starts and stops
                // gently.
                t = t * t * (3f - 2f * t);
                m_Rig.SetPitch(Mathf.Lerp(startPitch, m_LevelPitch, t));
            }

            // Nudge clear of anything touching, a little each frame.
            if (depenetrate.sqrMagnitude > 1e-6f)
            {
                // Moves at most 0.6 m/s; a 0.3 m overlap is cleared in about half a second instead
                // of in one jump.
                Vector3 step = Vector3.ClampMagnitude(depenetrate, 0.6f * interaction.DeltaTime);
                depenetrate -= step;
                feet += step;
                actor.Teleport(feet, endFacing);
            }

            // The clip keeps playing during the hand-back.
            if (m_Graph.IsValid())
            {
                if (ClipTime >= end) StopClip();
                else UpdateFade(ClipTime);
            }
            yield return null;
        }
        // Stops the graph even when the loop ended because the timer ran out first. It is harmless
        // if the graph was already destroyed.
        StopClip();
        SetHidden(false);
        // Sets the final pitch exactly, in case the last levelling frame landed short of t = 1.
        if (m_LevelView) m_Rig.SetPitch(m_LevelPitch);

        if (m_HoldAfter > 0f)
            yield return interaction.Wait(m_HoldAfter);

        EnterPhase(PetCatPhase.Idle);
    }

    /// <summary>
    /// Uses the same teardown as the exception path in Guarded.
    /// </summary>
    public override void Stop(Interaction interaction)
    {
        Cleanup(k_SettledAngle);
    }

    /// <summary>
    /// The order matters: the skip action and walker are released first, then the view is handed
    /// back, and only then is the clip destroyed and the arms' active state restored. Each call
    /// checks its own state, so Cleanup can run any number of times.
    /// </summary>
    void Cleanup(float viewBlend)
    {
        DisableSkip();
        RemoveWalker();
        EndView(viewBlend);
        ReleaseRide(viewBlend);
        StopClip();
        SetHidden(false);
        m_Phase = PetCatPhase.Idle;
    }

    void ResetRunState()
    {
        // Passing zero makes any ride left from an earlier run release immediately rather than
        // blend.
        Cleanup(0f);
        m_Skipping = false;
        m_ViewArrived = false;
        m_WalkSeconds = 0f;
        m_BobPhase = 0f;
        m_ViewVelocity = Vector3.zero;
        Walked = false;
    }

    void EnterPhase(PetCatPhase phase)
    {
        // The first phase after Idle logs nothing, because there is no earlier phase to time.
        if (m_LogPhases && m_Interaction != null && m_Phase != PetCatPhase.Idle)
            Debug.Log($"Pet Cat: {m_Phase} took {m_Interaction.Elapsed - m_PhaseStarted:F2} s.");
        m_Phase = phase;
        m_PhaseStarted = m_Interaction != null ? m_Interaction.Elapsed : 0f;
    }

    #endregion

    #region Validation

    /// <summary>
    /// Name the scene contract when a wiring choice will surely fail.
    /// </summary>
    void Validate(UnityEngine.Object context)
    {
        // When the clip camera is not under the arms, sampling the clip does not move it, so the
        // first-frame pose read by SampleClipCamera would not match the clip.
        if (m_ClipCamera != null && m_ArmsAnimator != null && !m_ClipCamera.IsChildOf(m_ArmsAnimator.transform))
            Debug.LogWarning("Pet Cat: Clip Camera is not under the Arms Animator, so the " +
                "walk can't line up with the clip's first frame.", context);

        if (m_ClipCamera == null)
            Debug.LogWarning("Pet Cat: no Clip Camera; the view stays on the player's head during the clip.",
                context);

        if (m_LookAt == PetCatLookTarget.LookPoint && m_LookPoint == null)
            Debug.LogWarning("Pet Cat: Look At is Look Point but no Look Point is set; using where the clip starts.",
                context);
    }

    #endregion

    #region Clip

    /// <summary>
    /// Start Time is clamped into the clip's length, so an over-long Start Time plays nothing
    /// instead of reading past the end.
    /// </summary>
    float ClipStart => m_Clip != null ? Mathf.Clamp(m_StartTime, 0f, m_Clip.length) : 0f;
    /// <summary>
    /// End Time 0 means the clip's full length. A larger End Time is capped at the length, and one
    /// earlier than the start is raised to the start. Example: a 3 s clip with Start 1 and End 0.5
    /// ends at 1.
    /// </summary>
    float ClipEnd => m_Clip != null
        ? Mathf.Max(m_EndTime > 0f ? Mathf.Min(m_EndTime, m_Clip.length) : m_Clip.length, ClipStart)
        : 0f;

    /// <summary>
    /// Where the clip is, read off the first playable: every playable plays the same clip
    /// at the same time and speed.
    /// </summary>
    float ClipTime => m_Graph.IsValid() && m_Playables != null && m_Playables.Count > 0
        ? (float)m_Playables[0].GetTime()
        : 0f;

    /// <summary>
    /// The correction from the Clip Camera's authored axes to a camera's, or none when
    /// the axes give no usable correction.
    /// </summary>
    Quaternion CameraCorrection()
    {
        // When the two axes give no usable correction, the identity is used, which treats +Z as
        // forward and +Y as up.
        return AnchorAxes.TryCorrection(m_CameraForward, m_CameraUp, out Quaternion correction)
            ? correction
            : Quaternion.identity;
    }

    /// <summary>
    /// Work out the clip's first frame without playing the graph: put the arms at the
    /// clip's Start Time pose and read the camera bone relative to the body.
    /// </summary>
    void SampleClipCamera()
    {
        // The fallback when there is no clip camera: the eye position at yaw 0, looking straight
        // ahead. UpdateClipStartWorld later rotates this into the stand spot's yaw.
        m_ClipStartLocal = new Pose(HeadOffset(0f), Quaternion.identity);
        if (m_ClipCamera == null || m_ArmsAnimator == null || m_Clip == null) return;

        // Sample the animation itself, not the Animator's state: the controller can be
        // mid-transition or have the clip in another layer.
        m_Clip.SampleAnimation(m_ArmsAnimator.gameObject, ClipStart);

        // Camera pose in the body's own yaw frame, so it is the clip's framing as
        // authored, whatever the spot faces.
        Quaternion toBody = Quaternion.Inverse(Quaternion.Euler(0f, m_Body.eulerAngles.y, 0f));
        m_ClipStartLocal = new Pose(toBody * (m_ClipCamera.position - m_Body.position),
            toBody * (m_ClipCamera.rotation * CameraCorrection()));
    }

    void UpdateClipStartWorld()
    {
        // Example: a local start position of (0, 1.6, 0.2) with a stand yaw of 90 becomes the
        // stand position plus (0.2, 1.6, 0).
        Quaternion frame = Quaternion.Euler(0f, m_StandYaw, 0f);
        m_ClipStartWorld = new Pose(m_StandPosition + frame * m_ClipStartLocal.position,
            frame * m_ClipStartLocal.rotation);
    }

    /// <summary>
    /// The view point for a given body yaw: the player's eye, not their body origin.
    /// </summary>
    Vector3 HeadOffset(float yaw)
    {
        Quaternion frame = Quaternion.Euler(0f, yaw, 0f);
        // Built from the rig's eye height, its eye-forward distance along the yaw, and the pitch
        // pivot's local offset turned by the same yaw.
        Vector3 offset = Vector3.up * m_Rig.EyeHeight + frame * Vector3.forward * m_Rig.EyeForward;
        if (m_Rig.PitchTransform != null)
            offset += frame * m_Rig.PitchTransform.localPosition;
        return offset;
    }

    bool StartClip(Interactable owner)
    {
        m_Playables = new System.Collections.Generic.List<AnimationClipPlayable>();
        m_Fading = new System.Collections.Generic.List<AnimationPlayableOutput>();

        if (m_ArmsAnimator != null)
        {
            // The active state is recorded once per start, before it is forced on, so StopClip can
            // put back exactly what was there.
            m_ArmsWereActive = m_ArmsAnimator.gameObject.activeSelf;
            m_ArmsTouched = true;
            // A playable output on an inactive Animator is not reliably updated, so force it on.
            m_ArmsAnimator.gameObject.SetActive(true);
        }

        // An enabled Camera on the clip camera would render a second view. Switch the
        // component off for the clip and back on after.
        if (m_ClipCamera != null
            && m_ClipCamera.TryGetComponent(out Camera clipCamera)
            && clipCamera.enabled)
        {
            clipCamera.enabled = false;
            m_DisabledClipCamera = clipCamera;
            Debug.LogWarning(
                $"Pet Cat: '{m_ClipCamera.name}' has an enabled Camera; switched it off while " +
                "petting. Untick that Camera to silence this.",
                clipCamera);
        }

        m_Graph = PlayableGraph.Create((owner != null ? owner.name : "Pet Cat") + " (Pet Cat)");
        // Game time means the clip follows the time scale and stops while the game is paused.
        m_Graph.SetTimeUpdateMode(DirectorUpdateMode.GameTime);

        // The arms are added first, so ClipTime always reads the arms' playable when there are
        // arms.
        AddOutput(m_ArmsAnimator, fades: false);
        if (m_AlsoPlayOn != null)
            for (int i = 0; i < m_AlsoPlayOn.Length; i++)
                AddOutput(m_AlsoPlayOn[i], fades: true);

        if (m_Playables.Count == 0)
        {
            Debug.LogWarning("Pet Cat: no Animators to play the clip on.", owner);
            StopClip();
            return false;
        }

        // Sets the fade-in weight for the first frame before playing, so the extra animators do
        // not show a frame at full weight.
        UpdateFade(ClipStart);
        m_Graph.Play();
        return true;
    }

    void AddOutput(Animator animator, bool fades)
    {
        if (animator == null) return;
        var playable = AnimationClipPlayable.Create(m_Graph, m_Clip);
        playable.SetTime(ClipStart);
        playable.SetSpeed(m_Speed);

        // Each Animator gets its own output, driven by its own playable of the same clip. All of
        // them start at the same time and speed, which is what lets ClipTime read just the first
        // one.
        var output = AnimationPlayableOutput.Create(m_Graph, animator.name, animator);
        output.SetSourcePlayable(playable);

        // Fade by weight only over an Animator with its own controller to fade back to.
        if (fades && animator.runtimeAnimatorController != null)
            m_Fading.Add(output);

        m_Playables.Add(playable);
    }

    void SetSpeed(float speed)
    {
        for (int i = 0; i < m_Playables.Count; i++)
            m_Playables[i].SetSpeed(speed);
    }

    /// <summary>Weight across the clip's own timeline: 0 in, 1 across it, 0 out.</summary>
    void UpdateFade(float clipTime)
    {
        float weight = 1f;
        // Example with the defaults: 0.3 s into the clip gives 0.3 / 0.6 = 0.5, and 0.4 s before
        // the end gives 0.4 / 0.8 = 0.5. The smaller of the fade-in and fade-out values wins.
        if (m_AlsoPlayOnBlendIn > 0f) weight = Mathf.Min(weight, (clipTime - ClipStart) / m_AlsoPlayOnBlendIn);
        if (m_AlsoPlayOnBlendOut > 0f) weight = Mathf.Min(weight, (ClipEnd - clipTime) / m_AlsoPlayOnBlendOut);
        weight = Mathf.Clamp01(weight);
        for (int i = 0; i < m_Fading.Count; i++)
            m_Fading[i].SetWeight(weight);
    }

    void StopClip()
    {
        // Destroying the graph removes its outputs as well, so the Animators go back to their own
        // controllers.
        if (m_Graph.IsValid()) m_Graph.Destroy();
        m_Playables?.Clear();
        m_Fading?.Clear();

        if (m_ArmsTouched && m_ArmsAnimator != null)
            m_ArmsAnimator.gameObject.SetActive(m_ArmsWereActive);
        m_ArmsTouched = false;

        // Turns the clip camera's Camera back on only if StartClip switched it off.
        if (m_DisabledClipCamera != null) m_DisabledClipCamera.enabled = true;
        m_DisabledClipCamera = null;
    }

    void SetHidden(bool hidden)
    {
        if (m_HideWhilePetting == null || m_HideWhilePetting.Length == 0) return;
        if (hidden)
        {
            // A new array on each hide records each object's state at that moment. Null entries
            // are recorded as inactive so they are never restored.
            m_HiddenWereActive = new bool[m_HideWhilePetting.Length];
            for (int i = 0; i < m_HideWhilePetting.Length; i++)
            {
                GameObject o = m_HideWhilePetting[i];
                m_HiddenWereActive[i] = o != null && o.activeSelf;
                if (o != null) o.SetActive(false);
            }
        }
        else if (m_HiddenWereActive != null)
        {
            // Only objects that were active before hiding are turned back on. The length guard
            // covers the array being replaced while the objects were hidden.
            for (int i = 0; i < m_HideWhilePetting.Length && i < m_HiddenWereActive.Length; i++)
                if (m_HideWhilePetting[i] != null && m_HiddenWereActive[i]) m_HideWhilePetting[i].SetActive(true);
            // Cleared so that a second SetHidden(false), such as one from Cleanup after the normal
            // end, changes nothing.
            m_HiddenWereActive = null;
        }
    }

    #endregion

    #region Skip

    void EnableSkip()
    {
        if (!m_AllowSkip) return;
        InputAction action = m_SkipButton.action;
        if (action == null) return;

        // A referenced action is the project's own and shared; an inline one gets a
        // private copy that is disposed on exit.
        m_SkipAction = m_SkipButton.reference == null ? Uncached(action) : action;
        m_SkipAction.Enable();
    }

    void DisableSkip()
    {
        // Only the private copy is disabled and disposed. A referenced action is just dropped.
        if (m_SkipAction != null && m_SkipButton.reference == null)
        {
            m_SkipAction.Disable();
            m_SkipAction.Dispose();
        }
        m_SkipAction = null;
    }

    /// <summary>
    /// A private copy of an inline action, made by round-tripping its serialized form so
    /// its bindings and interactions come along.
    /// </summary>
    static InputAction Uncached(InputAction action)
    {
        var copy = new InputAction();
        // ToJson and FromJsonOverwrite copy the action's serialized fields into a new action, so
        // the copy has its own enabled state.
        JsonUtility.FromJsonOverwrite(JsonUtility.ToJson(action), copy);
        return copy;
    }

    static InputAction DefaultSkipAction()
    {
        var action = new InputAction("Skip", InputActionType.Button);
        action.AddBinding("<Keyboard>/e");
        action.AddBinding("<Gamepad>/buttonWest");
        action.AddBinding("<TouchRig>/buttonAction");
        return action;
    }

    #endregion

    #region View

    /// <summary>
    /// A stand-in target for the rig to ride, driven each tick toward the camera's first
    /// frame. The view is eased as pitch, yaw and roll, which is what carries the clip's tilt.
    /// </summary>
    void BeginView()
    {
        // Start where the player is looking right now: no cut when control hands over.
        Transform look = m_Rig.PitchTransform != null ? m_Rig.PitchTransform : m_Rig.transform;

        m_StandIn = new GameObject("[Pet Cat View]");
        m_StandIn.hideFlags = HideFlags.DontSave;
        m_StandIn.transform.SetParent(m_Actor.transform, false);
        m_StandIn.transform.SetPositionAndRotation(look.position, look.rotation);

        // Seed the eased state from the real look, pitch and roll as signed angles.
        Vector3 seed = look.rotation.eulerAngles;
        // eulerAngles gives 0..360, so pitch and roll are made signed (350 becomes -10) to match
        // the signed targets UpdateView passes to Ease. Yaw stays as it is because it is always
        // eased as an angle.
        m_ViewEuler = new Vector3(Mathf.DeltaAngle(0f, seed.x), seed.y, Mathf.DeltaAngle(0f, seed.z));
        m_Driver = m_StandIn.AddComponent<PetCatViewDriver>();
        // From here, the driver calls UpdateView each tick until EndView clears Tick.
        m_Driver.Tick = UpdateView;

        m_Rig.AttachTo(m_StandIn.transform, Quaternion.identity, false, 0f);
        m_Ridden = m_Rig;
    }

    void EndView(float releaseBlend)
    {
        if (m_Driver != null) m_Driver.Tick = null;

        if (releaseBlend >= 0f && m_Rig != null && m_StandIn != null && m_Rig.Anchor == m_StandIn.transform)
        {
            m_Rig.Release(releaseBlend);
            m_Ridden = null;
        }

        if (m_StandIn != null) UnityEngine.Object.Destroy(m_StandIn);
        m_StandIn = null;
        m_Driver = null;
    }

    void ReleaseRide(float blend)
    {
        ICameraAnchor ridden = m_Ridden; m_Ridden = null;
        if (ridden == null) return;
        // The Unity-object comparison catches an anchor that has been destroyed but is still
        // referenced.
        if (ridden is UnityEngine.Object target && target == null) return;
        if (ridden.IsAnchored) ridden.Release(blend);
    }

    /// <summary>
    /// Decide where the view points for this tick. While walking it looks where the clip
    /// starts and at the head in that direction, so the two views already agree by the
    /// time the step ends and the cut stays small.
    /// </summary>
    void UpdateView(float deltaTime)
    {
        // A zero delta would divide nothing but would freeze velocities oddly, so paused frames
        // leave the view as it is.
        if (m_StandIn == null || m_Body == null || deltaTime <= 0f) return;

        Vector3 pos = m_Body.position;
        float toGo = FlatDistance(pos, m_StandPosition);

        // A curve from 0 over the turn-in distance to 1 at arrival.
        float turn = m_ViewArrived ? 1f
            : m_TurnInDistance > 0f ? 1f - Mathf.Clamp01(toGo / m_TurnInDistance)
            : toGo <= k_ArriveTolerance ? 1f : 0f;

        // Ease the turn-in itself, or it comes in at full strength from the moment it starts.
        float eased = Mathf.Clamp01(m_TurnInCurve != null && m_TurnInCurve.length > 0
            ? m_TurnInCurve.Evaluate(turn) : turn);

        // Eye point now, moved toward the clip's own start point by the curve.
        Vector3 eyeHere = pos + HeadOffset(m_ViewEuler.y);
        Vector3 eyeStart = m_StandPosition + HeadOffset(m_StandYaw);
        Vector3 eye = eyeHere + (m_ClipStartWorld.position - eyeStart) * eased;

        // Head bob, and only while the feet are actually stepping.
        float moving = m_Walker != null && m_WalkerInstalled ? m_Walker.CurrentSpeed : m_GlideSpeedNow;
        if (m_HeadBob > 0f && moving > 0.01f)
        {
            // The phase advances by pi per step length, and |sin| has period pi, so there is one
            // bob per step. At 1.2 m/s with 0.7 m steps, that is about 1.7 bobs a second.
            m_BobPhase += moving * deltaTime / m_StepLength * Mathf.PI;
            // The bob fades out as the turn-in eases in. The offset swings between minus and plus
            // this strength, so with the defaults at full speed and no turn-in the head moves 12
            // mm up and down.
            float strength = m_HeadBob * Mathf.Clamp01(moving / Mathf.Max(0.1f, m_WalkSpeed)) * (1f - eased);
            eye.y += (Mathf.Abs(Mathf.Sin(m_BobPhase)) - 0.5f) * 2f * strength;
        }

        // The target the view turns to face: a Look Point when one is chosen, otherwise
        // a point ahead of the clip's first frame, so the turn-in and the cut agree.
        Vector3 aim;
        if (m_LookAt == PetCatLookTarget.LookPoint && m_LookPoint != null)
            aim = m_LookPoint.position;
        else
            aim = m_ClipStartWorld.position + m_ClipStartWorld.rotation * Vector3.forward * 1.5f;

        // Look at the aim, bending toward the clip's first frame as the turn-in proceeds.
        Vector3 toAim = aim - eye;
        // Falls back to the clip's first-frame rotation when the eye is almost on top of the aim
        // point, where a look direction cannot be formed.
        Quaternion walkedLook = toAim.sqrMagnitude > 1e-4f ? Quaternion.LookRotation(toAim, Vector3.up) : m_ClipStartWorld.rotation;
        Quaternion want = Quaternion.Slerp(walkedLook, m_ClipStartWorld.rotation, eased);

        // Roll is carried the whole way, so the tilt turns with the camera.
        Vector3 want3 = want.eulerAngles;
        // Pitch is eased as a plain signed number, not as an angle, so it never wraps past
        // straight up or straight down. Its target is made signed to match.
        m_ViewEuler.x = Ease(m_ViewEuler.x, Mathf.DeltaAngle(0f, want3.x), ref m_ViewVelocity.x, deltaTime, false);
        m_ViewEuler.y = Ease(m_ViewEuler.y, want3.y, ref m_ViewVelocity.y, deltaTime, true);
        m_ViewEuler.z = Ease(m_ViewEuler.z, want3.z, ref m_ViewVelocity.z, deltaTime, true);

        m_StandIn.transform.SetPositionAndRotation(eye, Quaternion.Euler(m_ViewEuler.x, m_ViewEuler.y, m_ViewEuler.z));
    }

    /// <summary>
    /// One axis of the view's motion, with its turning limited in speed and acceleration,
    /// so a sudden heading change still turns, but over real time.
    /// </summary>
    float Ease(float current, float target, ref float velocity, float deltaTime, bool angle)
    {
        float oldVelocity = velocity;
        float candidate = velocity;
        // Only the velocity from the smoothing call is used. Its returned position is discarded,
        // because the step is taken below from the limited velocity.
        if (angle) Mathf.SmoothDampAngle(current, target, ref candidate, m_ViewSmoothing, m_MaxTurnSpeed, deltaTime);
        else Mathf.SmoothDamp(current, target, ref candidate, m_ViewSmoothing, m_MaxTurnSpeed, deltaTime);

        // Acceleration limit: the turning rate may change by at most this much a second.
        float maxDelta = m_MaxTurnAcceleration * deltaTime;
        // Example: at 600 deg/s² and 60 frames a second, the turning rate can change by at most 10
        // deg/s per frame.
        velocity = oldVelocity + Mathf.Clamp(candidate - oldVelocity, -maxDelta, maxDelta);

        // Never step past the target: clamp the step to the remaining error and stop
        // the stored turning rate, so the view lands on its aim.
        float error = angle ? Mathf.DeltaAngle(current, target) : target - current;
        float step = velocity * deltaTime;
        // Example: 0.5 degrees left at 60 deg/s for 1/60 s would step 1 degree. The step is cut to
        // 0.5 and the rate zeroed, so the view stops on the target.
        if (Mathf.Abs(step) > Mathf.Abs(error) && Mathf.Sign(step) == Mathf.Sign(error))
        {
            step = error;
            velocity = 0f;
        }
        return current + step;
    }

    /// <summary>How far the view still is from facing where the clip starts, in degrees.</summary>
    float ViewAngleToClipStart()
    {
        if (m_StandIn == null) return 0f;
        return Quaternion.Angle(m_StandIn.transform.rotation, m_ClipStartWorld.rotation);
    }

    #endregion

    #region Walking

    void InstallWalker()
    {
        // The player's own max speed, to scale the walk command.
        GroundLocomotionProcessor ground = m_Character.GetProcessor<GroundLocomotionProcessor>();
        // The walker is built from a copy of the Inspector values, taken as they are at the moment
        // the walk starts.
        m_Walker = new Walker
        {
            Mover = m_Actor, Target = m_StandPosition, TargetYaw = m_StandYaw,
            Speed = m_WalkSpeed, Acceleration = m_Acceleration, Deceleration = m_Deceleration,
            TurnIn = m_TurnInDistance, MaxSpeed = ground != null && ground.MaxSpeed > 0f ? ground.MaxSpeed : 5f
        };

        m_OldSource = m_Character.Source;
        // From here, the Character's moves come from the walker rather than from player input,
        // until RemoveWalker puts the old source back.
        m_Character.Source = m_Walker;
        m_HostWasEnabled = m_Character.enabled;

        MoveInterpolator interpolator = m_Character.Interpolator;
        m_InterpolatorWasEnabled = interpolator != null && interpolator.enabled;
        if (interpolator != null)
        {
            // Recenter it on the pose it is about to resume from, then re-enable.
            MoveState state = m_Actor.GetState();
            // One empty tick on the current state sets the interpolator's start and end to this
            // pose. This stops it blending in from wherever it last was when it is turned back on.
            interpolator.BeginTick(ref state);
            interpolator.EndTick(ref state);
            interpolator.enabled = true;
        }

        // Both the Character and its interpolator are switched on even if the lock had turned them
        // off. Their earlier states are kept for RemoveWalker.
        m_Character.enabled = true;
        m_WalkerInstalled = true;
    }

    void RemoveWalker()
    {
        if (!m_WalkerInstalled) return;
        m_WalkerInstalled = false;

        if (m_Character != null)
        {
            // If something locked the player during the step, put the old enabled state back.
            bool lockedDuringStep = m_Character.IsLocked;
            // When nothing holds a lock after the walk, the Character is left enabled. When
            // something does, its state from before the walk is put back.
            m_Character.enabled = !lockedDuringStep || m_HostWasEnabled;
            m_Character.Source = m_OldSource;
            if (m_Character.Interpolator != null)
                m_Character.Interpolator.enabled = !lockedDuringStep || m_InterpolatorWasEnabled;
        }

        // Zeroing the speed stops UpdateView from bobbing off a stale walker speed.
        if (m_Walker != null) m_Walker.CurrentSpeed = 0f;
    }

    /// <summary>
    /// Finish the short move to the exact stand point, starting at the speed the walk
    /// handed over and arriving at rest.
    /// </summary>
    IEnumerator Glide(Interaction interaction, float startSpeed)
    {
        Vector3 from = m_Body.position;
        float fromYaw = m_Body.eulerAngles.y;

        // Never drop the player through the floor: the spot may sit a hair above the ground.
        Vector3 target = m_StandPosition;
        if (m_KeepFeetOnFloor) target.y = from.y;

        // Teleports onto the current visual pose first, so the mover and what is seen agree before
        // the glide begins.
        m_Actor.Teleport(from, Quaternion.Euler(0f, fromYaw, 0f));

        float distance = Vector3.Distance(from, target);
        if (distance > 0.0005f)
        {
            float v = Mathf.Max(0f, startSpeed);
            // Scale with the distance, not a fixed time.
            float duration = v > 0.05f && distance < 0.3f
                ? 2f * distance / v                       // the Hermite's mean speed is d / duration
                : Mathf.Max(0.6f, 1.6f * distance / m_WalkSpeed + 0.2f);
            // With a starting speed, the glide never takes more than three times the time that
            // speed would need, so it cannot crawl after a fast hand-over.
            if (v > 0.01f) duration = Mathf.Min(duration, 3f * distance / v);
            duration = Mathf.Clamp(duration, 0.15f, 3f);

            // Hermite: begin AT the walker's own velocity and arrive at rest.
            // With v=0 it reduces to a smoothstep.
            float elapsed = 0f;
            while (elapsed < duration)
            {
                elapsed += interaction.DeltaTime;
                float u = Mathf.Clamp01(elapsed / duration);
                float u2 = u * u;
                float u3 = u2 * u;
                // A cubic Hermite from 0 to distance, with start slope duration times v and end
                // slope zero. At u = 0 the speed is exactly v, and at u = 1 it is zero.
                float position = (u3 - 2f * u2 + u) * duration * v + (-2f * u3 + 3f * u2) * distance;
                float f = Mathf.Clamp01(distance > 0f ? position / distance : 1f);
                // The derivative of the position above divided by duration, giving metres per
                // second. It is kept only for head bob.
                float speed = ((3f * u2 - 4f * u + 1f) * duration * v + (-6f * u2 + 6f * u) * distance) / duration;
                m_GlideSpeedNow = Mathf.Max(0f, speed);
                // Yaw turns on a plain smoothstep of time, independent of the distance curve.
                float s = u * u * (3f - 2f * u);

                m_Actor.Teleport(Vector3.Lerp(from, target, f), Quaternion.Euler(0f, Mathf.LerpAngle(fromYaw, m_StandYaw, s), 0f));
                yield return null;
            }
        }

        m_GlideSpeedNow = 0f;
        m_Actor.Teleport(target, Quaternion.Euler(0f, m_StandYaw, 0f));
        // The exact resting point becomes the stand position for the rest of the step, including
        // the clip's world pose and the hand-back's floor height.
        m_StandPosition = target;
    }

    /// <summary>The player's toward-target speed, for when the walk was abandoned mid-step.</summary>
    float ClosingSpeed()
    {
        MoveState state = m_Actor.GetState();
        Vector3 v = state.Velocity; v.y = 0f;
        Vector3 to = m_StandPosition - state.Position; to.y = 0f;
        // Only forward closing speed counts. Moving away or at rest gives 0, so Glide then starts
        // from a standstill.
        return to.sqrMagnitude > 1e-6f ? Mathf.Max(0f, Vector3.Dot(v, to.normalized)) : 0f;
    }

    /// <summary>
    /// The horizontal correction that moves the player's capsule clear of anything it
    /// overlaps at the given feet position, or zero.
    /// </summary>
    Vector3 Penetration(Vector3 feet)
    {
        CapsuleCollider capsule = m_Actor.GetComponent<CapsuleCollider>();
        if (capsule == null) return Vector3.zero;

        Vector3 total = Vector3.zero;
        float radius = capsule.radius;
        // Keep the lower sphere a little off the floor, never below an end cap's sphere.
        float low = Mathf.Max(capsule.center.y - capsule.height * 0.5f + radius, radius) + 0.05f;
        float high = capsule.center.y + capsule.height * 0.5f - radius;
        var hits = Physics.OverlapCapsule(feet + Vector3.up * low, feet + Vector3.up * Mathf.Max(high, low),
            radius, ~0, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < hits.Length; i++)
        {
            Collider other = hits[i];
            // Colliders belonging to the player's own mover are ignored.
            if (other.GetComponentInParent<KinematicMover>() == m_Actor) continue;
            // Each collider is tested against the position already corrected by the earlier hits,
            // so overlaps are not counted twice.
            if (!Physics.ComputePenetration(capsule, feet + total, capsule.transform.rotation,
                other, other.transform.position, other.transform.rotation,
                out Vector3 direction, out float distance)) continue;

            Vector3 flat = new Vector3(direction.x, 0f, direction.z);
            // Only the horizontal part of each push is kept, along with its full depth, so the
            // player is never lifted or pushed into the floor.
            if (flat.sqrMagnitude > 1e-6f) total += flat.normalized * distance;
        }
        return total;
    }

    bool Blocked(Vector3 feet)
    {
        // A slightly slimmer capsule than the player's, so merely touching is not blocked.
        CapsuleCollider capsule = m_Actor.GetComponent<CapsuleCollider>();
        if (capsule == null) return false;

        // Ten percent slimmer than the real capsule, so a wall the player is merely touching does
        // not send the feet back to the stand spot.
        float radius = capsule.radius * 0.9f;
        float low = Mathf.Max(capsule.center.y - capsule.height * 0.5f + capsule.radius, radius) + 0.05f;
        float high = capsule.center.y + capsule.height * 0.5f - capsule.radius;

        var hits = Physics.OverlapCapsule(feet + Vector3.up * low, feet + Vector3.up * Mathf.Max(high, low),
            radius, ~0, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < hits.Length; i++)
            if (hits[i].GetComponentInParent<KinematicMover>() != m_Actor) return true;
        return false;
    }

    #endregion

    #region Shared math

    static float FlatDistance(Vector3 a, Vector3 b)
    {
        a.y = 0f; b.y = 0f; return Vector3.Distance(a, b);
    }

    static float YawOf(Quaternion rotation)
    {
        Vector3 f = rotation * Vector3.forward;
        // Heading measured around the vertical axis: a forward of (1, 0, 0) gives 90 degrees.
        return Mathf.Atan2(f.x, f.z) * Mathf.Rad2Deg;
    }

    static float PitchOf(Quaternion rotation)
    {
        Vector3 f = rotation * Vector3.forward;
        // Positive means looking down: a forward of (0, -0.5, 0.866) gives +30 degrees, the same
        // sense as Level Pitch.
        return -Mathf.Atan2(f.y, new Vector2(f.x, f.z).magnitude) * Mathf.Rad2Deg;
    }

    #endregion

    #region Walk target

    /// <summary>
    /// Steers the player to the stand spot and says when they are there. Goes straight at
    /// it rather than around anything: the spot is made to be reachable.
    /// </summary>
    sealed class Walker : IMoveCommandSource
    {
        public KinematicMover Mover;
        public Vector3 Target;
        public float TargetYaw;
        public float Speed;
        public float Acceleration;
        public float Deceleration;
        public float TurnIn;
        public float MaxSpeed;

        public float CurrentSpeed;
        public float HandOffSpeed;
        public bool Arrived;

        public MoveCommand ReadCommand(float deltaTime)
        {
            MoveState state = Mover.GetState();
            Vector3 delta = Target - state.Position; delta.y = 0f;
            float toGo = delta.magnitude;

            // A zero delta returns a stop without marking arrival. Only coming within the
            // tolerance sets Arrived and records the hand-off speed.
            if (toGo <= k_ArriveTolerance || deltaTime <= 0f)
            {
                // There: remember the speed it arrived with and stop, facing the spot.
                if (toGo <= k_ArriveTolerance && !Arrived)
                {
                    Arrived = true;
                    HandOffSpeed = CurrentSpeed;
                }
                CurrentSpeed = 0f;
                return new MoveCommand { Yaw = TargetYaw };
            }

            // Slow early enough to actually stop: cap the approach speed at what
            // deceleration can stop in the remaining distance (v = sqrt(2ad)), and
            // accelerate toward the cap rather than jumping to it.
            float stopping = Mathf.Sqrt(2f * Deceleration * toGo);
            float cap = Mathf.Min(Speed, stopping);
            CurrentSpeed = Mathf.Min(cap, CurrentSpeed + Acceleration * deltaTime);
            // And never let a step carry past the spot.
            CurrentSpeed = Mathf.Min(CurrentSpeed, toGo / deltaTime);

            Vector3 dir = delta / toGo;
            float yaw = Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg;

            // Ease the turn onto the spot's facing over the last stretch of walking.
            float blend = TurnIn > 0f ? 1f - Mathf.Clamp01(toGo / TurnIn) : 0f;
            blend = blend * blend * (3f - 2f * blend);

            return new MoveCommand
            {
                MoveDirection = dir * Mathf.Clamp01(CurrentSpeed / MaxSpeed),
                Yaw = Mathf.LerpAngle(yaw, TargetYaw, blend)
            };
        }
    }

    #endregion
}
