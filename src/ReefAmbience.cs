/*
 * Runs two world-space particle systems for a lair: drifting snow motes that follow the camera,
 * and sparks that follow the active vessel. Init builds both with zero emission. Every half second
 * LateUpdate checks whether the camera is within 450 m of this object, whether the camera and the
 * vessel are under sea level, and whether it is night at the lair's coordinates. Every frame it
 * then moves the emitters and sets the spark rate from the vessel's speed. Materials and the dot
 * texture are static and shared by every instance, and LateUpdate does nothing until Init has set
 * the lair.
 */
using System;
using UnityEngine;

namespace Daltarex
{
    /// <summary>
    /// A coral lair's ambience. MARINE SNOW - slow drifting motes around the
    /// camera underwater - and PLANKTON SPARKS, a bioluminescent trail behind
    /// a vessel moving underwater near the lair at night. Falls back to the
    /// legacy particle shaders.
    /// </summary>
    public class ReefAmbience : MonoBehaviour
    {
        private LairInstance lair;
        private ParticleSystem snow, sparks;
        private Transform snowT, sparkT;
        /// <summary>
        /// Counts down to the next condition check; it starts at 0, so the first frame checks at
        /// once.
        /// </summary>
        private float timer;
        private bool snowOn, sparksOn;
        /// <summary>
        /// Metres between the camera and this component's own transform.
        /// </summary>
        private const float Range = 450f;
        /// <summary>
        /// Created once on first use and shared by all instances; OnDestroy leaves them in place.
        /// </summary>
        private static Material snowMat, sparkMat;
        private static Texture2D dot;

        public void Init(LairInstance l)
        {
            lair = l;
            snow = Make("xeno_marinesnow", false, out snowT);
            var m = snow.main;
            m.startLifetime = new ParticleSystem.MinMaxCurve(10f, 18f);
            m.startSpeed = new ParticleSystem.MinMaxCurve(0.02f, 0.1f);
            m.startSize = new ParticleSystem.MinMaxCurve(0.015f, 0.05f);
            m.startColor = new Color(0.85f, 0.9f, 0.85f, 0.55f);
            m.maxParticles = 900;
            m.gravityModifier = 0.002f;
            var sh = snow.shape;
            sh.shapeType = ParticleSystemShapeType.Box;
            // A box around the camera, since the snow emitter is moved to the camera position.
            sh.scale = new Vector3(36f, 22f, 36f);
            var nz = snow.noise;
            nz.enabled = true;
            nz.strength = 0.08f;
            nz.frequency = 0.15f;
            nz.scrollSpeed = 0.05f;
            var cl = snow.colorOverLifetime;
            cl.enabled = true;
            var g = new Gradient();
            // Alpha fades in over the first 15% of a mote's life, holds 0.55 and fades out over
            // the last 15%.
            g.SetKeys(
                new GradientColorKey[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new GradientAlphaKey[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.55f, 0.15f), new GradientAlphaKey(0.55f, 0.85f), new GradientAlphaKey(0f, 1f) });
            cl.color = g;

            sparks = Make("xeno_plankton", true, out sparkT);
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
            cl = sparks.colorOverLifetime;
            cl.enabled = true;
            g = new Gradient();
            // Colour shifts from pale cyan to blue while alpha drops to 0.7 by 30% of the life and
            // to 0 at the end.
            g.SetKeys(
                new GradientColorKey[] { new GradientColorKey(new Color(0.6f, 1f, 0.95f), 0f), new GradientColorKey(new Color(0.1f, 0.6f, 1f), 1f) },
                new GradientAlphaKey[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0.7f, 0.3f), new GradientAlphaKey(0f, 1f) });
            cl.color = g;
        }

