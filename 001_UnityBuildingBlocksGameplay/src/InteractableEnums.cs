/*
 * Two enums for interactables: what happens to one after it finishes, and what starts it playing.
 */
namespace Unity.BuildingBlocks.Gameplay
{
    public enum InteractableAfterFinish
    {
        Nothing,
        DisableComponent,
        DeactivateObject,
        DestroyObject
    }

    public enum InteractablePlayOn
    {
        Manual,
        Enable,
        Interact,
        EnterZone,
        InteractAnywhere
    }
}
