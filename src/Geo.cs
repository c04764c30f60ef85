using System;
using System.Collections.Generic;
using UnityEngine;

namespace Daltarex
{
    /// <summary>
    /// Surface maths and the scenery raycast shared by every creature and term.
    /// </summary>
    public static class Geo
    {
        public const double Deg2Rad = 0.017453292519943295;
        public const double Rad2Deg = 57.29577951308232;

        /// <summary>The local scenery layer (15) only.</summary>
        public const int SceneryMask = 1 << 15;

        /// <summary>Colliders registered as hitboxes, which must not be mistaken for ground.</summary>
        public static readonly HashSet<Collider> Hitboxes = new HashSet<Collider>();

        /// <summary>Probe dummies, which must not be mistaken for ground.</summary>
        public static readonly HashSet<Collider> ProbeIgnore = new HashSet<Collider>();

        /// <summary>Reused hit buffer; grows when a ray fills it.</summary>
        static RaycastHit[] rayBuf = new RaycastHit[24];

        public static bool IsHitbox(Collider c) => c != null && Hitboxes.Contains(c);

        public static bool RaycastScenery(Vector3 origin, Vector3 dir, out RaycastHit hit, float dist)
        {
            // With nothing to filter out, the single nearest hit from Physics.Raycast is enough.
            if (Hitboxes.Count == 0 && ProbeIgnore.Count == 0)
                return Physics.Raycast(origin, dir, out hit, dist, SceneryMask,
                                       QueryTriggerInteraction.Ignore);

            int n = Physics.RaycastNonAlloc(origin, dir, rayBuf, dist, SceneryMask,
                                            QueryTriggerInteraction.Ignore);
            // A full buffer may have dropped hits, so it doubles and casts again. NonAlloc results
            // are unsorted, hence the nearest-hit search below.
            if (n == rayBuf.Length)             // buffer filled → grow and redo
            {
                rayBuf = new RaycastHit[rayBuf.Length * 2];
                n = Physics.RaycastNonAlloc(origin, dir, rayBuf, dist, SceneryMask,
                                            QueryTriggerInteraction.Ignore);
            }

            hit = default(RaycastHit);
            float best = float.MaxValue;
            bool any = false;
            for (int i = 0; i < n; i++)
            {
                if (rayBuf[i].collider == null) continue;
                if (Hitboxes.Contains(rayBuf[i].collider)) continue;
                if (ProbeIgnore.Contains(rayBuf[i].collider)) continue;
                if (rayBuf[i].distance < best) { best = rayBuf[i].distance; hit = rayBuf[i]; any = true; }
            }
            return any;
        }

        /// <summary>
        /// Brings longitude into -180..180, so 190 becomes -170.
        /// </summary>
        public static double WrapLon(double lon)
        {
            while (lon > 180.0) lon -= 360.0;
            while (lon < -180.0) lon += 360.0;
            return lon;
        }

        /// <summary>Advance a lat/lon by N/E offsets in metres.</summary>
        public static void Offset(CelestialBody b, ref double lat, ref double lon, double north, double east)
        {
            double R = b.Radius;
            lat += north / R * Rad2Deg;
            // Uses the already-moved latitude. The cosine floor of 0.0001 keeps longitude finite
            // at the poles, and latitude is clamped only afterwards.
            double c = Math.Cos(lat * Deg2Rad);
            if (Math.Abs(c) < 0.0001) c = 0.0001;
            lon = WrapLon(lon + (east / (R * c)) * Rad2Deg);
            if (lat > 89.9) lat = 89.9;
            if (lat < -89.9) lat = -89.9;
        }

        /// <summary>North/East displacement from p1 to p2.</summary>
        public static void Delta(CelestialBody b, double lat1, double lon1, double lat2, double lon2,
                                 out double north, out double east)
        {
            double R = b.Radius;
            north = (lat2 - lat1) * Deg2Rad * R;
            // Equirectangular estimate at mean latitude. The wrapped difference takes the short
            // way, so 179° to -179° is +2°, not -358°.
            east = WrapLon(lon2 - lon1) * Deg2Rad * R * Math.Cos((lat1 + lat2) * 0.5 * Deg2Rad);
        }

        /// <summary>Bearing from p1 to p2, degrees clockwise from north.</summary>
        public static double Bearing(CelestialBody b, double lat1, double lon1, double lat2, double lon2)
        {
            Delta(b, lat1, lon1, lat2, lon2, out double n, out double e);
            // Atan2 gives -180..180, and the shift folds it into 0..360, so due west is 270.
            return (Math.Atan2(e, n) * Rad2Deg + 360.0) % 360.0;
        }

        /// <summary>Whether the body has a surface at all: terrain or ocean.</summary>
        public static bool HasSurface(CelestialBody b)
            => b.pqsController != null || b.ocean;

        public static double Terrain(CelestialBody b, double lat, double lon)
            => b.pqsController != null ? b.TerrainAltitude(lat, lon, true) : 0.0;

