/*
 * Builds three particle emitters for a forest and drives them from the flight camera's position.
 * Init creates falling leaves and lantern motes as unparented, world-simulated objects that
 * LateUpdate moves with the camera. It also creates a mist emitter parented to the forest at its
 * cascade point. Every emitter starts playing at zero emission. A half-second check then decides
 * which ones emit, from whether the camera is in the forest, its altitude, day or night at the
 * lair, and its distance to the mist. Between checks, every frame re-places the leaf and mote
 * volumes and applies short wind gusts to the leaves; nothing happens until Init has set the
 * forest.
 */
using System;
using UnityEngine;

namespace Daltarex
{
    /// <summary>
    /// Particle dressing for a forest biome.
    ///   • Falling leaves around the camera while it is in the forest near the surface.
    ///   • Lantern motes rising off the lowlands at night.
    ///   • A roll of mist around the CascadeVent when the camera is close.
    /// The leaf tint darkens with the sun angle at the lair.
    /// </summary>
    public class ForestAmbience : MonoBehaviour
    {
        /// <summary>
        /// Set once by Init. The forest supplies membership, wetness and the mist anchor; the lair
        /// gives the body and coordinates for the night test and leaf tint; def gives the leaf rate
        /// and texture folder.
        /// </summary>
        XenoForest forest;
        LairInstance lair;
        ForestDef def;
        ParticleSystem leaves, motes, mist;
        Transform leavesT, motesT;
        Material leafMat;
        /// <summary>
        /// timer counts down to the next state check. gustTimer counts down to the next gust, the
        /// first one 20 seconds after start, and gust holds the seconds left in the current one.
        /// </summary>
        float timer, gustTimer = 20f, gust;
        /// <summary>
        /// Results of the last state check, reused every frame until the next check to decide
        /// whether to move the volumes.
        /// </summary>
        bool leavesOn, motesOn;

        /// <summary>
        /// The fields must be assigned first, because MakeLeaves reads def.texDir and MakeMist
        /// parents under forest.transform.
        /// </summary>
        public void Init(XenoForest f, LairInstance l, ForestDef d)
        {
            forest = f; lair = l; def = d;
            leaves = MakeLeaves(out leavesT);
            motes = MakeMotes(out motesT);
            mist = MakeMist();
        }

        /// <summary>
        /// Shared setup for every emitter: a new GameObject, optionally parented without keeping
        /// its world position, and a looping particle system that is stopped and cleared, emits at
        /// zero and casts and receives no shadows. Callers configure their own modules and then
        /// call Play, but nothing spawns until a rate is set.
        /// </summary>
        ParticleSystem Base(string name, Transform parent, out Transform t, bool world)
        {
            GameObject go = new GameObject(name);
            t = go.transform;
            if (parent != null) t.SetParent(parent, false);
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            // Clears anything started when the component was added, so the system runs only after
            // its modules are configured.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = ps.main;
            main.playOnAwake = false;
            main.loop = true;
            main.simulationSpace = world ? ParticleSystemSimulationSpace.World : ParticleSystemSimulationSpace.Local;
            ParticleSystem.EmissionModule emission = ps.emission;
            emission.rateOverTime = 0f;
            ParticleSystemRenderer pr = go.GetComponent<ParticleSystemRenderer>();
            pr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            pr.receiveShadows = false;
            return ps;
        }

        /// <summary>
        /// Shared across all instances, so every leaf renderer uses the one mesh built on first
        /// use.
        /// </summary>
        static Mesh quad;

