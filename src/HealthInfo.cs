using System.Collections.Generic;
using UnityEngine;

namespace Daltarex
{
    /// <summary>
    /// Hit-points block of a creature definition.
    ///
    ///   hp                float   100       total health
    ///   armor             float   0         resistance to everything, 0..1
    ///   armorMM           float   0         armour thickness against kinetic rounds
    ///   weakSpot          string            transform the weak point rides on ("" = none)
    ///   weakRadius        float   0.6       size of the weak point, metres
    ///   weakMult          float   2.5       damage multiplier at the weak point
    ///   corpseTime        float   300       seconds a corpse lingers
    ///   ramDamage         float   1         damage from a vessel ramming it
    ///   hitboxScale       float   1         scales every hitbox collider
    ///   killScience       float   0         science for the kill
    ///   extinctionMessage string            shown when the last one dies
    ///   extinguishes      name,name,...     other creatures that die out with it
    ///   bloodColor        r,g,b,a
    ///   HITBOX            transform, radius, center, size - one collider each
    /// </summary>
    public class HealthInfo
    {
        public float hp = 100f;
        public float armor = 0f;
        public float armorMM = 0f;
        public float weakRadius = 0.6f;
        public float weakMult = 2.5f;
        public float corpseTime = 300f;
        public float ramDamage = 1f;
        public float hitboxScale = 1f;
        public float killScience = 0f;
        public string weakSpot = "";
        public string extinctionMessage = "";
        public Color bloodColor = new Color(0.2f, 0.9f, 0.7f, 1f);
        public readonly List<string> extinguishes = new List<string>();
        public readonly List<HitboxSpec> boxes = new List<HitboxSpec>();

        /// <summary>
        /// center and size default to zero when a HITBOX node omits them.
        /// </summary>
        public class HitboxSpec
        {
            public string transform = "";
            public float radius = 1f;
            public Vector3 center = Vector3.zero;
            public Vector3 size = Vector3.zero;
        }

        public static HealthInfo Parse(ConfigNode n)
        {
            if (n == null) return null;
            var h = new HealthInfo();
            n.TryGetValue("hp", ref h.hp);
            n.TryGetValue("armor", ref h.armor);
            n.TryGetValue("armorMM", ref h.armorMM);
            n.TryGetValue("weakSpot", ref h.weakSpot);
            n.TryGetValue("weakRadius", ref h.weakRadius);
            n.TryGetValue("weakMult", ref h.weakMult);
            n.TryGetValue("corpseTime", ref h.corpseTime);
            n.TryGetValue("ramDamage", ref h.ramDamage);
            n.TryGetValue("hitboxScale", ref h.hitboxScale);
            n.TryGetValue("killScience", ref h.killScience);
            n.TryGetValue("extinctionMessage", ref h.extinctionMessage);
            string bc = n.GetValue("bloodColor");
            if (!string.IsNullOrEmpty(bc)) h.bloodColor = ConfigNode.ParseColor(bc);
            // Names are trimmed and blanks dropped, as with stomp feet.
            string ex = n.GetValue("extinguishes");
            if (!string.IsNullOrEmpty(ex))
                foreach (string x in ex.Split(','))
                {
                    string t = x.Trim();
                    if (t.Length > 0) h.extinguishes.Add(t);
                }
            // One spec per HITBOX node, in config order. Missing keys keep the spec defaults.
            foreach (ConfigNode b in n.GetNodes("HITBOX"))
            {
                var spec = new HitboxSpec();
                b.TryGetValue("transform", ref spec.transform);
                b.TryGetValue("radius", ref spec.radius);
                string c = b.GetValue("center");
                if (!string.IsNullOrEmpty(c)) spec.center = ConfigNode.ParseVector3(c);
                string s = b.GetValue("size");
                if (!string.IsNullOrEmpty(s)) spec.size = ConfigNode.ParseVector3(s);
                h.boxes.Add(spec);
            }
            // Only armor is clamped, to 0..1. armorMM, weakMult and the other values are used as
            // read.
            h.armor = Mathf.Clamp01(h.armor);
            return h;
        }
    }

