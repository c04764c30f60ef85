/*
 * Places each configured lair and landmark on the active vessel's body, saves where each one goes,
 * and loads or unloads its scene object as the vessel moves. Update runs once a second. It clears
 * everything when the body changes, then handles landmarks, registers anomalies, and walks the
 * lair definitions. For each lair it gets or picks a site through Site, checks discovery, adds a
 * waypoint and builds or tears down the LairInstance by distance. Sites live in XenoScenario.Lairs
 * under the lair name or "landmark:"+fossil name, so a site is picked once and reused. The live,
 * FossilSite and waypoint bookkeeping lasts only as long as this component.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Daltarex
{
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public class LairManager : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only while it still points at this object, so a
        /// newer manager is not wiped by an older one being destroyed.
        /// </summary>
        public static LairManager Instance { get; private set; }

        /// <summary>
        /// Seconds left until the next full Update pass; it is reset to 1 after each pass, so the
        /// site work runs at most once per second.
        /// </summary>
        private float timer;
        /// <summary>
        /// Body of the active vessel at the last check; a mismatch destroys every live lair,
        /// because live only ever holds lairs on one body.
        /// </summary>
        private CelestialBody lastBody;
        /// <summary>
        /// Makes the lair anomaly registration in RegisterAnomalies happen once per manager, across
        /// all bodies.
        /// </summary>
        private bool anomaliesDone;
        /// <summary>
        /// Built lairs keyed by LairDef name. Entries are added when the vessel comes within
        /// loadRange and removed, with their GameObject destroyed, when it leaves or the body
        /// changes.
        /// </summary>
        private readonly Dictionary<string, LairInstance> live = new Dictionary<string, LairInstance>();
        /// <summary>
        /// Landmark keys already passed to XenoAnomaly.Register, so each is registered once per
        /// manager even though the scan repeats every second.
        /// </summary>
        private readonly HashSet<string> landmarkAnomalies = new HashSet<string>();
        /// <summary>
        /// Lair names whose waypoint has been checked. A name is added before the attempt, so a
        /// failed add is not retried until a new manager exists.
        /// </summary>
        private readonly HashSet<string> waypointsChecked = new HashSet<string>();
        /// <summary>
        /// Landmark ids that already had AddWaypoint called, so it is called once per id per
        /// manager.
        /// </summary>
        private readonly HashSet<string> landmarkWaypoints = new HashSet<string>();

        private void Awake() { Instance = this; }

        // Nearest specimen within range, preferring ones not yet discovered and within their
        // observe range.
        public LairInstance NearestSpecimen(Vector3d pos, double maxDist, out LifeformDef def, out double dist)
        {
            def = null; dist = double.MaxValue; LairInstance best = null;
            bool bestFresh = false;
            XenoScenario sc = XenoScenario.Instance;
            foreach (LairInstance li in live.Values)
            {
                if (li == null) continue;
                foreach (LairInstance.Specimen s in li.specimens)
                {
                    if (s.t == null) continue;
                    double d = ((Vector3d)s.t.position - pos).magnitude;
                    if (d > maxDist) continue;
                    // A specimen is "fresh" when the scenario exists, its def is not yet
                    // discovered, and it lies within that def's own ObserveRange. maxDist only
                    // limits the search as a whole.
                    bool fresh = (sc != null && !sc.IsDiscovered(s.def) && d <= s.def.ObserveRange);
                    // Fresh always beats not fresh, and within the same freshness the nearer one
                    // wins. A fresh specimen at 80 m therefore replaces a stale one at 10 m, but a
                    // stale one at 5 m never replaces a fresh one.
                    if ((fresh && !bestFresh) || (fresh == bestFresh && d < dist))
                    { def = s.def; dist = d; best = li; bestFresh = fresh; }
                }
            }
            return best;
        }

        // Returns the lair a vessel is physically inside (footprint radius).
        public LairInstance InsideOf(Vessel v)
        {
            if (v == null) return null;
            foreach (LairInstance li in live.Values)
            {
                if (li == null || li.body != v.mainBody) continue;
                // The footprint test is in latitude/longitude only; altitude is not considered
                // except for the underwater case below.
                if (!li.Inside(v.latitude, v.longitude)) continue;
                // An underwater lair only counts once the vessel is below the surface.
                if (li.def.underwater && v.altitude >= -1) continue;
                return li;
            }
            return null;
        }

        // The nearest built lair on the vessel's body within maxDist metres of it, or null.
        public LairInstance NearestLoaded(Vessel v, double maxDist)
        {
            if (v == null) return null;
            LairInstance best = null;
            // Distances are compared squared to avoid a square root. maxDist 300 gives a starting
            // limit of 90000, and each hit tightens it to that lair's squared distance.
            double bestD = maxDist * maxDist;
            foreach (LairInstance li in live.Values)
            {
                if (li == null || li.body != v.mainBody) continue;
                double n, e;
                Geo.Delta(li.body, li.lat, li.lon, v.latitude, v.longitude, out n, out e);
                if (n * n + e * e <= bestD) { bestD = n * n + e * e; best = li; }
            }
            return best;
        }
        private void OnDestroy()
        {
            // Lair GameObjects are owned here and destroyed with the manager. Landmark FossilSites
            // belong to XenoSpawner.Sites and are not touched.
            foreach (LairInstance li in live.Values) if (li != null) Destroy(li.gameObject);
            live.Clear();
            if (Instance == this) Instance = null;
        }

        private void Update()
        {
            // Nothing runs until the database is loaded, flight is ready and the scenario exists.
            // Every later method relies on this, since they use XenoScenario.Instance without
            // checking it for null.
            if (!XenoDatabase.Loaded || !FlightGlobals.ready || XenoScenario.Instance == null) return;
            Vessel v = FlightGlobals.ActiveVessel; if (v == null) return;

            // The body-change check runs every frame, before the one-second throttle, so lairs of
            // the old body never survive a tick on the new one.
            if (v.mainBody != lastBody) { foreach (LairInstance li in live.Values) if (li != null) Destroy(li.gameObject); live.Clear(); lastBody = v.mainBody; }
            timer -= Time.deltaTime; if (timer > 0f) return; timer = 1f;

            UpdateLandmarks(v);
            RegisterAnomalies();

            foreach (LairDef d in XenoDatabase.Lairs.Values)
            {
                if (d.celestialBody != v.mainBody) continue;
                // Site either returns the saved position or picks and saves a new one. A null
                // result comes only from a missing scenario.
                LairRecord rec = Site(d);
                if (rec == null) continue;

                // Scatter clearing is requested on every pass for every lair on this body,
                // whatever the distance. Without its own radius it uses 1.5 footprints, so a 40 m
                // footprint clears 60 m.
                if (d.clearScatters)
                    ParallaxCompat.ClearAround(d.celestialBody, d.name, rec.lat, rec.lon,
                        d.scatterClearRadius > 0 ? d.scatterClearRadius : d.footprint * 1.5, v);

                // Distance is measured from the vessel to the terrain surface point of the site,
                // so it includes altitude above the ground.
                Vector3d sp = v.mainBody.GetWorldSurfacePosition(rec.lat, rec.lon, Geo.Terrain(v.mainBody, rec.lat, rec.lon));
                double dist = (v.GetWorldPos3D() - sp).magnitude;

                // Discovery needs the vessel within discoverRange and below 25000 m altitude. The
                // flag is saved on the record, so the message is shown once per save, not once per
                // session.
                if (!rec.discovered && dist < d.discoverRange && v.altitude < 25000)
                {
                    rec.discovered = true;
                    string msg = string.IsNullOrEmpty(d.discoverMessage) ? "Something enormous has been moving boulders around" : d.discoverMessage;
                    ScreenMessages.PostScreenMessage(string.Format("<color=#C8B08A>{2} {0:F0} km {1} of here...</color>", dist / 1000.0, Geo.CompassName(Geo.Bearing(v.mainBody, v.latitude, v.longitude, rec.lat, rec.lon)), msg), 8f, ScreenMessageStyle.UPPER_LEFT);
                }
                if (rec.discovered && d.waypoint && XenoSettings.LairWaypoints) EnsureWaypoint(d, rec);

                LairInstance li2;
                live.TryGetValue(d.name, out li2);
                // Inside loadRange the lair is built if needed and ticked every pass. Outside it,
                // any existing instance is destroyed, so only nearby lairs have scene objects.
                if (dist < d.loadRange)
                {
                    if (li2 == null)
                    {
                        li2 = LairInstance.Build(d, rec, v.mainBody);
                        // A failed build leaves no entry, so it is tried again on the next pass.
                        if (li2 == null) continue;
                        live[d.name] = li2;
                    }
                    li2.Tick(v, dist);
                }
                else if (li2 != null)
                { Destroy(li2.gameObject); live.Remove(d.name); }
            }
        }

        private void RegisterAnomalies()
        {
            XenoScenario sc = XenoScenario.Instance;
            // Lair anomalies are registered for every anomaly lair on any body. Calling Site here
            // can therefore pick and save sites for bodies the vessel is not on.
            if (!anomaliesDone)
            {
                anomaliesDone = true;
                foreach (LairDef d in XenoDatabase.Lairs.Values)
                {
                    if (!d.anomaly || d.celestialBody == null) continue;
                    LairRecord rec = Site(d);
                    if (rec != null) XenoAnomaly.Register(d.celestialBody, "XenoLair_" + d.name, d.displayName, rec.lat, rec.lon);
                }
            }
            // Landmark records appear in sc.Lairs only once UpdateLandmarks has sited them, so
            // this scan runs every pass to pick up new ones.
            foreach (var kv in sc.Lairs)
            {
                if (!kv.Key.StartsWith("landmark:")) continue;
                if (landmarkAnomalies.Contains(kv.Key)) continue;
                FossilDef f;
                // Substring(9) removes the "landmark:" prefix to get the fossil name. Keys with no
                // matching fossil, or none with a body, are skipped without being marked, so they
                // are checked again next pass.
                if (!XenoDatabase.Fossils.TryGetValue(kv.Key.Substring(9), out f) || f.celestialBody == null) continue;
                landmarkAnomalies.Add(kv.Key);
                XenoAnomaly.Register(f.celestialBody, "XenoLandmark_" + f.name, f.displayName, kv.Value.lat, kv.Value.lon);
            }
        }

        /// <summary>
        /// Returns the saved site for a lair if it still fits the current config; otherwise it
        /// picks a new site, saves it over the old one in sc.Lairs and logs it.
        /// </summary>
        public static LairRecord Site(LairDef d)
        {
            XenoScenario sc = XenoScenario.Instance;
            if (sc == null) return null;
            LairRecord rec;
            if (sc.Lairs.TryGetValue(d.name, out rec))
            {
                // A persisted site is only valid if its position still agrees with the config.
                double dx, dy;
                Geo.Delta(d.celestialBody, d.latitude, d.longitude, rec.lat, rec.lon, out dx, out dy);
                // The saved site may drift from the configured point by searchRadius×4.5 (×40
                // underwater) plus 500 m. A land lair with searchRadius 2000 may sit up to 9500 m
                // away before it is moved.
                bool ok = Math.Sqrt(dx * dx + dy * dy) <= d.searchRadius * (d.underwater ? 40.0 : 4.5) + 500;
                // An underwater lair whose recorded site is no longer inside the depth band is
                // re-sited.
                if (ok && d.underwater)
                {
                    double t = Geo.Terrain(d.celestialBody, rec.lat, rec.lon);
                    // The depth band is widened by 8 m below and 4 m above, so small terrain
                    // changes do not keep moving the lair.
                    ok = (t >= d.minAltitude - 8f) && (t <= d.maxAltitude + 4f);
                    if (!ok) XenoLog.Info(string.Format("Lair {0}: stored site is {1:F0} m, outside {2:F0}..{3:F0}; choosing a new site", d.name, t, d.minAltitude, d.maxAltitude));
                }
                if (ok) return rec;
                if (!d.underwater) XenoLog.Info("Lair " + d.name + " has moved in its config; choosing a new site");
            }
            // A new site replaces whatever was stored. The discovered flag starts over on the new
            // record.
            rec = d.underwater ? FindSeabedSite(d) : FindSite(d);
            sc.Lairs[d.name] = rec;
            XenoLog.Info(string.Format("Lair {0} sited at {1:F4},{2:F4} facing {3:F0}, ground {4:F1} m",
                d.name, rec.lat, rec.lon, rec.heading, Geo.Terrain(d.celestialBody, rec.lat, rec.lon)));
            return rec;
        }

        // Underwater lairs live on the sea floor. Walk outward in rings until enough flat sea
        // floor inside the depth band has been found, preferring flatter ground near the middle
        // of the band and close to the requested site. Failing that, the water closest to the
        // band within range is used, and only if there is none the requested site itself.
        private static LairRecord FindSeabedSite(LairDef d)
        {
            CelestialBody body = d.celestialBody;
            // The middle of the depth band; among flat candidates, being nearer to it lowers the
            // score by 0.08 per metre.
            double target = (d.minAltitude + d.maxAltitude) * 0.5;
            double best = double.MaxValue, bestLat = d.latitude, bestLon = d.longitude;
            double fallback = double.MaxValue, fbLat = d.latitude, fbLon = d.longitude;
            int found = 0, sampled = 0;
            // Search reaches ten times searchRadius, but never less than 60 km.
            double maxR = Math.Max(d.searchRadius * 10.0, 60000.0);
            // Ring spacing is 250 m until r reaches 7500 m, then r/30, so outer rings are spaced
            // further apart.
            for (double r = 0; r <= maxR; r += Math.Max(250.0, r / 30.0))
            {
                // Points per ring keep roughly the same spacing along the ring as between rings.
                // At r=250 that is ceil(6.28)=7 points; at r=30000, step 1000, it is 189. r=0 is a
                // single centre sample.
                int n = r < 1 ? 1 : (int)Math.Ceiling(2 * Math.PI * r / Math.Max(250.0, r / 30.0));
                for (int k = 0; k < n; k++)
                {
                    double th = 2 * Math.PI * k / n;
                    double lat = d.latitude, lon = d.longitude;
                    Geo.Offset(body, ref lat, ref lon, Math.Cos(th) * r, Math.Sin(th) * r);
                    double c = Geo.Terrain(body, lat, lon);
                    sampled++;
                    // How far outside the depth band this point is, or 0 when inside the band.
                    double baseDev = c > d.maxAltitude ? c - d.maxAltitude : (c < d.minAltitude ? d.minAltitude - c : 0);
                    // Any underwater point, in band or not, may become the fallback. Its score
                    // adds 1 per 20 km of distance, so a point 2 m out of band at 10 km scores
                    // 2.5.
                    if (c < 0 && baseDev + r / 20000.0 < fallback) { fallback = baseDev + r / 20000.0; fbLat = lat; fbLon = lon; }
                    if (baseDev > 0) continue;
                    double maxDev = 0;
                    // Rim check: 12 samples every 30°, alternating between a full and a half
                    // footprint. Any sample above the band by more than 3 m or below it by more
                    // than 6 m rejects the point; otherwise the largest height difference from the
                    // centre counts.
                    for (int m = 0; m < 12; m++)
                    {
                        double mth = m * Math.PI / 6;
                        double rr = (m % 2 == 0) ? d.footprint : d.footprint * 0.5;
                        double lat2 = lat, lon2 = lon;
                        Geo.Offset(body, ref lat2, ref lon2, Math.Cos(mth) * rr, Math.Sin(mth) * rr);
                        double x = Geo.Terrain(body, lat2, lon2);
                        if (x > d.maxAltitude + 3f || x < d.minAltitude - 6f) { maxDev = double.MaxValue; break; }
                        maxDev = Math.Max(maxDev, Math.Abs(x - c));
                    }
                    if (maxDev == double.MaxValue) continue;
                    found++;
                    // Flatness dominates. Each metre off the band middle adds 0.08, and every 4 km
                    // of distance adds 1, so a 2 m bump at 8 km scores 4 before the depth term.
                    double score = maxDev + Math.Abs(c - target) * 0.08 + r / 4000.0;
                    if (score < best) { best = score; bestLat = lat; bestLon = lon; }
                }
                // Enough flat sea floor has been found; stop walking outward.
                if (found >= 25) break;
            }
            // With no flat in-band site, the fallback is used. If there was no water at all, the
            // fallback is still the configured point.
            if (best == double.MaxValue)
            {
                XenoLog.Warn(string.Format("Lair {0}: no flat sea floor between {1:F0} and {2:F0} m found within {3:F0} km ({4} samples); using the nearest in-band water", d.name, d.minAltitude, d.maxAltitude, maxR / 1000.0, sampled));
                bestLat = fbLat; bestLon = fbLon;
            }
            else XenoLog.Info(string.Format("Lair {0}: {1} flat sea-floor candidates after {2} samples", d.name, found, sampled));
            // A negative configured heading means "choose one" for land lairs, but here it simply
            // becomes 0.
            LairRecord rec = new LairRecord { id = d.name, lat = bestLat, lon = bestLon, heading = d.heading >= 0 ? d.heading : 0f };
            return rec;
        }

        private static LairRecord FindSite(LairDef d)
        {
            CelestialBody body = d.celestialBody;
            double best = double.MaxValue, bestLat = d.latitude, bestLon = d.longitude;
            // The search radius doubles from searchRadius: land tries R, 2R and 4R; underwater
            // goes on to 8R and 16R. The .01 keeps the last doubling within the limit despite
            // rounding.
            double factor = d.underwater ? 16.01 : 4.01;
            // The loop stops at the first radius that gives any valid point, so a farther ring is
            // never compared with a nearer one.
            for (double r = d.searchRadius; best == double.MaxValue && r <= d.searchRadius * factor; r *= 2)
            {
                int steps = 12;
                for (int i = -steps; i <= steps; i++)
                for (int j = -steps; j <= steps; j++)
                {
                    // A 25×25 grid spaced r/12 across the square, cut to the disc of radius r.
                    double x = (double)i * r / steps, z = (double)j * r / steps;
                    double rr = Math.Sqrt(x * x + z * z);
                    if (rr > r) continue;

                    double lat = d.latitude, lon = d.longitude;
                    Geo.Offset(body, ref lat, ref lon, x, z);

                    double c = Geo.Terrain(body, lat, lon);
                    if (c < d.minAltitude || c > d.maxAltitude) continue;

                    double maxDev = 0;
                    for (int k = 0; k < 12; k++)
                    {
                        double th = k * Math.PI / 6;
                        double rk = (k % 2 == 0) ? d.footprint : d.footprint * 0.5;
                        double a = lat, b = lon;
                        Geo.Offset(body, ref a, ref b, Math.Cos(th) * rk, Math.Sin(th) * rk);
                        double art = Geo.Terrain(body, a, b);
                        // Underwater rims use the widened depth band. Land rims are rejected only
                        // when they drop below half of minAltitude.
                        if (d.underwater ? (art > d.maxAltitude + 3f || art < d.minAltitude - 8f) : (art < d.minAltitude * 0.5)) { maxDev = double.MaxValue; break; }
                        maxDev = Math.Max(maxDev, Math.Abs(art - c));
                    }
                    if (maxDev == double.MaxValue) continue;

                    // The distance term adds up to 2 at the disc edge, so a site 1 m flatter but
                    // at the rim loses to a centred one.
                    double score = maxDev + rr / r * 2.0;
                    if (score < best) { best = score; bestLat = lat; bestLon = lon; }
                }
            }
            // If no grid point passed, the record keeps the configured latitude and longitude.
            LairRecord rec = new LairRecord { id = d.name, lat = bestLat, lon = bestLon };
            if (d.heading >= 0f) rec.heading = d.heading;
            else
            {
                // Open side = facing most downslope.
                double best2 = double.MaxValue;
                // Checks 16 directions, 22.5° apart, at 2.5 footprints out and turns the lair
                // toward the lowest one.
                for (int i = 0; i < 16; i++)
                {
                    double th = i * 22.5;
                    double a = bestLat, b = bestLon;
                    Geo.Offset(body, ref a, ref b, Math.Cos(th * Math.PI / 180.0) * d.footprint * 2.5, Math.Sin(th * Math.PI / 180.0) * d.footprint * 2.5);
                    double art = Geo.Terrain(body, a, b);
                    if (art < best2) { best2 = art; rec.heading = th; }
                }
            }
            return rec;
        }

        private void UpdateLandmarks(Vessel v)
        {
            XenoSpawner spawner = XenoSpawner.Instance;
            XenoScenario sc = XenoScenario.Instance;
            if (spawner == null) return;
            foreach (FossilDef f in XenoDatabase.FossilsOn(v.mainBody))
            {
                if (!f.landmark) continue;
                string id = "landmark:" + f.name;
                LairRecord rec;
                // A landmark is sited once and saved in the same sc.Lairs table as lairs, under a
                // "landmark:" key. When no site is found nothing is saved, so the search runs
                // again on the next pass.
                if (!sc.Lairs.TryGetValue(id, out rec))
                {
                    rec = FindLandmarkSite(f);
                    if (rec == null) continue;
                    sc.Lairs[id] = rec;
                    XenoLog.Info(string.Format("Landmark {0} sited at {1:F4},{2:F4} facing {3:F0}", f.name, rec.lat, rec.lon, rec.heading));
                }
                Vector3d sp = v.mainBody.GetWorldSurfacePosition(rec.lat, rec.lon, Geo.Terrain(v.mainBody, rec.lat, rec.lon));
                double dist = (v.GetWorldPos3D() - sp).magnitude;
                // Like lairs, but landmarks are found from as high as 40000 m.
                if (!rec.discovered && dist < f.discoverRange && v.altitude < 40000)
                {
                    rec.discovered = true;
                    ScreenMessages.PostScreenMessage(string.Format("<color=#E0C890>{0} ({1:F0} km {2})</color>",
                        string.IsNullOrEmpty(f.discoverMessage) ? "Something vast lies across the land" : f.discoverMessage,
                        dist / 1000.0, Geo.CompassName(Geo.Bearing(v.mainBody, v.latitude, v.longitude, rec.lat, rec.lon))), 10f, ScreenMessageStyle.UPPER_LEFT);
                }
                // HashSet.Add is true only the first time, so AddWaypoint runs once per landmark
                // per manager.
                if (rec.discovered && XenoSettings.LairWaypoints && landmarkWaypoints.Add(id))
                    AddWaypoint(f.displayName, f.celestialBody, rec, f.name);
                FossilSite fs;
                spawner.Sites.TryGetValue(id, out fs);
                if (dist < f.loadRange)
                {
                    if (fs == null)
                    {
                        // Whether the site was studied is read from the scenario and passed to
                        // both Build and Init.
                        bool studied = sc.StudiedSites.Contains(id);
                        GameObject go = FossilSite.Build(f, "XenoLandmark_" + f.name, studied);
                        fs = go.AddComponent<FossilSite>();
                        fs.heading = rec.heading;
                        fs.Init(f, v.mainBody, rec.lat, rec.lon, id, studied);
                        spawner.Sites[id] = fs;
                    }
                }
                else if (fs != null) { Destroy(fs.gameObject); spawner.Sites.Remove(id); }
            }
        }

        private static LairRecord FindLandmarkSite(FossilDef f)
        {
            CelestialBody body = f.celestialBody;
            List<KeyValuePair<double, double>> cands = new List<KeyValuePair<double, double>>();
            // With a search centre, a 33×33 grid spaced searchRadius/16 covers ±searchRadius
            // metres in each direction. Without one, the whole body is scanned.
            if (!double.IsNaN(f.searchLat) && f.searchRadius > 0)
            {
                // Search around a known feature.
                for (int i = -16; i <= 16; i++)
                for (int j = -16; j <= 16; j++)
                {
                    double lat = f.searchLat, lon = f.searchLon;
                    Geo.Offset(body, ref lat, ref lon, i * f.searchRadius / 16f, j * f.searchRadius / 16f);
                    if (f.InBiome(Geo.Biome(body, lat, lon)))
                        cands.Add(new KeyValuePair<double, double>(lat, lon));
                }
            }
            else
            {
                // Global scan on a 0.5° grid between ±70° latitude. A cell counts only if all
                // eight points 0.5° around it share the biome, which keeps cells away from biome
                // edges.
                for (double lat = -70; lat <= 70; lat += 0.5)
                for (double lon = -180; lon < 180; lon += 0.5)
                {
                    if (!f.InBiome(Geo.Biome(body, lat, lon))) continue;
                    bool ok = true;
                    for (int i = 0; i < 8 && ok; i++)
                    {
                        double th = i * Math.PI / 4;
                        if (!f.InBiome(Geo.Biome(body, lat + Math.Cos(th) * 0.5, lon + Math.Sin(th) * 0.5))) ok = false;
                    }
                    if (ok) cands.Add(new KeyValuePair<double, double>(lat, lon));
                }
            }
            if (cands.Count == 0) { XenoLog.Warn("Landmark " + f.name + ": no " + string.Join("/", f.biomes) + " found"); return null; }

            CelestialBody home = FlightGlobals.GetHomeBody();
            const double KSC_LAT = -0.0972, KSC_LON = -74.5577;
            double best = double.MaxValue, bestLat = cands[0].Key, bestLon = cands[0].Value;
            // Spread candidates so we do not pick one edge of a large biome.
            System.Random rng = new System.Random((int)XenoHash.Hash(f.name));
            // Above 600 candidates, a random 600 are kept. The random generator is seeded from the
            // hash of the fossil name, so the same list gives the same picks.
            if (cands.Count > 600)
                cands = cands.OrderBy(c => rng.Next()).Take(600).ToList();

            foreach (var cand in cands)
            {
                double lat = cand.Key, lon = cand.Value;
                double c = Geo.Terrain(body, lat, lon);
                // On bodies with an ocean, centres below 20 m and rim samples below 1 m are
                // skipped.
                if (body.ocean && c < 20) continue;
                double maxDev = 0;
                for (int i = 0; i < 12; i++)
                {
                    double th = i * Math.PI / 6;
                    double rr = (i % 2 == 0) ? f.footprint : f.footprint * 0.5;
                    double a = lat, b = lon;
                    Geo.Offset(body, ref a, ref b, Math.Cos(th) * rr, Math.Sin(th) * rr);
                    double x = Geo.Terrain(body, a, b);
                    if (body.ocean && x < 1) { maxDev = double.MaxValue; break; }
                    maxDev = Math.Max(maxDev, Math.Abs(x - c));
                }
                if (maxDev == double.MaxValue) continue;
                double kscKm = 0;
                if (body == home) { double dx, dy; Geo.Delta(body, KSC_LAT, KSC_LON, lat, lon, out dx, out dy); kscKm = Math.Sqrt(dx * dx + dy * dy) / 1000.0; }
                // On the home body the score adds 0.15 for each km away from 400 km from the fixed
                // KSC_LAT/KSC_LON point. A site 700 km out adds 45.
                double score = maxDev + (body == home ? Math.Abs(kscKm - 400) * 0.15 : 0);
                if (score < best) { best = score; bestLat = lat; bestLon = lon; }
            }
            LairRecord rec = new LairRecord { id = "landmark:" + f.name, lat = bestLat, lon = bestLon };
            if (f.heading >= 0) rec.heading = f.heading;
            else
            {
                // Tries 12 axes, 15° apart, covering 0–165°, because each axis is sampled at both
                // ±footprint and ±half footprint. The axis with the least total height change from
                // the centre becomes the heading.
                double bh = double.MaxValue;
                for (int i = 0; i < 12; i++)
                {
                    double th = i * 15;
                    double a = 0;
                    double c = Geo.Terrain(body, bestLat, bestLon);
                    foreach (double d in new double[] { -1.0, -0.5, 0.5, 1.0 })
                    {
                        double lat = bestLat, lon = bestLon;
                        Geo.Offset(body, ref lat, ref lon, Math.Cos(th * Math.PI / 180.0) * f.footprint * d, Math.Sin(th * Math.PI / 180.0) * f.footprint * d);
                        a += Math.Abs(Geo.Terrain(body, lat, lon) - c);
                    }
                    if (a < bh) { bh = a; rec.heading = th; }
                }
            }
            return rec;
        }

        private void AddWaypoint(string name, CelestialBody body, LairRecord rec, string seedName)
        {
            try
            {
                FinePrint.WaypointManager wm = FinePrint.WaypointManager.Instance();
                // An existing waypoint with the same name on the same body stops a duplicate. Any
                // exception from FinePrint is logged and ignored.
                if (wm != null && wm.Waypoints != null && wm.Waypoints.Any(w => w != null && w.name == name && w.celestialName == body.name)) return;
                FinePrint.WaypointManager.AddWaypoint(new FinePrint.Waypoint
                {
                    celestialName = body.name, latitude = rec.lat, longitude = rec.lon, altitude = 0, height = 0,
                    name = name, id = "custom", seed = (int)XenoHash.Hash(seedName), isOnSurface = true, isNavigatable = true, isCustom = true, visible = true,
                    navigationId = Guid.NewGuid()
                });
            }
            catch (Exception e) { XenoLog.Warn("Could not add landmark waypoint: " + e.Message); }
        }

        private void EnsureWaypoint(LairDef d, LairRecord rec)
        {
            // Runs once per lair name per manager, even when the waypoint already exists or adding
            // it fails.
            if (!waypointsChecked.Add(d.name)) return;
            try
            {
                FinePrint.WaypointManager wm = FinePrint.WaypointManager.Instance();
                if (wm != null && wm.Waypoints != null && wm.Waypoints.Any(w => w != null && w.name == d.displayName && w.celestialName == d.celestialBody.name)) return;
                FinePrint.WaypointManager.AddWaypoint(new FinePrint.Waypoint
                {
                    celestialName = d.celestialBody.name, latitude = rec.lat, longitude = rec.lon, altitude = 0, height = 0,
                    name = d.displayName, id = "custom", seed = (int)XenoHash.Hash(d.name), isOnSurface = true, isNavigatable = true, isCustom = true, visible = true,
                    navigationId = Guid.NewGuid()
                });
            }
            catch (Exception e) { XenoLog.Warn("Could not add lair waypoint: " + e.Message); }
        }
    }
}
