/*
 * Reads the zoo's layout and per-species rules from GameDatabase config nodes and answers
 * placement questions about life-forms. ZooDefs.Load builds one ZooFacilityDef from the last
 * XENO_ZOO node, covering levels, enclosures, buildings, paths, water, bridges, plazas and props.
 * It also builds a ZooSpeciesInfo for every XENO_LIFEFORM config that has a ZOO child node. Both
 * results are held in static state shared by all callers. Ensure loads on first use only, while
 * calling Load again discards and rebuilds everything. The classification helpers feed WhyNot,
 * which accepts or rejects a species for an enclosure, and Preference, which scores an enclosure
 * for a species.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Daltarex
{
    /// <summary>
    /// One BRIDGE node from XENO_ZOO. Load lower-cases style, leaves id and displayName empty when
    /// absent, and uses model with modelSpan in place of the procedural deck when a model path is
    /// given.
    /// </summary>
    public class ZooBridgeDef
    {
        public string id = "";       // optional id
        public string displayName = "";
        public float x0, z0, x1, z1; // deck centreline endpoints
        public string style = "stone";
        public float width = 4.5f;
        public float rise = 1.2f;
        public string model = "";    // optional model instead of the procedural bridge
        public float modelSpan = 14f;
    }

    /// <summary>
    /// One PLAZA node: a circular open area at x/z, with an optional lower-cased feature keyword
    /// and an optional model path.
    /// </summary>
    public class ZooPlazaDef
    {
        public float x, z;
        public float radius = 6f;
        public string feature = "";
        public string model = "";
    }

    /// <summary>
    /// Whole-park settings from the last XENO_ZOO node. Every field keeps its initializer value
    /// unless Load finds a matching key, so a park with no config still has a complete layout.
    /// </summary>
    public class ZooFacilityDef
    {
        public string title = "Kerbin Xenobiological Park";
        public string body = "Kerbin";
        /// <summary>
        /// These stay NaN unless the node holds a value that parses as an invariant-culture double,
        /// because TryD assigns only on a successful parse.
        /// </summary>
        public double lat = double.NaN, lon = double.NaN;
        public double heading = double.NaN, searchHeading = 90;
        public double minDistance = 1300, maxDistance = 7000;
        public float halfWidth = 150f, back = 130f, front = 110f; // park footprint in local x/z (metres)
        public float portalX = -30f;
        public float tunnelRadius = 2.4f;
        public float tunnelDepth = 7f;
        public float tunnelSlope = 11f;
        public float ringRadius = 30f;
        public float penNetRadius = 25f;
        /// <summary>
        /// The level number the tunnel belongs to, matched against ZooLevelDef.level.
        /// </summary>
        public int tunnelLevel = 2;
        public float quarantineSlots = 4f;
        /// <summary>
        /// These lists are readonly references that Load fills in place. Load never replaces them,
        /// so a fresh ZooFacilityDef is created on each Load instead.
        /// </summary>
        public readonly List<ZooLevelDef> levels = new List<ZooLevelDef>();
        public readonly List<ZooEnclosureDef> enclosures = new List<ZooEnclosureDef>();
        public readonly List<ZooBuildingDef> buildings = new List<ZooBuildingDef>();
        /// <summary>
        /// Stays null unless the XENO_ZOO node contains a SKYFARI child.
        /// </summary>
        public ZooSkyfariDef skyfari;
        public readonly List<ZooPathDef> paths = new List<ZooPathDef>();
        public readonly List<ZooWaterDef> waters = new List<ZooWaterDef>();
        public readonly List<ZooBridgeDef> bridges = new List<ZooBridgeDef>();
        public readonly List<ZooPlazaDef> plazas = new List<ZooPlazaDef>();
        // Visitor props, overridable per install.
        public string propLamp = "Daltarex/Zoo/Models/zoo_lamp";
        public string propBench = "Daltarex/Zoo/Models/zoo_bench";
        public string propBin = "Daltarex/Zoo/Models/zoo_bin";
        public string propKiosk = "Daltarex/Zoo/Models/zoo_kiosk";
        public string propFountain = "Daltarex/Zoo/Models/zoo_fountain";
        /// <summary>
        /// Empty by default. Unlike the other props, a tree model is only set through the PROPS
        /// node's tree key.
        /// </summary>
        public string propTree = "";
        public bool holograms = true;
        public int nightLights = 6;
        public double upkeepPerResident = 60;
        public bool entranceRamp = true;
        public bool slopes = true;

        /// <summary>
        /// Falls back to 1 when no levels exist. After Load this list is never empty, because Load
        /// adds a default level 1.
        /// </summary>
        public int MaxLevel { get { return levels.Count == 0 ? 1 : levels.Max(l => l.level); } }
        /// <summary>Level definition for a level number, or null.</summary>
        public ZooLevelDef Level(int n)
        {
            // Returns the first level with that number. Duplicate level numbers from config are
            // kept, so a later duplicate is never returned here.
            return levels.FirstOrDefault(l => l.level == n);
        }
        /// <summary>
        /// Exact, case-sensitive id match. Load removes earlier enclosures with the same id, so the
        /// match is unique for loaded data.
        /// </summary>
        public ZooEnclosureDef Enclosure(string id) { return enclosures.FirstOrDefault(e => e.id == id); }
    }

    /// <summary>The ZOO block attached to one life-form .cfg: which enclosure
    /// it needs and whether/how it behaves.</summary>
    public class ZooSpeciesInfo
    {
        /// <summary>
        /// Compared case-insensitively against the ZooKind enum name in WhyNot, so it must be
        /// written like "SeaPen", not the display name from KindName.
        /// </summary>
        public string enclosure;     // wanted ZooKind name, or null
        public bool breeds = true;
        public bool exhibit = true;
        public bool? social;         // null = derive from maxGroup
        public bool? needsDome;      // null = derive from the home body's atmosphere
        public float matureDays = 30f;
        public string husbandry;
        public string behaviour;
        public string lifeHistory;
    }

    /// <summary>
    /// Static registry that turns config into the facility and species tables, plus pure helpers
    /// that classify LifeformDefs for enclosure placement.
    /// </summary>
    public static class ZooDefs
    {
        /// <summary>
        /// Keyed by the XENO_LIFEFORM config's name value. A later config with the same name
        /// overwrites the earlier entry.
        /// </summary>
        public static readonly Dictionary<string, ZooSpeciesInfo> Species = new Dictionary<string, ZooSpeciesInfo>();
        public static ZooFacilityDef Facility;
        static bool loaded;

        /// <summary>
        /// Lazy entry point: loads only if nothing has loaded yet in this session.
        /// </summary>
        public static void Ensure() { if (!loaded) Load(); }

        public static void Load()
        {
            // Set before any parsing so Ensure will not start a second load, even when this load
            // meets no database.
            loaded = true;
            Facility = new ZooFacilityDef();
            Species.Clear();
            var facilityNodes = GameDatabase.Instance != null ? GameDatabase.Instance.GetConfigNodes("XENO_ZOO") : null;
            if (facilityNodes != null && facilityNodes.Length > 0)
            {
                // Only the last XENO_ZOO node is read. Earlier nodes are ignored entirely, not
                // merged field by field.
                var f = facilityNodes[facilityNodes.Length - 1];
                var d = Facility;
                d.title = f.GetValue("title") ?? d.title;
                d.body = f.GetValue("body") ?? d.body;
                // Doubles go through TryD so parsing is culture-independent. The remaining fields
                // use ConfigNode.TryGetValue.
                TryD(f, "lat", ref d.lat); TryD(f, "lon", ref d.lon);
                TryD(f, "heading", ref d.heading); TryD(f, "searchHeading", ref d.searchHeading);
                TryD(f, "minDistance", ref d.minDistance); TryD(f, "maxDistance", ref d.maxDistance);
                f.TryGetValue("halfWidth", ref d.halfWidth); f.TryGetValue("back", ref d.back);
                f.TryGetValue("front", ref d.front); f.TryGetValue("portalX", ref d.portalX);
                f.TryGetValue("tunnelRadius", ref d.tunnelRadius); f.TryGetValue("tunnelDepth", ref d.tunnelDepth);
                f.TryGetValue("tunnelSlope", ref d.tunnelSlope); f.TryGetValue("ringRadius", ref d.ringRadius);
                f.TryGetValue("penNetRadius", ref d.penNetRadius); f.TryGetValue("tunnelLevel", ref d.tunnelLevel);
                f.TryGetValue("quarantineSlots", ref d.quarantineSlots);
                f.TryGetValue("upkeepPerResident", ref d.upkeepPerResident);
                f.TryGetValue("entranceRamp", ref d.entranceRamp); f.TryGetValue("slopes", ref d.slopes);
                foreach (var n in f.GetNodes("LEVEL"))
                {
                    var l = new ZooLevelDef();
                    n.TryGetValue("level", ref l.level);
                    // A LEVEL node without a name gets a generated one, for example "Level 3" when
                    // level = 3.
                    l.name = n.GetValue("name") ?? "Level " + l.level;
                    l.description = n.GetValue("description") ?? "";
                    n.TryGetValue("funds", ref l.funds);
                    n.TryGetValue("science", ref l.science);
                    n.TryGetValue("upkeepPerDay", ref l.upkeepPerDay);
                    n.TryGetValue("keeperSlots", ref l.keeperSlots);
                    n.TryGetValue("ticket", ref l.ticket);
                    n.TryGetValue("spendPerVisitor", ref l.spendPerVisitor);
                    n.TryGetValue("visitorCap", ref l.visitorCap);
                    d.levels.Add(l);
                }
                foreach (var n in f.GetNodes("ENCLOSURE"))
                {
                    // The id falls back to the node's name. Nodes with neither are skipped with a
                    // warning.
                    var e = new ZooEnclosureDef { id = n.GetValue("id") ?? n.GetValue("name") };
                    if (string.IsNullOrEmpty(e.id)) { XenoLog.Warn("XENO_ZOO ENCLOSURE without id"); continue; }
                    e.displayName = n.GetValue("displayName") ?? e.id;
                    e.wing = n.GetValue("wing") ?? "";
                    string k = n.GetValue("kind");
                    if (!string.IsNullOrEmpty(k))
                    {
                        // Kind is matched case-insensitively against ZooKind. An unknown value
                        // only logs a warning, and the enclosure keeps its default kind.
                        try { e.kind = (ZooKind)Enum.Parse(typeof(ZooKind), k, true); }
                        catch { XenoLog.Warn("Zoo enclosure " + e.id + ": unknown kind " + k); }
                    }
                    n.TryGetValue("level", ref e.level);
                    n.TryGetValue("capacity", ref e.capacity);
                    n.TryGetValue("maxSize", ref e.maxSize);
                    n.TryGetValue("x", ref e.x); n.TryGetValue("z", ref e.z);
                    n.TryGetValue("width", ref e.width); n.TryGetValue("length", ref e.length);
                    n.TryGetValue("radius", ref e.radius); n.TryGetValue("height", ref e.height);
                    n.TryGetValue("floor", ref e.floor);
                    e.building = n.GetValue("building") ?? "";
                    e.model = n.GetValue("model") ?? "";
                    n.TryGetValue("yaw", ref e.yaw);
                    n.TryGetValue("modelScale", ref e.modelScale);
                    n.TryGetValue("hubX", ref e.hubX); n.TryGetValue("hubZ", ref e.hubZ);
                    n.TryGetValue("innerRadius", ref e.innerRadius); n.TryGetValue("outerRadius", ref e.outerRadius);
                    n.TryGetValue("angle", ref e.angle); n.TryGetValue("span", ref e.span);
                    e.style = (n.GetValue("style") ?? "").ToLowerInvariant();
                    n.TryGetValue("raise", ref e.raise);
                    n.TryGetValue("moat", ref e.moat);
                    e.colour = n.GetValue("colour") ?? n.GetValue("color") ?? "";
                    // Terrace enclosures take their floor height from raise, overriding any floor
                    // value read just above.
                    if (e.Terrace) e.floor = e.raise;
                    if (e.Wedge)
                    {
                        // For wedges, x/z are replaced by the computed Middle point, so any
                        // configured x and z are discarded.
                        Vector2 m = e.Middle; e.x = m.x; e.z = m.y;
                    }
                    // A later ENCLOSURE with the same id replaces the earlier one. Because it is
                    // appended, it also moves to the end of the list.
                    if (d.enclosures.Any(x => x.id == e.id)) d.enclosures.RemoveAll(x => x.id == e.id);
                    d.enclosures.Add(e);
                }
                foreach (var n in f.GetNodes("BUILDING"))
                {
                    var b = new ZooBuildingDef { id = n.GetValue("id") ?? n.GetValue("name") };
                    // Buildings without an id or name are skipped silently, and duplicate ids are
                    // not removed.
                    if (string.IsNullOrEmpty(b.id)) continue;
                    b.displayName = n.GetValue("displayName") ?? b.id;
                    b.model = n.GetValue("model") ?? "";
                    n.TryGetValue("level", ref b.level);
                    n.TryGetValue("x", ref b.x); n.TryGetValue("z", ref b.z);
                    n.TryGetValue("width", ref b.width); n.TryGetValue("length", ref b.length);
                    n.TryGetValue("height", ref b.height); n.TryGetValue("color", ref b.color);
                    n.TryGetValue("glassFront", ref b.glassFront);
                    n.TryGetValue("yaw", ref b.yaw);
                    d.buildings.Add(b);
                }
                var sf = f.GetNode("SKYFARI");
                if (sf != null) d.skyfari = ZooSkyfariDef.From(sf);
                foreach (var n in f.GetNodes("PATH"))
                {
                    var p = new ZooPathDef();
                    n.TryGetValue("x0", ref p.x0); n.TryGetValue("z0", ref p.z0);
                    n.TryGetValue("x1", ref p.x1); n.TryGetValue("z1", ref p.z1);
                    n.TryGetValue("width", ref p.width);
                    n.TryGetValue("hubX", ref p.hubX); n.TryGetValue("hubZ", ref p.hubZ);
                    n.TryGetValue("radius", ref p.radius);
                    n.TryGetValue("color", ref p.color);
                    // Style keeps the ZooPathDef default when absent and is lower-cased either
                    // way, so comparisons elsewhere can be exact.
                    p.style = (n.GetValue("style") ?? p.style).ToLowerInvariant();
                    n.TryGetValue("verge", ref p.verge);
                    n.TryGetValue("lamps", ref p.lamps);
                    n.TryGetValue("benches", ref p.benches);
                    n.TryGetValue("trees", ref p.trees);
                    d.paths.Add(p);
                }
                foreach (var n in f.GetNodes("WATER"))
                {
                    // Type defaults to "lake" and is lower-cased.
                    var w = new ZooWaterDef { type = (n.GetValue("type") ?? "lake").ToLowerInvariant() };
                    n.TryGetValue("x", ref w.x); n.TryGetValue("z", ref w.z);
                    n.TryGetValue("radius", ref w.radius);
                    n.TryGetValue("island", ref w.island);
                    n.TryGetValue("width", ref w.width);
                    n.TryGetValue("falls", ref w.falls);
                    foreach (var pn in n.GetNodes("POINT"))
                    {
                        // Each POINT child adds one outline vertex in node order. A missing
                        // coordinate becomes 0.
                        float px = 0, pz = 0; pn.TryGetValue("x", ref px); pn.TryGetValue("z", ref pz);
                        w.points.Add(new Vector2(px, pz));
                    }
                    d.waters.Add(w);
                }
                foreach (var n in f.GetNodes("BRIDGE"))
                {
                    var b = new ZooBridgeDef { id = n.GetValue("id") ?? "", style = (n.GetValue("style") ?? "stone").ToLowerInvariant() };
                    b.displayName = n.GetValue("displayName") ?? "";
                    n.TryGetValue("x0", ref b.x0); n.TryGetValue("z0", ref b.z0);
                    n.TryGetValue("x1", ref b.x1); n.TryGetValue("z1", ref b.z1);
                    n.TryGetValue("width", ref b.width); n.TryGetValue("rise", ref b.rise);
                    b.model = n.GetValue("model") ?? ""; n.TryGetValue("modelSpan", ref b.modelSpan);
                    d.bridges.Add(b);
                }
                foreach (var n in f.GetNodes("PLAZA"))
                {
                    var p = new ZooPlazaDef();
                    n.TryGetValue("x", ref p.x); n.TryGetValue("z", ref p.z);
                    n.TryGetValue("radius", ref p.radius);
                    p.feature = (n.GetValue("feature") ?? "").ToLowerInvariant();
                    p.model = n.GetValue("model") ?? "";
                    d.plazas.Add(p);
                }
                // Without a PROPS node, the prop paths keep the default models set on
                // ZooFacilityDef.
                var props = f.GetNode("PROPS");
                if (props != null)
                {
                    d.propLamp = props.GetValue("lamp") ?? d.propLamp;
                    d.propBench = props.GetValue("bench") ?? d.propBench;
                    d.propBin = props.GetValue("bin") ?? d.propBin;
                    d.propKiosk = props.GetValue("kiosk") ?? d.propKiosk;
                    d.propFountain = props.GetValue("fountain") ?? d.propFountain;
                    d.propTree = props.GetValue("tree") ?? d.propTree;
                    props.TryGetValue("holograms", ref d.holograms);
                    props.TryGetValue("nightLights", ref d.nightLights);
                }
            }
            // Guarantees at least one level even with no config or no LEVEL nodes, so MaxLevel and
            // level lookups always have data.
            if (Facility.levels.Count == 0)
                Facility.levels.Add(new ZooLevelDef { level = 1, name = "Field Station" });
            // Sorted by level number so the list order follows progression regardless of config
            // order.
            Facility.levels.Sort((a, b) => a.level.CompareTo(b.level));
            // Without a GameDatabase this iterates an empty array, leaving Species empty while
            // Facility keeps its defaults.
            foreach (var cfg in GameDatabase.Instance != null ? GameDatabase.Instance.GetConfigs("XENO_LIFEFORM") : new UrlDir.UrlConfig[0])
            {
                var z = cfg.config.GetNode("ZOO");
                string nm = cfg.config.GetValue("name");
                // Only life-forms that have both a ZOO block and a name get an entry. All others
                // fall back to defaults in Info.
                if (z == null || string.IsNullOrEmpty(nm)) continue;
                var info = new ZooSpeciesInfo();
                info.enclosure = z.GetValue("enclosure");
                z.TryGetValue("breeds", ref info.breeds);
                z.TryGetValue("exhibit", ref info.exhibit);
                z.TryGetValue("matureDays", ref info.matureDays);
                info.husbandry = z.GetValue("husbandry");
                info.behaviour = z.GetValue("behaviour");
                info.lifeHistory = z.GetValue("lifeHistory");
                // One shared temporary serves both keys. social and needsDome get a value only
                // when their key is present and parses, otherwise they stay null.
                bool b = false;
                if (z.TryGetValue("social", ref b)) info.social = b;
                if (z.TryGetValue("needsDome", ref b)) info.needsDome = b;
                Species[nm] = info;
            }
            XenoLog.Info(string.Format("Xenozoo: {0} levels, {1} enclosures, {2} buildings, {3} species ZOO blocks",
                Facility.levels.Count, Facility.enclosures.Count, Facility.buildings.Count, Species.Count));
        }

        /// <summary>
        /// Assigns v only when the key exists and parses as an invariant-culture float. Otherwise v
        /// keeps its prior value, for example NaN for lat.
        /// </summary>
        static void TryD(ConfigNode n, string key, ref double v)
        {
            string s = n.GetValue(key);
            double x;
            if (s != null && double.TryParse(s, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out x)) v = x;
        }

        /// <summary>ZOO block for a life-form, or defaults when it has none.</summary>
        public static ZooSpeciesInfo Info(LifeformDef d)
        {
            ZooSpeciesInfo info;
            // When no entry exists, a new default object is returned on every call, so changes to
            // it are not kept.
            return d != null && Species.TryGetValue(d.name, out info) ? info : new ZooSpeciesInfo();
        }

        /// <summary>
        /// Friendly names for some kinds. Any other kind is shown by its enum name.
        /// </summary>
        public static string KindName(ZooKind k)
        {
            switch (k)
            {
                case ZooKind.SeaPen: return "Sea Pen";
                case ZooKind.Megafauna: return "Megafauna Pen";
                case ZooKind.Dome: return "Environment Dome";
                case ZooKind.HighSecurity: return "High-Security Cage";
                case ZooKind.Tank: return "Aquarium Tank";
                case ZooKind.Nocturnal: return "Night House Bay";
                default: return k.ToString();
            }
        }

        /// <summary>
        /// Water and underwater habitats both count as aquatic.
        /// </summary>
        public static bool Aquatic(LifeformDef d)
        {
            return d.habitat == Habitat.Water || d.habitat == Habitat.Underwater;
        }

        /// <summary>
        /// Air and Flyer both count as flying. WhyNot tells them apart where only Air, a floater,
        /// is turned away from pens.
        /// </summary>
        public static bool Flying(LifeformDef d)
        {
            return d.habitat == Habitat.Air || d.habitat == Habitat.Flyer;
        }

        /// <summary>Hostile enough to need a cage (armed, aggressive or hunting).</summary>
        public static bool Dangerous(LifeformDef d)
        {
            // Because && binds tighter than ||, an attack counts only when it is not limited to
            // provocation. Any aggro, spores, grab, stomp, throwing or hunt block alone makes the
            // species dangerous.
            return d.attack != null && !d.attack.onlyWhenProvoked
                || d.aggro != null || d.spores != null || d.grab != null
                || d.stomp != null || d.throwing != null || d.hunt != null
                || d.health != null && d.aggro != null;
        }

        /// <summary>Does <paramref name="pred"/> hunt <paramref name="prey"/> (def or species name)?</summary>
        public static bool Preys(LifeformDef pred, LifeformDef prey)
        {
            // A species never preys on itself, and a null on either side means no.
            if (pred == null || prey == null || pred == prey) return false;
            // A hunt target also covers juveniles: prey matches when its adultDef is the hunted
            // def.
            if (pred.hunt != null && (pred.hunt.def == prey
                || pred.hunt.def != null && prey.adultDef == pred.hunt.def)) return true;
            // Diet entries are compared case-insensitively with the prey's name and, for
            // juveniles, with its adult's name.
            foreach (string diet in pred.diet)
                if (string.Equals(diet, prey.name, StringComparison.OrdinalIgnoreCase)
                    || prey.adultDef != null && string.Equals(diet, prey.adultDef.name,
                        StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        public static bool IsPredator(LifeformDef d)
        {
            // A hunt block makes a predator. So does any diet entry naming a life-form registered
            // in XenoDatabase.Lifeforms, while diet entries that name nothing registered do not
            // count.
            if (d.hunt != null) return true;
            foreach (string diet in d.diet)
                if (XenoDatabase.Lifeforms.ContainsKey(diet)) return true;
            return false;
        }

        /// <summary>Would these conditions suit the species? The ZOO block's needsDome wins,
        /// then the home body's own atmosphere (no atmosphere = needs the dome).</summary>
        public static bool EnvCompatible(LifeformDef d)
        {
            ZooSpeciesInfo info = Info(d);
            // An explicit needsDome in the ZOO block decides the result: needsDome = true means
            // not compatible.
            if (info != null && info.needsDome.HasValue) return !info.needsDome.Value;
            CelestialBody b = d.celestialBody, home = FlightGlobals.GetHomeBody();
            // Native species, and any case where either body is unknown, count as compatible.
            if (b == null || home == null || b == home) return true;
            if (!b.atmosphere) return false;
            if (b.atmosphereContainsOxygen != home.atmosphereContainsOxygen) return false;
            // Compares sea-level pressure with the home body's, with the divisor floored at 1. For
            // example, 50 against 101.325 gives about 0.49, which passes, while 30 gives about
            // 0.30, which fails. Bounds are exclusive.
            double p = b.atmospherePressureSeaLevel / Math.Max(1, home.atmospherePressureSeaLevel);
            return p > 0.4 && p < 2.5;
        }

        public static bool Nocturnal(LifeformDef d)
        {
            // Counts as nocturnal when active at night or when it sleeps during the day.
            return d.activeTime == ActivityTime.Night
                || d.sleep != null && d.sleep.sleepsAt == ActivityTime.Day;
        }

        public static bool Social(LifeformDef d)
        {
            ZooSpeciesInfo info = Info(d);
            // Without a ZOO override, a species is social when its maxGroup is above 1.
            return info != null && info.social.HasValue ? info.social.Value : d.maxGroup > 1;
        }

        /// <summary>Why this species can't live in this enclosure, or null if it fits.</summary>
        public static string WhyNot(LifeformDef d, ZooEnclosureDef e)
        {
            // Checks run from general to specific, and the first failing rule's message is
            // returned. A null result means the species fits.
            if (d == null) return "Unknown species.";
            ZooSpeciesInfo info = Info(d);
            if (info != null && !info.exhibit) return "The " + d.displayName + " cannot be kept in a zoo.";
            if (info != null && !string.IsNullOrEmpty(info.enclosure)
                && !string.Equals(info.enclosure, e.kind.ToString(), StringComparison.OrdinalIgnoreCase))
                return "Needs a " + info.enclosure + ".";
            if (d.colonyHost != null) return "Lives only on its host species.";
            if (d.swarm) return "Hive swarmers die away from the hive.";
            bool aqua = Aquatic(d), flies = Flying(d), hostile = Dangerous(d), envOk = EnvCompatible(d);
            // Size is checked before any kind-specific rule, so an oversized species always gets
            // the size message.
            if (d.size > e.maxSize)
                return string.Format("Too big ({0:F1} m; this enclosure takes up to {1:F1} m).", d.size, e.maxSize);
            // The water kinds are settled here. A Vivarium turns away only mobile aquatic species,
            // so land species and sessile aquatic ones fit it.
            switch (e.kind)
            {
                case ZooKind.Vivarium:
                    return aqua && !d.sessile ? "Aquatic: needs a tank." : null;
                case ZooKind.Tank:
                    return aqua ? null : "Only aquatic species go in tanks.";
                case ZooKind.SeaPen:
                    if (!aqua) return "Only aquatic species go in the sea pen.";
                    // Sea pens take aquatic species whose environment passes, or any whose own
                    // body has an ocean.
                    return envOk || d.celestialBody != null && d.celestialBody.ocean
                        ? null : "Needs a sealed tank (alien water chemistry).";
            }
            // Past this point every enclosure kind is a land kind, so all aquatic species are
            // rejected.
            if (aqua) return "Aquatic: needs a tank or the sea pen.";
            if (d.sessile && e.kind != ZooKind.Dome) return "Sessile life goes in the vivarium.";
            // Of the land kinds, only Dome takes sessile species. Dome, HighSecurity and Megafauna
            // skip the environment check, so they can take species that EnvCompatible rejects.
            switch (e.kind)
            {
                case ZooKind.Paddock:
                    // Only Habitat.Air floaters are sent to the aviary. Habitat.Flyer species can
                    // still live in paddocks.
                    if (flies && d.habitat == Habitat.Air) return "A floater: needs an aviary.";
                    if (hostile) return "Dangerous: needs a cage.";
                    // Pool paddocks need a swimmer, amphibian or water-walker.
                    if (e.Pool && !(d.swims || d.amphibious || d.walkOnWater))
                        return "The pool is for swimmers (waterfowl, penguin-like divers, amphibians).";
                    if (e.Petting && (d.temperament == Temperament.Territorial || d.size > e.maxSize))
                        return "Not gentle enough for the children's farm.";
                    if (d.burrow != null) return "A burrower: needs a cage with a sealed floor.";
                    if (d.unique) return "Megafauna: needs the megafauna pen.";
                    return envOk ? null : "Needs an environment dome.";
                case ZooKind.Cage:
                    if (flies && d.habitat == Habitat.Air) return "A floater: needs an aviary.";
                    if (d.unique) return "Megafauna: needs the megafauna pen.";
                    // Only large hostile species that have a health block are pushed to high
                    // security. For example, size 5 qualifies, while size 4 stays in the cage.
                    if (d.health != null && hostile && d.size > 4) return "Too dangerous: needs the high-security block.";
                    return envOk ? null : "Needs an environment dome.";
                case ZooKind.Aviary:
                    if (!flies) return "Doesn't fly.";
                    if (hostile) return "Dangerous: needs a cage.";
                    return envOk ? null : "Needs an environment dome.";
                case ZooKind.Megafauna:
                    if (flies && d.habitat == Habitat.Air) return "A floater: needs an aviary.";
                    // Accepts species of size 6 or more, or unique ones, with no danger or
                    // environment check.
                    return d.size >= 6 || d.unique ? null : "Too small for the megafauna pen.";
                case ZooKind.Dome:
                    return hostile ? "Dangerous: needs a cage or the high-security block." : null;
                case ZooKind.HighSecurity:
                    return hostile ? null : "Only dangerous species go in high security.";
                case ZooKind.Nocturnal:
                    if (!Nocturnal(d)) return "Only night-active species live in the Night House.";
                    // Night House bays take hostile species only when their size is 3 or less.
                    if (hostile && d.size > 3) return "Too dangerous for a glass-fronted bay.";
                    return null;
            }
            // Enclosure kinds with no rule here accept whatever passed the general checks.
            return null;
        }

        /// <summary>
        /// Scores an enclosure for a species from fixed kind bonuses and penalties plus spare room.
        /// It does not check fit, which is WhyNot's job.
        /// </summary>
        public static int Preference(LifeformDef d, ZooEnclosureDef e)
        {
            int pts = 0;
            // Domes earn 30 only when the species' environment already passes.
            if (e.kind == ZooKind.Dome) pts += EnvCompatible(d) ? 30 : 0;
            if (e.kind == ZooKind.HighSecurity) pts += 10;
            if (e.kind == ZooKind.Megafauna) pts += d.unique ? 0 : 20;
            if (e.kind == ZooKind.SeaPen) pts += d.size < 2.5f ? 15 : 0;
            if (e.kind == ZooKind.Nocturnal) pts -= 25;
            // Pool enclosures lose 20 for swimmers and amphibians. Other species lose nothing.
            if (e.Pool) pts -= d.swims || d.amphibious ? 20 : 0;
            if (e.Petting) pts += 8;
            // Spare room is clamped to 0..40 and rounded. For example, maxSize 10 and size 3.2
            // give 6.8, which rounds to 7, so a petting paddock would score 8 + 7 = 15.
            pts += Mathf.RoundToInt(Mathf.Clamp(e.maxSize - d.size, 0f, 40f)); // spare room scores higher
            return pts;
        }
    }
}
