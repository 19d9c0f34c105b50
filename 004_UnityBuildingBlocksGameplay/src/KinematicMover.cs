/*
 * Declares a public sealed class that has no members or state.
 */
using UnityEngine;

namespace Unity.BuildingBlocks.Gameplay
{
    public sealed partial class KinematicMover
    {
    }
}
