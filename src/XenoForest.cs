/*
 * Builds a forest around a lair on a celestial body and streams its meshes by distance. Setup
 * loads the layout from a cache file or generates it. It then loads a kit of template meshes,
 * splits the area into 80 m chunks of four 40 m cells, and starts a background builder thread.
 * Each Update, UpdateLods queues mesh jobs per chunk, kind and cell. The builder takes the nearest
 * job and fills plain vertex lists, and ProcessDone turns finished lists into Unity meshes on the
 * main thread within a small time budget; Apply then picks which renderers are enabled. Colliders
 * follow the active vessel, terrain probing can lift the whole forest, and the static Floor lets
 * other code query the forest ground height.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using UnityEngine;
using UnityEngine.Rendering;
using Debug = UnityEngine.Debug;

namespace Daltarex
{
    public class XenoForest : MonoBehaviour
    {
        /// <summary>
        /// Chunk edge length in layout metres; Cell is half of it, so each chunk holds four cells
        /// (quadrants 0 to 3, see Quad).
        /// </summary>
        public const float Chunk = 80f;
        public const float Cell = 40f;

        /// <summary>
        /// Init fills the fields from lair to U; every later method depends on them.
        /// </summary>
        private LairInstance lair;
        private ForestDef def;
        private ForestLayout L;
        private CelestialBody body;
        /// <summary>
        /// Unit east, north and up vectors at the lair, expressed in this transform's local space,
        /// so geometry built with them moves with the transform.
        /// </summary>
        private Vector3 E, N, U;
        private double baseAlt;
        private double bodyR;
        /// <summary>
        /// ready gates Update, Floor and the queries; it is set only at the end of Setup.
        /// </summary>
        private bool ready, failed;
        private Thread worker;
        /// <summary>
        /// Written by the layout worker thread and polled by the Setup coroutine, hence volatile.
        /// </summary>
        private volatile bool workerDone;
        private string workerError;

        /// <summary>
        /// Template mesh from the kit. The arrays are copied out once on the main thread; the
        /// builder thread reads only these arrays, never the Unity Mesh. mat[i] is the matList
        /// index for submesh i, or -1 to drop that submesh.
        /// </summary>
        private class KitMesh
        {
            public Mesh mesh;
            public Material[] mats;
            public Vector3[] v, n;
            public Vector4[] t;
            public Vector2[] uv;
            public int[][] tris;
            public int[] mat;
        }

        /// <summary>
        /// kit is keyed by the child object's name in the kit prefab, for example names built in
        /// Instances. mats is keyed by material name with " (Instance)" removed.
        /// </summary>
        private readonly Dictionary<string, KitMesh> kit = new Dictionary<string, KitMesh>();
        private readonly Dictionary<string, Material> mats = new Dictionary<string, Material>();
        /// <summary>
        /// A material's position in matList is the submesh key used in MeshData.tris; ToMesh maps
        /// keys back to materials.
        /// </summary>
        private readonly List<Material> matList = new List<Material>();
        /// <summary>
        /// Materials in this list get a scrolling texture offset every frame in Update.
        /// </summary>
        private readonly List<Material> scrollMats = new List<Material>();
        private readonly List<GameObject> overlays = new List<GameObject>();
        private Transform elder;
        /// <summary>
        /// Slots 0, 1 and 2 hold the elder's near, mid and impostor renderers; elderLod starts at
        /// -1 so the first LOD pass always sets enabled flags.
        /// </summary>
        private MeshRenderer[] elderLods = new MeshRenderer[3];
        private int elderLod = -1;
        private Material cascadeMat;
        private double floorOffset;
        /// <summary>
        /// lodTimer and colTimer start at zero so both run on the first ready Update; the probe
        /// waits two seconds.
        /// </summary>
        private float lodTimer, colTimer;
        private float probeTimer = 2f;
        private Thread builder;

        /// <summary>
        /// Per-chunk streaming state. Index arrays of length four are per quadrant; -9 in the shown
        /// fields is a sentinel that differs from every real value, forcing Apply to rewrite
        /// enabled flags.
        /// </summary>
        private class ChunkState
        {
            /// <summary>
            /// index equals j * nC + i and is the chunk's slot in chunks, also used by Key.
            /// </summary>
            public int i, j, index;
            public float x0, z0;
            public GameObject go;
            public MeshRenderer tree2;
            public MeshRenderer[] tree0 = new MeshRenderer[4];
            public MeshRenderer[] tree1 = new MeshRenderer[4];
            public MeshRenderer[] props4 = new MeshRenderer[4];
            public MeshRenderer[] ground = new MeshRenderer[4];
            /// <summary>
            /// built0/built1/builtP mark that a job of that kind finished for the quadrant, even if
            /// it produced no renderer.
            /// </summary>
            public bool[] built0 = new bool[4], built1 = new bool[4], builtP = new bool[4];
            public List<int>[] qTrees = new List<int>[4] {
                new List<int>(), new List<int>(), new List<int>(), new List<int>()};
            public List<int>[] qProps = new List<int>[4] {
                new List<int>(), new List<int>(), new List<int>(), new List<int>()};
            public List<int> trees = new List<int>();
            public List<int> props = new List<int>();
            /// <summary>
            /// cellShown holds -1 (hidden), 0 (near mesh) or 1 (mid mesh) per quadrant once
            /// applied.
            /// </summary>
            public int[] cellShown = new int[] { -9, -9, -9, -9 };
            public int treeShown = -9, groundShown = -9;
            /// <summary>
            /// Defaults select the billboard and the coarsest ground until UpdateLods runs.
            /// </summary>
            public int wantTree = 2, wantGround = 3;
            public bool[] wantProps = new bool[4];
            public float dist;
            public float[] qDist = new float[4];
            public MeshCollider groundCol;
            public bool colPending;
            /// <summary>
            /// A quadrant with no trees counts as ready at both levels, so empty cells never block
            /// the switch from billboard to cells.
            /// </summary>
            public bool CellReady(int q, int lvl)
            {
                return qTrees[q].Count == 0 || (lvl == 0 ? built0[q] : built1[q]);
            }
        }
        private ChunkState[] chunks;
        private int nC;

        private Material floorMat, pathMat, bedMat, waterMat, pondMat;
        private static readonly string[] PropNames = new string[] {
            "fern", "shrub", "sapling", "log", "rock", "streamrock",
            "mushroom", "stump", "litter", "reed", "lily" };

        /// <summary>
        /// Registry of enabled forests, read by the static Floor query.
        /// </summary>
        private static readonly List<XenoForest> active = new List<XenoForest>();

        // jobs
        private enum JobKind { Tree0, Tree1, Tree2, Props, Ground, Collider }
        /// <summary>
        /// Geometry assembled off the main thread. tris maps a matList index to its triangle list.
        /// min and max start at plus and minus 1e9 so the first vertex sets both; ToMesh uses them
        /// as bounds.
        /// </summary>
        private class MeshData
        {
            public List<Vector3> v = new List<Vector3>();
            public List<Vector3> n = new List<Vector3>();
            public List<Vector4> t = new List<Vector4>();
            public List<Vector2> uv = new List<Vector2>();
            public Dictionary<int, List<int>> tris = new Dictionary<int, List<int>>();
            public Vector3 min = new Vector3(1e9f, 1e9f, 1e9f);
            public Vector3 max = new Vector3(-1e9f, -1e9f, -1e9f);
        }
        /// <summary>
        /// sub is the quadrant for Tree0, Tree1 and Props, the ground level for Ground, and 0
        /// otherwise.
        /// </summary>
        private class Job
        {
            public ChunkState c;
            public JobKind kind;
            public int sub;
            public long key;
            public float dist;
            public MeshData data;
        }
        /// <summary>
        /// pending, done and inFlight are all guarded by jobLock; the builder thread and the main
        /// thread both touch them.
        /// </summary>
        private readonly List<Job> pending = new List<Job>();
        private readonly Queue<Job> done = new Queue<Job>();
        /// <summary>
        /// Holds a key from Enqueue until ProcessDone dequeues its result, so the same mesh is not
        /// queued twice while it is waiting, building, or waiting to be installed.
        /// </summary>
        private readonly HashSet<long> inFlight = new HashSet<long>();
        private readonly object jobLock = new object();
        /// <summary>
        /// Wakes the builder as soon as a job is added instead of waiting out its 200 ms poll.
        /// </summary>
        private readonly AutoResetEvent wake = new AutoResetEvent(false);
        private volatile bool stopping;
        private int wind;
        private int floorIndex;

        /// <summary>
        /// Packs chunk index, kind and sub into one number; kind and sub are both below 8 here, so
        /// keys do not collide. Example: chunk 5, Ground (4), sub 2 gives (5*8+4)*8+2 = 354.
        /// </summary>
        private static long Key(ChunkState c, JobKind k, int sub)
        {
            return ((c.index * 8L + (int)k) * 8L) + sub;
        }

        /// <summary>
        /// Adds a job or, if that key is already in flight, only refreshes the distance of the copy
        /// still waiting so priorities follow the camera. A job already being built or done is left
        /// alone.
        /// </summary>
        private void Enqueue(ChunkState c, JobKind k, int sub, float dist)
        {
            long key = Key(c, k, sub);
            lock (jobLock)
            {
                if (inFlight.Contains(key))
                {
                    // Finds nothing once the builder has taken the job; the update is then simply
                    // lost.
                    for (int i = 0; i < pending.Count; i++)
                        if (pending[i].key == key) pending[i].dist = dist;
                    return;
                }
                inFlight.Add(key);
                pending.Add(new Job { c = c, kind = k, sub = sub, key = key, dist = dist });
            }
            wake.Set();
        }

        /// <summary>
        /// Runs on the builder thread until stopping is set in OnDestroy. Each pass takes the
        /// pending job with the smallest dist by linear scan, so lower dist means sooner.
        /// </summary>
        private void BuilderLoop()
        {
            while (!stopping)
            {
                Job job = null;
                lock (jobLock)
                {
                    float best = float.MaxValue;
                    for (int i = 0; i < pending.Count; i++)
                        if (pending[i].dist < best) { best = pending[i].dist; job = pending[i]; }
                    if (job != null) pending.Remove(job);
                }
                // Waits with a timeout so the stopping flag is rechecked even without a wake
                // signal.
                if (job == null) { wake.WaitOne(200); continue; }
                try { job.data = Build(job); }
                catch (Exception e)
                {
                    // A failed job is still handed back with null data so ProcessDone releases its
                    // key; Install then creates no renderer.
                    job.data = null;
                    XenoLog.Warn("Forest build " + job.kind + ": " + e.Message);
                }
                lock (jobLock) done.Enqueue(job);
            }
        }

        /// <summary>
        /// Dispatches a job to its generator. Tree2 covers the chunk's whole tree list at once; the
        /// collider uses ground step 2 without shading data.
        /// </summary>
        private MeshData Build(Job j)
        {
            ChunkState c = j.c;
            switch (j.kind)
            {
                case JobKind.Tree0: return Instances(c.qTrees[j.sub], true, 0);
                case JobKind.Tree1: return Instances(c.qTrees[j.sub], true, 1);
                case JobKind.Tree2: return Instances(c.trees, true, 2);
                case JobKind.Props: return Instances(c.qProps[j.sub], false, 0);
                case JobKind.Ground: return GroundData(c, GroundStep[j.sub], true);
                case JobKind.Collider: return GroundData(c, 2, false);
            }
            return null;
        }

        /// <summary>
        /// Grid spacing per ground level, in layout grid samples of one metre; step 1 gives 81 by
        /// 81 vertices per chunk, step 8 gives 11 by 11.
        /// </summary>
        private static readonly int[] GroundStep = new int[] { 1, 2, 4, 8 };

        /// <summary>
        /// Merges the kit meshes for the listed tree or prop instances into one MeshData. Trees use
        /// "t_" plus model, variant and LOD, or the "_imp" mesh at LOD 2; props use "p_" plus prop
        /// name and variant. Instances whose mesh is not in the kit, or was skipped as unreadable,
        /// are silently left out.
        /// </summary>
        private MeshData Instances(List<int> idx, bool trees, int lod)
        {
            MeshData d = new MeshData();
            foreach (int i in idx)
            {
                ForestInstance t;
                string mesh;
                if (trees)
                {
                    t = L.trees[i];
                    ForestSpeciesDef sp = def.species[t.kind];
                    mesh = lod == 2 ? "t_" + sp.model + "_imp" : "t_" + sp.model + "_" + t.variant + "_" + lod;
                    // The tilt used by Append is zeroed here, so billboards stand upright.
                    if (lod == 2) t.tilt = 0;
                }
                else
                {
                    t = L.props[i];
                    mesh = "p_" + PropNames[t.kind] + "_" + t.variant;
                    // Lily and litter props are likewise placed without tilt.
                    if (t.kind == (int)ForestProp.Lily || t.kind == (int)ForestProp.Litter) t.tilt = 0;
                }
                KitMesh km;
                if (!kit.TryGetValue(mesh, out km) || km.v == null) continue;
                // Trees are sunk 0.25 times their scale into the ground; props sit at their stored
                // height.
                Append(d, km, t, trees ? 0.25f : 0f);
            }
            return d;
        }

        /// <summary>
        /// Rodrigues rotation of v about axis by deg degrees; axis must be unit length for the
        /// result to keep v's length.
        /// </summary>
        private static Vector3 Rot(Vector3 v, Vector3 axis, float deg)
        {
            float r = deg * Mathf.Deg2Rad, c = (float)Math.Cos(r), s = (float)Math.Sin(r);
            return v * c + Vector3.Cross(axis, v) * s + axis * (Vector3.Dot(axis, v) * (1f - c));
        }

        /// <summary>
        /// Transforms one kit mesh into forest space and appends it. Kit x maps to the yawed
        /// horizontal axis, kit y to up and kit z to the yawed north, all scaled by t.scale. Tilt
        /// rotates that frame about a horizontal axis at heading tiltDir. Triangle indices are
        /// offset by the current vertex count.
        /// </summary>
        private void Append(MeshData d, KitMesh km, ForestInstance t, float sink)
        {
            // Horizontal axis perpendicular to both U and N; yaw and tilt directions are measured
            // from it about U.
            Vector3 e = Vector3.Cross(U, N).normalized;
            Vector3 x = Rot(e, U, t.yaw);
            Vector3 nn = Rot(N, U, t.yaw);
            Vector3 u = U;
            if (t.tilt > 0.01f)
            {
                Vector3 axis = Rot(e, U, t.tiltDir);
                x = Rot(x, axis, t.tilt);
                u = Rot(u, axis, t.tilt);
                nn = Rot(nn, axis, t.tilt);
            }
            float s = t.scale;
            // Height is lowered by sink times scale, so larger trees sink deeper.
            Vector3 origin = Local(t.x, t.z, t.y - sink * s);
            int start = d.v.Count;
            Vector3[] vs = km.v, ns = km.n;
            Vector4[] ts = km.t;
            Vector2[] uvs = km.uv;
            for (int i = 0; i < vs.Length; i++)
            {
                Vector3 p = origin + (x * vs[i].x + u * vs[i].y + nn * vs[i].z) * s;
                d.v.Add(p);
                if (p.x < d.min.x) d.min.x = p.x; if (p.y < d.min.y) d.min.y = p.y; if (p.z < d.min.z) d.min.z = p.z;
                if (p.x > d.max.x) d.max.x = p.x; if (p.y > d.max.y) d.max.y = p.y; if (p.z > d.max.z) d.max.z = p.z;
                // Normals and tangents use the same frame but no scale, so they stay unit length
                // when the frame is orthonormal; the tangent's w sign is kept.
                d.n.Add(x * ns[i].x + u * ns[i].y + nn * ns[i].z);
                Vector4 tg = ts[i];
                Vector3 tw = x * tg.x + u * tg.y + nn * tg.z;
                d.t.Add(new Vector4(tw.x, tw.y, tw.z, tg.w));
                d.uv.Add(uvs[i]);
            }
            for (int m = 0; m < km.tris.Length; m++)
            {
                // Submeshes without a material, including padding added in Extract, are dropped.
                if (km.mat[m] < 0) continue;
                List<int> list;
                if (!d.tris.TryGetValue(km.mat[m], out list)) d.tris[km.mat[m]] = list = new List<int>();
                int[] tri = km.tris[m];
                for (int i = 0; i < tri.Length; i++) list.Add(start + tri[i]);
            }
        }

        /// <summary>
        /// Installs finished jobs on the main thread, stopping after about 3 ms so a burst of
        /// results is spread over several frames.
        /// </summary>
        private void ProcessDone()
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < 3)
            {
                Job j;
                lock (jobLock)
                {
                    if (done.Count == 0) break;
                    j = done.Dequeue();
                    // The key is released only here, so UpdateLods may queue the same mesh again
                    // after this point if it is still missing.
                    inFlight.Remove(j.key);
                }
                ChunkState c = j.c;
                try { Install(j); }
                catch (Exception e) { XenoLog.Error("Forest chunk " + c.i + "," + c.j + " " + j.kind + ": " + e.Message); }
                // New renderers start disabled; clearing the shown sentinels makes Apply rewrite
                // every enabled flag for this chunk rather than skipping unchanged states.
                c.treeShown = c.groundShown = -9;
                for (int i = 0; i < 4; i++) c.cellShown[i] = -9;
                Apply(c);
            }
        }

        /// <summary>
        /// Converts MeshData to a Mesh with one submesh per material key; returns null with no
        /// materials when there is nothing to draw.
        /// </summary>
        private Mesh ToMesh(MeshData d, string name, out Material[] ms)
        {
            ms = null;
            if (d == null || d.v.Count == 0) return null;
            Mesh m = new Mesh { name = name };
            // 16-bit indices stop at 65535 vertices, so larger meshes switch to 32-bit indices.
            if (d.v.Count > 65000) m.indexFormat = IndexFormat.UInt32;
            m.SetVertices(d.v);
            m.SetNormals(d.n);
            m.SetTangents(d.t);
            m.SetUVs(0, d.uv);
            List<int> keys = new List<int>(d.tris.Keys);
            // Sorting the keys fixes the submesh order; ms[i] is the material for submesh i.
            keys.Sort();
            m.subMeshCount = keys.Count;
            ms = new Material[keys.Count];
            for (int i = 0; i < keys.Count; i++)
            {
                m.SetTriangles(d.tris[keys[i]], i, false);
                ms[i] = matList[keys[i]];
            }
            // Bounds come from the min and max tracked while appending, without a full
            // recalculation.
            Bounds b = new Bounds();
            b.SetMinMax(d.min, d.max);
            m.bounds = b;
            return m;
        }

        /// <summary>
        /// Wraps built data in a child object of the chunk on layer 15. The renderer starts
        /// disabled; only Apply turns it on. Returns null when the data is empty.
        /// </summary>
        private MeshRenderer Renderer_(ChunkState c, MeshData d, string name, bool shadows)
        {
            Material[] ms;
            Mesh m = ToMesh(d, name, out ms);
            if (m == null) return null;
            GameObject go = new GameObject(name);
            go.layer = 15;
            go.transform.SetParent(c.go.transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = m;
            MeshRenderer r = go.AddComponent<MeshRenderer>();
            r.sharedMaterials = ms;
            r.shadowCastingMode = shadows ? ShadowCastingMode.On : ShadowCastingMode.Off;
            r.receiveShadows = true;
            r.enabled = false;
            return r;
        }

        /// <summary>
        /// Replaces the chunk's previous renderer for the job's slot, then marks the slot built.
        /// Tree2 and Ground have no built flag: a non-null renderer is their only record.
        /// </summary>
        private void Install(Job j)
        {
            ChunkState c = j.c;
            MeshData d = j.data;
            switch (j.kind)
            {
                case JobKind.Tree0:
                    Free(ref c.tree0[j.sub]);
                    c.tree0[j.sub] = Renderer_(c, d, "trees0_" + j.sub, true);
                    c.built0[j.sub] = true;
                    break;
                case JobKind.Tree1:
                    Free(ref c.tree1[j.sub]);
                    c.tree1[j.sub] = Renderer_(c, d, "trees1_" + j.sub, false);
                    c.built1[j.sub] = true;
                    break;
                case JobKind.Tree2:
                    Free(ref c.tree2);
                    c.tree2 = Renderer_(c, d, "trees2", false);
                    break;
                case JobKind.Props:
                    Free(ref c.props4[j.sub]);
                    c.props4[j.sub] = Renderer_(c, d, "props_" + j.sub, false);
                    c.builtP[j.sub] = true;
                    break;
                case JobKind.Ground:
                    Free(ref c.ground[j.sub]);
                    c.ground[j.sub] = Renderer_(c, d, "ground" + j.sub, false);
                    break;
                case JobKind.Collider:
                    // Cleared on every path so UpdateColliders can queue the collider again later.
                    c.colPending = false;
                    if (c.groundCol != null || d == null || d.v.Count == 0) break;
                    if (!ColliderWanted(c)) break;   // player moved on while building
                    Material[] ms;
                    Mesh m = ToMesh(d, "ground_col", out ms);
                    GameObject go = new GameObject("ground_col");
                    go.layer = 15;
                    go.transform.SetParent(c.go.transform, false);
                    c.groundCol = go.AddComponent<MeshCollider>();
                    c.groundCol.sharedMesh = m;
                    break;
            }
        }
        #region floor

        /// <summary>
        /// Returns terr, or the highest forest floor above it, for a point given by latitude and
        /// longitude. Only ready forests on the same body count. A point must lie within the
        /// layout's square extent less 2 m and pass InForest with a -25 margin. The forest ground
        /// includes the current floorOffset.
        /// </summary>
        public static double Floor(CelestialBody b, double lat, double lon, double terr)
        {
            for (int i = 0; i < active.Count; i++)
            {
                XenoForest f = active[i];
                if (f == null || !f.ready || f.body != b) continue;
                double dL, dG;
                Geo.Delta(b, f.lair.lat, f.lair.lon, lat, lon, out dL, out dG);
                if (Math.Abs(dL) > f.L.E - 2 || Math.Abs(dG) > f.L.E - 2) continue;
                if (!f.L.InForest(dG, dL, -25)) continue;
                double g = f.L.Ground(dG, dL) + f.floorOffset;
                if (g > terr) terr = g;
            }
            return terr;
        }
        #endregion

        #region init
        /// <summary>
        /// Membership of the static registry follows the component's enabled state.
        /// </summary>
        private void OnEnable() { if (!active.Contains(this)) active.Add(this); }
        private void OnDisable() { active.Remove(this); }

        /// <summary>
        /// Entry point after the component is added: stores the lair, builds the local E/N/U frame
        /// from Geo.Frame, then starts the Setup coroutine.
        /// </summary>
        public void Init(LairInstance l, ForestDef d)
        {
            lair = l;
            def = d;
            body = l.body;
            bodyR = body.Radius;
            baseAlt = l.alt;
            Vector3 gUp, gN, gE;
            Geo.Frame(body, l.lat, l.lon, out gUp, out gN, out gE);
            U = transform.InverseTransformDirection(gUp).normalized;
            N = transform.InverseTransformDirection(gN).normalized;
            E = transform.InverseTransformDirection(gE).normalized;
            StartCoroutine(Setup());
        }

        /// <summary>
        /// Maps layout metres east (x), north (z) and absolute altitude y to local space. Height is
        /// relative to the lair altitude, lowered by the curvature drop (x²+z²)/2R. Example: 500 m
        /// out on a 600 km radius body drops 250000/1200000 ≈ 0.21 m.
        /// </summary>
        public Vector3 Local(double x, double z, double y)
        {
            double drop = (x * x + z * z) / (2 * bodyR);
            return E * (float)x + N * (float)z + U * (float)(y - baseAlt - drop);
        }

        /// <summary>Forest-local east/north metres to lat/lon.</summary>
        public void LatLon(double x, double z, out double la, out double lo)
        {
            // Starts from the lair position and lets Geo.Offset move it by z north and x east.
            la = lair.lat; lo = lair.lon;
            Geo.Offset(body, ref la, ref lo, z, x);
        }

        /// <summary>
        /// Planar projection onto east and north; the curvature drop added by Local is not undone.
        /// </summary>
        private void ToXZ(Vector3 local, out float x, out float z)
        {
            x = Vector3.Dot(local, E);
            z = Vector3.Dot(local, N);
        }

        private IEnumerator Setup()
        {
            // Order matters: entranceBearing must be set before CachePath, which puts it in the
            // file name. LoadKit must finish before floorIndex is read, and SetupChunks starts the
            // builder thread only after chunks exist.
            L = new ForestLayout
            {
                R = def.radius, seed = def.seed, spacing = def.spacing,
                lift = def.lift, propDensity = def.propDensity
            };
            foreach (ForestSpeciesDef sp in def.species) L.species.Add((ForestSpecies)sp);
            L.entranceBearing = def.entranceBearing >= 0 ? def.entranceBearing : BearingToHome();
            L.InitPqs();
            string cache = CachePath();
            if (cache != null && File.Exists(cache) && L.Load(cache))
            {
                XenoLog.Info("Forest " + lair.def.name + ": layout from cache");
            }
            else
            {
                Stopwatch sw = Stopwatch.StartNew();
                // Samples stock terrain on the layout's coarse grid, yielding to the next frame
                // whenever more than 6 ms has passed since the last yield.
                for (int j = 0; j < L.pqsN; j++)
                {
                    for (int i = 0; i < L.pqsN; i++)
                    {
                        double la, lo;
                        LatLon(L.PqsX(i), L.PqsX(j), out la, out lo);
                        L.pqs[j * L.pqsN + i] = (float)Geo.Terrain(body, la, lo);
                    }
                    if (sw.ElapsedMilliseconds > 6) { yield return null; sw.Reset(); sw.Start(); }
                }
                // Layout generation runs on a background thread; exceptions are stored as text
                // because they cannot cross threads, and workerDone is set in either case.
                worker = new Thread(() => { try { L.Generate(); } catch (Exception e) { workerError = e.ToString(); } workerDone = true; });
                worker.IsBackground = true;
                worker.Start();
                while (!workerDone) yield return null;
                if (workerError != null)
                {
                    XenoLog.Error("Forest " + lair.def.name + ": " + workerError);
                    failed = true;
                    yield break;
                }
                if (cache != null)
                {
                    // A failed cache write only logs; the layout is regenerated on the next load.
                    try { Directory.CreateDirectory(Path.GetDirectoryName(cache)); L.Save(cache); }
                    catch (Exception e) { XenoLog.Warn("Forest cache: " + e.Message); }
                }
            }
            XenoLog.Info("Forest " + lair.def.name + ": " + L.log.Replace("\n", " | "));

            if (!LoadKit())
            {
                failed = true;
                yield break;
            }
            MakeMaterials();
            // Ground meshes use floorMat's matList index as their only submesh key. A floor
            // material built in MakeMaterials is not in the list yet, so it is appended.
            floorIndex = matList.IndexOf(floorMat);
            if (floorIndex < 0) { matList.Add(floorMat); floorIndex = matList.Count - 1; }
            // Runs after Init has set U and before any chunk mesh is built, so the saved lift
            // applies from the start.
            LoadOffset();
            SetupChunks();
            yield return null;
            BuildOverlays();
            yield return null;
            PlaceSetPieces();
            AddSpecimens();
            RegisterSpots();
            ForestAmbience amb = gameObject.AddComponent<ForestAmbience>();
            amb.Init(this, lair, def);
            ready = true;
        }

        /// <summary>
        /// The file name encodes lair name, seed, position to five decimals, radius, spacing and
        /// entrance bearing, with '.' written as 'p' and '-' as 'm' (latitude -0.5 becomes
        /// m0p50000). Changing any of those inputs gives a new file. Returns null if building the
        /// path throws.
        /// </summary>
        private string CachePath()
        {
            try
            {
                string name = string.Format("{0}_{1}_{2:F5}_{3:F5}_{4:F0}_{5:F2}_{6:F0}",
                    lair.def.name, def.seed, lair.lat, lair.lon, def.radius, def.spacing, L.entranceBearing);
                return Path.Combine(KSPUtil.ApplicationRootPath,
                    "GameData/Daltarex/PluginData/ForestCache/" + name.Replace('.', 'p').Replace('-', 'm') + ".bin");
            }
            catch { return null; }
        }

        /// <summary>
        /// Bodies other than the home body get a fixed bearing of 90.
        /// </summary>
        private double BearingToHome()
        {
            if (body != FlightGlobals.GetHomeBody()) return 90;
            const double homeLat = -0.0972, homeLon = -74.5577;
            return Geo.Bearing(body, lair.lat, lair.lon, homeLat, homeLon);
        }

        /// <summary>
        /// Registers every child mesh of the kit prefab that has a MeshRenderer. Materials are
        /// deduplicated by cleaned name into mats and matList. Unreadable meshes are skipped after
        /// their materials are registered. Returns false, which fails Setup, when no mesh was
        /// loaded.
        /// </summary>
        private bool LoadKit()
        {
            GameObject prefab = GameDatabase.Instance.GetModelPrefab(def.kit);
            if (prefab == null)
            {
                XenoLog.Warn("Forest " + lair.def.name + ": kit '" + def.kit + "' not found");
                return false;
            }
            int skippedReadable = 0;
            foreach (MeshFilter mf in prefab.GetComponentsInChildren<MeshFilter>(true))
            {
                MeshRenderer mr = mf.GetComponent<MeshRenderer>();
                if (mr == null || mf.sharedMesh == null) continue;
                KitMesh km = new KitMesh();
                km.mesh = mf.sharedMesh;
                km.mats = mr.sharedMaterials;
                km.mat = new int[km.mats.Length];
                for (int i = 0; i < km.mats.Length; i++)
                {
                    Material m = km.mats[i];
                    if (m == null) { km.mat[i] = -1; continue; }
                    string n = m.name.Replace(" (Instance)", string.Empty);
                    if (!mats.ContainsKey(n)) mats[n] = m;
                    int mi = matList.IndexOf(mats[n]);
                    if (mi < 0) { matList.Add(mats[n]); mi = matList.Count - 1; }
                    km.mat[i] = mi;
                }
                // Vertex arrays cannot be read from non-readable meshes, so such meshes never
                // enter kit.
                if (!km.mesh.isReadable) { skippedReadable++; continue; }
                Extract(mf.gameObject.name, km);
                kit[mf.gameObject.name] = km;
            }
            if (skippedReadable > 0)
                XenoLog.Warn("Forest kit: " + skippedReadable + " meshes are not readable and were skipped");
            XenoLog.Info("Forest kit: " + kit.Count + " meshes, materials " +
                string.Join(", ", new List<string>(mats.Keys).ToArray()));
            return kit.Count > 0;
        }

        /// <summary>
        /// Copies geometry out of a kit mesh and fills gaps. Missing normals are recalculated on a
        /// temporary copy so the shared mesh is not changed. Missing UVs become zero and missing
        /// tangents become (1,0,0,1). Extra submeshes get material -1.
        /// </summary>
        private void Extract(string name, KitMesh km)
        {
            Mesh m = km.mesh;
            km.v = m.vertices;
            km.n = m.normals;
            km.uv = m.uv;
            km.t = m.tangents;
            if (km.n == null || km.n.Length != km.v.Length)
            {
                Mesh tmp = (Mesh)UnityEngine.Object.Instantiate(m);
                tmp.RecalculateNormals();
                km.n = tmp.normals;
                UnityEngine.Object.Destroy(tmp);
            }
            if (km.uv == null || km.uv.Length != km.v.Length) km.uv = new Vector2[km.v.Length];
            if (km.t == null || km.t.Length != km.v.Length)
            {
                km.t = new Vector4[km.v.Length];
                for (int i = 0; i < km.t.Length; i++) km.t[i] = new Vector4(1, 0, 0, 1);
            }
            km.tris = new int[m.subMeshCount][];
            for (int i = 0; i < m.subMeshCount; i++) km.tris[i] = m.GetTriangles(i);
            if (km.mat.Length < km.tris.Length)
            {
                int[] mm = new int[km.tris.Length];
                for (int i = 0; i < mm.Length; i++) mm[i] = i < km.mat.Length ? km.mat[i] : -1;
                km.mat = mm;
            }
            // leaves and impostors: bend normals away from the submesh centroid
            for (int s = 0; s < km.tris.Length && s < km.mats.Length; s++)
            {
                // Matching works on the raw material name, so a " (Instance)" suffix does not stop
                // the prefix test.
                string mn = km.mats[s] != null ? km.mats[s].name : string.Empty;
                bool leaves = mn.StartsWith("forest_leaves");
                bool impostor = mn.StartsWith("forest_imp") || mn.StartsWith("forest_lily");
                // Only leaf and impostor/lily submeshes are reshaded: leaves point outward from
                // the submesh centre plus 0.55 up, and impostors use horizontal outward direction
                // at weight 0.45 plus up.
                if ((!leaves && !impostor) || km.tris[s].Length == 0) continue;
                // A set, so a vertex shared by several triangles is counted once in the centroid.
                HashSet<int> used = new HashSet<int>(km.tris[s]);
                Vector3 c = Vector3.zero;
                foreach (int i in used) c += km.v[i];
                c /= Mathf.Max(1, used.Count);
                foreach (int i in used)
                {
                    Vector3 d = km.v[i] - c;
                    if (impostor) { d.y = 0; km.n[i] = (d.normalized * 0.45f + Vector3.up).normalized; }
                    else km.n[i] = (d.normalized + Vector3.up * 0.55f).normalized;
                }
            }
        }
        #endregion

        #region materials
        /// <summary>
        /// Returns null for names not found in the kit's materials.
        /// </summary>
        private Material Mat(string name)
        {
            Material m;
            return mats.TryGetValue(name, out m) ? m : null;
        }

        private Texture2D Tex(string n, bool normal = false)
        {
            return GameDatabase.Instance.GetTexture(def.texDir + "/" + n, normal);
        }

        /// <summary>
        /// Uses the kit's forest_litter material for the floor if present, otherwise builds one
        /// from textures. Path and streambed use alpha cutoff at 0.5. Water and pond use a
        /// translucent shader, falling back to the specular variant. Queue 3001 draws them after
        /// the default transparent queue of 3000.
        /// </summary>
        private void MakeMaterials()
        {
            floorMat = Mat("forest_litter");
            if (floorMat == null)
            {
                floorMat = new Material(Shader.Find("KSP/Bumped"));
                floorMat.mainTexture = Tex("forest_floor");
                floorMat.SetTexture("_BumpMap", Tex("forest_floor_NRM", true));
            }
            Shader cutout = Shader.Find("KSP/Alpha/Cutoff");
            Shader transl = Shader.Find("KSP/Alpha/Translucent") ?? Shader.Find("KSP/Alpha/Translucent Specular");
            pathMat = new Material(cutout) { name = "forest_path" };
            pathMat.mainTexture = Tex("forest_path");
            pathMat.SetFloat("_Cutoff", 0.5f);
            bedMat = new Material(cutout) { name = "forest_bed" };
            bedMat.mainTexture = Tex("forest_streambed");
            bedMat.SetFloat("_Cutoff", 0.5f);
            waterMat = new Material(transl) { name = "forest_water" };
            waterMat.mainTexture = Tex("forest_water");
            waterMat.renderQueue = 3001;
            pondMat = new Material(transl) { name = "forest_pond" };
            pondMat.mainTexture = Tex("forest_pondwater");
            pondMat.renderQueue = 3001;
            foreach (Material m in new Material[] { pathMat, bedMat, waterMat, pondMat })
                if (m.HasProperty("_Color")) m.SetColor("_Color", Color.white);
            scrollMats.Add(waterMat);
        }

        private void SetupChunks()
        {
            // Example: a half-extent E of 250 m gives ceil(500/80) = 7 chunks per side, covering
            // -250 to +310; instances outside the grid are ignored.
            nC = (int)Math.Ceiling(2 * L.E / Chunk);
            chunks = new ChunkState[nC * nC];
            for (int j = 0; j < nC; j++)
                for (int i = 0; i < nC; i++)
                    chunks[j * nC + i] = new ChunkState {
                        i = i, j = j, index = j * nC + i,
                        x0 = (float)(-L.E + i * Chunk), z0 = (float)(-L.E + j * Chunk) };
            // Each tree index is listed both for the whole chunk (billboard, colliders) and for
            // its quadrant (near and mid meshes).
            for (int i = 0; i < L.trees.Count; i++)
            {
                ForestInstance t = L.trees[i];
                ChunkState c = ChunkAt(t.x, t.z);
                if (c == null) continue;
                c.trees.Add(i);
                c.qTrees[Quad(c, t.x, t.z)].Add(i);
            }
            for (int i = 0; i < L.props.Count; i++)
            {
                ForestInstance p = L.props[i];
                ChunkState c = ChunkAt(p.x, p.z);
                if (c == null) continue;
                c.props.Add(i);
                c.qProps[Quad(c, p.x, p.z)].Add(i);
            }
            foreach (ChunkState c in chunks)
            {
                c.go = new GameObject("forest_chunk_" + c.i + "_" + c.j);
                c.go.transform.SetParent(transform, false);
                c.go.layer = 15;
            }
            // Stored before the builder starts because GroundData reads wind on that thread.
            wind = Winding();
            builder = new Thread(BuilderLoop);
            builder.IsBackground = true;
            builder.Name = "XenoForestBuilder";
            builder.Start();
        }

        /// <summary>
        /// Quadrant 0 is the low-x, low-z cell, 1 adds high x, 2 adds high z, 3 is both. Example:
        /// x0 = -250 and x = -205 is 45 m in, at least 40, so bit 1 is set.
        /// </summary>
        private static int Quad(ChunkState c, float x, float z)
        {
            return (x - c.x0 >= Cell ? 1 : 0) + (z - c.z0 >= Cell ? 2 : 0);
        }

        /// <summary>
        /// Floors the offset from the grid's low corner; returns null outside the grid.
        /// </summary>
        private ChunkState ChunkAt(double x, double z)
        {
            int i = (int)Math.Floor((x + L.E) / Chunk);
            int j = (int)Math.Floor((z + L.E) / Chunk);
            if (i < 0 || j < 0 || i >= nC || j >= nC) return null;
            return chunks[j * nC + i];
        }

        /// <summary>
        /// Compares the chunk centre's distance from the origin, minus 56.8, with 1.1 times the
        /// forest radius plus 20. Example: radius 200 gives a limit of 240; a centre at (200, 200)
        /// gives 282.8 - 56.8 = 226, so the chunk has ground.
        /// </summary>
        private bool ChunkHasGround(ChunkState c)
        {
            float cx = c.x0 + Cell, cz = c.z0 + Cell;
            double dSq = Math.Sqrt(cx * cx + cz * cz) - 56.8;
            return dSq < L.R * 1.1 + 20;
        }

        /// <summary>
        /// Distance from a point to an axis-aligned square; zero inside it.
        /// </summary>
        private static float BoxDist(float x0, float z0, float size, float x, float z)
        {
            float dx = Mathf.Max(0, Mathf.Max(x0 - x, x - (x0 + size)));
            float dz = Mathf.Max(0, Mathf.Max(z0 - z, z - (z0 + size)));
            return Mathf.Sqrt(dx * dx + dz * dz);
        }
        #endregion

        #region ticking
        /// <summary>
        /// Scrolls water textures every frame, runs LOD selection every 0.25 s, colliders every 0.5
        /// s and the terrain probe every 2 s; finished jobs are installed every frame.
        /// </summary>
        private void Update()
        {
            if (!ready) return;
            float t = Time.time;
            foreach (Material m in scrollMats)
                if (m != null) m.mainTextureOffset = new Vector2(0, -t * 0.12f);
            if (pondMat != null) pondMat.mainTextureOffset = new Vector2(Mathf.Sin(t * 0.02f) * 0.3f, t * 0.004f);
            if (cascadeMat != null) cascadeMat.mainTextureOffset = new Vector2(0, t * 0.9f);
            lodTimer -= Time.deltaTime;
            if (lodTimer <= 0)
            {
                lodTimer = 0.25f;
                UpdateLods();
            }
            colTimer -= Time.deltaTime;
            if (colTimer <= 0)
            {
                colTimer = 0.5f;
                UpdateColliders();
            }
            probeTimer -= Time.deltaTime;
            if (probeTimer <= 0)
            {
                probeTimer = 2f;
                ProbeTerrain();
            }
            ProcessDone();
        }

        private Vector3 CamLocal()
        {
            // Falls back to the local origin when no camera exists, so distances are then measured
            // from the forest centre.
            Camera cam = FlightCamera.fetch != null ? FlightCamera.fetch.mainCamera : Camera.main;
            return cam != null ? transform.InverseTransformPoint(cam.transform.position) : Vector3.zero;
        }

        /// <summary>
        /// Recomputes per chunk and per cell distances from the camera, queues missing meshes,
        /// applies visibility and frees meshes that are far enough away; then picks the elder's
        /// LOD.
        /// </summary>
        private void UpdateLods()
        {
            Vector3 cam = CamLocal();
            float camX, camZ;
            ToXZ(cam, out camX, out camZ);
            // Height above or below the local origin beyond 30 m is added to every distance, so a
            // camera high overhead moves all chunks to coarser levels.
            float camHeight = Mathf.Max(0, Mathf.Abs(Vector3.Dot(cam, U)) - 30);
            foreach (ChunkState c in chunks)
            {
                float d = Mathf.Sqrt(Sq(BoxDist(c.x0, c.z0, Chunk, camX, camZ)) + camHeight * camHeight);
                c.dist = d;
                for (int q = 0; q < 4; q++)
                {
                    float cx = c.x0 + (q % 2) * Cell, cz = c.z0 + (q / 2) * Cell;
                    c.qDist[q] = Mathf.Sqrt(Sq(BoxDist(cx, cz, Cell, camX, camZ)) + camHeight * camHeight);
                }
                // c.wantTree still holds the previous pass's choice, giving 8 m of hysteresis: a
                // chunk on cells keeps them until it is 8 m past midRange.
                int wantTree = d < def.midRange + (c.wantTree <= 1 ? 8 : 0) ? 1 : 2;
                // Ground level 0 is the finest (step 1) and 3 the coarsest (step 8).
                int wantGround = d < def.groundFine ? 0 : d < def.groundMid ? 1 : d < def.groundCoarse ? 2 : 3;
                c.wantTree = wantTree;
                c.wantGround = wantGround;

                // ------------------------------------------------------------------ jobs
                if (c.trees.Count > 0)
                {
                    // The billboard is the fallback under the mid cells, so it must exist near the camera too.
                    if (c.tree2 == null) Enqueue(c, JobKind.Tree2, 0, d + 400);
                    if (wantTree == 1)
                    {
                        for (int q = 0; q < 4; q++)
                        {
                            if (c.qTrees[q].Count == 0) continue;
                            bool near = c.qDist[q] < def.nearRange + (c.cellShown[q] == 0 ? 8 : 0);
                            // Priorities offset the distance: mid trees +10, props +20, billboard
                            // +400, ground -50, so ground is built before trees at the same
                            // distance.
                            if (!c.built1[q]) Enqueue(c, JobKind.Tree1, q, c.qDist[q] + 10);
                            // Near meshes use the same 8 m hysteresis as Apply while the cell is
                            // already shown near.
                            if (near && !c.built0[q]) Enqueue(c, JobKind.Tree0, q, c.qDist[q]);
                        }
                    }
                }
                // Only the wanted level is queued; other loaded levels stay as fallbacks for
                // Apply.
                if (ChunkHasGround(c) && c.ground[wantGround] == null)
                    Enqueue(c, JobKind.Ground, wantGround, d - 50);
                for (int q = 0; q < 4; q++)
                {
                    c.wantProps[q] = c.qDist[q] < def.propRange;
                    if (c.wantProps[q] && c.qProps[q].Count > 0 && !c.builtP[q])
                        Enqueue(c, JobKind.Props, q, c.qDist[q] + 20);
                }
                Apply(c);

                // ------------------------------------------------------------------ release
                for (int q = 0; q < 4; q++)
                {
                    // Release limits are wider than build limits to avoid rebuild churn. Example:
                    // nearRange 30 builds near meshes within 30 m (38 while shown) and frees them
                    // past 66 m.
                    if (c.built0[q] && c.qDist[q] > def.nearRange * 2.2f)
                    {
                        Free(ref c.tree0[q]); c.built0[q] = false;
                    }
                    if (c.built1[q] && c.qDist[q] > def.midRange * 1.6f)
                    {
                        Free(ref c.tree1[q]); c.built1[q] = false;
                    }
                }
                // Only ground levels 0 and 1 are ever freed here; once built, levels 2 and 3 stay
                // until OnDestroy.
                if (c.ground[0] != null && d > def.groundFine * 2f) Free(ref c.ground[0]);
                if (c.ground[1] != null && d > def.groundMid * 1.8f) Free(ref c.ground[1]);
                for (int q = 0; q < 4; q++)
                    if (c.builtP[q] && c.qDist[q] > def.propRange * 1.8f) { Free(ref c.props4[q]); c.builtP[q] = false; }
            }

            // --------------------------------------------------------------- elder
            if (elder != null)
            {
                float ex, ez;
                ToXZ(elder.localPosition, out ex, out ez);
                // Planar distance only; camera height does not affect the elder's LOD.
                float ed = Mathf.Sqrt((ex - camX) * (ex - camX) + (ez - camZ) * (ez - camZ));
                int lod = ed < def.nearRange * 2f ? 0 : ed < def.midRange * 1.5f ? 1 : 2;
                if (lod != elderLod)
                {
                    elderLod = lod;
                    for (int i = 0; i < 3; i++)
                        if (elderLods[i] != null) elderLods[i].enabled = i == lod;
                }
            }
        }

        private static float Sq(float x) { return x * x; }

        /// <summary>
        /// Each renderer owns a mesh built for it, so the mesh is destroyed with the object; the
        /// caller's reference is cleared.
        /// </summary>
        private void Free(ref MeshRenderer r)
        {
            if (r == null) return;
            MeshFilter mf = r.GetComponent<MeshFilter>();
            if (mf != null && mf.sharedMesh != null) Destroy(mf.sharedMesh);
            Destroy(r.gameObject);
            r = null;
        }

        /// <summary>Decide what each chunk is showing. Geometry for the wanted distance always exists;
        /// if it is not built yet, the previously best-matching cell stays on until it is.</summary>
        private void Apply(ChunkState c)
        {
            // trees, per cell
            bool usingCells = c.wantTree == 1;
            // The chunk shows cells only if every quadrant has some built mesh; otherwise the
            // whole chunk stays on the billboard so no cell is left bare.
            if (usingCells)
                for (int q = 0; q < 4; q++)
                    if (!c.CellReady(q, 1) && !c.CellReady(q, 0)) { usingCells = false; break; }
            if (!usingCells && c.tree2 == null) usingCells = true;   // last resort - show nothing rather than flicker forever
            for (int q = 0; q < 4; q++)
            {
                int show = -1;
                if (usingCells && c.qTrees[q].Count > 0)
                {
                    // Per quadrant: near mesh if close and built, else mid mesh, else near mesh,
                    // else nothing.
                    bool near = c.qDist[q] < def.nearRange + (c.cellShown[q] == 0 ? 8 : 0);
                    show = near && c.built0[q] ? 0 : c.built1[q] ? 1 : c.built0[q] ? 0 : -1;
                }
                // Enabled flags are written only when the choice changes.
                if (show != c.cellShown[q])
                {
                    c.cellShown[q] = show;
                    if (c.tree0[q] != null) c.tree0[q].enabled = show == 0;
                    if (c.tree1[q] != null) c.tree1[q].enabled = show == 1;
                }
            }
            int treeWant = usingCells ? 1 : 2;
            // Also compares the billboard's actual state, in case it was installed after treeShown
            // was last set.
            if (treeWant != c.treeShown || (c.tree2 != null && c.tree2.enabled != (treeWant == 2)))
            {
                c.treeShown = treeWant;
                if (c.tree2 != null) c.tree2.enabled = treeWant == 2;
            }

            // ground: exactly one, the best loaded for the wanted distance
            int gShow = -1;
            // Falls back to the loaded level nearest the wanted one; ties keep the finer level
            // because only a strictly closer level replaces it. Example: wanted 2 with levels 1
            // and 3 loaded shows 1.
            if (c.ground[c.wantGround] != null) gShow = c.wantGround;
            else
                for (int l = 0; l < 4; l++)
                    if (c.ground[l] != null)
                    {
                        if (gShow < 0 || Math.Abs(l - c.wantGround) < Math.Abs(gShow - c.wantGround)) gShow = l;
                    }
            if (gShow != c.groundShown)
            {
                for (int l = 0; l < 4; l++) if (c.ground[l] != null) c.ground[l].enabled = l == gShow;
                c.groundShown = gShow;
            }

            // understory
            for (int q = 0; q < 4; q++) if (c.props4[q] != null) c.props4[q].enabled = c.wantProps[q];
        }
        #endregion

        #region mesh geometry
        /// <summary>
        /// Returns 0 if the triangle (0,0), (1,0), (0,1) in layout space faces along U with that
        /// vertex order, else 1; grid triangles use the matching index order so they face up.
        /// </summary>
        private int Winding()
        {
            Vector3 a = Local(0, 0, 0), b = Local(1, 0, 0), cC = Local(0, 1, 0);
            return Vector3.Dot(Vector3.Cross(b - a, cC - a), U) > 0 ? 0 : 1;
        }

        /// <summary>A grid sample for the floor. Heights along the outer ring are samples of the same points
        /// the chunk beyond uses, so the seam is crossed on the same triangle edge.</summary>
        private MeshData GroundData(ChunkState c, int step, bool visual)
        {
            // n vertices per side; step 4 gives n = 21, 20 by 20 quads and 800 triangles before
            // skirts.
            MeshData d = new MeshData();
            int n = (int)(Chunk / step) + 1;
            // Start indices into the layout's one-metre ground grid; indices past its last column
            // or row are clamped in the loop, repeating the edge sample.
            int gi0 = (int)Math.Round(c.x0 + L.E), gj0 = (int)Math.Round(c.z0 + L.E);
            float tile = def.floorTile;
            Vector4 tgt = new Vector4(E.x, E.y, E.z, -1);
            for (int jj = 0; jj < n; jj++)
            {
                for (int ii = 0; ii < n; ii++)
                {
                    int gi = Math.Min(L.gN - 1, gi0 + ii * step);
                    int gj = Math.Min(L.gN - 1, gj0 + jj * step);
                    double x = -L.E + gi, z = -L.E + gj;
                    Vector3 p = Local(x, z, L.GroundAt(gi, gj));
                    d.v.Add(p);
                    if (p.x < d.min.x) d.min.x = p.x; if (p.y < d.min.y) d.min.y = p.y; if (p.z < d.min.z) d.min.z = p.z;
                    if (p.x > d.max.x) d.max.x = p.x; if (p.y > d.max.y) d.max.y = p.y; if (p.z > d.max.z) d.max.z = p.z;
                    // Collider meshes get placeholder normals, tangents and UVs; only positions
                    // matter there.
                    if (!visual)
                    {
                        d.n.Add(U);
                        d.t.Add(tgt);
                        d.uv.Add(Vector2.zero);
                        continue;
                    }
                    // Central differences over two samples; the normal 2U - E·sx - N·sz is the
                    // gradient normal for that two-metre span, clamped to one-sided at the grid
                    // border.
                    double sx = L.GroundAt(Math.Min(L.gN - 1, gi + 1), gj) - L.GroundAt(Math.Max(0, gi - 1), gj);
                    double sz = L.GroundAt(gi, Math.Min(L.gN - 1, gj + 1)) - L.GroundAt(gi, Math.Max(0, gj - 1));
                    // Noise shifts UVs by up to ±3.5 m before dividing by the tile size, so the
                    // floor texture does not repeat in a visible grid.
                    double a = (ForestLayout.Fbm(x / 23.0, z / 23.0, 7, 2) - 0.5) * 7;
                    double b = (ForestLayout.Fbm(x / 23.0 + 40, z / 23.0, 8, 2) - 0.5) * 7;
                    d.n.Add((U * 2 - E * (float)sx - N * (float)sz).normalized);
                    d.uv.Add(new Vector2((float)((x + a) / tile), (float)((z + b) / tile)));
                    d.t.Add(tgt);
                }
            }
            List<int> t = new List<int>(n * n * 6);
            for (int jj = 0; jj < n - 1; jj++)
                for (int ii = 0; ii < n - 1; ii++)
                {
                    int v0 = jj * n + ii, v1 = v0 + 1, v2 = v0 + n + 1, v3 = v0 + n;
                    if (wind == 0) { t.Add(v0); t.Add(v1); t.Add(v2); t.Add(v0); t.Add(v2); t.Add(v3); }
                    else { t.Add(v0); t.Add(v2); t.Add(v1); t.Add(v0); t.Add(v3); t.Add(v2); }
                }
            // Each coarse level drops a vertical strip 0.25 × step below every edge (2 m at step
            // 8). Both windings are added, so the skirt shows from either side.
            if (visual && step > 1)
            {
                // A skirt under each edge, or every coarse tile leaves a gap between itself and the fine tiles.
                int[][] edges = new int[4][];
                for (int k = 0; k < 4; k++) edges[k] = new int[n];
                for (int k = 0; k < n; k++)
                {
                    // Edges run bottom row, top row reversed, left column reversed and right
                    // column; each list indexes the grid vertices along one border.
                    edges[0][k] = k;
                    edges[1][k] = (n - 1) * n + (n - 1 - k);
                    edges[2][k] = (n - 1 - k) * n;
                    edges[3][k] = k * n + (n - 1);
                }
                foreach (int[] edge in edges)
                {
                    int s0 = d.v.Count;
                    foreach (int e in edge)
                    {
                        d.v.Add(d.v[e] - U * (0.25f * step));
                        d.n.Add(d.n[e]);
                        d.uv.Add(d.uv[e]);
                        d.t.Add(d.t[e]);
                    }
                    for (int k = 0; k < n - 1; k++)
                    {
                        int e0 = edge[k], e1 = edge[k + 1], s1 = s0 + k, s1b = s0 + k + 1;
                        t.Add(e0); t.Add(s1); t.Add(e1); t.Add(e1); t.Add(s1); t.Add(s1b);
                        t.Add(e0); t.Add(e1); t.Add(s1); t.Add(e1); t.Add(s1b); t.Add(s1);
                    }
                }
            }
            // All floor triangles, skirts included, use the floor material's key.
            d.tris[floorIndex] = t;
            return d;
        }
        #endregion

        #region colliders
        /// <summary>
        /// Pooled colliders reused each pass; unused entries are disabled, not destroyed.
        /// </summary>
        private readonly List<CapsuleCollider> trunkPool = new List<CapsuleCollider>();
        private readonly List<SphereCollider> rockPool = new List<SphereCollider>();
        private GameObject colRoot;
        private float vesX, vesZ;
        private bool vesNear;

        /// <summary>
        /// A ground collider is wanted only while the vessel is near the forest, the chunk has
        /// ground, and the chunk is within colliderRange of the vessel.
        /// </summary>
        private bool ColliderWanted(ChunkState c)
        {
            float r = def.colliderRange;
            return vesNear && ChunkHasGround(c) && BoxDist(c.x0, c.z0, Chunk, vesX, vesZ) < r;
        }

        /// <summary>
        /// Tracks the active vessel in layout space, requests or removes per-chunk ground colliders
        /// and repositions pooled trunk and rock colliders around it.
        /// </summary>
        private void UpdateColliders()
        {
            Vessel v = FlightGlobals.ActiveVessel;
            if (v == null) return;
            Vector3 vl = transform.InverseTransformPoint(v.transform.position);
            ToXZ(vl, out vesX, out vesZ);
            float vesH = Vector3.Dot(vl, U);
            // Near means within 1.2 times the forest radius plus colliderRange horizontally and
            // within 400 m vertically of the local origin.
            vesNear = Mathf.Sqrt(vesX * vesX + vesZ * vesZ) < L.R * 1.2f + def.colliderRange && Mathf.Abs(vesH) < 400;
            if (colRoot == null)
            {
                colRoot = new GameObject("forest_colliders");
                colRoot.layer = 15;
                colRoot.transform.SetParent(transform, false);
            }
            float r = def.colliderRange;

            foreach (ChunkState c in chunks)
            {
                bool want = ColliderWanted(c);
                if (want && c.groundCol == null && !c.colPending)
                {
                    c.colPending = true;
                    // Collider jobs get 100 m off their distance, ahead of most visual jobs.
                    Enqueue(c, JobKind.Collider, 0, BoxDist(c.x0, c.z0, Chunk, vesX, vesZ) - 100);
                }
                else if (!want && c.groundCol != null && BoxDist(c.x0, c.z0, Chunk, vesX, vesZ) > r + 20)
                {
                    Destroy(c.groundCol.sharedMesh);
                    Destroy(c.groundCol.gameObject);
                    c.groundCol = null;
                }
            }

            int used = 0;
            int usedRock = 0;
            if (vesNear)
            {
                foreach (ChunkState c in chunks)
                {
                    if (BoxDist(c.x0, c.z0, Chunk, vesX, vesZ) > r) continue;
                    foreach (int i in c.trees)
                    {
                        ForestInstance t = L.trees[i];
                        float dx = t.x - vesX, dz = t.z - vesZ;
                        if (dx * dx + dz * dz > r * r) continue;
                        ForestSpeciesDef sp = def.species[t.kind];
                        if (used >= trunkPool.Count)
                        {
                            GameObject go = new GameObject("trunk");
                            go.layer = 15;
                            go.transform.SetParent(colRoot.transform, false);
                            CapsuleCollider cc = go.AddComponent<CapsuleCollider>();
                            cc.direction = 1;
                            trunkPool.Add(cc);
                        }
                        CapsuleCollider col = trunkPool[used++];
                        if (!col.enabled) col.enabled = true;
                        float h = sp.trunkHeight * t.scale, rad = sp.trunkRadius * t.scale;
                        // Capsule centred half its height up, less 0.3 m; LookRotation(N, U) puts
                        // local Y along U, matching direction 1 (the Y axis).
                        col.transform.localPosition = Local(t.x, t.z, t.y) + U * (h * 0.5f - 0.3f);
                        col.transform.localRotation = Quaternion.LookRotation(N, U);
                        col.radius = rad;
                        col.height = h;
                    }
                    foreach (int i in c.props)
                    {
                        ForestInstance p = L.props[i];
                        if (p.kind != (int)ForestProp.StreamRock && p.kind != (int)ForestProp.Rock &&
                            p.kind != (int)ForestProp.Log) continue;
                        // Only rocks, stream rocks and logs at scale 0.7 or more get colliders.
                        if (p.scale < 0.7f) continue;
                        float dx = p.x - vesX, dz = p.z - vesZ;
                        if (dx * dx + dz * dz > r * r) continue;
                        if (usedRock >= rockPool.Count)
                        {
                            GameObject go = new GameObject("rock");
                            go.layer = 15;
                            go.transform.SetParent(colRoot.transform, false);
                            rockPool.Add(go.AddComponent<SphereCollider>());
                        }
                        SphereCollider sc = rockPool[usedRock++];
                        if (!sc.enabled) sc.enabled = true;
                        bool log = p.kind == (int)ForestProp.Log;
                        // Logs get a smaller sphere raised more; example scale 1 gives a log 0.35
                        // m radius at 0.3 m up, a rock 0.65 m at 0.15 m up.
                        sc.radius = log ? 0.35f * p.scale : 0.65f * p.scale;
                        sc.transform.localPosition = Local(p.x, p.z, p.y) + U * (log ? 0.3f * p.scale : 0.15f * p.scale);
                    }
                }
            }
            for (int i = used; i < trunkPool.Count; i++) if (trunkPool[i].enabled) trunkPool[i].enabled = false;
            for (int i = usedRock; i < rockPool.Count; i++) if (rockPool[i].enabled) rockPool[i].enabled = false;
        }
        #endregion

        #region terrain alignment
        /// <summary>
        /// Lifts the forest when stock terrain pokes through its floor near a vessel within 300 m
        /// of the floor. Forty random points 5 to 145 m around the vessel are raycast from 40 m
        /// above the forest floor, 120 m down on layer 15. Only hits on objects with a PQ component
        /// count.
        /// </summary>
        private void ProbeTerrain()
        {
            Vessel v = FlightGlobals.ActiveVessel;
            if (v == null || !vesNear) return;
            if (v.altitude - (L.Ground(vesX, vesZ) + floorOffset) > 300) return;
            Vector3 up = transform.TransformDirection(U).normalized;
            double worst = double.MinValue;
            System.Random rnd = new System.Random((int)(Time.time * 10));
            for (int k = 0; k < 40; k++)
            {
                double a = rnd.NextDouble() * Math.PI * 2, rr = 5 + rnd.NextDouble() * 140;
                double x = vesX + Math.Cos(a) * rr, z = vesZ + Math.Sin(a) * rr;
                if (!L.InForest(x, z, 12)) continue;
                double g = L.Ground(x, z);
                Vector3 origin = transform.TransformPoint(Local(x, z, g + 40));
                RaycastHit[] hits = Physics.RaycastAll(origin, -up, 120f, 1 << 15, QueryTriggerInteraction.Ignore);
                for (int h = 0; h < hits.Length; h++)
                {
                    if (hits[h].collider == null || hits[h].collider.GetComponent<PQ>() == null) continue;
                    double pHeight = Vector3.Dot(transform.InverseTransformPoint(hits[h].point), U);
                    double ourFloor = Vector3.Dot(Local(x, z, g), U);
                    // Positive when the stock surface is above the forest floor at that point.
                    worst = Math.Max(worst, pHeight - ourFloor);
                }
            }
            if (worst == double.MinValue) return;
            // Adds 0.3 m clearance and caps the total offset at 3 m. Example: worst 0.4 with
            // offset 1 raises by 0.7 to 1.7; worst 2.5 raises by only 2 to 3. Stock terrain below
            // the floor gives a rise of 0.05 or less and nothing moves.
            double rise = worst + 0.3;
            if (rise <= 0.05 || floorOffset >= 3) return;
            rise = Math.Min(rise, 3 - floorOffset);
            floorOffset += rise;
            // Moving the transform shifts everything built in local space at once; Floor adds
            // floorOffset to report the raised height.
            transform.position += up * (float)rise;
            lair.LiftFossils(rise);
            XenoLog.Info(string.Format("Forest {0}: stock terrain within {1:F2} m of the floor here; forest raised to +{2:F2} m",
                lair.def.name, worst, floorOffset));
            SaveOffset();
        }

        /// <summary>
        /// Stored next to the layout cache, so it is tied to the same layout inputs.
        /// </summary>
        private string OffsetPath()
        {
            string p = CachePath();
            return p == null ? null : p + ".offset";
        }

        private void SaveOffset()
        {
            try
            {
                string p = OffsetPath();
                // Round-trip format with invariant culture, so the value reads back exactly
                // regardless of locale; failures are ignored.
                if (p != null) File.WriteAllText(p, floorOffset.ToString("R", CultureInfo.InvariantCulture));
            }
            catch { }
        }

        private void LoadOffset()
        {
            try
            {
                string p = OffsetPath();
                double o;
                if (p != null && File.Exists(p) &&
                    double.TryParse(File.ReadAllText(p), NumberStyles.Float, CultureInfo.InvariantCulture, out o) && o > 0)
                {
                    // Only positive values are used, clamped to the same 3 m cap as ProbeTerrain.
                    floorOffset = Math.Min(o, 3);
                    transform.position += transform.TransformDirection(U).normalized * (float)floorOffset;
                }
            }
            catch { }
        }
        #endregion

        #region overlays
        /// <summary>
        /// Builds a rendered mesh from rows of `across` vertices each; at least two rows are
        /// needed. Normals are all U and tangents follow E.
        /// </summary>
        private GameObject Strip(string name, List<Vector3> v, List<Vector2> uv, int across, Material m, bool shadows = false)
        {
            if (v.Count < across * 2) return null;
            List<int> t = new List<int>();
            int rows = v.Count / across;
            List<Vector3> nrm = new List<Vector3>();
            for (int i = 0; i < v.Count; i++) nrm.Add(U);
            for (int jj = 0; jj < rows - 1; jj++)
                for (int ii = 0; ii < across - 1; ii++)
                {
                    int a = jj * across + ii, b = a + 1, c = a + across, dd = c + 1;
                    // Each quad's winding is chosen so it faces along U, whichever way the source
                    // line runs.
                    bool normalUp = Vector3.Dot(Vector3.Cross(v[b] - v[a], v[dd] - v[a]), U) > 0;
                    if (normalUp) { t.Add(a); t.Add(b); t.Add(dd); t.Add(a); t.Add(dd); t.Add(c); }
                    else { t.Add(a); t.Add(dd); t.Add(b); t.Add(a); t.Add(c); t.Add(dd); }
                }
            Mesh m2 = new Mesh { name = name };
            if (v.Count > 65000) m2.indexFormat = IndexFormat.UInt32;
            m2.SetVertices(v);
            m2.SetUVs(0, uv);
            m2.SetNormals(nrm);
            m2.SetTriangles(t, 0);
            m2.RecalculateBounds();
            List<Vector4> tg = new List<Vector4>();
            for (int i = 0; i < v.Count; i++) tg.Add(new Vector4(E.x, E.y, E.z, -1));
            m2.SetTangents(tg);
            GameObject go = new GameObject(name);
            go.layer = 15;
            go.transform.SetParent(transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = m2;
            MeshRenderer r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = m;
            r.shadowCastingMode = shadows ? ShadowCastingMode.On : ShadowCastingMode.Off;
            r.receiveShadows = true;
            overlays.Add(go);
            return go;
        }

        /// <summary>A cross-section ribbon along part of a channel line.</summary>
        private void Ribbon(string name, List<double[]> line, int from, int to,
            Func<int, double> halfW, Func<double, double, int, double> height,
            int across, double vTile, Material m, Func<int, bool> skip = null)
        {
            // Builds the ribbon as strips of at most 60 rows. A strip's last row is reused as the
            // next strip's first row so there is no gap. Rows where skip is true end the current
            // strip; a strip needs two rows to be emitted.
            List<Vector3> v = new List<Vector3>();
            List<Vector2> uv = new List<Vector2>();
            int part = 0, inPart = 0;
            for (int i = from; i < to; i++)
            {
                if (skip != null && skip(i))
                {
                    if (inPart > 1) Strip(name + part++, v, uv, across, m);
                    v = new List<Vector3>();
                    uv = new List<Vector2>();
                    inPart = 0;
                    continue;
                }
                // Direction comes from the neighbouring points, clamped to the range, and the
                // cross-section runs perpendicular to it; 1e-9 avoids division by zero when
                // neighbours coincide.
                int a = Math.Max(from, i - 1), b = Math.Min(to - 1, i + 1);
                double dx = line[b][0] - line[a][0], dz = line[b][1] - line[a][1];
                double ln = Math.Sqrt(dx * dx + dz * dz) + 1e-9;
                double nx = -dz / ln, nz = dx / ln;
                double hw = halfW(i);
                // The V coordinate uses column 4 of the point when present, else the point index.
                double along = line[i].Length > 4 ? line[i][4] : i;
                for (int k = 0; k < across; k++)
                {
                    // Spreads vertices evenly from -hw to +hw; with across 5 the offsets are -hw,
                    // -hw/2, 0, hw/2, hw.
                    double t = ((double)k / (across - 1) * 2 - 1) * hw;
                    double x = line[i][0] + nx * t, z = line[i][1] + nz * t;
                    v.Add(Local(x, z, height(x, z, i)));
                    uv.Add(new Vector2((float)k / (across - 1), (float)(along / vTile)));
                }
                inPart++;
                if (inPart >= 60 && i < to - 1)
                {
                    Strip(name + part++, v, uv, across, m);
                    List<Vector3> keepV = v.GetRange(v.Count - across, across);
                    List<Vector2> keepU = uv.GetRange(uv.Count - across, across);
                    v = new List<Vector3>(keepV);
                    uv = new List<Vector2>(keepU);
                    inPart = 1;
                }
            }
            if (inPart > 1) Strip(name + part, v, uv, across, m);
        }

        private void BuildOverlays()
        {
            List<double[]> st = L.stream;
            if (st.Count > 2)
            {
                // The streambed follows the ground 0.03 m up, using column 3 plus 1.3 as
                // half-width; the water uses column 2 as its surface height, narrower and 0.03 m
                // lower.
                Ribbon("forest_bed", st, 0, st.Count, i => st[i][3] + 1.3,
                    (x, z, i) => L.Ground(x, z) + 0.03, 7,
                    2 * (st[0][3] + 1.3), bedMat);
                Ribbon("forest_water", st, 0, st.Count, i => st[i][3] + 0.35,
                    (x, z, i) => st[i][2] - 0.03, 3, 4, waterMat);
            }
            List<double[]> path = L.path;
            Func<int, double> pw = i => path[i][3] * 1.25;
            Func<double, double, int, double> ph = (x, z, i) => L.Ground(x, z) + 0.04;
            // The main path omits points whose column 5 exceeds 0.5; side trails after
            // mainPathCount are drawn whole.
            Ribbon("forest_path", path, 0, L.mainPathCount, pw, ph, 5, 2.75, pathMat, i => path[i][5] > 0.5);
            if (L.mainPathCount < path.Count)
                Ribbon("forest_trail", path, L.mainPathCount, path.Count, pw, ph, 5, 2.75, pathMat);

            Disc("forest_pool", L.pool, 1.35);
            Disc("forest_pond", L.pond, 1.35);
        }

        private void Disc(string name, double[] b, double scale)
        {
            // Fan of 32 triangles around the centre b[0], b[1] at height b[2] - 0.02, radius b[3]
            // times scale; both discs use pondMat.
            int sides = 32;
            List<Vector3> v = new List<Vector3>();
            List<Vector2> uv = new List<Vector2>();
            List<int> t = new List<int>();
            List<Vector3> n = new List<Vector3>();
            double r0 = b[3] * scale;
            v.Add(Local(b[0], b[1], b[2] - 0.02));
            uv.Add(new Vector2(0.5f, 0.5f));
            n.Add(U);
            for (int i = 0; i < sides; i++)
            {
                double a = i * Math.PI * 2 / sides;
                double x = b[0] + Math.Cos(a) * r0, z = b[1] + Math.Sin(a) * r0;
                v.Add(Local(x, z, b[2] - 0.02));
                uv.Add(new Vector2((float)(Math.Cos(a) * r0 / 8), (float)(Math.Sin(a) * r0 / 8)));
                n.Add(U);
            }
            // Local copy of the winding; the final check below flips every triangle if the first
            // one still faces away from U.
            int wind = Winding();
            for (int i = 0; i < sides; i++)
            {
                int a = 1 + i, b2 = 1 + (i + 1) % sides;
                if (wind == 0) { t.Add(0); t.Add(b2); t.Add(a); }
                else { t.Add(0); t.Add(a); t.Add(b2); }
            }
            Mesh m = new Mesh { name = name };
            m.SetVertices(v);
            m.SetUVs(0, uv);
            m.SetNormals(n);
            m.SetTriangles(t, 0);
            m.RecalculateBounds();
            // make sure the normal follows U
            int[] tris = m.triangles;
            Vector3 n0 = Vector3.Cross(v[tris[1]] - v[tris[0]], v[tris[2]] - v[tris[0]]);
            if (Vector3.Dot(n0, U) < 0)
            {
                for (int i = 0; i < tris.Length; i += 3) { int x = tris[i + 1]; tris[i + 1] = tris[i + 2]; tris[i + 2] = x; }
                m.triangles = tris;
            }
            GameObject go = new GameObject(name);
            go.layer = 15;
            go.transform.SetParent(transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = m;
            MeshRenderer r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = pondMat;
            r.shadowCastingMode = ShadowCastingMode.Off;
            overlays.Add(go);
        }
        #endregion

        #region setpieces
        /// <summary>
        /// Instantiates a model under the forest, moves its colliders to layer 15 and enables them,
        /// makes mesh colliders non-convex and removes rigidbodies so the piece stays fixed.
        /// Returns null when the url is empty or not found.
        /// </summary>
        private GameObject Prefab(string url, string name)
        {
            if (string.IsNullOrEmpty(url)) return null;
            GameObject src = GameDatabase.Instance.GetModelPrefab(url);
            if (src == null) { XenoLog.Warn("Forest: model '" + url + "' not found"); return null; }
            GameObject g = (GameObject)UnityEngine.Object.Instantiate(src);
            g.name = name;
            g.SetActive(true);
            foreach (Collider col in g.GetComponentsInChildren<Collider>(true))
            {
                col.gameObject.layer = 15;
                col.enabled = true;
            }
            foreach (MeshCollider mc in g.GetComponentsInChildren<MeshCollider>(true)) mc.convex = false;
            foreach (Rigidbody rb in g.GetComponentsInChildren<Rigidbody>(true)) Destroy(rb);
            g.transform.SetParent(transform, false);
            return g;
        }

        private Vector3 Dir(double headingDeg)
        {
            // Heading in degrees clockwise from north: 0 gives N, 90 gives E.
            double a = headingDeg * Math.PI / 180.0;
            return (E * (float)Math.Sin(a) + N * (float)Math.Cos(a)).normalized;
        }

        private void PlaceSetPieces()
        {
            GameObject bridge = Prefab(def.bridge, "forest_bridge");
            if (bridge != null)
            {
                // The bridge sits at the higher of bridge[4] and bridge[5] less 0.08 m. Its local
                // X ends up along heading bridge[2], and only X is stretched. Example: bridge[3]
                // of 15 gives (15 + 2.2) / 11 ≈ 1.56, and the scale never drops below 1.
                Vector3 dir = Dir(L.bridge[2]);
                double y = Math.Max(L.bridge[4], L.bridge[5]) - 0.08;
                bridge.transform.localPosition = Local(L.bridge[0], L.bridge[1], y);
                bridge.transform.localRotation = Quaternion.LookRotation(Vector3.Cross(dir, U), U);
                bridge.transform.localScale = new Vector3((float)Math.Max(1, (L.bridge[3] + 2.2) / 11.0), 1f, 1f);
            }
            GameObject spring = Prefab(def.spring, "forest_spring");
            if (spring != null)
            {
                spring.transform.localPosition = Local(L.cascade[0], L.cascade[1], L.pool[2] - 0.05);
                spring.transform.localRotation = Quaternion.LookRotation(Dir(L.cascade[3]), U);
                // Exposed for other code; 0.9 m ahead of the spring along its heading and 0.2 m
                // up.
                CascadeLocal = spring.transform.localPosition + Dir(L.cascade[3]) * 0.9f + U * 0.2f;
                foreach (Renderer r in spring.GetComponentsInChildren<Renderer>(true))
                    if (r.gameObject.name.StartsWith("cascade"))
                    {
                        // Renderer.material returns a per-renderer instance, whose offset Update
                        // scrolls.
                        cascadeMat = r.material;
                        r.shadowCastingMode = ShadowCastingMode.Off;
                    }
            }

            KitMesh em0, em1, imp;
            // The elder is placed only if the kit has elder_0; missing elder_1 or elder_imp leave
            // null LOD slots that are skipped.
            if (kit.TryGetValue("elder_0", out em0))
            {
                kit.TryGetValue("elder_1", out em1);
                kit.TryGetValue("elder_imp", out imp);
                GameObject e = new GameObject("forest_elder");
                e.layer = 15;
                e.transform.SetParent(transform, false);
                e.transform.localPosition = Local(L.elder[0], L.elder[1], L.elder[2] - 0.4);
                e.transform.localRotation = Quaternion.LookRotation(Rot(N, U, (float)L.elder[3]), U);
                elder = e.transform;
                KitMesh[] lods = new KitMesh[] { em0, em1, imp };
                for (int i = 0; i < 3; i++)
                {
                    if (lods[i] == null) continue;
                    GameObject go = new GameObject("elder_" + i);
                    go.layer = 15;
                    go.transform.SetParent(e.transform, false);
                    go.AddComponent<MeshFilter>().sharedMesh = lods[i].mesh;
                    MeshRenderer r = go.AddComponent<MeshRenderer>();
                    r.sharedMaterials = lods[i].mats;
                    r.shadowCastingMode = i == 2 ? ShadowCastingMode.Off : ShadowCastingMode.On;
                    elderLods[i] = r;
                    // Starts hidden; UpdateLods enables exactly one slot once the LOD index
                    // changes from -1.
                    r.enabled = false;
                }
                // Trunk only.
                CapsuleCollider cc = e.AddComponent<CapsuleCollider>();
                // Upright capsule of 1.3 m radius and 9 m height centred 4 m up, spanning from 0.5
                // m below the base to 8.5 m above.
                cc.direction = 1;
                cc.radius = 1.3f;
                cc.height = 9f;
                cc.center = new Vector3(0, 4f, 0);
                if (!string.IsNullOrEmpty(def.elderFossil))
                {
                    GameObject fo = new GameObject("fossil_" + def.elderFossil + "_00");
                    fo.transform.SetParent(transform, false);
                    // Fossil placed 2.6 m out at 20° past the elder's heading, 0.05 m above the
                    // ground.
                    double a = (L.elder[3] + 20) * Math.PI / 180.0;
                    double fx = L.elder[0] + Math.Sin(a) * 2.6, fz = L.elder[1] + Math.Cos(a) * 2.6;
                    fo.transform.localPosition = Local(fx, fz, L.Ground(fx, fz) + 0.05);
                    lair.PlaceFossil(fo.transform);
                }
            }
        }
        #endregion

        #region specimens
        /// <summary>Specimen markers near the paths for each species that has a lifeform, plus the elder and low plants.</summary>
        private void AddSpecimens()
        {
            // Markers are children of one root; n counts every marker added.
            GameObject root = new GameObject("forest_specimens");
            root.transform.SetParent(transform, false);
            int n = 0;
            for (int sp = 0; sp < def.species.Count; sp++)
            {
                ForestSpeciesDef spDef = def.species[sp];
                if (spDef.def == null) continue;
                List<ForestInstance> picked = new List<ForestInstance>();
                List<KeyValuePair<double, ForestInstance>> near = new List<KeyValuePair<double, ForestInstance>>();
                foreach (ForestInstance t in L.trees)
                {
                    if (t.kind != sp) continue;
                    // Candidates are trees of this species within 9 m of a path, taken nearest
                    // first; each pick must be at least 35 m from earlier picks, up to six per
                    // species.
                    double dPath = L.DistPath(t.x, t.z);
                    if (dPath < 9.0) near.Add(new KeyValuePair<double, ForestInstance>(dPath, t));
                }
                near.Sort(delegate(KeyValuePair<double, ForestInstance> a, KeyValuePair<double, ForestInstance> b) { return a.Key.CompareTo(b.Key); });
                foreach (KeyValuePair<double, ForestInstance> cand in near)
                {
                    bool far = true;
                    foreach (ForestInstance pk in picked)
                        if ((pk.x - cand.Value.x) * (pk.x - cand.Value.x) + (pk.z - cand.Value.z) * (pk.z - cand.Value.z) < 35 * 35) { far = false; break; }
                    if (!far) continue;
                    picked.Add(cand.Value);
                    if (picked.Count >= 6) break;
                }
                for (int k = 0; k < picked.Count; k++) n += Marker(root.transform, spDef.def, k, picked[k], 1.5f);
            }
            // The elder marker goes to every species whose model is "copperoak" and has a
            // lifeform, 1.5 m above the elder's base.
            if (elder != null)
                foreach (ForestSpeciesDef spDef in def.species)
                    if (spDef.model == "copperoak" && spDef.def != null)
                    {
                        GameObject m = new GameObject("spec_" + spDef.def.name + "_elder");
                        m.transform.SetParent(elder, false);
                        m.transform.localPosition = new Vector3(0, 1.5f, 0);
                        lair.specimens.Add(new LairInstance.Specimen { t = m.transform, def = spDef.def });
                        n++;
                    }
            KeyValuePair<LifeformDef, ForestProp>[] lows = new KeyValuePair<LifeformDef, ForestProp>[] {
                new KeyValuePair<LifeformDef, ForestProp>(def.fernDef, ForestProp.Fern),
                new KeyValuePair<LifeformDef, ForestProp>(def.shrubDef, ForestProp.Shrub),
                new KeyValuePair<LifeformDef, ForestProp>(def.reedDef, ForestProp.Reed) };
            foreach (KeyValuePair<LifeformDef, ForestProp> low in lows)
            {
                if (low.Key == null) continue;
                int k = 0;
                List<ForestInstance> picked = new List<ForestInstance>();
                foreach (ForestInstance p in L.props)
                {
                    if (p.kind != (int)low.Value) continue;
                    // Ferns and shrubs must lie within 4 m of a path; reeds may be anywhere. Picks
                    // follow layout order, stay 40 m apart, and stop at eight per plant type.
                    if (low.Value != ForestProp.Reed && L.DistPath(p.x, p.z) > 4.0) continue;
                    bool far = true;
                    foreach (ForestInstance pk in picked)
                        if ((pk.x - p.x) * (pk.x - p.x) + (pk.z - p.z) * (pk.z - p.z) < 40 * 40) { far = false; break; }
                    if (!far) continue;
                    picked.Add(p);
                    n += Marker(root.transform, low.Key, k++, p, 0.4f);
                    if (k >= 8) break;
                }
            }
            XenoLog.Info("Forest " + lair.def.name + ": " + n + " specimen markers");
        }

        private int Marker(Transform parent, LifeformDef d, int k, ForestInstance t, float up)
        {
            GameObject g = new GameObject("spec_" + d.name + "_" + k.ToString("00"));
            g.transform.SetParent(parent, false);
            g.transform.localPosition = Local(t.x, t.z, t.y) + U * up;
            lair.specimens.Add(new LairInstance.Specimen { t = g.transform, def = d });
            // Always 1, so callers can add the result to their marker count.
            return 1;
        }
        #endregion

        #region registration
        private void RegisterSpots()
        {
            // Writes latitude and longitude under the spot name, replacing any entry already
            // stored under it.
            Action<string, double, double> toLL = delegate(string n, double x, double z)
            {
                double la, lo; LatLon(x, z, out la, out lo);
                lair.spots[n] = new double[] { la, lo };
            };
            toLL("clearing", L.clearing[0], L.clearing[1]);
            toLL("bridge", L.bridge[0], L.bridge[1]);
            toLL("pond", L.pond[0], L.pond[1]);
            toLL("pool", L.pool[0], L.pool[1]);
            toLL("entrance", L.entrance[0], L.entrance[1]);
            toLL("elder", L.elder[0], L.elder[1]);
            List<double[]> st = L.stream;
            // The stream spot is the point three quarters of the way along its list, only when it
            // has more than four points.
            if (st.Count > 4) { double[] s = st[st.Count * 3 / 4]; toLL("stream", s[0], s[1]); }
            // "pen" shares the clearing's position.
            toLL("pen", L.clearing[0], L.clearing[1]);
        }
        #endregion

        #region queries
        public bool InForest(Vector3 world, out float x, out float z, out float heightAboveFloor)
        {
            x = z = heightAboveFloor = 0;
            if (!ready) return false;
            Vector3 local = transform.InverseTransformPoint(world);
            ToXZ(local, out x, out z);
            // Uses the same baseAlt and curvature drop as Local. floorOffset is left out because
            // it is already in the transform's position.
            double floor = L.Ground(x, z) - baseAlt - ((double)x * x + (double)z * z) / (2 * bodyR);
            heightAboveFloor = (float)(Vector3.Dot(local, U) - floor);
            // Returns false before the forest is ready; otherwise tests the layout with a margin
            // of 5.
            return L.InForest(x, z, 5);
        }

        /// <summary>
        /// Zero until the forest is ready.
        /// </summary>
        public float WetAt(float x, float z) { return ready ? (float)L.Wet(x, z) : 0f; }

        /// <summary>
        /// Set by PlaceSetPieces; stays at the default vector when there is no spring model.
        /// </summary>
        public Vector3 CascadeLocal { get; private set; }

        public bool Ready { get { return ready; } }
        public ForestLayout Layout { get { return L; } }
        public double FloorOffset { get { return floorOffset; } }
        #endregion

        private void OnDestroy()
        {
            // Stops the builder loop; the wake signal ends its wait at once instead of after up to
            // 200 ms.
            stopping = true;
            wake.Set();
            if (chunks != null)
            {
                foreach (ChunkState c in chunks)
                {
                    if (c == null) continue;
                    for (int q = 0; q < 4; q++)
                    {
                        Free(ref c.tree0[q]);
                        Free(ref c.tree1[q]);
                        Free(ref c.props4[q]);
                        Free(ref c.ground[q]);
                    }
                    Free(ref c.tree2);
                    // Only the collider's mesh is destroyed here; its object is a child of the
                    // chunk and goes with this component's hierarchy.
                    if (c.groundCol != null) Destroy(c.groundCol.sharedMesh);
                }
            }
            foreach (GameObject go in overlays)
                if (go != null) { MeshFilter mf = go.GetComponent<MeshFilter>(); if (mf != null) Destroy(mf.sharedMesh); }
            // Destroys the materials that MakeMaterials creates for paths and water.
            foreach (Material m in new Material[] { pathMat, bedMat, waterMat, pondMat })
                if (m != null) Destroy(m);
        }
    }
}
