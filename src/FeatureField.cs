/*
 * Keeps the live feature vents around the active vessel in step with a field of sites laid over
 * its body's surface. Each Update first destroys vents that are farther than 1.3 times their view
 * distance. It then scans the 3x3 block of latitude/longitude cells around the vessel, using hash
 * rolls to decide whether each definition has a site in a cell, where its centre lies and how many
 * vents it holds, and creates any missing vent that is within view distance. Each roll is keyed by
 * body name, cell indices and definition name, so the layout depends on those keys and not on
 * shared random state. A last pass makes one attraction roll per site and can spawn residents
 * there.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Daltarex
{
    public static class FeatureField
    {
        /// <summary>
        /// Live vents, keyed by site id. An entry can hold a destroyed object, which Unity compares
        /// equal to null, so every reader checks for null.
        /// </summary>
        public static readonly Dictionary<string, XenoFeature> Active = new Dictionary<string, XenoFeature>();

        /// <summary>
        /// Destroys every live vent object and empties the map. Update recreates any vent still in
        /// range on its next call.
        /// </summary>
        public static void ClearAll()
        {
            foreach (XenoFeature f in Active.Values)
                if (f != null)
                    UnityEngine.Object.Destroy(f.gameObject);
            Active.Clear();
        }

        public static void Update(Vessel v, CelestialBody body, XenoSpawner spawner)
        {
            List<FeatureDef> defs = XenoDatabase.FeaturesOn(body);
            // The vessel's world position, used for every distance check below.
            Vector3d camPos = v.GetWorldPos3D();

            // Drop the ones out of range.
            foreach (string key in Active.Keys.ToList())
            {
                // The keys are copied with ToList so entries can be removed inside the loop. A
                // null entry falls through to removal.
                XenoFeature f = Active[key];
                // Vents are created within viewDistance but dropped only beyond 1.3 times it, so a
                // vent near the edge is not rebuilt every call. With a view distance of 5000, a
                // vent is created inside 5000 and removed past 6500.
                if (f != null && (f.WorldPos - camPos).magnitude <= f.def.viewDistance * 1.3)
                    continue;
                if (f != null)
                    UnityEngine.Object.Destroy(f.gameObject);
                Active.Remove(key);
            }
            // Culling runs before this return, so a body with no definitions still clears old
            // vents.
            if (defs.Count == 0)
                return;

            double size = XenoHash.CellSizeDeg(body);
            // Floor keeps negative coordinates in their own cells. With a cell size of 2, latitude
            // -0.5 falls in cell -1 and latitude 3.1 falls in cell 1.
            int ci = (int)Math.Floor(v.latitude / size);
            int cj = (int)Math.Floor(v.longitude / size);
            for (int di = -1; di <= 1; di++)
                for (int dj = -1; dj <= 1; dj++)
                {
                    int i = ci + di, j = cj + dj;
                    foreach (FeatureDef def in defs)
                    {
                        // Roll with salt 0: the definition has a site in this cell only if the
                        // roll does not exceed its chance clamped to 0..1. A roll of 0.2 against a
                        // chance of 0.35 places a site.
                        if (XenoHash.Cell(body.name, i, j, "feat:" + def.name, 0) > Mathf.Clamp01(def.chance))
                            continue;
                        // The site centre is kept in the middle 70% of its cell. With a roll of
                        // 0.5, cell 3 and size 2, clat is (3 + 0.15 + 0.35) * 2 = 7.
                        double clat = (i + 0.15 + 0.7 * XenoHash.Cell(body.name, i, j, "featx:" + def.name, 1)) * size;
                        double clon = (j + 0.15 + 0.7 * XenoHash.Cell(body.name, i, j, "featy:" + def.name, 2)) * size;
                        // The biome is tested once at the site centre, and the whole site is
                        // skipped on a mismatch.
                        if (!def.InBiome(Geo.Biome(body, clat, clon)))
                            continue;
                        // The +0.999 lets a roll near 1 reach maxCount. With min 1 and max 3, a
                        // roll of 0.7 gives 1 + floor(2.099) = 3, and a roll of 0.5 gives 2.
                        int n = def.minCount + (int)Math.Floor(XenoHash.Cell(body.name, i, j, "featn:" + def.name, 3) * (def.maxCount - def.minCount + 0.999));
                        for (int k = 0; k < n; k++)
                        {
                            // The id serves as the map key, as part of the object name, and as the
                            // seed of the vent's own randomness, so it must not change for the
                            // same site.
                            string id = def.name + "@" + body.name + ":" + i + ":" + j + ":" + k;
                            if (Active.ContainsKey(id))
                                continue;
                            // Vent 0 sits on the site centre; later vents are offset from it.
                            double la = clat, lo = clon;
                            if (k > 0)
                            {
                                // Salts include k, so each vent gets its own angle, and its own
                                // distance of 30-100% of fieldRadius from the centre.
                                double a = XenoHash.Cell(body.name, i, j, "feata:" + def.name + k, 4) * Math.PI * 2;
                                double d = def.fieldRadius * (0.3 + 0.7 * XenoHash.Cell(body.name, i, j, "featr:" + def.name + k, 5));
                                Geo.Offset(body, ref la, ref lo, Math.Cos(a) * d, Math.Sin(a) * d);
                            }
                            double alt = Geo.Terrain(body, la, lo);
                            // On ocean bodies, a vent whose terrain height is below minAltitude is
                            // not created.
                            if (body.ocean && alt < def.minAltitude)
                                continue;
                            // A vent outside viewDistance is not recorded, so it is tried again on
                            // later calls as the vessel moves.
                            if ((body.GetWorldSurfacePosition(la, lo, alt) - camPos).magnitude > def.viewDistance)
                                continue;
                            GameObject go = new GameObject("XenoFeature_" + id);
                            XenoFeature f = go.AddComponent<XenoFeature>();
                            f.Init(def, body, la, lo, id);
                            Active[id] = f;
                        }
                    }
                }

            // Residents that live at a vent sometimes turn up there too. Rolled
            // once per vent the first time it is live, so they stay put.
            foreach (XenoFeature f in Active.Values)
            {
                // attractRolled keeps the roll to once per vent object. Definitions without an
                // attractDef never roll.
                if (f == null || f.attractRolled || f.def.attractDef == null)
                    continue;
                // The roll waits until the vent is within the smaller of its view distance and 1.5
                // times the spawn radius.
                if ((f.WorldPos - camPos).magnitude > Math.Min(f.def.viewDistance, XenoSettings.SpawnRadius * 1.5))
                    continue;
                // The flag is set before the checks below, so non-centre vents and failed rolls
                // are settled too. A vent that is destroyed and recreated is a new object and
                // rolls again, with an outcome fixed by its id.
                f.attractRolled = true;
                // Only vent 0 of a site can attract, so each site makes a single roll.
                if (!f.id.EndsWith(":0"))
                    continue;
                if (XenoHash.Unit(XenoHash.Hash("attract:" + f.id)) > f.def.attractChance)
                    continue;
                // Residents appear at the vent's position, held within attractLeash of it.
                spawner.SpawnResidents(f.def.attractDef, body, f.lat, f.lon, f.def.attractLeash);
            }
        }
    }
}
