/*
 * Replaces any traffic loop with street ambience. Install silences every source whose clip name
 * starts with CityTraffic and spawns a host object. Its Start launches the bell and guitar
 * coroutines, then loops horse passes. All three loops play only when CasaDirector.Instance is
 * absent or not reporting night.
 */
using System.Collections;
using UnityEngine;

namespace DorbeBex
{
    /// <summary>
    /// The street outside the Casa: the clop of a passing horse, a distant
    /// guitar, a church bell. Spatial and infrequent.
    /// </summary>
    public class StreetLife : MonoBehaviour
    {
        public static void Install()
        {
            // Silence any traffic loop and replace it with hooves.
            foreach (var src in Object.FindObjectsByType<AudioSource>(FindObjectsInactive.Include))
                if (src.clip && src.clip.name.StartsWith("CityTraffic"))
                {
                    // The source is stopped, muted and disabled.
                    src.Stop(); src.mute = true; src.enabled = false;
                }
            new GameObject("DorbeBex_StreetLife").AddComponent<StreetLife>();
        }

        IEnumerator Start()
        {
            StartCoroutine(Bells());
            StartCoroutine(Guitar());
            // Fixed seed, so the hoof pattern repeats across runs.
            var rng = new System.Random(5);
            var hooves = new GameObject("Hooves");
            hooves.transform.SetParent(transform, false);
            var src = hooves.AddComponent<AudioSource>();
            src.spatialBlend = 1f;
            src.minDistance = 2f; src.maxDistance = 30f;
            src.rolloffMode = AudioRolloffMode.Linear;
            yield return new WaitForSeconds(8f);
            // Clop: one sequence every 18-40s while it is not night, walking past the gate.
            while (true)
            {
                if (CasaDirector.Instance == null || !CasaDirector.Instance.IsNight)
                {
                    float side = rng.Next(2) == 0 ? -1f : 1f; // east or west
                    int steps = 10 + rng.Next(8);
                    for (int i = 0; i < steps; i++)
                    {
                        // a runs from 0 to 1, and side picks the direction along x from -9 to 9.
                        // Volume peaks mid-pass, going from 0.35 at the ends to 0.65. steps is
                        // between 10 and 17, so steps-1 is never zero.
                        float a = i / (float)(steps - 1);
                        src.transform.position = new Vector3(Mathf.Lerp(-9f, 9f, side > 0 ? a : 1 - a), 1f, -13.5f);
                        var c = Take("hoofstone", rng);
                        if (c) src.PlayOneShot(c, 0.35f + 0.3f * Mathf.Sin(a * Mathf.PI));
                        yield return new WaitForSeconds(0.28f + (float)rng.NextDouble() * 0.06f);
                        // Only at the midpoint, with a 1-in-3 chance.
                        if (i == steps / 2 && rng.Next(3) == 0)
                        {
                            var s = Take(rng.Next(2) == 0 ? "snort" : "neigh", rng);
                            if (s) src.PlayOneShot(s, 0.3f);
                        }
                    }
                }
                yield return new WaitForSeconds(18f + (float)rng.NextDouble() * 22f);
            }
        }

        /// <summary>Random pick from Resources/Audio/Sfx/slot_0..slot_7,
        /// or null if there is none.</summary>
        static AudioClip Take(string slot, System.Random r)
        {
            var pool = new System.Collections.Generic.List<AudioClip>();
            for (int i = 0; i < 8; i++)
            {
                var c = Resources.Load<AudioClip>($"Audio/Sfx/{slot}_{i}");
                if (!c) break;
                pool.Add(c);
            }
            return pool.Count > 0 ? pool[r.Next(pool.Count)] : null;
        }

        // ---- The church on the hill ---------------------------------

        static AudioClip s_Bell;

        static AudioClip Bell()
        {
            if (s_Bell) return s_Bell;
            // A five-second mono clip. Each partial has its own decay rate, and Min(1, t*200)
            // gives a 5 ms attack.
            int rate = 44100, n = rate * 5;
            var data = new float[n];
            // Inharmonic partials like a real bell, long decay.
            float[] partials = { 1f, 2.0f, 2.4f, 3.0f, 4.2f, 5.4f };
            float[] amps = { 0.5f, 0.35f, 0.3f, 0.2f, 0.12f, 0.08f };
            float[] decays = { 0.55f, 0.8f, 1.1f, 1.4f, 2.0f, 2.6f };
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)rate;
                float s = 0;
                for (int k = 0; k < partials.Length; k++)
                    s += Mathf.Sin(2 * Mathf.PI * 196f * partials[k] * t) * amps[k] * Mathf.Exp(-t * decays[k]);
                data[i] = s * 0.45f * Mathf.Min(1f, t * 200);
            }
            s_Bell = AudioClip.Create("ChurchBell", n, 1, rate, false);
            s_Bell.SetData(data, 0);
            return s_Bell;
        }

        IEnumerator Bells()
        {
            var go = new GameObject("ChurchBell");
            var src = go.AddComponent<AudioSource>();
            go.transform.SetParent(transform, false);
            go.transform.position = new Vector3(6f, 12f, -40f); // up on the hill
            src.spatialBlend = 0.6f; src.volume = 0.22f;
            yield return new WaitForSeconds(25f);
            while (true)
            {
                if (CasaDirector.Instance == null || !CasaDirector.Instance.IsNight)
                {
                    // Three strikes 2.2 s apart, then a wait of 85–115 s.
                    for (int i = 0; i < 3; i++) { src.PlayOneShot(Bell(), 0.8f); yield return new WaitForSeconds(2.2f); }
                }
                yield return new WaitForSeconds(85f + Random.Range(0f, 30f));
            }
        }

        IEnumerator Guitar()
        {
            var theme = Resources.Load<AudioClip>("Audio/theme_flamenco");
            if (!theme) yield break;
            var go = new GameObject("StreetGuitar");
            var src = go.AddComponent<AudioSource>();
            go.transform.SetParent(transform, false);
            go.transform.position = new Vector3(-8f, 1.5f, -16f);
            src.clip = theme; src.spatialBlend = 1f; src.minDistance = 4f; src.maxDistance = 30f;
            src.rolloffMode = AudioRolloffMode.Linear;
            src.volume = 0f;
            var lp = go.AddComponent<AudioLowPassFilter>();
            lp.cutoffFrequency = 1400f; // heard through a closed window
            yield return new WaitForSeconds(50f);
            while (true)
            {
                if (CasaDirector.Instance == null || !CasaDirector.Instance.IsNight)
                {
                    // The start point leaves at least 30 s of clip, and starts at 0 if the theme
                    // is shorter. The 3 s fade-in, 16 s hold and 4 s fade-out fit within that
                    // window.
                    src.time = Random.Range(0f, Mathf.Max(0, theme.length - 30f));
                    src.Play();
                    float t = 0;
                    while (t < 3f) { src.volume = 0.12f * (t / 3f); yield return null; t += Time.deltaTime; }
                    yield return new WaitForSeconds(16f);
                    t = 0;
                    while (t < 4f) { src.volume = 0.12f * (1 - t / 4f); yield return null; t += Time.deltaTime; }
                    src.Stop();
                }
                yield return new WaitForSeconds(70f + Random.Range(0f, 40f));
            }
        }
    }
}
