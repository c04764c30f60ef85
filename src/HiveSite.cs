/*
 * Represents one placed hive as a damage target. Init places it on the terrain, restores HP from
 * the scenario and builds a sphere hitbox, registering it with Geo.Hitboxes and
 * XenoCombat.Targets; OnDestroy removes those entries. TakeDamage applies armour, saves HP, raises
 * the alarm on a vessel's first hit, and at zero reports the hive destroyed and removes it from
 * HiveField.Active. Update raises the alarm when a vessel enters alarmRadius, then sends waves
 * every waveInterval until maxWaves, then rests for rearmTime. Spawn serves both HiveField's
 * resident rolls and the waves.
 */
using System.Linq;
using UnityEngine;

namespace Daltarex
{
    // One hive in the world: takes damage like a creature, keeps its HP in the save, and
    // defends itself with waves when a vessel comes near.
    public class HiveSite : MonoBehaviour, IXenoDamageable
    {
        public string id;
        public HiveDef def;
        public CelestialBody body;
        public double lat, lon, alt;
        public float hp;
        public bool residentsRolled;
        public int wavesSent;
        public bool Alarmed { get; private set; }
        float waveTimer;
        /// <summary>
        /// MinValue means the first alarm check is never delayed.
        /// </summary>
        double rearmAt = double.MinValue;
        Vessel intruder;
        System.Random rng;

        public bool Dead { get; private set; }
        public float Radius { get; private set; }
        public float ArmorMM { get { return def.armorMM; } }
        public Vector3 Centre { get { return transform.position + transform.up * Radius * 0.5f; } }
        public Vector3d WorldPos { get { return body.GetWorldSurfacePosition(lat, lon, alt); } }
        // dormantIf names a lifeform: while it is extinct the hive neither spawns nor defends.
        public bool Dormant { get { return !string.IsNullOrEmpty(def.dormantIf) && XenoScenario.IsExtinct(def.dormantIf); } }

        public void Init(HiveDef d, CelestialBody b, double la, double lo, string siteId, float modelRoll, float scale)
        {
            def = d; body = b; lat = la; lon = lo; id = siteId;
            // Masking the hash keeps the seed non-negative, and each site gets its own seed from
            // its id.
            rng = new System.Random((int)(XenoHash.Hash(siteId) & 0x7fffffff));
            // The hive is set sink metres below the terrain.
            alt = Geo.Terrain(b, la, lo) - d.sink;
            // Saved HP is used when the scenario has it; otherwise the hive starts at full HP.
            hp = XenoScenario.Instance != null ? XenoScenario.Instance.HiveHp(id, d.hp) : d.hp;

            string path = d.PickModel(modelRoll);
            GameObject prefab = path != null ? GameDatabase.Instance.GetModelPrefab(path) : null;
            GameObject model = prefab != null ? Instantiate(prefab) : new GameObject("placeholder");
            model.transform.SetParent(transform, false);
            model.SetActive(true);
            transform.localScale = Vector3.one * scale;
            transform.position = WorldPos;
            Geo.Frame(b, la, lo, out Vector3 up, out Vector3 north, out _);
            // Faces north with the surface up, then turns by the id hash mod 360 degrees.
            transform.rotation = Quaternion.LookRotation(north, up) * Quaternion.Euler(0f, XenoHash.Hash(id) % 360, 0f);
            // True keeps the world position while the hive is parented to the body's terrain or
            // the body.
            transform.SetParent(b.pqsController != null ? b.pqsController.transform : b.transform, true);

            Renderer[] rs = model.GetComponentsInChildren<Renderer>(true);
            // Renderer bounds are already in world scale, so Radius is in metres; with no
            // renderers it falls back to 6 × scale.
            Radius = rs.Length > 0 ? rs.Max(r => r.bounds.extents.magnitude) : 6f * scale;
            var hb = new GameObject("xeno_hitbox");
            hb.layer = XenoCombat.HitboxLayer;
            hb.transform.SetParent(transform, false);
            // Divided by scale because the parent's scale multiplies local values: with scale 2
            // and Radius 10, the local radius 5 gives 10 m.
            hb.transform.localPosition = Vector3.up * Radius * 0.5f / scale;
            var col = hb.AddComponent<SphereCollider>();
            col.radius = Radius / scale;
            hb.AddComponent<CreatureHitbox>().target = this;
            Geo.Hitboxes.Add(col);
            XenoCombat.Targets.Add(this);
        }

