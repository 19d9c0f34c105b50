/*
 * Three ways to change a target's active state: on, off, or toggle.
 */
namespace Unity.BuildingBlocks.Gameplay
{
    public enum SetActiveMode
    {
        On,
        Off,
        Toggle
    }
}
