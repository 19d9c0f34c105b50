/*
 * Plays the door sound when an animation event calls DoorOpenAudioEvent. It uses this GameObject's
 * AudioSource when none is assigned, and replays the source's current resource when no container
 * is set.
 */
using UnityEngine;

public class DoorAudio : MonoBehaviour
{
    public AudioSource DoorAudioSource;
    [SerializeField] public UnityEngine.Audio.AudioResource DoorOpenAudioARC;

    private void Awake()
    {
        if (DoorAudioSource == null)
        {
            DoorAudioSource = GetComponent<AudioSource>();
        }
    }

    public void DoorOpenAudioEvent()
    {
        if (DoorAudioSource != null)
        {
            if (DoorOpenAudioARC != null)
            {
                DoorAudioSource.resource = DoorOpenAudioARC;
            }

            DoorAudioSource.Play();
        }
    }
}
