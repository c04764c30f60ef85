/*
 * Places a lair model on a body's surface and keeps it live as vessels come and go. Build creates
 * the model, or an empty anchor when only a forest is defined, and orients it by latitude,
 * longitude and heading. It also prepares colliders, lights and animations, collects ambient,
 * detail, specimen and fossil children, and converts the entrance, den and pen markers to surface
 * coordinates. Tick takes a vessel and its distance and toggles detail renderers, day-only objects
 * and lights, drives the door, spawns or removes the resident and spawns flocks. Update animates
 * sway and emissive pulsing only while the last distance Tick stored is within 600. OnDestroy
 * restores shared material colours and removes the lair's fossil sites and resident.
 */
using UnityEngine;

namespace Daltarex
{
    // A lair: a model placed on the surface, with child transforms marking its points of
    // interest: entrance, den and pen.
    // Locals: x = starboard, z = forward (model frame); a survey radius overrides the box test.
    public class LairInstance : MonoBehaviour
    {
        /// <summary>
        /// Degrees-to-radians factor; heading is kept in degrees and multiplied by this before
        /// every trig call.
        /// </summary>
        private const double Deg = System.Math.PI / 180.0;

        public LairDef def;
        public CelestialBody body;
        /// <summary>
        /// Anchor position in degrees and heading in degrees clockwise from north. alt is the
        /// terrain height at the anchor minus the definition's sink, fixed once in Build.
        /// </summary>
        public double lat, lon, heading, alt;
        /// <summary>
        /// Surface positions of the entrance, den and pen markers, resolved by Point in Build;
        /// Build passes zero offsets, so a missing marker falls back to the anchor itself.
        /// </summary>
        public double entranceLat, entranceLon, denLat, denLon, penLat, penLon;
        /// <summary>
        /// Forward (z) coordinates of the entrance and den in the lair frame, cached for the box
        /// test in Inside.
        /// </summary>
        private double entranceZ, denZ;
        private Animation[] anims;
        private Light[] lights;
        /// <summary>
        /// Starts true so Build's SetLights(false) passes the equal-state early return and actually
        /// disables the lights.
        /// </summary>
        private bool lightsOn = true;
        /// <summary>
        /// Starting unknown makes the first SetDoor call snap to the clip's last frame instead of
        /// animating.
        /// </summary>
        private int door = -1;                 // -1 unknown, 0 closed, 1 open
        /// <summary>
        /// Named positions as {lat, lon}; Tick looks a flock's 'at' name up here before searching
        /// child transforms.
        /// </summary>
        public readonly System.Collections.Generic.Dictionary<string, double[]> spots
            = new System.Collections.Generic.Dictionary<string, double[]>();
        public CreatureController resident;
        public XenoForest forest;
        /// <summary>
        /// flockSpawned guards the single flockDef spawn; flockDone marks each def.flocks entry
        /// once it has been handled, so each entry spawns at most once per lair instance.
        /// </summary>
        private bool flockSpawned;
        private bool[] flockDone;
        /// <summary>
        /// MaxValue keeps Update idle until the first Tick supplies a real distance.
        /// </summary>
        private double lastDist = double.MaxValue;
        // Ambient life, set up once: kelp/reed sway plus gentle emissive breathing.
        private static int serial;
        private Transform[] swayers;
        private Quaternion[] swayBase;
        private float[] swayPhase, swayRate;
        private Material[] glowMats;
        private Color[] glowBase;
        private float[] glowPhase;
        /// <summary>
        /// detail holds coral, sway and day-only renderers toggled by detailRange; detailSmall is
        /// its coral_s_ subset with a shorter range.
        /// </summary>
        private Renderer[] detail;
        private Renderer[] detailSmall;
        private GameObject[] dayOnly;

