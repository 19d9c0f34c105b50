/*
 * Plain data for a case. A Suspect owns its Topics, and each Topic holds the Lines said in answer
 * plus string ids that link it to claims, clues and flags kept elsewhere. Claim records where and
 * when a suspect says they were, and Clue records a piece of evidence and whom it implicates.
 * Nothing here checks or resolves those ids. Every field is public and mutable except in Line,
 * which is an immutable struct.
 */
using System.Collections.Generic;

namespace Game.Detective
{
    // A line of dialogue, and who says it.
    public readonly struct Line
    {
        public readonly string Speaker;
        public readonly string Text;
        public Line(string speaker, string text) { Speaker = speaker; Text = text; }
    }

    // A thing the player can put in front of a suspect.
    public sealed class Topic
    {
        public string Id;
        public string Label;              // what the player says
        public Line[] Lines;              // what the suspect answers with
        public string Requires;
        public string HiddenBy;
        public string GivesClaim;         // drops a claim on the board
        public string GivesClue;          // drops a clue on the board
        public string SetsFlag;           // remembered
        /// <summary>
        /// Present and Rebuff are reference fields with no initialiser, so they are null unless
        /// set.
        /// </summary>
        public Presentation[] Present;    // what can be shown to them
        public Line[] Rebuff;             // the reply when the wrong thing is put in front of them
        public string Animation = "Idle_Talking_Loop";      // how they act while answering
    }

    public sealed class Presentation
    {
        public string Label;              // what is shown
        public bool Correct;              // the one that makes them give it up
    }

    public sealed class Claim
    {
        public string Id;
        public string SuspectId;
        public string Place;
        /// <summary>
        /// The fraction is part of an hour, so 21.25 means 21:15.
        /// </summary>
        public float Hour;                // 21.5 = 21:30
        // A claim can say "sunlit" without naming an hour.
        public bool SaidSunlit;
        public string Quote;              // the actual words, for the dossier
    }

    public sealed class Clue
    {
        public string Id;
        public string Title;
        public string Description;
        public string Implicates;         // suspect id, or null
        public string Kind;               // "artefact" | "cctv" | "record" | "forensics"
    }

    public sealed class Suspect
    {
        public string Id;
        public string Name;
        /// <summary>
        /// First returns the text before the first space, or the whole Name if it has none. A null
        /// Name throws when read.
        /// </summary>
        public string First => Name.Split(' ')[0];
        public string Role;
        public string Greeting;           // what they say when the player walks up
        public string IdleAnimation = "Idle_Loop";          // how they stand, sit or hold themselves
        // Pronouns for lines written about them.
        public string Pronoun = "they";
        public string Possessive = "their";
        /// <summary>
        /// Topics starts as an empty list, so topics can be added without creating it first.
        /// </summary>
        public List<Topic> Topics = new List<Topic>();
    }
}