        /// <summary>
        /// The local ground at a column, found by one ray straight down from
        /// <paramref name="headroom"/> above <paramref name="guess"/>. The hit
        /// normal comes back too. When nothing was hit the guess is returned
        /// unchanged and the normal is Vector3.zero.
        /// </summary>
        public static double GroundAltitude(CelestialBody b, double lat, double lon, double guess,
                                            out Vector3 normal, double headroom = 60.0)
        {
            var a = b.GetWorldSurfacePosition(lat, lon, guess + headroom);
            var up = (Vector3d)(a - b.position).normalized;
            // Searches from headroom above the guess to 140 m below it. With the default 60 and a
            // guess of 100 m, the ray covers 160 down to -40.
            if (RaycastScenery(a, -up, out RaycastHit h, (float)headroom + 140f))
            {
                normal = h.normal;
                return b.GetAltitude(h.point);
            }
            normal = Vector3.zero;
            return guess;
        }

        /// <summary>
        /// Radial up at a world position: the direction from the body's centre.
        /// </summary>
        public static Vector3 Up(CelestialBody b, Vector3d worldPos)
            => (Vector3)(worldPos - b.position).normalized;

        /// <summary>Local up, north and east unit vectors at a surface point.</summary>
        public static void Frame(CelestialBody b, double lat, double lon,
                                 out Vector3 up, out Vector3 north, out Vector3 east)
        {
            up = (Vector3)b.GetSurfaceNVector(lat, lon);
            Vector3 pole = b.transform.up;
            north = Vector3.ProjectOnPlane(pole, up).normalized;
            // Near a pole the pole axis projects to almost nothing and normalizes to zero, so the
            // body's forward axis stands in.
            if (north.sqrMagnitude < 0.5f)      // at a pole
                north = Vector3.ProjectOnPlane(b.transform.forward, up).normalized;
            // east from a small step in longitude
            Vector3d p = b.GetWorldSurfacePosition(lat, lon, 0.0);
            // East is measured from a 0.001° longitude step, so it follows the body's own lat/lon
            // mapping.
            Vector3d q = b.GetWorldSurfacePosition(lat, lon + 1e-3, 0.0);
            east = Vector3.ProjectOnPlane((Vector3)(q - p), up).normalized;
        }

        /// <summary>Known stars, refreshed at most every 30 seconds.</summary>
        static readonly HashSet<CelestialBody> stars = new HashSet<CelestialBody>();
        static float starsAt = -999f;

        /// <summary>The body lit by the nearest star in the body's parent chain.</summary>
        public static CelestialBody StarOf(CelestialBody b)
        {
            // Unscaled time keeps pausing and time scale from changing the refresh interval.
            // starsAt starting at -999 forces the first refresh.
            if (Time.unscaledTime - starsAt > 30f || stars.Count == 0)
            {
                starsAt = Time.unscaledTime;
                stars.Clear();
                foreach (var s in UnityEngine.Object.FindObjectsOfType<Sun>())
                    if (s != null && s.sun != null) stars.Add(s.sun);
                if (Planetarium.fetch != null && Planetarium.fetch.Sun != null)
                    stars.Add(Planetarium.fetch.Sun);
            }
            for (var c = b; c != null; c = c.referenceBody)
            {
                if (stars.Contains(c)) return c;
                // A body that is its own parent ends the walk.
                if (c.referenceBody == c) break;
            }
            return Planetarium.fetch != null ? Planetarium.fetch.Sun : null;
        }

        /// <summary>
        /// True when the star is above, or only just below, the local horizon.
        /// </summary>
        public static bool IsDaylight(CelestialBody b, double lat, double lon)
        {
            var sun = StarOf(b);
            if (sun == null || b == sun) return true;
            var p = b.GetWorldSurfacePosition(lat, lon, 0.0);
            var to = (sun.position - p).normalized;
            // -0.05 lets the star sit up to about 2.9° below the horizon and still count as
            // daylight.
            return Vector3d.Dot(b.GetSurfaceNVector(lat, lon), to) > -0.05;
        }

        /// <summary>
        /// Biome name at a point, or "" when it cannot be read.
        /// </summary>
        public static string Biome(CelestialBody b, double lat, double lon)
        {
            try { return ScienceUtil.GetExperimentBiome(b, lat, lon); }
            catch { return ""; }
        }

        public static string CompassName(double bearing)
        {
            string[] n = { "N", "NE", "E", "SE", "S", "SW", "W", "NW" };
            // Folds any bearing into 0..360 and rounds to the nearest 45° sector. % 8 maps 360
            // back to N, so 350 and -10 both give N. Math.Round sends exact halves to the even
            // index, so 22.5 gives N and 67.5 gives E.
            return n[(int)Math.Round((((bearing % 360.0) + 360.0) % 360.0) / 45.0) % 8];
        }
    }
}
