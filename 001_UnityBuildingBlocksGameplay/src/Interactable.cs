/*
 * Decides when a run of scripted steps starts and then drives those steps frame by frame. Play
 * sets up the shared Interaction, enters the main phase and advances once at zero time; a
 * coroutine then calls Advance every frame until the run ends. Advance moves each running Slot's
 * enumerator stack, opens the next group once the current one is done, and calls Finish when the
 * last group and any overlapping steps have drained. Stop halts the running steps, hands the
 * player back and switches to the interrupted groups, which run through the same Advance loop. A
 * Stop asked for during Advance waits until that Advance has finished.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Unity.BuildingBlocks.Gameplay
{
    /// <summary>
    /// Runs a stack of steps when the player enters a volume, presses the button in it or
    /// anywhere, when the component turns on, or from script. This component only decides
    /// when a run starts and runs the steps it is given.
    ///
    /// Steps sit in groups that run one after another; every step in a group starts
    /// together. Each step carries its own delay, so steps can start together or one
    /// after another. An empty delay starts the step the moment its group opens.
    ///
    /// When it has finished it stays ready or it stops for good, set on After Finish.
    /// </summary>
    [AddComponentMenu("Building Blocks/Interactable")]
    [DisallowMultipleComponent]
    public sealed class Interactable : MonoBehaviour, ISerializationCallbackReceiver, IPressGate
    {
        /// <summary>
        /// The default action for the button: E on the keyboard and the gamepad's west button.
        /// </summary>
        private static InputAction DefaultInputAction()
        {
            InputAction action = new InputAction(
                "Interact",
                InputActionType.Button,
                binding: null,
                interactions: null,
                processors: null,
                expectedControlType: null);
            // The action is built without bindings, and then the keyboard and gamepad paths are
            // added, so either one performs it.
            action.AddBinding("<Keyboard>/e");
            action.AddBinding("<Gamepad>/buttonWest");
            return action;
        }

        [Header("Starts")]
        [SerializeField, Tooltip("What starts it. Volume: something the Trigger Volume detects enters it, or presses the button inside it. On enable: the moment this component turns on. Manual: only when something calls Play().")]
        private InteractablePlayOn m_PlayOn;

        [SerializeField, Tooltip("The Trigger Volume that starts it. Who counts is set on the volume's Detection card.")]
        private TriggerVolume m_Zone;

        [SerializeField, Tooltip("The button pressed inside the volume. E and the gamepad's west button by default. Use Reference to point at your input asset's Interact action, which on-screen touch controls also drive.")]
        private InputActionProperty m_Button = new InputActionProperty(DefaultInputAction());

        [SerializeField, Tooltip("The button works only while the camera looks toward the Look Point.")]
        private bool m_RequireLook;

        [SerializeField, Range(1, 90), Tooltip("How far the Look Point may be from the centre of the view, in degrees.")]
        private float m_MaxLookAngle = 25f;

        /// <summary>
        /// Added to Max Look Angle only while the point is already looked at: with 25 and 3,
        /// looking starts inside 25° and stops beyond 28°.
        /// </summary>
        [SerializeField, Range(0, 15), Tooltip("Extra degrees allowed once looking, so the prompt does not flicker at the edge.")]
        private float m_LookMargin = 3f;

        /// <summary>
        /// RefreshLook passes this only for InteractAnywhere; every other mode gets 0, which is no
        /// distance limit.
        /// </summary>
        [SerializeField, Min(0), Tooltip("Starting Anywhere, how close the camera must be to the Look Point, in metres; 0 is any distance.")]
        private float m_MaxLookDistance = 2.5f;

        [SerializeField, Tooltip("What the player has to look at, such as the switch. Empty uses this object.")]
        private Transform m_LookPoint;

        [SerializeField, Tooltip("Cut the run short when whatever started it leaves the volume mid-run. The \"If stopped early\" steps run then.")]
        private bool m_StopWhenPlayerLeaves;

        [SerializeField, Min(0), Tooltip("Wait between runs: seconds after a run ends before the next is accepted. 0 accepts the next at once.")]
        private float m_Cooldown;

        [SerializeField, Tooltip("Whether it can play again. Every time: it stays ready after each run. Once: after one full run it turns off (tick it to re-arm), hides its GameObject, or destroys it. A run cut short does not count.")]
        private InteractableAfterFinish m_AfterFinish;

        [Header("Steps")]
        [SerializeReference, Tooltip("The groups of steps, run top to bottom. Every step in a group starts together.")]
        private List<StepGroup> m_Groups = new List<StepGroup>();

        [SerializeReference, Tooltip("Groups run if the run is cut short, once the running steps were stopped and the player is free again. Close the door, hide the prompt.")]
        private List<StepGroup> m_OnInterruptedGroups = new List<StepGroup>();

        /// <summary>
        /// Created on the first Play and reused for every later run; Begin and End bracket each
        /// run.
        /// </summary>
        private Interaction m_Interaction;
        private Phase m_Phase;
        /// <summary>
        /// Points at m_Groups or m_OnInterruptedGroups, depending on the phase; null when idle.
        /// </summary>
        private List<StepGroup> m_Active;
        /// <summary>
        /// Counts the slots of the current group that completed, which is what WhenAnyFinishes
        /// checks.
        /// </summary>
        private int m_GroupFinished;
        /// <summary>
        /// False until the phase's first group is launched, so GroupDone reports done and Advance
        /// opens group 0.
        /// </summary>
        private bool m_GroupStarted;
        private bool m_Used;
        private InputAction m_WiredAction;
        /// <summary>
        /// True when the wired action belongs to this component rather than a referenced asset;
        /// only then is it disabled on unwire.
        /// </summary>
        private bool m_OwnsWiredAction;
        private bool m_WarnedNoLock;
        /// <summary>
        /// Re-entry guard: true while Advance steps the slots, so nested Advance calls do nothing
        /// and Stop is deferred.
        /// </summary>
        private bool m_Advancing;
        private bool m_StopRequested;
        /// <summary>
        /// Guards Stop against being entered again from a step's Stop or from an event raised while
        /// stopping.
        /// </summary>
        private bool m_Stopping;
        private bool m_Destroying;
        /// <summary>
        /// Counts down in Update and may go slightly below zero; CooldownRemaining clamps it for
        /// callers.
        /// </summary>
        private float m_CooldownRemaining;
        private Coroutine m_Chain;
        private KinematicMover m_Current;
        private IControlLock m_HeldLock;
        private IFreeLook m_FreeLook;
        private bool m_FreeLookWas;
        /// <summary>
        /// True when the held lock is Movement Only and this component changed the free look's
        /// setting.
        /// </summary>
        private bool m_KeepsLook;
        /// <summary>
        /// How many holders want the view kept still; see HoldView.
        /// </summary>
        private int m_ViewHolds;
        private TriggerVolume m_ListeningTo;
        private bool m_WarnedNoZone;
        private bool m_WarnedZoneGone;
        private bool m_WarnedNoCamera;
        /// <summary>
        /// Last look answer, kept so that steps can ask during a run, when the look is not measured
        /// again.
        /// </summary>
        private bool m_LookedAt;
        /// <summary>
        /// True between OnEnable and OnDisable, so property setters wire input and volume only
        /// while active.
        /// </summary>
        private bool m_Live;

        /// <summary>
        /// Every launched slot that has not completed, including ones still waiting on their delay
        /// and ones left over from earlier groups.
        /// </summary>
        private readonly List<Slot> m_Running = new List<Slot>();
        /// <summary>
        /// Scratch list: all of a group's slots are added to m_Running before any starts, so a step
        /// finishing at once cannot disturb the launch loop.
        /// </summary>
        private readonly List<Slot> m_Launching = new List<Slot>();
        /// <summary>
        /// Holds completed steps and also disabled steps that were skipped.
        /// </summary>
        private readonly HashSet<InteractionStep> m_Finished = new HashSet<InteractionStep>();
        private int m_GroupIndex = -1;
        /// <summary>
        /// Colliders inside the volume, in order of entry; entries can become destroyed objects, so
        /// readers check for null.
        /// </summary>
        private readonly List<Collider> m_InZone = new List<Collider>();

        /// <summary>Runs when it has played through. Not when a run is cut short.</summary>
        public event Action<Interactable> Finished;

        /// <summary>
        /// Raised by Finish for a run cut short, after its interrupted groups are done or
        /// abandoned.
        /// </summary>
        public event Action<Interactable> Interrupted;

        public InteractablePlayOn PlayOn
        {
            get => m_PlayOn;
            set
            {
                // Both are unwired first because UsesZone and UsesButton depend on the mode that
                // is about to change.
                if (m_PlayOn == value) return;
                UnwireInput();
                UnwireZone();
                m_PlayOn = value;
                if (m_Live)
                {
                    WireInput();
                    WireZone();
                }
            }
        }

        /// <summary>The Trigger Volume that starts it.</summary>
        public TriggerVolume Zone
        {
            get => m_Zone;
            set
            {
                if (m_Zone == value) return;
                UnwireZone();
                m_Zone = value;
                // Rewired only while active; OnEnable wires it otherwise.
                if (m_Live) WireZone();
            }
        }

        public bool UsesZone => m_PlayOn == InteractablePlayOn.EnterZone || m_PlayOn == InteractablePlayOn.Interact;
        public bool UsesButton => m_PlayOn == InteractablePlayOn.Interact || m_PlayOn == InteractablePlayOn.InteractAnywhere;

        public bool IsPlayerInZone
        {
            get
            {
                // Unity's null check also treats a destroyed volume as empty; destroyed colliders
                // in the list are skipped.
                if (m_Zone == null) return false;
                for (int i = 0; i < m_InZone.Count; i++)
                {
                    if (m_InZone[i] != null) return true;
                }

                return false;
            }
        }

        public bool StopWhenPlayerLeaves
        {
            get => m_StopWhenPlayerLeaves;
            set => m_StopWhenPlayerLeaves = value;
        }

        /// <summary>
        /// The action the button listens to: the asset the user referenced, or
        /// one this component owns.
        /// </summary>
        public InputAction InputAction => m_Button.action;

        /// <summary>
        /// The button. Reassigning it unwires the old action and wires the new one when the
        /// component is active. Use <see cref="InputActionProperty.reference"/> to point at an
        /// action on an InputActionAsset instead of owning one.
        /// </summary>
        public InputActionProperty Button
        {
            get => m_Button;
            set
            {
                if (m_Button == value) return;
                UnwireInput();
                m_Button = value;
                // WireInput checks UsesButton again, so an action for a mode with no button is
                // never listened to.
                if (m_Live && UsesButton) WireInput();
            }
        }

        public bool RequireLook
        {
            get => m_RequireLook;
            // Clearing the cached answer also drops the margin, so the next check uses the plain
            // angle.
            set { m_RequireLook = value; m_LookedAt = false; }
        }

        public Transform LookPoint
        {
            get => m_LookPoint != null ? m_LookPoint : transform;
            set => m_LookPoint = value;
        }

        public float MaxLookAngle
        {
            get => m_MaxLookAngle;
            // Clamped to the same range the Inspector's Range attribute allows.
            set => m_MaxLookAngle = Mathf.Clamp(value, 1f, 90f);
        }

        public float LookMargin
        {
            get => m_LookMargin;
            set => m_LookMargin = Mathf.Clamp(value, 0f, 15f);
        }

        public float MaxLookDistance
        {
            get => m_MaxLookDistance;
            set => m_MaxLookDistance = Mathf.Max(0f, value);
        }

        /// <summary>
        /// Reads the cached answer; RefreshLook brings it up to date.
        /// </summary>
        public bool IsLookedAt => !m_RequireLook || m_LookedAt;

        public float Cooldown
        {
            get => m_Cooldown;
            set => m_Cooldown = Mathf.Max(0f, value);
        }

        public InteractableAfterFinish AfterFinish
        {
            get => m_AfterFinish;
            set => m_AfterFinish = value;
        }

        /// <summary>The steps, in groups that run one after another.</summary>
        public List<StepGroup> Groups => m_Groups;

        public List<StepGroup> InterruptedGroups => m_OnInterruptedGroups;

        /// <summary>
        /// Main steps first, then the interrupted ones; null groups and null steps are skipped.
        /// </summary>
        public IEnumerable<InteractionStep> Steps
        {
            get
            {
                foreach (InteractionStep step in StepsOf(m_Groups))
                    yield return step;
                foreach (InteractionStep step in StepsOf(m_OnInterruptedGroups))
                    yield return step;
            }
        }

        public bool IsPlaying => m_Phase != Phase.Idle;

        public bool IsInterrupting => m_Phase == Phase.Interrupted;

        public bool HasPlayed => m_Used;

        /// <summary>True while it is holding the player's control.</summary>
        public bool HoldsPlayer => m_HeldLock != null;

        public KinematicMover CurrentActor => m_Current;

        /// <summary>The run in progress, or null when idle.</summary>
        public Interaction CurrentInteraction => IsPlaying ? m_Interaction : null;

        /// <summary>The group now running, counted from zero; -1 when idle.</summary>
        public int CurrentGroupIndex => IsPlaying ? m_GroupIndex : -1;

        /// <summary>How many steps are running at once; a step that runs longer than its group overlaps the next.</summary>
        public int RunningCount => m_Running.Count;

        public float Elapsed => IsPlaying ? m_Interaction.Elapsed : 0f;

        /// <summary>
        /// Update can leave the counter slightly below zero; this reports 0 then.
        /// </summary>
        public float CooldownRemaining => Mathf.Max(0f, m_CooldownRemaining);

        /// <summary>
        /// True when <see cref="Play()"/> would take: enabled, on an active GameObject, idle, and not
        /// cooling down. Ignores <see cref="RequireLook"/>.
        /// </summary>
        public bool CanPlay => enabled && gameObject.activeInHierarchy && !IsPlaying && m_CooldownRemaining <= 0f;

        /// <summary>True when among the enabled steps there is one that locks the player's control.</summary>
        public bool WouldLockPlayer
        {
            get
            {
                foreach (InteractionStep step in StepsOf(m_Groups))
                {
                    // Only the main groups are checked, and a disabled LockPlayerStep does not
                    // count.
                    if (step is LockPlayerStep && step.Enabled) return true;
                }

                return false;
            }
        }

        public void Play()
        {
            Play((KinematicMover)null);
        }

        /// <summary>Plays as if triggered by the object owning <paramref name="collider"/>.</summary>
        internal void PlayFor(Collider collider)
        {
            // The actor is looked up in the collider's parents; with no collider or no mover, Play
            // falls back to FindPlayer.
            KinematicMover actor = collider != null ? collider.GetComponentInParent<KinematicMover>() : null;
            Play(actor);
        }

        /// <summary>
        /// Plays with <paramref name="actor"/> as the player. With none given, the player is
        /// looked up.
        /// </summary>
        public void Play(KinematicMover actor)
        {
            // Refuses while disabled, inactive, already running or cooling down; the look
            // requirement is checked by the callers.
            if (!CanPlay) return;

            if (actor == null) actor = FindPlayer();

            // A run that would lock the player is refused when something else already holds that
            // player's control, rather than run without the lock.
            if (actor != null && WouldLockPlayer)
            {
                IControlLock alreadyLocked = actor.GetComponent<IControlLock>();
                if (alreadyLocked != null && alreadyLocked.IsLocked) return;
            }

            m_Current = actor;
            // Leftovers from an earlier run must go before the groups launch, or HasFinished and
            // RunningCount would report them.
            m_Finished.Clear();
            m_Running.Clear();

            if (m_Interaction == null)
            {
                m_Interaction = new Interaction(this);
            }

            m_Interaction.Begin(actor);

            EnterPhase(Phase.Main, m_Groups);
            // Launches group 0 at once, so steps without a delay begin in this call; a run with
            // nothing to run finishes here and IsPlaying turns false.
            Advance(0f);

            // Frames come only in play mode on an active object; otherwise the run is driven only
            // by the Advance calls above.
            if (IsPlaying && Application.isPlaying && gameObject.activeInHierarchy)
            {
                m_Chain = StartCoroutine(Drive());
            }
        }

        /// <summary>
        /// Cuts a run short: stops the running steps, hands the player back, then runs the steps
        /// set for a run cut short, such as closing a door.
        /// </summary>
        public void Stop()
        {
            if (!IsPlaying) return;

            // Inside Advance, the flag is handled once the tick ends, and Stop then runs for real.
            if (m_Advancing)
            {
                // A step asked mid-tick. Finish once the current tick is done so the
                // remaining steps still get their Advance and nothing strands.
                m_StopRequested = true;
                return;
            }

            if (m_Stopping) return;
            m_Stopping = true;
            try
            {
                // Only slots that had begun are told to stop; all slots are then dropped.
                StopRunningSteps();

                if (m_Phase == Phase.Interrupted)
                {
                    // Stopped while the interrupted steps do their own thing. They were
                    // asked to finish, so they have had it - end here rather than
                    // starting that phase over.
                    Finish(true);
                    return;
                }

                // The player is handed back before the interrupted groups start, so those steps
                // run with the player free.
                ReleasePlayer();
                EnterPhase(Phase.Interrupted, m_OnInterruptedGroups);
            }
            finally
            {
                m_Stopping = false;
            }

            // Launches the first interrupted group; with no interrupted groups, this Advance finds
            // nothing left and finishes as interrupted.
            Advance(0f);

            if (!IsPlaying) return;

            // The interrupted steps want a frame to move, but not when there is none
            // coming: editor Stop outside play mode, or the object being torn down.
            if (m_Destroying || (Application.isPlaying && !gameObject.activeInHierarchy))
            {
                StopRunningSteps();
                Finish(true);
                return;
            }

            // A coroutine still driving the main phase just carries on, since IsPlaying stays true
            // across the switch.
            if (m_Chain == null && Application.isPlaying)
            {
                m_Chain = StartCoroutine(Drive());
            }
        }

        /// <summary>Hands the player back to whatever was driving it before.</summary>
        public void ReleasePlayer()
        {
            IControlLock held = m_HeldLock;
            // The field is cleared before Unlock is called, so anything that re-enters during
            // Unlock sees no held lock.
            m_HeldLock = null;
            if (held != null) held.Unlock();

            // Puts back the free-look setting saved in FreeLook, if that component still exists.
            if (IsAlive(m_FreeLook)) m_FreeLook.LookWhileLocked = m_FreeLookWas;
            m_FreeLook = null;
            m_KeepsLook = false;
        }

        /// <summary>
        /// Takes the player's movement and look for the run; both come back afterwards. False
        /// when there is nothing to take it from or the control is already locked; the steps
        /// still run.
        /// </summary>
        public bool TryLockPlayer()
        {
            return TryLockPlayer(PlayerLockScope.MovementAndLook);
        }

        /// <summary>
        /// Takes the player's control for the run, with only what <paramref name="scope"/>
        /// names locked. False when there is nothing to take it from or the control is already
        /// locked; the steps still run. An earlier lock that kept the look free is upgraded to
        /// Movement &amp; Look when asked for it.
        /// </summary>
        public bool TryLockPlayer(PlayerLockScope scope)
        {
            if (!IsPlaying) return false;
            // A lock already held counts as success; only a Movement Only lock asked for Movement
            // and Look changes anything.
            if (m_HeldLock != null)
            {
                if (scope == PlayerLockScope.MovementAndLook && m_KeepsLook)
                {
                    PinViewToBody();
                    m_KeepsLook = false;
                }

                return true;
            }

            // Without an actor there is nothing to lock; the run goes on unlocked.
            if (m_Current == null) return false;

            IControlLock control = m_Current.GetComponent<IControlLock>();
            if (control == null)
            {
                if (!m_WarnedNoLock)
                {
                    m_WarnedNoLock = true;
                    Debug.LogWarning(
                        $"[Building Blocks] {name}: '{m_Current.name}' has nothing that can lock its control, so it keeps simulating under this " +
                        "interactable. Give it a Character.",
                        m_Current);
                }

                return false;
            }

            // Control locked by someone else is left alone, and false is returned.
            if (control.IsLocked) return false;

            // Movement Only leaves the camera free by way of the actor's free look before the lock
            // is taken.
            if (scope == PlayerLockScope.MovementOnly) FreeLook();

            control.Lock();
            m_HeldLock = control;
            return true;
        }

        /// <summary>
        /// Keeps the view under the lock; see <see cref="TryLockPlayer(PlayerLockScope)" />.
        /// Counted because holders can overlap: the view is freed again when the last holder
        /// lets it go, not the first.
        /// </summary>
        internal void HoldView()
        {
            m_ViewHolds++;
            // Only the first holder pins the view. With two holders, the view stays still until
            // the second ReleaseView.
            if (m_ViewHolds == 1 && m_KeepsLook) PinViewToBody();
        }

        /// <summary>Lets the camera move again; see <see cref="HoldView" />.</summary>
        internal void ReleaseView()
        {
            // Extra releases do nothing, so the count never drops below zero.
            if (m_ViewHolds == 0) return;
            m_ViewHolds--;
            // Gives the camera back only for a Movement Only lock whose free look still exists.
            if (m_ViewHolds == 0 && m_KeepsLook && IsAlive(m_FreeLook)) m_FreeLook.LookWhileLocked = true;
        }

        private void FreeLook()
        {
            // Searched in the actor's children; without one, Movement Only locks the look as well.
            IFreeLook look = m_Current != null ? m_Current.GetComponentInChildren<IFreeLook>() : null;
            if (look == null) return;

            m_FreeLook = look;
            // The earlier setting is saved so that ReleasePlayer can restore it.
            m_FreeLookWas = look.LookWhileLocked;
            m_KeepsLook = true;
            // A step already holding the view keeps the camera still from the start.
            look.LookWhileLocked = m_ViewHolds == 0;
        }

        /// <summary>
        /// Swings the body about to the direction the camera was looking and stops the view
        /// moving on its own, so the run that locks the look settles on what the player was
        /// watching.
        /// </summary>
        private void PinViewToBody()
        {
            if (!IsAlive(m_FreeLook)) return;

            // The body turns only if the look was free, keeping its position and taking the
            // camera's yaw as its facing.
            if (m_FreeLook.LookWhileLocked && m_Current != null)
            {
                m_Current.Teleport(m_Current.GetState().Position, Quaternion.Euler(0f, m_FreeLook.Yaw, 0f));
            }

            m_FreeLook.LookWhileLocked = false;
        }

        private static bool IsAlive(IFreeLook look)
        {
            // A destroyed Unity object compares equal to null through Unity's operator; a plain C#
            // implementer is alive while its reference is set.
            UnityEngine.Object obj = look as UnityEngine.Object;
            return ReferenceEquals(obj, null) ? look != null : obj != null;
        }

        /// <summary>True while the step is running now, not before its run or after it ended.</summary>
        public bool IsRunning(InteractionStep step)
        {
            for (int i = 0; i < m_Running.Count; i++)
            {
                if (m_Running[i].Step == step) return true;
            }

            return false;
        }

        /// <summary>True once the step has run its course.</summary>
        public bool HasFinished(InteractionStep step)
        {
            return IsPlaying && step != null && m_Finished.Contains(step);
        }

        /// <summary>
        /// How long since the step's group opened it; 0 once it has run its course or when it
        /// is not part of the run.
        /// </summary>
        public float ElapsedOf(InteractionStep step)
        {
            // Measured from the group's opening, not from the end of the step's delay: a group
            // opened at 2 s reads 1.5 at 3.5 s, even for a step with a 1 s delay.
            for (int i = 0; i < m_Running.Count; i++)
            {
                if (m_Running[i].Step == step)
                    return m_Interaction.Elapsed - m_Running[i].StartedAt;
            }

            return 0f;
        }

        internal static KinematicMover FindPlayer()
        {
            return InteractionUtility.FindPlayer();
        }

        /// <summary>
        /// Brings the run along by one frame: the steps' clocks, and a new group when the
        /// current one is done. Returns whether it is still running.
        ///
        /// A group waits for all of its running steps, or for the first to finish when it
        /// advances when any finishes; a step still running then overlaps the next group.
        /// </summary>
        internal bool Advance(float deltaTime)
        {
            if (!IsPlaying) return false;
            // A nested call during this Advance returns true without moving anything.
            if (m_Advancing) return true;

            // Guards against a step starting another run or stopping this one from its
            // own Advance.
            m_Advancing = true;
            // The clock moves first, so delays and step timings below see this frame's time.
            m_Interaction.Advance(deltaTime);
            try
            {
                StepRunning();

                // Groups that are already done open the next in the same frame.
                while (m_Active != null && GroupDone() && m_GroupIndex + 1 < m_Active.Count)
                {
                    m_GroupIndex = m_GroupIndex + 1;
                    m_GroupFinished = 0;
                    m_GroupStarted = true;

                    LaunchGroup(m_Active[m_GroupIndex]);
                }
            }
            finally
            {
                m_Advancing = false;
            }

            // Handles a Stop asked for by a step during the tick, now that m_Advancing is false
            // again.
            if (m_StopRequested)
            {
                m_StopRequested = false;
                Stop();
                return IsPlaying;
            }

            // The run ends when the last group is done and no slot from an earlier group still
            // overlaps; the phase decides Finished or Interrupted.
            if (m_Active == null || (GroupDone() && m_GroupIndex + 1 >= m_Active.Count && m_Running.Count == 0))
            {
                Finish(m_Phase == Phase.Interrupted);
            }

            return IsPlaying;
        }

        private IEnumerator Drive()
        {
            while (IsPlaying)
            {
                // Yields first, because the frame that started the run has already had its
                // Advance.
                yield return null;
                Advance(Time.deltaTime);
            }

            // Cleared when the loop ends by itself, so Stop knows it must start a new coroutine.
            m_Chain = null;
        }

        private void EnterPhase(Phase phase, List<StepGroup> groups)
        {
            m_Phase = phase;
            m_Active = groups;
            // -1 and m_GroupStarted false make GroupDone report done, so the next Advance opens
            // group 0.
            m_GroupIndex = -1;
            m_GroupFinished = 0;
            m_GroupStarted = false;
        }

        private void LaunchGroup(StepGroup group)
        {
            // A missing group launches nothing; GroupDone then counts no pending slots and the
            // next group opens.
            if (group == null || group.Steps == null) return;

            m_Launching.Clear();
            foreach (InteractionStep step in group.Steps)
            {
                if (step == null) continue;

                if (!step.Enabled)
                {
                    // A disabled step counts as finished for HasFinished, but not toward
                    // WhenAnyFinishes.
                    m_Finished.Add(step);
                    continue;
                }

                Slot slot = new Slot
                {
                    Step = step,
                    Group = m_GroupIndex,
                    StartedAt = m_Interaction.Elapsed,
                    RunsAt = m_Interaction.Elapsed + Mathf.Max(0f, step.Delay)
                };
                m_Running.Add(slot);
                m_Launching.Add(slot);
            }

            // Each slot is stepped once right away, so steps without a delay begin this frame.
            for (int i = 0; i < m_Launching.Count; i++) StepSlot(m_Launching[i]);
            m_Launching.Clear();
        }

        private void StepRunning()
        {
            int i = 0;
            while (i < m_Running.Count)
            {
                Slot slot = m_Running[i];
                // Slots from earlier groups are stepped here too; this is how a long step overlaps
                // later groups.
                StepSlot(slot);

                // Removal shifts the list; only move on when this slot is still the
                // same one now standing at the position just stepped.
                if (i < m_Running.Count && m_Running[i] == slot) i = i + 1;
            }
        }

        /// <summary>Begins a slot once its delay is up, then moves its routine until the step has run its course.</summary>
        private void StepSlot(Slot slot)
        {
            if (!slot.Begun)
            {
                // Opened at 1.0 s with a 0.5 s delay, the step begins on the first Advance where
                // Elapsed reaches 1.5.
                if (m_Interaction.Elapsed < slot.RunsAt) return;
                slot.Begun = true;

                IEnumerator first = null;
                try
                {
                    // A Run that throws is logged and treated like one returning null: the step
                    // completes at once.
                    first = slot.Step.Run(m_Interaction);
                }
                catch (Exception exception)
                {
                    Debug.LogException(exception, this);
                }

                if (first == null)
                {
                    Complete(slot);
                    return;
                }

                slot.Routine.Push(first);
            }

            // Nested yields descend into child enumerators so the step can wait on a
            // move that is itself a coroutine.
            while (slot.Routine.Count > 0)
            {
                IEnumerator top = slot.Routine.Peek();

                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception exception)
                {
                    // A step that throws is finished as far as the run's concerned.
                    Debug.LogException(exception, this);
                    slot.Routine.Clear();
                    break;
                }

                // A finished child is popped, and its parent resumes within the same tick.
                if (!more)
                {
                    slot.Routine.Pop();
                    continue;
                }

                // A yielded enumerator runs at once, in this tick, with the parent waiting under
                // it on the stack.
                IEnumerator inner = top.Current as IEnumerator;
                if (inner != null)
                {
                    slot.Routine.Push(inner);
                    continue;
                }

                // Any other yielded value, null included, just waits for the next Advance.
                return;
            }

            Complete(slot);
        }

        private void Complete(Slot slot)
        {
            m_Finished.Add(slot.Step);
            // Only completions in the current group count; a slot left over from an earlier group
            // does not trigger WhenAnyFinishes.
            if (slot.Group == m_GroupIndex) m_GroupFinished = m_GroupFinished + 1;
            m_Running.Remove(slot);
        }

        private bool GroupDone()
        {
            // Done before the first group opens and past the last one, so Advance's loop can open
            // group 0 and its end test holds.
            if (!m_GroupStarted || m_Active == null || m_GroupIndex < 0 || m_GroupIndex >= m_Active.Count) return true;

            StepGroup current = m_Active[m_GroupIndex];

            int pending = 0;
            for (int i = 0; i < m_Running.Count; i++)
            {
                if (m_Running[i].Group == m_GroupIndex) pending+= 1;
            }

            // All of the group's slots have completed, including ones whose delay never ran out.
            if (pending == 0) return true;
            // WhenAnyFinishes moves on after the first completion and leaves the rest running into
            // the next group.
            return current != null && current.Advance == StepGroupAdvance.WhenAnyFinishes && m_GroupFinished > 0;
        }

        private void StopRunningSteps()
        {
            for (int i = 0; i < m_Running.Count; i++)
            {
                Slot slot = m_Running[i];
                // A slot still waiting on its delay never started, so it is not told to stop.
                if (!slot.Begun) continue;

                try
                {
                    slot.Step.Stop(m_Interaction);
                }
                catch (Exception exception)
                {
                    Debug.LogException(exception, this);
                }
            }

            m_Running.Clear();
        }

        private void Finish(bool stopped)
        {
            // StopCoroutine is only available in play mode; outside it, no coroutine was started.
            if (m_Chain != null && Application.isPlaying) StopCoroutine(m_Chain);
            m_Chain = null;

            m_Phase = Phase.Idle;
            m_Active = null;
            m_GroupIndex = -1;
            m_GroupStarted = false;
            m_Current = null;
            m_Running.Clear();

            if (m_Interaction != null) m_Interaction.End();

            // The cooldown starts after a full run and after an interrupted one alike.
            m_CooldownRemaining = m_Cooldown;

            ReleasePlayer();
            // Any view holds still counted are dropped, so the next run starts with none.
            m_ViewHolds = 0;

            // A run cut short leaves HasPlayed and After Finish untouched.
            if (stopped)
            {
                Interrupted?.Invoke(this);
                return;
            }

            m_Used = true;

            Finished?.Invoke(this);

            // Every other value leaves the component ready for the next run.
            switch (m_AfterFinish)
            {
                case InteractableAfterFinish.DisableComponent:
                    enabled = false;
                    break;
                case InteractableAfterFinish.DeactivateObject:
                    gameObject.SetActive(false);
                    break;
                case InteractableAfterFinish.DestroyObject:
                    // Destroy is deferred and works only in play mode; DestroyImmediate is used
                    // outside it.
                    if (Application.isPlaying) Destroy(gameObject);
                    else DestroyImmediate(gameObject);
                    break;
            }
        }

        private static IEnumerable<InteractionStep> StepsOf(List<StepGroup> groups)
        {
            if (groups == null) yield break;

            foreach (StepGroup group in groups)
            {
                if (group == null || group.Steps == null) continue;
                foreach (InteractionStep step in group.Steps)
                {
                    if (step != null) yield return step;
                }
            }
        }

        private void Update()
        {
            // Counts down in every frame, whether or not a run is going.
            if (m_CooldownRemaining > 0f) m_CooldownRemaining-= Time.deltaTime;

            // Up to date between plays, so the prompt is right the frame play opens.
            if (m_RequireLook && !IsPlaying) RefreshLook();
        }

        private void OnEnable()
        {
            m_Live = true;
            // Turning the component on clears any cooldown and the cached look, so On Enable can
            // start at once.
            m_CooldownRemaining = 0f;
            m_LookedAt = false;

            WireInput();
            WireZone();

            if (m_PlayOn == InteractablePlayOn.Enable) Play();
        }

        private void OnDisable()
        {
            m_Live = false;
            UnwireInput();
            UnwireZone();

            // With the component off, Stop cuts off the interrupted steps right after their first
            // Advance.
            if (IsPlaying) Stop();
        }

        private void OnDestroy()
        {
            // Makes Stop skip waiting for frames that will never come.
            m_Destroying = true;
            if (IsPlaying) Stop();
        }

        internal void WireInput()
        {
            InputAction action = m_Button.action;
            // Already listening to this action, or this mode has no button: nothing to change.
            if (m_WiredAction == action || !UsesButton) return;

            UnwireInput();
            if (action == null) return;

            // Only an action this component owns is disabled again on unwire; an action referenced
            // from an asset stays enabled for its other users.
            m_OwnsWiredAction = m_Button.reference == null;
            action.performed += OnInputPerformed;
            action.Enable();
            m_WiredAction = action;
        }

        internal void UnwireInput()
        {
            if (m_WiredAction == null) return;

            m_WiredAction.performed -= OnInputPerformed;

            if (m_OwnsWiredAction) m_WiredAction.Disable();
            m_WiredAction = null;
        }

        internal void WireZone()
        {
            // Without a volume, or in a mode that ignores volumes, any old subscription and
            // occupant list are dropped.
            if (m_Zone == null || !UsesZone)
            {
                UnwireZone();
                return;
            }

            if (m_ListeningTo == m_Zone) return;

            UnwireZone();
            m_ListeningTo = m_Zone;
            m_Zone.TriggerEntered += OnZoneEntered;
            m_Zone.TriggerExited += OnZoneExited;

            // Already in it when wiring: enabling the component inside a volume is not
            // an entering.
            IReadOnlyList<Collider> occupants = m_Zone.Occupants;
            // Bodies already inside are recorded without playing, so the button works but no entry
            // is counted.
            for (int i = 0; i < occupants.Count; i++)
            {
                Collider collider = occupants[i];
                if (collider != null && !m_InZone.Contains(collider)) m_InZone.Add(collider);
            }
        }

        internal void UnwireZone()
        {
            if (m_ListeningTo != null)
            {
                m_ListeningTo.TriggerEntered -= OnZoneEntered;
                m_ListeningTo.TriggerExited -= OnZoneExited;
                m_ListeningTo = null;
            }

            // Occupants are only known while subscribed, so the list is emptied with the
            // subscription.
            m_InZone.Clear();
        }

        private void OnZoneEntered(TriggerVolume volume, Collider collider)
        {
            if (collider == null || m_InZone.Contains(collider)) return;

            KinematicMover mover = collider.GetComponentInParent<KinematicMover>();

            // A body with two colliders reports more than once; only the first counts
            // as entering.
            bool wasInside = mover != null && StillInZone(mover);

            m_InZone.Add(collider);

            if (wasInside) return;
            // Only EnterZone plays on entry; Interact waits for the button with the body recorded.
            if (m_PlayOn == InteractablePlayOn.EnterZone) PlayFor(collider);
        }

        private void OnZoneExited(TriggerVolume volume, Collider collider)
        {
            m_InZone.Remove(collider);

            // Only a main run that asked to stop on leaving is cut short; the interrupted steps
            // run to the end.
            if (!m_StopWhenPlayerLeaves || !IsPlaying || m_Phase != Phase.Main) return;

            // Only what started it counts; something walking through can't cut short
            // a play it had nothing to do with.
            if (m_Current != null && (collider != null ? collider.GetComponentInParent<KinematicMover>() : null) != m_Current) return;

            // One collider leaving while another of the same body is still inside is not a leaving.
            if (m_Current != null && StillInZone(m_Current)) return;

            Stop();
        }

        private bool StillInZone(KinematicMover mover)
        {
            for (int i = 0; i < m_InZone.Count; i++)
            {
                Collider collider = m_InZone[i];
                if (collider != null && collider.GetComponentInParent<KinematicMover>() == mover) return true;
            }

            return false;
        }

        internal void OnInteractPressed()
        {
            if (m_PlayOn == InteractablePlayOn.InteractAnywhere)
            {
                // In Anywhere mode the look check alone gates the press, and no volume is
                // consulted.
                if (m_RequireLook && !RefreshLook()) return;

                Play();
                return;
            }

            if (m_PlayOn != InteractablePlayOn.Interact) return;

            if (m_RequireLook && !RefreshLook()) return;

            // ReferenceEquals is true only when no volume was ever assigned; a destroyed one fails
            // the Unity null check below instead.
            if (ReferenceEquals(m_Zone, null))
            {
                // Nothing to ask, so watching it is the whole of the check.
                Play();
                return;
            }

            if (m_Zone == null)
            {
                // Deleted with the interactable still pointing at it. You can't be inside
                // a volume that no longer exists.
                m_InZone.Clear();
                WarnZoneGone();
                return;
            }

            // Walks from the newest entry, dropping destroyed colliders, and plays for the latest
            // live occupant only; with none, nothing plays.
            for (int i = m_InZone.Count - 1; i >= 0; i--)
            {
                Collider occupant = m_InZone[i];
                if (occupant == null)
                {
                    m_InZone.RemoveAt(i);
                    continue;
                }

                PlayFor(occupant);
                return;
            }
        }

        bool IPressGate.AdmitsPress()
        {
            // Passes whenever no look is needed; otherwise it measures the look and updates the
            // cached answer.
            return !m_RequireLook || RefreshLook();
        }

        /// <summary>
        /// Within <paramref name="maxAngle"/> of the ray, inside the distance if there is one. A
        /// distance of 0 is no limit: the look decides.
        /// </summary>
        internal static bool WithinLook(Vector3 eye, Vector3 forward, Vector3 point, float maxAngle, float maxDistance)
        {
            Vector3 toPoint = point - eye;
            // Squared lengths are compared: 2.5 m allows a squared distance up to 6.25.
            if (maxDistance > 0f && toPoint.sqrMagnitude > maxDistance * maxDistance) return false;

            // Angle handles the point being behind the camera too.
            return Vector3.Angle(forward, toPoint) <= maxAngle;
        }

        /// <summary>
        /// Checks whether the camera is on the Look Point now, and keeps the answer for
        /// steps to test mid-play, when the look is locked and there is no camera
        /// direction left to ask about. True when nothing needs looking at.
        ///
        /// Warns once when no camera is tagged MainCamera.
        /// </summary>
        internal bool RefreshLook()
        {
            if (!m_RequireLook) return m_LookedAt = true;
            // During a run, the answer from the start of the run is returned, not measured again.
            if (IsPlaying) return m_LookedAt;

            Transform eye = InteractionUtility.Eye();
            if (eye == null)
            {
                WarnNoCamera();
                return m_LookedAt = false;
            }

            // Wider once looking, so the prompt does not flicker at the edge.
            float maxAngle = m_LookedAt ? m_MaxLookAngle + m_LookMargin : m_MaxLookAngle;
            // Only Anywhere mode limits distance; in a volume, the volume already keeps the player
            // near.
            float maxDistance = m_PlayOn == InteractablePlayOn.InteractAnywhere ? m_MaxLookDistance : 0f;

            return m_LookedAt = WithinLook(eye.position, eye.forward, LookPoint.position, maxAngle, maxDistance);
        }

        private void WarnNoCamera()
        {
            if (m_WarnedNoCamera) return;
            m_WarnedNoCamera = true;
            Debug.LogWarning(
                $"[Building Blocks] {name}: Must look at it is on, but no camera is tagged MainCamera, so the button does nothing here.", this);
        }

        private void WarnZoneGone()
        {
            if (m_WarnedZoneGone) return;
            m_WarnedZoneGone = true;
            Debug.LogWarning(
                $"[Building Blocks] {name}: its Trigger Volume has been destroyed, so the button does nothing here. Pick a new Volume under Starts.",
                this);
        }

        private void WarnNoZone()
        {
            // Warns once, only for Volume mode with no volume picked.
            if (m_WarnedNoZone || m_PlayOn != InteractablePlayOn.EnterZone || m_Zone != null) return;
            m_WarnedNoZone = true;
            Debug.LogWarning(
                $"[Building Blocks] {name}: Starts on Volume, but no Trigger Volume is picked, so nothing starts it. Pick one under Starts, or press + Add.",
                this);
        }

        private void Start()
        {
            // Runs once, before the first frame, after the scene has set the component up.
            WarnNoZone();
        }

        void ISerializationCallbackReceiver.OnBeforeSerialize()
        {
        }

        /// <summary>Gives an owned action its own copy after the component has been deserialised.</summary>
        void ISerializationCallbackReceiver.OnAfterDeserialize()
        {
            if (m_Button.reference == null && m_Button.action != null)
            {
                // Only an owned action is copied; a referenced asset action stays shared.
                m_Button = new InputActionProperty(InteractionUtility.Uncached(m_Button.action));
            }
        }

        /// <summary>Calls <see cref="OnInteractPressed"/> when the button's action performs.</summary>
        private void OnInputPerformed(InputAction.CallbackContext context)
        {
            OnInteractPressed();
        }

        /// <summary>One running step and where it has got to.</summary>
        private sealed class Slot
        {
            /// <summary>
            /// The step, the index of the group it belongs to within its phase, the group's opening
            /// time and the time it is due to begin.
            /// </summary>
            public InteractionStep Step;
            public int Group;
            public float StartedAt;
            public float RunsAt;
            /// <summary>
            /// Set when Run is called, so Stop is sent only to steps that really started.
            /// </summary>
            public bool Begun;
            /// <summary>
            /// Enumerators of the step's routine; the top is the innermost one now running.
            /// </summary>
            public readonly Stack<IEnumerator> Routine = new Stack<IEnumerator>();
        }

        private enum Phase
        {
            /// <summary>
            /// Idle between runs; Main runs m_Groups; Interrupted runs m_OnInterruptedGroups after
            /// a Stop.
            /// </summary>
            Idle,
            Main,
            Interrupted
        }
    }
}
