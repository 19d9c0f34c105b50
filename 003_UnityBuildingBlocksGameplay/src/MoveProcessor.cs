using System;
using UnityEngine;

namespace Unity.BuildingBlocks.Gameplay
{
    /// <summary>
    /// Shared base for a <see cref="CharacterMoverBase"/>'s processor chain. Every processor is
    /// enabled by default and can be switched off individually through <see cref="Enabled"/>,
    /// which leaves it in place in the list.
    /// </summary>
    [Serializable]
    public abstract class MoveProcessor : IMoveProcessor
    {
        /// <summary>
        /// Off: this processor keeps its place in the list and does not run.
        /// </summary>
        [Tooltip("Off, this processor keeps its place in the list and does not run.")]
        public bool Enabled = true;

        /// <summary>
        /// Updates the velocity in <c>state</c> for this tick. Does nothing by default.
        /// </summary>
        public virtual void UpdateVelocity(ref MoveState state, in MoveCommand command, float deltaTime)
        {
        }

        /// <summary>
        /// Updates the rotation in <c>state</c> for this tick. Does nothing by default.
        /// </summary>
        public virtual void UpdateRotation(ref MoveState state, in MoveCommand command, float deltaTime)
        {
        }
    }
}
