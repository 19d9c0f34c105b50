/*
 * FootstepAudio finds this with GetComponentInParent on the hit collider and caches the result per
 * collider.
 */
using UnityEngine;

// Tags a collider (and the colliders below it) with its footstep surface. No
// FootstepSurface — or no SurfaceType — means FootstepAudio's default surface.
public class FootstepSurface : MonoBehaviour
{
    public FootstepSurfaceType SurfaceType;
}
