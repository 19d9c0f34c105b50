/*
 * Builds the whole mystery as static data. Generate takes a culprit, a crime hour and a table of
 * which residents stood in sunlight, then rebuilds the shared Suspects, Claims and Clues
 * dictionaries and the premise and confession text from that table. Five personas supply names,
 * quotes and evidence wording, and the culprit's persona fills in the clue and confrontation text.
 * Every claim is honest except the culprit's and Sela's, which state the opposite of the table's
 * light. The dialogue topics connect to each other through flag and clue ids. The static
 * constructor runs Generate once with the default case, so the dictionaries are filled before
 * first use, and any later Generate call replaces all of it.
 */
using System.Collections.Generic;
using UnityEngine;
using Unity.Scripting.LifecycleManagement;

namespace Game.Detective
{
    // =========================================================================
    // THE CASE "Hour of the Shadow"
    //
    // The truth depends on the culprit, the crime hour and the per-hour truth
    // table handed to Generate. The names, the people and the weapon are the
    // same every time.
    // =========================================================================

    [NoAutoStaticsCleanup]
    public static class DetectiveCase
    {
        public const string Title = "Hour of the Shadow";

        /// <summary>
        /// FormatHour renders this as "10:30 AM" and HourWords renders it as "half past ten".
        /// </summary>
        public const float StartHour = 10.5f;

        // The five candidate crime hours, earliest to latest.
        public static readonly float[] CandidateHours = { 11f, 12f, 13f, 14f, 15f };

        /// <summary>
        /// Sela is left out. Her persona in People carries only her identity, place and quotes,
        /// with no residue, cloth, motive, lines or confession for the culprit text to draw on.
        /// </summary>
        public static readonly string[] CandidateCulprits = { "bram", "lucan", "wren", "odile" };

        /// <summary>
        /// Set by Generate. The static constructor leaves them at 13 and "bram".
        /// </summary>
        public static float CrimeHour { get; private set; }
        public static string Culprit { get; private set; }
        /// <summary>
        /// Rebuilt by Generate from the bell word and the spoken hour, for example "one" and "one
        /// o'clock" when the hour is 13.
        /// </summary>
        public static string Premise { get; private set; }

        /// <summary>
        /// Dictionaries keep no guaranteed order, so Generate walks this array to build claims and
        /// suspects in a fixed sequence. Every id here needs an entry in People, or P[id] throws
        /// KeyNotFoundException.
        /// </summary>
        public static readonly string[] Order = { "lucan", "wren", "odile", "bram", "sela" };

        /// <summary>
        /// Holds the culprit persona's confession from the last Generate call, read through
        /// Confession.
        /// </summary>
        private static string s_Confession;

        // The default case is Bram at 13:00, generated at load so Truth is
        // never empty.
        public static readonly Dictionary<string, bool> AuthoredTruthAt13 = new Dictionary<string, bool>
        {
            { "lucan", false }, { "wren", true }, { "odile", true }, { "bram", false }, { "sela", false },
        };
        /// <summary>
        /// Maps each resident id to whether their spot was in sunlight at the crime hour. Every
        /// lookup uses TryGetValue and treats a miss as false, so a missing id reads as shade.
        /// Generate copies entries in rather than keeping the caller's table.
        /// </summary>
        public static readonly Dictionary<string, bool> Truth = new Dictionary<string, bool>();

        static DetectiveCase()
        {
            // All static field initializers run before this body, including Suspects, Claims,
            // Clues and s_Numbers declared further down, so Generate finds them ready.
            Generate("bram", 13f, AuthoredTruthAt13);
        }

        /// <summary>
        /// One resident's authored text. Generate reads these fields to fill the suspect, their
        /// claim, and, when this resident is the culprit, the clues and the confrontation.
        /// </summary>
        private sealed class Persona
        {
            public string Id;
            public string Name;
            public string Role;
            public string Greeting;
            /// <summary>
            /// Stays "Idle_Loop" unless the initializer sets it, as Wren's does.
            /// </summary>
            public string Idle = "Idle_Loop";
            public string Pronoun;
            public string Possessive;

            public string Place;
            /// <summary>
            /// Both quote delegates receive the spoken hour from HourWords. Generate calls only the
            /// one that matches the light the claim states.
            /// </summary>
            public System.Func<string, string> SunQuote;  // their story when the spot is lit
            public System.Func<string, string> ShadeQuote;

