/*
 * Names the four Animator parameter types: float, int, bool and trigger.
 */
namespace Unity.BuildingBlocks.Gameplay
{
    public enum AnimatorParameterKind
    {
        Float,
        Int,
        Bool,
        Trigger
    }
}
