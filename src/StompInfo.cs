using System.Collections.Generic;
using UnityEngine;

namespace Daltarex
{
    // COMBAT - stomp: the foot comes up and comes down. Feet are transform names from
    // the rig, comma-separated; a block without feet is no stomp.
    public class StompInfo
    {
        public readonly List<string> feet = new List<string>();
        public float liftHeight = 1.5f;       // metres the foot clears at the top of the stroke
        public float crushRadius = 5f;        // metres around where the foot comes down
        public float crushDamage = 3000f;     // to structure
        public float creatureDamage = 500f;   // to whatever else is standing there
        public float shove = 6f;              // m/s, outward, on creatures caught under it
        public float shakeRadius = 900f;      // camera reach, metres
        public float shakeStrength = 0.6f;    // peak camera shake
        public float dust = 1f;
        public Color dustColor = new Color(0.55f, 0.45f, 0.32f, 0.85f);
        public string message = "";

        public static StompInfo Parse(ConfigNode n)
        {
            if (n == null) return null;
            var s = new StompInfo();
            // Names are trimmed and blanks dropped: "footL, ,footR" gives two feet.
            string f = n.GetValue("feet");
            if (!string.IsNullOrEmpty(f))
                foreach (string x in f.Split(','))
                {
                    string t = x.Trim();
                    if (t.Length > 0) s.feet.Add(t);
                }
            // Keys not present keep the defaults above.
            n.TryGetValue("liftHeight", ref s.liftHeight);
            n.TryGetValue("crushRadius", ref s.crushRadius);
            n.TryGetValue("crushDamage", ref s.crushDamage);
            n.TryGetValue("creatureDamage", ref s.creatureDamage);
            n.TryGetValue("shove", ref s.shove);
            n.TryGetValue("shakeRadius", ref s.shakeRadius);
            n.TryGetValue("shakeStrength", ref s.shakeStrength);
            n.TryGetValue("dust", ref s.dust);
            n.TryGetValue("message", ref s.message);
            string dc = n.GetValue("dustColor");
            if (!string.IsNullOrEmpty(dc)) s.dustColor = ConfigNode.ParseColor(dc);
            // Without any feet the whole block is discarded, including damage values, and the
            // creature has no stomp.
            return s.feet.Count > 0 ? s : null;
        }
    }
}
