/*
 * Lays out and builds the zoo grounds' scenery from a facility definition: paths, rings, plazas,
 * lakes, streams, bridges, the entrance ramp, the plateau's own faces, grass banks round its rim,
 * and the lamps, benches, bins and trees along the walks. Build first has Collect turn the
 * definition into private lists, then builds each kind of surface from those lists, then the
 * banks, then the furniture. The same lists act as a map of what is where: OnPath, InPlaza,
 * OnBridge, InWater, InPen, InBuilding and OffSite test points against them, so kerbs, verges,
 * hedges and props keep off one another. The placed list adds circles claimed by props, which
 * Crowded checks. Order matters: PlanEntrance reads the collected segments and bridges but must
 * run before plazas are added, and Furnish needs every list complete. Work that needs finished
 * meshes is queued in postBatch for the caller, and BuildWalkGraph and the Map methods hand the
 * same layout to other code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Daltarex
{
    // Paths, plazas, waterways, bridges, quays, and street furniture. Everything
    // here is laid from the facility definition: the plateau dressing, the
    // entrance ramp, the shore slopes and the furniture along the walks.
    public class ZooGrounds
    {
        /// <summary>
        /// A straight path run from a to b. dir is the unit direction, side is dir turned clockwise
        /// as (dir.y, -dir.x), len is the length, and ext is how far the paving reaches past each
        /// end. Collect sets ext to a quarter of the width, so a 4 m path reaches 1 m past each
        /// end.
        /// </summary>
        class Seg { public Vector2 a, b, dir, side; public float w, len, ext; public ZooPathDef def; }
        /// <summary>
        /// A circular path around hub; r is the radius of its centre line and w its full width, so
        /// the paving covers r - w/2 to r + w/2.
        /// </summary>
        class Ring { public Vector2 hub; public float r, w; public ZooPathDef def; }
        /// <summary>
        /// A round paved area at c with radius r. A feature of "fountain" or "planter" adds a
        /// centrepiece in BuildPlaza, and model overrides the facility's default fountain model.
        /// Junction plazas made in Collect leave both strings empty.
        /// </summary>
        class Plaza { public Vector2 c; public float r; public string feature = "", model = ""; }
        /// <summary>
        /// A bridge as a straight line from a to b, with the same dir, side and len conventions as
        /// Seg. Width, rise and style come from def.
        /// </summary>
        class Bridge { public ZooBridgeDef def; public Vector2 a, b, dir, side; public float len; }
        /// <summary>
        /// A stream as a smoothed centre line. pts holds the output of Smooth, not the raw
        /// definition points.
        /// </summary>
        class Stream
        {
            public List<Vector2> pts = new List<Vector2>();
            public float w;
            public ZooWaterDef def;
        }

        // what connects to what among the paths, for anything that has to
        // walk the grounds
        public class WalkGraph
        {
            /// <summary>
            /// Node positions. Their indices are what adj and every Edge call use.
            /// </summary>
            public readonly List<Vector2> nodes = new List<Vector2>();
            /// <summary>
            /// One neighbour list per node, parallel to nodes. Each entry is the neighbour's index
            /// and the weight given to Edge; BuildWalkGraph passes the width of the path or bridge
            /// as that weight, not a distance.
            /// </summary>
            public readonly List<List<KeyValuePair<int, float>>> adj = new List<List<KeyValuePair<int, float>>>();

            /// <summary>
            /// Returns the first node, in insertion order, that lies closer than merge, otherwise
            /// appends a new node with an empty neighbour list. It returns the first match, not the
            /// nearest one. With merge 2.5, a point 2 m from node 3 returns 3 and adds nothing. The
            /// search is linear in the node count.
            /// </summary>
            public int Node(Vector2 p, float merge)
            {
                for (int i = 0; i < nodes.Count; i++)
                    if ((nodes[i] - p).sqrMagnitude < merge * merge) return i;
                nodes.Add(p);
                adj.Add(new List<KeyValuePair<int, float>>());
                return nodes.Count - 1;
            }

            /// <summary>
            /// Adds an undirected edge by appending to both lists. Self loops are dropped, and so
            /// is a second edge between the same pair. Checking only adj[a] is enough because every
            /// edge is added to both sides together.
            /// </summary>
            public void Edge(int a, int b, float w)
            {
                if (a == b || adj[a].Any(e => e.Key == b)) return;
                adj[a].Add(new KeyValuePair<int, float>(b, w));
                adj[b].Add(new KeyValuePair<int, float>(a, w));
            }

            /// <summary>
            /// Finds the nearest node that has at least one edge. It returns -1 when the graph is
            /// empty or has only isolated nodes, so callers must handle -1 before indexing.
            /// </summary>
            public int Nearest(Vector2 p)
            {
                int best = -1;
                float bd = float.MaxValue;
                for (int i = 0; i < nodes.Count; i++)
                {
                    // a node nothing leads to is an island in the graph; stepping
                    // there is stepping nowhere
                    if (adj[i].Count == 0) continue;
                    float d = (nodes[i] - p).sqrMagnitude;
                    if (d < bd) { bd = d; best = i; }
                }
                return best;
            }
        }

        /// <summary>
        /// A fixed seed gives the same random sequence on every build. That only holds while the
        /// calls happen in the same order, so adding or moving any rng draw shifts every placement
        /// after it.
        /// </summary>
        readonly System.Random rng = new System.Random(4242);
        /// <summary>
        /// The builder that makes groups, primitives, meshes and colliders. Its P method is applied
        /// to every vertex and prop position laid here.
        /// </summary>
        readonly ZooBuilder B;
        readonly ZooFacilityDef f;
        /// <summary>
        /// The site can be null. Every step that needs terrain or sea level checks for it first and
        /// skips its work without one.
        /// </summary>
        readonly ZooSite site;
        readonly ICollection<ZooPen> pens;
        readonly Transform root;
        /// <summary>
        /// The lists from segs to streams are filled by Collect, and PlanEntrance adds the entrance
        /// ramp to bridges. Everything after Collect reads them as the layout of the grounds.
        /// </summary>
        readonly List<Seg> segs = new List<Seg>();
        readonly List<Ring> rings = new List<Ring>();
        readonly List<Plaza> plazas = new List<Plaza>();
        readonly List<Bridge> bridges = new List<Bridge>();
        readonly List<ZooWaterDef> lakes = new List<ZooWaterDef>();
        readonly List<Stream> streams = new List<Stream>();
        /// <summary>
        /// Circles claimed by props: x and y hold the centre on the plateau, z holds the radius.
        /// Crowded tests new spots against every entry.
        /// </summary>
        readonly List<Vector3> placed = new List<Vector3>();
        /// <summary>
        /// Built on first use by Template and reused after that for every lamp, bench and bin that
        /// has no game model.
        /// </summary>
        GameObject tplLamp, tplBench, tplBin;
        /// <summary>
        /// The hidden container that holds the templates. Build creates it and destroys it at the
        /// end of the same call.
        /// </summary>
        Transform templates;
        readonly List<GameObject> tplTrees = new List<GameObject>();

        // The entrance ramp runs from the back edge of the plateau down to the
        // ground. It is planned before the plazas so junctions keep off it.
        Bridge entrance;
        /// <summary>
        /// RampSlopeDeg is the gradient PlanEntrance aims the ramp at when it works out the ramp's
        /// length.
        /// </summary>
        const float BermSlopeDeg = 22f, RampSlopeDeg = 7f;
        /// <summary>
        /// Counts for the summary log line in Build. treeCount also enforces TreeCap in Tree.
        /// </summary>
        public int lampCount, benchCount, treeCount;

        // spots where something can sit, with the yaw in z
        public readonly List<Vector3> benchSpots = new List<Vector3>();
        // work that can only happen once the lofted surfaces exist
        public readonly List<Action> postBatch = new List<Action>();

        /// <summary>
        /// Only stores references. Nothing is laid out until Build runs.
        /// </summary>
        public ZooGrounds(ZooBuilder b, ZooFacilityDef f, ZooSite site,
                          ICollection<ZooPen> pens)
        { B = b; this.f = f; this.site = site; this.pens = pens; root = b.root; }

        // the foot of the entrance ramp; null when there is no ramp
        public Vector2? EntranceBottom => entrance != null ? (Vector2?)entrance.b : null;

        // The entrance ramp is planned before anything else, so the plazas and
        // the slopes can keep clear of it.
        void PlanEntrance()
        {
            // There is no ramp unless the definition asks for one and a site with a body exists to
            // give ground heights.
            if (!f.entranceRamp || site == null || site.body == null) return;
            // the path that reaches furthest toward the back edge; the ramp
            // carries it on
            Seg wall = segs.Where(s => Mathf.Min(s.a.y, s.b.y) < -f.back + 3f)
                           .OrderBy(s => Mathf.Min(s.a.y, s.b.y)).FirstOrDefault();
            // The ramp continues from whichever end of that path lies further back. Without such a
            // path it sits at x = 0 with a 7 m deck.
            float x = wall != null ? (wall.a.y < wall.b.y ? wall.a.x : wall.b.x) : 0f;
            float w = wall != null ? wall.w : 7f;
            // The length needed depends on the ground height where the ramp lands, and that height
            // depends on the length, so four rounds settle it. Heights here are relative to the
            // plateau top at 0, as the log line below treats them. With ground 3 m below, 3 * 1.5
            // / tan 7° + 4 gives about 40.7 m. With ground 10 m below the formula gives about 126
            // m, which the clamp cuts to 120 m.
            float d = 10f, wy = 0f;
            for (int i = 0; i < 4; i++)
            {
                wy = (float)site.TerrainY(x, -f.back - d);
                // long enough for a gentle slope down to the ground found there
                d = Mathf.Clamp(Mathf.Abs(wy) * 1.5f / Mathf.Tan(RampSlopeDeg * Mathf.Deg2Rad) + 4f, 8f, 120f);
            }
            // Sampled once more at the settled length, so the rise matches the ground exactly
            // where the ramp ends.
            wy = (float)site.TerrainY(x, -f.back - d);

            // the ramp is built like any other bridge, from a definition of its own
            ZooBridgeDef def = new ZooBridgeDef {
                id = "entrance", displayName = "Entrance", style = "ramp",
                x0 = x, z0 = -f.back, x1 = x, z1 = -f.back - d,
                width = w, rise = wy
            };
            // Built by hand because Collect has already turned the defined bridges into Bridge
            // objects. len, dir and side follow the same rules Collect uses.
            entrance = new Bridge {
                def = def, a = new Vector2(x, -f.back),
                b = new Vector2(x, -f.back - d)
            };
            entrance.len = d;
            // The ramp runs straight toward -z, so dir is (0, -1) and side is (-1, 0).
            entrance.dir = (entrance.b - entrance.a) / d;
            entrance.side = new Vector2(entrance.dir.y, -entrance.dir.x);
            // Being in bridges makes the ramp a bridge everywhere else too: OnBridge keeps props
            // and banks off it, BuildBridge builds it in the "ramp" style, and the walk graph and
            // WalkY include it.
            bridges.Add(entrance);
            XenoLog.Info(string.Format(
                "Xenozoo entrance ramp: {0:F0} m long, ground {1:F1} m below the plateau",
                d, -wy));
        }

        // S-curve so it is flat at both ends
        static float Ease(float t)
        {
            // Clamped first, so values outside 0..1 hold at the ends.
            t = Mathf.Clamp01(t);
            // Smoothstep: 0.5 maps to 0.5 and 0.25 maps to about 0.156, with zero slope at both
            // ends.
            return t * t * (3f - 2f * t);
        }

        // Hides the builder's own plateau renderers and dresses the plateau
        // instead: a grass top, a seawall at the front, stone faces on the
        // other three sides and rubble at the shore.
        void Dress(Transform t)
        {
            // Searches the whole builder hierarchy, inactive objects included, and turns off the
            // renderer of each object named "plateau". The objects themselves and their colliders
            // are left alone.
            foreach (Transform ch in root.GetComponentsInChildren<Transform>(true))
                if (ch.name == "plateau")
                {
                    MeshRenderer mr = ch.GetComponent<MeshRenderer>();
                    if (mr != null) mr.enabled = false;
                }

            Transform d = B.Group("plateauDress", t).transform;

            // the grass covers the whole top; the paved square, the path ring
            // and every path are laid over it
            float w = f.halfWidth;
            // How deep the faces reach: at least 40 m, or 30 m more than the site's altitude,
            // whichever is greater.
            float h = (float)Math.Max(40.0, site != null ? site.alt + 30.0 : 40.0);
            // One strip runs from the back edge to the front over the full width at height 0.
            // Paths lie at 0.045 and plazas at 0.05, so both sit just above the grass.
            Solid(d, "lawn", Strip(new Vector2(0f, -f.back), new Vector2(0f, f.front),
                                   w * 2f, 0f, ZooTex.Tile("grass")),
                  ZooTex.Mat("grass"));

            // sea wall, left open around the portal
            Material wall = ZooTex.Mat("stone", new Color(0.86f, 0.84f, 0.8f));
            // Each entry is an x range of seawall. A 12 m opening centred on portalX splits the
            // wall into up to two pieces, and a piece is dropped when the opening reaches past the
            // plateau's side. With halfWidth 50 and portalX 10, the pieces run -50..4 and 16..50.
            List<Vector2> gaps = new List<Vector2>();
            float portalGapA = f.portalX - 6f, portalGapB = f.portalX + 6f;
            if (portalGapA > -w) gaps.Add(new Vector2(-w, portalGapA));
            if (portalGapB < w) gaps.Add(new Vector2(portalGapB, w));
            foreach (Vector2 gap in gaps)
            {
                List<Vector3> top = new List<Vector3>(), bot = new List<Vector3>();
                // About one column every 10 m, never fewer than 2. A 54 m piece gets ceil(5.4) = 6
                // spans.
                int n = Mathf.Max(2, Mathf.CeilToInt((gap.y - gap.x) / 10f));
                for (int i = 0; i <= n; i++)
                {
                    float x = Mathf.Lerp(gap.x, gap.y, (float)i / n);
                    // Set 0.02 m out past the front edge so the face does not sit in the same
                    // plane as the plateau's own edge.
                    top.Add(new Vector3(x, 0f, f.front + 0.02f));
                    bot.Add(new Vector3(x, -h, f.front + 0.02f));
                }
                Solid(d, "seawallFace", Wall(top, bot, ZooTex.Tile("stone")), wall);
            }
            // The coping runs the full width, across the portal opening too, just inside the front
            // edge.
            Bar(d, "seawallCoping",
                new Vector3(-w, 0.12f, f.front - 0.2f), new Vector3(w, 0.12f, f.front - 0.2f),
                0.55f, 0.24f, ZooMat.Solid(new Color(0.82f, 0.8f, 0.75f)), false);

            // the three landward sides: vertical stone faces down to below the ground
            float back = -f.back;
            // The back, west and east rims, each stored as (x0, z0, x1, z1) in a Vector4.
            Vector4[] edges = {
                new Vector4(-w, back, w, back),
                new Vector4(-w, back, -w, f.front),
                new Vector4(w, back, w, f.front)
            };
            foreach (Vector4 e in edges)
            {
                Vector2 a = new Vector2(e.x, e.y), b = new Vector2(e.z, e.w);
                // The offset moves each face 0.02 m away from the plateau. The back face moves
                // toward -z, and the side faces move by the sign of their x, so west goes to -x
                // and east to +x.
                Vector2 inward = a.y == b.y ? new Vector2(0f, -0.02f)
                                            : new Vector2(Mathf.Sign(a.x) * 0.02f, 0f);
                // nudged off the plateau edge so the faces do not fight it
                List<Vector3> top = new List<Vector3> { new Vector3(a.x + inward.x, 0f, a.y + inward.y),
                                                        new Vector3(b.x + inward.x, 0f, b.y + inward.y) };
                List<Vector3> bot = new List<Vector3> { new Vector3(a.x + inward.x, -h, a.y + inward.y),
                                                        new Vector3(b.x + inward.x, -h, b.y + inward.y) };
                Solid(d, "plateauFace", Wall(top, bot, ZooTex.Tile("stone")), wall);
            }

            // Runs after the seawall so its rubble lands in the water in front of it.
            Riprap(d);
        }

        // Rubble along the seawall: grey boulders in the water at its foot,
        // left out at the portal, the sea pen and any waterfall.
        void Riprap(Transform g)
        {
            // Without a site there is no sea level to set the rubble in.
            if (site == null) return;
            float sy = (float)site.SeaY;
            // Only the first sea pen is kept clear.
            ZooPen sea = pens.FirstOrDefault(p => p.def.kind == ZooKind.SeaPen);
            Material[] mats = { ZooMat.Solid(new Color(0.46f, 0.44f, 0.4f)),
                                ZooMat.Solid(new Color(0.38f, 0.37f, 0.35f)),
                                ZooMat.Solid(new Color(0.54f, 0.51f, 0.46f)) };
            // Steps 2.2 to 3.7 m at random along the front. Every skip below still uses up its
            // step.
            for (float x = -f.halfWidth + 1f; x < f.halfWidth; x += 2.2f + (float)rng.NextDouble() * 1.5f)
            {
                // Keeps 8 m clear either side of the portal and 10 m either side of the sea pen's
                // centre.
                if (Mathf.Abs(x - f.portalX) < 8f) continue;
                if (sea != null && Mathf.Abs(x - (float)sea.cx) < 10f) continue;
                // not where a stream ends, so nothing sits in the falls
                if (streams.Any(s => s.def.falls && Mathf.Abs(s.pts[s.pts.Count - 1].x - x) < s.w)) continue;
                // The stored size is squashed below into a wide, flat boulder.
                float sz = 1.4f + (float)rng.NextDouble() * 1.6f;
                // The height lands between 0.24 m below and 0.56 m above the sea, so some boulders
                // break the surface and some sit under it. They are set 0.8 to 2.4 m out from the
                // wall.
                GameObject r = B.Sphere(g, "riprap",
                    new Vector3(x, sy + ((float)rng.NextDouble() - 0.3f) * 0.8f,
                                f.front + 0.8f + (float)rng.NextDouble() * 1.6f), sz, mats[rng.Next(3)]);
                r.transform.localScale = new Vector3(sz * 1.3f, sz * 0.8f, sz);
                r.transform.localRotation = Quaternion.Euler(
                    (float)rng.NextDouble() * 30f, (float)rng.NextDouble() * 360f, 0f);
            }
        }

        // ---------- slopes ----------
        //
        // Grass banks from the plateau's rim down to the ground, grouped under
        // "slopes", with rocks, trees and a hedge along them.

        struct Edge { public Vector2 o, n; public bool skip; }

        // The plateau's landward rim, in order, with its outward normals.
        List<Edge> Perimeter()
        {
            // Walks the rim in one fixed order: west side from front to back, the south-west
            // corner, the back from west to east, the south-east corner, then the east side from
            // back to front. Slopes relies on this order, because neighbouring entries become
            // neighbouring profiles in one mesh. The front edge is left out, since the seawall
            // stands there.
            List<Edge> e = new List<Edge>();
            float w = f.halfWidth;
            // The spacing between samples along the straight rims. The corners add seven samples
            // at one point instead.
            float du = 3f;                                   // spacing along the rim
            // Each entry is a rim point o with its outward normal n. skip starts as false.
            Action<Vector2, Vector2> add = (o, n) => e.Add(new Edge { o = o, n = n });

            // west
            for (float z = f.front; z > -f.back + 0.01f; z -= du)
                add(new Vector2(-w, z), new Vector2(-1f, 0f));
            // south-west corner: a fan of normals around the corner
            for (int s = 0; s <= 6; s++)
            {
                // Angles 270° to 180° with the normal written as (sin a, cos a) sweep from (-1,
                // 0), facing west, to (0, -1), facing back. The seven samples at the corner fan
                // the bank around it.
                float a = Mathf.Lerp(270f, 180f, s / 6f) * Mathf.Deg2Rad;
                add(new Vector2(-w, -f.back), new Vector2(Mathf.Sin(a), Mathf.Cos(a)));
            }
            // south
            for (float x = -w + du; x < w - 0.01f; x += du)
                add(new Vector2(x, -f.back), new Vector2(0f, -1f));
            // south-east corner
            for (int s = 0; s <= 6; s++)
            {
                // Same fan from 180° to 90°, turning from (0, -1) to (1, 0), facing east.
                float a = Mathf.Lerp(180f, 90f, s / 6f) * Mathf.Deg2Rad;
                add(new Vector2(w, -f.back), new Vector2(Mathf.Sin(a), Mathf.Cos(a)));
            }
            // east
            for (float z = -f.back + du; z <= f.front + 0.01f; z += du)
                add(new Vector2(w, z), new Vector2(1f, 0f));

            // no slope where the entrance ramp goes down the back edge
            if (entrance != null)
            {
                // Rim samples on the back edge whose normal points straight back and that lie
                // within half the ramp's width plus 0.36 m of its centre line are marked skip.
                // Slopes leaves them out of the bank meshes and their planting, and Hedge leaves
                // them out too.
                float gap = entrance.def.width * 0.5f + 0.36f;
                for (int i = 0; i < e.Count; i++)
                {
                    // Edge is a struct, so the list hands back a copy. The changed copy has to be
                    // written back into e[i], or the flag would be lost.
                    Edge s = e[i];
                    if (Mathf.Abs(s.o.y + f.back) < 0.1f && s.n.y < -0.99f
                        && Mathf.Abs(s.o.x - entrance.a.x) < gap)
                    { s.skip = true; e[i] = s; }
                }
            }
            return e;
        }

        void Slopes(Transform t)
        {
            // Banks need ground heights from the site's body, and the definition has to ask for
            // them.
            if (site == null || site.body == null || !f.slopes) return;
            Transform g = B.Group("slopes", t).transform;

            List<Edge> edges = Perimeter();
            // how far out each bank reaches for its slope to meet the ground,
            // never aiming lower than just under the sea
            float tanP = Mathf.Tan(22f * Mathf.Deg2Rad);
            // The ground used below is never taken as lower than 1.5 m under the sea, so a bank
            // facing water ends just under the surface instead of diving to the sea bed.
            float seaY = (float)site.SeaY;
            // H holds each profile's horizontal reach, and outer holds the height of its foot.
            float[] H = new float[edges.Count], outer = new float[edges.Count];
            for (int i = 0; i < edges.Count; i++)
            {
                // The reach is found by three fixed-point rounds, starting at 6 m: sample the
                // ground that far out along the normal, then set the reach so a 22° slope from the
                // rim at 0 meets it, plus 1.5 m, clamped to 3..45 m. Ground 8 m down gives 8 / tan
                // 22° + 1.5, about 21.3 m.
                float h = 6f;
                for (int k = 0; k < 3; k++)
                {
                    Vector2 p = edges[i].o + edges[i].n * h;
                    float gy = Mathf.Max((float)site.TerrainY(p.x, p.y), seaY - 1.5f);
                    h = Mathf.Clamp(Mathf.Abs(gy) / tanP + 1.5f, 3f, 45f);
                }
                // some variation so the bank does not run dead straight
                H[i] = h * (0.85f + 0.35f * Mathf.PerlinNoise(i * 0.17f, 3.1f));
            }
            // A moving average over up to seven neighbours removes jumps between profiles. It does
            // not wrap around: index 0 averages H[0] to H[3] only.
            float[] smooth = new float[edges.Count];
            for (int i = 0; i < edges.Count; i++)
            {
                float s = 0f; int n = 0;
                for (int k = -3; k <= 3; k++)
                {
                    int j = i + k;
                    if (j < 0 || j >= edges.Count) continue;
                    s += H[j]; n++;
                }
                smooth[i] = s / n;
            }
            // The foot height is re-sampled at the smoothed reach and set 0.4 m low, so the grass
            // tucks under the terrain instead of leaving a visible seam.
            for (int i = 0; i < edges.Count; i++)
            {
                Vector2 o = edges[i].o + edges[i].n * smooth[i];
                outer[i] = Mathf.Max((float)site.TerrainY(o.x, o.y), seaY - 1.5f) - 0.4f;
            }

            // One grass bank mesh for every unbroken run of the perimeter.
            const int R = 7;
            // Vertex k of profile i. k = 0 is on the rim at height 0, and k = R - 1 is out at the
            // full reach at the foot height. The eased height gives an S-shaped section, rounded
            // at the top and flat at the foot. With R = 7, k = 3 is halfway out and halfway down.
            Func<int, int, Vector3> V = (i, k) =>
            {
                float h = k / (float)(R - 1);
                Vector2 p = edges[i].o + edges[i].n * (smooth[i] * h);
                return new Vector3(p.x, outer[i] * Ease(h), p.y);
            };
            Material mat = ZooTex.Mat("grass");
            // Splits the perimeter into runs with no skipped samples, skipping over any skipped
            // ones first. Each run with at least two profiles becomes one mesh. Setting s to e
            // moves on to the next run, and the outer loop ends once s passes the last sample.
            for (int s = 0; s < edges.Count;)
            {
                while (s < edges.Count && edges[s].skip) s++;
                int e = s;
                while (e < edges.Count && !edges[e].skip) e++;
                if (e - s >= 2)
                {
                    List<Vector3> v = new List<Vector3>();
                    List<Vector2> uv = new List<Vector2>();
                    List<int> tri = new List<int>();
                    for (int i = s; i < e; i++)
                        for (int k = 0; k < R; k++)
                        {
                            Vector3 p = V(i, k);
                            // The mesh takes the builder-mapped position, but the UV below uses
                            // the raw position p.
                            v.Add(B.P(p));
                            // UVs are world-planar in x and z, so the grass lines up with the lawn
                            // and the verges. Shifting v by a fifth of the height keeps steep
                            // parts from smearing.
                            uv.Add(new Vector2(p.x, p.z) / ZooTex.Tile("grass")
                                  + new Vector2(0f, p.y * 0.2f));
                            // From the second profile on, each vertex closes a quad with the one
                            // before it in its profile (pk), the same vertex on the previous
                            // profile (pi, R entries back) and that profile's previous vertex
                            // (pik).
                            if (i > s && k > 0)
                            {
                                int c = v.Count - 1, pk = c - 1, pi = c - R, pik = pi - 1;
                                tri.Add(pik); tri.Add(pk); tri.Add(pi);
                                tri.Add(pi); tri.Add(pk); tri.Add(c);
                            }
                        }
                    Mesh m = ZooBuilder.UpFacing("zooSlope", v, tri, uv);
                    B.MeshObject(g, "slope", m, mat, true, false);

                    // the ends of the run, so the bank does not meet nothing
                    foreach (int i in new int[] { s, e - 1 })
                        Cap(g, i, edges, smooth, outer, R, V);
                }
                s = e;
            }

            // planting on the banks
            Material[] rockMats = { ZooMat.Solid(new Color(0.5f, 0.48f, 0.43f)),
                                    ZooMat.Solid(new Color(0.43f, 0.41f, 0.37f)) };
            // Roughly 55% of rim samples get something. Each choice draws from rng, so the count
            // and order of draws here decide every later random placement.
            for (int i = 0; i < edges.Count; i++)
            {
                if (edges[i].skip) continue;
                if (rng.NextDouble() < 0.45) continue;
                // somewhere up the face
                float from = 0.2f + (float)rng.NextDouble() * 0.65f;
                // The spot lies 20% to 85% of the way out along the bank.
                Vector2 p = edges[i].o + edges[i].n * (smooth[i] * from);
                if (entrance != null && OnBridge(p, 2f)) continue;
                // Uses the same eased profile as the mesh, so the object sits on the bank surface,
                // lifted 0.1 m.
                float gy = outer[i] * Ease(from) + 0.1f;
                // Spots that would end up at or near the water line are dropped.
                if (gy < seaY + 0.4f) continue;

                // A roll below 0.35 gives a shrub and below 0.6 a boulder. From 0.6 to 0.8 it
                // gives a palm, but only in the lower half of the bank. Everything else, including
                // that range higher up, gives a broadleaf tree.
                double roll = rng.NextDouble();
                if (roll < 0.35) Tree(g, p.x, p.y, 2, gy - 0.1f);
                else if (roll < 0.6)
                {
                    float sz = 0.9f + (float)rng.NextDouble() * 1.4f;
                    GameObject r = B.Sphere(g, "slopeBoulder", new Vector3(p.x, gy, p.y), sz,
                        rockMats[rng.Next(2)]);
                    r.transform.localScale = new Vector3(sz * 1.3f, sz * 0.6f, sz);
                }
                else if (roll < 0.8 && from > 0.45f) Tree(g, p.x, p.y, 0, gy - 0.1f);
                else Tree(g, p.x, p.y, 1, gy - 0.1f);
            }
            Hedge(g, edges);
        }

        /// <summary>
        /// Stands a wall under the end profile of a bank, down to 1 m below the lower of the rim
        /// and the foot. This way it reaches the ground whether the foot is above or below the
        /// plateau level.
        /// </summary>
        void Cap(Transform g, int i, List<Edge> edges, float[] smooth, float[] outer, int R,
                 Func<int, int, Vector3> V)
        {
            // the end wall of a bank, down to below its foot
            List<Vector3> v = new List<Vector3>(), base0 = new List<Vector3>();
            float foot = Mathf.Min(outer[i], 0f) - 1f;
            for (int k = 0; k < R; k++)
            {
                Vector3 p = V(i, k);
                v.Add(p);
                base0.Add(new Vector3(p.x, foot, p.z));
            }
            Solid(g, "slopeCap", Wall(v, base0, 3f),
                  ZooTex.Mat("grass", new Color(0.75f, 0.7f, 0.6f)));
        }

        // ---------- shore hedge ----------
        void Hedge(Transform g, List<Edge> edges)
        {
            // Plants bushes 1.3 m inside the rim, two per sample 1.5 m apart along the rim
            // tangent, on top of the plateau rather than on the bank.
            Material[] mats = { ZooMat.Solid(new Color(0.17f, 0.33f, 0.14f)),
                                ZooMat.Solid(new Color(0.22f, 0.4f, 0.17f)),
                                ZooMat.Solid(new Color(0.2f, 0.36f, 0.2f)) };
            // Starts far away so the first bush always passes the spacing test.
            Vector2 last = new Vector2(1e6f, 1e6f);
            foreach (Edge e in edges)
            {
                if (e.skip) continue;
                // The loop runs for u = 0 and u = 1.5.
                for (float u = 0f; u < 3f; u += 1.5f)
                {
                    // perp is the normal turned counter-clockwise, so offsets run along the rim.
                    Vector2 perp = new Vector2(-e.n.y, e.n.x);
                    Vector2 p = e.o - e.n * 1.3f + perp * u;
                    // not too close to the last bush, off anything built and
                    // inside the plateau's edge
                    if ((p - last).sqrMagnitude < 1.2f) continue;
                    // The first condition removes bushes that nearly repeat the last one. The
                    // corner fans share one origin, so all but the first of their bushes drop out
                    // there. The rest keep bushes 2 m back from the front, off every path, plaza,
                    // pen, building, water and bridge, and inside the rim.
                    if (p.y > f.front - 2f || Blocked(p, 0.8f, true)
                        || Mathf.Abs(p.x) > f.halfWidth - 0.6f || p.y < -f.back + 0.6f) continue;
                    if (entrance != null && OnBridge(p, 2.5f)) continue;
                    // Only a planted bush moves the reference point, so a rejected spot does not
                    // shift the spacing.
                    last = p;
                    float sz = 0.9f + (float)rng.NextDouble() * 0.5f;
                    B.Sphere(g, "hedge", new Vector3(p.x, 0.45f * sz, p.y), 1.2f * sz,
                             mats[rng.Next(3)]).transform.localScale
                        = new Vector3(1.3f * sz, 1.0f * sz, 1.2f * sz);
                }
            }
        }

        // A ramp takes its width and rise from its own definition, with
        // retaining walls down to the ground, parapets and lit piers.
        void RampBridge(Transform g, Bridge br)
        {
            // One deck section roughly every 1.2 m, and never fewer than 8. The same n is used for
            // the walls and the parapets, so their vertices line up.
            int n = Mathf.Max(8, Mathf.CeilToInt(br.len / 1.2f));
            float needed = br.def.width;
            Deck(g, br, n, "flagstone", false);
            Material stone = ZooTex.Mat("stone");
            Material trim = ZooMat.Solid(new Color(0.64f, 0.61f, 0.55f));
            Material cap = ZooMat.Solid(new Color(0.82f, 0.8f, 0.75f));
            foreach (float side in new float[] { -1f, 1f })
            {
                // The outer retaining wall stands 0.18 m outside the deck edge.
                float o = side * (needed * 0.5f + 0.18f);
                // Each bottom vertex goes 1.5 m below the lower of the deck and the terrain under
                // it, so the wall always reaches into the ground. This is where the site is
                // dereferenced.
                List<Vector3> top = Line(br, o, 0f, n);
                List<Vector3> bot = new List<Vector3>();
                foreach (Vector3 p in top)
                    bot.Add(new Vector3(p.x, Mathf.Min(p.y, (float)site.TerrainY(p.x, p.z)) - 1.5f, p.z));
                Solid(g, "retainingWall", Wall(top, bot, ZooTex.Tile("stone")), stone);
                // A 1.2 m skirt right at the deck edge, hiding the gap between the deck and the
                // outer wall.
                Solid(g, "retainingWallIn",
                      Wall(Line(br, side * needed * 0.5f, 0f, n),
                           Line(br, side * needed * 0.5f, -1.2f, n), ZooTex.Tile("stone")), stone);

                // The parapet runs between 0.1 m below and 0.95 m above the deck. Its bar is
                // centred halfway and made 1.05 m tall, which is exactly that span.
                List<Vector3> pt = Line(br, o, 0.95f, n);
                List<Vector3> ex = Line(br, o, -0.1f, n);
                for (int i = 0; i < n; i++)
                {
                    Bar(g, "parapet", (pt[i] + ex[i]) * 0.5f, (pt[i + 1] + ex[i + 1]) * 0.5f, 0.36f, 1.05f, trim, true);
                    Bar(g, "coping", pt[i] + Vector3.up * 0.05f, pt[i + 1] + Vector3.up * 0.05f, 0.48f, 0.1f, cap);
                }
                // About one pier per 10 m, counting from k = 1 so none sits at the ends. A 40 m
                // ramp gives 4, putting piers at a quarter, a half and three quarters.
                int piers = Mathf.Max(1, Mathf.RoundToInt(br.len / 10f));
                for (int k = 1; k < piers; k++)
                {
                    float t = k / (float)piers;
                    // Set on the parapet line at offset o, so each pier stands in the wall.
                    Vector2 p = br.a + br.dir * (br.len * t) + br.side * o;
                    float deckY = DeckY(br, t);
                    B.Box(g, "pier", p.x, deckY + 0.75f, p.y, 0.6f, 1.5f, 0.6f, trim, true);
                    B.Box(g, "pierCap", p.x, deckY + 1.55f, p.y, 0.75f, 0.1f, 0.75f, cap);
                    B.Box(g, "lantern", p.x, deckY + 1.85f, p.y, 0.28f, 0.42f, 0.28f, ZooMat.Glow(ZooMat.Lamp));
                    B.Box(g, "lanternCap", p.x, deckY + 2.1f, p.y, 0.38f, 0.08f, 0.38f, ZooMat.Solid(ZooMat.Dark));
                }
            }

            // The landing and its apron: paving and a gravel ring around the
            // foot of the ramp.
            float landY = DeckY(br, 1f);
            // The apron is centred 0.6 ramp widths beyond the foot. A 7 m ramp gets a 6.3 m paved
            // disc and a gravel ring 0.6 m wider, set 0.08 m lower.
            Vector2 hub = br.b + br.dir * (br.def.width * 0.6f);
            Solid(g, "apron", Annulus(hub, 0f, br.def.width * 0.9f, 0f, 360f, landY + 0.03f,
                                      ZooTex.Tile("flagstone"), true),
                  ZooTex.Mat("flagstone"));
            Solid(g, "apronBase", Annulus(hub, 0f, br.def.width * 0.9f + 0.6f, 0f, 360f,
                                          landY - 0.05f, ZooTex.Tile("gravel"), true),
                  ZooTex.Mat("gravel"));

            // Stands at the landing height, so the arch stands on the apron.
            WelcomeArch(g, br, landY);
        }

        // The arch over the foot of the ramp: two piers with lamps, a beam,
        // and a painted board facing each way.
        void WelcomeArch(Transform g, Bridge br, float y)
        {
            float wide = br.def.width;
            Material stone = ZooMat.Solid(new Color(0.66f, 0.63f, 0.57f));
            Material cap = ZooMat.Solid(new Color(0.84f, 0.82f, 0.77f));
            Material sign = ZooMat.Solid(new Color(0.12f, 0.26f, 0.2f));
            // Sits 0.8 m back up the ramp from its foot.
            Vector2 at = br.b - br.dir * 0.8f;
            foreach (float side in new float[] { -1f, 1f })
            {
                // Each pier stands 0.7 m outside the deck edge. The beam spans between the two
                // pier centres.
                Vector2 p = at + br.side * side * (wide * 0.5f + 0.7f);
                B.Box(g, "archPier", p.x, y + 2.0f, p.y, 1.0f, 4.0f, 1.0f, stone, true);
                B.Box(g, "archPierCap", p.x, y + 4.1f, p.y, 1.2f, 0.2f, 1.2f, cap);
                B.Box(g, "archLantern", p.x, y + 4.5f, p.y, 0.4f, 0.6f, 0.4f, ZooMat.Glow(ZooMat.Lamp));
                B.Box(g, "archLanternCap", p.x, y + 4.86f, p.y, 0.55f, 0.1f, 0.55f, ZooMat.Solid(ZooMat.Dark));
            }
            Vector2 l = at - br.side * (wide * 0.5f + 0.7f), r = at + br.side * (wide * 0.5f + 0.7f);
            Bar(g, "archBeam", new Vector3(l.x, y + 3.55f, l.y), new Vector3(r.x, y + 3.55f, r.y),
                0.3f, 1.15f, sign);

            // The boards: a welcome for those coming up the ramp and a
            // farewell for those leaving.
            float h = 160f;
            // The texture keeps 1024 / 160 = 6.4 : 1 proportions, and the board quad below uses
            // the same ratio.
            int w = (int)(h * 1024f / 160f);
            // The code allows Render to return null; a board without a texture is left out below.
            Texture2D welcome = ZooPanelPainter.Render(w, (int)h, new Color(0.12f, 0.26f, 0.2f), cv =>
            {
                ZooPanelPainter.Rect(cv, 0.06f, 0.07f, 6.28f, 0.86f, new Color(0.16f, 0.32f, 0.25f), 0.9f, null);
                ZooPanelPainter.Text(cv, "<b>XENOZOO</b>", 0.3f, 0.86f, 0.62f, new Color(0.98f, 0.86f, 0.45f), 2.6f, false, FontStyle.Normal, 1);
                ZooPanelPainter.Text(cv, f.title, 6.1f, 0.78f, 0.24f, new Color(0.95f, 0.93f, 0.85f), 3.3f, true, FontStyle.Normal, 1);
                ZooPanelPainter.Text(cv, "Open daily  -  living worlds, up close", 6.1f, 0.44f, 0.2f, new Color(0.8f, 0.88f, 0.8f), 3.3f, true, FontStyle.Normal, 1);
            });
            Texture2D farewell = ZooPanelPainter.Render(w, (int)h, new Color(0.12f, 0.26f, 0.2f), cv =>
            {
                ZooPanelPainter.Rect(cv, 0.06f, 0.07f, 6.28f, 0.86f, new Color(0.16f, 0.32f, 0.25f), 0.9f, null);
                ZooPanelPainter.Text(cv, "<b>Thank you for visiting!</b>", 0.4f, 0.74f, 0.42f,
                    new Color(0.98f, 0.86f, 0.45f), 5.6f, false, FontStyle.Normal, 1);
            });
            // Kept in a public list so code outside this class can reach the painted textures.
            if (welcome != null) postBatchTextures.Add(welcome);
            if (farewell != null) postBatchTextures.Add(farewell);
            // one board on each face of the beam, each facing along the ramp
            Vector3 across = B.P(br.dir.x, 0f, br.dir.y).normalized;
            float boardW = wide + 1.4f;
            // Value +1 is the welcome board and -1 the farewell board. The sign moves each board
            // to its side of the beam and turns it the matching way.
            foreach (var board in new[] { new KeyValuePair<Texture2D, float>(welcome, 1f),
                                          new KeyValuePair<Texture2D, float>(farewell, -1f) })
            {
                if (board.Key == null) continue;
                GameObject p = GameObject.CreatePrimitive(PrimitiveType.Quad);
                // Removes the quad's default collider, so the board is only visual. Object.Destroy
                // takes effect at the end of the frame.
                UnityEngine.Object.Destroy(p.GetComponent<Collider>());
                p.transform.SetParent(g, false);
                // Each board sits 0.17 m from the beam's centre line on its own side.
                Vector2 along = at + br.dir * (board.Value * 0.17f);
                p.transform.localPosition = B.P(along.x, y + 3.55f, along.y);
                // A Unity quad shows its face opposite its forward axis. So the welcome board
                // faces down the ramp toward arrivals, and the farewell board faces up it.
                p.transform.localRotation = Quaternion.LookRotation(-across * board.Value, Vector3.up);
                // Height is width over the aspect ratio. A 7 m ramp gives an 8.4 m board 1.3125 m
                // tall.
                p.transform.localScale = new Vector3(boardW, boardW / (w / h), 1f);
                // Shader.Find returns null for a name it cannot find, so the built-in unlit
                // texture shader is the fallback. Each board gets its own material.
                Material m = new Material(Shader.Find("KSP/Unlit") ?? Shader.Find("Unlit/Texture"))
                { mainTexture = board.Key };
                m.color = new Color(0.92f, 0.92f, 0.92f);
                p.GetComponent<Renderer>().sharedMaterial = m;
            }
        }

        // ---------- geometry ----------

        static float SegDist(Vector2 p, Vector2 a, Vector2 b, out float t)
        {
            // Projects p onto the line through a and b, clamps the parameter to 0..1 and returns
            // the distance to that closest point. For p (5, 3) and a segment from (0, 0) to (10,
            // 0), t is 0.5 and the distance is 3. A zero-length segment uses a tiny divisor, so t
            // becomes 0 and the distance is to a.
            Vector2 v = b - a;
            t = Mathf.Clamp01(Vector2.Dot(p - a, v) / Mathf.Max(0.0001f, v.sqrMagnitude));
            return (a + v * t - p).magnitude;
        }

        /// <summary>
        /// A point is on a path when it lies within half the path's width plus grow of the run,
        /// stretched by ext as the paving is, or within that distance of a ring's centre circle.
        /// except lets a path ignore itself; it is an object so it can be either a Seg or a Ring.
        /// </summary>
        bool OnPath(Vector2 p, float grow, object except = null)
        {
            foreach (Seg s in segs)
            {
                if (s == except) continue;
                Vector2 a = s.a - s.dir * s.ext, b = s.b + s.dir * s.ext;
                float t;
                if (SegDist(p, a, b, out t) < s.w * 0.5f + grow) return true;
            }
            foreach (Ring r in rings)
            {
                if (r == except) continue;
                // For a ring of radius 10 and width 4 with grow 0, points 8 to 12 from the hub
                // count as on it.
                if (Mathf.Abs((p - r.hub).magnitude - r.r) < r.w * 0.5f + grow) return true;
            }
            return false;
        }

        /// <summary>
        /// Plazas count as discs, so a point within radius plus grow of a centre is inside.
        /// </summary>
        bool InPlaza(Vector2 p, float grow)
        {
            foreach (Plaza z in plazas)
                if ((p - z.c).magnitude < z.r + grow) return true;
            return false;
        }

        /// <summary>
        /// Tests the bridge's centre line, without extending it, with a 0.6 m margin beyond half
        /// the width. A negative grow shrinks the band, as the lake rim uses.
        /// </summary>
        bool OnBridge(Vector2 p, float grow)
        {
            foreach (Bridge br in bridges)
            {
                float t;
                if (SegDist(p, br.a, br.b, out t) < br.def.width * 0.5f + 0.6f + grow) return true;
            }
            return false;
        }

        /// <summary>
        /// Lakes count as full discs, the island included. Streams count as chains of capsules
        /// along their smoothed centre line.
        /// </summary>
        public bool InWater(Vector2 p, float grow)
        {
            foreach (ZooWaterDef w in lakes)
                if ((p - new Vector2(w.x, w.z)).magnitude < w.radius + grow) return true;
            foreach (Stream s in streams)
                for (int i = 0; i + 1 < s.pts.Count; i++)
                {
                    float t;
                    if (SegDist(p, s.pts[i], s.pts[i + 1], out t) < s.w * 0.5f + grow) return true;
                }
            return false;
        }

        /// <summary>
        /// A pen counts when ContainsLocal says so. A terrace pen also blocks a rectangle on its -z
        /// side: half its width either way in x, and from d.z back by half its length plus its
        /// moat.
        /// </summary>
        bool InPen(Vector2 p, float grow)
        {
            // the sea pen has no bounds on the plateau and is not counted
            foreach (ZooPen pen in pens)
            {
                if (pen.def.kind == ZooKind.SeaPen) continue;
                if (pen.ContainsLocal(p.x, p.y, grow)) return true;
                ZooEnclosureDef d = pen.def;
                if (d.Terrace && Mathf.Abs(p.x - d.x) < d.width * 0.5f + grow
                    && p.y < d.z && p.y > d.z - d.length * 0.5f - d.moat - grow)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Buildings are axis-aligned rectangles centred on (x, z). Skyfari stations and towers
        /// each block a 6 m radius.
        /// </summary>
        bool InBuilding(Vector2 p, float grow)
        {
            foreach (ZooBuildingDef b in f.buildings)
                if (Mathf.Abs(p.x - b.x) < b.width * 0.5f + grow && Mathf.Abs(p.y - b.z) < b.length * 0.5f + grow)
                    return true;
            if (f.skyfari != null)
                foreach (Vector2 s in f.skyfari.stations.Concat(f.skyfari.towers))
                    if ((p - s).magnitude < 6f + grow) return true;
            return false;
        }

        bool OffSite(Vector2 p, float grow)
        {
            // A positive grow pulls each boundary inward, so a 2.5 m grow keeps a tree 2.5 m
            // inside every edge.
            return Mathf.Abs(p.x) > f.halfWidth - grow || p.y < -f.back + grow || p.y > f.front - grow;
        }

        // Whether a prop, tree or path may use this spot. `paths` is excluded
        // when something may stand on or beside a path.
        public bool Blocked(Vector2 p, float grow, bool paths = true)
        {
            // Checks run in a fixed order and stop at the first hit. With paths false, a spot
            // beside or on a path is still allowed, but the other obstacles still apply.
            return OffSite(p, grow) || InPen(p, grow) || InBuilding(p, grow)
                || InWater(p, grow) || OnBridge(p, grow)
                || (paths && (OnPath(p, grow) || InPlaza(p, grow)));
        }

        // not on top of something already placed: trees into lamps, a bench
        // beside a bin, a lamp in somebody's flowerbed
        bool Crowded(Vector2 p, float r)
        {
            // Two circles overlap when their centres are closer than the sum of their radii.
            foreach (Vector3 c in placed)
                if ((new Vector2(c.x, c.y) - p).magnitude < r + c.z) return true;
            return false;
        }

        /// <summary>
        /// Records a circle. Nothing is ever removed, so a claimed spot stays blocked for the rest
        /// of the build.
        /// </summary>
        void Claim(Vector2 p, float r) => placed.Add(new Vector3(p.x, p.y, r));
        /// <summary>
        /// Lets other code keep furniture and trees off a spot. To have any effect it must be
        /// called before Build, because Furnish runs inside Build.
        /// </summary>
        public void Reserve(Vector2 p, float r) => Claim(p, r);

        /// <summary>
        /// Goes through the same TreeCap check and rng draws as trees planted here.
        /// </summary>
        public void PlantTree(Transform parent, float x, float z, int kind,
                              float y0 = 0f) => Tree(parent, x, z, kind, y0);

        // what the walking layer needs to reach anywhere in the grounds:
        // every path together with the bridges it meets, joined at the places
        // they cross, at an end and around a ring
        public WalkGraph BuildWalkGraph()
        {
            WalkGraph g = new WalkGraph();
            // How close a crossing, an end or the network has to be to a run or a ring to join it.
            const float merge = 1.5f;            // how near a crossing or end has to be

            // Each run is cut into pieces at every parameter where something meets it. The cut
            // points, in order, become a chain of nodes and edges.
            foreach (Seg s in segs)
            {
                // split this run at every place another meets it, so a corner
                // between two paths is always a node to stand on
                List<float> cut = new List<float> { 0f, 1f };
                foreach (Seg o in segs)
                {
                    if (o == s) continue;
                    Vector2 x;
                    // An interior crossing becomes a cut at its distance along the run divided by
                    // the length.
                    if (Cross(s, o, out x)) cut.Add(Vector2.Dot(x - s.a, s.dir) / s.len);
                    foreach (Vector2 end in new Vector2[] { o.a, o.b })
                    {
                        float t;
                        // Another path's end that lies near this run joins it in the middle.
                        // Parameters within 2% of either end are left out, since 0 and 1 are
                        // already cut points.
                        if (SegDist(end, s.a, s.b, out t) < s.w * 0.5f + merge && t > 0.02f && t < 0.98f)
                            cut.Add(t);
                    }
                }
                foreach (Ring ring in rings)
                {
                    // where the straight run meets a circle
                    Vector2 d = s.a - ring.hub;
                    // Solves |a + dir u - hub| = r for the distance u, giving u² + 2 qd u + c = 0
                    // and roots -qd ± √disc. For a run from (-20, 0) to (20, 0) and a ring of
                    // radius 10 at the origin: qd = -20, c = 300, disc = 100, so the roots are 10
                    // and 30, which give t 0.25 and 0.75.
                    float qd = Vector2.Dot(d, s.dir);
                    float c = d.sqrMagnitude - ring.r * ring.r;
                    float disc = qd * qd - c;
                    // A negative discriminant means the line misses the circle, so there is no
                    // cut.
                    if (disc < 0f) continue;
                    foreach (float root in new float[] { -qd - Mathf.Sqrt(disc), -qd + Mathf.Sqrt(disc) })
                        if (root > -merge && root < s.len + merge) cut.Add(Mathf.Clamp01(root / s.len));
                }
                foreach (Bridge br in bridges)
                    // where a bridge lands on this run
                    foreach (Vector2 end in new Vector2[] { br.a, br.b })
                    {
                        float t;
                        // A bridge end near the run adds a cut, even at 0 or 1. That repeats an
                        // end, and Node and Edge then fold it away.
                        if (SegDist(end, s.a, s.b, out t) < s.w * 0.5f + 2f) cut.Add(t);
                    }

                // Sorted so the chain follows the run from a to b. Repeated or close values map to
                // one node, and Edge drops the resulting self loop.
                cut.Sort();
                int prev = -1;
                foreach (float t in cut)
                {
                    // The 2.5 m merge here is wider than the width-based tests above. Close cut
                    // points, and ends of neighbouring runs, fold into shared nodes, and that is
                    // what connects separate runs.
                    int id = g.Node(s.a + (s.b - s.a) * t, 2.5f);
                    if (prev >= 0) g.Edge(prev, id, s.w);
                    prev = id;
                }
            }

            // a ring has no ends, so it is a cycle of its own, with a node
            // about every fourteen metres
            foreach (Ring r in rings)
            {
                // First gathers every node already lying in the ring's band, so the ring connects
                // where paths meet it. Then it adds nodes spaced evenly around it.
                List<int> ids = new List<int>();
                // join the graph where the rest of the path network meets it
                for (int i = 0; i < g.nodes.Count; i++)
                    if (Mathf.Abs((g.nodes[i] - r.hub).magnitude - r.r) < r.w * 0.5f + merge)
                        ids.Add(i);
                // About one node per 14 m of circumference, never fewer than 8. A 30 m radius
                // gives round(13.46) = 13.
                int steps = Mathf.Max(8, Mathf.RoundToInt(Mathf.PI * 2f * r.r / 14f));
                for (int i = 0; i < steps; i++)
                {
                    float th = i * Mathf.PI * 2f / steps;
                    // Angles are measured from +z toward +x, the same as the ring is drawn, and a
                    // 2 m merge reuses nearby nodes.
                    ids.Add(g.Node(r.hub + new Vector2(Mathf.Sin(th), Mathf.Cos(th)) * r.r, 2f));
                }
                // Distinct removes nodes that were both found and created, and the sort puts them
                // in order around the hub by the same angle convention.
                ids = ids.Distinct().OrderBy(i => Mathf.Atan2(g.nodes[i].x - r.hub.x, g.nodes[i].y - r.hub.y))
                         .ToList();
                // The modulo closes the loop from the last node back to the first.
                for (int i = 0; i < ids.Count; i++)
                    g.Edge(ids[i], ids[(i + 1) % ids.Count], r.w);
            }

            // a bridge is walkable from one end to the other
            foreach (Bridge br in bridges)
                g.Edge(g.Node(br.a, 3.5f), g.Node(br.b, 3.5f), br.def.width);

            return g;
        }

        // the height of the deck under a point on a bridge, or 0 off them
        public float WalkY(Vector2 p)
        {
            // The first bridge within half its width plus 0.3 m sets the height. The strict 0 < t
            // < 1 test excludes points past either end, because the clamped projection sits
            // exactly at 0 or 1 there. The ramp's rise takes the deck below 0 toward its foot.
            foreach (Bridge br in bridges)
            {
                float t;
                if (SegDist(p, br.a, br.b, out t) < br.def.width * 0.5f + 0.3f && t > 0f && t < 1f)
                    return DeckY(br, t);
            }
            return 0f;
        }

        // Plazas, largest first, those with a feature ahead of plain ones;
        // centre in x, y and radius in z.
        public IEnumerable<Vector3> PlazasBySize() => plazas
            .OrderByDescending(z => z.r + (string.IsNullOrEmpty(z.feature) ? 0f : 10f))
            .Select(z => new Vector3(z.c.x, z.c.y, z.r));

        /// <summary>
        /// Plazas without a feature, junction plazas included, in the order they were added.
        /// </summary>
        public IEnumerable<Vector2> PlainPlazas() => plazas
            .Where(z => string.IsNullOrEmpty(z.feature)).Select(z => z.c);

        // ---------- map support ----------

        public IEnumerable<Vector4> MapSegments() =>
            segs.Select(s => new Vector4(s.a.x, s.a.y, s.b.x, s.b.y));
        /// <summary>
        /// Same order as MapSegments, so index i of each result describes the same run.
        /// </summary>
        public IEnumerable<float> MapSegmentWidths() => segs.Select(s => s.w);
        /// <summary>
        /// Each ring as hub x, hub z, centre-line radius and full width.
        /// </summary>
        public IEnumerable<Vector4> MapRings() =>
            rings.Select(r => new Vector4(r.hub.x, r.hub.y, r.r, r.w));
        public IEnumerable<ZooWaterDef> MapLakes() => lakes;
        /// <summary>
        /// Hands out the streams' own point lists, not copies.
        /// </summary>
        public IEnumerable<List<Vector2>> MapStreams() => streams.Select(s => s.pts);
        /// <summary>
        /// Includes the entrance ramp when one was planned.
        /// </summary>
        public IEnumerable<Vector4> MapBridges() =>
            bridges.Select(b => new Vector4(b.a.x, b.a.y, b.b.x, b.b.y));

        // ---------- build ----------

        // the textures painted for the welcome arch's boards
        public readonly List<Texture2D> postBatchTextures = new List<Texture2D>();

        /// <summary>
        /// Must run exactly once per instance. It adds to the lists and counters without clearing
        /// them, and it creates and destroys the template container.
        /// </summary>
        public void Build()
        {
            GameObject grounds = B.Group("grounds", null);
            Transform t = grounds.transform;
            // The container is deactivated so the templates never show. Prop activates each clone
            // it makes.
            templates = B.Group("templates", t).transform;
            templates.gameObject.SetActive(false);

            // Everything below reads the lists Collect fills.
            Collect();

            // the plateau's dressing first; a failure there leaves the rest standing
            try { Dress(t); }
            catch (Exception ex) { XenoLog.Warn("Xenozoo plateau dressing: " + ex.Message); }

            // Water and paths go down before kerbs and verges are cut. Every list is already
            // complete, so each kerb sees every path, plaza, bridge and lake whatever order these
            // loops run in.
            foreach (ZooWaterDef w in lakes) BuildLake(t, w);
            foreach (Stream st in streams) BuildStream(t, st);
            foreach (Seg s in segs) BuildSegment(t, s);
            foreach (Ring r in rings) BuildRing(t, r);
            foreach (Plaza z in plazas) BuildPlaza(t, z);
            foreach (Bridge br in bridges) BuildBridge(t, br);

            // grass banks from the plateau's rim down to the ground
            try { Slopes(t); }
            catch (Exception ex) { XenoLog.Warn("Xenozoo slopes: " + ex); }

            // Runs after BuildPlaza, so the circles claimed by fountains and planters already keep
            // furniture off them.
            Furnish(t);

            // The clones were instantiated as separate objects, so removing the originals leaves
            // them in place. DestroyImmediate removes the container at once rather than at the end
            // of the frame.
            UnityEngine.Object.DestroyImmediate(templates.gameObject);
            XenoLog.Info(string.Format(
                "Xenozoo grounds: {0} paths, {1} rings, {2} plazas, {3} bridges, {4} lakes, {5} streams; "
                + "{6} lamps, {7} benches, {8} trees",
                segs.Count, rings.Count, plazas.Count, bridges.Count, lakes.Count, streams.Count,
                lampCount, benchCount, treeCount));
        }

        void Collect()
        {
            // paths
            foreach (ZooPathDef d in f.paths)
            {
                // A positive radius makes a ring, and anything else is read as a straight run from
                // (x0, z0) to (x1, z1).
                if (d.radius > 0f)
                {
                    rings.Add(new Ring { hub = new Vector2(d.hubX, d.hubZ), r = d.radius, w = d.width, def = d });
                }
                else
                {
                    Seg s = new Seg { a = new Vector2(d.x0, d.z0), b = new Vector2(d.x1, d.z1), w = d.width, def = d };
                    s.len = (s.b - s.a).magnitude;
                    // Runs shorter than 0.5 m are dropped before dir is divided by their length.
                    if (s.len < 0.5f) continue;
                    s.dir = (s.b - s.a) / s.len;
                    s.side = new Vector2(s.dir.y, -s.dir.x);
                    s.ext = d.width * 0.25f;
                    segs.Add(s);
                }
            }

            // water: lakes, and a stream smoothed into its centreline
            foreach (ZooWaterDef w in f.waters)
            {
                // A stream with fewer than two points is dropped entirely. Every type other than
                // "stream" is treated as a round lake.
                if (w.type == "stream" && w.points.Count >= 2)
                {
                    streams.Add(new Stream { pts = Smooth(w.points, 1.5f), w = w.width, def = w });
                }
                else if (w.type != "stream")
                {
                    lakes.Add(w);
                }
            }

            foreach (ZooBridgeDef d in f.bridges)
            {
                // Bridges shorter than 2 m are dropped.
                Bridge br = new Bridge { def = d, a = new Vector2(d.x0, d.z0), b = new Vector2(d.x1, d.z1) };
                br.len = (br.b - br.a).magnitude;
                if (br.len < 2f) continue;
                br.dir = (br.b - br.a) / br.len;
                br.side = new Vector2(br.dir.y, -br.dir.x);
                bridges.Add(br);
            }

            // planned before the plazas, which keep clear of it
            PlanEntrance();

            // Defined plazas go in before junction plazas, so the test below drops any junction
            // that falls on or beside one of them.
            foreach (ZooPlazaDef d in f.plazas)
                plazas.Add(new Plaza { c = new Vector2(d.x, d.z), r = d.radius, feature = d.feature, model = d.model });

            // junctions get a small plaza of their own, so where two paths
            // meet is somewhere to stand rather than a seam
            List<Plaza> junctions = new List<Plaza>();
            // A junction plaza is made wherever an end of one run touches another run, within half
            // its width plus 1.2 m, or touches a ring's band, within half its width plus 2.5 m.
            // The plaza's radius comes from the wider of the two, times 0.8, plus 0.6. Widths 4
            // and 6 give 5.4 m.
            for (int i = 0; i < segs.Count; i++)
            {
                Seg s = segs[i];
                // where an end of this path runs into another path or a ring
                foreach (Vector2 end in new Vector2[] { s.a, s.b })
                {
                    float wt = 0f;
                    foreach (Seg o in segs)
                    {
                        if (o == s) continue;
                        float t;
                        if (SegDist(end, o.a, o.b, out t) < o.w * 0.5f + 1.2f) wt = Mathf.Max(wt, o.w);
                    }
                    foreach (Ring o in rings)
                        if (Mathf.Abs((end - o.hub).magnitude - o.r) < o.w * 0.5f + 2.5f)
                            wt = Mathf.Max(wt, o.w);
                    if (wt > 0f)
                        junctions.Add(new Plaza { c = end,
                            r = Mathf.Max(s.w, wt) * 0.8f + 0.6f });
                }

                // Starting at i + 1 tests each pair of runs once.
                for (int k = i + 1; k < segs.Count; k++)
                {
                    Vector2 x;
                    if (Cross(s, segs[k], out x))
                        junctions.Add(new Plaza { c = x, r = Mathf.Max(s.w, segs[k].w) * 0.8f + 0.6f });
                }
            }
            // plazas grows as junctions are accepted, so a later candidate within an accepted
            // plaza's radius plus 1.5 m is dropped. Two runs ending at each other produce a single
            // plaza.
            foreach (Plaza z in junctions)
            {
                if (plazas.Any(p => (p.c - z.c).magnitude < p.r + 1.5f)) continue;
                // no junction plaza inside a building or on a bridge
                if (InBuilding(z.c, 0f)) continue;
                // A junction within the bridge's full width of its centre line, which is twice the
                // half-width test, is dropped.
                if (bridges.Any(br => { float t; return SegDist(z.c, br.a, br.b, out t) < br.def.width; })) continue;
                plazas.Add(z);
            }
        }

        // ---------- geometry ----------

        static bool Cross(Seg p, Seg q, out Vector2 x)
        {
            // Standard parametric crossing of two segments. A near-zero cross product of the
            // directions means they are parallel, and that returns false.
            x = Vector2.zero;
            Vector2 r = p.b - p.a, s = q.b - q.a;
            float denom = r.x * s.y - r.y * s.x;
            if (Mathf.Abs(denom) < 0.0001f) return false;
            Vector2 w = q.a - p.a;
            // u is the fraction along p and v the fraction along q. For p from (0, 0) to (10, 0)
            // and q from (5, -5) to (5, 5), both are 0.5 and x is (5, 0).
            float u = (w.x * s.y - w.y * s.x) / denom;
            float v = (w.x * r.y - w.y * r.x) / denom;
            // Only crossings well inside both runs count. End-to-end or end-to-side meetings are
            // left to the end-junction tests.
            if (u <= 0.02f || u >= 0.98f || v <= 0.02f || v >= 0.98f) return false;
            x = p.a + r * u;
            return true;
        }

        // Catmull-Rom through the points so a stream bends instead of creasing
        static List<Vector2> Smooth(List<Vector2> pts, float step)
        {
            // Uniform Catmull-Rom. The first and last points stand in for their own missing
            // neighbours, so the curve still starts and ends at them.
            List<Vector2> o = new List<Vector2>();
            for (int i = 0; i + 1 < pts.Count; i++)
            {
                Vector2 p0 = pts[Mathf.Max(0, i - 1)], p1 = pts[i], p2 = pts[i + 1], p3 = pts[Mathf.Min(pts.Count - 1, i + 2)];
                // Each span gets samples at most step apart, and at least one. A 4 m span with
                // step 1.5 gets ceil(2.67) = 3, at t = 0, 1/3 and 2/3.
                int n = Mathf.Max(1, Mathf.CeilToInt((p2 - p1).magnitude / step));
                for (int k = 0; k < n; k++)
                {
                    // t = 1 is never sampled inside a span. The next span starts at that point,
                    // and the final point is appended once after the loop.
                    float t = (float)k / n, t2 = t * t, t3 = t2 * t;
                    o.Add(0.5f * ((2f * p1) + (-p0 + p2) * t + (2f * p0 - 5f * p1 + 4f * p2 - p3) * t2
                                + (-p0 + 3f * p1 - 3f * p2 + p3) * t3));
                }
            }
            o.Add(pts[pts.Count - 1]);
            return o;
        }

        // a ribbon along a segment; uv along the run, across the width
        Mesh Strip(Vector2 a, Vector2 b, float w, float y, float tile, bool planksAcross = false)
        {
            // Four vertices, one at each corner of a flat ribbon at height y. The first value in
            // each vertex's UV pair comes from a's projection onto the direction, so strips lying
            // along the same line continue one texture pattern.
            Vector2 dir = (b - a); float len = dir.magnitude; dir /= Mathf.Max(0.0001f, len);
            Vector2 side = new Vector2(dir.y, -dir.x) * (w * 0.5f);
            List<Vector3> v = new List<Vector3> {
                B.P(a.x - side.x, y, a.y - side.y), B.P(a.x + side.x, y, a.y + side.y),
                B.P(b.x - side.x, y, b.y - side.y), B.P(b.x + side.x, y, b.y + side.y)
            };
            float u0 = Vector2.Dot(a, dir) / tile, u1 = u0 + len / tile;
            // planksAcross swaps the two UV axes so the texture turns a quarter turn. Decks with
            // boards pass true.
            List<Vector2> uv = planksAcross
                ? new List<Vector2> { new Vector2(u0, 0), new Vector2(u0, w / tile), new Vector2(u1, 0), new Vector2(u1, w / tile) }
                : new List<Vector2> { new Vector2(0, u0), new Vector2(w / tile, u0), new Vector2(0, u1), new Vector2(w / tile, u1) };
            // Two triangles over vertices 0 to 3, wound for an upward face.
            return ZooBuilder.UpFacing("zooStrip", v, new List<int> { 0, 2, 1, 1, 2, 3 }, uv);
        }

        // for a smoothed stream: 2 verts per stop, mitred so the bends do not pinch
        Mesh PolyStrip(IList<Vector2> pts, float w, float y, float tile)
        {
            List<Vector3> v = new List<Vector3>();
            List<Vector2> uv = new List<Vector2>();
            List<int> t = new List<int>();
            float dist = 0f;
            for (int i = 0; i < pts.Count; i++)
            {
                // Each stop's direction comes from its two neighbours, and the first and last
                // stops use their single neighbour. The width stays w at every bend.
                Vector2 prev = pts[Mathf.Max(0, i - 1)], next = pts[Mathf.Min(pts.Count - 1, i + 1)];
                Vector2 dir = (next - prev).normalized;
                Vector2 n = new Vector2(dir.y, -dir.x) * (w * 0.5f);
                // dist accumulates the length along the stream, giving the v coordinate, so the
                // texture flows along it without stretching.
                if (i > 0) dist += (pts[i] - pts[i - 1]).magnitude;
                v.Add(B.P(pts[i].x - n.x, y, pts[i].y - n.y));
                v.Add(B.P(pts[i].x + n.x, y, pts[i].y + n.y));
                uv.Add(new Vector2(0, dist / tile)); uv.Add(new Vector2(w / tile, dist / tile));
                if (i > 0)
                {
                    // The two pairs just added form a quad, the same layout as Strip.
                    int c = v.Count - 4;
                    t.AddRange(new[] { c, c + 2, c + 1, c + 1, c + 2, c + 3 });
                }
            }
            return ZooBuilder.UpFacing("zooPolyStrip", v, t, uv);
        }

        // a ring band, from r0 out to r1, stepped so it hugs the circle
        Mesh Annulus(Vector2 c, float r0, float r1, float a0, float a1, float y, float tile,
                     bool worldUV = true)
        {
            List<Vector3> v = new List<Vector3>();
            List<Vector2> uv = new List<Vector2>();
            List<int> t = new List<int>();
            // Segments scale with the swept fraction of a circle and with size, never fewer than
            // 6. A full circle of radius 3 gets 24, and a radius of 20 gets ceil(44) = 44.
            int steps = Mathf.Max(6, Mathf.CeilToInt(Mathf.Abs(a1 - a0) / 360f * Mathf.Max(24f, r1 * 2.2f)));
            for (int i = 0; i <= steps; i++)
            {
                // Angles in degrees from +z toward +x, the same convention as ring walk nodes and
                // furniture angles.
                float a = Mathf.Lerp(a0, a1, (float)i / steps) * Mathf.Deg2Rad;
                Vector2 dir = new Vector2(Mathf.Sin(a), Mathf.Cos(a));
                Vector2 p0 = c + dir * r0, p1 = c + dir * r1;
                v.Add(B.P(p0.x, y, p0.y)); v.Add(B.P(p1.x, y, p1.y));
                // With r0 = 0 the inner vertices all sit on the centre, which makes the band a
                // filled disc.
                if (worldUV)
                {
                    // world-planar, so neighbouring surfaces share one texture grid
                    uv.Add(p0 / tile); uv.Add(p1 / tile);
                }
                else
                {
                    // In the ring's own frame, u is the arc length along the outer edge divided by
                    // the tile size, and v runs across the band.
                    float u = a * r1 / tile;
                    uv.Add(new Vector2(0, u)); uv.Add(new Vector2((r1 - r0) / tile, u));
                }
                if (i > 0)
                {
                    int k = v.Count - 4;
                    t.AddRange(new[] { k, k + 2, k + 1, k + 1, k + 2, k + 3 });
                }
            }
            return ZooBuilder.UpFacing("zooAnnulus", v, t, uv);
        }

        /// <summary>
        /// Builds a vertical ribbon between matching top and bottom points; both lists must be the
        /// same length. u follows horizontal distance along the wall and v the height. The mesh is
        /// two-sided, so it shows from either face.
        /// </summary>
        Mesh Wall(IList<Vector3> top, IList<Vector3> bottom, float tile)
        {
            List<Vector3> v = new List<Vector3>();
            List<Vector2> uv = new List<Vector2>();
            List<int> t = new List<int>();
            float u = 0f;
            for (int i = 0; i < top.Count; i++)
            {
                if (i > 0) u += new Vector2(top[i].x - top[i - 1].x, top[i].z - top[i - 1].z).magnitude;
                v.Add(B.P(bottom[i])); v.Add(B.P(top[i]));
                uv.Add(new Vector2(u / tile, bottom[i].y / tile)); uv.Add(new Vector2(u / tile, top[i].y / tile));
                if (i > 0)
                {
                    int k = v.Count - 4;
                    t.AddRange(new[] { k, k + 1, k + 2, k + 2, k + 1, k + 3 });
                }
            }
            return ZooBuilder.TwoSided("zooWall", v, t, uv);
        }

        // a rendered surface without a collider of its own
        GameObject Solid(Transform parent, string name, Mesh m, Material mat)
        {
            // Passes false for both flags, while the builder's other calls here pass true for some
            // surfaces.
            return B.MeshObject(parent, name, m, mat, false, false);
        }

        // an invisible collider under a stretch of deck to walk on
        void Slab(Transform parent, Vector3 a, Vector3 b, float w, float t)
        {
            // Lowers the beam by half its thickness so its top sits at deck level. It then sets
            // the width and thickness, stretches the length 0.08 m so neighbouring slabs overlap,
            // and removes the renderer, leaving only the collider.
            Vector3 up = Vector3.up * (t * 0.5f);
            GameObject c = B.Beam(parent, "deckCollider", a - up, b - up, t, ZooMat.Solid(ZooMat.Dark), true);
            if (c == null) return;
            c.transform.localScale = new Vector3(w, t, c.transform.localScale.z + 0.08f);
            MeshRenderer mr = c.GetComponent<MeshRenderer>();
            if (mr != null) UnityEngine.Object.Destroy(mr);
        }

        // a beam with its own height rather than a square section
        GameObject Bar(Transform parent, string name, Vector3 a, Vector3 b, float w, float h,
                       Material m, bool collide = false)
        {
            // Keeps the length the builder set along z and replaces the square cross-section with
            // w by h.
            GameObject o = B.Beam(parent, name, a, b, w, m, collide);
            if (o != null) o.transform.localScale = new Vector3(w, h, o.transform.localScale.z);
            return o;
        }

        // the parts of a run that are not covered, as [from, to] in distance
        // along it
        List<Vector2> Runs(Func<float, Vector2> at, float len, float step,
                           Func<Vector2, bool> covered)
        {
            // Samples the line every step or less, n + 1 points in all, and returns the stretches
            // between covered samples. A stretch ends at the last uncovered sample before a
            // covered one, or at the end of the line. Stretches of 0.6 m or less are dropped. A 10
            // m line with step 0.5 covered from 4.0 to 5.0 gives [0, 3.5] and [5.5, 10].
            List<Vector2> o = new List<Vector2>();
            float start = -1f;
            int n = Mathf.Max(1, Mathf.CeilToInt(len / step));
            for (int i = 0; i <= n; i++)
            {
                float s = len * i / n;
                bool on = covered(at(s));
                if (!on && start < 0f) start = s;
                if (on || i == n)
                {
                    if (start >= 0f)
                    {
                        float end = on ? len * (i - 1) / n : s;
                        if (end - start > 0.6f) o.Add(new Vector2(start, end));
                        start = -1f;
                    }
                }
            }
            return o;
        }

        // ---------- plumbing ----------

        Material Surface(ZooPathDef d)
        {
            // Any unlisted style, an empty one included, is paved.
            switch (d.style)
            {
                case "gravel": return ZooTex.Mat("gravel");
                case "flagstone": return ZooTex.Mat("flagstone");
                case "boardwalk": case "boards": return ZooTex.Mat("boards");
                default: return ZooTex.Mat("paving");
            }
        }

        float SurfaceTile(ZooPathDef d)
        {
            // Only "boardwalk" is renamed. Other styles, "boards" among them, are passed to
            // ZooTex.Tile under their own names.
            return ZooTex.Tile(d.style == "boardwalk" ? "boards" : d.style);
        }

        void BuildSegment(Transform t, Seg s)
        {
            Transform g = B.Group("path", t).transform;

            // extend slightly past each end so a crossing or ring is hidden by
            // the paving rather than leaving a notch
            Vector2 a = s.a - s.dir * s.ext, b = s.b + s.dir * s.ext;
            float len = s.len + s.ext * 2f;

            bool planks = s.def.style == "boardwalk" || s.def.style == "boards";
            Solid(g, "walk", Strip(a, b, s.w, 0.045f, SurfaceTile(s.def), planks), Surface(s.def));

            // a boardwalk gets no kerb or verge
            if (planks) return;

            // a kerb stone each side, broken where any other path, a plaza,
            // a bridge, water or a building crosses the line
            Material kerb = ZooMat.Solid(new Color(0.66f, 0.65f, 0.61f));
            Material grass = ZooTex.Mat("grass");
            foreach (float side in new float[] { -1f, 1f })
            {
                // The kerb's centre line lies 0.09 m outside the paving, and the kerb is 0.18 m
                // wide. The cover test passes s as except, so the run does not break its own kerb.
                Vector2 off = s.side * (side * (s.w * 0.5f + 0.09f));
                Func<float, Vector2> at = u => a + s.dir * u + off;
                foreach (Vector2 r in Runs(at, len, 0.5f,
                    p => OnPath(p, 0.05f, s) || InPlaza(p, 0.1f) || OnBridge(p, 0f) || InWater(p, 0f) || InBuilding(p, 0f)))
                {
                    Vector2 p0 = at(r.x), p1 = at(r.y);
                    Bar(g, "kerb", new Vector3(p0.x, 0.07f, p0.y), new Vector3(p1.x, 0.07f, p1.y),
                        0.18f, 0.14f, kerb);
                }

                // Boardwalk and boards runs have already returned, so only paved runs reach the
                // verge.
                if (!s.def.verge) continue;
                // a flat strip of grass outside each kerb
                Vector2 vOff = s.side * (side * (s.w * 0.5f + 0.18f + 0.6f));
                Func<float, Vector2> vat = u => a + s.dir * u + vOff;
                foreach (Vector2 r in Runs(vat, len, 0.5f,
                    p => OnPath(p, 0.65f) || InPlaza(p, 0.7f) || OnBridge(p, 0.5f)
                         || InWater(p, 0.7f) || InBuilding(p, 0.6f) || InPen(p, 0.7f) || OffSite(p, 0.6f)))
                    Solid(g, "verge", Strip(vat(r.x), vat(r.y), 1.2f, 0.035f,
                          ZooTex.Tile("grass")), grass);
            }
        }

        void BuildRing(Transform t, Ring r)
        {
            Transform g = B.Group("ringPath", t).transform;
            Solid(g, "ringWalk", Annulus(r.hub, r.r - r.w * 0.5f, r.r + r.w * 0.5f, 0f, 360f, 0.045f,
                  SurfaceTile(r.def), false), Surface(r.def));

            Material kerb = ZooMat.Solid(new Color(0.66f, 0.65f, 0.61f));
            // Kerb radii are 0.09 m inside the inner edge and outside the outer edge.
            float[] rs = { r.r - r.w * 0.5f - 0.09f, r.r + r.w * 0.5f + 0.09f };
            for (int i = 0; i < rs.Length; i++)
            {
                float rr = rs[i], len = 2f * Mathf.PI * rr;
                // u is arc length, so u / rr is the angle in radians, measured from +z toward +x.
                Func<float, Vector2> at = u => r.hub + new Vector2(Mathf.Sin(u / rr), Mathf.Cos(u / rr)) * rr;
                // The ring passes itself as except. A grow of -0.3 lets the kerb run slightly into
                // a pen's edge.
                foreach (Vector2 run in Runs(at, len, 0.6f,
                    p => OnPath(p, 0.05f, r) || InPlaza(p, 0.1f) || InBuilding(p, 0f) || InPen(p, -0.3f)))
                {
                    // Splits each stretch into chords of 1.5 m or less, so straight bars follow
                    // the curve.
                    int seg = Mathf.Max(1, Mathf.CeilToInt((run.y - run.x) / 1.5f));
                    for (int k = 0; k < seg; k++)
                    {
                        Vector2 p0 = at(Mathf.Lerp(run.x, run.y, k / (float)seg));
                        Vector2 p1 = at(Mathf.Lerp(run.x, run.y, (k + 1) / (float)seg));
                        Bar(g, "kerb", new Vector3(p0.x, 0.07f, p0.y), new Vector3(p1.x, 0.07f, p1.y),
                            0.18f, 0.14f, kerb);
                    }
                }
            }
        }

        void BuildPlaza(Transform t, Plaza z)
        {
            Transform g = B.Group("plaza", t).transform;
            // world-planar paving, so a plaza and the path that meets it share
            // one set of stones
            Solid(g, "plaza", Annulus(z.c, 0f, z.r, 0f, 360f, 0.05f, ZooTex.Tile("flagstone")),
                  ZooTex.Mat("flagstone"));
            // A 0.35 m stone band round the edge, 0.002 m above the paving, using the ring-frame
            // UVs so the stones run around it.
            Solid(g, "plazaBand", Annulus(z.c, z.r - 0.35f, z.r, 0f, 360f, 0.052f, ZooTex.Tile("stone"), false),
                  ZooTex.Mat("stone", new Color(0.92f, 0.9f, 0.86f)));

            if (z.feature == "fountain") Fountain(g, z);
            else if (z.feature == "planter") Planter(g, z);
        }

        // A fountain model from the game database when there is one, with
        // water laid into it; otherwise one built from primitives.
        void Fountain(Transform g, Plaza z)
        {
            // The plaza's own model comes first, then the facility default.
            string model = !string.IsNullOrEmpty(z.model) ? z.model : f.propFountain;
            // The claim comes before either kind of fountain is built, so both keep furniture 3.5
            // m off.
            Claim(z.c, 3.5f);
            // Prop is called without a fallback, so it returns null exactly when no model loads.
            // Only then is the primitive fountain built below.
            if (Prop(g, model, z.c.x, z.c.y, 0f, 1f, true) != null)
            {
                Solid(g, "basinWater", Annulus(z.c, 0f, 2.62f, 0f, 360f, 0.5f, ZooTex.Tile("water")),
                      ZooTex.Mat("water"));
                Solid(g, "bowlWater", Annulus(z.c, 0.3f, 1.02f, 0f, 360f, 1.6f, ZooTex.Tile("water")),
                      ZooTex.Mat("water"));
                AddSpray(g, z.c, 2.6f);
                FlowerRing(g, z.c, 4.0f, 14);
                return;
            }

            // round basin, central column, bowl and finial
            float basin = Mathf.Min(3.2f, z.r * 0.45f);
            // Twenty chords make the round basin wall, each a colliding bar with a lip on top.
            const int seg = 20;
            for (int i = 0; i < seg; i++)
            {
                float a0 = i * Mathf.PI * 2f / seg, a1 = (i + 1) * Mathf.PI * 2f / seg;
                Vector3 p0 = new Vector3(z.c.x + Mathf.Sin(a0) * basin, 0.35f, z.c.y + Mathf.Cos(a0) * basin);
                Vector3 p1 = new Vector3(z.c.x + Mathf.Sin(a1) * basin, 0.35f, z.c.y + Mathf.Cos(a1) * basin);
                Bar(g, "basinWall", p0, p1, 0.45f, 0.70f, ZooMat.Solid(new Color(0.78f, 0.76f, 0.72f)), true);
                Bar(g, "basinLip", p0 + Vector3.up * 0.38f, p1 + Vector3.up * 0.38f, 0.60f, 0.08f,
                    ZooMat.Solid(new Color(0.90f, 0.88f, 0.84f)));
            }
            // one water disc for the whole basin, not one per segment
            Solid(g, "basinWater", Annulus(z.c, 0f, basin - 0.2f, 0f, 360f, 0.55f,
                  ZooTex.Tile("water")), ZooTex.Mat("water"));
            B.Cylinder(g, "column", z.c.x, 0f, z.c.y, 0.5f, 1.6f, ZooMat.Solid(new Color(0.85f, 0.83f, 0.78f)));
            B.Cylinder(g, "bowl", z.c.x, 1.55f, z.c.y, 1.8f, 0.22f, ZooMat.Solid(new Color(0.88f, 0.86f, 0.82f)));
            B.Cylinder(g, "bowlWater", z.c.x, 1.72f, z.c.y, 1.6f, 0.04f, ZooTex.Mat("water"));
            B.Cylinder(g, "finial", z.c.x, 1.75f, z.c.y, 0.22f, 0.7f, ZooMat.Solid(new Color(0.80f, 0.62f, 0.25f)));
            AddSpray(g, z.c, 2.4f);
            FlowerRing(g, z.c, basin + 1.2f, 14);
        }

        /// <summary>
        /// Only records the work. The spray is built when the caller runs postBatch, using the
        /// centre and height captured now.
        /// </summary>
        void AddSpray(Transform g, Vector2 c, float top)
        {
            postBatch.Add(() => Spray(c, top));
        }

        void Spray(Vector2 c, float top)
        {
            // Parented to nothing here, unlike the rest of the fountain.
            GameObject host = B.Group("fountainSpray", null);
            Material mist = ZooMat.Glass(new Color(0.85f, 0.95f, 1f, 0.35f));
            B.Sphere(host.transform, "jet", new Vector3(c.x, top, c.y), 0.35f, mist).transform.localScale = new Vector3(0.25f, 1.1f, 0.25f);
            for (int i = 0; i < 6; i++)
            {
                // Six falls spaced 60° apart on a 0.75 m circle, 0.75 m below the jet.
                float a = i * Mathf.PI / 3f;
                GameObject d = B.Sphere(host.transform, "fall", new Vector3(c.x + Mathf.Sin(a) * 0.75f, top - 0.75f, c.y + Mathf.Cos(a) * 0.75f), 0.30f, mist);
                d.transform.localScale = new Vector3(0.18f, 0.7f, 0.18f);
            }
            host.AddComponent<ZooFountainAnim>();
        }

        void Planter(Transform g, Plaza z)
        {
            // Claims a smaller 2.5 m circle than a fountain and puts a shrub on the soil at 0.55
            // m, ringed with flowers.
            Claim(z.c, 2.5f);
            B.Cylinder(g, "planter", z.c.x, 0f, z.c.y, 3.6f, 0.55f, ZooTex.Mat("stone"), true);
            B.Cylinder(g, "soil", z.c.x, 0.5f, z.c.y, 3.2f, 0.08f, ZooMat.Solid(new Color(0.25f, 0.19f, 0.13f)));
            Tree(g, z.c.x, z.c.y, 2, 0.55f);
            FlowerRing(g, z.c, 1.3f, 10, 0.58f);
        }

        void FlowerRing(Transform g, Vector2 c, float r, int n, float y0 = 0.05f)
        {
            Color[] cols = {
                new Color(0.9f, 0.25f, 0.3f), new Color(0.95f, 0.8f, 0.2f),
                new Color(0.7f, 0.35f, 0.85f), new Color(0.95f, 0.95f, 0.9f),
                new Color(0.95f, 0.5f, 0.15f)
            };
            Material leaf = ZooMat.Solid(new Color(0.18f, 0.36f, 0.14f));
            for (int i = 0; i < n; i++)
            {
                // Even spacing around the ring, each flower nudged by up to 0.2 radians.
                float a = i * Mathf.PI * 2f / n + (float)rng.NextDouble() * 0.2f;
                Vector3 p = new Vector3(c.x + Mathf.Sin(a) * r, y0, c.y + Mathf.Cos(a) * r);
                B.Sphere(g, "bush", p + Vector3.up * 0.18f, 0.55f, leaf).transform.localScale = new Vector3(0.6f, 0.4f, 0.6f);
                // Bloom colours cycle through the five in order.
                B.Sphere(g, "bloom", p + Vector3.up * 0.38f, 0.32f, ZooMat.Solid(cols[i % cols.Length])).transform.localScale = new Vector3(0.38f, 0.18f, 0.38f);
            }
        }

        // ---------- water ----------

        void BuildLake(Transform t, ZooWaterDef l)
        {
            Transform g = B.Group("lake", t).transform;
            Vector2 c = new Vector2(l.x, l.z);

            // With an island, the water starts 1.4 m out from it, under the beach, which runs from
            // 0.9 to 1.55 m. Without one it is a full disc.
            Solid(g, "water", Annulus(c, l.island > 0f ? l.island + 1.4f : 0f, l.radius, 0f, 360f,
                  0.07f, ZooTex.Tile("water")), ZooTex.Mat("water"));

            // stone rim with a cap, left open where bridges land
            Material post = ZooMat.Solid(new Color(0.6f, 0.58f, 0.53f));
            Material cap = ZooMat.Solid(new Color(0.74f, 0.72f, 0.67f));
            // About one rim stone per 2 m of circumference, never fewer than 24.
            int seg = Mathf.Max(24, Mathf.RoundToInt(Mathf.PI * 2f * l.radius / 2f));
            for (int i = 0; i < seg; i++)
            {
                float a0 = i * Mathf.PI * 2f / seg, a1 = (i + 1) * Mathf.PI * 2f / seg;
                Vector2 p0 = c + new Vector2(Mathf.Sin(a0), Mathf.Cos(a0)) * (l.radius + 0.25f);
                Vector2 p1 = c + new Vector2(Mathf.Sin(a1), Mathf.Cos(a1)) * (l.radius + 0.25f);
                Vector2 m = (p0 + p1) * 0.5f;
                // A rim chord is left out when its midpoint lies on a bridge, with the bridge band
                // shrunk 0.4 m, which leaves a gap where bridges land.
                if (OnBridge(m, -0.4f)) continue;
                Bar(g, "rim", new Vector3(p0.x, 0.18f, p0.y), new Vector3(p1.x, 0.18f, p1.y), 0.5f, 0.36f, post, true);
                Bar(g, "rimCap", new Vector3(p0.x, 0.38f, p0.y), new Vector3(p1.x, 0.38f, p1.y), 0.6f, 0.06f, cap);
            }

            if (l.island > 0f) Island(g, c, l.island);

            // reeds and boulders around the edge, lily pads on the water
            Material reed = ZooMat.Solid(new Color(0.28f, 0.42f, 0.18f));
            Material pad = ZooMat.Solid(new Color(0.2f, 0.45f, 0.18f));
            // Every other rim slot gets reeds (55%) or a boulder, at a random angle within its
            // slot and 0.9 m inside the edge.
            for (int i = 0; i < seg; i += 2)
            {
                float a = (i + (float)rng.NextDouble()) * Mathf.PI * 2f / seg;
                Vector2 p = c + new Vector2(Mathf.Sin(a), Mathf.Cos(a)) * (l.radius - 0.9f);
                if (OnBridge(p, 1f)) continue;
                if (rng.NextDouble() < 0.55) Reeds(g, p, reed);
                else B.Sphere(g, "boulder", new Vector3(p.x, 0.15f, p.y), 0.9f + (float)rng.NextDouble() * 0.7f,
                              ZooMat.Solid(new Color(0.48f, 0.46f, 0.42f))).transform.localScale = new Vector3(1.2f, 0.6f, 1f);
            }
            // Eighteen tries, and those landing on a bridge are dropped, so a lake gets at most 18
            // pads.
            for (int i = 0; i < 18; i++)
            {
                float a = (float)rng.NextDouble() * Mathf.PI * 2f;
                // Pads lie between the island's beach, or 1 m from the centre, and 1.5 m inside
                // the rim.
                float rr = Mathf.Lerp(l.island > 0f ? l.island + 2.2f : 1f, l.radius - 1.5f, (float)rng.NextDouble());
                Vector2 p = c + new Vector2(Mathf.Sin(a), Mathf.Cos(a)) * rr;
                if (OnBridge(p, 0.5f)) continue;
                B.Cylinder(g, "lily", p.x, 0.075f, p.y, 0.6f + (float)rng.NextDouble() * 0.5f, 0.02f, pad);
                if (rng.NextDouble() < 0.3)
                    B.Sphere(g, "lilyFlower", new Vector3(p.x, 0.14f, p.y), 0.16f, ZooMat.Solid(new Color(0.98f, 0.85f, 0.9f)));
            }
        }

        // an island in the middle of the lake, with a beach around it
        void Island(Transform g, Vector2 c, float r)
        {
            // a low grass mound falling to the water in three rings
            List<Vector3> v = new List<Vector3>();
            // Vertex 0 is the peak at the centre. Ring k, vertex i is at index 1 + k * n + i. The
            // first loop fans triangles from the peak to ring 0, and the second joins rings 0-1
            // and 1-2 with quads.
            List<Vector2> uv = new List<Vector2>();
            List<int> t = new List<int>();
            const int n = 32;
            v.Add(B.P(c.x, 0.6f, c.y)); uv.Add(c / 3f);
            float[] rs = { r, r + 0.7f, r + 1.5f };
            float[] ys = { 0.6f, 0.33f, 0.06f };
            for (int ring = 0; ring < 3; ring++)
                for (int i = 0; i < n; i++)
                {
                    float a = i * Mathf.PI * 2f / n;
                    // Perlin noise wobbles the two outer rings by up to ±6%, while the top ring
                    // stays round.
                    float jit = ring == 0 ? 1f : 1f + (Mathf.PerlinNoise(c.x + i * 0.4f, ring) - 0.5f) * 0.12f;
                    Vector2 p = c + new Vector2(Mathf.Sin(a), Mathf.Cos(a)) * rs[ring] * jit;
                    v.Add(B.P(p.x, ys[ring], p.y)); uv.Add(p / 3f);
                }
            for (int i = 0; i < n; i++)
                t.AddRange(new[] { 0, 1 + i, 1 + (i + 1) % n });
            for (int ring = 0; ring < 2; ring++)
                for (int i = 0; i < n; i++)
                {
                    int j = (i + 1) % n;
                    int a0 = 1 + ring * n + i, a1 = 1 + ring * n + j, b0 = a0 + n, b1 = a1 + n;
                    t.AddRange(new[] { a0, b0, a1, a1, b0, b1 });
                }
            Mesh m = ZooBuilder.UpFacing("zooIsland", v, t, uv);
            B.MeshObject(g, "floor_island", m, ZooTex.Mat("grass"), true, true);
            Solid(g, "beach", Annulus(c, r + 0.9f, r + 1.55f, 0f, 360f, 0.08f, 2f, true), ZooTex.Mat("gravel", new Color(1.1f, 1.02f, 0.85f)));
        }

        void Reeds(Transform g, Vector2 q, Material m)
        {
            // Five stems within 0.8 m of the spot, each leaning outward by 1.3 times its offset.
            // Only the first gets a cattail head.
            for (int k = 0; k < 5; k++)
            {
                float x = ((float)rng.NextDouble() - 0.5f) * 0.8f, z = ((float)rng.NextDouble() - 0.5f) * 0.8f;
                float h = 0.9f + (float)rng.NextDouble() * 0.9f;
                B.Beam(g, "reed", new Vector3(q.x + x, 0, q.y + z), new Vector3(q.x + x * 1.3f, h, q.y + z * 1.3f),
                       0.05f, m);
                if (k == 0)
                    B.Sphere(g, "cattail", new Vector3(q.x + x * 1.3f, h - 0.1f, q.y + z * 1.3f), 0.1f,
                             ZooMat.Solid(new Color(0.36f, 0.22f, 0.12f))).transform.localScale = new Vector3(0.08f, 0.25f, 0.08f);
            }
        }

        void BuildStream(Transform t, Stream s)
        {
            Transform g = B.Group("stream", t).transform;
            // The gravel bed is 1 m wider and 0.015 m lower, so it shows as a margin on both sides
            // of the water.
            Solid(g, "water", PolyStrip(s.pts, s.w, 0.07f, ZooTex.Tile("water")), ZooTex.Mat("water"));
            // a bed of gravel to read through it
            Solid(g, "bed", PolyStrip(s.pts, s.w + 1f, 0.055f, ZooTex.Tile("gravel")), ZooTex.Mat("gravel", new Color(0.85f, 0.82f, 0.75f)));

            // rocks along the banks
            Material rock = ZooMat.Solid(new Color(0.5f, 0.48f, 0.44f));
            Material rock2 = ZooMat.Solid(new Color(0.42f, 0.41f, 0.38f));
            Material reed = ZooMat.Solid(new Color(0.28f, 0.42f, 0.18f));
            // acc counts smoothed length, so a pair of bank stones comes roughly every 1.6 m
            // whatever the point spacing.
            float acc = 0f;
            for (int i = 1; i < s.pts.Count; i++)
            {
                acc += (s.pts[i] - s.pts[i - 1]).magnitude;
                if (acc < 1.6f) continue;
                acc = 0f;
                Vector2 d = (s.pts[i] - s.pts[i - 1]).normalized;
                Vector2 side = new Vector2(d.y, -d.x);
                foreach (float sgn in new float[] { -1f, 1f })
                {
                    // Stones sit 0.35 to 0.65 m beyond the water's edge, and those that would land
                    // on a bridge, path or plaza are dropped.
                    Vector2 p = s.pts[i] + side * sgn * (s.w * 0.5f + 0.35f + (float)rng.NextDouble() * 0.3f);
                    if (OnBridge(p, 0f) || OnPath(p, 0.2f) || InPlaza(p, 0.2f)) continue;
                    float z = 0.5f + (float)rng.NextDouble() * 0.6f;
                    B.Sphere(g, "bankStone", new Vector3(p.x, 0.1f, p.y), z, rng.NextDouble() < 0.5 ? rock : rock2)
                        .transform.localScale = new Vector3(z * 1.3f, z * 0.55f, z);
                    if (rng.NextDouble() < 0.18) Reeds(g, p + side * sgn * 0.6f, reed);
                }
            }

            if (s.def.falls) Falls(g, s);
        }

        // Where a stream with a `falls` flag reaches the seawall, it drops
        // down the wall into the sea with foam at the bottom.
        void Falls(Transform g, Stream s)
        {
            // Only a stream whose last point comes within 2 m of the front edge gets falls.
            Vector2 mouth = s.pts[s.pts.Count - 1];
            if (mouth.y < f.front - 2f) return;
            // Without a site there is no sea level for the falls to drop to.
            if (site == null) return;
            float seaY = (float)site.SeaY;
            float w = s.w;
            List<Vector3> top = new List<Vector3>(), bot = new List<Vector3>();
            const int n = 4;
            for (int i = 0; i <= n; i++)
            {
                float x = mouth.x - w * 0.5f + w * i / n;
                top.Add(new Vector3(x, 0.07f, f.front + 0.06f));
                // The bottom edge sits a little out from the wall, and every other column 0.1 m
                // further, so the sheet is not a flat plane.
                bot.Add(new Vector3(x, seaY - 0.2f, f.front + 0.35f + (i % 2 * 0.10f)));
            }
            // the falling water is made after the batch, with its scrolling texture
            postBatch.Add(() =>
            {
                // The group is created inside the action, so the falls are made only when the
                // caller runs postBatch.
                GameObject wall = Solid(B.Group("waterfall", null).transform, "falls",
                    Wall(top, bot, 3f), ZooTex.Falls());
                wall.AddComponent<ZooScrollUV>().speed = new Vector2(0f, 0.9f);
            });
            Bar(g, "fallsLip", new Vector3(mouth.x - w * 0.5f - 0.4f, 0.15f, f.front - 0.2f),
                new Vector3(mouth.x + w * 0.5f + 0.4f, 0.15f, f.front - 0.2f), 0.5f, 0.3f,
                ZooTex.Mat("stone"));
            Material foam = ZooMat.Glass(new Color(0.95f, 0.98f, 1f, 0.45f));
            // Seven foam pads spread evenly across the stream's width at the foot of the wall.
            for (int i = 0; i < 7; i++)
            {
                B.Sphere(g, "foam",
                    new Vector3(mouth.x - w * 0.5f + w * i / 6f, seaY + 0.1f, f.front + 0.9f + (float)rng.NextDouble()),
                    1f + (float)rng.NextDouble() * 0.7f, foam)
                    .transform.localScale = new Vector3(1.4f, 0.4f, 1.2f);
            }
        }

        // ---------- bridges ----------

        void BuildBridge(Transform t, Bridge br)
        {
            // The group is named by the bridge's id, or by its position in the list when it has
            // none.
            Transform g = B.Group("bridge_" + (string.IsNullOrEmpty(br.def.id) ? bridges.IndexOf(br).ToString() : br.def.id), t).transform;
            switch (br.def.style)
            {
                case "timber": TimberBridge(g, br); break;
                case "boardwalk": Boardwalk(g, br); break;
                case "ramp": RampBridge(g, br); break;
                default: StoneBridge(g, br); break;
            }
        }

        // height of the deck; t is 0..1 along its length
        float DeckY(Bridge br, float t)
        {
            // Every style starts 0.05 m up. A ramp eases from there to rise, which is negative
            // when it goes down. A boardwalk climbs over 2.8 m at each end and then stays flat; on
            // a 28 m boardwalk the climb is 10% of the length, so at t = 0.05 it is halfway up.
            // Other styles rise and fall as a sine, peaking at t = 0.5.
            float approach = 0.05f;
            if (br.def.style == "ramp")
                return approach + br.def.rise * Ease(t);
            if (br.def.style == "boardwalk")
            {
                float edge = Mathf.Clamp(2.8f / br.len, 0.02f, 0.45f);
                return br.def.rise * Mathf.Clamp01(Mathf.Min(t, 1f - t) / edge) + approach;
            }
            return approach + br.def.rise * Mathf.Sin(Mathf.PI * t);
        }

        // parameter range of the bridge that is out over water
        bool WaterSpan(Bridge br, out float t0, out float t1)
        {
            // Samples 61 points along the centre line and keeps the first and last that are wet.
            // Dry stretches between them stay in the span. It reports false when nothing is wet,
            // and also when only one sample is.
            const int n = 60;
            t0 = 1f; t1 = 0f;
            for (int i = 0; i <= n; i++)
            {
                float t = i / (float)n;
                Vector2 p = br.a + br.dir * (br.len * t);
                if (InWater(p, 0.3f)) { t0 = Mathf.Min(t0, t); t1 = Mathf.Max(t1, t); }
            }
            return t1 > t0;
        }

        // points along the bridge at lateral offset `off`, with `dy` metres up
        List<Vector3> Line(Bridge br, float off, float dy, int n, Func<float, float> y = null)
        {
            // With y given, that function replaces the deck height. StoneBridge uses this to trace
            // the arch.
            List<Vector3> o = new List<Vector3>();
            for (int i = 0; i <= n; i++)
            {
                float t = i / (float)n;
                Vector2 p = br.a + br.dir * (br.len * t) + br.side * off;
                o.Add(new Vector3(p.x, (y != null ? y(t) : DeckY(br, t)) + dy, p.y));
            }
            return o;
        }

        void Deck(Transform g, Bridge br, int n, string tex, bool planksAcross)
        {
            // walking surface: centre line up, the full width either side of it
            List<Vector3> v = new List<Vector3>();
            List<Vector2> uv = new List<Vector2>();
            List<int> t = new List<int>();
            float w = br.def.width;
            float tile = ZooTex.Tile(tex);
            // acc is measured along the sloping centre line, so boards and stones keep their size
            // on a steep deck.
            List<Vector3> centre = Line(br, 0f, 0f, n);
            float acc = 0f;
            for (int i = 0; i <= n; i++)
            {
                if (i > 0) acc += (centre[i] - centre[i - 1]).magnitude;
                Vector3 off = new Vector3(br.side.x, 0, br.side.y) * (w * 0.5f);
                v.Add(B.P(centre[i] - off));
                v.Add(B.P(centre[i] + off));
                if (planksAcross)
                {
                    uv.Add(new Vector2(acc / tile, 0)); uv.Add(new Vector2(acc / tile, w / tile));
                }
                else
                {
                    uv.Add(new Vector2(0, acc / tile)); uv.Add(new Vector2(w / tile, acc / tile));
                }
                if (i > 0)
                {
                    int k = v.Count - 4;
                    t.AddRange(new[] { k, k + 2, k + 1, k + 1, k + 2, k + 3 });
                }
            }
            Solid(g, "deck", ZooBuilder.UpFacing("zooDeck", v, t, uv), ZooTex.Mat(tex));

            // a fascia along each edge of the deck
            Material trim = ZooMat.Solid(tex == "boards" ? new Color(0.32f, 0.22f, 0.14f) : new Color(0.62f, 0.6f, 0.55f));
            // A 0.32 m fascia hides the deck's edge from the side.
            foreach (float side in new float[] { -1f, 1f })
                Solid(g, "fascia",
                      Wall(Line(br, side * w * 0.5f, 0f, n), Line(br, side * w * 0.5f, -0.32f, n), 2f),
                      trim);

            // invisible slabs to walk on
            for (int i = 0; i < n; i++)
                Slab(g, centre[i], centre[i + 1], w, 0.3f);
        }

        void StoneBridge(Transform g, Bridge br)
        {
            // Short 0.8 m sections, at least 8, keep the sine deck smooth.
            int n = Mathf.Max(8, Mathf.CeilToInt(br.len / 0.8f));
            float w = br.def.width;
            Deck(g, br, n, "paving", false);

            Material stone = ZooTex.Mat("stone");
            float t0, t1;
            bool water = WaterSpan(br, out t0, out t1);

            // arch clearance over the water, with a margin
            float pad = 0.6f / br.len;
            // Pads the wet span by 0.6 m at each end, converted to a fraction of the length, and
            // keeps the arch off the outer 6% at each end.
            t0 = Mathf.Max(0.06f, t0 - pad);
            t1 = Mathf.Min(0.94f, t1 + pad);
            const float baseY = 0.06f;

            // The arch is flat at 0.06 outside the span. Inside it rises as a sine, capped 0.55 m
            // under the deck's peak and at 85% of the rise. With rise 2, the deck peaks at 2.05,
            // so the cap is min(1.5, 1.7) = 1.5.
            Func<float, float> arch = t =>
            {
                if (!water || t <= t0 || t >= t1) return baseY;
                float u = (t - t0) / (t1 - t0);
                // cap the rise so the arch stays below the deck
                float rise = Mathf.Min(DeckY(br, 0.5f) - 0.55f, br.def.rise * 0.85f);
                return baseY + rise * Mathf.Sin(Mathf.PI * u);
            };

            foreach (float side in new float[] { -1f, 1f })
            {
                // a masonry spandrel wall on each side, from the arch up to the deck
                float o = side * (w * 0.5f + 0.02f);
                // The wall runs from 0.3 m under the deck down to the arch, closing the side
                // between them.
                Solid(g, "spandrel", Wall(Line(br, o, -0.3f, n), Line(br, o, 0f, n, arch), ZooTex.Tile("stone")), stone);

                // voussoirs along the arch
                if (water)
                {
                    const int ribs = 14;
                    for (int i = 0; i < ribs; i++)
                    {
                        float u0 = Mathf.Lerp(t0, t1, (float)i / ribs);
                        float u1 = Mathf.Lerp(t0, t1, (float)(i + 1) / ribs);
                        Vector2 p0 = br.a + br.dir * (br.len * u0) + br.side * (o + side * 0.05f);
                        Vector2 p1 = br.a + br.dir * (br.len * u1) + br.side * (o + side * 0.05f);
                        Bar(g, "voussoir", new Vector3(p0.x, arch(u0) + 0.12f, p0.y), new Vector3(p1.x, arch(u1) + 0.12f, p1.y),
                            0.12f, 0.3f, ZooMat.Solid(new Color(0.80f, 0.77f, 0.70f)));
                    }
                }

                // parapet on top with its coping
                float po = side * (w * 0.5f + 0.18f);
                // The same parapet as the ramp, on a 1.27 m bar spanning 0.32 m below to 0.95 m
                // above the deck.
                List<Vector3> top = Line(br, po, 0.95f, n), inner = Line(br, po, -0.32f, n);
                for (int i = 0; i < n; i++)
                {
                    Vector3 mid = (top[i] + inner[i]) * 0.5f, mid2 = (top[i + 1] + inner[i + 1]) * 0.5f;
                    Bar(g, "parapet", mid, mid2, 0.36f, 1.27f, ZooMat.Solid(new Color(0.64f, 0.61f, 0.55f)), true);
                    Bar(g, "coping", top[i] + Vector3.up * 0.05f, top[i + 1] + Vector3.up * 0.05f,
                        0.48f, 0.10f, ZooMat.Solid(new Color(0.82f, 0.8f, 0.75f)));
                }

                // piers at the abutments with a lantern on each
                foreach (float at in new float[] { 0f, 1f })
                {
                    // Each pier stands 0.3 m beyond its end of the bridge, on the parapet line.
                    Vector2 p = br.a + br.dir * (br.len * at) + br.side * po - br.dir * (at == 0f ? 0.3f : -0.3f);
                    B.Box(g, "pier", p.x, 0.7f, p.y, 0.7f, 1.4f, 0.7f, ZooMat.Solid(new Color(0.7f, 0.67f, 0.61f)), true);
                    B.Box(g, "pierCap", p.x, 1.45f, p.y, 0.85f, 0.12f, 0.85f, ZooMat.Solid(new Color(0.84f, 0.82f, 0.77f)));
                    B.Box(g, "lantern", p.x, 1.75f, p.y, 0.3f, 0.45f, 0.3f, ZooMat.Glow(ZooMat.Lamp));
                    B.Box(g, "lanternCap", p.x, 2.02f, p.y, 0.4f, 0.08f, 0.4f, ZooMat.Solid(ZooMat.Dark));
                }
            }

            // the arch's underside, a stone barrel between the spandrels
            if (water)
            {
                // Two vertices per step across the full width at arch height form the barrel's
                // underside, two-sided so it shows from below.
                List<Vector3> v = new List<Vector3>();
                List<int> t = new List<int>();
                List<Vector2> uv = new List<Vector2>();
                const int steps = 16;
                for (int i = 0; i <= steps; i++)
                {
                    float u = Mathf.Lerp(t0, t1, (float)i / steps);
                    Vector2 p = br.a + br.dir * (br.len * u);
                    foreach (float side in new float[] { -1f, 1f })
                    {
                        Vector2 q = p + br.side * (side * (w * 0.5f + 0.02f));
                        v.Add(B.P(q.x, arch(u), q.y));
                        uv.Add(new Vector2(side > 0 ? (w / 2.5f) : 0f, u * br.len / 2.5f));
                    }
                    if (i > 0)
                    {
                        int c = v.Count - 4;
                        t.AddRange(new[] { c, c + 2, c + 1, c + 1, c + 2, c + 3 });
                    }
                }
                Solid(g, "barrel", ZooBuilder.TwoSided("zooBarrel", v, t, uv), stone);
            }
        }

        void TimberBridge(Transform g, Bridge br)
        {
            // Short 0.7 m sections, at least 10, for the timber style.
            int n = Mathf.Max(10, Mathf.CeilToInt(br.len / 0.7f));
            float w = br.def.width;
            Deck(g, br, n, "boards", true);

            Material rope = ZooMat.Solid(new Color(0.62f, 0.12f, 0.08f));      // shime-red
            Material wood = ZooMat.Solid(new Color(0.24f, 0.16f, 0.10f));
            Material gold = ZooMat.Solid(new Color(0.85f, 0.66f, 0.25f));

            foreach (float side in new float[] { -1f, 1f })
            {
                // Rails sit 0.08 m inside the deck edge, and the stringers 0.3 m inside it and
                // 0.45 m below.
                float o = side * (w * 0.5f - 0.08f);
                List<Vector3> rail = Line(br, o, 0f, n), top = Line(br, o, 1f, n);
                List<Vector3> mid = Line(br, o, 0.5f, n);
                List<Vector3> string_ = Line(br, side * (w * 0.5f - 0.3f), -0.45f, n);

                for (int i = 0; i < n; i++)
                {
                    Bar(g, "rail", top[i], top[i + 1], 0.12f, 0.1f, rope, true);
                    Bar(g, "midRail", mid[i], mid[i + 1], 0.07f, 0.07f, rope);
                    Bar(g, "stringer", string_[i], string_[i + 1], 0.25f, 0.35f, wood);
                }

                // balusters about every metre, with a gilt finial and a post at each end
                int every = Mathf.Max(1, Mathf.RoundToInt(n / (br.len / 1.1f)));
                for (int i = 0; i <= n; i += every)
                {
                    B.Beam(g, "baluster", rail[i], top[i] + Vector3.up * 0.05f, 0.11f, rope);
                    // The first baluster and the last one sampled, which can be short of index n,
                    // get a post and a gilt finial.
                    if (i == 0 || i + every > n)
                    {
                        B.Sphere(g, "giboshi", top[i] + Vector3.up * 0.22f, 0.24f, gold);
                        B.Beam(g, "post", rail[i] - Vector3.up * 0.4f, top[i] + Vector3.up * 0.1f, 0.18f, rope);
                    }
                }
            }

            // crossbeams under the deck
            List<Vector3> beam = Line(br, 0f, -0.45f, n);
            // A crossbeam under every second deck vertex.
            for (int i = 0; i <= n; i += 2)
            {
                Vector3 half = new Vector3(br.side.x, 0, br.side.y) * (w * 0.5f);
                Bar(g, "crossBeam", beam[i] - half, beam[i] + half, 0.16f, 0.2f, wood);
            }

            // two pairs of legs down to the ground
            foreach (float at in new float[] { 0.18f, 0.82f })
            {
                foreach (float side in new float[] { -1f, 1f })
                {
                    // Legs stand 0.3 m inside the edges at 18% and 82% of the length and run from
                    // the ground to 0.4 m under the deck.
                    Vector2 p = br.a + br.dir * (br.len * at) + br.side * (side * (w * 0.5f - 0.3f));
                    B.Beam(g, "leg", new Vector3(p.x, 0, p.y), new Vector3(p.x, DeckY(br, at) - 0.4f, p.y), 0.22f, wood);
                }
            }
        }

        void Boardwalk(Transform g, Bridge br)
        {
            // One section per metre, at least 8.
            int n = Mathf.Max(8, Mathf.CeilToInt(br.len / 1.0f));
            float w = br.def.width;
            Deck(g, br, n, "boards", true);

            Material post = ZooMat.Solid(new Color(0.36f, 0.26f, 0.17f));
            Material rope = ZooMat.Solid(new Color(0.72f, 0.64f, 0.48f));

            // which side faces the lake, if the boardwalk runs beside one
            Vector2 mid = (br.a + br.b) * 0.5f;
            // Defaults to +side. When more than one lake lies within its radius plus 3 m of the
            // midpoint, the last one decides.
            float lakeSide = 1f;
            foreach (ZooWaterDef l in lakes)
                if ((mid - new Vector2(l.x, l.z)).magnitude < l.radius + 3f)
                    lakeSide = Vector2.Dot(new Vector2(l.x, l.z) - mid, br.side) > 0f ? 1f : -1f;

            // posts and rails on both sides, with a gap in the middle of the
            // lake side that opens onto the bay deck
            float gapA = 0.5f - 2.2f / br.len, gapB = 0.5f + 2.2f / br.len;
            foreach (float side in new float[] { -1f, 1f })
            {
                float o = side * (w * 0.5f - 0.06f);
                List<Vector3> bot = Line(br, o, 0f, n), top = Line(br, o, 0.95f, n), midLine = Line(br, o, 0.5f, n);
                // Rails and ropes leave out any section that overlaps the 4.4 m gap on the lake
                // side. Posts are left out only strictly inside it.
                for (int i = 0; i <= n; i++)
                {
                    float t = i / (float)n;
                    bool open = side == lakeSide && t > gapA && t < gapB;
                    if (i % 2 == 0 && !open) B.Beam(g, "post", bot[i], top[i] + Vector3.up * 0.06f, 0.13f, post);
                    if (i < n && !(side == lakeSide && t + 1f / n > gapA && t < gapB))
                    {
                        Bar(g, "rail", top[i], top[i + 1], 0.1f, 0.08f, post, true);
                        Bar(g, "rope", midLine[i], midLine[i + 1], 0.04f, 0.04f, rope);
                    }
                    // piles every third bay where the deck is raised
                    if (i % 3 == 0 && DeckY(br, t) > 0.2f)
                    {
                        // Piles stand on every third vertex where the deck is more than 0.2 m up,
                        // reaching from the ground to just under the deck.
                        Vector2 p = br.a + br.dir * (br.len * t) + br.side * (side * (w * 0.5f - 0.1f));
                        B.Cylinder(g, "pile", p.x, 0f, p.y, 0.22f, DeckY(br, t) - 0.05f, post);
                    }
                }
            }

            // a small deck out over the lake with a bench
            float deckY = DeckY(br, 0.5f);
            // The bay deck is centred 1.5 m beyond the lake-side edge. It is 3 m deep and 4.4 m
            // along the bridge, the same length as the gap in the rails.
            Vector2 pad = mid + br.side * lakeSide * (w * 0.5f + 1.5f);
            // The heading of dir, measured from +z toward +x. Adding 90° turns the box so its long
            // side runs along the bridge.
            float yaw = Mathf.Atan2(br.dir.x, br.dir.y) * Mathf.Rad2Deg;
            B.Box(g, "bayDeck", pad.x, deckY - 0.15f, pad.y, 3f, 0.3f, 4.4f, ZooTex.Mat("boards"), true, false, yaw + 90f);
            // The outer rail is 1.45 m out from the pad's centre, near its far edge, and runs 2.2
            // m each way along the bridge.
            Vector2 edge = pad + br.side * lakeSide * 1.45f;
            Bar(g, "bayRail", new Vector3(edge.x - br.dir.x * 2.2f, deckY + 0.95f, edge.y - br.dir.y * 2.2f), new Vector3(edge.x + br.dir.x * 2.2f, deckY + 0.95f, edge.y + br.dir.y * 2.2f), 0.1f, 0.08f, post, true);
            foreach (float e in new float[] { -1f, 1f })
            {
                // The side rails run from the deck edge at ±2.2 m out 3 m, each ending on a post
                // that reaches the ground.
                Vector2 corner = mid + br.dir * e * 2.2f + br.side * lakeSide * (w * 0.5f), far = corner + br.side * lakeSide * 3f;
                Bar(g, "bayRail", new Vector3(corner.x, deckY + 0.95f, corner.y), new Vector3(far.x, deckY + 0.95f, far.y), 0.1f, 0.08f, post, true);
                B.Beam(g, "bayPost", new Vector3(far.x, 0, far.y), new Vector3(far.x, deckY + 1.0f, far.y), 0.15f, post);
            }
            // a bench for the view
            Prop(g, f.propBench, pad.x - br.side.x * lakeSide * 0.4f, pad.y - br.side.y * lakeSide * 0.4f,
                 Mathf.Atan2(-br.side.x * lakeSide, -br.side.y * lakeSide) * Mathf.Rad2Deg + 180f, 1f, false, deckY, "bench");
        }

        // ---------- props ----------

        // a model from the game database, or a built template when it is missing
        GameObject Prop(Transform parent, string model, float x, float z, float yaw, float scale,
                        bool collide, float y = 0f, string fallback = null)
        {
            // The game's model database is tried first. A missing or failed model falls back to
            // the named built template, and without either the call returns null and places
            // nothing.
            GameObject prefab = null;
            if (!string.IsNullOrEmpty(model))
                prefab = GameDatabase.Instance != null ? GameDatabase.Instance.GetModelPrefab(model) : null;
            if (prefab == null && fallback != null) prefab = Template(fallback);
            if (prefab == null) return null;

            // The clone is activated because the templates live in an inactive container.
            GameObject o = UnityEngine.Object.Instantiate(prefab);
            o.SetActive(true);
            o.transform.SetParent(parent, false);
            o.transform.localPosition = B.P(x, y, z);
            // a mirrored group flips the winding; compensate in yaw and scale
            o.transform.localRotation = Quaternion.Euler(0f, yaw * B.sx, 0f);
            o.transform.localScale = new Vector3(B.sx < 0f ? -scale : scale, scale, scale);

            // Without collide, every collider on the clone is removed. With it, each one is moved
            // to layer 15, enabled, and registered in the builder's collider list and in
            // Geo.ProbeIgnore.
            foreach (Collider c in o.GetComponentsInChildren<Collider>(true))
            {
                if (!collide) { UnityEngine.Object.Destroy(c); continue; }
                c.gameObject.layer = 15;
                c.enabled = true;
                B.colliders.Add(c);
                Geo.ProbeIgnore.Add(c);
            }
            return o;
        }

        // Templates are built once under a hidden container, then cloned for
        // each spot.
        GameObject Template(string kind)
        {
            // Each template is made on first request and cached in its field. Unknown kinds give
            // null.
            switch (kind)
            {
                case "lamp": return tplLamp ?? (tplLamp = MakeLamp());
                case "bench": return tplBench ?? (tplBench = MakeBench());
                case "bin": return tplBin ?? (tplBin = MakeBin());
                default: return null;
            }
        }

        GameObject Tpl(string name)
        {
            // Relies on Build having created the templates container.
            GameObject o = new GameObject(name);
            o.transform.SetParent(templates, false);
            return o;
        }

        static GameObject Prim(Transform parent, PrimitiveType t, Vector3 pos, Vector3 scale, Material m,
                               Quaternion? rot = null)
        {
            // Primitives here are purely visual, so the default collider is destroyed, which
            // happens at the end of the frame. The shared material is assigned directly.
            GameObject o = GameObject.CreatePrimitive(t);
            UnityEngine.Object.Destroy(o.GetComponent<Collider>());
            o.transform.SetParent(parent, false);
            o.transform.localPosition = pos;
            o.transform.localScale = scale;
            if (rot != null) o.transform.localRotation = rot.Value;
            o.GetComponent<Renderer>().sharedMaterial = m;
            return o;
        }

        GameObject MakeLamp()
        {
            // Base, collar, post, top plate, glowing lantern, a two-panel iron cage, cap, a 45°
            // turned finial block and a ball, stacked from the ground up to about 4.4 m.
            GameObject root = Tpl("lampTpl");
            Transform t = root.transform;
            Material iron = ZooMat.Solid(new Color(0.13f, 0.17f, 0.15f));
            Prim(t, PrimitiveType.Cylinder, new Vector3(0, 0.25f, 0), new Vector3(0.34f, 0.25f, 0.34f), iron);
            Prim(t, PrimitiveType.Cylinder, new Vector3(0, 0.6f, 0), new Vector3(0.22f, 0.12f, 0.22f), iron);
            Prim(t, PrimitiveType.Cylinder, new Vector3(0, 2.1f, 0), new Vector3(0.10f, 1.5f, 0.10f), iron);
            Prim(t, PrimitiveType.Cylinder, new Vector3(0, 3.55f, 0), new Vector3(0.20f, 0.05f, 0.20f), iron);
            // the lantern: a glowing block in an iron cage, with a cap
            Prim(t, PrimitiveType.Cube, new Vector3(0, 3.85f, 0), new Vector3(0.36f, 0.50f, 0.36f), ZooMat.Glow(ZooMat.Lamp));
            // The scale set here replaces the one passed in, so both cage panels end up thin in x.
            // The 0° and 90° turns make them cross.
            foreach (float ry in new float[] { 0f, 90f })
                Prim(t, PrimitiveType.Cube, new Vector3(0, 3.85f, 0), new Vector3(0.42f, 0.52f, 0.04f), iron, Quaternion.Euler(0, ry, 0)).transform.localScale = new Vector3(0.04f, 0.52f, 0.42f);
            Prim(t, PrimitiveType.Cube, new Vector3(0, 4.14f, 0), new Vector3(0.50f, 0.08f, 0.50f), iron);
            Prim(t, PrimitiveType.Cube, new Vector3(0, 4.25f, 0), new Vector3(0.30f, 0.14f, 0.30f), iron, Quaternion.Euler(0, 45f, 0));
            Prim(t, PrimitiveType.Sphere, new Vector3(0, 4.38f, 0), new Vector3(0.10f, 0.10f, 0.10f), iron);
            return root;
        }

        GameObject MakeBench()
        {
            // A bench 1.8 m long along x, with seat slats across z and a back tilted 10°, on iron
            // legs at both ends.
            GameObject root = Tpl("benchTpl");
            Transform t = root.transform;
            Material iron = ZooMat.Solid(new Color(0.13f, 0.17f, 0.15f));
            Material wood = ZooMat.Solid(new Color(0.5f, 0.35f, 0.2f));
            foreach (float x in new float[] { -0.8f, 0.8f })
            {
                Prim(t, PrimitiveType.Cube, new Vector3(x, 0.22f, -0.15f), new Vector3(0.06f, 0.44f, 0.06f), iron);
                Prim(t, PrimitiveType.Cube, new Vector3(x, 0.45f, 0.12f), new Vector3(0.06f, 0.90f, 0.06f), iron, Quaternion.Euler(-10f, 0, 0));
                Prim(t, PrimitiveType.Cube, new Vector3(x, 0.62f, -0.10f), new Vector3(0.06f, 0.05f, 0.45f), iron);
            }
            for (int i = 0; i < 4; i++)
                Prim(t, PrimitiveType.Cube, new Vector3(0, 0.45f, -0.25f + i * 0.12f), new Vector3(1.8f, 0.04f, 0.09f), wood);
            for (int i = 0; i < 3; i++)
                Prim(t, PrimitiveType.Cube, new Vector3(0, 0.62f + i * 0.14f, 0.14f + i * 0.025f), new Vector3(1.8f, 0.09f, 0.035f), wood, Quaternion.Euler(-10f, 0, 0));
            return root;
        }

        GameObject MakeBin()
        {
            GameObject root = Tpl("binTpl");
            Transform t = root.transform;
            Material iron = ZooMat.Solid(new Color(0.12f, 0.28f, 0.2f));
            // A cylinder bin with a dark lid ring on top.
            Prim(t, PrimitiveType.Cylinder, new Vector3(0, 0.42f, 0), new Vector3(0.46f, 0.42f, 0.46f), iron);
            Prim(t, PrimitiveType.Cylinder, new Vector3(0, 0.88f, 0), new Vector3(0.52f, 0.04f, 0.52f), ZooMat.Solid(new Color(0.13f, 0.17f, 0.15f)));
            return root;
        }

        // the most hand-built trees the grounds will get
        const int TreeCap = 170;

        // kind: 0 palm, 1 broadleaf, 2 blossom shrub
        void Tree(Transform parent, float x, float z, int kind, float y0 = 0f)
        {
            // the catalogue's own tree model before the hand-built ones
            if (treeCount >= TreeCap) return;
            // The catalogue model comes first, and when it loads the tree is not counted toward
            // TreeCap. Only hand-built trees raise treeCount, but once the cap is reached the
            // check above stops catalogue trees as well.
            if (!string.IsNullOrEmpty(f.propTree)
                && Prop(parent, f.propTree, x, z, (float)rng.NextDouble() * 360f,
                        0.8f + (float)rng.NextDouble() * 0.4f, false, y0) != null)
                return;
            treeCount++;
            // An overall size factor from 0.8 to 1.25.
            float s = 0.8f + (float)rng.NextDouble() * 0.45f;
            Material trunk = ZooMat.Solid(new Color(0.42f, 0.34f, 0.26f));
            Color[] greens = { new Color(0.2f, 0.4f, 0.16f), new Color(0.26f, 0.46f, 0.18f),
                               new Color(0.17f, 0.34f, 0.15f) };
            Material leaf = ZooMat.Solid(greens[rng.Next(greens.Length)]);

            // The palm's lean grows with the square of height, so the trunk curves. Its top ends
            // 0.7 to 1.7 m to one side.
            if (kind == 0)
            {
                // palm: a curved stem of segments with a crown of fronds
                float dir = (float)rng.NextDouble() * Mathf.PI * 2f;
                float lean = 0.35f + (float)rng.NextDouble() * 0.5f;
                Vector3 prev = new Vector3(x, y0, z);
                int trunkSegs = 6;
                float h = 6.5f * s;
                for (int i = 1; i <= trunkSegs; i++)
                {
                    float frac = (float)i / trunkSegs;
                    Vector3 cur = new Vector3(x + Mathf.Sin(dir) * lean * frac * frac * 2f, y0 + h * frac, z + Mathf.Cos(dir) * lean * frac * frac * 2f);
                    B.Beam(parent, "palmTrunk", prev, cur, 0.32f - frac * 0.1f, trunk);
                    prev = cur;
                }
                Material frond = ZooMat.Solid(new Color(0.22f, 0.44f, 0.16f));
                // Eight fronds, 45° apart with up to 0.3 radians of jitter. Each is two flattened
                // beams that rise to a midpoint and then droop to the tip.
                for (int k = 0; k < 8; k++)
                {
                    float a = k * Mathf.PI / 4f + (float)rng.NextDouble() * 0.3f;
                    Vector3 tip = new Vector3(Mathf.Sin(a), 0, Mathf.Cos(a));
                    Vector3 mid = prev + tip * 1.4f * s + Vector3.up * 0.45f;
                    Vector3 end = prev + tip * 2.8f * s - Vector3.up * 0.6f;
                    GameObject f1 = B.Beam(parent, "frond", prev, mid, 0.10f, frond);
                    if (f1) f1.transform.localScale = new Vector3(0.75f * s, 0.05f, f1.transform.localScale.z);
                    GameObject f2 = B.Beam(parent, "frond", mid, end, 0.10f, frond);
                    if (f2) f2.transform.localScale = new Vector3(0.55f * s, 0.05f, f2.transform.localScale.z);
                }
                for (int k = 0; k < 3; k++)
                    B.Sphere(parent, "coconut", prev + new Vector3(Mathf.Sin(k * 2.1f) * 0.25f, -0.3f,
                             Mathf.Cos(k * 2.1f) * 0.25f), 0.24f, ZooMat.Solid(new Color(0.35f, 0.28f, 0.12f)));
            }
            else if (kind == 1)
            {
                // Three overlapping crowns on a 2.6 m trunk at different angles and heights. The
                // middle one takes a second shade.
                float trunkH = 2.6f * s;
                B.Cylinder(parent, "trunk", x, y0, z, 0.32f * s, trunkH, trunk);
                for (int i = 0; i < 3; i++)
                {
                    float a = i * 2.1f + (float)rng.NextDouble();
                    GameObject o = B.Sphere(parent, "crown",
                        new Vector3(x + Mathf.Sin(a) * 0.9f * s, y0 + trunkH + 0.6f * s + i * 0.35f * s,
                                    z + Mathf.Cos(a) * 0.9f * s), 2.6f * s, i == 1 ? ZooMat.Solid(greens[(i + 1) % 3]) : leaf);
                    o.transform.localScale = new Vector3(2.7f * s, 2.0f * s, 2.5f * s);
                }
            }
            else
            {
                // low shrub with pink or mustard blossoms
                Material[] blossoms = { ZooMat.Solid(rng.NextDouble() < 0.5
                    ? new Color(0.88f, 0.30f, 0.50f) : new Color(0.95f, 0.75f, 0.3f)) };
                // Three low bushes around the spot, each with a blossom, all in one of two colours
                // chosen per shrub.
                for (int i = 0; i < 3; i++)
                {
                    float a = i * 2.1f;
                    B.Sphere(parent, "shrub", new Vector3(x + Mathf.Sin(a) * 0.4f, y0 + 0.5f, z + Mathf.Cos(a) * 0.4f),
                             1.1f * s, leaf).transform.localScale = new Vector3(1.2f * s, 0.9f * s, 1.1f * s);
                    B.Sphere(parent, "blossom", new Vector3(x + Mathf.Sin(a) * 0.55f, y0 + 0.85f, z + Mathf.Cos(a) * 0.55f),
                             0.35f, blossoms[0]);
                }
            }
        }

        // ---------- street furniture ----------

        void Furnish(Transform t)
        {
            // Places lamps, benches and bins along runs, rings and plazas, then scatters trees.
            // Each spot must pass Blocked and Crowded and is then claimed, so earlier placements
            // push later ones aside. Straight runs go first, so they get the first pick of spots.
            Transform g = B.Group("furniture", t).transform;

            // ---- along every straight path: lamps each side, benches and bins ----
            foreach (Seg s in segs)
            {
                // Runs under 8 m get nothing.
                if (s.len < 8f) continue;
                // boardwalks get lamps and trees but no benches
                bool planks = s.def.style == "boardwalk" || s.def.style == "boards";

                // side flips after each lamp, so lamps alternate from one side of the path to the
                // other.
                float side = 1f;
                if (s.def.lamps)
                {
                    // Lamps go every 16 m from 6 m in, stopping 3 m short of the end. A 50 m run
                    // gets lamps at 6, 22 and 38. A blocked spot tries the opposite side once
                    // before giving up.
                    for (float along = 6f; along < s.len - 3f; along += 16f, side = -side)
                    {
                        Vector2 p = s.a + s.dir * along + s.side * side * (s.w * 0.5f + 0.55f);
                        if (Blocked(p, 0.35f) || Crowded(p, 1.5f))
                        {
                            p = s.a + s.dir * along - s.side * side * (s.w * 0.5f + 0.55f);
                            if (Blocked(p, 0.35f) || Crowded(p, 1.5f)) continue;
                        }
                        Claim(p, 1f);
                        lampCount++;
                        Prop(g, f.propLamp, p.x, p.y, 0, 1f, false, 0, "lamp");
                    }
                }

                if (s.def.benches && !planks)
                {
                    for (float along = 13f; along < s.len - 5f; along += 24f)
                    {
                        // The side flips every 24 m: along 13 gives -1, 37 gives +1, and 61 gives
                        // -1 again.
                        float edge = ((int)(along / 24f)) % 2 == 0 ? -1f : 1f;
                        Vector2 p = s.a + s.dir * along + s.side * edge * (s.w * 0.5f + 0.75f);
                        if (Blocked(p, 0.5f) || Crowded(p, 1.4f)) continue;
                        Claim(p, 1.2f);
                        benchCount++;
                        // The bench faces across the path. Its yaw goes to the prop and into
                        // benchSpots, with the yaw in z.
                        Vector2 face = -s.side * edge;
                        float yaw = Mathf.Atan2(-face.x, -face.y) * Mathf.Rad2Deg;
                        Prop(g, f.propBench, p.x, p.y, yaw, 1f, false, 0, "bench");
                        benchSpots.Add(new Vector3(p.x, p.y, yaw));

                        // A bin goes 1.5 m further along from the bench when that spot is free.
                        Vector2 bin = p + s.dir * 1.5f;
                        if (!Blocked(bin, 0.2f) && !Crowded(bin, 0.5f))
                        {
                            Claim(bin, 0.5f);
                            Prop(g, f.propBin, bin.x, bin.y, 0, 1f, false, 0, "bin");
                        }
                    }
                }

                // paired trees up the verges, wherever nothing else stands
                if (s.def.trees)
                {
                    // Pairs of trees go every 9 to 13 m, 2.6 to 3.8 m beyond the edge, with 30%
                    // dropped at random. The kinds come out as 55% palm, 31.5% broadleaf and 13.5%
                    // shrub.
                    for (float along = 4f; along < s.len - 2f; along += 9f + (float)rng.NextDouble() * 4f)
                    {
                        foreach (float sgn in new float[] { -1f, 1f })
                        {
                            Vector2 p = s.a + s.dir * along + s.side * sgn * (s.w * 0.5f + 2.6f + (float)rng.NextDouble() * 1.2f);
                            if (Blocked(p, 1.6f) || Crowded(p, 2.2f)) continue;
                            if (rng.NextDouble() < 0.3) continue;
                            Claim(p, 2f);
                            Tree(g, p.x, p.y, rng.NextDouble() < 0.55 ? 0 : (rng.NextDouble() < 0.7 ? 1 : 2));
                        }
                    }
                }
            }

            // ---- around the rings ----
            foreach (Ring r in rings)
            {
                if (!r.def.lamps && !r.def.benches) continue;
                float len = 2f * Mathf.PI * r.r;
                // About one slot per 15 m of the centre circle, never fewer than 4. A 20 m radius
                // gives round(8.4) = 8.
                int items = Mathf.Max(4, Mathf.RoundToInt(len / 15f));
                for (int i = 0; i < items; i++)
                {
                    // Slots are offset half a step so the first does not sit at angle 0.
                    float th = (i + 0.5f) * Mathf.PI * 2f / items;
                    Vector2 dir = new Vector2(Mathf.Sin(th), Mathf.Cos(th));
                    Vector2 outside = r.hub + dir * (r.r + r.w * 0.5f + 0.55f);
                    // Lamps stand 0.55 m outside the ring's outer edge.
                    if (r.def.lamps && !Blocked(outside, 0.3f) && !Crowded(outside, 1.5f))
                    {
                        Claim(outside, 1f);
                        lampCount++;
                        Prop(g, f.propLamp, outside.x, outside.y, 0, 1f, false, 0, "lamp");
                    }
                    // Odd slots also get a bench, 0.12 radians further round and 0.8 m out, turned
                    // to face the hub.
                    if (r.def.benches && (i & 1) == 1)
                    {
                        Vector2 b = r.hub + new Vector2(Mathf.Sin(th + 0.12f), Mathf.Cos(th + 0.12f)) * (r.r + r.w * 0.5f + 0.8f);
                        // continue skips to the next slot; the lamp for this slot has already been
                        // placed.
                        if (Blocked(b, 0.5f) || Crowded(b, 1.4f)) continue;   // something is already there
                        Claim(b, 1.2f);
                        benchCount++;
                        Vector2 out0 = -dir;
                        Prop(g, f.propBench, b.x, b.y, Mathf.Atan2(-out0.x, -out0.y) * Mathf.Rad2Deg, 1f, false, 0, "bench");
                        benchSpots.Add(new Vector3(b.x, b.y, Mathf.Atan2(-out0.x, -out0.y) * Mathf.Rad2Deg));
                    }
                }
            }

            // ---- plazas: benches and lamps around the edge ----
            foreach (Plaza z in plazas)
            {
                // Plazas over 5 m across the radius get six slots, the rest four, each 0.9 m
                // inside the edge.
                int seats = z.r > 5f ? 6 : 4;
                for (int i = 0; i < seats; i++)
                {
                    float th = (i + 0.5f) * Mathf.PI * 2f / seats;
                    Vector2 dir = new Vector2(Mathf.Sin(th), Mathf.Cos(th));
                    Vector2 p = z.c + dir * (z.r - 0.9f);
                    if (OnPath(p, 0.6f) || Crowded(p, 1.2f) || InBuilding(p, 0.5f)) continue;
                    Claim(p, 1.2f);
                    // Even slots get benches, but only when the radius is over 4.5 m, so a small
                    // plaza gets lamps in every free slot.
                    if ((i & 1) == 0 && z.r > 4.5f)
                    {
                        benchCount++;
                        Prop(g, f.propBench, p.x, p.y, Mathf.Atan2(dir.x, dir.y) * Mathf.Rad2Deg, 1f, false, 0, "bench");
                    }
                    else
                    {
                        lampCount++;
                        Prop(g, f.propLamp, p.x, p.y, 0, 1f, false, 0, "lamp");
                    }
                }
            }

            // ---- the grounds' own trees, sparse so the paving reads through ----
            for (float x = -f.halfWidth + 6f; x < f.halfWidth - 6f; x += 13f)
                for (float z = -f.back + 6f; z < f.front - 6f; z += 13f)
                {
                    // Grid cells 13 m apart, 6 m in from every edge. 45% are skipped, and the rest
                    // are jittered up to 4 m each way.
                    if (rng.NextDouble() < 0.45) continue;
                    Vector2 p = new Vector2(x + ((float)rng.NextDouble() - 0.5f) * 8f,
                                            z + ((float)rng.NextDouble() - 0.5f) * 8f);
                    // The wide clearances keep these trees well away from paths and props.
                    if (Blocked(p, 2.5f) || Crowded(p, 3f)) continue;
                    Claim(p, 2.5f);
                    // The kinds come out as 60% palm, 30% broadleaf and 10% shrub. About 40% also
                    // get a round grass patch of 2.2 to 3.2 m radius.
                    Tree(g, p.x, p.y, rng.NextDouble() < 0.6 ? 0 : (rng.NextDouble() < 0.75 ? 1 : 2));
                    if (rng.NextDouble() < 0.4)
                        Solid(g, "lawn", Annulus(p, 0f, 2.2f + (float)rng.NextDouble(), 0f, 360f, 0.03f,
                                                 ZooTex.Tile("grass"), true), ZooTex.Mat("grass"));
                }
        }
    }
}
