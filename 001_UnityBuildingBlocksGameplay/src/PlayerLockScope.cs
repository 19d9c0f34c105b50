/*
 * A player lock covers movement and look, or movement only; InspectorName sets the inspector
 * labels.
 */
using UnityEngine;

namespace Unity.BuildingBlocks.Gameplay
{
    public enum PlayerLockScope
    {
        [InspectorName("Movement and look")]
        MovementAndLook,

        [InspectorName("Movement only")]
        MovementOnly
    }
}
