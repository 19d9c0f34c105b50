/*
 * Steps a scene's sun controller through three fixed hours by easing the time of day forward from
 * the current hour to the chosen phase's hour over a set number of seconds. PhotonicSundial holds
 * the phase and sweep state and advances the sweep each frame in Update. It writes the hour, lamp
 * state and dial angle through QualavoDayCycle, which finds the sun, lamp and VFX behaviours by type
 * name once, in Awake. AdvancePhase picks the next phase and starts a sweep. ResetToNoon is also
 * hooked to the director's reset event while the component is enabled, and it jumps straight back
 * to the noon hour.
 */
using System.Collections.Generic;
using System.Reflection;
using Unity.BuildingBlocks.Gameplay;
using UnityEngine;
using UnityEngine.Events;

namespace Game
{
    /// <summary>
    /// A solar pointer that drives Qualavo's day/night rig (the StylizedSky sun controller,
    /// the lamps and the VFX) through three phases: Noon, Golden Azimuth, Nocturne.
    /// Leaving a phase does not jump: the sun sweeps across the sky to the next phase's
    /// stop over a few seconds. The prompt's label shows the next phase, and the
    /// director's reset returns the sun to noon.
    /// The controller is reached purely through reflection, so this script owns no light
    /// math: "time of day" here is a 0-24 value with 12 = noon.
    /// </summary>
    [DisallowMultipleComponent]
    public class PhotonicSundial : MonoBehaviour
    {
        public enum SolarPhase
        {
            Noon,
            GoldenAzimuth,
            Nocturne
        }

        /// <summary>
        /// The stop hour for each phase. NearestPhase compares these on a 24-hour circle, so an
        /// hour near midnight counts as close to stops on both sides of it.
        /// </summary>
        [Header("Phases (hours, 0-24)")]
        [SerializeField] [Range(0f, 24f)] private float m_NoonHour = 11.5f;
        [SerializeField] [Range(0f, 24f)] private float m_GoldenHour = 17.2f;
        [SerializeField] [Range(0f, 24f)] private float m_NocturneHour = 21.5f;
        /// <summary>
        /// Update divides the elapsed time by this value to get sweep progress; the Inspector keeps
        /// it at 0.2 or more.
        /// </summary>
        [Tooltip("Seconds a phase change takes to sweep the sun across the sky.")]
        [SerializeField] [Min(0.2f)] private float m_SweepSeconds = 3f;

        /// <summary>
        /// Typed as MonoBehaviour because the controller is reached only by reflection. When left
        /// empty, QualavoDayCycle takes the first behaviour whose type name is SkyLightController.
        /// </summary>
        [Header("Sun Rig")]
        [Tooltip("Qualavo's sun controller (StylizedSky.SkyLightController on Lighting/Sun). " +
                 "Found automatically if empty.")]
        [SerializeField] private MonoBehaviour m_SkyLight;

        [Header("Feedback")]
        [Tooltip("Interaction prompt whose label shows the next phase.")]
        [SerializeField] private InputPrompt m_Prompt;
        [Tooltip("Optional dial part (e.g. the gnomon) that turns with the sun.")]
        [SerializeField] private Transform m_DialPointer;
        [SerializeField] private AudioSource m_Audio;
        [SerializeField] private AudioClip m_SweepClip;
        [Tooltip("Route director; its R reset also returns the sun to noon.")]
        [SerializeField] private PhotonicPuzzleDirector m_Director;

        [Header("Events")]
        [SerializeField] private UnityEvent<SolarPhase> m_OnPhaseChanged = new UnityEvent<SolarPhase>();

        /// <summary>
        /// These fields are written by the sundial for display only; nothing reads them back.
        /// </summary>
        [Header("Live Readout (Play Mode, read-only)")]
        [SerializeField] [ReadOnlyInInspector] private SolarPhase m_DebugPhase;
        [SerializeField] [ReadOnlyInInspector] private float m_DebugHour;

        public SolarPhase CurrentPhase => m_Phase;
        public bool IsSweeping => m_Sweeping;
        public UnityEvent<SolarPhase> OnPhaseChanged => m_OnPhaseChanged;
        
