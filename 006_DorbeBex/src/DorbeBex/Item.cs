/*
 * Serializable data for listed items and their clues. The Clue constructor defaults to factor 1,
 * no lamp, no curse and a null Exposes. ItemDef's Claims and Clues start as empty arrays rather
 * than null, so code can iterate them without null checks.
 */
using UnityEngine;

namespace DorbeBex
{
    /// <summary>A clue on an item: a label, a spot to inspect, whether it needs the lamp, whether it reveals a curse, what it exposes, and its effect on value.</summary>
    [System.Serializable]
    public class Clue
    {
        public string Label;
        public bool NeedsLamp;
        public bool RevealsCurse;
        public Vector3 Spot;
        public float ValueFactor = 1f;
        public string Exposes;
        public Clue(string label, Vector3 spot, float factor = 1f, bool lamp = false, bool curse = false, string exposes = null)
        { Label = label; Spot = spot; ValueFactor = factor; NeedsLamp = lamp; RevealsCurse = curse; Exposes = exposes; }
    }

    /// <summary>
    /// One listed item: kind, a small blurb, a true antique value (the assessment
    /// target), optional curse, legend, stolen flag, and clues that may reveal it.
    /// </summary>
    [System.Serializable]
    public class ItemDef
    {
        public string Id, Name;
        public ItemKind Kind;
        public string Blurb;
        /// <summary>
        /// The target value that assessment aims at.
        /// </summary>
        public int TrueValue;
        public bool Cursed;
        public string CurseName;
        public string Legend;
        public bool Stolen;
        /// <summary>
        /// Bounds stored alongside Kind.
        /// </summary>
        public int KindMin, KindMax;
        /// <summary>Identity lines claimed about the item.</summary>
        public string[] Claims = System.Array.Empty<string>();
        public Clue[] Clues = System.Array.Empty<Clue>();
        public Color Tint = Color.white;
    }
}
