/*
 * Bends a lair's terrain-hugging meshes and re-seats its marker objects onto the ground beneath
 * them. Attach collects child transforms whose names mark them for conforming or snapping, copies
 * their meshes, records each vertex's modelled height above the root, and applies terrain heights
 * once. Update checks at most once a second and starts the Sweep coroutine when the active vessel
 * is near and a collider lies under it. Sweep measures ground with RayGround, stores the results
 * in rayGround and snapGround, then calls Apply again so measured heights replace the terrain
 * estimates. The sweeping flag keeps only one sweep running at a time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Daltarex
{
    public class LairConform : MonoBehaviour
    {
        /// <summary>
        /// One deformable mesh: its authored vertices, each vertex's height above the lair root,
        /// and per-vertex latitude, longitude and terrain height, which Apply fills on its first
        /// call and reuses afterwards.
        /// </summary>
        private class ConformMesh
        {
            public MeshFilter mf;
            public Vector3[] baseVerts;
            public float[] heightAbove;
            public double[] lat;
            public double[] lon;
            public double[] pqs;
        }

        /// <summary>
        /// A transform moved as a whole; baseLocal is its authored local position, restored before
        /// every re-seat so offsets never pile up.
        /// </summary>
        private class SnapObj
        {
            public Transform t;
            public Vector3 baseLocal;
        }

        private LairInstance L;
        private readonly List<ConformMesh> meshes = new List<ConformMesh>();
        private readonly List<SnapObj> snaps = new List<SnapObj>();
        private float lift = 0.25f;
        private float rayLift = 0.03f;
        private float refineRange = 1500f;

        /// <summary>
        /// Measured ground per mesh, index-aligned with baseVerts; NaN marks a vertex no ray has
        /// hit yet.
        /// </summary>
        private readonly Dictionary<ConformMesh, double[]> rayGround = new Dictionary<ConformMesh, double[]>();
        /// <summary>
        /// Last accepted ray ground per snapped object; a missing entry or NaN makes Apply fall
        /// back to terrain height.
        /// </summary>
        private readonly Dictionary<SnapObj, double> snapGround = new Dictionary<SnapObj, double>();
        /// <summary>
        /// Shared hit buffer; RaycastNonAlloc reports at most 16 hits per ray and drops the rest.
        /// </summary>
        private readonly RaycastHit[] hitBuf = new RaycastHit[16];

        private const float ColliderReach = 900f;
        /// <summary>
        /// timer counts down to the next Update check, sweepClock counts seconds since the last
        /// sweep began, and sweeps counts finished sweeps.
        /// </summary>
        private float timer;
        private Vector3d lastSweepAt;
        private float sweepClock;
        private bool sweeping;
        private int sweeps;

        // Settle state per conform mesh: once a vertex's ray ground has agreed to within
        // 2 cm on two consecutive sweeps, it is skipped (no ray, no write) from then on.
        // Byte per ray-vertex; 0 changed, 1 agreed once, 2 settled.
        private readonly Dictionary<ConformMesh, byte[]> settled = new Dictionary<ConformMesh, byte[]>();

        /// <summary>
        /// Returns without a component when the object has no conform meshes and no snap objects.
        /// </summary>
        public static void Attach(LairInstance L, GameObject go)
        {
            var c = go.AddComponent<LairConform>();
            c.L = L;
            c.lift = L.def.conformLift;
            c.rayLift = L.def.conformRayLift;
            c.refineRange = L.def.conformRefineRange;
            Vector3 up = go.transform.up;
            Vector3 origin = go.transform.position;
            foreach (Transform t in go.GetComponentsInChildren<Transform>(true))
            {
                string n = t.name;
                if (n.StartsWith("conform", StringComparison.OrdinalIgnoreCase))
                {
                    MeshFilter mf = t.GetComponent<MeshFilter>();
                    if (mf == null || mf.sharedMesh == null) { continue; }
                    // Works on a per-instance copy so rewriting vertices leaves the shared mesh
                    // asset untouched; MarkDynamic suits the repeated vertex writes.
                    Mesh m = UnityEngine.Object.Instantiate(mf.sharedMesh);
                    m.MarkDynamic();
                    mf.sharedMesh = m;
                    string ln = n.ToLowerInvariant();
                    // Kerb and hedge meshes, but not hedge leaves, get a collider built from the
                    // same copied mesh, and only when they have none already.
                    if ((ln.StartsWith("conform_kerb") || ln.StartsWith("conform_hedge"))
                        && !ln.StartsWith("conform_hedgeleaf") && t.GetComponent<MeshCollider>() == null)
                    {
                        MeshCollider mc = t.gameObject.AddComponent<MeshCollider>();
                        mc.sharedMesh = m;
                        t.gameObject.layer = 15;
                    }
                    var cm = new ConformMesh { mf = mf, baseVerts = m.vertices };
                    cm.heightAbove = new float[cm.baseVerts.Length];
                    for (int i = 0; i < cm.baseVerts.Length; i++)
                    {
                        // Height is measured along the root's up axis from the root at attach
                        // time; a vertex 0.3 m above the root stores 0.3, and Apply keeps that
                        // offset over the ground.
                        cm.heightAbove[i] = Vector3.Dot(t.TransformPoint(cm.baseVerts[i]) - origin, up);
                    }
                    c.meshes.Add(cm);
                }
                else if (n.StartsWith("snap", StringComparison.OrdinalIgnoreCase))
                {
                    c.snaps.Add(new SnapObj { t = t, baseLocal = t.localPosition });
                }
            }
            if (c.meshes.Count == 0 && c.snaps.Count == 0)
            {
                UnityEngine.Object.Destroy(c);
                return;
            }
            // No ray data exists yet, so this first pass uses terrain heights plus lift.
            c.Apply(false);
            XenoLog.Info($"Lair {L.def.name}: conforming {c.meshes.Count} meshes, {c.snaps.Count} snapped " +
                $"objects to the terrain");
        }

        /// <summary>Ground height at the given spot, measured by a ray against the terrain
        /// layer that ignores this lair's own colliders and hitboxes; NaN when nothing
        /// is hit.</summary>
        private double RayGround(double lat, double lon)
        {
            CelestialBody b = L.body;
            double pqs = Geo.Terrain(b, lat, lon);
            // The ray starts 40 m above terrain height and runs 120 m, covering pqs+40 down to
            // pqs-80; a hit at distance 38.5 over pqs 100 gives ground 101.5.
            Vector3d up = b.GetWorldSurfacePosition(lat, lon, pqs + 40.0);
            Vector3 dir = -(Vector3)(up - b.position).normalized;
            int hits = Physics.RaycastNonAlloc((Vector3)up, dir, hitBuf, 120f, 32768,
                QueryTriggerInteraction.Ignore);
            double best = double.NaN;
            float bd = float.MaxValue;
            for (int i = 0; i < hits; i++)
            {
                var h = hitBuf[i];
                // Hits on this lair's own hierarchy, including colliders added in Attach, and on
                // hitboxes are ignored so the lair cannot measure itself.
                if (h.collider == null || h.collider.transform.IsChildOf(transform) ||
                    Geo.IsHitbox(h.collider)) { continue; }
                // The nearest valid hit is the highest surface, and its height is returned.
                if (h.distance < bd)
                {
                    bd = h.distance;
                    best = pqs + 40.0 - h.distance;
                }
            }
            return best;
        }

        /// <summary>Places every vertex of every conform mesh on the ground at its own
        /// spot, keeping the height it was modelled at above the root. Measured ray
        /// ground is used where known, the terrain height otherwise; mesh colliders are
        /// refreshed and snapped objects are re-seated on the ground.</summary>
        private void Apply(bool unused)
        {
            CelestialBody b = L.body;
            // Ground height of the lair root's placement, used only for snapped objects.
            double altF = L.alt + L.def.sink;
            Vector3 up = transform.up;
            foreach (ConformMesh cm in meshes)
            {
                if (cm.mf == null) { continue; }
                Transform t = cm.mf.transform;
                double[] rg;
                rayGround.TryGetValue(cm, out rg);
                Vector3[] v = new Vector3[cm.baseVerts.Length];
                // Coordinates come from the vertices' authored world positions on the first call
                // and stay fixed afterwards, so later calls move vertices only vertically.
                if (cm.lat == null)
                {
                    cm.lat = new double[v.Length];
                    cm.lon = new double[v.Length];
                    cm.pqs = new double[v.Length];
                    for (int i = 0; i < v.Length; i++)
                    {
                        Vector3 w = t.TransformPoint(cm.baseVerts[i]);
                        cm.lat[i] = b.GetLatitude(w, false);
                        cm.lon[i] = b.GetLongitude(w, false);
                        cm.pqs[i] = Geo.Terrain(b, cm.lat[i], cm.lon[i]);
                    }
                }
                for (int i = 0; i < v.Length; i++)
                {
                    double lat = cm.lat[i];
                    double lon = cm.lon[i];
                    // Example: with no ray data, pqs 100, lift 0.25 and heightAbove 0.3 give
                    // altitude 100.55; a measured ground of 101 with rayLift 0.03 gives 101.33.
                    double g = (rg != null && !double.IsNaN(rg[i])) ? rg[i] + rayLift : cm.pqs[i] + lift;
                    Vector3d w = b.GetWorldSurfacePosition(lat, lon, g + cm.heightAbove[i]);
                    v[i] = t.InverseTransformPoint(w);
                }
                Mesh m = cm.mf.sharedMesh;
                m.vertices = v;
                m.RecalculateNormals();
                m.RecalculateBounds();
                var mc = t.GetComponent<MeshCollider>();
                if (mc != null)
                {
                    // Clearing and reassigning the mesh makes the collider take up the new vertex
                    // positions.
                    mc.sharedMesh = null;
                    mc.sharedMesh = m;
                }
            }
            foreach (SnapObj s in snaps)
            {
                if (s.t == null) { continue; }
                // Resetting first makes each re-seat start from the authored position rather than
                // the last shifted one.
                s.t.localPosition = s.baseLocal;
                Vector3 w = s.t.position;
                double g;
                if (!snapGround.TryGetValue(s, out g) || double.IsNaN(g))
                {
                    g = Geo.Terrain(b, b.GetLatitude(w, false), b.GetLongitude(w, false));
                }
                // Shifts along the root's up axis by ground minus root ground; ground 101 with alt
                // 100 and sink -0.5 lifts the object 1.5 m.
                s.t.position = w + up * (float)(g - altF);
            }
        }

        private void Update()
        {
            // While a sweep runs, neither clock advances.
            if (L == null || sweeping) { return; }
            timer -= Time.deltaTime;
            sweepClock += Time.deltaTime;
            // Past this point the checks run once per second.
            if (timer > 0f) { return; }
            timer = 1f;
            Vessel v = FlightGlobals.ActiveVessel;
            if (v == null || v.mainBody != L.body) { return; }
            Vector3d vp = v.GetWorldPos3D();
            if ((vp - transform.position).magnitude > refineRange) { return; }
            // After the first sweep, a new one needs the vessel to have moved at least 35 m or 20
            // s to have passed.
            if (sweeps > 0 &&
                (vp - lastSweepAt).magnitude < 35.0 &&
                sweepClock < 20f) { return; }
            // Only worth measuring where a terrain collider lies under the vessel.
            Vector3 dir = (Vector3)(vp - L.body.position).normalized;
            // A probe from 30 m above the vessel down 200 m, filtered like RayGround.
            int hits = Physics.RaycastNonAlloc((Vector3)vp + dir * 30f, -dir, hitBuf, 200f,
                32768, QueryTriggerInteraction.Ignore);
            bool here = false;
            for (int i = 0; i < hits; i++)
            {
                if (hitBuf[i].collider != null && !hitBuf[i].collider.transform.IsChildOf(transform) &&
                    !Geo.IsHitbox(hitBuf[i].collider)) { here = true; break; }
            }
            if (!here) { return; }
            lastSweepAt = vp;
            sweepClock = 0f;
            StartCoroutine(Sweep(vp));
        }

        /// <summary>Measures the ground by rays for every conform vertex and snapped object
        /// within reach of the vessel, spreading the rays over several frames, then
        /// re-applies the meshes.</summary>
        private IEnumerator Sweep(Vector3d vp)
        {
            // Blocks Update from starting another sweep until this one finishes.
            sweeping = true;
            float t0 = Time.realtimeSinceStartup;
            int rays = 0, hits = 0, budget = 0, skipped = 0;
            CelestialBody b = L.body;
            const float reach2 = 900f * 900f;
            foreach (ConformMesh cm in meshes)
            {
                if (cm.mf == null) { continue; }
                Transform t = cm.mf.transform;
                double[] rg;
                if (!rayGround.TryGetValue(cm, out rg))
                {
                    // New entries start as NaN so Apply keeps using terrain height until a ray
                    // hits.
                    rg = new double[cm.baseVerts.Length];
                    for (int i = 0; i < rg.Length; i++) { rg[i] = double.NaN; }
                    rayGround[cm] = rg;
                }
                byte[] st;
                // A size mismatch rebuilds the array, clearing all settle progress for that mesh.
                if (!settled.TryGetValue(cm, out st) || st.Length != rg.Length)
                {
                    st = new byte[rg.Length];
                    settled[cm] = st;
                }
                for (int i = 0; i < rg.Length; i++)
                {
                    if (cm.lat == null) { break; }
                    // Vertices whose ray ground has held still are skipped.
                    if (st[i] >= 2) { skipped++; continue; }
                    Vector3d w = b.GetWorldSurfacePosition(cm.lat[i], cm.lon[i], cm.pqs[i]);
                    // Only vertices within 900 m of the vessel, judged by their terrain-height
                    // position, are measured.
                    if ((w - vp).sqrMagnitude > reach2) { continue; }
                    double g = RayGround(cm.lat[i], cm.lon[i]);
                    rays++;
                    if (!double.IsNaN(g))
                    {
                        // A hit within 2 cm of the stored value moves the vertex towards settled;
                        // a larger change resets it; a miss leaves both state and stored ground
                        // unchanged.
                        if (!double.IsNaN(rg[i]) && Math.Abs(rg[i] - g) < 0.02)
                        {
                            if (st[i] < 2) { st[i]++; }
                        }
                        else
                        {
                            st[i] = 0;
                        }
                        rg[i] = g;
                        hits++;
                    }
                    // After every 2500 measured vertices, hits or misses, the coroutine waits a
                    // frame to spread the cost.
                    if (++budget >= 2500)
                    {
                        budget = 0;
                        yield return null;
                        // The mesh may have been destroyed during the wait, so its remaining
                        // vertices are abandoned.
                        if (cm.mf == null) { break; }
                    }
                }
            }
            foreach (SnapObj so in snaps)
            {
                if (so.t == null) { continue; }
                // Uses the authored position, not the current seated one, so the measurement does
                // not drift with earlier re-seats.
                Vector3 w = so.t.parent.TransformPoint(so.baseLocal);
                if (((Vector3d)w - vp).sqrMagnitude > reach2) { continue; }
                double g = RayGround(b.GetLatitude(w, false), b.GetLongitude(w, false));
                rays++;
                if (double.IsNaN(g)) { continue; }
                hits++;
                double old;
                // Changes of 5 cm or less are ignored so snapped objects don't jitter between
                // sweeps.
                if (!snapGround.TryGetValue(so, out old) || Math.Abs(old - g) > 0.05)
                {
                    snapGround[so] = g;
                }
            }
            // Applies all collected ground, including vertices this sweep did not reach.
            Apply(true);
            sweeps++;
            // Logs the first two sweeps and every tenth after that.
            if (sweeps <= 2 || sweeps % 10 == 0)
            {
                XenoLog.Info($"Lair {L.def.name}: terrain conform sweep {sweeps}: {rays} rays, {hits} on " +
                    $"terrain colliders, {skipped} settled vertices skipped " +
                    $"({(Time.realtimeSinceStartup - t0) * 1000f:F0} ms over several frames)");
            }
            sweeping = false;
        }
    }
}
