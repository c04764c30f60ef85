/*
 * Builds and drives a creature's particle effects from its definition's emitter list. Init creates
 * one particle system per emitter, and each starts with zero emission. Tick then switches each
 * emitter's rate on or off from the creature's state, and Fire releases one-shot bursts. Build
 * sets up every system, including the one-shot splashes made by Splash. The materials and the
 * procedurally painted sprite textures they use are static caches, so all creatures share them,
 * and the dragon ground fire reads them too.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Daltarex
{
    public class CreatureEffects : MonoBehaviour
    {
        /// <summary>
        /// Per-emitter record: the definition, its particle system, and whether Tick last set it to
        /// emit, so the rate is only written when that changes.
        /// </summary>
        class Em { public EmitterInfo info; public ParticleSystem ps; public bool on; }
        readonly List<Em> list = new List<Em>();
        /// <summary>
        /// Keyed by the lowercased kind name and shared by every instance.
        /// </summary>
        static readonly Dictionary<string, Material> mats = new Dictionary<string, Material>();
        static readonly Texture2D[] texs = new Texture2D[4]; // 0 mote, 1 bubble, 2 spore, 3 smoke

        /// <summary>
        /// Each emitter gets its own child object, named with its kind, at the emitter's offset.
        /// The system starts with zero emission, so nothing appears until the first Tick finds it
        /// wanted.
        /// </summary>
        public void Init(CreatureController c)
        {
            foreach (EmitterInfo info in c.def.emitters)
            {
                // A named attach point is looked up by name in the creature's hierarchy. When the
                // name is empty or not found, the effect hangs off this component's own transform.
                Transform parent = string.IsNullOrEmpty(info.transform) ? null : c.FindChildRecursive(info.transform);
                var go = new GameObject("xeno_fx_" + info.kind);
                go.transform.SetParent(parent != null ? parent : transform, false);
                go.transform.localPosition = info.offset;
                // The particle system is stored with its definition; `on` starts false, matching
                // Build's zero rate.
                list.Add(new Em { info = info, ps = Build(go, info) });
            }
        }

        // The shared particle material for a named kind.
        internal static Material ParticleMaterial(string kind) { return Mat(kind); }

        /// <summary>
        /// Returns one cached material per kind. A null kind falls back to "motes", so a kindless
        /// emitter still gets the additive mote look.
        /// </summary>
        static Material Mat(string kind)
        {
            string k = (kind ?? "Motes").ToLowerInvariant();
            Material m;
            // A cached entry whose material has been destroyed compares equal to null under Unity,
            // so it is built again instead of being returned.
            if (mats.TryGetValue(k, out m) && m != null) return m;
            // Motes and glow are additive; every other kind is alpha-blended. KSP's own particle
            // shaders come first, the legacy and builtin names serve as fallbacks.
            Shader sh = Shader.Find("KSP/Particles/Alpha Blended")
                ?? Shader.Find("Legacy Shaders/Particles/Alpha Blended")
                ?? Shader.Find("Particles/Alpha Blended")
                ?? Shader.Find("Sprites/Default");
            // The additive shader only replaces the alpha-blended one when one of its names
            // resolves; otherwise motes and glow keep the alpha-blended shader.
            if (k == "motes" || k == "glow")
                sh = Shader.Find("KSP/Particles/Additive")
                    ?? Shader.Find("Legacy Shaders/Particles/Additive")
                    ?? sh;
            m = new Material(sh);
            // A missing texture would resolve to Unity's white default and render opaque blocks.
            // 'k' is lowercased above; the kind names arrive as "Bubbles" and "Spores".
            m.mainTexture = Tex(k == "bubbles" ? 1 : k == "spores" ? 2 : k == "smoke" ? 3 : 0);
            // The material is stored under the lowercased key, so "Smoke" and "smoke" share one
            // material.
            mats[k] = m;
            return m;
        }

        /// <summary>
        /// Paints and caches a 64×64 white sprite whose alpha gives the shape. Index 3 is handed
        /// off to the larger smoke painter.
        /// </summary>
        static Texture2D Tex(int kind)
        {
            // kind 0: soft mote, 1: bubble, 2: spore wisp, 3: smoke puff (the shared cached texture).
            if (texs[kind] != null) return texs[kind];
            if (kind == 3) return texs[3] = SmokeTex();
            var t = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            // A fixed seed per kind makes the random spore falloff come out the same every time
            // the texture is built.
            System.Random rng = new System.Random(17 + kind);
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    // Pixel centres are mapped into -1..1, so r is the distance from the sprite
                    // centre. For x = 0, fx = (0.5/64)·2 − 1 ≈ −0.984. Corners have r > 1, and
                    // every shape here fades to zero there.
                    float fx = (x + 0.5f) / 64f * 2f - 1f, fy = (y + 0.5f) / 64f * 2f - 1f;
                    float r = Mathf.Sqrt(fx * fx + fy * fy);
                    float a;
                    // The ring term peaks at r = 0.8 and reaches zero 0.14 either side of it. The
                    // faint fill covers the inside, and the highlight sits at (−0.35, 0.35). These
                    // terms can add up past 1, which the clamp below caps.
                    if (kind == 1) // bubble: a ring plus a bright offset dot
                        a = Mathf.Clamp01(1f - Mathf.Abs(r - 0.8f) / 0.14f) * 0.9f
                          + Mathf.Clamp01(1f - r / 0.8f) * 0.12f
                          + Mathf.Clamp01(1f - new Vector2(fx + 0.35f, fy - 0.35f).magnitude / 0.18f) * 0.8f;
                    else if (kind == 2) // spore wisp: soft puffs with falloff
                        a = Mathf.Clamp01(1f - r) * Mathf.Clamp01(1f - r) * (0.6f + 0.4f * (float)rng.NextDouble());
                    else // soft mote
                        a = Mathf.Pow(Mathf.Clamp01(1f - r), 2.2f);
                    t.SetPixel(x, y, new Color(1f, 1f, 1f, Mathf.Clamp01(a)));
                }
            // Clamp wrapping keeps the edge texels from bleeding across the border of the sprite
            // when filtered.
            t.wrapMode = TextureWrapMode.Clamp;
            t.Apply();
            texs[kind] = t;
            return t;
        }

        // Smoke puff: overlapping round lobes carved by value noise and bounded by a radial
        // falloff, shaded lighter towards the top.
        static Texture2D SmokeTex()
        {
            // Twice the resolution of the other sprites, with mipmaps, since smoke puffs are drawn
            // large.
            const int N = 128;
            var t = new Texture2D(N, N, TextureFormat.RGBA32, true);
            // Lobes: a centre (x, y) and a radius (z) each; alpha follows the strongest one.
            System.Random ls = new System.Random(4711);
            var lobes = new List<Vector3>();
            // Seven lobes, each centred within 0.35 of the middle with a radius of 0.30 to 0.55,
            // so together they make one lumpy blob.
            for (int i = 0; i < 7; i++)
            {
                float a = (float)(ls.NextDouble() * 2 * System.Math.PI);
                float rr = (float)ls.NextDouble() * 0.35f;
                lobes.Add(new Vector3(Mathf.Cos(a) * rr, Mathf.Sin(a) * rr, 0.30f + (float)ls.NextDouble() * 0.25f));
            }
            // Four octaves of value noise on grids of 4 to 32 cells. The weights add up to 1.0, so
            // the summed noise stays in 0..1.
            int[] cell = { 4, 8, 16, 32 };
            float[] octW = { 0.45f, 0.28f, 0.17f, 0.10f };
            float[][,] grid = new float[4][,];
            for (int o = 0; o < 4; o++)
            {
                grid[o] = new float[cell[o] + 1, cell[o] + 1]; // +1 row/col for the upper interpolation corner
                for (int i = 0; i <= cell[o]; i++)
                    for (int j = 0; j <= cell[o]; j++)
                        grid[o][i, j] = (float)ls.NextDouble();
            }
            for (int y = 0; y < N; y++)
                for (int x = 0; x < N; x++)
                {
                    // U and V run over 0..1 for the noise lookup, and nx and ny run over -1..1 for
                    // the lobes and the radial falloff.
                    float U = (x + 0.5f) / N, V = (y + 0.5f) / N;
                    float nx = U * 2f - 1f, ny = V * 2f - 1f;
                    float noise = 0f;
                    for (int o = 0; o < 4; o++)
                    {
                        float u = U * cell[o], v = V * cell[o];
                        // U stays below 1, so u is below the cell count. The Min keeps i0 + 1
                        // inside the grid's extra row and column all the same.
                        int i0 = Mathf.Min((int)u, cell[o] - 1), j0 = Mathf.Min((int)v, cell[o] - 1);
                        float su = u - i0, sv = v - j0;
                        su = su * su * (3f - 2f * su);
                        sv = sv * sv * (3f - 2f * sv); // smoothstep
                        noise += Mathf.Lerp(Mathf.Lerp(grid[o][i0, j0], grid[o][i0 + 1, j0], su),
                                            Mathf.Lerp(grid[o][i0, j0 + 1], grid[o][i0 + 1, j0 + 1], su), sv) * octW[o];
                    }
                    // lob is the strongest lobe: 1 − distance/radius for the nearest-feeling lobe,
                    // negative outside all of them.
                    float lob = 0f;
                    foreach (var L in lobes)
                    {
                        // Lobe with centre (0, 0) and radius 0.4: a pixel at distance 0.2 gets r =
                        // 0.5 and contributes 0.5.
                        float r = new Vector2(nx - L.x, ny - L.y).magnitude / L.z;
                        lob = Mathf.Max(lob, 1f - r);
                    }
                    // The noise carves the lobes; the radial term keeps the puff inside the circle.
                    float raw = Mathf.Clamp01(lob * 1.6f - (1f - noise) * 0.9f)
                              * Mathf.Clamp01(1f - Mathf.Sqrt(nx * nx + ny * ny));
                    // Top-lit shading kept subtle (0.7..1.0).
                    float shade = 0.7f + 0.3f * Mathf.Clamp01(noise + ny * 0.25f);
                    // Brightness and alpha are separate: the shade greys the colour and raw sets
                    // the coverage. For lob = 0.5 and noise = 0.5, raw before the falloff is 0.8 −
                    // 0.45 = 0.35.
                    t.SetPixel(x, y, new Color(shade, shade, shade, raw));
                }
            t.wrapMode = TextureWrapMode.Clamp;
            // Mipmapped, so the puffs stay soft at a distance.
            t.Apply(true);
            return t;
        }

        /// <summary>
        /// Configures a looping particle system from an emitter definition, with emission left at
        /// zero for the caller to drive, and starts it playing. Per-kind tweaks then override the
        /// shape, noise, size and particle cap.
        /// </summary>
        public static ParticleSystem Build(GameObject go, EmitterInfo info)
        {
            var ps = go.AddComponent<ParticleSystem>();
            // A freshly added system is stopped and cleared so the settings below take effect
            // before Play at the end.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var m = ps.main;
            m.playOnAwake = false;
            m.loop = true;
            m.duration = 5f;
            // Each start value is randomised around the definition. Lifetime 2 gives 1.4 to 2.6 s;
            // speed 2 gives 1 to 3; size 1 gives 0.6 to 1.4.
            m.startLifetime = new ParticleSystem.MinMaxCurve(info.lifetime * 0.7f, info.lifetime * 1.3f);
            m.startSpeed = new ParticleSystem.MinMaxCurve(info.speed * 0.5f, info.speed * 1.5f);
            m.startSize = new ParticleSystem.MinMaxCurve(info.size * 0.6f, info.size * 1.4f);
            m.startColor = info.color; // the emitter's brightness is its colour
            m.gravityModifier = info.gravity;
            m.simulationSpace = ParticleSystemSimulationSpace.Local;
            m.maxParticles = 600;
            m.scalingMode = ParticleSystemScalingMode.Hierarchy;

            var em = ps.emission;
            em.rateOverTime = 0f; // driven by EmitterInfo.rate
            var shape = ps.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            // The 0.01 floor keeps a zero or negative radius from collapsing the sphere.
            shape.radius = Mathf.Max(0.01f, info.radius);

            var col = ps.colorOverLifetime;
            col.enabled = true;
            var grad = new Gradient();
            // Alpha fades in from zero over the first 12% of life and holds near the start alpha
            // until 60%. It then moves to the end colour's alpha, so particles never pop in at
            // full strength.
            grad.SetKeys(new[] { new GradientColorKey(info.color, 0f), new GradientColorKey(info.colorEnd, 1f) },
                         new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(info.color.a, 0.12f), new GradientAlphaKey(info.color.a * 0.8f, 0.6f), new GradientAlphaKey(info.colorEnd.a, 1f) });
            col.color = new ParticleSystem.MinMaxGradient(grad);

            var size = ps.sizeOverLifetime;
            size.enabled = true;
            // Size scales linearly from 1× at birth to sizeGrow× at death, floored at 0.05 so
            // particles can't shrink to nothing or turn negative.
            size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, Mathf.Max(0.05f, info.sizeGrow)));

            if (string.Equals(info.kind, "Bubbles", System.StringComparison.OrdinalIgnoreCase) ||
                string.Equals(info.kind, "Spores", System.StringComparison.OrdinalIgnoreCase))
            {
                var noise = ps.noise;
                noise.enabled = true;
                // Turbulence grows with the emitter speed: speed 0.5 gives strength 0.4. The 0.1
                // keeps still emitters drifting a little.
                noise.strength = info.speed * 0.6f + 0.1f;
                noise.frequency = 0.6f;
            }
            // Plume smoke: a narrow cone pointing away from the surface, random spin, noise
            // turbulence, a velocity cap and size growth that levels off after the first quarter
            // of the lifetime.
            if (string.Equals(info.kind, "Smoke", System.StringComparison.OrdinalIgnoreCase))
            {
                // Unity's cone emits along local +Z. This rotation turns that axis to the parent's
                // local up.
                go.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
                shape.shapeType = ParticleSystemShapeType.Cone;
                shape.angle = 9f;
                m.startRotation = new ParticleSystem.MinMaxCurve(0f, (float)(2d * System.Math.PI));
                var rot = ps.rotationOverLifetime;
                rot.enabled = true;
                rot.z = new ParticleSystem.MinMaxCurve(-0.35f, 0.35f);
                var noise = ps.noise;
                noise.enabled = true;
                noise.strength = 0.35f;
                noise.frequency = 0.25f;
                noise.scrollSpeed = 0.15f;
                noise.damping = true;
                var limit = ps.limitVelocityOverLifetime; // puffs slow as they drift
                limit.enabled = true;
                limit.limit = info.speed * 1.4f;
                limit.dampen = 0.08f;
                // The multiplier starts at 0.6 and reaches most of its growth by a quarter of the
                // lifetime. With sizeGrow 4 it runs 0.6 → 1.8 → 4. Both later keys are floored at
                // 1, so smoke never ends smaller than it started.
                size.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                    new Keyframe(0f, 0.6f), new Keyframe(0.25f, Mathf.Max(1f, info.sizeGrow * 0.45f)), new Keyframe(1f, Mathf.Max(1f, info.sizeGrow))));
                // Half the usual cap, since smoke particles are large and long-lived.
                m.maxParticles = 300;
            }

            var r = go.GetComponent<ParticleSystemRenderer>();
            // The material comes from the shared per-kind cache, so every emitter of one kind uses
            // one material.
            r.sharedMaterial = Mat(info.kind);
            r.renderMode = ParticleSystemRenderMode.Billboard;
            r.sortMode = ParticleSystemSortMode.Distance;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            ps.Play();
            return ps;
        }

        /// <summary>
        /// Decides whether an emitter should be emitting now. The depth filters come first, and
        /// then the emitter's trigger condition. Any trigger not listed returns false.
        /// </summary>
        bool Wanted(Em e, CreatureController c)
        {
            EmitterInfo f = e.info;
            // alt is compared against -0.5 and -2.0, so between -2.0 and -0.5 both underwater-only
            // and surface-only emitters pass.
            if (f.underwaterOnly && c.alt > -0.5) return false;
            if (f.surfaceOnly && c.alt < -2.0) return false;
            switch (f.when)
            {
                case EmitWhen.Always: return c.state != CreatureState.Spent;
                case EmitWhen.Idle: return Mathf.Abs(c.speed) < 0.3f && c.state != CreatureState.Spent;
                // Moving, Fleeing, Night, Provoked and Leap make no Spent check; only Always and
                // Idle go quiet once the creature is Spent.
                case EmitWhen.Moving: return Mathf.Abs(c.speed) >= 0.3f;
                case EmitWhen.Fleeing: return c.state == CreatureState.Flee;
                case EmitWhen.Night: return !Geo.IsDaylight(c.body, c.lat, c.lon);
                case EmitWhen.Provoked: return c.Provoked;
                case EmitWhen.Leap: return c.state == CreatureState.Leap;
            }
            return false;
        }

        /// <summary>
        /// Called each frame by the creature. The emission module is only touched when an emitter's
        /// wanted state flips.
        /// </summary>
        public void Tick(CreatureController c)
        {
            foreach (var e in list)
            {
                if (e.ps == null) continue;
                bool want = Wanted(e, c);
                if (want != e.on)
                {
                    var em = e.ps.emission;
                    // Switching off sets the rate to zero rather than stopping the system, so
                    // particles already alive finish their lifetime.
                    em.rateOverTime = want ? e.info.rate : 0f;
                    e.on = want;
                }
            }
        }

        // One-shot emissions (splashes, death bursts).
        public void Fire(EmitWhen when)
        {
            foreach (var e in list)
                if (e.ps != null && e.info.when == when && e.info.burst > 0)
                    e.ps.Emit(e.info.burst);
        }

        // A landing lobs a water burst up and away from a surface point (the lander).
        public static void Splash(CelestialBody body, double lat, double lon, float size)
        {
            // Any exception while building the splash is logged and swallowed, so a landing never
            // fails because of its effect.
            try
            {
                var go = new GameObject("xeno_splash");
                go.transform.position = body.GetWorldSurfacePosition(lat, lon, 0d);
                // Up the local surface normal, so the lobbed burst goes away from the surface.
                go.transform.rotation = Quaternion.FromToRotation(Vector3.forward, Geo.Up(body, go.transform.position));
                // Bigger landers give faster, larger splashes over a wider base. With size 4:
                // speed 4.6, particle size 0.67, radius 1.0.
                var info = new EmitterInfo
                {
                    kind = "Splash", lifetime = 1.4f, speed = 3f + size * 0.4f, size = 0.35f + size * 0.08f,
                    sizeGrow = 2.2f, radius = Mathf.Max(0.2f, size * 0.25f), gravity = 0.6f,
                    color = new Color(0.92f, 0.96f, 1f, 0.8f), colorEnd = new Color(1f, 1f, 1f, 0f)
                };
                // Build picks the alpha-blended material with the mote texture for kind "Splash"
                // and leaves the rate at zero, so only the Emit below produces particles.
                var ps = Build(go, info);
                var shape = ps.shape; // shot upward
                shape.shapeType = ParticleSystemShapeType.Hemisphere;
                // Particle count is 20 + 6·size, clamped to 20..160. Size 5 gives 50, and size 30
                // is capped at 160.
                ps.Emit(Mathf.Clamp((int)(20f + size * 6f), 20, 160));
                // The object removes itself after 4 s, which outlasts the longest splash lifetime
                // of about 1.8 s.
                UnityEngine.Object.Destroy(go, 4f);
            }
            catch (System.Exception e) { XenoLog.Dbg("splash failed: " + e.Message); }
        }

    }
}
