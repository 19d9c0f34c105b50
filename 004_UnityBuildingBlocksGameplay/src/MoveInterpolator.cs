/*
 * Declares the partial MoveInterpolator; its members and state are in MoveInterpolator.Blending.cs.
 */
using UnityEngine;

namespace Unity.BuildingBlocks.Gameplay
{
    public sealed partial class MoveInterpolator
    {
    }
}
