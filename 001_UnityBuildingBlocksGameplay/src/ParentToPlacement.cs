/*
 * Picks whether a reparented object snaps to its new parent or keeps its world pose.
 */
namespace Unity.BuildingBlocks.Gameplay
{
    public enum ParentToPlacement
    {
        SnapToParent,
        KeepWorldPose
    }
}
