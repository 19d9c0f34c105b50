/*
 * Plays its AudioContent in randomized bursts. Each burst draws a sample count, a pitch and a
 * spacing, plays that many times, and then waits a random delay before drawing the next burst.
 * Update counts down between samples while the count is above zero, and counts down to a reset
 * once it reaches zero. Every new burst fires the callback stored through SetCompetedCallback,
 * which a position updater uses to move the emitter.
 */
using System;
using UnityEngine;
using UnityEngine.Audio;

public class AudioEmitter : MonoBehaviour
{
    [SerializeField] public AudioSource EmitterAudioSource;
    [SerializeField] public AudioMixerGroup AudioMixerGroup;
    [SerializeField] public AudioResource AudioContent;
    [SerializeField] public bool LoopAudioClip;

    [Tooltip("Max number of samples to play before doing a full reset (eg. 4 dog barks)")]
    [SerializeField] public Vector2 TriggerSampleCountMinMax;
    [Tooltip("Delay after TriggerSampleCount before performing full reset (eg. Delay before next dog position)")]
    [SerializeField] public Vector2 MinMaxDelayBetweenEmitterReset;
    [Tooltip("Delay between each audioClip trigger (eg. dog bark variant)")]
    [SerializeField] public Vector2 MinMaxDelayBetweenSampleTrigger;

    [SerializeField] public Vector2 MinMaxPitch;
    [Tooltip("Master volume")]
    [SerializeField] public float Volume;
    [Tooltip("Volume scale (eg. Set by Spline volume curve)")]
    public float VolumeScale;

    private Action m_CompleteCallback;
    private uint m_TriggerCount;
    private float m_ResetTimer;
    private float m_SampleTimer;
    private float m_SampleInterval;
    private float m_Pitch;

    private void Awake()
    {
        VolumeScale = 1f;
    }

    private void Start() => InitAudioParameters();
    
    private void Update()
    {
        // Volume is reapplied every frame, so a VolumeScale written by other code takes effect at
        // once.
        EmitterAudioSource.volume = Volume * VolumeScale;
        if (m_TriggerCount == 0)
        {
            m_ResetTimer -= Time.deltaTime;

            // m_ResetTimer starts at zero, so the first reset follows the first burst right away;
            // the delay added here is waited out after the next burst.
            if (m_ResetTimer <= 0)
            {
                m_ResetTimer += UnityEngine.Random.Range(MinMaxDelayBetweenEmitterReset.x, MinMaxDelayBetweenEmitterReset.y);
                InitAudioParameters();
            }
        }
        else
        {
            m_SampleTimer -= Time.deltaTime;

            if (m_SampleTimer <= 0)
            {
                // InitAudioParameters zeroes m_SampleTimer, so a burst's first sample plays on the
                // next frame; for example, 3 samples at 1.5 s spacing play at about 0, 1.5 and 3
                // s.
                m_SampleTimer = m_SampleInterval;
                m_TriggerCount--;

                if (AudioContent != null && EmitterAudioSource != null)
                {
                    EmitterAudioSource.outputAudioMixerGroup = AudioMixerGroup;
                    EmitterAudioSource.resource = AudioContent;
                    EmitterAudioSource.pitch = m_Pitch;
                    // Looping is enabled only for a plain AudioClip; any other AudioResource type
                    // plays once per trigger.
                    EmitterAudioSource.loop = AudioContent is AudioClip && LoopAudioClip;
                    EmitterAudioSource.Play();
                }
            }
        }
    }

    public void SetCompetedCallback(Action callback) => m_CompleteCallback = callback;
    
    private void InitAudioParameters()
    {
        // The integer overload of Random.Range excludes its max, so (2, 5) yields 2, 3 or 4
        // samples, and equal values give exactly that count.
        m_TriggerCount = (uint)UnityEngine.Random.Range((int)TriggerSampleCountMinMax.x, (int)TriggerSampleCountMinMax.y);
        m_Pitch = UnityEngine.Random.Range(MinMaxPitch.x, MinMaxPitch.y);
        m_SampleInterval = UnityEngine.Random.Range(MinMaxDelayBetweenSampleTrigger.x, MinMaxDelayBetweenSampleTrigger.y);
        m_SampleTimer = 0;

        m_CompleteCallback?.Invoke();
    }
}
