/*
 * Forces an Animator to play one clip, starting in Start. With a controller assigned, a runtime
 * override controller maps every clip of the base controller to the default clip, and layer 0 is
 * restarted at the chosen time. With no controller, a PlayableGraph plays the clip directly. That
 * graph is destroyed in OnDestroy or before a new one is built. The optional random start offsets
 * either path by a fraction of the clip.
 */
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;

/// <summary>
/// Sets a specified AnimationClip as the default animation state for a GameObject.
/// Place this component on any prefab that has an Animator component.
/// The default animation will play automatically when the game starts.
///
/// The clip is <b>overridden in every state</b> of the Animator's controller, not merely selected as
/// a default state, so it plays regardless of which state the controller starts in.
/// </summary>
public class DefaultAnimationStarter : MonoBehaviour
{
    [Tooltip("The animation clip that will be the default state playing on game start.")]
    [SerializeField] private AnimationClip defaultClip;

    [Tooltip("Randomize the starting time offset. Useful when placing multiple instances so they don't animate in sync.")]
    [SerializeField] private bool randomizeStartTime = false;

    /// <summary>
    /// Cached reference; the Animator property re-runs EnsureAnimator whenever it is null.
    /// </summary>
    private Animator animator;

    /// <summary>
    /// Valid only on the no-controller path; otherwise it stays a default handle, which IsValid
    /// reports as invalid.
    /// </summary>
    private PlayableGraph _playableGraph;
    /// <summary>
    /// A new instance is made on every ApplyClipOverride call and assigned as the animator's
    /// controller.
    /// </summary>
    private AnimatorOverrideController _runtimeOverrideController;

    public Animator Animator
    {
        get
        {
            if (animator == null)
                EnsureAnimator();
            return animator;
        }
        set => animator = value;
    }
    public AnimationClip DefaultClip { get => defaultClip; set => defaultClip = value; }
    public bool RandomizeStartTime { get => randomizeStartTime; set => randomizeStartTime = value; }

    /// <summary>
    /// Fills the animator reference when the component is added or reset in the editor.
    /// </summary>
    private void Reset()
    {
        EnsureAnimator();
    }

    private void Start()
    {
        PlayDefaultAnimation();
    }

    private void OnDestroy()
    {
        CleanupPlayableGraph();
    }

    // ------------------------------------------------------------------ Animation

    public void EnsureAnimator()
    {
        // Prefers an Animator on this object, then searches the children. It overwrites any
        // existing value, including one set through the Animator property, because
        // PlayDefaultAnimation always calls this method.
        animator = GetComponent<Animator>();
        if (animator == null)
            animator = GetComponentInChildren<Animator>();
    }

    /// <summary>
    /// Switches the animator to the default animation and starts playing it.
    /// For animators with a RuntimeAnimatorController, an Override Controller
    /// replaces every clip with the designated default animation clip.
    /// </summary>
    public void PlayDefaultAnimation()
    {
        // With no clip, nothing is changed, not even the animator lookup.
        if (defaultClip == null)
            return;

        EnsureAnimator();
        if (animator != null)
            PlayOnAnimator();
        else
            Debug.LogWarning("[DefaultAnimationStarter] No Animator component found on '" + gameObject.name + "'.", this);
    }

    private void PlayOnAnimator()
    {
        if (animator == null || defaultClip == null)
            return;

        // Random.value lies in 0..1 and is used as a normalized time; for example, 0.25 on a 2 s
        // clip starts at 0.5 s.
        float startNormalizedTime = randomizeStartTime ? Random.value : 0f;

        // With a controller, override all of its clips with the default clip.
        if (animator.runtimeAnimatorController != null)
        {
            ApplyClipOverride(startNormalizedTime);
            return;
        }

        // No controller — bypass the state machine and play the clip directly via the Playables API.
        PlayViaPlayables(startNormalizedTime);
    }

    /// <summary>
    /// Creates a runtime AnimatorOverrideController with every clip in the original controller
    /// replaced by the specified default clip, then plays it immediately.
    /// </summary>
    private void ApplyClipOverride(float startNormalizedTime)
    {
        var original = animator.runtimeAnimatorController;
        // If the controller is already an override controller, build on its base controller instead.
        if (original is AnimatorOverrideController incoming)
            original = incoming.runtimeAnimatorController;
        if (original == null)
            return;

        _runtimeOverrideController = new AnimatorOverrideController(original);

        // The list is pre-sized to overridesCount. GetOverrides fills it with one pair per clip of
        // the base controller, keyed by that clip.
        var overrides = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<AnimationClip, AnimationClip>>(
            _runtimeOverrideController.overridesCount);
        _runtimeOverrideController.GetOverrides(overrides);

        for (int i = 0; i < overrides.Count; i++)
        {
            // Keeps each original clip as the key and maps it to the default clip, so whichever
            // state runs plays it.
            overrides[i] = new System.Collections.Generic.KeyValuePair<AnimationClip, AnimationClip>(
                overrides[i].Key, defaultClip);
        }

        _runtimeOverrideController.ApplyOverrides(overrides);
        animator.runtimeAnimatorController = _runtimeOverrideController;

        // A controller without layers stays assigned, but no explicit Play is issued.
        if (animator.layerCount > 0)
            animator.Play(0, 0, startNormalizedTime);
    }

    /// <summary>
    /// Creates a temporary PlayableGraph that plays the clip directly through an
    /// AnimationClipPlayable, completely bypassing the State Machine node states.
    /// </summary>
    private void PlayViaPlayables(float startNormalizedTime)
    {
        // Destroys any earlier graph first, so repeated calls do not leave graphs running.
        CleanupPlayableGraph();

        _playableGraph = PlayableGraph.Create(gameObject.name + "_DefaultAnimation");
        // The output drives the animator directly, with no controller in between.
        var output = AnimationPlayableOutput.Create(_playableGraph, "Animation", animator);
        var clipPlayable = AnimationClipPlayable.Create(_playableGraph, defaultClip);
        output.SetSourcePlayable(clipPlayable);

        // SetTime takes seconds, so the normalized offset is scaled by the clip length; for
        // example, 0.5 on a 3 s clip seeks to 1.5 s.
        if (defaultClip.length > 0f && startNormalizedTime > 0f)
            clipPlayable.SetTime(startNormalizedTime * defaultClip.length);

        _playableGraph.Play();
    }

    private void CleanupPlayableGraph()
    {
        // PlayableGraph is a struct handle; IsValid skips graphs that were never created or were
        // already destroyed.
        if (_playableGraph.IsValid())
            _playableGraph.Destroy();
    }
}
