/*
 * Reads every XENO_* and MICROBE config node from the game database into static, name-keyed
 * dictionaries, then cross-links them into biosphere, clade and species trees and other object
 * references. Load is the single entry point: it clears all tables and parses each node type into
 * a def object, skipping entries whose body is not among FlightGlobals.Bodies. It then calls Link
 * (which calls LinkMicrobes), the language, trade and story loaders and LoadTextures, and finally
 * sets Loaded. Parsing stores only raw name strings; Link turns them into references, drops
 * entries whose required references fail, and reports faults through Problem. The public query
 * methods read the filled tables, so they depend on Load having run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Daltarex
{
    /// <summary>
    /// All content loaded from GameData configs. Built once at game load
    /// in dependency order; references are resolved and everything that
    /// fails validation is reported into <see cref="Problems"/>.
    /// </summary>
    public static class XenoDatabase
    {
        /// <summary>
        /// Set to true only as the last step of Load, after linking, the other loaders and texture
        /// loading have finished.
        /// </summary>
        public static bool Loaded;

        /// <summary>
        /// Keyed by each config's name value. A later config with the same name overwrites the
        /// earlier entry through the indexer, and no problem is reported for it.
        /// </summary>
        public static readonly Dictionary<string, BiosphereDef> Biospheres = new Dictionary<string, BiosphereDef>();
        public static readonly Dictionary<string, CladeDef> Clades = new Dictionary<string, CladeDef>();
        public static readonly Dictionary<string, LifeformDef> Lifeforms = new Dictionary<string, LifeformDef>();
        public static readonly Dictionary<string, FossilDef> Fossils = new Dictionary<string, FossilDef>();
        public static readonly Dictionary<string, PanspermiaDef> Panspermia = new Dictionary<string, PanspermiaDef>();
        public static readonly Dictionary<string, LairDef> Lairs = new Dictionary<string, LairDef>();
        public static readonly Dictionary<string, MicrobeDef> Microbes = new Dictionary<string, MicrobeDef>();
        public static readonly Dictionary<string, FeatureDef> Features = new Dictionary<string, FeatureDef>();
        /// <summary>
        /// Validation messages from the current Load. The list is cleared at the start of each
        /// Load, so it only ever reflects the latest pass.
        /// </summary>
        public static readonly List<string> Problems = new List<string>();

        /// <summary>
        /// Canonical biome key used for every biomes list: it removes spaces and underscores, then
        /// lowercases. For example, "Northern Ice_Shelf" becomes "northerniceshelf", and a null or
        /// empty input becomes "". Compare biome names only after both sides have gone through this
        /// method.
        /// </summary>
        public static string NormBiome(string b)
        {
            return string.IsNullOrEmpty(b) ? "" : b.Replace(" ", "").Replace("_", "").ToLowerInvariant();
        }

        /// <summary>
        /// Parses case-insensitively after trimming. Null or empty input returns the fallback
        /// silently. An unparseable value also returns the fallback, but first records a problem
        /// naming the enum type and the raw text.
        /// </summary>
        public static T ParseEnum<T>(string s, T fallback) where T : struct
        {
            if (string.IsNullOrEmpty(s)) return fallback;
            try { return (T)Enum.Parse(typeof(T), s.Trim(), true); }
            catch { Problem("Unknown " + typeof(T).Name + " '" + s + "'"); return fallback; }
        }

        /// <summary>
        /// Every validation fault goes through here, so it is both kept in Problems and written to
        /// the log as a warning.
        /// </summary>
        internal static void Problem(string msg)
        {
            Problems.Add(msg);
            XenoLog.Warn(msg);
        }

        /// <summary>
        /// Splits on commas or semicolons, trims each piece and drops empty ones. For example, "a,
        /// ;b" gives ["a","b"], and null gives an empty array. The range values parsed later
        /// (groupSize, spawnDistance and others) rely on this format.
        /// </summary>
        internal static string[] SplitList(string s)
        {
            return string.IsNullOrEmpty(s) ? new string[0]
                : s.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).Where(x => x.Length > 0).ToArray();
        }

        /// <summary>
        /// Matches either the body's name or its bodyName. It returns null while
        /// FlightGlobals.Bodies is null, so if Load runs before the bodies exist, every body-bound
        /// entry is skipped as "not installed".
        /// </summary>
        internal static CelestialBody FindBody(string name)
        {
            if (string.IsNullOrEmpty(name) || FlightGlobals.Bodies == null) return null;
            return FlightGlobals.Bodies.FirstOrDefault(b => b.name == name || b.bodyName == name);
        }

        /// <summary>
        /// The order matters: all node types are parsed before Link runs, so references between
        /// them can be resolved whatever order the configs appear in. Link must also finish before
        /// the language, trade and story loaders and LoadTextures, since texture loading depends on
        /// microbe placement.
        /// </summary>
        public static void Load()
        {
            // The same readonly dictionary instances are emptied and refilled, so references held
            // elsewhere see the new content after a reload.
            Biospheres.Clear(); Clades.Clear(); Lifeforms.Clear(); Fossils.Clear(); Panspermia.Clear();
            Lairs.Clear(); Microbes.Clear(); Features.Clear(); Problems.Clear();

            // ---- XENO_BIOSPHERE
            foreach (var c in GameDatabase.Instance.GetConfigs("XENO_BIOSPHERE"))
            {
                var n = c.config;
                var b = new BiosphereDef { url = c.url };
                b.name = n.GetValue("name");
                b.body = n.GetValue("body");
                // Name and body are both required. Missing either one is a problem, while an
                // uninstalled body (next line) is only logged at info level and is not treated as
                // an error.
                if (string.IsNullOrEmpty(b.name) || string.IsNullOrEmpty(b.body)) { Problem("XENO_BIOSPHERE missing name/body in " + c.url); continue; }
                if (FindBody(b.body) == null) { XenoLog.Info("Biosphere " + b.name + " skipped: body '" + b.body + "' not installed"); continue; }
                // When no display name is configured, it is built from the body, for example
                // "Ceres Biosphere".
                b.displayName = n.GetValue("displayName") ?? b.body + " Biosphere";
                b.description = n.GetValue("description") ?? "";
                // May be empty or name a clade that does not exist; Link then picks a parentless
                // clade of this biosphere instead.
                b.rootClade = n.GetValue("rootClade");
                n.TryGetValue("spawnDensity", ref b.spawnDensity);
                b.microbeClade = n.GetValue("microbeClade");
                n.TryGetValue("extinct", ref b.extinct);
                Biospheres[b.name] = b;
            }

            // ---- XENO_CLADE
            foreach (var c in GameDatabase.Instance.GetConfigs("XENO_CLADE"))
            {
                var n = c.config;
                // Clades carry no body check here. Their validity depends on their biosphere
                // having loaded, which Link checks.
                var d = new CladeDef();
                d.name = n.GetValue("name");
                if (string.IsNullOrEmpty(d.name)) { Problem("XENO_CLADE without name in " + c.url); continue; }
                d.displayName = n.GetValue("displayName") ?? d.name;
                d.rank = n.GetValue("rank") ?? "Clade";
                d.parent = n.GetValue("parent");
                d.biosphere = n.GetValue("biosphere");
                d.description = n.GetValue("description") ?? "";
                d.era = n.GetValue("era") ?? "";
                n.TryGetValue("revealThreshold", ref d.revealThreshold);
                n.TryGetValue("color", ref d.color);
                n.TryGetValue("grouping", ref d.grouping);
                // Explicit microbe names and category names that LinkMicrobes uses to place
                // microbes under this clade.
                d.microbeNames = SplitList(n.GetValue("microbes"));
                d.microbeCategories = SplitList(n.GetValue("microbeCategories"));
                Clades[d.name] = d;
            }

            // ---- XENO_LIFEFORM
            foreach (var c in GameDatabase.Instance.GetConfigs("XENO_LIFEFORM"))
            {
                var n = c.config;
                var l = new LifeformDef();
                l.name = n.GetValue("name");
                if (string.IsNullOrEmpty(l.name)) { Problem("XENO_LIFEFORM without name in " + c.url); continue; }
                l.body = n.GetValue("body");
                l.celestialBody = FindBody(l.body);
                // Unlike clades, lifeforms are bound directly to a body, and they are dropped at
                // this point when that body is absent.
                if (l.celestialBody == null) { XenoLog.Info("Lifeform " + l.name + " skipped: body '" + l.body + "' not installed"); continue; }
                l.displayName = n.GetValue("displayName") ?? l.name;
                l.scientificName = n.GetValue("scientificName") ?? "";
                l.clade = n.GetValue("clade");
                l.description = n.GetValue("description") ?? "";
                l.silhouette = n.GetValue("silhouette");
                l.portrait = n.GetValue("portrait");
                // Biomes are normalised once here, so runtime biome lookups must use NormBiome
                // keys as well.
                l.biomes = SplitList(n.GetValue("biomes")).Select(NormBiome).ToArray();
                l.habitat = ParseEnum(n.GetValue("habitat"), Habitat.Ground);
                l.temperament = ParseEnum(n.GetValue("temperament"), Temperament.Skittish);
                l.activeTime = ParseEnum(n.GetValue("activeTime"), ActivityTime.Any);
                n.TryGetValue("rarity", ref l.rarity);
                n.TryGetValue("territoryChance", ref l.territoryChance);
                // Accepts "min" or "min,max". For "3,6" the result is min 3 and max 6. For "0"
                // both become 1, because the minimum is clamped to at least 1. For "5,2" the
                // maximum is raised to 5, so max is never below min.
                var grp = n.GetValue("groupSize");
                if (!string.IsNullOrEmpty(grp))
                {
                    var p = SplitList(grp);
                    int mn;
                    if (p.Length > 0 && int.TryParse(p[0], out mn)) l.minGroup = l.maxGroup = Math.Max(1, mn);
                    int mx;
                    if (p.Length > 1 && int.TryParse(p[1], out mx)) l.maxGroup = Math.Max(l.minGroup, mx);
                }
                n.TryGetValue("size", ref l.size);
                n.TryGetValue("speed", ref l.speed);
                n.TryGetValue("fleeSpeed", ref l.fleeSpeed);
                n.TryGetValue("fleeDistance", ref l.fleeDistance);
                n.TryGetValue("alertDistance", ref l.alertDistance);
                n.TryGetValue("observeRange", ref l.observeRange);
                n.TryGetValue("minAltitude", ref l.minAltitude);
                n.TryGetValue("maxAltitude", ref l.maxAltitude);
                n.TryGetValue("scienceValue", ref l.scienceValue);
                // Keeps the altitude band non-inverted; a max below min collapses the band to the
                // single min value.
                if (l.maxAltitude < l.minAltitude) l.maxAltitude = l.minAltitude;

                l.look = ProceduralLook.Parse(n.GetNode("PROCEDURAL"));
                // Model nodes that fail to parse are dropped. The first surviving variant becomes
                // the default model, and with no variants the model is null.
                foreach (var m in n.GetNodes("MODEL")) { var mi = ModelInfo.Parse(m); if (mi != null) l.variants.Add(mi); }
                l.model = l.variants.Count > 0 ? l.variants[0] : null;
                l.flight = FlightInfo.Parse(n.GetNode("FLIGHT"));
                // Flyers always end up with flight data: when no FLIGHT node yields any, a default
                // FlightInfo is used.
                if (l.habitat == Habitat.Flyer && l.flight == null) l.flight = new FlightInfo();
                l.sleep = SleepInfo.Parse(n.GetNode("SLEEP"));
                l.attack = AttackInfo.Parse(n.GetNode("ATTACK"));
                l.health = HealthInfo.Parse(n.GetNode("HEALTH"));
                l.aggro = AggroInfo.Parse(n.GetNode("AGGRO"));
                l.spores = SporeInfo.Parse(n.GetNode("SPORES"));
                l.mount = MountInfo.Parse(n.GetNode("MOUNT"));
                l.harvest = HarvestInfo.Parse(n.GetNode("HARVEST"));
                l.burrow = BurrowInfo.Parse(n.GetNode("BURROW"));
                l.flyby = FlybyInfo.Parse(n.GetNode("FLYBY"));
                l.sounds = SoundInfo.Parse(n.GetNode("SOUNDS"));
                l.throwing = ThrowInfo.Parse(n.GetNode("THROW"));
                l.roar = RoarInfo.Parse(n.GetNode("ROAR"));
                l.stomp = StompInfo.Parse(n.GetNode("STOMP"));
                l.grab = GrabInfo.Parse(n.GetNode("GRAB"));
                n.TryGetValue("bdaTarget", ref l.bdaTarget);
                n.TryGetValue("bdaHeat", ref l.bdaHeat);
                n.TryGetValue("bdaRCS", ref l.bdaRCS);
                // bdaGPS is assigned 1 or 0 only when the key exists and parses as a bool.
                // Otherwise the field keeps its initial value, which lets "not configured" differ
                // from an explicit false.
                bool gpsB = false;
                if (n.HasValue("bdaGPS") && n.TryGetValue("bdaGPS", ref gpsB)) l.bdaGPS = gpsB ? 1 : 0;
                l.light = LightInfo.Parse(n.GetNode("LIGHT"));
                l.leap = LeapInfo.Parse(n.GetNode("LEAP"));
                l.colony = ColonyInfo.Parse(n.GetNode("COLONY"));
                l.hunt = HuntInfo.Parse(n.GetNode("HUNT"));
                l.dragon = DragonInfo.Parse(n.GetNode("DRAGON"));
                l.metamorph = MetamorphInfo.Parse(n.GetNode("METAMORPHOSIS"));
                // Same "min,max" format as groupSize, but clamped to be non-negative instead of at
                // least 1. For example, "-10" gives both 0, and "800,2000" gives 800 to 2000.
                var sd = SplitList(n.GetValue("spawnDistance"));
                float sdf;
                if (sd.Length > 0 && float.TryParse(sd[0], out sdf)) l.spawnDistanceMin = l.spawnDistanceMax = Math.Max(0, sdf);
                float sdf2;
                if (sd.Length > 1 && float.TryParse(sd[1], out sdf2)) l.spawnDistanceMax = Math.Max(l.spawnDistanceMin, sdf2);
                n.TryGetValue("despawnDistance", ref l.despawnDistance);
                n.TryGetValue("maxWadeDepth", ref l.maxWadeDepth);
                n.TryGetValue("farSpawnChance", ref l.farSpawnChance);
                l.farSpawnMessage = n.GetValue("farSpawnMessage") ?? "";
                // Pushes despawning well beyond the spawn ring. With a spawn maximum of 2000 and
                // despawnDistance 2300, 2300 is below 2500, so despawn becomes 3500. With a spawn
                // maximum of 0 the value is left untouched.
                if (l.spawnDistanceMax > 0f && l.despawnDistance < l.spawnDistanceMax + 500f) l.despawnDistance = l.spawnDistanceMax + 1500f;
                l.burst = BurstInfo.Parse(n.GetNode("BURST"));
                foreach (var em in n.GetNodes("EMITTER")) l.emitters.Add(EmitterInfo.Parse(em));
                foreach (var pl in n.GetNodes("PLUME")) l.plumes.Add(PlumeInfo.Parse(pl));
                n.TryGetValue("unique", ref l.unique);
                n.TryGetValue("sessile", ref l.sessile);
                l.guideCategory = n.GetValue("guideCategory");
                n.TryGetValue("seafloor", ref l.seafloor);
                n.TryGetValue("amphibious", ref l.amphibious);
                n.TryGetValue("walkOnWater", ref l.walkOnWater);
                n.TryGetValue("swims", ref l.swims);
                n.TryGetValue("swimSpeed", ref l.swimSpeed);
                n.TryGetValue("waterline", ref l.waterline);
                n.TryGetValue("groupSpread", ref l.groupSpread);
                n.TryGetValue("swarm", ref l.swarm);
                n.TryGetValue("circling", ref l.circling);
                n.TryGetValue("turnRate", ref l.turnRate);
                n.TryGetValue("meander", ref l.meander);
                n.TryGetValue("maxSlope", ref l.maxSlope);
                n.TryGetValue("maxClimbRate", ref l.maxClimbRate);
                // Same "min,max" form, with the minimum clamped to at least 1. For example,
                // "0.5,4" gives 1 to 4.
                var cc = n.GetValue("cruiseChangeTime");
                if (!string.IsNullOrEmpty(cc))
                {
                    var p = SplitList(cc);
                    float a;
                    if (p.Length > 0 && float.TryParse(p[0], out a)) l.cruiseChangeMin = l.cruiseChangeMax = Math.Max(1, a);
                    float bb;
                    if (p.Length > 1 && float.TryParse(p[1], out bb)) l.cruiseChangeMax = Math.Max(l.cruiseChangeMin, bb);
                }
                l.diet = SplitList(n.GetValue("diet"));
                // Only the name of the adult form is stored here; Link resolves it and fills the
                // adult's juveniles list.
                l.lifeStageOf = n.GetValue("lifeStageOf");
                l.lifeStage = n.GetValue("lifeStage") ?? "";
                // Placed after sessile is read from the config, so any BURST node forces the
                // lifeform to be sessile whatever the config says.
                if (l.burst != null) l.sessile = true;
                Lifeforms[l.name] = l;
            }

            // ---- XENO_FOSSIL
            foreach (var c in GameDatabase.Instance.GetConfigs("XENO_FOSSIL"))
            {
                var n = c.config;
                var f = new FossilDef();
                f.name = n.GetValue("name");
                if (string.IsNullOrEmpty(f.name)) { Problem("XENO_FOSSIL without name in " + c.url); continue; }
                f.body = n.GetValue("body");
                f.celestialBody = FindBody(f.body);
                if (f.celestialBody == null) { XenoLog.Info("Fossil " + f.name + " skipped: body '" + f.body + "' not installed"); continue; }
                f.displayName = n.GetValue("displayName") ?? f.name;
                f.description = n.GetValue("description") ?? "";
                f.silhouette = n.GetValue("silhouette");
                f.portrait = n.GetValue("portrait");
                f.kind = n.GetValue("kind");
                f.biomes = SplitList(n.GetValue("biomes")).Select(NormBiome).ToArray();
                // Each entry must name a clade or panspermia event; Link checks this only after
                // invalid panspermia events have been removed.
                f.evidenceFor = SplitList(n.GetValue("evidenceFor"));
                n.TryGetValue("evidence", ref f.evidence);
                f.ageText = n.GetValue("age") ?? "";
                f.form = ParseEnum(n.GetValue("form"), FossilForm.Shell);
                n.TryGetValue("color", ref f.color);
                n.TryGetValue("rarity", ref f.rarity);
                n.TryGetValue("size", ref f.size);
                if (n.HasValue("requiredTrait")) f.requiredTrait = n.GetValue("requiredTrait");
                n.TryGetValue("minLevel", ref f.minLevel);
                n.TryGetValue("studyTime", ref f.studyTime);
                n.TryGetValue("scienceValue", ref f.scienceValue);
                f.model = ModelInfo.Parse(n.GetNode("MODEL"));
                n.TryGetValue("landmark", ref f.landmark);
                n.TryGetValue("unique", ref f.unique);
                // Needs at least two values that both parse; otherwise searchLat and searchLon
                // keep their previous values.
                if (n.HasValue("searchCenter"))
                {
                    var s = SplitList(n.GetValue("searchCenter"));
                    double la, lo;
                    if (s.Length > 1 && double.TryParse(s[0], out la) && double.TryParse(s[1], out lo)) { f.searchLat = la; f.searchLon = lo; }
                }
                n.TryGetValue("searchRadius", ref f.searchRadius);
                n.TryGetValue("footprint", ref f.footprint);
                n.TryGetValue("loadRange", ref f.loadRange);
                n.TryGetValue("discoverRange", ref f.discoverRange);
                n.TryGetValue("studyRange", ref f.studyRange);
                n.TryGetValue("beaconSize", ref f.beaconSize);
                n.TryGetValue("heading", ref f.heading);
                f.discoverMessage = n.GetValue("discoverMessage") ?? "";
                // Each studyPoint needs three numbers, stored in the order given. Entries with
                // fewer values or a non-numeric value are skipped without a problem being
                // recorded.
                foreach (var sp in n.GetValues("studyPoint"))
                {
                    var s = SplitList(sp);
                    float x, z, h;
                    if (s.Length > 2 && float.TryParse(s[0], out x) && float.TryParse(s[1], out z) && float.TryParse(s[2], out h))
                        f.studyPoints.Add(new Vector3(x, z, h));
                }
                Fossils[f.name] = f;
            }

            // ---- XENO_PANSPERMIA
            foreach (var c in GameDatabase.Instance.GetConfigs("XENO_PANSPERMIA"))
            {
                var n = c.config;
                var p = new PanspermiaDef();
                p.name = n.GetValue("name");
                if (string.IsNullOrEmpty(p.name)) { Problem("XENO_PANSPERMIA without name in " + c.url); continue; }
                p.displayName = n.GetValue("displayName") ?? p.name;
                p.description = n.GetValue("description") ?? "";
                p.sourceClade = n.GetValue("sourceClade");
                p.targetBiosphere = n.GetValue("targetBiosphere");
                p.targetClade = n.GetValue("targetClade");
                p.microbeEvidence = SplitList(n.GetValue("microbeEvidence"));
                // The mechanism text defaults to "Impact ejecta" when the config gives none.
                p.mechanism = n.GetValue("mechanism") ?? "Impact ejecta";
                p.ageText = n.GetValue("age") ?? "";
                n.TryGetValue("revealThreshold", ref p.revealThreshold);
                Panspermia[p.name] = p;
            }

            // ---- XENO_LAIR
            foreach (var c in GameDatabase.Instance.GetConfigs("XENO_LAIR"))
            {
                var n = c.config;
                var l = new LairDef();
                l.name = n.GetValue("name");
                l.body = n.GetValue("body");
                // As with biospheres, missing name or body is reported as a problem, while an
                // absent body is only logged at info level.
                if (string.IsNullOrEmpty(l.name) || string.IsNullOrEmpty(l.body)) { Problem("XENO_LAIR missing name/body in " + c.url); continue; }
                l.celestialBody = FindBody(l.body);
                if (l.celestialBody == null) { XenoLog.Info("Lair " + l.name + " skipped: body '" + l.body + "' not installed"); continue; }
                l.displayName = n.GetValue("displayName") ?? l.name;
                l.description = n.GetValue("description") ?? "";
                l.model = n.GetValue("model");
                l.resident = n.GetValue("resident");
                n.TryGetValue("latitude", ref l.latitude);
                n.TryGetValue("longitude", ref l.longitude);
                n.TryGetValue("searchRadius", ref l.searchRadius);
                n.TryGetValue("minAltitude", ref l.minAltitude);
                n.TryGetValue("maxAltitude", ref l.maxAltitude);
                n.TryGetValue("footprint", ref l.footprint);
                n.TryGetValue("sink", ref l.sink);
                n.TryGetValue("heading", ref l.heading);
                n.TryGetValue("loadRange", ref l.loadRange);
                n.TryGetValue("residentRange", ref l.residentRange);
                n.TryGetValue("discoverRange", ref l.discoverRange);
                n.TryGetValue("leash", ref l.leash);
                n.TryGetValue("waypoint", ref l.waypoint);
                n.TryGetValue("scienceValue", ref l.scienceValue);
                l.surveyText = n.GetValue("surveyText") ?? "";
                l.discoverMessage = n.GetValue("discoverMessage") ?? "";
                n.TryGetValue("anomaly", ref l.anomaly);
                n.TryGetValue("underwater", ref l.underwater);
                n.TryGetValue("surveyRadius", ref l.surveyRadius);
                n.TryGetValue("lightsNightOnly", ref l.lightsNightOnly);
                n.TryGetValue("nightAbandoned", ref l.nightAbandoned);
                n.TryGetValue("glowPulse", ref l.glowPulse);
                n.TryGetValue("dayGlow", ref l.dayGlow);
                n.TryGetValue("swayAngle", ref l.swayAngle);
                n.TryGetValue("detailRange", ref l.detailRange);
                n.TryGetValue("detailRangeSmall", ref l.detailRangeSmall);
                n.TryGetValue("catalogueScience", ref l.catalogueScience);
                l.hoard = HoardInfo.Parse(n.GetNode("HOARD"));
                foreach (var fl in n.GetNodes("FLOCK"))
                {
                    // FLOCK sizes use "min,max" with min clamped to 0, so a flock may spawn no
                    // members. For example, "0,3" gives 0 to 3.
                    var f = new LairFlock { lifeform = fl.GetValue("lifeform") };
                    var sz = SplitList(fl.GetValue("size") ?? "");
                    int mn;
                    if (sz.Length > 0 && int.TryParse(sz[0], out mn)) f.min = f.max = Math.Max(0, mn);
                    int mx;
                    if (sz.Length > 1 && int.TryParse(sz[1], out mx)) f.max = Math.Max(f.min, mx);
                    fl.TryGetValue("spread", ref f.spread);
                    f.at = fl.GetValue("at");
                    fl.TryGetValue("leash", ref f.leash);
                    f.variant = fl.GetValue("variant");
                    // A FLOCK without a lifeform is silently discarded; its size and other values
                    // are ignored.
                    if (!string.IsNullOrEmpty(f.lifeform)) l.flocks.Add(f);
                }
                // The forest is given the lair's name, and its lifeform ids are resolved later in
                // Link.
                if (n.HasNode("FOREST")) l.forest = ForestDef.Parse(n.GetNode("FOREST"), l.name);
                n.TryGetValue("conformLift", ref l.conformLift);
                n.TryGetValue("conformRayLift", ref l.conformRayLift);
                n.TryGetValue("conformRefineRange", ref l.conformRefineRange);
                l.residentVariant = n.GetValue("residentVariant");
                n.TryGetValue("clearScatters", ref l.clearScatters);
                n.TryGetValue("scatterClearRadius", ref l.scatterClearRadius);
                if (n.HasValue("doorOpenAnim")) l.doorOpenAnim = n.GetValue("doorOpenAnim");
                if (n.HasValue("doorCloseAnim")) l.doorCloseAnim = n.GetValue("doorCloseAnim");
                if (n.HasValue("entrance")) l.entrance = n.GetValue("entrance");
                if (n.HasValue("den")) l.den = n.GetValue("den");
                if (n.HasValue("pen")) l.pen = n.GetValue("pen");
                l.flock = n.GetValue("flock");
                // Legacy single-flock size, parsed like FLOCK sizes and clamped to at least 0. For
                // example, "2" gives min 2 and max 2.
                var fsz = n.GetValue("flockSize");
                if (!string.IsNullOrEmpty(fsz))
                {
                    var s = SplitList(fsz);
                    int a, bb;
                    if (s.Length > 0 && int.TryParse(s[0], out a)) l.flockMin = l.flockMax = Math.Max(0, a);
                    if (s.Length > 1 && int.TryParse(s[1], out bb)) l.flockMax = Math.Max(l.flockMin, bb);
                }
                Lairs[l.name] = l;
            }

            // ---- XENO_FEATURE
            foreach (var c in GameDatabase.Instance.GetConfigs("XENO_FEATURE"))
            {
                // FeatureDef.Parse does the field reading; a null result is reported as missing
                // name or body.
                var f = FeatureDef.Parse(c.config);
                if (f == null) { Problem("XENO_FEATURE missing name/body in " + c.url); continue; }
                f.url = c.url;
                f.celestialBody = FindBody(f.body);
                if (f.celestialBody == null) { XenoLog.Info("Feature " + f.name + " skipped: body '" + f.body + "' not installed"); continue; }
                // Biomes are read and normalised here from the raw config, overriding whatever
                // Parse set.
                f.biomes = SplitList(c.config.GetValue("biomes")).Select(NormBiome).ToArray();
                Features[f.name] = f;
            }

            // ---- HiveField definitions
            HiveField.LoadDefs();

            // ---- MICROBE
            foreach (var c in GameDatabase.Instance.GetConfigs("MICROBE"))
            {
                var n = c.config;
                var m = new MicrobeDef();
                m.name = n.GetValue("name");
                // Microbes without a name are skipped silently; unlike the XENO_* types, no
                // problem is recorded.
                if (string.IsNullOrEmpty(m.name)) continue;
                // The category is trimmed because LinkMicrobes compares it to clade category lists
                // exactly, apart from case.
                m.category = (n.GetValue("category") ?? "Unknown").Trim();
                m.homePlanet = (n.GetValue("homePlanet") ?? "").Trim();
                m.flavorText = n.GetValue("flavorText") ?? "";
                m.icon = n.GetValue("icon");
                m.hazard = n.GetValue("hazardLevel") ?? "Safe";
                m.situation = n.GetValue("situation") ?? "Any";
                m.biomes = SplitList(n.GetValue("biomes"));
                m.consumes = SplitList(n.GetValue("trophicRelations"));
                n.TryGetValue("scienceValue", ref m.scienceValue);
                Microbes[m.name] = m;
            }

            Link();
            XenoLanguages.Load();
            XenoTrade.Load();
            XenoStory.Load();
            LoadTextures();
            Loaded = true;
            // Counts microbes as placed only when LinkMicrobes assigned them a clade; unplaced
            // ones stay in Microbes but are not counted.
            XenoLog.Info(string.Format(
                "Database: {0} biospheres, {1} clades, {2} lifeforms, {3} fossils, {4} panspermia events, {5} lairs, {6} microbes placed, {7} problems",
                Biospheres.Count, Clades.Count, Lifeforms.Count, Fossils.Count, Panspermia.Count, Lairs.Count, Microbes.Values.Count(m => m.parentClade != null), Problems.Count));
        }

        /// <summary>
        /// Turns stored names into object references. Entries whose required link fails are
        /// removed: clades without a loaded biosphere, lifeforms without a clade, and panspermia
        /// events without a source or target. Optional links that fail are nulled and reported, and
        /// the entry is kept.
        /// </summary>
        static void Link()
        {
            // A feature whose attracted species did not load keeps the feature and is logged at
            // info level only.
            foreach (var f in Features.Values)
                if (!string.IsNullOrEmpty(f.attracts) && !Lifeforms.TryGetValue(f.attracts, out f.attractDef))
                    XenoLog.Info("Feature " + f.name + ": attracted species '" + f.attracts + "' not loaded");
            // clades
            foreach (var c in Clades.Values.ToList())
            {
                // An absent biosphere usually means its body is not installed, so it is only
                // logged. A clade that names no biosphere at all is a config error and is recorded
                // as a problem.
                if (string.IsNullOrEmpty(c.biosphere) || !Biospheres.ContainsKey(c.biosphere))
                {
                    if (!string.IsNullOrEmpty(c.biosphere)) XenoLog.Info("Clade " + c.name + " skipped: biosphere '" + c.biosphere + "' not loaded");
                    else Problem("Clade " + c.name + " has no biosphere");
                    Clades.Remove(c.name);
                    continue;
                }
            }
            foreach (var c in Clades.Values)
            {
                if (string.IsNullOrEmpty(c.parent)) continue;
                CladeDef p;
                // A parent is accepted only when it exists and belongs to the same biosphere,
                // which keeps each biosphere's clade tree self-contained.
                if (Clades.TryGetValue(c.parent, out p) && p.biosphere == c.biosphere) { c.parentClade = p; p.childClades.Add(c); }
                else Problem("Clade " + c.name + ": parent '" + c.parent + "' not found in same biosphere");
            }
            // Depth is the number of ancestors: a root has 0, its child 1, a grandchild 2. The
            // seen set detects loops. For example, if A's parent is B and B's parent is A, walking
            // from A reaches A again, so A is detached from B and gets depth 0. B then walks only
            // to A and gets depth 1.
            foreach (var c in Clades.Values)
            {
                int d = 0;
                var seen = new HashSet<CladeDef> { c };
                for (var p = c.parentClade; p != null; p = p.parentClade)
                {
                    if (!seen.Add(p)) { Problem("Clade cycle at " + c.name); c.parentClade.childClades.Remove(c); c.parentClade = null; d = 0; break; }
                    d++;
                }
                c.depth = d;
            }
            // When rootClade is missing or unknown, the first parentless clade of that biosphere
            // found while enumerating the dictionary becomes the root.
            foreach (var b in Biospheres.Values)
            {
                if (string.IsNullOrEmpty(b.rootClade) || !Clades.ContainsKey(b.rootClade))
                {
                    var roots = Clades.Values.FirstOrDefault(c => c.biosphere == b.name && c.parentClade == null);
                    if (roots != null) b.rootClade = roots.name; else Problem("Biosphere " + b.name + " has no root clade");
                }
            }
            // lifeforms
            foreach (var l in Lifeforms.Values.ToList())
            {
                CladeDef c;
                if (!string.IsNullOrEmpty(l.clade) && Clades.TryGetValue(l.clade, out c)) { l.parentClade = c; c.species.Add(l); }
                else { Problem("Lifeform " + l.name + ": clade '" + l.clade + "' not found; removed"); Lifeforms.Remove(l.name); }
            }
            // panspermia
            foreach (var p in Panspermia.Values.ToList())
            {
                // A null name is replaced by "" so that TryGetValue fails normally and leaves the
                // reference null.
                Clades.TryGetValue(p.sourceClade ?? "", out p.source);
                Biospheres.TryGetValue(p.targetBiosphere ?? "", out p.target);
                if (p.source == null || p.target == null) { XenoLog.Info("Panspermia " + p.name + " skipped (source clade or target biosphere not loaded)"); Panspermia.Remove(p.name); continue; }
                // A targetClade from a different biosphere is rejected in the same way as one that
                // does not exist.
                if (!string.IsNullOrEmpty(p.targetClade))
                {
                    if (!Clades.TryGetValue(p.targetClade, out p.targetCladeDef) || p.targetCladeDef.biosphere != p.target.name)
                    { Problem("Panspermia " + p.name + ": targetClade '" + p.targetClade + "' not found in " + p.target.name); p.targetCladeDef = null; }
                }
                // With no valid target clade, the event falls back to the target biosphere's root
                // clade. If that cannot be resolved, targetCladeDef stays null.
                if (p.targetCladeDef == null) Clades.TryGetValue(p.target.rootClade ?? "", out p.targetCladeDef);
            }
            // life stages
            foreach (var l in Lifeforms.Values)
            {
                if (string.IsNullOrEmpty(l.lifeStageOf)) continue;
                LifeformDef a;
                // Links both ways: the juvenile points to its adult, and the adult lists its
                // juveniles.
                if (Lifeforms.TryGetValue(l.lifeStageOf, out a)) { l.adultDef = a; a.juveniles.Add(l); }
                else Problem("Lifeform " + l.name + ": lifeStageOf '" + l.lifeStageOf + "' not found");
            }
            foreach (var l in Lifeforms.Values)
            {
                if (l.metamorph == null) continue;
                // A failed METAMORPHOSIS target removes the whole metamorphosis block from the
                // lifeform.
                if (!Lifeforms.TryGetValue(l.metamorph.into, out l.metamorph.intoDef)) { Problem("Lifeform " + l.name + ": METAMORPHOSIS into '" + l.metamorph.into + "' not found"); l.metamorph = null; }
            }
            foreach (var l in Lifeforms.Values)
            {
                if (l.colony == null) continue;
                // The colony species must resolve to a different lifeform, which is then marked
                // with this lifeform as its host. A self-reference ends up in the same "not found"
                // branch and clears the colony.
                if (Lifeforms.TryGetValue(l.colony.species, out l.colony.def) && l.colony.def != l) l.colony.def.colonyHost = l;
                else { Problem("Lifeform " + l.name + ": COLONY species '" + l.colony.species + "' not found"); l.colony = null; }
            }
            foreach (var l in Lifeforms.Values)
            {
                if (l.hunt == null) continue;
                // Hunting requires a prey that exists and is not the hunter itself; otherwise the
                // hunt block is cleared.
                if (!Lifeforms.TryGetValue(l.hunt.prey, out l.hunt.def) || l.hunt.def == l)
                { Problem("Lifeform " + l.name + ": HUNT prey '" + l.hunt.prey + "' not found"); l.hunt = null; }
            }

            // Runs after clade depths are computed, because LinkMicrobes picks the deepest
            // matching clade.
            LinkMicrobes();

            // lairs
            foreach (var l in Lairs.Values.ToList())
            {
                // Lair references that fail are reported, but the lair is kept with the unresolved
                // reference left unset.
                if (!string.IsNullOrEmpty(l.resident) && !Lifeforms.TryGetValue(l.resident, out l.residentDef))
                    Problem("Lair " + l.name + ": resident '" + l.resident + "' not found");
                if (!string.IsNullOrEmpty(l.flock) && !Lifeforms.TryGetValue(l.flock, out l.flockDef))
                    Problem("Lair " + l.name + ": flock '" + l.flock + "' not found");
                foreach (var f in l.flocks)
                    if (!Lifeforms.TryGetValue(f.lifeform, out f.def))
                        Problem("Lair " + l.name + ": FLOCK lifeform '" + f.lifeform + "' not found");
                if (l.forest != null)
                {
                    // The resolver returns null for unknown ids after recording a problem that
                    // names this lair.
                    var lairName = l.name;
                    l.forest.Link(id =>
                    {
                        LifeformDef d;
                        if (Lifeforms.TryGetValue(id, out d)) return d;
                        Problem("Lair " + lairName + ": FOREST lifeform '" + id + "' not found");
                        return null;
                    });
                }
            }

            // fossils
            foreach (var f in Fossils.Values)
                foreach (var e in f.evidenceFor)
                    if (!Clades.ContainsKey(e) && !Panspermia.ContainsKey(e))
                        Problem("Fossil " + f.name + ": evidenceFor '" + e + "' is not a known clade or panspermia event");
        }

        /// <summary>
        /// Microbe analysis archive: place every microbe under a clade (by
        /// explicit list, by category, or by home planet). Microbes found on
        /// bodies without a biosphere are kept but unclassified.
        /// </summary>
        static void LinkMicrobes()
        {
            // Explicit names from clade lists are placed first and win. Duplicates are reported
            // and keep the first clade that claimed the microbe, in dictionary enumeration order.
            if (Microbes.Count == 0) return;
            foreach (var c in Clades.Values)
                foreach (var nm in c.microbeNames)
                {
                    MicrobeDef m;
                    if (!Microbes.TryGetValue(nm, out m)) { XenoLog.Info("Clade " + c.name + ": microbe '" + nm + "' not installed"); continue; }
                    if (m.parentClade != null) { Problem("Microbe '" + nm + "' is listed by both " + m.parentClade.name + " and " + c.name); continue; }
                    m.parentClade = c;
                    c.microbes.Add(m);
                }
            // Microbes not yet placed are matched to a biosphere whose body equals their home
            // planet, ignoring case.
            foreach (var m in Microbes.Values)
            {
                if (m.parentClade != null || !m.IsLife) continue;
                // Prefer the deepest clade in the home biosphere that names
                // the specimen's category.
                var biosphere = Biospheres.Values.FirstOrDefault(b => string.Equals(b.body, m.homePlanet, StringComparison.OrdinalIgnoreCase));
                if (biosphere == null) continue;
                CladeDef c = null;
                // Picks the deepest matching clade, using a strict comparison so the first one
                // found wins among clades of equal depth. For example, a Phylum at depth 1 and a
                // Genus at depth 3 that both list the category result in the Genus.
                foreach (var d in Clades.Values)
                    if (d.biosphere == biosphere.name && d.microbeCategories.Any(k => string.Equals(k, m.category, StringComparison.OrdinalIgnoreCase)))
                        if (c == null || d.depth > c.depth) c = d;
                // Fallback: the biosphere's configured microbeClade. Without one, the microbe
                // stays unplaced.
                if (c == null && !string.IsNullOrEmpty(biosphere.microbeClade)) Clades.TryGetValue(biosphere.microbeClade, out c);
                if (c != null) { m.parentClade = c; c.microbes.Add(m); }
            }
        }

        /// <summary>
        /// Recursive pre-order walk: the clade's own microbes first, then each child subtree in
        /// list order. It follows childClades, so termination relies on the child lists having no
        /// loops.
        /// </summary>
        public static IEnumerable<MicrobeDef> AllMicrobesUnder(CladeDef c)
        {
            foreach (var m in c.microbes) yield return m;
            foreach (var ch in c.childClades)
                foreach (var m in AllMicrobesUnder(ch)) yield return m;
        }

        /// <summary>
        /// Only placed microbes that have an icon path get a texture; unplaced ones keep no
        /// iconTex.
        /// </summary>
        static void LoadTextures()
        {
            foreach (var m in Microbes.Values)
                if (m.parentClade != null && !string.IsNullOrEmpty(m.icon))
                    m.iconTex = GameDatabase.Instance.GetTexture(m.icon, false);
        }

        /// <summary>
        /// Linear scan matching the biosphere's body to either body name; it returns the first
        /// match, or null for a null body or no match.
        /// </summary>
        public static BiosphereDef BiosphereFor(CelestialBody body)
        {
            if (body == null) return null;
            foreach (var b in Biospheres.Values)
                if (b.body == body.name || b.body == body.bodyName) return b;
            return null;
        }

        /// <summary>
        /// A deferred query comparing body references, so it reflects the Lifeforms table at the
        /// time it is enumerated.
        /// </summary>
        public static IEnumerable<LifeformDef> SpeciesOn(CelestialBody body)
        {
            return Lifeforms.Values.Where(l => l.celestialBody == body);
        }

        /// <summary>
        /// Unlike SpeciesOn and FossilsOn, this copies the result into a list right away.
        /// </summary>
        public static List<FeatureDef> FeaturesOn(CelestialBody body)
        {
            return Features.Values.Where(f => f.celestialBody == body).ToList();
        }

        public static IEnumerable<FossilDef> FossilsOn(CelestialBody body)
        {
            return Fossils.Values.Where(f => f.celestialBody == body);
        }

        /// <summary>
        /// Same pre-order walk as AllMicrobesUnder, yielding the species of the clade and then
        /// those of all its descendants.
        /// </summary>
        public static IEnumerable<LifeformDef> AllSpeciesUnder(CladeDef c)
        {
            foreach (var s in c.species) yield return s;
            foreach (var ch in c.childClades)
                foreach (var s in AllSpeciesUnder(ch)) yield return s;
        }

        /// <summary>
        /// Includes every clade of the biosphere at all depths, not only the root, in dictionary
        /// enumeration order.
        /// </summary>
        public static IEnumerable<CladeDef> CladesOf(BiosphereDef b)
        {
            return Clades.Values.Where(c => c.biosphere == b.name);
        }
    }
}
