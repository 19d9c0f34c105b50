// Stand-in for UnityEngine.AudioClip (Unity engine audio): real sample data (Create, SetData) and its length.
using System;
using UnityEngine.Audio;

namespace UnityEngine
{
    public sealed partial class AudioClip : AudioResource
    {
        float[] m_Data = Array.Empty<float>();
        int m_Samples;
        int m_Channels;
        int m_Frequency;
        bool m_Stream;

        internal AudioClip()
        {
        }

        // Seconds: samples per channel divided by the sample rate.
        public float length => m_Frequency > 0 ? (float)m_Samples / m_Frequency : 0f;

        internal int samples => m_Samples;

        internal int channels => m_Channels;

        internal int frequency => m_Frequency;

        internal bool IsStream => m_Stream;

        // The interleaved samples themselves (samples * channels values).
        internal float[] Data => m_Data;

        internal override float PlayLength => length;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0 || channels <= 0 || frequency <= 0)
            {
                Debug.LogError("AudioClip.Create: length, channels and frequency must be larger than 0.");
                return null;
            }
            AudioClip clip = new AudioClip();
            clip.name = name;
            clip.m_Samples = lengthSamples;
            clip.m_Channels = channels;
            clip.m_Frequency = frequency;
            clip.m_Stream = stream;
            clip.m_Data = new float[lengthSamples * channels];
            return clip;
        }

        // Writes interleaved samples starting at offsetSamples (per channel); writing past the end
        // wraps around to the start of the clip.
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }
            int total = m_Data.Length;
            if (total == 0 || offsetSamples < 0)
            {
                return false;
            }
            int start = (int)((long)offsetSamples * m_Channels % total);
            int count = Math.Min(data.Length, total);
            for (int i = 0; i < count; i++)
            {
                m_Data[(start + i) % total] = data[i];
            }
            return true;
        }
    }
}