            public string Garment;
            /// <summary>
            /// Like Garment, Residue, Cloth and the motive fields, this is read only from the
            /// culprit's persona, to word the witness line and the clues.
            /// </summary>
            public string Haunt;                    // where a witness saw movement, for the crime hour
            public string Residue;                  // worn into the weapon's grip
            public string Cloth;                    // of the wrapped gnomon

            public string MotiveTitle, MotiveText, MotiveShort;

            /// <summary>
            /// Read only when this persona is the culprit. CaughtLie fills the confrontation's
            /// Lines, and the Show arrays answer the sword, letter and cloth clues.
            /// </summary>
            public Line[] CaughtLie;
            public Line[] ShowSword, ShowLetter, ShowCloth;
            public string Confession;
        }

        /// <summary>
        /// Indexed by hour % 12, so index 0 is "twelve"; callers return "noon" themselves for a
        /// whole 12.
        /// </summary>
        private static readonly string[] s_Numbers = { "twelve", "one", "two", "three", "four", "five", "six", "seven", "eight", "nine", "ten", "eleven" };

        // The time, spoken: "half past three", "four o'clock".
        public static string HourWords(float hour)
        {
            int h = (int)hour;
            // Any fraction of at least a quarter counts as half past. So 13.5 and 13.75 both read
            // "half past one", while 13.2 reads "one o'clock".
            bool half = hour - h >= 0.25f;
            // Only a whole 12 reads "noon"; 12.5 falls through to "half past twelve".
            if (h == 12 && !half) return "noon";

            // h % 12 maps afternoon hours onto the table, for example 15 gives "three". The hour
            // must be zero or more, since this index goes straight into the array.
            string n = s_Numbers[h % 12];
            return half ? "half past " + n : n + " o'clock";
        }

        // Just the number, for "the bells rang three".
        public static string BellWord(float hour)
        {
            int h = (int)hour;
            // A whole or fractional 12 reads "noon", and other hours wrap: 13 gives "one" and 0
            // gives "twelve".
            return h == 12 ? "noon" : s_Numbers[h % 12];
        }

        //------------------------------------------------------------------
        // The hour as a clock reading, e.g. 13.5 -> "1:30 PM".
        //------------------------------------------------------------------
        public static string FormatHour(float hour)
        {
            // Folds any hour into the range 0 to 24, negatives included: -1 becomes 23 and 25
            // becomes 1.
            hour = ((hour % 24f) + 24f) % 24f;
            int h = (int)hour;
            // Minutes come from the fraction, rounded, so 13.5 gives 30.
            int m = Mathf.RoundToInt((hour - h) * 60f);
            // A fraction that rounds up to 60 carries into the hour. For example, 10.999 gives h =
            // 11 and m = 0, which prints "11:00 AM".
            if (m == 60) { h++; m = 0; }
            // After the carry h can reach 24 (from 23.999). h % 12 shows that as 12, and the h <
            // 24 test marks it AM, giving "12:00 AM". An hour of 0 also gives "12:00 AM", and 12
            // gives "12:00 PM".
            return (h % 12 == 0 ? 12 : h % 12) + ":" + m.ToString("00") + " " + (h >= 12 && h < 24 ? "PM" : "AM");
        }

