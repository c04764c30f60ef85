/*
 * Describes one fossil site on a body: where it may be found, how near a kerbal must come to find
 * and study it, what studying it takes and pays, and how it is drawn. Its two textures load lazily
 * on first use and are then cached. InBiome and KindLabel derive their answers from the authored
 * fields alone, with fallbacks for empty lists and blank kinds.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Daltarex
{
    // A fossil: a site on a body that a Scientist can study for science.
    public class FossilDef
    {
        public string name;
        public string displayName;
        public string body;
        public string description;
        public string silhouette;
        public string portrait;
        public string kind;               // the lifeform kind it points at
        public FossilForm form;
        public int minLevel;
        public CelestialBody celestialBody;                          // the ground it stands on

        public bool landmark;
        public bool unique;
        public float searchRadius;
        public string[] biomes = new string[0];
        public string[] evidenceFor = new string[0];
        public int evidence = 1;
        public string ageText = string.Empty;
        public Color color = new Color(0.75f, 0.7f, 0.6f);
        public float rarity = 1f;
        public float size = 1f;
        public ModelInfo model;

        public string requiredTrait = "Scientist";
        public float studyTime = 20f;
        public float scienceValue = 15f;

        /// <summary>
        /// NaN marks an unset coordinate; any test must use double.IsNaN, since NaN never equals
        /// itself.
        /// </summary>
        public double searchLat = double.NaN;
        public double searchLon = double.NaN;
        public float footprint = 1000f;
        public float loadRange = 40000f;
        public float discoverRange = 25000f;
        public float studyRange = 40f;
        public float beaconSize = 3f;
        public double heading = -1d;
        public string discoverMessage = string.Empty;
        public readonly List<Vector3> studyPoints = new List<Vector3>();

        /// <summary>
        /// Cache for the texture getters below; it starts null and fills on first access.
        /// </summary>
        private Texture2D silTex;
        private Texture2D porTex;

        /// <summary>
        /// If XenoTextures.Get returns null, the cache stays null and the lookup repeats on the
        /// next access.
        /// </summary>
        public UnityEngine.Texture2D silhouetteTex { get { return silTex ?? (silTex = XenoTextures.Get(silhouette)); } }
        public UnityEngine.Texture2D portraitTex { get { return porTex ?? (porTex = XenoTextures.Get(portrait)); } }
        /// <summary>
        /// A null or empty kind falls back to the name of the form enum value.
        /// </summary>
        public string KindLabel { get { return string.IsNullOrEmpty(kind) ? form.ToString() : kind; } }

        /// <summary>
        /// An empty biome list matches every biome, and an "any" entry does too; otherwise the
        /// normalised name must equal an entry exactly, with case counting.
        /// </summary>
        public bool InBiome(string biome)
        {
            if (biomes.Length == 0) return true;
            string b = XenoDatabase.NormBiome(biome);
            for (int i = 0; i < biomes.Length; i++)
                if (biomes[i] == b || biomes[i] == "any") return true;
            return false;
        }
    }
}
