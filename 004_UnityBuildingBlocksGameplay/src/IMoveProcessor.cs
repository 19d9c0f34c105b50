/*
 * Lets movement logic plug into each tick. The mover calls every processor's UpdateVelocity first,
 * then every processor's UpdateRotation, and both edit the same shared state.
 */
namespace Unity.BuildingBlocks.Gameplay
{
    /// <summary>
    /// A step of movement logic a KinematicMover runs every tick.
    /// </summary>
    public interface IMoveProcessor
    {
        void UpdateVelocity(ref MoveState state, in MoveCommand command, float deltaTime);

        void UpdateRotation(ref MoveState state, in MoveCommand command, float deltaTime);
    }
}