        public static LairInstance Build(LairDef d, LairRecord rec, CelestialBody b)
        {
            // An empty model name skips the lookup; a missing model is tolerated only when the
            // definition has a forest.
            GameObject prefab = string.IsNullOrEmpty(d.model) ? null : GameDatabase.Instance.GetModelPrefab(d.model);
            if (prefab == null && d.forest == null)
            {
                XenoLog.Warn("Lair " + d.name + ": model '" + d.model + "' not found");
                return null;
            }
            // With a model it is the prop; a forest-only lair is an empty anchor.
            GameObject go = prefab != null ? (GameObject)UnityEngine.Object.Instantiate(prefab) : new GameObject();
            go.name = "XenoLair_" + d.name;
            go.SetActive(true);   // part models ship inactive; we want the lair live
            LairInstance li = go.AddComponent<LairInstance>();
            li.def = d; li.body = b;
            li.lat = rec.lat; li.lon = rec.lon; li.heading = rec.heading;
            // The model sits sink below the terrain height at its anchor.
            li.alt = Geo.Terrain(b, rec.lat, rec.lon) - d.sink;

            // All colliders go on the lair's collision layer and stay enabled.
            foreach (Collider c in go.GetComponentsInChildren<Collider>(true))
            {
                c.gameObject.layer = 15;
                c.enabled = true;
            }
            // Walkable geometry keeps its exact shape: convex hulls lose curvature.
            foreach (MeshCollider mc in go.GetComponentsInChildren<MeshCollider>(true))
                mc.convex = false;

            // Structures ride the terrain; no rigidbody in the model survives.
            foreach (Rigidbody rb in go.GetComponentsInChildren<Rigidbody>(true))
                UnityEngine.Object.Destroy(rb);

            Vector3 up, north, east;
            Geo.Frame(b, rec.lat, rec.lon, out up, out north, out east);
            // Heading turns from north toward east: at 90, cos is 0 and sin is 1, so fwd equals
            // east.
            Vector3 fwd = north * (float)System.Math.Cos(rec.heading * Deg) + east * (float)System.Math.Sin(rec.heading * Deg);
            go.transform.position = b.GetWorldSurfacePosition(rec.lat, rec.lon, li.alt);
            // LookRotation aligns the model's +z with fwd and +y with local up, matching the x
            // starboard, z forward frame used by Local.
            go.transform.rotation = Quaternion.LookRotation(fwd, up);
            // Parented with world position kept, to the terrain controller or else the body, so
            // the lair moves with the body.
            Transform parent = b.pqsController != null ? b.pqsController.transform : b.transform;
            go.transform.SetParent(parent, true);

            li.anims = go.GetComponentsInChildren<Animation>(true);
            li.lights = go.GetComponentsInChildren<Light>(true);
            foreach (Light l in li.lights)   // no shadows keeps lights cheap
            {
                l.shadows = LightShadows.None;
                l.renderMode = LightRenderMode.Auto;
            }
            li.SetLights(false);             // dark until someone comes
            foreach (Animation a in li.anims)
            {
                a.playAutomatically = false;
                a.cullingType = AnimationCullingType.AlwaysAnimate;  // must run while orbiting
            }
            // Both run after def and body are assigned, since they read def.name for warnings and
            // body for coordinates.
            li.InitAmbient(go);
            li.PlaceFossils(go);
            if (d.underwater)
                go.AddComponent<ReefAmbience>().Init(li);
            if (d.forest != null)
                li.forest = go.AddComponent<XenoForest>();

            // Markers are resolved only after the transform is placed, because Point reads the
            // children's world positions.
            li.Point(d.entrance, 0, 0, out li.entranceLat, out li.entranceLon);
            li.Point(d.den, 0, 0, out li.denLat, out li.denLon);
            li.Point(d.pen, 0, 0, out li.penLat, out li.penLon);
            double lx;
            // Only the z component is kept for Inside; lx is discarded.
            li.Local(li.entranceLat, li.entranceLon, out lx, out li.entranceZ);
            li.Local(li.denLat, li.denLon, out lx, out li.denZ);
            // The forest is initialised last, once the marker positions are known.
            if (li.forest != null)
                li.forest.Init(li, d.forest);
            XenoLog.Info("Lair " + d.name + " placed");
            return li;
        }

