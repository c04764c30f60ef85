/*
 * Keeps wild creatures and fossil sites populated around the active vessel in flight. It also
 * holds the record types for species, lairs and fossils, the global settings read from config, and
 * a tagged log helper. XenoSpawner counts a timer down in Update and runs Tick every
 * SpawnCheckInterval seconds. Tick despawns far entries, updates the feature and hive fields,
 * gates on observer height and time warp, places fossil sites from per-cell hash values, then
 * spawns groups until a weighted load reaches a density-scaled target. Spawns run SpawnGroup,
 * Spawn, PickModel, then SpawnColonist for colony hosts. A change of main body clears everything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using KSP.UI.Screens;

namespace Daltarex
{
    /// <summary>
    /// Per-species tally; discoveredBy and firstBiome start as empty strings, not null.
    /// </summary>
    public class SpeciesRecord
    {
        public string id;
        public double firstSeenUT;
        public int observations;
        public string discoveredBy = "";
        public string firstBiome = "";
    }

    /// <summary>
    /// Per-lair state: a position and heading, whether it was found, counts of gold and silver
    /// taken, and the time of the last loot.
    /// </summary>
    public class LairRecord
    {
        public string id;
        public double lat;
        public double lon;
        public double heading;
        public bool discovered;
        public int goldTaken;
        public int silverTaken;
        public double lastLootUT;
        public string surveyedBy = "";
    }

    public class FossilRecord
    {
        public string id;
        public double firstStudiedUT;
        public int studies;
        public string studiedBy = "";
    }

    /// <summary>
    /// Defaults used until Load runs; a setting stays at its default when the config node lacks its
    /// key.
    /// </summary>
    public static class XenoSettings
    {
        public static int   MaxActiveCreatures = 30;
        public static int   MaxCreatureObjects = 60;
        public static float SpawnRadius = 1200f;
        public static float MinSpawnDistance = 150f;
        public static float DespawnRadius = 2000f;
        public static float MaxObserverAltitude = 4000f;
        public static float DensityMultiplier = 1f;
        public static float SpawnCheckInterval = 1.5f;
        public static float TerritoryCellKm = 3f;

        public static int   MaxFossilSites = 6;
        public static float FossilSpawnRadius = 900f;
        public static float FossilDensity = 1f;

        public static float DefaultObserveRange = 40f;
        public static float FossilStudyRange = 6f;

        public static KeyCode ObserveKey = KeyCode.O;
        public static KeyCode FieldGuideKey = KeyCode.None;
        public static KeyCode DebugKey = KeyCode.F8;
        public static KeyCode MountKey = KeyCode.Y;
        public static KeyCode RideAttackKey = KeyCode.T;

        public static bool RequireRecoveryForScience = true;
        public static bool SpoilerFree = true;
        public static bool ShowUndiscoveredSilhouettes = true;
        public static bool ProjectileDamage = true;
        public static bool LairWaypoints = true;

        public static bool  LodEnabled = true;
        public static float LodNearDistance = 150f;
        public static float LodFarDistance = 450f;
        public static float LodCullDistance = 150f;
        public static float LodCullPerMetre = 120f;
        public static bool  CreatureShadows = true;
        public static float ShadowMinSize = 1.2f;
        public static bool  KerbalDiving = true;
        public static float LairLightRange = 250f;

        public static bool DebugMode = false;
        public static bool XenozooEnabled = false;

        /// <summary>
        /// Overwrites the static fields from a DALTAREX_SETTINGS config node. The booleans, numbers
        /// and keys can each be set independently; a key that is absent keeps the value already in
        /// the field.
        /// </summary>
        public static void Load()
        {
            var nodes = GameDatabase.Instance.GetConfigNodes("DALTAREX_SETTINGS");
            // No node at all leaves every default untouched.
            if (nodes == null || nodes.Length == 0) return;
            // Only the last node is read, so a later-loaded node wins over earlier ones.
            var n = nodes[nodes.Length - 1];
            n.TryGetValue("maxActiveCreatures", ref MaxActiveCreatures);
            n.TryGetValue("maxCreatureObjects", ref MaxCreatureObjects);
            n.TryGetValue("spawnRadius", ref SpawnRadius);
            n.TryGetValue("minSpawnDistance", ref MinSpawnDistance);
            n.TryGetValue("despawnRadius", ref DespawnRadius);
            n.TryGetValue("maxObserverAltitude", ref MaxObserverAltitude);
            n.TryGetValue("densityMultiplier", ref DensityMultiplier);
            n.TryGetValue("spawnCheckInterval", ref SpawnCheckInterval);
            n.TryGetValue("territoryCellKm", ref TerritoryCellKm);
            n.TryGetValue("maxFossilSites", ref MaxFossilSites);
            n.TryGetValue("fossilSpawnRadius", ref FossilSpawnRadius);
            n.TryGetValue("fossilDensity", ref FossilDensity);
            n.TryGetValue("defaultObserveRange", ref DefaultObserveRange);
            n.TryGetValue("fossilStudyRange", ref FossilStudyRange);
            n.TryGetValue("requireRecoveryForScience", ref RequireRecoveryForScience);
            n.TryGetValue("spoilerFree", ref SpoilerFree);
            n.TryGetValue("showUndiscoveredSilhouettes", ref ShowUndiscoveredSilhouettes);
            n.TryGetValue("debugMode", ref DebugMode);
            n.TryGetValue("lodEnabled", ref LodEnabled);
            n.TryGetValue("lodNearDistance", ref LodNearDistance);
            n.TryGetValue("lodFarDistance", ref LodFarDistance);
            n.TryGetValue("lodCullDistance", ref LodCullDistance);
            n.TryGetValue("lodCullPerMetre", ref LodCullPerMetre);
            n.TryGetValue("creatureShadows", ref CreatureShadows);
            n.TryGetValue("shadowMinSize", ref ShadowMinSize);
            n.TryGetValue("lairLightRange", ref LairLightRange);
            n.TryGetValue("kerbalDiving", ref KerbalDiving);
            n.TryGetValue("projectileDamage", ref ProjectileDamage);
            n.TryGetValue("lairWaypoints", ref LairWaypoints);
            n.TryGetValue("xenozooEnabled", ref XenozooEnabled);
            // GetValue gives null for a missing key, and ParseKey then returns the current
            // binding.
            ObserveKey    = ParseKey(n.GetValue("observeKey"), ObserveKey);
            FieldGuideKey = ParseKey(n.GetValue("fieldGuideKey"), FieldGuideKey);
            DebugKey      = ParseKey(n.GetValue("debugKey"), DebugKey);
            MountKey      = ParseKey(n.GetValue("mountKey"), MountKey);
            RideAttackKey = ParseKey(n.GetValue("rideAttackKey"), RideAttackKey);

            // Keeps the despawn radius at least 100 m beyond the spawn radius: with spawnRadius
            // 1200 and despawnRadius 1000 in config, DespawnRadius becomes 1300.
            if (DespawnRadius < SpawnRadius + 100f) DespawnRadius = SpawnRadius + 100f;
            XenoLog.Info("Settings loaded (maxActive=" + MaxActiveCreatures + ", spawnRadius=" + SpawnRadius
                + ", xenozoo=" + (XenozooEnabled ? "on" : "off") + ")");
        }

        /// <summary>
        /// Case-insensitive and trimmed; an empty value silently keeps the fallback, while an
        /// unknown name logs a warning and keeps it. Enum.Parse also accepts a numeric string.
        /// </summary>
        private static KeyCode ParseKey(string s, KeyCode fallback)
        {
            if (string.IsNullOrEmpty(s)) return fallback;
            try { return (KeyCode)Enum.Parse(typeof(KeyCode), s.Trim(), true); }
            catch { XenoLog.Warn("Unknown key '" + s + "', using " + fallback); return fallback; }
        }
    }

    /// <summary>
    /// Tags every message with the mod prefix; Dbg writes only while DebugMode is on.
    /// </summary>
    public static class XenoLog
    {
        public static void Info(string m) { Debug.Log("[Daltarex] " + m); }
        public static void Warn(string m) { Debug.LogWarning("[Daltarex] " + m); }
        public static void Error(string m) { Debug.LogError("[Daltarex] " + m); }
        public static void Dbg(string m) { if (XenoSettings.DebugMode) Debug.Log("[Daltarex:dbg] " + m); }
    }

    /// <summary>
    /// Created each time the flight scene loads; Instance points at the live copy and is cleared
    /// only by that same copy on destroy.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public class XenoSpawner : MonoBehaviour
    {
        public static XenoSpawner Instance { get; private set; }
        /// <summary>
        /// Entries can become null once Unity destroys their objects, so every loop skips nulls and
        /// Tick prunes them.
        /// </summary>
        public readonly List<CreatureController> Creatures = new List<CreatureController>();
        /// <summary>
        /// Keyed by site id, such as the name@body:ix:jy form built in UpdateFossils.
        /// </summary>
        public readonly Dictionary<string, FossilSite> Sites = new Dictionary<string, FossilSite>();
        /// <summary>
        /// Seconds left until the next Tick; it starts at zero, so the first ready frame ticks at
        /// once.
        /// </summary>
        private float timer;
        private CelestialBody lastBody;
        private System.Random rng = new System.Random();
        /// <summary>
        /// Bumped for every spawn attempt and debug fossil, so GameObject names stay unique even
        /// when a build fails.
        /// </summary>
        private int serial;

        private void Awake() { Instance = this; }

        private void OnDestroy()
        {
            ClearAll();
            if (Instance == this) Instance = null;
        }

        /// <summary>
        /// Destroys every creature and site, landmark and lair-owned ones included, then clears the
        /// feature and hive fields.
        /// </summary>
        public void ClearAll()
        {
            foreach (var c in Creatures) if (c != null) Destroy(c.gameObject);
            Creatures.Clear();
            foreach (var s in Sites.Values) if (s != null) Destroy(s.gameObject);
            Sites.Clear();
            FeatureField.ClearAll();
            HiveField.ClearAll();
        }

        private void Update()
        {
            if (!XenoDatabase.Loaded || !FlightGlobals.ready) return;
            Vessel v = FlightGlobals.ActiveVessel;
            if (v == null) return;
            // Moving to a new body wipes everything spawned for the old one; the very first body
            // is only recorded.
            if (v.mainBody != lastBody) { if (lastBody != null) ClearAll(); lastBody = v.mainBody; }

            timer -= Time.deltaTime;
            if (timer > 0f) return;
            timer = XenoSettings.SpawnCheckInterval;
            Tick(v);
        }

        /// <summary>
        /// Time.time of the next far-spawn try; zero at start, so the first Tick that gets that far
        /// tries at once.
        /// </summary>
        private float nextFarSpawn;
        /// <summary>
        /// Site ids already announced to an EVA kerbal; ids are only added, so each is announced
        /// once per spawner instance.
        /// </summary>
        private readonly HashSet<string> notifiedSites = new HashSet<string>();

        /// <summary>
        /// Order matters: despawn first so freed room counts this tick, then fields and height
        /// gates, fossils, and last the near and far spawns.
        /// </summary>
        private void Tick(Vessel v)
        {
            CelestialBody body = v.mainBody;
            Vector3d obs = v.GetWorldPos3D();

            // despawn
            for (int i = Creatures.Count - 1; i >= 0; i--)
            {
                var c = Creatures[i];
                if (c == null) { Creatures.RemoveAt(i); continue; }
                // Ridden, lair-bound, lair-leashed, caravan and penned creatures are never
                // despawned by distance.
                if (c.Ridden || c.lair != null || c.homeLair != null || c.caravan != null || c.zooPen != null) continue;
                if ((c.WorldPos - obs).magnitude > c.def.DespawnDistance)
                {
                    Destroy(c.gameObject);
                    Creatures.RemoveAt(i);
                }
            }
            // Iterates a copy of the keys because removing from the dictionary while enumerating
            // it would throw.
            foreach (var id in Sites.Keys.ToList())
            {
                var s = Sites[id];
                // Fixed landmark sites and lair-guarded sites never despawn.
                if (s != null && (s.def.landmark || s.lairOwned)) continue;
                // The 1.3 margin keeps sites from flickering at the edge: with FossilSpawnRadius
                // 900 a site is placed within 900 m and removed only beyond 1170 m.
                if (s == null || (s.WorldPos - obs).magnitude > XenoSettings.FossilSpawnRadius * 1.3)
                {
                    if (s != null) Destroy(s.gameObject);
                    Sites.Remove(id);
                }
            }

            // A failure in either field is logged and the rest of the tick still runs.
            try { FeatureField.Update(v, body, this); } catch (Exception e) { XenoLog.Error("Features: " + e); }
            try { HiveField.Update(v, body); } catch (Exception e) { XenoLog.Error("Hives: " + e); }

            // observer height: above the ground or sea, or on a body without a surface
            // the gap to the nearest sky species' band
            double gap = Geo.HasSurface(body) ? v.altitude - Math.Max(body.ocean ? 0 : double.MinValue, v.terrainAltitude) : SkyGap(body, v.altitude);
            // Above this height nothing more happens this tick, fossils included, though
            // despawning has already run.
            if (gap > XenoSettings.MaxObserverAltitude) return;
            // riding an airborne mount high up: nothing spawns below
            if (MountController.Instance != null && MountController.Instance.Mount != null
                && MountController.Instance.Mount.airborne && gap > 300d) return;
            // no spawning above 4x time warp
            if (TimeWarp.CurrentRate > 4f) return;

            BiosphereDef bio = XenoDatabase.BiosphereFor(body);
            // Fossils are placed even on bodies whose biosphere is missing or extinct, since this
            // runs before that check.
            UpdateFossils(v, body);

            if (bio == null || bio.extinct) return;

            // Density is clamped to 0–3, then capped at twice the maximum: with MaxActiveCreatures
            // 30, multiplier 2 and spawnDensity 2, the clamp gives 3, so 90, and the cap cuts it
            // to 60.
            int target = Mathf.RoundToInt(XenoSettings.MaxActiveCreatures *
                Mathf.Clamp(XenoSettings.DensityMultiplier * bio.spawnDensity, 0f, 3f));
            target = Mathf.Min(target, XenoSettings.MaxActiveCreatures * 2);

            // At most four placement tries per tick; the weighted Load is compared with the
            // target, and WildCount with the object cap.
            for (int attempt = 0; attempt < 4 && Load() < target && WildCount() < XenoSettings.MaxCreatureObjects; attempt++)
                TrySpawnAround(v, body, bio);
            // Far spawns are tried every 20 seconds however the near spawns went.
            if (Time.time >= nextFarSpawn)
            {
                nextFarSpawn = Time.time + 20f;
                TryFarSpawn(v, body);
            }
        }

        // Species with a spawn distance band now and then appear far off,
        // announced with their distance and direction.
        private void TryFarSpawn(Vessel v, CelestialBody body)
        {
            // Skips species with no distance band, unique ones, colonists, extinct ones, and any
            // species already present anywhere in Creatures.
            foreach (var l in XenoDatabase.SpeciesOn(body))
            {
                if (l.spawnDistanceMax <= 0f || l.unique || l.colonyHost != null) continue;
                if (XenoScenario.IsExtinct(l.name)) continue;
                bool have = false;
                foreach (var c in Creatures) if (c != null && c.def == l) { have = true; break; }
                if (have) continue;
                // Per-try chance is farSpawnChance times the density multiplier: 0.1 at multiplier
                // 1 spawns one time in ten.
                if (rng.NextDouble() > l.farSpawnChance * XenoSettings.DensityMultiplier) continue;

                double lat = v.latitude, lon = v.longitude;
                double bearing = rng.NextDouble() * Math.PI * 2;
                // Distance is uniform across the species' band in metres, so a band of 2000–6000
                // averages 4000 m.
                double dist = l.spawnDistanceMin + rng.NextDouble() * (l.spawnDistanceMax - l.spawnDistanceMin);
                Geo.Offset(body, ref lat, ref lon, Math.Cos(bearing) * dist, Math.Sin(bearing) * dist);
                if (!Allowed(l, body, lat, lon)) continue;

                SpawnGroup(l, body, lat, lon);
                // The message gives distance in km and the compass direction from the vessel to
                // the chosen point.
                if (!string.IsNullOrEmpty(l.farSpawnMessage))
                    ScreenMessages.PostScreenMessage(
                        string.Format("<color=#B8D0FF>{0} ({1:F1} km {2})</color>", l.farSpawnMessage,
                        dist / 1000.0, Geo.CompassName(Geo.Bearing(body, v.latitude, v.longitude, lat, lon))),
                        8f, ScreenMessageStyle.UPPER_CENTER);
            }
        }

        // Placement rules for far spawns.
        private bool Allowed(LifeformDef l, CelestialBody body, double lat, double lon)
        {
            // Same biome, daylight and territory tests as CandidatesAt, but the water depth rules
            // are simpler: water and underwater species need the seafloor deeper than their size.
            if (!l.LivesInBiome(Geo.Biome(body, lat, lon))) return false;
            bool day = Geo.IsDaylight(body, lat, lon);
            if (l.activeTime == ActivityTime.Day && !day) return false;
            if (l.activeTime == ActivityTime.Night && day) return false;
            double surf = Geo.Terrain(body, lat, lon);
            if (l.habitat == Habitat.Water || l.habitat == Habitat.Underwater)
            { if (!body.ocean || surf > -l.size) return false; }
            if ((l.habitat == Habitat.Ground || l.habitat == Habitat.Flyer) && body.ocean && surf < 1
                && !l.amphibious && !l.swims && !l.walkOnWater) return false;
            // A wading species is rejected where the seafloor lies deeper than maxWadeDepth.
            if (l.maxWadeDepth > 0f && body.ocean && surf < -l.maxWadeDepth) return false;
            double cell = XenoHash.CellSizeDeg(body);
            return XenoHash.Cell(body.name, (int)Math.Floor(lat / cell), (int)Math.Floor(lon / cell), l.name, 0) <= l.territoryChance;
        }

        // For a body without a surface only sky lifeforms count: how far outside
        // their altitude band we are. Zero inside a sky species' band.
        private static double SkyGap(CelestialBody body, double altitude)
        {
            // Starts at MaxValue, so a body with no Air species returns a gap that stops Tick at
            // the height check.
            double gap = double.MaxValue;
            foreach (var l in XenoDatabase.SpeciesOn(body))
            {
                if (l.habitat != Habitat.Air) continue;
                // Distance outside [minAltitude, maxAltitude]: with a band of 1000–5000, altitude
                // 7000 gives 2000 and altitude 3000 gives 0.
                double g = altitude < l.minAltitude ? l.minAltitude - altitude
                         : altitude > l.maxAltitude ? altitude - l.maxAltitude : 0;
                if (g < gap) gap = g;
            }
            return gap;
        }

        private void TrySpawnAround(Vessel v, CelestialBody body, BiosphereDef bio)
        {
            double lat = v.latitude, lon = v.longitude;
            double bearing = rng.NextDouble() * Math.PI * 2.0;
            // Uniform between MinSpawnDistance and SpawnRadius, 150–1200 m with the defaults.
            double dist = XenoSettings.MinSpawnDistance + rng.NextDouble() * (XenoSettings.SpawnRadius - XenoSettings.MinSpawnDistance);
            Geo.Offset(body, ref lat, ref lon, Math.Cos(bearing) * dist, Math.Sin(bearing) * dist);

            LifeformDef pick = PickSpecies(body, lat, lon);
            if (pick == null) return;

            SpawnGroup(pick, body, lat, lon);
        }

        /// <summary>
        /// Counts non-swarm creatures against MaxCreatureObjects; swarms are counted separately by
        /// SwarmCount.
        /// </summary>
        public int WildCount()
        {
            int n = 0; foreach (var c in Creatures) if (c != null && !c.def.swarm) n++; return n;
        }
        public int SwarmCount()
        {
            int n = 0; foreach (var c in Creatures) if (c != null && c.def.swarm) n++; return n;
        }
        /// <summary>
        /// Sums each species' CapWeight, so heavy species fill the target with fewer bodies.
        /// </summary>
        private float Load()
        {
            float f = 0f;
            foreach (var c in Creatures)
            {
                if (c == null || c.zooPen != null) continue;  // penned captives don't load the biosphere
                f += c.def.CapWeight;
            }
            return f;
        }

        // Everything that could live at this spot.
        public List<LifeformDef> CandidatesAt(CelestialBody body, double lat, double lon)
        {
            // Biome, terrain height, daylight and territory cell are worked out once for the point
            // and shared by all species.
            string biome = Geo.Biome(body, lat, lon);
            double surf = Geo.Terrain(body, lat, lon);
            bool day = Geo.IsDaylight(body, lat, lon);
            double cell = XenoHash.CellSizeDeg(body);
            int cx = (int)Math.Floor(lat / cell), cy = (int)Math.Floor(lon / cell);
            var ok = new List<LifeformDef>();
            foreach (var l in XenoDatabase.SpeciesOn(body))
            {
                // Unique species, colonists and far-spawn species never come up as ordinary
                // candidates.
                if (l.unique || l.colonyHost != null || l.spawnDistanceMax > 0) continue;
                if (!l.LivesInBiome(biome)) continue;
                if (XenoScenario.IsExtinct(l.name)) continue;
                if (l.activeTime == ActivityTime.Day && !day) continue;
                if (l.activeTime == ActivityTime.Night && day) continue;
                switch (l.habitat)
                {
                    case Habitat.Ground:
                    case Habitat.Flyer:
                        // Points with terrain below 1 m on an ocean body count as water; land
                        // species need amphibious, walkOnWater or swims to stay.
                        if (body.ocean && surf < 1 && !l.amphibious && !l.walkOnWater && !l.swims) continue; // land dwellers stay off open water
                        break;
                    case Habitat.Water:
                        // Needed depth: sessile species need more than min(0.3 × size, 6) m,
                        // others more than 0.6 × size + 1; a size-10 swimmer needs the seafloor at
                        // −7 m or deeper.
                        if (!body.ocean || surf > -(l.sessile ? Math.Min(l.size * 0.3, 6) : (l.size * 0.6 + 1))) continue;
                        break;
                    case Habitat.Underwater:
                        // Seafloor species need more than 0.6 × size + 3 m of water, others 2 ×
                        // size + 2; for size 10 that is 9 m or 22 m.
                        if (!body.ocean || surf > (l.seafloor ? -(l.size * 0.6 + 3) : -(l.size * 2f + 2))) continue;
                        break;
                }
                // The hash value for this body, cell and species must not exceed territoryChance,
                // which gives each species a patchwork of cells where it lives.
                double territory = XenoHash.Cell(body.name, cx, cy, l.name, 0);
                if (territory > l.territoryChance) continue;
                ok.Add(l);
            }
            return ok;
        }

        /// <summary>
        /// Roulette pick weighted by rarity, so a larger rarity is more likely. Rarities 1 and 3
        /// give a total of 4; r = 2.5 leaves 1.5 after the first and −1.5 after the second, which
        /// is picked. Negative rarities count as zero.
        /// </summary>
        private LifeformDef PickSpecies(CelestialBody body, double lat, double lon)
        {
            var ok = CandidatesAt(body, lat, lon);
            if (ok.Count == 0) return null;
            float total = 0f; foreach (var l in ok) total += Mathf.Max(0f, l.rarity);
            if (total <= 0f) return null;
            float r = (float)rng.NextDouble() * total;
            foreach (var l in ok)
            {
                r -= Mathf.Max(0f, l.rarity);
                if (r <= 0f) return l;
            }
            // Reached only when float rounding leaves r just above zero.
            return ok[ok.Count - 1];
        }

        // ---- lair-driven spawning
        // Brings in a lair's resident pack when none of its kind is near,
        // leashed to the lair.
        public void SpawnResidents(LifeformDef def, CelestialBody body,
            double lat, double lon, float leash)
        {
            // The cap here scales by the density multiplier alone, clamped to 0.2–3, not by the
            // biosphere density.
            if (def == null || Load() >= XenoSettings.MaxActiveCreatures
                * Mathf.Clamp(XenoSettings.DensityMultiplier, 0.2f, 3f)) return;
            bool day = Geo.IsDaylight(body, lat, lon);
            if (def.activeTime == ActivityTime.Day && !day) return;
            if (def.activeTime == ActivityTime.Night && day) return;
            // nothing to do if any of its kind is already near
            foreach (var c in Creatures)
                if (c != null && c.def == def && (c.WorldPos
                    - body.GetWorldSurfacePosition(lat, lon, Geo.Terrain(body, lat, lon)))
                        .magnitude < leash * 3f) return;
            // Random.Next excludes its upper bound, hence maxGroup + 1 to make the group size
            // inclusive.
            var got = SpawnGroup(def, body, lat, lon, rng.Next(def.minGroup, def.maxGroup + 1));
            // Home point and leash radius tie the group to the lair and keep it out of Tick's
            // distance despawn.
            foreach (var c in got) { c.homeLat = lat; c.homeLon = lon; c.homeRadius = leash; }
        }

        // ---- spawning
        public void SpawnGroup(LifeformDef def, CelestialBody body, double lat, double lon)
        {
            SpawnGroup(def, body, lat, lon, rng.Next(def.minGroup, def.maxGroup + 1));
        }

        // Spawns n of a species around a point, following the first as a pack.
        public List<CreatureController> SpawnGroup(LifeformDef def, CelestialBody body, double lat, double lon, int n)
        {
            return SpawnGroup(def, body, lat, lon, n, null);
        }

        // variants: comma-separated model filter; null or no match picks any variant.
        public List<CreatureController> SpawnGroup(LifeformDef def, CelestialBody body,
            double lat, double lon, int n, string variants)
        {
            var spawned = new List<CreatureController>();
            CreatureController leader = null;
            // Swarm members are capped by room under MaxSwarmObjects; a full swarm budget returns
            // an empty list.
            if (def.swarm)
            {
                // the cloud is a handful of objects no matter how many bodies it stands for
                int room = XenoCombat.MaxSwarmObjects - SwarmCount();
                if (room <= 0) return spawned;
                n = Mathf.Min(n, room);
            }
            else if (def.colonyHost == null) n = Mathf.Min(n, Mathf.Max(1, XenoSettings.MaxCreatureObjects - WildCount()));
            // Default spread is 2.5 × size with a floor of 2 m: size 0.5 gives 2 m and size 4
            // gives 10 m.
            float spread = def.groupSpread > 0f ? def.groupSpread
                : Mathf.Max(2f, def.size * 2.5f);
            for (int i = 0; i < n; i++)
            {
                double plat = lat, plon = lon;
                Vector2 offset = Vector2.zero;
                if (i > 0)
                {
                    float a = (float)(rng.NextDouble() * Math.PI * 2.0);
                    // later ones may stand further off the lead.
                    float r = spread * (1f + (float)rng.NextDouble() * Mathf.Sqrt(i));
                    offset = new Vector2(Mathf.Cos(a) * r, Mathf.Sin(a) * r);
                    Geo.Offset(body, ref plat, ref plon, offset.x, offset.y);
                }
                var c = Spawn(def, body, plat, plon, variants);
                if (c == null) continue;
                spawned.Add(c);
                // The first successful spawn leads; if the first build fails, the next one leads
                // even though it was placed at an offset.
                if (leader == null) { leader = c; }
                else { c.leader = leader; c.groupOffset = offset; }
            }
            return spawned;
        }

        public CreatureController Spawn(LifeformDef def, CelestialBody body, double lat, double lon)
        {
            return Spawn(def, body, lat, lon, null);
        }

        // Which model a specimen gets: a weighted pick among its variants, limited
        // to the wanted ones when any of them match.
        public ModelInfo PickModel(LifeformDef def, string wanted)
        {
            // A species with one variant or none always uses its main model and ignores the
            // filter.
            if (def.variants.Count <= 1) return def.model;
            var pool = def.variants;
            if (!string.IsNullOrEmpty(wanted))
            {
                var picked = new List<ModelInfo>();
                // Splits on commas and semicolons; a name listed twice adds its model twice and so
                // doubles its weight.
                foreach (string v in wanted.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
                    foreach (var m in def.variants)
                        if (string.Equals(m.variant, v.Trim(), StringComparison.OrdinalIgnoreCase)) picked.Add(m);
                if (picked.Count > 0) pool = picked;
            }
            float total = 0f;
            foreach (var m in pool) total += Mathf.Max(0f, m.weight);
            // With all weights zero, r is zero and the first model in the pool is returned.
            double r = rng.NextDouble() * total;
            foreach (var m in pool) { r -= Mathf.Max(0f, m.weight); if (r <= 0.0) return m; }
            return pool[pool.Count - 1];
        }

        /// <summary>
        /// Carries the chosen variant name out of the try block in Spawn; it is reset at the start
        /// of every call.
        /// </summary>
        private string pickedVariant;

        public CreatureController Spawn(LifeformDef def, CelestialBody body,
            double lat, double lon, string variants)
        {
            pickedVariant = null;
            // The serial goes up even when the build below fails.
            string id = "Xeno_" + def.name + "_" + (serial++);
            GameObject go = null;
            try
            {
                var model = PickModel(def, variants);
                pickedVariant = model != null ? model.variant : null;
                if (model != null) go = ModelRig.Build(def, model, id);
                // Falls back to the procedural body when there is no model or ModelRig.Build
                // returned null.
                if (go == null) go = ProceduralRig.Build(def, id);
            }
            catch (Exception e)
            {
                XenoLog.Error("Failed to build " + def.name + ": " + e.ToString());
                // A half-built object is destroyed and null returned, so callers must skip nulls.
                if (go != null) UnityEngine.Object.Destroy(go);
                return null;
            }
            var ctrl = go.AddComponent<CreatureController>();
            ctrl.variant = pickedVariant ?? "";
            // Each creature gets its own random seed from the shared generator.
            ctrl.Init(def, body, lat, lon, rng.Next());
            Creatures.Add(ctrl);
            XenoLog.Dbg("Spawned " + def.name + " at " + lat.ToString("F4") + "," + lon.ToString("F4"));
            // A colony host brings its colonists along.
            if (def.colony != null && def.colony.def != null)
            {
                // Colonist count is inclusive of colony.max; each colonist runs through Spawn, so
                // a colonist species with its own colony brings colonists too.
                int k = rng.Next(def.colony.min, def.colony.max + 1);
                for (int i = 0; i < k; i++) SpawnColonist(ctrl);
            }
            return ctrl;
        }

        // A colonist of its host, attached to it.
        public CreatureController SpawnColonist(CreatureController host)
        {
            // Returns null when the host is missing or has no colony species.
            if (host == null || host.def.colony == null || host.def.colony.def == null) return null;
            var c = Spawn(host.def.colony.def, host.body, host.lat, host.lon);
            if (c != null) c.AttachToHost(host);
            return c;
        }

        public void DebugSleepAll()
        {
            foreach (var c in Creatures)
                if (c != null && c.def.sleep != null && !c.Ridden && !c.airborne) c.ForceSleep(120f);
        }

        // ---- queries
        public CreatureController NearestCreature(Vector3d pos, float maxRange, out double dist)
        {
            dist = double.MaxValue;
            CreatureController best = null;
            foreach (var c in Creatures)
            {
                if (c == null) continue;
                if (c.state == CreatureState.Underground) continue;
                double d = (c.WorldPos - pos).magnitude;
                // The reach is the larger of maxRange and the species' ObserveRange, so a large
                // species can be found beyond the caller's range; dist stays MaxValue when nothing
                // is found.
                if (d <= Math.Max(maxRange, c.def.ObserveRange) && d < dist) { dist = d; best = c; }
            }
            return best;
        }

        // ---- fossils
        private void UpdateFossils(Vessel v, CelestialBody body)
        {
            // Landmark fossils are left out here and are also exempt from Tick's distance despawn.
            var fossils = XenoDatabase.FossilsOn(body).Where(f => !f.landmark).ToList();
            if (fossils.Count == 0) return;
            double cell = XenoHash.CellSizeDeg(body);
            int cx = (int)Math.Floor(v.latitude / cell), cy = (int)Math.Floor(v.longitude / cell);
            Vector3d obs = v.GetWorldPos3D();

            // Scans the vessel's cell and its eight neighbours.
            for (int dx = -1; dx <= 1; dx++)
                for (int dy = -1; dy <= 1; dy++)
                {
                    int ix = cx + dx, jy = cy + dy;
                    foreach (var f in fossils)
                    {
                        if (f.unique) continue;
                        // A cell holds a fossil when its hash is at or below 0.5 × rarity ×
                        // FossilDensity, clamped to 1: rarity 1 at density 1 gives 0.5.
                        float rate = Mathf.Clamp01(0.5f * f.rarity * XenoSettings.FossilDensity);
                        if (XenoHash.Cell(body.name, ix, jy, "fossil:" + f.name, 0) > rate) continue;
                        // Two more hash values, salted with "fx:" and "fy:", place the site inside
                        // its cell.
                        double lat = (ix + XenoHash.Cell(body.name, ix, jy, "fx:" + f.name, 1)) * cell;
                        double lon = (jy + XenoHash.Cell(body.name, ix, jy, "fy:" + f.name, 2)) * cell;
                        string id = f.name + "@" + body.name + ":" + ix + ":" + jy;
                        if (Sites.ContainsKey(id)) continue;
                        // Once the site cap is reached, placement stops for the whole scan.
                        if (Sites.Count >= XenoSettings.MaxFossilSites) return;
                        Vector3d wp = body.GetWorldSurfacePosition(lat, lon, Geo.Terrain(body, lat, lon));
                        if ((wp - obs).magnitude > XenoSettings.FossilSpawnRadius) continue;
                        if (!f.InBiome(Geo.Biome(body, lat, lon))) continue;
                        // Points on an ocean body below 0.5 m of terrain are taken as sea and get
                        // no site.
                        if (body.ocean && Geo.Terrain(body, lat, lon) < 0.5) continue;
                        // A site already in the scenario's studied list is rebuilt in its studied
                        // state.
                        bool done = XenoScenario.Instance != null && XenoScenario.Instance.StudiedSites.Contains(id);
                        var go = FossilSite.Build(f, "XenoFossil_" + id, done);
                        var fs = go.AddComponent<FossilSite>();
                        fs.Init(f, body, lat, lon, id, done);
                        Sites[id] = fs;
                    }
                }

            // Only an EVA kerbal is told about unstudied sites within 150 m, each one only once.
            if (v.isEVA)
                foreach (var s in Sites.Values)
                {
                    if (s == null || s.studied || notifiedSites.Contains(s.siteId)) continue;
                    double d = (s.WorldPos - obs).magnitude;
                    if (d < 150.0)
                    {
                        notifiedSites.Add(s.siteId);
                        double b = Geo.Bearing(body, v.latitude, v.longitude, s.lat, s.lon);
                        ScreenMessages.PostScreenMessage(string.Format("<color=#C8B08A>Exposed fossil-bearing rock {0:F0} m {1}</color>", d, Geo.CompassName(b)), 5f, ScreenMessageStyle.UPPER_CENTER);
                    }
                }
        }

        public FossilSite NearestSite(Vector3d pos, float maxRange, out double dist)
        {
            dist = double.MaxValue;
            FossilSite best = null;
            foreach (var s in Sites.Values)
            {
                if (s == null) continue;
                // Uses the site's own DistanceTo rather than its WorldPos, and the caller's
                // maxRange alone.
                double d = s.DistanceTo(pos);
                if (d <= maxRange && d < dist) { dist = d; best = s; }
            }
            return best;
        }

        public void DebugSpawnFossil(FossilDef f, Vessel v)
        {
            double lat = v.latitude, lon = v.longitude;
            // Places the site 8 m from the vessel; it ignores the site cap and biome tests and
            // despawns like any non-landmark site.
            Geo.Offset(v.mainBody, ref lat, ref lon, 8, 0);
            string id = f.name + "@debug" + (serial++);
            var go = FossilSite.Build(f, "XenoFossil_" + id, false);
            var fs = go.AddComponent<FossilSite>();
            fs.Init(f, v.mainBody, lat, lon, id, false);
            Sites[id] = fs;
        }
    }
}