        // =====================================================================
        // GENERATE the case for the given culprit and crime hour, copying the
        // hour's truth table into Truth and rebuilding suspects, claims and
        // clues from it.
        // =====================================================================
        public static void Generate(string culprit, float crimeHour, IDictionary<string, bool> truth)
        {
            Culprit = culprit;
            CrimeHour = crimeHour;
            // Clearing before filling means a new case never inherits light entries, suspects,
            // topics or clues from the last one.
            Truth.Clear();
            foreach (var kv in truth) Truth[kv.Key] = kv.Value;
            Suspects.Clear();
            Claims.Clear();
            Clues.Clear();

            // The three spellings of the crime hour. For 13 they are "one o'clock", "1:00 PM" and
            // "one".
            string When = HourWords(crimeHour);
            string Clock = FormatHour(crimeHour);
            string Bell = BellWord(crimeHour);
            // Personas are rebuilt on every call. C is the culprit's persona and supplies the
            // residue, cloth, motive, lie and confession text below. P[culprit] throws if culprit
            // is not one of the five ids.
            var P = People(When, Clock);
            var C = P[culprit];
            // The witness is Wren, or Odile when Wren is the culprit, so the witness is never the
            // thief.
            string Other = culprit == "wren" ? "odile" : "wren";
            // The resident who reacts to the motive letter is Lucan, or Odile when Lucan is the
            // culprit.
            string OtherDebt = culprit == "lucan" ? "odile" : "lucan";

            Premise =
                $"Yesterday, as the bells rang {Bell}, someone smashed the " +
                "Qualavo's courtyard sundial and stole its gilded gnomon, the founders' two-hundred-year-old gift. " +
                "Five residents were home. Each of them will tell you where they stood at " +
                When + ", and what the sun was doing.\n\nOne of them is lying about the light.";

            // ---- the evidence ----
            AddClue("sundial",
                "The broken sundial",
                "Knocked off its pedestal in the north courtyard. The gilded gnomon was pried out of its socket, and the bronze is scored by a narrow, hard edge, like a blade.");

            // The blade. The residue on the grip points at the culprit.
            AddClue("sword",
                "The gold-flecked sword",
                "Bram's old sword, from the rack beside his door in the west wing. " +
                $"Caught in the nicks along its edge are flecks of gold leaf. On the grip: {C.Residue}.",
                implicates: culprit, kind: "deed");

            // The letters.
            AddClue("letters",
                "Steamed-open letters",
                "Three letters by the east-wing post boxes, their wax seals lifted with steam and pressed back down badly. It's a courier's trick.",
                implicates: "sela", kind: "other");

            // The clue id stays "pawn" whatever the culprit's motive. Sela's letters topic gives
            // it by that id, and the letter topics require it.
            AddClue("pawn",
                C.MotiveTitle,
                C.MotiveText,
                implicates: culprit, kind: "motive");

            // The culprit's cloth around the stolen gnomon.
            AddClue("gnomon",
                "The gnomon, wrapped up",
                $"Pushed to the bottom of the rain barrel on the roof terrace: the " +
                $"stolen gnomon, wrapped in {C.Cloth}.",
                implicates: culprit, kind: "deed");

            // ---- claims: each suspect's account of the crime hour ----
            foreach (var id in Order)
            {
                var p = P[id];
                // A resident missing from Truth counts as standing in shade.
                bool sunlit = Truth.TryGetValue(id, out bool v) && v;
                // Only the culprit and Sela claim the opposite of their real light. In the default
                // case Bram and Sela stood in shade but both say sunlit, Wren and Odile truthfully
                // say sunlit, and Lucan truthfully says shade.
                bool same = id == culprit || id == "sela" ? !sunlit : sunlit;
                bool want = same;

                // Claims are keyed by suspect id, and ClaimTopic reads them later, so this loop
                // must finish before any topic is built.
                Claims[id] = new Claim
                {
                    Id = id,
                    SuspectId = id,
                    Place = p.Place,
                    Hour = crimeHour,
                    SaidSunlit = want,
                    Quote = want ? p.SunQuote(When) : p.ShadeQuote(When),
                };
            }

            // The people.
            foreach (var id in Order)
            {
                // Suspects are created fresh here, after the claims exist. All topics below attach
                // to these new objects.
                var p = P[id];
                Suspects[id] = new Suspect { Id = id, Name = p.Name, Role = p.Role,
                                             Greeting = p.Greeting, IdleAnimation = p.Idle,
                                             Pronoun = p.Pronoun, Possessive = p.Possessive};
            }

            // ---- the conversations ----

            // Lucan.
            var L = Suspects["lucan"];
            L.Topics.Add(new Topic
            {
                Id = "what", Label = "What happened here?",
                Lines = new[]
                {
                    new Line("lucan", $"Yesterday, as the bells rang {Bell}, someone took a blade to our sundial and made off with the gnomon. It's gold leaf over bronze, and two hundred years old."),
                    new Line("lucan", "I sent for you because everyone in this house is my friend, and one of them is a thief."),
                    new Line("lucan", "Be quick, inspector. Whoever did it will be gone by sundown."),
                },
            });
            // Reading this topic sets knows_orrery.
            L.Topics.Add(new Topic
            {
                Id = "orrery", Label = "How does the orrery work?",
                Lines = new[]
                {
                    new Line("lucan", $"This orrery was built for this courtyard and no other. Turn its hands and the sun turns with them, and the light falls exactly as it fell."),
                    new Line("lucan", "When someone tells you where they stood and what the sun was doing, set the hour here, then go and stand where they stood. The light doesn't lie."),
                    new Line("lucan", "Step up to it and press E, then turn the hours with A and D."),
                },
                SetsFlag = "knows_orrery",
            });
            // Every suspect gets a "where" topic that quotes their claim and hands it over through
            // GivesClaim.
            L.Topics.Add(ClaimTopic("lucan", When));

            // Wren.
            var W = Suspects["wren"];
            W.Topics.Add(new Topic
            {
                Id = "who", Label = "What do you do here?",
                Lines = new[]
                {
                    new Line("wren", "I fix what breaks, sweep what falls and feed the cats. I've done it for twenty years, and I've never had to sweep up gold before."),
                },
            });
            W.Topics.Add(ClaimTopic("wren", When));

            // Odile.
            var O = Suspects["odile"];
            O.Topics.Add(new Topic
            {
                Id = "who", Label = "Who are you?",
                Lines = new[]
                {
                    new Line("odile", "Odile. I paint the light in this courtyard, so I know it better than anyone except Lucan and his clockwork. That's my sundial on the easel, from last spring."),
                },
            });
            O.Topics.Add(ClaimTopic("odile", When));

            // Bram.
            var B = Suspects["bram"];
            B.Topics.Add(new Topic
            {
                Id = "who", Label = "Who are you?",
                Lines = new[]
                {
                    new Line("bram", "Bram Holt. I spent twenty years walking the border forests, and now I walk up and down stairs. What do you want?"),
                },
            });
            B.Topics.Add(ClaimTopic("bram", When));
            B.Topics.Add(new Topic
            {
                Id = "saw", Label = "Did you see anything?",
                Lines = new[]
                {
                    new Line("bram", "Ask the courier. Sela's always creeping about where she shouldn't be, poking into other people's business."),
                },
            });

            // Sela.
            var S2 = Suspects["sela"];
            S2.Topics.Add(new Topic
            {
                Id = "who", Label = "Who are you?",
                Lines = new[]
                {
                    new Line("sela", "Sela. I carry the post for the whole quarter, letters in and letters out. I rent the room by the entrance."),
                },
            });
            S2.Topics.Add(ClaimTopic("sela", When));
            // This answer disappears once her letters topic sets sela_confessed.
            S2.Topics.Add(new Topic
            {
                Id = "saw", Label = "Did you see anything?",
                Lines = new[]
                {
                    new Line("sela", "No. I told you, I was reading."),
                },
                HiddenBy = "sela_confessed",
            });

            // ---------------- the witness ----------------
            var R = Suspects[Other];
            Line eyes = new Line(Other, $"Just before the bells I saw someone moving {C.Haunt}. {Cap(C.Garment)}, I think, but I only caught the back of them.");
            Line crash = new Line(Other, "Then came the crash, and by the time I looked down they were gone.");
            Line barrel = new Line(Other, $"And someone's been up on the roof terrace since. There were fresh footprints in the dust, right up to the old rain barrel.");
            // Reading the witness's account sets barrel_hint. Only Wren or Odile can be the
            // witness, and Bram and Sela already have "saw" topics of their own, so no suspect
            // ends up with two.
            R.Topics.Add(new Topic { Id = "saw", Label = "Did you see anything?", Lines = new[] { eyes, crash, barrel }, SetsFlag = "barrel_hint" });

            // The sun_rule flag always has exactly one source. When Wren is the witness, Odile
            // gives it. Otherwise Wren gives it under a separate "tip" id, because Odile then
            // already holds the witness's "saw" topic.
            if (Other == "wren")
            {
                O.Topics.Add(new Topic { Id = "saw", Label = "Did you see anything?", Lines = new[]
                {
                    new Line("odile", $"I heard it. It was a crack like a bell splitting, right as the hour struck. I looked down and saw nothing but the sundial on its side."),
                    new Line("odile", "Here's a painter's tip for free. In the mornings the sun lights the west wing. After noon it swings across to us on the east side, and the west goes into shadow."),
                }, SetsFlag = "sun_rule" });
            }
            else
            {
                W.Topics.Add(new Topic { Id = "tip", Label = "Anything else about the light?", Lines = new[]
                {
                    new Line("wren", "Only what twenty years of sweeping teaches you. Mornings, the sun's on the west wing. Afternoons, it swings round to the east, and the west goes cold."),
                }, SetsFlag = "sun_rule" });
            }

            // Once the gnomon clue is held, the witness recognises the culprit's cloth.
            R.Topics.Add(new Topic
            {
                Id = "cloth", Label = "Show the wrapped gnomon", Requires = "gnomon",
                Lines = new[]
                {
                    new Line(Other, "In the rain barrel? It was right under our noses all morning."),
                    new Line(Other, $"That's {C.Cloth}. There's only one person in this house who'd have that to hand."),
                },
            });

            // ---------------- the debt-haver ----------------
            Suspects[OtherDebt].Topics.Add(new Topic
            {
                Id = "pawn", Label = "Show the letter about money", Requires = "pawn",
                Lines = new[]
                {
                    new Line(OtherDebt, C.Name.Split(' ')[0] + "? I knew money was tight in that corner of the house. I didn't know it was this tight."),
                },
            });

            // The sword's owner, when he is not the culprit.
            if (culprit != "bram")
            {
                // Bram gets this reaction only when he is innocent. When he is the culprit, his
                // "sword" topic comes from his ShowSword lines below, so he never holds two.
                B.Topics.Add(new Topic
                {
                    Id = "sword", Label = "Show the gold-flecked sword", Requires = "sword",
                    Lines = new[]
                    {
                        new Line("bram", $"Someone's had my sword off the rack. Look at the grip: {C.Residue}."),
                        new Line("bram", "I keep that blade clean. Find whose hands look like that, and you've found your thief."),
                    },
                });
            }

            // ---------------- the culprit ----------------
            var culc = Suspects[culprit];
            // The confrontation names the true light from Truth, which is the opposite of what the
            // culprit claimed. In the default case this is "in shadow".
            string culpritSun = Truth.TryGetValue(culprit, out bool cs) && cs ? "in full sun" : "in shadow";

            // Shown once contradiction_culprit is set, and hidden again after the topic itself
            // sets cracked_culprit. Only the presentation of the true light is marked Correct. The
            // colour tag is TextMeshPro rich text.
            culc.Topics.Add(new Topic
            {
                Id = "lie", Label = $"<color=#F2B854>CONFRONT</color>  Your alibi fails at {Clock}",
                Requires = "contradiction_" + culprit, HiddenBy = "cracked_" + culprit,
                Present = new Presentation[] {
                    new Presentation { Label = "The broken sundial" },
                    new Presentation { Label = $"The light at your spot: {culpritSun} at {Clock}", Correct = true },
                    new Presentation { Label = "Sela's word against yours" },
                },
                Rebuff = new[] { new Line(culprit, "That proves nothing about me, inspector. Come back when you have something real.") },
                Lines = C.CaughtLie,
                SetsFlag = "cracked_" + culprit,
                Animation = "Hit_Chest",
            });
            // These three use the culprit's own reactions, under the same ids and clue
            // requirements as the other residents' evidence topics.
            culc.Topics.Add(new Topic { Id = "sword", Label = "Show the gold-flecked sword", Requires = "sword", Lines = C.ShowSword });
            culc.Topics.Add(new Topic { Id = "pawn", Label = "Show the letter about money", Requires = "pawn", Lines = C.ShowLetter });
            culc.Topics.Add(new Topic { Id = "cloth", Label = "Show the wrapped gnomon", Requires = "gnomon", Lines = C.ShowCloth });

            // Sela's own lie: `sela_confessed` hides it once she has talked.
            bool p_selaSun = Truth.TryGetValue("sela", out bool pv) && pv;
            // Sela's real light, the opposite of her claim. In the default case this gives "in
            // shadow at 1:00 PM".
            string selaSunTerm = p_selaSun ? "in full sun" : "in shadow";

            var selaS = Suspects["sela"];
            // Needs contradiction_sela like the culprit's confrontation, but sets no flag of its
            // own. It disappears only when sela_confessed is set.
            selaS.Topics.Add(new Topic
            {
                Id = "lie", Label = $"<color=#F2B854>CONFRONT</color>  That bench was {selaSunTerm} at {Clock}",
                Requires = "contradiction_sela", HiddenBy = "sela_confessed",
                Present = new Presentation[] {
                    new Presentation { Label = $"The light at the bench: {selaSunTerm} at {Clock}", Correct = true },
                    new Presentation { Label = "Bram says you creep about" },
                    new Presentation { Label = "The broken sundial" },
                },
                Rebuff = new[] { new Line("sela", "Gossip and broken bronze. Is that all you have?") },
                Lines = new[]
                {
                    new Line("sela", "Then I have the time wrong. Leave it, inspector. Please."),
                    new Line("", "She looks toward the east-wing stairs."),
                },
                Animation = "Hit_Chest",
            });
            // Showing the letters makes Sela name the culprit and the sender of their letter, and
            // gives the "pawn" motive clue. It also sets sela_confessed, which hides this topic,
            // her confrontation and her "saw" answer.
            selaS.Topics.Add(new Topic
            {
                Id = "letters", Label = "Show the steamed-open letters",
                Requires = "letters", HiddenBy = "sela_confessed",
                Lines = new[]
                {
                    new Line("sela", $"...Fine. Fine! I wasn't at the sundial. I was upstairs at the east-wing post boxes, steaming open letters. It's a bad habit. I like knowing things."),
                    new Line("sela", $"But I'll tell you what I learned. One of them was to {P[culprit].Name}, from {P[culprit].MotiveShort}."),
                    new Line("sela", $"Here, take it. I didn't steal anyone's sundial."),
                },
                GivesClue = "pawn",
                SetsFlag = "sela_confessed",
            });
            // Stored last. Confession then returns this culprit's text until the next Generate.
            s_Confession = C.Confession;
        }