        /// <summary>
        /// Uses the first transform, root included, whose name matches exactly, even if inactive.
        /// Otherwise the anchor is shifted by fbN north and fbE east through Geo.Offset.
        /// </summary>
        private void Point(string child, double fbN, double fbE, out double la, out double lo)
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
            else { la = lat; lo = lon; Geo.Offset(body, ref la, ref lo, fbN, fbE); }
        }

        /// <summary>Local coordinates: x starboard, z forward (entrance ahead).</summary>
        public void Local(double la, double lo, out double x, out double z)
        {
            // Geo.Delta gives the north and east separation from the anchor, which is rotated by
            // heading into the lair frame. Example: heading 90 and a point 10 east give z = 10 and
            // x = 0, straight ahead.
            Geo.Delta(body, lat, lon, la, lo, out double n, out double e);
            double h = heading * Deg;
            z = n * System.Math.Cos(h) + e * System.Math.Sin(h);
            x = e * System.Math.Cos(h) - n * System.Math.Sin(h);
        }

        public bool Inside(double la, double lo)
        {
            if (def.surveyRadius > 0)   // whole-lair survey circle
            {
                Geo.Delta(body, lat, lon, la, lo, out double north, out double east);
                // Compares squared values to avoid a root; a point exactly on the circle counts as
                // outside.
                return north * north + east * east < def.surveyRadius * def.surveyRadius;
            }
            Local(la, lo, out double x, out double z);
            // Box in the lair frame: at least 6 behind the entrance, less than 40 past the den and
            // within 45 to either side. Example: entranceZ 20 and denZ -10 accept z between -50
            // and 14.
            return z < entranceZ - 6 && z > denZ - 40 && System.Math.Abs(x) < 45;
        }

        public double DistFromEntrance(double la, double lo)
        {
            Geo.Delta(body, entranceLat, entranceLon, la, lo, out double north, out double east);
            // Plain distance in the north-east plane from the entrance marker, not from the
            // anchor.
            return System.Math.Sqrt(north * north + east * east);
        }

        public void SetDoor(bool open, bool instant = false)
        {
            int want = open ? 1 : 0;
            // Repeating the current state does nothing, so Tick can call this every frame without
            // restarting the clip.
            if (door == want) return;
            // While the state is still unknown the call always snaps.
            instant |= door < 0;
            door = want;
            string clip = open ? def.doorOpenAnim : def.doorCloseAnim;
            foreach (Animation a in anims)
            {
                // Animations with no state for this clip are skipped.
                AnimationState s = a[clip];
                if (s == null) continue;
                // ClampForever holds the final frame after playback, so an opened door stays open.
                s.wrapMode = WrapMode.ClampForever;
                a.Stop();              // a different clip still playing must not win
                a.Play(clip);
                // Time 1 jumps to the end; time 0 plays the clip from its start.
                s.normalizedTime = instant ? 1f : 0f;
                if (instant)
                    a.Sample();        // pin the final frame now, not next update
            }
        }

        private void SetLights(bool on)
        {
            // Also returns while lights is still null.
            if (on == lightsOn || lights == null) return;
            lightsOn = on;
            foreach (Light l in lights)
                if (l != null) l.enabled = on;
        }

