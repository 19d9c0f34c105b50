/*
 * Plain data for a character's appearance: flags for hat and features, colours defaulting to Mats
 * values, and Height and Girth defaulting to 1.
 */
using UnityEngine;

namespace DorbeBex
{
    /// <summary>How a character is dressed and built.</summary>
    public class Look
    {
        public Hat Hat;
        public bool Mustache;
        public bool Beard;
        public bool Female;
        public bool EyePatch;
        public Color Skin = Mats.Skin1;
        public Color Coat = Mats.Ink;
        public Color Trim = Mats.Gold;
        public Color HatColor = Mats.Ink;
        public Color Hair = Mats.Ink;
        public float Height = 1f;
        public float Girth = 1f;
    }
}
