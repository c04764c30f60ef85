using System;
using UnityEngine;

namespace Daltarex
{
    /// <summary>Surface geometry helpers shared by fossil sites and territories.</summary>
    public static class Geo
    {
        public const double Deg2Rad = Math.PI / 180.0;
        public const double Rad2Deg = 180.0 / Math.PI;
        public const int SceneryMask = 1 << 15; // local scenery layer

        /// <summary>
        /// Brings longitude into [-180, 180]. Any finite input ends, with one loop pass per 360
        /// degrees.
        /// </summary>
        public static double WrapLon(double lon)
        {
            while (lon > 180) lon -= 360;
            while (lon < -180) lon += 360;
            return lon;
        }

        /// <summary>Shifts a position on a sphere by a north/east offset in metres.</summary>
        public static void Offset(CelestialBody b, ref double lat, ref double lon, double north, double east)
        {
            double r = b.Radius;
            // This is a small-offset approximation: arc length divided by radius gives the angle.
            lat += north / r * Rad2Deg;
            double cos = Math.Cos(lat * Deg2Rad);
            // Guards against division by zero at the poles, where a metre east spans unbounded
            // longitude.
            if (Math.Abs(cos) < 1e-4)
                cos = 1e-4;
            lon = WrapLon(lon + east / (r * cos) * Rad2Deg);
            // Clamped after the longitude step, which used the unclamped latitude.
            if (lat > 89.9) lat = 89.9;
            if (lat < -89.9) lat = -89.9;
        }

        /// <summary>Horizontal offset from one point to another (metres).</summary>
        public static void Delta(CelestialBody b, double lat1, double lon1, double lat2, double lon2,
            out double north, out double east)
        {
            double r = b.Radius;
            north = (lat2 - lat1) * Deg2Rad * r;
            // Uses the mean latitude for the east scale and the wrapped longitude difference, so
            // crossing ±180 gives the short way.
            east = WrapLon(lon2 - lon1) * Deg2Rad * r * Math.Cos((lat1 + lat2) * 0.5 * Deg2Rad);
        }

        /// <summary>Compass bearing (degrees, 0 = north, clockwise) from one point to another.</summary>
        public static double Bearing(CelestialBody b, double lat1, double lon1, double lat2, double lon2)
        {
            Delta(b, lat1, lon1, lat2, lon2, out double n, out double e);
            // Atan2(east, north) measures clockwise from north. Adding 360 before the modulo maps
            // the result to [0, 360).
            return (Math.Atan2(e, n) * Rad2Deg + 360.0) % 360.0;
        }

        /// <summary>Can this body's terrain be sampled? (gas giants, asteroids and suns cannot)</summary>
        public static bool HasSurface(CelestialBody b)
        {
            return b.pqsController != null || b.ocean;
        }

        /// <summary>Terrain altitude at a lat/lon (0 for bodies without terrain).</summary>
        public static double Terrain(CelestialBody b, double lat, double lon)
        {
            if (b.pqsController == null)
                return 0;
            return b.TerrainAltitude(lat, lon, true);
        }

        /// <summary>
        /// The real ground altitude at a lat/lon: raycast down from above the guessed surface
        /// against the scenery colliders and use the hit point's altitude.
        /// Also returns the ground's surface normal (zero when nothing was found).
        /// </summary>
        public static double GroundAltitude(CelestialBody b, double lat, double lon, double guess,
            out Vector3 normal, double headroom = 60)
        {
            normal = Vector3.zero;
            // Starts above the guess so that ground higher than the estimate is still hit. The ray
            // reaches 140 m below the guess.
            Vector3d start = b.GetWorldSurfacePosition(lat, lon, guess + headroom);
            Vector3d up = (start - b.position).normalized;
            if (Physics.Raycast(start, -up, out RaycastHit hit, (float)headroom + 140f, SceneryMask,
                QueryTriggerInteraction.Ignore))
            {
                normal = hit.normal;
                return b.GetAltitude(hit.point);
            }
            // On a miss the guess is kept, and the normal stays zero to signal that nothing was
            // found.
            return guess;
        }

        /// <summary>Local up (away from the body's centre) at a world position.</summary>
        public static Vector3 Up(CelestialBody b, Vector3d worldPos)
        {
            return (worldPos - b.position).normalized;
        }

        /// <summary>A local frame on the surface: up plus north and east tangents (world space).</summary>
        public static void Frame(CelestialBody b, double lat, double lon, out Vector3 up, out Vector3 north, out Vector3 east)
        {
            up = (Vector3)b.GetSurfaceNVector(lat, lon);
            Vector3 pole = b.transform.up;
            north = Vector3.ProjectOnPlane(pole, up).normalized;
            if (north.sqrMagnitude < 0.5f)
                north = Vector3.ProjectOnPlane(b.transform.forward, up).normalized;
            Vector3d p0 = b.GetWorldSurfacePosition(lat, lon, 0);
            // East comes from a small step in longitude. It points along increasing longitude,
            // whatever the body's handedness.
            Vector3d p1 = b.GetWorldSurfacePosition(lat, lon + 0.001, 0);
            east = Vector3.ProjectOnPlane((Vector3)(p1 - p0), up).normalized;
        }

        /// <summary>True while the sun is above (or just below) the site's horizon.</summary>
        public static bool IsDaylight(CelestialBody b, double lat, double lon)
        {
            if (Planetarium.fetch == null || Planetarium.fetch.Sun == null || b == Planetarium.fetch.Sun)
                return true;
            Vector3d sp = b.GetWorldSurfacePosition(lat, lon, 0);
            Vector3d toSun = (Planetarium.fetch.Sun.position - sp).normalized;
            Vector3d up = b.GetSurfaceNVector(lat, lon);
            // The -0.05 margin keeps twilight counted as daylight, just below the horizon.
            return Vector3d.Dot(up, toSun) > -0.05;
        }

        /// <summary>Stock's named biome at a site (when the body has biome data).</summary>
        public static string Biome(CelestialBody b, double lat, double lon)
        {
            try
            {
                return ScienceUtil.GetExperimentBiome(b, lat, lon);
            }
            catch
            {
                // An empty string means no biome, when the body lacks biome data or the lookup
                // throws.
                return string.Empty;
            }
        }

        /// <summary>A CW 8-direction compass name for a bearing.</summary>
        public static string CompassName(double bearing)
        {
            string[] names = { "N", "NE", "E", "SE", "S", "SW", "W", "NW" };
            // The input is normalised first so negative bearings work. Rounding to the nearest 45
            // degrees makes 350 read as N, and % 8 wraps 360 back to N.
            int i = (int)Math.Round((bearing % 360 + 360) % 360 / 45.0) % 8;
            return names[i];
        }
    }
}
