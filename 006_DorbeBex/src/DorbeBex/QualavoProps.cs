/*
 * Holds inspector-assigned objects, materials and fonts, and exposes the most recently awakened
 * instance through Instance, which is null until some QualavoProps has run Awake.
 */
using UnityEngine;

namespace DorbeBex
{
    // Scene-assigned props, materials and fonts for the atrium.
    public class QualavoProps : MonoBehaviour
    {
        public GameObject ManekiNeko;
        public Material PaintingMat;
        public static QualavoProps Instance { get; private set; }
        public GameObject Candles;
        public GameObject SideTable;
        public GameObject Box;
        public GameObject Letter;
        public Material WoodMat;
        public Font Serif;
        public Font Script;

        void Awake() { Instance = this; }
    }
}
