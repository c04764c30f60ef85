/*
 * Runs two world-space particle systems for a reef lair: marine snow that follows the camera and
 * sparks that follow the active vessel. Init builds both through Make, which starts them playing
 * with zero emission. One additive material, one alpha-blended material and a soft dot texture are
 * shared through static fields. LateUpdate rechecks the conditions every half second and moves the
 * emitters every frame, so emission rate, not play or stop, switches the effects. OnDestroy
 * removes both emitter objects.
 */
using System;
using UnityEngine;

namespace Daltarex
{
    /// <summary>
    /// Ambient particles around a reef lair: marine snow around the camera while it is underwater
    /// near the camp, and the bioluminescent sparks a submerged, moving vessel stirs up at night.
    /// </summary>
    public class ReefAmbience : MonoBehaviour
    {
        LairInstance lair;
        ParticleSystem snow, sparks;
        Transform snowT, sparkT;
        /// <summary>
        /// Counts down to the next condition check, which runs every 0.5 s.
        /// </summary>
        float timer;
        /// <summary>
        /// The state last applied to each emitter; SetRate compares against snowOn to skip
        /// redundant changes.
        /// </summary>
        bool snowOn, sparksOn;
        /// <summary>
        /// Distance in metres from this component's transform to the camera.
        /// </summary>
        const float Range = 450f;

        static Material snowMat, sparkMat;
        static Texture2D dot;

        public void Init(LairInstance l)
        {
            lair = l;

            // --- marine snow ---
            snow = Make("xeno_marinesnow", additive: false, out snowT);
            var m = snow.main;
            m.startLifetime = new ParticleSystem.MinMaxCurve(10f, 18f);
            m.startSpeed = new ParticleSystem.MinMaxCurve(0.02f, 0.1f);
            m.startSize = new ParticleSystem.MinMaxCurve(0.015f, 0.05f);  // small: not dust
            m.startColor = new Color(0.85f, 0.90f, 0.85f, 0.55f);
            m.maxParticles = 900;
            m.gravityModifier = 0.002f;
            var sh = snow.shape;
            sh.shapeType = ParticleSystemShapeType.Box;
            sh.scale = new Vector3(36f, 22f, 36f);                        // a slab around the camera
            var nz = snow.noise;
            nz.enabled = true;
            nz.strength = 0.08f;
            nz.frequency = 0.15f;
            nz.scrollSpeed = 0.05f;
            var col = snow.colorOverLifetime;
            col.enabled = true;
            var g = new Gradient();
            // Flakes fade in over the first 15% of their life, hold at 0.55 alpha and fade out
            // over the last 15%.
            g.SetKeys(
                new GradientColorKey[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new GradientAlphaKey[] {
                    new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.55f, 0.15f),
                    new GradientAlphaKey(0.55f, 0.85f), new GradientAlphaKey(0f, 1f) });
            col.color = g;

            // --- gloom-bloom sparks ---
            sparks = Make("xeno_plankton", additive: true, out sparkT);
            m = sparks.main;
            m.startLifetime = new ParticleSystem.MinMaxCurve(1.2f, 2.6f);
            m.startSpeed = new ParticleSystem.MinMaxCurve(0f, 0.15f);
            m.startSize = new ParticleSystem.MinMaxCurve(0.03f, 0.08f);
            m.startColor = new Color(0.35f, 1f, 0.85f, 1f);
            m.maxParticles = 600;
            sh = sparks.shape;
            sh.shapeType = ParticleSystemShapeType.Sphere;
            sh.radius = 0.9f;
            nz = sparks.noise;
            nz.enabled = true;
            nz.strength = 0.15f;
            nz.frequency = 0.8f;
            col = sparks.colorOverLifetime;
            col.enabled = true;
            g = new Gradient();
            g.SetKeys(
                new GradientColorKey[] { new GradientColorKey(new Color(0.6f, 1f, 0.95f), 0f), new GradientColorKey(new Color(0.1f, 0.6f, 1f), 1f) },
                new GradientAlphaKey[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0.7f, 0.3f), new GradientAlphaKey(0f, 1f) });
            col.color = g;
        }

