using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Daltarex
{
    // Xenozoo walk-path visitors: stylised little toy figures strolling the
    // grounds between exhibits, more of them by day than by night. Purely
    // decorative: no colliders, few objects, one shared palette material and
    // meshes cached per outfit. Keepers make rounds of the exhibit stops, and
    // a feeding draws nearby visitors over to watch.

    public class ZooVisitors : MonoBehaviour
    {
        public static int OnGrounds { get; private set; }

        ZooBuilder B;
        ZooGrounds.WalkGraph G;
        ZooSite site;
        Func<Vector2, float> walkY;
        int[] towardGate;
        float spawnTimer, targetTimer;
        int target;
        const int Cells = 8; // toy sprite sheet: 8x8 colour cells

        // benches the little people can walk to and sit on
        readonly List<Vector3> benches = new List<Vector3>();
        readonly List<Vector4> stops = new List<Vector4>(); // x,y of the information sign, z,w of the animal
        int gate = -1;

        static Material palette;
        static Texture2D paletteTex;
        static Mesh cube, sphere, cyl;

        // One body mesh per distinct outfit, each part's vertices given the UV
        // of its colour cell, so every part of every figure takes its colour
        // from the shared palette texture.
        class Part
        {
            public Mesh m;
            public Matrix4x4 t;
            public int col;

            public Part(Mesh m, Vector3 p, Vector3 s, int col, Vector3? e = null)
            {
                this.m = m;
                t = Matrix4x4.TRS(p, Quaternion.Euler(e ?? Vector3.zero), s);
                this.col = col;
            }
        }

        static readonly Color[] Pal =
        {
            new Color(0.56f, 0.78f, 0.33f), Color.white,
            new Color(0.05f, 0.05f, 0.05f), new Color(0.20f, 0.17f, 0.14f), // eyes, shoes
            new Color(0.90f, 0.90f, 0.88f), new Color(0.85f, 0.45f, 0.12f), // shirts
            new Color(0.20f, 0.42f, 0.75f), new Color(0.80f, 0.20f, 0.22f), // shirts
            new Color(0.95f, 0.80f, 0.25f), new Color(0.30f, 0.60f, 0.35f),
            new Color(0.55f, 0.30f, 0.65f), new Color(0.20f, 0.65f, 0.70f),
            new Color(0.95f, 0.55f, 0.60f), new Color(0.35f, 0.35f, 0.38f),
            new Color(0.96f, 0.96f, 0.96f), new Color(0.98f, 0.60f, 0.20f), // white, safety orange
            new Color(0.20f, 0.24f, 0.36f), new Color(0.45f, 0.36f, 0.25f), // blue jeans, khaki
            new Color(0.22f, 0.22f, 0.24f), new Color(0.70f, 0.66f, 0.55f),
            new Color(0.30f, 0.40f, 0.55f), new Color(0.60f, 0.60f, 0.60f),
            new Color(0.40f, 0.48f, 0.30f), new Color(0.15f, 0.15f, 0.18f), // green, black trousers
            new Color(0.95f, 0.20f, 0.25f), new Color(0.20f, 0.55f, 0.95f), // hat red, hat blue
            new Color(0.98f, 0.85f, 0.20f), new Color(0.40f, 0.85f, 0.40f), // hat yellow, hat green
            new Color(0.85f, 0.40f, 0.90f), new Color(0.92f, 0.88f, 0.70f), // hat purple, hat cream
            new Color(0.20f, 0.20f, 0.20f), new Color(0.90f, 0.55f, 0.15f), // backpack, orange
        };

        static void Init()
        {
            if (palette != null) return;
            // Each palette entry fills a 4x4 pixel block, so the 32x32 sheet holds 8x8 cells. Cell
            // i starts at pixel ((i % 8) * 4, (i / 8) * 4), e.g. cell 24 covers x 0-3, y 12-15.
            var tex = new Texture2D(32, 32, TextureFormat.RGB24, false);
            tex.filterMode = FilterMode.Point;
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.name = "xenozoo_visitor_palette";
            paletteTex = tex;
            for (int i = 0; i < Pal.Length * 2; i++) // the palette tiles twice across the sheet
            {
                var c = Pal[i % Pal.Length];
                int cx = (i % Cells) * 4, cy = (i / Cells) * 4;
                for (int y = 0; y < 4; y++)
                for (int x = 0; x < 4; x++)
                    paletteTex.SetPixel(cx + x, cy + y, c);
            }
            // Builds no mipmaps and drops the CPU-side copy, so SetPixel cannot be used on this
            // texture afterwards.
            paletteTex.Apply(false, true);

            // Falls back to the legacy diffuse shader when the game's own shader is not found.
            palette = new Material(Shader.Find("KSP/Diffuse") ?? Shader.Find("Legacy Shaders/Diffuse"))
            { mainTexture = paletteTex };
            palette.enableInstancing = true;

            cube = PrimMesh(PrimitiveType.Cube);
            sphere = PrimMesh(PrimitiveType.Sphere);
            cyl = PrimMesh(PrimitiveType.Cylinder);
        }

        static Mesh PrimMesh(PrimitiveType t)
        {
            // Only the built-in mesh is kept. The primitive's object and its collider are
            // discarded, so the figures have no colliders.
            var go = GameObject.CreatePrimitive(t);
            var m = go.GetComponent<MeshFilter>().sharedMesh;
            Destroy(go);
            return m;
        }

        /// <summary>
        /// Samples the centre of a cell so that point filtering and clamping return exactly one
        /// colour. Cell 24 maps to UV (0.0625, 0.4375), the middle of pixels y 12-15 on the
        /// 32-pixel sheet.
        /// </summary>
        static Vector2 CellUV(int i) => new Vector2((i % Cells + 0.5f) / Cells, (i / Cells + 0.5f) / Cells);

        static readonly Dictionary<string, Mesh> meshCache = new Dictionary<string, Mesh>();

        static Mesh Combine(string key, List<Part> parts)
        {
            // The null check catches a cached mesh whose Unity object has been destroyed, so the
            // mesh is rebuilt. The key must encode every input that shapes the mesh, or different
            // outfits would share one body.
            if (meshCache.TryGetValue(key, out Mesh cached) && cached != null) return cached;
            var verts = new List<Vector3>();
            var normals = new List<Vector3>();
            var uvs = new List<Vector2>();
            var tris = new List<int>();
            foreach (var p in parts)
            {
                // Offsets this part's triangle indices past the vertices already added. The mesh
                // keeps Unity's default 16-bit index format, so the combined figure must stay
                // under 65535 vertices.
                int b = verts.Count;
                var uv = CellUV(p.col);
                var v = p.m.vertices; var n = p.m.normals; var t = p.m.triangles;
                for (int i = 0; i < v.Length; i++)
                {
                    verts.Add(p.t.MultiplyPoint3x4(v[i]));
                    normals.Add(p.t.MultiplyVector(n[i]).normalized);
                    uvs.Add(uv);
                }
                foreach (int i in t) tris.Add(b + i);
            }
            var m = new Mesh { name = "xenozooVisitor_" + key };
            m.SetVertices(verts);
            m.SetNormals(normals);
            m.SetUVs(0, uvs);
            m.SetTriangles(tris, 0);
            m.RecalculateBounds();
            meshCache[key] = m;
            return m;
        }

        // A little toy figure: shirt (of cell `shirt`), trousers, an extra of
        // the given kind and two legs for the walk cycle.
        Visitor Figure(int shirt, int trousers, int extra, int extraCol, float scale)
        {
            Init();
            string key = shirt + "_" + trousers + "_" + extra + "_" + extraCol;

            var parts = new List<Part>
            {
                new Part(sphere, new Vector3(0, 0.92f, 0), new Vector3(0.52f, 0.50f, 0.50f), 0), // head
                new Part(sphere, new Vector3(-0.10f, 0.97f, -0.20f), new Vector3(0.14f, 0.15f, 0.10f), 1), // eye whites
                new Part(sphere, new Vector3(0.10f, 0.97f, -0.20f), new Vector3(0.14f, 0.15f, 0.10f), 1),
                new Part(sphere, new Vector3(-0.10f, 0.97f, -0.25f), new Vector3(0.06f, 0.07f, 0.04f), 2), // pupils
                new Part(sphere, new Vector3(0.10f, 0.97f, -0.25f), new Vector3(0.06f, 0.07f, 0.04f), 2),
                new Part(cube, new Vector3(0, 0.84f, -0.235f), new Vector3(0.16f, 0.025f, 0.02f), 2), // smile
                new Part(cyl, new Vector3(0, 0.50f, 0), new Vector3(0.36f, 0.20f, 0.30f), shirt), // torso
                new Part(sphere, new Vector3(0, 0.68f, 0), new Vector3(0.36f, 0.14f, 0.30f), shirt), // shoulders
                new Part(cyl, new Vector3(-0.22f, 0.50f, 0), new Vector3(0.10f, 0.15f, 0.10f), shirt, new Vector3(0, 0, -12)),
                new Part(cyl, new Vector3(0.22f, 0.50f, 0), new Vector3(0.10f, 0.15f, 0.10f), shirt, new Vector3(0, 0, 12)),
                new Part(sphere, new Vector3(-0.25f, 0.34f, 0), new Vector3(0.09f, 0.09f, 0.09f), 0), // hands
                new Part(sphere, new Vector3(0.25f, 0.34f, 0), new Vector3(0.09f, 0.09f, 0.09f), 0),
                new Part(cube, new Vector3(0, 0.30f, 0), new Vector3(0.32f, 0.08f, 0.26f), 16 + trousers % 8), // waistband
            };
            // Hats, balloon, backpack and the keeper's visor and tank, by the extra style.
            switch (extra)
            {
                case 1: // straw hat
                    parts.Add(new Part(cyl, new Vector3(0, 1.17f, 0), new Vector3(0.62f, 0.010f, 0.62f), 24 + extraCol % 8));
                    parts.Add(new Part(cyl, new Vector3(0, 1.22f, 0), new Vector3(0.34f, 0.06f, 0.34f), 24 + extraCol % 8));
                    break;
                case 2: // cap
                    parts.Add(new Part(sphere, new Vector3(0, 1.12f, 0.02f), new Vector3(0.44f, 0.22f, 0.44f), 24 + extraCol % 8));
                    parts.Add(new Part(cube, new Vector3(0, 1.10f, -0.22f), new Vector3(0.24f, 0.020f, 0.16f), 24 + extraCol % 8));
                    break;
                case 3: // balloon
                    parts.Add(new Part(cube, new Vector3(0.27f, 1.05f, 0), new Vector3(0.008f, 1.4f, 0.008f), 29));
                    parts.Add(new Part(sphere, new Vector3(0.27f, 1.9f, 0), new Vector3(0.36f, 0.42f, 0.36f), 24 + extraCol % 6));
                    break;
                case 5: // visor
                    parts.Add(new Part(sphere, new Vector3(0, 1.12f, 0.02f), new Vector3(0.44f, 0.22f, 0.44f), 22));
                    parts.Add(new Part(cube, new Vector3(0, 1.10f, -0.22f), new Vector3(0.24f, 0.020f, 0.16f), 22));
                    parts.Add(new Part(cyl, new Vector3(0.30f, 0.2f, 0), new Vector3(0.2f, 0.1f, 0.2f), 21)); // tank
                    parts.Add(new Part(cube, new Vector3(0.30f, 0.33f, 0), new Vector3(0.18f, 0.015f, 0.015f), 13));
                    break;
                case 4: // little backpack
                    parts.Add(new Part(cube, new Vector3(0, 0.55f, -0.19f), new Vector3(0.16f, 0.10f, 0.08f), 30));
                    parts.Add(new Part(cyl, new Vector3(0, 0.55f, -0.25f), new Vector3(0.06f, 0.03f, 0.06f), 13, new Vector3(90,0,0)));
                    break;
            }

            var go = new GameObject("visitor");
            go.transform.SetParent(transform, false);
            var body = new GameObject("body");
            body.transform.SetParent(go.transform, false);
            body.AddComponent<MeshFilter>().sharedMesh = Combine(key, parts);
            body.AddComponent<MeshRenderer>().sharedMaterial = palette;

            // Two legs for the walk cycle, each its own object sharing one
            // palette mesh and pivoting about the hip so they can swing.
            string legKey = "leg" + trousers;
            var legParts = new List<Part>
            {
                new Part(cyl, new Vector3(0, -0.14f, 0), new Vector3(0.12f, 0.14f, 0.12f), 16 + trousers % 8),
                new Part(cube, new Vector3(0, -0.28f, -0.04f), new Vector3(0.13f, 0.06f, 0.2f), 3), // shoes
            };
            var legMesh = Combine(legKey, legParts);

            var v = new Visitor { go = go, scale = scale };
            foreach (float side in new float[] { -1f, 1f })
            {
                var leg = new GameObject("leg");
                leg.transform.SetParent(go.transform, false);
                // Each leg's mesh hangs below its pivot: the cylinder spans 0 to -0.28 and the
                // shoe bottoms out at -0.31. With the hip at 0.29 the sole sits near 0, and
                // rotating the leg about x swings it from the hip.
                leg.transform.localPosition = new Vector3(side * 0.09f, 0.29f, 0f);
                leg.AddComponent<MeshFilter>().sharedMesh = legMesh;
                leg.AddComponent<MeshRenderer>().sharedMaterial = palette;
                if (side < 0) v.legL = leg.transform; else v.legR = leg.transform;
            }
            // Scaling the root resizes body and legs together, so a child at 0.68 keeps the same
            // proportions.
            go.transform.localScale = Vector3.one * scale;
            return v;
        }

        // --- people on the grounds ------------------------------------------------

        class Visitor
        {
            public GameObject go;
            public Transform legL, legR;
            public int from, to, goal = -1;
            public float s, len, off, speed, scale;
            public Vector2 pos;
            public float yaw, phase;
            public float leaveAt;
            public bool leaving;
            public float pause;
            public Vector2 lookAt;
            public int bench = -1;
            public bool sitting;
            public bool keeper;
            public Vector2 goalLook;
            public Vector2 goalSpot;
            public float goalStay;
            public bool approach;
            public int stopsSeen;
        }

        readonly List<Visitor> crowd = new List<Visitor>();
        readonly System.Random rng = new System.Random();
        readonly Dictionary<int, int[]> hops = new Dictionary<int, int[]>();

        // Shortest-path next hop towards a node (Dijkstra on the distance
        // graph), cached per goal, so walkers can be sent to exhibit stops.
        int[] HopsTo(int goal)
        {
            if (hops.TryGetValue(goal, out var h)) return h;
            var dist = Enumerable.Repeat(float.MaxValue, G.nodes.Count).ToArray();
            h = Enumerable.Repeat(-1, G.nodes.Count).ToArray();
            dist[goal] = 0f;
            var open = new List<int> { goal };
            while (open.Count > 0)
            {
                int i = open[0];
                foreach (int o in open) if (dist[o] < dist[i]) i = o;
                open.Remove(i);
                foreach (var e in G.adj[i])
                {
                    // Edges are weighted by the straight distance between their nodes. The
                    // adjacency value is used only for the lateral spread in StartEdge.
                    float nd = dist[i] + (G.nodes[e.Key] - G.nodes[i]).magnitude;
                    if (nd < dist[e.Key])
                    {
                        dist[e.Key] = nd;
                        h[e.Key] = i;
                        if (!open.Contains(e.Key)) open.Add(e.Key);
                    }
                }
            }
            return hops[goal] = h;
        }

        // Send a walker towards a spot; `look` is a point to face on arrival
        // and `stay` how long to stare at it before moving on. The caller
        // decides how far to spread.
        void SendTo(Visitor v, Vector2 spot, Vector2 look, float stay)
        {
            int g = G.Nearest(spot);
            if (g < 0) return;
            v.goal = g; v.goalSpot = spot; v.goalLook = look; v.goalStay = stay;
            // Clears any sitting or pause, so a call to a feeding or a round pulls the walker off
            // a bench at once.
            v.approach = false; v.sitting = false; v.bench = -1; v.pause = 0f;
        }

        // A feeding draws a crowd: any visitor within 110 m has a three-in-four
        // chance of heading over to a spot in front of the kiosk, where it faces
        // the pen for the feeding's duration. Its own leaving time is pushed back
        // so it does not walk off halfway.
        public void Attract(Vector2 kiosk, Vector2 pen, float duration)
        {
            var outward = (kiosk - pen).normalized;
            var side = new Vector2(outward.y, -outward.x);
            int called = 0;
            foreach (var v in crowd)
            {
                if (v.keeper || v.leaving) continue;
                if ((v.pos - kiosk).magnitude > 110f) continue;
                if (rng.NextDouble() > 0.75) continue;
                // The watching spot is 1.2-3.7 m out from the kiosk on the side away from the pen,
                // spread up to 4.5 m to either side.
                var spot = kiosk + outward * (1.2f + (float)rng.NextDouble() * 2.5f)
                                 + side * (((float)rng.NextDouble() - 0.5f) * 9f);
                SendTo(v, spot, pen, duration);
                v.leaveAt = Mathf.Max(v.leaveAt, Time.time + duration + 30f); // still here if feeding runs long
                called++;
            }
            if (called > 0) XenoLog.Dbg($"Xenozoo: {called} visitors come to watch the feeding");
        }

        public void Init(ZooBuilder b, ZooGrounds g, ZooSite s, IEnumerable<Vector4> kioskStops)
        {
            B = b; site = s;
            G = g.BuildWalkGraph();
            walkY = g.WalkY;
            benches.AddRange(g.benchSpots);
            stops.AddRange(kioskStops);
            var f = ZooDefs.Facility;
            gate = G.Nearest(g.EntranceBottom ?? new Vector2(0f, -f.back + 2f));
            // Without a gate node, visitors could neither enter nor leave, so the component turns
            // itself off.
            if (gate < 0) { enabled = false; return; }

            // Next hop towards the gate from every node (Dijkstra on the
            // path lengths).
            var dist = Enumerable.Repeat(float.MaxValue, G.nodes.Count).ToArray();
            towardGate = Enumerable.Repeat(-1, G.nodes.Count).ToArray();
            dist[gate] = 0f;
            var open = new List<int> { gate };
            while (open.Count > 0)
            {
                int i = open.OrderBy(x => dist[x]).First();
                open.Remove(i);
                foreach (var e in G.adj[i])
                {
                    float nd = dist[i] + (G.nodes[e.Key] - G.nodes[i]).magnitude;
                    if (nd < dist[e.Key])
                    {
                        dist[e.Key] = nd; towardGate[e.Key] = i;
                        if (!open.Contains(e.Key)) open.Add(e.Key);
                    }
                }
            }

            target = Target();
            // Keepers: one per scenario keeper, at most eight, and only if
            // there are exhibit stops for their rounds.
            var scz = ZooScenario.Instance;
            // NextRound picks from stops, so keepers are only created when at least one stop
            // exists.
            int keepers = scz != null ? Mathf.Clamp(scz.Keepers.Count, 0, 8) : 0;
            for (int i = 0; i < keepers && stops.Count > 0; i++) SpawnKeeper();
            for (int i = 0; i < target; i++) Spawn(anywhere: true);
            XenoLog.Info($"Xenozoo visitors: walk graph {G.nodes.Count} nodes, {stops.Count} stops, " +
                $"{benches.Count} benches, {crowd.Count} visitors");
        }

        int Target()
        {
            var s = ZooScenario.Instance;
            if (s == null) return 0;
            // Gives 3 + visitorsPerDay / 45, clamped to 3..70, e.g. 900 a day gives 23. At night
            // 23 / 8 = 2, and even the maximum of 70 gives only 8.
            int n = Mathf.Clamp(Mathf.RoundToInt(3f + (float)s.visitorsPerDay / 45f), 3, 70);
            bool day = true;
            // If the daylight check throws, it counts as day.
            try { day = Geo.IsDaylight(site.body, site.lat, site.lon); } catch { }
            // At night only a handful of visitors are about.
            return day ? n : Mathf.Max(2, n / 8);
        }

        void Spawn(bool anywhere)
        {
            bool child = rng.NextDouble() < 0.25;
            // 45% of visitors get an extra, spread evenly over styles 1-4. A child then has a 45%
            // chance of having it replaced by a balloon.
            int extra = rng.NextDouble() < 0.55 ? 0 : 1 + rng.Next(4); // 1 straw, 2 cap, 3 balloon, 4 backpack
            if (child && rng.NextDouble() < 0.45) extra = 3;           // children love balloons
            var v = Figure(shirt: 4 + rng.Next(12), trousers: rng.Next(8), extraCol: rng.Next(8),
                                   extra: extra, scale: child ? 0.68f : 0.95f + (float)rng.NextDouble() * 0.12f);
            v.speed = (child ? 1.4f : 1.05f) + (float)rng.NextDouble() * 0.35f;
            v.phase = (float)rng.NextDouble() * 10f;
            // Each visitor stays 120-480 s before heading home.
            v.leaveAt = Time.time + 120f + (float)rng.NextDouble() * 360f; // 2-8 min of walking

            if (anywhere)
            {
                // Start somewhere on the grounds, part-way along a path.
                int node = rng.Next(G.nodes.Count);
                // Up to 51 random picks are tried to find a node with an edge. If none turns up,
                // the figure is destroyed and never joins the crowd.
                int guard = 0;
                while (G.adj[node].Count == 0 && guard++ < 50) node = rng.Next(G.nodes.Count);
                if (G.adj[node].Count == 0) { Destroy(v.go); return; }
                StartEdge(v, node, G.adj[node][rng.Next(G.adj[node].Count)].Key);
                v.s = (float)rng.NextDouble() * v.len;
            }
            else
            {
                // Assumes the gate node has at least one edge.
                StartEdge(v, gate, G.adj[gate][rng.Next(G.adj[gate].Count)].Key);
            }
            v.pos = Point(v);
            crowd.Add(v);
        }

        // A keeper on rounds: beige top, khaki trousers, visor and tank. Never
        // leaves; goes from one exhibit stop to the next, looking at the
        // animals at each for a while.
        void SpawnKeeper()
        {
            var v = Figure(shirt: 19, trousers: 1, extra: 5, extraCol: 1, scale: 1f);
            v.keeper = true;
            v.speed = 1.15f;
            v.phase = (float)rng.NextDouble() * 10f;
            v.leaveAt = float.MaxValue;
            int node = rng.Next(G.nodes.Count);
            int guard = 0;
            while (G.adj[node].Count == 0 && guard++ < 50) node = rng.Next(G.nodes.Count);
            StartEdge(v, node, G.adj[node][0].Key);
            v.pos = Point(v);
            crowd.Add(v);
            NextRound(v);
        }

        // Send a keeper to the next animal stop: beside the sign, facing the
        // animal, stopping for a good look.
        void NextRound(Visitor v)
        {
            var stop = stops[rng.Next(stops.Count)];
            var sign = new Vector2(stop.x, stop.y);
            var animal = new Vector2(stop.z, stop.w);
            var inward = (animal - sign).normalized;
            var side = new Vector2(inward.y, -inward.x) * (rng.NextDouble() < 0.5 ? -2.6f : 2.6f);
            // The keeper stands 2.6 m to one side of the sign and 0.8 m towards the animal, and
            // stays for 15-40 s.
            SendTo(v, sign + side + inward * 0.8f, animal, 15f + (float)rng.NextDouble() * 25f);
        }

        void StartEdge(Visitor v, int a, int b)
        {
            v.from = a; v.to = b; v.s = 0f;
            // The 0.1 floor keeps Point from dividing by zero when two nodes coincide.
            v.len = Mathf.Max(0.1f, (G.nodes[b] - G.nodes[a]).magnitude);
            // b must be a neighbour of a in G.adj, or First throws. NextNode only returns a hop, a
            // random neighbour or the node the walker came from.
            float half = G.adj[a].First(e => e.Key == b).Value;
            // The sideways offset lies within ±(value * 0.5 - 0.7). An edge value of 4 gives ±1.3
            // m, and any value up to 1.4 keeps the walker on the centre line.
            v.off = ((float)rng.NextDouble() * 2f - 1f) * Mathf.Max(0f, half * 0.5f - 0.7f);
        }

        Vector2 Point(Visitor v)
        {
            var a = G.nodes[v.from]; var b = G.nodes[v.to];
            var dir = (b - a) / v.len;
            // (dir.y, -dir.x) is the right-hand perpendicular, so a positive offset keeps to the
            // right of the path's direction.
            return a + dir * v.s + new Vector2(dir.y, -dir.x) * v.off;
        }

        // Where does a visitor walk on reaching its next node? With a goal, along
        // the shortest path; when leaving, towards the gate; otherwise any way on
        // but back the way it came, unless it is a dead end.
        int NextNode(Visitor v)
        {
            int at = v.to;
            if (v.goal >= 0)
            {
                var h = HopsTo(v.goal);
                return h[at] >= 0 ? h[at] : v.from;
            }
            if (v.leaving) return towardGate[at] >= 0 ? towardGate[at] : v.from;
            var options = G.adj[at].Where(e => e.Key != v.from).ToList();
            if (options.Count == 0) return v.from; // dead end: turn back
            return options[rng.Next(options.Count)].Key;
        }

        static Camera Cam()
        {
            // The flight camera is used in flight, since Camera.main may not be the view the
            // player sees there.
            if (HighLogic.LoadedSceneIsFlight && FlightCamera.fetch != null && FlightCamera.fetch.mainCamera != null)
                return FlightCamera.fetch.mainCamera;
            return Camera.main;
        }

        void Update()
        {
            if (G == null) return;
            var cam = Cam();
            float dist = cam != null ? (cam.transform.position - transform.position).magnitude : 0f;
            bool near = dist < 1000f;
            foreach (var v in crowd)
                if (v.go.activeSelf != near) v.go.SetActive(near);
            OnGrounds = crowd.Count(c => !c.keeper);
            if (!near) return; // far away the facility is just scenery

            targetTimer -= Time.deltaTime;
            if (targetTimer <= 0f) { targetTimer = 20f; target = Target(); }
            spawnTimer -= Time.deltaTime;
            int active = crowd.Count(c => !c.leaving && !c.keeper);
            if (spawnTimer <= 0f)
            {
                spawnTimer = 1.5f + (float)rng.NextDouble() * 2.5f;
                if (active < target)
                    Spawn(anywhere: false);
                else if (active > target + 2) // too many about: send one off home
                {
                    var go = crowd.FirstOrDefault(c => !c.leaving && !c.keeper && c.goal < 0);
                    if (go != null) go.leaving = true;
                }
            }

            // Capping dt at 0.1 s limits how far anyone moves after a frame hitch. A walker
            // crosses at most one node per step, and any overshoot past the edge end is dropped.
            float dt = Mathf.Min(Time.deltaTime, 0.1f);
            bool animate = dist < 400f;
            // The loop runs backwards so that RemoveAt does not skip the next visitor.
            for (int i = crowd.Count - 1; i >= 0; i--)
            {
                var v = crowd[i];
                bool alive = Step(v, dt);
                if (!alive)
                {
                    Destroy(v.go);
                    crowd.RemoveAt(i);
                }
                else
                    Pose(v, animate);
            }
        }

        bool Step(Visitor v, float dt)
        {
            // Ordinary visitors head for the gate once their time is up; keepers
            // never leave. A walker on its way to a goal finishes that first:
            // goals end in a pause, then the walker moves on.
            if (!v.keeper && !v.leaving && v.goal < 0 && Time.time > v.leaveAt)
            {
                v.leaving = true; v.sitting = false; v.pause = 0f;
            }
            if (v.pause > 0f)
            {
                v.pause -= dt;
                var look = v.lookAt - v.pos;
                if (look.sqrMagnitude > 0.01f)
                    v.yaw = Mathf.MoveTowardsAngle(v.yaw, Mathf.Atan2(look.x, look.y) * Mathf.Rad2Deg, 120f * dt);
                // When the pause ends, the goal is cleared. A keeper is given its next stop right
                // away, while anyone else goes back to wandering.
                if (v.pause <= 0f)
                {
                    v.sitting = false; v.bench = -1;
                    if (v.goal >= 0)
                    {
                        v.goal = -1; v.approach = false;
                        if (v.keeper) NextRound(v);
                    }
                }
                return true;
            }
            if (v.approach) // final steps, then stop and look
            {
                var to = v.goalSpot - v.pos;
                float sp = v.speed * dt;
                if (to.magnitude <= sp)
                {
                    v.pos = v.goalSpot; v.approach = false;
                    v.pause = v.goalStay; v.lookAt = v.goalLook;
                    return true;
                }
                v.pos += to.normalized * sp;
                v.yaw = Mathf.MoveTowardsAngle(v.yaw, Mathf.Atan2(to.x, to.y) * Mathf.Rad2Deg, 240f * dt);
                return true;
            }

            v.s += v.speed * dt;
            if (v.s >= v.len)
            {
                if (v.leaving && v.to == gate) return false; // reached the gate: off home
                // On reaching the goal node, s is pinned at the edge end and the walker leaves the
                // path in a straight line to goalSpot.
                if (v.goal >= 0 && v.to == v.goal) { v.approach = true; v.s = v.len; return true; }
                int next = NextNode(v);
                StartEdge(v, v.to, next);
            }
            var prev = v.pos;
            var target = Point(v);
            var dv = target - prev;
            // The step is capped at 1.6 times walking speed, so a jump in the path point is walked
            // off smoothly instead of snapping. This covers a new edge with a different offset, or
            // rejoining the path after standing at an off-path goal spot.
            float maxStep = v.speed * dt * 1.6f;
            if (dv.magnitude > maxStep) dv = dv.normalized * maxStep;
            if (dv.sqrMagnitude > 1e-6f)
                v.yaw = Mathf.MoveTowardsAngle(v.yaw, Mathf.Atan2(dv.x, dv.y) * Mathf.Rad2Deg, 240f * dt);
            v.pos += dv;

            if (!v.leaving && v.goal < 0 && !v.keeper) Distract(v);
            return true;
        }

        // Chance to stop and look at an exhibit when passing within five metres
        // of its sign, or to sit down on a free bench within four metres.
        void Distract(Visitor v)
        {
            // The 2% check runs every frame, so how often it fires follows the frame rate.
            if (rng.NextDouble() > 0.02) return; // roughly once per few seconds of walking

            foreach (var st in stops)
            {
                var sign = new Vector2(st.x, st.y);
                // Takes the first sign within 5 m that passes a 60% roll, and looks at its animal
                // for 6-18 s.
                if ((sign - v.pos).sqrMagnitude < 5f * 5f && rng.NextDouble() < 0.6)
                {
                    v.pause = 6f + (float)rng.NextDouble() * 12f;
                    v.lookAt = new Vector2(st.z, st.w);
                    v.stopsSeen++;
                    return;
                }
            }

            for (int i = 0; i < benches.Count; i++)
            {
                // A bench holds x and y as its position and z as a yaw in degrees. The walker
                // faces the opposite way, and lookAt is placed 3 m in that direction so the pause
                // loop keeps that heading.
                var b = new Vector2(benches[i].x, benches[i].y);
                if ((b - v.pos).sqrMagnitude > 4f * 4f) continue;
                if (rng.NextDouble() > 0.35) continue;
                // Occupancy is judged by bench index, so each bench seats at most one figure.
                if (crowd.Any(o => o.bench == i)) continue; // someone is already there
                v.sitting = true; v.bench = i;
                v.pause = 15f + (float)rng.NextDouble() * 30f;
                v.pos = b;
                float fy = benches[i].z;
                v.yaw = fy;
                v.lookAt = b + new Vector2(Mathf.Sin(fy * Mathf.Deg2Rad), Mathf.Cos(fy * Mathf.Deg2Rad)) * -3f;
                v.yaw = fy + 180f;
                return;
            }
        }

        void Pose(Visitor v, bool animate)
        {
            float y = walkY(v.pos);
            float bob = 0f, swing = 0f;
            // still is true while the figure walks; only then do the legs swing and the body bob.
            bool still = v.pause <= 0f;
            if (animate && still)
            {
                // The stride rate is speed * 4.2 / scale radians a second. A child at 1.4 m/s and
                // scale 0.68 steps about 8.6 rad/s, faster than an adult of the same speed.
                float ph = Time.time * v.speed * 4.2f / Mathf.Max(0.5f, v.scale) + v.phase;
                swing = Mathf.Sin(ph) * 28f;
                bob = Mathf.Abs(Mathf.Cos(ph)) * 0.035f * v.scale;
            }
            // Sitting lifts the figure 0.18 * scale onto the seat and folds both legs 80 degrees
            // forward.
            if (v.sitting) { y += 0.18f * v.scale; swing = 0f; }
            v.go.transform.localPosition = B.P(v.pos.x, y + bob, v.pos.y);
            // Adding 180 degrees is needed because the figure is modelled facing -z, with its eyes
            // at z -0.2.
            v.go.transform.localRotation = Quaternion.Euler(0f, (v.yaw + 180f) * B.sx, 0f);

            if (!animate) return;
            if (v.sitting)
            {
                v.legL.localRotation = Quaternion.Euler(80f, 0, 0);
                v.legR.localRotation = Quaternion.Euler(80f, 0, 0);
            }
            else
            {
                v.legL.localRotation = Quaternion.Euler(swing, 0, 0);
                v.legR.localRotation = Quaternion.Euler(-swing, 0, 0);
            }
        }

        /// <summary>
        /// OnGrounds is static, so it is reset when this object goes away rather than left at the
        /// last count.
        /// </summary>
        void OnDestroy() => OnGrounds = 0;
    }
}
