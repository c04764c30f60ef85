/*
 * Loads road and caravan definitions from the game database once, then, in flight, keeps each road
 * drawn only near the active vessel. Every road is cut into 256 m chunks. Chunks near the vessel
 * are queued, built one per frame as ribbon meshes, raised onto nearby colliders and destroyed
 * once the vessel is far away. The first time a road is handled, a coroutine samples the terrain
 * along it for valleys and ridges, which become bridges and tunnel portals. Their positions are
 * cached in a file so later sessions skip the sampling. Caravans of a merchant and pack beasts are
 * spawned on a road near the vessel and removed when they leave range or go into a tunnel.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Daltarex
{
    /// <summary>
    /// With false as the second argument the addon is created anew each time the flight scene
    /// starts, while the static Roads, CaravanDefs and loaded flag keep their values between
    /// scenes.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public class XenoRoads : MonoBehaviour
    {
        /// <summary>
        /// Set in Start, and cleared in OnDestroy only while it still points at this object.
        /// </summary>
        public static XenoRoads Instance;
        /// <summary>
        /// Set before parsing starts, so the definitions are read at most once per game session,
        /// even if a scene ends partway through.
        /// </summary>
        static bool loaded;

        /// <summary>
        /// Keyed by road name, so a later XENO_ROAD node with the same name replaces the earlier
        /// one.
        /// </summary>
        public static readonly Dictionary<string, RoadDef> Roads = new Dictionary<string, RoadDef>();
        public static readonly List<CaravanDef> CaravanDefs = new List<CaravanDef>();

        /// <summary>
        /// One 256 m piece of a road's surface. It keeps the geographic position of every vertex so
        /// Refine can move single vertices without rebuilding the whole mesh.
        /// </summary>
        class Chunk
        {
            public RoadDef road;
            public int idx;
            public GameObject go;
            public Mesh mesh;
            /// <summary>
            /// Latitude, longitude and altitude for each vertex, seven per row, with the vertex at
            /// column v of row i stored at index i*7+v, which matches the mesh vertex order.
            /// </summary>
            public double[] vla, vlo, valt;
            /// <summary>
            /// One flag per row, true where the row lies on a bridge span; Refine leaves these rows
            /// at the deck height.
            /// </summary>
            public bool[] onDeck;
            /// <summary>
            /// Number of refinement passes done so far (at most six), and the vessel's world
            /// position at the last pass.
            /// </summary>
            public int refines;
            public Vector3d refinedAt;
        }

        /// <summary>
        /// Keyed by Key(road, index), for example "MyRoad#3".
        /// </summary>
        readonly Dictionary<string, Chunk> chunks = new Dictionary<string, Chunk>();
        /// <summary>
        /// A span maps to null when building it threw an exception, so it is not retried on every
        /// tick while the vessel stays in range.
        /// </summary>
        readonly Dictionary<RoadSpan, GameObject> spanObjs = new Dictionary<RoadSpan, GameObject>();
        readonly List<CaravanRun> caravans = new List<CaravanRun>();
        /// <summary>
        /// Chunks waiting to be built, in the order they were found; queued holds the same keys so
        /// a chunk is never queued twice.
        /// </summary>
        readonly Queue<KeyValuePair<RoadDef, int>> toBuild = new Queue<KeyValuePair<RoadDef, int>>();
        readonly HashSet<string> queued = new HashSet<string>();

        /// <summary>
        /// Shared by every road. Materials creates them from the first road that needs them, so
        /// that road's textures are used for all roads.
        /// </summary>
        Material roadMat, stoneMat, woodMat, glowMat, voidMat;
        /// <summary>
        /// Reused buffer for RaycastNonAlloc; only the first 16 hits of a ray are seen.
        /// </summary>
        readonly RaycastHit[] hits = new RaycastHit[16];

        /// <summary>
        /// Chunks are queued within BuildRange but only destroyed past KeepRange, so a vessel near
        /// the edge does not cause a chunk to be built and destroyed over and over. Spans use
        /// SpanRange to build and 5300 m to remove, for the same reason.
        /// </summary>
        const double ChunkLen = 256.0, Row = 3.0, BuildRange = 3000, KeepRange = 3800, SpanRange = 4500;
        /// <summary>
        /// Counts down each frame; the full per-road pass in Update runs when it reaches zero, then
        /// it resets to 0.5 s.
        /// </summary>
        float timer;
        /// <summary>
        /// True while an Analyse coroutine runs, so only one road is analysed at a time.
        /// </summary>
        bool analysing;

        #region loading

        /// <summary>
        /// Reads all XENO_ROAD and XENO_CARAVAN nodes into the static collections. Roads need a
        /// name and at least two entries in la. Caravans need a road name.
        /// </summary>
        public static void Load()
        {
            if (loaded) return;
            loaded = true;
            foreach (ConfigNode n in GameDatabase.Instance.GetConfigNodes("XENO_ROAD"))
            {
                try
                {
                    RoadDef d = RoadDef.Parse(n);
                    if (!string.IsNullOrEmpty(d.name) && d.la.Length > 1) Roads[d.name] = d;
                }
                catch (Exception e) { XenoLog.Warn("XENO_ROAD: " + e.Message); }
            }
            foreach (ConfigNode n in GameDatabase.Instance.GetConfigNodes("XENO_CARAVAN"))
            {
                CaravanDef c = CaravanDef.Parse(n);
                if (!string.IsNullOrEmpty(c.road)) CaravanDefs.Add(c);
            }
            if (Roads.Count > 0) XenoLog.Info(string.Format("Roads: {0} road(s), {1} caravan(s)", Roads.Count, CaravanDefs.Count));
        }

        /// <summary>
        /// Runs once for each flight scene. Roads whose body is still null are given Init. A
        /// CaravanRun is made only for caravans whose road exists and has a body.
        /// </summary>
        void Start()
        {
            Instance = this;
            Load();
            // Roads keep their state between scenes, so Init only runs for roads whose body has
            // not yet been resolved.
            foreach (RoadDef r in Roads.Values) if (r.body == null) r.Init();
            foreach (CaravanDef c in CaravanDefs)
            {
                RoadDef r;
                if (!Roads.TryGetValue(c.road, out r) || r.body == null) { XenoLog.Warn("Caravan " + c.name + ": road " + c.road + " not found"); continue; }
                caravans.Add(new CaravanRun { def = c, road = r });
            }
        }

        /// <summary>
        /// Caravans are disbanded first so their creatures also leave the spawner's list. Then
        /// every chunk and span object this instance built is destroyed.
        /// </summary>
        void OnDestroy()
        {
            foreach (CaravanRun c in caravans) Disband(c);
            foreach (Chunk ch in chunks.Values) if (ch.go != null) Destroy(ch.go);
            foreach (GameObject go in spanObjs.Values) if (go != null) Destroy(go);
            chunks.Clear();
            spanObjs.Clear();
            if (Instance == this) Instance = null;
        }

        /// <summary>
        /// Falls back to KSP/Diffuse when the named shader is missing. The normal map is looked up
        /// at the same texture path plus "_NRM", and it is loaded as a normal map. A negative
        /// cutoff leaves the shader's default alpha cutoff unchanged.
        /// </summary>
        Material Mat(string shader, string tex, bool bump, float cutoff = -1)
        {
            Shader s = UnityEngine.Shader.Find(shader) ?? UnityEngine.Shader.Find("KSP/Diffuse");
            Material m = new Material(s);
            Texture2D t = GameDatabase.Instance.GetTexture(tex, false);
            if (t != null) m.mainTexture = t;
            if (bump && m.HasProperty("_BumpMap"))
            {
                Texture2D nrm = GameDatabase.Instance.GetTexture(tex + "_NRM", true);
                if (nrm != null) m.SetTexture("_BumpMap", nrm);
            }
            if (cutoff >= 0 && m.HasProperty("_Cutoff")) m.SetFloat("_Cutoff", cutoff);
            return m;
        }

        /// <summary>
        /// Returns at once after the first call, because roadMat is then set.
        /// </summary>
        void Materials(RoadDef r)
        {
            if (roadMat != null) return;
            roadMat = Mat("KSP/Alpha/Cutoff Bumped", r.texture, true, 0.5f);
            stoneMat = Mat("KSP/Bumped", r.stoneTexture, true);
            woodMat = Mat("KSP/Bumped", r.woodTexture, true);
            glowMat = Mat("KSP/Emissive/Diffuse", r.glowTexture, false);
            // The emissive shader takes its glow from a separate texture, so the main texture is
            // reused there and tinted white, so lamps glow in their own pattern.
            if (glowMat.HasProperty("_Emissive"))
            {
                glowMat.SetTexture("_Emissive", glowMat.mainTexture);
                glowMat.SetColor("_EmissiveColor", Color.white);
            }
            // A plain near-black material used for the inside of tunnel bores.
            voidMat = new Material(Shader.Find("KSP/Diffuse") ?? Shader.Find("Diffuse"));
            voidMat.color = new Color(0.02f, 0.02f, 0.025f);
        }

        #endregion

        #region main

        /// <summary>
        /// Each frame does two things: it builds at most one queued chunk, and every half second it
        /// runs a pass over all roads that queues, refines and removes chunks and spans, then
        /// updates the caravans.
        /// </summary>
        void Update()
        {
            Vessel a = FlightGlobals.ActiveVessel;
            if (a == null || Roads.Count == 0) return;

            // Building one chunk per frame spreads out the cost of making meshes. The key is
            // removed from queued before building, so a chunk that throws can be queued again on
            // the next pass.
            for (int i = 0; i < 1 && toBuild.Count > 0; i++)
            {
                KeyValuePair<RoadDef, int> c = toBuild.Dequeue();
                queued.Remove(Key(c.Key, c.Value));
                try { BuildChunk(c.Key, c.Value); }
                catch (Exception e) { XenoLog.Warn("Road chunk: " + e.Message); }
            }

            timer -= Time.deltaTime;
            if (timer > 0) return;
            timer = 0.5f;

            CelestialBody b = a.mainBody;
            double lat = a.latitude, lon = a.longitude;
            Vector3d vp = a.GetWorldPos3D();

            // Each road is checked on its own. Anything that doesn't apply to the vessel's current
            // body or position is dropped at once.
            foreach (RoadDef r in Roads.Values.ToList())
            {
                if (r.body != b) { DropRoad(r); continue; }
                // Analysis starts for one road at a time; other roads without analysis wait for
                // later ticks.
                if (!r.analysed && !analysing) StartCoroutine(Analyse(r));

                double d;
                // Nearest gives s, the position of the point closest to the vessel, measured along
                // the road, and d, the vessel's distance from it; s chooses which chunks to queue.
                double s = r.Nearest(lat, lon, out d);
                double agl = a.altitude - Geo.Terrain(b, lat, lon);
                // Beyond 5300 m from the road, or 2500 m above the terrain, every chunk and span
                // object of the road is removed.
                if (d > 5300 || agl > 2500) { DropRoad(r); continue; }

                // Discovery comes before the analysed check, so a vessel can learn about a road
                // before its surface is drawn.
                Discover(r, d, a);
                // Chunks wait for analysis because their rows depend on where the bridges and
                // tunnels are.
                if (!r.analysed) continue;
                // Chunk indices covering s ± BuildRange. For s = 1000: c0 = floor(-2000/256) = -8,
                // clamped to 0, and c1 = floor(4000/256) = 15, further limited by cMax.
                int c0 = (int)Math.Floor((s - BuildRange) / ChunkLen), c1 = (int)Math.Floor((s + BuildRange) / ChunkLen);
                int cMax = (int)Math.Floor(r.length / ChunkLen);
                for (int c = Math.Max(0, c0); c <= Math.Min(cMax, c1); c++)
                {
                    string k = Key(r, c);
                    double mid = (c + 0.5) * ChunkLen;
                    double la, lo; r.PointAt(Math.Min(mid, r.length), out la, out lo);
                    double dx, dy; Geo.Delta(b, lat, lon, la, lo, out dx, out dy);
                    // Taking away half a chunk length turns the distance to the chunk's midpoint
                    // into a rough distance to its nearest end.
                    double dist = Math.Sqrt(dx * dx + dy * dy) - 128;

                    Chunk ch;
                    if (chunks.TryGetValue(k, out ch))
                    {
                        // Chunks that already exist are refined only when the vessel is within
                        // about 700 m, because Refine's rays only hit colliders near the vessel.
                        if (dist < 700 && r.analysed) Refine(ch, vp);
                        continue;
                    }
                    // queued.Add returns false when the key is already waiting, so the chunk is
                    // not enqueued a second time.
                    if (dist < BuildRange && queued.Add(k)) toBuild.Enqueue(new KeyValuePair<RoadDef,int>(r, c));
                }
                // The keys are copied to a list first, because chunks are removed while looping.
                foreach (string k in chunks.Keys.Where(k => chunks[k].road == r).ToList())
                {
                    Chunk ch = chunks[k];
                    double mid = (ch.idx + 0.5) * ChunkLen;
                    double la, lo; r.PointAt(Math.Min(mid, r.length), out la, out lo);
                    double dx, dy; Geo.Delta(b, lat, lon, la, lo, out dx, out dy);
                    if (Math.Sqrt(dx * dx + dy * dy) - 128 > KeepRange) { if (ch.go != null) Destroy(ch.go); chunks.Remove(k); }
                }

                if (r.analysed)
                {
                    foreach (RoadSpan sp in r.spans)
                    {
                        double la, lo; r.PointAt((sp.s0 + sp.s1) * 0.5, out la, out lo);
                        double dx, dy; Geo.Delta(b, lat, lon, la, lo, out dx, out dy);
                        // The distance to the span's midpoint minus half its length, which roughly
                        // measures to the nearer end of a long span.
                        double dist = Math.Sqrt(dx * dx + dy * dy) - (sp.s1 - sp.s0) * 0.5;
                        GameObject go;
                        bool have = spanObjs.TryGetValue(sp, out go);
                        // Built under 4500 m and removed over 5300 m; between the two an existing
                        // object stays as it is.
                        if (dist < SpanRange && !have)
                        {
                            // Kind 1 is a bridge, and any other kind gets tunnel portals.
                            try { spanObjs[sp] = sp.kind == 1 ? BuildBridge(r, sp) : BuildTunnel(r, sp); }
                            catch (Exception e) { XenoLog.Warn("Road span: " + e); spanObjs[sp] = null; }
                        }
                        else if (dist > 5300 && have)
                        {
                            if (go != null) Destroy(go);
                            spanObjs.Remove(sp);
                        }
                    }
                }
            }

            TickCaravans(a);
        }

        /// <summary>
        /// Chunk key: the road name, '#', then the chunk index.
        /// </summary>
        static string Key(RoadDef r, int c) { return r.name + "#" + c; }

        /// <summary>
        /// Destroys every chunk and span object of one road. The road's definition, analysis and
        /// any chunks still in the queue are left alone.
        /// </summary>
        void DropRoad(RoadDef r)
        {
            foreach (string k in chunks.Keys.Where(k => chunks[k].road == r).ToList())
            {
                if (chunks[k].go != null) Destroy(chunks[k].go);
                chunks.Remove(k);
            }
            foreach (RoadSpan sp in r.spans)
            {
                GameObject go;
                if (spanObjs.TryGetValue(sp, out go)) { if (go != null) Destroy(go); spanObjs.Remove(sp); }
            }
        }

        #endregion

        #region word of mouth

        /// <summary>
        /// Runs only within 60 m of the road and only for the active vessel. A "road:" flag in
        /// XenoTradeState means the message is shown once per road for as long as that state keeps
        /// the flag.
        /// </summary>
        void Discover(RoadDef r, double d, Vessel v)
        {
            if (d > 60 || v != FlightGlobals.ActiveVessel) return;
            XenoTradeState st = XenoTradeState.Instance;
            if (st == null) return;
            string k = "road:" + r.name;
            if (st.Get(k, 0) > 0) return;
            st.Set(k, 1);
            // The road's end points are shown with their lair display names where known.
            string pa = LairName(r.from), pb = LairName(r.to);
            ScreenMessages.PostScreenMessage(string.Format(
                "<color=#E0C890><b>{0}</b>: a trodden road between {1} and {2} ({3:F0} km). {4}</color>",
                r.displayName, pa, pb, r.length / 1000.0, r.description), 9f, ScreenMessageStyle.UPPER_LEFT);
        }

        /// <summary>
        /// Gives a lair's display name, or the raw name when no lair has that key; a null name
        /// comes back as null.
        /// </summary>
        static string LairName(string n)
        {
            LairDef d;
            return n != null && XenoDatabase.Lairs.TryGetValue(n, out d) ? d.displayName : n;
        }

        #endregion

        #region analysis

        /// <summary>
        /// Coroutine that finds a road's bridges and tunnels. It tries the cache file first. If
        /// that misses, it samples terrain every 10 m, yielding now and then, finds spans, saves
        /// them and discards chunks built earlier.
        /// </summary>
        IEnumerator Analyse(RoadDef r)
        {
            analysing = true;
            string cache = Path.Combine(KSPUtil.ApplicationRootPath, "GameData", "Daltarex", "PluginData", "XenoRoads.cache");
            // The cache signature joins the name, the number of entries in la and the length in
            // whole metres, so a change to any of these makes the saved spans stale.
            string sig = r.name + "|" + r.la.Length + "|" + r.length.ToString("F0") + "|v1";

            /* the spans found along a road are kept on disk, keyed by the road's shape, so the
               terrain is only sampled once */
            try
            {
                if (File.Exists(cache))
                    foreach (string l in File.ReadAllLines(cache))
                    {
                        // Each line is the signature followed by entries "kind,s0,s1,depth" joined
                        // by ';'. A road with no spans is saved with an empty list, which gives
                        // one short entry that is skipped, and it still counts as analysed.
                        if (!l.StartsWith(sig + "|")) continue;
                        foreach (string it in l.Substring(sig.Length + 1).Split(';'))
                        {
                            string[] f = it.Split(',');
                            if (f.Length < 4) continue;
                            // z0 and z1 start as NaN so SpanHeights reads the end heights from the
                            // terrain when they are first needed.
                            r.spans.Add(new RoadSpan { kind = int.Parse(f[0]), s0 = double.Parse(f[1], CultureInfo.InvariantCulture), s1 = double.Parse(f[2], CultureInfo.InvariantCulture), depth = double.Parse(f[3], CultureInfo.InvariantCulture), z0 = double.NaN, z1 = double.NaN });
                        }
                        r.analysed = true;
                    }
            }
            catch (Exception e) { XenoLog.Warn("Road cache: " + e.Message); }
            // On a cache hit the coroutine ends without ever yielding, and the flag is cleared so
            // another road can start.
            if (r.analysed) { analysing = false; Report(r, "from cache"); yield break; }

            float t0 = Time.realtimeSinceStartup;

            const double step = 10;
            // One sample every 10 m, counting both ends: a 12,345 m road gives 1235 samples, from
            // 0 to 12,340 m.
            int N = (int)(r.length / step) + 1;
            double[] h = new double[N];
            for (int i = 0; i < N; i++)
            {
                double la, lo; r.Raw(i * step, out la, out lo);
                h[i] = Geo.Terrain(r.body, la, lo);
                // Yields every 1500 samples so the terrain queries are spread over several frames.
                if (i % 1500 == 1499) yield return null;
            }

            List<RoadSpan> found = new List<RoadSpan>();
            // 35 samples, that is 350 m, at each end of the road can't start or end a span.
            int edge = 35;
            for (int i = edge; i < N - edge; i++)
            {
                /* samples already inside or close to a known span are skipped */
                if (r.spans.Any(q => i * step >= q.s0 - 40 && i * step <= q.s1 + 40)) continue;
                // The grade to the next sample. A fall steeper than 7% starts a search for a
                // valley, and a climb steeper than 12% starts a search for a ridge.
                double trend = (h[i + 1] - h[i]) / step;
                if (trend < -0.07)
                {
                    /* a valley: a drop, then ground back near the starting height, with every
                       sample between well below the line joining the two */
                    int e = -1; double best = 0;
                    // Valley ends are tried from 40 m to 600 m ahead. An end counts only if its
                    // height is within an average 7% grade of the start, and every sample between
                    // lies at least 0.8 m below the line joining them. Example: h[i] = 100 and
                    // h[i+20] = 105; the line is at 102.5 halfway, so a sample of 85 there gives a
                    // depth of 17.5.
                    for (int j = i + 4; j < Math.Min(N - edge, i + 60 + 1); j++)
                    {
                        double run = (j - i) * step;
                        double slope = Math.Abs(h[j] - h[i]) / run;
                        if (slope > 0.07) continue;
                        bool closed = true; double depth = 0;
                        for (int k = i + 1; k < j; k++)
                        {
                            double line = h[i] + (h[j] - h[i]) * (k - i) / (j - i);
                            if (h[k] > line - 0.8) { closed = false; break; }
                            depth = Math.Max(depth, line - h[k]);
                        }
                        if (!closed) continue;
                        // A later end replaces the current best only if its valley is more than 2
                        // m deeper.
                        if (depth > best + 2) { best = depth; e = j; }
                    }
                    // A bridge needs a valley at least 14 m deep. Any end found is at least 39, so
                    // e > 0 means an end was found.
                    if (e > 0 && best >= 14)
                    {
                        found.Add(new RoadSpan { kind = 1, s0 = i * step, s1 = e * step, depth = best, z0 = double.NaN, z1 = double.NaN });
                        // With the loop's i++, scanning resumes four samples (40 m) after the
                        // bridge's far end.
                        i = e + 3;
                    }
                }
                else if (trend > 0.12)
                {
                    /* a ridge: a rise, then ground back near the starting height, with every
                       sample between above the line joining the two */
                    int e = -1; double rise = 0;
                    // Ridge ends are tried from 150 m to 1200 m ahead, with at most a 5% average
                    // grade between the two ends. Every sample between must stand at least 3 m
                    // above the line joining them.
                    for (int j = i + 15; j < Math.Min(N - edge, i + 120 + 1); j++)
                    {
                        double run = (j - i) * step;
                        double slope = Math.Abs(h[j] - h[i]) / run;
                        if (slope > 0.05) continue;
                        bool flat = true; double top = 0; double mouth = 0;
                        for (int k = i + 1; k < j; k++)
                        {
                            double line = h[i] + (h[j] - h[i]) * (k - i) / (j - i);
                            if (h[k] < line + 3) { flat = false; break; }
                            top = Math.Max(top, h[k] - line);
                            // The steepest single step inside the candidate range. Unless it
                            // reaches 14%, the candidate is rejected, which keeps a gentle rounded
                            // hill from counting.
                            mouth = Math.Max(mouth, Math.Abs(h[k + 1] - h[k]) / step);
                        }
                        if (!flat || mouth < 0.14) continue;
                        // The first qualifying end is taken, so the tunnel is as short as
                        // possible, as long as the ridge stands at least 32 m above the line.
                        if (top >= 32 && (e < 0 || j < e)) { e = j; rise = top; break; }
                    }
                    if (e > 0)
                    {
                        // For a tunnel, depth holds the height of the ground above the line
                        // joining the two ends.
                        found.Add(new RoadSpan { kind = 2, s0 = i * step, s1 = e * step, depth = rise, z0 = double.NaN, z1 = double.NaN });
                        i = e + 3;
                    }
                }
            }
            r.spans.AddRange(found);
            // Spans are kept sorted by start position.
            r.spans.Sort((a, b) => a.s0.CompareTo(b.s0));
            r.analysed = true;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(cache));
                // Every earlier line for this road is dropped, whatever its signature, so the file
                // holds one line per road name.
                List<string> kept = File.Exists(cache) ? File.ReadAllLines(cache).Where(l => !l.StartsWith(r.name + "|")).ToList() : new List<string>();
                // Written with the invariant culture and one decimal place, matching how the lines
                // are parsed back.
                kept.Add(sig + "|" + string.Join(";", found.Select(q => string.Format(CultureInfo.InvariantCulture, "{0},{1:F1},{2:F1},{3:F1}", q.kind, q.s0, q.s1, q.depth)).ToArray()));
                File.WriteAllLines(cache, kept.ToArray());
            }
            catch (Exception e) { XenoLog.Warn("Road cache write: " + e.Message); }

            Report(r, string.Format("{0} samples in {1:F1} s", N, Time.realtimeSinceStartup - t0));

            // Chunks of this road that exist now are discarded so they are rebuilt with the bridge
            // and tunnel rows on a later tick.
            foreach (string k in chunks.Keys.Where(k => chunks[k].road == r).ToList())
            {
                if (chunks[k].go != null) Destroy(chunks[k].go);
                chunks.Remove(k);
            }
            analysing = false;
        }

        /// <summary>
        /// Logs the road's length, how many bridges and tunnels it has, and one line per span
        /// giving its range and depth or cover.
        /// </summary>
        void Report(RoadDef r, string how)
        {
            XenoLog.Info(string.Format("Road {0}: {1:F1} km, {2} bridge(s), {3} tunnel(s) ({4})",
                r.name, r.length / 1000, r.spans.Count(q => q.kind == 1), r.spans.Count(q => q.kind == 2), how));
            foreach (RoadSpan sp in r.spans)
                XenoLog.Info(string.Format("   {0} at {1:F0}-{2:F0} m: {3:F0} m long, {4} {5:F0} m",
                    sp.kind == 1 ? "bridge" : "tunnel", sp.s0, sp.s1, sp.s1 - sp.s0, sp.kind == 1 ? "depth" : "cover", sp.depth));
        }

        #endregion

        #region building

        /// <summary>
        /// Sets a span's end heights to the terrain height at its two ends the first time they are
        /// needed; NaN means not yet set. BuildChunk and BuildBridge share these values, so the
        /// road surface and the bridge deck meet at the same heights.
        /// </summary>
        void SpanHeights(RoadDef r, RoadSpan sp)
        {
            if (!double.IsNaN(sp.z0)) return;
            double la, lo;
            r.PointAt(sp.s0, out la, out lo); sp.z0 = Geo.Terrain(r.body, la, lo);
            r.PointAt(sp.s1, out la, out lo); sp.z1 = Geo.Terrain(r.body, la, lo);
        }

        /// <summary>
        /// Creates an empty object on layer 15, the layer Refine casts rays against, and parents it
        /// to the body's PQS controller (or the body itself) while keeping its world position, so
        /// it moves with the surface.
        /// </summary>
        GameObject Anchor(CelestialBody b, Vector3d world, Quaternion rot, string name)
        {
            GameObject go = new GameObject(name);
            go.layer = 15;
            go.transform.position = world;
            go.transform.rotation = rot;
            go.transform.SetParent(b.pqsController != null ? b.pqsController.transform : b.transform, true);
            return go;
        }

        /// <summary>
        /// Builds the surface mesh for chunk c: rows of seven vertices every 3 m, set on the
        /// terrain or on a bridge deck, with rows inside tunnels left without triangles.
        /// </summary>
        void BuildChunk(RoadDef r, int c)
        {
            string key = Key(r, c);
            if (chunks.ContainsKey(key)) return;
            Materials(r);

            double s0 = c * ChunkLen, s1 = Math.Min(r.length, (c + 1) * ChunkLen);
            // A leftover shorter than 1 m at the end of a road is not built.
            if (s1 - s0 < 1) return;
            // A full chunk has ceil(256/3) + 1 = 87 rows. The last row's position is clamped to
            // s1, so it meets the next chunk's first row.
            int rows = (int)Math.Ceiling((s1 - s0) / Row) + 1;
            // Per column: us is the texture u coordinate, cr the offset across the road in road
            // widths, and lift a height offset. The outer columns sit 0.45 m lower, so the edges
            // slope down into the ground.
            float[] us = { 0.40f, 0.090f, 0.30f, 0.50f, 0.70f, 0.910f, 0.60f };
            float[] cr = { -0.50f, -0.50f, -0.25f, 0.00f, 0.25f, 0.50f, 0.50f };
            float[] lift = { -0.45f, 0.00f, 0.02f, 0.035f, 0.02f, 0.00f, -0.45f };

            Chunk ch = new Chunk { road = r, idx = c, vla = new double[rows * 7], vlo = new double[rows * 7], valt = new double[rows * 7], onDeck = new bool[rows] };

            // Marks rows more than 0.5 m inside a tunnel span.
            bool[] deck = new bool[rows];
            double ml, mo; r.PointAt((s0 + s1) * 0.5, out ml, out mo);
            // The chunk's object sits at its midpoint on the terrain, and vertices are stored
            // relative to it.
            GameObject go = Anchor(r.body, r.body.GetWorldSurfacePosition(ml, mo, Geo.Terrain(r.body, ml, mo)), Quaternion.identity, "XenoRoad_" + key);
            RoadPiece marker = go.AddComponent<RoadPiece>(); marker.road = r;
            /* rows inside a tunnel are marked so no surface is laid there, and rows on a bridge
               follow the straight deck between its two ends instead of the ground */
            for (int i = 0; i < rows; i++)
            {
                double pos = Math.Min(s1, s0 + i * Row);
                RoadSpan c_ = r.SpanAt(pos, 0);
                if (c_ != null && c_.kind == 2 && pos > c_.s0 + 0.5 && pos < c_.s1 - 0.5) deck[i] = true;

                double mla, mlo; r.PointAt(pos, out mla, out mlo);
                // The direction of travel comes from a point 1 m further on. Where that would pass
                // the end of the road, the point 1 m back is mirrored through the current point
                // instead.
                double nla, nlo; r.PointAt(Math.Min(r.length, pos + 1), out nla, out nlo);
                if (pos + 1 > r.length) { r.PointAt(pos - 1, out nla, out nlo); nla = 2 * mla - nla; nlo = 2 * mlo - nlo; }
                double dx, dy; Geo.Delta(r.body, mla, mlo, nla, nlo, out dx, out dy);
                double hoffset = Math.Max(1e-6, Math.Sqrt(dx * dx + dy * dy));
                // A unit vector perpendicular to the direction of travel (dx, dy) on the ground,
                // used to space the columns across the road; the Max guards against dividing by
                // zero.
                double rx = -dy / hoffset, ry = dx / hoffset;

                double deckZ = double.NaN;
                if (c_ != null && c_.kind == 1)
                {
                    SpanHeights(r, c_);
                    // Straight-line height between the span's two ends. Example: z0 = 100, z1 =
                    // 110, span from 200 m to 400 m, pos = 250 gives 102.5.
                    deckZ = c_.z0 + (c_.z1 - c_.z0) * (pos - c_.s0) / Math.Max(1e-6, c_.s1 - c_.s0);
                    ch.onDeck[i] = true;
                }

                for (int v = 0; v < 7; v++)
                {
                    // The two outer columns are set 6% further out than the road's half width.
                    double off = cr[v] * r.width * (v == 0 || v == 6 ? 1.06 : 1.0);
                    double la = mla, lo = mlo;
                    Geo.Offset(r.body, ref la, ref lo, rx * off, ry * off);
                    int ix = i * 7 + v;
                    ch.vla[ix] = la; ch.vlo[ix] = lo;
                    // On the ground, vertices sit 0.30 m above the terrain plus lift, so the
                    // middle is 0.335 m up and the edges 0.15 m down. On a deck, only positive
                    // lift is added to 0.04 m, so the edges lie flat on the deck.
                    ch.valt[ix] = double.IsNaN(deckZ) ? Geo.Terrain(r.body, la, lo) + 0.30 + lift[v] : deckZ + 0.04 + Math.Max(0f, lift[v]);
                }
            }

            Vector3[] v3 = new Vector3[rows * 7];
            Vector2[] uv = new Vector2[rows * 7];
            for (int i = 0; i < rows; i++)
            {
                for (int v = 0; v < 7; v++)
                {
                    int ix = i * 7 + v;
                    v3[ix] = go.transform.InverseTransformPoint(r.body.GetWorldSurfacePosition(ch.vla[ix], ch.vlo[ix], ch.valt[ix]));
                    // v is worked out from the distance along the road, so the texture runs on
                    // without a break across chunk joins, repeating every 1.4 road widths.
                    uv[ix] = new Vector2(us[v], (float)((s0 + i * Row) / (r.width * 1.4)));
                }
            }

            List<int> tris = new List<int>();
            for (int i = 0; i < rows - 1; i++)
            {
                // No surface between two rows if either one is inside a tunnel.
                if (deck[i] || deck[i + 1]) continue;
                for (int v = 0; v < 6; v++)
                {
                    /* on a bridge deck the sloping outer strips are left out */
                    if ((ch.onDeck[i] || ch.onDeck[i + 1]) && (v == 0 || v == 5)) continue;
                    // Two triangles join columns v and v+1 between row i and row i+1.
                    int a0 = i * 7 + v, b0 = a0 + 1, c0 = a0 + 7, d0 = c0 + 1;
                    tris.Add(a0); tris.Add(c0); tris.Add(b0);
                    tris.Add(b0); tris.Add(c0); tris.Add(d0);
                }
            }
            if (tris.Count >= 3)
            {
                // Local up is the direction away from the body's centre. If the first triangle's
                // normal points down, every triangle's winding is reversed so the road faces the
                // sky.
                Vector3 vert = go.transform.InverseTransformDirection((go.transform.position - r.body.position).normalized);
                Vector3 face = Vector3.Cross(v3[tris[1]] - v3[tris[0]], v3[tris[2]] - v3[tris[0]]);
                if (Vector3.Dot(face, vert) < 0)
                    for (int q = 0; q < tris.Count; q += 3) { int tmp = tris[q + 1]; tris[q + 1] = tris[q + 2]; tris[q + 2] = tmp; }
            }

            Mesh mesh = new Mesh { name = "road_" + key };
            mesh.vertices = v3; mesh.uv = uv; mesh.triangles = tris.ToArray();
            // Tangents are needed by the bumped cutout shader.
            mesh.RecalculateNormals(); mesh.RecalculateTangents(); mesh.RecalculateBounds();
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = roadMat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

            ch.go = go; ch.mesh = mesh;
            chunks[key] = ch;
        }

        /* Short downward rays against the nearby colliders, and the mesh raised to what they
           hit. Rows on a bridge deck are left alone, and a chunk is refined at most six times,
           each time only after the vessel has moved on. */
        void Refine(Chunk ch, Vector3d vp)
        {
            // Once six passes have run, the chunk is never refined again. After the first pass,
            // the vessel must move 150 m before the next one.
            if (ch.go == null || ch.refines >= 6) return;
            if (ch.refines > 0 && (vp - ch.refinedAt).magnitude < 150) return;
            ch.refines++;
            ch.refinedAt = vp;

            RoadDef r = ch.road;
            // Unity's vertices property returns a copy, so it is edited and then assigned back.
            Vector3[] v = ch.mesh.vertices;
            int cr = 7, rows = v.Length / cr;
            int changed = 0;
            float[] lift = { -0.45f, 0.00f, 0.02f, 0.035f, 0.02f, 0.00f, -0.45f };

            for (int i = 0; i < rows; i++)
            {
                if (ch.onDeck[i]) continue;
                for (int k = 0; k < cr; k++)
                {
                    int ix = i * cr + k;
                    // Each ray starts 40 m above the vertex's stored altitude and goes 140 m
                    // straight down toward the body's centre, so it reaches 100 m below the
                    // vertex.
                    Vector3d e = r.body.GetWorldSurfacePosition(ch.vla[ix], ch.vlo[ix], ch.valt[ix] + 40);
                    Vector3 radial = -(Vector3)(e - r.body.position).normalized;
                    int n = Physics.RaycastNonAlloc(e, radial, hits, 140f, 1 << 15, QueryTriggerInteraction.Ignore);
                    float best = float.MaxValue; Vector3 bp = Vector3.zero;
                    for (int q = 0; q < n; q++)
                    {
                        Collider co = hits[q].collider;
                        // Hitboxes, road pieces and lairs are ignored, so the road neither stacks
                        // on itself nor climbs onto lair structures.
                        if (co == null || Geo.IsHitbox(co) || co.GetComponentInParent<RoadPiece>() != null || co.GetComponentInParent<LairInstance>() != null) continue;
                        if (hits[q].distance < best) { best = hits[q].distance; bp = hits[q].point; }
                    }
                    if (best == float.MaxValue) continue;
                    // The vertex goes 0.20 m plus its column's lift above the nearest hit. Changes
                    // under 3 cm are ignored, so the mesh isn't rebuilt for noise.
                    double alt = r.body.GetAltitude(bp) + 0.20 + lift[k];
                    if (Math.Abs(alt - ch.valt[ix]) < 0.03) continue;
                    ch.valt[ix] = alt;
                    changed++;
                    v[ix] = ch.go.transform.InverseTransformPoint(r.body.GetWorldSurfacePosition(ch.vla[ix], ch.vlo[ix], alt));
                }
            }
            // A pass that moves nothing sets the count to the limit, so refining stops.
            if (changed == 0) { ch.refines = 6; return; }
            ch.mesh.vertices = v;
            ch.mesh.RecalculateNormals();
            ch.mesh.RecalculateBounds();
        }

        #endregion

        #region bridges

        /// <summary>
        /// Builds a stone arch bridge over a kind-1 span. Its local frame starts at the span's
        /// first deck point: z runs along the bridge from 0 to len, y points up, and x runs across.
        /// Its parts are added to three mesh builders, one per material.
        /// </summary>
        GameObject BuildBridge(RoadDef r, RoadSpan sp)
        {
            Materials(r);
            SpanHeights(r, sp);
            CelestialBody b = r.body;
            double la0, lo0; r.PointAt(sp.s0, out la0, out lo0);
            double la1, lo1; r.PointAt(sp.s1, out la1, out lo1);
            Vector3d o0 = b.GetWorldSurfacePosition(la0, lo0, sp.z0);
            Vector3d o1 = b.GetWorldSurfacePosition(la1, lo1, sp.z1);
            Vector3 fwd = (Vector3)(o1 - o0); float len = fwd.magnitude; fwd /= len;
            // Up is the radial direction at the midpoint, made perpendicular to the deck's forward
            // direction.
            Vector3 up = Vector3.ProjectOnPlane((Vector3)((o0 + o1) * 0.5 - b.position).normalized, fwd).normalized;
            GameObject root = Anchor(b, o0, Quaternion.LookRotation(fwd, up), "XenoBridge_" + r.name + "_" + (int)sp.s0);
            RoadPiece mark = root.AddComponent<RoadPiece>(); mark.road = r; mark.span = sp;

            // The deck is 1.4 m wider than the road.
            float deck = r.width + 1.4f;
            float half = deck * 0.5f;
            MB pier = new MB(), glow = new MB();
            // Gives the terrain height under local point (0, 0, z) in the bridge's own frame,
            // which is negative where the ground lies below the deck.
            Func<float, float> ground = z =>
            {
                Vector3d w = root.transform.TransformPoint(new Vector3(0f, 0f, z));
                double lat = b.GetLatitude(w), lon = b.GetLongitude(w);
                Vector3d p = b.GetWorldSurfacePosition(lat, lon, Geo.Terrain(b, lat, lon));
                return root.transform.InverseTransformPoint(p).y;
            };

            /* the deck slab, and a parapet wall with a coping along each side */
            pier.Box(new Vector3(-half, -0.7f, -2f), new Vector3(+half, 0f, len + 2f));
            for (int s = -1; s <= 1; s += 2)
            {
                // Each parapet is 0.40 m thick, and its coping sticks out 0.06 m on both sides.
                float x0 = s < 0 ? -half : half - 0.40f;
                float x1 = s < 0 ? -half + 0.40f : half;
                pier.Box(new Vector3(x0, 0f, -2f), new Vector3(x1, 0.95f, len + 2f));
                pier.Box(new Vector3(x0 - 0.06f, 0.95f, -2f), new Vector3(x1 + 0.06f, 1.10f, len + 2f));
            }

            /* one arch for a short bridge, otherwise at least two, about one every 19 metres */
            int spans = len <= 34 ? 1 : Math.Max(2, Mathf.RoundToInt(len / 19f));
            // Arch count examples: len 30 gives 1; len 50 gives max(2, round(2.63)) = 3; len 100
            // gives round(5.26) = 5.
            float dz = len / spans;
            // Piers take 18% of each bay, clamped to between 2 and 3.4 m, and there are none for a
            // single arch. For len 100: dz = 20, pierT = 3.4, pierW = 16.6, capR = 8.3.
            float pierT = spans == 1 ? 0f : Mathf.Clamp(dz * 0.18f, 2.0f, 3.4f);
            float pierW = dz - pierT;
            float capR = pierW * 0.5f;
            float lowest = 0f;
            List<float> crowns = new List<float>();
            for (int i = 1; i < spans; i++) crowns.Add(i * dz);
            // The lowest underside allowed for the arches. For capR 8.3 it is -0.7 - 7.64 - 0.6 =
            // -8.94.
            float soffit = -0.7f - capR * 0.92f - 0.6f;

            for (int s = 0; s < spans; s++)
            {
                float c = (s + 0.5f) * dz;
                float cz0 = c - capR, cz1 = c + capR;
                float g = ground(c);
                lowest = Mathf.Min(lowest, g);
                // The springing sits at the soffit but at least 1 m above the ground at the arch's
                // centre. The rise shrinks so the crown stays at or below -1.05, but it is never
                // less than 0.8 m, which can make the arch flatter than a half circle.
                float bot = Mathf.Max(soffit, g + 1f);
                float rad = Mathf.Max(0.8f, Mathf.Min(capR * 0.92f, -1.05f - bot));
                // Twelve segments along the half arc, each with: the underside of the arch; a side
                // face on both sides filled from the arch up to the deck underside; and a ring
                // standing 0.55 m proud, 0.08 m outside the faces.
                for (int k = 0; k < 12; k++)
                {
                    float p0 = Mathf.PI * k / 12f, p1 = Mathf.PI * (k + 1) / 12f;
                    float z0 = c - capR * Mathf.Cos(p0), z1 = c - capR * Mathf.Cos(p1);
                    float h0 = bot + rad * Mathf.Sin(p0), h1 = bot + rad * Mathf.Sin(p1);
                    pier.Quad(new Vector3(+half, h0, z0), new Vector3(-half, h0, z0), new Vector3(-half, h1, z1), new Vector3(+half, h1, z1));
                    pier.Quad(new Vector3(-half, h0, z0), new Vector3(-half, -0.7f, z0), new Vector3(-half, -0.7f, z1), new Vector3(-half, h1, z1));
                    pier.Quad(new Vector3(+half, h1, z1), new Vector3(+half, -0.7f, z1), new Vector3(+half, -0.7f, z0), new Vector3(+half, h0, z0));
                    float ins = 0.55f;
                    pier.Quad(new Vector3(-half - 0.08f, h0, z0), new Vector3(-half - 0.08f, h1, z1), new Vector3(-half - 0.08f, h1 + ins, z1), new Vector3(-half - 0.08f, h0 + ins, z0));
                    pier.Quad(new Vector3(+half + 0.08f, h0 + ins, z0), new Vector3(+half + 0.08f, h1 + ins, z1), new Vector3(+half + 0.08f, h1, z1), new Vector3(+half + 0.08f, h0, z0));
                }

                /* a pier down to the ground at each inner end of the arch, with a cap at the
                   springing and a band halfway up a tall one; the outer ends become abutments */
                foreach (float f in new[] { cz0, cz1 })
                {
                    // An arch end within 0.5 m of either end of the bridge is capped with a 2.5 m
                    // block reaching outward. An end that isn't capped and lies past the arch's
                    // centre is skipped, so where two arches meet only the later arch builds a
                    // pier.
                    bool capped = f < 0.5f || f > len - 0.5f;
                    float a0 = capped ? (f < 0.5f ? -2.5f : len - 0.01f) : f - pierT * 0.5f;
                    float a1 = capped ? (f < 0.5f ? 0.01f : len + 2.5f) : f + pierT * 0.5f;
                    if (!capped && f > c) continue;
                    // Each pier or cap runs from 3 m below the lower of the two ground points at
                    // its faces up to 0.2 m above the springing.
                    float cap = Mathf.Min(ground(a0), ground(a1)) - 3f;
                    pier.Box(new Vector3(-half - (capped ? 0.2f : 0.25f), cap, a0), new Vector3(+half + (capped ? 0.2f : 0.25f), bot + 0.2f, a1));
                    if (!capped) pier.Box(new Vector3(-half - 0.4f, bot - 0.35f, a0 - 0.2f), new Vector3(+half + 0.4f, bot + 0.05f, a1 + 0.2f));
                    if (!capped && bot - cap > 26f)
                    {
                        float mid = cap + (bot - cap) * 0.45f;
                        pier.Box(new Vector3(-half - 0.45f, mid - 0.4f, a0 - 0.3f), new Vector3(+half + 0.45f, mid, a1 + 0.3f));
                    }
                }
            }

            /* between tall piers, a tie beam halfway up */
            if (spans > 1) foreach (float cc in crowns)
            {
                float gg = ground(cc) - 3f;
                if (soffit - gg < 26f) continue;
                float mid = gg + (soffit - gg) * 0.45f;
                pier.Box(new Vector3(-half * 0.7f, mid - 1.2f, cc - dz + pierT * 0.5f), new Vector3(+half * 0.7f, mid, cc - pierT * 0.5f));
            }

            // At each end and on each side, four blocks step down 0.3 m and out 0.5 m every 1.5 m
            // along the road. Each reaches 1.5 m below the ground under it, for wing walls flaring
            // away from the bridge.
            for (int s = 0; s < 2; s++)
            {
                float z = s == 0 ? -2f : len + 2f;
                float o = s == 0 ? -1f : +1f;
                for (int side = -1; side <= 1; side += 2)
                {
                    float x = side * (half + 0.25f);
                    for (int k = 0; k < 4; k++)
                    {
                        float z0 = z + o * k * 1.5f, z1 = z + o * (k + 1) * 1.5f;
                        float y0 = 1f - k * 0.3f;
                        pier.Box(new Vector3(Mathf.Min(x, x + side * k * 0.5f) - 0.25f, ground(z0) - 1.5f, Mathf.Min(z0, z1)),
                                 new Vector3(Mathf.Max(x, x + side * k * 0.5f) + 0.25f, y0, Mathf.Max(z0, z1)));
                    }
                }
            }

            MB postsW = new MB();
            /* a post with a cap and a glowing lamp at each corner of the bridge */
            foreach (float ez in new[] { -1.4f, len + 1.4f })
                for (int se = -1; se <= 1; se += 2)
                {
                    // Posts stand just inside the parapets, 1.4 m beyond each end of the span. The
                    // lamp boxes use a larger texture scale.
                    float xe = se * (half - 0.2f);
                    postsW.Box(new Vector3(xe - 0.10f, 1.1f, ez - 0.10f), new Vector3(xe + 0.10f, 2.6f, ez + 0.10f));
                    postsW.Box(new Vector3(xe - 0.30f, 2.55f, ez - 0.30f), new Vector3(xe + 0.30f, 2.63f, ez + 0.30f));
                    glow.Box(new Vector3(xe - 0.20f, 2.05f, ez - 0.20f), new Vector3(xe + 0.20f, 2.55f, ez + 0.20f), 1.5f);
                }

            // Make returns null for a builder with no geometry, so an empty builder adds nothing
            // to the bridge.
            pier.Make(root, "bridge_stone", stoneMat);
            postsW.Make(root, "bridge_posts", woodMat);
            glow.Make(root, "bridge_glow", glowMat);

            /* a collider for the deck and one along each parapet */
            BoxCollider coll = root.AddComponent<BoxCollider>();
            // The deck collider matches the 0.7 m slab and covers the 2 m overhang at each end.
            // The root carries a RoadPiece, so Refine's rays ignore these colliders.
            coll.center = new Vector3(0f, -0.35f, len * 0.5f);
            coll.size = new Vector3(deck, 0.7f, len + 4f);
            for (int s = -1; s <= 1; s += 2)
            {
                BoxCollider rc = root.AddComponent<BoxCollider>();
                rc.center = new Vector3(s * (half - 0.2f), 0.55f, len * 0.5f);
                rc.size = new Vector3(0.4f, 1.1f, len + 4f);
            }

            // The reported height is the deck's height above the lowest ground sampled at the arch
            // centres.
            XenoLog.Info(string.Format("Road {0}: bridge at {1:F0} m built ({2:F0} m, {3} arch(es), {4:F0} m above the lowest ground)",
                r.name, sp.s0, len, spans, -lowest));
            return root;
        }

        #endregion

        #region tunnel

        /* A stone portal at each end of a tunnel, facing out of the hill, with a dark bore
           behind the arch, a lamp and an iron bracket on each side and stepped buttresses. */
        GameObject BuildTunnel(RoadDef r, RoadSpan sp)
        {
            // The root is parented without keeping world position. Each portal is then placed on
            // its own with Anchor and moved under the root keeping its world position.
            Materials(r);
            SpanHeights(r, sp);
            GameObject root = new GameObject("XenoTunnel_" + r.name + "_" + (int)sp.s0);
            root.transform.SetParent(r.body.pqsController != null ? r.body.pqsController.transform : r.body.transform, false);
            for (int end = 0; end < 2; end++)
            {
                double s = end == 0 ? sp.s0 : sp.s1;
                // A point 5 m inside the tunnel gives the outward direction. Portal local +z
                // points out of the hill, so the bore geometry at negative z runs into it.
                double sIn = end == 0 ? sp.s0 + 5 : sp.s1 - 5;
                double la, lo; r.PointAt(s, out la, out lo);
                double ila, ilo; r.PointAt(sIn, out ila, out ilo);
                double alt = Geo.Terrain(r.body, la, lo);
                Vector3d mouth = r.body.GetWorldSurfacePosition(la, lo, alt);
                Vector3d inner = r.body.GetWorldSurfacePosition(ila, ilo, Geo.Terrain(r.body, ila, ilo));
                Vector3 up = (Vector3)(mouth - r.body.position).normalized;
                Vector3 outward = Vector3.ProjectOnPlane((Vector3)(mouth - inner), up).normalized;
                GameObject portal = Anchor(r.body, mouth, Quaternion.LookRotation(outward, up), "portal");
                portal.transform.SetParent(root.transform, true);
                RoadPiece piece = portal.AddComponent<RoadPiece>();
                piece.road = r;
                piece.span = sp;
                piece.portal = true;
                // The portal keeps the latitude and longitude of the point 6 m beyond the other
                // end in mouthOut's x and y. ThroughTunnel moves a vessel there, and z is unused.
                double ola, olo; r.PointAt(end == 0 ? sp.s1 + 6 : sp.s0 - 6, out ola, out olo);
                piece.mouthOut = new Vector3d(ola, olo, 0);

                MB stone = new MB(), dark = new MB(), lamp = new MB(), iron = new MB();
                // The arch has a 2.2 m radius and springs 3 m above the mouth, so the opening
                // reaches 5.2 m.
                float rad = 2.2f, spring = 3f;
                // Jambs on either side of the opening, the wall above the arch ring, and a wider
                // cornice along the top.
                stone.Box(new Vector3(-6.5f, -3f, -1.6f), new Vector3(-rad, spring, 0f));
                stone.Box(new Vector3(rad, -3f, -1.6f), new Vector3(6.5f, spring, 0f));
                stone.Box(new Vector3(-6.5f, spring + rad + 0.9f, -1.6f), new Vector3(6.5f, 8.4f, 0f));
                stone.Box(new Vector3(-7f, 8.4f, -1.9f), new Vector3(7f, 8.9f, 0.3f));
                // Ten segments around the arch: a ring 0.9 m thick on the face, the arch's
                // underside running 8 m into the hill, and the face wall filled from the ring up
                // to the cornice.
                for (int k = 0; k < 10; k++)
                {
                    float a0 = Mathf.PI * k / 10f, a1 = Mathf.PI * (k + 1) / 10f;
                    Vector3 p0 = new Vector3(-rad * Mathf.Cos(a0), spring + rad * Mathf.Sin(a0), 0f);
                    Vector3 p1 = new Vector3(-rad * Mathf.Cos(a1), spring + rad * Mathf.Sin(a1), 0f);
                    Vector3 q0 = p0 + (p0 - new Vector3(0f, spring, 0f)).normalized * 0.9f;
                    Vector3 q1 = p1 + (p1 - new Vector3(0f, spring, 0f)).normalized * 0.9f;
                    stone.Quad(new Vector3(q0.x, q0.y, 0.15f), new Vector3(q1.x, q1.y, 0.15f), new Vector3(p1.x, p1.y, 0.15f), new Vector3(p0.x, p0.y, 0.15f));
                    stone.Quad(new Vector3(p0.x, p0.y, 0.15f), new Vector3(p1.x, p1.y, 0.15f), new Vector3(p1.x, p1.y, -8f), new Vector3(p0.x, p0.y, -8f));
                    float top = spring + rad + 0.9f;
                    stone.Quad(new Vector3(q0.x, q0.y, 0.01f), new Vector3(q0.x, top, 0.01f), new Vector3(q1.x, top, 0.01f), new Vector3(q1.x, q1.y, 0.01f));
                }
                // The bore's side walls, below the springing, 8 m deep.
                for (int side = -1; side <= 1; side += 2)
                    stone.Quad(new Vector3(side * rad, -0.5f, side < 0 ? -8f : 0.15f), new Vector3(side * rad, -0.5f, side < 0 ? 0.15f : -8f), new Vector3(side * rad, spring, side < 0 ? 0.15f : -8f), new Vector3(side * rad, spring, side < 0 ? -8f : 0.15f));
                // A dark wall closing the bore 8 m in, and a dark floor 0.3 m below the mouth.
                dark.Quad(new Vector3(rad, -0.5f, -8f), new Vector3(-rad, -0.5f, -8f), new Vector3(-rad, spring + rad, -8f), new Vector3(rad, spring + rad, -8f));
                dark.Quad(new Vector3(-rad, -0.3f, -0.2f), new Vector3(rad, -0.3f, -0.2f), new Vector3(rad, -0.3f, -8f), new Vector3(-rad, -0.3f, -8f));
                for (int side = -1; side <= 1; side += 2)
                    for (int k = 0; k < 4; k++)
                    {
                        // Four buttresses on each side. Each steps 1.2 m further out, 1.8 m lower
                        // and 1.6 m further forward than the one before.
                        float x = side * (6.5f + k * 1.2f);
                        float h = 7.5f - k * 1.8f;
                        stone.Box(new Vector3(x - 0.6f, -3f, 0.2f + k * 1.6f - 1.6f), new Vector3(x + 0.6f, h, 0.2f + k * 1.6f));
                    }
                for (int side = -1; side <= 1; side += 2)
                {
                    // A lamp and an iron bracket above it stand 1.2 m outside the arch on each
                    // side.
                    float x = side * (rad + 1.2f);
                    iron.Box(new Vector3(x - 0.07f, 3.2f, 0f), new Vector3(x + 0.07f, 3.34f, 0.7f));
                    lamp.Box(new Vector3(x - 0.22f, 2.55f, 0.45f), new Vector3(x + 0.22f, 3.15f, 0.89f), 1.5f);
                }
                stone.Make(portal, "portal_stone", stoneMat);
                dark.Make(portal, "portal_dark", voidMat);
                lamp.Make(portal, "portal_glow", glowMat);
                iron.Make(portal, "portal_iron", woodMat);

                for (int side = -1; side <= 1; side += 2)
                {
                    BoxCollider wc = portal.AddComponent<BoxCollider>();
                    // The wall colliders cover x from 2.2 m to 6.5 m on each side, and the lintel
                    // collider covers y from 5.1 m to 8.9 m, leaving the arch opening without a
                    // collider.
                    wc.center = new Vector3(side * (rad + 2.15f), 2.7f, -0.8f);
                    wc.size = new Vector3(4.3f, 11.4f, 1.6f);
                }
                BoxCollider lintel = portal.AddComponent<BoxCollider>();
                lintel.center = new Vector3(0f, 7f, -0.8f);
                lintel.size = new Vector3(13f, 3.8f, 1.6f);
            }
            XenoLog.Info(string.Format("Road {0}: tunnel at {1:F0} m built ({2:F0} m bore)", r.name, sp.s0, sp.s1 - sp.s0));
            return root;
        }

        /// <summary>
        /// Scans every span object for a tunnel portal whose point 2 m in front of its face lies
        /// within 9 m of p, and returns the first one found, or null.
        /// </summary>
        public RoadPiece PortalNear(Vector3d p)
        {
            foreach (GameObject go in spanObjs.Values)
            {
                if (go == null) continue;
                foreach (RoadPiece rp in go.GetComponentsInChildren<RoadPiece>())
                {
                    if (rp.portal && (rp.transform.position + rp.transform.forward * 2f - (Vector3)p).magnitude < 9f) return rp;
                }
            }
            return null;
        }

        /// <summary>
        /// Moves the vessel to 0.9 m above the terrain at the portal's mouthOut point. Every part's
        /// rigidbody velocity and spin are set to zero so it arrives at rest. A message then gives
        /// the tunnel length.
        /// </summary>
        public void ThroughTunnel(Vessel k, RoadPiece rp)
        {
            CelestialBody b = rp.road.body;
            double la = rp.mouthOut.x, lo = rp.mouthOut.y;
            double alt = Geo.Terrain(b, la, lo);
            k.SetPosition(b.GetWorldSurfacePosition(la, lo, alt + 0.9));
            foreach (Part part in k.parts)
            {
                if (part.Rigidbody != null)
                {
                    part.Rigidbody.velocity = Vector3.zero;
                    part.Rigidbody.angularVelocity = Vector3.zero;
                }
            }
            float bore = (float)(rp.span.s1 - rp.span.s0);
            ScreenMessages.PostScreenMessage(string.Format(
                "<color=#C8B08A>{0} feels along the wall for {1:F0} m of dark, cold rock, and comes out blinking at the far mouth.</color>",
                k.vesselName, bore), 6f, ScreenMessageStyle.UPPER_LEFT);
        }

        #endregion

        #region caravans

        /// <summary>
        /// Walks each caravan. Caravans on another body are disbanded. A spawned caravan is checked
        /// for removal, and an unspawned one is spawned when its run puts it on the road near the
        /// vessel.
        /// </summary>
        void TickCaravans(Vessel v)
        {
            XenoSpawner spawner = XenoSpawner.Instance;
            if (spawner == null) return;
            double now = Planetarium.GetUniversalTime();
            Vector3d vp = v.GetWorldPos3D();
            foreach (CaravanRun c in caravans)
            {
                if (c.road.body != v.mainBody) { Disband(c); continue; }
                double s; int dir;
                bool onRoad = c.Where(now, out s, out dir);
                if (c.Spawned)
                {
                    // Removes members that Unity has already destroyed.
                    c.members.RemoveAll(m => m == null);
                    if (c.leader == null || !spawner.Creatures.Contains(c.leader)) { Disband(c); continue; }
                    double ls = c.leader.roadS;
                    RoadSpan tunnel = c.road.SpanAt(ls, 2);
                    // Since && binds tighter than ||, the tunnel test is one term: the leader is
                    // more than 3 m inside a tunnel. The other ways to go are being beyond
                    // KeepRange from the vessel or within 2 m of either road end.
                    bool gone = (c.leader.WorldPos - vp).magnitude > KeepRange || ls <= 2 || ls >= c.road.length - 2
                        || tunnel != null && ls > tunnel.s0 + 3 && ls < tunnel.s1 - 3;
                    if (gone) Disband(c);
                    continue;
                }
                // No spawning inside a tunnel span, and none unless the road point is within 2500
                // m. Removal happens only past 3800 m, so a caravan near that distance isn't
                // spawned and removed over and over.
                if (!onRoad || c.road.SpanAt(s, 2) != null) continue;
                double la, lo; c.road.PointAt(s, out la, out lo);
                if ((c.road.body.GetWorldSurfacePosition(la, lo, Geo.Terrain(c.road.body, la, lo)) - vp).magnitude > 2500) continue;
                Spawn(c, s, dir);
            }
        }

        /// <summary>
        /// Spawns the merchant at s, then up to def.beasts pack beasts behind it, 4.8 m apart. The
        /// merchant's lifeform must exist; if the beast's does not, the merchant travels alone.
        /// </summary>
        void Spawn(CaravanRun c, double s, int dir)
        {
            XenoSpawner spawner = XenoSpawner.Instance;
            LifeformDef merchant;
            if (!XenoDatabase.Lifeforms.TryGetValue(c.def.lifeform, out merchant)) return;
            LifeformDef beast;
            XenoDatabase.Lifeforms.TryGetValue(c.def.beast, out beast);
            CelestialBody b = c.road.body;
            double la, lo; c.road.PointAt(s, out la, out lo);
            List<CreatureController> lead = spawner.SpawnGroup(merchant, b, la, lo, 1, c.def.merchantVariant);
            if (lead.Count == 0) return;
            CreatureController leader = lead[0];
            Join(leader, c, null, s, dir, 0f);
            c.leader = leader;
            c.members.Add(leader);
            for (int i = 1; i <= c.def.beasts && beast != null; i++)
            {
                // Beasts go behind the direction of travel. Example: s = 500, dir = +1 puts beast
                // 2 at 490.4. The line stops at a road end or at the first beast that fails to
                // spawn.
                double bs = s - dir * 4.8 * i;
                if (bs < 0 || bs > c.road.length) break;
                c.road.PointAt(bs, out la, out lo);
                List<CreatureController> more = spawner.SpawnGroup(beast, b, la, lo, 1, null);
                if (more.Count == 0) break;
                Join(more[0], c, leader, bs, dir, 4.8f * i);
                c.members.Add(more[0]);
            }
            double now = Planetarium.GetUniversalTime();
            // Announced at most once per 3600 s of game time per caravan, naming the road end it
            // is heading toward.
            if (now - c.lastAnnounce > 3600)
            {
                c.lastAnnounce = now;
                ScreenMessages.PostScreenMessage(string.Format("<color=#E0C890>{0} is on {1}, heading for {2}.{3}</color>",
                    c.def.displayName, c.road.displayName, LairName(dir > 0 ? c.road.to : c.road.from),
                    string.IsNullOrEmpty(c.def.note) ? "" : " " + c.def.note), 7f, ScreenMessageStyle.UPPER_LEFT);
            }
            XenoLog.Info(string.Format("Caravan {0}: on {1} at {2:F0} m heading {3}, {4} member(s)",
                c.def.name, c.road.name, s, dir > 0 ? "out" : "back", c.members.Count));
        }

        /// <summary>
        /// Ties a creature to the caravan: its position and direction on the road, the leader it
        /// follows (null for the leader) and its gap. Its heading points at the road 3 m ahead in
        /// its direction of travel.
        /// </summary>
        static void Join(CreatureController cc, CaravanRun c, CreatureController leader, double s, int dir, float gap)
        {
            cc.caravan = c;
            cc.roadS = s;
            cc.roadDir = dir;
            cc.caravanLeader = leader;
            cc.caravanGap = gap;
            double la, lo; c.road.PointAt(s, out la, out lo);
            double nla, nlo; c.road.PointAt(s + dir * 3, out nla, out nlo);
            cc.heading = Geo.Bearing(c.road.body, la, lo, nla, nlo);
        }

        /// <summary>
        /// Members being ridden are kept but unlinked from the caravan. All others leave the
        /// spawner's list and are destroyed. Clearing the list and the leader leaves the caravan
        /// ready to spawn again.
        /// </summary>
        void Disband(CaravanRun c)
        {
            XenoSpawner spawner = XenoSpawner.Instance;
            foreach (CreatureController m in c.members)
            {
                if (m == null || m.Ridden)
                {
                    if (m != null) m.caravan = null;
                    continue;
                }
                if (spawner != null) spawner.Creatures.Remove(m);
                Destroy(m.gameObject);
            }
            c.members.Clear();
            c.leader = null;
        }

        /// <summary>
        /// Returns the caravan leader nearest to p that is strictly within range, and sets run to
        /// its caravan; if none is, both are null.
        /// </summary>
        public CreatureController CaravanMerchant(Vector3d p, double range, out CaravanRun run)
        {
            run = null;
            CreatureController best = null;
            double bestDist = range;
            foreach (CaravanRun c in caravans)
            {
                if (c.leader == null) continue;
                double d = (c.leader.WorldPos - p).magnitude;
                if (d < bestDist) { bestDist = d; best = c.leader; run = c; }
            }
            return best;
        }

        #endregion

        #region mesh builder

        /// <summary>
        /// Collects vertices, UVs and triangles for one mesh; BuildBridge and BuildTunnel use one
        /// builder per material.
        /// </summary>
        class MB
        {
            public readonly List<Vector3> v = new List<Vector3>();
            public readonly List<Vector2> uv = new List<Vector2>();
            public readonly List<int> t = new List<int>();

            /* each quad is laid twice, once per face, so it shows from both sides */
            public void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, float uscale = 0.4f)
            {
                // Texture coordinates grow with edge length times uscale, so the texture stays the
                // same size on large and small faces. Each quad adds 8 vertices and 12 indices.
                float u = (b - a).magnitude * uscale, w = (d - a).magnitude * uscale;
                for (int face = 0; face < 2; face++)
                {
                    int n = v.Count;
                    v.Add(a); v.Add(b); v.Add(c); v.Add(d);
                    uv.Add(new Vector2(0f, 0f)); uv.Add(new Vector2(u, 0f)); uv.Add(new Vector2(u, w)); uv.Add(new Vector2(0f, w));
                    if (face == 0) { t.Add(n); t.Add(n + 2); t.Add(n + 1); t.Add(n); t.Add(n + 3); t.Add(n + 2); }
                    else { t.Add(n); t.Add(n + 1); t.Add(n + 2); t.Add(n); t.Add(n + 2); t.Add(n + 3); }
                }
            }

            /// <summary>
            /// Turns the two opposite corners lo and hi into eight corners and lays one quad per
            /// face, six in all, 48 vertices.
            /// </summary>
            public void Box(Vector3 lo, Vector3 hi, float us = 0.4f)
            {
                Vector3 a = lo;
                Vector3 b = new Vector3(hi.x, lo.y, lo.z);
                Vector3 c = new Vector3(lo.x, hi.y, lo.z);
                Vector3 d = new Vector3(hi.x, hi.y, lo.z);
                Vector3 e = new Vector3(lo.x, lo.y, hi.z);
                Vector3 f = new Vector3(hi.x, lo.y, hi.z);
                Vector3 g = new Vector3(lo.x, hi.y, hi.z);
                Vector3 h = hi;
                Quad(a, b, d, c, us);
                Quad(f, e, g, h, us);
                Quad(e, a, c, g, us);
                Quad(b, f, h, d, us);
                Quad(c, d, h, g, us);
                Quad(e, f, b, a, us);
            }

            public GameObject Make(GameObject parent, string name, Material m)
            {
                // Returns null when the builder holds no geometry.
                if (v.Count == 0) return null;
                GameObject go = new GameObject(name);
                go.layer = 15;
                go.transform.SetParent(parent.transform, false);
                Mesh mesh = new Mesh { name = name };
                // Above 65000 vertices the mesh switches to 32-bit indices, because 16-bit indices
                // only reach 65535.
                if (v.Count > 65000) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                mesh.SetVertices(v);
                mesh.SetUVs(0, uv);
                mesh.SetTriangles(t, 0);
                mesh.RecalculateNormals();
                mesh.RecalculateTangents();
                mesh.RecalculateBounds();
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                go.AddComponent<MeshRenderer>().sharedMaterial = m;
                return go;
            }
        }

        #endregion
    }
}
