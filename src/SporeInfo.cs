/*
 * Holds the tuning for a lobbed spore attack, with defaults set in the field initializers. Parse
 * builds one from a config node, and keys absent from the node leave their defaults in place. A
 * null node gives null.
 */
using UnityEngine;

namespace Daltarex
{
    // COMBAT - spore shot: a lobbed projectile that bursts on impact and leaves acid
    // behind for a while.
    public class SporeInfo
    {
        public float range = 1600f, minRange = 80f;
        public float launchSpeed = 115f;
        public float maxTargetSpeed = 250f, maxTargetHeight = 6000f;
        public float cooldown = 7f;
        public float lead = 0.8f;
        public float spread = 10f;
        public float damage = 60f;
        public float burstRadius = 9f, acidTime = 6f, acidDps = 12f, acidRadius = 12f;
        public float windup = 1.4f;
        public float releaseAt = 0.47f;
        public float airWindup = 0f;
        public string muzzle = "";
        public bool ignoreLanded = true;
        public Color color = new Color(0.75f, 0.85f, 0.35f, 1f);

        public static SporeInfo Parse(ConfigNode n)
        {
            if (n == null) return null;
            var s = new SporeInfo();
            n.TryGetValue("range", ref s.range);
            n.TryGetValue("minRange", ref s.minRange);
            n.TryGetValue("launchSpeed", ref s.launchSpeed);
            n.TryGetValue("maxTargetSpeed", ref s.maxTargetSpeed);
            n.TryGetValue("maxTargetHeight", ref s.maxTargetHeight);
            n.TryGetValue("ignoreLanded", ref s.ignoreLanded);
            n.TryGetValue("cooldown", ref s.cooldown);
            n.TryGetValue("lead", ref s.lead);
            n.TryGetValue("spread", ref s.spread);
            n.TryGetValue("damage", ref s.damage);
            n.TryGetValue("burstRadius", ref s.burstRadius);
            n.TryGetValue("acidTime", ref s.acidTime);
            n.TryGetValue("acidDps", ref s.acidDps);
            n.TryGetValue("acidRadius", ref s.acidRadius);
            n.TryGetValue("windup", ref s.windup);
            n.TryGetValue("releaseAt", ref s.releaseAt);
            n.TryGetValue("airWindup", ref s.airWindup);
            n.TryGetValue("muzzle", ref s.muzzle);
            // The colour is read as a raw string and parsed only when it is present and non-empty.
            // Otherwise the default yellow-green stays.
            string c = n.GetValue("color");
            if (!string.IsNullOrEmpty(c)) s.color = ConfigNode.ParseColor(c);
            return s;
        }
    }
}
