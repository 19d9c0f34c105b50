/*
 * Runs one ordered list of events at a time as a coroutine, driven by the context-menu entries,
 * the public Play methods or the polled hotkey. On entry each event sets the swarm's steer
 * multiplier, applies its state change and moves the target to a random point in its area. It then
 * waits out its duration, retargeting at random intervals. Starting any list first stops the
 * running one, so `_running` always refers to at most one live coroutine.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Plays timed, ordered sequences of events against a <see cref="BoidsSwarm"/>: each
/// event can change the swarm's state, scale its steer strength, and aim its target at
/// a random point inside a user-defined area for a fixed duration.
/// </summary>
public class BoidsSwarmSequencer : MonoBehaviour
{
    [System.Serializable]
    public class SequenceEvent
    {
        [Tooltip("Label shown in the inspector and on the scene handles.")]
        public string name = "Event";

        [Tooltip("How long (seconds) to remain in this event before advancing to the next.")]
        [Min(0f)]
        public float eventDuration = 3f;

        [Tooltip("State change applied to the swarm when this event begins.")]
        public StateChange stateChange = StateChange.None;

        [Tooltip("Multiplier applied to the swarm's Max Steer when this event begins (1 = unchanged).  Stays in effect until the next event sets its own.")]
        [Min(0f)]
        public float maxSteerMultiplier = 1f;

        [Tooltip("World-space, axis-aligned volume in which the swarm's target is randomly placed on entry and on each retarget.")]
        public Bounds randomTargetArea = new Bounds(Vector3.zero, Vector3.one * 5f);

        [Tooltip("Minimum seconds between retargets.")]
        [Min(0f)]
        public float targetUpdateIntervalMin = 1f;

        [Tooltip("Maximum seconds between retargets.  0 = retargeting off.")]
        [Min(0f)]
        public float targetUpdateIntervalMax = 1f;

        /// <summary>
        /// A zero maximum turns retargeting off no matter what the minimum holds.
        /// </summary>
        public bool Retargets => targetUpdateIntervalMax > 0f;

        /// <summary>Next retarget delay, drawn uniformly from [min, max].</summary>
        public float NextUpdateInterval()
        {
            if (!Retargets) return 0f;
            // With min 1 and max 3, the delay before the next retarget falls anywhere from 1 to 3
            // seconds.
            return Random.Range(targetUpdateIntervalMin, targetUpdateIntervalMax);
        }
    }

    public enum StateChange { None, Wake, Rest }

    [Tooltip("The swarm this sequencer drives.  Its Target is the Transform moved into each event's Random Target Area.")]
    public BoidsSwarm swarm;

    [Tooltip("Events to run through after waking the swarm.  The last event runs until the sequence is stopped or replaced.")]
    public List<SequenceEvent> wakeSequence = new List<SequenceEvent>();

    [Tooltip("Events to run through when resting the swarm.  The last event applies only its entry changes, then the sequence ends.")]
    public List<SequenceEvent> restSequence = new List<SequenceEvent>();

    [Tooltip("Pressing the toggle hotkey plays the rest sequence while the swarm is following, otherwise the wake sequence.")]
    public bool enableToggleHotkey = true;

    [Tooltip("Key that toggles wake/rest.")]
    public Key toggleKey = Key.B;

    [Tooltip("Require Shift to be held alongside the toggle key.")]
    public bool requireShift = true;

    /// <summary>
    /// Handle of the active RunSequence coroutine, or null when none is running; RunSequence and
    /// StopSequence each clear it.
    /// </summary>
    Coroutine _running;

    /// <summary>Set by RunSequence when it reaches its end.</summary>
    bool _sequenceDone;

    public bool IsPlaying => _running != null;

    void Update()
    {
        PollToggleHotkey();
    }

    /// <summary>Plays the rest sequence while the swarm is following, otherwise the wake sequence.</summary>
    [ContextMenu("Toggle Sequence")]
    public void ToggleSequence()
    {
        // With no swarm assigned, the wake list is always chosen.
        if (swarm != null && swarm.State == BoidsSwarm.SwarmState.Following)
            PlayRestSequence();
        else
            PlayWakeSequence();
    }

    [ContextMenu("Play Wake Sequence")]
    public void PlayWakeSequence()
    {
        PlaySequence(wakeSequence, LastEventMode.RunIndefinitely);
    }

    [ContextMenu("Play Rest Sequence")]
    public void PlayRestSequence()
    {
        PlaySequence(restSequence, LastEventMode.EntryOnly);
    }

    [ContextMenu("Stop Sequence")]
    public void StopSequence()
    {
        if (_running != null)
        {
            StopCoroutine(_running);
            _running = null;
        }
    }

    /// <summary>Plays an arbitrary sequence from its first event; every event, the last included, runs for its full duration.</summary>
    public void PlaySequence(List<SequenceEvent> sequence)
    {
        PlaySequence(sequence, LastEventMode.Normal);
    }

    void PlaySequence(List<SequenceEvent> sequence, LastEventMode lastMode)
    {
        // An empty or missing list leaves any running sequence untouched.
        if (sequence == null || sequence.Count == 0) return;
        // A coroutine cannot be started on an inactive or disabled component, so the request is
        // dropped.
        if (!isActiveAndEnabled) return;

        // Stopping first keeps two sequences from writing to the swarm's target at the same time.
        StopSequence();
        _sequenceDone = false;
        Coroutine handle = StartCoroutine(RunSequence(sequence, lastMode));
        if (!_sequenceDone) _running = handle;
    }

    /// <summary>
    /// How RunSequence treats the final event.  Normal plays it for its full duration
    /// with retargeting; RunIndefinitely holds on it until the sequence is stopped;
    /// EntryOnly applies its entry changes and ends the sequence immediately.
    /// </summary>
    enum LastEventMode { Normal, RunIndefinitely, EntryOnly }

    IEnumerator RunSequence(List<SequenceEvent> sequence, LastEventMode lastMode)
    {
        for (int i = 0; i < sequence.Count; i++)
        {
            SequenceEvent evt = sequence[i];
            if (evt == null) continue;

            bool isLast = i == sequence.Count - 1;

            // The multiplier replaces the previous value rather than compounding it, so 2 followed
            // by 0.5 leaves 0.5, not 1.
            if (swarm != null)
                swarm.MaxSteerMultiplier = evt.maxSteerMultiplier;

            ApplyStateChange(evt.stateChange);
            MoveTargetTo(RandomPointIn(evt.randomTargetArea));

            // The target has already been placed, so a final rest event still leaves the swarm
            // aimed somewhere.
            if (isLast && lastMode == LastEventMode.EntryOnly) break;

            bool indefinite = isLast && lastMode == LastEventMode.RunIndefinitely;
            float elapsed = 0f;
            float sinceUpdate = 0f;
            float nextInterval = evt.NextUpdateInterval();

            // A zero duration skips the loop, and the next event's entry changes apply in the same
            // frame.
            while (indefinite || elapsed < evt.eventDuration)
            {
                // Scaled frame time is used, so a time scale of zero freezes both the event timer
                // and retargeting.
                float dt = Time.deltaTime;
                elapsed += dt;

                if (nextInterval > 0f)
                {
                    sinceUpdate += dt;
                    if (sinceUpdate >= nextInterval)
                    {
                        // Carrying the overshoot keeps the average spacing honest: with an
                        // interval of 1.0 and 1.03 accumulated, 0.03 counts toward the next delay.
                        // At most one retarget happens per frame.
                        sinceUpdate -= nextInterval;
                        MoveTargetTo(RandomPointIn(evt.randomTargetArea));
                        nextInterval = evt.NextUpdateInterval();
                    }
                }

                // Resumes next frame.
                yield return null;
            }
        }

        // Reached only when the list runs out or the last event ends early; an indefinite last
        // event never gets here.
        _sequenceDone = true;
        _running = null;
    }

    void ApplyStateChange(StateChange change)
    {
        if (swarm == null) return;

        switch (change)
        {
            case StateChange.Wake:
                swarm.WakeSwarm();
                break;
            case StateChange.Rest:
                swarm.RestSwarm();
                break;
        }
    }

    void MoveTargetTo(Vector3 worldPos)
    {
        // Without a swarm or a target Transform, the random point is dropped.
        if (swarm == null || swarm.target == null) return;
        swarm.target.position = worldPos;
    }

    void PollToggleHotkey()
    {
        if (!enableToggleHotkey) return;

        Keyboard kb = Keyboard.current;
        if (kb == null) return;
        if (!kb[toggleKey].wasPressedThisFrame) return;
        // Either Shift key satisfies the modifier; the toggle key must go down this frame, so
        // holding it fires once.
        if (requireShift && !kb.leftShiftKey.isPressed && !kb.rightShiftKey.isPressed) return;

        ToggleSequence();
    }

    static Vector3 RandomPointIn(Bounds b)
    {
        // Extents are half the size: a 5-unit box centred at the origin gives each axis a value in
        // -2.5 to 2.5.
        Vector3 e = b.extents;
        return b.center + new Vector3(
            Random.Range(-e.x, e.x),
            Random.Range(-e.y, e.y),
            Random.Range(-e.z, e.z));
    }
}
