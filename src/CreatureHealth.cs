/*
 * Gives a creature hit colliders, health, damage handling, ramming damage, a timed corpse and
 * ichor particle bursts. Init must run first: it copies the health settings, builds the colliders,
 * and registers the creature in the XenoCombat Living and Targets lists. TakeDamage and
 * OnCollisionEnter both lower hp. When hp reaches zero, Die removes the colliders, moves the
 * creature into the Corpses list and records the kill. After that, TickCorpse runs the corpse
 * clock until it destroys the object. XenoFx creates the particle systems used for ichor and
 * spores, and rate-limits how many bursts it spawns.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Daltarex
{
    // Creature hitboxes (merged mesh bounds, or explicit parts anchored to bones),
    // damage, ramming, corpses and ichor.
    public class CreatureHealth : MonoBehaviour, IXenoDamageable
    {
        public CreatureController creature;
        public HealthInfo info;
        public float hp;
        public bool Dead { get; private set; }
        public float CorpseRoll { get; private set; }
        public bool AnimatedDeath { get; private set; }
        public float ArmorMM { get { return info.armorMM; } }
        /// <summary>
        /// Set by BuildHitbox: half the box diagonal for the single merged box, or 0.35 of the
        /// merged renderer bounds diagonal when explicit parts are used.
        /// </summary>
        public float Radius { get; private set; }

        /// <summary>
        /// Non-null only when one merged box is used instead of explicit parts; Die sets it back to
        /// null.
        /// </summary>
        private BoxCollider hitbox;
        private readonly List<Collider> boxes = new List<Collider>();
        private Transform weak;
        private Rigidbody rb;
        private float deathTime;
        /// <summary>
        /// Time of the last ram, keyed by the ramming part's flightID; OnCollisionEnter uses it to
        /// rate-limit hits from the same part.
        /// </summary>
        private readonly Dictionary<uint, float> lastRam = new Dictionary<uint, float>();

        /// <summary>
        /// Picks the merged box centre first, then the first explicit part, then a point 0.4 of the
        /// creature's size above its pivot. The last case covers a dead creature whose colliders
        /// are gone.
        /// </summary>
        public Vector3 Centre
        {
            get
            {
                if (hitbox != null) return hitbox.bounds.center;
                if (boxes.Count > 0 && boxes[0] != null) return boxes[0].bounds.center;
                return transform.position + transform.up * creature.def.size * 0.4f;
            }
        }

        public List<Collider> Hitboxes { get { return boxes; } }

        /// <summary>
        /// Expects c.def.health to be set. hp starts at the configured maximum, which TakeDamage
        /// also uses to scale the ichor.
        /// </summary>
        public void Init(CreatureController c)
        {
            creature = c;
            info = c.def.health;
            hp = info.hp;
            BuildHitbox();
            XenoCombat.Living.Add(this);
            XenoCombat.Targets.Add(this);
        }

        /// <summary>
        /// Removes the creature from every combat list and from Geo.Hitboxes, so nothing holds a
        /// destroyed collider.
        /// </summary>
        private void OnDestroy()
        {
            XenoCombat.Living.Remove(this);
            XenoCombat.Targets.Remove(this);
            XenoCombat.Corpses.Remove(this);
            foreach (Collider b in boxes) if (b != null) Geo.Hitboxes.Remove(b);
        }

        private void BuildHitbox()
        {
            Renderer[] rs = GetComponentsInChildren<Renderer>(true);
            // Fallback used when no qualifying renderer exists: a cube 0.6 of the creature's size
            // across, centred 0.4 of its size up.
            Bounds local = new Bounds(Vector3.up * creature.def.size * 0.4f, Vector3.one * creature.def.size * 0.6f);
            bool first = true;
            foreach (Renderer r in rs)
            {
                // Particle, trail and line renderers are skipped so effects don't inflate the body
                // bounds.
                if (r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer) continue;
                Bounds w = r.bounds;
                Vector3 lc = transform.InverseTransformPoint(w.center);
                // A transformed extents vector can have negative components after rotation, so
                // each component is made positive before it is used as a size.
                Vector3 le = transform.InverseTransformVector(w.extents);
                le = new Vector3(Mathf.Abs(le.x), Mathf.Abs(le.y), Mathf.Abs(le.z));
                Bounds lb = new Bounds(lc, le * 2f);
                if (first) { local = lb; first = false; }
                else local.Encapsulate(lb);
            }
            // parts are explicit and anchored to stable bones when animations move the creature
            if (info.boxes.Count > 0)
            {
                foreach (HealthInfo.HitboxSpec hb in info.boxes)
                {
                    GameObject hbGo = new GameObject("xeno_hitbox");
                    hbGo.layer = 15;
                    // a named anchor that cannot be found is reported
                    Transform anchor = string.IsNullOrEmpty(hb.transform) ? null : creature.FindChildRecursive(hb.transform);
                    if (!string.IsNullOrEmpty(hb.transform) && anchor == null)
                        XenoLog.Warn(creature.def.name + ": HITBOX transform " + hb.transform + " not found");
                    Collider col;
                    if (anchor != null)
                    {
                        hbGo.transform.SetParent(anchor, false);
                        // radius given in creature units, drawn through the bone's scale so a
                        // shrinking limb takes its box with it
                        SphereCollider sc = hbGo.AddComponent<SphereCollider>();
                        // With a uniform bone scale the world radius stays at hb.radius. For
                        // example, radius 2 on a bone with scale 0.5 gives a local radius of 4.
                        // The Max stops division by a zero scale.
                        sc.radius = hb.radius / Mathf.Max(0.0001f, anchor.lossyScale.x);
                        col = sc;
                    }
                    else
                    {
                        hbGo.transform.SetParent(transform, false);
                        BoxCollider bc = hbGo.AddComponent<BoxCollider>();
                        bc.center = hb.center;
                        // A zero size falls back to a cube whose side is twice the radius.
                        bc.size = hb.size.sqrMagnitude > 0f ? hb.size : Vector3.one * hb.radius * 2f;
                        col = bc;
                    }
                    hbGo.AddComponent<CreatureHitbox>().health = this;
                    Geo.Hitboxes.Add(col);
                    boxes.Add(col);
                }
                // For example, merged bounds with a 10 m diagonal give a Radius of 3.5.
                Radius = local.size.magnitude * 0.35f;
            }
            else
            {
                GameObject hb = new GameObject("xeno_hitbox");
                hb.layer = 15;
                hb.transform.SetParent(transform, false);
                hitbox = hb.AddComponent<BoxCollider>();
                hitbox.center = local.center;
                // For example, bounds 4×2×6 with hitboxScale 1 give a box of 3.4×1.7×5.1.
                hitbox.size = local.size * 0.85f * info.hitboxScale;
                hb.AddComponent<CreatureHitbox>().health = this;
                Geo.Hitboxes.Add(hitbox);
                boxes.Add(hitbox);
                Radius = hitbox.size.magnitude * 0.5f;
            }
            // May be null; TakeDamage then skips the weak-spot bonus.
            weak = creature.FindChildRecursive(info.weakSpot);
            // rigidbody only to receive OnCollisionEnter for ramming
            rb = gameObject.GetComponent<Rigidbody>();
            if (rb == null) rb = gameObject.AddComponent<Rigidbody>();
            // Kinematic and without gravity, so the rigidbody never moves the creature itself.
            rb.isKinematic = true;
            rb.useGravity = false;
            rb.collisionDetectionMode = CollisionDetectionMode.Discrete;
        }

        public void TakeDamage(float dmg, Vector3 point, Vessel source, bool kinetic, string what)
        {
            // Stops corpses from taking more damage, and ignores zero or negative hits.
            if (Dead || dmg <= 0f) return;
            // The weak-spot radius grows with body size once size passes 5. For example,
            // weakRadius 2 on a size-20 creature gives 2 × 4 = 8 m.
            if (weak != null && (point - weak.position).magnitude < info.weakRadius * Mathf.Max(1f, creature.def.size * 0.2f))
                dmg *= info.weakMult;
            // Armor reduces kinetic damage fully and other damage by half. For example, armor 0.4
            // multiplies kinetic damage by 0.6 and other damage by 0.8.
            dmg *= 1f - info.armor * (kinetic ? 1f : 0.5f);
            hp -= dmg;
            // The particle count is 40 times the fraction of maximum hp lost, kept between 4 and
            // 40. For example, 50 damage against 500 hp gives 4 particles, and 250 gives 20.
            Ichor(point, Mathf.Clamp(dmg / Mathf.Max(1f, info.hp) * 40f, 4f, 40f));
            creature.OnHurt(source);
            XenoLog.Dbg(string.Format("{0} hit by {1} for {2:F0} ({3:F0}/{4:F0})", creature.def.name, what, dmg, Mathf.Max(0f, hp), info.hp));
            if (hp <= 0f) Die(source);
        }

        public void Die(Vessel killer)
        {
            // Dead is set before anything else, so a second call, or a hit arriving during death,
            // does nothing.
            if (Dead) return;
            Dead = true;
            deathTime = Time.time;
            XenoCombat.Living.Remove(this);
            XenoCombat.Targets.Remove(this);
            // Collider objects are unregistered before they are destroyed, so Geo.Hitboxes never
            // keeps a dead entry.
            foreach (Collider b in boxes) if (b != null) { Geo.Hitboxes.Remove(b); Destroy(b.gameObject); }
            boxes.Clear();
            hitbox = null;
            // Removing the rigidbody stops OnCollisionEnter, so the corpse cannot be rammed.
            if (rb != null) Destroy(rb);
            ModelRig rig = GetComponent<ModelRig>();
            // AnimatedDeath is true only when a ModelRig exists and PlayDeath reports success.
            // Otherwise every legacy Animation is stopped, and the corpse rolls using CorpseRoll.
            AnimatedDeath = rig != null && rig.PlayDeath();
            if (!AnimatedDeath)
            {
                foreach (Animation a in GetComponentsInChildren<Animation>(true)) a.Stop();
            }
            Ichor(transform.position + transform.up * creature.def.size * 0.4f, 60f);
            XenoCombat.Corpses.Add(this);
            // Keeps at most 40 corpses; the oldest, at index 0, are destroyed first.
            while (XenoCombat.Corpses.Count > 40)
            {
                CreatureHealth over = XenoCombat.Corpses[0];
                XenoCombat.Corpses.RemoveAt(0);
                if (over != null) Destroy(over.gameObject);
            }
            XenoScenario.RecordKill(creature.def, killer, info);
            // Extinction is marked only when the config lists targets and a scenario instance
            // exists. A null killer is passed on as an empty name.
            if (info.extinguishes.Count > 0 && XenoScenario.Instance != null)
                XenoScenario.Instance.MarkExtinct(info.extinguishes, killer != null ? killer.vesselName : "", info.extinctionMessage);
        }

        /// <summary>
        /// Without a death clip, CorpseRoll eases from 0 to 82 degrees over 1.2 s (0.6 s after
        /// death it is 41). Returns false once corpseTime has passed and the object has been
        /// destroyed, and true otherwise.
        /// </summary>
        public bool TickCorpse()
        {
            // keep the animation; roll over only if there is no clip to play (procedural model)
            CorpseRoll = AnimatedDeath ? 0f : Mathf.Lerp(0f, 82f, Mathf.Clamp01((Time.time - deathTime) / 1.2f));
            if (Time.time - deathTime > info.corpseTime)
            {
                Destroy(gameObject);
                return false;
            }
            return true;
        }

        private void OnCollisionEnter(Collision c)
        {
            if (Dead || c.collider == null) return;
            Part part = c.collider.GetComponentInParent<Part>();
            if (part == null || part.vessel == null) return;
            float v = c.relativeVelocity.magnitude;
            if (v < XenoCombat.RamMinSpeed) return;
            float last;
            // Contacts from the same part within 0.4 s of the last counted ram are ignored.
            if (lastRam.TryGetValue(part.flightID, out last) && Time.time - last < 0.4f) return;
            lastRam[part.flightID] = Time.time;
            // The effective mass is the part's own mass including resources (at least 1) times 8,
            // but never more than the whole vessel. For example, a 2 t part on a 30 t vessel
            // counts as 16 t.
            float tonnes = Mathf.Min(part.vessel.totalMass, Mathf.Max(part.mass + part.GetResourceMass(), 1f) * 8f);
            // Kinetic energy in kJ, 0.5 × m × v². For example, 16 t at 10 m/s gives 800, which is
            // then scaled by ramDamage and RamDamageScale.
            float k = 0.5f * tonnes * 1000f * v * v / 1000f;
            TakeDamage(k * info.ramDamage * XenoCombat.RamDamageScale, c.contacts.Length > 0 ? c.contacts[0].point : Centre, part.vessel, true, "ram");
        }

        private void Ichor(Vector3 at, float count)
        {
            // Bursts are skipped when the creature is not within 600 of whatever IsNear measures
            // against.
            if (!creature.IsNear(600f)) return;
            XenoFx.Burst(at, info.bloodColor, (int)count, 2f, 7f, 0.08f, 0.35f, 1f);
        }
    }

    // ---------------- effects (shared) ----------------

    public static class XenoFx
    {
        private static Material mat;
        /// <summary>
        /// Created once on first use and then reused by every particle system.
        /// </summary>
        private static Material Mat() { return mat != null ? mat : (mat = CreatureEffects.ParticleMaterial("spores")); }

        /// <summary>
        /// A burst allowance of at most 25, refilled at 25 per second; Burst spends one per spawn.
        /// </summary>
        private static float budget = 25f, budgetTime;

        /// <summary>
        /// Returns a stopped system with zero emission over time. Callers either call Emit for a
        /// one-shot, or set a rate and call Play, as SporePod and AcidCloud do.
        /// </summary>
        public static ParticleSystem Make(GameObject go, Color col, float life0, float life1, float speed0, float speed1, float size0, float size1, float gravity, bool loop)
        {
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = ps.main;
            main.loop = loop;
            main.playOnAwake = false;
            main.duration = loop ? 1f : 0.2f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(life0, life1);
            main.startSpeed = new ParticleSystem.MinMaxCurve(speed0, speed1);
            main.startSize = new ParticleSystem.MinMaxCurve(size0, size1);
            main.startColor = col;
            main.gravityModifier = gravity;
            // World simulation space leaves emitted particles behind when the emitter moves.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 2000;
            ParticleSystem.EmissionModule em = ps.emission;
            em.rateOverTime = 0;
            ParticleSystem.ShapeModule sh = ps.shape;
            sh.shapeType = ParticleSystemShapeType.Sphere;
            sh.radius = 0.2f;
            ParticleSystem.ColorOverLifetimeModule col2 = ps.colorOverLifetime;
            col2.enabled = true;
            Gradient g = new Gradient();
            // Colour fades to 70 % brightness while alpha fades from the start colour's alpha to
            // zero over each particle's life.
            g.SetKeys(new[] { new GradientColorKey(col, 0f), new GradientColorKey(col * 0.7f, 1f) },
                      new[] { new GradientAlphaKey(col.a, 0f), new GradientAlphaKey(0f, 1f) });
            col2.color = g;
            go.GetComponent<ParticleSystemRenderer>().sharedMaterial = Mat();
            return ps;
        }

        public static void Burst(Vector3 at, Color col, int count, float speed0, float speed1, float size0, float size1, float gravity)
        {
            // For example, an empty allowance refills to 5 after 0.2 s. Bursts requested while
            // below 1 are dropped.
            budget = Mathf.Min(25f, budget + (Time.time - budgetTime) * 25f);
            budgetTime = Time.time;
            if (budget < 1f) return;
            budget--;
            GameObject go = new GameObject("xeno_burst");
            go.transform.position = at;
            ParticleSystem ps = Make(go, col, 0.5f, 1.2f, speed0, speed1, size0, size1, gravity, false);
            ps.Emit(count);
            // 2.5 s outlasts the longest particle life of 1.2 s.
            Object.Destroy(go, 2.5f);
        }
    }
}
