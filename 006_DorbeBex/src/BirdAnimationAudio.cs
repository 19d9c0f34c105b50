/*
 * Plays a wing flap at a random pitch when an animation event calls BirdFlapAudio, falling back to
 * this GameObject's AudioSource if none is assigned.
 */
using UnityEngine;

public class BirdAnimationAudio : MonoBehaviour
{
    public AudioSource BirdAudioSource;
    [SerializeField] public UnityEngine.Audio.AudioResource BirdWingFlapARC;
    [SerializeField] public Vector2 MinMaxPitch = new Vector2(0.9f, 1.1f);

    private void Awake()
    {
        if (BirdAudioSource == null)
        {
            BirdAudioSource = GetComponent<AudioSource>();
        }
    }

    public void BirdFlapAudio()
    {
        if (BirdAudioSource == null)
        {
            return;
        }

        // With no container assigned, the source replays its existing resource.
        if (BirdWingFlapARC != null)
        {
            BirdAudioSource.resource = BirdWingFlapARC;
        }

        // The float Range includes both ends, so the default gives a pitch from 0.9 to 1.1.
        BirdAudioSource.pitch = Random.Range(MinMaxPitch.x, MinMaxPitch.y);
        BirdAudioSource.Play();
    }
}
