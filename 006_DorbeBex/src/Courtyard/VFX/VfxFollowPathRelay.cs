 /*
  * Forwards the particle update callback to its owner's ScheduleFor with this relay's index, and
  * does nothing while no owner is set.
  */
 using UnityEngine;

namespace Courtyard.VFX
{
    [ExecuteAlways]
    [AddComponentMenu("")]
    public class VfxFollowPathRelay : MonoBehaviour
    {
        internal VfxFollowPath Owner;
        internal int Index;

        void OnParticleUpdateJobScheduled()
        {
            if (Owner != null)
                Owner.ScheduleFor(Index);
        }
    }
}
