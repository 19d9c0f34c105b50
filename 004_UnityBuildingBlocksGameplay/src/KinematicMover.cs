/*
 * Declares the partial KinematicMover; its members and state are in KinematicMover.Simulation.cs.
 */
using UnityEngine;

namespace Unity.BuildingBlocks.Gameplay
{
    public sealed partial class KinematicMover
    {
    }
}
