/*
 * Runs a day/night switch as an interaction step, reversing direction each time a run completes.
 * Run picks the direction from isNight. Over the chosen duration it drives the sky's time of day
 * along an easing curve, scrubs the Orrery animator's transition clip in step with that curve, and
 * switches light elements at shuffled, evenly spaced moments built by BuildLightSchedule.
 * SetValue, GetLightElements, SetElementState and GetOrreryAnimator each search the scene through
 * a fixed order of fallbacks. Stop undoes a run in progress by restoring the pre-run time, lights
 * and idle pose, and m_IsRunning tells it whether a run is active.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Unity.BuildingBlocks.Gameplay;
using UnityEngine;
using StylizedSky;

/// <summary>
/// Stackable interaction step that animates the day cycle (time of day, lights and the Orrery model) over time.
/// Inherits from InteractionStep so it can be placed in any interaction's Steps list.
/// </summary>
[Serializable]
[InteractionStep("Animate Day Cycle")]
public class AnimateDayCycle : InteractionStep, ISerializationCallbackReceiver
{
    [Header("Day Cycle Control")]
    [SceneObject]
    public Transform DayCycleControl;
    [SceneObject]
    public Transform LightsControl;
    [SerializeField, SceneObject, Tooltip("Animator for the Orrery Model. If unassigned, automatically found from the Orrery interaction hierarchy.")]
    public Animator Orrery;

    const string k_TransitionDayToNightState = "Anim_Orrery_Transition_DayToNight";
    const string k_TransitionNightToDayState = "Anim_Orrery_Transition_NightToDay";
    const string k_IdleDayState = "Anim_Orrery_Idle";
    const string k_IdleNightState = "Anim_Orrery_Idle_Night";
    /// <summary>Length of each edge of the transition clip that is skipped (one frame at 60fps).</summary>
    const float k_TransitionEdgeSeconds = 1f / 60f;
    /// <summary>Duration of the cross-fades into and out of the transition clip.</summary>
    const float k_BlendSeconds = 0.5f;

    /// <summary>
    /// Current state that Run reads to choose the direction; it is inverted only when a run
    /// finishes or snaps, so Stop can rely on it still holding the pre-run state.
    /// </summary>
    bool isNight = false;

    [Header("Day to Night")]
    [SerializeField, Tooltip("Initial value (X) and end value (Y) of the time of day parameter when playing from Day to Night.")]
    Vector2 m_TimeOfDayDayToNight = new Vector2(12f, 24f);
    [SerializeField, Min(0f), Tooltip("Seconds to animate the parameter over time. 0 snaps immediately.")]
    float m_DurationDay = 35f;
    [SerializeField, Tooltip("Easing curve: input is normalized time (0 to 1), output is interpolated progress between Initial Value and End Value.")]
    AnimationCurve m_CurveDay = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);
    /// <summary>
    /// Counted from the start of Run's timed loop, so with the defaults (17 s delay, 1 s spread, 35
    /// s duration) lamps switch between 17 s and 18 s; triggers later than the duration are applied
    /// right after the loop.
    /// </summary>
    [SerializeField, Min(0f), Tooltip("Delay in seconds before turning lights on.")] float m_LightsOnDelay = 17f;
    [SerializeField, Min(0f), Tooltip("Period of time over which all light elements are turned on at different moments.")]
    float m_LightsOnDuration = 1f;

    [Header("Night to Day")]
    [SerializeField, Tooltip("Initial value (X) and end value (Y) of the time of day parameter when playing from Night to Day.")]
    Vector2 m_TimeOfDayNightToDay = new Vector2(0f, 12f);
    [SerializeField, Min(0f), Tooltip("Seconds to animate the parameter over time. 0 snaps immediately.")]
    float m_DurationNight = 35f;
    [SerializeField, Tooltip("Easing curve: input is normalized time (0 to 1), output is interpolated progress between Initial Value and End Value.")]
    AnimationCurve m_CurveNight = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);
    [SerializeField, Min(0f), Tooltip("Delay in seconds before turning lights off.")] float m_LightsOffDelay = 18f;
    [SerializeField, Min(0f), Tooltip("Period of time over which all light elements are turned off at different moments.")]
    float m_LightsOffDuration = 1f;

    /// <summary>
    /// Hidden scalar pairs that OnAfterDeserialize copies into the Vector2 ranges when both values
    /// are set; NaN marks a value as empty.
    /// </summary>
    [SerializeField, HideInInspector] float m_InitialValueDay = float.NaN;
    [SerializeField, HideInInspector] float m_EndValueDay = float.NaN;
    [SerializeField, HideInInspector] float m_InitialValueNight = float.NaN;
    [SerializeField, HideInInspector] float m_EndValueNight = float.NaN;

    public Animator OrreryAnimator { get => Orrery; set => Orrery = value; }

    /// <summary>
    /// True from the start of Run until it finishes; Stop restores state only while it is set.
    /// </summary>
    bool m_IsRunning;

    /// <summary>
    /// Time-of-day value that Stop restores: the day-to-night range's end when it is night, its
    /// start when it is day.
    /// </summary>
    float m_OriginalValue;

    public Vector2 TimeOfDayDay { get => m_TimeOfDayDayToNight; set => m_TimeOfDayDayToNight = value; }
    public Vector2 TimeOfDayNight { get => m_TimeOfDayNightToDay; set => m_TimeOfDayNightToDay = value; }
    /// <summary>
    /// The setters clamp to zero, matching the Min(0) attribute on the serialized fields; a
    /// duration of 0 sends Run down its instant path.
    /// </summary>
    public float DurationDay { get => m_DurationDay; set => m_DurationDay = Mathf.Max(0f, value); }
    public float DurationNight { get => m_DurationNight; set => m_DurationNight = Mathf.Max(0f, value); }
    public float LightsDelayDay { get => m_LightsOnDelay; set => m_LightsOnDelay = Mathf.Max(0f, value); }
    public float LightsDelayNight { get => m_LightsOffDelay; set => m_LightsOffDelay = Mathf.Max(0f, value); }
    public float LightsDurationDay { get => m_LightsOnDuration; set => m_LightsOnDuration = Mathf.Max(0f, value); }
    public float LightsDurationNight { get => m_LightsOffDuration; set => m_LightsOffDuration = Mathf.Max(0f, value); }

    /// <summary>
    /// Copies each hidden pair into its range once, then resets the pair to NaN so later loads
    /// leave edits to the range alone; a pair with either value NaN is ignored.
    /// </summary>
    void ISerializationCallbackReceiver.OnAfterDeserialize()
    {
        if (!float.IsNaN(m_InitialValueDay) && !float.IsNaN(m_EndValueDay))
        {
            m_TimeOfDayDayToNight = new Vector2(m_InitialValueDay, m_EndValueDay);
            m_InitialValueDay = float.NaN;
            m_EndValueDay = float.NaN;
        }
        if (!float.IsNaN(m_InitialValueNight) && !float.IsNaN(m_EndValueNight))
        {
            m_TimeOfDayNightToDay = new Vector2(m_InitialValueNight, m_EndValueNight);
            m_InitialValueNight = float.NaN;
            m_EndValueNight = float.NaN;
        }
    }

    void ISerializationCallbackReceiver.OnBeforeSerialize() { }

    /// <summary>
    /// One entry of the light schedule; applied keeps an element from being switched twice across
    /// the timed loop and the final sweep.
    /// </summary>
    struct ScheduledLight
    {
        public GameObject element;

        /// <summary>Absolute time in seconds when the element triggers.</summary>
        public float triggerTime;
        public bool applied;
    }

    public override IEnumerator Run(Interaction interaction)
    {
        var actor = interaction?.Player;

        // Saved before anything changes so Stop can put the time of day back.
        m_OriginalValue = isNight ? m_TimeOfDayDayToNight.y : m_TimeOfDayDayToNight.x;

        m_IsRunning = true;

        // isNight represents the current time state.
        // If currently night, we want to play Night -> Day transition.
        // If currently day, we want to play Day -> Night transition.
        float from = isNight ? m_TimeOfDayNightToDay.x : m_TimeOfDayDayToNight.x;
        float to = isNight ? m_TimeOfDayNightToDay.y : m_TimeOfDayDayToNight.y;
        float duration = isNight ? m_DurationNight : m_DurationDay;
        AnimationCurve curve = isNight ? m_CurveNight : m_CurveDay;
        float lightsDelay = isNight ? m_LightsOffDelay : m_LightsOnDelay;
        float lightsDuration = isNight ? m_LightsOffDuration : m_LightsOnDuration;
        // Day-to-night turns lights on; night-to-day turns them off.
        bool turnOnLights = !isNight;

        // The elements and their shuffled schedule are built once, before any animation, so the
        // set and order stay fixed for the whole run.
        List<GameObject> lights = GetLightElements(out DayCycleLightController lightsController);
        ScheduledLight[] lightSchedule = BuildLightSchedule(lights, lightsDelay, lightsDuration);

        Animator orreryAnim = GetOrreryAnimator(interaction);
        // The transition clip is chosen by the current state, and the idle to land in belongs to
        // the opposite state.
        string transitionState = isNight ? k_TransitionNightToDayState : k_TransitionDayToNightState;
        string endIdle = isNight ? k_IdleDayState : k_IdleNightState;

        // Instant path: no transition clip. Snap lights, snap the
        // Orrery to the destination idle, and finish.
        if (duration <= 0f)
        {
            // Jumps straight to the end value; the start value and the light schedule are not used
            // on this path.
            SetValue(to);

            ApplyAllLights(turnOnLights, lights, lightsController);

            if (orreryAnim != null)
            {
                orreryAnim.speed = 1f;
                // Playing at normalized time 0 and then calling Update(0) applies the idle pose
                // within this frame rather than on the animator's next update.
                orreryAnim.Play(endIdle, 0, 0f);
                orreryAnim.Update(0f);
            }

            // The state is flipped and the running flag cleared before ending, so a later Stop
            // does nothing.
            isNight = !isNight;
            m_IsRunning = false;
            yield break;
        }

        // Starts from the range's first value even if the previous run ended elsewhere; for
        // example, a night-to-day run starts at 0 after a day-to-night run ended at 24.
        SetValue(from);

        // --- Phase 1: remember the current idle, pause the animator and briefly
        // enter the transition state so its clip can be inspected ---
        int startStateHash = 0;
        float startStateTime = 0f;
        if (orreryAnim != null)
        {
            // Layer 0's state and normalized time are captured so the start pose can be restored
            // and then cross-faded from.
            var current = orreryAnim.GetCurrentAnimatorStateInfo(0);
            startStateHash = current.fullPathHash;
            startStateTime = current.normalizedTime;

            // Speed 0 stops the animator from advancing on its own; from here every pose change
            // comes from explicit Play and Update calls.
            orreryAnim.speed = 0f;
            // Entering and evaluating the transition state makes GetCurrentAnimatorClipInfo below
            // report the transition's clip, whose length is needed.
            orreryAnim.Play(transitionState, 0, 0f);
            orreryAnim.Update(0f);
        }

        // The transition clip's "stable" range excludes the first and last
        // k_TransitionEdgeSeconds of the clip. Afterwards the animator is
        // returned to the idle it was showing.
        float minProgress = 0f;
        float maxProgress = 1f;
        float transitionLength = 0f;
        if (orreryAnim != null)
        {
            var clipInfo = orreryAnim.GetCurrentAnimatorClipInfo(0);
            // With no usable clip, the range stays 0..1 and transitionLength stays 0, so the
            // cross-fade offset below is 0.
            if (clipInfo.Length > 0 && clipInfo[0].clip != null && clipInfo[0].clip.length > 0f)
            {
                transitionLength = clipInfo[0].clip.length;
                // Example: a 2 s clip gives minProgress = (1/60)/2 ≈ 0.0083 and maxProgress ≈
                // 0.9917.
                minProgress = k_TransitionEdgeSeconds / transitionLength;
                maxProgress = 1f - minProgress;
            }
            // Returns to the captured pose so nothing visibly jumps before the loop starts.
            orreryAnim.Play(startStateHash, 0, startStateTime);
            orreryAnim.Update(0f);
        }

        // --- Phase 2: drive the day-cycle time, the Orrery animator and the
        // scheduled lights in parallel ---
        float elapsed = 0f;
        while (elapsed < duration)
        {
            // Uses the interaction's own delta time when it is positive, otherwise the frame's
            // Time.deltaTime.
            float dt = (interaction != null && interaction.DeltaTime > 0f) ? interaction.DeltaTime : Time.deltaTime;
            elapsed += dt;
            // t is clamped, so the frame that overshoots the duration still evaluates the curve at
            // exactly 1.
            float t = Mathf.Clamp01(elapsed / duration);
            // A null curve falls back to linear progress.
            float curveT = curve != null ? curve.Evaluate(t) : t;
            // LerpUnclamped lets curve outputs outside 0..1 overshoot the range; for example, an
            // output of 1.1 on 12→24 gives 25.2.
            float value = Mathf.LerpUnclamped(from, to, curveT);
            SetValue(value);

            if (orreryAnim != null)
            {
                // Lock the transition anim's normalized progress directly to
                // the day-cycle curve.
                float blendProgress = Mathf.Lerp(minProgress, maxProgress, curveT);

                // For the first k_BlendSeconds (0.5 s) the idle is blended out rather than cut.
                if (elapsed < k_BlendSeconds)
                {
                    // While we're still near the original idle, cross-fade
                    // the idle into the transition pose.
                    float blendT = Mathf.SmoothStep(0f, 1f, elapsed / k_BlendSeconds);
                    // Each frame first resets to the start idle and then starts a fresh
                    // cross-fade, so the blend weight is set explicitly each frame instead of
                    // being advanced by the paused animator.
                    orreryAnim.Play(startStateHash, 0, startStateTime);
                    orreryAnim.Update(0f);
                    // The fixed-time offset blendProgress * transitionLength places the transition
                    // clip in seconds, and blendT is how far through the 0.5 s cross-fade the
                    // blend sits.
                    orreryAnim.CrossFadeInFixedTime(transitionState, k_BlendSeconds, 0, blendProgress * transitionLength, blendT);
                }
                else
                {
                    // Direct clip-based control: seek the transition state
                    // to the current normalized time.
                    orreryAnim.Play(transitionState, 0, blendProgress);
                }
                // Evaluates the pose set above immediately, because the animator's speed is 0.
                orreryAnim.Update(0f);
            }

            for (int i = 0; i < lightSchedule.Length; i++)
            {
                // Each element switches on the first frame whose elapsed time reaches its trigger
                // time; several elements can switch in the same frame.
                if (lightSchedule[i].applied || elapsed < lightSchedule[i].triggerTime)
                    continue;
                lightSchedule[i].applied = true;
                SetElementState(lightSchedule[i].element, turnOnLights, lightsController);
            }

            // Waits one frame; the loop ends on the first frame whose elapsed time reaches the
            // duration.
            yield return null;
        }

        // Land at the curve's end value and switch any lights not yet applied.
        float finalCurveT = curve != null ? curve.Evaluate(1f) : 1f;
        SetValue(Mathf.LerpUnclamped(from, to, finalCurveT));

        // Triggers scheduled after the duration (for example, a 17 s delay with a 10 s duration)
        // all switch here at once.
        for (int i = 0; i < lightSchedule.Length; i++)
        {
            if (lightSchedule[i].applied)
                continue;
            lightSchedule[i].applied = true;
            SetElementState(lightSchedule[i].element, turnOnLights, lightsController);
        }

        if (lightsController != null)
        {
            // Sets the controller's day flag to match the lights just switched: lights on means
            // not day.
            lightsController._isDayTime = !turnOnLights;
        }

        // --- Phase 3: finish + blend back into the destination idle ---
        // Hold the end of the transition clip, cross-fade into the idle, and
        // restore normal playback speed at the very end.
        if (orreryAnim != null)
        {
            // Phase 3 runs on its own 0.5 s timer, separate from the main duration.
            float blendElapsed = 0f;
            while (blendElapsed < k_BlendSeconds)
            {
                float blendT = Mathf.SmoothStep(0f, 1f, blendElapsed / k_BlendSeconds);
                // Each frame, the transition is held at maxProgress (its last stable pose) before
                // the cross-fade toward the idle is reapplied at weight blendT.
                orreryAnim.Play(transitionState, 0, maxProgress);
                orreryAnim.Update(0f);
                orreryAnim.CrossFadeInFixedTime(endIdle, k_BlendSeconds, 0, blendElapsed, blendT);
                orreryAnim.Update(0f);
                yield return null;
                // The timer advances after the yield, so the first frame blends at weight 0.
                blendElapsed += (interaction != null && interaction.DeltaTime > 0f) ? interaction.DeltaTime : Time.deltaTime;
            }
            // Completes the fade at full weight, since the loop's last blendT stays below 1.
            orreryAnim.CrossFadeInFixedTime(endIdle, k_BlendSeconds, 0, blendElapsed, 1f);
            orreryAnim.Update(0f);
            // Speed returns to 1 only now, so the idle plays normally from here on.
            orreryAnim.speed = 1f;
        }

        isNight = !isNight;
        m_IsRunning = false;
    }

    public override void Stop(Interaction interaction)
    {
        // Acts only mid-run; once a run completes, isNight already holds the new state and nothing
        // is undone.
        if (m_IsRunning)
        {
            SetValue(m_OriginalValue);

            List<GameObject> lights = GetLightElements(out DayCycleLightController lightsController);
            // isNight still holds the pre-run state here, so night turns lights on and day turns
            // them off.
            ApplyAllLights(isNight, lights, lightsController);

            Animator orreryAnim = GetOrreryAnimator(interaction);
            if (orreryAnim != null)
            {
                // Restores the normal speed that Run set to 0 and snaps to the pre-run state's
                // idle.
                orreryAnim.speed = 1f;
                orreryAnim.Play(isNight ? k_IdleNightState : k_IdleDayState, 0, 0f);
                orreryAnim.Update(0f);
            }

            m_IsRunning = false;
        }
    }

    /// <summary>
    /// Builds a schedule for N elements, in shuffled order, over [startDelay, startDelay + period].
    /// The i-th scheduled element triggers at startDelay + (period * i) / (N - 1).
    /// </summary>
    ScheduledLight[] BuildLightSchedule(List<GameObject> elements, float startDelay, float period)
    {
        // Null or empty input yields an empty schedule, so the run switches no lights.
        if (elements == null || elements.Count == 0)
            return Array.Empty<ScheduledLight>();

        int count = elements.Count;
        var schedule = new ScheduledLight[count];
        // Shuffles a copy so the caller's list order is left untouched; the Fisher–Yates loop
        // gives every order an equal chance.
        var shuffled = new List<GameObject>(elements);
        var random = new System.Random();
        for (int i = shuffled.Count - 1; i > 0; i--)
        {
            int j = random.Next(i + 1);
            GameObject tmp = shuffled[i];
            shuffled[i] = shuffled[j];
            shuffled[j] = tmp;
        }

        // A negative period is treated as 0, so every element triggers at startDelay.
        float clampedPeriod = Mathf.Max(0f, period);
        for (int i = 0; i < count; i++)
        {
            // Example: 5 elements with delay 17 and period 1 trigger at 17, 17.25, 17.5, 17.75 and
            // 18; a single element triggers at 17.
            float normalizedIndex = count > 1 ? (float)i / (count - 1) : 0f;
            schedule[i] = new ScheduledLight
            {
                element = shuffled[i],
                triggerTime = startDelay + normalizedIndex * clampedPeriod,
                applied = false
            };
        }
        return schedule;
    }

    /// <summary>
    /// Writes the time of day to the first handler found on DayCycleControl, its children or its
    /// parents: a SkyLightController, then a TimeOfDay component, then a message to a method named
    /// set_TimeOfDay (the name C# gives a TimeOfDay property's setter). Does nothing when
    /// DayCycleControl is unassigned.
    /// </summary>
    void SetValue(float value)
    {
        if (DayCycleControl == null) return;

        var skyController = FindNearComponent<SkyLightController>(DayCycleControl);
        if (skyController != null)
        {
            skyController.TimeOfDay = value;
            return;
        }

        var timeOfDay = FindNearComponent<TimeOfDay>(DayCycleControl);
        if (timeOfDay != null)
        {
            timeOfDay.TimeOfDay24Hr = value;
            return;
        }

        DayCycleControl.SendMessage("set_TimeOfDay", value, SendMessageOptions.DontRequireReceiver);
    }

    /// <summary>
    /// Returns the first T found on root, then its children, then its parents, or null.
    /// </summary>
    static T FindNearComponent<T>(Transform root) where T : Component
    {
        T found = root.GetComponent<T>();
        if (found == null) found = root.GetComponentInChildren<T>();
        if (found == null) found = root.GetComponentInParent<T>();
        return found;
    }

    /// <summary>
    /// Returns the distinct GameObjects to switch, and reports through controller the
    /// DayCycleLightController found on, under or above LightsControl, or null. With a controller,
    /// each listed light expands into its DayCycleMaterialSwap and Light objects, and an entry with
    /// neither stands for itself. Without a controller, the whole LightsControl subtree is scanned
    /// the same way.
    /// </summary>
    List<GameObject> GetLightElements(out DayCycleLightController controller)
    {
        controller = null;
        // No LightsControl means no elements and no controller.
        if (LightsControl == null) return new List<GameObject>();

        controller = FindNearComponent<DayCycleLightController>(LightsControl);

        var elementsList = new List<GameObject>();
        if (controller != null)
        {
            var lightsList = controller.Lights;
            if (lightsList != null)
            {
                foreach (var light in lightsList)
                {
                    if (light == null) continue;

                    // Passing true includes inactive children, so lights already switched off are
                    // still found.
                    var swaps = light.GetComponentsInChildren<DayCycleMaterialSwap>(true);
                    var directLights = light.GetComponentsInChildren<Light>(true);

                    if (swaps.Length == 0 && directLights.Length == 0)
                    {
                        if (!elementsList.Contains(light)) elementsList.Add(light);
                    }
                    else
                    {
                        var renderers = new List<GameObject>();
                        foreach (var swap in swaps)
                        {
                            if (swap != null && !renderers.Contains(swap.gameObject)) renderers.Add(swap.gameObject);
                        }
                        foreach (var l in directLights)
                        {
                            if (l == null) continue;
                            // A Light is replaced by the nearest DayCycleMaterialSwap on its own
                            // object or its ancestors, so a lamp with both components becomes a
                            // single element.
                            var swap = l.GetComponentInParent<DayCycleMaterialSwap>();
                            var go = swap != null ? swap.gameObject : l.gameObject;
                            if (!renderers.Contains(go)) renderers.Add(go);
                        }
                        foreach (var r in renderers)
                        {
                            if (!elementsList.Contains(r)) elementsList.Add(r);
                        }
                    }
                }
            }
        }
        else
        {
            var swaps = LightsControl.GetComponentsInChildren<DayCycleMaterialSwap>(true);
            var directLights = LightsControl.GetComponentsInChildren<Light>(true);
            foreach (var swap in swaps)
            {
                if (swap != null && !elementsList.Contains(swap.gameObject)) elementsList.Add(swap.gameObject);
            }
            foreach (var l in directLights)
            {
                if (l == null) continue;
                var swap = l.GetComponentInParent<DayCycleMaterialSwap>();
                var go = swap != null ? swap.gameObject : l.gameObject;
                if (!elementsList.Contains(go)) elementsList.Add(go);
            }
            // Falls back to LightsControl itself, so SetElementState still has one target to act
            // on or to message.
            if (elementsList.Count == 0) elementsList.Add(LightsControl.gameObject);
        }

        return elementsList;
    }

    /// <summary>
    /// Switches one element. With a controller, the work is handed entirely to it. Otherwise each
    /// Light's GameObject is activated or deactivated, each swap's renderer gets its night material
    /// when turning on and its day material when turning off, and ApplyDayCycle is sent when the
    /// element has neither.
    /// </summary>
    void SetElementState(GameObject element, bool turnOn, DayCycleLightController controller)
    {
        if (element == null) return;

        if (controller != null)
        {
            controller.SetElement(element, turnOn);
            return;
        }

        // Passing true includes inactive children, so a deactivated light can be turned back on.
        Light[] lights = element.GetComponentsInChildren<Light>(true);
        DayCycleMaterialSwap[] swaps = element.GetComponentsInChildren<DayCycleMaterialSwap>(true);

        foreach (var light in lights)
        {
            light.gameObject.SetActive(turnOn);
        }
        foreach (var swap in swaps)
        {
            if (swap == null) continue;
            var rend = swap.TargetRenderer;
            var mat = turnOn ? swap.NightMaterial : swap.DayMaterial;
            if (rend != null && mat != null)
            {
                // sharedMaterial assigns the asset directly without creating a per-renderer
                // material instance.
                rend.sharedMaterial = mat;
            }
        }

        if (lights.Length == 0 && swaps.Length == 0)
        {
            element.SendMessage("ApplyDayCycle", SendMessageOptions.DontRequireReceiver);
        }
    }

    /// <summary>
    /// Switches every element at once, for the instant path and Stop. It then records the state on
    /// the controller, or, when there is neither a controller nor any element, sends ApplyDayCycle
    /// to LightsControl.
    /// </summary>
    void ApplyAllLights(bool turnOn, List<GameObject> elements, DayCycleLightController controller)
    {
        if (elements != null)
        {
            foreach (var element in elements)
            {
                SetElementState(element, turnOn, controller);
            }
        }

        if (controller != null)
        {
            controller._isDayTime = !turnOn;
            return;
        }

        // Fallback when no light elements were found:
        // Send the message just to the assigned LightsControl object as a last resort.
        if (LightsControl != null)
        {
            if (elements == null || elements.Count == 0)
            {
                LightsControl.SendMessage("ApplyDayCycle", SendMessageOptions.DontRequireReceiver);
            }
        }
    }

    void ApplyLights(KinematicMover actor)
    {
        List<GameObject> lights = GetLightElements(out DayCycleLightController controller);
        ApplyAllLights(!isNight, lights, controller);
    }

    /// <summary>
    /// Resolves the Orrery Animator. Prefers the explicit Orrery field when assigned;
    /// otherwise walks up from the interaction's interactable transform (and then from
    /// LightsControl / DayCycleControl as fallback) looking for a transform named
    /// "Model" with an Animator, and finally looks up the known scene path.
    /// </summary>
    Animator GetOrreryAnimator(Interaction interaction)
    {
        // Every path enables the animator it finds before returning it.
        if (Orrery != null)
        {
            if (!Orrery.enabled)
                Orrery.enabled = true;
            return Orrery;
        }

        if (interaction != null && interaction.Interactable != null)
        {
            // Checks each ancestor's direct child named Model, starting at the interactable
            // itself.
            for (Transform t = interaction.Interactable.transform; t != null; t = t.parent)
            {
                var model = t.Find("Model");
                if (model != null && model.TryGetComponent<Animator>(out var animator))
                {
                    if (!animator.enabled)
                        animator.enabled = true;
                    return animator;
                }
            }
        }

        // Then repeats the same upward walk from LightsControl and then DayCycleControl; an
        // unassigned root is skipped by the loop's null condition.
        Transform[] roots = { LightsControl, DayCycleControl };
        for (int r = 0; r < roots.Length; r++)
        {
            for (Transform t = roots[r]; t != null; t = t.parent)
            {
                var model = t.Find("Model");
                if (model != null && model.TryGetComponent<Animator>(out var animator))
                {
                    if (!animator.enabled)
                        animator.enabled = true;
                    return animator;
                }
            }
        }

        // Fallback: scene lookup by the known Orrery hierarchy path.
        GameObject orrery = GameObject.Find("Gameplay/Interactions/Orrery/Model");
        if (orrery != null && orrery.TryGetComponent<Animator>(out var fallbackAnimator))
        {
            if (!fallbackAnimator.enabled)
                fallbackAnimator.enabled = true;
            return fallbackAnimator;
        }

        // A null result makes Run and Stop skip every Orrery step.
        return null;
    }
}
