/*
 * Keeps a population of creatures and fossil sites around the active vessel on its current body,
 * and removes them again as the vessel moves away. Update counts down a timer and, once per check
 * interval, calls Tick. Tick despawns distant creatures and sites, updates nearby features, then
 * checks altitude, mount and warp limits. It then places fossils and spawns living creatures until
 * their weighted load reaches a target, and occasionally attempts a distant showpiece spawn.
 * Spawning runs TrySpawnAround, then PickSpecies and CandidatesAt, then SpawnGroup and Spawn.
 * Creatures, Sites, rng and serial are shared by all of these paths.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Daltarex
{
    /// <summary>
    /// Flight-scene manager. Keeps a pool of creatures around the active vessel on the
    /// current planet, and despawns anything the player leaves behind.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public class XenoSpawner : MonoBehaviour
    {
        /// <summary>
        /// Assigned in Awake and cleared in OnDestroy only while it still refers to this object, so
        /// tearing down an older spawner cannot wipe a newer one.
        /// </summary>
        public static XenoSpawner Instance { get; private set; }

        /// <summary>
        /// Entries can compare equal to null once their GameObject is destroyed, which is why every
        /// loop over this list checks for null.
        /// </summary>
        public readonly List<CreatureController> Creatures = new List<CreatureController>();
        /// <summary>
        /// Grid sites are keyed as "fossil@body:gx:gy" and debug sites as "fossil@debugN", so a
        /// grid outcrop gets the same key on every visit.
        /// </summary>
        public readonly Dictionary<string, FossilSite> Sites = new Dictionary<string, FossilSite>();
        /// <summary>
        /// Seconds left before the next Tick; it is refilled from SpawnCheckInterval each time it
        /// runs out.
        /// </summary>
        private float timer;
        /// <summary>
        /// Body seen on the previous Update; a change triggers ClearAll.
        /// </summary>
        private CelestialBody lastBody;
        private System.Random rng = new System.Random();
        /// <summary>
        /// Running counter appended to creature object names and debug site ids to keep them
        /// distinct.
        /// </summary>
        private int serial;
        /// <summary>
        /// Time.time before which TryFarSpawn is not attempted again.
        /// </summary>
        private float nextFarSpawn;
        /// <summary>
        /// Site ids already announced on EVA. ClearAll does not empty this set, so each site is
        /// announced at most once for the lifetime of this spawner.
        /// </summary>
        private readonly HashSet<string> notifiedSites = new HashSet<string>();

        void Awake() { Instance = this; }
        void OnDestroy() { ClearAll(); if (Instance == this) Instance = null; }

        /// <summary>Destroy every live creature and site object (used on planet change).</summary>
        public void ClearAll()
        {
            foreach (CreatureController c in Creatures)
                if (c != null) Destroy(c.gameObject);
            Creatures.Clear();
            foreach (FossilSite s in Sites.Values)
                if (s != null) Destroy(s.gameObject);
            Sites.Clear();
            FeatureField.ClearAll();
        }

        void Update()
        {
            // Nothing runs until the species database is loaded and the flight scene is ready.
            if (!XenoDatabase.Loaded || !FlightGlobals.ready) return;
            Vessel v = FlightGlobals.ActiveVessel;
            if (v == null) return;
            // Objects placed on the old body are destroyed before anything is spawned on the new
            // one.
            if (v.mainBody != lastBody) { ClearAll(); lastBody = v.mainBody; }

            // Tick runs once per SpawnCheckInterval. For example, with a 2 s interval at 60 fps it
            // runs about every 120 frames.
            timer -= Time.deltaTime;
            if (timer > 0f) return;
            timer = XenoSettings.SpawnCheckInterval;
            Tick(v);
        }

        private void Tick(Vessel v)
        {
            CelestialBody body = v.mainBody;
            Vector3d vpos = v.GetWorldPos3D();

            // Despawn distant creatures (never ones mid-ride).
            for (int i = Creatures.Count - 1; i >= 0; i--)
            {
                // The loop runs in reverse so that RemoveAt never shifts an element the loop has
                // not visited yet.
                CreatureController c = Creatures[i];
                if (c == null) { Creatures.RemoveAt(i); continue; }
                // A ridden creature or one with a lair is kept regardless of distance.
                if (c.Ridden || c.lair != null) continue;
                if ((c.WorldPos - vpos).magnitude > c.def.DespawnDistance)
                {
                    Destroy(c.gameObject);
                    Creatures.RemoveAt(i);
                }
            }

            // Despawn distant fossil sites (landmarks are permanent).
            foreach (string id in Sites.Keys.ToList())
            {
                // Iterating a ToList copy of the keys lets Sites.Remove run inside the loop.
                FossilSite s = Sites[id];
                if (s != null && (s.def.landmark || s.lairOwned)) continue;
                // Sites are removed at 1.3 times the creation radius. With a 2000 m radius, a site
                // is placed within 2000 m but kept until 2600 m, so a site near the edge is not
                // dropped on the next tick.
                if (s == null || (s.WorldPos - vpos).magnitude > XenoSettings.FossilSpawnRadius * 1.3)
                {
                    if (s != null) Destroy(s.gameObject);
                    Sites.Remove(id);
                }
            }

            // Geysers, fumaroles and wind-traps near the vessel.
            try { FeatureField.Update(v, body, this); }
            catch (Exception ex) { XenoLog.Error("Features: " + ex); }

            // Fossils everywhere; living creatures only when observable. On bodies without a
            // surface the encounter gap is measured from the nearest air-dweller altitude band instead.
            double gap;
            bool surface = Geo.HasSurface(body);
            if (surface)
            {
                // On an ocean body the floor is never below sea level. For example, at altitude 50
                // m over terrain at -300 m, floor is 0 and gap is 50 m. Without an ocean,
                // terrainAltitude is always used.
                double floor = Math.Max(body.ocean ? 0.0 : double.MinValue, v.terrainAltitude);
                gap = v.altitude - floor;
            }
            else
                gap = SkyGap(body, v.altitude);
            // Despawning and feature updates have already run for this tick, so an observer at
            // high altitude still sheds distant objects.
            if (gap > XenoSettings.MaxObserverAltitude) return;
            // Riding a flying mount more than 300 m above the floor suppresses spawning.
            if (MountController.Instance != null && MountController.Instance.Mount != null
                && MountController.Instance.Mount.airborne && gap > 300.0) return;
            // No spawning under high warp.
            if (TimeWarp.CurrentRate > 4f) return;

            BiosphereDef bio = XenoDatabase.BiosphereFor(body);
            // Fossils are placed before the biosphere check, so bodies with no biosphere or an
            // extinct one still get sites.
            UpdateFossils(v, body);
            if (bio == null || bio.extinct) return;

            // Living creatures only — extinct biospheres produce nothing alive.
            int target = Mathf.RoundToInt(XenoSettings.MaxActiveCreatures
                                          * Mathf.Clamp(XenoSettings.DensityMultiplier * bio.spawnDensity, 0f, 3f));
            // The density factor is clamped to 3 but the result is capped at twice
            // MaxActiveCreatures. For example, with Max 10 and a factor of 2.5, 25 becomes 20.
            target = Mathf.Min(target, XenoSettings.MaxActiveCreatures * 2);
            // At most four groups are tried per tick. Load is checked before each attempt, so the
            // last group can push the load above target.
            for (int tries = 0; tries < 4 && Load() < target && Creatures.Count < XenoSettings.MaxCreatureObjects; tries++)
                TrySpawnAround(v, body, bio);

            // Long-range showpieces: rare, slow, announced when spawned.
            if (Time.time >= nextFarSpawn)
            {   nextFarSpawn = Time.time + 20f;
                // This is paced by game time independently of the spawn-check timer.
                TryFarSpawn(v, body);
            }
        }

        /// <summary>
        /// Species with a far-spawn band come nowhere near the player: they appear
        /// somewhere within their band, often far enough to look like a moving landmark.
        /// </summary>
        private void TryFarSpawn(Vessel v, CelestialBody body)
        {
            // Only species with a distance band are considered, excluding unique and colonist
            // species, and any existing creature of the species blocks another far spawn.
            foreach (LifeformDef l in XenoDatabase.SpeciesOn(body))
            {   if (l.spawnDistanceMax <= 0f || l.unique || l.colonyHost != null) continue;
                bool exists = false;
                foreach (CreatureController c in Creatures)
                    if (c != null && c.def == l) { exists = true; break; }
                if (exists) continue;
                // Each eligible species rolls once per attempt. For example, a farSpawnChance of
                // 0.1 with density 2 gives 20%, and any product of 1 or more always passes.
                if (rng.NextDouble() > l.farSpawnChance * XenoSettings.DensityMultiplier) continue;

                double lat = v.latitude, lon = v.longitude;
                double dir = rng.NextDouble() * Math.PI * 2.0;
                // Distance is uniform between the band limits in metres; the message shows it
                // divided by 1000 as kilometres.
                double dist = l.spawnDistanceMin + rng.NextDouble() * (l.spawnDistanceMax - l.spawnDistanceMin);
                Geo.Offset(body, ref lat, ref lon, Math.Cos(dir) * dist, Math.Sin(dir) * dist);
                // Biome, terrain, activity and territory still apply at the distant point.
                if (!Allowed(l, body, lat, lon)) continue;

                SpawnGroup(l, body, lat, lon);
                if (!string.IsNullOrEmpty(l.farSpawnMessage))
                    ScreenMessages.PostScreenMessage(
                        string.Format("<color=#B8D0FF>{0} ({1:F1} km {2})</color>",
                            l.farSpawnMessage, dist / 1000.0,
                            Geo.CompassName(Geo.Bearing(body, v.latitude, v.longitude, lat, lon))),
                        8f, ScreenMessageStyle.UPPER_CENTER);
            }
        }

        /// <summary>Biome, activity, terrain and territory rules for a single location.</summary>
        private bool Allowed(LifeformDef l, CelestialBody body, double lat, double lon)
        {
            // A species must live in the biome, and day-only or night-only species must match the
            // local daylight.
            if (!l.LivesInBiome(Geo.Biome(body, lat, lon))) return false;
            bool day = Geo.IsDaylight(body, lat, lon);
            if (l.activeTime == ActivityTime.Day && !day) return false;
            if (l.activeTime == ActivityTime.Night && day) return false;

            double terrain = Geo.Terrain(body, lat, lon);
            // Water and underwater species need an ocean and terrain at least size metres below
            // sea level; size 4 requires terrain at -4 or deeper.
            if (l.habitat == Habitat.Water || l.habitat == Habitat.Underwater)
            {   if (!body.ocean || terrain > -l.size) return false;
            }
            else if (l.habitat == Habitat.Ground || l.habitat == Habitat.Flyer)
            {   if (body.ocean && terrain < 1.0 && !l.amphibious && !l.swims && !l.walkOnWater) return false;
            }
            // A positive maxWadeDepth rejects water deeper than that depth.
            if (l.maxWadeDepth > 0f && body.ocean && terrain < -l.maxWadeDepth) return false;

            // The territory roll uses only the body name, grid cell and species name, so every
            // point in the same cell gets the same verdict.
            double cell = XenoHash.CellSizeDeg(body);
            return XenoHash.Cell(body.name, (int)Math.Floor(lat / cell), (int)Math.Floor(lon / cell), l.name, 0)
                   <= l.territoryChance;
        }

        /// <summary>
        /// Vertical distance from the current altitude to the nearest band
        /// where air-dwellers are encountered, or double.MaxValue if there are none.
        /// </summary>
        private static double SkyGap(CelestialBody body, double altitude)
        {
            // Only Air species count. The gap is 0 inside a band, and MaxValue, which always
            // exceeds the observer limit, when there are none. For example, with a band of 5000 to
            // 12000 m at altitude 15000 m, the gap is 3000 m.
            double best = double.MaxValue;
            foreach (LifeformDef l in XenoDatabase.SpeciesOn(body))
            {   if (l.habitat != Habitat.Air) continue;
                double gap = altitude < l.minAltitude ? l.minAltitude - altitude
                           : altitude > l.maxAltitude ? altitude - l.maxAltitude : 0.0;
                if (gap < best) best = gap;
            }
            return best;
        }

        private void TrySpawnAround(Vessel v, CelestialBody body, BiosphereDef bio)
        {
            double lat = v.latitude, lon = v.longitude;
            double dir = rng.NextDouble() * Math.PI * 2.0;
            // The point lies in a ring between MinSpawnDistance and SpawnRadius. Distance is
            // uniform along the radius, so points are denser per area near the inner edge.
            double dist = XenoSettings.MinSpawnDistance + rng.NextDouble() * (XenoSettings.SpawnRadius - XenoSettings.MinSpawnDistance);
            Geo.Offset(body, ref lat, ref lon, Math.Cos(dir) * dist, Math.Sin(dir) * dist);

            LifeformDef pick = PickSpecies(body, lat, lon);
            if (pick == null) return;
            SpawnGroup(pick, body, lat, lon);
        }

        /// <summary>
        /// Sums CapWeight rather than counting objects, so heavy species use more of the spawn
        /// budget.
        /// </summary>
        private float Load()
        {
            float s = 0f;
            foreach (CreatureController c in Creatures) if (c != null) s += c.def.CapWeight;
            return s;
        }

        /// <summary>
        /// Species plausible at a location, before knowing which (if any) spawn there.
        /// Used to build a local fauna table; deterministic, no spawn roll. Unique species,
        /// colonists and far-spawn species are excluded.
        /// </summary>
        public List<LifeformDef> CandidatesAt(CelestialBody body, double lat, double lon)
        {
            string biome = Geo.Biome(body, lat, lon);
            double terrain = Geo.Terrain(body, lat, lon);
            bool day = Geo.IsDaylight(body, lat, lon);
            double cell = XenoHash.CellSizeDeg(body);
            // The cell indices are computed once and reused for every species' territory roll.
            int cx = (int)Math.Floor(lat / cell), cy = (int)Math.Floor(lon / cell);

            List<LifeformDef> list = new List<LifeformDef>();
            foreach (LifeformDef l in XenoDatabase.SpeciesOn(body))
            {   if (l.unique || l.colonyHost != null || l.spawnDistanceMax > 0f) continue;
                if (!l.LivesInBiome(biome)) continue;
                if (l.activeTime == ActivityTime.Day && !day) continue;
                if (l.activeTime == ActivityTime.Night && day) continue;
                switch (l.habitat)
                {
                    case Habitat.Ground:
                    case Habitat.Flyer:
                        if (body.ocean && terrain < 1.0 && !l.amphibious && !l.walkOnWater && !l.swims) continue;
                        break;
                    case Habitat.Water:
                        // Sessile water species need min(0.3×size, 6) m of depth, and others need
                        // 0.6×size+1 m. At size 10 that is 3 m and 7 m.
                        double depth = l.sessile ? Math.Min(l.size * 0.3, 6.0) : l.size * 0.6 + 1.0;
                        if (!body.ocean || terrain > -depth) continue;
                        break;
                    case Habitat.Underwater:
                        // Seafloor dwellers need 0.6×size+3 m of depth and others need 2×size+2 m,
                        // so at size 2 they need 4.2 m and 6 m.
                        if (!body.ocean || terrain > (l.seafloor ? -(l.size * 0.6 + 3.0) : -(l.size * 2.0 + 2.0))) continue;
                        break;
                }
                // This is the same territory test as Allowed, so both spawn paths agree on which
                // cells a species holds.
                if (XenoHash.Cell(body.name, cx, cy, l.name, 0) > l.territoryChance) continue;
                list.Add(l);
            }
            return list;
        }

        private LifeformDef PickSpecies(CelestialBody body, double lat, double lon)
        {
            List<LifeformDef> cand = CandidatesAt(body, lat, lon);
            if (cand.Count == 0) return null;
            // The choice is weighted by rarity, and negative values count as zero. If every weight
            // is zero, nothing is picked.
            float total = cand.Sum(l => Mathf.Max(0f, l.rarity));
            if (total <= 0f) return null;
            // For example, with rarities 1 and 3 and a roll of 2.5, subtracting 1 leaves 1.5 and
            // subtracting 3 goes below zero, so the second species is picked.
            float roll = (float)rng.NextDouble() * total;
            foreach (LifeformDef l in cand)
            {   roll -= Mathf.Max(0f, l.rarity);
                if (roll <= 0f) return l;
            }
            // Reached only if float rounding leaves the roll just above zero after the last
            // subtraction.
            return cand[cand.Count - 1];
        }

        /// <summary>
        /// Home-range pack: every animal is home-leashed to the point.
        /// Balance multiplier is applied once here so every caller respects it.
        /// </summary>
        public void SpawnResidents(LifeformDef def, CelestialBody body, double lat, double lon, float leash)
        {
            // The cap here is MaxActiveCreatures × clamp(density, 0.2, 3), not Tick's target. With
            // Max 10 and density 0.1, the cap is 2.
            if (def == null || Load() >= XenoSettings.MaxActiveCreatures * Mathf.Clamp(XenoSettings.DensityMultiplier, 0.2f, 3f)) return;
            bool day = Geo.IsDaylight(body, lat, lon);
            if (def.activeTime == ActivityTime.Day && !day) return;
            if (def.activeTime == ActivityTime.Night && day) return;
            // Any creature of this species within three leash lengths of the surface point cancels
            // the spawn.
            foreach (CreatureController c in Creatures)
                if (c != null && c.def == def && (c.WorldPos - body.GetWorldSurfacePosition(lat, lon,
                        Geo.Terrain(body, lat, lon))).magnitude < leash * 3f) return;  // already have one nearby
            // The home point and leash are set only after the whole group exists, so every member
            // that spawned gets them.
            List<CreatureController> group = SpawnGroup(def, body, lat, lon, rng.Next(def.minGroup, def.maxGroup + 1));
            foreach (CreatureController c in group)
            {   c.homeLat = lat; c.homeLon = lon; c.homeRadius = leash;
            }
        }

        public void SpawnGroup(LifeformDef def, CelestialBody body, double lat, double lon)
        {
            // Random.Next excludes its upper bound, so the +1 makes maxGroup reachable.
            SpawnGroup(def, body, lat, lon, rng.Next(def.minGroup, def.maxGroup + 1));
        }

        /// <summary>
        /// Spawns a pack at the given point: the first animal is the leader, the rest
        /// fan out around them and follow it.
        /// </summary>
        public List<CreatureController> SpawnGroup(LifeformDef def, CelestialBody body,
                                                    double lat, double lon, int n)
        {   List<CreatureController> spawned = new List<CreatureController>();
        CreatureController leader = null;
        // Non-colonist groups are trimmed to the remaining object budget but keep at least one
        // member. With a limit of 40 and 38 live, 5 becomes 2. Colonist species are not trimmed.
        if (def.colonyHost == null)
            n = Mathf.Min(n, Mathf.Max(1, XenoSettings.MaxCreatureObjects - Creatures.Count));
        // Without an explicit groupSpread, the spread is 2.5×size with a 2 m minimum.
        float spread = def.groupSpread > 0f ? def.groupSpread : Mathf.Max(2f, def.size * 2.5f);
        for (int i = 0; i < n; i++)
        {   double plat = lat, plon = lon;
            Vector2 offPos = Vector2.zero;     // metres east/north of the group origin
            if (i > 0)
            {   float dir = (float)(rng.NextDouble() * Math.PI * 2.0);
                // Members later in the order can land farther out. With spread 5, member 4 lands
                // between 5 and 15 m from the origin.
                float d = spread * (1f + (float)rng.NextDouble() * Mathf.Sqrt(i));
                offPos = new Vector2(Mathf.Cos(dir) * d, Mathf.Sin(dir) * d);
                Geo.Offset(body, ref plat, ref plon, offPos.x, offPos.y);
            }
            // A failed build is skipped, so the leader is the first member that actually spawned,
            // even if index 0 failed.
            CreatureController c = Spawn(def, body, plat, plon);
            if (c == null) continue;
            spawned.Add(c);
            if (leader == null) leader = c;
            else { c.leader = leader; c.groupOffset = offPos; }
        }
        return spawned;
        }

        public CreatureController Spawn(LifeformDef def, CelestialBody body, double lat, double lon)
        {
            // serial keeps object names distinct even for repeated species.
            string name = "Xeno_" + def.name + "_" + serial++;
            GameObject go = null;
            try
            {
                // A model-based rig is tried first; the procedural rig is used when there is no
                // model or the model build returns null.
                if (def.model != null)
                    go = ModelRig.Build(def, def.model, name);
                if (go == null)
                    go = ProceduralRig.Build(def, name);
            }
            catch (Exception e)
            {
                XenoLog.Error("Failed to build " + def.name + ": " + e);
                // A partly built object is destroyed so no orphan is left in the scene.
                if (go != null) Destroy(go);
                return null;
            }

            CreatureController c = go.AddComponent<CreatureController>();
            // Each creature receives its own seed drawn from the shared rng.
            c.Init(def, body, lat, lon, rng.Next());
            Creatures.Add(c);
            XenoLog.Dbg("Spawned " + def.name + " at " + lat.ToString("F4") + "," + lon.ToString("F4"));
            // Colonists go through Spawn and are added to Creatures without the group-size
            // trimming.
            if (def.colony != null && def.colony.def != null)
            {   int n = rng.Next(def.colony.min, def.colony.max + 1);
                for (int ci = 0; ci < n; ci++) SpawnColonist(c);
            }
            return c;
        }

        /// <summary>Spawn a colonist attached to a host.</summary>
        public CreatureController SpawnColonist(CreatureController host)
        {   if (host == null || host.def.colony == null || host.def.colony.def == null) return null;
            // The colonist is built at the host's position, then attached; a failed build returns
            // null without attaching.
            CreatureController colonist = Spawn(host.def.colony.def, host.body, host.lat, host.lon);
            if (colonist != null) colonist.AttachToHost(host);
            return colonist;
        }

        /// <summary>Debug: mark every sleep-capable creature tired so you can watch them lie down.</summary>
        public void DebugSleepAll()
        {   foreach (CreatureController c in Creatures)
                if (c != null && c.def.sleep != null && !c.Ridden && !c.airborne)
                    c.ForceSleep(120f);
        }

        /// <summary>Nearest living creature to a world position (for ride targeting).</summary>
        public CreatureController NearestCreature(Vector3d pos, float maxRange, out double dist)
        {
            // dist stays MaxValue and null is returned when nothing qualifies.
            dist = double.MaxValue;
            CreatureController best = null;
            foreach (CreatureController c in Creatures)
            {
                if (c == null || c.state == CreatureState.Underground) continue;
                double d = (c.WorldPos - pos).magnitude;
                // Creatures underground are skipped. The reach is the larger of maxRange and the
                // species' ObserveRange.
                if (d <= Math.Max(maxRange, c.def.ObserveRange) && d < dist)
                { dist = d; best = c; }
            }
            return best;
        }

        // --- fossils ---------------------------------------------------------
        /// <summary>
        /// Keep fossil sites around the vessel, even on bodies with no biosphere.
        /// Sites are hashed per body and grid cell, so the same outcrop reappears on every visit.
        /// </summary>
        private void UpdateFossils(Vessel v, CelestialBody body)
        {
            // Landmarks are excluded here because they are not placed on the grid.
            List<FossilDef> fossils = XenoDatabase.FossilsOn(body).Where(f => !f.landmark).ToList();
            if (fossils.Count == 0) return;

            double cell = XenoHash.CellSizeDeg(body);     // same grid as creatures, offset below
            // The 3×3 block of cells centred on the vessel's cell is scanned.
            int cx = (int)Math.Floor(v.latitude / cell), cy = (int)Math.Floor(v.longitude / cell);
            Vector3d vpos = v.GetWorldPos3D();
            XenoScenario scen = XenoScenario.Instance;

            for (int dx = -1; dx <= 1; dx++)
                for (int dy = -1; dy <= 1; dy++)
                {   int gx = cx + dx, gy = cy + dy;
                    foreach (FossilDef f in fossils)
                    {   if (f.unique) continue;     // one-offs are not placed on the grid
                        // For example, rarity 0.4 with FossilDensity 1 gives a 0.2 chance, clamped
                        // to at most 1.
                        float chance = Mathf.Clamp01(0.5f * f.rarity * XenoSettings.FossilDensity);
                        if (XenoHash.Cell(body.name, gx, gy, "fossil:" + f.name, 0) > chance) continue;
                        // Jitter the site within its cell.
                        double lat = (gx + XenoHash.Cell(body.name, gx, gy, "fx:" + f.name, 1)) * cell;
                        double lon = (gy + XenoHash.Cell(body.name, gx, gy, "fy:" + f.name, 2)) * cell;
                        // The id depends only on fossil, body and cell, so revisiting the cell
                        // finds the same key and the same studied flag.
                        string id = f.name + "@" + body.name + ":" + gx + ":" + gy;
                        if (Sites.ContainsKey(id)) continue;
                        // Hitting the cap returns from the whole method, which also skips the EVA
                        // notices for this tick.
                        if (Sites.Count >= XenoSettings.MaxFossilSites) return;
                        Vector3d wp = body.GetWorldSurfacePosition(lat, lon, Geo.Terrain(body, lat, lon));
                        // The distance is measured to the real surface point, so a site in a
                        // neighbouring cell can still be out of range.
                        if ((wp - vpos).magnitude > XenoSettings.FossilSpawnRadius) continue;
                        if (!f.InBiome(Geo.Biome(body, lat, lon))) continue;
                        // Points below 0.5 m on ocean bodies are rejected, keeping sites off the
                        // seabed and the waterline.
                        if (body.ocean && Geo.Terrain(body, lat, lon) < 0.5) continue;
                        bool studied = scen != null && scen.StudiedSites.Contains(id);
                        GameObject go = FossilSite.Build(f, "XenoFossil_" + id, studied);
                        FossilSite s = go.AddComponent<FossilSite>();
                        s.Init(f, body, lat, lon, id, studied);
                        Sites[id] = s;
                    }
                }

            // First-sighting nudge for unstudied outcrops on EVA.
            if (v.isEVA)
                foreach (FossilSite s in Sites.Values)
                {   if (s == null || s.studied || notifiedSites.Contains(s.siteId)) continue;
                    double d = (s.WorldPos - vpos).magnitude;
                    // Notices fire within 150 m.
                    if (d < 150.0)
                    {   notifiedSites.Add(s.siteId);
                        double brg = Geo.Bearing(body, v.latitude, v.longitude, s.lat, s.lon);
                        ScreenMessages.PostScreenMessage(
                            string.Format("<color=#C8B08A>Exposed fossil-bearing rock {0:F0} m {1}</color>",
                                d, Geo.CompassName(brg)), 5f, ScreenMessageStyle.UPPER_CENTER);
                    }
                }
        }

        /// <summary>Nearest active fossil-bearing site to a world position (for scanning).</summary>
        public FossilSite NearestSite(Vector3d pos, float maxRange, out double dist)
        {
            dist = double.MaxValue; FossilSite best = null;
            foreach (FossilSite s in Sites.Values)
            {   if (s == null) continue;
                // DistanceTo is used here instead of WorldPos.
                double d = s.DistanceTo(pos);
                if (d <= maxRange && d < dist) { dist = d; best = s; }
            }
            return best;
        }

        /// <summary>Debug: put a fossil site a few metres from the vessel for rig testing.</summary>
        public void DebugSpawnFossil(FossilDef f, Vessel v)
        {   double lat = v.latitude, lon = v.longitude;
            // The site is offset 8 m along the east axis, using the same east/north convention as
            // SpawnGroup's offsets.
            Geo.Offset(v.mainBody, ref lat, ref lon, 8.0, 0.0);
            string id = f.name + "@debug" + (serial++);
            GameObject go = FossilSite.Build(f, "XenoFossil_" + id, false);
            FossilSite s = go.AddComponent<FossilSite>();
            s.Init(f, v.mainBody, lat, lon, id, false);
            Sites[id] = s;
        }
    }
}