        ParticleSystem Make(string name, bool additive, out Transform t)
        {
            var go = new GameObject(name);
            t = go.transform;
            var ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var m = ps.main;
            m.playOnAwake = false;
            m.loop = true;
            m.simulationSpace = ParticleSystemSimulationSpace.World;

            var em = ps.emission;
            em.rateOverTime = 0f; // silent until we know we need them
            var r = go.GetComponent<ParticleSystemRenderer>();
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            if (additive)
            {
                // Each material is created once and shared by every instance, falling back to the
                // legacy particle shader when the first is not found.
                if (sparkMat == null)
                {
                    sparkMat = new Material(Shader.Find("KSP/Particles/Additive") ?? Shader.Find("Legacy Shaders/Particles/Additive"));
                    sparkMat.mainTexture = Dot();
                }
                r.sharedMaterial = sparkMat;
            }
            else
            {
                if (snowMat == null)
                {
                    snowMat = new Material(Shader.Find("KSP/Particles/Alpha Blended") ?? Shader.Find("Legacy Shaders/Particles/Alpha Blended"));
                    snowMat.mainTexture = Dot();
                }
                r.sharedMaterial = snowMat;
            }
            ps.Play();
            return ps;
        }

        internal static Texture2D Dot()
        {
            // The texture is cached statically. Its alpha falls from 1 at the centre to 0 at the
            // edge of the inscribed circle with a squared falloff; a texel at half radius gets
            // 0.25.
            if (dot != null) return dot;
            dot = new Texture2D(32, 32, TextureFormat.RGBA32, true);
            for (int y = 0; y < 32; y++)
                for (int x = 0; x < 32; x++)
                {
                    float u = (x + 0.5f) / 32f * 2f - 1f, v = (y + 0.5f) / 32f * 2f - 1f;
                    float a = Mathf.Pow(Mathf.Clamp01(1f - Mathf.Sqrt(u * u + v * v)), 2f);
                    dot.SetPixel(x, y, new Color(1f, 1f, 1f, a));
                }
            dot.wrapMode = TextureWrapMode.Clamp;
            dot.Apply(true);
            return dot;
        }

        void LateUpdate()
        {
            var cam = FlightCamera.fetch != null ? FlightCamera.fetch.mainCamera : null;
            var a = FlightGlobals.ActiveVessel;
            if (cam == null || lair == null || lair.body == null) return;

            timer -= Time.deltaTime;
            Vector3 cp = cam.transform.position;
            if (timer <= 0f)
            {
                timer = 0.5f;
                double camAlt = FlightGlobals.getAltitudeAtPos(cp, lair.body);
                // Marine snow: near the camp, only while the camera is underwater.
                bool near = (transform.position - cp).magnitude < Range;
                // The camera counts as underwater 0.5 m or more below sea level.
                bool camWet = camAlt < -0.5;
                // Snow emits at 70 per second while on, and its emission is changed only when the
                // wanted state flips.
                SetRate(snow, ref snowOn, near && camWet, 70f);

                // Sparks: an active vessel underwater near the camp, at night.
                bool lit = Geo.IsDaylight(lair.body, lair.lat, lair.lon);
                // Sparks need night at the lair's coordinates, the camera within Range and the
                // active vessel below -0.5 m.
                bool wantSparks = near && !lit && a != null && a.altitude < -0.5;
                sparksOn = wantSparks;
                // When off, the rate is zeroed at each check; when on, the per-frame block below
                // sets it.
                if (!wantSparks) { var em0 = sparks.emission; em0.rateOverTime = 0f; }
            }
            // The emitter follows the camera, but with world simulation space the existing flakes
            // stay put while new ones spawn around the camera.
            if (snowOn) snowT.position = cp;
            if (sparksOn && a != null)
            {
                sparkT.position = a.CoM;
                float speed = (float)a.srf_velocity.magnitude;
                var em = sparks.emission;
                // The rate is 60 particles per second for each m/s of surface speed, capped at
                // 220: 2 m/s gives 120 and 5 m/s gives 220, while a still vessel emits none.
                em.rateOverTime = Mathf.Clamp(speed * 60f, 0f, 220f);
            }
        }

        static void SetRate(ParticleSystem ps, ref bool on, bool want, float rate)
        {
            if (on == want) return;
            on = want;
            var em = ps.emission;
            em.rateOverTime = want ? rate : 0f;
        }

        void OnDestroy()
        {
            // Only the emitter objects are destroyed; the static materials and the dot texture
            // stay for other instances.
            if (snow != null) Destroy(snow.gameObject);
            if (sparks != null) Destroy(sparks.gameObject);
        }
    }
}
