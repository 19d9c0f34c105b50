/*
 * Plain data for one customer encounter: who they are, the item brought or the kinds wanted, the
 * asking and reserve prices in reales, role flags, Look and Patience. The reply lines have
 * defaults that each definition can override.
 */
namespace DorbeBex
{
    /// <summary>A customer's visit: who they are, what they bring or want, and what they say.</summary>
    public class CustomerDef
    {
        public string Name;
        public string Title;
        public Visit Visit;
        public ItemDef Item;
        public ItemKind[] Wants;
        public bool WantsSealedRelic;
        public int Ask;
        public int Reserve;
        public string[] Hello;
        public string Pitch;
        public string Hint;
        public bool Honesty;
        public bool Lawman;
        public bool Pawn;
        public bool Redeems;
        public Look Look = new Look();
        public int Patience = 4;
        /// <summary>
        /// The {0} is a format slot for the price being offered.
        /// </summary>
        public string Counter = "{0} reales. That's as low as I go today.";
        public string Deal = "Done. God keep you, Don José.";
        public string Walk = "Then I'll try the shop across the river in Triana. Good day.";
        public string Insult = "You insult me!";
        public string Refused = "As you wish.";
        public string Caught = "...All right. All right! You've caught me. Name a fair price.";
        public string Wronged = "A liar? Me? How dare you, Don José!";
    }
}