        void OnDestroy()
        {
            XenoCombat.Targets.Remove(this);
            foreach (Collider c in GetComponentsInChildren<Collider>(true)) Geo.Hitboxes.Remove(c);
        }

        public void TakeDamage(float dmg, Vector3 point, Vessel source, bool kinetic, string what)
        {
            // Hits after death, and zero or negative damage, are ignored.
            if (Dead || dmg <= 0f) return;
            // Armour as for creatures: non-kinetic damage meets half of it.
            dmg *= 1f - def.armor * (kinetic ? 1f : 0.5f);
            // With armor 0.4, a kinetic hit of 100 deals 60; a non-kinetic one deals 80.
            hp -= dmg;
            XenoLog.Dbg(string.Format("Hive {0} hit by {1} for {2:F0} ({3:F0}/{4:F0})", id, what, dmg, Mathf.Max(0f, hp), def.hp));
            if (hp > 0f)
            {
                if (XenoScenario.Instance != null) XenoScenario.Instance.SetHiveHp(id, hp);
                // Only the first hit from a vessel raises the alarm; later hits do not reset the
                // waves.
                if (source != null && !Alarmed) RaiseAlarm(source);
                return;
            }
            // Dead is set first, so no further hit is counted before Destroy takes effect.
            Dead = true;
            if (XenoScenario.Instance != null) XenoScenario.Instance.HiveDestroyed(this, source);
            HiveField.Active.Remove(id);
            Destroy(gameObject);
        }

        void RaiseAlarm(Vessel v)
        {
            Alarmed = true;
            intruder = v;
            wavesSent = 0;
            // A timer of zero sends the first wave on the next Update.
            waveTimer = 0f;
            if (!string.IsNullOrEmpty(def.alarmMessage))
                ScreenMessages.PostScreenMessage(def.alarmMessage, 5f, ScreenMessageStyle.UPPER_CENTER);
        }

        void Update()
        {
            if (Dead || body == null || Dormant || !HighLogic.LoadedSceneIsFlight) return;
            if (!Alarmed)
            {
                if (Planetarium.GetUniversalTime() < rearmAt) return;
                Vector3d pos = WorldPos;
                // Alarms on the first loaded vessel within alarmRadius that is not a proxy.
                foreach (Vessel v in FlightGlobals.VesselsLoaded)
                    if (v != null && !XenoBDATargets.IsProxy(v) && (v.GetWorldPos3D() - pos).magnitude <= def.alarmRadius)
                    { RaiseAlarm(v); break; }
                return;
            }
            waveTimer -= Time.deltaTime;
            if (waveTimer > 0f) return;
            waveTimer = def.waveInterval;
            XenoSpawner spawner = XenoSpawner.Instance;
            // A group joins the waves when wavesSent is a multiple of its every: with every 2,
            // that is waves 0, 2, 4 and so on.
            if (spawner != null)
                foreach (HiveGroup g in def.waves)
                    if (wavesSent % g.every == 0) Spawn(spawner, g, intruder);
            // After the last wave the hive rests until rearmTime has passed.
            if (++wavesSent >= def.maxWaves)
            {
                Alarmed = false;
                // Without resetting, the hive stays quiet until rearmAt, then watches again.
                rearmAt = Planetarium.GetUniversalTime() + def.rearmTime;
            }
        }

        // A group at the hive, leashed to it; a wave turns on the intruder.
        public void Spawn(XenoSpawner spawner, HiveGroup g, Vessel target)
        {
            LifeformDef d = g.Def;
            // A group with no def is skipped; otherwise it appears only when the roll is at most
            // chance.
            if (d == null || rng.NextDouble() > g.chance) return;
            // Next's upper bound is exclusive, so the +1 lets the count reach max.
            foreach (CreatureController c in spawner.SpawnGroup(d, body, lat, lon, rng.Next(g.min, g.max + 1)))
            {
                c.homeLat = lat; c.homeLon = lon; c.homeRadius = g.leash;
                // Only waves pass a target; residents spawn calm but stay leashed to the hive.
                if (target != null) c.Provoke(target, 60f);
            }
        }
    }
}
