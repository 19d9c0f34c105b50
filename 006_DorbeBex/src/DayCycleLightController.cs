/*
 * Switches every configured object between two lighting states. ApplyDayCycle applies the current
 * flag and then flips it, so successive calls alternate. For each object, every Light GameObject
 * beneath it is activated or deactivated. Every DayCycleMaterialSwap beneath it gets its night or
 * day material assigned as the renderer's shared material.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Controls day/night cycle lighting for configured scene objects.
///
/// This component swaps shared materials on renderers and activates or deactivates sub-lights so lighting can
/// alternate between a day state and a night state. Uses GetComponentsInChildren (including inactive objects)
/// to find the Light and <see cref="DayCycleMaterialSwap"/> components under each configured object.
/// </summary>
[AddComponentMenu("Lighting/Day Cycle Light Controller")]
public class DayCycleLightController : MonoBehaviour
{
    [Header("Day Cycle Configuration")]
    [SerializeField] private List<GameObject> lights = new List<GameObject>();
    /// <summary>
    /// Public and serialized. True while the objects show their day state; ApplyDayCycle switches
    /// them to the other state and then flips it.
    /// </summary>
    public  bool                              _isDayTime = true;

    public List<GameObject> Lights => lights;

    public void ApplyDayCycle()
    {
        TurnOnOff(_isDayTime);
        // Flipped after applying: starting from true, the first call passes true and the second
        // passes false.
        _isDayTime = !_isDayTime;
    }

    public void SetElement(GameObject go, bool isNight)
    {
        // Null entries in the list are skipped rather than throwing.
        if (go == null) return;

        // Control sub-lights inside the object (e.g. Lamp's "Point Light")
        foreach (var light in go.GetComponentsInChildren<Light>(true))
        {
            // Toggles the light's whole GameObject, not just the Light component, so anything else
            // on that object is switched along with it.
            light.gameObject.SetActive(isNight);
        }

        // Control material swaps on the object itself or its children renderers
        foreach (var swap in go.GetComponentsInChildren<DayCycleMaterialSwap>(true))
        {
            if (swap == null) continue;
            
            var renderer = swap.TargetRenderer;
            var targetMaterial = isNight ? swap.NightMaterial : swap.DayMaterial;

            // A swap with no renderer, or no material for this state, keeps its current material.
            if (renderer != null && targetMaterial != null)
            {
                renderer.sharedMaterial = targetMaterial;
            }
        }
    }

    public void TurnOnOff(bool isNight)
    {
        if (lights == null) return;
        foreach (var go in lights)
        {
            // True activates the lights and applies night materials.
            SetElement(go, isNight);
        }
    }
}