        /// <summary>A world-space particle system on its own object, playing
        /// but emitting nothing until a rate is set.</summary>
        private ParticleSystem Make(string name, bool additive, out Transform t)
        {
            var go = new GameObject(name);
            t = go.transform;
            var ps = go.AddComponent<ParticleSystem>();
            // Stopped and cleared before the settings are changed, then played at the end with a
            // zero rate.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.playOnAwake = false;
            main.loop = true;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            var em = ps.emission;
            em.rateOverTime = 0f;
            var pr = go.GetComponent<ParticleSystemRenderer>();
            pr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            pr.receiveShadows = false;
            if (additive)
            {
                if (sparkMat == null)
                {
                    // The game's own shader is tried first and the legacy one only if that is not
                    // found.
                    sparkMat = new Material(Shader.Find("KSP/Particles/Additive") ?? Shader.Find("Legacy Shaders/Particles/Additive"));
                    sparkMat.mainTexture = Dot();
                }
                pr.sharedMaterial = sparkMat;
            }
            else
            {
                if (snowMat == null)
                {
                    snowMat = new Material(Shader.Find("KSP/Particles/Alpha Blended") ?? Shader.Find("Legacy Shaders/Particles/Alpha Blended"));
                    snowMat.mainTexture = Dot();
                }
                pr.sharedMaterial = snowMat;
            }
            ps.Play();
            return ps;
        }

        /// <summary>
        /// A 32×32 white dot whose alpha is (1−r)², 1 at the centre and 0 from r = 1 outward; e.g.
        /// r 0.5 gives 0.25. Mipmapped and cached after the first call.
        /// </summary>
        internal static Texture2D Dot()
        {
            if (dot != null) return dot;
            dot = new Texture2D(32, 32, TextureFormat.RGBA32, true);
            for (int y = 0; y < 32; y++)
                for (int x = 0; x < 32; x++)
                {
                    float dx = (x + 0.5f) / 32 * 2 - 1, dy = (y + 0.5f) / 32 * 2 - 1;
                    float a = Mathf.Pow(Mathf.Clamp01(1 - Mathf.Sqrt(dx * dx + dy * dy)), 2);
                    dot.SetPixel(x, y, new Color(1f, 1f, 1f, a));
                }
            dot.wrapMode = TextureWrapMode.Clamp;
            dot.Apply(true);
            return dot;
        }

        private void LateUpdate()
        {
            var cam = FlightCamera.fetch != null ? FlightCamera.fetch.mainCamera : null;
            var Vv = FlightGlobals.ActiveVessel;
            if (cam == null || lair == null || lair.body == null) return;
            timer -= Time.deltaTime;
            Vector3 camPos = cam.transform.position;
            if (timer <= 0)
            {
                timer = 0.5f;
                // The camera's altitude over the lair's body; below −0.5 m counts as underwater.
                double alt = FlightGlobals.getAltitudeAtPos(camPos, lair.body);
                bool near = (transform.position - camPos).magnitude < Range;
                bool underwater = alt < -0.5;
                bool wantSnow = near && underwater;
                SetRate(snow, ref snowOn, wantSnow, 70f);
                bool night = !Geo.IsDaylight(lair.body, lair.lat, lair.lon);
                // Sparks also need the active vessel itself under −0.5 m.
                sparksOn = near && night && Vv != null && Vv.altitude < -0.5;
                // When sparks are off their rate is zeroed here; when on, it is set every frame
                // below.
                if (!sparksOn) { var em = sparks.emission; em.rateOverTime = 0f; }
            }
            // Snow follows the camera only while it is on; when off, its emitter stays where it
            // was.
            if (snowOn) snowT.position = camPos;
            if (sparksOn && Vv != null)
            {
                sparkT.position = Vv.CoM;
                float sp = (float)Vv.srf_velocity.magnitude;
                var em = sparks.emission;
                // 60 particles per second per m/s, capped at 220; e.g. 2 m/s gives 120, and 3.67
                // m/s or faster gives 220.
                em.rateOverTime = Mathf.Clamp(sp * 60f, 0f, 220f);
            }
        }

        /// <summary>
        /// Changes the rate only on a transition, so it is not rewritten every check.
        /// </summary>
        private static void SetRate(ParticleSystem ps, ref bool on, bool want, float rate)
        {
            if (on == want) return;
            on = want;
            var em = ps.emission;
            em.rateOverTime = want ? rate : 0f;
        }

        private void OnDestroy()
        {
            // The particle objects are separate objects created by Make, not children of this one,
            // so they are destroyed here.
            if (snow != null) Destroy(snow.gameObject);
            if (sparks != null) Destroy(sparks.gameObject);
        }
    }
}
