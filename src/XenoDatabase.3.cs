/*
 * Builds an in-memory catalogue of alien life from game config nodes and answers lookups against
 * it. Load clears every table, parses each config type in turn into name-keyed definitions, and
 * skips entries whose body is not present. It then calls Link to turn names into object references
 * and LoadTextures to fetch microbe icons, and finally sets Loaded. Link and LinkMicrobes prune
 * entries whose required links fail: a surviving clade has a loaded biosphere, a surviving
 * lifeform has a clade, and a surviving panspermia event has both its source clade and its target
 * biosphere. Problems collects the warnings raised while parsing and linking, and the query
 * helpers at the end only read the finished tables.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Daltarex
{
    /// <summary>
    /// All loaded game data, read from the game's config nodes;
    /// defaults are applied here so every consumer can assume a value exists.
    /// </summary>
    public static class XenoDatabase
    {
        /// <summary>
        /// Every table is keyed by the definition's name value. A later config with the same name
        /// replaces the earlier one through the indexer, and no warning is given.
        /// </summary>
        public static readonly Dictionary<string, BiosphereDef>   Biospheres = new Dictionary<string, BiosphereDef>();
        public static readonly Dictionary<string, CladeDef>       Clades     = new Dictionary<string, CladeDef>();
        public static readonly Dictionary<string, LifeformDef>    Lifeforms  = new Dictionary<string, LifeformDef>();
        public static readonly Dictionary<string, FossilDef>       Fossils    = new Dictionary<string, FossilDef>();
        public static readonly Dictionary<string, PanspermiaDef>   Panspermia = new Dictionary<string, PanspermiaDef>();
        public static readonly Dictionary<string, LairDef>         Lairs      = new Dictionary<string, LairDef>();
        public static readonly Dictionary<string, MicrobeDef>      Microbes   = new Dictionary<string, MicrobeDef>();
        public static readonly Dictionary<string, FeatureDef> Features = new Dictionary<string, FeatureDef>();
        /// <summary>
        /// Warnings from unparsable or dangling config, cleared at the start of each Load. Skips
        /// caused only by an absent body go to the info log instead and are not counted here.
        /// </summary>
        public static readonly List<string> Problems = new List<string>();
        /// <summary>
        /// Set true once parsing, linking and texture loading have all finished.
        /// </summary>
        public static bool Loaded;

        /// <summary>
        /// Produces the biome key used for every lifeform, fossil and feature biome list. Spaces
        /// and underscores are removed and the rest is lowercased, so "Lowland Plains",
        /// "lowland_plains" and "LowlandPlains" all become "lowlandplains". Null or empty input
        /// gives an empty string.
        /// </summary>
        public static string NormBiome(string b)
        {
            if (string.IsNullOrEmpty(b)) return string.Empty;
            return b.Replace(" ", string.Empty).Replace("_", string.Empty).ToLowerInvariant();
        }

        /// <summary>
        /// Parses case-insensitively after trimming. A missing or empty value falls back silently.
        /// A value that matches no member is recorded as an "Unknown &lt;EnumName&gt;" problem and
        /// also falls back, so the caller always gets a usable value.
        /// </summary>
        public static T ParseEnum<T>(string s, T fallback) where T : struct
        {
            if (string.IsNullOrEmpty(s)) return fallback;
            try { return (T)Enum.Parse(typeof(T), s.Trim(), true); }
            catch { Problem("Unknown " + typeof(T).Name + " '" + s + "'"); return fallback; }
        }

        /// <summary>
        /// Every problem goes both to Problems, for the count in the load summary, and to the
        /// warning log.
        /// </summary>
        static void Problem(string msg)
        {
            Problems.Add(msg);
            XenoLog.Warn(msg);
        }

        /// <summary>
        /// Splits on commas or semicolons, trims each piece and drops blanks, so "a, b;;c ,"
        /// becomes ["a","b","c"]. Null or empty input gives an empty array, never null, so callers
        /// can check Length or iterate without a null test.
        /// </summary>
        static string[] SplitList(string s)
        {
            if (string.IsNullOrEmpty(s)) return new string[0];
            return s.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(x => x.Trim()).Where(x => x.Length > 0).ToArray();
        }

        /// <summary>
        /// Resolves a body by either of its two names. When the body list is not available, every
        /// lookup returns null and each body-bound definition is then skipped as not installed, so
        /// Load has to run after the bodies exist.
        /// </summary>
        static CelestialBody FindBody(string name)
        {
            if (string.IsNullOrEmpty(name) || FlightGlobals.Bodies == null) return null;
            return FlightGlobals.Bodies.FirstOrDefault(b => b.name == name || b.bodyName == name);
        }

        /// <summary>
        /// Rebuilds all tables from scratch. Each section only reads config, and cross-references
        /// stay as strings until Link runs at the end, which is why definitions can name things
        /// declared in any order or any file.
        /// </summary>
        public static void Load()
        {
            // Clearing first makes a repeated Load rebuild the tables instead of merging with
            // stale entries.
            Biospheres.Clear(); Clades.Clear(); Lifeforms.Clear(); Fossils.Clear(); Panspermia.Clear(); Lairs.Clear(); Microbes.Clear(); Features.Clear(); Problems.Clear();

            // ---------------- biospheres ----------------
            foreach (UrlDir.UrlConfig u in GameDatabase.Instance.GetConfigs("XENO_BIOSPHERE"))
            {
                ConfigNode n = u.config;
                BiosphereDef b = new BiosphereDef { url = u.url };
                b.name = n.GetValue("name");
                b.body = n.GetValue("body");
                // A biosphere with no name or body is a problem. One whose body is merely absent
                // is logged at info level only and does not count toward Problems.
                if (string.IsNullOrEmpty(b.name) || string.IsNullOrEmpty(b.body))
                {
                    Problem("XENO_BIOSPHERE missing name/body in " + u.url);
                    continue;
                }
                if (FindBody(b.body) == null)
                {
                    XenoLog.Info("Biosphere " + b.name + " skipped: body '" + b.body + "' not installed");
                    continue;
                }
                // With no displayName, a body value of "Minor" gives "Minor Biosphere".
                b.displayName = n.GetValue("displayName") ?? (b.body + " Biosphere");
                b.description = n.GetValue("description") ?? string.Empty;
                b.rootClade = n.GetValue("rootClade");
                // The default for TryGetValue fields is whatever value the field holds before this
                // call, unlike the GetValue lines, which supply their fallback with ??.
                n.TryGetValue("spawnDensity", ref b.spawnDensity);
                b.microbeClade = n.GetValue("microbeClade");
                n.TryGetValue("extinct", ref b.extinct);
                Biospheres[b.name] = b;
            }

            // ---------------- clades ----------------
            foreach (UrlDir.UrlConfig u in GameDatabase.Instance.GetConfigs("XENO_CLADE"))
            {
                ConfigNode n = u.config;
                CladeDef c = new CladeDef();
                c.name = n.GetValue("name");
                // Clades need only a name here. Their biosphere is checked in Link, after
                // biospheres on absent bodies have already been left out.
                if (string.IsNullOrEmpty(c.name)) { Problem("XENO_CLADE without name in " + u.url); continue; }
                c.displayName = n.GetValue("displayName") ?? c.name;
                c.rank = n.GetValue("rank") ?? "Clade";
                c.parent = n.GetValue("parent");
                c.biosphere = n.GetValue("biosphere");
                c.description = n.GetValue("description") ?? string.Empty;
                c.era = n.GetValue("era") ?? string.Empty;
                n.TryGetValue("revealThreshold", ref c.revealThreshold);
                n.TryGetValue("color", ref c.color);
                n.TryGetValue("grouping", ref c.grouping);
                // Both lists stay as raw names and are matched later by LinkMicrobes: microbes
                // names specific microbes, and microbeCategories names categories used for the
                // native fallback.
                c.microbeNames = SplitList(n.GetValue("microbes"));
                c.microbeCategories = SplitList(n.GetValue("microbeCategories"));
                Clades[c.name] = c;
            }

            // ---------------- lifeforms ----------------
            foreach (UrlDir.UrlConfig u in GameDatabase.Instance.GetConfigs("XENO_LIFEFORM"))
            {
                ConfigNode n = u.config;
                LifeformDef l = new LifeformDef();
                l.name = n.GetValue("name");
                if (string.IsNullOrEmpty(l.name)) { Problem("XENO_LIFEFORM without name in " + u.url); continue; }
                l.body = n.GetValue("body");
                // The resolved body is kept on the definition, and SpeciesOn compares against it
                // by reference.
                l.celestialBody = FindBody(l.body);
                if (l.celestialBody == null)
                {
                    XenoLog.Info("Lifeform " + l.name + " skipped: body '" + l.body + "' not installed");
                    continue;
                }
                l.displayName = n.GetValue("displayName") ?? l.name;
                l.scientificName = n.GetValue("scientificName") ?? string.Empty;
                l.clade = n.GetValue("clade");
                l.description = n.GetValue("description") ?? string.Empty;
                l.silhouette = n.GetValue("silhouette");
                l.portrait = n.GetValue("portrait");
                // Biomes are normalised once here, so later matching ignores spaces, underscores
                // and case.
                l.biomes = SplitList(n.GetValue("biomes")).Select(NormBiome).ToArray();
                // Absent or unparsable values default to Ground, Skittish and Any.
                l.habitat = ParseEnum(n.GetValue("habitat"), Habitat.Ground);
                l.temperament = ParseEnum(n.GetValue("temperament"), Temperament.Skittish);
                l.activeTime = ParseEnum(n.GetValue("activeTime"), ActivityTime.Any);
                n.TryGetValue("rarity", ref l.rarity);
                n.TryGetValue("territoryChance", ref l.territoryChance);
                // groupSize is "min, max" or a single number. "3, 8" gives 3 to 8, "4" gives
                // exactly 4, "0" is raised to 1, and "5, 2" gives 5 to 5 because the maximum never
                // drops below the minimum. An unparsable first value leaves minGroup as it was,
                // and the second value is still clamped against it.
                string gs = n.GetValue("groupSize");
                if (!string.IsNullOrEmpty(gs))
                {
                    string[] g = SplitList(gs);
                    int tmp;
                    if (g.Length > 0 && int.TryParse(g[0], out tmp)) l.minGroup = l.maxGroup = Math.Max(1, tmp);
                    if (g.Length > 1 && int.TryParse(g[1], out tmp)) l.maxGroup = Math.Max(l.minGroup, tmp);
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
                // Keeps the altitude band from being inverted: with min 100 and max 50, max
                // becomes 100.
                if (l.maxAltitude < l.minAltitude) l.maxAltitude = l.minAltitude;
                // GetNode yields null when the block is absent, and the sub-block parsers may
                // return null, as the Flyer check below allows for FLIGHT.
                l.look = ProceduralLook.Parse(n.GetNode("PROCEDURAL"));
                l.model = ModelInfo.Parse(n.GetNode("MODEL"));
                l.flight = FlightInfo.Parse(n.GetNode("FLIGHT"));
                // A Flyer always ends up with a flight block, defaulted when the config omits
                // FLIGHT.
                if (l.habitat == Habitat.Flyer && l.flight == null) l.flight = new FlightInfo();
                l.sleep = SleepInfo.Parse(n.GetNode("SLEEP"));
                l.attack = AttackInfo.Parse(n.GetNode("ATTACK"));
                l.mount = MountInfo.Parse(n.GetNode("MOUNT"));
                l.burrow = BurrowInfo.Parse(n.GetNode("BURROW"));
                l.flyby = FlybyInfo.Parse(n.GetNode("FLYBY"));
                l.sounds = SoundInfo.Parse(n.GetNode("SOUNDS"));
                l.throwing = ThrowInfo.Parse(n.GetNode("THROW"));
                l.roar = RoarInfo.Parse(n.GetNode("ROAR"));
                l.light = LightInfo.Parse(n.GetNode("LIGHT"));
                l.leap = LeapInfo.Parse(n.GetNode("LEAP"));
                l.colony = ColonyInfo.Parse(n.GetNode("COLONY"));
                l.metamorph = MetamorphInfo.Parse(n.GetNode("METAMORPHOSIS"));
                // spawnDistance follows the same "min, max" pattern with a floor of 0: "200, 800"
                // gives 200 to 800, and "-50" gives 0 to 0.
                string[] sd = SplitList(n.GetValue("spawnDistance"));
                float tmpF;
                if (sd.Length > 0 && float.TryParse(sd[0], out tmpF)) l.spawnDistanceMin = l.spawnDistanceMax = Math.Max(0f, tmpF);
                if (sd.Length > 1 && float.TryParse(sd[1], out tmpF)) l.spawnDistanceMax = Math.Max(l.spawnDistanceMin, tmpF);
                n.TryGetValue("despawnDistance", ref l.despawnDistance);
                n.TryGetValue("maxWadeDepth", ref l.maxWadeDepth);
                n.TryGetValue("farSpawnChance", ref l.farSpawnChance);
                l.farSpawnMessage = n.GetValue("farSpawnMessage") ?? string.Empty;
                // When despawnDistance sits less than 500 beyond the farthest spawn distance, it
                // is pushed to 1500 beyond it. For a maximum of 800, any despawnDistance under
                // 1300 becomes 2300, while 1400 is kept. With spawnDistanceMax at 0 nothing is
                // adjusted.
                if (l.spawnDistanceMax > 0 && l.despawnDistance < l.spawnDistanceMax + 500f)
                    l.despawnDistance = l.spawnDistanceMax + 1500f; // hysteresis gap
                l.burst = BurstInfo.Parse(n.GetNode("BURST"));
                // Every EMITTER node and every PLUME node adds one entry, so a lifeform may have
                // several of each.
                foreach (ConfigNode em in n.GetNodes("EMITTER"))
                    l.emitters.Add(EmitterInfo.Parse(em));
                foreach (ConfigNode pn in n.GetNodes("PLUME"))
                    l.plumes.Add(PlumeInfo.Parse(pn));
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
                n.TryGetValue("circling", ref l.circling);
                n.TryGetValue("turnRate", ref l.turnRate);
                n.TryGetValue("maxClimbRate", ref l.maxClimbRate);
                // cruiseChangeTime is a "min, max" pair with a floor of 1: "0.5" gives 1 to 1, and
                // "10, 30" gives 10 to 30.
                string ccr = n.GetValue("cruiseChangeTime");
                if (!string.IsNullOrEmpty(ccr))
                {
                    string[] ccA = SplitList(ccr);
                    float ftc;
                    if (ccA.Length > 0 && float.TryParse(ccA[0], out ftc)) l.cruiseChangeMin = l.cruiseChangeMax = Math.Max(1f, ftc);
                    if (ccA.Length > 1 && float.TryParse(ccA[1], out ftc)) l.cruiseChangeMax = Math.Max(l.cruiseChangeMin, ftc);
                }
                l.diet = SplitList(n.GetValue("diet"));
                l.lifeStageOf = n.GetValue("lifeStageOf");
                l.lifeStage = n.GetValue("lifeStage") ?? string.Empty;
                // Runs after the sessile key has been read, so a BURST block overrides an explicit
                // sessile = false.
                if (l.burst != null) l.sessile = true; // bursting things never move voluntarily
                // Lifeforms are stored even when their clade name is unknown; Link removes those
                // afterwards.
                Lifeforms[l.name] = l;
            }

            // ---------------- fossils ----------------
            foreach (UrlDir.UrlConfig u in GameDatabase.Instance.GetConfigs("XENO_FOSSIL"))
            {
                ConfigNode n = u.config;
                FossilDef f = new FossilDef();
                f.name = n.GetValue("name");
                if (string.IsNullOrEmpty(f.name)) { Problem("XENO_FOSSIL without name in " + u.url); continue; }
                f.body = n.GetValue("body");
                f.celestialBody = FindBody(f.body);
                if (f.celestialBody == null) { XenoLog.Info("Fossil " + f.name + " skipped: body '" + f.body + "' not installed"); continue; }
                f.displayName = n.GetValue("displayName") ?? f.name;
                f.description = n.GetValue("description") ?? string.Empty;
                f.silhouette = n.GetValue("silhouette");
                f.portrait = n.GetValue("portrait");
                f.kind = n.GetValue("kind");
                f.biomes = SplitList(n.GetValue("biomes")).Select(NormBiome).ToArray();
                f.evidenceFor = SplitList(n.GetValue("evidenceFor"));
                n.TryGetValue("evidence", ref f.evidence);
                f.ageText = n.GetValue("age") ?? string.Empty;
                f.form = ParseEnum(n.GetValue("form"), FossilForm.Shell);
                n.TryGetValue("color", ref f.color);
                n.TryGetValue("rarity", ref f.rarity);
                n.TryGetValue("size", ref f.size);
                // requiredTrait is assigned only when the key is present, otherwise the field
                // keeps its initial value.
                if (n.HasValue("requiredTrait")) f.requiredTrait = n.GetValue("requiredTrait");
                n.TryGetValue("minLevel", ref f.minLevel);
                n.TryGetValue("studyTime", ref f.studyTime);
                n.TryGetValue("scienceValue", ref f.scienceValue);
                f.model = ModelInfo.Parse(n.GetNode("MODEL"));
                n.TryGetValue("landmark", ref f.landmark);
                n.TryGetValue("unique", ref f.unique);
                // Needs two parseable numbers, latitude then longitude; anything less leaves both
                // coordinates untouched. "10.5, -20" sets 10.5 and -20.
                if (n.HasValue("searchCenter"))
                {
                    string[] c = SplitList(n.GetValue("searchCenter"));
                    double la, lo;
                    if (c.Length > 1 && double.TryParse(c[0], out la) && double.TryParse(c[1], out lo)) { f.searchLat = la; f.searchLon = lo; }
                }
                n.TryGetValue("searchRadius", ref f.searchRadius);
                n.TryGetValue("footprint", ref f.footprint);
                n.TryGetValue("loadRange", ref f.loadRange);
                n.TryGetValue("discoverRange", ref f.discoverRange);
                n.TryGetValue("studyRange", ref f.studyRange);
                n.TryGetValue("beaconSize", ref f.beaconSize);
                n.TryGetValue("heading", ref f.heading);
                f.discoverMessage = n.GetValue("discoverMessage") ?? string.Empty;
                // Each studyPoint value is one "x, y, z" point. Entries with fewer than three
                // parseable numbers are dropped silently, and components beyond the third are
                // ignored.
                foreach (string sp in n.GetValues("studyPoint"))
                {
                    string[] p = SplitList(sp); float px, py, pz;
                    if (p.Length > 2 && float.TryParse(p[0], out px) && float.TryParse(p[1], out py) && float.TryParse(p[2], out pz))
                        f.studyPoints.Add(new Vector3(px, py, pz));
                }
                Fossils[f.name] = f;
            }

            // ---------------- panspermia events ----------------
            foreach (UrlDir.UrlConfig u in GameDatabase.Instance.GetConfigs("XENO_PANSPERMIA"))
            {
                ConfigNode n = u.config;
                PanspermiaDef p = new PanspermiaDef();
                p.name = n.GetValue("name");
                // Panspermia events are not tied to a body; whether their source and target exist
                // is decided in Link.
                if (string.IsNullOrEmpty(p.name)) { Problem("XENO_PANSPERMIA without name in " + u.url); continue; }
                p.displayName = n.GetValue("displayName") ?? p.name;
                p.description = n.GetValue("description") ?? string.Empty;
                p.sourceClade = n.GetValue("sourceClade");
                p.targetBiosphere = n.GetValue("targetBiosphere");
                p.targetClade = n.GetValue("targetClade");
                p.microbeEvidence = SplitList(n.GetValue("microbeEvidence"));
                p.mechanism = n.GetValue("mechanism") ?? "Impact ejecta";
                p.ageText = n.GetValue("age") ?? string.Empty;
                n.TryGetValue("revealThreshold", ref p.revealThreshold);
                Panspermia[p.name] = p;
            }

            // ---------------- lairs ----------------
            foreach (UrlDir.UrlConfig u in GameDatabase.Instance.GetConfigs("XENO_LAIR"))
            {
                ConfigNode n = u.config;
                LairDef s = new LairDef();
                s.name = n.GetValue("name");
                s.body = n.GetValue("body");
                // Unlike clades and lifeforms, a lair must name its body; an absent body is only
                // logged.
                if (string.IsNullOrEmpty(s.name) || string.IsNullOrEmpty(s.body))
                { Problem("XENO_LAIR missing name/body in " + u.url); continue; }
                s.celestialBody = FindBody(s.body);
                if (s.celestialBody == null) { XenoLog.Info("Lair " + s.name + " skipped: body '" + s.body + "' not installed"); continue; }
                s.displayName = n.GetValue("displayName") ?? s.name;
                s.description = n.GetValue("description") ?? string.Empty;
                s.model = n.GetValue("model");
                s.resident = n.GetValue("resident");
                n.TryGetValue("latitude", ref s.latitude);
                n.TryGetValue("longitude", ref s.longitude);
                n.TryGetValue("searchRadius", ref s.searchRadius);
                n.TryGetValue("minAltitude", ref s.minAltitude);
                n.TryGetValue("maxAltitude", ref s.maxAltitude);
                n.TryGetValue("footprint", ref s.footprint);
                n.TryGetValue("sink", ref s.sink);
                n.TryGetValue("heading", ref s.heading);
                n.TryGetValue("loadRange", ref s.loadRange);
                n.TryGetValue("residentRange", ref s.residentRange);
                n.TryGetValue("discoverRange", ref s.discoverRange);
                n.TryGetValue("leash", ref s.leash);
                n.TryGetValue("waypoint", ref s.waypoint);
                n.TryGetValue("scienceValue", ref s.scienceValue);
                s.surveyText = n.GetValue("surveyText") ?? string.Empty;
                s.discoverMessage = n.GetValue("discoverMessage") ?? string.Empty;
                n.TryGetValue("anomaly", ref s.anomaly);
                n.TryGetValue("underwater", ref s.underwater);
                n.TryGetValue("surveyRadius", ref s.surveyRadius);
                n.TryGetValue("lightsNightOnly", ref s.lightsNightOnly);
                n.TryGetValue("glowPulse", ref s.glowPulse);
                n.TryGetValue("dayGlow", ref s.dayGlow);
                n.TryGetValue("swayAngle", ref s.swayAngle);
                n.TryGetValue("detailRange", ref s.detailRange);
                n.TryGetValue("detailRangeSmall", ref s.detailRangeSmall);
                n.TryGetValue("catalogueScience", ref s.catalogueScience);
                // Each FLOCK node gives a "min, max" size floored at 0, so "0, 3" allows an empty
                // flock. A missing size leaves the range at its initial values, and a node without
                // a lifeform is discarded without a problem.
                foreach (ConfigNode fn in n.GetNodes("FLOCK"))
                {
                    LairFlock f = new LairFlock { lifeform = fn.GetValue("lifeform") };
                    string[] fl = SplitList(fn.GetValue("size") ?? string.Empty);
                    int fmn;
                    if (fl.Length > 0 && int.TryParse(fl[0], out fmn)) f.min = f.max = Math.Max(0, fmn);
                    if (fl.Length > 1 && int.TryParse(fl[1], out fmn)) f.max = Math.Max(f.min, fmn);
                    fn.TryGetValue("spread", ref f.spread);
                    f.at = fn.GetValue("at");
                    fn.TryGetValue("leash", ref f.leash);
                    if (!string.IsNullOrEmpty(f.lifeform)) s.flocks.Add(f);
                }
                // FOREST is parsed only when the node exists. Its lifeform ids are resolved later
                // in Link through a callback.
                if (n.HasNode("FOREST")) s.forest = ForestDef.Parse(n.GetNode("FOREST"), s.name);
                n.TryGetValue("clearScatters", ref s.clearScatters);
                n.TryGetValue("scatterClearRadius", ref s.scatterClearRadius);
                if (n.HasValue("doorOpenAnim")) s.doorOpenAnim = n.GetValue("doorOpenAnim");
                if (n.HasValue("doorCloseAnim")) s.doorCloseAnim = n.GetValue("doorCloseAnim");
                if (n.HasValue("entrance")) s.entrance = n.GetValue("entrance");
                if (n.HasValue("den")) s.den = n.GetValue("den");
                if (n.HasValue("pen")) s.pen = n.GetValue("pen");
                // The single flock and its flockSize are separate from the FLOCK nodes and are
                // resolved on their own in Link. flockSize "2, 6" gives 2 to 6, with 0 as the
                // floor.
                s.flock = n.GetValue("flock");
                string fsz = n.GetValue("flockSize");
                if (!string.IsNullOrEmpty(fsz))
                {
                    string[] fl = SplitList(fsz);
                    int tmp;
                    if (fl.Length > 0 && int.TryParse(fl[0], out tmp)) s.flockMin = s.flockMax = Math.Max(0, tmp);
                    if (fl.Length > 1 && int.TryParse(fl[1], out tmp)) s.flockMax = Math.Max(s.flockMin, tmp);
                }
                Lairs[s.name] = s;
            }

            // ---------------- persistent features ----------------
            foreach (UrlDir.UrlConfig u in GameDatabase.Instance.GetConfigs("XENO_FEATURE"))
            {
                // FeatureDef.Parse signals a rejected node by returning null; the url, body
                // reference and normalised biomes are filled in here.
                FeatureDef f = FeatureDef.Parse(u.config);
                if (f == null) { Problem("XENO_FEATURE missing name/body in " + u.url); continue; }
                f.url = u.url;
                f.celestialBody = FindBody(f.body);
                if (f.celestialBody == null) { XenoLog.Info("Feature " + f.name + " skipped: body '" + f.body + "' not installed"); continue; }
                f.biomes = SplitList(u.config.GetValue("biomes")).Select(NormBiome).ToArray();
                Features[f.name] = f;
            }

            // ---------------- microbes ----------------
            foreach (UrlDir.UrlConfig u in GameDatabase.Instance.GetConfigs("MICROBE"))
            {
                ConfigNode n = u.config;
                MicrobeDef m = new MicrobeDef();
                m.name = n.GetValue("name");
                // Microbes without a name are skipped and no problem is recorded.
                if (string.IsNullOrEmpty(m.name)) continue;
                // Category and home planet are trimmed because LinkMicrobes compares them,
                // ignoring case only, with clade categories and biosphere bodies. Unlike the other
                // biome lists, microbe biomes are kept as written and not normalised.
                m.category = (n.GetValue("category") ?? "Unknown").Trim();
                m.homePlanet = (n.GetValue("homePlanet") ?? string.Empty).Trim();
                m.flavorText = n.GetValue("flavorText") ?? string.Empty;
                m.icon = n.GetValue("icon");
                m.hazard = n.GetValue("hazardLevel") ?? "Safe";
                m.situation = n.GetValue("situation") ?? "Any";
                m.biomes = SplitList(n.GetValue("biomes"));
                m.consumes = SplitList(n.GetValue("trophicRelations"));
                n.TryGetValue("scienceValue", ref m.scienceValue);
                Microbes[m.name] = m;
            }

            // Order matters: Link needs every table filled. LoadTextures reads the parentClade
            // that LinkMicrobes sets during Link, so only placed microbes get icons.
            Link();
            LoadTextures();
            Loaded = true;
            // The microbe figure counts placed microbes only, not every MICROBE config that was
            // read.
            XenoLog.Info("Database: " + Biospheres.Count + " biospheres, " + Clades.Count + " clades, " +
                         Lifeforms.Count + " lifeforms, " + Fossils.Count + " fossils, " + Panspermia.Count + " panspermia events, " + Lairs.Count + " lairs, " + Microbes.Values.Count(m => m.parentClade != null) + " microbes placed, " + Problems.Count + " problems");
        }

        /// <summary>
        /// Resolves the string references gathered by Load into object links and removes entries
        /// whose required links fail. Clades are pruned before parents are linked, and depths are
        /// computed before LinkMicrobes uses them. Lifeforms without a clade are removed before
        /// life stages, metamorphoses, colonies and lairs resolve lifeform names.
        /// </summary>
        static void Link()
        {
            // Feature attraction is resolved first, before lifeforms lacking a clade are removed.
            // An unknown species leaves attractDef at null through the failed TryGetValue and is
            // only logged.
            foreach (FeatureDef f in Features.Values)
                if (!string.IsNullOrEmpty(f.attracts) && !Lifeforms.TryGetValue(f.attracts, out f.attractDef))
                    XenoLog.Info("Feature " + f.name + ": attracted species '" + f.attracts + "' not loaded");
            // drop clades whose biosphere is absent
            foreach (CladeDef c in Clades.Values.ToList())
            {
                // The loop runs over a ToList copy so clades can be removed while iterating. A
                // named but unloaded biosphere gives an info message; no biosphere at all gives a
                // problem.
                if (string.IsNullOrEmpty(c.biosphere) || !Biospheres.ContainsKey(c.biosphere))
                {
                    if (!string.IsNullOrEmpty(c.biosphere))
                        XenoLog.Info("Clade " + c.name + " skipped: biosphere '" + c.biosphere + "' not loaded");
                    else
                        Problem("Clade " + c.name + " has no biosphere");
                    Clades.Remove(c.name);
                }
            }
            // link parent chains
            foreach (CladeDef c in Clades.Values)
            {
                // Clades without a parent are roots and skip linking.
                if (string.IsNullOrEmpty(c.parent)) continue;
                CladeDef parent;
                // The parent must exist and belong to the same biosphere. Otherwise the clade
                // stays parentless with a problem recorded, which also makes it a root candidate
                // below.
                if (Clades.TryGetValue(c.parent, out parent) && parent.biosphere == c.biosphere)
                { c.parentClade = parent; parent.childClades.Add(c); }
                else Problem("Clade " + c.name + ": parent '" + c.parent + "' not found in same biosphere");
            }
            // depth + cycle guard
            foreach (CladeDef c in Clades.Values)
            {
                // Depth counts ancestors, so a root has 0 and its grandchild 2. If the walk
                // reaches a clade already seen, this clade's own parent link is cut and its depth
                // set to 0. With A's parent B and B's parent A, visiting A first cuts A from B,
                // and B then gets depth 1 under A.
                int d = 0;
                HashSet<CladeDef> seen = new HashSet<CladeDef> { c };
                CladeDef p = c.parentClade;
                while (p != null)
                {
                    if (!seen.Add(p)) { Problem("Clade cycle at " + c.name); c.parentClade.childClades.Remove(c); c.parentClade = null; d = 0; break; }
                    d++; p = p.parentClade;
                }
                c.depth = d;
            }
            // biosphere roots
            foreach (BiosphereDef b in Biospheres.Values)
            {
                // When rootClade is missing or names an unknown clade, the first parentless clade
                // of that biosphere in dictionary enumeration order becomes the root.
                if (string.IsNullOrEmpty(b.rootClade) || !Clades.ContainsKey(b.rootClade))
                {
                    CladeDef root = Clades.Values.FirstOrDefault(c => c.biosphere == b.name && c.parentClade == null);
                    if (root != null) b.rootClade = root.name; else Problem("Biosphere " + b.name + " has no root clade");
                }
            }
            // species → clade
            foreach (LifeformDef l in Lifeforms.Values.ToList())
            {
                // Each lifeform must belong to a surviving clade. One whose clade was dropped
                // along with its biosphere is removed too, which is why the loop runs over a copy.
                CladeDef c;
                if (!string.IsNullOrEmpty(l.clade) && Clades.TryGetValue(l.clade, out c))
                { l.parentClade = c; c.species.Add(l); }
                else { Problem("Lifeform " + l.name + ": clade '" + l.clade + "' not found; removed"); Lifeforms.Remove(l.name); }
            }
            // panspermia event targets, resolved once everything else is in place
            foreach (PanspermiaDef p in Panspermia.Values.ToList())
            {
                // A failed TryGetValue leaves null, and the empty-string substitution avoids a
                // null key. Both the source clade and the target biosphere must be present, or the
                // event is removed.
                Clades.TryGetValue(p.sourceClade ?? string.Empty, out p.source);
                Biospheres.TryGetValue(p.targetBiosphere ?? string.Empty, out p.target);
                if (p.source == null || p.target == null)
                {
                    XenoLog.Info("Panspermia " + p.name + " skipped (source clade or target biosphere not loaded)");
                    Panspermia.Remove(p.name);
                    continue;
                }
                // A targetClade outside the target biosphere is treated like a missing one. Either
                // way the target falls back to the biosphere's root clade; if that cannot be
                // found, targetCladeDef stays null.
                if (!string.IsNullOrEmpty(p.targetClade))
                {
                    if (!Clades.TryGetValue(p.targetClade, out p.targetCladeDef) || p.targetCladeDef.biosphere != p.target.name)
                    { Problem("Panspermia " + p.name + ": targetClade '" + p.targetClade + "' not found in " + p.target.name); p.targetCladeDef = null; }
                }
                if (p.targetCladeDef == null) Clades.TryGetValue(p.target.rootClade ?? string.Empty, out p.targetCladeDef);
            }
            // life stages
            foreach (LifeformDef l in Lifeforms.Values)
            {
                // A juvenile stage names its adult, and the adult collects its juveniles, so one
                // adult can have several stages.
                if (string.IsNullOrEmpty(l.lifeStageOf)) continue;
                if (Lifeforms.TryGetValue(l.lifeStageOf, out l.adultDef)) l.adultDef.juveniles.Add(l);
                else Problem("Lifeform " + l.name + ": lifeStageOf '" + l.lifeStageOf + "' not found");
            }
            foreach (LifeformDef l in Lifeforms.Values)
            {
                // A METAMORPHOSIS block whose target is not loaded is removed entirely, so a
                // surviving block always has intoDef set.
                if (l.metamorph == null) continue;
                if (!Lifeforms.TryGetValue(l.metamorph.into, out l.metamorph.intoDef))
                { Problem("Lifeform " + l.name + ": METAMORPHOSIS into '" + l.metamorph.into + "' not found"); l.metamorph = null; }
            }
            foreach (LifeformDef l in Lifeforms.Values)
            {
                // A COLONY block names another species, which gets this lifeform as its
                // colonyHost. Naming itself or an unknown species drops the block with a problem.
                // If two lifeforms name the same species, the one visited later becomes its host.
                if (l.colony == null) continue;
                if (Lifeforms.TryGetValue(l.colony.species, out l.colony.def) && l.colony.def != l)
                    l.colony.def.colonyHost = l;
                else { Problem("Lifeform " + l.name + ": COLONY species '" + l.colony.species + "' not found"); l.colony = null; }
            }
            // Called after depths are set, because the category fallback picks the deepest
            // matching clade.
            LinkMicrobes();
            // Lair references are optional. A failed lookup records a problem, but the lair stays
            // with the matching def left null.
            foreach (LairDef s in Lairs.Values.ToList())
            {
                if (!string.IsNullOrEmpty(s.resident) && !Lifeforms.TryGetValue(s.resident, out s.residentDef))
                    Problem("Lair " + s.name + ": resident '" + s.resident + "' not found");
                if (!string.IsNullOrEmpty(s.flock) && !Lifeforms.TryGetValue(s.flock, out s.flockDef))
                    Problem("Lair " + s.name + ": flock '" + s.flock + "' not found");
                foreach (LairFlock f in s.flocks)
                    if (!Lifeforms.TryGetValue(f.lifeform, out f.def))
                        Problem("Lair " + s.name + ": FLOCK lifeform '" + f.lifeform + "' not found");
                // The callback returns the lifeform for a known id, or records a problem against
                // this lair and returns null.
                if (s.forest != null)
                {
                    string lairName = s.name;
                    s.forest.Link(id => { LifeformDef l; if (Lifeforms.TryGetValue(id, out l)) return l; Problem("Lair " + lairName + ": FOREST lifeform '" + id + "' not found"); return null; });
                }
            }
            // fossils → clades / panspermia events
            foreach (FossilDef f in Fossils.Values)
                foreach (string p in f.evidenceFor)
                    if (!Clades.ContainsKey(p) && !Panspermia.ContainsKey(p))
                        Problem("Fossil " + f.name + ": evidenceFor '" + p + "' is not a known clade or panspermia event");
        }

        /// <summary>Microbe population. Each microbe belongs to the clade that names it
        /// explicitly; an unnamed microbe is filed under its home body's biosphere, in the
        /// deepest clade whose microbeCategories list its category, else in the biosphere's
        /// microbe clade.</summary>
        static void LinkMicrobes()
        {
            // With no microbes there is nothing to place.
            if (Microbes.Count == 0) return;
            // explicit microbes = lists place a microbe under the clade that names it
            foreach (CladeDef c in Clades.Values)
                foreach (string n in c.microbeNames)
                {
                    // Explicit placement: the first clade to list a microbe keeps it, and any
                    // later clade that lists it produces a problem. A name that is not installed
                    // is only logged.
                    MicrobeDef m;
                    if (!Microbes.TryGetValue(n, out m)) { XenoLog.Info("Clade " + c.name + ": microbe '" + n + "' not installed"); continue; }
                    if (m.parentClade != null) { Problem("Microbe '" + n + "' is listed by both " + m.parentClade.name + " and " + c.name); continue; }
                    m.parentClade = c;
                    c.microbes.Add(m);
                }
            // what's left is the body's native microbial population: matched to the clade whose
            // microbeCategories name it, falling back to the biosphere's generic microbe clade.
            foreach (MicrobeDef m in Microbes.Values)
            {
                // This pass covers microbes that are still unplaced. Those for which IsLife is
                // false are left unplaced, as are those whose home body has no loaded biosphere.
                if (m.parentClade != null || !m.IsLife) continue;
                BiosphereDef b = Biospheres.Values.FirstOrDefault(x => string.Equals(x.body, m.homePlanet, StringComparison.OrdinalIgnoreCase));
                if (b == null) continue;
                // Among that biosphere's clades whose categories include the microbe's category,
                // the deepest wins and ties keep the first found. With matches at depth 1 and
                // depth 3, the depth-3 clade takes the microbe.
                CladeDef match = null;
                foreach (CladeDef c in Clades.Values)
                    if (c.biosphere == b.name && c.microbeCategories.Any(k => string.Equals(k, m.category, StringComparison.OrdinalIgnoreCase)))
                        if (match == null || c.depth > match.depth) match = c;
                // Falls back to the biosphere's microbe clade. If neither exists, the microbe
                // stays unplaced, gets no icon and is left out of the load summary count.
                if (match == null && !string.IsNullOrEmpty(b.microbeClade)) Clades.TryGetValue(b.microbeClade, out match);
                if (match != null) { m.parentClade = match; match.microbes.Add(m); }
            }
        }

        /// <summary>
        /// Lazily yields the clade's own microbes, then each child subtree depth-first. It relies
        /// on Link having broken any parent cycles.
        /// </summary>
        public static IEnumerable<MicrobeDef> AllMicrobesUnder(CladeDef c)
        {
            foreach (MicrobeDef m in c.microbes) yield return m;
            foreach (CladeDef ch in c.childClades) foreach (MicrobeDef m in AllMicrobesUnder(ch)) yield return m;
        }

        /// <summary>
        /// Icons are fetched only for placed microbes that name an icon.
        /// </summary>
        static void LoadTextures()
        {
            foreach (MicrobeDef m in Microbes.Values)
                if (m.parentClade != null && !string.IsNullOrEmpty(m.icon))
                    m.iconTex = GameDatabase.Instance.GetTexture(m.icon, false);
        }

        // ---------------- query helpers ----------------

        public static BiosphereDef BiosphereFor(CelestialBody body)
        {
            // Matches either body name, like FindBody, and returns the first biosphere found. A
            // null body gives null.
            if (body == null) return null;
            foreach (BiosphereDef b in Biospheres.Values)
                if (b.body == body.name || b.body == body.bodyName) return b;
            return null;
        }

        /// <summary>
        /// Lazy filter, re-evaluated on each enumeration. It compares by reference against the body
        /// resolved at load.
        /// </summary>
        public static IEnumerable<LifeformDef> SpeciesOn(CelestialBody body)
        {
            return Lifeforms.Values.Where(l => l.celestialBody == body);
        }

        /// <summary>
        /// Unlike the other helpers, returns a new list, so later changes to Features do not affect
        /// it.
        /// </summary>
        public static List<FeatureDef> FeaturesOn(CelestialBody body)
        {
            return Features.Values.Where(f => f.celestialBody == body).ToList();
        }

        /// <summary>
        /// Lazy filter against the body resolved at load, re-evaluated on each enumeration.
        /// </summary>
        public static IEnumerable<FossilDef> FossilsOn(CelestialBody body)
        {
            return Fossils.Values.Where(f => f.celestialBody == body);
        }

        /// <summary>
        /// Same depth-first traversal as AllMicrobesUnder, applied to species.
        /// </summary>
        public static IEnumerable<LifeformDef> AllSpeciesUnder(CladeDef c)
        {
            foreach (LifeformDef s in c.species) yield return s;
            foreach (CladeDef ch in c.childClades)
                foreach (LifeformDef s in AllSpeciesUnder(ch)) yield return s;
        }

        /// <summary>
        /// Matches by biosphere name. Every clade left after Link belongs to a loaded biosphere.
        /// </summary>
        public static IEnumerable<CladeDef> CladesOf(BiosphereDef b)
        {
            return Clades.Values.Where(c => c.biosphere == b.name);
        }
    }
}
