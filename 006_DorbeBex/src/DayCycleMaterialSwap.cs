/*
 * Holds one renderer plus a day and a night material. The lighting controller and the torch read
 * these when switching states; this component applies nothing itself.
 */
using UnityEngine;

/// <summary>
/// Swaps a renderer between day and night materials during the day cycle.
///
/// Place on the same GameObject as the MeshRenderer that should swap materials.
/// </summary>
[AddComponentMenu("Lighting/Day Cycle Material Swap")]
public class DayCycleMaterialSwap : MonoBehaviour
{
    [Tooltip("Target MeshRenderer to swap materials on. If not assigned, will automatically look on this GameObject.")]
    [SerializeField] private MeshRenderer targetRenderer;

    [Tooltip("Optional custom material to apply during night time. If left empty, the controller's night material will be used.")]
    [SerializeField] private Material nightMaterial;

    [Tooltip("Optional custom material to apply during day time. If left empty, the original cached material is restored.")]
    [SerializeField] private Material dayMaterial;
    
    /// <summary>
    /// Lazily falls back to a MeshRenderer on this GameObject and caches it, so the lookup repeats
    /// only while none is found.
    /// </summary>
    public MeshRenderer TargetRenderer
    {
        get
        {
            if (targetRenderer == null)
            {
                targetRenderer = GetComponent<MeshRenderer>();
            }
            return targetRenderer;
        }
        set => targetRenderer = value;
    }

    /// <summary>
    /// Callers skip the swap when the material for a state is null, so the renderer keeps whatever
    /// it currently shows.
    /// </summary>
    public Material NightMaterial { get => nightMaterial; set => nightMaterial = value; }
    public Material DayMaterial { get => dayMaterial; set => dayMaterial = value; }
}