        /// <summary>
        /// The target phase. BeginSweep sets it when a sweep starts, so during a sweep it names
        /// where the sun is heading, not where it is.
        /// </summary>
        private SolarPhase m_Phase;
        private bool m_Sweeping;
        /// <summary>
        /// Sweep endpoints in hours. m_SweepTo may exceed 24 so the lerp always runs forward, and
        /// Update wraps the result back into 0-24.
        /// </summary>
        private float m_SweepFrom;
        private float m_SweepTo;
        private float m_SweepElapsed;
        /// <summary>
        /// The last lamp state sent to QualavoDayCycle, so SetLamps only makes reflection calls when
        /// the state changes. It starts false, meaning day.
        /// </summary>
        private bool m_LampsNight;
        private QualavoDayCycle m_DayCycle;

        private void Awake()
        {
            // The scene search happens once here, so sun, lamp or VFX behaviours added later are
            // never found.
            m_DayCycle = new QualavoDayCycle(m_SkyLight);
        }

        private void OnEnable()
        {
            if (m_Director != null)
            {
                // Subscribed on each enable and removed in OnDisable, so a disabled sundial
                // ignores resets and never registers twice.
                m_Director.OnReset.AddListener(ResetToNoon);
            }
        }

        private void OnDisable()
        {
            if (m_Director != null)
            {
                m_Director.OnReset.RemoveListener(ResetToNoon);
            }
        }

        private void Start()
        {
            // Without a sun, the phase stays at its default of Noon and the dial shows the noon
            // hour.
            if (m_DayCycle.HasSun)
            {
                // Adopts the phase whose hour is closest to the scene's starting time, so the
                // first advance steps on from there.
                m_Phase = NearestPhase(m_DayCycle.TimeOfDay);
            }
            RefreshPrompt();
            UpdatePointer(m_DayCycle.HasSun ? m_DayCycle.TimeOfDay : m_NoonHour);
        }

        private void Update()
        {
            if (!m_Sweeping || !m_DayCycle.HasSun)
            {
                return;
            }
            m_SweepElapsed += Time.deltaTime;
            float t = Mathf.Clamp01(m_SweepElapsed / m_SweepSeconds);
            
            // Smoothstep easing makes the sun start and stop gently: t = 0.25 gives 0.15625, and t
            // = 0.5 gives 0.5.
            float eased = t * t * (3f - 2f * t);
            // Example: a sweep from 21.5 to noon targets 11.5 + 24 = 35.5. At half eased progress
            // the lerp gives 28.5, which Repeat wraps to 4.5.
            float hour = Mathf.Repeat(Mathf.Lerp(m_SweepFrom, m_SweepTo, eased), 24f);
            
            m_DayCycle.TimeOfDay = hour;
            UpdatePointer(hour);

            // Sweeping into Nocturne, the lamps switch on past 60% of the eased progress. Leaving
            // Nocturne, they stay on only below 40% and only if already on, so once off they stay
            // off for the rest of that sweep.
            bool night = m_Phase == SolarPhase.Nocturne
                ? eased > 0.6f
                : eased < 0.4f && m_LampsNight;
            SetLamps(night);
            m_DebugHour = hour;

            if (t >= 1f)
            {
                m_Sweeping = false;
                // The final lamp state matches the target phase, whatever the mid-sweep rule left.
                SetLamps(m_Phase == SolarPhase.Nocturne);
            }
        }

        /// <summary>Prompt action: step to the next phase in the cycle.</summary>
        [ContextMenu("Advance Phase")]
        public void AdvancePhase()
        {
            if (!m_DayCycle.HasSun)
            {
                return;
            }
            // Mid-sweep, this steps on from the target phase, so repeated presses keep advancing.
            // At rest, it steps from the phase nearest the actual hour. Example: at hour 18 the
            // nearest phase is Golden (0.8 h away), so the next phase is Nocturne.
            SolarPhase next = (SolarPhase)(((int)(m_Sweeping ? m_Phase : NearestPhase(m_DayCycle.TimeOfDay)) + 1) % 3);
            BeginSweep(next);
        }

        /// <summary>Back to noon without a sweep; also the director's world-reset hook.</summary>
        public void ResetToNoon()
        {
            // Stops any sweep first so that Update cannot overwrite the noon hour on the next
            // frame.
            m_Sweeping = false;
            m_Phase = SolarPhase.Noon;
            if (m_DayCycle.HasSun)
            {
                m_DayCycle.TimeOfDay = m_NoonHour;
            }
            // If the lamps are already recorded as off, SetLamps makes no reflection calls.
            SetLamps(false);
            UpdatePointer(m_NoonHour);
            RefreshPrompt();
            m_DebugPhase = m_Phase;
            m_DebugHour = m_NoonHour;
        }

