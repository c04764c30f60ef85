/*
 * Burning ground patches spawned at points on a body's surface. Each patch keeps its position
 * relative to the body and runs flame and smoke particles. Every half second it damages and heats
 * loaded vessel parts inside its radius until its time runs out. A static list of live patches
 * lets Spawn refresh an overlapping patch instead of stacking a new one, and caps how many burn at
 * once. The additive flame material borrows the smoke sprite texture from the creature-effects
 * material cache.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Daltarex
{
    // Burning ground left behind where a dragon exhaled: flickering flames and thin smoke over
    // a disc, hot and damaging for a while.
    public class DragonGroundFire : MonoBehaviour
    {
        /// <summary>
        /// Live patches in spawn order, so index 0 is the oldest. Update and OnDestroy remove
        /// entries; Spawn also drops destroyed ones it finds.
        /// </summary>
        static readonly List<DragonGroundFire> live = new List<DragonGroundFire>();

        CelestialBody body;
        DragonInfo info;
        string by;
        Vector3d rel;
        /// <summary>
        /// t is the patch's age, compared with the burn time; tick counts up to the next
        /// half-second damage pass.
        /// </summary>
        float t, tick;
        ParticleSystem flames, smoke;
        static Material fireMat;

        public static void Spawn(CelestialBody body, Vector3 at, DragonInfo info, string who)
        {
            // Keep only a few patches alive: refresh the nearest, cap the count, cheap.
            for (int i = live.Count - 1; i >= 0; i--)
            {
                if (live[i] == null) { live.RemoveAt(i); continue; }
                // A new fire within 0.9 of the radius of an existing patch restarts that patch
                // instead. With a radius of 20, anything closer than 18 units counts as
                // overlapping.
                if ((live[i].transform.position - at).magnitude < info.groundFireRadius * 0.9f)
                {
                    // The age is brought down to at most 1 s, which gives an old patch almost its
                    // full burn time again.
                    live[i].t = Mathf.Min(live[i].t, 1f); // patched over
                    return;
                }
            }
            if (live.Count >= 14)
            {
                var old = live[0];
                live.RemoveAt(0);
                // Setting the age to the burn time makes the patch's next Update push it past the
                // limit, so it winds down on its own.
                if (old != null) old.t = old.info.groundFireTime; // recycle the oldest patch
            }

            var go = new GameObject("XenoDragonGroundFire");
            go.transform.position = at;
            var g = go.AddComponent<DragonGroundFire>();
            g.body = body;
            g.info = info;
            g.by = who + "'s fire";
            // The offset from the body's centre is stored so that Update can follow the body as it
            // moves.
            g.rel = (Vector3d)at - body.position;

            // Orient the effect to the surface normal.
            Vector3 up = Geo.Up(body, (Vector3d)at);
            go.transform.rotation = Quaternion.FromToRotation(Vector3.up, up);

            // Created once and shared by all patches.
            if (fireMat == null)
            {
                Shader sh = Shader.Find("KSP/Particles/Additive") ?? Shader.Find("Legacy Shaders/Particles/Additive") ?? Shader.Find("Particles/Additive");
                fireMat = new Material(sh);
                var smokeTex = CreatureEffects.ParticleMaterial("smoke"); // soft blob texture
                fireMat.mainTexture = smokeTex != null ? smokeTex.mainTexture : null;
            }

            // Flames live 0.6 to 1.3 s and have negative gravity, so they rise. They emit 30 per
            // second over 0.6 of the radius and fade from orange to a transparent dark red.
            g.flames = Make(go, fireMat, 0.6f, 1.3f, 2.0f, 5.0f, 1.2f, 3.0f, -0.4f, 30f,
                info.groundFireRadius * 0.6f, new Color(1f, 0.6f, 0.15f, 0.9f), new Color(0.6f, 0.12f, 0.03f, 0f));
            // Smoke lives 3 to 6 s, is slower and sparser, spreads over 0.7 of the radius and
            // fades out.
            g.smoke = Make(go, CreatureEffects.ParticleMaterial("smoke"), 3.0f, 6.0f, 2.0f, 4.0f, 3.0f, 7.0f, -0.08f, 6f,
                info.groundFireRadius * 0.7f, new Color(0.16f, 0.14f, 0.13f, 0.6f), new Color(0.3f, 0.3f, 0.3f, 0f));
            live.Add(g);
        }

        /// <summary>
        /// Arguments are lifetime, speed and start size as min/max pairs, then gravity modifier,
        /// emission rate and disc radius. After those come the start and end colours. Emission
        /// starts at the given rate immediately.
        /// </summary>
        static ParticleSystem Make(GameObject go, Material mat, float l0, float l1, float s0, float s1,
            float z0, float z1, float grav, float rate, float radius, Color a, Color b)
        {
            var psGo = new GameObject("ps");
            psGo.transform.SetParent(go.transform, false);
            psGo.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f); // stream away from the surface
            var ps = psGo.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var m = ps.main;
            m.loop = true; m.playOnAwake = false; m.duration = 1f;
            m.startLifetime = new ParticleSystem.MinMaxCurve(l0, l1);
            m.startSpeed = new ParticleSystem.MinMaxCurve(s0, s1);
            m.startSize = new ParticleSystem.MinMaxCurve(z0, z1);
            m.startRotation = new ParticleSystem.MinMaxCurve(0f, (float)(2d * System.Math.PI));
            m.gravityModifier = grav;
            m.simulationSpace = ParticleSystemSimulationSpace.Local;
            m.maxParticles = 300;
            var em = ps.emission;
            em.rateOverTime = rate;
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            // A zero-angle cone emits straight along its axis from a disc of the given radius.
            shape.angle = 0f;
            shape.radius = radius;
            var col = ps.colorOverLifetime;
            col.enabled = true;
            var grad = new Gradient();
            grad.SetKeys(new[] { new GradientColorKey(a, 0f), new GradientColorKey(b, 1f) },
                         new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(a.a, 0.12f), new GradientAlphaKey(0f, 1f) });
            col.color = grad;
            var r = psGo.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            ps.Play();
            return ps;
        }

        void Update()
        {
            // Without its body the patch can't be placed, so it deletes itself.
            if (body == null) { Destroy(gameObject); return; }
            transform.position = body.position + rel;

            t += Time.deltaTime; tick += Time.deltaTime;
            if (t > info.groundFireTime)
            {
                // Once expired, emission stops but live particles stay. The 6 s delay before
                // destroying matches the longest smoke lifetime, so the last puffs fade out
                // instead of vanishing.
                if (flames != null) { var em = flames.emission; em.rateOverTime = 0f; }
                if (smoke != null) { var em = smoke.emission; em.rateOverTime = 0f; }
                live.Remove(this);
                Destroy(gameObject, 6f);
                enabled = false;
                return;
            }
            // Damage runs twice a second. Each pass deals half the per-second rate, so the total
            // over a second equals groundFireDps.
            if (tick < 0.5f) return;
            tick = 0f;

            // Burn anything standing in the patch.
            foreach (Vessel v in FlightGlobals.VesselsLoaded.ToArray())
            {
                if (v == null || v.parts == null) continue;
                // A cheap centre-of-mass cull first: vessels farther than the radius plus 30 units
                // are skipped before parts are checked one by one.
                if ((v.CoM - transform.position).magnitude > info.groundFireRadius + 30f) continue;
                foreach (Part p in v.parts.ToArray())
                {
                    if (p == null) continue;
                    if ((p.transform.position - transform.position).magnitude < info.groundFireRadius)
                    {
                        XenoCombat.DamagePart(p, info.groundFireDps * 0.5f, by);
                        // Parts of EVA kerbals take damage but get no extra skin heat.
                        if (!v.isEVA) p.skinTemperature += info.heat * 0.15f;
                    }
                }
            }
        }

        void OnDestroy() { live.Remove(this); }
    }
}