        private void InitAmbient(GameObject go)
        {
            System.Collections.Generic.List<Transform> sw = new System.Collections.Generic.List<Transform>();
            foreach (Transform t in go.GetComponentsInChildren<Transform>(true))
                if (t.name.StartsWith("sway", System.StringComparison.OrdinalIgnoreCase)) sw.Add(t);
            swayers = sw.ToArray();
            // Rest rotations are captured once, so Update sets offsets from them each frame
            // instead of piling them up.
            swayBase = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(swayers, t => t.localRotation));
            // Phase is the name hash modulo 6283 over 1000 and rate is 0.55 plus the hash of name
            // + 'r' modulo 500 over 1000, so swayers move out of step without random state.
            swayPhase = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(swayers, t => (float)(XenoHash.Hash(t.name) % 6283) / 1000f));
            swayRate = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(swayers, t => 0.55f + (float)(XenoHash.Hash(t.name + "r") % 500) / 1000f));

            System.Collections.Generic.List<Material> mats = new System.Collections.Generic.List<Material>();
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
                foreach (Material m in r.sharedMaterials)
                    if (m != null && m.HasProperty("_EmissiveColor") && !mats.Contains(m)) mats.Add(m);
            glowMats = mats.ToArray();
            glowBase = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(glowMats, m => m.GetColor("_EmissiveColor")));
            // Phases are spaced by index: 0, 2.1, 4.2 and so on.
            glowPhase = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(glowMats, (m, i) => i * 2.1f));

            System.Collections.Generic.List<GameObject> da = new System.Collections.Generic.List<GameObject>();
            foreach (Transform t in go.GetComponentsInChildren<Transform>(true))
                if (t.name.StartsWith("dayonly", System.StringComparison.OrdinalIgnoreCase)) da.Add(t.gameObject);
            dayOnly = da.ToArray();

            System.Collections.Generic.List<Renderer> det = new System.Collections.Generic.List<Renderer>();
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
            {
                string n = r.gameObject.name;
                // Detail geometry is any renderer on an object named with the coral_, sway or
                // dayonly prefix.
                if (n.StartsWith("coral_", System.StringComparison.OrdinalIgnoreCase)
                 || n.StartsWith("sway", System.StringComparison.OrdinalIgnoreCase)
                 || n.StartsWith("dayonly", System.StringComparison.OrdinalIgnoreCase)) det.Add(r);
            }
            detail = det.ToArray();

            System.Collections.Generic.List<Renderer> small = new System.Collections.Generic.List<Renderer>();
            foreach (Renderer r in detail)
                if (r.gameObject.name.StartsWith("coral_s_", System.StringComparison.OrdinalIgnoreCase)) small.Add(r);
            detailSmall = small.ToArray();

            // Marker shape: spec_<lifeformDef>[_tag] names a LifeformDef.
            foreach (Transform t in go.GetComponentsInChildren<Transform>(true))
            {
                if (!t.name.StartsWith("spec_", System.StringComparison.OrdinalIgnoreCase)) continue;
                // Drops 'spec_' and, when an underscore follows the first character, everything
                // from the last underscore: 'spec_deep_eel_2' gives 'deep_eel'.
                string key = t.name.Substring(5);
                int u = key.LastIndexOf('_');
                if (u > 0) key = key.Substring(0, u);
                if (!XenoDatabase.Lifeforms.TryGetValue(key, out LifeformDef ld))
                { XenoLog.Warn("Lair " + def.name + ": specimen marker " + t.name + " names no lifeform"); continue; }
                specimens.Add(new Specimen { t = t, def = ld });
            }
        }

        // Fossil markers on a lair: children named fossil_<def>[_tag]. Each is keyed by
        // lair and marker name, so its studied state carries across saves.
        private readonly System.Collections.Generic.List<FossilSite> fossils
            = new System.Collections.Generic.List<FossilSite>();

        private void PlaceFossils(GameObject go)
        {
            var sp = XenoSpawner.Instance;
            var sc = XenoScenario.Instance;
            // Without a spawner no fossils are placed.
            if (sp == null) return;
            foreach (Transform t in go.GetComponentsInChildren<Transform>(true))
                PlaceFossil(t);
        }

        // Markers can also be placed after the build; same rule as build time.
        public void PlaceFossil(Transform t)
        {
            var sp = XenoSpawner.Instance;
            var sc = XenoScenario.Instance;
            if (sp == null) return;
            if (!t.name.StartsWith("fossil_", System.StringComparison.OrdinalIgnoreCase)) return;
            // Same name rule as specimen markers: 'fossil_' is removed and the trailing _tag is
            // cut at the last underscore.
            string fid = t.name.Substring(7);
            int u = fid.LastIndexOf('_');
            if (u > 0) fid = fid.Substring(0, u);
            if (!XenoDatabase.Fossils.TryGetValue(fid, out FossilDef fd))
            { XenoLog.Warn("Lair " + def.name + ": fossil marker " + t.name + " names no fossil"); return; }
            // The key contains the full marker name, tag included, so two markers for the same
            // fossil get separate studied state.
            string key = "lairfossil:" + def.name + ":" + t.name;
            // With no scenario the site starts unstudied.
            bool done = sc != null && sc.StudiedSites.Contains(key);
            GameObject fo = FossilSite.Build(fd, "XenoLairFossil_" + t.name, done);
            var fs = fo.AddComponent<FossilSite>();
            fs.lairOwned = true;                      // destroyed with the lair
            double flat = body.GetLatitude(t.position), flon = body.GetLongitude(t.position);
            fs.Init(fd, body, flat, flon, key, done);
            // Pinned at the marker's altitude, but never more than 0.05 below the terrain at that
            // point.
            fs.Pin(System.Math.Max(body.GetAltitude(t.position), Geo.Terrain(body, flat, flon) - 0.05));
            // OnDestroy removes this entry again by the site's siteId.
            sp.Sites[key] = fs;
            fossils.Add(fs);
        }

        public void LiftFossils(double delta)
        {
            // Destroyed sites are skipped; the rest move by delta in altitude.
            foreach (FossilSite f in fossils)
                if (f != null) f.Pin(f.alt + delta);
        }

        // Specimen markers found on this lair's model.
        public readonly System.Collections.Generic.List<Specimen> specimens
            = new System.Collections.Generic.List<Specimen>();

        private int dayShown = -1;                     // -1 unknown, 0 off, 1 on

        public struct Specimen
        {
            public Transform t;
            public LifeformDef def;
        }

        // True when every specimen marker on this lair has been discovered.
        public bool AllCatalogued()
        {
            var sc = XenoScenario.Instance;
            // No scenario, or no specimen markers at all, counts as not fully catalogued.
            if (sc == null || specimens.Count == 0) return false;
            foreach (Specimen s in specimens)
                if (!sc.IsDiscovered(s.def)) return false;
            return true;
        }

        // Per-lair counts for the site page: how catalogued, out of how many distinct.
        public int CataloguedCount(out int total)
        {
            // Counts go by lifeform name, so repeated markers count once: two fox markers and one
            // eel give total 2.
            var all = new System.Collections.Generic.HashSet<string>();
            var cat = new System.Collections.Generic.HashSet<string>();
            var sc = XenoScenario.Instance;
            foreach (Specimen s in specimens)
            {
                all.Add(s.def.name);                     // distinct lifeforms in this lair
                if (sc != null && sc.IsDiscovered(s.def)) cat.Add(s.def.name);
            }
            total = all.Count;
            return cat.Count;
        }

        /// <summary>
        /// Set by Tick; Update scales glow by def.dayGlow while it is true.
        /// </summary>
        private bool isDay = true;

        /// <summary>
        /// Separate states let Tick touch renderers only when a range is crossed.
        /// </summary>
        private int detailShown = -1;   // what coral/sway geometry is on: -1 unknown
        private int smallShown = -1;

        // Ambience need only run while a vessel is near.
        private void Update()
        {
            // lastDist is written only by Tick.
            if (lastDist > 600) return;            // nobody close
            float t = Time.time, amp = def.swayAngle;
            for (int i = 0; i < swayers.Length; i++)
            {
                if (swayers[i] == null) continue;
                float ph = t * swayRate[i] + swayPhase[i];
                // Offsets ride on the rest rotation: full amplitude about x, 0.3 about y and 0.6
                // about z, at frequency ratios 1, 0.63 and 0.81.
                swayers[i].localRotation = swayBase[i] * Quaternion.Euler(
                    Mathf.Sin(ph) * amp, Mathf.Sin(ph * 0.63f + 1.3f) * amp * 0.3f, Mathf.Sin(ph * 0.81f + 0.4f) * amp * 0.6f);
            }
            // Full glow at night; by day it is scaled by dayGlow.
            float scale = isDay ? def.dayGlow : 1f;
            for (int i = 0; i < glowMats.Length; i++)
            {
                if (glowMats[i] == null) continue;
                // The product of two slow sines makes an uneven pulse within scale·(1 ±
                // glowPulse); glowPulse 0.2 keeps k between 0.8 and 1.2 at night.
                float k = scale * (1f + def.glowPulse * Mathf.Sin(t * 0.8f + glowPhase[i]) * Mathf.Sin(t * 0.23f + glowPhase[i] * 0.5f));
                // Only the colour channels pulse; alpha stays at its base value.
                Color c = glowBase[i] * k; c.a = glowBase[i].a;
                glowMats[i].SetColor("_EmissiveColor", c);
            }
        }

        public void Tick(Vessel v, double dist)
        {
            lastDist = dist;
            bool day = Geo.IsDaylight(body, lat, lon);
            isDay = day;
            // Nearby detail, two radii: coral/sway within DetailRange, and within
            // DetailRangeSmall only the little coral_s_* pieces.
            if (def.detailRange > 0 && detail != null)
            {
                int mode = dist < def.detailRange ? 1 : 0;
                if (mode != detailShown)
                {
                    detailShown = mode;
                    // Forces the small pieces to be re-evaluated, because the loop just set them
                    // along with the rest of detail.
                    smallShown = -1;
                    foreach (Renderer r in detail) if (r != null) r.enabled = mode == 1;
                }
                // Defaults to 30% of detailRange: a detailRange of 200 gives 60.
                float far = def.detailRangeSmall > 0f ? def.detailRangeSmall : def.detailRange * 0.3f;
                // Small pieces show only while the main detail is also on.
                int want = mode == 1 && dist < far ? 1 : 0;
                if (want != smallShown && detailSmall != null)
                {
                    smallShown = want;
                    foreach (Renderer r in detailSmall) if (r != null) r.enabled = want == 1;
                }
            }
            // Day-only ornament: shown by day, hidden by night.
            if (dayOnly != null && dayOnly.Length > 0)
            {
                int want = day ? 1 : 0;
                if (want != dayShown)
                {
                    dayShown = want;
                    foreach (GameObject g in dayOnly) if (g != null) g.SetActive(day);
                }
            }
            // Lights turn on inside LairLightRange, and only at night when lightsNightOnly is set.
            SetLights(dist < XenoSettings.LairLightRange && (!def.lightsNightOnly || !day));
            var sp = XenoSpawner.Instance;
            if (def.residentDef != null && sp != null)
            {
                // Spawns inside residentRange and removes only beyond 1.25 times it, and never
                // while ridden: with range 100 it spawns below 100 and leaves above 125.
                if (resident == null && dist < def.residentRange)
                    SpawnResident(sp, day);
                else if (resident != null && dist > def.residentRange * 1.25 && !resident.Ridden)
                {
                    sp.Creatures.Remove(resident);
                    UnityEngine.Object.Destroy(resident.gameObject);
                    resident = null;
                }
            }
            // Without a resident the door follows daylight, open by day and shut at night.
            if (resident == null) SetDoor(day);
            if (forest != null && !forest.Ready) return;    // flora claims ground before crowds do
            if (!flockSpawned && sp != null && day && dist < def.residentRange && def.flockDef != null)
            {
                // Set before the roll, so the flock is tried only once even when the count comes
                // out zero.
                flockSpawned = true;
                // Unity's integer Random.Range excludes its upper bound, hence the +1 so flockMax
                // can occur.
                int n = UnityEngine.Random.Range(def.flockMin, def.flockMax + 1);
                if (n > 0) sp.SpawnGroup(def.flockDef, body, penLat, penLon, n);
            }
            if (sp != null && dist < def.residentRange && def.flocks.Count > 0)
            {
                if (flockDone == null) flockDone = new bool[def.flocks.Count];
                for (int i = 0; i < def.flocks.Count; i++)
                {
                    LairFlock f = def.flocks[i];
                    if (flockDone[i] || f.def == null) continue;
                    ActivityTime want = f.def.activeTime;
                    // Day flocks wait for daylight and night flocks for darkness; a skipped entry
                    // is not marked done and is retried on a later Tick.
                    if (want == ActivityTime.Day && !day || want == ActivityTime.Night && day) continue;
                    flockDone[i] = true;
                    int n = UnityEngine.Random.Range(f.min, f.max + 1);
                    if (n <= 0) continue;
                    double la = penLat, lo = penLon;
                    // Spawn centre: a named spot first, else a child transform of that name, else
                    // the pen.
                    if (!string.IsNullOrEmpty(f.at) && spots.TryGetValue(f.at, out double[] sp2)) { la = sp2[0]; lo = sp2[1]; }
                    else if (!string.IsNullOrEmpty(f.at))
                    {
                        Transform t = FindChild(f.at);
                        if (t != null) { la = body.GetLatitude(t.position); lo = body.GetLongitude(t.position); }
                    }
                    // Moves the centre by a random distance up to spread in a random direction:
                    // north cos(bearing)·off, east sin(bearing)·off.
                    float bearing = UnityEngine.Random.Range(0f, (float)(2 * System.Math.PI));
                    float off = UnityEngine.Random.Range(0f, f.spread);
                    Geo.Offset(body, ref la, ref lo, System.Math.Cos(bearing) * off, System.Math.Sin(bearing) * off);
                    var group = sp.SpawnGroup(f.def, body, la, lo, n);
                    // A positive leash ties each creature of the group to the chosen centre.
                    if (f.leash > 0)
                        foreach (CreatureController c in group)
                        { c.homeLat = la; c.homeLon = lo; c.homeRadius = f.leash; }
                }
            }
        }

        private Transform FindChild(string n)
        {
            foreach (Transform t in GetComponentsInChildren<Transform>(true))
                if (t.name == n) return t;
            return null;
        }

        private void SpawnResident(XenoSpawner sp, bool day)
        {
            // Sessile residents always appear at the den and leave the door open.
            if (def.residentDef.sessile)
            {
                resident = sp.Spawn(def.residentDef, body, denLat, denLon);
                if (resident == null) return;
                resident.lair = this;
                resident.name = "Xeno_" + def.residentDef.name + "_resident" + serial++;
                resident.ResetGround(Geo.Terrain(body, denLat, denLon));
                // Snaps only while the door state is still unknown; otherwise the open animation
                // plays.
                SetDoor(true, door < 0);
                return;
            }
            double la, lo;
            if (day)
            {
                la = penLat; lo = penLon;
                float ang = UnityEngine.Random.Range(0f, (float)(2 * System.Math.PI));
                // By day the resident appears within 40% of the leash around the pen.
                float dd = UnityEngine.Random.Range(0f, def.leash * 0.4f);
                Geo.Offset(body, ref la, ref lo, System.Math.Cos(ang) * dd, System.Math.Sin(ang) * dd);
            }
            else { la = denLat; lo = denLon; }
            resident = sp.Spawn(def.residentDef, body, la, lo);
            if (resident == null) return;
            resident.lair = this;
            resident.name = "Xeno_" + def.residentDef.name + "_resident" + serial++;
            if (!day)
            {
                resident.ResetGround(Geo.Terrain(body, la, lo));
                // Faces the entrance while it sleeps in the den.
                resident.heading = Geo.Bearing(body, la, lo, entranceLat, entranceLon);
                resident.ForceSleep(9999);      // asleep in the den behind a closed door
                SetDoor(false, true);
            }
            else SetDoor(true, door < 0);
        }

        // Teardown: remove the lair's fossil sites, restore the shared emissive colours,
        // and remove the resident the lair owns.
        private void OnDestroy()
        {
            var sp = XenoSpawner.Instance;
            foreach (var fs in fossils)
                if (fs != null)
                {
                    // Unregisters each site from the spawner before destroying it.
                    if (sp != null) sp.Sites.Remove(fs.siteId);
                    UnityEngine.Object.Destroy(fs.gameObject);
                }
            if (glowMats != null)
                for (int i = 0; i < glowMats.Length; i++)
                    if (glowMats[i] != null) glowMats[i].SetColor("_EmissiveColor", glowBase[i]);
            if (resident != null)
            {
                if (XenoSpawner.Instance != null) XenoSpawner.Instance.Creatures.Remove(resident);
                UnityEngine.Object.Destroy(resident.gameObject);
            }
        }
    }
}
