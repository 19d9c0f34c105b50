/*
 * Resolves a button name to the bit position used by the MoveCommand masks.
 */
namespace Unity.BuildingBlocks.Gameplay
{
    /// <summary>
    /// Maps button names to their bit positions in a MoveCommand.
    /// </summary>
    public interface IMoveCommandLayout
    {
        int FindButton(string name);
    }
}
