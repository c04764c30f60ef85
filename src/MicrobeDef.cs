using UnityEngine;

namespace Daltarex
{
    // A microbial species, filed under a clade.
    public class MicrobeDef
    {
        public string name;
        public string category;
        public string homePlanet;
        public string[] biomes = new string[0];
        // The microbes this one lives on.
        public string[] consumes = new string[0];
        public string flavorText;
        public string icon;
        public string hazard;
        public string situation;
        public float scienceValue = 0f;

        // The clade above it.
        public CladeDef parentClade;

        public Texture2D iconTex;

        /// <summary>
        /// Everything except Debris and Unknown counts as life, so a null or unrecognised category
        /// counts as life too, including Fossil.
        /// </summary>
        public bool IsLife { get { return category != "Debris" && category != "Unknown"; } }
        /// <summary>
        /// A fossil microbe still passes IsLife, because only Debris and Unknown are excluded.
        /// </summary>
        public bool IsMicrofossil { get { return category == "Fossil"; } }
    }
}
