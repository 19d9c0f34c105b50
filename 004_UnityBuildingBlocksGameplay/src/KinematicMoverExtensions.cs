/*
 * Teleports a mover by overwriting its state with a new pose and zero velocity. When a
 * MoveInterpolator sits on the same object, it is then seeded so the visual root appears at the
 * new pose at once.
 */
using UnityEngine;

namespace Unity.BuildingBlocks.Gameplay
{
    /// <summary>
    /// Convenience operations over KinematicMover.
    /// </summary>
    public static class KinematicMoverExtensions
    {
        /// <summary>
        /// Repositions the mover and discards any motion, for respawns and scripted movement.
        /// </summary>
        public static void Teleport(this KinematicMover mover, Vector3 position, Quaternion rotation)
        {
            if (mover == null)
                return;

            MoveState state = mover.GetState();
            state.Position = position;
            // Only the yaw of the requested rotation is kept, so the mover always stays upright
            // and any pitch or roll is dropped.
            state.Rotation = Quaternion.Euler(0f, rotation.eulerAngles.y, 0f);
            state.Velocity = Vector3.zero;
            mover.ApplyState(state);

            if (mover.TryGetComponent(out MoveInterpolator interpolator))
            {
                // Reseed both snapshot ends so the visual root does not interpolate
                // across the discontinuity on its next render frame.
                interpolator.BeginTick(state);
                interpolator.EndTick(state);
                interpolator.Interpolate(1f);
            }
        }
    }
}
