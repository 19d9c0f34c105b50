/// <summary>
/// Two options for the pet cat's look target: where the clip starts, or a look point.
/// </summary>
public enum PetCatLookTarget
{
    WhereTheClipStarts,
    LookPoint
}
