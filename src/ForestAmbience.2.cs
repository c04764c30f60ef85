/*
 * Drives three particle effects around the camera inside one forest. Falling leaves and night-time
 * motes are created unparented in world space, while a local-space mist emitter is parented to the
 * forest at its cascade point. Init must run first: it stores the forest, lair and definition and
 * builds all three systems, each starting with zero emission. LateUpdate re-checks forest
 * membership, altitude, daylight, wetness and distance to the mist every half second to set
 * emission rates and the leaf tint. Every frame it also moves the leaf and mote emitters with the
 * camera and applies short wind gusts, and OnDestroy removes the two unparented systems.
 */
using System;
using UnityEngine;

namespace Daltarex
{
    /// <summary>Per-forest ambience: mist at the cascade, falling leaves above the camera with occasional wind gusts, and golden motes at night that thicken over wet ground.</summary>
    public class ForestAmbience : MonoBehaviour
    {
        private XenoForest forest;
        private LairInstance lair;
        private ForestDef def;
        private ParticleSystem leaves, motes, mist;
        private Transform leavesT, motesT;
        private Material leafMat;
        /// <summary>
        /// timer counts down to the next half-second zone check. gust is the seconds left in the
        /// current gust, and gustTimer counts down to the next one. The first gust comes about 20 s
        /// after start, and later ones come 18 to 45 s apart.
        /// </summary>
        private float timer, gust, gustTimer = 20;
        /// <summary>
        /// Set by the half-second check and read every frame to decide whether the leaf and mote
        /// emitters are moved.
        /// </summary>
        private bool leavesOn, motesOn;

        /// <summary>
        /// Builds all three emitters. The fields must be assigned first because MakeLeaves reads
        /// def.texDir and MakeMist reads the forest's transform and CascadeLocal.
        /// </summary>
        public void Init(XenoForest f, LairInstance l, ForestDef d)
        {
            forest = f; lair = l; def = d;
            leaves = MakeLeaves(out leavesT);
            motes = MakeMotes(out motesT);
            mist = MakeMist();
        }

        /// <summary>
        /// Shared setup: a new GameObject, parented without keeping world position when a parent is
        /// given, with a stopped and cleared looping ParticleSystem. It does not play on awake,
        /// emits nothing and casts no shadows. The world flag picks the simulation space, and
        /// callers configure the modules and call Play themselves.
        /// </summary>
        private ParticleSystem Base(string name, Transform parent, out Transform t, bool world)
        {
            var go = new GameObject(name);
            t = go.transform;
            if (parent != null) t.SetParent(parent, false);
            var ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.playOnAwake = false; main.loop = true;
            main.simulationSpace = world ? ParticleSystemSimulationSpace.World : ParticleSystemSimulationSpace.Local;
            var em = ps.emission; em.rateOverTime = 0f;
            var r = go.GetComponent<ParticleSystemRenderer>();
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; r.receiveShadows = false;
            return ps;
        }

