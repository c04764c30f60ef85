/*
 * Builds a forest definition from a config node. Parse starts from the field defaults, overrides
 * them with any values the node supplies, and reads each SPECIES child node into the species list.
 * Link later turns the stored lifeform names into definitions through a lookup the caller passes
 * in. Parse must run before Link, because Link reads only the names Parse stored.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Daltarex {
    public class ForestDef {
        public float radius = 500f;
        public float spacing = 6.6f;
        public float lift = 1.3f;
        public float propDensity = 1f;
        public float entranceBearing = -1f;
        public string kit, bridge, spring, texDir;
        public int seed;

        public float nearRange = 50f;
        public float midRange = 190f;
        public float propRange = 100f;
        public float colliderRange = 60f;
        public float groundFine = 110f;
        public float groundMid = 320f;
        public float groundCoarse = 700f;
        public float floorTile = 6f;
        public float leafRate = 26f;

        public string fernLifeform, shrubLifeform, reedLifeform, elderFossil;
        public LifeformDef fernDef, shrubDef, reedDef;
        public readonly List<ForestSpeciesDef> species = new List<ForestSpeciesDef>();

        public static ForestDef Parse(ConfigNode n, string lairName) {
            var d = new ForestDef();
            d.kit = n.GetValue("kit");
            d.bridge = n.GetValue("bridge");
            d.spring = n.GetValue("spring");
            // With no "textures" value, the kit path up to its last '/' is used instead, so kit
            // "a/b/tree" gives "a/b". A kit with no slash gives an empty string, because
            // LastIndexOf returns -1 and Max clamps it to 0.
            d.texDir = n.GetValue("textures") ?? (string.IsNullOrEmpty(d.kit)
                ? string.Empty : d.kit.Substring(0, Math.Max(0, d.kit.LastIndexOf('/'))));
            // Each TryGetValue below replaces the field's default only when the node supplies that
            // key.
            n.TryGetValue("radius", ref d.radius);
            n.TryGetValue("spacing", ref d.spacing);
            n.TryGetValue("lift", ref d.lift);
            n.TryGetValue("propDensity", ref d.propDensity);
            n.TryGetValue("entranceBearing", ref d.entranceBearing);
            // Masking off the sign bit keeps the derived seed non-negative. It is set before the
            // "seed" lookup, so an explicit seed in the node wins.
            d.seed = (int)(XenoHash.Hash(lairName) & 0x7fffffff);
            n.TryGetValue("seed", ref d.seed);
            n.TryGetValue("nearRange", ref d.nearRange);
            n.TryGetValue("midRange", ref d.midRange);
            n.TryGetValue("propRange", ref d.propRange);
            n.TryGetValue("colliderRange", ref d.colliderRange);
            n.TryGetValue("groundFine", ref d.groundFine);
            n.TryGetValue("groundMid", ref d.groundMid);
            n.TryGetValue("groundCoarse", ref d.groundCoarse);
            n.TryGetValue("floorTile", ref d.floorTile);
            n.TryGetValue("leafRate", ref d.leafRate);
            d.elderFossil = n.GetValue("elderFossil");
            d.fernLifeform = n.GetValue("fernLifeform");
            d.shrubLifeform = n.GetValue("shrubLifeform");
            d.reedLifeform = n.GetValue("reedLifeform");
            foreach (ConfigNode sn in n.GetNodes("SPECIES")) {
                // When "model" is missing, it falls back to the species name.
                var sp = new ForestSpeciesDef {
                    name = sn.GetValue("name"),
                    model = sn.GetValue("model") ?? sn.GetValue("name"),
                    lifeform = sn.GetValue("lifeform") };
                sn.TryGetValue("weight", ref sp.weight);
                sn.TryGetValue("wet", ref sp.wet);
                sn.TryGetValue("high", ref sp.high);
                sn.TryGetValue("edge", ref sp.edge);
                sn.TryGetValue("pathside", ref sp.pathside);
                sn.TryGetValue("cluster", ref sp.cluster);
                sn.TryGetValue("minScale", ref sp.minScale);
                sn.TryGetValue("maxScale", ref sp.maxScale);
                sn.TryGetValue("footprint", ref sp.footprint);
                sn.TryGetValue("variants", ref sp.variants);
                sn.TryGetValue("trunkRadius", ref sp.trunkRadius);
                sn.TryGetValue("trunkHeight", ref sp.trunkHeight);
                // Species without a name are dropped, even after all their fields were read.
                if (!string.IsNullOrEmpty(sp.name)) d.species.Add(sp);
            }
            return d;
        }

        /// <summary>Wires every named reference to its def.</summary>
        public void Link(Func<string, LifeformDef> find) {
            // Only species with a lifeform name get a lookup. If find returns null, def becomes
            // null.
            foreach (ForestSpeciesDef sp in species)
                if (!string.IsNullOrEmpty(sp.lifeform)) sp.def = find(sp.lifeform);
            // An empty name leaves that def as it was, so a second Link call keeps earlier results
            // for unnamed entries.
            if (!string.IsNullOrEmpty(fernLifeform)) fernDef = find(fernLifeform);
            if (!string.IsNullOrEmpty(shrubLifeform)) shrubDef = find(shrubLifeform);
            if (!string.IsNullOrEmpty(reedLifeform)) reedDef = find(reedLifeform);
        }
    }
}
