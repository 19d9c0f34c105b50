/*
 * Runs a light-switch interaction: picks the on or off clip from the switch mesh's current tilt,
 * plays it through a PlayAnimationStep built from this step's settings, and partway through flips
 * the controller's lights and fires the matching event. The playback is stepped by hand inside
 * this coroutine so the light change is timed by interaction.Elapsed, apart from when the clip
 * ends. The step finishes only once the clip is done and the switch moment has passed, and it
 * always disposes and stops the playback.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.Events;
using Unity.BuildingBlocks.Gameplay;

[Serializable]
[InteractionStep("Light Switch")]
public sealed class LightSwitchStep : InteractionStep
{
    [Header("Light Switch")]
    [SerializeField, SceneObject, Tooltip("The animated toggle mesh. Its signed local X rotation is positive when off and negative when on.")]
    MeshFilter m_SwitchMesh;
    [SerializeField, SceneObject] DayCycleLightController m_LightController;
    [SerializeField] AnimationClip m_SwitchOn;
    [SerializeField] AnimationClip m_SwitchOff;
    [SerializeField, Min(0f)] float m_BlendIn;
    [SerializeField, Min(0f)] float m_BlendOut;
    [SerializeField, Min(0f), Tooltip("Seconds after the animation starts to change the lights and fire the matching event.")]
    float m_SwitchDelay = 1.6f;

    [Header("Animation")]
    [SerializeField, SceneObject] Animator[] m_Animators = Array.Empty<Animator>();
    [SerializeField, Min(0.01f)] float m_Speed = 1f;

    [Header("Camera")]
    [SerializeField, SceneObject] GameObject m_PointOfView;
    [SerializeField] AnchorAxis m_CameraForward = AnchorAxis.PositiveY;
    [SerializeField] AnchorAxis m_CameraUp = AnchorAxis.PositiveZ;
    [SerializeField, Min(0f)] float m_CameraBlendIn = 0.25f;
    [SerializeField, Min(0f)] float m_CameraBlendOut = 0.25f;
    [SerializeField] bool m_CopyFieldOfView = true;

    [Header("Switch Effects")]
    [SerializeField] UnityEvent m_OnSwitchOn = new UnityEvent();
    [SerializeField] UnityEvent m_OnSwitchOff = new UnityEvent();

    /// <summary>
    /// Holds the playback only while Run is active so Stop can forward to it; it is cleared in the
    /// finally block.
    /// </summary>
    PlayAnimationStep m_Playback;

    public DayCycleLightController LightController { get => m_LightController; set => m_LightController = value; }
    public AnimationClip SwitchOn { get => m_SwitchOn; set => m_SwitchOn = value; }
    public AnimationClip SwitchOff { get => m_SwitchOff; set => m_SwitchOff = value; }
    public UnityEvent OnSwitchOn => m_OnSwitchOn;
    public UnityEvent OnSwitchOff => m_OnSwitchOff;

    /// <summary>
    /// Reads the state from the first Light found under the controller's Lights entries, skipping
    /// null entries and entries without a Light (inactive children included); returns false if none
    /// is found, leaving active false.
    /// </summary>
    public bool TryGetLightState(out bool active)
    {
        active = false;

        if (m_LightController == null || m_LightController.Lights == null)
            return false;

        foreach (var lightObject in m_LightController.Lights)
        {
            if (lightObject == null)
                continue;

            var light = lightObject.GetComponentInChildren<Light>(true);

            if (light == null)
                continue;

            // activeSelf rather than activeInHierarchy, so the result follows the light object's
            // own toggle even when a parent is disabled.
            active = light.gameObject.activeSelf;
            return true;
        }

        return false;
    }

    public override IEnumerator Run(Interaction interaction)
    {
        if (m_SwitchMesh == null)
        {
            Debug.LogWarning("Light Switch: assign the Switch Mesh toggle MeshFilter.", interaction?.Interactable);
            yield break;
        }

        // DeltaAngle turns the 0–360 euler angle into a signed one, e.g. 350 becomes -10; zero or
        // positive means the switch is off, so the on clip plays next.
        var nextClip = Mathf.DeltaAngle(0f, m_SwitchMesh.transform.localEulerAngles.x) >= 0f ? m_SwitchOn : m_SwitchOff;

        if (nextClip == null)
        {
            Debug.LogWarning("Light Switch: assign both Switch On and Switch Off animation clips.", interaction?.Interactable);
            yield break;
        }

        m_Playback = new PlayAnimationStep
        {
            Clip = nextClip,
            Animators = m_Animators,
            Speed = m_Speed,
            BlendIn = m_BlendIn,
            BlendOut = m_BlendOut,
            PointOfView = m_PointOfView,
            CameraForward = m_CameraForward,
            CameraUp = m_CameraUp,
            CameraBlendIn = m_CameraBlendIn,
            CameraBlendOut = m_CameraBlendOut,
            CopyFieldOfView = m_CopyFieldOfView
        };

        var animation = m_Playback.Run(interaction);
        var startedAt = interaction.Elapsed;
        var switched = false;
        var playing = true;

        try
        {
            // Runs until the animation has ended and the switch has fired; with m_SwitchDelay
            // longer than the clip, it keeps yielding after playback stops.
            while (playing || !switched)
            {
                if (playing)
                    playing = animation.MoveNext();

                if (!switched && interaction.Elapsed - startedAt >= m_SwitchDelay)
                {
                    switched = true;

                    // If no light is found, the lights and events are left as they are while the
                    // animation still plays.
                    if (TryGetLightState(out var active))
                    {
                        var switchingOn = !active;
                        m_LightController.TurnOnOff(switchingOn);

                        if (switchingOn)
                            m_OnSwitchOn.Invoke();
                        else
                            m_OnSwitchOff.Invoke();
                    }
                }

                // Skips the last yield once both conditions are met, so the step ends in the same
                // frame.
                if (playing || !switched)
                    yield return null;
            }
        }
        finally
        {
            (animation as IDisposable)?.Dispose();
            m_Playback.Stop(interaction);
            m_Playback = null;
        }
    }

    public override void Stop(Interaction interaction) => m_Playback?.Stop(interaction);
}
