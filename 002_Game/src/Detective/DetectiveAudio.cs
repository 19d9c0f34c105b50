/*
 * Synthesises every sound once in Awake as a mono 44.1 kHz AudioClip and plays cues as one-shots
 * through a non-spatial AudioSource, footsteps through a second one. Each static generator fills
 * a float array sample by sample, summing decaying sines and one-pole-filtered noise. It then
 * passes the array to Make,
 * which fades the ends of cues, or to Loop, which leaves music ends untouched. One seeded
 * System.Random is passed through the noise generators in turn, so they come out the same each run
 * only while the order of calls in Awake stays the same. Step's choice of variant and pitch uses
 * UnityEngine.Random instead. Nothing can play before Awake has run.
 */
using UnityEngine;

namespace Game.Detective
{
    // DETECTIVE AUDIO
    //
    // Everything in the game that makes a sound, generated in code. No clips to
    // import, find or lose: each one is some sines, a breath of noise, and a
    // decay.
    public sealed class DetectiveAudio : MonoBehaviour
    {
        /// <summary>
        /// This is the sample rate. It sets both the sample counts (seconds times Rate) and the
        /// rate given to AudioClip.Create.
        /// </summary>
        const int Rate = 44100;

        AudioSource m_Source;
        AudioSource m_StepSource;
        AudioClip m_Click, m_Page, m_Chime, m_Sting, m_Tick, m_Solved, m_Failed;
        AudioClip m_Blip;
        AudioClip m_Bell, m_Whoosh, m_Gasp;
        AudioClip[] m_Steps;

        // the bed under everything: slow chords, changing every four seconds
        public AudioClip MusicPad { get; private set; }

        // a heartbeat under dread. It runs from the start at no volume, and
        // only tension brings it up.
        public AudioClip MusicTension { get; private set; }

        void Awake()
        {
            m_Source = gameObject.AddComponent<AudioSource>();
            m_Source.playOnAwake = false;
            m_Source.spatialBlend = 0f;
            // One-shots still play while AudioListener.pause is set.
            m_Source.ignoreListenerPause = true;
            m_StepSource = gameObject.AddComponent<AudioSource>();
            m_StepSource.playOnAwake = false;
            m_StepSource.spatialBlend = 0f;
            m_StepSource.ignoreListenerPause = true;

            // Every noise generator draws from this generator in order, so inserting or reordering
            // a call changes every noise clip built after it.
            var rng = new System.Random(11);
            m_Click = Noise(0.025f, 0.35f, rng, "Detective_Click");
            // The Tones arguments are frequencies, length in seconds, decay rate per second, and
            // the delay between note onsets. Chime, for example, starts its three notes at 0, 0.09
            // and 0.18 s, each decaying as e^-3t.
            m_Blip = Tones(new[] { 1320f }, 0.08f, 30f, 0.12f, "Detective_Blip");
            m_Page = Page(rng);
            m_Chime = Tones(new[] { 784f, 988f, 1175f }, 1.4f, 3f, 0.09f, "Detective_Chime");
            m_Sting = Sting(rng);
            // A stagger of zero sounds both partials together, and a decay of 90 per second makes
            // it a tick.
            m_Tick = Tones(new[] { 2600f, 3900f }, 0.05f, 90f, 0f, "Detective_Tick");
            m_Solved = Tones(new[] { 523f, 659f, 784f, 1046f, 1318f }, 3.2f, 1.1f, 0.16f, "Detective_Solved");
            m_Failed = Tones(new[] { 220f, 261f, 311f, 207f }, 3.2f, 1.0f, 0.22f, "Detective_Failed");
            m_Bell = MakeBell();
            m_Whoosh = Whoosh(rng);
            m_Gasp = Tones(new[] { 330f, 311f }, 0.9f, 4f, 0.05f, "Detective_Gasp");
            // The three variants differ in thump pitch (70, 79 and 88 Hz) and in their noise.
            m_Steps = new[] { Step(rng, 0), Step(rng, 1), Step(rng, 2) };
            // The music clips are built last and exposed as properties, so DetectiveAmbience.Init
            // must run after this Awake.
            MusicPad = Pad();
            MusicTension = Pulse();
        }

