/*
 * Builds and drives a creature's fire breath: a visual stream of particles, ribbon meshes and
 * lights, plus a cone of periodic damage and ground scorching. Init builds one root object holding
 * an emitter with three particle systems, three ribbon sheets and two point lights, then hides it;
 * Init must run once before Begin. Begin shows the root and starts emission. End stops emission
 * and hides the sheets and lights, and Park clears and hides the root four seconds later unless
 * Begin ran again. Aim sets the world direction that LateUpdate uses to place the emitter and that
 * Update uses for a damage step every 0.1 s.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Daltarex;

/// <summary>
/// The flame. A bundle of billboard ribbons swirling along the aim axis with noisy additive
/// core and smoke, coloured like heat — white yellow at the mouth, dull orange further out,
/// glowing ash dying away at the edges. Damage is a sampled cone; the path scorches the ground.
/// </summary>
public class DragonBreath : MonoBehaviour
{
    /// <summary>
    /// Init looks up muzzle and head by name; MuzzlePos and HeadForward fall back to the owner's
    /// transform whenever either is null.
    /// </summary>
    CreatureController owner;
    DragonInfo info;
    Transform muzzle, head;

    GameObject rootGo;
    Transform emitter;             // everything parents here; aimed at the target
    ParticleSystem core, smoke, embers;
    /// <summary>
    /// Parallel lists with the same index per sheet; each sheet owns its own material copy so
    /// LateUpdate can scroll each texture differently.
    /// </summary>
    readonly List<Transform> sheets = new List<Transform>();
    readonly List<Material> sheetMats = new List<Material>();
    Light lightA, lightB;

    /// <summary>
    /// active is true from Begin until End; t counts seconds since Begin and drives the ignition
    /// ramps; tick paces the 0.1 s damage step; fireTick allows at most one ground fire per 0.6 s.
    /// </summary>
    bool active;
    float t, tick, fireTick;
    /// <summary>
    /// World-space unit direction written by Aim and read by both LateUpdate and Update.
    /// </summary>
    Vector3 aim = Vector3.forward;
    Vessel target;

    /// <summary>
    /// Shared by every instance and built once, by Mats and FlameTex.
    /// </summary>
    static Material fireMat, smokeMat, emberMat;
    static Texture2D flameTex;

    /// <summary>
    /// Fallback point in front of and above the body, scaled by creature size: size 10 gives 4.5
    /// forward and 3 up.
    /// </summary>
    public Vector3 MuzzlePos => muzzle != null ? muzzle.position
        : owner.transform.position + owner.transform.forward * owner.def.size * 0.45f + owner.transform.up * owner.def.size * 0.3f;

    public Vector3 HeadForward
    {
        get
        {
            if (muzzle != null && head != null)
            {
                Vector3 d = muzzle.position - head.position;
                // Needs the head-to-muzzle distance to exceed 0.01 before it is trusted as a
                // direction.
                if (d.sqrMagnitude > 1e-4f) return d.normalized;
            }
            return owner.transform.forward;
        }
    }

    public void Init(CreatureController c, DragonInfo d)
    {
        owner = c; info = d;
        muzzle = c.FindChildRecursive(d.muzzle);
        head = c.FindChildRecursive(d.head);

        rootGo = new GameObject("xeno_dragonfire");
        rootGo.transform.SetParent(c.transform, false);
        emitter = rootGo.transform;

        Mats();
        // life is the time for a particle to cross the breath range, with speed floored at 10.
        // Example: range 150 and flameSpeed 50 give 3 s, and sz is 150 / 75 = 2.
        float life = d.breathRange / Mathf.Max(10f, d.flameSpeed);
        float sz = d.breathRange / 75f;     // everything scales with range

        // Core — fast, hot, short-lived
        var cg = new GameObject("core");
        cg.transform.SetParent(emitter, false);
        // Core lifetimes of 0.75 to 1.05 × life make core particles die out close to the end of
        // the range.
        core = MakePS(cg, fireMat, life * 0.75f, life * 1.05f, d.flameSpeed * 0.9f, d.flameSpeed * 1.1f,
                      1.2f * sz, 2.2f * sz, 0.0f, 220f);
        Shape(core, d.breathAngle * 0.55f, 0.6f);
        Grow(core, 1f, 6.5f);
        Fade(core,
             new[] { new GradientColorKey(new Color(1f, 0.97f, 0.8f), 0f),
                     new GradientColorKey(new Color(1f, 0.62f, 0.15f), 0.25f),
                     new GradientColorKey(new Color(0.9f, 0.25f, 0.05f), 0.6f),
                     new GradientColorKey(new Color(0.35f, 0.06f, 0.02f), 1f) },
             new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.9f, 0.06f),
                     new GradientAlphaKey(0.75f, 0.5f), new GradientAlphaKey(0f, 1f) });
        Churn(core, 2.5f * sz);

        // Smoke — slower, grows big, drifts and dirties the air
        var sg = new GameObject("smoke");
        sg.transform.SetParent(emitter, false);
        smoke = MakePS(sg, smokeMat, life * 1.6f, life * 2.6f, d.flameSpeed * 0.45f, d.flameSpeed * 0.65f,
                       3.0f * sz, 5.0f * sz, -0.05f, 45f);
        Shape(smoke, d.breathAngle * 0.8f, 1.5f);
        Grow(smoke, 1f, 5f);
        Fade(smoke,
             new[] { new GradientColorKey(new Color(0.25f, 0.2f, 0.18f), 0f),
                     new GradientColorKey(new Color(0.12f, 0.11f, 0.11f), 1f) },
             new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0f, 0.25f),
                     new GradientAlphaKey(0.55f, 0.45f), new GradientAlphaKey(0f, 1f) });
        Churn(smoke, 3f * sz);

        // Embers — small glowing sparks thrown from the core
        var eg = new GameObject("embers");
        eg.transform.SetParent(emitter, false);
        embers = MakePS(eg, emberMat, life * 1.2f, life * 2f, d.flameSpeed * 0.8f, d.flameSpeed * 1.3f,
                        0.25f, 0.6f, 0.35f, 70f);
        // Embers use the widest cone of the three systems, 1.1 × breathAngle.
        Shape(embers, d.breathAngle * 1.1f, 0.5f);
        Fade(embers,
             new[] { new GradientColorKey(new Color(1f, 0.85f, 0.4f), 0f),
                     new GradientColorKey(new Color(1f, 0.35f, 0.05f), 1f) },
             new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });

        // Flame sheets: several fan blades about the aim axis so it reads from every side
        for (int s = 0; s < 3; s++)
        {
            var g = new GameObject("sheet" + s);
            g.transform.SetParent(emitter, false);
            // Starting fan offsets are 0, 60 and 120 degrees; LateUpdate recomputes every rotation
            // each frame.
            g.transform.localRotation = Quaternion.Euler(0f, 0f, s * 60f);
            // Width is the far-end half-width. Example: breathAngle 20 and range 150 give tan 20°
            // ≈ 0.364 × 105 ≈ 38 half-width, on a 127.5 long ribbon.
            var mesh = SheetMesh(d.breathRange * 0.85f, Mathf.Tan(d.breathAngle * Mathf.Deg2Rad) * d.breathRange * 0.7f);
            var mf = g.AddComponent<MeshFilter>();
            mf.sharedMesh = mesh;
            var mr = g.AddComponent<MeshRenderer>();
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            var m = new Material(fireMat);
            m.mainTexture = FlameTex();
            mr.sharedMaterial = m;
            sheets.Add(g.transform);
            sheetMats.Add(m);
            // Sheets stay hidden until Begin; End hides them again.
            g.SetActive(false);
        }

        lightA = MakeLight("fireA", 2.2f, d.breathRange * 0.7f);
        lightB = MakeLight("fireB", 3f, d.breathRange * 0.9f);

        rootGo.SetActive(false);
    }

    Light MakeLight(string n, float intensity, float range)
    {
        var g = new GameObject(n);
        g.transform.SetParent(emitter, false);
        var l = g.AddComponent<Light>();
        l.type = LightType.Point;
        l.color = new Color(1f, 0.55f, 0.18f);
        l.intensity = intensity;
        l.range = range;
        l.shadows = LightShadows.None;
        return l;
    }

    static void Mats()
    {
        // Only the first call builds anything; shaders are tried in order, and the fire texture is
        // borrowed from the smoke particle material.
        if (fireMat != null) return;
        var add = Shader.Find("KSP/Particles/Additive") ?? Shader.Find("Legacy Shaders/Particles/Additive")
                  ?? Shader.Find("Particles/Additive");
        var smoke = CreatureEffects.ParticleMaterial("smoke");
        fireMat = new Material(add);
        fireMat.mainTexture = smoke != null ? smoke.mainTexture : null;
        if (fireMat.HasProperty("_TintColor")) fireMat.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.5f));
        smokeMat = smoke;
        emberMat = CreatureEffects.ParticleMaterial("motes");
    }

    static ParticleSystem MakePS(GameObject go, Material mat, float life0, float life1,
                                 float sp0, float sp1, float sz0, float sz1, float gravity, float rate)
    {
        var ps = go.AddComponent<ParticleSystem>();
        // Unity rejects changing main.duration while a system plays, so the new system is stopped
        // and cleared first.
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var main = ps.main;
        main.loop = true;
        main.playOnAwake = false;
        main.duration = 1f;
        main.startLifetime = new ParticleSystem.MinMaxCurve(life0, life1);
        main.startSpeed = new ParticleSystem.MinMaxCurve(sp0, sp1);
        main.startSize = new ParticleSystem.MinMaxCurve(sz0, sz1);
        main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
        main.gravityModifier = gravity;
        // Custom space uses the transform that Begin assigns, the owner's, so live particles
        // travel with the creature instead of staying in the world.
        main.simulationSpace = ParticleSystemSimulationSpace.Custom;
        main.maxParticles = 1500;

        var em = ps.emission;
        em.rateOverTime = rate;

        var rol = ps.rotationOverLifetime;
        rol.enabled = true;
        rol.z = new ParticleSystem.MinMaxCurve(-1.5f, 1.5f);

        var pr = go.GetComponent<ParticleSystemRenderer>();
        pr.sharedMaterial = mat;
        pr.renderMode = ParticleSystemRenderMode.Billboard;
        pr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        pr.receiveShadows = false;
        pr.maxParticleSize = 4f;
        return ps;
    }

    /// <summary>
    /// Cone emitter: angle in degrees, radius in metres at the base.
    /// </summary>
    static void Shape(ParticleSystem ps, float angle, float radius)
    {
        var sh = ps.shape;
        sh.enabled = true;
        sh.shapeType = ParticleSystemShapeType.Cone;
        sh.angle = angle;
        sh.radius = radius;
    }

    static void Grow(ParticleSystem ps, float a, float b)
    {
        var sol = ps.sizeOverLifetime;
        sol.enabled = true;
        // The size curve runs from a/b at birth through 0.55 at 35% to 1 at death, and the start
        // size multiplier is scaled by b. For the core that is 1/6.5 ≈ 0.15 at birth.
        sol.size = new ParticleSystem.MinMaxCurve(1f,
            new AnimationCurve(new Keyframe(0f, a / b), new Keyframe(0.35f, 0.55f), new Keyframe(1f, 1f)));
        var main = ps.main;
        main.startSizeMultiplier *= b;
    }

    static void Fade(ParticleSystem ps, GradientColorKey[] c, GradientAlphaKey[] a)
    {
        var col = ps.colorOverLifetime;
        col.enabled = true;
        var g = new Gradient();
        g.SetKeys(c, a);
        col.color = g;

        // Besides colour, this also damps each particle's speed toward a limit of 1, which slows
        // the stream as it travels.
        var lim = ps.limitVelocityOverLifetime;
        lim.enabled = true;
        lim.dampen = 0.08f;
        lim.limit = 1f;
    }

    static void Churn(ParticleSystem ps, float strength)
    {
        var n = ps.noise;
        n.enabled = true;
        n.strength = strength;
        n.frequency = 0.35f;
        n.scrollSpeed = 1.2f;
        n.quality = ParticleSystemNoiseQuality.Low;
    }

    /// <summary>Ribbon: vertices across the width each ring, rings along the length.</summary>
    static Mesh SheetMesh(float length, float width)
    {
        // Twelve segments give 13 rings, 26 vertices and 24 triangles.
        const int rings = 12;
        var v = new List<Vector3>(); var uv = new List<Vector2>();
        var col = new List<Color>(); var tri = new List<int>();
        for (int i = 0; i <= rings; i++)
        {
            float f = i / (float)rings;
            // Half-width eases along a sine from 8% at the mouth to full width at 75% of the
            // length, then stays flat. Example: f = 0.5 gives sin 60° ≈ 0.866, so half ≈ 0.877 ×
            // width.
            float half = width * (0.08f + 0.92f * Mathf.Sin(Mathf.Clamp01(f / 0.75f) * Mathf.PI * 0.5f));
            // Alpha rises over the first 5% and falls from 55% to zero at the tip. At f = 0.5 both
            // factors are 1.
            float fade = Mathf.SmoothStep(0f, 1f, f / 0.05f) * (1f - Mathf.SmoothStep(0.55f, 1f, f));
            Color c = Color.Lerp(new Color(1f, 0.9f, 0.6f), new Color(1f, 0.35f, 0.08f), f);
            c.a = fade;
            v.Add(new Vector3(-half, 0f, length * f));
            v.Add(new Vector3(half, 0f, length * f));
            uv.Add(new Vector2(0f, f));
            uv.Add(new Vector2(1f, f));
            col.Add(c); col.Add(c);
            if (i > 0)
            {
                int a = (i - 1) * 2;
                // Two triangles span the quad between the previous ring and this one.
                tri.AddRange(new[] { a, a + 2, a + 1, a + 1, a + 2, a + 3 });
            }
        }
        var mesh = new Mesh();
        mesh.SetVertices(v);
        mesh.SetUVs(0, uv);
        mesh.SetColors(col);
        mesh.SetTriangles(tri, 0);
        mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>Soft noise flame: bright hot core in the middle, fading ash at the edge.</summary>
    static Texture2D FlameTex()
    {
        // Built once and cached: 64 across by 256 along, with mipmaps.
        if (flameTex != null) return flameTex;
        const int W = 64, H = 256;
        var t = new Texture2D(W, H, TextureFormat.RGBA32, true);

        // Small fixed grids of random values, periodic so the texture is seamless for the scroll
        var rng = new System.Random(4242);
        int[] sx = { 4, 8, 16 };     // noise cycles along the length
        int[] sy = { 16, 32, 64 };   // and across the width
        float[] weight = { 0.55f, 0.3f, 0.15f };
        var grids = new float[3][,];
        for (int o = 0; o < 3; o++)
        {
            grids[o] = new float[sx[o], sy[o]];
            for (int i = 0; i < sx[o]; i++) for (int j = 0; j < sy[o]; j++) grids[o][i, j] = (float)rng.NextDouble();
        }
        // Three-octave value noise with smoothstep blending. The weights sum to 1, so the result
        // stays within 0 to 1.
        float Noise(float x, float y)
        {
            float n = 0f;
            for (int o = 0; o < 3; o++)
            {
                float fx = x * sx[o], fy = y * sy[o];
                int ix = (int)fx, iy = (int)fy;
                float rx = fx - ix, ry = fy - iy;
                rx = rx * rx * (3 - 2 * rx); ry = ry * ry * (3 - 2 * ry);
                // The modulo wraps neighbours to the start of the grid, which makes each octave
                // tile without a seam.
                int ix2 = (ix + 1) % sx[o], iy2 = (iy + 1) % sy[o];
                ix %= sx[o]; iy %= sy[o];
                float a = Mathf.Lerp(grids[o][ix, iy], grids[o][ix2, iy], rx);
                float b = Mathf.Lerp(grids[o][ix, iy2], grids[o][ix2, iy2], rx);
                n += Mathf.Lerp(a, b, ry) * weight[o];
            }
            return n;
        }

        for (int j = 0; j < H; j++)
        {
            for (int i = 0; i < W; i++)
            {
                float u = i / (float)W, v = j / (float)H;
                // across is 0 on the centre line and 1 at either edge.
                float across = Mathf.Abs(u - 0.5f) * 2f;
                float n = Noise(u, v);
                float thr = 0.5f + 0.5f * n;
                // Noise moves the visible edge and trims thin areas. Example: n = 0.6 gives thr
                // 0.8, a soft edge between across 0.24 and 0.8, and a second factor of 0.88.
                float a = Mathf.Clamp01(1f - Mathf.SmoothStep(thr * 0.3f, thr, across)) * Mathf.Clamp01((n - 0.2f) * 2.2f);
                // hot is largest near the centre; it lifts green and blue toward white there.
                float hot = Mathf.Clamp01(1.2f - across * 1.4f) * (0.7f + 0.3f * n);
                t.SetPixel(i, j, new Color(1f, 0.55f + 0.45f * hot, 0.25f + 0.6f * hot * hot, a));
            }
        }
        // Repeat wrapping is needed because LateUpdate scrolls the texture offset without bound.
        t.wrapMode = TextureWrapMode.Repeat;
        t.Apply(true);
        return flameTex = t;
    }

    /// <summary>
    /// Resets all timers and cancels a pending Park, so restarting within four seconds of End is
    /// not hidden by the earlier call.
    /// </summary>
    public void Begin(Vessel v)
    {
        target = v;
        active = true;
        t = 0f; tick = 0f; fireTick = 0f;
        rootGo.SetActive(true);
        foreach (var s in sheets) s.gameObject.SetActive(true);
        CancelInvoke(nameof(Park));

        foreach (var ps in new[] { core, smoke, embers })
        {
            var main = ps.main;
            main.customSimulationSpace = owner.transform;
            var em = ps.emission;
            em.enabled = true;
            ps.Play();
        }

        Aim(v);
        // Camera shake only when the creature is within 4000 of the viewer.
        if (owner.IsNear(4000f)) XenoShake.Impulse(owner.transform.position, 600f, 0.35f);
    }

    /// <summary>
    /// Particles already emitted keep flying and fading; only new emission stops.
    /// </summary>
    public void End()
    {
        active = false;
        foreach (var ps in new[] { core, smoke, embers })
        {
            var em = ps.emission;
            em.enabled = false;
        }
        foreach (var s in sheets) s.gameObject.SetActive(false);
        if (lightA != null) lightA.enabled = false;
        if (lightB != null) lightB.enabled = false;
        // let the fading smoke live out its life, then park the emitter
        Invoke(nameof(Park), 4f);
    }

    void Park()
    {
        // A Begin during the four-second wait leaves active set, so the emitter stays up.
        if (active) return;
        // Emission is switched back on after the clear, leaving each system ready for the next
        // Begin.
        foreach (var ps in new[] { core, smoke, embers }) { ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear); var em = ps.emission; em.enabled = true; }
        rootGo.SetActive(false);
    }

    /// <summary>Aim the stream from the head toward the target, turning at most 40 degrees off the head's line.</summary>
    public void Aim(Vessel v)
    {
        Vector3 muzzle = HeadForward;
        if (v != null && v.loaded)
        {
            Vector3 want = (v.CoM - MuzzlePos).normalized;
            float ang = Vector3.Angle(muzzle, want);
            // Targets within 40 degrees of the head's line are aimed at directly; beyond that the
            // direction is turned only 40 degrees toward them, and a zero magnitude delta keeps it
            // a unit vector.
            aim = ang < 40f ? want : Vector3.RotateTowards(muzzle, want, 40f * Mathf.Deg2Rad, 0);
        }
        else aim = muzzle;
    }

    void LateUpdate()
    {
        if (owner == null || !rootGo.activeSelf) return;
        // Placement also runs after End while the root is still visible, so the emitter keeps
        // following the mouth.
        emitter.position = MuzzlePos;
        emitter.rotation = Quaternion.LookRotation(aim, owner.transform.up);

        if (!active) return;
        t += Time.deltaTime;
        // Flicker ranges from 0.75 to 1.
        float flick = 0.75f + 0.25f * Mathf.PerlinNoise(Time.time * 9f, 0.3f);
        float grow = Mathf.Clamp01(t / 0.25f);   // the stream ignites at the mouth and runs out

        if (lightA != null)
        {
            // Lights are on only at level of detail 0 or 1.
            lightA.enabled = owner.Lod <= 1;
            lightA.intensity = 2.2f * flick * grow;
            lightA.transform.localPosition = Vector3.forward * 4f;
        }
        if (lightB != null)
        {
            lightB.enabled = owner.Lod <= 1;
            lightB.intensity = 3f * flick * grow;
            // The far light slides out to 60% of the range as grow ramps up over the first 0.25 s.
            lightB.transform.localPosition = Vector3.forward * info.breathRange * 0.6f * grow;
        }

        // each sheet spins to face the camera along its axis while flowing outward
        var cam = FlightCamera.fetch != null ? FlightCamera.fetch.mainCamera : Camera.main;
        for (int s = 0; s < sheets.Count; s++)
        {
            float spin = s * 60f;   // fan offset between the blades
            if (cam != null)
            {
                // The camera direction is taken in emitter space and flattened onto the plane
                // across the aim axis. A spin of its angle minus 90 degrees turns the sheet's
                // normal, local y, toward the camera; each sheet then keeps its 60 degree fan
                // offset.
                Vector3 rel = emitter.InverseTransformDirection(cam.transform.position - emitter.position);
                rel.z = 0f;
                if (rel.sqrMagnitude > 1e-4f)
                    spin += Mathf.Atan2(rel.y, rel.x) * Mathf.Rad2Deg - 90f;
            }
            sheets[s].localRotation = Quaternion.Euler(0f, 0f, spin);
            // Only length scales, so the ribbon extends from the mouth while its width stays
            // fixed.
            sheets[s].localScale = new Vector3(1f, 1f, grow * (0.92f + 0.08f * flick));
            // scroll the ribbon texture along the flow
            sheetMats[s].mainTextureOffset = new Vector2(0.17f * s, -(Time.time * (1.1f + 0.25f * s)) % 1f);
        }
    }

    void Update()
    {
        if (!active || owner == null) return;
        tick -= Time.deltaTime;
        fireTick -= Time.deltaTime;
        if (tick > 0f) return;
        // Damage is applied in 0.1 s steps, so each per-second rate below is multiplied by 0.1.
        tick = 0.1f;

        // The stream grows out from the mouth — it doesn't arrive at full range instantly
        float reach = info.breathRange * Mathf.Clamp01(t / 0.6f + 0.2f);
        Vector3 origin = MuzzlePos;
        Vector3 dir = aim;
        // cosHalf holds the tangent of breathAngle, used as the growth in cone radius per metre
        // along the axis.
        float cosHalf = Mathf.Tan(info.breathAngle * Mathf.Deg2Rad);
        RaycastHit hit;
        float cap = reach;
        if (Geo.RaycastScenery(origin, dir, out hit, reach))
        {
            cap = hit.distance;   // the ground stops the flame
            // The flame stops where the ground ray hits, and ground fire is placed at that point.
            if (fireTick <= 0f) { fireTick = 0.6f; DragonGroundFire.Spawn(owner.body, hit.point, info, owner.def.displayName); }
        }
        string killer = owner.def.displayName + "'s fire";

        // Loops run over array copies, so damage that removes vessels or parts does not disturb
        // the loop.
        foreach (var v in FlightGlobals.VesselsLoaded.ToArray())
        {
            if (v == null || v.mainBody != owner.body || v.parts == null) continue;
            // Coarse reject: the vessel's centre of mass is more than 40 beyond the flame's end.
            if ((v.CoM - origin).magnitude > cap + 40f) continue;
            foreach (var part in v.parts.ToArray())
            {
                if (part == null) continue;
                Vector3 to = part.transform.position - origin;
                float along = Vector3.Dot(to, dir);
                if (along < 0f || along > cap + 1.5f) continue;
                float rad = (to - dir * along).magnitude;
                // Example: along 50 at 20 degrees gives 1.2 + 50 × 0.364 ≈ 19.4.
                float allow = 1.2f + along * cosHalf;   // cone radius at this distance
                if (rad > allow) continue;
                // Falls off with distance and distance from the axis, from 1 at the mouth on the
                // axis to 0.225 at full range on the cone's edge. Example: along 50 of range 150
                // with rad 9.7 of allow 19.4 gives 0.817 × 0.75 ≈ 0.61.
                float strength = (1f - 0.55f * along / info.breathRange) * (1f - 0.5f * rad / allow);
                bool kerbal = v.isEVA;
                XenoCombat.DamagePart(part, (kerbal ? info.kerbalDps : info.breathDps) * 0.1f * strength, killer);
                // Only non-EVA parts are heated.
                if (!kerbal) part.skinTemperature += info.heat * 0.1f * strength;
            }
        }

        var targets = XenoCombat.Targets;
        // Iterates backwards and rechecks the bound because TakeDamage may shrink the list; the
        // owner's own health is skipped.
        for (int i = targets.Count - 1; i >= 0; i--)
        {
            if (i >= targets.Count) continue;
            var tg = targets[i];
            if (tg == null || tg.Dead || ReferenceEquals(tg, owner.health)) continue;
            Vector3 to = tg.Centre - origin;
            float along = Vector3.Dot(to, dir);
            if (along < 0f || along > cap + tg.Radius) continue;
            // The cone is widened by the target's radius, so large creatures are hit when their
            // body overlaps the edge.
            if ((to - dir * along).magnitude > 1.2f + along * cosHalf + tg.Radius) continue;
            // Creatures take the full creatureDps with no distance or angle falloff.
            tg.TakeDamage(info.creatureDps * 0.1f, tg.Centre, null, false, "fire");
        }
    }

    void OnDestroy()
    {
        // The root, and everything under it, belongs to this component and is destroyed with it.
        if (rootGo != null) Object.Destroy(rootGo);
    }
}
