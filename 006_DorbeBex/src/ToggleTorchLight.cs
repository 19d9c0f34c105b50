/*
 * Switches a torch on and off by setting its spot light's intensity and swapping its renderer to
 * the night material when on and the day material when off, both read from a DayCycleMaterialSwap.
 * Awake fills any missing references and seeds the state, and Start applies it. Every
 * SetLightState call repeats the reference lookup before applying. LightStateChanged fires only on
 * a real change, so Start raises nothing unless the state changed after Awake.
 */
using UnityEngine;
using System;

/// <summary>
/// Toggles torch states manually or via external player interactions.
///
/// <para><b>Logic Overview:</b> Swaps renderer shared materials and toggles the spot light component's
/// intensity between shining and off values. States are tracked locally within
/// <see cref="isLightOn"/> and reported via <see cref="LightStateChanged"/> when they change.</para>
/// </summary>
[AddComponentMenu("Lighting/Toggle Torch Light")]
public class ToggleTorchLight : MonoBehaviour
{
    [Header("References")]
    [Tooltip("DayCycleMaterialSwap script attached to this GameObject.")]
    [SerializeField]
    private DayCycleMaterialSwap dayCycleMaterialSwap;

    [Tooltip("Spot Light located in the hierarchy.")]
    [SerializeField]
    private Light spotLight;

    [Header("Light Settings")]
    [Tooltip("Light intensity when the torch is turned on.")]
    [SerializeField]
    private float lightIntensityOn = 2.0f;

    [Tooltip("Light intensity when the torch is turned off.")]
    [SerializeField]
    private float lightIntensityOff = 0.0f;

    [Tooltip("Whether the light is on at start.")]
    [SerializeField]
    private bool lightOnAtStart = false;

    /// <summary>
    /// Seeded in Awake from lightOnAtStart, so the apply in Start does not count as a change.
    /// </summary>
    private bool isLightOn;

    // Properties
    public DayCycleMaterialSwap DayCycleMaterialSwap { get => dayCycleMaterialSwap; set => dayCycleMaterialSwap = value; }
    public Light SpotLight { get => spotLight; set => spotLight = value; }
    public float LightIntensityOn { get => lightIntensityOn; set => lightIntensityOn = value; }
    public float LightIntensityOff { get => lightIntensityOff; set => lightIntensityOff = value; }
    public bool LightOnAtStart { get => lightOnAtStart; set => lightOnAtStart = value; }
    public bool IsLightOn => isLightOn;

    // Events
    // Invoked when the light turns on / off. Passes true if on, false if off.
    public event Action<bool> LightStateChanged;

    private void Awake()
    {
        FindReferences();
        isLightOn = lightOnAtStart;
    }

    private void Start()
    {
        // Enforce initial state
        SetLightState(lightOnAtStart);
    }

    private void Reset()
    {
        FindReferences();
    }

    /// <summary>
    /// Fills only references that are still null; assigned ones are never replaced.
    /// </summary>
    public void FindReferences()
    {
        if (dayCycleMaterialSwap == null)
        {
            dayCycleMaterialSwap = GetComponent<DayCycleMaterialSwap>();
        }

        if (spotLight == null)
        {
            // Includes inactive children, so a light on a disabled object can still be chosen.
            Light[] allLights = GetComponentsInChildren<Light>(true);
            foreach (var l in allLights)
            {
                // First choice is a light named exactly "Spot Light".
                if (l != null && l.name == "Spot Light")
                {
                    spotLight = l;
                    break;
                }
            }
            if (spotLight == null)
            {
                foreach (var l in allLights)
                {
                    // Next choice is any light of spot type.
                    if (l != null && l.type == LightType.Spot)
                    {
                        spotLight = l;
                        break;
                    }
                }
            }
            if (spotLight == null && allLights.Length > 0)
            {
                // Last resort is the first light found, whatever its type; with no lights at all,
                // spotLight stays null and intensity is never set.
                spotLight = allLights[0];
            }
        }
    }

    [ContextMenu("Toggle Light")]
    public void ToggleLight()
    {
        SetLightState(!isLightOn);
    }

    public void SetLightState(bool on)
    {
        // Runs on every call, so a reference that was destroyed or cleared at runtime is looked up
        // again.
        FindReferences();

        // Compared before assigning; the material and intensity below are applied even when the
        // state is unchanged.
        bool stateChanged = (isLightOn != on);
        isLightOn = on;

        // Swap materials using DayCycleMaterialSwap
        if (dayCycleMaterialSwap != null)
        {
            var renderer = dayCycleMaterialSwap.TargetRenderer;
            // A missing material for the requested state leaves the current material in place.
            var targetMaterial = on ? dayCycleMaterialSwap.NightMaterial : dayCycleMaterialSwap.DayMaterial;
            if (renderer != null && targetMaterial != null)
            {
                renderer.sharedMaterial = targetMaterial;
            }
        }

        // Set light intensity
        if (spotLight != null)
        {
            spotLight.intensity = on ? lightIntensityOn : lightIntensityOff;
        }

        // Invoke event only if state changed
        if (stateChanged)
        {
            LightStateChanged?.Invoke(on);
        }
    }
}
