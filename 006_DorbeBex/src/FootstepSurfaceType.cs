/*
 * FootstepAudio reads Volume and a container from the asset underfoot each time it plays, and
 * reads StrideMultiplier after each step.
 */
using UnityEngine;

// Footstep sounds for one surface type. The containers hold the AudioResources; Volume
// scales the FootstepAudio master volume
[CreateAssetMenu(fileName = "FootstepSurface", menuName = "Audio/Footstep Surface Type")]
public class FootstepSurfaceType : ScriptableObject
{
    /// <summary>
    /// Range limits Inspector input to 0..1.
    /// </summary>
    [Range(0f, 1f)]
    public float Volume = 1f;

    [SerializeField] public UnityEngine.Audio.AudioResource StepAudioRandomContainer;
    [SerializeField] public UnityEngine.Audio.AudioResource LandAudioRandomContainer;

    // Scales the stride length on this surface — smaller = shorter steps
    public float StrideMultiplier = 1f;
}
