using UnityEngine;

namespace Daltarex
{
    // A spawning site and the small colony of one species living there.
    public class ColonyInfo
    {
        /// <summary>
        /// Required: a node without it gives null.
        /// </summary>
        public string species;              // which LifeformDef these belong to
        /// <summary>
        /// Not filled here; left null after Parse.
        /// </summary>
        public LifeformDef def;
        public int min = 4;
        public int max = 8;
        public float perchHeight = 10f;     // metres above the site
        public float perchRadius = 5f;      // how far around the site its members start
        public float perchDrop = 0.03f;
        public float orbitRadius = 25f;     // how far they fan out around it
        public float orbitHeight = 15f;     // and how high over it
        public float tendrilDepth = 30f;
        public float tendrilRadius = 15f;
        public float sortieChance = 0.5f;
        public float preyChance = 0.15f;
        /// <summary>
        /// Seconds.
        /// </summary>
        public float regrowTime = 90f;
        public float swarmDistance = 80f;
        public string feedMessage = string.Empty;

        public static ColonyInfo Parse(ConfigNode n)
        {
            if (n == null || string.IsNullOrEmpty(n.GetValue("species"))) return null;
            var c = new ColonyInfo { species = n.GetValue("species") };
            n.TryGetValue("min", ref c.min);
            n.TryGetValue("max", ref c.max);
            // A max below min is raised to min, so min 6 and max 3 becomes 6 to 6.
            if (c.max < c.min) c.max = c.min;
            n.TryGetValue("perchHeight", ref c.perchHeight);
            n.TryGetValue("perchRadius", ref c.perchRadius);
            n.TryGetValue("perchDrop", ref c.perchDrop);
            n.TryGetValue("orbitRadius", ref c.orbitRadius);
            n.TryGetValue("orbitHeight", ref c.orbitHeight);
            n.TryGetValue("tendrilDepth", ref c.tendrilDepth);
            n.TryGetValue("tendrilRadius", ref c.tendrilRadius);
            n.TryGetValue("sortieChance", ref c.sortieChance);
            n.TryGetValue("preyChance", ref c.preyChance);
            n.TryGetValue("regrowTime", ref c.regrowTime);
            n.TryGetValue("swarmDistance", ref c.swarmDistance);
            // Never null after parsing.
            c.feedMessage = n.GetValue("feedMessage") ?? string.Empty;
            return c;
        }
    }
}
