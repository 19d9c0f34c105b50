/*
 * Stores pairs of AudioSource and AudioMixerGroup plus an AnimationClip for the Inspector; this
 * class never reads them itself, and its Start is empty.
 */
using UnityEngine;
using UnityEngine.Audio;

public class AmbientAudioObject : MonoBehaviour
{
    [System.Serializable]
    public class AudioSourceInfo
    {
        public AudioSource ASource;
        public AudioMixerGroup MixerGroup;
    }

    public AudioSourceInfo[] AudioSourceInfoArray;
    [SerializeField] private AnimationClip animationClip;

    private void Start()
    {
    }
}