        /// <summary>
        /// Static, so the mesh is built once and reused by every leaf renderer of every instance.
        /// </summary>
        private static Mesh quad;
        private static Mesh Quad()
        {
            if (quad != null) return quad;
            quad = new Mesh { name = "leafquad" };
            quad.vertices = new[] { new Vector3(-0.5f, -0.5f, 0), new Vector3(0.5f, -0.5f, 0), new Vector3(0.5f, 0.5f, 0), new Vector3(-0.5f, 0.5f, 0) };
            quad.uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1) };
            quad.normals = new[] { Vector3.back, Vector3.back, Vector3.back, Vector3.back };
            // Each triangle appears in both windings (0,2,1 and 0,1,2; 0,3,2 and 0,2,3), so the
            // leaf quad is drawn from either side as it tumbles.
            quad.triangles = new[] { 0, 2, 1, 0, 3, 2, 0, 1, 2, 0, 2, 3 };
            return quad;
        }

        private ParticleSystem MakeLeaves(out Transform t)
        {
            // World-simulated so leaves stay behind as the vessel moves on; emitted from a thin box slab
            // that is aligned to the surface normal above the camera each frame.
            var ps = Base("xeno_fallingleaves", null, out t, true);
            var main = ps.main;
            main.startLifetime = new ParticleSystem.MinMaxCurve(10f, 16f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0f, 0.3f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.07f, 0.14f);
            // During a gust the rate is quadrupled, so a leafRate of 10 gives 40 per second and
            // reaches this cap after about 7.5 s.
            main.maxParticles = 300;
            // Very weak gravity so leaves sink slowly; LateUpdate writes the same value back each
            // frame while leaves are on.
            main.gravityModifier = 0.012f;
            // random 3D start orientation
            main.startRotation3D = true;
            // Angles are in radians; 6.28 is roughly a full turn.
            main.startRotationX = new ParticleSystem.MinMaxCurve(0, 6.28f);
            main.startRotationY = new ParticleSystem.MinMaxCurve(0, 6.28f);
            main.startRotationZ = new ParticleSystem.MinMaxCurve(0, 6.28f);
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            // The slab is 44 m wide and 8 m thick; centred 9 m above the camera, it spans about 5
            // to 13 m above it along the normal.
            shape.scale = new Vector3(44f, 8f, 44f);
            // tumbling on all three axes
            var rot = ps.rotationOverLifetime;
            rot.enabled = true; rot.separateAxes = true;
            rot.x = new ParticleSystem.MinMaxCurve(-3f, 3f);
            rot.y = new ParticleSystem.MinMaxCurve(-1.5f, 1.5f);
            rot.z = new ParticleSystem.MinMaxCurve(-4f, 4f);
            // flutter
            var noise = ps.noise;
            noise.enabled = true; noise.strength = 0.6f; noise.frequency = 0.35f;
            noise.scrollSpeed = 0.2f; noise.damping = true;
            // air drag
            var vol = ps.limitVelocityOverLifetime;
            vol.enabled = true; vol.limit = 1.4f; vol.dampen = 0.15f;
            // a random still frame from a 4×4 leaf sheet
            var tex = ps.textureSheetAnimation;
            tex.enabled = true; tex.numTilesX = 4; tex.numTilesY = 4;
            tex.animation = ParticleSystemAnimationType.WholeSheet;
            tex.frameOverTime = new ParticleSystem.MinMaxCurve(0f);
            // With 16 tiles and frameOverTime fixed at zero, the start frame picks one tile for
            // the particle's whole life; 15.99 keeps the top of the range inside the last tile.
            tex.startFrame = new ParticleSystem.MinMaxCurve(0f, 15.99f);
            tex.cycleCount = 1;
            var col = ps.colorOverLifetime;
            col.enabled = true;
            var grad = new Gradient();
            // Alpha fades in over the first 5% of life and out over the last 10%, so a 10 s leaf
            // takes 0.5 s to appear and 1 s to vanish.
            grad.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.05f), new GradientAlphaKey(1f, 0.9f), new GradientAlphaKey(0f, 1f) });
            col.color = grad;
            // leaves end where they touch the terrain layer
            var coll = ps.collision;
            coll.enabled = true; coll.type = ParticleSystemCollisionType.World; coll.mode = ParticleSystemCollisionMode.Collision3D;
            coll.collidesWith = 1 << 15;
            coll.quality = ParticleSystemCollisionQuality.Low;
            // A lifetimeLoss of 1 removes a leaf on its first contact; only static colliders on
            // the masked layer are tested, up to 32 shapes.
            coll.lifetimeLoss = 1f; coll.radiusScale = 0.5f; coll.maxCollisionShapes = 32; coll.enableDynamicColliders = false;

            var r = ps.GetComponent<ParticleSystemRenderer>();
            r.renderMode = ParticleSystemRenderMode.Mesh; r.mesh = Quad();
            // Falls back to the legacy particle shader when the game's own is not found; the
            // material is kept in leafMat so LateUpdate can retint it.
            leafMat = new Material(Shader.Find("KSP/Particles/Alpha Blended") ?? Shader.Find("Legacy Shaders/Particles/Alpha Blended"));
            leafMat.mainTexture = GameDatabase.Instance.GetTexture(def.texDir + "/forest_fallleaves", false);
            r.sharedMaterial = leafMat;
            ps.Play();
            return ps;
        }

        private ParticleSystem MakeMotes(out Transform t)
        {
            var ps = Base("xeno_lanternmotes", null, out t, true);
            var main = ps.main;
            main.startLifetime = new ParticleSystem.MinMaxCurve(5f, 9f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0f, 0.15f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.06f, 0.12f);
            main.maxParticles = 220;
            main.startColor = new Color(1f, 0.78f, 0.35f, 1f);
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            // A 50 m by 4 m slab centred 0.5 m below the camera, so motes start from roughly 2.5 m
            // below to 1.5 m above it.
            shape.scale = new Vector3(50f, 4f, 50f);
            var noise = ps.noise;
            noise.enabled = true; noise.strength = 0.5f; noise.frequency = 0.5f; noise.scrollSpeed = 0.3f;
            var col = ps.colorOverLifetime;
            col.enabled = true;
            var grad = new Gradient();
            grad.SetKeys(
                new[] { new GradientColorKey(new Color(1f, 0.85f, 0.4f), 0f), new GradientColorKey(new Color(1f, 0.55f, 0.25f), 1f) },
                // fade in, flicker, fade out
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.2f), new GradientAlphaKey(0.2f, 0.4f), new GradientAlphaKey(1f, 0.6f), new GradientAlphaKey(0.3f, 0.8f), new GradientAlphaKey(0f, 1f) });
            col.color = grad;

            var r = ps.GetComponent<ParticleSystemRenderer>();
            var mat = new Material(Shader.Find("KSP/Particles/Additive") ?? Shader.Find("Legacy Shaders/Particles/Additive"));
            mat.mainTexture = ReefAmbience.Dot();
            r.sharedMaterial = mat;
            ps.Play();
            return ps;
        }

        private ParticleSystem MakeMist()
        {
            // Unlike the other two, mist is local-space and parented to the forest, so it stays at
            // the cascade instead of following the camera.
            var ps = Base("xeno_springmist", forest.transform, out var t, false);
            t.localPosition = forest.CascadeLocal;
            var main = ps.main;
            main.startLifetime = new ParticleSystem.MinMaxCurve(2.5f, 4f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.2f, 0.5f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.6f, 1.3f);
            main.maxParticles = 60;
            main.startColor = new Color(0.9f, 0.93f, 0.95f, 0.18f);
            // Negative gravity makes the mist drift upward.
            main.gravityModifier = -0.01f;
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere; shape.radius = 0.6f;
            var col = ps.colorOverLifetime;
            col.enabled = true;
            var grad = new Gradient();
            grad.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.2f, 0.25f), new GradientAlphaKey(0f, 1f) });
            col.color = grad;
            var size = ps.sizeOverLifetime;
            size.enabled = true;
            // The size multiplier grows linearly from 0.6 to 1.6 over life, so a 1.3 m puff starts
            // at about 0.8 m and ends at about 2.1 m.
            size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0, 0.6f, 1, 1.6f));

            var r = ps.GetComponent<ParticleSystemRenderer>();
            var mat = new Material(Shader.Find("KSP/Particles/Alpha Blended") ?? Shader.Find("Legacy Shaders/Particles/Alpha Blended"));
            mat.mainTexture = ReefAmbience.Dot();
            r.sharedMaterial = mat;
            // Starts silent; LateUpdate turns it on only when the camera is close.
            var em = ps.emission; em.rateOverTime = 0f;
            ps.Play();
            return ps;
        }

        void LateUpdate()
        {
            var cam = FlightCamera.fetch != null ? FlightCamera.fetch.mainCamera : null;
            // Nothing runs until a flight camera exists and the forest reports Ready.
            if (cam == null || forest == null || !forest.Ready) return;
            Vector3 p = cam.transform.position;

            timer -= Time.deltaTime;
            gustTimer -= Time.deltaTime;
            // A gust lasts 4 s, and the next is scheduled 18 to 45 s later; the gust value is
            // already reduced in the same frame it is set.
            if (gustTimer <= 0) { gust = 4f; gustTimer = UnityEngine.Random.Range(18f, 45f); }
            gust = Mathf.Max(0f, gust - Time.deltaTime);
            if (timer <= 0f)
            {
                // Zone checks run twice a second; emitter placement below still runs every frame.
                timer = 0.5f;
                bool inF = forest.InForest(p, out float cx, out float cz, out float alt);
                // alt comes from InForest; values strictly between -5 and 70 count as among the
                // trees.
                bool near = alt < 70f && alt > -5f;        // fall leaves only around the trees
                leavesOn = inF && near;
                bool night = !Geo.IsDaylight(lair.body, lair.lat, lair.lon);
                // leaf tint follows the sun's height over the lair: dim at low sun, brighter towards noon
                if (leafMat != null && leafMat.HasProperty("_TintColor"))
                {
                    Vector3d sp = lair.body.GetWorldSurfacePosition(lair.lat, lair.lon, 0);
                    double dot = Planetarium.fetch != null && Planetarium.fetch.Sun != null
                        ? Vector3d.Dot(lair.body.GetSurfaceNVector(lair.lat, lair.lon), (Planetarium.fetch.Sun.position - sp).normalized) : 1;
                    // dot is the cosine between the lair's surface normal and the direction to the
                    // sun. At dot 0, Clamp01 gives 0.1 and lit is about 0.114. A dot of 0.36 or
                    // more saturates at 0.42, and a sun well below the horizon clamps to 0.08.
                    // Without a Planetarium sun, dot is 1 and the tint is at full brightness.
                    float lit = Mathf.Lerp(0.08f, 0.42f, Mathf.Clamp01((float)dot * 2.5f + 0.1f));
                    leafMat.SetColor("_TintColor", new Color(lit, lit * 0.97f, lit * 0.92f, 0.5f));
                }
                // lantern motes only at night near the trees, denser over wet ground
                motesOn = inF && near && night;
                // Computed from cx and cz even outside the forest, but only used while motes are
                // on. For example, wet 0.5 gives 6 + 17 = 23 motes per second.
                float wet = forest.WetAt(cx, cz);
                // This sets the base leaf rate; while leaves are on, the per-frame block below
                // overwrites it with the gust-adjusted rate.
                var em = leaves.emission; em.rateOverTime = leavesOn ? def.leafRate : 0f;
                var em2 = motes.emission; em2.rateOverTime = motesOn ? (6f + 34f * wet) : 0f;
                // cascade mist emits only while the camera is within 160 m
                float zd = (p - mist.transform.position).magnitude;
                var em3 = mist.emission; em3.rateOverTime = zd < 160f ? 9f : 0f;
            }
            // emitters follow the camera, aligned to the local surface normal; gusts push the leaves sideways
            Vector3 wn = (p - lair.body.position).normalized;
            if (leavesOn)
            {
                leavesT.position = p + wn * 9f;                           // ~9 m above the camera along the surface normal
                leavesT.rotation = Quaternion.FromToRotation(Vector3.up, wn);
                var main = leaves.main; main.gravityModifier = 0.012f;
                // A gust quadruples the rate, so a leafRate of 10 becomes 40 per second until the
                // gust runs out.
                var em = leaves.emission; em.rateOverTime = def.leafRate * (gust > 0f ? 4f : 1f);
                var force = leaves.forceOverLifetime; force.enabled = gust > 0f;
                if (gust > 0f)
                {
                    force.space = ParticleSystemSimulationSpace.World;
                    // The cross product is already perpendicular to wn, giving a 0.6 sideways
                    // push. If wn lies along the world x axis, the cross product is zero and
                    // normalizing yields no force.
                    Vector3 wind = Vector3.ProjectOnPlane(Vector3.Cross(wn, Vector3.right), wn).normalized * 0.6f;
                    force.x = wind.x; force.y = wind.y; force.z = wind.z;
                }
            }
            // motes sit just below the camera
            if (motesOn)
            {
                motesT.position = p - wn * 0.5f;
                motesT.rotation = Quaternion.FromToRotation(Vector3.up, wn);
            }
        }

        void OnDestroy()
        {
            // Leaves and motes have no parent, so they must be destroyed here; the mist lives
            // under the forest's transform.
            if (leaves != null) Destroy(leaves.gameObject);
            if (motes != null) Destroy(motes.gameObject);
        }
    }
}