    public static class XenoCombat
    {
        // Global damage settings.
        public static float BulletDamageScale = 1f;     // scales every hit the bullets deal
        public static float BlastDamageScale = 1f;      // scales blast damage
        public static float RamDamageScale = 1f;
        public static float RamMinSpeed = 2.5f;         // m/s below which a bump does nothing
        public static float PartDamageScale = 1f;       // how hard what it does to vessels lands
        public static bool KerbalsCanDie = true;        // off: kerbals are never hurt
        public static float KerbalHp = 100f;            // a kerbal dies when this much damage is taken
        public static int MaxSwarmObjects = 120;

        public const int HitboxLayer = 15;

        /// <summary>Every living creature.</summary>
        public static readonly List<CreatureHealth> Living = new List<CreatureHealth>();
        /// <summary>The dead still on the ground.</summary>
        public const int MaxCorpses = 40;
        public static readonly List<CreatureHealth> Corpses = new List<CreatureHealth>();

        /// <summary>
        /// Everything a line of fire or a blast can hit.
        /// </summary>
        public static readonly List<IXenoDamageable> Targets = new List<IXenoDamageable>();

        /// <summary>
        /// A detonation goes to every target within its radius (14.8 m per cube root of a
        /// kilogram of TNT, plus the target's own radius), falling off with the square of
        /// the distance from the target's surface.
        /// </summary>
        public static void ApplyBlast(Vector3 pos, float tntKg, Vessel source)
        {
            // With no explosive mass or nothing registered, there is nothing to do.
            if (tntKg <= 0 || Targets.Count == 0) return;
            // The radius grows with the cube root of the charge: 1 kg reaches 14.8 m, 8 kg reaches
            // 29.6 m.
            float blastRadius = 14.8f * Mathf.Pow(tntKg, 0.33333334f);
            // Walked from the end, with an index check, so the loop survives entries being removed
            // while damage is applied.
            for (int i = Targets.Count - 1; i >= 0; i--)
            {
                if (i >= Targets.Count) continue;
                var t = Targets[i];
                if (t == null || t.Dead) continue;

                float dist = (t.Centre - pos).magnitude;
                // A target is reached if any part of it lies within blastRadius.
                if (dist > blastRadius + t.Radius) continue;
                // f is 1 at or inside the target's surface and 0 at blastRadius beyond it. With 1
                // kg, a 2 m target 9.4 m away gives f = 0.5 and 1500 × 0.25 = 375 damage.
                float f = 1f - Mathf.Clamp01((dist - t.Radius) / blastRadius);
                t.TakeDamage(1500f * tntKg * f * f * BlastDamageScale, t.Centre, source, false, "blast");
            }
        }

        /// <summary>A part's hit points: crash tolerance and mass.</summary>
        public static float PartHp(Part p)
        {
            // Floors keep tiny parts killable but not free. A part with crashTolerance 9 and 1 t
            // total mass gets 100 × 3 × √10 ≈ 949. The minimum is 100 × √0.5 ≈ 71.
            return 100.0f * Mathf.Sqrt(Mathf.Max(1f, p.crashTolerance)) *
                   Mathf.Sqrt(Mathf.Max(0.05f, p.mass + p.GetResourceMass()) * 10f);
        }

        // Accumulated damage per part, by flight ID.
        static readonly Dictionary<uint, float> partWear = new Dictionary<uint, float>();

        /// <summary>
        /// Damage a part; explode it when its wear crosses its hp.
        ///
        /// Delegates to BDArmory's AddDamage when it is installed; without it, the local
        /// wear model below is used.
        /// </summary>
        static System.Reflection.MethodInfo bdaAddDamage;
        /// <summary>
        /// Set before the lookup, so a missing BDArmory is searched for only once.
        /// </summary>
        static bool bdaLooked;

