/*
 * Plain enums for the DorbeBex game: visit types, item kinds, reactions, swipe stroke directions
 * and hats.
 */
namespace DorbeBex
{
    public enum Visit
    {
        Sell,
        Buy,
        Story
    }

    public enum ItemKind
    {
        Chalice,
        Candlestick,
        Vase,
        PocketWatch,
        Dagger,
        Ring,
        MusicBox,
        HandMirror,
        Fan,
        LuckyCat,
        Painting,
        Rosary
    }

    /// <summary>
    /// Update, UpdateRigged and LateUpdate all read these. Nod has no animator trigger, and Caught
    /// shares the Recoil trigger.
    /// </summary>
    public enum Reaction
    {
        Nod,
        Recoil,
        Happy,
        Huff,
        Caught
    }

    public enum Stroke
    {
        /// <summary>
        /// None is first, so a default Stroke value means no direction; Hat uses the same layout.
        /// </summary>
        None,
        Down,
        Right,
        Up,
        Left
    }

    public enum Hat
    {
        None,
        Cordobes,
        Bowler,
        Beret,
        Veil,
        Mantilla,
        Cap,
        Bandana,
        TopHat
    }
}
