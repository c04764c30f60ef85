/*
 * Builds a forest layout on a grid of planet heights: a stream is routed downhill from a spring
 * pool to a pond, and a path is routed from an entrance on the wall through a clearing and over
 * one bridge to the pool. A one-metre height grid is then shaped around both lines, and trees and
 * ground props are scattered around them. InitPqs must size the planet grid from R before pqs is
 * filled and before Load or Generate run, since both depend on E. Generate runs fixed stages, each
 * reading what the one before wrote: PlanStream fills stream, pool and pond, and PlanPath uses
 * them to place the bridge, clearing and path. BuildGround turns both lines into ground, wetness
 * and distance grids, which PlaceFeatures, ScatterTrees and ScatterProps then read. Save and Load
 * keep the whole result in a binary cache keyed on CacheVersion, seed, R and E.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace Daltarex
{
    /// <summary>
    /// Lays the forest floor out: a stream from a pool to a pond, a path that crosses it once
    /// at a bridge, a clearing with an old tree, a cascade and an entrance, and then scatters
    /// trees and props so that these stay clear.
    ///
    /// Everything is built on one fine grid. The stream and the path are traced first and
    /// then both shape the same heights.
    /// </summary>
    public class ForestLayout
    {
        /// <summary>
        /// R is the nominal forest radius in metres. E is set by InitPqs and is the half-width
        /// shared by every square grid here, all of which run from -E to +E on both axes.
        /// </summary>
        public double R = 500, E;          // radius and half-extent
        /// <summary>
        /// Seeds the Random in Generate and offsets every noise call. Load also checks it, so a
        /// cache written under another seed is refused.
        /// </summary>
        public int seed = 1;

        /// <summary>
        /// Cell size of the jittered grid ScatterTrees walks; it also scales the minimum trunk
        /// separation there.
        /// </summary>
        public double spacing = 6.6;       // tree grid spacing
        /// <summary>
        /// Degrees measured from +z toward +x, as PlanPath converts it: 90 puts the entrance on the
        /// +x side of the wall, 0 on the +z side.
        /// </summary>
        public double entranceBearing = 90; // compass bearing of the entrance (radians internally)

        // Ground model: every point keeps the planet's height and is lifted or cut from it.
        public double lift = 1.3;          // everything inside the rim is this much above the planet
        /// <summary>
        /// Lift blends from +lift down to -skirt across the rim, so ground well outside the rim
        /// ends this far below the planet.
        /// </summary>
        public double skirt = 2.2;         // cut below the planet just outside the rim
        /// <summary>
        /// Half-widths in metres. Stream widths are drawn between the two stream values per point,
        /// and waterDepth is how far the channel bed at the centreline sits below the water level.
        /// </summary>
        public double pathHalfWidth = 1.1, streamMinHW = 1.3, streamMaxHW = 2.1, waterDepth = 0.5;
        /// <summary>
        /// Each stream point's water sits at least this far above the highest planet height sampled
        /// in a small footprint around it.
        /// </summary>
        public double minWaterAbovePqs = 1.25;
        /// <summary>
        /// Nominal radii; BasinR lets the actual shoreline vary between 0.85 and 1.15 of the pool
        /// and pond values.
        /// </summary>
        public double poolRadius = 7.5, pondRadius = 15, clearingRadius = 24;
        /// <summary>
        /// ScatterProps divides its random roll by this, so 2 roughly doubles every band's chance
        /// and 0.5 halves it.
        /// </summary>
        public double propDensity = 1;     // density multiplier for the ground props

        /// <summary>
        /// Set by PlanPath to the stream's half-width at the bridge plus 2.4 m; it is half the
        /// bridge span and is stored in the cache.
        /// </summary>
        public double bridgeHalf;
        /// <summary>
        /// Created from seed at the start of Generate. Every random draw below comes from it in
        /// call order, so adding or removing a draw shifts all later results.
        /// </summary>
        System.Random rng;

        /// <summary>
        /// Supplied by the caller; ScatterTrees chooses among these by weight and places no trees
        /// at all when the list is empty.
        /// </summary>
        public readonly List<ForestSpecies> species = new List<ForestSpecies>();

        /// <summary>
        /// Filled by PlanStream at about 1 m spacing from the pool end. Run is the distance along
        /// the line, and the water level never rises from one point to the next downstream.
        /// </summary>
        public readonly List<double[]> stream = new List<double[]>();   // x, z, water level, half width, run
        /// <summary>
        /// Main path points come first (up to mainPathCount), then the side path. Height is filled
        /// in by BuildGround, and the last value is 1 for points on the bridge deck, 0 elsewhere.
        /// </summary>
        public readonly List<double[]> path = new List<double[]>();     // x, z, height, half width, run, on bridge
        /// <summary>
        /// Level is the water surface height; radius is the nominal one before BasinR's shoreline
        /// noise.
        /// </summary>
        public double[] pool = new double[4];       // x, z, level, radius
        public double[] pond = new double[4];       // x, z, level, radius
        public double[] clearing = new double[3];   // x, z, radius
        /// <summary>
        /// The old tree's position, the ground height under it and a random yaw in degrees, set by
        /// PlaceFeatures.
        /// </summary>
        public double[] elder = new double[4];      // x, z, ground, yaw
        /// <summary>
        /// Heading is in compass degrees from the entrance-side end toward the far end. The two
        /// ground values are filled by PlaceFeatures after the ground exists, and water is the
        /// stream level at the bridge.
        /// </summary>
        public double[] bridge = new double[7];     // x, z, heading, span, near ground, far ground, water
        /// <summary>
        /// Heading is the compass direction the stream leaves the pool; ground is filled by
        /// PlaceFeatures.
        /// </summary>
        public double[] cascade = new double[4];    // x, z, ground, heading
        /// <summary>
        /// Entrance point 3 m inside the tree line, with its ground height added by PlaceFeatures.
        /// </summary>
        public double[] entrance = new double[3];   // x, z, ground
        /// <summary>
        /// Trunks placed by ScatterTrees; props holds ground cover, stones, reeds and lilies from
        /// ScatterProps.
        /// </summary>
        public readonly List<ForestInstance> trees = new List<ForestInstance>();
        public readonly List<ForestInstance> props = new List<ForestInstance>();

        // --- the planet -----------------------------------------------------------------
        public double pqsStep = 8;
        /// <summary>
        /// Planet nodes per side, set by InitPqs together with E.
        /// </summary>
        public int pqsN;
        /// <summary>
        /// Planet heights row by row: index j * pqsN + i holds z row j and x column i. The caller
        /// fills it after InitPqs, before anything reads Pqs.
        /// </summary>
        public float[] pqs;

        /// <summary>
        /// Sizes the planet grid from R and pqsStep and allocates pqs zeroed; the caller must fill
        /// it afterwards.
        /// </summary>
        public void InitPqs()
        {
            // The half-extent covers the widest possible tree line plus a margin, rounded up to
            // whole planet cells. With R 500 and step 8, (550 + 45) / 8 = 74.4 rounds up to 75
            // cells, so E = 600.
            E = Math.Ceiling((R * 1.1 + 45) / pqsStep) * pqsStep;
            // Node count per side including both edges: 2 * 600 / 8 + 1 = 151.
            pqsN = (int)(2 * E / pqsStep) + 1;
            pqs = new float[pqsN * pqsN];
        }

        /// <summary>
        /// World x (or z) of planet node i; node 0 sits at -E.
        /// </summary>
        public double PqsX(int i) { return -E + i * pqsStep; }

        /// <summary>
        /// Integer hash of a lattice point and a seed. The low 24 bits divided by 2^24 give a value
        /// in [0, 1).
        /// </summary>
        static double Hash(int x, int y, int s)
        {
            // Multiplication overflow is part of the mixing, so it must stay unchecked.
            unchecked
            {
                uint h = (uint)(x * 374761393 + y * 668265263 + s * 1442695041);
                h = (h ^ (h >> 13)) * 1274126177u;
                h ^= h >> 16;
                return (h & 0xffffff) / 16777216.0;
            }
        }

        /// <summary>
        /// Value noise: hashes at the four corners of the unit cell around (x, y), blended by the
        /// fractional position. The result stays in [0, 1).
        /// </summary>
        public static double Noise(double x, double y, int s)
        {
            int xi = (int)Math.Floor(x), yi = (int)Math.Floor(y);
            double u = x - xi, v = y - yi;
            // Smoothstep fade gives zero slope at the cell edges, so the field shows no creases
            // along lattice lines.
            u = u * u * (3 - 2 * u); v = v * v * (3 - 2 * v);
            double a = Hash(xi, yi, s), b = Hash(xi + 1, yi, s), c = Hash(xi, yi + 1, s), d = Hash(xi + 1, yi + 1, s);
            // Bilinear blend written out: bottom edge a to b, top edge c to d, then between the
            // two by v.
            return a + (b - a) * u + (c + (d - c) * u - a - (b - a) * u) * v;
        }

        /// <summary>
        /// Sums oct noise octaves, each at 2.03 times the frequency and half the amplitude of the
        /// one before.
        /// </summary>
        public static double Fbm(double x, double y, int s, int oct = 3)
        {
            double v = 0, amp = .5, norm = 0;
            for (int o = 0; o < oct; o++)
            {
                // Shifting the seed by 31 per octave draws each octave from a different hash
                // field.
                v += Noise(x, y, s + o * 31) * amp; norm += amp;
                x *= 2.03; y *= 2.03; amp *= .5;
            }
            // Dividing by the summed amplitudes keeps the result in [0, 1); three octaves sum to
            // 0.875.
            return v / norm;
        }

        /// <summary>
        /// Clamped smoothstep: 0 at or below e0, 1 at or above e1, an S-curve between. With e0 0,
        /// e1 8 and v 4 it gives 0.5.
        /// </summary>
        static double Smooth(double e0, double e1, double v)
        {
            double t = Math.Max(0, Math.Min(1, (v - e0) / (e1 - e0)));
            return t * t * (3 - 2 * t);
        }

        // Catmull-Rom read of the planet heights, clamped at the edges.
        public double Pqs(double x, double z)
        {
            // Position in planet cells from the grid corner; ix and iz are the node at or below,
            // tx and tz the fraction across the cell.
            double fx = (x + E) / pqsStep, fz = (z + E) / pqsStep;
            int ix = (int)Math.Floor(fx), iz = (int)Math.Floor(fz);
            double tx = fx - ix, tz = fz - iz;
            double v = 0;
            // Blends a 4 by 4 block of nodes at offsets -1..2: first along x within each row, then
            // the four row results along z.
            for (int j = -1; j <= 2; j++)
            {
                double row = 0;
                for (int ii = -1; ii <= 2; ii++) row += P(ix + ii, iz + j) * Cr(ii, tx);
                v += row * Cr(j, tz);
            }
            return v;
        }

        /// <summary>
        /// Clamping the indices repeats the border nodes, so reads past the grid edge return flat
        /// extensions rather than failing.
        /// </summary>
        double P(int i, int j)
        {
            i = Math.Max(0, Math.Min(pqsN - 1, i)); j = Math.Max(0, Math.Min(pqsN - 1, j));
            return pqs[j * pqsN + i];
        }

        /// <summary>
        /// Catmull-Rom weights for the nodes at offsets -1, 0, 1 and 2, given fraction t. At t = 0
        /// they are 0, 1, 0, 0, so the curve passes through each node, and at any t they sum to 1.
        /// </summary>
        static double Cr(int k, double t)
        {
            switch (k)
            {
                case -1: return ((-t + 2) * t - 1) * t * .5;
                case 0: return ((3 * t - 5) * t * t + 2) * .5;
                case 1: return ((-3 * t + 4) * t + 1) * t * .5;
                default: return (t - 1) * t * t * .5;
            }
        }

        // --- the fine grid: one cell per GStep metre ---
        public const double GStep = 1.0;
        /// <summary>
        /// Fine-grid nodes per side, set in Generate: with E 600 and 1 m steps that is 1201.
        /// </summary>
        public int gN;
        /// <summary>
        /// Final ground heights, row-major like pqs, written only by BuildGround or Load.
        /// </summary>
        public float[] ground;
        /// <summary>
        /// 0 to 1 closeness to water from BuildGround; Wet reads it and ScatterProps uses it for
        /// ferns.
        /// </summary>
        public float[] wetness;
        /// <summary>
        /// Index in path where the side path begins; everything before it is the main path
        /// including the bridge deck.
        /// </summary>
        public int mainPathCount;
        /// <summary>
        /// Distance from each fine node to the nearest splatted stream or path point, or 1e9 when
        /// no point lies within the splat reach.
        /// </summary>
        float[] dStream, dPath;
        /// <summary>
        /// Index of that nearest point in stream or path, meaningful only where the distance is
        /// below 1e8.
        /// </summary>
        int[] iStream, iPath;

        /// <summary>
        /// Interpolates the fine grid over two triangles per cell. Positions off the grid fall back
        /// to the smooth planet read.
        /// </summary>
        public double Ground(double x, double z)
        {
            double fx = (x + E) / GStep, fz = (z + E) / GStep;
            int ix = (int)Math.Floor(fx), iz = (int)Math.Floor(fz);
            // The last row and column also fall back, because the cell needs the nodes at +1 in
            // both directions.
            if (ix < 0 || iz < 0 || ix >= gN - 1 || iz >= gN - 1) return Pqs(x, z);
            double tx = fx - ix, tz = fz - iz;
            int o = iz * gN + ix;
            double h00 = ground[o], h10 = ground[o + 1], h01 = ground[o + gN], h11 = ground[o + gN + 1];
            // Triangle interpolation, split along the cell's diagonal
            if (tx >= tz) return h00 + (h10 - h00) * tx + (h11 - h10) * tz;
            // When tz > tx the point is in the triangle of corners 00, 01 and 11. Both formulas
            // agree along the diagonal, so the surface has no step there.
            return h00 + (h11 - h01) * tx + (h01 - h00) * tz;
        }

        public double GroundAt(int ix, int iz) { return ground[iz * gN + ix]; }

        /// <summary>
        /// Nearest-node read of wetness; positions off the grid count as dry.
        /// </summary>
        public double Wet(double x, double z)
        {
            int ix = (int)Math.Round((x + E) / GStep), iz = (int)Math.Round((z + E) / GStep);
            if (ix < 0 || iz < 0 || ix >= gN || iz >= gN) return 0;
            return wetness[iz * gN + ix];
        }

        // The wall is not a circle: noise on the angle puts whole bights in the line of trees.
        public const int CacheVersion = 4;

        /// <summary>
        /// Tree-line radius at 1024 evenly spaced angles, built on the first EdgeR call from the R
        /// and seed in effect then, and kept afterwards.
        /// </summary>
        double[] edgeTab;
        /// <summary>
        /// Radius of the tree line at angle a in radians, read from the table with linear
        /// interpolation between neighbouring entries.
        /// </summary>
        public double EdgeR(double a)
        {
            if (edgeTab == null)
            {
                // 1025 entries so that j + 1 is valid for the last step; the final entry repeats
                // the angle of the first, closing the loop.
                edgeTab = new double[1025];
                for (int k = 0; k <= 1024; k++)
                {
                    double t = k / 1024.0 * 2 * Math.PI;
                    // Sampling noise on a circle makes the radius wrap seamlessly. Since Fbm lies
                    // in [0, 1), the radius lies between 0.93 R and 1.09 R: 465 to 545 m for R
                    // 500.
                    edgeTab[k] = R * (.93 + .16 * Fbm(Math.Cos(t) * 2.2 + 11, Math.Sin(t) * 2.2 + 7, seed + 5, 3));
                }
            }
            // Maps any angle into [0, 1) of a turn. The first % keeps the sign in C#, so -pi/2
            // gives -0.25, then +1 and % 1 give 0.75.
            double u = (a / (2 * Math.PI) % 1 + 1) % 1;
            double f = u * 1024.0;
            int j = (int)f; double v = f - j;
            return edgeTab[j] + (edgeTab[j + 1] - edgeTab[j]) * v;
        }

        // The rim sits a little outside the tree line.
        public double RimR(double a) { return EdgeR(a) + 10; }

        /// <summary>
        /// True when (x, z) lies more than margin metres inside the tree line in its own direction.
        /// </summary>
        public bool InForest(double x, double z, double margin = 0)
        {
            return Math.Sqrt(x * x + z * z) < EdgeR(Math.Atan2(z, x)) - margin;
        }

        /// <summary>
        /// Nearest-node distance to the stream from the fine grid; off the grid, or beyond the
        /// splat reach, it is a very large number.
        /// </summary>
        public double DistStream(double x, double z)
        {
            int o = Cell(x, z);
            return o < 0 ? 1e9 : dStream[o];
        }

        /// <summary>
        /// Same lookup for the path, which BuildGround splats out to 16 m.
        /// </summary>
        public double DistPath(double x, double z)
        {
            int o = Cell(x, z);
            return o < 0 ? 1e9 : dPath[o];
        }

        /// <summary>
        /// Nearest fine node index for a world position, or -1 off the grid.
        /// </summary>
        int Cell(double x, double z)
        {
            int ix = (int)Math.Round((x + E) / GStep), iz = (int)Math.Round((z + E) / GStep);
            if (ix < 0 || iz < 0 || ix >= gN || iz >= gN) return -1;
            return iz * gN + ix;
        }

        /// <summary>
        /// Writes the whole layout in a fixed order that Load reads back field by field, so both
        /// methods must change together.
        /// </summary>
        public void Save(string file)
        {
            using (var w = new BinaryWriter(File.Create(file)))
            {
                // The header comes first so Load can reject a mismatched cache before reading any
                // data.
                w.Write(CacheVersion); w.Write(seed); w.Write(R); w.Write(E); w.Write(gN); w.Write(mainPathCount); w.Write(bridgeHalf);
                // Float grids are written as a length followed by their raw bytes, four per value,
                // in the machine's byte order.
                Action<float[]> wf = a =>
                {
                    w.Write(a.Length);
                    byte[] b = new byte[a.Length * 4]; Buffer.BlockCopy(a, 0, b, 0, b.Length); w.Write(b);
                };
                wf(ground); wf(wetness); wf(dPath); wf(dStream); wf(pqs);
                // Polylines are written as a point count, then each point's length and its
                // doubles, so points of different lengths round-trip.
                Action<List<double[]>> wl = l =>
                {
                    w.Write(l.Count);
                    foreach (var p in l) { w.Write(p.Length); foreach (double d in p) w.Write(d); }
                };
                wl(stream); wl(path);
                // Fixed arrays carry their lengths too, in the same order Load expects: pool,
                // pond, clearing, elder, bridge, cascade, entrance.
                foreach (double[] d in new[] { pool, pond, clearing, elder, bridge, cascade, entrance }) { w.Write(d.Length); foreach (double v in d) w.Write(v); }
                Action<List<ForestInstance>> wi = l =>
                {
                    w.Write(l.Count);
                    foreach (var p in l)
                    {
                        w.Write(p.kind); w.Write(p.variant);
                        w.Write(p.x); w.Write(p.y); w.Write(p.z); w.Write(p.scale); w.Write(p.yaw); w.Write(p.tilt); w.Write(p.tiltDir);
                    }
                };
                // The log is saved so a cached load can report the original generation timings.
                wi(trees); wi(props); w.Write(log ?? string.Empty);
            }
        }

        /// <summary>
        /// Restores a layout written by Save. It returns false on any mismatch or read error, and
        /// the caller then has to Generate.
        /// </summary>
        public bool Load(string file)
        {
            try
            {
                using (var r = new BinaryReader(File.OpenRead(file)))
                {
                    // Header fields are compared in Save's order; a different version, seed, R or
                    // E returns false before any field is touched. E must already be set by
                    // InitPqs.
                    if (r.ReadInt32() != CacheVersion || r.ReadInt32() != seed || r.ReadDouble() != R || r.ReadDouble() != E) return false;
                    // From here on fields are overwritten as they are read, so a read that fails
                    // later returns false with the earlier fields already replaced.
                    gN = r.ReadInt32(); mainPathCount = r.ReadInt32(); bridgeHalf = r.ReadDouble();
                    Func<float[]> rf = () =>
                    {
                        // n * 4 bytes per grid, matching Save's raw float layout.
                        int n = r.ReadInt32(); byte[] b = r.ReadBytes(n * 4); float[] a = new float[n];
                        Buffer.BlockCopy(b, 0, a, 0, b.Length); return a;
                    };
                    ground = rf(); wetness = rf(); dPath = rf(); dStream = rf(); pqs = rf();
                    Action<List<double[]>> rl = l =>
                    {
                        l.Clear(); int n = r.ReadInt32();
                        for (int i = 0; i < n; i++) { var p = new double[r.ReadInt32()]; for (int k = 0; k < p.Length; k++) p[k] = r.ReadDouble(); l.Add(p); }
                    };
                    rl(stream); rl(path);
                    // Values are read into the existing arrays. A stored count larger than an
                    // array throws, and the catch below turns that into false.
                    foreach (double[] d in new[] { pool, pond, clearing, elder, bridge, cascade, entrance })
                    { int n = r.ReadInt32(); for (int i = 0; i < n; i++) d[i] = r.ReadDouble(); }
                    Action<List<ForestInstance>> ri = l =>
                    {
                        l.Clear(); int n = r.ReadInt32();
                        for (int i = 0; i < n; i++)
                            l.Add(new ForestInstance
                            {
                                kind = r.ReadInt32(), variant = r.ReadInt32(),
                                x = r.ReadSingle(), y = r.ReadSingle(), z = r.ReadSingle(),
                                scale = r.ReadSingle(), yaw = r.ReadSingle(), tilt = r.ReadSingle(), tiltDir = r.ReadSingle()
                            });
                    };
                    ri(trees); ri(props);
                    // Prefixes the saved log so it is clear the layout was not regenerated.
                    log = "from cache: " + r.ReadString();
                }
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Human-readable generation report: timings, slope, route options, chosen positions.
        /// </summary>
        public string log = string.Empty;

        /// <summary>
        /// Runs the whole pipeline from the current parameters and planet heights; E and pqs must
        /// already be set.
        /// </summary>
        public void Generate()
        {
            // Reseeding here makes the random draws repeat for the same seed.
            rng = new System.Random(seed);
            DateTime t0 = DateTime.Now;
            // Sizes the fine grid before BuildGround allocates it: 2 * 600 / 1 + 1 = 1201 nodes
            // per side for E 600.
            gN = (int)(2 * E / GStep) + 1;
            var sw = Stopwatch.StartNew(); string t = string.Empty;
            // Each stage reads what earlier stages wrote: PlanPath needs the stream and basins,
            // BuildGround needs both lines, and the scatter stages need the finished ground and
            // distance grids.
            PlanStream(); t += " stream " + sw.ElapsedMilliseconds;
            PlanPath(); t += " path " + sw.ElapsedMilliseconds;
            BuildGround(); t += " ground " + sw.ElapsedMilliseconds;
            // PlaceFeatures reads Ground and DistPath, so it has to follow BuildGround.
            PlaceFeatures();
            ScatterTrees(); t += " trees " + sw.ElapsedMilliseconds;
            ScatterProps(); t += " props " + sw.ElapsedMilliseconds;
            log += "timing (ms):" + t + "\n";
            // The lengths logged are the run value of each list's last point; for the path that is
            // the side path's length when one was added.
            log += string.Format("generated in {0:F0} ms: {1} trees, {2} props, stream {3:F0} m, path {4:F0} m\n",
                (DateTime.Now - t0).TotalMilliseconds, trees.Count, props.Count,
                stream.Count > 0 ? stream[stream.Count - 1][4] : 0,
                path.Count > 0 ? path[path.Count - 1][4] : 0);
        }

        // --- routing --------------------------------------------------------------------
        // Dijkstra over 4 m cells with a caller-supplied step cost and goal test.
        // The polylines come back in world metres.
        const double RS = 4.0;
        /// <summary>
        /// Nodes per side of the 4 m routing grid, reset by SmoothedTerrain, Route and
        /// CoarseStreamDist: 301 for E 600.
        /// </summary>
        int rN;
        /// <summary>
        /// Box-filtered planet heights at routing resolution; Hs reads these for the stream's
        /// costs.
        /// </summary>
        float[] hs;      // surface under the route model: the planet smoothed with a box filter
        /// <summary>
        /// Exact stream distance at each routing node, filled by CoarseStreamDist before the path
        /// is routed.
        /// </summary>
        float[] rsd;     // coarse stream-distance field for the path's routing costs
        /// <summary>
        /// Index of the stream point nearest each routing node, used as the centre of
        /// StreamDistRaw's local search.
        /// </summary>
        int[] rsi;

        // Three passes of a separable 7-cell box blur over the planet at routing resolution.
        void SmoothedTerrain()
        {
            // With E 600 this is 1200 / 4 + 1 = 301 nodes per side.
            rN = (int)(2 * E / RS) + 1;
            var a = new float[rN * rN];
            // Samples the planet at each routing node through the Catmull-Rom read.
            for (int k = 0; k < a.Length; k++) a[k] = (float)Pqs(-E + (k % rN) * RS, -E + (k / rN) * RS);
            var tmp = new float[a.Length];
            // A radius of 3 gives a 7-tap window, 28 m wide at 4 m spacing.
            const int W = 3;
            for (int pass = 0; pass < 3; pass++)
            {
                for (int iz = 0; iz < rN; iz++)
                    for (int ix = 0; ix < rN; ix++)
                    {
                        double s = 0; int n = 0;
                        for (int k = -W; k <= W; k++)
                        {
                            // Near the edges the window averages only the cells that exist, so
                            // borders are not pulled toward zero.
                            int jx = ix + k; if (jx < 0 || jx >= rN) continue;
                            s += a[iz * rN + jx]; n++;
                        }
                        tmp[iz * rN + ix] = (float)(s / n);
                    }
                for (int iz = 0; iz < rN; iz++)
                    for (int ix = 0; ix < rN; ix++)
                    {
                        double s = 0; int n = 0;
                        for (int k = -W; k <= W; k++)
                        {
                            int jz = iz + k; if (jz < 0 || jz >= rN) continue;
                            s += tmp[jz * rN + ix]; n++;
                        }
                        a[iz * rN + ix] = (float)(s / n);
                    }
            }
            // The blurred grid replaces hs; tmp only carries the x pass into the z pass.
            hs = a;
        }

        // Nearest-node read of the smoothed model at routing resolution.
        double Hs(double x, double z)
        {
            // Nearest routing node, clamped to the grid.
            int ix = (int)Math.Round((x + E) / RS), iz = (int)Math.Round((z + E) / RS);
            if (ix < 0) ix = 0; if (iz < 0) iz = 0;
            if (ix >= rN) ix = rN - 1; if (iz >= rN) iz = rN - 1;
            return hs[iz * rN + ix];
        }

        // Steepest descent across the smoothed surface, with a penalty on turning and a
        // little noise. A closed hollow is climbed out of along its own lowest rim.
        List<double[]> Descend(double sx, double sz, int salt, out bool pit)
        {
            // The starting point is kept exactly; every later point is snapped to a routing node.
            var g = new List<double[]>(); g.Add(new[] { sx, sz });
            var visited = new HashSet<int>();
            // ix0 and iz0 track the current routing node; the start is rounded to its nearest
            // node.
            int ix0 = (int)Math.Round((sx + E) / RS), iz0 = (int)Math.Round((sz + E) / RS);
            double run = 0; pit = false;
            int[] dx = { 1, -1, 0, 0, 1, 1, -1, -1 };
            int[] dz = { 0, 0, 1, -1, 1, -1, 1, -1 };
            double prev = double.NaN;
            // Stops after about 1.9 R of travel, so even a looping descent ends.
            while (run < R * 1.9)
            {
                // Cells already passed are never re-entered, which keeps the descent from
                // circling.
                visited.Add(iz0 * rN + ix0);
                double here = hs[iz0 * rN + ix0];
                int bx = -1, bz = -1; double best = double.MaxValue;
                for (int k = 0; k < 8; k++)
                {
                    int nx = ix0 + dx[k], nz = iz0 + dz[k];
                    // The outer ring of nodes is skipped, as are visited cells.
                    if (nx < 1 || nz < 1 || nx >= rN - 1 || nz >= rN - 1 || visited.Contains(nz * rN + nx)) continue;
                    // Diagonal steps are 1.4142 times longer, so the slope is fairly measured per
                    // metre.
                    double run1 = (k < 4 ? 1.0 : 1.4142) * RS;
                    double slope = (here - hs[nz * rN + nx]) / run1;
                    // Only strictly lower neighbours are candidates; when none is left the basin
                    // escape below runs.
                    if (slope <= 0) continue;
                    double bend = 0;
                    if (!double.IsNaN(prev))
                    {
                        // Heading of the candidate step in radians, comparable with prev from the
                        // step before.
                        double h = Math.Atan2((double)dz[k], dx[k]);
                        bend = 1 - Math.Cos(h - prev);   // 0 straight on, 2 doubling back
                    }
                    // Lowest score wins. A drop of 0.2 m over 4 m straight on scores -2, while
                    // turning a right angle adds 0.35 and the noise adds up to 0.25, so steepness
                    // dominates and the other terms break near-ties.
                    double score = -slope * 40 + bend * 0.35 + Noise((ix0 + dx[k]) * 0.37, (iz0 + dz[k]) * 0.37, seed + salt) * 0.25;
                    if (score < best) { best = score; bx = nx; bz = nz; }
                }
                // No lower unvisited neighbour: climb out over the basin's lowest rim if one is
                // near enough, or stop and report a pit.
                if (bx < 0)
                {
                    List<double[]> over = Escape(ix0, iz0, here, visited);
                    if (over == null) { pit = true; break; }
                    foreach (double[] p in over) g.Add(p);
                    double[] last = over[over.Count - 1];
                    ix0 = (int)Math.Round((last[0] + E) / RS);
                    iz0 = (int)Math.Round((last[1] + E) / RS);
                    // Counts each escape point as one cell of travel toward the length limit.
                    run += over.Count * RS;
                    // Marks the escape chain visited so the descent cannot fall straight back into
                    // the basin.
                    foreach (double[] p in over) visited.Add((int)Math.Round((p[1] + E) / RS) * rN + (int)Math.Round((p[0] + E) / RS));
                    continue;
                }
                // Heading of the step just taken, in radians, for the next bend penalty.
                prev = Math.Atan2((double)(bz - iz0), (double)(bx - ix0));
                ix0 = bx; iz0 = bz; run += RS;
                double x = -E + ix0 * RS, z = -E + iz0 * RS;
                g.Add(new[] { x, z });
                // Stops once the line leaves the forest less a margin of 0.24 R.
                if (!InForest(x, z, R * 0.24)) break;
            }
            return g;
        }

        // With nowhere lower to go, search for the lowest rim out of the basin among the
        // cells not yet run down. Returns null when the rim is more than 1.2 m above the start.
        List<double[]> Escape(int cx, int cz, double h0, HashSet<int> visited)
        {
            // Minimax search from the stuck cell: each cell's key is the highest height on the
            // cheapest way to it, so the first lower cell found is reached over the lowest pass.
            var best = new Dictionary<int, double>();
            var prev = new Dictionary<int, int>();
            var h = new Heap();
            int start = cz * rN + cx;
            best[start] = h0; h.Push(h0, start);
            int[] dx = { 1, -1, 0, 0, 1, 1, -1, -1 };
            int[] dz = { 0, 0, 1, -1, 1, -1, 1, -1 };
            int goal = -1;
            while (h.Count > 0)
            {
                var it = h.Pop();
                int k = it.Value;
                // Skips stale heap entries left behind when a cell was later reached over a lower
                // pass.
                if (it.Key > best[k]) continue;
                // Keys pop in rising order, so once the pass exceeds 1.2 m above the start, every
                // remaining way out is higher too.
                if (it.Key > h0 + 1.2) break;                      // rim too high: give up
                int kx = k % rN, kz = k / rN;
                // Cells more than 15 nodes (60 m) from the start on either axis are neither goals
                // nor expanded.
                if (Math.Abs(kx - cx) > 15 || Math.Abs(kz - cz) > 15) continue;
                // Any unvisited cell at least 5 cm below the start ends the search.
                if (k != start && hs[k] < h0 - 0.05 && !visited.Contains(k)) { goal = k; break; }
                for (int t = 0; t < 8; t++)
                {
                    int nx = kx + dx[t], nz = kz + dz[t];
                    if (nx < 1 || nz < 1 || nx >= rN - 1 || nz >= rN - 1) continue;
                    int j = nz * rN + nx;
                    // The pass height to j is the higher of the pass so far and j's own height.
                    double ch = Math.Max(it.Key, hs[j]);
                    double prior;
                    if (best.TryGetValue(j, out prior) && prior <= ch) continue;
                    best[j] = ch; prev[j] = k; h.Push(ch, j);
                }
            }
            // Null when the window holds no lower unvisited cell, or every way to one crosses a
            // pass that is too high.
            if (goal < 0) return null;
            var chain = new List<double[]>();
            // Walks back from the goal to the start; the start itself is left out, since the
            // descent already holds it.
            for (int k = goal; k != start; k = prev[k]) chain.Add(new[] { -E + (k % rN) * RS, -E + (k / rN) * RS });
            chain.Reverse();
            return chain;
        }

        /// <summary>
        /// Dijkstra from (ax, az) over the routing nodes. Steps are priced by cost (infinity
        /// forbids a step), and the search stops at the first node popped that passes goal. Returns
        /// an empty list when no node passes.
        /// </summary>
        List<double[]> Route(double ax, double az, Func<double, double, bool> goal, Func<double, double, double, double, double> cost)
        {
            // Route does not read hs, so it sizes its own grid.
            rN = (int)(2 * E / RS) + 1;
            var dist = new double[rN * rN];
            var prev = new int[rN * rN];
            for (int k = 0; k < dist.Length; k++) { dist[k] = double.MaxValue; prev[k] = -1; }

            int start = Idx(ax, az);
            dist[start] = 0;
            var h = new Heap();
            h.Push(0, start);
            // The first eight moves are the king moves, the other eight knight moves of 2 by 1
            // cells. A cost function can refuse the long moves by their length.
            int[] dx = { 1, -1, 0, 0, 1, 1, -1, -1, 2, 2, -2, -2, 1, 1, -1, -1 };
            int[] dz = { 0, 0, 1, -1, 1, -1, 1, -1, 1, -1, 1, -1, 2, -2, 2, -2 };
            const double HS = RS;
            int end = -1;

            while (h.Count > 0)
            {
                var it = h.Pop();
                int k = it.Value;
                // Stale entry: this node was already settled at a lower cost.
                if (it.Key > dist[k]) continue;
                int ix = k % rN, iz = k / rN;
                double x = -E + ix * HS, z = -E + iz * HS;
                // The goal is tested on settling, not on discovery, so the node found is the
                // cheapest one that passes. The start never counts, even when it already passes.
                if (k != start && goal(x, z)) { end = k; break; }
                for (int t = 0; t < dx.Length; t++)
                {
                    int nx = ix + dx[t], nz = iz + dz[t];
                    // The border ring of nodes is never entered.
                    if (nx < 1 || nz < 1 || nx >= rN - 1 || nz >= rN - 1) continue;
                    double X = -E + nx * HS, Z = -E + nz * HS;
                    double c = cost(x, z, X, Z);
                    // Infinite cost leaves the neighbour unreached through this step.
                    if (double.IsInfinity(c)) continue;
                    int j = nz * rN + nx;
                    double nd = dist[k] + c;
                    if (nd < dist[j]) { dist[j] = nd; prev[j] = k; h.Push(nd, j); }
                }
            }

            var route = new List<double[]>();
            // Callers see no goal reached as an empty list.
            if (end < 0) return route;
            // The start's prev is -1, which ends the walk back.
            for (int k = end; k >= 0; k = prev[k])
                route.Add(new[] { -E + (k % rN) * HS, -E + (k / rN) * HS });
            route.Reverse();
            // Pin the start exactly where it was asked for, not on the nearest 4 m node
            route[0] = new[] { ax, az };
            return route;
        }

        /// <summary>
        /// Nearest routing node, clamped into the grid, so positions outside still start a search.
        /// </summary>
        int Idx(double x, double z)
        {
            int ix = (int)Math.Round((x + E) / RS), iz = (int)Math.Round((z + E) / RS);
            ix = Math.Max(0, Math.Min(rN - 1, ix));
            iz = Math.Max(0, Math.Min(rN - 1, iz));
            return iz * rN + ix;
        }

        // Ramer-Douglas-Peucker
        static List<double[]> Simplify(List<double[]> p, double tol)
        {
            // Two points or fewer are returned as the same list; longer inputs get a new list.
            if (p.Count < 3) return p;
            var keep = new bool[p.Count];
            // Both endpoints are always kept.
            keep[0] = keep[p.Count - 1] = true;
            var stack = new Stack<int[]>();
            // An explicit stack of index spans replaces recursion, so long lines cannot overflow
            // the call stack.
            stack.Push(new[] { 0, p.Count - 1 });
            while (stack.Count > 0)
            {
                var seg = stack.Pop();
                int s = seg[0], e = seg[1];
                double worst = 0; int at = -1;
                double dxs = p[e][0] - p[s][0], dzs = p[e][1] - p[s][1];
                // The tiny term keeps the division finite when a span's endpoints coincide.
                double len = Math.Sqrt(dxs * dxs + dzs * dzs) + 1e-9;
                for (int k = s + 1; k < e; k++)
                {
                    // Perpendicular distance from point k to the line through the span's
                    // endpoints: the cross product divided by the span length.
                    double dd = Math.Abs(dxs * (p[s][1] - p[k][1]) - (p[s][0] - p[k][0]) * dzs) / len;
                    if (dd > worst) { worst = dd; at = k; }
                }
                // The farthest point is kept and both halves re-examined when it strays more than
                // tol; otherwise the span's interior points are dropped.
                if (at >= 0 && worst > tol)
                {
                    keep[at] = true;
                    stack.Push(new[] { s, at });
                    stack.Push(new[] { at, e });
                }
            }
            var outp = new List<double[]>();
            for (int k = 0; k < p.Count; k++) if (keep[k]) outp.Add(p[k]);
            return outp;
        }

        /// <summary>
        /// Chaikin corner cutting: each pass replaces every segment with points at its quarter and
        /// three-quarter marks and keeps the two endpoints, so n points become 2n and the ends stay
        /// fixed.
        /// </summary>
        static List<double[]> Chaikin(List<double[]> p, int iters)
        {
            for (int it = 0; it < iters; it++)
            {
                // Fewer than three points are returned unchanged.
                if (p.Count < 3) return p;
                var q = new List<double[]>();
                q.Add(p[0]);
                for (int k = 0; k < p.Count - 1; k++)
                {
                    q.Add(new[] { p[k][0] * .75 + p[k + 1][0] * .25, p[k][1] * .75 + p[k + 1][1] * .25 });
                    q.Add(new[] { p[k][0] * .25 + p[k + 1][0] * .75, p[k][1] * .25 + p[k + 1][1] * .75 });
                }
                q.Add(p[p.Count - 1]);
                p = q;
            }
            return p;
        }

        // --- polylines ----------------------------------------------------------------
        static List<double[]> Resample(List<double[]> p, double step)
        {
            // Resamples a polyline at even steps of arc length. Each output point gets a third
            // value, its run from the start.
            var outp = new List<double[]>();
            if (p.Count == 0) return outp;
            // The first point is always kept, with run 0.
            outp.Add(new[] { p[0][0], p[0][1], 0.0 });
            double acc = 0, run = 0;
            for (int k = 0; k < p.Count - 1; k++)
            {
                double ax = p[k][0], az = p[k][1], bx = p[k + 1][0], bz = p[k + 1][1];
                double len = Math.Sqrt((bx - ax) * (bx - ax) + (bz - az) * (bz - az));
                // d is where the next sample falls on this segment, counting what the previous
                // segment left over.
                double d = step - acc;
                for (; d <= len; d += step)
                {
                    run += step;
                    outp.Add(new[] { ax + (bx - ax) * d / len, az + (bz - az) * d / len, run });
                }
                // acc is the distance from the last sample to this segment's end, carried into the
                // next segment.
                acc = len - (d - step);
            }
            double[] end = p[p.Count - 1];
            double lx = outp[outp.Count - 1][0], lz = outp[outp.Count - 1][1];
            double tail = Math.Sqrt((end[0] - lx) * (end[0] - lx) + (end[1] - lz) * (end[1] - lz));
            // The true end is added only when it lies more than 0.3 steps past the last sample. A
            // 7 m line at step 2 gets samples at 0, 2, 4, 6 plus the end at 7; a 6.5 m line stops
            // at 6.
            if (tail > step * .3) outp.Add(new[] { end[0], end[1], run + tail });
            return outp;
        }

        // Sideways weave driven by the run length of each point, faded out over pinA metres
        // at the start and pinB metres at the end.
        static void Meander(List<double[]> p, double amp, double wave, int s, double pinA = 8, double pinB = 8)
        {
            // Shifts each point sideways by a smooth noise offset driven by its run value, so the
            // input must carry run in its third slot as Resample leaves it. Lines under three
            // points are left alone.
            if (p.Count < 3) return;
            // Total length, taken from the last point's run.
            double total = p[p.Count - 1][2];
            var np = new double[p.Count, 2];
            for (int k = 0; k < p.Count; k++)
            {
                // The normal comes from a central difference; the first and last points use a
                // one-sided one.
                int a = Math.Max(0, k - 1), b = Math.Min(p.Count - 1, k + 1);
                double dx = p[b][0] - p[a][0], dz = p[b][1] - p[a][1];
                double dd = Math.Sqrt(dx * dx + dz * dz) + 1e-9;
                double nx = -dz / dd, nz = dx / dd;
                double run = p[k][2];
                // The weight rises from 0 at each end over the pin lengths, so both ends stay
                // exactly where they were.
                double w = Smooth(0, pinA, run) * Smooth(0, pinB, total - run);
                // Fbm in [0, 1) is recentred to plus or minus amp. With amp 7 and Fbm 0.8 the
                // point moves 0.3 * 2 * 7 = 4.2 m along its normal.
                double off = (Fbm(run / wave, 3.7, s, 2) - .5) * 2 * amp * w;
                np[k, 0] = p[k][0] + nx * off; np[k, 1] = p[k][1] + nz * off;
            }
            // Offsets are stored first and applied afterwards, so every normal is taken from the
            // unshifted line.
            for (int k = 0; k < p.Count; k++) { p[k][0] = np[k, 0]; p[k][1] = np[k, 1]; }
        }

        /// <summary>
        /// Chooses the spring and the pond, routes a stream between them, smooths and weaves the
        /// line, then sets water levels. It fills stream, pool and pond, which PlanPath and
        /// BuildGround rely on.
        /// </summary>
        void PlanStream()
        {
            // Builds hs and sets rN, which Hs and the stream's route costs read.
            SmoothedTerrain();

            // A least-squares plane through the planet's heights gives the uphill direction.
            double sxx = 0, szz = 0, sxz = 0, sxh = 0, szh = 0; int cnt = 0;
            // Samples the planet every 24 m inside the forest disc for the plane fit.
            for (double z = -R; z <= R; z += 24)
                for (double x = -R; x <= R; x += 24)
                {
                    if (x * x + z * z > R * R) continue;
                    double hh = Pqs(x, z);
                    sxx += x * x; szz += z * z; sxz += x * z; sxh += x * hh; szh += z * hh; cnt++;
                }
            // Cramer's rule on the 2 by 2 normal equations of a plane through the origin, h = gx *
            // x + gz * z.
            double det = sxx * szz - sxz * sxz;
            double gx = (sxh * szz - szh * sxz) / det, gz = (szh * sxx - sxh * sxz) / det;
            double gm = Math.Sqrt(gx * gx + gz * gz);
            double uphillX, uphillZ;
            // On near-flat ground any direction is as good, so a random one is drawn.
            if (gm < 1e-5) { double a1 = rng.NextDouble() * Math.PI * 2; uphillX = Math.Cos(a1); uphillZ = Math.Sin(a1); }
            else { uphillX = gx / gm; uphillZ = gz / gm; }
            // The bearing uses Atan2(x, z), the same compass convention as entranceBearing:
            // measured from +z toward +x.
            log += string.Format("slope {0:F3} ({1:F1} m over the forest), uphill toward {2:F0} deg\n",
                gm, gm * 2 * R, ((Math.Atan2(uphillX, uphillZ) * 180 / Math.PI) + 360) % 360);

            // Candidates for where to start and where to end, scored for convenience.
            var springs = new List<double[]>();
            var pondCands = new List<double[]>();
            // 90 tries for spring candidates; a pond candidate is only tried for a spring that
            // passed its own test.
            for (int k = 0; k < 90; k++)
            {
                // Springs lie within 1.1 rad either side of uphill, between 0.50 R and 0.78 R from
                // the centre.
                double sp = (rng.NextDouble() - .5) * 2.2, r1 = R * (.50 + rng.NextDouble() * .28);
                double sxx2 = (uphillX * Math.Cos(sp) - uphillZ * Math.Sin(sp)) * r1;
                double szz2 = (uphillX * Math.Sin(sp) + uphillZ * Math.Cos(sp)) * r1;
                if (!InForest(sxx2, szz2, 95)) continue;
                // The score is the negated smoothed height, so the ascending sort puts the highest
                // springs first.
                springs.Add(new[] { sxx2, szz2, -Hs(sxx2, szz2) });

                // The pond sits roughly opposite the spring, scored by how flat its surroundings are
                double pxx2 = -sxx2 * .95 + (rng.NextDouble() - .5) * 60;
                double pzz2 = -szz2 * .95 + (rng.NextDouble() - .5) * 60;
                // A pond candidate is the spring reflected through the centre, scaled by 0.95 and
                // jittered by up to 30 m, and it must fit well inside the tree line.
                if (!InForest(pxx2, pzz2, pondRadius * 2 + 70)) continue;
                // pcost is the largest height difference between the centre and a ring at 1.3 pond
                // radii, a measure of how uneven the ground is.
                double ph0 = Pqs(pxx2, pzz2), pcost = 0;
                for (int c = 0; c < 8; c++)
                {
                    double a = c * Math.PI / 4;
                    pcost = Math.Max(pcost, Math.Abs(Pqs(pxx2 + Math.Cos(a) * pondRadius * 1.3, pzz2 + Math.Sin(a) * pondRadius * 1.3) - ph0));
                }
                // Lower is better: low ground plus twice the unevenness.
                pondCands.Add(new[] { pxx2, pzz2, Hs(pxx2, pzz2) + pcost * 2 });
            }
            springs.Sort(delegate (double[] p1, double[] p2) { return p1[2].CompareTo(p2[2]); });
            pondCands.Sort(delegate (double[] p1, double[] p2) { return p1[2].CompareTo(p2[2]); });

            List<double[]> best = null; double bestScore = double.MaxValue;
            int saltBase = seed + 101;
            // At most two springs by three ponds, so at most six routes are tried.
            for (int ai = 0; ai < Math.Min(2, springs.Count); ai++)
            {
                for (int bi = 0; bi < Math.Min(3, pondCands.Count); bi++)
                {
                    double axp = springs[ai][0], azp = springs[ai][1];
                    double pxx2 = pondCands[bi][0], pzz2 = pondCands[bi][1];
                    // The pond's smoothed height, used by the cost to discourage dipping below it.
                    double hEnd = Hs(pxx2, pzz2);
                    // The goal radius is sqrt(33.6), about 5.8 m, wider than the 2.8 m
                    // half-diagonal of a routing cell, so a node near the candidate always
                    // qualifies.
                    var g = Route(axp, azp,
                        (x, z) => (x - pxx2) * (x - pxx2) + (z - pzz2) * (z - pzz2) < 33.6,
                        (x0, z0, x1, z1) =>
                        {
                            double len = Math.Sqrt((x1 - x0) * (x1 - x0) + (z1 - z0) * (z1 - z0));
                            // King diagonals are 4 * 1.414 = 5.7 m and pass, while the 2 by 1
                            // moves are 4 * 2.236 = 8.9 m and are refused.
                            if (len > 6) return double.PositiveInfinity;                 // no knight moves
                            if (!InForest(x1, z1, 45)) return double.PositiveInfinity;   // not through the rim
                            double h1 = Hs(x1, z1);
                            double fall = Math.Max(0, h1 - Hs(x0, z0));          // the uphill penalty
                            double cl = Math.Max(0, hEnd - h1);          // below the pond's level
                            // A level 4 m step costs 4 to 7.2 depending on the noise field, each
                            // metre climbed adds 260 and each metre below the pond adds 40, so
                            // routes bend far around rises.
                            return len * (1 + .8 * Fbm(x1 / 70, z1 / 70, saltBase, 2)) + fall * 260 + cl * 40;
                        });
                    // Routes under ten nodes (about 40 m) are dropped as too short to be a stream.
                    if (g.Count < 10) continue;
                    // Judge by how far the route has to climb back up, by its length and by its fall.
                    double topB = double.MinValue, banked = 0, glen = g.Count * RS;
                    // Walking from the pond end back up, topB is the highest ground so far, and
                    // banked the deepest dip below it. For heights 10, 8, 9, 7 from source to
                    // pond, the 8 lies 1 m under the 9 downstream of it, so banked is 1.
                    for (int k = g.Count - 1; k >= 0; k--)
                    {
                        double hh2 = Pqs(g[k][0], g[k][1]);
                        topB = Math.Max(topB, hh2);
                        banked = Math.Max(banked, topB - hh2);
                    }
                    // Lower wins: every metre of banked dip costs 120, while length up to 800 m
                    // and total fall each lower the score.
                    double score = banked * 120 - Math.Min(glen, 800) * .6 - (Hs(axp, azp) - hEnd) * 2;
                    if (score < bestScore) { bestScore = score; best = g; }
                    log += string.Format("  stream option {0}/{1}: {2:F0} m, banked {3:F1} m\n", ai, bi, glen, banked);
                }
            }
            if (best == null)
            {
                // Fallback line across the forest from the uphill side to the downhill side, bent
                // slightly off the centre.
                best = new List<double[]> { new[] { uphillX * R * .5, uphillZ * R * .5 }, new[] { -uphillZ * R * .1, uphillX * R * .1 }, new[] { -uphillX * R * .5, -uphillZ * R * .5 } };
                log += "stream: no route found, straight route\n";
            }

            // Removes routing-grid stair steps within 9 m before smoothing.
            best = Simplify(best, 9);
            // Cut the tail short of the wall.
            while (best.Count > 3)
            {
                var last = best[best.Count - 1];
                // Drops end points beyond 0.74 R while more than three remain, so the pond is not
                // pushed against the wall.
                if (Math.Sqrt(last[0] * last[0] + last[1] * last[1]) < R * .74) break;
                best.RemoveAt(best.Count - 1);
            }

            // Stretch the ends along their own heading to seat the pool and the pond, then
            // pull them inward until they fit inside the forest.
            double headX = best[0][0], headZ = best[0][1];
            // The last route point, before the pond is set beyond it.
            double[] tail0 = best[best.Count - 1];
            double jrX = tail0[0], jrZ = tail0[1];
            if (best.Count > 1)
            {
                double[] tg = best[best.Count - 2];
                double tix = jrX - tg[0], tiz = jrZ - tg[1]; double tln = Math.Sqrt(tix * tix + tiz * tiz) + 1e-9;
                // The pond centre is pushed 0.7 pond radii past the last point along the final
                // heading, so the stream enters the water rather than ending at its centre.
                jrX += tix / tln * pondRadius * .7; jrZ += tiz / tln * pondRadius * .7;
            }
            if (best.Count > 1)
            {
                double[] hg = best[1];
                double hix = headX - hg[0], hiz = headZ - hg[1]; double hln = Math.Sqrt(hix * hix + hiz * hiz) + 1e-9;
                // The pool centre is pushed 0.6 pool radii back beyond the first point, against
                // the first heading.
                headX += hix / hln * poolRadius * .6; headZ += hiz / hln * poolRadius * .6;
            }
            // Each pass pulls the centre toward the origin by 4 percent; forty passes reach about
            // 0.2 of the first distance, after which it is left wherever it is.
            for (int k = 0; k < 40 && !InForest(jrX, jrZ, pondRadius * 1.6 + 30); k++) { jrX *= .96; jrZ *= .96; }
            for (int k = 0; k < 40 && !InForest(headX, headZ, poolRadius * 1.6 + 30); k++) { headX *= .96; headZ *= .96; }

            // The pool's level and the pond's level are set further down, once the water line
            // exists.
            pool[0] = headX; pool[1] = headZ; pool[3] = poolRadius;
            pond[0] = jrX; pond[1] = jrZ; pond[3] = pondRadius;
            // Planet height at the pond, used only in the log.
            double hbR = Pqs(jrX, jrZ);

            var full = new List<double[]> { new[] { headX, headZ } };
            full.AddRange(best);
            full.Add(new[] { jrX, jrZ });
            // Four Chaikin passes multiply the point count by 16 before resampling at 2 m.
            var line = Resample(Chaikin(full, 4), 2);
            // Pins of 17.5 m and 25 m keep the weave off both basins, so the ends still meet the
            // pool and pond centres.
            Meander(line, 7, 55, seed + 7, poolRadius + 10, pondRadius + 10);
            // One more pass and a 1 m resample give the final spacing that stream indices are
            // measured in.
            line = Resample(Chaikin(line, 1), 1);
            int m = line.Count;

            // Water surface: the highest ground over a small footprint plus a margin, then
            // made non-increasing downstream.
            double[] freeze = new double[m];
            var wide = new double[m];
            for (int k = 0; k < m; k++)
            {
                double run = line[k][2];
                // The width grows along the run and varies with noise. At the end of the line with
                // Fbm 0.5 it is 1.3 + 0.8 * (0.35 + 0.325) = 1.84 m.
                wide[k] = streamMinHW + (streamMaxHW - streamMinHW) * (.35 * run / Math.Max(1, line[m - 1][2]) + .65 * Fbm(run / 45, 9.1, seed + 13, 2));
                double hh = double.MinValue;
                for (int c = 0; c < 5; c++)
                {
                    // Five offsets, of a half-width across and half a half-width along: a 3 by 2
                    // block missing one corner.
                    double ox = ((c % 3) - 1) * wide[k], oz = ((c / 3) - .5) * wide[k];
                    hh = Math.Max(hh, Pqs(line[k][0] + ox, line[k][1] + oz));
                }
                // The lowest water that clears the highest sampled ground by minWaterAbovePqs.
                freeze[k] = hh + minWaterAbovePqs;
            }
            var level = new double[m];
            {
                double run = double.MinValue;
                // Running maximum from the pond end upstream, so water never rises downstream:
                // freeze 5, 3, 4, 2 becomes levels 5, 4, 4, 2.
                for (int k = m - 1; k >= 0; k--) { run = Math.Max(run, freeze[k]); level[k] = run; }
            }

            stream.Clear();
            // Width is stored as the fourth value and run as the fifth, matching the layout noted
            // on the field.
            for (int k = 0; k < m; k++) stream.Add(new[] { line[k][0], line[k][1], level[k], (double)wide[k], line[k][2] });

            // The pool sits at least as high as the stream's first level and deep enough for its
            // own basin.
            pool[2] = Math.Max(level[0], BasinReq(pool[0], pool[1], poolRadius, .9));
            // The pond starts at the stream's last level, capped by the pool's, then raised if its
            // basin needs more.
            pond[2] = Math.Min(level[m - 1], pool[2]);
            // Clamping keeps the levels non-increasing downstream, since the clamp is monotone.
            // When the pond's requirement exceeds the pool level, every point takes the pool
            // level.
            pond[2] = Math.Max(pond[2], BasinReq(pond[0], pond[1], pondRadius, .8));
            // keep the spine between the pond's and the pool's levels
            for (int k = 0; k < m; k++) stream[k][2] = Math.Min(Math.Max(stream[k][2], pond[2]), pool[2]);

            log += string.Format(
                "stream {0} pts, water {1:F1} -> {2:F1} m (pqs {3:F1} -> {4:F1})\n",
                m, pool[2], pond[2], Pqs(headX, headZ), hbR);
        }

        // Highest planet ground on a ring around a basin and at its centre, plus enough depth
        double BasinReq(double cx, double cz, double r, double depth)
        {
            // Highest planet height over twelve points on a ring at 0.9 r plus the centre (the
            // thirteenth sample has radius 0), raised by depth and 0.7 m.
            double m = double.MinValue;
            for (int k = 0; k < 13; k++)
            {
                double a = k * Math.PI * 2 / 12, rr = k == 12 ? 0 : r * .9;
                m = Math.Max(m, Pqs(cx + Math.Cos(a) * rr, cz + Math.Sin(a) * rr));
            }
            return m + depth + .7;
        }

        /// <summary>
        /// Fills rsd and rsi by brute force at every routing node: about 90,600 nodes for E 600,
        /// each scanning every second stream point.
        /// </summary>
        void CoarseStreamDist()
        {
            rN = (int)(2 * E / RS) + 1;
            rsd = new float[rN * rN];
            rsi = new int[rN * rN];
            for (int k = 0; k < rsd.Length; k++)
            {
                double x = -E + (k % rN) * RS, z = -E + (k / rN) * RS;
                int idx;
                rsd[k] = (float)StreamDistBrute(x, z, out idx);
                rsi[k] = idx;
            }
        }

        // Distance to the stream: exact on the coarse nodes, elsewhere searched around the
        // nearest node's closest point, falling back to the full search when that looks wrong.
        double StreamDistRaw(double x, double z, out int idx)
        {
            // Before the coarse field exists every query is brute force.
            if (rsd == null) return StreamDistBrute(x, z, out idx);
            double fx = (x + E) / RS, fz = (z + E) / RS;
            int ix = (int)Math.Round(fx), iz = (int)Math.Round(fz);
            if (ix < 0 || iz < 0 || ix >= rN || iz >= rN) return StreamDistBrute(x, z, out idx);
            int o = iz * rN + ix;
            // Exactly on a node, the cached values are returned.
            if (Math.Abs(fx - ix) < 1e-6 && Math.Abs(fz - iz) < 1e-6) { idx = rsi[o]; return rsd[o]; }
            int c = rsi[o];
            double best = double.MaxValue;
            idx = c;
            // Off a node, the search covers the 25 stream points, about 24 m of stream, centred on
            // the node's nearest point.
            for (int k = Math.Max(0, c - 12); k <= Math.Min(stream.Count - 1, c + 12); k++)
            {
                double dx = stream[k][0] - x, dz = stream[k][1] - z;
                double dd = dx * dx + dz * dz;
                if (dd < best) { best = dd; idx = k; }
            }
            // When the local result comes out more than 3 m below the node's cached distance, the
            // full search is run instead.
            double floor = rsd[o] - 3;
            return floor > Math.Sqrt(best) ? StreamDistBrute(x, z, out idx) : Math.Sqrt(best);
        }

        /// <summary>
        /// Scans every second stream point, so distances may be up to about half a point spacing
        /// long and idx is always even. Returns 0 as idx when the stream is empty.
        /// </summary>
        double StreamDistBrute(double x, double z, out int idx)
        {
            double best = double.MaxValue;
            idx = 0;
            for (int k = 0; k < stream.Count; k += 2)
            {
                double dx = stream[k][0] - x, dz = stream[k][1] - z;
                double dd = dx * dx + dz * dz;
                if (dd < best) { best = dd; idx = k; }
            }
            return Math.Sqrt(best);
        }

        /// <summary>
        /// Places the entrance, bridge, clearing, cascade and path end. It routes the path in three
        /// legs joined across the bridge deck, adds a side path to the pond, and writes the widths,
        /// run lengths and bridge fields.
        /// </summary>
        void PlanPath()
        {
            // The path costs query stream distance many times, so the coarse field is built first.
            CoarseStreamDist();

            // The entrance sits on the wall at the given compass bearing.
            double bearing = entranceBearing * Math.PI / 180;
            // Turns the compass bearing into a math angle: bearing 90 gives Atan2(0, 1) = 0, the
            // +x axis, and bearing 0 gives pi / 2, the +z axis.
            double ea = Math.Atan2(Math.Cos(bearing), Math.Sin(bearing));
            // The entrance sits 3 m inside the tree line.
            double er = EdgeR(ea) - 3;
            double ex = Math.Cos(ea) * er, ez = Math.Sin(ea) * er;
            int ei;
            StreamDistRaw(ex, ez, out ei);
            // Which side of the stream the entrance is on, +1 or -1, judged against its nearest
            // stream point.
            double side = SideOf(ex, ez, ei);

            // The bridge goes over a straight, narrow stretch in the middle of the stream.
            int bi = stream.Count / 2;
            // Only the middle 28 to 68 percent of the stream is searched; the default is the
            // midpoint.
            double bestB = double.MaxValue;
            for (int k = (int)(stream.Count * .28); k < stream.Count * .68; k++)
            {
                int a = Math.Max(0, k - 8), b = Math.Min(stream.Count - 1, k + 8);
                double ax = stream[k][0] - stream[a][0], az = stream[k][1] - stream[a][1];
                double bx = stream[b][0] - stream[k][0], bz = stream[b][1] - stream[k][1];
                // Cosine of the angle between the chords 8 points behind and 8 points ahead: 1 on
                // a straight run.
                double straight = (ax * bx + az * bz) / (Math.Sqrt(ax * ax + az * az) * Math.Sqrt(bx * bx + bz * bz) + 1e-9);
                double rc = Math.Sqrt(stream[k][0] * stream[k][0] + stream[k][1] * stream[k][1]);
                // Lower wins: bends weigh most, then distance from the centre, then width, so
                // narrower spots give shorter spans.
                double score = (1 - straight) * 60 + rc / R * 3 + stream[k][3] * .6;
                if (score < bestB) { bestB = score; bi = k; }
            }
            // Local direction over 3 points either side; the normal turns it 90 degrees, the same
            // convention SideOf uses.
            int ta = Math.Max(0, bi - 3), tb = Math.Min(stream.Count - 1, bi + 3);
            double tx = stream[tb][0] - stream[ta][0], tz = stream[tb][1] - stream[ta][1];
            double tl = Math.Sqrt(tx * tx + tz * tz);
            tx /= tl; tz /= tl;
            double nx = -tz, nz = tx;
            double bcx = stream[bi][0], bcz = stream[bi][1];
            // The span is the water's width plus 2.4 m of bank at each end.
            bridgeHalf = stream[bi][3] + 2.4;
            // sg makes the near end lie on the entrance's side of the stream.
            double sg = side >= 0 ? 1 : -1;
            double nearX = bcx + nx * bridgeHalf * sg, nearZ = bcz + nz * bridgeHalf * sg;   // entrance side
            double farX = bcx - nx * bridgeHalf * sg, farZ = bcz - nz * bridgeHalf * sg;

            // The clearing lies on the entrance's side of the stream, away from the water and
            // the basins, on the flattest ground found.
            double bestC = double.MaxValue, cx = 0, cz = 0;
            // 80 random tries for the clearing centre, on the line from the entrance toward the
            // bridge's near end.
            for (int k = 0; k < 80; k++)
            {
                // t from 0.35 to 0.75 of the way along, jittered up to 80 m on each axis.
                double t = .35 + rng.NextDouble() * .4;
                double px = ex + (nearX - ex) * t + (rng.NextDouble() - .5) * 160;
                double pz = ez + (nearZ - ez) * t + (rng.NextDouble() - .5) * 160;
                if (!InForest(px, pz, 90)) continue;
                int pi;
                double pd = StreamDistRaw(px, pz, out pi);
                // Rejects centres closer than the radius plus 25 m to water, or on the far side of
                // the stream.
                if (pd < clearingRadius + 25 || Math.Sign(SideOf(px, pz, pi)) != Math.Sign(side)) continue;
                if (Dist(px, pz, pool[0], pool[1]) < 80 || Dist(px, pz, pond[0], pond[1]) < 80) continue;
                double h0 = Pqs(px, pz), rough = 0;
                for (int c = 0; c < 8; c++)
                {
                    double a = c * Math.PI / 4;
                    rough = Math.Max(rough, Math.Abs(Pqs(px + Math.Cos(a) * clearingRadius, pz + Math.Sin(a) * clearingRadius) - h0));
                }
                // Lower wins: the largest height change over a ring at the clearing radius, plus a
                // mild pull toward 70 m from the stream (50 m away adds 0.4).
                double score = rough + Math.Abs(pd - 70) * .02;
                if (score < bestC) { bestC = score; cx = px; cz = pz; }
            }
            // When no try passed, the clearing goes halfway between the entrance and the near end
            // of the deck.
            if (bestC == double.MaxValue)
            {
                cx = (ex + nearX) * .5; cz = (ez + nearZ) * .5;
                log += "clearing: fallback\n";
            }
            clearing[0] = cx; clearing[1] = cz; clearing[2] = clearingRadius;

            // The path ends beside the pool; the cascade sits just upstream of it.
            int hi = Math.Min(stream.Count - 1, 14);
            // The stream's heading over its first 15 points, or fewer when the stream is shorter.
            double hx = stream[hi][0] - stream[0][0], hz = stream[hi][1] - stream[0][1];
            double hl = Math.Sqrt(hx * hx + hz * hz) + 1e-9;
            double hnx = -hz / hl, hnz = hx / hl;
            // The path ends 3.2 m off the pool's shore, on the side opposite the entrance's (the
            // path has crossed the bridge by then), and 2 m downstream.
            double endX = pool[0] - hnx * sg * (poolRadius + 3.2) + hx / hl * 2;
            double endZ = pool[1] - hnz * sg * (poolRadius + 3.2) + hz / hl * 2;
            // The cascade sits just beyond the pool's rim on the side away from the outflow.
            cascade[0] = pool[0] - hx / hl * (poolRadius + 1);
            cascade[1] = pool[1] - hz / hl * (poolRadius + 1);
            // Compass heading of the outflow, the same Atan2(x, z) convention as the other
            // headings.
            cascade[3] = ((Math.Atan2(hx, hz) * 180 / Math.PI) + 360) % 360;

            int salt = seed + 211;
            double cr = clearingRadius;
            // Step cost for all path legs and the side path. It forbids the wall's edge, the
            // stream band, the basins and the cascade, and otherwise grows with slope, closeness
            // to water and a noise field.
            Func<double, double, double, double, double> cost = (x0, z0, x1, z1) =>
            {
                double len = Math.Sqrt((x1 - x0) * (x1 - x0) + (z1 - z0) * (z1 - z0));
                if (!InForest(x1, z1, 4)) return double.PositiveInfinity;
                int si;
                double ds = StreamDistRaw(x1, z1, out si);
                // Forbids the stream's own half-width plus 4.5 m, using the width stored at the
                // nearest stream point.
                if (ds < stream[si][3] + 4.5) return double.PositiveInfinity;
                if (Dist(x1, z1, pond[0], pond[1]) < pondRadius + 6) return double.PositiveInfinity;
                if (Dist(x1, z1, pool[0], pool[1]) < poolRadius + 2.5) return double.PositiveInfinity;
                if (Dist(x1, z1, cascade[0], cascade[1]) < 7) return double.PositiveInfinity;
                // Grade is measured on the planet, not on the smoothed routing surface.
                double slope = Math.Abs(Pqs(x1, z1) - Pqs(x0, z0)) / len;
                // Within 14 m of water the cost rises by 8 percent per metre closer.
                double nearW = ds < 14 ? (14 - ds) * .08 : 0;
                // A level step far from water costs 1 to 3.6 times its length from noise; a 10
                // percent grade adds 30 * 0.01 = 0.3.
                return len * (1 + 30 * slope * slope + nearW + 2.6 * Fbm(x1 / 38, z1 / 38, salt, 3));
            };
            // Builds a goal test that passes within sqrt(17.6), about 4.2 m, of a point: more than
            // a routing cell's half-diagonal, so some node always qualifies.
            Func<double, double, Func<double, double, bool>> near = (gx, gz) => (x, z) => (x - gx) * (x - gx) + (z - gz) * (z - gz) < 17.6;

            // 7 m beyond each deck end: the deck ends lie only 2.4 m beyond the water's edge,
            // inside the band the cost forbids, so the routed legs stop short and straight pieces
            // join them to the deck.
            double aX = nearX + nx * 7 * sg, aZ = nearZ + nz * 7 * sg;   // run-in to the deck
            double bX = farX - nx * 7 * sg, bZ = farZ - nz * 7 * sg;     // run-out from the deck
            // The first leg aims at a point half a clearing radius short of the centre on the
            // entrance side, so the path enters the clearing rather than skirting it.
            var leg1 = Route(ex, ez, near(cx - (cx - ex) / Dist(cx, cz, ex, ez) * cr * .5, cz - (cz - ez) / Dist(cx, cz, ex, ez) * cr * .5), cost);
            var leg2 = Route(cx, cz, near(aX, aZ), cost);
            var leg3 = Route(bX, bZ, near(endX, endZ), cost);
            var all = new List<double[]>();
            all.AddRange(leg1);
            all.Add(new[] { cx, cz });
            // The second and third legs begin at points already added, so their first point is
            // dropped.
            all.AddRange(leg2.Count > 1 ? leg2.GetRange(1, leg2.Count - 1) : leg2);
            all.Add(new[] { aX, aZ });
            all.Add(new[] { nearX, nearZ });
            // split is the near end of the deck; everything up to it is smoothed apart from what
            // follows the far end.
            int split = all.Count - 1;
            all.Add(new[] { farX, farZ });
            all.Add(new[] { bX, bZ });
            all.AddRange(leg3.Count > 1 ? leg3.GetRange(1, leg3.Count - 1) : leg3);
            all.Add(new[] { endX, endZ });
            // Chaikin keeps endpoints, so smoothing the two halves apart leaves both deck ends
            // exactly in place.
            var before = Chaikin(all.GetRange(0, split + 1), 3);
            var after = Chaikin(all.GetRange(split + 1, all.Count - split - 1), 3);
            var main1 = Resample(before, 1);
            // Pins of 10 to 12 m at each end keep the weave off the entrance, the deck ends and
            // the pool.
            Meander(main1, 2.8, 30, seed + 17, 12, 10);
            var main2 = Resample(after, 1);
            Meander(main2, 2.8, 30, seed + 19, 10, 6);

            // A side path from the clearing to the pond's shore
            var spur = Route(cx, cz, (x, z) =>
            {
                // The side path ends on a ring 6 to 10 m beyond 1.25 pond radii from the pond
                // centre.
                double dp = Dist(x, z, pond[0], pond[1]);
                return dp > pondRadius * 1.25 + 6 && dp < pondRadius * 1.25 + 10;
            }, cost);
            List<double[]> spurLine = null;
            // Routes of three points or fewer, including a failed empty one, leave no side path.
            if (spur.Count > 3)
            {
                spur = Simplify(spur, 3);
                spurLine = Resample(Chaikin(spur, 3), 1);
                Meander(spurLine, 2.4, 26, seed + 29, 14, 6);
                // Drops the part inside 0.8 clearing radii of the centre, keeping at least five
                // points, so the side path starts at the clearing's edge.
                int skip = 0;
                while (skip < spurLine.Count - 5 && Dist(spurLine[skip][0], spurLine[skip][1], cx, cz) < clearingRadius * .8) skip++;
                spurLine = spurLine.GetRange(skip, spurLine.Count - skip);
            }

            path.Clear();
            int ws = seed + 23;
            // Half-widths vary between 0.85 and 1.2 times the base with run; flag 0 means ground
            // path.
            foreach (double[] p in main1)
                path.Add(new[] { p[0], p[1], 0.0, pathHalfWidth * (.85 + .35 * Fbm(p[2] / 18, 1.7, ws, 2)), 0.0, 0.0 });
            // One point per metre of span or so: a span of 8.6 m gives 9 steps and 8 interior deck
            // points, each flagged 1.
            int deck = (int)Math.Ceiling(bridgeHalf * 2);
            for (int k = 1; k < deck; k++)
            {
                double t = (double)k / deck;
                path.Add(new[] { nearX + (farX - nearX) * t, nearZ + (farZ - nearZ) * t, 0.0, pathHalfWidth, 0.0, 1.0 });
            }
            // Adding 999 to the run keeps the far side's width pattern from repeating the near
            // side's.
            foreach (double[] p in main2)
                path.Add(new[] { p[0], p[1], 0.0, pathHalfWidth * (.85 + .35 * Fbm((p[2] + 999) / 18, 1.7, ws, 2)), 0.0, 0.0 });
            // Marks where the side path begins, for the grade averaging and the run reset.
            mainPathCount = path.Count;
            // The side path is 0.8 times as wide, with its own noise offset.
            if (spurLine != null)
                foreach (double[] p in spurLine)
                    path.Add(new[] { p[0], p[1], 0.0, pathHalfWidth * .8 * (.85 + .35 * Fbm((p[2] + 555) / 18, 1.7, ws, 2)), 0.0, 0.0 });

            double run = 0;
            for (int k = 0; k < path.Count; k++)
            {
                // Run counts distance along each line; the side path starts again from 0 and never
                // adds the jump from the main path's end.
                if (k > 0 && k != mainPathCount) run += Dist(path[k][0], path[k][1], path[k - 1][0], path[k - 1][1]);
                if (k == mainPathCount) run = 0;
                path[k][4] = run;
            }

            bridge[0] = bcx; bridge[1] = bcz;
            // Compass heading from the near end toward the far end.
            bridge[2] = ((Math.Atan2(-nx * sg, -nz * sg) * 180 / Math.PI) + 360) % 360;
            bridge[3] = bridgeHalf * 2;
            // The stream's water level at the bridge point.
            bridge[6] = stream[bi][2];
            entrance[0] = ex; entrance[1] = ez;
            log += string.Format("bridge at {0:F0},{1:F0} span {2:F1}; clearing {3:F0},{4:F0}; path {5:F0} m\n",
                bcx, bcz, bridgeHalf * 2, cx, cz, run);
        }

        /// <summary>
        /// +1 when (x, z) lies on the left of the stream's local direction at point i (the normal
        /// side) or exactly on it, -1 on the right.
        /// </summary>
        double SideOf(double x, double z, int i)
        {
            int a = Math.Max(0, i - 2), b = Math.Min(stream.Count - 1, i + 2);
            double tx = stream[b][0] - stream[a][0], tz = stream[b][1] - stream[a][1];
            // Sign of the cross product of the tangent over 2 points either side with the offset
            // from point i.
            return tx * (z - stream[i][1]) - tz * (x - stream[i][0]) >= 0 ? 1 : -1;
        }

        static double Dist(double ax, double az, double bx, double bz)
        {
            return Math.Sqrt((ax - bx) * (ax - bx) + (az - bz) * (az - bz));
        }

        // -----------------------------------------------------------------
        // Ground model: a trough along the stream, basin banks and a dished path

        void Splat(List<double[]> line, float[] d, int[] idx, double reach)
        {
            // For every line point, writes the distance to each fine node in a square of
            // half-width reach around it, keeping the smallest and its point index. Nodes outside
            // every square keep their 1e9 sentinel.
            int w = (int)Math.Ceiling(reach / GStep);
            for (int k = 0; k < line.Count; k++)
            {
                double x = line[k][0], z = line[k][1];
                int ix0 = (int)Math.Round((x + E) / GStep), iz0 = (int)Math.Round((z + E) / GStep);
                for (int iz = Math.Max(0, iz0 - w); iz <= Math.Min(gN - 1, iz0 + w); iz++)
                    for (int ix = Math.Max(0, ix0 - w); ix <= Math.Min(gN - 1, ix0 + w); ix++)
                    {
                        double gx = -E + ix * GStep, gz = -E + iz * GStep;
                        float q = (float)Math.Sqrt((gx - x) * (gx - x) + (gz - z) * (gz - z));
                        int o = iz * gN + ix;
                        if (q < d[o]) { d[o] = q; idx[o] = k; }
                    }
            }
        }

        /// <summary>
        /// Height offset from the planet: +lift inside the rim, -skirt outside it.
        /// </summary>
        double Lift(double x, double z)
        {
            // The blend spans from 16 m inside to 2 m outside the rim, that is from 6 m inside to
            // 12 m outside the tree line.
            double r = Math.Sqrt(x * x + z * z);
            double edge = RimR(Math.Atan2(z, x));
            // Lifted inside the rim, cut below the planet just outside it.
            return lift + (-skirt - lift) * Smooth(edge - 16, edge + 2, r);
        }

        /// <summary>
        /// Shapes the fine grid in a fixed order per node: natural ground, stream banks, basin
        /// banks, path dish, clearing flattening, water carves, then a floor above the planet.
        /// Later steps override earlier ones, so the order decides which wins.
        /// </summary>
        void BuildGround()
        {
            int n = gN * gN;
            ground = new float[n]; wetness = new float[n];
            dStream = new float[n]; dPath = new float[n]; iStream = new int[n]; iPath = new int[n];
            // The 1e9 sentinel marks no line within reach; every test below reads that as below
            // 1e8 false.
            for (int k = 0; k < n; k++) { dStream[k] = dPath[k] = 1e9f; }
            // The stream is splatted out to 18.1 m with the default widths, just beyond the 13 m
            // bank blend past the widest water.
            Splat(stream, dStream, iStream, streamMaxHW + 16);
            // Path distances are read out to 16 m (the old tree's ring, the trees' path falloff).
            Splat(path, dPath, iPath, 16);

            // Undisturbed model + lift (used both for the output and, averaged, for the path)
            var natural = new float[n];
            var nlift = new float[n];
            for (int iz = 0; iz < gN; iz++)
            {
                double z = -E + iz * GStep;
                for (int ix = 0; ix < gN; ix++)
                {
                    double x = -E + ix * GStep;
                    // Small bumps of plus or minus 0.175 m on a 9 m scale.
                    double talus = (Fbm(x / 9, z / 9, seed + 41, 2) - .5) * 0.35;  // modest ground relief
                    double lf = Lift(x, z);
                    nlift[iz * gN + ix] = (float)lf;
                    // The bumps fade out across the rim: full where lift is at least 0.8, none
                    // where it is at most -0.2.
                    natural[iz * gN + ix] = (float)(Pqs(x, z) + lf + talus * Smooth(0, 1, lf + .2));
                }
            }

            // --- Path grade -------------------------------------------------------------
            // Each path point takes a triangle-weighted average of the ground over the five
            // points either side, 4 cm below it, and never less than 0.7 m above the planet.
            var cen = new double[path.Count];
            // Bilinear natural heights under each path point, before averaging.
            for (int k = 0; k < path.Count; k++) cen[k] = Bil(natural, path[k][0], path[k][1]);
            for (int k = 0; k < path.Count; k++)
            {
                double s = 0, w = 0;
                int a = k < mainPathCount ? 0 : mainPathCount;   // never average across into the side path
                int b = k < mainPathCount ? mainPathCount - 1 : path.Count - 1;
                // Five points either side; near the ends and the main/side boundary the window is
                // cut short.
                for (int j = Math.Max(a, k - 5); j <= Math.Min(b, k + 5); j++)
                {
                    // Weights fall 1, 5/6, 4/6 and so on to 1/6 at five points away.
                    double tw = 1 - Math.Abs(j - k) / 6.0;
                    s += cen[j] * tw; w += tw;
                }
                // Sits 4 cm below the smoothed ground, but never under 0.7 m above the planet.
                path[k][2] = Math.Max(s / w - .04, Pqs(path[k][0], path[k][1]) + .7);
            }

            for (int iz = 0; iz < gN; iz++)
            {
                double z = -E + iz * GStep;
                for (int ix = 0; ix < gN; ix++)
                {
                    double x = -E + ix * GStep;
                    int o = iz * gN + ix;
                    double h = natural[o];
                    double g = Pqs(x, z);
                    // 1 inside the rim and 0 outside; it fades the stream and basin banks away
                    // outside the forest.
                    double liftHere = Smooth(-.6, .6, nlift[o]);

                    // --- stream trough ------------------------------------------------
                    double wetW = 0;
                    if (dStream[o] < 1e8)
                    {
                        double[] seg = stream[iStream[o]];
                        double half = seg[3];
                        // Bank target is the water level plus 0.45 to 0.7 m.
                        double waterBank = (double)seg[2] + .45 + .25 * Fbm(x / 6, z / 6, seed + 51, 2);
                        double dd = dStream[o];
                        double cut = 1 - Smooth(half + 1.6, half + 13, dd);      // 1 near water: raise to the bank
                        // Only raises: full within half + 1.6 m of the stream's centre, fading out
                        // by half + 13 m.
                        if (waterBank > h) h = h + (waterBank - h) * cut * liftHere;
                        // Wetness is 1 within 1 m of the water's edge and fades to 0 by 12 m.
                        wetW = Math.Max(wetW, 1 - Smooth(half + 1, half + 12, dd));
                    }

                    // --- basins ---------------------------------------------------------
                    double fill = h;
                    // Both basins raise the same fill value in turn, so where their reaches
                    // overlap the higher bank wins.
                    wetW = Math.Max(wetW, BasinBank(x, z, pool, 1.6, 10, ref fill));
                    wetW = Math.Max(wetW, BasinBank(x, z, pond, 2.2, 14, ref fill));
                    // Blended by liftHere, so basin banks vanish outside the rim.
                    h = h + (fill - h) * liftHere;

                    // --- path dish ------------------------------------------------------
                    if (dPath[o] < 1e8)
                    {
                        double[] pp = path[iPath[o]];
                        if (pp[5] < .5)   // over the bridge the deck, not the trough, is the path
                        {
                            double dd = dPath[o];
                            double half = pp[3];
                            // Full within 0.3 m past the path's edge, fading out by 2.6 m past it.
                            double cut = 1 - Smooth(half + .3, half + 2.6, dd);
                            // Pulls toward the graded height in both directions: raised ground is
                            // cut down and hollows are filled.
                            h = h + (pp[2] - h) * cut;
                        }
                    }

                    // --- clearing: flattened toward its centre height --------------------
                    {
                        // Distance to the clearing centre; the flattening reaches 8 m past its
                        // radius.
                        double cd = Dist(x, z, clearing[0], clearing[1]);
                        if (cd < clearingRadius + 8)
                        {
                            // The flattening is full within 0.4 radii (9.6 m for 24) and gone by
                            // the radius plus 8 m.
                            double flat = 1 - Smooth(clearingRadius * .4, clearingRadius + 8, cd);
                            // At most 60 percent of the way to the natural centre height plus 0.1
                            // m, so some relief survives.
                            h = h + (Bil(natural, clearing[0], clearing[1]) + .10 - h) * flat * .6;
                        }
                    }

                    // --- carve for the water surface ------------------------------------
                    double carve = double.MaxValue;
                    // The carve target is the lowest of every water cut reaching this node.
                    if (dStream[o] < 1e8)
                    {
                        double[] seg = stream[iStream[o]];
                        double half = seg[3], d = dStream[o];
                        // Carves only within the water's width plus 1.6 m of bank.
                        if (d < half + 1.6)
                        {
                            double cw;
                            if (d < half)
                            {
                                // Parabolic bed: with half 1.6 and d 0.8, t is 0.5, so the bed is
                                // 0.375 m under the level, plus 4 cm and up to 4 cm of noise
                                // either way.
                                double t = d / half;
                                cw = (double)seg[2] - waterDepth * (1 - t * t) - .04 + .08 * (Noise(x * 1.3, z * 1.3, seed + 61) - .5);
                            }
                            else cw = (double)seg[2] - .04 + (d - half) / 1.6 * .6;
                            // On the bank the ground rises from 4 cm under the level to 0.56 m
                            // over it across 1.6 m.
                            carve = Math.Min(carve, cw);
                        }
                    }
                    carve = Math.Min(carve, BasinCarve(x, z, pool, .95, 1.6));
                    carve = Math.Min(carve, BasinCarve(x, z, pond, .85, 2.2));
                    // Carves only lower, so raised banks are cut back to the water's shape.
                    if (carve < h) h = carve;

                    // --- well inside the rim the ground stays at least 0.55 m above the planet --
                    double liftK = nlift[o];
                    // Applied last, so it wins over the carves wherever lift exceeds 0.3.
                    if (liftK > 0.3) h = Math.Max(h, g + 0.55);

                    ground[o] = (float)h;
                    wetness[o] = (float)wetW;
                }
            }
        }

        // Noisy shoreline radius of a basin in the direction of (x, z)
        double BasinR(double[] b, double x, double z)
        {
            // Shoreline radius from the angle only; the point's distance does not matter.
            double a = Math.Atan2(z - b[1], x - b[0]);
            // Between 0.85 and 1.15 of the nominal radius. The basin's x position shifts the
            // noise, so pool and pond get different outlines.
            return b[3] * (.85 + .3 * Fbm(Math.Cos(a) * 1.5 + b[0] * .01, Math.Sin(a) * 1.5, seed + 71, 2));
        }

        /// <summary>
        /// Raises h toward a flat bank around a basin and returns the wetness weight there; both
        /// fade out by reach metres past the shore.
        /// </summary>
        double BasinBank(double x, double z, double[] b, double bankW, double reach, ref double h)
        {
            double d = Dist(x, z, b[0], b[1]);
            // Beyond 1.4 radii plus reach the node is untouched and dry.
            if (d > b[3] * 1.4 + reach) return 0;
            double R = BasinR(b, x, z);
            double flat = b[2] + .4;              // bank a touch above the water level
            double cut = 1 - Smooth(R + bankW, R + reach, d); // 1 = keep the bank flat (over the level)
            // Only raises: full within bankW of the shore, fading to nothing at reach.
            if (flat > h) h = h + (flat - h) * cut;
            // Wetness is 1 within 1 m of the shore, 0 by reach.
            return 1 - Smooth(R + 1, R + reach, d);
        }

        /// <summary>
        /// Height the basin allows at (x, z): a bowl inside the shore, a rising bank just outside,
        /// no limit beyond.
        /// </summary>
        double BasinCarve(double x, double z, double[] b, double depth, double bankW)
        {
            double d = Dist(x, z, b[0], b[1]);
            if (d > b[3] * 1.4 + bankW) return double.MaxValue;
            double R = BasinR(b, x, z);
            if (d < R)
            {
                double t = d / R;
                // Cubic bowl, flatter in the middle than the stream's: at half the radius the pool
                // bed lies 0.95 * 0.875 + 0.04 = 0.87 m under the level.
                return b[2] - depth * (1 - t * t * t) - .04;
            }
            // The bank rises from 4 cm under the level to 0.51 m over it across bankW.
            if (d < R + bankW) return b[2] - .04 + (d - R) / bankW * .55;
            return double.MaxValue;
        }

        /// <summary>
        /// Bilinear read of any fine grid, with the cell index clamped to the grid.
        /// </summary>
        double Bil(float[] g, double x, double z)
        {
            double fx = (x + E) / GStep, fz = (z + E) / GStep;
            int ix = Math.Max(0, Math.Min(gN - 2, (int)fx)), iz = Math.Max(0, Math.Min(gN - 2, (int)fz));
            double tx = fx - ix, tz = fz - iz;
            int o = iz * gN + ix;
            return (g[o] * (1 - tx) + g[o + 1] * tx) * (1 - tz) + (g[o + gN] * (1 - tx) + g[o + gN + 1] * tx) * tz;
        }

        // -----------------------------------------------------------------
        // Placement

        void PlaceFeatures()
        {
            // The old tree stands on a ring inside the clearing, 6 to 12 m from the path.
            double bestD = -1, ang = rng.NextDouble() * Math.PI * 2;
            // The old tree takes whichever of 24 points on a ring at 0.38 clearing radii (9.1 m
            // for 24) lies farthest from the path while still 6 to 12 m away; if none qualifies,
            // the random starting angle stands.
            for (int k = 0; k < 24; k++)
            {
                double a = k * Math.PI / 12;
                double x = clearing[0] + Math.Cos(a) * clearingRadius * .38, z = clearing[1] + Math.Sin(a) * clearingRadius * .38;
                double dp = DistPath(x, z);
                if (dp > 6 && dp < 12 && dp > bestD) { bestD = dp; ang = a; }
            }
            elder[0] = clearing[0] + Math.Cos(ang) * clearingRadius * .38;
            elder[1] = clearing[1] + Math.Sin(ang) * clearingRadius * .38;
            // Needs the finished ground, which is why PlaceFeatures runs after BuildGround.
            elder[2] = Ground(elder[0], elder[1]);
            elder[3] = rng.NextDouble() * 360;

            cascade[2] = Ground(cascade[0], cascade[1]);
            entrance[2] = Ground(entrance[0], entrance[1]);
            // Ground heights under both ends of the bridge deck
            double hr = bridge[2] * Math.PI / 180;
            // Turns the compass heading back into a unit vector (sin, cos), pointing from the near
            // end to the far end.
            double snx = Math.Sin(hr), snz = Math.Cos(hr);
            // The near end is the centre minus half a span along the heading, the far end plus.
            bridge[4] = Ground(bridge[0] - snx * bridgeHalf, bridge[1] - snz * bridgeHalf);
            bridge[5] = Ground(bridge[0] + snx * bridgeHalf, bridge[1] + snz * bridgeHalf);
        }

        // Keep trunks off the path, the water, the clearing and the features
        bool Clear(double x, double z, double treeR)
        {
            // Each test widens its margin by treeR, so wider trees stand farther off; the bridge
            // test alone ignores it.
            if (DistPath(x, z) < pathHalfWidth + .9 + treeR) return false;
            double ds = DistStream(x, z);
            if (ds < streamMaxHW + 1.8 + treeR) return false;
            if (Dist(x, z, pool[0], pool[1]) < poolRadius * 1.25 + 2.5 + treeR) return false;
            if (Dist(x, z, pond[0], pond[1]) < pondRadius * 1.2 + 3.0 + treeR) return false;
            // No trunk in the clearing itself
            if (Dist(x, z, clearing[0], clearing[1]) < clearingRadius - 2 + treeR) return false;
            if (Dist(x, z, bridge[0], bridge[1]) < bridgeHalf + 5) return false;
            if (Dist(x, z, cascade[0], cascade[1]) < 6 + treeR) return false;
            return true;
        }

        /// <summary>
        /// Walks a jittered grid over the whole square and keeps points inside the tree line. Each
        /// kept point is thinned by density, given a species by weighted draw, then checked against
        /// Clear and recent neighbours. Nine leaning trees ring the clearing afterwards.
        /// </summary>
        void ScatterTrees()
        {
            trees.Clear();
            // With no species nothing is placed, including the clearing ring.
            int S = species.Count; if (S == 0) return;
            double sp = spacing;
            // Cells from the centre to the edge: ceil(600 / 6.6) = 91 for E 600.
            int nn = (int)Math.Ceiling(E / sp);
            // Per-species weights for one point, reused between points.
            double[] w = new double[S];
            var placed = new List<double[]>();            // accepted x, z, footprint; only recent rows are checked

            for (int iz = -nn; iz <= nn; iz++)
                for (int ix = -nn; ix <= nn; ix++)
                {
                    // Each point sits in its cell's middle, moved up to 45 percent of a cell
                    // either way.
                    double x = (ix + .5 + (rng.NextDouble() - .5) * .9) * sp;
                    double z = (iz + .5 + (rng.NextDouble() - .5) * .9) * sp;
                    double rr = Math.Sqrt(x * x + z * z);
                    double edge = EdgeR(Math.Atan2(z, x));
                    if (rr > edge) continue;
                    // The field thins toward the wall
                    double density = .82 + .3 * (Fbm(x / 70, z / 70, seed + 81, 2) - .5);
                    // Base density lies between 0.67 and 0.97 and loses up to 55 percent over the
                    // last 45 m before the tree line.
                    density *= 1 - .55 * Smooth(edge - 45, edge, rr);
                    // A draw is taken for every candidate, kept or not, so the sequence of draws
                    // depends only on the grid order.
                    if (rng.NextDouble() > density) continue;

                    // 1 within 4 m of any water, falling to 0 at 40 m; basins count from their
                    // nominal shore.
                    double dw = Math.Max(0, 1 - Smooth(4, 40, Math.Min(DistStream(x, z), Math.Min(Dist(x, z, pond[0], pond[1]) - pondRadius, Dist(x, z, pool[0], pool[1]) - poolRadius))));
                    // Height relative to the pool's water, in units of the water drop plus 1 m.
                    // With the pool at 20 and the pond at 12, ground at 11 gives -1.
                    double high = (Pqs(x, z) - pool[2]) / Math.Max(1, pool[2] - pond[2] + 1);
                    // 0 until 80 m from the tree line, 1 within 10 m of it.
                    double edgeW = Smooth(edge - 80, edge - 10, rr);
                    double nearPath = Math.Max(0, 1 - Smooth(3, 16, DistPath(x, z)));

                    double tw = 0;
                    for (int s = 0; s < S; s++)
                    {
                        var sp2 = species[s];
                        double cl = Fbm(x / 55 + s * 13.1, z / 55 - s * 7.7, seed + 91 + s, 2) - .5;
                        // Each species' weight is scaled by the exponent of its affinities times
                        // these terms, so a positive factor favours it where the term is large.
                        double v = sp2.weight * Math.Exp(sp2.cluster * cl * 7 + sp2.wet * dw * 2.2 + sp2.high * high * 1.2 + sp2.edge * edgeW * 1.8 + sp2.pathside * nearPath * 2.5);
                        w[s] = v; tw += v;
                    }
                    // Roulette draw over the weights; the last species takes whatever is left.
                    double pick = rng.NextDouble() * tw;
                    int k = 0;
                    for (; k < S - 1; k++) { pick -= w[k]; if (pick <= 0) break; }

                    var sp3 = species[k];
                    double scale = sp3.minScale + (sp3.maxScale - sp3.minScale) * rng.NextDouble();
                    // Trunk clearance radius for Clear: 0.6 times scale times footprint.
                    double foot = .6 * scale * sp3.footprint;
                    if (!Clear(x, z, foot)) continue;

                    // minimum separation: scaled by both footprints
                    bool ok = true;
                    // Only the last two grid rows of placements are checked, since the grid is
                    // walked row by row.
                    for (int q = placed.Count - 1; q >= 0 && q >= placed.Count - 2 * (2 * nn + 1); q--)
                    {
                        double[] o = placed[q];
                        // Minimum spacing grows with both footprints: two footprints of 1 at
                        // spacing 6.6 need 2 * 6.6 * 0.36 = 4.75 m.
                        if (Dist(x, z, o[0], o[1]) < (o[2] + sp3.footprint) * sp * .36) { ok = false; break; }
                    }
                    if (!ok) continue;
                    placed.Add(new[] { x, z, sp3.footprint });

                    var inst = new ForestInstance { kind = k, variant = rng.Next(sp3.variants), x = (float)x, z = (float)z, scale = (float)scale, yaw = (float)(rng.NextDouble() * 360), tilt = (float)(rng.NextDouble() * 3.5), tiltDir = (float)(rng.NextDouble() * 360) };
                    // The tree stands on the finished ground at its centre.
                    inst.y = (float)Ground(x, z);
                    trees.Add(inst);
                }

            // A few trees around the clearing's edge, leaning toward its centre.
            for (int k = 0; k < 9; k++)
            {
                // Nine trees 1.5 to 4.5 m outside the clearing radius, one per ninth of a turn,
                // each nudged up to 0.4 rad.
                double a = k * Math.PI * 2 / 9 + rng.NextDouble() * .4, rr = clearingRadius + 1.5 + rng.NextDouble() * 3;
                double x = clearing[0] + Math.Cos(a) * rr, z = clearing[1] + Math.Sin(a) * rr;
                if (DistPath(x, z) < pathHalfWidth + 2.5 || DistStream(x, z) < 6) continue;
                // Species drawn uniformly, not by weight.
                int k2 = rng.Next(species.Count);
                if (species[k2].footprint > 1.3) k2 = 0;    // no wide-footprint species on the ring
                // Near-maximum size, tilted 4 degrees toward the clearing centre in compass
                // degrees.
                trees.Add(new ForestInstance { kind = k2, variant = rng.Next(species[k2].variants), x = (float)x, z = (float)z, y = (float)Ground(x, z), scale = (float)(species[k2].maxScale * (.95 + rng.NextDouble() * .15)), yaw = (float)(rng.NextDouble() * 360), tilt = 4, tiltDir = (float)(((Math.Atan2(clearing[0] - x, clearing[1] - z) * 180 / Math.PI) + 360) % 360) });
            }
        }

        /// <summary>
        /// Adds one ground prop sunk sink metres into the ground, with random variant, yaw and up
        /// to 6 degrees of tilt.
        /// </summary>
        void Prop(ForestProp p, int variants, double x, double z, double scale, double sink = 0)
        {
            props.Add(new ForestInstance
            {
                kind = (int)p, variant = rng.Next(variants), x = (float)x, z = (float)z,
                y = (float)(Ground(x, z) - sink), scale = (float)scale,
                yaw = (float)(rng.NextDouble() * 360), tilt = (float)(rng.NextDouble() * 6), tiltDir = (float)(rng.NextDouble() * 360)
            });
        }

        /// <summary>
        /// Walks a 3.2 m jittered grid and gives each point at most one prop through stacked
        /// probability bands. Stones are then added along the stream and basin shores, and lilies
        /// on the pond.
        /// </summary>
        void ScatterProps()
        {
            props.Clear();
            double sp = 3.2;               // prop grid spacing
            int nn = (int)Math.Ceiling(E / sp);

            for (int iz = -nn; iz <= nn; iz++)
                for (int ix = -nn; ix <= nn; ix++)
                {
                    // Each point lies anywhere within its cell.
                    double x = (ix + rng.NextDouble()) * sp, z = (iz + rng.NextDouble()) * sp;
                    double rr = Math.Sqrt(x * x + z * z), edge = EdgeR(Math.Atan2(z, x));
                    // Props run 12 m past the tree line, into the rim.
                    if (rr > edge + 12) continue;
                    double dp = DistPath(x, z), ds = DistStream(x, z);
                    bool onPath = dp < pathHalfWidth + .35, onWater = ds < streamMaxHW + .2 || Dist(x, z, pool[0], pool[1]) < poolRadius * 1.15 || Dist(x, z, pond[0], pond[1]) < pondRadius * 1.15;
                    double wet = Wet(x, z);
                    double edgeW = Smooth(edge - 50, edge + 5, rr);
                    // One roll per point is spent down the bands below, so the bands add up and
                    // each prop type gets its own share.
                    double roll = rng.NextDouble() / propDensity;

                    // The roll is drawn before this test, so skipped points still use the same
                    // number of draws.
                    if (onPath || onWater) continue;
                    if (Dist(x, z, bridge[0], bridge[1]) < bridgeHalf + 2) continue;
                    if (Dist(x, z, elder[0], elder[1]) < 5) continue;
                    double nearClear = Dist(x, z, clearing[0], clearing[1]) < clearingRadius - 3 ? 1 : 0;

                    // Land cover: damp ground carries ferns, drier ground shrubs and litter.
                    double pFern = .16 + .5 * wet - .12 * nearClear - .10 * edgeW;
                    // Ferns thin to 40 percent within 1.2 m of the path's edge.
                    if (dp < pathHalfWidth + 1.2) pFern *= .4;
                    if (roll < pFern) { Prop(ForestProp.Fern, 3, x, z, .7 + rng.NextDouble() * .6, .05); continue; }
                    // Subtracting the band moves the roll on to the next prop type.
                    roll -= pFern;
                    double pShrub = .035 + .22 * edgeW + .05 * (dp < 5 ? 1 : 0);
                    if (roll < pShrub) { Prop(ForestProp.Shrub, 3, x, z, .7 + rng.NextDouble() * .7, .10); continue; }
                    roll -= pShrub;
                    double pLit = .11 + .10 * nearClear;
                    if (roll < pLit) { Prop(ForestProp.Litter, 4, x, z, .8 + rng.NextDouble() * .8, .02); continue; }
                    roll -= pLit;
                    // The later bands are small fixed shares: about 5 percent together when every
                    // distance test passes.
                    if (roll < .012) { Prop(ForestProp.Sapling, 2, x, z, .6 + rng.NextDouble() * .6); continue; } roll -= .012;
                    // Squaring the draw favours small rocks: sizes range from 0.5 to 2.1.
                    if (roll < .010 && dp > 3) { Prop(ForestProp.Rock, 4, x, z, .5 + Math.Pow(rng.NextDouble(), 2) * 1.6, .15); continue; } roll -= .010;
                    if (roll < .006 && dp > 3) { Prop(ForestProp.Log, 3, x, z, .8 + rng.NextDouble() * .5, .10); continue; } roll -= .006;
                    if (roll < .016) { Prop(ForestProp.Mushroom, 3, x, z, .7 + rng.NextDouble() * .7); continue; } roll -= .016;
                    if (roll < .003 && dp > 2.5) { Prop(ForestProp.Stump, 2, x, z, .8 + rng.NextDouble() * .5, .05); continue; }
                }

            // Stones along the stream banks, some of them sitting in the water
            for (int k = 0; k < stream.Count; k++)
            {
                // Stones along the stream: about a third of the points get one, on a random side.
                double[] s = stream[k];
                if (rng.NextDouble() > .32) continue;
                double sgn = rng.NextDouble() < .5 ? 1 : -1;
                int a = Math.Min(stream.Count - 1, k + 1), b = Math.Max(0, k - 1);
                double tx = stream[a][0] - stream[b][0], tz = stream[a][1] - stream[b][1];
                double tl = Math.Sqrt(tx * tx + tz * tz) + 1e-9;
                // Offset 0.75 to 1.35 half-widths from the centreline, so some stones fall inside
                // the water.
                double off = s[3] * (.75 + rng.NextDouble() * .6) * sgn;
                // Moves along the normal of the tangent over neighbouring points.
                double x = (double)s[0] - tz / tl * off, z = (double)s[1] + tx / tl * off;
                if (Dist(x, z, bridge[0], bridge[1]) < bridgeHalf + 1.5) continue;
                Prop(ForestProp.StreamRock, 4, x, z, .35 + rng.NextDouble() * .6, .12);
                // A quarter of the stones inside the water are raised to at least 0.3 m under its
                // surface.
                if (rng.NextDouble() < .25 && Math.Abs(off) < (double)s[3]) props[props.Count - 1] = Wet(props[props.Count - 1], (double)s[2]);
            }
            foreach (double[] b in new[] { pool, pond })
            {
                // 26 shore items around the pool and 30 around the pond.
                int n = b == pool ? 26 : 30;
                for (int k = 0; k < n; k++)
                {
                    double a = rng.NextDouble() * Math.PI * 2;
                    // Places them from 0.56 m inside to 1.04 m outside the noisy shoreline.
                    double rr = BasinRAt(b, a) + (rng.NextDouble() - .35) * 1.6;
                    double x = b[0] + Math.Cos(a) * rr, z = b[1] + Math.Sin(a) * rr;
                    if (DistPath(x, z) < pathHalfWidth + .6) continue;
                    // Around the pond 60 percent are reeds; everything else becomes a stone.
                    if (b == pond && rng.NextDouble() < .6) Prop(ForestProp.Reed, 3, x, z, .8 + rng.NextDouble() * .5);
                    else Prop(ForestProp.StreamRock, 4, x, z, .4 + rng.NextDouble() * .8, .15);
                }
            }
            // floating leaves on the pond's surface
            for (int k = 0; k < 40; k++)
            {
                // The square root spreads the leaves evenly over the disc's area rather than
                // bunching them at the centre.
                double a = rng.NextDouble() * Math.PI * 2, dd = Math.Sqrt(rng.NextDouble()) * pondRadius * .85;
                double x = pond[0] + Math.Cos(a) * dd, z = pond[1] + Math.Sin(a) * dd;
                // Keeps each leaf at least 1.2 m inside the shore in its own direction.
                if (Dist(x, z, pond[0], pond[1]) > BasinRAt(pond, a) - 1.2) continue;
                props.Add(new ForestInstance
                {
                    kind = (int)ForestProp.Lily, variant = rng.Next(2), x = (float)x, z = (float)z,
                    y = (float)(pond[2] + .01), scale = (float)(.6 + rng.NextDouble() * .7), yaw = (float)(rng.NextDouble() * 360)
                });
            }
        }

        /// <summary>
        /// Shoreline radius at angle a; BasinR uses only the angle, so a point one metre out
        /// suffices.
        /// </summary>
        double BasinRAt(double[] b, double a) { return BasinR(b, b[0] + Math.Cos(a), b[1] + Math.Sin(a)); }

        /// <summary>
        /// Raises a prop to no lower than 0.3 m under the given water level; the prop is returned
        /// and must be stored back.
        /// </summary>
        static ForestInstance Wet(ForestInstance p, double water) { p.y = (float)Math.Max((double)p.y, water - .30); return p;}

        // -----------------------------------------------------------------
        // Binary min-heap keyed on cost.
        class Heap
        {
            /// <summary>
            /// Key and value pairs in heap order: each parent's key is no larger than its
            /// children's. Duplicate values are allowed; callers skip stale ones.
            /// </summary>
            readonly List<KeyValuePair<double, int>> a = new List<KeyValuePair<double, int>>();
            public int Count { get { return a.Count; } }
            /// <summary>
            /// Appends, then swaps upward while the parent's key is larger.
            /// </summary>
            public void Push(double k, int v)
            {
                a.Add(new KeyValuePair<double, int>(k, v));
                int i = a.Count - 1;
                while (i > 0)
                {
                    int p = (i - 1) / 2;
                    if (a[p].Key <= a[i].Key) break;
                    var t = a[p]; a[p] = a[i]; a[i] = t; i = p;
                }
            }
            /// <summary>
            /// Takes the smallest key, moves the last entry to the root and sifts it down. Callers
            /// check Count first, since the list throws when empty.
            /// </summary>
            public KeyValuePair<double, int> Pop()
            {
                var root = a[0];
                var last = a[a.Count - 1]; a.RemoveAt(a.Count - 1);
                if (a.Count > 0)
                {
                    a[0] = last;
                    int i = 0;
                    for (;;)
                    {
                        int l = 2 * i + 1, r = l + 1, m = i;
                        // The smaller child is chosen, so the heap order holds after each swap.
                        if (l < a.Count && a[l].Key < a[m].Key) m = l;
                        if (r < a.Count && a[r].Key < a[m].Key) m = r;
                        if (m == i) break;
                        var t = a[m]; a[m] = a[i]; a[i] = t; i = m;
                    }
                }
                return root;
            }
        }
    }
}
