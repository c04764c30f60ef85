/*
 * Places a lair model on a celestial body's surface and then drives its door, lights, swaying and
 * glowing parts, resident creature and visiting flocks from distance and daylight. Build creates
 * the object, aims it along the record's heading and parents it to the terrain. It collects the
 * animations, lights and name-prefixed child markers, places fossils, and turns the entrance, den
 * and pen markers into latitude and longitude. The public Tick takes a vessel and its distance,
 * stores that distance and the daylight state for the per-frame Update, and spawns or removes
 * creatures. Every creature spawned here gets homeLair set to this lair, which is how
 * ReleaseFlocks and NightAbandon find them again in the spawner's shared Creatures list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Daltarex
{
    public class LairInstance : MonoBehaviour
    {
        public LairDef def;
        public CelestialBody body;
        /// <summary>
        /// lat, lon and heading come straight from the record; alt is the terrain height minus
        /// def.sink, so a positive sink sets the model's origin below the ground.
        /// </summary>
        public double lat, lon, heading, alt;
        /// <summary>
        /// Build fills these through Point, so a missing marker falls back to the lair's own
        /// origin.
        /// </summary>
        public double entranceLat, entranceLon, denLat, denLon, penLat, penLon;
        /// <summary>
        /// These are forward offsets along the heading, from Local. Inside uses them as the front
        /// and back limits of its box.
        /// </summary>
        double entranceZ, denZ;

        Animation[] anims;
        Light[] lights;
        /// <summary>
        /// -1 means no light state has been applied yet, so the first SetLights call always runs.
        /// Otherwise bit 1 is near and bit 2 is allowed.
        /// </summary>
        int lightKey = -1;
        /// <summary>
        /// -1 means unknown, 0 closed and 1 open. While it is unknown, the next SetDoor snaps the
        /// door into place instead of animating it.
        /// </summary>
        int door = -1;

        public CreatureController resident;
        public XenoForest forest;
        bool flockSpawned;
        /// <summary>
        /// Holds one flag per def.flocks entry, set once that entry has spawned. It is allocated
        /// lazily in Tick and nulled by ReleaseFlocks.
        /// </summary>
        bool[] flockDone;
        bool evacuated;
        /// <summary>
        /// Holds a per-flock Time.time at which returning townsfolk may spawn. A value of 0 means
        /// no time is pending.
        /// </summary>
        float[] arriveAt;
        /// <summary>
        /// For a flock's `at` name, Tick looks here first for a {lat, lon} pair and only then
        /// searches the child transforms.
        /// </summary>
        public readonly Dictionary<string, double[]> spots = new Dictionary<string, double[]>();
        /// <summary>
        /// Shared by all lairs, so resident names stay unique across instances.
        /// </summary>
        static int serial;

        /// <summary>
        /// Returns null, after a warning, when the model prefab can't be found and the def has no
        /// forest. A forest-only lair gets an empty GameObject instead. The marker points are
        /// resolved only after the object is positioned and parented, because Point reads the world
        /// positions of child transforms.
        /// </summary>
        public static LairInstance Build(LairDef d, LairRecord rec, CelestialBody b)
        {
            GameObject src = string.IsNullOrEmpty(d.model)
                ? null : GameDatabase.Instance.GetModelPrefab(d.model);
            if (src == null && d.forest == null)
            { XenoLog.Warn("Lair " + d.name + ": model '" + d.model + "' not found"); return null; }

            GameObject go = src != null ? UnityEngine.Object.Instantiate(src) : new GameObject();
            go.name = "XenoLair_" + d.name;
            go.SetActive(true);
            LairInstance inst = go.AddComponent<LairInstance>();
            inst.def = d;
            inst.body = b;
            inst.lat = rec.lat;
            inst.lon = rec.lon;
            inst.heading = rec.heading;
            inst.alt = Geo.Terrain(b, rec.lat, rec.lon) - d.sink;

            // Every collider goes onto layer 15 and is enabled. Mesh colliders are made
            // non-convex, and rigidbodies are removed so physics doesn't move the placed model.
            foreach (Collider c in go.GetComponentsInChildren<Collider>(true))
            {
                c.gameObject.layer = 15;
                c.enabled = true;
            }
            foreach (MeshCollider mc in go.GetComponentsInChildren<MeshCollider>(true)) mc.convex = false;
            foreach (Rigidbody rb in go.GetComponentsInChildren<Rigidbody>(true))
                UnityEngine.Object.Destroy(rb);

            Vector3 up, north, east;
            Geo.Frame(b, rec.lat, rec.lon, out up, out north, out east);
            // Heading is a compass bearing: 0 faces north, 90 faces east.
            Vector3 fwd = north * (float)Math.Cos(rec.heading * Mathf.Deg2Rad) +
                          east * (float)Math.Sin(rec.heading * Mathf.Deg2Rad);
            // Worked example: with a heading of 90, cos is 0 and sin is 1, so fwd is east.
            // LookRotation then points the model's +Z east, with its up along the surface normal.
            go.transform.position = b.GetWorldSurfacePosition(rec.lat, rec.lon, inst.alt);
            go.transform.rotation = Quaternion.LookRotation(fwd, up);

            // Passing true keeps the world placement computed above when the object is
            // re-parented.
            Transform parent = b.pqsController != null ? b.pqsController.transform : b.transform;
            go.transform.SetParent(parent, true);

            LairConform.Attach(inst, go);

            inst.anims = go.GetComponentsInChildren<Animation>(true);
            inst.lights = go.GetComponentsInChildren<Light>(true);
            foreach (Light l in inst.lights)
            {
                l.shadows = LightShadows.None;
                l.renderMode = LightRenderMode.Auto;
            }
            // Switches every light off at the start and records lightKey 0.
            inst.SetLights(false, false);
            foreach (Animation a in inst.anims)
            {
                // AlwaysAnimate keeps a door pose updating even when the model is off screen.
                a.playAutomatically = false;
                a.cullingType = AnimationCullingType.AlwaysAnimate;
            }

            inst.InitAmbient(go);
            inst.PlaceFossils(go);
            if (d.underwater) go.AddComponent<ReefAmbience>().Init(inst);
            if (d.forest != null) inst.forest = go.AddComponent<XenoForest>();

            inst.Point(d.entrance, 0, 0, out inst.entranceLat, out inst.entranceLon);
            inst.Point(d.den, 0, 0, out inst.denLat, out inst.denLon);
            inst.Point(d.pen, 0, 0, out inst.penLat, out inst.penLon);
            double x;
            // Only the forward (z) component is kept; x is discarded.
            inst.Local(inst.entranceLat, inst.entranceLon, out x, out inst.entranceZ);
            inst.Local(inst.denLat, inst.denLon, out x, out inst.denZ);

            if (inst.forest != null) inst.forest.Init(inst, d.forest);

            XenoLog.Info("Lair " + d.name + " placed");
            return inst;
        }

        /// <summary>
        /// Searches children, including inactive ones, for an exact name match. If there is none,
        /// it returns the lair origin offset by fbN north and fbE east, and Build passes 0 for
        /// both.
        /// </summary>
        void Point(string child, double fbN, double fbE, out double la, out double lo)
        {
            Transform t = null;
            if (!string.IsNullOrEmpty(child))
                foreach (Transform c in GetComponentsInChildren<Transform>(true))
                    if (c.name == child) { t = c; break; }
            if (t != null)
            {
                la = body.GetLatitude(t.position);
                lo = body.GetLongitude(t.position);
            }
            else
            {
                la = lat; lo = lon;
                Geo.Offset(body, ref la, ref lo, fbN, fbE);
            }
        }

        /// <summary>
        /// Rotates the north/east delta from the origin into the lair's frame: z runs forward along
        /// the heading and x to its right. Example: with heading 90 and a point 10 east (n=0,
        /// e=10), z = 10 and x = 0, so the point is straight ahead.
        /// </summary>
        public void Local(double la, double lo, out double x, out double z)
        {
            double n, e;
            Geo.Delta(body, lat, lon, la, lo, out n, out e);
            double h = heading * Mathf.Deg2Rad;
            z = n * Math.Cos(h) + e * Math.Sin(h);
            x = e * Math.Cos(h) - n * Math.Sin(h);
        }

        /// <summary>
        /// With a positive surveyRadius this is a strict circle test around the origin. Otherwise
        /// the point must lie in a box 45 to each side, running from 6 behind the entrance to 40
        /// beyond the den. Example: with entranceZ 20 and denZ -10, z must lie between -50 and 14.
        /// </summary>
        public bool Inside(double la, double lo)
        {
            if (def.surveyRadius > 0)
            {
                double n, e;
                Geo.Delta(body, lat, lon, la, lo, out n, out e);
                return n * n + e * e < def.surveyRadius * def.surveyRadius;
            }
            double x, z;
            Local(la, lo, out x, out z);
            return z < entranceZ - 6 && z > denZ - 40 && Math.Abs(x) < 45;
        }

        /// <summary>
        /// Gives the flat north/east distance from the entrance marker; altitude is ignored.
        /// </summary>
        public double DistFromEntrance(double la, double lo)
        {
            double n, e;
            Geo.Delta(body, entranceLat, entranceLon, la, lo, out n, out e);
            return Math.Sqrt(n * n + e * e);
        }

        /// <summary>
        /// Does nothing when the door is already in the requested state. An instant change sets
        /// normalizedTime to 1 and calls Sample so the end pose shows at once; otherwise the clip
        /// plays from its start. ClampForever holds the last frame afterwards, and animations
        /// without the clip are skipped.
        /// </summary>
        public void SetDoor(bool open, bool instant = false)
        {
            int k = open ? 1 : 0;
            if (door == k) return;
            instant |= door < 0;
            door = k;
            string anim = open ? def.doorOpenAnim : def.doorCloseAnim;
            foreach (Animation a in anims)
            {
                AnimationState st = a[anim];
                if (st == null) continue;
                st.wrapMode = WrapMode.ClampForever;
                a.Stop();
                a.Play(anim);
                st.normalizedTime = instant ? 1 : 0;
                if (instant) a.Sample();
            }
        }

        /// <summary>
        /// The early return means lights are only touched when near or allowed changes. Example:
        /// when a night-only lair is near during the day, k is 1, so only lights whose object name
        /// starts with "indoor" come on.
        /// </summary>
        void SetLights(bool near, bool allowed)
        {
            int k = (near ? 1 : 0) | (allowed ? 2 : 0);
            if (k == lightKey || lights == null) return;
            lightKey = k;
            foreach (Light l in lights)
                if (l != null)
                    l.enabled = near && (allowed || l.gameObject.name.StartsWith("indoor", StringComparison.OrdinalIgnoreCase));
        }

        // --- ambience -------------------------------------------------------
        Transform[] swayers;
        /// <summary>
        /// These hold the rest rotations captured in InitAmbient. Update applies sway on top of
        /// them instead of accumulating it.
        /// </summary>
        Quaternion[] swayBase;
        float[] swayPhase, swayRate;
        Material[] glowMats;
        Color[] glowBase;
        float[] glowPhase;
        bool isDay = true;
        /// <summary>
        /// Starts at MaxValue so Update does nothing until the first Tick.
        /// </summary>
        double lastDist = double.MaxValue;
        Renderer[] detail, detailSmall;
        /// <summary>
        /// Both start at -1 so the first Tick applies the visibility either way.
        /// </summary>
        int detailShown = -1, smallShown = -1;
        GameObject[] dayOnly;
        int dayShown = -1;
        bool sawNight;
        /// <summary>
        /// Filled from "spec_" markers by InitAmbient and read by AllCatalogued and
        /// CataloguedCount.
        /// </summary>
        public readonly List<Specimen> specimens = new List<Specimen>();
        public struct Specimen { public Transform t; public LifeformDef def; }

        /// <summary>
        /// Collects children by name prefix: "sway" for motion, materials with _EmissiveColor for
        /// glow, "dayonly" objects, detail renderers and "spec_" specimen markers. For a
        /// non-negative hash, the phase is (hash % 6283)/1000, which lies in 0 to 6.282 radians,
        /// and the rate lies in 0.55 to 1.049.
        /// </summary>
        void InitAmbient(GameObject go)
        {
            List<Transform> sw = new List<Transform>();
            foreach (Transform t in go.GetComponentsInChildren<Transform>(true))
                if (t.name.StartsWith("sway", StringComparison.OrdinalIgnoreCase)) sw.Add(t);
            swayers = sw.ToArray();
            swayBase = swayers.Select(t => t.localRotation).ToArray();
            swayPhase = swayers.Select(t => (XenoHash.Hash(t.name) % 6283) / 1000f).ToArray();
            swayRate = swayers.Select(t => 0.55f + (XenoHash.Hash(t.name + "r") % 500) / 1000f).ToArray();

            // Shared materials are collected without duplicates, so Update changes each one once
            // and every renderer using it. OnDestroy restores the base colours.
            List<Material> gm = new List<Material>();
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
                foreach (Material m in r.sharedMaterials)
                    if (m != null && m.HasProperty("_EmissiveColor") && !gm.Contains(m)) gm.Add(m);
            glowMats = gm.ToArray();
            glowBase = glowMats.Select(m => m.GetColor("_EmissiveColor")).ToArray();
            glowPhase = glowMats.Select((m, i) => i * 2.1f).ToArray();

            List<GameObject> dayList = new List<GameObject>();
            foreach (Transform t in go.GetComponentsInChildren<Transform>(true))
                if (t.name.StartsWith("dayonly", StringComparison.OrdinalIgnoreCase))
                    dayList.Add(t.gameObject);
            dayOnly = dayList.ToArray();

            List<Renderer> det = new List<Renderer>();
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
            {
                string n = r.gameObject.name;
                if (n.StartsWith("coral_", StringComparison.OrdinalIgnoreCase) ||
                    n.StartsWith("sway", StringComparison.OrdinalIgnoreCase) ||
                    n.StartsWith("dayonly", StringComparison.OrdinalIgnoreCase))
                    det.Add(r);
            }
            detail = det.ToArray();
            List<Renderer> sm = new List<Renderer>();
            // Names starting "coral_s_" also match "coral_", so this small set is always a subset
            // of detail.
            foreach (Renderer r in detail)
                if (r.gameObject.name.StartsWith("coral_s_", StringComparison.OrdinalIgnoreCase)) sm.Add(r);
            detailSmall = sm.ToArray();

            // The marker name, minus its prefix and last "_suffix", is the lifeform key. Example:
            // "spec_glowfish_2" gives "glowfish".
            foreach (Transform t in go.GetComponentsInChildren<Transform>(true))
            {
                if (!t.name.StartsWith("spec_", StringComparison.OrdinalIgnoreCase)) continue;
                string key = t.name.Substring(5);
                int dot = key.LastIndexOf('_');
                if (dot > 0) key = key.Substring(0, dot);
                LifeformDef d;
                if (XenoDatabase.Lifeforms.TryGetValue(key, out d))
                    specimens.Add(new Specimen { t = t, def = d });
                else
                    XenoLog.Warn("Lair " + def.name + ": specimen marker " + t.name + " names no lifeform");
            }
        }

        readonly List<FossilSite> fossils = new List<FossilSite>();
        /// <summary>
        /// Does nothing without a spawner. Otherwise it offers every child to PlaceFossil, which
        /// ignores names that don't start with "fossil_".
        /// </summary>
        void PlaceFossils(GameObject go)
        {
            XenoSpawner sp2 = XenoSpawner.Instance;
            XenoScenario sc = XenoScenario.Instance;
            if (sp2 == null) return;
            foreach (Transform t in go.GetComponentsInChildren<Transform>(true))
                PlaceFossil(t);
        }

        /// <summary>Add one fossil from a spot marker.</summary>
        public void PlaceFossil(Transform t)
        {
            XenoSpawner sp2 = XenoSpawner.Instance;
            XenoScenario sc = XenoScenario.Instance;
            if (sp2 == null) return;
            if (!t.name.StartsWith("fossil_", StringComparison.OrdinalIgnoreCase)) return;
            string key = t.name.Substring(7);
            int dot = key.LastIndexOf('_');
            if (dot > 0) key = key.Substring(0, dot);
            FossilDef fd;
            if (!XenoDatabase.Fossils.TryGetValue(key, out fd))
            { XenoLog.Warn("Lair " + def.name + ": fossil marker " + t.name + " names no fossil"); return; }

            // The site id is built from the lair name and the marker name, so it is the same every
            // time the lair is built. It is used to look up the studied state and as the key in
            // the spawner's Sites.
            string sid = "lairfossil:" + def.name + ":" + t.name;
            bool studied = sc != null && sc.StudiedSites.Contains(sid);
            GameObject go2 = FossilSite.Build(fd, "XenoLairFossil_" + t.name, studied);
            FossilSite f = go2.AddComponent<FossilSite>();
            f.lairOwned = true;
            double la = body.GetLatitude(t.position), lo = body.GetLongitude(t.position);
            f.Init(fd, body, la, lo, sid, studied);
            // Pins at the marker's altitude, but never more than 0.05 below the terrain there.
            f.Pin(Math.Max(body.GetAltitude(t.position), Geo.Terrain(body, la, lo) - 0.05));
            // Assigning by index replaces any site already registered under this id.
            sp2.Sites[sid] = f;
            fossils.Add(f);
        }

        /// <summary>Raises every fossil of this lair by the given height.</summary>
        public void LiftFossils(double d)
        {
            foreach (FossilSite f in fossils)
                if (f != null) f.Pin(f.alt + d);
        }

        /// <summary>Every declared specimen tank has been catalogued.</summary>
        public bool AllCatalogued()
        {
            XenoScenario sc = XenoScenario.Instance;
            // Returns false when there is no scenario or no specimen markers; otherwise every
            // tank's lifeform must be discovered.
            if (sc == null || specimens.Count == 0) return false;
            foreach (Specimen sp in specimens)
                if (!sc.IsDiscovered(sp.def)) return false;
            return true;
        }

        /// <summary>How many declared specimen tanks are catalogued, and out of how
        /// many different lifeforms.</summary>
        public int CataloguedCount(out int total)
        {
            // Counts by lifeform name, so several tanks of the same lifeform count once. Example:
            // three tanks of two lifeforms, one of them discovered, returns 1 with total 2.
            // Without a scenario it returns 0, and total is still counted.
            HashSet<string> all = new HashSet<string>();
            HashSet<string> got = new HashSet<string>();
            XenoScenario sc = XenoScenario.Instance;
            foreach (Specimen sp in specimens)
            {
                all.Add(sp.def.name);
                if (sc != null && sc.IsDiscovered(sp.def)) got.Add(sp.def.name);
            }
            total = all.Count;
            return got.Count;
        }

        void Update()
        {
            // Skipped while the last Tick distance is over 600, and before the first Tick.
            if (lastDist > 600) return;
            float t = Time.time;
            float amp = def.swayAngle;
            // Each swayer turns on three axes at different frequencies, with amplitudes of 1, 0.3
            // and 0.6 times swayAngle.
            for (int i = 0; i < swayers.Length; i++)
            {
                if (swayers[i] == null) continue;
                float p = t * swayRate[i] + swayPhase[i];
                swayers[i].localRotation = swayBase[i] * Quaternion.Euler(
                    Mathf.Sin(p) * amp,
                    Mathf.Sin(p * 0.63f + 1.3f) * amp * 0.3f,
                    Mathf.Sin(p * 0.81f + 0.4f) * amp * 0.6f);
            }
            // The product of the two sines stays within -1 and 1. Example: with glowPulse 0.5 the
            // emission ranges from 0.5 to 1.5 times the level, and alpha always keeps its base
            // value.
            float level = isDay ? def.dayGlow : 1f;
            for (int i = 0; i < glowMats.Length; i++)
            {
                if (glowMats[i] == null) continue;
                float p = level * (1f + def.glowPulse *
                    Mathf.Sin(t * 0.8f + glowPhase[i]) * Mathf.Sin(t * 0.23f + glowPhase[i] * 0.5f));
                Color c = glowBase[i] * p;
                c.a = glowBase[i].a;
                glowMats[i].SetColor("_EmissiveColor", c);
            }
        }

        /// <summary>
        /// Runs in order: detail visibility, day-only objects, lights, the resident, the door,
        /// merchant reports, flock release, a wait for the forest, then spawning.
        /// </summary>
        public void Tick(Vessel v, double dist)
        {
            lastDist = dist;
            bool day = Geo.IsDaylight(body, lat, lon);
            isDay = day;
            // When the main detail set switches, smallShown is reset, so the small set is
            // re-applied right after everything was enabled. Example: with detailRange 200 and no
            // small range, the small threshold is 60.
            if (def.detailRange > 0 && detail != null)
            {
                int k = dist < def.detailRange ? 1 : 0;
                if (k != detailShown)
                {
                    detailShown = k;
                    smallShown = -1;
                    foreach (Renderer r in detail) if (r != null) r.enabled = k == 1;
                }
                float small = def.detailRangeSmall > 0 ? def.detailRangeSmall : def.detailRange * 0.3f;
                int want = (k == 1 && dist < small) ? 1 : 0;
                if (want != smallShown && detailSmall != null)
                {
                    smallShown = want;
                    foreach (Renderer r in detailSmall) if (r != null) r.enabled = want == 1;
                }
            }
            if (dayOnly != null && dayOnly.Length > 0)
            {
                int k = day ? 1 : 0;
                if (k != dayShown)
                {
                    dayShown = k;
                    foreach (GameObject g in dayOnly) if (g != null) g.SetActive(day);
                }
            }
            SetLights(dist < XenoSettings.LairLightRange, !def.lightsNightOnly || !day);

            XenoSpawner sp = XenoSpawner.Instance;
            if (def.residentDef != null && sp != null)
            {
                // Spawns inside residentRange and removes beyond 1.25 times that range unless the
                // resident is ridden. Example: with a range of 300 it spawns under 300 and is
                // removed over 375. Between the two, nothing changes.
                if (resident == null && dist < def.residentRange)
                    SpawnResident(sp, day);
                else if (resident != null && dist > def.residentRange * 1.25 && !resident.Ridden)
                {
                    sp.Creatures.Remove(resident);
                    Destroy(resident.gameObject);
                    resident = null;
                }
            }
            // Without a resident, the door opens by day and closes at night.
            if (resident == null) SetDoor(day);
            ReportWatched();

            // Past the removal range, flocks are despawned and their flags reset, so they spawn
            // again when a vessel returns.
            if (dist > def.residentRange * 1.25 && (flockSpawned || flockDone != null))
                ReleaseFlocks(sp);
            // Nothing below spawns until the forest reports Ready.
            if (forest != null && !forest.Ready) return;
            if (!flockSpawned && sp != null && day && dist < def.residentRange && def.flockDef != null)
            {
                flockSpawned = true;
                // The int overload of Random.Range excludes its upper bound, hence the +1 so
                // flockMax can be rolled.
                int n = UnityEngine.Random.Range(def.flockMin, def.flockMax + 1);
                if (n > 0)
                    foreach (CreatureController c in sp.SpawnGroup(def.flockDef, body, penLat, penLon, n))
                        c.homeLair = this;
            }
            if (sp != null && def.nightAbandoned && def.flocks.Count > 0)
                NightAbandon(sp, day);
            if (sp != null && dist < def.residentRange && def.flocks.Count > 0)
            {
                if (flockDone == null) flockDone = new bool[def.flocks.Count];
                for (int i = 0; i < def.flocks.Count; i++)
                {
                    LairFlock f = def.flocks[i];
                    if (flockDone[i] || f.def == null) continue;
                    ActivityTime at = f.def.activeTime;
                    // Skips entries whose activeTime doesn't match the current day or night; other
                    // values are never skipped.
                    if (at == ActivityTime.Day && !day || at == ActivityTime.Night && day) continue;
                    // An entry counts as townsfolk when any language is spoken by its lifeform.
                    bool townsperson = XenoLanguages.All.Values.Any(ld => ld.SpokenBy(f.def));
                    if (def.nightAbandoned && townsperson && !day) continue;
                    // After a night has passed, each returning townsfolk entry waits a random 0 to
                    // 75 seconds of game time before it spawns.
                    if (def.nightAbandoned && townsperson && sawNight)
                    {
                        if (arriveAt == null || arriveAt.Length != def.flocks.Count) arriveAt = new float[def.flocks.Count];
                        if (arriveAt[i] <= 0) arriveAt[i] = Time.time + UnityEngine.Random.Range(0f, 75f);
                        if (Time.time < arriveAt[i]) continue;
                        arriveAt[i] = 0;
                    }
                    // Marked done before the count is checked, so a roll of zero isn't retried.
                    flockDone[i] = true;
                    int n = UnityEngine.Random.Range(f.min, f.max + 1);
                    if (n <= 0) continue;
                    // The group's centre is the pen unless `at` names a spot or a child transform.
                    // It is then moved a random distance of up to `spread` in a random direction.
                    double cl = penLat, cj = penLon;
                    double[] sp1;
                    if (!string.IsNullOrEmpty(f.at) && spots.TryGetValue(f.at, out sp1))
                    { cl = sp1[0]; cj = sp1[1]; }
                    else if (!string.IsNullOrEmpty(f.at))
                    {
                        Transform tt = FindChild(f.at);
                        if (tt != null) { cl = body.GetLatitude(tt.position); cj = body.GetLongitude(tt.position); }
                    }
                    float a = UnityEngine.Random.Range(0f, 6.2831855f), r = UnityEngine.Random.Range(0f, f.spread);
                    Geo.Offset(body, ref cl, ref cj, Math.Cos(a) * r, Math.Sin(a) * r);
                    bool gather = def.nightAbandoned && townsperson && sawNight;
                    double sl = cl, so = cj;
                    // Returning townsfolk appear 4 units from the entrance, in the same direction
                    // as the offset. The leash below then pulls them to their scattered centre,
                    // with radius 8 when the flock sets no leash.
                    if (gather)
                    {
                        sl = entranceLat; so = entranceLon;
                        Geo.Offset(body, ref sl, ref so, Math.Cos(a) * 4, Math.Sin(a) * 4);
                    }
                    var spawned = sp.SpawnGroup(f.def, body, sl, so, n, f.variant);
                    XenoLog.Info(string.Format("Lair {0}: {1} x {2}{3} at {4}",
                        def.name, spawned.Count, f.def.name,
                        string.IsNullOrEmpty(f.variant) ? "" : " (" + f.variant + ")",
                        string.IsNullOrEmpty(f.at) ? "pen" : f.at));
                    foreach (CreatureController c in spawned)
                    {
                        c.homeLair = this;
                        if (c.IsVillager) c.SettleIndoors();
                    }
                    // Merchant variants are remembered with their `at` name so ReportWatched can
                    // log where they ended up.
                    if (!string.IsNullOrEmpty(f.variant) && f.variant.Contains("merchant"))
                        foreach (CreatureController c in spawned)
                            watch.Add(new KeyValuePair<CreatureController, string>(c, f.at));
                    if (f.leash > 0 || gather)
                        foreach (CreatureController c in spawned)
                        { c.homeLat = cl; c.homeLon = cj; c.homeRadius = f.leash > 0 ? f.leash : 8f; }
                }
            }
        }

        /// <summary>
        /// By day this only clears evacuated. On the first Tick of each night it sends every
        /// villager homed here to the entrance with a random 0 to 40 delay, and reopens the
        /// townsfolk flock entries so they spawn again the next day. sawNight stays set from then
        /// on.
        /// </summary>
        void NightAbandon(XenoSpawner sp, bool day)
        {
            if (day) { evacuated = false; return; }
            sawNight = true;
            if (evacuated) return;
            evacuated = true;
            int n = 0;
            foreach (CreatureController c in sp.Creatures)
                if (c != null && c.homeLair == this && c.IsVillager)
                { c.LeaveTown(entranceLat, entranceLon, UnityEngine.Random.Range(0f, 40f)); n++; }
            if (flockDone != null)
                for (int i = 0; i < def.flocks.Count; i++)
                    if (def.flocks[i].def != null &&
                        XenoLanguages.All.Values.Any(ld => ld.SpokenBy(def.flocks[i].def)))
                        flockDone[i] = false;
            if (n > 0) XenoLog.Info("Lair " + def.name + ": dusk - " + n + " townsfolk head home along the road");
        }

        readonly List<KeyValuePair<CreatureController, string>> watch = new List<KeyValuePair<CreatureController, string>>();
        float watchAt = -1;
        /// <summary>
        /// The first call with entries only arms a 15 second timer. Once it has elapsed, each
        /// keeper's distance from its anchor is logged (-1 without an anchor), and the list is
        /// cleared.
        /// </summary>
        void ReportWatched()
        {
            if (watch.Count == 0) return;
            if (watchAt < 0) { watchAt = Time.time + 15f; return; }
            if (Time.time < watchAt) return;
            foreach (var kv in watch)
            {
                CreatureController c = kv.Key;
                // Unity's == null is also true for a destroyed creature, so despawned keepers land
                // here.
                if (c == null) { XenoLog.Info("Lair " + def.name + ": the " + kv.Value + " keeper is gone (despawned)"); continue; }
                Transform anchor = FindChild(kv.Value);
                double d = anchor != null ? (c.WorldPos - (Vector3d)anchor.position).magnitude : -1;
                XenoLog.Info(string.Format("Lair {0}: {1} keeper ({2}) is {3:F1} m from its spot, {4:F2} m above the PQS ground, state {5}",
                    def.name, kv.Value, c.VariantName, d, c.GroundGap, c.state));
            }
            watch.Clear();
        }

        /// <summary>
        /// Returns the first exact name match among this object and its children, including
        /// inactive ones, or null.
        /// </summary>
        public Transform FindChild(string n)
        {
            foreach (Transform t in GetComponentsInChildren<Transform>(true))
                if (t.name == n) return t;
            return null;
        }

        /// <summary>
        /// If Spawn returns null, resident stays null and the next Tick in range tries again. A
        /// sessile resident sits grounded at the den with the door opened.
        /// </summary>
        void SpawnResident(XenoSpawner sp, bool day)
        {
            if (def.residentDef.sessile)
            {
                resident = sp.Spawn(def.residentDef, body, denLat, denLon, def.residentVariant);
                if (resident == null) return;
                resident.lair = this;
                resident.name = "Xeno_" + def.residentDef.name + "_resident" + serial++;
                resident.ResetGround(Geo.Terrain(body, denLat, denLon));
                SetDoor(true, door < 0);
                return;
            }
            double la, lo;
            // By day a mobile resident appears within 0.4 times the leash of the pen and the door
            // opens. At night it starts at the den, grounded, facing the entrance and asleep for
            // 9999, with the door shut at once.
            if (day)
            {
                la = penLat; lo = penLon;
                float a = UnityEngine.Random.Range(0f, 6.2831855f);
                float r = UnityEngine.Random.Range(0f, def.leash * 0.4f);
                Geo.Offset(body, ref la, ref lo, Math.Cos(a) * r, Math.Sin(a) * r);
            }
            else { la = denLat; lo = denLon; }
            resident = sp.Spawn(def.residentDef, body, la, lo, def.residentVariant);
            if (resident == null) return;
            resident.lair = this;
            resident.name = "Xeno_" + def.residentDef.name + "_resident" + serial++;
            if (resident.IsVillager) resident.SettleIndoors();
            if (!day)
            {
                resident.ResetGround(Geo.Terrain(body, la, lo));
                resident.heading = Geo.Bearing(body, la, lo, entranceLat, entranceLon);
                resident.ForceSleep(9999);
                SetDoor(false, true);
            }
            else SetDoor(true, door < 0);
        }

        void ReleaseFlocks(XenoSpawner sp)
        {
            int n = 0;
            if (sp != null)
            {
                // Iterates backwards so RemoveAt doesn't skip the next creature. Ridden creatures
                // and those homed elsewhere are kept.
                for (int i = sp.Creatures.Count - 1; i >= 0; i--)
                {
                    CreatureController c = sp.Creatures[i];
                    if (c == null || c.homeLair != this || c.Ridden) continue;
                    sp.Creatures.RemoveAt(i);
                    Destroy(c.gameObject);
                    n++;
                }
            }
            // Resetting these lets the next approach spawn every flock again.
            flockSpawned = false;
            flockDone = null;
            arriveAt = null;
            watch.Clear();
            if (n > 0)
                XenoLog.Info("Lair " + def.name + ": " + n + " townsfolk/animals stood down until a visitor returns");
        }

        /// <summary>
        /// Despawns this lair's flocks, unregisters and destroys its fossils, restores the emissive
        /// colours on the shared materials, and removes the resident.
        /// </summary>
        void OnDestroy()
        {
            XenoSpawner sp = XenoSpawner.Instance;
            ReleaseFlocks(sp);
            foreach (FossilSite f in fossils)
                if (f != null)
                {
                    if (sp != null) sp.Sites.Remove(f.siteId);
                    Destroy(f.gameObject);
                }
            if (glowMats != null)
                for (int i = 0; i < glowMats.Length; i++)
                    if (glowMats[i] != null) glowMats[i].SetColor("_EmissiveColor", glowBase[i]);
            if (resident != null)
            {
                if (XenoSpawner.Instance != null) XenoSpawner.Instance.Creatures.Remove(resident);
                Destroy(resident.gameObject);
            }
        }
    }
}
