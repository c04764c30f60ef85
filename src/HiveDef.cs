/*
 * Turns HIVE config nodes into placement and defence settings for structures on a body, along with
 * the lifeform groups they hold. HiveDef.Parse reads scalar values over the field defaults and
 * repairs inverted ranges. It then collects weighted MODEL paths and RESIDENT and WAVE groups
 * through HiveGroup.Parse, skipping entries that lack a path or a lifeform. PickModel later
 * chooses one model path from a uniform roll.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Daltarex
{
    /// <summary>A lifeform and a count range for a hive's residents or defence waves.</summary>
    public class HiveGroup
    {
        public string lifeform;
        /// <summary>
        /// The defaults give exactly one creature per group, and Parse holds every at 1 or more.
        /// </summary>
        public int min = 1, max = 1, every = 1;
        public float leash = 120f;
        public float chance = 1f;

        public LifeformDef Def
        {
            // Returns null both when no lifeform is named and when the name is not in
            // XenoDatabase.Lifeforms.
            get { LifeformDef d; return lifeform != null && XenoDatabase.Lifeforms.TryGetValue(lifeform, out d) ? d : null; }
        }

        public static HiveGroup Parse(ConfigNode n)
        {
            HiveGroup g = new HiveGroup { lifeform = n.GetValue("lifeform") };
            // A group without a lifeform is rejected here, and HiveDef.Parse drops the null.
            if (string.IsNullOrEmpty(g.lifeform)) return null;
            string count = n.GetValue("count");
            // count is either "min" or "min,max": "3" gives 3..3, "2,5" gives 2..5, and "5,2"
            // gives 5..5 because max is raised to min. A negative min becomes 0, and an unparsable
            // part leaves the earlier values in place.
            if (!string.IsNullOrEmpty(count))
            {
                string[] p = count.Split(',');
                if (p.Length > 0 && int.TryParse(p[0].Trim(), out int a)) g.min = g.max = Math.Max(0, a);
                if (p.Length > 1 && int.TryParse(p[1].Trim(), out int b)) g.max = Math.Max(g.min, b);
            }
            n.TryGetValue("leash", ref g.leash);
            n.TryGetValue("chance", ref g.chance);
            n.TryGetValue("every", ref g.every);
            g.every = Math.Max(1, g.every);
            return g;
        }
    }

    /// <summary>A named structure placed on a planet, loaded from HIVE nodes: weighted models,
    /// placement settings, resident groups, and defence waves with their own hit points and armour.</summary>
    public class HiveDef
    {
        public string name;
        public string body;
        public string displayName;
        /// <summary>
        /// Not assigned by Parse.
        /// </summary>
        public CelestialBody celestialBody;
        public string alarmMessage = "";
        public string dormantIf = "";
        public readonly List<KeyValuePair<string, float>> models = new List<KeyValuePair<string, float>>();
        public string[] biomes = new string[0];
        public float chance = 0.8f;
        public float fieldRadius = 800f;
        public float viewDistance = 9000f;
        public float sink = 1.5f;
        public float scaleMin = 0.85f, scaleMax = 1.25f;
        public int minCount = 1, maxCount = 3;
        public readonly List<HiveGroup> residents = new List<HiveGroup>();
        public readonly List<HiveGroup> waves = new List<HiveGroup>();

        // Home defence.
        public int maxWaves = 6;
        public float hp = 120000f, armor = 0.4f, armorMM = 60f;
        public float alarmRadius = 600f, waveInterval = 25f, residentRange = 2000f, destroyScience = 20f;
        public float rearmTime = 240f;
        public float spacing = 70f, maxSlope = 0.4f;

        /// <summary>Biome gate: an empty whitelist means the hive may stand in any biome.</summary>
        public bool InBiome(string biome)
        {
            // The comparison is exact against the normalized name, so entries in biomes match only
            // if they are already in that form.
            if (biomes.Length == 0) return true;
            string b = XenoDatabase.NormBiome(biome);
            for (int i = 0; i < biomes.Length; i++) if (biomes[i] == b) return true;
            return false;
        }

        public static HiveDef Parse(ConfigNode n)
        {
            HiveDef d = new HiveDef();
            d.name = n.GetValue("name");
            d.body = n.GetValue("body");
            // Both name and body are required; without either, the node is rejected with null.
            if (string.IsNullOrEmpty(d.name) || string.IsNullOrEmpty(d.body)) return null;
            d.displayName = n.GetValue("displayName") ?? d.name;
            n.TryGetValue("chance", ref d.chance);
            n.TryGetValue("minCount", ref d.minCount);
            n.TryGetValue("maxCount", ref d.maxCount);
            n.TryGetValue("fieldRadius", ref d.fieldRadius);
            n.TryGetValue("viewDistance", ref d.viewDistance);
            n.TryGetValue("sink", ref d.sink);
            n.TryGetValue("scaleMin", ref d.scaleMin);
            n.TryGetValue("scaleMax", ref d.scaleMax);
            n.TryGetValue("hp", ref d.hp);
            n.TryGetValue("armor", ref d.armor);
            n.TryGetValue("armorMM", ref d.armorMM);
            n.TryGetValue("alarmRadius", ref d.alarmRadius);
            n.TryGetValue("alarmMessage", ref d.alarmMessage);
            n.TryGetValue("waveInterval", ref d.waveInterval);
            n.TryGetValue("maxWaves", ref d.maxWaves);
            n.TryGetValue("residentRange", ref d.residentRange);
            n.TryGetValue("destroyScience", ref d.destroyScience);
            n.TryGetValue("dormantIf", ref d.dormantIf);
            n.TryGetValue("rearmTime", ref d.rearmTime);
            n.TryGetValue("spacing", ref d.spacing);
            n.TryGetValue("maxSlope", ref d.maxSlope);
            // Inverted ranges are repaired rather than rejected: minCount 4 with maxCount 2
            // becomes 4..4, and armor is kept within 0..1.
            d.maxCount = Math.Max(d.minCount, d.maxCount);
            d.scaleMax = Mathf.Max(d.scaleMin, d.scaleMax);
            d.armor = Mathf.Clamp01(d.armor);
            foreach (ConfigNode mn in n.GetNodes("MODEL"))
            {
                string p = mn.GetValue("path"); float w = 1f; mn.TryGetValue("weight", ref w);
                // Weights below 0.01, including zero and negative ones, are raised to 0.01 so
                // every listed model keeps some chance.
                if (!string.IsNullOrEmpty(p)) d.models.Add(new KeyValuePair<string, float>(p, Mathf.Max(.01f, w)));
            }
            foreach (ConfigNode gn in n.GetNodes("RESIDENT")) { HiveGroup g = HiveGroup.Parse(gn); if (g != null) d.residents.Add(g); }
            foreach (ConfigNode gn in n.GetNodes("WAVE"))     { HiveGroup g = HiveGroup.Parse(gn); if (g != null) d.waves.Add(g); }
            return d;
        }

        /// <summary>
        /// u is scaled by the weight total and walked through the list. With weights 1 and 3 (total
        /// 4), u = 0.3 gives a roll of 1.2, which passes the first model and lands in the second. A
        /// roll that runs past the end, as with u = 1, returns the last model, and an empty list
        /// returns null.
        /// </summary>
        public string PickModel(float u)
        {
            float total = 0f;
            foreach (var m in models) total += m.Value;
            float roll = u * total;
            foreach (var m in models)
            {
                if (roll < m.Value) return m.Key;
                roll -= m.Value;
            }
            return models.Count > 0 ? models[models.Count - 1].Key : null;
        }
    }
}
