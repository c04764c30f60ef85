/*
 * Keeps track of the hive sites near a vessel. LoadDefs reads HIVE config nodes into Defs, keyed
 * by name. Each Update first drops sites that have died or moved beyond 1.3 times their view
 * distance. It then walks the 3×3 territory cells around the vessel, decides each hive's presence,
 * position, count, model and scale from XenoHash.Cell values keyed by body, cell and tag, and
 * creates the sites that pass their filters. Finally, it rolls the resident groups once for each
 * site within range. HiveSite removes itself from Active when destroyed; ids in the scenario's
 * destroyed set are skipped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Daltarex
{
    // Hives from HIVE nodes, placed per territory cell around the vessel the way FeatureField
    // places vents, and dropped again out of range.
    public static class HiveField
    {
        public static readonly Dictionary<string, HiveDef> Defs = new Dictionary<string, HiveDef>();
        public static readonly Dictionary<string, HiveSite> Active = new Dictionary<string, HiveSite>();

        public static void LoadDefs()
        {
            // Clearing first means a reload keeps no definitions from an earlier load; a later
            // node with the same name replaces an earlier one.
            Defs.Clear();
            foreach (var c in GameDatabase.Instance.GetConfigs("HIVE"))
            {
                var d = HiveDef.Parse(c.config);
                if (d == null) { XenoDatabase.Problem("HIVE missing name/body in " + c.url); continue; }
                d.celestialBody = XenoDatabase.FindBody(d.body);
                if (d.celestialBody == null) { XenoLog.Info("Hive " + d.name + " skipped: body '" + d.body + "' not installed"); continue; }
                // Parse leaves the biome gate empty; it is read here as for features.
                d.biomes = XenoDatabase.SplitList(c.config.GetValue("biomes")).Select(XenoDatabase.NormBiome).ToArray();
                Defs[d.name] = d;
            }
        }

        public static void ClearAll()
        {
            // A site destroyed elsewhere compares equal to null, so only live objects are
            // destroyed.
            foreach (HiveSite h in Active.Values)
                if (h != null)
                    UnityEngine.Object.Destroy(h.gameObject);
            Active.Clear();
        }

        public static void Update(Vessel v, CelestialBody body)
        {
            List<HiveDef> defs = Defs.Values.Where(d => d.celestialBody == body).ToList();
            Vector3d camPos = v.GetWorldPos3D();
            // With no scenario, nothing counts as destroyed.
            var destroyed = XenoScenario.Instance != null ? XenoScenario.Instance.DestroyedHives : new HashSet<string>();

            // The keys are copied because entries are removed during the loop.
            foreach (string key in Active.Keys.ToList())
            {
                HiveSite h = Active[key];
                // A site is kept while alive and within 1.3 times viewDistance, but created only
                // within 1 times that distance. With viewDistance 2000, a site appears inside 2000
                // m and is dropped beyond 2600 m, so it does not flicker at the edge.
                if (h != null && !h.Dead && (h.WorldPos - camPos).magnitude <= h.def.viewDistance * 1.3)
                    continue;
                if (h != null)
                    UnityEngine.Object.Destroy(h.gameObject);
                Active.Remove(key);
            }
            // Removal above still runs when this body has no hives.
            if (defs.Count == 0)
                return;

            double size = XenoHash.CellSizeDeg(body);
            // Floor keeps negative coordinates in the right cell: latitude -0.5 with size 1 is
            // cell -1, not 0.
            int ci = (int)Math.Floor(v.latitude / size);
            int cj = (int)Math.Floor(v.longitude / size);
            for (int di = -1; di <= 1; di++)
                for (int dj = -1; dj <= 1; dj++)
                {
                    int i = ci + di, j = cj + dj;
                    foreach (HiveDef def in defs)
                    {
                        // The roll is compared against the chance clamped to [0,1]; a chance of 0
                        // or less gives no hive for any roll above 0.
                        if (XenoHash.Cell(body.name, i, j, "hive:" + def.name, 0) > Mathf.Clamp01(def.chance))
                            continue;
                        // The centre lies 15% to 85% across the cell. With i=3, size 2 and a roll
                        // of 0.5, clat = 3.5 × 2 = 7°.
                        double clat = (i + 0.15 + 0.7 * XenoHash.Cell(body.name, i, j, "hivex:" + def.name, 1)) * size;
                        double clon = (j + 0.15 + 0.7 * XenoHash.Cell(body.name, i, j, "hivey:" + def.name, 2)) * size;
                        // The +0.999 lets maxCount be reached. With min 2, max 4 and a roll of
                        // 0.9: 2 + floor(2.6973) = 4.
                        int n = def.minCount + (int)Math.Floor(XenoHash.Cell(body.name, i, j, "hiven:" + def.name, 3) * (def.maxCount - def.minCount + 0.999));
                        // Positions are added before the active, destroyed and terrain checks, so
                        // the same sites keep their places whichever of them exist.
                        var placed = new List<Vector3d>();
                        for (int k = 0; k < n; k++)
                        {
                            string id = def.name + "@" + body.name + ":" + i + ":" + j + ":" + k;
                            double la = clat, lo = clon;
                            // The first site sits at the centre; each later one is offset at a
                            // rolled angle by 30% to 100% of fieldRadius.
                            if (k > 0)
                            {
                                double a = XenoHash.Cell(body.name, i, j, "hivea:" + def.name + k, 4) * Math.PI * 2;
                                double d = def.fieldRadius * (0.3 + 0.7 * XenoHash.Cell(body.name, i, j, "hiver:" + def.name + k, 5));
                                Geo.Offset(body, ref la, ref lo, Math.Cos(a) * d, Math.Sin(a) * d);
                            }
                            double alt = Geo.Terrain(body, la, lo);
                            Vector3d pos = body.GetWorldSurfacePosition(la, lo, alt);
                            // Sites keep their spacing from the ones placed before them in the field.
                            if (placed.Any(p => (p - pos).magnitude < def.spacing))
                                continue;
                            placed.Add(pos);
                            if (Active.ContainsKey(id) || destroyed.Contains(id))
                                continue;
                            // Skips sites whose biome fails the gate, and sites below sea level on
                            // bodies with an ocean.
                            if (!def.InBiome(Geo.Biome(body, la, lo)) || (body.ocean && alt < 0))
                                continue;
                            if (Slope(body, la, lo, alt) > def.maxSlope)
                                continue;
                            if ((pos - camPos).magnitude > def.viewDistance)
                                continue;
                            GameObject go = new GameObject("XenoHive_" + id);
                            HiveSite h = go.AddComponent<HiveSite>();
                            h.Init(def, body, la, lo, id,
                                (float)XenoHash.Cell(body.name, i, j, "hivem:" + def.name + k, 6),
                                Mathf.Lerp(def.scaleMin, def.scaleMax, (float)XenoHash.Cell(body.name, i, j, "hives:" + def.name + k, 7)));
                            Active[id] = h;
                        }
                    }
                }

            XenoSpawner spawner = XenoSpawner.Instance;
            // Without a spawner, residentsRolled stays false, so the roll is retried on a later
            // Update.
            if (spawner == null) return;
            foreach (HiveSite h in Active.Values)
                if (h != null && !h.residentsRolled && !h.Dormant && (h.WorldPos - camPos).magnitude <= h.def.residentRange)
                {
                    // Set before spawning, so each site rolls its residents only once; dormant
                    // sites wait until they wake.
                    h.residentsRolled = true;
                    foreach (HiveGroup g in h.def.residents) h.Spawn(spawner, g, null);
                }
        }

        // Rise over run from terrain samples 5 m north and east of the site.
        static double Slope(CelestialBody body, double lat, double lon, double alt)
        {
            double la = lat, lo = lon;
            Geo.Offset(body, ref la, ref lo, 5, 0);
            double dn = Geo.Terrain(body, la, lo) - alt;
            la = lat; lo = lon;
            Geo.Offset(body, ref la, ref lo, 0, 5);
            double de = Geo.Terrain(body, la, lo) - alt;
            // The gradient's length: rises of 3 m north and 4 m east give 5/5 = 1, a 45° slope.
            return Math.Sqrt(dn * dn + de * de) / 5.0;
        }
    }
}
