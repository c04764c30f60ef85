using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace Daltarex
{
    /// <summary>A bridge or tunnel on a road, in metres along the road.</summary>
    public class RoadSpan { public int kind; public double s0, s1; public double z0, z1, depth; }

    /// <summary>
    /// A road through the world: a polyline of waypoints laid over the terrain, with bridges
    /// and tunnels between waypoints. Read from ROAD config nodes.
    /// </summary>
    public class RoadDef
    {
        public string name, bodyName, from, to;
        public string displayName = "";
        public string description = "";
        // The dirt-path texture and the stone/timber/glow textures for the bridges and tunnels.
        public string texture = "AveinaSystem/Models/Settlements/aveina_dirtpath";
        public string stoneTexture = "AveinaSystem/Models/Settlements/aveina_ashlar";
        public string woodTexture = "AveinaSystem/Models/Settlements/aveina_fungwood";
        public string glowTexture = "AveinaSystem/Models/Settlements/aveina_glowcap";
        public float width = 3.6f;
        public float wander = 2.2f;
        /// <summary>
        /// cum[i] is the distance from the first waypoint to waypoint i, so cum[0] is 0.
        /// </summary>
        public double[] la, lo, cum;      // metres along the road; cum[last] is the length
        public double length;
        public CelestialBody body;
        public bool analysed;
        public readonly List<RoadSpan> spans = new List<RoadSpan>();
        /// <summary>
        /// These are waypoint indices, which Init turns into distances once the road is measured.
        /// </summary>
        readonly List<int[]> cfgSpans = new List<int[]>();   // kind, from, to

        public static RoadDef Parse(ConfigNode n)
        {
            var r = new RoadDef { name = n.GetValue("name"), bodyName = n.GetValue("body"),
                                  from = n.GetValue("from"), to = n.GetValue("to") };
            r.displayName = n.GetValue("displayName") ?? r.name;
            r.description = n.GetValue("description") ?? "";
            n.TryGetValue("width", ref r.width);
            n.TryGetValue("wander", ref r.wander);
            if (n.HasValue("texture")) r.texture = n.GetValue("texture");
            if (n.HasValue("stoneTexture")) r.stoneTexture = n.GetValue("stoneTexture");
            if (n.HasValue("woodTexture")) r.woodTexture = n.GetValue("woodTexture");
            if (n.HasValue("glowTexture")) r.glowTexture = n.GetValue("glowTexture");
            var la = new List<double>(); var lo = new List<double>();
            foreach (var v in n.GetValues("p"))
            {
                var t = v.Split(',');
                double a, b;
                // A point with fewer than two fields or an unparsable number is dropped, which
                // shifts the indices that BRIDGE and TUNNEL nodes refer to. Invariant culture
                // keeps the decimal point fixed in any locale.
                if (t.Length >= 2 && double.TryParse(t[0].Trim(), NumberStyles.Float,
                                    CultureInfo.InvariantCulture, out a)
                                  && double.TryParse(t[1].Trim(), NumberStyles.Float,
                                    CultureInfo.InvariantCulture, out b))
                { la.Add(a); lo.Add(b); }
            }
            r.la = la.ToArray(); r.lo = lo.ToArray();
            foreach (var kind in new[] { "BRIDGE", "TUNNEL" })
                foreach (var sn in n.GetNodes(kind))
                {
                    int f = 0, t = 0;
                    sn.TryGetValue("from", ref f); sn.TryGetValue("to", ref t);
                    // Kind 1 is a bridge and 2 a tunnel; SpanAt treats 0 as any kind.
                    r.cfgSpans.Add(new[] { kind == "BRIDGE" ? 1 : 2, f, t });
                }
            return r;
        }

        /// <summary>Find the body and measure the road once FlightGlobals exist.</summary>
        public bool Init()
        {
            body = FlightGlobals.Bodies.FirstOrDefault(b => b.bodyName == bodyName);
            // Fewer than two waypoints make no road; cum stays unset and false is returned.
            if (body == null || la.Length < 2) return false;
            cum = new double[la.Length];
            for (int i = 1; i < la.Length; i++)
            {
                double n, e;
                Geo.Delta(body, la[i - 1], lo[i - 1], la[i], lo[i], out n, out e);
                cum[i] = cum[i - 1] + Math.Sqrt(n * n + e * e);
            }
            length = cum[cum.Length - 1];
            foreach (var c in cfgSpans)
            {
                // Indices are clamped into the waypoint range, and a span whose end is not after
                // its start, such as 5 to 5, is dropped.
                int a = Mathf.Clamp(c[1], 0, la.Length - 1), b = Mathf.Clamp(c[2], 0, la.Length - 1);
                if (b > a)
                    spans.Add(new RoadSpan { kind = c[0], s0 = cum[a], s1 = cum[b], z0 = double.NaN, z1 = double.NaN });
            }
            return true;
        }

        public RoadSpan SpanAt(double s, int kind = 0)
        {
            // Ends are inclusive, and the first matching span in list order wins.
            foreach (var sp in spans) if (s >= sp.s0 && s <= sp.s1 && (kind == 0 || sp.kind == kind)) return sp;
            return null;
        }

        int Seg(double s)
        {
            int lo = 0, hi = cum.Length - 1;
            // Finds the largest index with cum at or below s, but never past the second-last, so
            // i+1 always exists. With cum {0, 100, 250}, s = 120 and s = 250 both give 1.
            while (hi - lo > 1) { int mid = (lo + hi) / 2; if (cum[mid] <= s) lo = mid; else hi = mid; }
            return lo;
        }

        /// <summary>Catmull-Rom spline through the waypoints.</summary>
        public void Raw(double s, out double lat, out double lon)
        {
            s = Math.Max(0, Math.Min(length, s));
            int i = Seg(s);
            // At the first and last segments the missing neighbour is replaced by the end waypoint
            // itself.
            int p0 = Math.Max(0, i - 1), p2 = Math.Min(la.Length - 1, i + 1), p3 = Math.Min(la.Length - 1, i + 2);
            double span = cum[p2] - cum[i];
            // A repeated waypoint gives a zero-length segment; t is then 0 rather than a division
            // by zero.
            double t = span > 1e-6 ? (s - cum[i]) / span : 0;
            lat = CR(la[p0], la[i], la[p2], la[p3], t);
            lon = CR(lo[p0], lo[i], lo[p2], lo[p3], t);
        }

        /// <summary>
        /// Uniform Catmull-Rom: t = 0 gives p1 and t = 1 gives p2, so the curve passes through
        /// every waypoint.
        /// </summary>
        static double CR(double p0, double p1, double p2, double p3, double t)
        {
            double t2 = t * t, t3 = t2 * t;
            return 0.5 * (2 * p1 + (-p0 + p2) * t + (2 * p0 - 5 * p1 + 4 * p2 - p3) * t2
                          + (-p0 + 3 * p1 - 3 * p2 + p3) * t3);
        }

        /// <summary>Where the road actually runs: the spline, with a low-frequency lateral weave that
        /// fades out at the road's ends and near bridges and tunnels.</summary>
        public void PointAt(double s, out double lat, out double lon)
        {
            var sp = SpanAt(s, 0);
            if (sp != null)
            {
                // A bridge or tunnel: straight between its two abutments.
                double a0, a1, la, lb;
                Raw(sp.s0, out a0, out a1); Raw(sp.s1, out la, out lb);
                double u = (s - sp.s0) / Math.Max(1e-6, sp.s1 - sp.s0);
                lat = a0 + (la - a0) * u; lon = a1 + (lb - a1) * u;
                return;
            }
            Raw(s, out lat, out lon);
            if (wander <= 0f) return;
            // Ramps from 0 at either end to full strength at 150 m; at s = 75 it is 0.5.
            double fade = Math.Min(1, Math.Min(s, length - s) / 150.0);     // hold the ends on the flags
            foreach (var b in spans)
                fade = Math.Min(fade, Math.Min(Math.Abs(s - b.s0), Math.Abs(s - b.s1)) / 60.0);
            if (fade <= 0) return;
            // The two sine weights sum to 1, so the offset never exceeds wander. Their wavelengths
            // are about 383 m and 145 m of road.
            double off = wander * fade * (0.6 * Math.Sin(s / 61.0 + 0.7) + 0.4 * Math.Sin(s / 23.0 + 2.1));
            double la1, lo1, n, e, m;
            Raw(Math.Min(length, s + 1), out la1, out lo1);
            Geo.Delta(body, lat, lon, la1, lo1, out n, out e);            // heading, to the edge's left
            m = Math.Sqrt(n * n + e * e);
            if (m < 1e-6) return;
            // (-e, n) / m is the unit heading turned a quarter turn, so the weave moves the road
            // sideways only.
            Geo.Offset(body, ref lat, ref lon, -e / m * off, n / m * off);
        }

        /// <summary>Distance along the road of the point nearest to the given one; dist is how far off it is.</summary>
        public double Nearest(double lat, double lon, out double dist)
        {
            int best = 0; double bd = double.MaxValue;
            // Coarse pass over every second waypoint; the refine window of three waypoints each
            // side covers the ones skipped.
            for (int i = 0; i < la.Length; i += 2)
            {
                double n, e; Geo.Delta(body, lat, lon, la[i], lo[i], out n, out e);
                double d = n * n + e * e; if (d < bd) { bd = d; best = i; }
            }
            // Refine along the road.
            double lo_ = cum[Math.Max(0, best - 3)], hi = cum[Math.Min(la.Length - 1, best + 3)];
            double s = lo_;
            bd = double.MaxValue;
            // Samples the drawn road, weave and spans included, every 4 m. So s is a sample point
            // and dist is measured to it, not to the exact nearest point.
            for (double q = lo_; q <= hi; q += 4)
            {
                double a, b; PointAt(q, out a, out b);
                double n, e; Geo.Delta(body, lat, lon, a, b, out n, out e);
                double d = n * n + e * e; if (d < bd) { bd = d; s = q; }
            }
            dist = Math.Sqrt(bd);
            return s;
        }
    }

    /// <summary>A caravan: a merchant leading pack beasts the length of a road and back,
    /// resting at each end.</summary>
    public class CaravanDef
    {
        public string name, road, market;
        public string displayName = "a caravan";
        public string lifeform = "aveina_aveinai";
        public string merchantVariant = "merchant";
        public string beast = "aveina_velanth";
        public string note = "";
        public int beasts = 1;
        public float speed = 1.25f;     // metres per second
        public float dwell = 21600f;    // seconds at each end
        public float phase;             // 0..1, where on the schedule this one starts

        public static CaravanDef Parse(ConfigNode n)
        {
            var c = new CaravanDef { name = n.GetValue("name"), road = n.GetValue("road"), market = n.GetValue("market") };
            if (n.HasValue("displayName")) c.displayName = n.GetValue("displayName");
            if (n.HasValue("lifeform")) c.lifeform = n.GetValue("lifeform");
            if (n.HasValue("merchantVariant")) c.merchantVariant = n.GetValue("merchantVariant");
            if (n.HasValue("beast")) c.beast = n.GetValue("beast");
            if (n.HasValue("note")) c.note = n.GetValue("note");
            n.TryGetValue("beasts", ref c.beasts);
            n.TryGetValue("speed", ref c.speed);
            n.TryGetValue("dwell", ref c.dwell);
            n.TryGetValue("phase", ref c.phase);
            return c;
        }
    }

    /// <summary>Runtime state of one caravan: its schedule and its party.</summary>
    public class CaravanRun
    {
        public CaravanDef def;
        public RoadDef road;
        public CreatureController leader;            // the merchant
        public readonly List<CreatureController> members = new List<CreatureController>();
        public double lastAnnounce = -1e9;

        /// <summary>Where, along the road, it is just now.</summary>
        public bool Where(double ut, out double s, out int dir)
        {
            // dwell, leg there, dwell, leg back
            double leg = road.length / Math.Max(0.2, def.speed);
            double period = (leg + def.dwell) * 2;
            // The double modulo keeps t in [0, period) even when ut or phase is negative, and
            // phase shifts the start by that fraction of the period.
            double t = ((ut / period + def.phase) % 1.0 + 1.0) % 1.0 * period;
            dir = 1; s = 0;
            // While dwelling it returns false; s gives the end it waits at and dir the way it will
            // leave.
            if (t < def.dwell) return false;                        // dwelling at the start
            t -= def.dwell;
            if (t < leg) { s = t * def.speed; return true; }
            t -= leg; dir = -1; s = road.length;
            if (t < def.dwell) return false;                        // dwelling at the far end
            t -= def.dwell;
            s = road.length - t * def.speed;
            return true;
        }

        public bool Spawned { get { return leader != null; } }
    }

    /// <summary>
    /// One piece of the solid road: the deck, the parapet or an abutment of a bridge or tunnel.
    /// </summary>
    public class RoadPiece : MonoBehaviour
    {
        public RoadDef road;
        public RoadSpan span;           // set for bridge/tunnel structure
        public bool portal;             // tunnel mouth
        public Vector3d mouthOut;
    }
}
