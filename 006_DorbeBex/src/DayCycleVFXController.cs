/*
 * Keeps two sets of particle systems in step with a day flag. While the flag is true, day effects
 * play and night effects stop; while it is false, the reverse. Start applies the serialized
 * initial value, ToggleVFX flips it, and SetDayCycleVFX applies a value only when it differs.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Controls day/night cycle Visual Effects for configured scene objects.
///
/// This component stops and starts particle systems in response to day/night toggles. Playback logic relies on
/// standard <see cref="ParticleSystem.Play()"/> and <see cref="ParticleSystem.Stop()"/> calls.
/// </summary>
[AddComponentMenu("Lighting/Day Cycle VFX Controller")]
public class DayCycleVFXController : MonoBehaviour
{
    [Header("Day Cycle Configuration")]
    [SerializeField] private List<ParticleSystem> m_DaytimeVFX = new List<ParticleSystem>();

    [SerializeField] private List<ParticleSystem> m_NighttimeVFX = new List<ParticleSystem>();

    /// <summary>
    /// Serialized through its backing field, so the starting state can be set in the Inspector
    /// while only this class can change it.
    /// </summary>
    [field: SerializeField]
    public bool IsDayTime { get; private set; } = true;

    private void Start()
    {
        ToggleOnOff();
    }

    public void ToggleVFX()
    {
        IsDayTime = !IsDayTime;
        ToggleOnOff();
    }

    /// <summary>
    /// Explicitly sets the day/night VFX state without toggling.
    /// </summary>
    public void SetDayCycleVFX(bool isDayTime)
    {
        // Returning when the value is unchanged avoids re-issuing Play and Stop for a state that
        // is already applied.
        if (isDayTime == IsDayTime) return;
        IsDayTime = isDayTime;
        ToggleOnOff();
    }

    private void ToggleOnOff()
    {
        // The outgoing set is stopped before the incoming set is started.
        if (IsDayTime)
        {
            StopVFX(m_NighttimeVFX);
            StartVFX(m_DaytimeVFX);
        }
        else
        {
            StopVFX(m_DaytimeVFX);
            StartVFX(m_NighttimeVFX);
        }
    }

    private static void StartVFX(List<ParticleSystem> vfxList)
    {
        // A null or empty list is left alone.
        if (vfxList == null || vfxList.Count == 0) return;
        foreach (var vfx in vfxList)
        {
            // Play and Stop with default arguments also affect child particle systems.
            vfx.Play();
        }
    }

    private static void StopVFX(List<ParticleSystem> vfxList)
    {
        if (vfxList == null || vfxList.Count == 0) return;
        foreach (var vfx in vfxList)
        {
            vfx.Stop();
        }
    }
}
