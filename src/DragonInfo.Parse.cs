/*
 * Builds a DragonInfo from a config node. Any key that is missing keeps the field's initializer
 * value. Two-value keys are parsed by Pair. The three message strings become empty when they are
 * absent. After reading, maxSpeed is raised to at least cruiseSpeed and breathAngle is clamped to
 * 3–60.
 */
using UnityEngine;

namespace Daltarex
{
    public partial class DragonInfo
    {
        public static DragonInfo Parse(ConfigNode n)
        {
            // A null node gives a null result rather than default tuning.
            if (n == null) return null;
            DragonInfo d = new DragonInfo();
            n.TryGetValue("cruiseSpeed", ref d.cruiseSpeed);
            n.TryGetValue("maxSpeed", ref d.maxSpeed);
            n.TryGetValue("attackSpeed", ref d.attackSpeed);
            n.TryGetValue("accel", ref d.accel);
            n.TryGetValue("turnRate", ref d.turnRate);
            n.TryGetValue("climbRate", ref d.climbRate);
            n.TryGetValue("diveRate", ref d.diveRate);
            n.TryGetValue("patrolRadius", ref d.patrolRadius);
            n.TryGetValue("patrolHeight", ref d.patrolHeight);
            n.TryGetValue("territory", ref d.territory);
            n.TryGetValue("leash", ref d.leash);
            n.TryGetValue("maxTargetHeight", ref d.maxTargetHeight);
            n.TryGetValue("disengageTime", ref d.disengageTime);
            Pair(n, "perchTime", ref d.perchMin, ref d.perchMax);
            Pair(n, "patrolTime", ref d.patrolMin, ref d.patrolMax);
            n.TryGetValue("takeoffTime", ref d.takeoffTime);
            n.TryGetValue("landTime", ref d.landTime);
            n.TryGetValue("walkSpeed", ref d.walkSpeed);
            n.TryGetValue("breathRange", ref d.breathRange);
            n.TryGetValue("breathAngle", ref d.breathAngle);
            n.TryGetValue("breathTime", ref d.breathTime);
            n.TryGetValue("breathCooldown", ref d.breathCooldown);
            n.TryGetValue("breathDps", ref d.breathDps);
            n.TryGetValue("kerbalDps", ref d.kerbalDps);
            n.TryGetValue("creatureDps", ref d.creatureDps);
            n.TryGetValue("heat", ref d.heat);
            n.TryGetValue("flameSpeed", ref d.flameSpeed);
            n.TryGetValue("groundFireTime", ref d.groundFireTime);
            n.TryGetValue("groundFireRadius", ref d.groundFireRadius);
            n.TryGetValue("groundFireDps", ref d.groundFireDps);
            // GetValue yields null for a missing key, so the ?? keeps the default bone or clip
            // name.
            d.muzzle = n.GetValue("muzzle") ?? d.muzzle;
            d.head = n.GetValue("head") ?? d.head;
            d.breathAnim = n.GetValue("breathAnim") ?? d.breathAnim;
            d.airBreathAnim = n.GetValue("airBreathAnim") ?? d.airBreathAnim;
            d.flapAnim = n.GetValue("flapAnim") ?? d.flapAnim;
            d.glideAnim = n.GetValue("glideAnim") ?? d.glideAnim;
            d.diveAnim = n.GetValue("diveAnim") ?? d.diveAnim;
            n.TryGetValue("wakeDistance", ref d.wakeDistance);
            n.TryGetValue("wakeChance", ref d.wakeChance);
            n.TryGetValue("massifHeight", ref d.massifHeight);
            n.TryGetValue("massifRadius", ref d.massifRadius);
            n.TryGetValue("massifFront", ref d.massifFront);
            // The messages fall back to empty strings.
            d.spotMessage = n.GetValue("spotMessage") ?? "";
            d.wakeMessage = n.GetValue("wakeMessage") ?? "";
            d.roarMessage = n.GetValue("roarMessage") ?? "";
            // For example, cruiseSpeed 150 with maxSpeed 125 raises maxSpeed to 150.
            d.maxSpeed = Mathf.Max(d.maxSpeed, d.cruiseSpeed);
            // Keeps the breath cone between 3 and 60, so a config value of 90 becomes 60.
            d.breathAngle = Mathf.Clamp(d.breathAngle, 3f, 60f);
            return d;
        }

        // "min,max" or a single value for both
        private static void Pair(ConfigNode n, string key, ref float a, ref float b)
        {
            string s = n.GetValue(key);
            if (string.IsNullOrEmpty(s)) return;
            string[] x = s.Split(',');
            float v;
            if (x.Length > 0 && float.TryParse(x[0].Trim(), out v)) a = b = v;
            if (x.Length > 1 && float.TryParse(x[1].Trim(), out v)) b = Mathf.Max(a, v);
        }
    }
}
