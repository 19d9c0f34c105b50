// Stand-in for UnityEngine.AudioSource (Unity engine audio): plays nothing; tracks time, isPlaying, delays and one-shots.
using System;
using System.Collections.Generic;
using UnityEngine.Audio;

namespace UnityEngine
{
    public partial class AudioSource : Behaviour
    {
        AudioResource m_Resource;
        float m_Volume = 1f;
        float m_Pitch = 1f;
        float m_SpatialBlend;
        float m_MinDistance = 1f;
        float m_MaxDistance = 500f;
        bool m_Loop;
        bool m_Mute;
        bool m_PlayOnAwake = true;
        bool m_IgnoreListenerPause;
        AudioRolloffMode m_RolloffMode = AudioRolloffMode.Logarithmic;
        AudioMixerGroup m_OutputAudioMixerGroup;

        // The main voice (Play / PlayDelayed). Playback is not copied by Instantiate.
        [NonSerialized] bool m_Playing;
        [NonSerialized] bool m_Delayed;
        [NonSerialized] float m_Delay;
        [NonSerialized] float m_Time;

        // Seconds left on each one-shot voice.
        [NonSerialized] List<float> m_OneShots;

        public AudioResource resource
        {
            get => m_Resource;
            set
            {
                // A different resource stops the main voice, as it does in the engine.
                if (!ReferenceEquals(m_Resource, value))
                {
                    m_Playing = false;
                    m_Delayed = false;
                    m_Time = 0f;
                }
                m_Resource = value;
            }
        }

        public AudioClip clip
        {
            get => m_Resource as AudioClip;
            set => resource = value;
        }

        public float volume
        {
            get => m_Volume;
            set => m_Volume = Clamp(value, 0f, 1f);
        }

        public float pitch
        {
            get => m_Pitch;
            set => m_Pitch = Clamp(value, -3f, 3f);
        }

        public bool loop
        {
            get => m_Loop;
            set => m_Loop = value;
        }

        public bool mute
        {
            get => m_Mute;
            set => m_Mute = value;
        }

        public bool playOnAwake
        {
            get => m_PlayOnAwake;
            set => m_PlayOnAwake = value;
        }

        public bool ignoreListenerPause
        {
            get => m_IgnoreListenerPause;
            set => m_IgnoreListenerPause = value;
        }

        public float spatialBlend
        {
            get => m_SpatialBlend;
            set => m_SpatialBlend = Clamp(value, 0f, 1f);
        }

        public float minDistance
        {
            get => m_MinDistance;
            set => m_MinDistance = value < 0f ? 0f : value;
        }

        public float maxDistance
        {
            get => m_MaxDistance;
            set => m_MaxDistance = value < 0f ? 0f : value;
        }

        public AudioRolloffMode rolloffMode
        {
            get => m_RolloffMode;
            set => m_RolloffMode = value;
        }

        public AudioMixerGroup outputAudioMixerGroup
        {
            get => m_OutputAudioMixerGroup;
            set => m_OutputAudioMixerGroup = value;
        }

        // Playback position of the main voice in seconds.
        public float time
        {
            get => m_Time;
            set
            {
                float length = ResourceLength;
                m_Time = length > 0f ? Clamp(value, 0f, length) : 0f;
            }
        }

        // Playback position of the main voice in samples of the clip.
        public int timeSamples
        {
            get
            {
                AudioClip c = clip;
                if (c == null || c.frequency <= 0)
                {
                    return 0;
                }
                int s = (int)(m_Time * c.frequency);
                return s >= c.samples ? c.samples - 1 : s;
            }
            set
            {
                AudioClip c = clip;
                time = c == null || c.frequency <= 0 ? 0f : (float)value / c.frequency;
            }
        }

        // True while the main voice plays or waits out its delay, or any one-shot still sounds.
        public bool isPlaying => m_Playing || m_Delayed || OneShots.Count > 0;

        public void Play()
        {
            if (!CanPlay())
            {
                return;
            }
            m_Delayed = false;
            if (m_Resource == null)
            {
                return;
            }
            if (m_Playing)
            {
                m_Time = 0f;
            }
            StartMain();
        }