        public void Bell() => m_Source.PlayOneShot(m_Bell, 0.55f);
        public void Whoosh() => m_Source.PlayOneShot(m_Whoosh, 0.7f);
        public void Gasp() => m_Source.PlayOneShot(m_Gasp, 0.5f);

        // a footstep, at a slightly varied pitch
        public void Step(float volume)
        {
            var clip = m_Steps[Random.Range(0, m_Steps.Length)];
            // The pitch is picked uniformly between 0.9 and 1.1 on a source used only for
            // footsteps, so the other cues stay at pitch 1.
            m_StepSource.pitch = Random.Range(0.9f, 1.1f);
            m_StepSource.PlayOneShot(clip, volume);
        }

        // A small bell: inharmonic partials over a quiet fundamental,
        // hard attack, long dying ring.
        static AudioClip MakeBell()
        {
            // Partial k decays at 0.6 + 0.35k per second, so the upper partials die first and the
            // low ones ring. After one second, the lowest partial is at e^-0.6, about 0.55 of its
            // start.
            int n = (int)(4.5f * Rate);
            var d = new float[n];
            float f0 = 196f;
            var ratio = new[] { 0.5f, 1.0f, 1.19f, 1.5f, 2.0f, 2.5f, 3.0f };
            var amp = new[] { 0.5f, 1.0f, 0.6f, 0.45f, 0.35f, 0.2f, 0.12f };
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                float s = 0f;
                for (int k = 0; k < ratio.Length; k++)
                    s += amp[k] * Mathf.Sin(2f * Mathf.PI * f0 * ratio[k] * t)
                         * Mathf.Exp(-t * (0.6f + k * 0.35f));
                // Clamp01(t*400) is a 2.5 ms attack ramp that softens the strike without losing
                // its edge.
                d[i] = s * 0.12f * Mathf.Clamp01(t * 400f);
            }
            return Make("Detective_Bell", d);
        }

