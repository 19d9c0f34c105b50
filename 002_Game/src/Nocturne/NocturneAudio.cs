/*
 * Synthesises the night's sounds once in Awake as mono 44.1 kHz AudioClips, the way the detective's
 * audio makes its own, and plays them through two non-spatial sources: one for one-shot cues and
 * one that loops the night bed. Each cue is a sum of decaying sines, some with a breath of
 * one-pole-filtered noise from one seeded System.Random, so the clips come out the same each run.
 * Silence stops the bed and any cue still sounding, so a closing sting plays alone.
 */
using UnityEngine;

namespace Game.Nocturne
{
    /// <summary>
    /// The night's cues (the Hollow waking, the sun-burst, a candle, caught, escape) and the
    /// looping night bed, all generated in code.
    /// </summary>
    public class NocturneAudio : MonoBehaviour
    {
        const int k_Rate = 44100;

        [SerializeField, Range(0f, 1f)] float m_BedVolume = 0.35f;

        AudioSource m_Cues;
        AudioSource m_Bed;
        AudioClip m_Wake, m_Sun, m_Candle, m_Caught, m_Escape, m_Night;

        void Awake()
        {
            m_Cues = gameObject.AddComponent<AudioSource>();
            m_Cues.playOnAwake = false;
            m_Cues.spatialBlend = 0f;
            m_Bed = gameObject.AddComponent<AudioSource>();
            m_Bed.playOnAwake = false;
            m_Bed.spatialBlend = 0f;
            m_Bed.loop = true;

            var rng = new System.Random(23);
            // A low groan sliding down a fifth under a gust: the Hollow getting up.
            m_Wake = Make("Nocturne_Wake", 2.6f, t =>
                Mathf.Sin(2f * Mathf.PI * Mathf.Lerp(98f, 65f, t / 2.6f) * t) * Mathf.Exp(-t * 1.1f) * 0.5f, rng, 0.25f, 1.2f);
            // A bright major chord swelling in: daylight for a moment.
            m_Sun = Make("Nocturne_Sun", 2.2f, t =>
                Chord(t, new[] { 523f, 659f, 784f, 1046f }) * Mathf.Sin(Mathf.Clamp01(t / 2.2f) * Mathf.PI) * 0.12f, rng, 0f, 0f);
            // Two soft high notes: a candle taken.
            m_Candle = Make("Nocturne_Candle", 1.1f, t =>
                (Mathf.Sin(2f * Mathf.PI * 1175f * t) + (t > 0.12f ? Mathf.Sin(2f * Mathf.PI * 1568f * (t - 0.12f)) : 0f))
                * Mathf.Exp(-t * 4f) * 0.18f, rng, 0f, 0f);
            // A clashing cluster over a burst of noise: caught.
            m_Caught = Make("Nocturne_Caught", 2.4f, t =>
                Chord(t, new[] { 233f, 247f, 370f, 392f }) * Mathf.Exp(-t * 1.6f) * 0.16f, rng, 0.6f, 6f);
            // A slow rising major arpeggio: out through the gate.
            m_Escape = Make("Nocturne_Escape", 3.4f, t =>
                Arpeggio(t, new[] { 392f, 494f, 587f, 784f }, 0.22f) * Mathf.Exp(-t * 0.9f) * 0.16f, rng, 0f, 0f);
            // The bed: a low drone with wind; eight seconds, whole cycles of both partials.
            m_Night = Make("Nocturne_Night", 8f, t =>
                (Mathf.Sin(2f * Mathf.PI * 55f * t) + 0.5f * Mathf.Sin(2f * Mathf.PI * 82.5f * t)) * 0.08f, rng, 0.12f, 0f);
        }

        public void PlayWake() => m_Cues.PlayOneShot(m_Wake, 0.9f);
        public void PlaySun() => m_Cues.PlayOneShot(m_Sun, 0.8f);
        public void PlayCandle() => m_Cues.PlayOneShot(m_Candle, 0.7f);
        public void PlayCaught() => m_Cues.PlayOneShot(m_Caught, 1f);
        public void PlayEscape() => m_Cues.PlayOneShot(m_Escape, 0.9f);

        /// <summary>Starts or stops the looping night bed.</summary>
        public void SetNightActive(bool active)
        {
            if (active)
            {
                if (m_Bed.isPlaying) return;
                m_Bed.clip = m_Night;
                m_Bed.volume = m_BedVolume;
                m_Bed.Play();
            }
            else m_Bed.Stop();
        }

        /// <summary>Stops the bed and any cue still sounding.</summary>
        public void Silence()
        {
            m_Bed.Stop();
            m_Cues.Stop();
        }

        static float Chord(float t, float[] notes)
        {
            float s = 0f;
            foreach (float f in notes) s += Mathf.Sin(2f * Mathf.PI * f * t);
            return s;
        }

        /// <summary>Each note starts <paramref name="step"/> seconds after the one before and rings on.</summary>
        static float Arpeggio(float t, float[] notes, float step)
        {
            float s = 0f;
            for (int k = 0; k < notes.Length; k++)
            {
                float local = t - k * step;
                if (local > 0f) s += Mathf.Sin(2f * Mathf.PI * notes[k] * local) * Mathf.Exp(-local * 1.5f);
            }
            return s;
        }

        /// <summary>
        /// Fills a clip from a tone function plus low-passed noise of the given amount, which
        /// decays at noiseDecay per second (0 keeps it steady). Ends are faded over about 5 ms so a
        /// cue never clicks.
        /// </summary>
        static AudioClip Make(string name, float seconds, System.Func<float, float> tone,
            System.Random rng, float noise, float noiseDecay)
        {
            int n = (int)(seconds * k_Rate);
            var d = new float[n];
            float lp = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)k_Rate;
                lp += ((float)(rng.NextDouble() * 2 - 1) - lp) * 0.05f;
                d[i] = tone(t) + lp * noise * Mathf.Exp(-t * noiseDecay);
            }
            int fade = Mathf.Min(220, n / 2);
            for (int i = 0; i < fade; i++)
            {
                float g = i / (float)fade;
                d[i] *= g;
                d[n - 1 - i] *= g;
            }
            var clip = AudioClip.Create(name, n, 1, k_Rate, false);
            clip.SetData(d, 0);
            return clip;
        }
    }
}