        public static string Confession => s_Confession;

        // ---------------- bookkeeping the topics share ----------------

        public static readonly Dictionary<string, Suspect> Suspects = new Dictionary<string, Suspect>();
        /// <summary>
        /// Keyed by suspect id and filled only by the claims loop in Generate.
        /// </summary>
        public static readonly Dictionary<string, Claim> Claims = new Dictionary<string, Claim>();
        /// <summary>
        /// Keyed by clue id. AddClue replaces any earlier clue with the same id.
        /// </summary>
        public static readonly Dictionary<string, Clue> Clues = new Dictionary<string, Clue>();

        /// <summary>
        /// Must run after the claims loop, since Claims[suspectId] throws for an id not yet added.
        /// </summary>
        private static Topic ClaimTopic(string suspectId, string when)
        {
            Claim c = Claims[suspectId];
            return new Topic
            {
                Id = "where", Label = "Where were you at " + when + "?",
                Lines = new[] { new Line(suspectId, c.Quote) },
                GivesClaim = suspectId,
            };
        }

        /// <summary>
        /// With the defaults, a clue points at no one and has kind "other".
        /// </summary>
        private static void AddClue(string id, string title, string description, string implicates = "", string kind = "other")
        {
            Clues[id] = new Clue { Id = id, Title = title, Description = description, Implicates = implicates, Kind = kind };
        }

