/*
 * Builds three global post-processing Volumes at runtime under one object, then fades two of them
 * each frame from scene state. Install creates the Grade object once and sets the static instance
 * that Focus writes to, so Focus calls made before Install are ignored. Build leaves the day
 * volume at full weight and starts the night and focus volumes at zero. LateUpdate looks up a
 * directional light named Sun, turns its intensity into a night target and moves both weights
 * toward their targets at fixed rates.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace DorbeBex
{
    // ─────────────────────────────────────────────────────────────────────
    //  Grade — camera treatment. Drives URP global Volumes from scene
    //  state alone:
    //
    //  · Day grade (always on): neutral tonemap, slightly cool white
    //    balance, soft warm bloom on highlights, faint chroma, gentle
    //    vignette and a spice of film grain.
    //  · Night grade (blends in as the Sun dims or goes off): cooler
    //    shadows, higher contrast, more bloom.
    //  · Counter focus (driven by Grade.Focus): shallow Gaussian DoF.
    //
    //  No scene authoring: the volumes and their profiles are built here
    //  at runtime.
    // ─────────────────────────────────────────────────────────────────────
    public class Grade : MonoBehaviour
    {
        /// <summary>
        /// Only the two blended volumes are kept; the day volume is not referenced after Build.
        /// </summary>
        Volume m_Night, m_Focus;
        /// <summary>
        /// Cached Sun light; while it is unset, LateUpdate searches every light in the scene each
        /// frame.
        /// </summary>
        Light m_Sun;
        /// <summary>
        /// Target weight for the focus volume, 0 or 1, set by Focus and approached in LateUpdate.
        /// </summary>
        float m_FocusTo;
        /// <summary>
        /// Set only by Install; if Install finds a Grade placed some other way, this stays null and
        /// Focus does nothing.
        /// </summary>
        static Grade s_Instance;

        public static void Focus(bool on)
        {
            // Only sets the target; the weight ramps at 1.5 per second, so a full change takes
            // about two-thirds of a second.
            if (s_Instance) s_Instance.m_FocusTo = on ? 1 : 0;
        }

        public static void Install()
        {
            // Guards against building a second set of volumes; repeat calls return early.
            if (Object.FindAnyObjectByType<Grade>()) return;
            var g = new GameObject("DorbeBex_Grade").AddComponent<Grade>();
            g.Build();
            s_Instance = g;
        }

        void Build()
        {
            // Day — always on at priority 5
            var day = Make("DayGrade", 5);
            var prof = day.profile;
            var tm = prof.Add<Tonemapping>(true);
            tm.mode.Override(TonemappingMode.Neutral);
            var cc = prof.Add<ColorAdjustments>(true);
            cc.postExposure.Override(0.45f);
            cc.contrast.Override(16f);
            cc.saturation.Override(-12f);
            var wb = prof.Add<WhiteBalance>(true);
            wb.temperature.Override(-6f);          // slightly cool
            wb.tint.Override(4f);
            var smh = prof.Add<ShadowsMidtonesHighlights>(true);
            smh.shadows.Override(new Vector4(1, 1, 1, -0.03f));
            smh.highlights.Override(new Vector4(1.02f, 1, 0.97f, 0.03f));
            var bl = prof.Add<Bloom>(true);
            bl.threshold.Override(1.05f);
            bl.intensity.Override(0.45f);
            bl.scatter.Override(0.68f);
            bl.tint.Override(new Color(1, 0.9f, 0.78f));
            var vg = prof.Add<Vignette>(true);
            vg.intensity.Override(0.26f);
            vg.smoothness.Override(0.45f);
            vg.color.Override(new Color(0.08f, 0.04f, 0.03f));
            var fg = prof.Add<FilmGrain>(true);
            fg.type.Override(FilmGrainLookup.Thin2);
            fg.intensity.Override(0.12f);
            fg.response.Override(0.85f);
            var ca = prof.Add<ChromaticAberration>(true);
            ca.intensity.Override(0.04f);

            // Night — blends in when the Sun is off
            m_Night = Make("NightGrade", 6);
            var np = m_Night.profile;
            var ncc = np.Add<ColorAdjustments>(true);
            ncc.postExposure.Override(0.15f);
            ncc.contrast.Override(22f);
            ncc.saturation.Override(-10f);
            var nsmh = np.Add<ShadowsMidtonesHighlights>(true);
            nsmh.shadows.Override(new Vector4(0.85f, 0.95f, 1.2f, -0.04f));
            nsmh.midtones.Override(new Vector4(0.95f, 0.97f, 1.05f, 0));
            nsmh.highlights.Override(new Vector4(1.1f, 0.98f, 0.85f, 0.02f));
            var nbl = np.Add<Bloom>(true);
            nbl.threshold.Override(0.9f);
            nbl.intensity.Override(0.8f);
            nbl.scatter.Override(0.75f);
            nbl.tint.Override(new Color(1, 0.82f, 0.62f));
            var nvg = np.Add<Vignette>(true);
            nvg.intensity.Override(0.36f);
            nvg.smoothness.Override(0.5f);
            nvg.color.Override(new Color(0.02f, 0.02f, 0.05f));
            // Starts at zero so the first frame shows the day grade; LateUpdate raises it.
            m_Night.weight = 0;

            // Counter focus — shallow DoF
            m_Focus = Make("CounterFocus", 7);
            var fp = m_Focus.profile;
            var dof = fp.Add<DepthOfField>(true);
            dof.mode.Override(DepthOfFieldMode.Gaussian);
            dof.gaussianStart.Override(3f);
            dof.gaussianEnd.Override(9f);
            dof.gaussianMaxRadius.Override(1.1f);
            dof.highQualitySampling.Override(true);
            m_Focus.weight = 0;
        }

        /// <summary>
        /// Each volume gets its own profile created in memory, so nothing is shared with scene
        /// assets; being global, it applies wherever the camera is.
        /// </summary>
        Volume Make(string name, float priority)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            var v = go.AddComponent<Volume>();
            v.isGlobal = true;
            v.priority = priority;
            v.profile = ScriptableObject.CreateInstance<VolumeProfile>();
            return v;
        }

        void LateUpdate()
        {
            // The search repeats each frame until a light passes both checks; if several match,
            // the last one found wins.
            if (!m_Sun)
                foreach (var l in Object.FindObjectsByType<Light>(FindObjectsSortMode.None))
                    if (l.type == LightType.Directional && l.name == "Sun") m_Sun = l;
            // A missing or disabled Sun counts as intensity 0, which means full night.
            float day = m_Sun && m_Sun.isActiveAndEnabled ? m_Sun.intensity : 0;
            // Intensity 0.3 or less gives night 1, and 1.0 or more gives 0, linear in between:
            // intensity 0.65 gives 1 - 0.35/0.7 = 0.5.
            float night = 1 - Mathf.Clamp01((day - 0.3f) / 0.7f);
            // Moves at most 2 per second, so a full day-to-night switch takes about half a second.
            if (m_Night) m_Night.weight = Mathf.MoveTowards(m_Night.weight, night, Time.deltaTime * 2f);
            if (m_Focus) m_Focus.weight = Mathf.MoveTowards(m_Focus.weight, m_FocusTo, Time.deltaTime * 1.5f);
        }
    }
}
