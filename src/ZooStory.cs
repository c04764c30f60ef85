/*
 * Evaluates zoo-related story conditions. Progress turns one condition into a current count drawn
 * from the zoo scenario's residents, enclosures, research and birth tallies. Check validates a
 * condition's type, lifeform, enclosure kind and enclosure ids, and returns an error message or
 * null.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Daltarex
{
    public static class ZooStory
    {
        /// <summary>
        /// An empty body matches everything, and "offworld" matches any lifeform with a known body
        /// other than the home body. Otherwise the name must match d.body ignoring case, or match
        /// the celestial body's name exactly.
        /// </summary>
        private static bool FromBody(LifeformDef d, string body)
        {
            if (string.IsNullOrEmpty(body)) return true;
            CelestialBody home = FlightGlobals.GetHomeBody();
            if (string.Equals(body, "offworld", StringComparison.OrdinalIgnoreCase))
                return d.celestialBody != null && d.celestialBody != home;
            return string.Equals(d.body, body, StringComparison.OrdinalIgnoreCase)
                || d.celestialBody != null && d.celestialBody.name == body;
        }

        public static int Progress(StoryCondition c)
        {
            ZooScenario zoo = ZooScenario.Instance;
            if (zoo == null) return 0;
            // Quarantined residents and those without a definition are left out of the species
            // count.
            List<ZooResident> housed = zoo.Residents.Where(r => !r.InQuarantine && r.Def != null).ToList();
            switch (c.type)
            {
                case "zoo_species":
                    // Young are mapped to their adult definition, so a juvenile and an adult of
                    // one species count once.
                    return housed.Select(r => r.Def.adultDef ?? r.Def).Where(d => FromBody(d, c.body)).Distinct().Count();
                case "zoo_kept":
                    // Counts all residents, quarantined ones too; a named lifeform matches either
                    // the resident's species or its adult form.
                    if (!string.IsNullOrEmpty(c.lifeform))
                        return zoo.Residents.Count(r => r.Def != null && (r.species == c.lifeform || r.Def.adultDef != null && r.Def.adultDef.name == c.lifeform));
                    return zoo.Residents.Count(r => r.Def != null && FromBody(r.Def.adultDef ?? r.Def, c.body));
                case "zoo_level":
                    // Capped at the target count.
                    return zoo.Level >= c.count ? c.count : zoo.Level;
                case "zoo_filled":
                    int filled = 0;
                    foreach (ZooEnclosureDef enc in ZooDefs.Facility.enclosures)
                    {
                        if (!string.IsNullOrEmpty(c.kind) && !string.Equals(enc.kind.ToString(), c.kind, StringComparison.OrdinalIgnoreCase))
                            continue;
                        // An empty enclosure list means any enclosure of the matching kind; an
                        // enclosure counts once it has at least one occupant.
                        if (c.enclosures.Length > 0 && !c.enclosures.Contains(enc.id))
                            continue;
                        if (zoo.In(enc.id).Any()) filled++;
                    }
                    return filled;
                case "zoo_research":
                    if (!string.IsNullOrEmpty(c.lifeform))
                    {
                        LifeformDef def;
                        // With a lifeform this is all or nothing: the full count once its tier is
                        // reached, otherwise 0. Without one, it counts research entries at or
                        // above the tier.
                        return XenoDatabase.Lifeforms.TryGetValue(c.lifeform, out def) && ZooScenario.Tier(def) >= c.tier ? c.count : 0;
                    }
                    return zoo.Research.Count(kv => kv.Value >= c.tier);
                case "zoo_born":
                    if (!string.IsNullOrEmpty(c.lifeform))
                        return zoo.Born.Where(kv => kv.Key == c.lifeform).Sum(kv => kv.Value);
                    return zoo.Born.Values.Sum();
                case "zoo_shows":
                    return zoo.feedingShows;
            }
            // Unknown types yield 0; Check reports them.
            return 0;
        }

        public static string Check(StoryCondition c)
        {
            // Definitions are ensured before Facility is read below.
            ZooDefs.Ensure();
            if (!new[] { "zoo_species", "zoo_kept", "zoo_level", "zoo_filled", "zoo_research", "zoo_born", "zoo_shows" }.Contains(c.type))
                return "unknown condition type '" + c.type + "'";
            if (!string.IsNullOrEmpty(c.lifeform) && !XenoDatabase.Lifeforms.ContainsKey(c.lifeform))
                return "unknown lifeform '" + c.lifeform + "'";
            if (!string.IsNullOrEmpty(c.kind))
            {
                try
                {
                    // The parse ignores case, and any failure reports the kind as unknown.
                    Enum.Parse(typeof(ZooKind), c.kind, true);
                }
                catch
                {
                    return "unknown enclosure kind '" + c.kind + "'";
                }
            }
            foreach (string id in c.enclosures)
            {
                if (ZooDefs.Facility.Enclosure(id) == null)
                    return "unknown enclosure '" + id + "'";
            }
            // Null means the condition passed every check.
            return null;
        }
    }
}