        /// <summary>
        /// Returns a new dictionary on every call, keyed by the five ids in Order. Each persona
        /// sits in its own block so the local name P can be reused.
        /// </summary>
        private static Dictionary<string, Persona> People(string When, string Clock)
        {
            var people = new Dictionary<string, Persona>();
            {
                var P = people["lucan"] = new Persona
                {
                    Id = "lucan", Name = "Lucan Merrow", Role = "Keeper of the Orrery",
                    Pronoun = "he", Possessive = "his",
                    Greeting = "Inspector. Thank you for coming so quickly.",
                    Place = "Beside the orrery, second floor",
                    ShadeQuote = t => $"Right here, winding the orrery, as I do at {t} every day. The gallery roof keeps this spot in shade at that hour.",
                    SunQuote = t => $"Right here, winding the orrery. At {t} the sun was full on its brass. I had to squint to read the dials.",
                    Garment = "a long grey coat",
                    Haunt = "along the second-floor gallery toward the orrery",
                    Residue = "a thumbprint of black clock oil, the kind Lucan uses on the orrery's gears",
                    Cloth = "the orrery's own velvet dust-cover",
                    MotiveTitle = "A collector's offer",
                    MotiveText = "A letter to Lucan Merrow from a collector in the capital: \"Two hundred gold for the Qualavo gnomon, delivered quietly, and no questions asked.\"",
                    MotiveShort = "a collector in the capital, offering two hundred gold for the gnomon",
                    CaughtLie = new[]
                    {
                        new Line("lucan", "The orrery is never wrong. I built half of it myself."),
                        new Line("lucan", "...Very well. It would be shade there. I must have been... elsewhere. Briefly."),
                        new Line("", "His eyes drift up toward the roof terrace, then snap back."),
                    },
                    ShowSword = new[] { new Line("lucan", "Clock oil? Half the house borrows my oil can. That proves nothing, inspector.") },
                    ShowLetter = new[] { new Line("lucan", "Collectors write to me every month. I have never answered one."), new Line("", "He folds his hands to keep them still.") },
                    ShowCloth = new[] { new Line("lucan", "That cover went missing weeks ago. Anyone could have taken it."), new Line("", "He doesn't look at it.") },
                    Confession =
                        "Lucan Merrow takes off his spectacles and polishes them for a long time.\n\n" +
                        "<i>“I sent for you because a keeper who doesn't report a theft is the first one suspected. I thought the orrery would only show you the truth I wanted.”</i>\n\n" +
                        "<i>“I forgot it shows everyone the same sun.”</i>",
                };
            }

            {
                var P = people["wren"] = new Persona
                {
                    Id = "wren", Name = "Wren Calloway", Role = "Caretaker",
                    Pronoun = "she", Possessive = "her",
                    Idle = "Fixing_Kneeling",
                    Greeting = "Mind the glass, inspector. I've not finished sweeping.",
                    Place = "The roof terrace, top floor, south end",
                    SunQuote = t => $"Up on the roof terrace, sweeping, at {t}. The sun was on me like a baker's oven, with not a scrap of shade.",
                    ShadeQuote = t => $"Up on the roof terrace, sweeping, at {t}. The chimneys had the south end in shade, cool as a cellar.",
                    Garment = "a canvas work apron",
                    Haunt = "up the stairs to the roof with a long bundle under one arm",
                    Residue = "grey lamp-soot and drips of candle wax, from someone who tends the lamps",
                    Cloth = "one of the caretaker's sackcloth sweeping rags",
                    MotiveTitle = "A moneylender's notice",
                    MotiveText = "A letter to Wren Calloway from a moneylender: \"The debt on your mother's house falls due this month. Gold, or the house.\"",
                    MotiveShort = "a moneylender, calling in the debt on her mother's house",
                    CaughtLie = new[]
                    {
                        new Line("wren", "I've swept that roof every day for twenty years. I know where the shade falls."),
                        new Line("wren", "...So I misremember. I'm up and down those stairs fifty times a day."),
                        new Line("", "She glances at the roof stairs, then at her broom."),
                    },
                    ShowSword = new[] { new Line("wren", "Wax and soot? I light every lamp in this house. Everything I touch looks like that.") },
                    ShowLetter = new[] { new Line("wren", "That's my mother's house. That's not your business."), new Line("", "Her knuckles whiten on the broom.") },
                    ShowCloth = new[] { new Line("wren", "One of my rags. They go missing all the time."), new Line("", "She won't meet your eyes.") },
                    Confession =
                        "Wren Calloway sets down her broom, very carefully, as if it might break.\n\n" +
                        "<i>“Twenty years I've swept this courtyard. I thought that gnomon owed me one bad month.”</i>\n\n" +
                        "<i>“I never thought anyone would check the light. I just thought they'd check the floors.”</i>",
                };
            }

            {
                var P = people["odile"] = new Persona
                {
                    Id = "odile", Name = "Odile Marchetti", Role = "Painter",
                    Pronoun = "she", Possessive = "her",
                    Greeting = "Careful, that paint's still wet.",
                    Place = "Odile's easel, east wing, top floor",
                    SunQuote = t => $"At my easel. At {t} the sun was full on my canvas.",
                    ShadeQuote = t => $"At my easel, in the shade, at {t}. I never paint in direct sun. It bleaches the colours.",
                    Garment = "a paint-smeared smock",
                    Haunt = "across the top floor of the east wing",
                    Residue = "a smear of ultramarine paint, still tacky",
                    Cloth = "a turpentine rag crusted with ultramarine",
                    MotiveTitle = "A landlord's warning",
                    MotiveText = "A letter to Odile Marchetti from a gallery in the lower town: \"Your rent is three months late. Bring gold, or we sell your canvases.\"",
                    MotiveShort = "her gallery, threatening to sell her canvases over three months of rent",
                    CaughtLie = new[]
                    {
                        new Line("odile", "I paint the light in this courtyard. I would know."),
                        new Line("odile", "...Perhaps I was cleaning brushes inside. Painters lose track of hours."),
                        new Line("", "She wipes her hands on her smock, though they are already clean."),
                    },
                    ShowSword = new[] { new Line("odile", "Ultramarine. Everyone in this house has some on them, after the mural.") },
                    ShowLetter = new[] { new Line("odile", "Every painter owes rent. That makes us poor, not thieves."), new Line("", "Her voice wavers on the last word.") },
                    ShowCloth = new[] { new Line("odile", "A rag is a rag."), new Line("", "She doesn't look at it.") },
                    Confession =
                        "Odile Marchetti looks at her easel for a long time.\n\n" +
                        "<i>“They were going to sell my canvases. Ten years of this courtyard's light, for three months' rent.”</i>\n\n" +
                        "<i>“I painted that sundial a hundred times. I should have known its shadow would find me.”</i>",
                };
            }

            {
                var P = people["bram"] = new Persona
                {
                    Id = "bram", Name = "Bram Holt", Role = "Retired Ranger",
                    Pronoun = "he", Possessive = "his",
                    Greeting = "Another visitor. Wonderful.",
                    Place = "Bram's balcony, west wing, second floor",
                    SunQuote = t => $"On my balcony, oiling my bowstring, with the sun warm on my back the whole hour. Around {t}, same as every day.",
                    ShadeQuote = t => $"On my balcony at {t}, oiling my bowstring in the shade. Sun's bad for the string.",
                    Garment = "ranger's green",
                    Haunt = "along the west gallery on the second floor",
                    Residue = "nothing but the shape of one hand, worn into the leather over years: Bram's",
                    Cloth = "waxed green ranger's cloth",
                    MotiveTitle = "A pawnbroker's demand",
                    MotiveText = "A letter to Bram Holt from a pawnbroker in the lower town: \"Bring the gold by the new moon, or we take what you owe in other ways.\"",
                    MotiveShort = "a pawnbroker in the lower town who wants gold, and soon",
                    CaughtLie = new[]
                    {
                        new Line("bram", "Then your clockwork's wrong."),
                        new Line("bram", "...Or I've got my hours muddled. Maybe it was the morning I was out there. That doesn't make me a thief."),
                        new Line("", "His eyes flick up toward the roof terrace, then away."),
                    },
                    ShowSword = new[] { new Line("bram", "That's my old blade, yes. It hangs on the rack by my door, and anyone could take it down.") },
                    ShowLetter = new[] { new Line("bram", "So now we're reading my post, are we?"), new Line("bram", "A man's debts are his own business, inspector.") },
                    ShowCloth = new[] { new Line("bram", "There's plenty of green cloth in the world."), new Line("", "He doesn't look at it.") },
                    Confession =
                        "Bram Holt sits down heavily on the stairs.\n\n" +
                        "<i>“The pension stopped. The debts didn't. I thought it was just a bit of gold on a stick, and the sun would keep shining without it.”</i>\n\n" +
                        "<i>“I never thought anyone could check the light.”</i>",
                };
            }

            {
                // Sela's persona fills only the identity, place and quote fields, so she can be a
                // suspect and a claimant but not the culprit.
                people["sela"] = new Persona
                {
                    Id = "sela", Name = "Sela Ashdown", Role = "Courier",
                    Pronoun = "she", Possessive = "her",
                    Greeting = "If this is about the sundial, I already told Lucan everything.",
                    Place = "The bench by the sundial",
                    SunQuote = t => $"On the bench by the sundial, reading in the sun. I heard the crash at {t} and ran.",
                    ShadeQuote = t => $"On the bench by the sundial, reading in the shade of the arches. I heard the crash at {t} and ran.",
                };
            }
            return people;
        }

