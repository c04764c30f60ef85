/*
 * Defines surface feature kinds read from FEATURE config nodes, and the component that shows one
 * placed vent. FeatureDef.Parse reads values over the declared defaults, clamps the count and
 * interval ranges, and supplies default plume and steam emitters when those nodes are absent.
 * XenoFeature.Init records the site, seeds a per-site generator from the id, and builds the mound,
 * plume and steam, plus the jet and audio for geysers, before placing it. LateUpdate settles the
 * vent onto the ground and parents it to the body, switches visibility by camera distance, and
 * runs geysers through a waiting, erupting and decaying cycle. Mound meshes and materials are
 * cached per definition and shared by its vents.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Daltarex
{
    // A surface feature kind declared in a FEATURE config node.
    // kind = Geyser erupts in irregular pulses. The PLUME node is the plume over
    // the vent; EMITTER is the steam wisping off the orifice. The mound is built
    // procedurally: a pool at the centre, sinter crust, a warm middle and a
    // darker base.
    public class FeatureDef
    {
        public string name, body, displayName;
        public FeatureKind kind = FeatureKind.Geyser;
        /// <summary>
        /// An empty list allows any biome. Entries are matched against the normalised biome name,
        /// and an entry of "any" matches every biome.
        /// </summary>
        public string[] biomes = new string[0];
        public float chance = 0.35f;
        /// <summary>
        /// Inclusive range for the number of vents at one site.
        /// </summary>
        public int minCount = 1, maxCount = 3;
        /// <summary>
        /// Vents after the first are placed 30-100% of this distance from the site centre.
        /// </summary>
        public float fieldRadius = 150f;
        /// <summary>
        /// Checked only on bodies with an ocean.
        /// </summary>
        public float minAltitude = 1f;
        /// <summary>
        /// Sets the creation range, the removal range (times 1.3) and the camera distance for
        /// showing the vent.
        /// </summary>
        public float viewDistance = 5000f;

        /// <summary>
        /// The mound is scaled horizontally by moundRadius and vertically by moundHeight. The
        /// plume, steam and jet heights are fractions of moundHeight.
        /// </summary>
        public float moundRadius = 4f, moundHeight = 0.7f;
        public Color sinter = new Color(0.86f, 0.84f, 0.78f);
        public Color mat = new Color(0.78f, 0.45f, 0.18f);
        public Color pool = new Color(0.25f, 0.55f, 0.62f);

        /// <summary>
        /// The wait between eruptions is drawn from intervalMin..intervalMax. Each eruption lasts
        /// duration, varied by ±25%.
        /// </summary>
        public float intervalMin = 45f, intervalMax = 120f, duration = 10f;
        /// <summary>
        /// Sets the jet's launch speed by v = sqrt(2gh).
        /// </summary>
        public float jetHeight = 25f;

        public string sound;
        /// <summary>
        /// soundRange sets the audio's maximum distance, with a floor of 100.
        /// </summary>
        public float volume = 0.8f, soundRange = 600f;
        public PlumeInfo plume;
        public EmitterInfo steam;

        public string attracts;
        /// <summary>
        /// The attract roll is compared with this chance. The leash is passed to the spawner.
        /// </summary>
        public float attractChance = 0.6f;
        public float attractLeash = 250f;
        public LifeformDef attractDef;

        public CelestialBody celestialBody;
        public string url;

        /// <summary>
        /// The biome name is normalised once, then compared with each entry.
        /// </summary>
        public bool InBiome(string biome)
        {
            if (biomes.Length == 0)
                return true;
            string b = XenoDatabase.NormBiome(biome);
            for (int i = 0; i < biomes.Length; i++)
                if (biomes[i] == b || biomes[i] == "any")
                    return true;
            return false;
        }

        /// <summary>
        /// Returns null when name or body is missing. Otherwise the fields keep their declared
        /// defaults unless the node supplies values.
        /// </summary>
        public static FeatureDef Parse(ConfigNode n)
        {
            FeatureDef d = new FeatureDef();
            d.name = n.GetValue("name");
            d.body = n.GetValue("body");
            if (string.IsNullOrEmpty(d.name) || string.IsNullOrEmpty(d.body))
                return null;
            // displayName falls back to name.
            d.displayName = n.GetValue("displayName") ?? d.name;
            d.kind = XenoDatabase.ParseEnum(n.GetValue("kind"), FeatureKind.Geyser);
            n.TryGetValue("chance", ref d.chance);
            n.TryGetValue("minCount", ref d.minCount);
            n.TryGetValue("maxCount", ref d.maxCount);
            n.TryGetValue("fieldRadius", ref d.fieldRadius);
            n.TryGetValue("minAltitude", ref d.minAltitude);
            n.TryGetValue("viewDistance", ref d.viewDistance);
            n.TryGetValue("moundRadius", ref d.moundRadius);
            n.TryGetValue("moundHeight", ref d.moundHeight);
            n.TryGetValue("sinterColor", ref d.sinter);
            n.TryGetValue("matColor", ref d.mat);
            n.TryGetValue("poolColor", ref d.pool);
            n.TryGetValue("intervalMin", ref d.intervalMin);
            n.TryGetValue("intervalMax", ref d.intervalMax);
            n.TryGetValue("duration", ref d.duration);
            n.TryGetValue("jetHeight", ref d.jetHeight);
            d.sound = n.GetValue("sound");
            n.TryGetValue("volume", ref d.volume);
            n.TryGetValue("soundRange", ref d.soundRange);
            d.attracts = n.GetValue("attracts");
            n.TryGetValue("attractChance", ref d.attractChance);
            n.TryGetValue("attractLeash", ref d.attractLeash);
            // Inverted ranges collapse upward: minCount 5 with maxCount 2 becomes a fixed count of
            // 5.
            d.maxCount = Math.Max(d.minCount, d.maxCount);
            d.intervalMax = Mathf.Max(d.intervalMin, d.intervalMax);

            ConfigNode p = n.GetNode("PLUME");
            // The default plume rises 1.6 times jetHeight for geysers (25 gives 40) and 14 for
            // other kinds. Its top colour has zero alpha, so it fades out upward.
            d.plume = p != null ? PlumeInfo.Parse(p) : new PlumeInfo {
                height = d.kind == FeatureKind.Geyser ? d.jetHeight * 1.6f : 14f,
                radius = 0.5f, spread = d.kind == FeatureKind.Geyser ? 7f : 4f, rise = 1.2f, lean = 0.12f,
                sheets = 3, color = new Color(0.92f, 0.93f, 0.95f, 0.75f),
                colorTop = new Color(0.95f, 0.96f, 1f, 0f) };
            ConfigNode s = n.GetNode("EMITTER");
            // The default steam is a smoke emitter whose end colour has zero alpha.
            d.steam = s != null ? EmitterInfo.Parse(s) : new EmitterInfo {
                kind = "Smoke", rate = 6f, lifetime = 6f, speed = 1.6f, size = 1.4f, sizeGrow = 4f, radius = 0.4f,
                color = new Color(0.95f, 0.95f, 0.97f, 0.55f), colorEnd = new Color(1f, 1f, 1f, 0f) };
            return d;
        }
    }

    // A feature vent placed at its site: the mound, the plume and the steam.
    public class XenoFeature : MonoBehaviour
    {
        public FeatureDef def;
        public CelestialBody body;
        /// <summary>
        /// alt starts at Geo.Terrain's height and is replaced once Place finds real ground.
        /// </summary>
        public double lat, lon, alt;
        public string id;
        /// <summary>
        /// Set by FeatureField after the vent's one attraction roll.
        /// </summary>
        public bool attractRolled;

        VentPlume plume;
        Renderer moundRenderer;
        ParticleSystem steam, jet;
        AudioSource audioSrc;
        System.Random rnd;
        /// <summary>
        /// grounded means real ground was found. glued means the vent is parented to the body and
        /// Place no longer runs.
        /// </summary>
        bool grounded, glued;
        float glueTimer;

        /// <summary>
        /// timer counts down the current phase and phaseT counts up within it. Phase 0 waits, 1
        /// erupts and 2 decays.
        /// </summary>
        float timer, phaseT;
        int phase;
        /// <summary>
        /// Steam rate restored after the 4x eruption boost.
        /// </summary>
        float baseRate;
        /// <summary>
        /// Starts true to match the enabled renderers, so a far camera hides the vent on the first
        /// LateUpdate.
        /// </summary>
        bool visible = true;

        /// <summary>
        /// Recomputed on each read from lat, lon and alt, so it follows the body's current
        /// position.
        /// </summary>
        public Vector3d WorldPos { get { return body.GetWorldSurfacePosition(lat, lon, alt); } }

        /// <summary>
        /// id and alt are set before Build, which seeds the plume from id. The first wait runs from
        /// 0.15 * intervalMin to intervalMax, shorter than later waits. With 45 and 120 and a roll
        /// of 0.5, the wait is lerp(6.75, 120, 0.5) = 63.375 s.
        /// </summary>
        public void Init(FeatureDef d, CelestialBody b, double la, double lo, string siteId)
        {
            def = d;
            body = b;
            lat = la;
            lon = lo;
            id = siteId;
            alt = Geo.Terrain(b, la, lo);
            // The hash is masked to a non-negative int, so one site id always yields the same
            // sequence of eruption timings.
            rnd = new System.Random((int)XenoHash.Hash(siteId) & int.MaxValue);
            Build();
            timer = def.kind == FeatureKind.Geyser
                ? Mathf.Lerp(def.intervalMin * 0.15f, def.intervalMax, (float)rnd.NextDouble()) : 0f;
            Place();
        }

        /// <summary>
        /// Builds the child objects: the mound from the shared cache, the plume at half mound
        /// height, and the steam (and jet) at 0.6 of it.
        /// </summary>
        void Build()
        {
            GameObject mound = new GameObject("mound");
            mound.transform.SetParent(transform, false);
            mound.AddComponent<MeshFilter>().sharedMesh = MoundMesh(def);
            MeshRenderer mr = mound.AddComponent<MeshRenderer>();
            mr.sharedMaterial = MoundMaterial(def);
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            moundRenderer = mr;

            GameObject p = new GameObject("plume");
            p.transform.SetParent(transform, false);
            plume = p.AddComponent<VentPlume>();
            plume.Init((int)XenoHash.Hash(id) & int.MaxValue, def.plume);
            plume.transform.localPosition = new Vector3(0f, def.moundHeight * 0.5f, 0f);
            // The lambda reads visible each time, so LateUpdate's changes reach the plume.
            plume.Visible = () => visible;

            GameObject s = new GameObject("steam");
            s.transform.SetParent(transform, false);
            s.transform.localPosition = new Vector3(0f, def.moundHeight * 0.6f, 0f);
            steam = CreatureEffects.Build(s, def.steam);
            // The configured steam rate, kept so Erupt can restore it.
            baseRate = def.steam.rate;

            if (def.kind == FeatureKind.Geyser)
            {
                // A separate jet emitter, started when the vent erupts: a narrow
                // upward cone of droplets pulled back down by gravity.
                float g = (float)(body.gravParameter / (body.Radius * body.Radius));
                // g is the body's surface gravity, GM/R², and v = sqrt(2gh) is the speed that
                // reaches jetHeight (at least 2). With g 9.81 and h 25, v is about 22.1, and a
                // lifetime of 2v/g * 0.85 is about 3.8 s, ending droplets before they fall back to
                // the vent.
                float v = Mathf.Sqrt(2f * g * Mathf.Max(2f, def.jetHeight));
                GameObject j = new GameObject("jet");
                j.transform.SetParent(transform, false);
                j.transform.localPosition = new Vector3(0f, def.moundHeight * 0.6f, 0f);
                // A -90° turn about x points the emitter's forward axis along the vent's local up.
                j.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
                jet = CreatureEffects.Build(j, new EmitterInfo {
                    kind = "Splash", rate = 0f, lifetime = 2f * v / g * 0.85f, speed = v, size = 0.7f, sizeGrow = 2.6f,
                    radius = 0.25f, color = new Color(0.96f, 0.98f, 1f, 0.85f), colorEnd = new Color(1f, 1f, 1f, 0f) });
                var jm = jet.main;
                // Speeds of 75-105% of v give peak heights of about 56-110% of jetHeight, because
                // height grows with v².
                jm.startSpeed = new ParticleSystem.MinMaxCurve(v * 0.75f, v * 1.05f);
                jm.maxParticles = 900;
                jm.gravityModifier = 0f;
                var sh = jet.shape;
                sh.shapeType = ParticleSystemShapeType.Cone;
                sh.angle = 4f;
                sh.radius = 0.3f;
                // Unity's gravity is off; instead a force of -g along local z, which points up
                // after the rotation, pulls droplets back with the body's own gravity.
                var fo = jet.forceOverLifetime;
                fo.enabled = true;
                fo.space = ParticleSystemSimulationSpace.Local;
                fo.x = new ParticleSystem.MinMaxCurve(0f);
                fo.y = new ParticleSystem.MinMaxCurve(0f);
                fo.z = new ParticleSystem.MinMaxCurve(-g);
                var nz = jet.noise;
                nz.enabled = true;
                nz.strength = 0.8f;
                nz.frequency = 0.4f;
                // Audio exists only when a sound is configured. It is fully 3D, with linear
                // rolloff from 15 to max(100, soundRange).
                if (!string.IsNullOrEmpty(def.sound))
                {
                    audioSrc = gameObject.AddComponent<AudioSource>();
                    audioSrc.spatialBlend = 1f;
                    audioSrc.rolloffMode = AudioRolloffMode.Linear;
                    audioSrc.minDistance = 15f;
                    audioSrc.maxDistance = Mathf.Max(100f, def.soundRange);
                    audioSrc.playOnAwake = false;
                }
                // Idle plume scale; eruptions raise it toward 1.
                SetPlume(0.22f);
            }
        }

        /// <summary>
        /// k runs from 0 to 1. At the idle value 0.22, width is lerp(0.5, 1, 0.22) = 0.61 and
        /// height is 0.22. Height never drops below 0.05.
        /// </summary>
        void SetPlume(float k)
        {
            if (plume == null)
                return;
            plume.transform.localScale = new Vector3(Mathf.Lerp(0.5f, 1f, k), Mathf.Max(0.05f, k), Mathf.Lerp(0.5f, 1f, k));
        }

        /// <summary>
        /// Until grounded, asks Geo.GroundAltitude for the real ground height, and a zero normal
        /// means no hit, so the query repeats on the next frame. On a hit, the mound is sunk by a
        /// quarter of its height. The orientation uses east as forward and local up as up, then
        /// adds a yaw from the id's hash, so vents at one site face different ways.
        /// </summary>
        void Place()
        {
            if (!grounded)
            {
                Vector3 n;
                double real = Geo.GroundAltitude(body, lat, lon, alt, out n, 60);
                if (n != Vector3.zero)
                {
                    alt = real - 0.25 * def.moundHeight;
                    grounded = true;
                }
            }
            transform.position = (Vector3)WorldPos;
            Vector3 up, east, north;
            Geo.Frame(body, lat, lon, out up, out east, out north);
            transform.rotation = Quaternion.LookRotation(east, up) * Quaternion.Euler(0f, (float)(XenoHash.Hash(id) % 360), 0f);
        }

        /// <summary>
        /// Until glued, the vent is re-placed each frame. After it is grounded or 8 s have passed,
        /// it is parented to the PQS (or body) transform with its world pose kept, and the body's
        /// motion then carries it.
        /// </summary>
        void LateUpdate()
        {
            if (body == null)
                return;
            if (!glued)
            {
                Place();
                glueTimer += Time.deltaTime;
                if (grounded || glueTimer > 8f)
                {
                    transform.SetParent(body.pqsController != null ? body.pqsController.transform : body.transform, true);
                    glued = true;
                }
            }
            Camera cam = FlightCamera.fetch != null ? FlightCamera.fetch.mainCamera : Camera.main;
            // Squared distances are compared against the squared view distance. Camera.main serves
            // when the flight camera is absent.
            bool near = cam != null && (cam.transform.position - transform.position).sqrMagnitude < def.viewDistance * def.viewDistance;
            if (near != visible)
            {
                visible = near;
                if (moundRenderer != null)
                    moundRenderer.enabled = near;
                if (steam != null)
                    if (near) steam.Play(); else steam.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            }

            // The eruption cycle: an irregular geyser (quasi-periodic, vary +/-25%),
            // with a quick climb and a decay; the steam heaves while it erupts.
            if (def.kind != FeatureKind.Geyser || TimeWarp.CurrentRate > 4f)
                return;
            // Above 4x time warp the return comes before this point, so timers and phase hold
            // still.
            float dt = Time.deltaTime;
            timer -= dt;
            switch (phase)
            {
                // When the wait expires, the eruption length is duration * 0.75..1.25, so 10 gives
                // 7.5 to 12.5 s.
                case 0:
                    if (timer <= 0f)
                    {
                        phase = 1;
                        phaseT = 0f;
                        timer = def.duration * (0.75f + 0.5f * (float)rnd.NextDouble());
                        Erupt(true);
                    }
                    break;
                case 1:
                    phaseT += dt;
                    // The plume grows from 0.22 to full scale over the first 1.2 s of an eruption.
                    SetPlume(Mathf.Lerp(0.22f, 1f, Mathf.SmoothStep(0f, 1f, phaseT / 1.2f)));
                    if (jet != null)
                    {
                        var em = jet.emission;
                        // Jet rate pulses between 64 and 160 per second, since the factor 0.7 +
                        // 0.3 sin ranges from 0.4 to 1. It is zero while hidden.
                        em.rateOverTime = visible ? 160f * (0.7f + 0.3f * Mathf.Sin(phaseT * 7f)) : 0f;
                    }
                    if (timer <= 0f)
                    {
                        phase = 2;
                        phaseT = 0f;
                        // The decay phase lasts a fixed 5 s.
                        timer = 5f;
                        Erupt(false);
                    }
                    break;
                case 2:
                    phaseT += dt;
                    // The plume shrinks back to 0.22 over the 5 s decay.
                    SetPlume(Mathf.Lerp(1f, 0.22f, Mathf.SmoothStep(0f, 1f, phaseT / 5f)));
                    if (timer <= 0f)
                    {
                        phase = 0;
                        // Later waits span the full intervalMin..intervalMax.
                        timer = Mathf.Lerp(def.intervalMin, def.intervalMax, (float)rnd.NextDouble());
                    }
                    break;
            }
        }

        /// <summary>
        /// At an eruption's start, the jet's rate is zeroed and a burst of 60 droplets is emitted;
        /// phase 1 sets the continuous rate from the next frame. Steam runs at 4 times its base
        /// rate. At the end, the jet rate is zeroed and steam returns to base, while droplets
        /// already emitted finish their flight.
        /// </summary>
        void Erupt(bool on)
        {
            if (jet != null)
            {
                var em = jet.emission;
                em.rateOverTime = 0f;
                if (on && visible) jet.Emit(60);
            }
            if (steam != null)
            {
                var em = steam.emission;
                em.rateOverTime = on ? baseRate * 4f : baseRate;
            }
            if (on && audioSrc != null && visible)
            {
                AudioClip cl = GameDatabase.Instance.GetAudioClip(def.sound);
                if (cl != null)
                {
                    // Sound volume is the configured volume times the game's ambience volume,
                    // clamped to 0..1.
                    audioSrc.volume = Mathf.Clamp01(def.volume * GameSettings.AMBIENCE_VOLUME);
                    audioSrc.PlayOneShot(cl);
                }
            }
        }

        /// <summary>
        /// Keyed by FeatureDef instance, so all vents of one definition share one mesh and one
        /// material.
        /// </summary>
        static readonly Dictionary<FeatureDef, Mesh> meshes = new Dictionary<FeatureDef, Mesh>();
        static readonly Dictionary<FeatureDef, Material> materials = new Dictionary<FeatureDef, Material>();

        // A low dome of nine rings with a sunken centre and a skirt below the
        // base. Rim vertices wander a little so the dome is not a cone.
        static Mesh MoundMesh(FeatureDef d)
        {
            Mesh m;
            // A cached entry that has been destroyed compares equal to null and is rebuilt.
            if (meshes.TryGetValue(d, out m) && m != null)
                return m;
            // Radii are fractions of moundRadius and heights are fractions of moundHeight. The
            // centre dips below zero to form the pool, the peak is ring 3, and the last ring (1.12
            // radius, -1.2 height) forms a skirt below the base.
            float[] ringR = { 0f, 0.12f, 0.2f, 0.32f, 0.5f, 0.72f, 0.9f, 1f, 1.12f };
            float[] ringY = { -0.15f, -0.1f, 0.85f, 1f, 0.8f, 0.5f, 0.22f, 0.05f, -1.2f };
            List<Vector3> verts = new List<Vector3>();
            List<Vector2> uvs = new List<Vector2>();
            List<int> tris = new List<int>();
            System.Random rnd = new System.Random(d.name.GetHashCode());
            for (int i = 0; i < ringR.Length; i++)
            {
                // There are 29 vertices per ring. The last repeats angle 0, so the texture seam
                // has its own vertex.
                for (int j = 0; j <= 28; j++)
                {
                    float a = j / 28f * Mathf.PI * 2f;
                    // Rings from 3 outward get a radial lump of 0.85-1.15. Rings 2-6 get a height
                    // jitter of ±6% of moundHeight.
                    float lump = (i == 0 || j == 28) ? 1f : 0.85f + 0.3f * (float)rnd.NextDouble();
                    float r = ringR[i] * d.moundRadius * (i >= 3 ? lump : 1f);
                    float y = ringY[i] * d.moundHeight + (i >= 2 && i <= 6 ? ((float)rnd.NextDouble() - 0.5f) * 0.12f * d.moundHeight : 0f);
                    verts.Add(new Vector3(Mathf.Cos(a) * r, y, Mathf.Sin(a) * r));
                    // u is the radius as a fraction of the outermost ring, so the texture runs
                    // from the centre to the skirt.
                    uvs.Add(new Vector2(Mathf.Clamp01(ringR[i] / 1.12f), 0.5f));
                }
            }
            // Copies vertex 0 over vertex 28 of each ring, so the jittered seam closes without a
            // gap.
            for (int i = 0; i < ringR.Length; i++)
                verts[i * 29 + 28] = verts[i * 29];
            for (int r = 0; r < ringR.Length - 1; r++)
            {
                for (int j = 0; j < 28; j++)
                {
                    int a = r * 29 + j;
                    // b is the same angle on the next ring. Each quad adds two triangles, for 8 ×
                    // 28 × 2 = 448 triangles in all.
                    int b = a + 28 + 1;
                    tris.AddRange(new[] { a, a + 1, b, a + 1, b + 1, b });
                }
            }
            m = new Mesh();
            m.SetVertices(verts);
            m.SetUVs(0, uvs);
            m.SetTriangles(tris, 0);
            m.RecalculateNormals();
            m.RecalculateBounds();
            meshes[d] = m;
            return m;
        }

        /// <summary>
        /// Bakes a 128×4 radial gradient whose u matches the mesh's u. The pool band, u below 0.11,
        /// reaches about 0.12 of moundRadius, near ring 1. For non-geysers that range takes the
        /// sinter branch with a negative t, which Color.Lerp clamps to the brighter sinter.
        /// </summary>
        static Material MoundMaterial(FeatureDef d)
        {
            Material m;
            if (materials.TryGetValue(d, out m) && m != null)
                return m;
            Texture2D tex = new Texture2D(128, 4, TextureFormat.RGBA32, true);
            for (int x = 0; x < 128; x++)
            {
                float u = x / 127f;
                // pool -> sinter crust -> warm middle -> dark hardened crust.
                Color c;
                if (d.kind == FeatureKind.Geyser && u < 0.11f)
                    c = Color.Lerp(d.pool * 0.6f, d.pool, u / 0.11f);
                else if (u < 0.2f)
                    c = Color.Lerp(d.sinter * 1.05f, d.sinter, (u - 0.11f) / 0.09f);
                else if (u < 0.55f)
                    c = Color.Lerp(d.sinter, Color.Lerp(d.sinter, d.mat, 0.35f), (u - 0.2f) / 0.35f);
                else if (u < 0.85f)
                    c = Color.Lerp(Color.Lerp(d.sinter, d.mat, 0.35f), d.mat, (u - 0.55f) / 0.3f);
                else
                    c = Color.Lerp(d.mat, d.mat * 0.55f, (u - 0.85f) / 0.15f);
                // A little banding along the slope, as deposition left it.
                c *= 0.92f + 0.08f * Mathf.Sin(u * 90f);
                c.a = 1f;
                for (int y = 0; y < 4; y++)
                    tex.SetPixel(x, y, c);
            }
            tex.wrapMode = TextureWrapMode.Clamp;
            // Apply(true) also builds the mipmaps.
            tex.Apply(true);
            // Falls back through the shader chain when a shader is not found.
            Shader shader = Shader.Find("KSP/Diffuse") ?? Shader.Find("Diffuse") ?? Shader.Find("Standard");
            m = new Material(shader) { mainTexture = tex, color = Color.white };
            materials[d] = m;
            return m;
        }
    }
}
