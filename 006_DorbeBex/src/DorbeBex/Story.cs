/*
 * Holds all of the game's story content as static data and builds each run's customers from it.
 * BuildDays makes fresh customer and item objects for the three days and copies each item's claims
 * in. For seed 0 it then applies the fixed authored curses; for any other seed it shuffles, lies,
 * reprices and curses using a seeded System.Random. Curse is the one step that makes an item
 * cursed, adding its legend and lamp clue, and BuildDays calls it on items it has just built. The
 * other methods build one-off visits and plaza rumours from state the caller passes in, such as a
 * purse, a debt or a day's built list.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DorbeBex
{
    /// <summary>
    /// The authored story: the curses, the lies, and the three days as Don José lives
    /// them.
    /// </summary>
    public static class Story
    {
        /// <summary>
        /// Money the shop starts with. It is also the dagger's KindMax, so changing it moves that
        /// item's range too.
        /// </summary>
        public const int StartMoney = 120;
        /// <summary>
        /// Sum owed to Mendoza. MendozaReturns measures the purse against it, and it is the ring's
        /// KindMax. MendozasMan takes its debt as a parameter instead.
        /// </summary>
        public const int Debt = 250;
        /// <summary>
        /// Three matches the three lists BuildDays returns and the three entries of DayNames and
        /// DayGoals. BuildDays itself loops to a literal 3, not to this constant.
        /// </summary>
        public const int Days = 3;
        /// <summary>
        /// Display name reused in Mendoza's own visits and in every line his man Gaspar speaks.
        /// </summary>
        public const string Creditor = "Señor Mendoza";

        /// <summary>
        /// Indexed by day from 0 to 2, in the same order as the lists from BuildDays.
        /// </summary>
        public static readonly string[] DayNames = { "Friday", "Saturday", "Sunday" };
        /// <summary>
        /// One goal per day, indexed like DayNames. The 250 in the Sunday line is written out, not
        /// read from Debt.
        /// </summary>
        public static readonly string[] DayGoals =
        {
            "Buy cheap what you can sell dear. Inspect first: some sellers lie.",
            "Buyers come today: sell your stock high. Seal anything cursed tonight.",
            "The Order pays a fortune for sealed relics. Have 250 when Mendoza comes tonight."
        };

        /// <summary>
        /// Uses Unity rich-text tags (&lt;b&gt;, &lt;color&gt;), so the text only renders as
        /// intended in a text component that interprets them.
        /// </summary>
        public static readonly string HowToWin =
            "<b>1.</b>  Sellers swear their things are worth a fortune. <b>Inspect</b> them: some clues prove they're <b>lying</b>. With proof in hand, call it (<b>Liar!</b>) and their price collapses.\n\n" +
            "<b>2.</b>  Their <b>patience burns</b> while you look. Buy low, then <b>sell high</b> to buyers. Buyers bluff too.\n\n" +
            "<b>3.</b>  Some things are <b>cursed</b>: the lamp shows the mark. Miss one and it <b>wakes in the shop</b>; carve your mark fast. Sealed relics fetch a fortune from the Order.\n\n" +
            "<color=#ffd27a>Have <b>250 reales</b> by Sunday evening, or Señor Mendoza takes the house.</color>";

        /// <summary>
        /// Opening lines, meant to be shown in array order.
        /// </summary>
        public static string[] Intro = {
            "Seville, 1897. Don José de la Piedra is the last knight of an order nobody remembers. It kept Seville's old curses off the streets.",
            "Now he keeps a pawn shop in his family's house, and the house is mortgaged to Señor Mendoza: two hundred and fifty reales by Sunday, or he takes it."
        };

        // Seville legend for each thing once the lamp proves it is cursed.
        static readonly Dictionary<string, (string name, string story, string spot, Vector3 at)> s_Curses =
            new Dictionary<string, (string, string, string, Vector3)>
        {
            { "candle_remedios", ("goes looking for a door in the Calle Susona",
                "Susona's candlestick. She betrayed her own father to save her lover, and asked that her skull hang over her door forever. Its light still looks for that door.",
                "on the drip pan", new Vector3(-0.03f, 0.25f, 0.03f)) },
            { "watch_paco", ("counts down the hours of whoever holds it",
                "Mal de ojo. Someone looked at this with pure envy and the look stayed in it. It doesn't tell the time; it counts down yours.",
                "on the dial", new Vector3(0.015f, 0.027f, 0.01f)) },
            { "musicbox_ines", ("plays the hymn of the Santa Compaña",
                "It plays the hymn of the Santa Compaña, the procession of souls that walks at midnight with candles. Whoever hears it to the end walks with them.",
                "on the lid", new Vector3(-0.04f, 0.093f, -0.02f)) },
            { "ring_alvaro", ("goes out walking the night streets",
                "M. M.: Miguel de Mañara, who walked Seville at night until he met a funeral and the corpse was himself. His ring still goes out walking.",
                "inside the band", new Vector3(-0.012f, 0.066f, 0f)) },
            { "fan_lola", ("lets its duende loose to hide things",
                "A duende. In a Sevillian house it is the imp that hides your keys; in a dancer it is the dark fire. This one has had a taste of both.",
                "on the pin", new Vector3(0f, 0.014f, 0f)) },
            { "dagger_tuerto", ("goes looking for a king's hand",
                "The Candilejo. King Pedro killed a man in that alley, and an old woman's oil lamp was the only witness. The blade still wants the king's hand.",
                "on the pommel", new Vector3(0f, 0.03f, -0.095f)) },
            { "mirror_rafael", ("lets the dead barber out to wander",
                "At a wake you cover every mirror, so the soul doesn't lose its way and step inside. Nobody covered this one.",
                "in the glass", new Vector3(0f, 0.02f, 0.06f)) },
        };

        // What the seller claims, before the lamp argues otherwise.
        static readonly Dictionary<string, string[]> s_Claims =
            new Dictionary<string, string[]>
        {
            { "candle_remedios", new[] { "Silver" } },
            { "watch_paco",      new[] { "Solid gold", "Swiss made" } },
            { "musicbox_ines",   new[] { "It plays by itself at night", "Fine walnut" } },
            { "ring_alvaro",     new[] { "A real diamond", "His grandmother's ring" } },
            { "fan_lola",        new[] { "There's a duende in it", "Hand-painted Valencian silk" } },
            { "dagger_tuerto",   new[] { "Old Toledo steel" } },
            { "mirror_rafael",   new[] { "His father is in the glass", "Good Seville silver" } },
        };

        // Sellers who, when their thing is cursed, also swear there is nothing
        // strange about it; the lamp is the only proof against them.
        static readonly HashSet<string> s_QuietSellers = new HashSet<string>
            { "candle_remedios", "watch_paco", "ring_alvaro" };

        // Variant lies the luck can pick instead of the authored clue: the claim it
        // exposes, which clue it replaces, what the lamp shows, the clue's weight,
        // how far the value falls, and what the seller says when caught.
        static readonly Dictionary<string, (string claim, int exposes, string lookFor, float value, float buy, string caught)>
            s_LieVariants =
            new Dictionary<string, (string, int, string, float, float, string)>
        {
            { "candle_remedios", ("Silver", 0,
                "No hallmark, and brass shows at the base: silver plate", 0.50f, 0.45f,
                "Plated? Antonio swore it was silver... Then give me what it's worth, Don José.") },
            { "dagger_tuerto", ("Old Toledo steel", 0,
                "Stamped \"Albacete 1890\" under the grip: a copy", 0.45f, 0.45f,
                "Ha! A copy, then. A cursed copy, maybe. Price it like one.") },
            { "fan_lola", ("Hand-painted Valencian silk", 0,
                "Printed, not painted: a cheap Barcelona copy", 0.45f, 0.40f,
                "Ay, you have good eyes, guapo. Fine. It was a gift from a liar.") },
            { "ring_alvaro", ("A real diamond", 0,
                "The stone won't scratch glass: paste", 0.30f, 0.30f,
                "Paste? ...Then the Mañara boy cheated me too. Fine. What's paste worth to you?") },
            { "musicbox_ines", ("Fine walnut", 0,
                "Pine, stained to look like walnut", 0.50f, 0.50f,
                "Pine? The Mother Superior was told walnut... God forgive whoever sold it to her. Make me an offer.") },
            { "mirror_rafael", ("Good Seville silver", 0,
                "The hallmark is soldered on: tin with a silver wash", 0.40f, 0.40f,
                "Tin? Papá, you old fraud. ...Make me an offer, Don José.") },
        };

        // The things cursed in the authored story (seed 0).
        static readonly string[] s_AuthoredCursed =
            { "musicbox_ines", "fan_lola", "dagger_tuerto", "mirror_rafael" };

        // Plaza gossip about each thing, told when its seller is lying about it.
        static readonly Dictionary<string, string> s_LieRumours =
            new Dictionary<string, string>
        {
            { "candle_remedios", "plated \"silver\" is going around San Bernardo." },
            { "watch_paco",      "a sailor is selling \"gold\" watches down by the docks." },
            { "ring_alvaro",     "a card-sharp is pawning rings that aren't his." },
            { "dagger_tuerto",   "Albacete copies of Toledo blades are turning up in the markets." },
            { "fan_lola",        "printed fans are being passed off as hand-painted." },
            { "mirror_rafael",   "someone is washing tin mirrors in silver." },
            { "musicbox_ines",   "a joiner in Triana is staining pine boxes to pass for walnut." },
        };

        /// <summary>
        /// Shorthand used by BuildDays to fill an ItemDef in one call. The params clues array
        /// becomes the item's Clues as it is, and kmin and kmax go straight to KindMin and KindMax.
        /// </summary>
        static ItemDef I(string id, string name, ItemKind k, int value, int kmin, int kmax, string blurb, params Clue[] clues)
        {
            return new ItemDef { Id = id, Name = name, Kind = k, TrueValue = value, KindMin = kmin, KindMax = kmax, Blurb = blurb, Clues = clues };
        }

        /// <summary>
        /// Marks an item cursed in place and returns the same object, so callers may ignore the
        /// result. It reads the legend from s_Curses, copies the name and story onto the item, and
        /// appends one lamp clue at the legend's spot with weight 1.0. For a quiet seller it also
        /// adds the claim that clue disproves. Claims and Clues are rebuilt as new arrays, not
        /// written into.
        /// </summary>
        public static ItemDef Curse(ItemDef d)
        {
            // Null, already cursed, or no legend: the item comes back unchanged. The Cursed check
            // makes a repeated call harmless, so no item can gain a second sigil clue.
            if (d == null || d.Cursed || !s_Curses.ContainsKey(d.Id)) return d;
            // c is the legend tuple: name, story, spot text and the lamp position.
            var c = s_Curses[d.Id];
            d.Cursed = true;
            d.CurseName = c.name;
            d.Legend = c.story;
            // The Order's sigil shows under the lamp. Quiet sellers swear there is
            // nothing strange about it, and the sigil proves them wrong.
            bool quiet = s_QuietSellers.Contains(d.Id);
            // Quiet sellers get one more claim, and a null Claims starts from an empty list. For
            // example, the candlestick's ["Silver"] becomes ["Silver", "Nothing strange about
            // it"].
            if (quiet) d.Claims = new List<string>(d.Claims ?? new string[0]) { "Nothing strange about it" }.ToArray();
            var clues = new List<Clue>(d.Clues);
            // The last argument is the added claim's text for a quiet seller and null otherwise.
            // Only quiet sellers therefore have a curse claim for the lamp clue to match.
            clues.Add(new Clue("Under lamplight: a violet sigil " + c.spot, c.at,
                1.0f, true, true, quiet ? "Nothing strange about it" : (string)null));
            d.Clues = clues.ToArray();
            return d;
        }

        /// <summary>Build the customers of the three days. Seed 0 is the authored
        /// story with its fixed curses; any other seed shuffles each day's sellers,
        /// picks lies, wobbles prices and curses things at random.</summary>
        public static List<CustomerDef>[] BuildDays(int seed = 0)
        {
            // One list per day: 0 is Friday, 1 Saturday, 2 Sunday. Every call builds new
            // CustomerDef and ItemDef objects, so the curses, lies and price changes below never
            // reach another run's objects.
            var sun = new List<CustomerDef>[3];
            for (int k = 0; k < 3; k++) sun[k] = new List<CustomerDef>();

            // Friday: the moneylender, a widow's candlestick, a sailor selling "gold", and a music box.
            sun[0].Add(new CustomerDef
            {
                Name = Creditor, Title = "the moneylender", Visit = Visit.Story,
                Look = new Look { Coat = new Color(0.12f, 0.12f, 0.14f), Trim = Mats.Silver, Hat = Hat.TopHat, HatColor = Mats.Ink, Mustache = true, Skin = Mats.Skin1, Height = 1.06f, Girth = 1.25f },
                Hello = new[] {
                    "Good morning, Don José. A lovely house. My house, soon.",
                    "Two hundred and fifty reales by Sunday evening. Not a cuarto less.",
                    "Buy cheap, sell dear. Even an old knight can learn that." }
            });
            // The only seller marked Pawn. Her later visit is built by RemediosReturns, which the
            // caller must tell whether the candlestick was kept.
            sun[0].Add(new CustomerDef
            {
                Name = "Doña Remedios", Title = "a widow from San Bernardo", Pawn = true,
                Look = new Look { Female = true, Coat = new Color(0.15f, 0.14f, 0.16f), Hat = Hat.Mantilla, HatColor = Mats.Ink, Skin = Mats.Skin1, Height = 0.93f, Girth = 1.05f },
                Hello = new[] { "Don José. My Antonio always said you were an honest man." },
                Pitch = "It was his mother's candlestick. Silver, I believe. I won't sell it, Don José: I'll pawn it. Lend me the money and I'll buy it back on Sunday, with your interest. Twice what you lend me: my sister will sell her lace.",
                Item = I("candle_remedios", "Silver candlestick", ItemKind.Candlestick, 60, 15, 90,
                    "Antonio's mother's candlestick.",
                    new Clue("Hallmark under the base: Córdoba silver", new Vector3(0.05f, 0.005f, 0f), 1.35f),
                    new Clue("A dent on the drip pan", new Vector3(0f, 0.25f, 0.04f), 0.85f)),
                Ask = 50, Reserve = 32, Patience = 4,
                Counter = "{0}, then. Antonio would say I am too soft.",
                Deal = "Thank you. Keep it safe for me until Sunday.",
                Walk = "I'll find another way. Good day.", Insult = "Don José! I thought you were a gentleman."
            });
            // The first clue ends with "Solid gold", one of Paco's two claims, and has weight
            // 0.25. The Genève clue bears out his other claim, so in every seed he lies about the
            // gold but not about the maker.
            sun[0].Add(new CustomerDef
            {
                Name = "Paco Barrios", Title = "a sailor, just off the boat",
                Hint = "Solid gold, from a sailor? I'll believe it when I see it. (I: inspect it)",
                Look = new Look { Coat = new Color(0.18f, 0.26f, 0.45f), Trim = Mats.Cream, Hat = Hat.Cap, HatColor = new Color(0.15f, 0.2f, 0.35f), Beard = true, Skin = Mats.Skin2, Height = 1.03f, Girth = 1.1f },
                Hello = new[] { "Ahoy, old man! Have I got a treasure for you." },
                Pitch = "Solid gold pocket watch. Swiss. Took it off a Genoese captain at cards. Worth two hundred, easy.",
                Item = I("watch_paco", "\"Gold\" pocket watch", ItemKind.PocketWatch, 28, 20, 220, "Swiss, solid gold, according to Paco.",
                    new Clue("Gold worn away on the edge: brass underneath", new Vector3(0.045f, 0.012f, 0f), 0.25f, false, false, "Solid gold"),
                    new Clue("Movement stamped \"Genève\": a real Swiss works", new Vector3(-0.02f, 0.027f, 0f), 1.2f)),
                Ask = 120, Reserve = 22, Patience = 5,
                Counter = "Fine, {0}. You drive a hard bargain, abuelo.",
                Deal = "Ha! Pleasure doing business.", Walk = "Bah. There are other shops.",
                Insult = "For solid gold? Are you blind?",
                Caught = "...Gold-plated. Fine! It still keeps time. Make me an honest offer.",
                Wronged = "Liar? I'm a sailor, not a thief!"
            });
            // The only seller with a Reserve of 0. The seeded price wobble multiplies it, so it
            // stays 0.
            sun[0].Add(new CustomerDef
            {
                Name = "Sister Inés", Title = "of the Convent of Santa Paula",
                Look = new Look { Female = true, Coat = new Color(0.1f, 0.1f, 0.12f), Trim = Mats.Cream, Hat = Hat.Veil, HatColor = new Color(0.08f, 0.08f, 0.1f), Skin = Mats.Skin1, Height = 0.9f, Girth = 0.95f },
                Hello = new[] { "Don José? They said at the convent you would take it. Please." },
                Pitch = "A music box. A gift to the Mother Superior. At midnight it plays by itself, a slow hymn, and the sisters see candles in the cloister.",
                Item = I("musicbox_ines", "Walnut music box", ItemKind.MusicBox, 45, 20, 80, "It plays at night, by itself.",
                    new Clue("Fine walnut with gold inlay", new Vector3(0f, 0.092f, 0.02f), 1.4f)),
                Ask = 15, Reserve = 0, Patience = 3,
                Counter = "{0}, then. Only take it away.", Deal = "God bless you. Don't let it play.",
                Walk = "Then I'll throw it in the river.", Insult = "I don't want much. Only for it to go."
            });
            // Tints the candlestick while it is still at index 1, then swaps it with Paco. Paco
            // now follows Mendoza and comes before Remedios. The tint must stay above the swap,
            // because afterwards index 1 holds Paco.
            sun[0][1].Item.Tint = Mats.Silver;
            (sun[0][1], sun[0][2]) = (sun[0][2], sun[0][1]);

            // Saturday: the buyers, plus three sellers.
            sun[1].Add(new CustomerDef
            {
                Name = "Señora Carmen", Title = "of the Brotherhood of the Macarena", Visit = Visit.Buy,
                Look = new Look { Female = true, Coat = new Color(0.2f, 0.32f, 0.2f), Trim = Mats.Gold, Hat = Hat.Mantilla, HatColor = new Color(0.3f, 0.05f, 0.08f), Skin = Mats.Skin2, Height = 0.95f, Girth = 1.2f },
                Hello = new[] { "Don José, I need your help for the procession." },
                Pitch = "A candlestick for the altar. Silver, if you have one. The brotherhood will pay well.",
                Wants = new[] { ItemKind.Candlestick, ItemKind.Chalice }, Ask = 70, Reserve = 115, Patience = 3,
                Counter = "{0}. For the Virgin, no more.", Deal = "Perfect. She'll shine on Sunday.", Walk = "Too dear for the brotherhood.", Insult = "For that price I'd want it blessed by the Pope."
            });
            // KindMax is tied to Debt. The second clue ends with "His grandmother's ring", one of
            // his claims, so the engraving can catch him even when no lie variant is picked.
            sun[1].Add(new CustomerDef
            {
                Name = "Don Álvaro", Title = "who lost at the card tables",
                Look = new Look { Coat = new Color(0.45f, 0.1f, 0.12f), Trim = Mats.Gold, Hat = Hat.Cordobes, HatColor = Mats.Ink, Mustache = true, Skin = Mats.Skin1, Height = 1.05f, Girth = 0.9f },
                Hello = new[] { "Quickly, old man. I haven't all day." },
                Pitch = $"A diamond ring. My grandmother's. You'll give me two hundred and you'll thank me.",
                Item = I("ring_alvaro", "Diamond ring", ItemKind.Ring, 95, 20, Debt, "\"My grandmother's,\" says Don Álvaro.",
                    new Clue("The stone scratches glass: a real diamond", new Vector3(0f, 0.085f, 0f), 1.3f),
                    new Clue("Engraved inside: \"M. M.\" Not his initials", new Vector3(0.015f, 0.066f, 0f), 0.9f, false, false, "His grandmother's ring")),
                Ask = 200, Reserve = 78, Patience = 3,
                Counter = "{0}! Robbery. But I need it tonight.",
                Deal = $"Don't sell it before Monday. I'll be back for it.",
                Walk = "You'll regret this, old man.", Insult = "Do you know who my father is?",
                Caught = "...I won it at cards. From a Mañara, if you must know. Keep your voice down and pay me.",
                Wronged = "You call a de Arcos a liar? In your own shop?"
            });
            // The fan has a single clue and no authored lie. In a seeded run the lie variant may
            // replace that clue at index 0 with the printed-copy clue.
            sun[1].Add(new CustomerDef
            {
                Name = "Lola Campos", Title = "a dancer from the Café de Chinitas",
                Look = new Look { Female = true, Coat = new Color(0.65f, 0.12f, 0.15f), Trim = Mats.Ink, Hat = Hat.None, Hair = Mats.Ink, Skin = Mats.Skin2, Height = 0.97f, Girth = 0.85f },
                Hello = new[] { "Olé, Don José. Don't look at me like that, I'm not here to dance." },
                Pitch = "There's a duende in this fan, my grandmother swore it. It opens when the guitar plays. Lovely on stage. Not in my bedroom at three in the morning.",
                Item = I("fan_lola", "Painted silk fan", ItemKind.Fan, 35, 5, 50, "It opens by itself when music plays.",
                    new Clue("Hand-painted silk, Valencian work", new Vector3(0.05f, 0.008f, 0.15f), 1.5f)),
                Ask = 25, Reserve = 10, Patience = 4,
                Counter = "{0}, guapo. Only because I like your house.", Deal = "Keep it closed, eh?",
                Walk = "Pff. I'll give it to my sister-in-law.", Insult = "Ay, no. Not even for a cursed fan."
            });
            // Honesty appears only here. The rosary has no entry in s_Claims, s_Curses or
            // s_LieVariants, so it never gets claims, a lie or a curse.
            sun[1].Add(new CustomerDef
            {
                Name = "Abuela Pura", Title = "who can no longer see", Honesty = true,
                Look = new Look { Female = true, Coat = new Color(0.2f, 0.18f, 0.2f), Hat = Hat.Mantilla, HatColor = new Color(0.12f, 0.1f, 0.12f), Hair = new Color(0.85f, 0.85f, 0.85f), Skin = Mats.Skin1, Height = 0.88f, Girth = 1f },
                Hello = new[] { "Is this Don José's house? My grandson walked me to the door." },
                Pitch = "My mother's rosary. Coral, they told me, and silver. I can't see it anymore. Give me what you think is fair, son. I'll trust you.",
                Hint = "She can't see the coins. She'll take whatever I put in her hand.",
                Item = I("rosary_pura", "Coral rosary", ItemKind.Rosary, 90, 10, 60, "Her mother's rosary.",
                    new Clue("Real coral, polished by a lifetime of prayer", new Vector3(0.07f, 0.008f, 0.03f), 1.4f),
                    new Clue("Silver cross with a Seville hallmark", new Vector3(0f, 0.01f, -0.1f), 1.3f)),
                Ask = 10, Reserve = 1, Patience = 6,
                Counter = "{0}? If you say so, son.", Deal = "God bless you, Don José.",
                Walk = "...I'll ask the priest instead.", Insult = "Son, I can't see, but I can hear."
            });
            // Count - 1 is the customer just added, Pura. This line must stay directly after her
            // Add.
            sun[1][sun[1].Count - 1].Item.Tint = new Color(0.85f, 0.35f, 0.3f);
            // A buyer: it has Wants instead of an Item. Its Ask of 40 sits below its Reserve of
            // 70, the reverse of sellers. Lawman is set only here.
            sun[1].Add(new CustomerDef
            {
                Name = "Capitán Ortega", Title = "of the Guardia Civil", Visit = Visit.Buy, Lawman = true,
                Look = new Look { Coat = new Color(0.15f, 0.25f, 0.18f), Trim = Mats.Gold, Hat = Hat.Bowler, HatColor = Mats.Ink, Mustache = true, Skin = Mats.Skin1, Height = 1.04f, Girth = 1.1f },
                Hello = new[] { "Don José. Nothing stolen in here, I trust?" },
                Pitch = "I need a pocket watch. A captain who's late is a captain who's laughed at.",
                Wants = new[] { ItemKind.PocketWatch, ItemKind.Ring }, Ask = 40, Reserve = 70, Patience = 3,
                Counter = "{0}. Final offer.", Deal = "Good. And Don José, be careful who you buy from.", Walk = "Too rich for a public servant.",
                Insult = "Are you trying to bribe me with high prices?"
            });
            // Sunday's list is filled here. The dagger's KindMax is StartMoney.
            sun[2].Add(new CustomerDef
            {
                Name = "El Tuerto", Title = "who sells what falls off carts",
                Look = new Look { Coat = new Color(0.32f, 0.26f, 0.2f), Trim = Mats.Ink, Hat = Hat.Bandana, HatColor = new Color(0.5f, 0.1f, 0.1f), EyePatch = true, Beard = true, Skin = Mats.Skin3, Height = 1f, Girth = 1.05f },
                Hello = new[] { "Psst. Don José. Not here for the weather." },
                Pitch = "A Toledo dagger. Old. They say it's the one from the Candilejo, King Pedro's. Every man who's carried it ended badly. Not my problem anymore.",
                Item = I("dagger_tuerto", "Toledo dagger", ItemKind.Dagger, 75, 20, StartMoney, "Every man who carried it ended badly.",
                    new Clue("Smith's mark of Toledo on the blade", new Vector3(0f, 0.016f, 0.06f), 1.3f)),
                Ask = 60, Reserve = 28, Patience = 3,
                Counter = "{0}. And you never saw me.", Deal = "Pleasure. Don't hold it too long.", Walk = "Your loss, caballero.", Insult = "Ha! Even I'm not that much of a thief."
            });
            // The mirror's single clue sits at index 0, the index its lie variant replaces.
            sun[2].Add(new CustomerDef
            {
                Name = "Rafael Vega", Title = "a barber from Triana, in mourning",
                Look = new Look { Coat = new Color(0.1f, 0.1f, 0.11f), Trim = Mats.Cream, Hat = Hat.Beret, HatColor = Mats.Ink, Mustache = true, Skin = Mats.Skin2, Height = 1f, Girth = 1.05f },
                Hello = new[] { "Don José. We buried my father on Thursday. God rest him. Mostly." },
                Pitch = "His silver hand mirror. At the wake nobody covered the mirrors, and now he is in this one. He still tells me how to cut hair.",
                Item = I("mirror_rafael", "Silver hand mirror", ItemKind.HandMirror, 55, 10, 70, "Nobody covered it at the wake.",
                    new Clue("Seville hallmark on the frame: good silver", new Vector3(0.062f, 0.014f, 0.06f), 1.3f)),
                Ask = 40, Reserve = 18, Patience = 4,
                Counter = "{0}. Papá would have haggled better.", Deal = "Keep a cloth over it. He hates being stared at.",
                Walk = "Then he stays with me. Heaven help me.", Insult = "Ay, Don José. Papá heard that."
            });
            // Tints the mirror the same way as the rosary, so it must follow Rafael's Add
            // directly.
            sun[2][sun[2].Count - 1].Item.Tint = Mats.Silver;
            // Of Adela's three Wants, Fan and Rosary are brought in on Saturday and HandMirror on
            // Sunday.
            sun[2].Add(new CustomerDef
            {
                Name = "Doña Adela", Title = "who sings at the Teatro San Fernando", Visit = Visit.Buy,
                Look = new Look { Female = true, Coat = new Color(0.45f, 0.12f, 0.3f), Trim = Mats.Gold, Hat = Hat.Mantilla, HatColor = new Color(0.2f, 0.05f, 0.12f), Skin = Mats.Skin1, Height = 0.98f, Girth = 1.1f },
                Hello = new[] { "Don José! Tonight I sing Carmen, and I have nothing to carry on stage." },
                Pitch = "A fan, a hand mirror, a rosary for the last act. Something with a story. I pay for stories.",
                Wants = new[] { ItemKind.Fan, ItemKind.HandMirror, ItemKind.Rosary }, Ask = 35, Reserve = 70, Patience = 3,
                Counter = "{0}. A singer's purse is not a bottomless well.", Deal = "Perfect! The whole of Seville will see it tonight.", Walk = "Then I'll sing with empty hands.", Insult = "For that I'd want it to sing the aria itself."
            });
            // No Wants array; WantsSealedRelic marks what he buys. His Reserve of 220 is the
            // highest of any customer here.
            sun[2].Add(new CustomerDef
            {
                Name = "Hermano Tomás", Title = "who remembers the Order", Visit = Visit.Buy, WantsSealedRelic = true,
                Look = new Look { Coat = new Color(0.35f, 0.25f, 0.15f), Trim = Mats.Cream, Hat = Hat.None, Hair = new Color(0.8f, 0.8f, 0.8f), Beard = true, Skin = Mats.Skin1, Height = 0.96f, Girth = 1.1f },
                Hello = new[] { "Don José de la Piedra. They told me the last knight kept a shop now.", "Your mark is still good, I see." },
                Pitch = "Anything that carries your seal, the brothers will buy. Cursed things sleep safely in our vault.",
                Ask = 90, Reserve = 220, Patience = 4,
                Counter = "{0}. The brotherhood is not rich.", Deal = "May it sleep forever. Until the next one.",
                Walk = "We'll wait. Things like that always come back to you.", Insult = "Brother! The Order isn't a bank."
            });

            // Copies each item's claims from s_Claims. Clone gives every item its own array, so
            // changing one run's array never reaches the shared table. Items with no entry keep
            // whatever Claims their ItemDef started with.
            foreach (var day in sun)
                foreach (var c in day)
                    if (c.Item != null && s_Claims.TryGetValue(c.Item.Id, out var cl))
                        c.Item.Claims = (string[])cl.Clone();

            // Seed 0: the authored story, with its fixed curses.
            if (seed == 0)
            {
                // The authored run curses the music box, fan, dagger and mirror by id. No shuffle,
                // lie, price change or stolen ring happens for seed 0.
                foreach (var day in sun)
                    foreach (var c in day)
                        if (c.Item != null && Array.IndexOf(s_AuthoredCursed, c.Item.Id) >= 0)
                            Curse(c.Item);
                // Returning here keeps seed 0 free of every random step below.
                return sun;
            }

            // Any other seed shuffles each day's sellers, picks lies, wobbles the
            // prices and curses one or two things of each day.
            var rng = new System.Random(seed);
            // One System.Random drives every choice below, so the same nonzero seed rebuilds the
            // same run. The draws happen in a fixed order, day by day and seller by seller.
            // Adding, removing or reordering a draw changes every seeded run from that point on.
            for (int d = 0; d < 3; d++)
            {
                // Slots of customers who bring an item, that is the sellers. Buyers and story
                // visits keep their slots; only sellers trade places.
                var idx = new List<int>();
                for (int i = 0; i < sun[d].Count; i++) if (sun[d][i].Item != null) idx.Add(i);
                var days = new List<CustomerDef>();
                foreach (int i in idx) days.Add(sun[d][i]);
                // Fisher–Yates shuffle: from the end, each position i swaps with a j drawn from
                // 0..i. Three sellers take two draws, Next(3) then Next(2); Sunday's two sellers
                // take one.
                for (int i = days.Count - 1; i > 0; i--)
                {
                    int j = rng.Next(i + 1);
                    (days[i], days[j]) = (days[j], days[i]);
                }
                // On Friday, Paco is always the first seller.
                if (d == 0)
                {
                    // The lambda may read c.Item because this list holds only sellers. pi is -1 if
                    // Paco is absent and 0 if he is already first, and both leave the list alone.
                    int pi = days.FindIndex(c => c.Item.Id == "watch_paco");
                    if (pi > 0) { var p = days[pi]; days.RemoveAt(pi); days.Insert(0, p); }
                }
                // Writes the shuffled sellers back into the seller slots only. On Friday those are
                // slots 1, 2 and 3 after the earlier swap, so Mendoza stays first and Paco lands
                // in slot 1.
                for (int i = 0; i < idx.Count; i++) sun[d][idx[i]] = days[i];
                // For each seller in shuffled order come the stolen roll, the lie roll, then the
                // price wobble. The && tests the item first, so a draw is spent only on the ring
                // and on items with a lie variant, while the wobble draws for every seller.
                foreach (var c in days)
                {
                    // Half the time the ring is stolen.
                    if (c.Item.Id == "ring_alvaro" && rng.NextDouble() < 0.5)
                        c.Item.Stolen = true;

                    // A true lie: an authored variant of its item that the seller
                    // will defend, with the very proof against them.
                    if (s_LieVariants.TryGetValue(c.Item.Id, out var lv) && rng.NextDouble() < 0.45)
                    {
                        // Clones the clues so the replacement does not write into the array made
                        // by I. The new clue keeps the old clue's Spot, so it is found at the same
                        // place but carries the variant's text, weight and claim.
                        var cs = (Clue[])c.Item.Clues.Clone();
                        var old = cs[lv.exposes];
                        cs[lv.exposes] = new Clue(lv.lookFor, old.Spot, lv.value, false, false, lv.claim);
                        c.Item.Clues = cs;
                        // The value drops by the variant's factor, and the Reserve on the next
                        // line drops by that factor times 1.1, floored at 1. The candlestick goes
                        // from 60 to 27 and its Reserve from 32 to round(15.84) = 16.
                        c.Item.TrueValue = Mathf.RoundToInt(c.Item.TrueValue * lv.buy);
                        // The reserve falls with the value, a little less steeply.
                        c.Reserve = Mathf.Max(1, Mathf.RoundToInt(c.Reserve * lv.buy * 1.1f));
                        // Replaces any authored Caught line, so the reply matches the variant's
                        // flaw.
                        c.Caught = lv.caught;
                    }
                    // Every price wobbles a little, so a run can't be memorised.
                    float f = 0.85f + (float)rng.NextDouble() * 0.30f;
                    // f lies in [0.85, 1.15), and the same f scales value, ask and reserve, so
                    // their ratios hold up to rounding. At f = 1.1 Paco's Ask of 120 becomes 132
                    // and his Reserve of 22 becomes round(24.2) = 24. This runs after any lie
                    // variant, so both factors multiply.
                    c.Item.TrueValue = Mathf.RoundToInt(c.Item.TrueValue * f);
                    c.Ask = Mathf.RoundToInt(c.Ask * f);
                    c.Reserve = Mathf.RoundToInt(c.Reserve * f);
                }

                // One or two curses on Friday and Saturday, one on Sunday.
                int want = d == 2 ? 1 : 1 + rng.Next(2);
                if (want > 0)
                {
                    // want is 1 or 2 on Friday and Saturday and 1 on Sunday. Picks come from a
                    // copy of the sellers, and each pick is removed, so a day never picks the same
                    // seller twice. The Count test stops early if a day has fewer sellers than
                    // picks. Curse runs after the lie loop, so its sigil clue goes after any
                    // replaced clue.
                    var pool = new List<CustomerDef>(days);
                    for (int i = 0; i < want && pool.Count > 0; i++)
                    {
                        int k = rng.Next(pool.Count);
                        Curse(pool[k].Item);
                        pool.RemoveAt(k);
                    }
                }
            }
            // The same three lists come back, now holding the shuffled and altered customers.
            return sun;
        }

        // The follow-up visits, shaped by what happened earlier.

        // Paco comes back: caught, he tips Don José off about a cursed thing in
        // Sunday's stock; not caught, he tries to sell the watch's twin.
        public static CustomerDef PacoReturns(bool caught, List<CustomerDef> sunday)
        {
            // Paco's look is rebuilt here with the same values as on Friday, so editing one does
            // not change the other.
            var f = new Look { Coat = new Color(0.18f, 0.26f, 0.45f), Trim = Mats.Cream, Hat = Hat.Cap, HatColor = new Color(0.15f, 0.2f, 0.35f), Beard = true, Skin = Mats.Skin2, Height = 1.03f, Girth = 1.1f };
            // caught comes from the caller; this method does not look at how Friday went.
            if (caught)
            {
                // What he heard on the docks about Sunday's stock.
                string sunWisdom = "Nothing cursed comes in today, they say on the docks. Lucky you, abuelo.";
                // Walks the given Sunday list in order and names the first customer whose item is
                // already cursed. It must therefore be called with a list that BuildDays has
                // finished. With no cursed item, the docks line above is kept.
                foreach (var c in sunday) if (c.Item != null && c.Item.Cursed)
                { sunWisdom = "Word on the docks: whatever " + c.Name + " brings you today, " +
                    "put it under your lamp first. They say it's cursed."; break; }
                // A story visit that carries no item or prices.
                return new CustomerDef
                {
                    Name = "Paco Barrios", Title = "the sailor, back again",
                    Visit = Visit.Story, Look = f,
                    Hello = new[] {
                        "Abuelo! No hard feelings about the watch, eh? You've got sharp eyes.",
                        "So I owe you one. Listen.", sunWisdom }
                };
            }
            // The twin is built fresh with the id watch_paco2, which has no entry in s_Curses,
            // s_Claims or s_LieVariants. It can never be cursed or given a variant, and its value
            // of 26 is never wobbled. Its clues repeat Friday's, so the worn-gold clue again
            // disproves "Solid gold".
            var wc = new ItemDef
            {
                Id = "watch_paco2",
                Name = "\"Gold\" pocket watch",
                Kind = ItemKind.PocketWatch,
                TrueValue = 26, KindMin = 20, KindMax = 220,
                Claims = new[] { "Solid gold", "Swiss made" },
                Blurb = "The first one's twin, says Paco.",
                Clues = new[] {
                    new Clue("Gold worn away on the edge: brass underneath",
                        new Vector3(0.045f, 0.012f, 0f), 0.25f, false, false, "Solid gold"),
                    new Clue("Movement stamped \"Genève\": a real Swiss works",
                        new Vector3(-0.02f, 0.027f, 0f), 1.2f)
                }
            };
            // Ask 150 against a Reserve of 20 and a true value of 26: nearly the whole asking
            // price is bluff.
            return new CustomerDef
            {
                Name = "Paco Barrios", Title = "the sailor, back again",
                Visit = Visit.Sell, Look = f,
                Hello = new[] { "Abuelo! You liked the last one so much, I found its twin!" },
                Pitch = "Solid gold again, swiss again. A hundred and fifty, because we're friends now.",
                Hint = "Fool me once, Paco...",
                Item = wc, Ask = 150, Reserve = 20, Patience = 4,
                Counter = "Fine, {0}. For a friend.", Deal = "Ha! You're my best customer, abuelo.",
                Walk = "Bah. Friends don't haggle like that.", Insult = "After all we've been through?",
                Caught = "...All right, all right. Twins in brass. Make me an offer anyway.",
                Wronged = "Me? Lie to a friend?"
            };
        }

        /// <summary>Word in the plaza about a day's sellers: a stolen thing first,
        /// then a lie about anything but a watch or a ring, then a cursed thing,
        /// then a lie about a watch or a ring. null when there's nothing to hear.</summary>
        public static string Rumour(List<CustomerDef> day)
        {
            // The stolen check comes first. In this file only the ring can be Stolen, so ToLower
            // yields "...a stolen diamond ring."
            foreach (var c in day) if (c.Item != null && c.Item.Stolen)
                    return "Rumour in the plaza: the Guardia Civil is asking after a stolen " + c.Item.Name.ToLower() + ".";
            // Two passes. With real false it reports lies about items whose id starts with neither
            // watch nor ring, then cursed items. With real true it reports lies about watches and
            // rings. A lying fan therefore outranks a cursed item, which outranks a lying watch. A
            // day whose only lie is Paco's gold and which holds a cursed music box yields the
            // music-box line.
            foreach (bool real in new[] { false, true })
            {
                // An item counts as lying when it has gossip and one of its clues names a claim it
                // exposes without being flagged RevealsCurse. The first such seller in list order
                // wins, so the day order set by BuildDays breaks ties.
                foreach (var c in day)
                    if (c.Item != null && s_LieRumours.TryGetValue(c.Item.Id, out var gossip)
                        && (c.Item.Id.StartsWith("watch") || c.Item.Id.StartsWith("ring")) == real)
                        foreach (var clue in c.Item.Clues)
                            if (!string.IsNullOrEmpty(clue.Exposes) && !clue.RevealsCurse)
                                return "Rumour in the plaza: " + gossip;
                if (!real)
                    foreach (var c in day)
                        if (c.Item != null && c.Item.Cursed)
                            return "Rumour in the plaza: the old women cross themselves at the name of "
                                + c.Name + ".";
            }
            // The result is null, not an empty string, when there is nothing to hear, so callers
            // must check for it.
            return null;
        }

        /// <summary>Mendoza's man looks in: what he says depends on how close the
        /// purse is to the debt.</summary>
        public static CustomerDef MendozasMan(int purse, int debt)
        {
            // Three bands: the purse at or above the debt; at least 60% of it, compared as a
            // float; or below. With a debt of 250 the middle band starts at 150, so a purse of 180
            // gives "70 short" and 149 falls to the last line.
            string news =
                purse >= debt ? $"You've been busy, old man. {Creditor} won't like that. Not one bit." :
                purse >= debt * 0.6f ? $"{debt - purse} short, I'd guess. Close. Close isn't paid." :
                $"{Creditor} says the courtyard will suit his daughter. She likes the fountain.";
            // Built fresh on each call; only the middle Hello line depends on the purse.
            return new CustomerDef
            {
                Name = "Gaspar", Title = "who works for " + Creditor, Visit = Visit.Story,
                Look = new Look { Coat = new Color(0.1f, 0.1f, 0.1f), Trim = Mats.Iron, Hat = Hat.Bowler, HatColor = Mats.Ink, Beard = true, Skin = Mats.Skin3, Height = 1.1f, Girth = 1.3f },
                Hello = new[] { $"Evening, Don José. {Creditor} asked me to look in on his house.", news, "Tomorrow evening. Have it ready." }
            };
        }

        /// <summary>Doña Remedios comes back for the candlestick: kept, she repays
        /// the loan and redeems it; sold, she grieves for it.</summary>
        public static CustomerDef RemediosReturns(bool kept, int repay)
        {
            // kept sets Redeems and picks the repayment lines. repay is only printed, so the sum
            // named is whatever the caller passes.
            return new CustomerDef
            {
                Name = "Doña Remedios", Title = "a widow from San Bernardo",
                Visit = Visit.Story, Redeems = kept,
                Look = new Look { Female = true, Coat = new Color(0.15f, 0.14f, 0.16f), Hat = Hat.Mantilla, HatColor = Mats.Ink, Skin = Mats.Skin1, Height = 0.93f, Girth = 1.05f },
                Hello = kept ? new[] {
                    "Don José. I've come for Antonio's candlestick.",
                    $"Here: {repay} reales, as we agreed. My sister sold her lace, as I promised.",
                    "God keep you. Antonio was right about you." }
                : new[] {
                    "Don José. I've come for Antonio's candlestick. I have the money.",
                    "...You sold it? To the Macarena brotherhood?",
                    "Then it lights a stranger's altar. Antonio would weep."
                }
            };
        }

        /// <summary>Mendoza comes for what's owed: 250, or the keys.</summary>
        public static CustomerDef MendozaReturns(bool paid, int purse = 0)
        {
            // paid comes from the caller, and purse only picks the wording. Paid with 360 leaves
            // 110 over, at least 100, giving the busy line. Unpaid with 230 is 20 short, within
            // 30, so the exact shortfall is named. The default purse of 0 makes an unpaid visit
            // 250 short, giving the plain line.
            string said = paid
                ? (purse - Debt >= 100 ? "...and plenty left over. Someone has been busy behind this counter."
                                       : "...Two hundred and fifty. Every real.")
                : (Debt - purse <= 30 ? $"Short. {Debt - purse} reales short. So close, old man. Close isn't paid."
                                       : "Short. As I expected.");
            // Mendoza's look is rebuilt with his Friday values, and the last Hello line states
            // whether he leaves the house or sends for the keys.
            return new CustomerDef
            {
                Name = Creditor, Title = "the moneylender", Visit = Visit.Story,
                Look = new Look { Coat = new Color(0.12f, 0.12f, 0.14f), Trim = Mats.Silver, Hat = Hat.TopHat, HatColor = Mats.Ink, Mustache = true, Skin = Mats.Skin1, Height = 1.06f, Girth = 1.25f },
                Hello = paid ? new[] { "Sunday evening, Don José. Well?", said, "Hm. Enjoy your house, old man. For now." }
                             : new[] { "Sunday evening, Don José. Well?", said, "I'll send my men for the keys in the morning." }
            };
        }
    }
}
