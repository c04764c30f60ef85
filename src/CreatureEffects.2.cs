/*
 * Builds and runs particle effects for a creature. Init creates one child object and particle
 * system per emitter in the creature's definition. Tick is then called repeatedly to switch each
 * system's continuous emission on or off from the creature's state, and Fire adds one-off bursts.
 * Build sets up every system, using materials and generated textures from static caches keyed by
 * effect kind, so all instances share them. Splash reuses Build for a spray at a surface point
 * that removes itself.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Daltarex
{
    // Circular particle sprites, built in-script so no asset hunting can go
    // wrong. Soft round motes, hard bubble rings, drifting spores, blobby smoke.
    public class CreatureEffects : MonoBehaviour
    {
        /// <summary>
        /// Shared across all instances and keyed by the lower-cased kind; the null check in Mat
        /// rebuilds any entry whose material has been destroyed.
        /// </summary>
        private static readonly Dictionary<string, Material> mats = new Dictionary<string, Material>();
        /// <summary>
        /// Indexed by texture kind 0 to 3 as chosen in Mat; slot 3 holds the smoke texture, the
        /// others the radial sprites.
        /// </summary>
        private static readonly Texture2D[] texs = new Texture2D[4];
        private readonly List<Em> list = new List<Em>();

        /// <summary>
        /// The on flag mirrors whether emission is currently set to the emitter's rate, so Tick
        /// only writes emission on a change.
        /// </summary>
        private class Em { public EmitterInfo info; public ParticleSystem ps; public bool on; }

        public void Init(CreatureController c)
        {
            foreach (EmitterInfo info in c.def.emitters)
            {
                // With an empty transform name there is no anchor, so the effect is parented to
                // this component's own object.
                Transform anchor = string.IsNullOrEmpty(info.transform) ? null : c.FindChildRecursive(info.transform);
                GameObject go = new GameObject("xeno_fx_" + info.kind);
                go.transform.SetParent(anchor ?? transform, false);
                go.transform.localPosition = info.offset;
                Em e = new Em { info = info };
                e.ps = Build(go, info);
                list.Add(e);
            }
        }

        private static Material Mat(string kind)
        {
            // A null kind is treated as "Motes"; kinds not matched below, such as "Splash", get
            // the alpha-blended shader and texture 0.
            string key = (kind ?? "Motes").ToLowerInvariant();
            Material m;
            if (mats.TryGetValue(key, out m) && m != null) { return m; }
            // Takes the first shader that exists in a fallback chain, ending at the sprite shader.
            Shader sh = Shader.Find("KSP/Particles/Alpha Blended") ?? Shader.Find("Legacy Shaders/Particles/Alpha Blended")
                        ?? Shader.Find("Particles/Alpha Blended") ?? Shader.Find("Sprites/Default");
            if (key == "motes" || key == "glow")
            {
                sh = Shader.Find("KSP/Particles/Additive") ?? Shader.Find("Legacy Shaders/Particles/Additive") ?? sh;
            }
            m = new Material(sh);
            // Mapping: "bubbles" gives 1, "spores" 2, "smoke" 3, anything else 0.
            m.mainTexture = Tex(key == "bubbles" ? 1 : key == "spores" ? 2 : key == "smoke" ? 3 : 0);
            mats[key] = m;
            return m;
        }

        private static Texture2D Tex(int kind)
        {
            if (texs[kind] != null) { return texs[kind]; }
            if (kind == 3) { return texs[3] = SmokeTex(); }
            // Slots 0 to 2 are 64x64 white sprites whose alpha alone carries the shape; each kind
            // gets its own fixed seed, so the sprite is the same every run.
            const int n = 64;
            Texture2D t = new Texture2D(n, n, TextureFormat.RGBA32, false);
            System.Random rnd = new System.Random(17 + kind);
            for (int y = 0; y < n; y++)
            {
                for (int x = 0; x < n; x++)
                {
                    // Maps pixel centres onto -1..1, so r is 0 at the middle and 1 at the edge
                    // midpoints; pixel 0 gives -0.984.
                    float u = ((x + 0.5f) / n) * 2f - 1f;
                    float v = ((y + 0.5f) / n) * 2f - 1f;
                    float r = Mathf.Sqrt(u * u + v * v);
                    float a;
                    if (kind == 1)
                    {
                        // A bright ring peaking at r = 0.8 and fading to nothing 0.14 either side,
                        // a faint fill inside it, and a small highlight spot up and to the left of
                        // centre.
                        a = Mathf.Clamp01(1f - Mathf.Abs(r - 0.8f) / 0.14f) * 0.9f
                          + Mathf.Clamp01(1f - r / 0.8f) * 0.12f
                          + Mathf.Clamp01(1f - new Vector2(u + 0.35f, v - 0.35f).magnitude / 0.18f) * 0.8f;
                    }
                    else if (kind == 2)
                    {
                        // Squared falloff, with each pixel scaled by a random 0.6..1.0 for a
                        // grainy look.
                        a = Mathf.Clamp01(1f - r) * Mathf.Clamp01(1f - r) * (0.6f + 0.4f * (float)rnd.NextDouble());
                    }
                    else
                    {
                        // Soft falloff: at r = 0.5 alpha is 0.5^2.2, about 0.22, and it reaches 0
                        // at r = 1.
                        a = Mathf.Pow(Mathf.Clamp01(1f - r), 2.2f);
                    }
                    t.SetPixel(x, y, new Color(1f, 1f, 1f, Mathf.Clamp01(a)));
                }
            }
            // Clamp keeps the transparent border from wrapping onto the opposite edge.
            t.wrapMode = TextureWrapMode.Clamp;
            t.Apply();
            texs[kind] = t;
            return t;
        }

        // big soft blobs around a handful of random centres, like condensing
        // vapour -- thin at the edges, dense where centres overlap.
        private static Texture2D SmokeTex()
        {
            const int n = 128;
            // Unlike the small sprites this one has mipmaps, filled by Apply(true) below.
            Texture2D t = new Texture2D(n, n, TextureFormat.RGBA32, true);
            System.Random rnd = new System.Random(4711);
            List<Vector3> blobs = new List<Vector3>();
            for (int i = 0; i < 7; i++)
            {
                float a = (float)(rnd.NextDouble() * Math.PI * 2.0), rr = (float)rnd.NextDouble() * 0.35f;
                // Seven blobs centred within 0.35 of the middle, each with a radius of 0.30..0.55
                // stored in z.
                blobs.Add(new Vector3(Mathf.Cos(a) * rr, Mathf.Sin(a) * rr, 0.30f + (float)rnd.NextDouble() * 0.25f));
            }
            int[] cells = { 4, 8, 16, 32 };
            // The four amplitudes sum to 1.0, so the summed noise stays in 0..1.
            float[] amps = { 0.45f, 0.28f, 0.17f, 0.10f };
            float[][,] noise = new float[4][,];
            for (int o = 0; o < 4; o++)
            {
                // Each grid has one extra row and column so the ix + 1 and jy + 1 lookups stay in
                // range.
                noise[o] = new float[cells[o] + 1, cells[o] + 1];
                for (int i = 0; i <= cells[o]; i++) { for (int j = 0; j <= cells[o]; j++) { noise[o][i, j] = (float)rnd.NextDouble(); } }
            }
            for (int y = 0; y < n; y++)
            {
                for (int x = 0; x < n; x++)
                {
                    float u = (x + 0.5f) / n, v = (y + 0.5f) / n;
                    float uu = u * 2f - 1f, vv = v * 2f - 1f;
                    float worley = 0f;
                    for (int o = 0; o < 4; o++)
                    {
                        float fx = u * cells[o], fy = v * cells[o];
                        // The Min keeps the cell index at or below cells - 1 even if fx reaches
                        // cells.
                        int ix = Mathf.Min((int)fx, cells[o] - 1), jy = Mathf.Min((int)fy, cells[o] - 1);
                        float tx = fx - ix, ty = fy - jy;
                        // Smoothstep on the fractions avoids visible creases along the grid lines.
                        tx = tx * tx * (3f - 2f * tx); ty = ty * ty * (3f - 2f * ty);
                        float nv = Mathf.Lerp(
                            Mathf.Lerp(noise[o][ix, jy], noise[o][ix + 1, jy], tx),
                            Mathf.Lerp(noise[o][ix, jy + 1], noise[o][ix + 1, jy + 1], tx), ty);
                        worley += nv * amps[o];
                    }
                    float field = 0f;
                    foreach (Vector3 b in blobs)
                    {
                        // Field is the strongest blob coverage: 1 at a blob centre, 0 at its
                        // radius.
                        field = Mathf.Max(field, 1f - new Vector2(uu - b.x, vv - b.y).magnitude / b.z);
                    }
                    // Noise erodes the blob edges, and the radial term fades everything to 0 at
                    // the texture's inscribed circle; field 0.5 with noise 0.6 gives 0.8 - 0.36 =
                    // 0.44 at the centre.
                    float alpha = Mathf.Clamp01(field * 1.6f - (1f - worley) * 0.9f) * Mathf.Clamp01(1f - Mathf.Sqrt(uu * uu + vv * vv));
                    // Grey from 0.70 to 1.0, lighter where the noise is high and towards the top
                    // rows.
                    float shade = 0.70f + 0.30f * Mathf.Clamp01(worley + vv * 0.25f);
                    t.SetPixel(x, y, new Color(shade, shade, shade, alpha));
                }
            }
            t.wrapMode = TextureWrapMode.Clamp;
            t.Apply(true);
            return t;
        }

        public static ParticleSystem Build(GameObject go, EmitterInfo info)
        {
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            // The system is stopped and cleared first because a system that is playing does not
            // accept a change of duration.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.playOnAwake = false; main.loop = true; main.duration = 5f;
            // Lifetime varies ±30% around the configured value, speed 0.5x to 1.5x, size 0.6x to
            // 1.4x.
            main.startLifetime = new ParticleSystem.MinMaxCurve(info.lifetime * 0.7f, info.lifetime * 1.3f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(info.speed * 0.5f, info.speed * 1.5f);
            main.startSize = new ParticleSystem.MinMaxCurve(info.size * 0.6f, info.size * 1.4f);
            main.startColor = info.color;
            main.gravityModifier = info.gravity;
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.maxParticles = 600;
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;

            // Zero rate means nothing is emitted until Tick turns emission on or Emit is called
            // for a burst.
            var em = ps.emission; em.rateOverTime = 0f;
            var sh = ps.shape; sh.enabled = true; sh.shapeType = ParticleSystemShapeType.Sphere;
            sh.radius = Mathf.Max(0.01f, info.radius);

            var col = ps.colorOverLifetime; col.enabled = true;
            Gradient g = new Gradient();
            // Alpha fades in from 0 to the start alpha by 12% of life, holds 80% of it at 60%,
            // then ends at the end colour's alpha.
            g.SetKeys(new[] { new GradientColorKey(info.color, 0f), new GradientColorKey(info.colorEnd, 1f) },
                      new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(info.color.a, 0.12f), new GradientAlphaKey(info.color.a * 0.8f, 0.6f), new GradientAlphaKey(info.colorEnd.a, 1f) });
            col.color = new ParticleSystem.MinMaxGradient(g);

            var sz = ps.sizeOverLifetime; sz.enabled = true;
            // Size scales linearly from 1x to sizeGrow, which is floored at 0.05.
            sz.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, Mathf.Max(0.05f, info.sizeGrow)));

            if (string.Equals(info.kind, "Bubbles", StringComparison.OrdinalIgnoreCase) || string.Equals(info.kind, "Spores", StringComparison.OrdinalIgnoreCase))
            {
                var nz = ps.noise; nz.enabled = true;
                // Wobble scales with speed: speed 1 gives strength 0.7.
                nz.strength = info.speed * 0.6f + 0.10f; nz.frequency = 0.6f;
            }

            if (string.Equals(info.kind, "Smoke", StringComparison.OrdinalIgnoreCase))
            {
                // lay it over so it reads as smoke, not dandelions
                go.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
                // The cone's default axis is local +Z; the -90 degree X rotation above turns it to
                // the parent's up.
                sh.shapeType = ParticleSystemShapeType.Cone; sh.angle = 9f;
                // Start rotation is in radians, so this covers a full turn.
                main.startRotation = new ParticleSystem.MinMaxCurve(0f, (float)(Math.PI * 2.0));
                var rt = ps.rotationOverLifetime; rt.enabled = true; rt.z = new ParticleSystem.MinMaxCurve(-0.35f, 0.35f);
                var nz = ps.noise; nz.enabled = true; nz.strength = 0.35f; nz.frequency = 0.25f; nz.scrollSpeed = 0.15f; nz.damping = true;
                var lv = ps.limitVelocityOverLifetime; lv.enabled = true; lv.limit = info.speed * 1.4f; lv.dampen = 0.08f;
                sz.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                    new Keyframe(0f, 0.6f), new Keyframe(0.25f, Mathf.Max(1f, info.sizeGrow * 0.45f)), new Keyframe(1f, Mathf.Max(1f, info.sizeGrow))));
                main.maxParticles = 300;
            }

            // Adding a ParticleSystem also adds its renderer, so GetComponent finds it.
            ParticleSystemRenderer r = go.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = Mat(info.kind);
            r.renderMode = ParticleSystemRenderMode.Billboard;
            r.sortMode = ParticleSystemSortMode.Distance;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // Playing with zero rate keeps the system idle but ready for Emit and Tick.
            ps.Play();
            return ps;
        }

        private bool Wanted(Em e, CreatureController c)
        {
            EmitterInfo i = e.info;
            // Between altitudes -2.0 and -0.5 neither filter blocks, so underwater-only and
            // surface-only emitters can both run there.
            if (i.underwaterOnly && c.alt > -0.5) { return false; }
            if (i.surfaceOnly && c.alt < -2.0) { return false; }
            switch (i.when)
            {
                case EmitWhen.Always: return c.state != CreatureState.Spent;
                // Idle and Moving share the 0.3 speed threshold, so exactly one of them holds at
                // any speed; only Moving still emits when the creature is Spent.
                case EmitWhen.Idle: return Mathf.Abs(c.speed) < 0.3f && c.state != CreatureState.Spent;
                case EmitWhen.Moving: return Mathf.Abs(c.speed) >= 0.3f;
                case EmitWhen.Fleeing: return c.state == CreatureState.Flee;
                case EmitWhen.Night: return !Geo.IsDaylight(c.body, c.lat, c.lon);
                case EmitWhen.Provoked: return c.Provoked;
                case EmitWhen.Leap: return c.state == CreatureState.Leap;
            }
            // Any other value of when never emits.
            return false;
        }

        public void Tick(CreatureController c)
        {
            foreach (Em e in list)
            {
                if (e.ps == null) { continue; }
                bool want = Wanted(e, c);
                // Every emitter starts off, so the first Tick that wants one sets its rate.
                if (want != e.on)
                {
                    var em = e.ps.emission;
                    em.rateOverTime = want ? e.info.rate : 0f;
                    e.on = want;
                }
            }
        }

        public void Fire(EmitWhen when)
        {
            foreach (Em e in list)
            {
                // Bursts ignore the Tick conditions and fire only for emitters whose trigger
                // matches and whose burst count is above 0.
                if (e.ps != null && e.info.when == when && e.info.burst > 0) { e.ps.Emit(e.info.burst); }
            }
        }

        // one-shot splash spray at a surface point
        public static void Splash(CelestialBody body, double lat, double lon, float size)
        {
            try
            {
                GameObject go = new GameObject("xeno_splash");
                go.transform.position = (Vector3)body.GetWorldSurfacePosition(lat, lon, 0.0);
                // Points the object's forward axis along the surface up direction.
                go.transform.rotation = Quaternion.FromToRotation(Vector3.forward, Geo.Up(body, (Vector3d)go.transform.position));
                EmitterInfo info = new EmitterInfo { kind = "Splash", lifetime = 1.4f, speed = 3f + size * 0.4f,
                                                     size = 0.35f + size * 0.08f, sizeGrow = 2.2f, radius = Mathf.Max(0.2f, size * 0.25f), gravity = 0.6f,
                                                     color = new Color(0.92f, 0.96f, 1f, 0.8f), colorEnd = new Color(1f, 1f, 1f, 0f) };
                ParticleSystem ps = Build(go, info);
                // Switches to a hemisphere after Build, which has already started playing.
                var sh = ps.shape; sh.shapeType = ParticleSystemShapeType.Hemisphere;
                // Count grows 6 per unit of size within 20..160: size 5 gives 50.
                ps.Emit(Mathf.Clamp((int)(20f + size * 6f), 20, 160));
                // Four seconds outlasts the longest particle life of 1.4 x 1.3 = 1.82 s.
                UnityEngine.Object.Destroy(go, 4f);
            }
            catch (Exception e) { XenoLog.Dbg("splash failed: " + e.Message); }
        }
    }
}
