/*
 * Holds the tuning for a burrowing creature, with each default set in its field initialiser. Parse
 * copies in only the keys a config node supplies, so any key left out keeps its default.
 */
using UnityEngine;

namespace Daltarex
{
    public class BurrowInfo
    {
        public float digTime = 1.5f;
        public float emergeTime = 1.2f;
        public float depth = 1.8f;              // metres below the surface while underground
        public float minUnderground = 6f;
        public float maxUnderground = 12f;
        public float tunnelSpeed = 4f;
        public Color moundColor = new Color(0.85f, 0.87f, 0.90f);   // pearly rock dust
        public float moundLife = 90f;

        public static BurrowInfo Parse(ConfigNode n)
        {
            // A missing node yields null rather than an object filled with defaults.
            if (n == null) return null;
            var b = new BurrowInfo();
            n.TryGetValue("digTime", ref b.digTime);
            n.TryGetValue("emergeTime", ref b.emergeTime);
            n.TryGetValue("depth", ref b.depth);
            n.TryGetValue("minUnderground", ref b.minUnderground);
            n.TryGetValue("maxUnderground", ref b.maxUnderground);
            n.TryGetValue("tunnelSpeed", ref b.tunnelSpeed);
            // The colour is read from the node's value, and the default is a light grey-white.
            n.TryGetValue("moundColor", ref b.moundColor);
            n.TryGetValue("moundLife", ref b.moundLife);
            return b;
        }
    }
}