        public void PlayDelayed(float delay)
        {
            if (!CanPlay())
            {
                return;
            }
            if (m_Resource == null)
            {
                return;
            }
            if (delay <= 0f)
            {
                m_Delayed = false;
                if (m_Playing)
                {
                    m_Time = 0f;
                }
                StartMain();
                return;
            }
            m_Playing = false;
            m_Time = 0f;
            m_Delayed = true;
            m_Delay = delay;
            PlayCount++;
        }

        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null)
            {
                Debug.LogWarning("PlayOneShot was called with a null AudioClip.");
                return;
            }
            if (!CanPlay())
            {
                return;
            }
            OneShots.Add(clip.length);
            OneShotCount++;
            LastOneShotClip = clip;
            LastOneShotVolume = volumeScale;
        }

        // Stops the main voice and every one-shot; the position returns to 0.
        public void Stop()
        {
            m_Playing = false;
            m_Delayed = false;
            m_Delay = 0f;
            m_Time = 0f;
            OneShots.Clear();
        }

        // ---- Internal view for scenes and tests ----

        // Calls of Play / PlayDelayed that started the main voice.
        internal int PlayCount { get; private set; }

        internal int OneShotCount { get; private set; }

        internal AudioClip LastOneShotClip { get; private set; }

        internal float LastOneShotVolume { get; private set; }

        internal bool IsMainVoicePlaying => m_Playing;

        internal bool IsWaitingForDelay => m_Delayed;

        internal int ActiveOneShots => OneShots.Count;

        // Moves playback on by seconds of real time (what each frame does).
        internal void Advance(float seconds)
        {
            if (AudioListener.pause && !m_IgnoreListenerPause)
            {
                return;
            }
            float rate = Math.Abs(m_Pitch);
            if (m_Delayed)
            {
                m_Delay -= seconds;
                if (m_Delay <= 0f)
                {
                    float carry = -m_Delay;
                    m_Delayed = false;
                    m_Delay = 0f;
                    m_Time = 0f;
                    m_Playing = true;
                    AdvanceMain(carry * rate);
                }
            }
            else if (m_Playing)
            {
                AdvanceMain(seconds * rate);
            }

            List<float> shots = OneShots;
            for (int i = shots.Count - 1; i >= 0; i--)
            {
                shots[i] -= seconds * rate;
                if (shots[i] <= 0f)
                {
                    shots.RemoveAt(i);
                }
            }
        }

        internal override void OnComponentEnabled()
        {
            base.OnComponentEnabled();
            if (m_PlayOnAwake && m_Resource != null)
            {
                Play();
            }
        }

        internal override void OnComponentDisabled()
        {
            base.OnComponentDisabled();
            Stop();
        }

        internal override void OnComponentUpdate()
        {
            base.OnComponentUpdate();
            Advance(Time.unscaledDeltaTime);
        }

        internal override void OnComponentDestroyed()
        {
            base.OnComponentDestroyed();
            Stop();
        }

        // ---- Helpers ----

        float ResourceLength => m_Resource == null ? 0f : m_Resource.PlayLength;

        List<float> OneShots
        {
            get
            {
                if (m_OneShots == null)
                {
                    m_OneShots = new List<float>();
                }
                return m_OneShots;
            }
        }

        bool CanPlay()
        {
            if (!isActiveAndEnabled)
            {
                Debug.LogWarning("Can not play a disabled audio source");
                return false;
            }
            return true;
        }

        void StartMain()
        {
            float length = ResourceLength;
            if (m_Time >= length)
            {
                m_Time = 0f;
            }
            m_Playing = true;
            PlayCount++;
        }

        void AdvanceMain(float step)
        {
            float length = ResourceLength;
            if (length <= 0f)
            {
                m_Playing = false;
                m_Time = 0f;
                return;
            }
            m_Time += step;
            if (m_Time < length)
            {
                return;
            }
            if (m_Loop)
            {
                m_Time %= length;
            }
            else
            {
                m_Playing = false;
                m_Time = 0f;
            }
        }

        static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
    }
}
