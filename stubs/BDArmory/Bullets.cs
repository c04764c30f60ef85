// Stand-in (game mod BDArmory): a flying round. It moves each physics step along its velocity, meets colliders with a ray
// and hands each hit to BulletHitAnalysis (the method that the Daltarex mod patches with Harmony).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BDArmory.Extensions;
using BDArmory.FX;
using UnityEngine;

namespace BDArmory.Bullets
{
    /// What a round hit: the ray hit and the part it belongs to (null for terrain or other objects).
    public class BulletHit
    {
        public RaycastHit hit { get; set; }
        public Part part { get; set; }
        public float distance { get; set; }
        public BulletHit(RaycastHit hit, Part part) { this.hit = hit; this.part = part; distance = hit.distance; }
    }

    public enum PooledBulletTypes { Slug = 0, Explosive = 1, Shaped = 2 }

    public class PooledBullet : MonoBehaviour
    {
        // ballistics
        public Vector3 currentVelocity;
        public float bulletMass = 0.1f;        // kg
        public float caliber = 20f;            // mm
        public float dmgMult = 1f;
        public float bulletDmgMult = 1f;
        public float apBulletMod = 1f;
        public PooledBulletTypes HEType = PooledBulletTypes.Slug;
        public float tntMass;                  // kg of TNT for explosive rounds
        public float maxDistance = 5000f;
        // source
        public Vessel sourceVessel;
        public string sourceVesselName;
        // state: hasPenetrated stays true while the round still has penetrating power
        public Ray bulletRay;
        public bool hasPenetrated = true;
        public bool hasRicocheted;
        public bool hasDetonated;
        public float distanceTraveled;
        public bool alive = true;
        public readonly List<string> hits = new List<string>();

        /// Every round fired (host: last one, count).
        public static readonly List<PooledBullet> Fired = new List<PooledBullet>();

        /// Host: fires a round from `from` along `dir` (normalised), owned by `source`; it flies in the next physics steps.
        public static PooledBullet FireAt(Vector3 from, Vector3 dir, Vessel source, float caliber = 20f, float bulletMass = 0.1f,
            float speed = 1000f, bool explosive = false, float tntMass = 0.05f)
        {
            var go = new GameObject("BDArmory bullet " + caliber.ToString("F0") + "mm");
            go.transform.position = from;
            PooledBullet b = go.AddComponent<PooledBullet>();
            Vector3 d = dir.sqrMagnitude > 0f ? dir.normalized : Vector3.forward;
            b.currentVelocity = d * speed;
            b.caliber = caliber;
            b.bulletMass = bulletMass;
            b.HEType = explosive ? PooledBulletTypes.Explosive : PooledBulletTypes.Slug;
            b.tntMass = explosive ? tntMass : 0f;
            b.sourceVessel = source;
            b.sourceVesselName = source != null ? source.vesselName : null;
            b.bulletRay = new Ray(from, d);
            Fired.Add(b);
            Debug.Log("[BDArmory] fired " + caliber.ToString("F0") + " mm round from " + (source != null ? source.vesselName : "nowhere"));
            return b;
        }

        /// Host: fires a round and flies it at once until it hits something or runs out of range.
        public static PooledBullet FireNow(Vector3 from, Vector3 dir, Vessel source, float caliber = 20f, float bulletMass = 0.1f,
            float speed = 1000f, bool explosive = false, float tntMass = 0.05f)
        {
            PooledBullet b = FireAt(from, dir, source, caliber, bulletMass, speed, explosive, tntMass);
            for (int i = 0; i < 100000 && b.alive; i++) b.Fly(Time.fixedDeltaTime > 0f ? Time.fixedDeltaTime : 0.02f);
            return b;
        }

        void FixedUpdate()
        {
            if (alive) Fly(Time.fixedDeltaTime);
        }

        /// One step: a ray from the round's position along its path; the nearest collider not of the source vessel is hit.
        public void Fly(float dt)
        {
            if (!alive) return;
            Vector3 pos = transform.position;
            float step = currentVelocity.magnitude * dt;
            if (step <= 0f) { KillBullet(); return; }
            Vector3 dir = currentVelocity.normalized;
            bulletRay = new Ray(pos, dir);
            RaycastHit[] all = Physics.RaycastAll(bulletRay, step, Physics.AllLayers, QueryTriggerInteraction.Ignore);
            System.Array.Sort(all, (a, b) => a.distance.CompareTo(b.distance));
            foreach (RaycastHit h in all)
            {
                if (h.collider == null) continue;
                Part p = h.collider.GetComponentInParent<Part>();
                if (p != null && sourceVessel != null && p.vessel == sourceVessel) continue;
                transform.position = h.point;
                distanceTraveled += h.distance;
                hits.Add(h.collider.name);
                if (BulletHitAnalysis(new BulletHit(h, p), dt) || !alive) return;
            }
            transform.position = pos + dir * step;
            distanceTraveled += step;
            if (distanceTraveled >= maxDistance) KillBullet();
        }

        /// Handles one hit. Returns true when the round is spent (stopped, detonated or killed).
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool BulletHitAnalysis(BulletHit bulletHit, float period)
        {
            RaycastHit h = bulletHit.hit;
            Part p = bulletHit.part;
            float speed = currentVelocity.magnitude;
            if (p != null)
            {
                float kJ = 0.5f * bulletMass * speed * speed / 1000f;
                float dmg = kJ * Mathf.Max(0f, dmgMult) * Mathf.Max(0.01f, bulletDmgMult);
                Debug.Log("[BDArmory] " + caliber.ToString("F0") + " mm round hit " + p.partName + " (" + dmg.ToString("F1") + " damage)");
                p.AddDamage(dmg);
            }
            else Debug.Log("[BDArmory] " + caliber.ToString("F0") + " mm round hit " + (h.collider != null ? h.collider.name : "nothing"));
            if (HEType != PooledBulletTypes.Slug) ExplosiveDetonation(p, h, bulletRay, false);
            else KillBullet();
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ExplosiveDetonation(Part hitPart, RaycastHit hit, Ray ray, bool airDetonation = false)
        {
            if (hasDetonated) return;
            hasDetonated = true;
            Vector3 at = airDetonation ? transform.position : hit.point;
            ExplosionFx.CreateExplosion(at, tntMass, "", "", ExplosionSourceType.Bullet, caliber, null, sourceVesselName, "bullet",
                ray.direction, 100f, false, bulletMass, hitPart);
            KillBullet();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void KillBullet()
        {
            if (!alive) return;
            alive = false;
            currentVelocity = Vector3.zero;
            if (gameObject != null) { gameObject.SetActive(false); Destroy(gameObject); }
        }
    }
}
