/*
 * Spore pods are spheres moved by hand each physics step under local gravity. A pod bursts when
 * its sphere cast meets a non-hitbox collider, when it reaches terrain or sea level, or after 40
 * s. The burst damages nearby loaded vessel parts with distance falloff and, if the spore config
 * allows, spawns an AcidCloud. The cloud damages parts inside its radius twice a second until
 * acidTime runs out. Both objects store their position relative to the celestial body and rebuild
 * their world position from it every update.
 */
using UnityEngine;

namespace Daltarex
{
    // Spore pod in ballistic flight: bursts on contact or on the ground, damages nearby
    // vessel parts and may leave an acid cloud behind.
    public class SporePod : MonoBehaviour
    {
        private CelestialBody body;
        private SporeInfo info;
        private string by;
        private Vector3d rel, vel;
        private float life;
        private ParticleSystem trail;
        /// <summary>
        /// Collision layers the flight cast tests; hits on colliders that Geo.IsHitbox reports are
        /// skipped anyway.
        /// </summary>
        private const int Mask = (1 << 0) | (1 << 15) | (1 << 17) | (1 << 19);

        public static void Launch(CelestialBody body, Vector3d from, Vector3 v, SporeInfo info, string by)
        {
            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            go.name = "XenoSporePod";
            // The primitive's own collider is removed so the pod's cast cannot hit itself.
            Object.Destroy(go.GetComponent<Collider>());
            go.transform.localScale = Vector3.one * 0.9f;
            go.GetComponent<Renderer>().sharedMaterial = XenoMaterials.Get(info.color * 0.6f, info.color);
            go.transform.position = from;
            SporePod pod = go.AddComponent<SporePod>();
            pod.body = body;
            pod.info = info;
            pod.by = by;
            // The position is kept relative to the body's centre so it stays correct while the
            // body's world position changes.
            pod.rel = from - body.position;
            pod.vel = v;
            GameObject tr = new GameObject("trail");
            tr.transform.SetParent(go.transform, false);
            pod.trail = XenoFx.Make(tr, new Color(info.color.r, info.color.g, info.color.b, 0.6f), 1.2f, 2.2f, 0.1f, 0.6f, 0.4f, 1.1f, -0.05f, true);
            ParticleSystem.EmissionModule em = pod.trail.emission;
            em.rateOverTime = 40;
            pod.trail.Play();
        }

        private void FixedUpdate()
        {
            if (body == null) { Destroy(gameObject); return; }
            float dt = Time.fixedDeltaTime;
            life += dt;
            Vector3d wp = body.position + rel;
            // Velocity is updated before the step is taken, using the gravity at the current
            // position.
            vel += FlightGlobals.getGeeForceAtPosition(wp) * dt;
            Vector3d step = vel * dt;
            Vector3d np = wp + step;
            RaycastHit hit;
            float len = (float)step.magnitude;
            // A 0.45 radius matches the sphere's 0.9 scale. A zero-length step skips the cast,
            // which avoids dividing by zero.
            if (len > 0 && Physics.SphereCast(wp, 0.45f, step / len, out hit, len, Mask, QueryTriggerInteraction.Ignore) && !Geo.IsHitbox(hit.collider))
            {
                Burst(hit.point);
                return;
            }
            rel = np - body.position;
            transform.position = np;
            double alt = body.GetAltitude(np);
            // Over an ocean body the ground level is at least sea level; elsewhere only the
            // terrain height counts.
            double ter = System.Math.Max(Geo.Terrain(body, body.GetLatitude(np), body.GetLongitude(np)), body.ocean ? 0 : double.MinValue);
            if (alt < ter + 0.3 || life > 40f) Burst(np);
        }

        private void Burst(Vector3 at)
        {
            XenoFx.Burst(at, info.color, 80, 3f, 12f, 0.4f, 1.4f, 0.1f);
            // shrapnel damage
            foreach (Vessel v in FlightGlobals.VesselsLoaded.ToArray())
            {
                if (v == null) continue;
                foreach (Part p in v.parts.ToArray())
                {
                    if (p == null) continue;
                    float d = (p.transform.position - at).magnitude;
                    if (d > info.burstRadius) continue;
                    // Damage falls linearly from full at the centre to 30 % at the edge. For
                    // example, radius 10 and distance 5 give 65 %.
                    XenoCombat.DamagePart(p, info.damage * (1f - d / info.burstRadius * 0.7f), by);
                }
            }
            if (info.acidTime > 0 && info.acidDps > 0)
                AcidCloud.Spawn(body, at, info, by);
            // The trail is detached with its world position kept and its emission stopped, so
            // existing particles fade after the pod is gone.
            if (trail != null)
            {
                trail.transform.SetParent(null, true);
                ParticleSystem.EmissionModule em = trail.emission;
                em.rateOverTime = 0;
                Destroy(trail.gameObject, 3f);
            }
            Destroy(gameObject);
        }
    }

    /// <summary>
    /// Lingering acid area left by a spore burst. Its particles and damage follow the body-relative
    /// position stored at spawn.
    /// </summary>
    public class AcidCloud : MonoBehaviour
    {
        private CelestialBody body;
        private SporeInfo info;
        private string by;
        private Vector3d rel;
        private float t, tick;
        private ParticleSystem ps;

        public static void Spawn(CelestialBody body, Vector3 at, SporeInfo info, string by)
        {
            GameObject go = new GameObject("XenoAcidCloud");
            go.transform.position = at;
            AcidCloud c = go.AddComponent<AcidCloud>();
            c.body = body;
            c.info = info;
            c.by = by;
            c.rel = (Vector3d)at - body.position;
            c.ps = XenoFx.Make(go, new Color(info.color.r * 0.8f, info.color.g * 0.8f, info.color.b * 0.5f, 0.35f), 1.5f, 3f, 0.2f, 1.5f, 2f, 4.5f, -0.02f, true);
            ParticleSystem.ShapeModule sh = c.ps.shape;
            // The particle sphere covers 60 % of the damage radius.
            sh.radius = info.acidRadius * 0.6f;
            ParticleSystem.EmissionModule em = c.ps.emission;
            em.rateOverTime = 30;
            c.ps.Play();
        }

        private void Update()
        {
            if (body == null) { Destroy(gameObject); return; }
            transform.position = body.position + rel;
            t += Time.deltaTime;
            tick += Time.deltaTime;
            // After acidTime, emission stops and the component disables itself so damage ends. The
            // object is removed 3.5 s later, once the particles have faded.
            if (t > info.acidTime)
            {
                ParticleSystem.EmissionModule em = ps.emission;
                em.rateOverTime = 0;
                Destroy(gameObject, 3.5f);
                enabled = false;
                return;
            }
            // Damage is applied in 0.5 s ticks at half acidDps each, so parts lose acidDps per
            // second while inside.
            if (tick < 0.5f) return;
            tick = 0f;
            foreach (Vessel v in FlightGlobals.VesselsLoaded.ToArray())
            {
                if (v == null) continue;
                foreach (Part p in v.parts.ToArray())
                {
                    if (p == null) continue;
                    if ((p.transform.position - transform.position).magnitude >= info.acidRadius) continue;
                    XenoCombat.DamagePart(p, info.acidDps * 0.5f, by + "'s acid");
                }
            }
        }
    }
}