        // A rush of air: noise swelling up and thinning out.
        static AudioClip Whoosh(System.Random rng)
        {
            int n = (int)(1.3f * Rate);
            var d = new float[n];
            float lp = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                // The one-pole low-pass coefficient rises from 0.02 to 0.4, so the noise brightens
                // across the clip while the half-sine envelope peaks at 0.65 s.
                float alpha = Mathf.Lerp(0.02f, 0.4f, t / 1.3f);
                lp += ((float)(rng.NextDouble() * 2 - 1) - lp) * alpha;
                float env = Mathf.Sin(Mathf.Clamp01(t / 1.3f) * Mathf.PI);
                // A faint sine sweeps from 300 to 900 Hz under the noise.
                d[i] = (lp * 0.5f + Mathf.Sin(2f * Mathf.PI *
                       Mathf.Lerp(300f, 900f, t / 1.3f) * t) * 0.05f) * env;
            }
            return Make("Detective_Whoosh", d);
        }

        // Boots: a low thump with a breath of scuff.
        static AudioClip Step(System.Random rng, int variant)
        {
            int n = (int)(0.16f * Rate);
            var d = new float[n];
            float lp = 0f;
            float f = 70f + variant * 9f;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                // A one-pole low-pass with coefficient 0.25 softens the scuff, which decays at 30
                // per second, slower than the thump at 45.
                lp += ((float)(rng.NextDouble() * 2 - 1) - lp) * 0.25f;
                d[i] = (Mathf.Sin(2f * Mathf.PI * f * t) * Mathf.Exp(-t * 45f) * 0.6f
                        + lp * Mathf.Exp(-t * 30f) * 0.35f) * 0.6f;
            }
            return Make("Detective_Step" + variant, d);
        }

        // Four chords, four seconds each, every note doubled a fraction sharp
        // so the sum beats. Each chord swells in and out.
        static AudioClip Pad()
        {
            int n = (int)(16f * Rate);
            var d = new float[n];
            var chord = new[] {
                new[] { 110f, 220f, 261.6f, 329.6f },
                new[] { 87.3f, 174.6f, 220f, 261.6f },
                new[] { 130.8f, 196f, 261.6f, 329.6f },
                new[] { 98f, 196f, 246.9f, 293.7f } };
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                // c is the chord index, held to 0..3. At t = 9.0 s, c is 2 and start is 0.25.
                int c = Mathf.Min(3, (int)(t / 4f));
                float start = (t - c * 4f) / 4f;
                float e = Mathf.Sin(Mathf.Clamp01(start) * Mathf.PI);
                // Each chord's envelope is zero at its 4 s boundaries, so chord changes and the
                // loop seam fall in silence. The 0.6 power flattens the swell: at start 0.25, the
                // envelope is about 0.81 instead of 0.71.
                e = Mathf.Pow(e, 0.6f);
                float s = 0f;
                foreach (var note in chord[c])
                    s += Mathf.Sin(2f * Mathf.PI * note * t)
                         + 0.6f * Mathf.Sin(2f * Mathf.PI * note * 1.003f * t)
                         + 0.15f * Mathf.Sin(2f * Mathf.PI * note * 2f * t);
                // Each note sums to up to 1.75 before scaling, so four notes can reach 7, and
                // 0.035 keeps the peak near 0.25.
                d[i] = s * e * 0.035f;
            }
            return Loop("Detective_MusicPad", d);
        }

        // A low beat every second, doubled: the heartbeat, with a tick on each
        // half second. Eight seconds.
        static AudioClip Pulse()
        {
            int n = 8 * Rate;
            var d = new float[n];
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                // Beat is the phase within each second. The 55 Hz "lub" fires at phase 0, and the
                // 48 Hz "dub" 0.22 s later. At t = 3.3 s, beat is 0.3 and b2 is 0.08.
                float beat = t % 1f;
                float lub = Mathf.Sin(2f * Mathf.PI * 55f * beat) * Mathf.Exp(-beat * 18f);
                float b2 = beat - 0.22f;
                float dub = b2 > 0f ? Mathf.Sin(2f * Mathf.PI * 48f * b2) * Mathf.Exp(-b2 * 20f) * 0.7f : 0f;
                float q = t % 0.5f;
                // The tick restarts every 0.5 s and is almost gone within a few milliseconds at a
                // decay of 90 per second.
                float tick = Mathf.Sin(2f * Mathf.PI * 880f * q) * Mathf.Exp(-q * 90f) * 0.08f;
                d[i] = (lub + dub) * 0.5f + tick;
            }
            // Eight whole beats make the loop seam land on a beat boundary.
            return Loop("Detective_MusicTension", d);
        }

        // A clip that is meant to repeat, so its ends are left as they are.
        static AudioClip Loop(string name, float[] d)
        {
            // The clip is mono and not streamed, and its data is copied in at offset 0.
            var clip = AudioClip.Create(name, d.Length, 1, Rate, false);
            clip.SetData(d, 0);
            return clip;
        }

        public void Click() => m_Source.PlayOneShot(m_Click, 0.5f);
        public void Blip() => m_Source.PlayOneShot(m_Blip, 0.25f);
        public void PageTurn() => m_Source.PlayOneShot(m_Page, 0.8f);
        public void Chime() => m_Source.PlayOneShot(m_Chime, 0.6f);
        public void Sting() => m_Source.PlayOneShot(m_Sting, 0.9f);
        public void Tick() => m_Source.PlayOneShot(m_Tick, 0.35f);
        public void Solved() => m_Source.PlayOneShot(m_Solved, 0.7f);
        public void Failed() => m_Source.PlayOneShot(m_Failed, 0.7f);

        /// <summary>
        /// The ends are faded in place, over 220 samples each (about 5 ms at 44.1 kHz). In a clip
        /// shorter than 440 samples, the two ramps overlap and the middle samples are scaled twice.
        /// </summary>
        static AudioClip Make(string name, float[] d)
        {
            // Every clip gets its ends taken to zero. A cue that starts or stops
            // mid-wave is a click, and on headphones a click is the loudest
            // thing in the room.
            int fade = 220;
            for (int i = 0; i < fade && i < d.Length; i++)
            {
                float f = i / (float)fade;
                d[i] *= f;
                d[d.Length - 1 - i] *= f;
            }

            var clip = AudioClip.Create(name, d.Length, 1, Rate, false);
            clip.SetData(d, 0);
            return clip;
        }

        // A few sines that begin on their beat and decay, so a phrase is heard
        // left to right.
        static AudioClip Tones(float[] f, float seconds, float decay, float stagger, string name)
        {
            int n = (int)(seconds * Rate);
            var d = new float[n];
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                float s = 0f;
                for (int k = 0; k < f.Length; k++)
                {
                    // tk is the time since note k's onset. Notes whose onset is still ahead add
                    // nothing.
                    float tk = t - k * stagger;
                    if (tk < 0f) continue;
                    // A 5 ms linear attack times an exponential decay.
                    float env = Mathf.Clamp01(tk * 200f) * Mathf.Exp(-tk * decay);
                    // a little of the second harmonic, so it has a body
                    s += (Mathf.Sin(2f * Mathf.PI * f[k] * tk) + 0.25f * Mathf.Sin(4f * Mathf.PI * f[k] * tk)) * env;
                }
                // Dividing by the square root of the note count keeps larger chords from growing
                // louder in step. With five notes, each contributes at 0.22 divided by about 2.24,
                // roughly 0.098.
                d[i] = s * 0.22f / Mathf.Sqrt(f.Length);
            }
            return Make(name, d);
        }

        static AudioClip Noise(float seconds, float amp, System.Random rng, string name)
        {
            int n = (int)(seconds * Rate);
            var d = new float[n];
            float lp = 0f;
            for (int i = 0; i < n; i++)
            {
                // Low-passed noise with a linear fade from full amplitude at the start to zero at
                // the end.
                lp += ((float)(rng.NextDouble() * 2 - 1) - lp) * 0.35f;
                d[i] = lp * amp * (1f - i / (float)n);
            }
            return Make(name, d);
        }

        // A page turning: broadband noise, high-pass, with a flutter in it.
        static AudioClip Page(System.Random rng)
        {
            int n = (int)(0.45f * Rate);
            var d = new float[n];
            float lp = 0f;
            float prev = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                float white = (float)(rng.NextDouble() * 2 - 1);
                // A one-pole high-pass: subtracting the previous white sample removes the low end,
                // and 0.9 sets how much of the last output remains.
                lp = 0.9f * (lp + white - prev);
                prev = white;
                // The half-sine envelope over 0.45 s is modulated at 60 rad/s, about 9.5 Hz,
                // giving the flutter.
                float flutter = Mathf.Sin(Mathf.Clamp01(t / 0.45f) * Mathf.PI)
                                * (0.6f + 0.4f * Mathf.Sin(t * 60f));
                d[i] = lp * flutter * 0.25f;
            }
            return Make("Detective_Page", d);
        }

        // A dissonant low chord, with a burst of noise under its start.
        static AudioClip Sting(System.Random rng)
        {
            int n = (int)(2.2f * Rate);
            var d = new float[n];
            var root = new[] { 110f, 116.5f, 164.8f, 233f };  // A2 with the semitone above it
            float lp = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                float s = 0f;
                foreach (var f in root) s += Mathf.Sin(2f * Mathf.PI * f * t);
                lp += ((float)(rng.NextDouble() * 2 - 1) - lp) * 0.05f;
                // About a 17 ms attack, then a decay at 1.6 per second. The noise burst fades
                // faster, at 6 per second, so it only marks the start.
                float env = Mathf.Clamp01(t * 60f) * Mathf.Exp(-t * 1.6f);
                d[i] = (s * 0.12f + lp * 0.6f * Mathf.Exp(-t * 6f)) * env;
            }
            return Make("Detective_Sting", d);
        }
    }
}