        public static void DamagePart(Part p, float dmg, string by)
        {
            if (p == null || p.vessel == null || dmg <= 0) return;
            // Scaled before the kerbal check, so PartDamageScale applies to kerbals too.
            dmg *= PartDamageScale;
            // An EVA kerbal is its own vessel, so its health is the vessel's.
            bool kerbal = p.vessel.isEVA;
            if (kerbal && !KerbalsCanDie) return;

            if (!bdaLooked)
            {
                bdaLooked = true;
                if (BDArmoryCompat.Active)
                    foreach (var la in AssemblyLoader.loadedAssemblies)
                        if (la.name == "BDArmory")
                        {
                            var ext = la.assembly.GetType("BDArmory.Extensions.PartExtensions");
                            if (ext != null)
                                bdaAddDamage = ext.GetMethod("AddDamage",
                                    System.Reflection.BindingFlags.Static |
                                        System.Reflection.BindingFlags.Public,
                                    null, new[] { typeof(Part), typeof(float) }, null);
                        }
            }
            if (bdaAddDamage != null)
            {
                // After a failed call the method reference is cleared. This hit and every later
                // one use local wear.
                try { bdaAddDamage.Invoke(null, new object[] { p, dmg }); return; }
                catch (System.Exception e)
                { XenoLog.Warn("BDArmory AddDamage failed, using Daltarex part wear: " + e.Message); bdaAddDamage = null; }
            }


            // A part with no entry starts at zero wear.
            float wear;
            partWear.TryGetValue(p.flightID, out wear);
            wear += dmg;
            partWear[p.flightID] = wear;

            float hp = kerbal ? KerbalHp : PartHp(p);
            // Once a kerbal's wear first crosses half of KerbalHp, a single warning is shown. With
            // KerbalHp 100 and hits of 30, it comes on the second hit. The entry is removed before
            // the part explodes so none is left behind.
            if (wear >= hp)
            {
                partWear.Remove(p.flightID);
                string what = kerbal ? p.vessel.vesselName
                    : (p.partInfo != null ? p.partInfo.title : p.name);
                ScreenMessages.PostScreenMessage(
                    string.Format("<color=#FF8060>{0} was torn apart by the {1}!</color>", what, by),
                    5f, ScreenMessageStyle.UPPER_CENTER);
                p.explode();
            }
            else if (kerbal && wear > hp * 0.5f && wear - dmg <= hp * 0.5f)
                ScreenMessages.PostScreenMessage(
                    string.Format("<color=#FFB060>{0} is badly hurt!</color>", p.vessel.vesselName),
                    4f, ScreenMessageStyle.UPPER_CENTER);
        }

        /// <summary>
        /// The vessel's part nearest to a point.
        /// <param name="gap">Metres from the point to the nearest part, less part radii.</param>
        /// </summary>
        public static Part NearestPart(Vessel v, Vector3 point, out float gap)
        {
            // With no parts, the result is null with gap at float.MaxValue.
            Part best = null; gap = float.MaxValue;
            if (v == null || v.parts == null) return null;
            // the distance to each part, less an estimate of its own size from its first collider
            for (int i = 0; i < v.parts.Count; i++)
            {
                Part p = v.parts[i];
                if (p == null) continue;
                float sz = 0.6f;
                var cols = p.GetPartColliders();
                // The size estimate is 70% of the first collider's half-diagonal, at least 0.3 m,
                // or 0.6 m with no collider. The gap goes negative when the point is inside that
                // estimate.
                if (cols != null && cols.Length > 0) sz = Mathf.Max(0.3f, cols[0].bounds.extents.magnitude * 0.7f);
                float g = (p.transform.position - point).magnitude - sz;
                if (g < gap) { gap = g; best = p; }
            }
            return best;
        }

        public static float VesselRadius(Vessel v)
        {
            // Null vessels and EVA kerbals get a fixed 0.4 m.
            if (v == null || v.isEVA) return 0.4f;
            // the furthest part's distance from the centre of mass, plus a margin
            float r = 0f;
            Vector3 c = v.CoM;
            foreach (var p in v.parts)
                if (p != null) r = Mathf.Max(r, (p.transform.position - c).magnitude);
            // The 0.5 m margin covers the outer part's own size, which part-origin distances leave
            // out.
            return r + 0.5f;
        }
    }
}
