/*
 * Builds and runs the Xenozoo, a zoo facility placed at a resolved site on a body, in the space
 * center and flight scenes. Start waits until the scenario, the creature database and the bodies
 * are ready, then Build lays out everything under one root object: plateau, pens, grounds,
 * buildings, enclosures, the sea pen and its tunnels, signs, wayfinding, night lights, visitors
 * and the Skyfari. Scenario changes set dirty flags that Update acts on, rebuilding when the level
 * changes and otherwise redrawing signs. In the space center, Update handles hover and click on
 * the facility. In flight it hides the root by distance, spawns and removes residents every 1.5 s,
 * and runs neighbour reactions every 5 s. A separate early fixed-update tick keeps EVA kerbals
 * inside the tunnel tubes from floating. Every collider the facility creates is tracked in
 * myColliders, so teardown can remove each one from Geo.ProbeIgnore and clicks only react to this
 * facility.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Daltarex
{
    /// <summary>
    /// Because the second argument is false, a new instance is created each time a flight or space
    /// center scene loads. Awake removes the component again when the scene or the feature setting
    /// does not apply.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.FlightAndKSC, false)]
    public class ZooFacility : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake. OnDestroy clears it only if it still points to the instance being
        /// destroyed, so a newer instance is not cleared by an older one going away.
        /// </summary>
        public static ZooFacility Instance { get; private set; }

        /// <summary>
        /// Resolved once in Start. While it is null nothing is built, and Update never starts a
        /// rebuild.
        /// </summary>
        public ZooSite site;
        private GameObject root;
        private GameObject signs;
        private GameObject holos;

        /// <summary>
        /// Keyed by enclosure id. Build refills it on every build: each non-sea enclosure always
        /// gets an entry, and the sea pen gets one only when the site has a pen. The entry exists
        /// whether or not the enclosure is unlocked.
        /// </summary>
        public readonly Dictionary<string, ZooPen> pens = new Dictionary<string, ZooPen>();
        /// <summary>
        /// Holds the ramp and ring tubes once BuildSeaPen completes the tunnel path. It stays empty
        /// when the water is too shallow, and TunnelTick then does nothing.
        /// </summary>
        public readonly List<ZooTube> tubes = new List<ZooTube>();
        private ZooBuilder builder;
        private ZooGrounds grounds;
        /// <summary>
        /// Textures created by the grounds and the wayfinding. They are owned here and destroyed in
        /// Teardown, because destroying the root does not free them.
        /// </summary>
        private readonly List<Texture2D> wayTextures = new List<Texture2D>();
        private ZooSigns signMaker;
        private ZooVisitors visitors;
        /// <summary>
        /// Starts at -1 so that any real level differs from it. OnZooChanged compares the scenario
        /// level against it to decide whether a full rebuild is needed.
        /// </summary>
        private int builtLevel = -1;
        /// <summary>
        /// Both flags are only acted on in Update, so scenario events never rebuild in the middle
        /// of a frame.
        /// </summary>
        private bool dirtySigns;
        private bool dirtyBuild;
        /// <summary>
        /// Counts down with frame time. When it reaches zero it is reset to 1.5 s and residents are
        /// synced or removed.
        /// </summary>
        private float syncTimer;
        private float neighbourTimer;
        /// <summary>
        /// True from the first SyncResidents call until DespawnAll. It gates NeighbourReactions and
        /// CanStageShow.
        /// </summary>
        private bool residentsOut;
        /// <summary>
        /// Records that TunnelTick was registered, so that OnDestroy removes it only in the scenes
        /// where it was added.
        /// </summary>
        private bool tickAdded;
        /// <summary>
        /// Every collider this facility created. Teardown and BuildSigns use it to take colliders
        /// out of Geo.ProbeIgnore, and KscClicks uses it to tell this facility's colliders from any
        /// other hit.
        /// </summary>
        private readonly HashSet<Collider> myColliders = new HashSet<Collider>();

        bool SceneOk
        {
            get { return HighLogic.LoadedScene == GameScenes.SPACECENTER || HighLogic.LoadedSceneIsFlight; }
        }

        // ------------------------------------------------------------------
        //  Building

        void Awake()
        {
            // Destroys only this component, not its game object. In that case Instance is never
            // set.
            if (!SceneOk || !XenoSettings.XenozooEnabled) { Destroy(this); return; }
            Instance = this;
        }

        IEnumerator Start()
        {
            // Subscribed before the wait loop, so a change made while waiting still marks the
            // flags.
            ZooScenario.OnChanged += OnZooChanged;
            if (HighLogic.LoadedSceneIsFlight)
            {
                // The tunnel tick is only needed where EVA kerbals exist, so it is registered in
                // flight alone.
                TimingManager.FixedUpdateAdd(TimingManager.TimingStage.Early, TunnelTick);
                tickAdded = true;
            }
            // Waits at most 600 frames for the scenario, the database and the bodies (plus vessel
            // readiness in flight). After that it goes on anyway, and only a missing scenario
            // stops the build.
            for (int w = 0; w < 600; w++)
            {
                if (ZooScenario.Instance != null && XenoDatabase.Loaded
                    && FlightGlobals.Bodies != null && FlightGlobals.Bodies.Count > 0
                    && (!HighLogic.LoadedSceneIsFlight || FlightGlobals.ready))
                    break;
                yield return null;
            }
            // One more frame after the readiness checks pass, before anything is resolved.
            yield return null;
            if (ZooScenario.Instance == null) yield break;
            ZooDefs.Ensure();
            try
            {
                // A null site leaves the facility unbuilt. Any exception thrown here is logged and
                // not rethrown, so the coroutine ends quietly.
                site = ZooSite.Resolve(ZooScenario.Instance, ZooDefs.Facility);
                if (site != null) Build();
            }
            catch (Exception e) { XenoLog.Error("Xenozoo build failed: " + e); }
        }

        void OnDestroy()
        {
            ZooScenario.OnChanged -= OnZooChanged;
            if (tickAdded)
                TimingManager.FixedUpdateRemove(TimingManager.TimingStage.Early, TunnelTick);
            // dryKerbals is static and shared, so buoyancy is given back to every tracked part
            // before the set is emptied. Otherwise a kerbal could be left unable to float after
            // the scene ends.
            foreach (var k in dryKerbals.ToList()) RestoreBuoyancy(k);
            dryKerbals.Clear();
            DespawnAll();
            Teardown();
            if (Instance == this) Instance = null;
        }

        /// <summary>
        /// Signs are always redrawn, because their contents follow the scenario. A full rebuild is
        /// only requested when the level differs from the one last built.
        /// </summary>
        void OnZooChanged()
        {
            dirtySigns = true;
            if (ZooScenario.Instance != null && ZooScenario.Instance.Level != builtLevel) dirtyBuild = true;
        }

        /// <summary>
        /// Leaves live creatures alone; callers run DespawnAll themselves when needed. Colliders
        /// are taken out of Geo.ProbeIgnore before the root is destroyed, so the set keeps no dead
        /// entries.
        /// </summary>
        void Teardown()
        {
            foreach (var c in myColliders) Geo.ProbeIgnore.Remove(c);
            myColliders.Clear();
            if (root != null) Destroy(root);
            root = null; signs = null; holos = null;
            grounds = null;
            pens.Clear();
            tubes.Clear();
            if (signMaker != null) signMaker.Forget();
            foreach (var t in wayTextures) if (t != null) Destroy(t);
            wayTextures.Clear();
            signMaker = null;
        }

        /// <summary>
        /// Only marks the flag. The actual rebuild runs in the next Update, which also removes all
        /// residents first.
        /// </summary>
        public void Rebuild() { dirtyBuild = true; }

        /// <summary>
        /// Always starts by tearing down the previous build. The order matters: pens must exist
        /// before the grounds, sign and map spots are reserved before the grounds are laid out,
        /// static batching runs before the postBatch actions, and the signs, wayfinding and
        /// visitors are added after the main batch.
        /// </summary>
        void Build()
        {
            Teardown();
            var f = ZooDefs.Facility;
            var sc = ZooScenario.Instance;
            var body = site.body;
            int level = sc.Level;
            builtLevel = level;

            root = new GameObject("Xenozoo");
            Vector3 up, north, east;
            // Gives the local up, north and east directions at the site's latitude and longitude.
            // The forward and right directions used for the facility are built from these.
            Geo.Frame(body, site.lat, site.lon, out up, out north, out east);
            // The heading is a compass bearing in degrees, so 0 points fwd north and 90 points it
            // east.
            double h = site.heading * (Math.PI / 180.0);
            // Worked example: at heading 90, h = π/2, so cos is 0 and sin is 1. That gives fwd =
            // east and right = -north, which points south.
            var fwd = north * (float)Math.Cos(h) + east * (float)Math.Sin(h);
            var right = -north * (float)Math.Sin(h) + east * (float)Math.Cos(h);

            // The root sits at the site's surface point and altitude. Every builder coordinate is
            // taken relative to it, with y = 0 at the site altitude.
            root.transform.position = body.GetWorldSurfacePosition(site.lat, site.lon, site.alt);
            root.transform.rotation = Quaternion.LookRotation(fwd, up);
            // The mirror is -1 when the site's intended right, which is east at heading 0, comes
            // out opposite to the transform's right in this frame. The builder flips local x by
            // it, and TryModel and SiteLocal must apply the same flip.
            float mirror = Vector3.Dot(root.transform.right, right) >= 0f ? 1f : -1f;
            // The final argument keeps the world pose when reparenting. The facility then moves
            // with the body's terrain controller, or with the body when there is none.
            root.transform.SetParent(body.pqsController != null ? body.pqsController.transform : body.transform, true);

            // Every later piece of geometry goes through this builder, which applies the mirror to
            // local x.
            builder = new ZooBuilder(root.transform, mirror);

            var b = builder;
            // The outcrop the facility sits on
            float depth = (float)Math.Max(40.0, site.alt + 30.0);
            b.Box(null, "plateau", 0f, -depth * 0.5f, (f.front - f.back) * 0.5f,
                  f.halfWidth * 2f, depth, f.front + f.back, ZooMat.Solid(ZooMat.Concrete), true, true);
            var seawall = b.Group("seawall");

            // Pens are created for every enclosure, locked or not, because the grounds, signs and
            // spawns all depend on their geometry. The sea pen is handled separately because it
            // depends on the site's pen position.
            foreach (var e in f.enclosures)
                if (e.kind != ZooKind.SeaPen) pens[e.id] = MakePen(e);
            var seaDef = f.enclosures.FirstOrDefault(e => e.kind == ZooKind.SeaPen);
            if (seaDef != null && site.hasPen) pens[seaDef.id] = MakeSeaPen(seaDef);

            // The grounds receive a copy of the current pens, taken before the sea pen's geometry
            // is used for anything else.
            grounds = new ZooGrounds(b, f, site, pens.Values.ToList());
            // Sign spots and map spots are reserved before the grounds are laid out
            try
            {
                // A 3.2 m circle is kept clear at each pen's sign spot and a 2.4 m circle at each
                // map spot, so the grounds do not place anything there. If this block throws, the
                // error is only logged, and grounds stays non-null for the later steps.
                foreach (var pn in pens.Values)
                {
                    float x, z, yaw;
                    SignSpot(pn, out x, out z, out yaw);
                    grounds.Reserve(new Vector2(x, z), 3.2f);
                }
                foreach (var sp in ZooWayfinding.MapSpots) grounds.Reserve(sp, 2.4f);
                grounds.Build();
                wayTextures.AddRange(grounds.postBatchTextures);
            }
            catch (Exception e) { XenoLog.Error("Xenozoo grounds: " + e); }
            // The same x as the pier's landward end in BuildPier. The seawall rails leave a gap
            // there and at the tunnel portal.
            float doorX = Mathf.Abs(f.portalX) + 12f;
            // Rails come in 4 m pieces. A piece is skipped when its midpoint (sx + 2) lies within
            // 5 m of the portal or within 4 m of the pier.
            for (float sx = -f.halfWidth + 2f; sx < f.halfWidth - 2f; sx += 4f)
                if (Mathf.Abs(sx + 2f - f.portalX) > 5f && Mathf.Abs(sx + 2f - doorX) > 4f)
                    b.Beam(seawall.transform, "seaRail",
                           new Vector3(sx, 1f, f.front - 0.4f), new Vector3(sx + 4f, 1f, f.front - 0.4f),
                           0.08f, ZooMat.Solid(ZooMat.Steel), false);

            // Buildings
            foreach (var bd in f.buildings)
                if (bd.level <= level) BuildBuilding(bd);

            // Each enclosure is built in its own try block, so one failure does not stop the
            // others. Unlocked enclosures are built in full and locked ones get only a foundation
            // lot.
            foreach (var e in f.enclosures)
            {
                ZooPen pen;
                if (e.kind == ZooKind.SeaPen || !pens.TryGetValue(e.id, out pen)) continue;
                try
                {
                    if (sc.Unlocked(e)) BuildEnclosure(e, pen);
                    else BuildFoundation(e);
                }
                catch (Exception ex) { XenoLog.Error("Xenozoo enclosure " + e.id + ": " + ex); }
            }
            ZooPen seaPen;
            // The sea pen has no foundation stage: it is either built, when unlocked, or left out
            // entirely.
            if (seaDef != null && pens.TryGetValue(seaDef.id, out seaPen) && sc.Unlocked(seaDef)) BuildSeaPen(seaDef, seaPen);

            // Combines everything under the root built so far into static batches. Objects created
            // after this call, such as the signs, wayfinding, visitors and night lights, are not
            // part of this batch.
            try { StaticBatchingUtility.Combine(root); }
            catch (Exception ex) { XenoLog.Warn("Xenozoo: static batching failed: " + ex.Message); }
            // Actions the grounds queued to run after batching. Each one is isolated, so a failing
            // action does not stop the rest.
            if (grounds != null)
                foreach (var act in grounds.postBatch)
                    try { act(); } catch (Exception ex) { XenoLog.Warn("Xenozoo: " + ex.Message); }

            signs = b.Group("signs");
            holos = b.Group("holograms");
            signMaker = new ZooSigns(b, this);
            // Lets the sign maker test candidate spots against the grounds' blocked areas.
            signMaker.blocked = (p, r) => grounds != null && grounds.Blocked(p, r, true);
            BuildSigns();

            if (grounds != null)
            {
                try
                {
                    // The wayfinding is batched on its own group, because it is built after the
                    // main batch.
                    var wfGroup = b.Group("wayfinding");
                    var wf = new ZooWayfinding(b, grounds, signMaker, pens);
                    wf.Build(wfGroup.transform);
                    wayTextures.AddRange(wf.textures);
                    StaticBatchingUtility.Combine(wfGroup);
                }
                catch (Exception e) { XenoLog.Error("Xenozoo wayfinding: " + e); }
                try
                {
                    // For each pen that is neither the sea pen nor inside a building, stores the
                    // sign spot in x and y and the pen centre in z and w. The visitors are
                    // initialised with this list.
                    var postXZ = new List<Vector4>();
                    foreach (var pen in pens.Values)
                    {
                        if (pen.def.kind == ZooKind.SeaPen || !string.IsNullOrEmpty(pen.def.building)) continue;
                        float sx, sz, sw;
                        SignSpot(pen, out sx, out sz, out sw);
                        postXZ.Add(new Vector4(sx, sz, (float)pen.cx, (float)pen.cz));
                    }
                    var nlGroup = b.Group("nightLights");
                    var nl = nlGroup.AddComponent<ZooNightLights>();
                    nl.body = site.body;
                    nl.lat = site.lat;
                    nl.lon = site.lon;
                    // Lights go to the largest plazas first, up to the facility's nightLights
                    // count. The radius is 3.2 times the plaza size with a floor of 18: a size of
                    // 4 gives 18, and a size of 10 gives 32.
                    foreach (var pl in grounds.PlazasBySize().Take(ZooDefs.Facility.nightLights))
                        nl.Add(b.P(pl.x, 6f, pl.y), Mathf.Max(18f, pl.z * 3.2f));

                    var visGroup = b.Group("visitors");
                    visitors = visGroup.AddComponent<ZooVisitors>();
                    visitors.Init(b, grounds, site, postXZ);
                }
                catch (Exception e) { XenoLog.Error("Xenozoo visitors: " + e); }
            }

            if (f.skyfari != null && level >= f.skyfari.level)
            {
                try
                {
                    ZooSkyfari.Build(root, b, f.skyfari);
                    // Gathers colliders from the whole root, not only the Skyfari. The HashSet
                    // drops any duplicates added later from b.colliders.
                    foreach (var c in root.GetComponentsInChildren<Collider>(true)) myColliders.Add(c);
                }
                catch (Exception e) { XenoLog.Error("Xenozoo Skyfari: " + e); }
            }

            // Cleared again here, after a successful build, in addition to the clear in Update.
            dirtyBuild = false;
            foreach (var c in b.colliders) myColliders.Add(c);
            XenoLog.Info("Xenozoo built: level " + level + ", " + pens.Count + " enclosures, " + tubes.Count + " tunnels, " + myColliders.Count + " colliders");
        }

        /// <summary>
        /// A named model replaces the procedural building entirely. Otherwise it builds a floor
        /// slab, two rows of pillars, a roof, a fascia and an optional glass front.
        /// </summary>
        void BuildBuilding(ZooBuildingDef bd)
        {
            var b = builder;
            var g = b.Group("bld_" + bd.id);
            if (TryModel(g.transform, bd.model, bd.x, bd.z, bd.yaw)) return;
            var slab = ZooMat.Solid(new Color(0.55f, 0.53f, 0.5f));
            b.Box(g.transform, "floor", bd.x, 0.1f, bd.z, bd.width, 0.2f, bd.length, slab, true, true);
            float w = bd.width * 0.5f - 0.4f, l = bd.length * 0.5f - 0.4f;
            var br = ZooMat.Solid(bd.color);
            // The pillar step is the larger of 4 m and width / ceil(width / 8). For a width of 20,
            // w = 9.6 and the step is 20/3 ≈ 6.67, giving pillars at -9.6, -2.93 and 3.73 on each
            // long side. The 0.01 allowance lets the last pillar land exactly on +w when the steps
            // divide evenly.
            for (float px = -w; px <= w + 0.01f; px += Mathf.Max(4f, bd.width / Mathf.Ceil(bd.width / 8f)))
            {
                b.Box(g.transform, "pillar", bd.x + px, bd.height * 0.5f, bd.z - l, 0.5f, bd.height, 0.5f, br, true);
                b.Box(g.transform, "pillar", bd.x + px, bd.height * 0.5f, bd.z + l, 0.5f, bd.height, 0.5f, br, true);
            }
            b.Box(g.transform, "roof", bd.x, bd.height + 0.25f, bd.z, bd.width + 1.2f, 0.5f, bd.length + 1.2f, ZooMat.Solid(ZooMat.Roof), true, true);
            b.Box(g.transform, "fascia", bd.x, bd.height - 0.3f, bd.z - bd.length * 0.5f - 0.55f, bd.width + 1.2f, 0.7f, 0.12f,
                  ZooMat.Solid(new Color(0.9f, 0.88f, 0.8f)), false);
            if (bd.glassFront)
                b.Box(g.transform, "window", bd.x, bd.height * 0.5f, bd.z + l + 0.1f, bd.width - 1f, bd.height - 0.8f, 0.08f,
                      ZooMat.Glass(ZooMat.GlassTint), true);
        }

        /// <summary>
        /// Returns false when no model is named or the prefab cannot be found, and the caller then
        /// builds procedurally. The placement uses builder.P and builder.sx, so a model follows the
        /// same mirror as the generated geometry.
        /// </summary>
        bool TryModel(Transform parent, string model, float x, float z, float yaw = 0f, float scale = 1f)
        {
            if (string.IsNullOrEmpty(model)) return false;
            var prefab = GameDatabase.Instance.GetModelPrefab(model);
            if (prefab == null)
            {
                XenoLog.Warn("Xenozoo: model '" + model + "' not found, using the procedural build");
                return false;
            }
            var go = GameObject.Instantiate(prefab);
            go.SetActive(true);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = builder.P(x, 0f, z);
            // Under a mirror the yaw is negated, and the x scale is negated below, so the model
            // appears as the mirror image of its unmirrored placement.
            go.transform.localRotation = Quaternion.Euler(0f, yaw * builder.sx, 0f);
            go.transform.localScale = new Vector3(builder.sx < 0f ? -scale : scale, scale, scale);
            foreach (var c in go.GetComponentsInChildren<Collider>(true))
            {
                // Layer 15 is the layer that KscClicks raycasts and that KscCamera checks in the
                // culling mask, so model colliders can be clicked in the space center.
                c.gameObject.layer = 15;
                c.enabled = true;
                builder.colliders.Add(c);
                // Only colliders named as floors stay visible to the ground probes
                if (!c.name.StartsWith("floor", StringComparison.OrdinalIgnoreCase)) Geo.ProbeIgnore.Add(c);
            }
            // Every mesh collider in the model is made non-convex, so it keeps its full mesh shape
            // rather than a convex hull.
            foreach (var mc in go.GetComponentsInChildren<MeshCollider>(true)) mc.convex = false;
            return true;
        }

        // ------------------------------------------------------------------
        //  Enclosures

        ZooPen MakePen(ZooEnclosureDef e)
        {
            // Copies the definition's geometry into the runtime pen. Half-extents are halved from
            // width and length, and the wedge angles below are converted from degrees to radians.
            var pen = new ZooPen
            {
                def = e, site = site,
                cx = e.x, cz = e.z,
                circular = e.Circular, radius = e.radius,
                halfW = e.width * 0.5, halfL = e.length * 0.5,
                floorY = e.floor,
            };
            if (e.Wedge)
            {
                pen.wedge = true;
                pen.hubX = e.hubX; pen.hubZ = e.hubZ;
                pen.r0 = e.innerRadius; pen.r1 = e.outerRadius;
                pen.aMid = e.angle * (Math.PI / 180.0);
                pen.aHalf = e.span * 0.5 * (Math.PI / 180.0);
            }
            // The centre's latitude and longitude become the home point for residents spawned here
            // and the target for predators stalking this pen.
            site.FromLocal(e.x, e.z, out pen.centerLat, out pen.centerLon);
            if (e.Island && pen.floorY <= 0) pen.floorY = 0.6;  // the ground level, above the water
            // The flags set here control what the pen contains. Every kind except Paddock,
            // Megafauna and SeaPen gets a ceiling; Nocturnal reverses the light; Tank holds water.
            switch (e.kind)
            {
                case ZooKind.Aviary:
                case ZooKind.Dome:
                    pen.hasCeiling = true;
                    pen.dome = e.Circular;
                    pen.ceilingH = e.height;
                    break;
                case ZooKind.Cage:
                case ZooKind.Vivarium:
                case ZooKind.HighSecurity:
                    pen.hasCeiling = true;
                    pen.ceilingH = e.height;
                    break;
                case ZooKind.Nocturnal:
                    pen.hasCeiling = true;
                    pen.ceilingH = e.height;
                    pen.reversedLight = true;
                    break;
                case ZooKind.Tank:
                    pen.hasCeiling = true;
                    pen.ceilingH = e.height;
                    pen.water = true;
                    pen.tank = true;
                    // Water fills the tank from 0.15 m above its floor to 0.2 m below its top. For
                    // a floor of 1 and a height of 2, that is 1.15 to 2.8.
                    pen.waterBottom = e.floor + 0.15;
                    pen.waterTop = e.floor + e.height - 0.2;
                    break;
                default:
                    break;
            }
            return pen;
        }

        /// <summary>
        /// The sea pen is always a circle with the net's radius, centred on the site's pen point.
        /// PenLocal's y component serves as the local z.
        /// </summary>
        ZooPen MakeSeaPen(ZooEnclosureDef e)
        {
            var f = ZooDefs.Facility;
            var local = site.PenLocal;
            var pen = new ZooPen
            {
                def = e, site = site,
                cx = local.x, cz = local.y,
                circular = true, radius = f.penNetRadius,
                centerLat = site.penLat, centerLon = site.penLon,
            };
            pen.water = true;
            // The water surface is held 0.6 m below sea level. The bottom stays 1 m above the
            // seabed but no more than 30 m below the sea: with the sea at 0, a bed at -50 gives
            // -30, and a bed at -10 gives -9.
            pen.waterTop = site.SeaY - 0.6;
            double bed = site.TerrainY(local.x, local.y);
            pen.waterBottom = Math.Max(bed + 1.0, site.SeaY - 30.0);
            pen.floorY = bed;
            return pen;
        }

        /// <summary>
        /// A locked enclosure shows as a sand lot with stakes along its outline. The stake spacing
        /// is at least 6 m, and one sixth of 6 × radius or of width + length: a radius of 10 gives
        /// 10 m, and a 20 × 30 lot gives about 8.3 m.
        /// </summary>
        void BuildFoundation(ZooEnclosureDef e)
        {
            var b = builder;
            var g = b.Group("lot_" + e.id);
            var dirt = ZooMat.Solid(ZooMat.Sand);
            b.Ground(g.transform, e, dirt, 0f, 0.08f);
            // Marker stakes where the fence will go
            foreach (var p in ZooBuilder.Outline(e, Mathf.Max(6f, (e.Circular ? e.radius * 6f : e.width + e.length) / 6f)))
                b.Cylinder(g.transform, "stake", p.x, e.floor, p.z, 0.1f, 0.9f, ZooMat.Solid(ZooMat.Buoy), false);
        }

        void BuildEnclosure(ZooEnclosureDef e, ZooPen pen)
        {
            var b = builder;
            var g = b.Group("enc_" + e.id);
            var ts = g.transform;
            var steel = ZooMat.Solid(ZooMat.Steel);

            // The terrace is built before the model check, so an enclosure that uses a model still
            // gets its terrace.
            if (e.Terrace) BuildTerrace(ts, e);
            if (TryModel(ts, e.model, e.x, e.z, e.yaw, e.modelScale)) return;

            switch (e.kind)
            {
                case ZooKind.Paddock:
                    if (e.Island)
                    {
                        BuildIsland(ts, e);
                    }
                    else if (e.Pool)
                    {
                        BuildPool(ts, e);
                    }
                    else if (e.Kopje)
                    {
                        BuildKopje(ts, e);
                    }
                    else if (e.Petting)
                    {
                        BuildPetting(ts, e);
                    }
                    else
                    {
                        b.Ground(ts, e, ZooMat.Solid(ZooMat.Grass), e.floor, 0.08f);
                        if (!e.Terrace) b.Fence(ts, e, Mathf.Max(1.3f, e.height), 4f,
                                                ZooMat.Solid(ZooMat.Wood), ZooMat.Solid(ZooMat.Wood), true);
                        var mid = e.Middle;
                        // The offset sets how far the trough and shelter sit from the middle. A
                        // wedge with radii 10 and 30 gives 5; a 12 × 20 rectangle gives 3.6.
                        float offz = e.Wedge ? (e.outerRadius - e.innerRadius) * 0.25f : Mathf.Min(e.width, e.length) * 0.3f;
                        b.Box(ts, "trough", mid.x + offz, e.floor + 0.35f, mid.y + offz * 0.6f, 2.4f, 0.7f, 0.8f,
                              ZooMat.Solid(ZooMat.Wood), false);
                        b.Box(ts, "shelter", mid.x - offz, e.floor + 1.6f, mid.y + offz, offz * 0.9f, 0.2f, offz * 0.7f,
                              ZooMat.Solid(ZooMat.Roof), false);
                    }
                    break;

                case ZooKind.Megafauna:
                    b.Box(ts, "earth", e.x, e.floor + 0.04f, e.z, e.width, 0.08f, e.length, ZooMat.Solid(ZooMat.Sand), false);
                    WallRect(ts, e, e.height, 1.2f, ZooMat.Solid(ZooMat.Concrete), true, false);
                    break;

                case ZooKind.Cage:
                    b.Ground(ts, e, ZooMat.Solid(e.Terrace ? ZooMat.Sand : ZooMat.Dark), e.floor, 0.1f);
                    // The block below runs in every case, so every cage gets its rocks and ledge,
                    // terraced or not.
                    if (!e.Terrace) b.Cage(ts, e, 0.9f, steel, !e.Wedge);
                    {
                        var mid = e.Middle;
                        b.Box(ts, "rocks", mid.x - 3f, e.floor + 0.6f, mid.y + 2f, 3f, 1.2f, 2.2f,
                              ZooMat.Solid(new Color(0.42f, 0.4f, 0.37f)), false);
                        b.Box(ts, "ledge", mid.x + 4f, e.floor + 1.1f, mid.y - 1f, 4f, 2.2f, 3f,
                              ZooMat.Solid(new Color(0.48f, 0.44f, 0.4f)), true, true);
                    }
                    break;

                case ZooKind.HighSecurity:
                    b.Box(ts, "slab", e.x, e.floor + 0.05f, e.z, e.width, 0.1f, e.length,
                          ZooMat.Solid(ZooMat.Dark), false);
                    WallRect(ts, e, e.height, 1.6f, ZooMat.Solid(new Color(0.5f, 0.5f, 0.48f)), true, true);
                    b.Box(ts, "roof", e.x, e.floor + e.height + 0.3f, e.z, e.width + 1.6f, 0.6f, e.length + 1.6f,
                          ZooMat.Solid(new Color(0.4f, 0.4f, 0.38f)), true);
                    // Warning strip along the approach
                    for (float px = -e.width * 0.5f; px < e.width * 0.5f; px += 2f)
                        b.Box(ts, "hazard", e.x + px + 0.5f, e.floor + e.height + 0.1f, e.z - e.length * 0.5f - 0.85f,
                              1f, 0.4f, 0.1f, ZooMat.Solid((Mathf.RoundToInt(px / 2f) & 1) == 0 ? new Color(0.95f, 0.75f, 0.1f) : ZooMat.Dark), false);
                    break;

                case ZooKind.Aviary:
                    b.Ground(ts, e, ZooMat.Solid(ZooMat.Grass), e.floor, 0.08f);
                    if (e.Circular)
                        b.Dome(ts, e.x, e.floor, e.z, e.radius, e.height, steel,
                               ZooMat.Glass(ZooMat.NetTint), 14, 4);
                    else
                    {
                        b.Cage(ts, e, 3f, steel, true);
                        b.Box(ts, "net", e.x, e.floor + e.height, e.z, e.width, 0.05f, e.length,
                              ZooMat.Glass(ZooMat.NetTint), false);
                    }
                    // A couple of branches to perch on
                    for (int k = 0; k < 4; k++)
                    {
                        // Four trunks are set at quarter turns offset by 0.4 rad, at 45% of the
                        // radius from the centre, each with one sloping branch at 35% of the
                        // height.
                        float a = k * Mathf.PI * 0.5f + 0.4f;
                        float r = e.radius * 0.45f;
                        float bx = e.x + Mathf.Sin(a) * r, bz = e.z + Mathf.Cos(a) * r;
                        float h = e.height * 0.35f;
                        b.Cylinder(ts, "trunk", bx, e.floor, bz, 0.35f, h, ZooMat.Solid(ZooMat.Wood), false);
                        b.Beam(ts, "branch", new Vector3(bx - 1.5f, h * 0.85f, bz), new Vector3(bx + 1.5f, h, bz),
                               0.15f, ZooMat.Solid(ZooMat.Wood), false);
                    }
                    break;

                case ZooKind.Dome:
                    // The plinth sits just below the floor and is 1 m wider than the sampled
                    // ground disc on top of it.
                    b.Cylinder(ts, "plinth", e.x, e.floor - 0.45f, e.z, e.radius * 2f + 1f, 0.5f, ZooMat.Solid(ZooMat.Concrete), false);
                    // A sample of native ground under the glass
                    b.Cylinder(ts, "ground", e.x, e.floor + 0.05f, e.z, e.radius * 2f, 0.04f, ZooMat.Solid(new Color(0.55f, 0.42f, 0.32f)), false);
                    b.Dome(ts, e.x, e.floor + 0.05f, e.z, e.radius, e.height, ZooMat.Solid(new Color(0.85f, 0.86f, 0.88f)),
                           ZooMat.Glass(ZooMat.DomeTint), 18, 5);
                    // Airlock alcove on one side
                    b.Box(ts, "airlock", e.x, 1.6f, e.z - e.radius - 1.2f, 3f, 3.2f, 2.6f,
                          ZooMat.Solid(new Color(0.85f, 0.86f, 0.88f)), true);
                    break;

                case ZooKind.Tank:
                    // The bench is as tall as the floor height and centred at half of it, so it
                    // fills from the site level up to the tank floor.
                    b.Box(ts, "bench", e.x, e.floor * 0.5f, e.z, e.width + 0.4f, e.floor, e.length + 0.4f,
                          ZooMat.Solid(ZooMat.Dark), true, true);
                    b.Box(ts, "sand", e.x, e.floor + 0.08f, e.z, e.width, 0.16f, e.length, ZooMat.Solid(ZooMat.Sand), false);
                    b.Box(ts, "water", e.x, e.floor + e.height * 0.5f, e.z, e.width - 0.1f, e.height - 0.2f, e.length - 0.1f,
                          ZooMat.Glass(ZooMat.WaterTint), false);
                    GlassBox(ts, e.x, e.floor, e.z, e.width, e.height, e.length);
                    break;

                case ZooKind.Nocturnal:
                    b.Ground(ts, e, ZooMat.Solid(new Color(0.22f, 0.2f, 0.17f)), e.floor, 0.08f);
                    break;

                case ZooKind.Vivarium:
                    b.Box(ts, "bench", e.x, e.floor * 0.5f, e.z, e.width + 0.3f, e.floor, e.length + 0.3f,
                          ZooMat.Solid(ZooMat.Wood), true, true);
                    b.Box(ts, "soil", e.x, e.floor + 0.05f, e.z, e.width, 0.1f, e.length,
                          ZooMat.Solid(new Color(0.35f, 0.27f, 0.18f)), false);
                    GlassBox(ts, e.x, e.floor, e.z, e.width, e.height, e.length);
                    b.Box(ts, "lid", e.x, e.floor + e.height, e.z, e.width, 0.05f, e.length, steel, false);
                    break;
            }
        }

        // Lets the ground probes see a built piece again, so it can be stood on.
        void MakeFloor(GameObject g)
        {
            // Accepts null, so it can wrap builder calls directly.
            if (g == null) return;
            var col = g.GetComponent<Collider>();
            if (col != null) Geo.ProbeIgnore.Remove(col);
        }

        // An island: a mound, a lookout platform with ropes and a climbing log, and a thatched hut.
        void BuildIsland(Transform t, ZooEnclosureDef e)
        {
            var b = builder;
            var wood = ZooMat.Solid(new Color(0.4f, 0.29f, 0.18f));
            var rope = ZooMat.Solid(new Color(0.72f, 0.64f, 0.46f));

            // The mound and its moat are only built when no water body is already centred on the island
            bool waterOnTop = ZooDefs.Facility.waters.Any(w => w.type != "stream" && w.island > 0f
                && new Vector2(w.x - e.x, w.z - e.z).magnitude < 1f);
            if (!waterOnTop)
            {
                b.Cylinder(t, "islandMound", e.x, 0f, e.z, e.radius * 2f, e.floor, ZooMat.Solid(ZooMat.Grass), true);
                b.MeshObject(t, "moat", b.SectorMesh(e.x, e.z, e.radius + 0.5f, e.radius + 4f, 0f, 360f, 0.08f),
                             ZooTex.Mat("water"), false, false);
            }

            // Trees, poles, the hut and the log all stand on the enclosure's floor height.
            float top = e.floor;
            if (grounds != null)
            {
                grounds.PlantTree(t, e.x - e.radius * 0.45f, e.z + e.radius * 0.35f, 0, top);
                grounds.PlantTree(t, e.x + e.radius * 0.5f, e.z + e.radius * 0.25f, 0, top);
                grounds.PlantTree(t, e.x + e.radius * 0.1f, e.z - e.radius * 0.55f, 1, top);
            }

            // Lookout platform on four poles, with ropes between them
            float px = e.x - e.radius * 0.15f, pz = e.z - e.radius * 0.1f;
            float ps = 1.3f;
            float pole = 3.6f;
            Vector2[] corners = { new Vector2(px - ps, pz - ps), new Vector2(px + ps, pz - ps),
                                  new Vector2(px + ps, pz + ps), new Vector2(px - ps, pz + ps) };
            foreach (var c in corners) b.Cylinder(t, "pole", c.x, top, c.y, 0.22f, pole + 0.8f, wood, false);
            // The platform is made standable with MakeFloor, as is the climbing log below.
            MakeFloor(b.Box(t, "lookout", px, top + pole, pz, ps * 2f + 0.4f, 0.15f, ps * 2f + 0.4f, wood, true, true));
            for (int i = 0; i < 4; i++)
            {
                var a = corners[i];
                var c = corners[(i + 1) % 4];
                // Each side gets two ropes running between opposite heights, which cross in an X
                // between neighbouring poles.
                b.Beam(t, "rope", new Vector3(a.x, top + 0.6f, a.y), new Vector3(c.x, top + pole - 0.2f, c.y), 0.05f, rope, false);
                b.Beam(t, "rope", new Vector3(a.x, top + pole - 0.2f, a.y), new Vector3(c.x, top + 0.6f, c.y), 0.05f, rope, false);
                // Handrail
                b.Beam(t, "rail", new Vector3(a.x, top + pole + 0.7f, a.y), new Vector3(c.x, top + pole + 0.7f, c.y), 0.07f, wood, false);
            }
            // Climbing log up to the lookout
            MakeFloor(b.Beam(t, "climbLog", new Vector3(px + ps + 2.6f, top + 0.1f, pz),
                             new Vector3(px + ps, top + pole, pz), 0.35f, wood, true));

            // Thatched hut at the side of the mound
            float hx = e.x + e.radius * 0.35f, hz = e.z - e.radius * 0.3f;
            foreach (var ox in new[] { -1f, 1f })
                foreach (var oz in new[] { -1f, 1f })
                    b.Cylinder(t, "hutPost", hx + ox * 1f, top, hz + oz * 0.8f, 0.14f, 1.6f, wood, false);
            var thatch = ZooMat.Solid(new Color(0.62f, 0.52f, 0.3f));
            foreach (var side in new[] { -1f, 1f })
                b.Beam(t, "thatch", new Vector3(hx - 1.3f, top + 2.2f, hz), new Vector3(hx - 1.3f + 0.001f, top + 1.5f, hz + side * 1.3f),
                       0.1f, thatch, false).transform.localScale = new Vector3(2.8f, 0.12f, 1.55f);
        }

        // A round pool with a wall that rises towards one side, a coping along its top, and two spiral ramps.
        void BuildPool(Transform t, ZooEnclosureDef e)
        {
            var b = builder;
            // A rectangular pool uses half of its shorter side as the radius.
            float R = e.Circular ? e.radius : Mathf.Min(e.width, e.length) * 0.5f;
            var coping = ZooMat.Solid(new Color(0.93f, 0.93f, 0.9f));
            var waterMat = ZooMat.Solid(new Color(0.55f, 0.78f, 0.85f));
            b.Cylinder(t, "poolFloor", e.x, 0.02f, e.z, R * 2f - 0.3f, 0.05f, waterMat, false);
            const int N = 40;
            for (int i = 0; i < N; i++)
            {
                float a0 = i * Mathf.PI * 2f / N, a1 = (i + 1) * Mathf.PI * 2f / N;
                float am = (a0 + a1) * 0.5f;
                // The wall is tallest towards +z, because z follows the cosine. At am = 0 the
                // blend value 1.6 clamps to 1, giving 2.4; at am = π, -1.2 clamps to 0, giving
                // 1.05; at the sides, 0.2 gives about 1.32.
                float h = Mathf.Lerp(1.05f, 2.4f, Mathf.Clamp01(Mathf.Cos(am) * 1.4f + 0.2f));
                Vector3 v0 = new Vector3(e.x + Mathf.Sin(a0) * R, h * 0.5f, e.z + Mathf.Cos(a0) * R);
                Vector3 v1 = new Vector3(e.x + Mathf.Sin(a1) * R, h * 0.5f, e.z + Mathf.Cos(a1) * R);
                var seg = b.Beam(t, "poolWall", v0, v1, 0.3f, coping, true);
                // Each segment is stretched 5 cm past its endpoints along its length, so
                // neighbouring segments overlap without gaps.
                if (seg != null) seg.transform.localScale = new Vector3(0.3f, h, seg.transform.localScale.z + 0.05f);
                b.Beam(t, "poolCoping", v0 + Vector3.up * (h * 0.5f + 0.03f), v1 + Vector3.up * (h * 0.5f + 0.03f), 0.38f,
                       ZooMat.Solid(new Color(0.98f, 0.98f, 0.96f)), false);
            }
            b.Cylinder(t, "poolWater", e.x, 0.3f, e.z, R * 2f - 0.35f, 0.02f, ZooMat.Glass(new Color(0.3f, 0.62f, 0.75f, 0.4f)), false);
            // A ramp from ledge height down to the water's edge at two opposite points
            foreach (float side in new[] { 0f, 1f })
            {
                // The ramps start half a turn apart, at 0.6 rad and 0.6 + π. Each sweeps 207°, the
                // first one way and the second the other, rising from 0.12 to 1.67 over 16 steps.
                // The first moves outward by up to 0.6 m and the second inward.
                float a = side * Mathf.PI + 0.6f;
                float sweep = 207f * Mathf.Deg2Rad;
                float sr = R * 0.42f;
                const int steps = 16;
                Vector3 prev = Vector3.zero;
                for (int i = 0; i <= steps; i++)
                {
                    float r0 = (float)i / steps;
                    float aa = a + sweep * r0 * (side == 0 ? 1f : -1f);
                    var p = new Vector3(e.x + Mathf.Sin(aa) * (sr + (side == 0 ? 0.6f : -0.6f) * r0),
                                        0.12f + 1.55f * r0,
                                        e.z + Mathf.Cos(aa) * (sr + (side == 0 ? 0.6f : -0.6f) * r0));
                    if (i > 0)
                    {
                        var seg = b.Beam(t, "ramp", prev, p, 0.12f, coping, true);
                        if (seg != null) { seg.transform.localScale = new Vector3(1f, 0.12f, seg.transform.localScale.z + 0.06f); MakeFloor(seg); }
                        // The edge rail is offset 0.48 m to one side of the ramp's direction,
                        // using the cross product with up.
                        b.Beam(t, "rampEdge", prev + Vector3.up * 0.12f + Vector3.Cross(Vector3.up, p - prev).normalized * 0.48f,
                               p + Vector3.up * 0.12f + Vector3.Cross(Vector3.up, p - prev).normalized * 0.48f, 0.06f, coping, false);
                    }
                    prev = p;
                }
            }
            // A nesting platform on the bank out of the water
            b.Box(t, "nests", e.x, 0.45f, e.z + R - 1f, R * 0.9f, 0.9f, 1.2f, ZooMat.Solid(new Color(0.85f, 0.85f, 0.82f)), true, true);
        }

        // A pile of boulders to stand on, with a tree behind it
        void BuildKopje(Transform t, ZooEnclosureDef e)
        {
            var b = builder;
            b.Ground(t, e, ZooTex.Mat("gravel", new Color(1.05f, 0.95f, 0.8f)), e.floor, 0.08f);
            var rock = ZooTex.Mat("stone");
            // Fence of plain stone walls on the perimeter
            float w2 = e.width * 0.5f, l2 = e.length * 0.5f;
            float wh = Mathf.Max(1.2f, e.height);
            b.Box(t, "wall", e.x, wh * 0.5f, e.z - l2, e.width, wh, 0.5f, rock, true, false);
            b.Box(t, "wall", e.x, wh * 0.5f, e.z + l2, e.width, wh, 0.5f, rock, true, false);
            b.Box(t, "wall", e.x - w2, wh * 0.5f, e.z, 0.5f, wh, e.length, rock, true, false);
            b.Box(t, "wall", e.x + w2, wh * 0.5f, e.z, 0.5f, wh, e.length, rock, true, false);
            // Boulder pile: stacked blocks, each a little smaller than the one below
            var mats = new[]
            {
                ZooMat.Solid(new Color(0.58f, 0.5f, 0.44f)),
                ZooMat.Solid(new Color(0.5f, 0.44f, 0.4f)),
                ZooMat.Solid(new Color(0.64f, 0.56f, 0.48f)),
            };
            // Seeded from the id's hash, so the same enclosure gets the same pile each time it is
            // built within a run.
            var rng = new System.Random(e.id.GetHashCode());
            float bw = e.width * 0.45f, bl = e.length * 0.4f;
            float topY = 0f;
            // There are three layers. Each one sits on the running total topY and is 62% of the
            // size of the one below, with a random nudge of up to ±1 m and a yaw of up to ±15°.
            for (int layer = 0; layer < 3; layer++)
            {
                float h = 1.1f + (float)rng.NextDouble() * 0.5f;
                float ox = (((float)rng.NextDouble()) - 0.5f) * 2f, oz = (((float)rng.NextDouble()) - 0.5f) * 2f;
                MakeFloor(b.Box(t, "ledge", e.x + ox, topY + h * 0.5f, e.z + 1.5f + oz, bw, h, bl, mats[layer % 3], true, true, (float)rng.NextDouble() * 30f - 15f));
                // Scatter a few boulders on the ledge
                for (int k = 0; k < 6; k++)
                {
                    // Six boulders are spread around the ledge edge at steps of about 60°, each
                    // squashed to be wider than it is tall.
                    float a = k * Mathf.PI / 3f + (float)rng.NextDouble() * 0.5f;
                    float rr = 1.4f + (float)rng.NextDouble() * 1.6f;
                    b.Sphere(t, "boulder", new Vector3(e.x + ox + Mathf.Sin(a) * bw * 0.5f, topY + h * 0.4f,
                                                     e.z + 1.5f + oz + Mathf.Cos(a) * bl * 0.5f), rr, mats[(k + layer) % 3])
                     .transform.localScale = new Vector3(rr * 1.2f, rr * 0.8f, rr);
                }
                topY += h;
                bw *= 0.62f; bl *= 0.62f;
            }
            // A tree on the flat behind the rocks
            if (grounds != null)
                grounds.PlantTree(t, e.x - e.width * 0.3f, e.z - e.length * 0.25f, 1, 0f);
            // A dead stump to perch on
            b.Beam(t, "deadwood", new Vector3(e.x + e.width * 0.25f, 0.2f, e.z - e.length * 0.2f),
                   new Vector3(e.x + e.width * 0.32f, 3.2f, e.z - e.length * 0.05f), 0.28f, ZooMat.Solid(new Color(0.55f, 0.5f, 0.44f)), false);
        }

        void BuildPetting(Transform t, ZooEnclosureDef e)
        {
            var b = builder;
            b.Ground(t, e, ZooMat.Solid(new Color(0.55f, 0.5f, 0.3f)), e.floor, 0.08f);
            var rail = ZooMat.Solid(new Color(0.94f, 0.93f, 0.9f));
            foreach (var p in ZooBuilder.Outline(e, 0.35f))
                b.Box(t, "picket", p.x, 0.45f, p.z, 0.09f, 0.9f, 0.09f, rail, false);
            b.Fence(t, e, 0.95f, 2.4f, rail, rail, true);
            // Barn
            float bx = e.x + e.width * 0.25f, bz = e.z + e.length * 0.28f;
            var red = ZooMat.Solid(new Color(0.62f, 0.16f, 0.12f));
            b.Box(t, "barn", bx, 1.3f, bz, 4.4f, 2.6f, 3.2f, red, true);
            foreach (var s in new[] { -1f, 1f })
                b.Box(t, "barnRoof", bx, 3.1f, bz + s * 0.85f, 4.8f, 0.12f, 2.1f, ZooMat.Solid(new Color(0.3f, 0.3f, 0.32f)), false)
                 .transform.localRotation = Quaternion.Euler(s * -32f, 0, 0);
            b.Box(t, "barnDoor", bx, 1.0f, bz - 1.62f, 1.6f, 2.0f, 0.05f, rail, false);
            b.Box(t, "barnDoorX", bx, 1.0f, bz - 1.66f, 0.12f, 2.2f, 0.04f, red, false)
             .transform.localRotation = Quaternion.Euler(0, 0, 38);
            // Hay bales and feed trough
            var hay = ZooMat.Solid(new Color(0.85f, 0.74f, 0.4f));
            for (int k = 0; k < 4; k++)
                b.Box(t, "hay", e.x - e.width * 0.3f + k * 1.25f, 0.3f + (k == 3 ? 0.6f : 0f), e.z + e.length * 0.3f - (k == 3 ? 1.25f : 0f),
                      1.2f, 0.6f, 0.7f, hay, true, true);
            b.Box(t, "trough", e.x - e.width * 0.15f, 0.35f, e.z - e.length * 0.1f, 2.4f, 0.5f, 0.7f, ZooMat.Solid(ZooMat.Wood), false);
            b.Box(t, "troughWater", e.x - e.width * 0.15f, 0.58f, e.z - e.length * 0.1f, 2.2f, 0.04f, 0.5f, ZooTex.Mat("water"), false);
        }

        // A raised rock terrace with boulders along its back and a moat along its front.
        void BuildTerrace(Transform t, ZooEnclosureDef e)
        {
            var b = builder;
            var rock = ZooMat.Solid(new Color(0.5f, 0.46f, 0.41f));
            // Only rectangles are supported. For a wedge or circle it logs a warning and builds no
            // terrace.
            if (e.Wedge || e.Circular)
            {
                XenoLog.Warn("Xenozoo: terrace " + e.id + " must be rectangular");
                return;
            }
            b.Box(t, "terrace", e.x, e.raise * 0.5f, e.z, e.width, e.raise, e.length, rock, true, true);
            // Boulders run along the back edge every 4.5 m, each with a height between 1.6 and 4.1
            // from Perlin noise on x and the enclosure's z.
            for (float x = -e.width * 0.5f + 2f; x < e.width * 0.5f; x += 4.5f)
                b.Box(t, "boulder", e.x + x, e.raise + 0.4f, e.z + e.length * 0.5f - 1.2f, 3.4f, 1.6f + Mathf.PerlinNoise(x * 0.3f, e.z) * 2.5f, 2.2f,
                      rock, true, false);
            // Moat along the front, with a low wall
            float moatZ = e.z - e.length * 0.5f - e.moat * 0.5f;
            b.Box(t, "moatBed", e.x, 0.02f, moatZ, e.width, 0.04f, e.moat, ZooMat.Solid(new Color(0.22f, 0.24f, 0.22f)), false);
            b.Box(t, "moatWater", e.x, 0.12f, moatZ, e.width, 0.06f, e.moat,
                  ZooMat.Glass(new Color(0.2f, 0.42f, 0.45f, 0.75f)), false);
            b.Box(t, "moatWall", e.x, 0.45f, moatZ - e.moat * 0.5f, e.width, 0.9f, 0.4f,
                  ZooMat.Solid(ZooMat.Concrete), true);
        }

        // Glass box with a frame
        void GlassBox(Transform t, float x, float y0, float z, float w, float h, float l)
        {
            // Four glass panes rise from y0 along the edges of the footprint, with a dark post at
            // each corner.
            var glass = ZooMat.Glass(ZooMat.GlassTint);
            builder.Box(t, "glass", x, y0 + h * 0.5f, z - l * 0.5f, w, h, 0.05f, glass, true);
            builder.Box(t, "glass", x, y0 + h * 0.5f, z + l * 0.5f, w, h, 0.05f, glass, true);
            builder.Box(t, "glass", x - w * 0.5f, y0 + h * 0.5f, z, 0.05f, h, l, glass, true);
            builder.Box(t, "glass", x + w * 0.5f, y0 + h * 0.5f, z, 0.05f, h, l, glass, true);
            var frame = ZooMat.Solid(ZooMat.Dark);
            foreach (var s in new[] { -1f, 1f }) foreach (var s2 in new[] { -1f, 1f })
                    builder.Box(t, "frame", x + s * w * 0.5f, y0 + h * 0.5f, z + s2 * l * 0.5f, 0.1f, h, 0.1f, frame, false);
        }

        // Four perimeter wall faces on the enclosure rectangle; the front is glass or panels with windows.
        void WallRect(Transform t, ZooEnclosureDef e, float h, float thick, Material m, bool collide, bool glassFront = false)
        {
            float hw = e.width * 0.5f, hl = e.length * 0.5f;
            var b = builder;
            if (glassFront)
            {
                b.Box(t, "frontGlass", e.x, e.floor + h * 0.5f, e.z - hl, e.width, h, 0.4f, ZooMat.Glass(ZooMat.GlassTint), collide, false);
            }
            else
            {
                // Uses at least three panels, about one per 8 m of width, and every odd-numbered
                // panel is glass. A width of 30 gives round(3.75) = 4 panels of 7.5 m, with panels
                // 1 and 3 as windows.
                int panels = Mathf.Max(3, Mathf.RoundToInt(e.width / 8f));
                float pw = e.width / panels;
                for (int i = 0; i < panels; i++)
                {
                    float px = -hw + pw * (i + 0.5f);
                    bool window = i % 2 == 1;
                    b.Box(t, window ? "window" : "wall", e.x + px, e.floor + h * 0.5f, e.z - hl, pw, h, thick,
                          window ? ZooMat.Glass(ZooMat.GlassTint) : m, collide, false);
                }
            }
            // The back wall is one thickness wider than the enclosure, so it covers the corners
            // where it meets the side walls.
            b.Box(t, "wall", e.x, e.floor + h * 0.5f, e.z + hl, e.width + thick, h, thick, m, collide, false);
            b.Box(t, "wall", e.x - hw, e.floor + h * 0.5f, e.z, thick, h, e.length, m, collide, false);
            b.Box(t, "wall", e.x + hw, e.floor + h * 0.5f, e.z, thick, h, e.length, m, collide, false);
        }

        // ------------------------------------------------------------------
        //  Sea pen

        void BuildSeaPen(ZooEnclosureDef e, ZooPen pen)
        {
            var f = ZooDefs.Facility;
            var b = builder;
            var g = b.Group("seaPen");
            var t = g.transform;
            float seaY = (float)site.SeaY;
            var centre = new Vector3((float)pen.cx, 0f, (float)pen.cz);
            float bed = (float)site.TerrainY(centre.x, centre.z);

            // The net hangs from above the surface down to the sea floor, 32 m deep at most
            b.MeshObject(t, "net", b.WallRing(centre.x, centre.z, f.penNetRadius, Mathf.Max(bed, seaY - 32f), seaY + 0.8f, 48),
                         ZooMat.Glass(ZooMat.NetTint), false, false);
            // Buoys on top of it
            for (int k = 0; k < 36; k++)
            {
                float a = k * Mathf.PI * 2f / 36f;
                b.Cylinder(t, "float", centre.x + Mathf.Sin(a) * f.penNetRadius, seaY - 0.3f, centre.z + Mathf.Cos(a) * f.penNetRadius,
                           0.9f, 0.9f, ZooMat.Solid(ZooMat.Buoy), false);
            }

            // Surface portal on the bank
            float R = f.tunnelRadius;
            // The ring starts out tunnelDepth below the sea surface. Terrain clearance and the
            // ramp slope can only raise it.
            float portalSurface = seaY - f.tunnelDepth;
            // The portal's tube centre is 0.62R + 0.05 above ground, which puts the tube floor
            // near ground level. The junction deck uses the same 0.62R offset.
            var portal = new Vector3(f.portalX, R * 0.62f + 0.05f, f.front);
            var outward = new Vector3(portal.x - centre.x, 0f, portal.z - centre.z).normalized;
            // The ramp ends just outside the ring
            var ringStart = centre + outward * (f.ringRadius + R * 0.9f);

            var ramp = new ZooTube { radius = R };
            float horiz = new Vector2(ringStart.x - portal.x, ringStart.z - portal.z).magnitude;
            // There is roughly one ramp point every 3 m of horizontal run, and at least 2 steps.
            int steps = Mathf.Max(2, Mathf.CeilToInt(horiz / 3f));
            float grade = Mathf.Tan(f.tunnelSlope * Mathf.Deg2Rad);
            // The roof falls from the portal at the tunnel slope, staying clear of the sea floor.
            float[] top = new float[steps + 1];
            for (int i = 0; i <= steps; i++)
            {
                var p = Vector3.Lerp(portal, ringStart, (float)i / steps);
                float floor = (float)site.TerrainY(p.x, p.z);
                // The roof line falls at the slope's grade. With a 10° slope the grade is about
                // 0.176, so with horiz = 60 and 20 steps each step drops about 0.53 m.
                float sag = portal.y - grade * (horiz / steps) * i;
                // Each point takes the highest of three values: the ring depth, 0.6 m of clearance
                // above the terrain for the tube radius, and the sloped line.
                top[i] = Mathf.Max(new float[] { portalSurface, floor + R + 0.6f, sag });
            }
            // The first point is pinned to the portal height, whatever the terrain says.
            top[0] = portal.y;
            // Two smoothing passes so the roof is a gentle curve rather than a sequence of steps
            for (int i = steps - 1; i >= 0; i--) top[i] = Mathf.Max(top[i], top[i + 1] - grade * (horiz / steps));
            for (int i = 1; i <= steps; i++) top[i] = Mathf.Max(top[i], top[i - 1] - grade * (horiz / steps));
            // If the smoothed ramp ends higher than the planned ring depth, the ring is raised to
            // match.
            portalSurface = Mathf.Max(portalSurface, top[steps]);
            // The ring needs its top at least R + 0.5 m below the sea surface. Otherwise only the
            // net, buoys and pier are built, with no tubes.
            if (portalSurface > seaY - R - 0.5f)
            {
                XenoLog.Warn("Xenozoo: the water at the sea pen is too shallow for the tunnel ring; building the pen without tunnels");
                BuildPier(t, centre, seaY, bed, false);
                return;
            }
            for (int i = 0; i <= steps; i++)
            {
                var p = Vector3.Lerp(portal, ringStart, (float)i / steps);
                p.y = top[i];
                ramp.path.Add(p);
            }
            // The ramp's last point is set exactly to the ring depth, so the ramp meets the ring
            // level.
            ramp.path[ramp.path.Count - 1] = new Vector3(ringStart.x, portalSurface, ringStart.z);

            // Ring tube at fixed depth, closed loop
            var ring = new ZooTube { radius = R, loop = true };
            int ringPts = 36;
            // The ring's first point lies in the outward direction, so index 0 is the point
            // nearest the junction.
            float outwardHeading = Mathf.Atan2(outward.x, outward.z);
            for (int i = 0; i < ringPts; i++)
            {
                float a = outwardHeading + i * Mathf.PI * 2f / ringPts;
                ring.path.Add(new Vector3(centre.x + Mathf.Sin(a) * f.ringRadius, portalSurface,
                                          centre.z + Mathf.Cos(a) * f.ringRadius));
            }
            // The junction with the ring lies at the same depth
            var junction = centre + outward * f.ringRadius;
            junction.y = portalSurface;

            var glass = ZooMat.Glass(new Color(0.8f, 0.95f, 1f, 0.12f));
            var floorMat = ZooMat.Solid(new Color(0.3f, 0.33f, 0.36f));
            // The ring mesh receives the junction point, the outward direction and a size of 2.2R,
            // marking where the ramp meets it.
            b.MeshObject(t, "ringTube", b.TubeMesh(ring.path, R, 18, true, junction, outward, R * 2.2f), glass, true, false);
            b.TubeFloor(t, ring.path, R, true, floorMat);
            b.MeshObject(t, "rampTube", b.TubeMesh(ramp.path, R, 18, false), glass, true, false);
            b.TubeFloor(t, ramp.path, R, false, floorMat);
            // A deck at the junction
            b.Box(t, "junctionDeck", junction.x + outward.x * R * 0.5f, portalSurface - R * 0.62f - 0.15f,
                  junction.z + outward.z * R * 0.5f, R * 1.6f, 0.3f, R * 1.6f, floorMat, true);

            // Ribs and lights along the tunnels
            for (int i = 0; i < ringPts; i += 2)
            {
                var p0 = ring.path[i];
                var p1 = ring.path[(i + 1) % ringPts];
                b.MeshObject(t, "rib", b.TubeMesh(new[] { p0, Vector3.Lerp(p0, p1, 0.06f) }, R + 0.06f, 18, false),
                             ZooMat.Solid(ZooMat.Steel), false, false);
                b.Sphere(t, "tunnelLight", p0 + Vector3.up * (R - 0.25f), 0.25f, ZooMat.Glow(new Color(0.6f, 0.9f, 1f)));
            }
            for (int i = 0; i < ramp.path.Count; i += 3)
                b.Sphere(t, "tunnelLight", ramp.path[i] + Vector3.up * (R - 0.25f), 0.22f, ZooMat.Glow(new Color(0.6f, 0.9f, 1f)));

            // Surface kiosk over the shoreline portal
            b.Box(t, "kiosk", portal.x, 3.6f, portal.z - 2.2f, R * 2f + 2.4f, 0.4f, 5f, ZooMat.Solid(ZooMat.Roof), true);
            foreach (var s in new[] { -1f, 1f })
                b.Box(t, "kioskPost", portal.x + s * (R + 1f), 1.8f, portal.z - 2.2f, 0.4f, 3.6f, 0.4f, ZooMat.Solid(ZooMat.Concrete), true);

            // Added only after a complete tunnel build. TunnelTick tests kerbals against exactly
            // these two tubes.
            tubes.Add(ramp);
            tubes.Add(ring);

            BuildPier(t, centre, seaY, bed, true);
        }

        // Runs from the bank out towards the pen; when asked, no piles are set near the tunnel ring.
        void BuildPier(Transform t, Vector3 C, float seaY, float bed, bool avoidRing)
        {
            var f = ZooDefs.Facility;
            var b = builder;
            var wood = ZooMat.Solid(ZooMat.Wood);
            var seaEnd = new Vector3(Mathf.Abs(f.portalX) + 12f, 0f, f.front);
            var toward = new Vector3(C.x - seaEnd.x, 0f, C.z - seaEnd.z);
            float length = toward.magnitude - (f.penNetRadius + 3f);
            if (length < 4f) return;
            var dir = toward.normalized;
            var end = seaEnd + dir * length;
            float endY = Mathf.Min(0f, seaY + 2f);
            int segments = Mathf.CeilToInt(length / 6f);
            for (int i = 0; i < segments; i++)
            {
                float u0 = (float)i / segments, u1 = (float)(i + 1) / segments;
                var p0 = Vector3.Lerp(seaEnd, end, u0);
                var p1 = Vector3.Lerp(seaEnd, end, u1);
                p0.y = Mathf.Lerp(0f, endY, u0) - 0.15f;
                p1.y = Mathf.Lerp(0f, endY, u1) - 0.15f;
                var deck = b.Beam(t, "deck", p0, p1, 0.3f, wood, true);
                if (deck != null) deck.transform.localScale = new Vector3(3.2f, 0.3f, deck.transform.localScale.z + 0.3f);
                foreach (float s in new[] { -1.5f, 1.5f })
                {
                    var sideV = Vector3.Cross(Vector3.up, dir) * s;
                    b.Beam(t, "pierRail", p0 + sideV + Vector3.up * 1.1f, p1 + sideV + Vector3.up * 1.1f, 0.08f,
                           ZooMat.Solid(ZooMat.Steel), false);
                    // A pile from the seabed up to the deck
                    var at = p0 + sideV;
                    float g = (float)site.TerrainY(at.x, at.z);
                    float dist = new Vector2(at.x - C.x, at.z - C.z).magnitude;
                    // With avoidRing set, piles are skipped within tunnelRadius + 1.5 m of the
                    // ring circle, so none cut through the tube.
                    if (avoidRing && Mathf.Abs(dist - f.ringRadius) < f.tunnelRadius + 1.5f) continue;
                    // A pile is only placed where the seabed is at least 0.5 m below the deck.
                    if (g < p0.y - 0.5f)
                        b.Cylinder(t, "pile", at.x, g, at.z, 0.35f, p0.y - g, wood, false);
                }
            }
            // Platform at the far end
            b.Box(t, "platform", end.x, endY - 0.15f, end.z, 9f, 0.3f, 9f, wood, true);
        }

        // ------------------------------------------------------------------
        //  Signs and holograms

        void BuildSigns()
        {
            // Empties both the signs and hologram groups, first taking their colliders out of the
            // probe and click sets. Then it replaces the signs group, while the holograms group is
            // kept and refilled.
            if (signs == null || builder == null || signMaker == null) return;
            foreach (var holder in new[] { signs, holos })
            {
                if (holder == null) continue;
                foreach (Transform t in holder.transform)
                {
                    foreach (var c in t.GetComponentsInChildren<Collider>(true))
                    {
                        Geo.ProbeIgnore.Remove(c);
                        myColliders.Remove(c);
                    }
                    Destroy(t.gameObject);
                }
            }
            Destroy(signs);

            signs = builder.Group("signs");
            var fac = ZooDefs.Facility;
            foreach (var e in fac.enclosures)
            {
                ZooPen pen;
                if (!pens.TryGetValue(e.id, out pen)) continue;
                float x, z, yaw;
                SignSpot(pen, out x, out z, out yaw);
                // Tanks that are not pools, vivaria and nocturnal enclosures get open set to true
                // for the sign maker.
                bool open = (e.kind == ZooKind.Tank && !e.Pool) || e.kind == ZooKind.Vivarium || e.kind == ZooKind.Nocturnal;
                try { signMaker.Build(signs.transform, holos.transform, e, x, z, yaw, open); }
                catch (Exception ex) { XenoLog.Warn("Xenozoo sign " + e.id + ": " + ex.Message); }
            }
            try { StaticBatchingUtility.Combine(signs); } catch { }
            dirtySigns = false;
        }

        /// <summary>
        /// A fixed order picks the spot: wedge, island, terrace, sea pen, the front-facing kinds,
        /// then the side facing the centre line. Build, BuildSigns, the visitor list and
        /// FeedingShow all call this, so they agree on one spot per pen.
        /// </summary>
        void SignSpot(ZooPen pen, out float x, out float z, out float yaw)
        {
            var e = pen.def;
            // Glass-fronted kinds (tank, vivarium, nocturnal) get a 0.9 m stand-off; all others
            // get 2.2 m.
            float standOff = e.kind == ZooKind.Tank || e.kind == ZooKind.Vivarium || e.kind == ZooKind.Nocturnal ? 0.9f : 2.2f;
            if (e.Wedge)
            {
                // Just inside the wedge's inner edge, on its centre line
                float m = e.angle * Mathf.Deg2Rad, rr = e.innerRadius - 0.6f;
                x = e.hubX + Mathf.Sin(m) * rr;
                z = e.hubZ + Mathf.Cos(m) * rr;
                yaw = e.angle;
                return;
            }
            if (e.Island)
            {
                // Beside the body of water, on the land side
                var water = ZooDefs.Facility.waters.FirstOrDefault(w => w.type != "stream"
                    && new Vector2(w.x - e.x, w.z - e.z).magnitude < w.radius);
                float r = water != null ? water.radius : e.radius + 6f;
                float gx = water != null ? water.x : e.x;
                // An island on the negative-x side gets its sign on the +x side of the water,
                // facing -90. For water at x = -30 with radius 10, x = -30 + 12 = -18.
                float dir = e.x < 0 ? 1f : -1f;
                x = gx + dir * (r + 2f);
                z = e.z;
                yaw = dir > 0 ? -90f : 90f;
                return;
            }
            if (e.Terrace)
            {
                // In front of the moat
                x = e.x;
                z = e.z - e.length * 0.5f - e.moat - 2.2f;
                yaw = 0;
                return;
            }
            if (e.kind == ZooKind.SeaPen)
            {
                // On the bank by the pier
                var f = ZooDefs.Facility;
                // Matches the pier's landward x plus 4 m, 3 m back from the front edge.
                x = Mathf.Abs(f.portalX) + 12f + 4f;
                z = f.front - 3f;
                yaw = 0;
                return;
            }
            // These kinds and styles, and any enclosure within 25 m of the centre line, get a sign
            // in front at -z.
            if (e.kind == ZooKind.Tank || e.kind == ZooKind.Vivarium || e.kind == ZooKind.Nocturnal
                || e.kind == ZooKind.HighSecurity || e.kind == ZooKind.Megafauna || Mathf.Abs(e.x) < 25f
                || e.Pool || e.Kopje || e.Petting)
            {
                // In front of the enclosure, a little back from it
                float fz = e.Circular ? e.radius : e.length * 0.5f;
                x = e.x; z = e.z - fz - standOff; yaw = 0;
                return;
            }
            // At the side facing the centre line, or in front when that spot is inside another enclosure
            float hw = e.Circular ? e.radius : e.width * 0.5f;
            // Faces the centre line. For e.x = 40 with hw = 5, dir2 = -1, so x = 40 - 7.2 = 32.8
            // with yaw 90.
            float dir2 = e.x > 0 ? -1f : 1f;
            x = e.x + dir2 * (hw + standOff);
            z = e.z;
            yaw = dir2 > 0 ? -90f : 90f;
            // If the side spot falls within 1 m of another pen, the code uses the front spot
            // instead.
            foreach (var o in pens.Values)
            {
                if (o == pen) continue;
                if (o.ContainsLocal(x, z, 1.0)) { float fz = e.Circular ? e.radius : e.length * 0.5f; x = e.x; z = e.z - fz - standOff; yaw = 0; break; }
            }
        }

        // ------------------------------------------------------------------
        //  Residents in the flight scene

        void Update()
        {
            // Returns early when nothing is built, nothing is pending and there is no site.
            if (root == null && !dirtyBuild && site == null) return;
            if (dirtyBuild && site != null && ZooScenario.Instance != null)
            {
                // Cleared before building, so a build that throws is not retried every frame.
                dirtyBuild = false;
                DespawnAll();
                try { Build(); } catch (Exception e) { XenoLog.Error("Xenozoo rebuild failed: " + e); }
            }
            if (root == null) return;
            if (dirtySigns)
            {
                // A failed redraw also clears the flag, so a repeating failure does not run every
                // frame.
                try { BuildSigns(); } catch (Exception e) { XenoLog.Error("Xenozoo signs: " + e); dirtySigns = false; }
            }

            if (HighLogic.LoadedScene == GameScenes.SPACECENTER) KscClicks();
            else if (HighLogic.LoadedSceneIsFlight) FlightTick();
        }

        /// <summary>
        /// Set by KscClicks each frame and read by OnGUI for the tooltip.
        /// </summary>
        bool hover;
        Vector3 downPos;

        /// <summary>
        /// Clears hover each frame. Nothing is done while the pointer is over the UI, so clicking a
        /// UI element never counts as a click on the facility.
        /// </summary>
        void KscClicks()
        {
            hover = false;
            var cam = KscCamera();
            if (cam == null) return;
            if (UnityEngine.EventSystems.EventSystem.current != null
                && UnityEngine.EventSystems.EventSystem.current.IsPointerOverGameObject()) return;
            // Our own windows sit straight over the stage, so their clicks are not stage clicks
            if (ZooUI.MouseOverWindow()) return;
            {
                RaycastHit hit;
                var ray = cam.ScreenPointToRay(Input.mousePosition);
                // Raycasts up to 30 km on layer 15, ignoring triggers. Only colliders in
                // myColliders set hover.
                if (Physics.Raycast(ray, out hit, 30000f, 1 << 15, QueryTriggerInteraction.Ignore)
                    && hit.collider != null && myColliders.Contains(hit.collider)) hover = true;
            }
            // Records the press position, so that a release more than 6 pixels away counts as a
            // drag and does not open the window.
            if (Input.GetMouseButtonDown(0)) downPos = Input.mousePosition;
            // Open only on a click, not a drag
            if (hover && Input.GetMouseButtonUp(0) && (Input.mousePosition - downPos).magnitude < 6f)
                ZooUI.Show();
        }

        /// <summary>
        /// Prefers the main camera when it is enabled. Otherwise it uses the first enabled camera
        /// that renders layer 15, or returns null so no clicks are handled.
        /// </summary>
        static Camera KscCamera()
        {
            var c = Camera.main;
            if (c != null && c.enabled) return c;
            foreach (var x in Camera.allCameras)
                if (x.enabled && (x.cullingMask & (1 << 15)) != 0) return x;
            return null;
        }

        void OnGUI()
        {
            if (!hover || HighLogic.LoadedScene != GameScenes.SPACECENTER || ZooScenario.Instance == null) return;
            var lev = ZooDefs.Facility.Level(ZooScenario.Instance.Level);
            // The level line is blank when the facility has no matching level entry. The visitor
            // line appears only when visitorsPerDay is positive.
            string tip = "<b>" + ZooDefs.Facility.title + "</b>\n"
                       + (lev != null ? "Level " + lev.level + ": " + lev.name : "") + "\n"
                       + (ZooScenario.Instance != null && ZooScenario.Instance.visitorsPerDay > 0
                          ? string.Format("{0:N0} visitors a day ({1} on the grounds)\n", ZooScenario.Instance.visitorsPerDay, ZooVisitors.OnGrounds)
                          : "")
                       + "<i>Click to open the Xenozoo</i>";
            var style = new GUIStyle(HighLogic.Skin.box) { richText = true, alignment = TextAnchor.MiddleLeft, wordWrap = true, fontSize = 13 };
            var p = Event.current.mousePosition;
            // The 260 × 82 box is drawn just below and to the right of the cursor.
            GUI.Box(new Rect(p.x + 18, p.y + 8, 260, 82), tip, style);
        }

        /// <summary>
        /// Measures the active vessel's distance to the root. On another body the distance is taken
        /// as infinite, so the root is hidden and residents are removed.
        /// </summary>
        void FlightTick()
        {
            var v = FlightGlobals.ActiveVessel;
            if (v == null) return;
            double dist = v.mainBody == site.body ? (v.GetWorldPos3D() - root.transform.position).magnitude : double.MaxValue;
            // The root stays active within 30 km. Residents are only synced within 1.7 km.
            bool near = dist < CullRange;
            if (root.activeSelf != near) root.SetActive(near);
            syncTimer -= Time.deltaTime;
            if (syncTimer <= 0f)
            {
                syncTimer = 1.5f;
                // Outside the active range, residents are removed once and then left alone,
                // because residentsOut stays false.
                if (dist < ActiveRange) SyncResidents();
                else if (residentsOut) DespawnAll();
            }
            // Neighbour reactions run every 5 s, and only while residents are out.
            if (residentsOut) { neighbourTimer -= Time.deltaTime; if (neighbourTimer <= 0f) { neighbourTimer = 5f; NeighbourReactions(); } }
        }

        private const double ActiveRange = 1700.0;
        private const double CullRange = 30000.0;

        // Live CreatureControllers for residents currently in an enclosure
        private readonly Dictionary<string, CreatureController> live = new Dictionary<string, CreatureController>();
        /// <summary>
        /// Feeder creatures released by feeding shows. DespawnAll destroys them together with the
        /// residents.
        /// </summary>
        private readonly List<CreatureController> feeders = new List<CreatureController>();
        /// <summary>
        /// Shared by spawn points, neighbour reactions and feeding shows.
        /// </summary>
        private readonly System.Random rng = new System.Random();

        /// <summary>
        /// Skips residents in quarantine, without a definition, or whose pen is missing or locked.
        /// Spawned residents that died are removed from the scenario as killed. Any live creature
        /// whose resident is no longer present is destroyed.
        /// </summary>
        void SyncResidents()
        {
            var spawner = XenoSpawner.Instance;
            var sc = ZooScenario.Instance;
            if (spawner == null || sc == null) return;
            residentsOut = true;
            var present = new HashSet<string>();
            int spottedTotal = 0;
            foreach (var r in sc.Residents)
            {
                if (r.InQuarantine) continue;
                var def = r.Def;
                ZooPen pen;
                if (def == null || !pens.TryGetValue(r.enclosure, out pen) || !sc.Unlocked(pen.def)) continue;
                if (pen.def.kind == ZooKind.SeaPen && !site.hasPen) continue;
                present.Add(r.id);
                CreatureController existing;
                if (live.TryGetValue(r.id, out existing) && existing != null)
                {
                    if (existing.ZooDead) { live.Remove(r.id); sc.Remove(r, "killed"); continue; }
                    // Keeps the creature's pen reference up to date after a rebuild replaces the
                    // pen objects.
                    if (existing.zooPen != pen) existing.zooPen = pen;
                    continue;
                }
                // At most four new creatures are spawned per sync, so a full zoo streams in. With
                // ten residents that takes three syncs (4, 4, 2), about 4.5 s.
                if (spottedTotal >= 4) continue;
                var c = SpawnInPen(def, pen, r.id);
                if (c != null) { live[r.id] = c; spottedTotal++; }
            }
            // Residents that have gone leave the ground
            foreach (var kvp in live.ToList())
            {
                if (!present.Contains(kvp.Key))
                {
                    // A creature that something has caught is not destroyed here, but it is still
                    // dropped from tracking.
                    if (kvp.Value != null && kvp.Value.caughtBy == null)
                        UnityEngine.Object.Destroy(kvp.Value.gameObject);
                    live.Remove(kvp.Key);
                }
            }
            // Drops feeders whose objects Unity has destroyed, which compare equal to null.
            feeders.RemoveAll(c => c == null);
        }

        CreatureController SpawnInPen(LifeformDef def, ZooPen pen, string residentId)
        {
            var spawner = XenoSpawner.Instance;
            if (spawner == null) return null;
            // Random spot anywhere walkable in the pen
            double lat, lon;
            // The random point keeps a margin that depends on the creature's definition, plus 0.3
            // m.
            pen.RandomPoint(rng, pen.Margin(def) + 0.3, out lat, out lon);
            var c = spawner.Spawn(def, site.body, lat, lon);
            if (c == null) return null;
            c.zooPen = pen;
            c.zooResidentId = residentId;
            c.homeLat = pen.centerLat; c.homeLon = pen.centerLon;
            // The home radius is 70% of the pen radius, or of the smaller half-extent, and at
            // least 1 m. With halfW 5 and halfL 8 it is 3.5.
            c.homeRadius = (float)Math.Max(1.0, (pen.circular ? pen.radius : Math.Min(pen.halfW, pen.halfL)) * 0.7);
            return c;
        }

        void DespawnAll()
        {
            foreach (var c in live.Values) if (c != null) Destroy(c.gameObject);
            foreach (var c in feeders) if (c != null) Destroy(c.gameObject);
            live.Clear(); feeders.Clear();
            // Cleared so that neighbour reactions and feeding shows stop until the next sync.
            residentsOut = false;
        }

        /// <summary>
        /// Yields lazily, and each call re-reads live. Callers that enumerate while spawning see
        /// the current set.
        /// </summary>
        IEnumerable<CreatureController> LiveIn(string enclosureId)
        {
            foreach (var c in live.Values)
                if (c != null && c.zooPen != null && c.zooPen.def.id == enclosureId && !c.ZooDead) yield return c;
        }

        // -------- inter-enclosure neighbour reactions

        // A predator's enclosure has a small chance of making a resident stalk towards a nearby enclosure
        // of prey, whose residents then turn towards it in alarm.
        void NeighbourReactions()
        {
            // Checks every pair of a predator's pen and a prey pen whose centres are within 80 m.
            // Each pair triggers with 20% chance per call: one idle predator stalks towards the
            // prey pen for 10 to 20 s, and every prey resident turns towards it in alarm.
            var sc = ZooScenario.Instance;
            if (sc == null) return;
            foreach (var pen in pens.Values)
            {
                var resident = sc.SpeciesIn(pen.def.id);
                if (resident == null || !ZooDefs.IsPredator(resident)) continue;
                foreach (var other in pens.Values)
                {
                    if (other == pen) continue;
                    var otherResident = sc.SpeciesIn(other.def.id);
                    if (otherResident == null) continue;
                    if (!ZooDefs.Preys(resident, otherResident)) continue;
                    double dx = pen.cx - other.cx, dz = pen.cz - other.cz;
                    if (dx * dx + dz * dz > 80.0 * 80.0) continue; // too far apart
                    // The check continues only when NextDouble is 0.2 or less, which is about one
                    // call in five.
                    if (rng.NextDouble() > 0.2) continue;          // only occasionally alert the neighbour
                    // A random resident that is not busy
                    var mover = LiveIn(pen.def.id).Where(c => !c.ZooBusy).OrderBy(c => rng.Next()).FirstOrDefault();
                    if (mover == null) continue;
                    mover.ZooStalk(other.centerLat, other.centerLon, UnityEngine.Random.Range(10f, 20f));
                    foreach (var c in LiveIn(other.def.id))
                    {
                        double toward = Geo.Bearing(site.body, c.lat, c.lon, mover.lat, mover.lon);
                        // Each prey creature's alarm gets a random length of 6 to 12 s, and the
                        // final flag is set for about 35% of them.
                        c.ZooAlarm(toward, UnityEngine.Random.Range(6f, 12f), rng.NextDouble() < 0.35);
                    }
                }
            }
        }

        // -------- feeding shows

        // Can a feeding show play here right now? True when this enclosure has live (spawned) animals the
        // show can move - ie we're in the flight scene and that enclosure's residents are out in the world.
        public bool CanStageShow(string enclosureId)
        {
            return HighLogic.LoadedSceneIsFlight && residentsOut
                && LiveIn(enclosureId).Any();
        }

        // Feeds an enclosure. With live prey and residents out, the feeder is released in the pen for a
        // resident to chase; otherwise the feeding is only credited. Returns a short message for the player.
        public string FeedingShow(string enclosureId, bool livePrey)
        {
            var sc = ZooScenario.Instance;
            var ed = ZooDefs.Facility.Enclosure(enclosureId);
            if (sc == null || ed == null) return "No such enclosure.";
            var resident = sc.SpeciesIn(enclosureId);
            if (resident == null) return "The enclosure is empty.";
            ZooResident feeder = null;
            // A feeder is taken from the scenario only when live prey is asked for.
            if (livePrey) feeder = sc.TakeFeeder(resident, enclosureId);

            if (feeder == null)
            {
                // No live feeder: the keepers feed by hand
                sc.Fed(enclosureId, 15f);
                return "The keepers throw in the " + (ZooDefs.IsPredator(resident) ? "meat ration" : "feed") + ". The " + resident.displayName + " eats.";
            }
            var feederDef = feeder.Def;
            ZooPen pen;
            if (CanStageShow(enclosureId) && pens.TryGetValue(enclosureId, out pen) && feederDef != null)
            {
                // Release the feeder across the pen's centre from a random resident
                var staged = LiveIn(enclosureId).OrderBy(c => rng.Next()).First();
                double lx, ly, lz;
                site.ToLocal(staged.lat, staged.lon, 0, out lx, out ly, out lz);
                // Reflects the resident's position through the pen centre at 80% of the distance.
                // For a centre at (0, 0) and a resident at (5, 2), the feeder appears at (-4,
                // -1.6).
                double mx = pen.cx - (lx - pen.cx) * 0.8, mz = pen.cz - (lz - pen.cz) * 0.8;
                double rfLat, rfLon;
                site.FromLocal(mx, mz, out rfLat, out rfLon);
                var feederGo = XenoSpawner.Instance.Spawn(feederDef, site.body, rfLat, rfLon);
                if (feederGo != null)
                {
                    feederGo.zooPen = pen;
                    feederGo.zooFeeder = true;
                    feeders.Add(feederGo);
                    // The show's credit is given in OnAte when the kill happens, not here.
                    staged.ZooAteFeeder += OnAte;
                    staged.ZooChase(feederGo, 75f);
                    if (visitors != null)
                    {
                        float cx, cz, cyaw;
                        SignSpot(pen, out cx, out cz, out cyaw);
                        // Draws visitors from the pen's sign spot towards its centre, with a value
                        // of 70.
                        visitors.Attract(new Vector2(cx, cz), new Vector2((float)pen.cx, (float)pen.cz), 70f);
                    }
                    return "Feeding time: a " + feederDef.displayName + " is released into the " + ed.displayName + ". The " + resident.displayName + " has noticed.";
                }
            }
            // Otherwise the feeding happens out of sight
            sc.Fed(enclosureId, 30f);
            sc.feedingShows++;
            sc.FeedingBuzz();
            return "The " + resident.displayName + " catches the " + (feederDef != null ? feederDef.displayName : "feeder") + " while no one is watching.";
        }

        void OnAte(CreatureController hunter)
        {
            // Unsubscribes first, so each subscription credits exactly one kill.
            hunter.ZooAteFeeder -= OnAte;
            if (ZooScenario.Instance != null && hunter.zooPen != null)
            {
                ZooScenario.Instance.Fed(hunter.zooPen.def.id, 30f);
                ZooScenario.Instance.feedingShows++;
                ZooScenario.Instance.FeedingBuzz();
            }
            ScreenMessages.PostScreenMessage("<color=#C8E08A>The " + hunter.def.displayName + " makes its kill.</color>", 4f, ScreenMessageStyle.UPPER_LEFT);
        }

        // ------------------------------------------------------------------

        public bool Near(Vessel v, double range)
        {
            // Compares the straight-line distance from the vessel to the root. It is false before
            // anything is built and for vessels on other bodies.
            return root != null && v != null && site != null && v.mainBody == site.body &&
                   (v.GetWorldPos3D() - root.transform.position).magnitude < range;
        }

        // Kerbals on EVA inside the tunnels are kept out of the water.
        public static bool InTunnel(Part p) { return p != null && dryKerbals.Contains(p); }

        Vector3 SiteLocal(Vector3 world)
        {
            // Undoes the builder's mirror on x, so the result can be compared with tube paths
            // stored in builder coordinates.
            var local = root.transform.InverseTransformPoint(world);
            return new Vector3(local.x * builder.sx, local.y, local.z);
        }

        /// <summary>
        /// Runs early in each fixed update. When there are no tubes or the root is hidden, every
        /// dried kerbal gets its buoyancy back and tracking stops.
        /// </summary>
        void TunnelTick()
        {
            if (root == null || tubes.Count == 0 || builder == null || !root.activeInHierarchy)
            {
                foreach (var k in dryKerbals.ToList()) RestoreBuoyancy(k);
                dryKerbals.Clear();
                return;
            }
            var vessels = FlightGlobals.VesselsLoaded;
            for (int vi = 0; vi < vessels.Count; vi++)
            {
                var v = vessels[vi];
                if (v == null || !v.isEVA || v.rootPart == null || v.mainBody != site.body) continue;
                var p = v.rootPart;
                var lp = SiteLocal(p.transform.position);
                // EVA kerbals more than 600 m from every point of the tubes skip the tube test.
                // Any that were dried are released.
                if (!tubes.Any(tube => tube.path.Any(q => (q - lp).sqrMagnitude < 600f * 600f)))
                {
                    if (dryKerbals.Contains(p)) { RestoreBuoyancy(p); dryKerbals.Remove(p); }
                    continue;
                }
                bool inside = false;
                foreach (var tube in tubes)
                    if (tube.Inside(lp, 0.1f)) { inside = true; break; }
                // Counts as inside only when a tube contains the kerbal and the vessel's altitude
                // is below 1 m.
                inside &= v.altitude < 1.0;
                if (inside)
                {
                    // Applied on every tick while inside: buoyancy is disabled, water contact and
                    // submersion are zeroed, and the vessel is marked as not splashed.
                    dryKerbals.Add(p);
                    if (p.partBuoyancy != null) p.partBuoyancy.enabled = false;
                    p.WaterContact = false;
                    p.submergedPortion = 0;
                    p.submergedDynamicPressurekPa = 0;
                    v.Splashed = false;
                }
                else if (dryKerbals.Remove(p))
                    RestoreBuoyancy(p);
            }
            // Removes parts that Unity has destroyed, so the static set does not keep them.
            dryKerbals.RemoveWhere(p => p == null);
        }

        static void RestoreBuoyancy(Part p)
        {
            if (p != null && p.partBuoyancy != null) p.partBuoyancy.enabled = true;
        }
        /// <summary>
        /// Static, so it is shared by every instance and outlives a scene change. OnDestroy and
        /// TunnelTick restore buoyancy before removing parts from it.
        /// </summary>
        static readonly HashSet<Part> dryKerbals = new HashSet<Part>();
    }
}
