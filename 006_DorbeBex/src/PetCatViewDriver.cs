/*
 * Turns LateUpdate into a callback: whoever assigns Tick receives the frame's delta time once per
 * frame, after default-order scripts.
 */
using UnityEngine;

/// <summary>
/// Invokes <see cref="Tick"/> with the frame's delta time once per frame, from LateUpdate.
///
/// Execution order 50, so it runs after default-order scripts.
/// </summary>
[DefaultExecutionOrder(50)]
[AddComponentMenu("")] // hidden from the Add Component menu
public sealed class PetCatViewDriver : MonoBehaviour
{
    /// <summary>
    /// A plain delegate field, not an event, so assigning replaces any earlier handler; while it is
    /// null, LateUpdate does nothing.
    /// </summary>
    public System.Action<float> Tick;

    void LateUpdate()
    {
        Tick?.Invoke(Time.deltaTime);
    }
}
