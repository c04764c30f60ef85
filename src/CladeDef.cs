using System.Collections.Generic;
using UnityEngine;

namespace Daltarex
{
    // A clade: a branch of the tree of life, holding microbes, child clades and Lifeforms.
    public class CladeDef
    {
        public string name;
        public string displayName;
        public string rank;
        public string parent;             // the clade above it
        public string biosphere;
        public string description;
        public Color color = new Color(0.6f, 0.8f, 0.6f);
        public string era;
        public string[] microbeNames = new string[0];
        public string[] microbeCategories = new string[0];
        public bool grouping;
        /// <summary>
        /// Two identified members reveal a clade by default.
        /// </summary>
        public int revealThreshold = 2;
        /// <summary>
        /// Depth is stored rather than computed, so it has to be kept in step with parentClade.
        /// </summary>
        public int depth;
        // The microbes filed directly beneath this clade.
        public readonly List<MicrobeDef> microbes = new List<MicrobeDef>();

        public CladeDef parentClade;
        public readonly List<CladeDef> childClades = new List<CladeDef>();

        /// <summary>
        /// Lifeforms filed under this clade, kept apart from microbes and child clades.
        /// </summary>
        public readonly List<LifeformDef> species = new List<LifeformDef>();
    }
}
