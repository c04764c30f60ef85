/*
 * Turns geyser and fumarole config into placed surface objects. FeatureDef.Parse reads a node over
 * built-in defaults, takes plume and steam settings from PLUME and EMITTER subnodes or fallbacks,
 * and keeps each min/max pair ordered. XenoFeature.Init seeds a per-site generator from the site
 * id, then builds the mound, plume, steam and, for geysers, a ballistic jet and sound, and then
 * places itself. LateUpdate re-places the object until ground is found or 8 seconds pass, then
 * parents it to the body. It also culls by camera distance and steps geysers through dormant,
 * erupting and settling phases. Mound meshes and materials are built once per FeatureDef instance
 * and shared through static caches.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Daltarex
{
    // ---------------------------------------------------------------
    // Geysers and fumaroles from config: placement chance and count, mound shape and
    // mineral colours, the geyser eruption cycle, sound, a vent plume, a steam emitter
    // and an optional creature the feature attracts.
    // ---------------------------------------------------------------
    public class FeatureDef
    {
        public string name, body, displayName;
        public FeatureKind kind = FeatureKind.Geyser;
        /// <summary>
        /// An empty list lets InBiome accept every biome.
        /// </summary>
        public string[] biomes = new string[0];
        /// <summary>
        /// Parse raises maxCount to at least minCount.
        /// </summary>
        public float chance = 0.35f; public int minCount = 1, maxCount = 3; public float fieldRadius = 150f;
        public float minAltitude = 1f, viewDistance = 5000f;           // above sea level; render cull range
        public float moundRadius = 4f, moundHeight = 0.7f;
        /// <summary>
        /// These colours drive the mound's radial texture: pool at the vent (geysers only), sinter
        /// near it and mat further out.
        /// </summary>
        public Color sinter = new Color(0.86f, 0.84f, 0.78f), mat = new Color(0.78f, 0.45f, 0.18f), pool = new Color(0.25f, 0.55f, 0.62f);
        /// <summary>
        /// Seconds; Parse raises intervalMax to at least intervalMin.
        /// </summary>
        public float intervalMin = 45f, intervalMax = 120f, duration = 10f, jetHeight = 25f;    // geyser eruption cycle
        public string sound;
        public float volume = 0.8f, soundRange = 600f;
        public PlumeInfo plume;
        public EmitterInfo steam;
        public string attracts;                // creatures may be drawn to it
        public LifeformDef attractDef;
        public float attractChance = 0.6f, attractLeash = 250f;
        public CelestialBody celestialBody;
        public string url;

        /// <summary>
        /// The biome name is normalised with NormBiome and must equal an entry exactly; an entry of
        /// "any" matches everything.
        /// </summary>
        public bool InBiome(string biome)
        {
            if (biomes.Length == 0) return true;
            string b = XenoDatabase.NormBiome(biome);
            for (int i = 0; i < biomes.Length; i++) if (biomes[i] == b || biomes[i] == "any") return true;
            return false;
        }

        public static FeatureDef Parse(ConfigNode n)
        {
            var d = new FeatureDef();
            d.name = n.GetValue("name");
            d.body = n.GetValue("body");
            // A feature needs both a name and a body, or it is rejected.
            if (string.IsNullOrEmpty(d.name) || string.IsNullOrEmpty(d.body)) return null;
            d.displayName = n.GetValue("displayName") ?? d.name;
            // Geyser is the fallback value handed to ParseEnum.
            d.kind = XenoDatabase.ParseEnum(n.GetValue("kind"), FeatureKind.Geyser);
            n.TryGetValue("chance", ref d.chance); n.TryGetValue("minCount", ref d.minCount); n.TryGetValue("maxCount", ref d.maxCount);
            n.TryGetValue("fieldRadius", ref d.fieldRadius); n.TryGetValue("minAltitude", ref d.minAltitude); n.TryGetValue("viewDistance", ref d.viewDistance);
            n.TryGetValue("moundRadius", ref d.moundRadius); n.TryGetValue("moundHeight", ref d.moundHeight);
            n.TryGetValue("sinterColor", ref d.sinter); n.TryGetValue("matColor", ref d.mat); n.TryGetValue("poolColor", ref d.pool);
            n.TryGetValue("intervalMin", ref d.intervalMin); n.TryGetValue("intervalMax", ref d.intervalMax);
            n.TryGetValue("duration", ref d.duration); n.TryGetValue("jetHeight", ref d.jetHeight);
            d.sound = n.GetValue("sound"); n.TryGetValue("volume", ref d.volume); n.TryGetValue("soundRange", ref d.soundRange);
            var pn = n.GetNode("PLUME");
            // jetHeight is read above, so the default geyser plume can scale from it: the default
            // 25 gives a 40 m plume, against a fixed 14 m for fumaroles.
            d.plume = pn != null ? PlumeInfo.Parse(pn) : new PlumeInfo
            {
                height = d.kind == FeatureKind.Geyser ? d.jetHeight * 1.6f : 14f, radius = 0.5f, spread = d.kind == FeatureKind.Geyser ? 7f : 4f,
                rise = 1.2f, lean = 0.12f, sheets = 3, color = new Color(0.92f, 0.93f, 0.95f, 0.75f), colorTop = new Color(0.95f, 0.96f, 1f, 0f)
            };
            var sn = n.GetNode("EMITTER");
            d.steam = sn != null ? EmitterInfo.Parse(sn) : new EmitterInfo
            {
                kind = "Smoke", rate = 6f, lifetime = 6f, speed = 1.6f, size = 1.4f, sizeGrow = 4f, radius = 0.4f,
                color = new Color(0.95f, 0.95f, 0.97f, 0.55f), colorEnd = new Color(1f, 1f, 1f, 0f)
            };
            d.attracts = n.GetValue("attracts");
            n.TryGetValue("attractChance", ref d.attractChance); n.TryGetValue("attractLeash", ref d.attractLeash);
            // Stops a range from being inverted; for example minCount 4 with maxCount 2 becomes 4
            // to 4.
            d.maxCount = Math.Max(d.minCount, d.maxCount);
            d.intervalMax = Mathf.Max(d.intervalMin, d.intervalMax);
            return d;
        }
    }

    // ---------------------------------------------------------------
    // A live geyser/fumarole at a lat/lon on its home body: a procedural mound, a vent
    // plume and steam, culled beyond the view distance. Geysers cycle dormant ->
    // erupting -> settling, with a jet of spray, boosted steam and an optional sound.
    // ---------------------------------------------------------------
    public class XenoFeature : MonoBehaviour
    {
        public FeatureDef def;
        public CelestialBody body;
        /// <summary>
        /// alt starts as the terrain height and is lowered once when the ground is confirmed in
        /// Place.
        /// </summary>
        public double lat, lon, alt;
        public string id;
        public bool attractRolled;
        private VentPlume plume;
        private Renderer moundRenderer;
        private ParticleSystem steam, jet;
        private AudioSource audioSrc;
        /// <summary>
        /// Seeded from the site id, so a site draws the same sequence of eruption timings each time
        /// it is built.
        /// </summary>
        private System.Random rnd;
        private bool grounded, glued;
        private float glueTimer, timer, phaseT;
        private int phase;                    // 0 dormant, 1 erupting, 2 settling
        /// <summary>
        /// The steam rate that Erupt restores after an eruption, and multiplies by four during one.
        /// </summary>
        private float baseRate;
        /// <summary>
        /// Starts true so the first out-of-range check in LateUpdate switches things off.
        /// </summary>
        private bool visible = true;

        /// <summary>
        /// Recomputed from lat, lon and alt on every read.
        /// </summary>
        public Vector3d WorldPos => body.GetWorldSurfacePosition(lat, lon, alt);

        public void Init(FeatureDef d, CelestialBody b, double la, double lo, string siteId)
        {
            def = d; body = b; lat = la; lon = lo; id = siteId;
            alt = Geo.Terrain(b, la, lo);
            // The mask keeps 31 bits, so the seed cast to int is never negative.
            rnd = new System.Random((int)(XenoHash.Hash(siteId) & 0x7fffffff));
            Build();
            // The first countdown falls between 15% of intervalMin and intervalMax; with the
            // defaults that is 6.75 to 120 s. Fumaroles get 0, which is never used because only
            // geysers run the cycle.
            timer = def.kind == FeatureKind.Geyser ? Mathf.Lerp(def.intervalMin * 0.15f, def.intervalMax, (float)rnd.NextDouble()) : 0f;
            Place();
        }

        // --- geometry builders -------------------------------------
        private static readonly Dictionary<FeatureDef, Mesh> meshes = new Dictionary<FeatureDef, Mesh>();
        /// <summary>
        /// Keyed by the FeatureDef instance, so every site built from one def shares one mesh and
        /// one material.
        /// </summary>
        private static readonly Dictionary<FeatureDef, Material> materials = new Dictionary<FeatureDef, Material>();

        private void Build()
        {
            var mgo = new GameObject("mound");
            mgo.transform.SetParent(transform, false);
            var mf = mgo.AddComponent<MeshFilter>(); mf.sharedMesh = MoundMesh(def);
            var mr = mgo.AddComponent<MeshRenderer>(); mr.sharedMaterial = MoundMaterial(def);
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            moundRenderer = mr;

            var pgo = new GameObject("plume");
            pgo.transform.SetParent(transform, false);
            plume = pgo.AddComponent<VentPlume>();
            plume.Init((int)(XenoHash.Hash(id) & 0x7fffffff), def.plume);
            // The plume starts at half mound height, and steam and jet at 0.6 of it, so they rise
            // from the vent pool.
            plume.transform.localPosition = new Vector3(0f, def.moundHeight * 0.5f, 0f);
            // The plume reads the cull state through this delegate, so distance culling reaches it
            // too.
            plume.Visible = () => visible;

            var sgo = new GameObject("steam");
            sgo.transform.SetParent(transform, false);
            sgo.transform.localPosition = new Vector3(0f, def.moundHeight * 0.6f, 0f);
            steam = CreatureEffects.Build(sgo, def.steam);
            baseRate = def.steam.rate;
            if (steam != null) { var sem = steam.emission; sem.rateOverTime = baseRate; }

            if (def.kind == FeatureKind.Geyser)
            {
                // Surface gravity g = GM/R²; for Kerbin that is about 9.81 m/s².
                float g = (float)(body.gravParameter / (body.Radius * body.Radius));
                // v = sqrt(2gh) is the launch speed that peaks at jetHeight; for example h = 25 at
                // 9.81 gives about 22.1 m/s. Heights below 2 m are treated as 2.
                float v = Mathf.Sqrt(2 * g * Mathf.Max(2f, def.jetHeight));
                var jgo = new GameObject("jet");
                jgo.transform.SetParent(transform, false);
                jgo.transform.localPosition = new Vector3(0f, def.moundHeight * 0.6f, 0f);
                // Turns the emitter's forward axis, along which the cone fires, to point up the
                // feature's local up axis.
                jgo.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
                jet = CreatureEffects.Build(jgo, new EmitterInfo
                {
                    kind = "Splash", rate = 0f, lifetime = 2f * v / g * 0.85f, speed = v, size = 0.7f, sizeGrow = 2.6f,
                    radius = 0.25f, color = new Color(0.96f, 0.98f, 1f, 0.85f), colorEnd = new Color(1f, 1f, 1f, 0f)
                });
                var m = jet.main;
                // Speeds of 0.75 to 1.05 times v give peaks of about 0.56 to 1.10 times jetHeight,
                // because height scales with v².
                m.startSpeed = new ParticleSystem.MinMaxCurve(v * 0.75f, v * 1.05f);
                m.maxParticles = 900;
                m.gravityModifier = 0f;                    // gravity comes from the force module below
                var sh = jet.shape;
                sh.shapeType = ParticleSystemShapeType.Cone;
                sh.angle = 4f; sh.radius = 0.3f;
                var fo = jet.forceOverLifetime;            // constant pull back down the jet axis
                fo.enabled = true;                         // at the body's surface gravity
                fo.space = ParticleSystemSimulationSpace.Local;
                fo.x = 0f; fo.y = 0f; fo.z = new ParticleSystem.MinMaxCurve(-g);
                var n = jet.noise;                         // braids the column so it reads as churning spray
                n.enabled = true; n.strength = 0.8f; n.frequency = 0.4f;

                if (!string.IsNullOrEmpty(def.sound))
                {
                    // The 3D sound falls off linearly from 15 m out to soundRange, with a floor of
                    // 100 m.
                    audioSrc = gameObject.AddComponent<AudioSource>();
                    audioSrc.spatialBlend = 1f;
                    audioSrc.rolloffMode = AudioRolloffMode.Linear;
                    audioSrc.minDistance = 15f;
                    audioSrc.maxDistance = Mathf.Max(100f, def.soundRange);
                    audioSrc.playOnAwake = false;
                }
                SetPlume(0.22f);     // dormant state is a small plume
            }
        }

        /// <summary>
        /// With k = 0.22 the plume is 0.61 wide and 0.22 tall; height never drops below 0.05.
        /// </summary>
        private void SetPlume(float k)
        {
            if (plume == null) return;
            // height follows k; the width only shrinks to half
            plume.transform.localScale = new Vector3(Mathf.Lerp(0.5f, 1f, k), Mathf.Max(0.05f, k), Mathf.Lerp(0.5f, 1f, k));
        }

        private void Place()
        {
            if (!grounded)
            {
                // A zero ground vector means no ground was found, so the call is repeated on the
                // next LateUpdate.
                Vector3 gv; double a = Geo.GroundAltitude(body, lat, lon, alt, out gv, 60.0);
                // The drop happens once because grounded latches; a 0.7 m mound sinks 0.175 m.
                if (gv != Vector3.zero) { alt = a - 0.25 * def.moundHeight; grounded = true; }   // sunk, not perched
            }
            transform.position = WorldPos;
            Geo.Frame(body, lat, lon, out var u, out var n, out _);
            // Forward is north and up is the surface normal. A per-site yaw turns each mound's
            // lumps differently.
            transform.rotation = Quaternion.LookRotation(n, u) * Quaternion.Euler(0f, XenoHash.Hash(id) % 360, 0f);
        }

        private void LateUpdate()
        {
            if (body == null) return;
            // After grounding, or after 8 s without it, the object is parented to the body's PQS
            // (or the body itself) with its world position kept. It then moves with the body, and
            // Place is not called again.
            if (!glued)                                   // PQS not ready on the first frames: retry
            {
                Place();
                glueTimer += Time.deltaTime;
                if (grounded || glueTimer > 8f)
                {
                    transform.SetParent(body.pqsController != null ? body.pqsController.transform : body.transform, true);
                    glued = true;
                }
            }

            var cam = FlightCamera.fetch != null ? FlightCamera.fetch.mainCamera : Camera.main;
            // Compares squared distances; the default 5000 m view distance becomes 25,000,000.
            bool vis = cam != null && (cam.transform.position - transform.position).sqrMagnitude < def.viewDistance * def.viewDistance;
            // Renderer and steam are switched only when the cull state changes; steam stops with
            // its particles cleared.
            if (vis != visible)
            {
                visible = vis;
                if (moundRenderer != null) moundRenderer.enabled = vis;
                if (steam != null) { if (vis) steam.Play(); else steam.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear); }
            }
            // The eruption timers pause above 4x time warp, and fumaroles never run the cycle.
            if (def.kind != FeatureKind.Geyser || TimeWarp.CurrentRate > 4f) return;

            float dt = Time.deltaTime;
            timer -= dt;
            switch (phase)
            {
                case 0:
                    // An eruption lasts 75% to 125% of duration; the default 10 s gives 7.5 to
                    // 12.5 s.
                    if (timer <= 0f) { phase = 1; phaseT = 0f; timer = def.duration * (0.75f + 0.5f * (float)rnd.NextDouble()); Erupt(true); }
                    break;
                case 1:                                          // spraying: ramp the plume up, quiver the jet
                    phaseT += dt;
                    // The plume grows from its dormant 0.22 to full size over the first 1.2 s of
                    // spraying.
                    SetPlume(Mathf.Lerp(0.22f, 1f, Mathf.SmoothStep(0f, 1f, phaseT / 1.2f)));
                    if (jet != null)
                    {
                        var em = jet.emission;
                        // The rate oscillates between 112 and 160 particles per second, and drops
                        // to zero while culled.
                        em.rateOverTime = visible ? 160f * (0.7f + 0.3f * Mathf.Sin(phaseT * 7f)) : 0f;
                    }
                    // Settling always lasts 5 s, matching the plume shrink below.
                    if (timer <= 0f) { phase = 2; phaseT = 0f; timer = 5f; Erupt(false); }
                    break;
                case 2:                                          // settling: shrink back to the dormant idle
                    phaseT += dt;
                    SetPlume(Mathf.Lerp(1f, 0.22f, Mathf.SmoothStep(0f, 1f, phaseT / 5f)));
                    // The next dormant wait is drawn uniformly between intervalMin and
                    // intervalMax.
                    if (timer <= 0f) { phase = 0; timer = Mathf.Lerp(def.intervalMin, def.intervalMax, (float)rnd.NextDouble()); }
                    break;
            }
        }

        /// <summary>
        /// Starting and stopping both zero the jet's continuous rate, since phase 1 sets it every
        /// frame. Starting adds a 60-particle burst, quadruples steam and plays the sound once, but
        /// only while visible.
        /// </summary>
        private void Erupt(bool on)
        {
            if (jet != null)
            {
                var em = jet.emission;
                em.rateOverTime = 0f;
                if (on && visible) jet.Emit(60);               // initial burst
            }
            if (steam != null)
            {
                var em = steam.emission;
                em.rateOverTime = on ? baseRate * 4f : baseRate;
            }
            if (on && audioSrc != null && visible)
            {
                var clip = GameDatabase.Instance.GetAudioClip(def.sound);
                // The configured volume is scaled by the game's ambience setting and clamped to
                // 0..1.
                if (clip != null) { audioSrc.volume = Mathf.Clamp01(def.volume * GameSettings.AMBIENCE_VOLUME); audioSrc.PlayOneShot(clip); }
            }
        }

        // --- procedural mound meshes and minerals ------------------
        private static Mesh MoundMesh(FeatureDef d)
        {
            // A destroyed cached mesh compares as null and is rebuilt.
            if (meshes.TryGetValue(d, out var m) && m != null) return m;
            // ring radii / heights, inside out: vent pool, rim, outer slope, then a skirt sunk below ground
            float[] R =   { 0f, 0.12f, 0.20f, 0.32f, 0.50f, 0.72f, 0.90f, 1.00f, 1.12f };
            // These heights are multiples of moundHeight: the centre sits 0.15 below the rim, the
            // peak is ring 3, and the last ring drops 1.2 into the ground.
            float[] H =   { -0.15f, -0.1f, 0.85f, 1.00f, 0.80f, 0.50f, 0.22f, 0.05f, -1.2f };
            // Nine rings of 29 columns give 261 vertices; the extra column per ring duplicates the
            // first.
            const int seg = 28;
            var v = new List<Vector3>(); var uv = new List<Vector2>(); var tri = new List<int>();
            var rnd = new System.Random(d.name.GetHashCode());
            for (int i = 0; i < R.Length; i++)
            {
                for (int j = 0; j <= seg; j++)     // +1 column for the seam, closed below
                {
                    float a = (j / (float)seg) * Mathf.PI * 2f;
                    // Rings from index 3 outward get a radius factor of 0.85 to 1.15, while the
                    // centre ring and seam column keep exactly 1.
                    float edge = (i == 0 || j == seg) ? 1f : 0.85f + 0.3f * (float)rnd.NextDouble();   // rough, lumpy rim
                    float r = R[i] * d.moundRadius * (i >= 3 ? edge : 1f);
                    // Rings 2 to 6 get a height jitter of up to ±6% of moundHeight.
                    float y = H[i] * d.moundHeight + (i >= 2 && i <= 6 ? ((float)rnd.NextDouble() - 0.5f) * 0.12f * d.moundHeight : 0f);
                    v.Add(new Vector3(Mathf.Cos(a) * r, y, Mathf.Sin(a) * r));
                    // u runs from 0 at the vent to 1 at the skirt and v is fixed, so the texture
                    // acts as a one-dimensional radial gradient.
                    uv.Add(new Vector2(Mathf.Clamp01(R[i] / R[R.Length - 1]), 0.5f));
                }
            }
            // The seam vertex is overwritten with column 0, because its own random edge factor
            // would otherwise leave a gap.
            for (int i = 0; i < R.Length; i++)     // close each ring: the seam column repeats the first
                v[i * (seg + 1) + seg] = v[i * (seg + 1)];
            for (int i = 0; i < R.Length - 1; i++)
                for (int j = 0; j < seg; j++)
                {
                    // b is the same column on the next ring out; each quad between the rings
                    // becomes two triangles.
                    int a = i * (seg + 1) + j, b = a + seg + 1;
                    tri.Add(a); tri.Add(a + 1); tri.Add(b);
                    tri.Add(a + 1); tri.Add(b + 1); tri.Add(b);
                }
            m = new Mesh();
            m.SetVertices(v); m.SetUVs(0, uv); m.SetTriangles(tri, 0);
            m.RecalculateNormals(); m.RecalculateBounds();
            meshes[d] = m;
            return m;
        }

        private static Material MoundMaterial(FeatureDef d)
        {
            if (materials.TryGetValue(d, out var m) && m != null) return m;
            const int W = 128;
            var tex = new Texture2D(W, 4, TextureFormat.RGBA32, true);
            for (int i = 0; i < W; i++)
            {
                float t = i / (float)(W - 1);
                Color c;
                // The bands run by t: pool below 0.11, then sinter, blending into mat, then
                // darkening. A fumarole at t = 0.05 falls into the sinter band, where Lerp clamps
                // the negative fraction and returns sinter × 1.05.
                if (d.kind == FeatureKind.Geyser && t < 0.11f) c = Color.Lerp(d.pool * 0.6f, d.pool, t / 0.11f);        // the vent pool
                else if (t < 0.20f) c = Color.Lerp(d.sinter * 1.05f, d.sinter, (t - 0.11f) / 0.09f);                      // sinter terrace at the vent
                else if (t < 0.55f) c = Color.Lerp(d.sinter, Color.Lerp(d.sinter, d.mat, 0.35f), (t - 0.2f) / 0.35f);     // sinter tapering down its flanks
                else if (t < 0.85f) c = Color.Lerp(Color.Lerp(d.sinter, d.mat, 0.35f), d.mat, (t - 0.55f) / 0.30f);       // mat colour further out
                else c = Color.Lerp(d.mat, d.mat * 0.55f, (t - 0.85f) / 0.15f);                                           // darkening toward the skirt
                // A fine ripple scales each colour by 0.84 to 1.0, which draws terrace bands.
                c *= 0.92f + 0.08f * Mathf.Sin(t * 90f);
                // Alpha is reset because the colour multiplications above also scale it.
                c.a = 1f;
                for (int y = 0; y < 4; y++) tex.SetPixel(i, y, c);
            }
            // Clamp stops the ends of the gradient from wrapping into each other; Apply(true)
            // uploads the pixels and builds the mipmaps.
            tex.wrapMode = TextureWrapMode.Clamp; tex.Apply(true);
            // Falls back through shaders in order, taking the first one found.
            var shader = Shader.Find("KSP/Diffuse") ?? Shader.Find("Diffuse") ?? Shader.Find("Standard");
            m = new Material(shader) { mainTexture = tex, color = Color.white };
            materials[d] = m;
            return m;
        }
    }
}
