/*
 * Sets whether a step group advances when all its steps finish or when any one does.
 */
namespace Unity.BuildingBlocks.Gameplay
{
    public enum StepGroupAdvance
    {
        WhenAllFinish,
        WhenAnyFinishes
    }
}