        /// <summary>A unit quad in the XY plane, facing -Z, with triangles on both sides.</summary>
        static Mesh Quad()
        {
            if (quad != null) return quad;
            quad = new Mesh { name = "leafquad" };
            quad.vertices = new[] { new Vector3(-0.5f, -0.5f, 0), new Vector3(0.5f, -0.5f, 0), new Vector3(0.5f, 0.5f, 0), new Vector3(-0.5f, 0.5f, 0) };
            quad.uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1) };
            quad.normals = new[] { -Vector3.forward, -Vector3.forward, -Vector3.forward, -Vector3.forward };
            // The first two triangles wind one way and the last two the opposite way over the same
            // four vertices.
            quad.triangles = new[] { 0, 2, 1, 0, 3, 2, 0, 1, 2, 0, 2, 3 };
            return quad;
        }

        ParticleSystem MakeLeaves(out Transform t)
        {
            // World simulation leaves airborne leaves where they are when LateUpdate moves the
            // spawn box with the camera.
            ParticleSystem ps = Base("xeno_fallingleaves", null, out t, true);
            ParticleSystem.MainModule main = ps.main;
            main.startLifetime = new ParticleSystem.MinMaxCurve(10f, 16f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0f, 0.3f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.07f, 0.14f);
            main.maxParticles = 300;
            main.gravityModifier = 0.012f;
            main.startRotation3D = true;
            main.startRotationX = new ParticleSystem.MinMaxCurve(0f, 6.28f);
            main.startRotationY = new ParticleSystem.MinMaxCurve(0f, 6.28f);
            main.startRotationZ = new ParticleSystem.MinMaxCurve(0f, 6.28f);
            ParticleSystem.ShapeModule shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            // LateUpdate recentres the box 9 units along local up from the camera, so leaves spawn
            // in a slab from about 5 to 13 units above it and up to 22 units to each side.
            shape.scale = new Vector3(44f, 8f, 44f);
            ParticleSystem.RotationOverLifetimeModule rol = ps.rotationOverLifetime;
            rol.enabled = true; rol.separateAxes = true;
            rol.x = new ParticleSystem.MinMaxCurve(-3, 3); rol.y = new ParticleSystem.MinMaxCurve(-1.5f, 1.5f); rol.z = new ParticleSystem.MinMaxCurve(-4, 4);
            ParticleSystem.NoiseModule noise = ps.noise;
            noise.enabled = true; noise.strength = 0.6f; noise.frequency = 0.35f; noise.scrollSpeed = 0.2f; noise.damping = true;
            ParticleSystem.LimitVelocityOverLifetimeModule lim = ps.limitVelocityOverLifetime;
            lim.enabled = true; lim.limit = 1.4f; lim.dampen = 0.15f;
            ParticleSystem.TextureSheetAnimationModule tsa = ps.textureSheetAnimation;
            tsa.enabled = true; tsa.numTilesX = 4; tsa.numTilesY = 4; tsa.animation = ParticleSystemAnimationType.WholeSheet;
            // A frame rate of zero keeps each leaf on the tile chosen by startFrame for its whole
            // life, instead of cycling through the 4 by 4 sheet.
            tsa.frameOverTime = new ParticleSystem.MinMaxCurve(0f);
            tsa.startFrame = new ParticleSystem.MinMaxCurve(0, 15.99f);
            tsa.cycleCount = 1;
            ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
            col.enabled = true;
            Gradient g = new Gradient();
            // Leaves fade in over the first 5% of their life and fade out over the last 10%.
            g.SetKeys(new[] { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) },
                      new[] { new GradientAlphaKey(0, 0), new GradientAlphaKey(1, 0.05f), new GradientAlphaKey(1, 0.9f), new GradientAlphaKey(0, 1) });
            col.color = g;
            ParticleSystem.CollisionModule coll = ps.collision;
            coll.enabled = true;
            coll.type = ParticleSystemCollisionType.World;
            coll.mode = ParticleSystemCollisionMode.Collision3D;
            coll.collidesWith = 1 << 15;   // terrain only
            coll.quality = ParticleSystemCollisionQuality.Low;
            // A lifetime loss of 1 ends a leaf on its first terrain contact instead of letting it
            // bounce.
            coll.lifetimeLoss = 1f;
            coll.radiusScale = 0.5f;
            coll.maxCollisionShapes = 32;
            coll.enableDynamicColliders = false;
            ParticleSystemRenderer rend = ps.GetComponent<ParticleSystemRenderer>();
            rend.renderMode = ParticleSystemRenderMode.Mesh;
            rend.mesh = Quad();
            // Falls back to the legacy shader when the first is not found. leafMat is kept in a
            // field so LateUpdate can retint it.
            leafMat = new Material(Shader.Find("KSP/Particles/Alpha Blended") ?? Shader.Find("Legacy Shaders/Particles/Alpha Blended"));
            leafMat.mainTexture = GameDatabase.Instance.GetTexture(def.texDir + "/forest_fallleaves", false);
            rend.sharedMaterial = leafMat;
            ps.Play();
            return ps;
        }

        ParticleSystem MakeMotes(out Transform t)
        {
            ParticleSystem ps = Base("xeno_lanternmotes", null, out t, true);
            ParticleSystem.MainModule main = ps.main;
            main.startLifetime = new ParticleSystem.MinMaxCurve(5f, 9f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0f, 0.15f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.06f, 0.12f);
            main.maxParticles = 220;
            main.startColor = new Color(1f, 0.78f, 0.35f, 1f);
            ParticleSystem.ShapeModule shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            // LateUpdate places this box half a unit below the camera, so motes appear from about
            // 2.5 units below to 1.5 units above it and up to 25 units sideways.
            shape.scale = new Vector3(50f, 4f, 50f);
            ParticleSystem.NoiseModule noise = ps.noise;
            noise.enabled = true; noise.strength = 0.5f; noise.frequency = 0.5f; noise.scrollSpeed = 0.3f;
            ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
            col.enabled = true;
            Gradient g = new Gradient();
            g.SetKeys(new[] { new GradientColorKey(new Color(1f, .85f, .4f), 0), new GradientColorKey(new Color(1f, .55f, .25f), 1) },
                      new[] { new GradientAlphaKey(0, 0), new GradientAlphaKey(1, .2f), new GradientAlphaKey(.2f, .4f), new GradientAlphaKey(1, .6f), new GradientAlphaKey(.3f, .8f), new GradientAlphaKey(0, 1) });
            col.color = g;
            ParticleSystemRenderer rend = ps.GetComponent<ParticleSystemRenderer>();
            Material m = new Material(Shader.Find("KSP/Particles/Additive") ?? Shader.Find("Legacy Shaders/Particles/Additive"));
            m.mainTexture = ReefAmbience.Dot();
            rend.sharedMaterial = m;
            ps.Play();
            return ps;
        }

        ParticleSystem MakeMist()
        {
            Transform t;
            // Local simulation under forest.transform, placed at CascadeLocal, keeps the mist
            // attached to the vent; LateUpdate never moves it.
            ParticleSystem ps = Base("xeno_springmist", forest.transform, out t, false);
            t.localPosition = forest.CascadeLocal;
            ParticleSystem.MainModule main = ps.main;
            main.startLifetime = new ParticleSystem.MinMaxCurve(2.5f, 4f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.2f, 0.5f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.6f, 1.3f);
            main.maxParticles = 60;
            main.startColor = new Color(0.9f, 0.93f, 0.95f, 0.18f);
            main.gravityModifier = -0.01f;
            ParticleSystem.ShapeModule shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.6f;
            ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
            col.enabled = true;
            Gradient g = new Gradient();
            g.SetKeys(new[] { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) },
                      new[] { new GradientAlphaKey(0, 0), new GradientAlphaKey(.2f, .25f), new GradientAlphaKey(0, 1) });
            col.color = g;
            ParticleSystem.SizeOverLifetimeModule sol = ps.sizeOverLifetime;
            sol.enabled = true;
            // Each puff grows linearly from 0.6 to 1.6 times its start size over its life.
            sol.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0, .6f, 1, 1.6f));
            ParticleSystemRenderer rend = ps.GetComponent<ParticleSystemRenderer>();
            Material m = new Material(Shader.Find("KSP/Particles/Alpha Blended") ?? Shader.Find("Legacy Shaders/Particles/Alpha Blended"));
            m.mainTexture = ReefAmbience.Dot();
            rend.sharedMaterial = m;
            ParticleSystem.EmissionModule em = ps.emission;
            em.rateOverTime = 0f;
            ps.Play();
            return ps;
        }

        void LateUpdate()
        {
            // Without a flight camera or a ready forest the method returns before touching any
            // emitter, so each keeps the rate from the last check.
            Camera cam = FlightCamera.fetch != null ? FlightCamera.fetch.mainCamera : null;
            if (cam == null || forest == null || !forest.Ready) return;
            Vector3 cp = cam.transform.position;

            timer -= Time.deltaTime;
            gustTimer -= Time.deltaTime;
            // A gust lasts 4 seconds of frame time, and the next one is scheduled 18 to 45 seconds
            // later.
            if (gustTimer <= 0) { gust = 4f; gustTimer = UnityEngine.Random.Range(18f, 45f); }
            gust = Mathf.Max(0f, gust - Time.deltaTime);
            // Flags and rates are recomputed only every 0.5 seconds; the per-frame code below uses
            // the cached flags.
            if (timer <= 0)
            {
                timer = 0.5f;
                float lat, lon, alt;
                bool inForest = forest.InForest(cp, out lat, out lon, out alt);
                // Near the surface means an altitude reported by InForest strictly between -5 and
                // 70.
                bool nearSurf = alt < 70f && alt > -5f;
                leavesOn = inForest && nearSurf;
                // Night is judged at the lair's coordinates, not at the camera's.
                bool nightSide = !Geo.IsDaylight(lair.body, lair.lat, lair.lon);
                // The tint is written only when the shader exposes _TintColor.
                if (leafMat != null && leafMat.HasProperty("_TintColor"))
                {
                    Vector3d surf = lair.body.GetWorldSurfacePosition(lair.lat, lair.lon, 0);
                    CelestialBody star = Geo.StarOf(lair.body);
                    // sunDot is the cosine between the lair's surface normal and the direction to
                    // its star; with no star it counts as full sun.
                    double sunDot = star != null
                        ? Vector3d.Dot(lair.body.GetSurfaceNVector(lair.lat, lair.lon), (star.position - surf).normalized)
                        : 1d;
                    // For example, sunDot 0 (sun on the horizon) gives t = 0.1 and light of about
                    // 0.114. A sunDot of 0.36 or more reaches the 0.42 cap, and anything below
                    // -0.04 stays at the 0.08 floor.
                    float light = Mathf.Lerp(0.08f, 0.42f, Mathf.Clamp01((float)sunDot * 2.5f + 0.1f));
                    leafMat.SetColor("_TintColor", new Color(light, light * 0.97f, light * 0.92f, 0.5f));
                }
                // Motes need the same in-forest and near-surface conditions as leaves, plus night
                // at the lair.
                motesOn = inForest && nearSurf && nightSide;
                float wet = forest.WetAt(lat, lon);
                var re = leaves.emission;
                re.rateOverTime = leavesOn ? def.leafRate : 0f;
                var me = motes.emission;
                // The mote rate grows with wetness at the camera's coordinates: wet 0.5 gives 6 +
                // 17 = 23 per second.
                me.rateOverTime = motesOn ? (6f + 34f * wet) : 0f;
                float toMist = (cp - mist.transform.position).magnitude;
                var mi = mist.emission;
                // Mist emits 9 per second while the camera is within 160 world units of the vent
                // emitter.
                mi.rateOverTime = toMist < 160f ? 9f : 0f;
            }

            // Local up is the direction from the body's centre to the camera.
            Vector3 up = (cp - lair.body.position).normalized;
            if (leavesOn)
            {
                leavesT.position = cp + up * 9f;
                // The rotation aligns the box's height axis with local up, so the spawn slab lies
                // parallel to the ground.
                leavesT.rotation = Quaternion.FromToRotation(Vector3.up, up);
                var main = leaves.main;
                main.gravityModifier = 0.012f;
                // A gust boosts and tilts the fall — force module, enabled only while gusting
                var re = leaves.emission;
                // Every frame this overrides the rate set by the last check, giving four times
                // def.leafRate during a gust.
                re.rateOverTime = def.leafRate * (gust > 0 ? 4f : 1f);
                var fx = leaves.forceOverLifetime;
                fx.enabled = gust > 0;
                if (gust > 0)
                {
                    fx.space = ParticleSystemSimulationSpace.World;
                    // The push is 0.6 along Cross(up, world right), which is perpendicular to up.
                    // If up is parallel to world right, the cross product is zero and normalized
                    // yields no push.
                    Vector3 across = Vector3.ProjectOnPlane(Vector3.Cross(up, Vector3.right), up).normalized * 0.6f;
                    fx.x = across.x; fx.y = across.y; fx.z = across.z;
                }
            }
            if (motesOn)
            {
                motesT.position = cp - up * 0.5f;
                motesT.rotation = Quaternion.FromToRotation(Vector3.up, up);
            }
        }

        /// <summary>
        /// Leaves and motes have no parent, so they are destroyed here; the mist is a child of the
        /// forest's transform.
        /// </summary>
        void OnDestroy()
        {
            if (leaves != null) Destroy(leaves.gameObject);
            if (motes != null) Destroy(motes.gameObject);
        }
    }
}