        /// <summary>
        /// Upper-cases only the first character, using the invariant culture. Null or empty input
        /// comes back unchanged.
        /// </summary>
        private static string Cap(string s) => string.IsNullOrEmpty(s) ? s : char.ToUpperInvariant(s[0]) + s.Substring(1);
    }

    /// <summary>
    /// A scene target bound to one clue id. It names the clue in its interaction prompt and hands
    /// the id to the game when used.
    /// </summary>
    public sealed class DetectiveClue : DetectiveTarget
    {
        /// <summary>
        /// The id handed to the game on interaction. The verb and noun only shape the prompt text.
        /// </summary>
        [SerializeField]
        private string m_ClueId;

        [SerializeField]
        private string m_Verb = "Examine";

        [SerializeField]
        private string m_Noun = "it";

        public string ClueId => m_ClueId;

        /// <summary>
        /// Before the clue is held, the prompt joins verb and noun, for example "Examine it" with
        /// the defaults. Afterwards it reads "Look again at it".
        /// </summary>
        public override string Prompt(DetectiveGame game) =>
            game.HasClue(m_ClueId) ? $"Look again at {m_Noun}" : $"{m_Verb} {m_Noun}";

        /// <summary>
        /// Every interaction calls FindClue with the same id, whether or not the clue is already
        /// held.
        /// </summary>
        public override void Interact(DetectiveGame game) => game.FindClue(m_ClueId);
    }
}
