// Stand-in (game mod BDArmory): explosions (blast damage to nearby parts), part hit points and damage, penetration.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BDArmory.Extensions;
using UnityEngine;

namespace BDArmory.FX
{
    public enum ExplosionSourceType { Other, Bullet, Rocket, Missile, BattleDamage }

    public class ExplosionFx : MonoBehaviour
    {
        public Vector3 Position;
        public float TntMass;
        public string SourceVesselName;
        public bool IsFx;

        /// Every explosion made (host).
        public static readonly List<ExplosionFx> Made = new List<ExplosionFx>();

        /// An explosion at `position` worth `tntMassEquivalent` kg of TNT. Unless it is only an effect (isfx), every part
        /// within the blast radius (10 m × cube root of the mass) takes damage falling off with the square of the distance.
        /// Host: `ExplosionFx.CreateExplosion(point, kgTnt)`.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void CreateExplosion(Vector3 position, float tntMassEquivalent, string explModelPath = "", string soundPath = "",
            ExplosionSourceType explosionSourceType = ExplosionSourceType.Other, float caliber = 0f, Part explosivePart = null,
            string sourceVesselName = null, string sourceWeaponName = null, Vector3 direction = default(Vector3), float angle = 100f,
            bool isfx = false, float projectileMass = 0f, Part hitPart = null)
        {
            var go = new GameObject("BDArmory explosion");
            go.transform.position = position;
            ExplosionFx fx = go.AddComponent<ExplosionFx>();
            fx.Position = position; fx.TntMass = tntMassEquivalent; fx.SourceVesselName = sourceVesselName; fx.IsFx = isfx;
            Made.Add(fx);
            Destroy(go, 2f);
            Debug.Log("[BDArmory] explosion of " + tntMassEquivalent.ToString("0.###") + " kg TNT at " + position + (isfx ? " (effect only)" : ""));
            if (isfx || tntMassEquivalent <= 0f) return;
            float radius = BlastRadius(tntMassEquivalent);
            var hitParts = new List<KeyValuePair<Part, float>>();
            foreach (Vessel v in FlightGlobals.VesselsLoaded)
            {
                if (v == null || v.parts == null) continue;
                foreach (Part p in v.parts)
                {
                    if (p == null || p == explosivePart) continue;
                    float d = (p.transform.position - position).magnitude;
                    if (d <= radius) hitParts.Add(new KeyValuePair<Part, float>(p, d));
                }
            }
            foreach (var kv in hitParts)
            {
                float f = 1f - Mathf.Clamp01(kv.Value / radius);
                kv.Key.AddDamage(BlastDamagePerKg * tntMassEquivalent * f * f);
            }
        }

        public const float BlastDamagePerKg = 1000f;
        public static float BlastRadius(float tntKg) { return 10f * Mathf.Pow(Mathf.Max(0f, tntKg), 1f / 3f); }
    }
}

namespace BDArmory.Damage
{
    /// A part's hit points, added to the part the first time it is damaged.
    public class HitpointTracker : MonoBehaviour
    {
        public float Hitpoints = -1f;
        public float maxHitpoints = -1f;
        public float ArmorThickness;
    }
}

namespace BDArmory.Extensions
{
    public static class PartExtensions
    {
        /// Hit points of a fresh part: 2000 per tonne, at least 100.
        public static float GetMaxHitpoints(this Part p) { return Mathf.Round(Mathf.Max(100f, p.mass * 2000f)); }

        static BDArmory.Damage.HitpointTracker Tracker(Part p)
        {
            var t = p.GetComponent<BDArmory.Damage.HitpointTracker>();
            if (t == null)
            {
                t = p.gameObject.AddComponent<BDArmory.Damage.HitpointTracker>();
                t.maxHitpoints = GetMaxHitpoints(p);
                t.Hitpoints = t.maxHitpoints;
            }
            return t;
        }

        public static float Damage(this Part p) { return p == null ? 0f : Tracker(p).Hitpoints; }
        public static float MaxDamage(this Part p) { return p == null ? 0f : Tracker(p).maxHitpoints; }

        /// Takes `damage` hit points off the part; a part left with none explodes.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void AddDamage(this Part p, float damage)
        {
            if (p == null || p.exploded || damage <= 0f) return;
            var t = Tracker(p);
            t.Hitpoints = Mathf.Max(0f, t.Hitpoints - damage);
            Debug.Log("[BDArmory] " + p.partName + " took " + damage.ToString("F1") + " damage (" + t.Hitpoints.ToString("F0") + "/" + t.maxHitpoints.ToString("F0") + " hp left)");
            if (t.Hitpoints <= 0f)
            {
                Debug.Log("[BDArmory] " + p.partName + " destroyed");
                p.explode();
            }
        }
    }
}

namespace BDArmory.Utils
{
    public static class ProjectileUtils
    {
        /// Penetration in mm of rolled armour: 0.3 × apMod × kinetic energy (J) / caliber² (mm).
        public static float CalculatePenetration(float caliber, float mass, float speed, float apMod = 1f)
        {
            if (caliber <= 0f) return 0f;
            return 0.3f * apMod * (0.5f * mass * speed * speed) / (caliber * caliber);
        }
    }
}