        private void BeginSweep(SolarPhase next)
        {
            // Starts from the live hour, so an interrupted sweep carries on from wherever the sun
            // currently is.
            float from = m_DayCycle.TimeOfDay;
            float to = HourOf(next);
            // Equal hours also add 24, so advancing to the phase the sun already sits on sweeps
            // through a full day.
            if (to <= from)
            {
                to += 24f; // always sweep forwards around the clock
            }
            m_SweepFrom = from;
            m_SweepTo = to;
            m_SweepElapsed = 0f;
            m_Sweeping = true;
            m_Phase = next;
            m_DebugPhase = next;
            RefreshPrompt();
            if (m_Audio != null && m_SweepClip != null)
            {
                m_Audio.PlayOneShot(m_SweepClip, 0.8f);
            }
            // Listeners fire at the start of the sweep, before the sun arrives.
            m_OnPhaseChanged.Invoke(next);
        }

        private void SetLamps(bool night)
        {
            if (night == m_LampsNight)
            {
                return;
            }
            m_LampsNight = night;
            m_DayCycle.SetNight(night);
        }

        private void UpdatePointer(float hour)
        {
            if (m_DialPointer != null)
            {
                // One full turn around local Y per 24 hours. For example, the 11.5 noon hour gives
                // 172.5 degrees.
                m_DialPointer.localRotation = Quaternion.Euler(0f, hour / 24f * 360f, 0f);
            }
        }

        private void RefreshPrompt()
        {
            if (m_Prompt != null)
            {
                // The label shows the current phase, then the phase an advance targets when no
                // sweep is running.
                SolarPhase next = (SolarPhase)(((int)m_Phase + 1) % 3);
                m_Prompt.Label = "Sun: " + PhaseName(m_Phase) + "  →  " + PhaseName(next);
            }
        }

        private float HourOf(SolarPhase phase)
        {
            switch (phase)
            {
                case SolarPhase.GoldenAzimuth:
                    return m_GoldenHour;
                case SolarPhase.Nocturne:
                    return m_NocturneHour;
                default:
                    return m_NoonHour;
            }
        }

        private SolarPhase NearestPhase(float hour)
        {
            SolarPhase best = SolarPhase.Noon;
            float bestDistance = float.MaxValue;
            for (int i = 0; i < 3; i++)
            {
                var phase = (SolarPhase)i;
                // Hours are scaled by 15 into degrees so DeltaAngle measures the shorter way round
                // the clock. For 23.5 and 1.0 it gives 22.5 degrees, i.e. 1.5 hours. Because the
                // comparison is strict, a tie goes to the earlier phase.
                float diff = Mathf.Abs(Mathf.DeltaAngle(hour * 15f, HourOf(phase) * 15f)); // 360deg/24h
                if (diff < bestDistance)
                {
                    bestDistance = diff;
                    best = phase;
                }
            }
            return best;
        }

        /// <summary>
        /// Also used by RefreshPrompt to build the prompt label.
        /// </summary>
        public static string PhaseName(SolarPhase phase)
        {
            switch (phase)
            {
                case SolarPhase.GoldenAzimuth:
                    return "GOLDEN";
                case SolarPhase.Nocturne:
                    return "NOCTURNE";
                default:
                    return "NOON";
            }
        }
    }

    /// <summary>
    /// Reflection bridge into Qualavo's StylizedSky rig. The readout and the control here
    /// read/write the sun controller's 0-24 time-of-day property. Lamps and VFX are
    /// switched through their own public methods; the per-lamp day flag is kept in step.
    /// </summary>
    internal sealed class QualavoDayCycle
    {
        /// <summary>
        /// Reflection handles are resolved once in the constructor. Any handle left null turns the
        /// matching operation into a no-op.
        /// </summary>
        private readonly MonoBehaviour m_Sun;
        private readonly PropertyInfo m_TimeOfDay;
        private readonly MonoBehaviour[] m_Lamps;
        private readonly MethodInfo m_LampTurnOnOff;
        private readonly FieldInfo m_LampIsDayTime;
        private readonly MonoBehaviour[] m_Vfx;
        private readonly MethodInfo m_VfxSet;

