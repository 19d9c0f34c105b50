/*
 * Builds and caches meshes and plays the game's audio. MeshKit revolves 2D profiles (x as radius,
 * y as height) around the Y axis, optionally after Smooth resamples them, builds tori, borrows
 * Unity's built-in primitive meshes, and Part wraps a mesh and material in a child GameObject.
 * Music keeps one hidden GameObject with two looping sources and crossfades between them on each
 * Play, storing its volumes in PlayerPrefs. Sfx synthesises short mono clips from a function of
 * time, caches them by name or picks recorded clips from Resources, and spawns a source per cue
 * that destroys itself once the clip ends.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DorbeBex
{
    /// <summary>
    /// Procedural geometry built on the fly: surfaces of revolution from a 2D
    /// profile, torus rings, smoothed profiles, and the built-in primitive meshes.
    /// Generated meshes are cached after first build.
    /// </summary>
    public static class MeshKit
    {
        /// <summary>
        /// Shared by Lathe and Torus. The `&amp;&amp; cached` test treats a destroyed Mesh as
        /// absent, so it is rebuilt and the entry overwritten.
        /// </summary>
        static readonly Dictionary<string, Mesh> s_Cache = new Dictionary<string, Mesh>();

        // ---- Lathe ----------------------------------------------------

        public static Mesh Lathe(string key, Vector2[] profile, int sides = 32)
        {
            // Full revolution, from 0 to 360 degrees.
            return Lathe(key, profile, sides, 0, 360);
        }
        /// <summary>
        /// A cache hit returns before profile and sides are read, so one key must always describe
        /// the same shape.
        /// </summary>
        public static Mesh Lathe(string key, Vector2[] profile, int sides, float a0, float a1)
        {
            if (s_Cache.TryGetValue(key, out Mesh cached) && cached) return cached;
            int rings = profile.Length;
            var verts = new List<Vector3>();
            var normals = new List<Vector3>();
            var uv = new List<Vector2>();
            var tris = new List<int>();
            // Cumulative arc length along the profile drives V, so texture follows distance rather
            // than point count. For profile (0,0),(1,0),(1,3), dist is 0,1,4 and V is 0, 0.25, 1.
            float total = 0;
            var dist = new float[rings];
            for (int r = 1; r < rings; r++)
            {
                total += Vector2.Distance(profile[r], profile[r - 1]);
                dist[r] = total;
            }
            for (int r = 0; r < rings; r++)
            {
                // Central-difference tangent, one-sided at both ends. The normal (tan.y, -tan.x)
                // points toward +x when the profile runs upward, so profiles must run bottom to
                // top for normals to face outward.
                Vector2 tan = (profile[Mathf.Min(rings - 1, r + 1)] - profile[Mathf.Max(0, r - 1)]).normalized;
                Vector2 outN = new Vector2(tan.y, -tan.x);
                // sides+1 vertices per ring duplicate the seam, so U can run from 0 to 1 without
                // wrapping.
                for (int s = 0; s <= sides; s++)
                {
                    float ang = Mathf.Lerp(a0, a1, (float)s / sides) * Mathf.Deg2Rad;
                    float cos = Mathf.Cos(ang), sin = Mathf.Sin(ang);
                    verts.Add(new Vector3(profile[r].x * cos, profile[r].y, profile[r].x * sin));
                    normals.Add(new Vector3(outN.x * cos, outN.y, outN.x * sin).normalized);
                    // The total > 0 test avoids dividing by zero when all profile points coincide
                    // or there is only one.
                    uv.Add(new Vector2((float)s / sides, total > 0 ? dist[r] / total : 0f));
                }
            }
            int step = sides + 1;
            for (int r = 0; r < rings - 1; r++)
                for (int s = 0; s < sides; s++)
                {
                    // One quad between ring r and ring r+1. With sides 32, step is 33, so r=1 and
                    // s=0 give i0=33, i1=34, i2=66, i3=67.
                    int i0 = r * step + s, i1 = i0 + 1, i2 = i0 + step, i3 = i2 + 1;
                    tris.Add(i0); tris.Add(i2); tris.Add(i1);
                    tris.Add(i1); tris.Add(i2); tris.Add(i3);
                }
            var m = new Mesh { name = "Lathe_" + key };
            m.SetVertices(verts);
            m.SetNormals(normals);
            m.SetUVs(0, uv);
            m.SetTriangles(tris, 0);
            m.RecalculateBounds();
            // Tangents are computed from the normals and UVs, so both must already be set.
            m.RecalculateTangents();
            s_Cache[key] = m;
            return m;
        }

        // ---- Smoothed polylines --------------------------------------

        /// <summary>Resample a control polyline with Catmull-Rom, perSeg points
        /// per segment; x is clamped to be non-negative.</summary>
        public static Vector2[] Smooth(Vector2[] ctrl, int perSeg = 6)
        {
            // Each segment emits perSeg points for t from 0 up to (perSeg-1)/perSeg and passes
            // through ctrl[i] at t=0. The end points stand in as their own missing neighbours.
            // With 4 control points and perSeg 6, the output holds 3*6+1 = 19 points.
            var pts = new List<Vector2>();
            for (int i = 0; i < ctrl.Length - 1; i++)
            {
                Vector2 p0 = ctrl[Mathf.Max(0, i - 1)], p1 = ctrl[i];
                Vector2 p2 = ctrl[i + 1], p3 = ctrl[Mathf.Min(ctrl.Length - 1, i + 2)];
                for (int k = 0; k < perSeg; k++)
                {
                    float t = (float)k / perSeg, t2 = t * t, t3 = t2 * t;
                    pts.Add(0.5f * (2 * p1 + (-p0 + p2) * t +
                        (2 * p0 - 5 * p1 + 4 * p2 - p3) * t2 +
                        (-p0 + 3 * p1 - 3 * p2 + p3) * t3));
                }
            }
            // The last control point is added once, so a single control point returns just itself.
            pts.Add(ctrl[ctrl.Length - 1]);
            // Catmull-Rom can overshoot below x=0 near the axis, and a negative radius would put
            // Lathe vertices on the far side of the axis.
            for (int i = 0; i < pts.Count; i++)
                pts[i] = new Vector2(Mathf.Max(0, pts[i].x), pts[i].y);
            return pts.ToArray();
        }

        // ---- Torus ----------------------------------------------------

        public static Mesh Torus(float major, float minor, int seg = 32, int tube = 12)
        {
            // The cache key is built from the two radii.
            string key = "torus" + major + minor;
            if (s_Cache.TryGetValue(key, out Mesh cached) && cached) return cached;
            var verts = new List<Vector3>();
            var normals = new List<Vector3>();
            var tris = new List<int>();
            for (int i = 0; i <= seg; i++)
            {
                float u = (float)i / seg * Mathf.PI * 2;
                Vector3 ring = new Vector3(Mathf.Cos(u), 0, Mathf.Sin(u));
                for (int k = 0; k <= tube; k++)
                {
                    float v = (float)k / tube * Mathf.PI * 2;
                    // n is the unit outward tube normal. At u=0, v=0 it is (1,0,0), and the vertex
                    // sits at (major+minor, 0, 0).
                    Vector3 n = ring * Mathf.Cos(v) + Vector3.up * Mathf.Sin(v);
                    verts.Add(ring * major + n * minor);
                    normals.Add(n);
                }
            }
            int step = tube + 1;
            for (int i = 0; i < seg; i++)
                for (int k = 0; k < tube; k++)
                {
                    int a = i * step + k, b = a + 1, c = a + step, d = c + 1;
                    tris.Add(a); tris.Add(b); tris.Add(c); tris.Add(b); tris.Add(d); tris.Add(c);
                }
            var m = new Mesh { name = key };
            m.SetVertices(verts);
            m.SetNormals(normals);
            m.SetTriangles(tris, 0);
            m.RecalculateBounds();
            s_Cache[key] = m;
            return m;
        }

        // ---- Built-ins & part assembly ---------------------------------

        static Mesh s_Sphere, s_Cube, s_Cyl, s_Capsule, s_Quad;
        /// <summary>
        /// Creates a throwaway primitive, keeps its shared mesh in the ref field and destroys the
        /// object. The mesh asset outlives the object, so later calls return the stored mesh.
        /// </summary>
        static Mesh Builtin(ref Mesh m, PrimitiveType p)
        {
            if (m) return m;
            var tmp = GameObject.CreatePrimitive(p);
            m = tmp.GetComponent<MeshFilter>().sharedMesh;
            Object.Destroy(tmp);
            return m;
        }
        public static Mesh Sphere => Builtin(ref s_Sphere, PrimitiveType.Sphere);
        public static Mesh Cube => Builtin(ref s_Cube, PrimitiveType.Cube);
        public static Mesh Cylinder => Builtin(ref s_Cyl, PrimitiveType.Cylinder);
        public static Mesh Capsule => Builtin(ref s_Capsule, PrimitiveType.Capsule);
        public static Mesh Quad => Builtin(ref s_Quad, PrimitiveType.Quad);

        /// <summary>
        /// SetParent with false keeps the given values local to the parent. Mesh and material are
        /// assigned as shared, so editing either changes every part that uses it.
        /// </summary>
        public static GameObject Part(Transform parent, string name, Mesh mesh, Material mat,
            Vector3 pos, Vector3 scale, Vector3 euler = default)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            go.transform.localEulerAngles = euler;
            go.transform.localScale = scale;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = mat;
            return go;
        }
    }

    /// <summary>
    /// Crossfading music player (so state changes never cut), with stored
    /// music and master volumes.
    /// </summary>
    public class Music : MonoBehaviour
    {
        /// <summary>
        /// Set only by I. m_UseA marks which source is current. m_Target is the volume before the
        /// MusicVolume multiplier.
        /// </summary>
        static Music s_I;
        AudioSource m_A, m_B;
        bool m_UseA = true;
        float m_Target;

        public static float MusicVolume
        {
            get => PlayerPrefs.GetFloat("dj.music", 0.7f);
            // Re-applies the volume to the current source only while it is playing.
            set { PlayerPrefs.SetFloat("dj.music", value); if (s_I) s_I.Apply(); }
        }
        public static float MasterVolume
        {
            get => PlayerPrefs.GetFloat("dj.master", 1f);
            // Master volume goes straight to the listener, affecting all audio.
            set { PlayerPrefs.SetFloat("dj.master", value); AudioListener.volume = value; }
        }

        /// <summary>
        /// The first access builds the object, its two silent looping sources, and applies the
        /// stored master volume.
        /// </summary>
        static Music I
        {
            get
            {
                if (s_I) return s_I;
                var go = new GameObject("DorbeBex_Music");
                s_I = go.AddComponent<Music>();
                s_I.m_A = s_I.Src();
                s_I.m_B = s_I.Src();
                AudioListener.volume = MasterVolume;
                return s_I;
            }
        }

        AudioSource Src()
        {
            var s = gameObject.AddComponent<AudioSource>();
            s.loop = true; s.spatialBlend = 0; s.playOnAwake = false; s.volume = 0;
            return s;
        }

        void Apply()
        {
            var s = m_UseA ? m_A : m_B;
            if (s.isPlaying) s.volume = m_Target * MusicVolume;
        }

        /// <summary>
        /// A null or empty resource yields a null clip, which fades the current music to silence.
        /// StopAllCoroutines halts any fade in progress, and the new one starts from whatever
        /// volume the current source has reached.
        /// </summary>
        public static void Play(string resource, float volume = 0.6f, float fade = 1.5f)
        {
            var clip = string.IsNullOrEmpty(resource) ? null
                : Resources.Load<AudioClip>("Audio/" + resource);
            I.StopAllCoroutines();
            I.StartCoroutine(I.Cross(clip, volume, fade));
        }

        System.Collections.IEnumerator Cross(AudioClip clip, float volume, float fade)
        {
            var from = m_UseA ? m_A : m_B;
            var to = m_UseA ? m_B : m_A;
            // When the clip requested is the one already playing, the target is stored and applied,
            // the other source is stopped, and no crossfade runs.
            if (clip && from.clip == clip && from.isPlaying)
            {
                m_Target = volume;
                to.Stop();
                to.volume = 0;
                from.volume = volume * MusicVolume;
                yield break;
            }
            m_UseA = !m_UseA;
            m_Target = volume;
            if (clip) { to.clip = clip; to.volume = 0; to.Play(); }
            // v0 captures the current level so the fade-out runs linearly from wherever it stands.
            // Unscaled time keeps fades running while timeScale is 0. With fade 1.5, volume 0.6
            // and MusicVolume 0.7, the new source is at 0.21 halfway and ends at 0.42. A fade of 0
            // skips the loop and swaps at once.
            float v0 = from.volume, w0 = to.volume;
            for (float t = 0; t < fade; t += Time.unscaledDeltaTime)
            {
                float k = t / fade;
                from.volume = v0 * (1 - k);
                if (clip) to.volume = volume * MusicVolume * k;
                else to.volume = w0 * (1 - k);
                yield return null;
            }
            from.Stop();
            from.volume = 0;
            if (clip) to.volume = volume * MusicVolume;
            else { to.Stop(); to.volume = 0; }
        }
    }

    public static class Sfx
    {
        /// <summary>
        /// Sample rate shared by all synthesised clips, which are mono.
        /// </summary>
        const int Rate = 44100;
        static readonly System.Collections.Generic.Dictionary<string, AudioClip> s_Clips
            = new System.Collections.Generic.Dictionary<string, AudioClip>();

        /// <summary>
        /// The name is the cache key, so f runs only on the first build and later calls get the
        /// same samples, noise included. n = ceil(seconds*Rate), so 0.05 s gives 2205 samples, each
        /// clamped to [-1, 1].
        /// </summary>
        static AudioClip Clip(string name, float seconds, System.Func<float, float> f)
        {
            if (s_Clips.TryGetValue(name, out var c) && c) return c;
            int n = Mathf.CeilToInt(seconds * Rate);
            var data = new float[n];
            for (int i = 0; i < n; i++)
                data[i] = Mathf.Clamp(f(i / (float)Rate), -1, 1);
            c = AudioClip.Create(name, n, 1, Rate, false);
            c.SetData(data, 0);
            s_Clips[name] = c;
            return c;
        }

        /// <summary>
        /// The fixed seed makes noise and Take's picks repeat across runs for the same order of
        /// calls. Noise returns values in [-1, 1).
        /// </summary>
        static System.Random s_Rng = new System.Random(11);
        static float Noise() => (float)(s_Rng.NextDouble() * 2 - 1);
        static float Sin(float hz, float t) => Mathf.Sin(2 * Mathf.PI * hz * t);

        /// <summary>
        /// With follow set, the source sits at the follow transform's origin and at is ignored. A
        /// non-looping source is destroyed after length/pitch + 0.1 s, with pitch floored at 0.1.
        /// For example, a 0.5 s clip at pitch 2 lives 0.35 s. Looping sources are left to the
        /// caller.
        /// </summary>
        public static AudioSource Play(AudioClip clip, Vector3 at, float volume = 1,
            float pitch = 1, bool spatial = true, bool loop = false, Transform follow = null)
        {
            var go = new GameObject("Sfx_" + clip.name);
            if (follow) go.transform.SetParent(follow, false); else go.transform.position = at;
            var s = go.AddComponent<AudioSource>();
            s.clip = clip; s.volume = volume; s.pitch = pitch; s.loop = loop;
            s.spatialBlend = spatial ? 1f : 0f;
            s.minDistance = 1.5f; s.maxDistance = 18;
            s.rolloffMode = AudioRolloffMode.Linear;
            s.Play();
            if (!loop) Object.Destroy(go, clip.length / Mathf.Max(0.1f, pitch) + 0.1f);
            return s;
        }

        // ---- Utility cues -------------------------------------------

        /// <summary>Random pick from Resources/Audio/Sfx/slot_0..slot_7,
        /// or null if there is none.</summary>
        static AudioClip Take(string slot)
        {
            // Loads slot_0 upward and stops at the first missing index, so a gap ends the pool.
            // Resources are loaded again on every call.
            var pool = new List<AudioClip>();
            for (int i = 0; i < 8; i++)
            {
                var c = Resources.Load<AudioClip>($"Audio/Sfx/{slot}_{i}");
                if (!c) break;
                pool.Add(c);
            }
            return pool.Count > 0 ? pool[s_Rng.Next(pool.Count)] : null;
        }

        public static void Ui()
        {
            // With no recorded click, falls back to the synthesised Tick. The other recorded cues
            // below stay silent when none exist, except Bell.
            var c = Take("click");
            if (c) Play(c, Vector3.zero, 0.35f, 1.2f, false);
            else Tick();
        }
        public static void Pluck()
        {
            var c = Take("nuez");
            if (c) Play(c, Vector3.zero, 0.8f, 1f, false);
        }
        public static void Deal()
        {
            var c = Take("ole");
            if (c) Play(c, Vector3.zero, 0.55f, 1f, false);
        }
        public static void Walkout()
        {
            var c = Take("lose");
            if (c) Play(c, Vector3.zero, 0.25f, 0.8f, false);
        }
        public static void Sting()
        {
            var c = Take("pageclear");
            if (c) Play(c, Vector3.zero, 0.6f, 1f, false);
        }
        public static void Bell(Vector3 at)
        {
            var c = Take("cafe");
            // Falls back to SynthBell when no recorded clip exists.
            if (c) Play(c, at, 0.55f, 1.5f);
            else SynthBell(at);
        }
        static void SynthBell(Vector3 at)
        {
            // Four inharmonic partials, slow decay.
            Play(Clip("bell", 2.2f, t =>
                (Sin(1320, t) * 0.5f + Sin(1985.94f, t) * 0.3f + Sin(3722.4f, t) * 0.18f + Sin(3300, t) * 0.1f)
                * Mathf.Exp(-t * 2.2f) * 0.6f * Mathf.Min(1, t * 400)), at, 0.7f);
        }

        /// <summary>Change rattle: a few rapid falling coin ticks.</summary>
        public static void Coins(Vector3 at)
        {
            // Each tick starts at its offset with its own frequency, 3200 + 517k, so k=2 is 4234
            // Hz. The array is allocated per sample, but only while the clip is first built.
            Play(Clip("coins", 0.9f, t =>
            {
                float s = 0;
                float[] ticks = { 0f, 0.08f, 0.13f, 0.22f, 0.29f, 0.41f };
                for (int k = 0; k < ticks.Length; k++)
                {
                    float d = (t - ticks[k]);
                    if (d < 0) continue;
                    float f = 3200 + k * 517;
                    s += (Sin(f, d) * 0.6f + Sin(f * 1.37f, d) * 0.3f + Noise() * 0.25f)
                         * Mathf.Exp(-d * 26f);
                }
                return s * 0.35f;
            }), at, 0.8f);
        }

        public static void Thunk(Vector3 at)
        {
            Play(Clip("thunk", 0.35f, t =>
                (Sin(95f, t) * 0.8f + Noise() * 0.2f) * Mathf.Exp(-t * 18f)), at, 0.7f);
        }
        public static void Step(Vector3 at, float pitch)
        {
            // One cached clip serves every step, and variation comes only from the playback pitch.
            Play(Clip("step", 0.12f, t =>
                (Noise() * 0.5f + Sin(140, t) * 0.5f) * Mathf.Exp(-t * 45f) * 0.5f), at, 0.35f, pitch);
        }

        public static void Aha()
        {
            Play(Clip("aha", 0.7f, t =>
            {
                // Two notes. The second starts at 0.12 s, and its envelope restarts with it.
                float f = t < 0.12f ? 784f : 1175f;
                float tt = t < 0.12f ? t : (t - 0.12f);
                return (Sin(f, tt) * 0.5f + Sin(f * 2, tt) * 0.15f) * Mathf.Exp(-tt * 6) * 0.5f;
            }), Vector3.zero, 0.7f, 1, spatial: false);
        }
        public static void Tock()
        {
            Play(Clip("tock", 0.08f, t => (Sin(900, t) * 0.6f + Noise() * 0.2f) * Mathf.Exp(-t * 60)),
                Vector3.zero, 0.45f, 1, spatial: false);
        }
        public static void Tick()
        {
            Play(Clip("tick", 0.05f, t => Sin(2200, t) * Mathf.Exp(-t * 90) * 0.5f), Vector3.zero, 0.35f, 1, spatial: false);
        }

        public static void Seal(Vector3 at)
        {
            // A major chord cue
            Play(Clip("seal", 1.6f, t =>
                (Sin(440, t) + Sin(554.4f, t) * 0.8f + Sin(659.3f, t) * 0.7f + Sin(880, t) * 0.4f)
                * 0.22f * Mathf.Exp(-t * 2f) * Mathf.Min(1, t * 30)), at, 0.9f);
        }

        public static void Stroke(Vector3 at, int i)
        {
            // Cached per i. Pitch rises by a factor of 1.25 per index, so i=2 gives 515.6 Hz.
            Play(Clip("stroke" + i, 0.5f, t =>
                Noise() * 0.4f * Mathf.Exp(-t * 14f) + Sin(330 * Mathf.Pow(1.25f, i), t) * 0.35f * Mathf.Exp(-t * 5)), at, 0.8f);
        }

        public static void Lash(Vector3 at)
        {
            Play(Clip("lash", 0.8f, t =>
                (Noise() * 0.7f + Sin(70 + 40 * Mathf.Sin(t * 30), t) * 0.6f) * Mathf.Exp(-t * 5) * 0.7f), at, 1f);
        }

        public static void Blip(float voice, char ch)
        {
            // vowels and consonants get slightly different pitches
            int i = "aeiou".IndexOf(char.ToLowerInvariant(ch));
            // Vowels raise pitch in 6% steps by their index, and other characters by (ch % 5) *
            // 3%. For voice 1 and 'e', i=1 gives 159 Hz and clip "blip159". A clip is built at the
            // first hz that rounds to its key and reused for nearby pitches.
            float hz = 150f * voice * (i >= 0 ? (1 + i * 0.06f) : (1 + (ch % 5) * 0.03f));
            // Cache per coarse pitch so a long line doesn't allocate 500 clips.
            Play(Clip("blip" + Mathf.RoundToInt(hz), 0.07f, t =>
            {
                float env = Mathf.Sin(Mathf.Clamp01(t / 0.07f) * Mathf.PI);
                return (Sin(hz, t) * 0.5f + Sin(hz * 2.01f, t) * 0.25f + Sin(hz * 3.9f, t) * 0.08f) * env * 0.3f;
            }), Vector3.zero, 0.32f, spatial: false);
        }

        /// <remarks>Four murmur variants per register, each cached as its own clip.</remarks>
        public static void Murmur(Vector3 at, bool high)
        {
            // One of four variants per register, with keys like "murmurTrue2". Pitch wobbles and
            // drifts down over the clip, which plays 1.6 units above at.
            int which = s_Rng.Next(4);
            float baseHz = (high ? 220f : 130f) * (1 + which * 0.06f);
            Play(Clip("murmur" + high + which, 0.45f, t =>
            {
                float env = Mathf.Sin(Mathf.Clamp01(t / 0.45f) * Mathf.PI);
                float f = baseHz * (1 + 0.08f * Mathf.Sin(t * 14) - t * 0.3f);
                return (Sin(f, t) * 0.5f + Sin(f * 2, t) * 0.25f + Sin(f * 3, t) * 0.12f) * env * 0.35f;
            }), at + Vector3.up * 1.6f, 0.45f);
        }

        /// <summary>Breathy, slowly swelling noise. Cached.</summary>
        public static AudioClip Whisper => Clip("whisper", 4f, t =>
        {
            // Each access to the property returns the cached clip after the first.
            float g = 0.5f + 0.5f * Mathf.Sin(t * 2.3f) * Mathf.Sin(t * 0.7f + 1);
            return Noise() * g * 0.22f * (0.6f + 0.4f * Mathf.Sin(t * 41));
        });

        /// <summary>Music-box loop: a simple melody.</summary>
        public static AudioClip MusicBox => Clip("musicbox", 6.4f, t =>
        {
            float[] notes = { 659.3f, 587.3f, 523.3f, 493.9f, 440f, 493.9f, 523.3f, 440f,
                              659.3f, 698.5f, 659.3f, 587.3f, 523.3f, 493.9f, 440f, 415.3f };
            // Sixteen notes at 0.4 s fill exactly 6.4 s, so the loop lines up. lt is the time
            // since the current note began, and each note decays from its own start.
            float rate = 0.4f;
            int i = Mathf.FloorToInt(t / rate) % notes.Length;
            float lt = t - Mathf.Floor(t / rate) * rate;
            float f = notes[i];
            return (Sin(f, lt) * 0.6f + Sin(f * 2, lt) * 0.2f + Sin(f * 3.01f, lt) * 0.1f)
                   * Mathf.Exp(-lt * 7) * 0.4f;
        });
    }
}
