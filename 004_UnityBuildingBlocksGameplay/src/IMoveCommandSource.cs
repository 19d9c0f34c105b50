/*
 * Supplies the command a tick runs with, given that tick's length in seconds.
 */
namespace Unity.BuildingBlocks.Gameplay
{
    /// <summary>
    /// Produces the player's command for a tick.
    /// </summary>
    public interface IMoveCommandSource
    {
        MoveCommand ReadCommand(float deltaTime);
    }
}