        public QualavoDayCycle(MonoBehaviour sun)
        {
            // An explicitly assigned controller wins. Otherwise the first match by short type name
            // is used.
            m_Sun = sun != null ? sun : FindByTypeName("SkyLightController");
            m_TimeOfDay = m_Sun != null
                ? m_Sun.GetType().GetProperty("TimeOfDay", BindingFlags.Public | BindingFlags.Instance)
                : null;

            m_Lamps = FindAllByTypeName("DayCycleLightController");
            if (m_Lamps.Length > 0)
            {
                // Members are taken from the first lamp's type and then invoked on every lamp
                // found.
                System.Type type = m_Lamps[0].GetType();
                m_LampTurnOnOff = type.GetMethod("TurnOnOff", BindingFlags.Public | BindingFlags.Instance);
                m_LampIsDayTime = type.GetField("_isDayTime", BindingFlags.Public | BindingFlags.Instance);
            }

            m_Vfx = FindAllByTypeName("DayCycleVFXController");
            if (m_Vfx.Length > 0)
            {
                m_VfxSet = m_Vfx[0].GetType().GetMethod("SetDayCycleVFX", BindingFlags.Public | BindingFlags.Instance);
            }
        }

        /// <summary>
        /// Both the behaviour and its TimeOfDay property are needed. Without either one, reads
        /// return 12 and writes are dropped.
        /// </summary>
        public bool HasSun => m_Sun != null && m_TimeOfDay != null;

        public float TimeOfDay
        {
            get => HasSun ? (float)m_TimeOfDay.GetValue(m_Sun) : 12f;
            set
            {
                if (HasSun)
                {
                    m_TimeOfDay.SetValue(m_Sun, value);
                }
            }
        }

        public void SetNight(bool night)
        {
            if (m_LampTurnOnOff != null)
            {
                foreach (MonoBehaviour lamp in m_Lamps)
                {
                    if (lamp == null)
                    {
                        continue;
                    }
                    // Lamps receive the night flag, and their day flag is set to the opposite
                    // value.
                    m_LampTurnOnOff.Invoke(lamp, new object[] { night });
                    m_LampIsDayTime?.SetValue(lamp, !night);
                }
            }
            if (m_VfxSet != null)
            {
                foreach (MonoBehaviour vfx in m_Vfx)
                {
                    if (vfx != null)
                    {
                        // VFX take a day flag, hence the negation.
                        m_VfxSet.Invoke(vfx, new object[] { !night });
                    }
                }
            }
        }

        /// <summary>
        /// Sets each DayCycleMaterialSwap's target renderer to its night or day material
        /// and returns how many were swapped.
        /// </summary>
        public int SetNightMaterials(bool night)
        {
            int swapped = 0;
            // Searches the scene on every call instead of using the lists cached in the
            // constructor.
            foreach (MonoBehaviour swap in FindAllByTypeName("DayCycleMaterialSwap"))
            {
                System.Type type = swap.GetType();
                var renderer = type.GetProperty("TargetRenderer", BindingFlags.Public | BindingFlags.Instance)
                    ?.GetValue(swap) as Renderer;
                var material = type
                    .GetProperty(night ? "NightMaterial" : "DayMaterial",
                        BindingFlags.Public | BindingFlags.Instance)
                    ?.GetValue(swap) as Material;
                if (renderer != null && material != null)
                {
                    // Assigning sharedMaterial avoids creating a per-renderer material instance.
                    renderer.sharedMaterial = material;
                    swapped++;
                }
            }
            return swapped;
        }

        private static MonoBehaviour FindByTypeName(string typeName)
        {
            MonoBehaviour[] found = FindAllByTypeName(typeName);
            return found.Length > 0 ? found[0] : null;
        }

        private static MonoBehaviour[] FindAllByTypeName(string typeName)
        {
            var results = new List<MonoBehaviour>();
            // Includes inactive objects, and Unity's null check drops destroyed ones. Matching
            // uses Type.Name only, so the namespace is ignored.
            foreach (MonoBehaviour behaviour in Object.FindObjectsByType<MonoBehaviour>(FindObjectsInactive.Include))
            {
                if (behaviour != null && behaviour.GetType().Name == typeName)
                {
                    results.Add(behaviour);
                }
            }
            return results.ToArray();
        }
    }
}
