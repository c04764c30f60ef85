using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Daltarex
{
    // The saved zoo plan for one body/site: lot centre, heading, plateau height and (if
    // found) the deep-water basin for a sea exhibit.
    public class ZooSite
    {
        public CelestialBody body;
        public double lat, lon, heading, alt;
        public bool hasPen; public double penLat, penLon;

        /// <summary>
        /// Sea level is terrain height 0, so in plateau-relative y it sits at -alt.
        /// </summary>
        public double SeaY => -alt; // local y of sea level

        public void ToLocal(double la, double lo, double al, out double x, out double y, out double z)
        {
            Geo.Delta(body, lat, lon, la, lo, out double n, out double e);
            double h = heading * Mathf.Deg2Rad;
            // The heading rotates north/east offsets into forward (z) and right (x); at heading 90
            // a point due east lies straight ahead. FromLocal applies the inverse rotation.
            z = n * Math.Cos(h) + e * Math.Sin(h);
            x = e * Math.Cos(h) - n * Math.Sin(h);
            y = al - alt;
        }

        public void FromLocal(double x, double z, out double la, out double lo)
        {
            double h = heading * Mathf.Deg2Rad;
            double n = z * Math.Cos(h) - x * Math.Sin(h);
            double e = z * Math.Sin(h) + x * Math.Cos(h);
            la = lat; lo = lon;
            Geo.Offset(body, ref la, ref lo, n, e);
        }

        public double TerrainY(double x, double z)
        {
            FromLocal(x, z, out double la, out double lo);
            return Geo.Terrain(body, la, lo) - alt;
        }

        public Vector2 PenLocal
        {
            get
            {
                ToLocal(penLat, penLon, 0, out double x, out _, out double z);
                return new Vector2((float)x, (float)z);
            }
        }

        public static ZooSite Resolve(ZooScenario s, ZooFacilityDef f)
        {
            CelestialBody b = FlightGlobals.Bodies.FirstOrDefault(x => x.name == f.body || x.bodyName == f.body)
                              ?? FlightGlobals.GetHomeBody();
            if (b == null || b.pqsController == null)
                return null; // placement needs terrain

            var site = new ZooSite { body = b };
            // A saved site is reused unchanged and nothing is searched again.
            if (s.siteKnown)
            {
                site.lat = s.siteLat; site.lon = s.siteLon; site.heading = s.siteHeading; site.alt = s.siteAlt;
                site.penLat = s.penLat; site.penLon = s.penLon; site.hasPen = !double.IsNaN(s.penLat);
                return site;
            }

            double baseLat = -0.0972, baseLon = -74.5577;
            try
            {
                if (SpaceCenter.Instance != null && b == FlightGlobals.GetHomeBody())
                {
                    baseLat = SpaceCenter.Instance.Latitude;
                    baseLon = SpaceCenter.Instance.Longitude;
                }
            }
            catch { }

            // Fixed coordinates skip the shore search; a missing heading falls back to
            // searchHeading.
            if (!double.IsNaN(f.lat) && !double.IsNaN(f.lon))
            {
                site.lat = f.lat; site.lon = f.lon;
                site.heading = double.IsNaN(f.heading) ? f.searchHeading : f.heading;
            }
            else
            {
                double hrad = f.searchHeading * Mathf.Deg2Rad;
                double found = double.NaN;
                bool land = false;
                // Walk outward in 20 m steps from half of minDistance. The shore is the first
                // sample below -0.5 m at or beyond minDistance, and only after land above 1.0 m
                // has been seen, so water right next to the base never counts.
                for (double d = f.minDistance * 0.5; d <= f.maxDistance; d += 20)
                {
                    double la = baseLat, lo = baseLon;
                    Geo.Offset(b, ref la, ref lo, Math.Cos(hrad) * d, Math.Sin(hrad) * d);
                    double gy = Geo.Terrain(b, la, lo);
                    if (gy > 1.0) land = true;
                    if (d >= f.minDistance && land && gy < -0.5) { found = d; break; }
                }
                // The fallback makes end come out at minDistance + 8 m.
                if (double.IsNaN(found)) found = f.minDistance + f.front + 20; // no shore found: just go far

                // set the lot back so its front edge stays short of the shore
                double end = found - f.front - 12.0;
                site.lat = baseLat; site.lon = baseLon;
                Geo.Offset(b, ref site.lat, ref site.lon, Math.Cos(hrad) * end, Math.Sin(hrad) * end);
                site.heading = f.searchHeading;
            }

            // plateau level: highest terrain on a 25 m grid over the footprint, so no corner hangs in the air
            double high = -1e9;
            // alt must be zero while sampling so TerrainY returns absolute terrain height; setting
            // it earlier would skew every sample.
            site.alt = 0;
            for (float x = -f.halfWidth; x <= f.halfWidth + 0.1f; x += 25f)
                for (float z = -f.back; z <= f.front + 0.1f; z += 25f)
                    high = Math.Max(high, site.TerrainY(x, z));
            // Plateau is 0.4 m above the highest sample and never below 1.4 m. The grid can skip
            // the far edges when the extents are not multiples of 25 m.
            site.alt = Math.Max(1.4, high + 0.4);

            // sea pen basin: a clear ring a little wider than the ring + tunnel, bottom below the tunnel floor and as far from
            // the front edge as the tunnel needs to descend from plateau level.
            double tdep = f.tunnelDepth + f.tunnelRadius + 2.5;
            // Horizontal run for the drop of alt + tunnelDepth at tunnelSlope, plus 10 m. For
            // example, alt 10, depth 20 and slope 30° give 30 / 0.577 + 10 ≈ 62 m.
            double entryDist = (site.alt + f.tunnelDepth) / Math.Tan(f.tunnelSlope * Mathf.Deg2Rad) + 10;
            site.hasPen = false;

            // d is the ring's near edge, searched 8 to 1800 m past the front edge; rc is the
            // ring's centre.
            for (double d = f.front + 8; d < f.front + 1800; d += 10)
            {
                if (d - f.front < entryDist) continue;
                double rc = d + f.ringRadius;
                bool clear = true;
                for (int a = 0; a < 16 && clear; a++)
                {
                    double ang = a * Math.PI * 2 / 16;
                    // Adding alt back gives terrain height relative to sea level (0). Sixteen rim
                    // points at ringRadius + tunnelRadius are tested, then the centre below.
                    double gy = site.TerrainY(Math.Sin(ang) * (f.ringRadius + f.tunnelRadius), rc + Math.Cos(ang) * (f.ringRadius + f.tunnelRadius)) + site.alt;
                    if (gy > -tdep) clear = false;
                }
                if (clear && site.TerrainY(0, rc) + site.alt > -tdep) clear = false;
                if (!clear) continue;
                site.FromLocal(0, rc, out site.penLat, out site.penLon);
                site.hasPen = true;
                break;
            }
            if (!site.hasPen)
            {
                // NaN marks a missing pen; reloading derives hasPen from it.
                site.penLat = double.NaN; site.penLon = double.NaN;
            }

            // Writing back makes later calls take the saved-site branch, so the plan stays fixed.
            s.siteKnown = true;
            s.siteLat = site.lat; s.siteLon = site.lon; s.siteHeading = site.heading; s.siteAlt = site.alt;
            s.penLat = site.penLat; s.penLon = site.penLon;
            XenoLog.Info(string.Format("Xenozoo site: {0:F5}, {1:F5} heading {2:F0}, plateau {3:F1} m{4}",
                site.lat, site.lon, site.heading, site.alt,
                site.hasPen ? string.Format(", sea pen at {0:F5}, {1:F5}", site.penLat, site.penLon) : ", no deep water found (no sea pen)"));
            return site;
        }
    }

    // Runtime state of one enclosure: its part and the footprint on the plateau (local metres: right, up, forward from the lot
    // centre; y is measured above the plateau level).
    public class ZooPen
    {
        public ZooEnclosureDef def;
        public ZooSite site;
        public double cx, cz;            // footprint centre (local)
        public double centerLat, centerLon;
        public bool circular;
        public double radius;            // circular footprint
        public double halfW, halfL;      // rectangular footprint
        public bool wedge;
        public double hubX, hubZ, r0, r1, aMid, aHalf; // the building's wall ring (wedge footprint)
        public double floorY;            // path floor level (footprint + ledge)
        public bool hasCeiling;
        public double ceilingH;
        public bool dome;
        public bool water, tank;
        public double waterTop, waterBottom; // local y, relative to the plateau level
        public bool reversedLight;

        public float Margin(LifeformDef d)
        {
            double room = circular ? radius : (wedge ? (r1 - r0) * 0.5 : Math.Min(halfW, halfL));
            // Clearance is half the creature's size, capped at 45% of the pen's smallest
            // half-extent. For example, size 4 and room 3 give 0.4 + 1.35 = 1.75.
            return 0.4f + Mathf.Min(d.size * 0.5f, (float)room * 0.45f);
        }

        public double CeilingAt(double dx, double dz) // ceiling height (local y) over a point of the footprint; the glass dome falls off toward the rim
        {
            if (!dome) return floorY + ceilingH;
            double u = Math.Sqrt(dx * dx + dz * dz) / Math.Max(0.1, radius);
            // Elliptical profile: at u = 0.6 the height is 0.8 × ceilingH, and at or past the rim
            // it drops to floorY.
            return floorY + ceilingH * Math.Sqrt(Math.Max(0, 1 - u * u));
        }

        /// <summary>
        /// Brings angles into [-π, π] so offsets across the ±π seam compare correctly.
        /// </summary>
        static double Wrap(double a) { while (a > Math.PI) a -= 2 * Math.PI; while (a < -Math.PI) a += 2 * Math.PI; return a; }

        // is this local point inside the pen plus a grow margin?
        public bool ContainsLocal(double x, double z, double grow)
        {
            if (wedge)
            {
                double rx = x - hubX, rz = z - hubZ, rr = Math.Sqrt(rx * rx + rz * rz);
                if (rr < r0 - grow || rr > r1 + grow) return false;
                // Multiplying by the radius turns the angle offset into arc length, so grow stays
                // in metres; the floor of 1 keeps this from collapsing near the hub.
                return Math.Abs(Wrap(Math.Atan2(rx, rz) - aMid)) * Math.Max(rr, 1) < aHalf * Math.Max(rr, 1) + grow;
            }
            double dx = x - cx, dz = z - cz;
            return circular ? dx * dx + dz * dz < (radius + grow) * (radius + grow) : Math.Abs(dx) < halfW + grow && Math.Abs(dz) < halfL + grow;
        }

        // clamp a footprint-local horizontal point just inside the shell by margin metres. returns true if it had to move
        public bool ClampLocal(ref double x, ref double z, double margin)
        {
            if (wedge)
            {
                // clamp distance and angle around the hub
                double rx = x - hubX, rz = z - hubZ, rr = Math.Sqrt(rx * rx + rz * rz);
                double off = Wrap(Math.Atan2(rx, rz) - aMid);
                // rmax stays at least 0.2 above rmin, so a thin wedge still has a band to clamp
                // into.
                double rmin = r0 + margin, rmax = Math.Max(rmin + 0.2, r1 - margin);
                double rn = Math.Max(rmin, Math.Min(rmax, rr));
                // The margin becomes an angle at the clamped radius, never below 0.01 rad.
                double halfFan = Math.Max(0.01, aHalf - margin / Math.Max(1, rn));
                double off2 = Math.Max(-halfFan, Math.Min(halfFan, off));
                if (rn == rr && off2 == off) return false;
                x = hubX + Math.Sin(aMid + off2) * rn;
                z = hubZ + Math.Cos(aMid + off2) * rn;
                return true;
            }
            double dx = x - cx, dz = z - cz;
            bool m = false;
            if (circular)
            {
                // The 0.4 and 0.3 floors keep a nonzero area when the margin exceeds the pen.
                double rr = Math.Sqrt(dx * dx + dz * dz), rm = Math.Max(0.4, radius - margin);
                if (rr > rm) { double f = rm * 0.995 / rr; dx *= f; dz *= f; m = true; }
            }
            else
            {
                double hx = Math.Max(0.3, halfW - margin), hz = Math.Max(0.3, halfL - margin);
                if (dx > hx) { dx = hx; m = true; } else if (dx < -hx) { dx = -hx; m = true; }
                if (dz > hz) { dz = hz; m = true; } else if (dz < -hz) { dz = -hz; m = true; }
            }
            x = cx + dx; z = cz + dz;
            return m;
        }

        public bool ContainsWorld(Vector3d world, double grow)
        {
            double la = site.body.GetLatitude(world), lo = site.body.GetLongitude(world);
            site.ToLocal(la, lo, 0, out double x, out _, out double z);
            return ContainsLocal(x, z, grow);
        }

        public void RandomPoint(System.Random rng, double margin, out double la, out double lo)
        {
            double x, z;
            if (wedge)
            {
                double rr = r0 + margin + rng.NextDouble() * Math.Max(0.2, r1 - r0 - 2 * margin);
                double off = aMid + ((rng.NextDouble() * 2 - 1) * Math.Max(0.01, aHalf - margin / Math.Max(1, rr)));
                x = hubX + Math.Sin(off) * rr;
                z = hubZ + Math.Cos(off) * rr;
            }
            else if (circular)
            {
                // The square root spreads points evenly over the disc's area rather than bunching
                // them at the centre.
                double rr = Math.Sqrt(rng.NextDouble()) * Math.Max(0.2, radius - margin);
                double a = rng.NextDouble() * Math.PI * 2;
                x = cx + Math.Sin(a) * rr; z = cz + Math.Cos(a) * rr;
            }
            else
            {
                x = cx + (rng.NextDouble() * 2 - 1) * Math.Max(0.2, halfW - margin);
                z = cz + (rng.NextDouble() * 2 - 1) * Math.Max(0.2, halfL - margin);
            }
            site.FromLocal(x, z, out la, out lo);
        }

        // the nearest reachable spot to an outside target: the target clamped inside the pen, kept clear of the shell by the creature's margin
        public void FencePointToward(CreatureController c, double tLat, double tLon, out double la, out double lo)
        {
            site.ToLocal(tLat, tLon, 0, out double tx, out _, out double tz);
            double gap = Margin(c.def) + 0.3;
            ClampLocal(ref tx, ref tz, gap);
            site.FromLocal(tx, tz, out la, out lo);
        }
    }

    // The viewing tube as a world-space polyline with a radius
    public class ZooTube
    {
        public float radius;
        public bool loop;
        public readonly List<Vector3> path = new List<Vector3>();

        public bool Inside(Vector3 p, float shrink)
        {
            int n = path.Count;
            // A loop adds the closing segment from the last point back to the first.
            int segs = loop ? n : n - 1;
            float rr = (radius - shrink) * (radius - shrink);
            for (int i = 0; i < segs; i++)
            {
                Vector3 a = path[i], b = path[(i + 1) % n];
                Vector3 ab = b - a;
                // t is clamped to the segment; the 1e-4 floor avoids dividing by zero on repeated
                // points.
                float t = Mathf.Clamp01(Vector3.Dot(p - a, ab) / Mathf.Max(1e-4f, ab.sqrMagnitude));
                if ((a + ab * t - p).sqrMagnitude < rr) return true;
            }
            return false;
        }
    }
}
