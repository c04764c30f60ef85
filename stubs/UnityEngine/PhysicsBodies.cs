// Stand-in (Unity): Collider and its shapes (sphere, box, capsule, mesh) placed by their Transform
// (world position, rotation, lossyScale), and Rigidbody, integrated by Physics.Simulate.
using System;

namespace UnityEngine
{
    public class Collider : Component
    {
        bool m_enabled = true, m_trigger;
        // World placement cache: the parent chain's local poses when the world data was last computed.
        Transform[] chain = new Transform[0];
        Vector3[] kp = new Vector3[0], ks = new Vector3[0];
        Quaternion[] kr = new Quaternion[0];
        int depth = -1;
        internal bool shapeDirty = true;
        internal Vector3 bmin, bmax;   // world AABB

        public Collider() { Physics.Register(this); }

        public bool enabled { get { return m_enabled; } set { m_enabled = value; } }
        public bool isTrigger { get { return m_trigger; } set { m_trigger = value; } }
        /// <summary>
        /// This is internal here, while Unity's Collider.attachedRigidbody is public; like Unity,
        /// it finds the Rigidbody on this object or the nearest parent that has one.
        /// </summary>
        internal Rigidbody attachedRigidbody { get { return gameObject == null ? null : GetComponentInParent<Rigidbody>(); } }

        // World-space axis-aligned box around the collider; empty while the collider is off.
        public Bounds bounds
        {
            get
            {
                if (!Physics.Usable(this)) return new Bounds(Vector3.zero, Vector3.zero);
                Prepare();
                return WorldBounds();
            }
        }

        static bool Same(Vector3 a, Vector3 b) { return a.x == b.x && a.y == b.y && a.z == b.z; }
        static bool Same(Quaternion a, Quaternion b) { return a.x == b.x && a.y == b.y && a.z == b.z && a.w == b.w; }

        // Walks the parent chain once: tells whether the object is active in the hierarchy, and recomputes
        // the world data (Refresh) when a pose in the chain, the parenting or the shape has changed.
        internal bool Prepare()
        {
            GameObject g = gameObject;
            if (g == null) return false;
            bool same = !shapeDirty && !Unsettled, active = true;
            int i = 0;
            for (Transform t = g.transform; t != null; t = t.parent, i++)
            {
                if (!t.gameObject.activeSelf) active = false;
                if (same && (i >= depth || !ReferenceEquals(chain[i], t) || !Same(t.localPosition, kp[i])
                    || !Same(t.localRotation, kr[i]) || !Same(t.localScale, ks[i]))) same = false;
            }
            if (same && i == depth) return active;
            if (chain.Length < i) { chain = new Transform[i]; kp = new Vector3[i]; ks = new Vector3[i]; kr = new Quaternion[i]; }
            i = 0;
            for (Transform t = g.transform; t != null; t = t.parent, i++)
            { chain[i] = t; kp[i] = t.localPosition; kr[i] = t.localRotation; ks[i] = t.localScale; }
            for (int k = i; k < chain.Length; k++) chain[k] = null;
            depth = i;
            shapeDirty = false;
            Refresh();
            return active;
        }

        internal virtual bool Unsettled { get { return false; } }
        // Recomputes the world-space shape and bmin/bmax from the transform.
        internal virtual void Refresh() { bmin = bmax = transform.position; }

        // Sweeps a sphere of radius r (0: a ray) from o along the unit direction d; the first touch within
        // maxDistance gives its distance, the contact point on this collider and the surface normal there.
        // Callers run Prepare() first.
        internal virtual bool Cast(Vector3 o, Vector3 d, float r, float maxDistance, out float t, out Vector3 point, out Vector3 normal)
        { t = 0f; point = normal = Vector3.zero; return false; }
        internal Bounds WorldBounds() { var b = new Bounds(); b.SetMinMax(bmin, bmax); return b; }
        internal virtual Vector3 Closest(Vector3 p) { return bmin; }

        internal static float MaxAbs(float a, float b) { return Math.Max(Math.Abs(a), Math.Abs(b)); }
        internal void Box(Vector3 c, Vector3 e) { bmin = c - e; bmax = c + e; }
    }

    public class SphereCollider : Collider
    {
        Vector3 m_center; float m_radius = 0.5f;
        internal Vector3 wc; internal float wr;
        public Vector3 center { get { return m_center; } set { m_center = value; shapeDirty = true; } }
        public float radius { get { return m_radius; } set { m_radius = value; shapeDirty = true; } }

        internal override void Refresh()
        {
            Vector3 s = transform.lossyScale;
            wc = transform.TransformPoint(m_center);
            wr = Math.Abs(m_radius) * MaxAbs(MaxAbs(s.x, s.y), s.z);
            Box(wc, Vector3.one * wr);
        }

        internal override bool Cast(Vector3 o, Vector3 d, float r, float maxDistance, out float t, out Vector3 point, out Vector3 normal)
        {
            point = normal = Vector3.zero;
            if (!PhysicsShapes.RaySphere(o, d, wc, wr + r, maxDistance, out t)) return false;
            normal = (o + d * t - wc).normalized;
            point = wc + normal * wr;
            return true;
        }

        internal override Vector3 Closest(Vector3 p)
        {
            Vector3 v = p - wc;
            return v.sqrMagnitude <= wr * wr ? p : wc + v.normalized * wr;
        }
    }

    public class BoxCollider : Collider
    {
        Vector3 m_center, m_size = Vector3.one;
        // Centre, orthonormal axes and half extents in world units.
        internal Vector3 wc, ax, ay, az, wh;
        public Vector3 center { get { return m_center; } set { m_center = value; shapeDirty = true; } }
        public Vector3 size { get { return m_size; } set { m_size = value; shapeDirty = true; } }

        internal override void Refresh()
        {
            Transform t = transform;
            Quaternion q = t.rotation;
            Vector3 s = t.lossyScale;
            wc = t.TransformPoint(m_center);
            ax = q * Vector3.right; ay = q * Vector3.up; az = q * Vector3.forward;
            wh = new Vector3(Math.Abs(m_size.x * s.x), Math.Abs(m_size.y * s.y), Math.Abs(m_size.z * s.z)) * 0.5f;
            Box(wc, new Vector3(
                Math.Abs(ax.x) * wh.x + Math.Abs(ay.x) * wh.y + Math.Abs(az.x) * wh.z,
                Math.Abs(ax.y) * wh.x + Math.Abs(ay.y) * wh.y + Math.Abs(az.y) * wh.z,
                Math.Abs(ax.z) * wh.x + Math.Abs(ay.z) * wh.y + Math.Abs(az.z) * wh.z));
        }

        internal Vector3 Local(Vector3 p)
        {
            Vector3 r = p - wc;
            return new Vector3(Vector3.Dot(r, ax), Vector3.Dot(r, ay), Vector3.Dot(r, az));
        }

        internal override bool Cast(Vector3 o, Vector3 d, float r, float maxDistance, out float t, out Vector3 point, out Vector3 normal)
        {
            Vector3 h = wh, lo = Local(o);
            Vector3 ld = new Vector3(Vector3.Dot(d, ax), Vector3.Dot(d, ay), Vector3.Dot(d, az));
            point = normal = Vector3.zero;
            Vector3 ln;
            if (!PhysicsShapes.RayRoundedBox(lo, ld, h, r, maxDistance, out t, out ln)) return false;
            Vector3 lc = lo + ld * t;
            Vector3 lp = new Vector3(Mathf.Clamp(lc.x, -h.x, h.x), Mathf.Clamp(lc.y, -h.y, h.y), Mathf.Clamp(lc.z, -h.z, h.z));
            if (r > 0f && (lc - lp).sqrMagnitude > 1e-12f) ln = (lc - lp).normalized;
            point = wc + ax * lp.x + ay * lp.y + az * lp.z;
            normal = (ax * ln.x + ay * ln.y + az * ln.z).normalized;
            return true;
        }

        internal override Vector3 Closest(Vector3 p)
        {
            Vector3 l = Local(p);
            return wc + ax * Mathf.Clamp(l.x, -wh.x, wh.x) + ay * Mathf.Clamp(l.y, -wh.y, wh.y) + az * Mathf.Clamp(l.z, -wh.z, wh.z);
        }
    }

    public class CapsuleCollider : Collider
    {
        Vector3 m_center; float m_radius = 0.5f, m_height = 2f; int m_direction = 1;
        // End points of the core segment and the radius, in world units.
        internal Vector3 wa, wb; internal float wr;
        public Vector3 center { get { return m_center; } set { m_center = value; shapeDirty = true; } }
        public float radius { get { return m_radius; } set { m_radius = value; shapeDirty = true; } }
        public float height { get { return m_height; } set { m_height = value; shapeDirty = true; } }
        public int direction { get { return m_direction; } set { m_direction = value; shapeDirty = true; } }   // 0 = X, 1 = Y, 2 = Z

        internal override void Refresh()
        {
            Transform t = transform;
            Vector3 s = t.lossyScale;
            int dir = m_direction < 0 || m_direction > 2 ? 1 : m_direction;
            Vector3 axis = dir == 0 ? Vector3.right : dir == 2 ? Vector3.forward : Vector3.up;
            float axisScale = Math.Abs(dir == 0 ? s.x : dir == 2 ? s.z : s.y);
            float radial = dir == 0 ? MaxAbs(s.y, s.z) : dir == 2 ? MaxAbs(s.x, s.y) : MaxAbs(s.x, s.z);
            wr = Math.Abs(m_radius) * radial;
            float half = Math.Max(Math.Abs(m_height) * axisScale * 0.5f, wr) - wr;
            Vector3 c = t.TransformPoint(m_center), w = t.TransformDirection(axis);
            wa = c - w * half; wb = c + w * half;
            Vector3 e = Vector3.one * wr;
            bmin = Vector3.Min(wa, wb) - e; bmax = Vector3.Max(wa, wb) + e;
        }

        internal override bool Cast(Vector3 o, Vector3 d, float r, float maxDistance, out float t, out Vector3 point, out Vector3 normal)
        {
            point = normal = Vector3.zero;
            if (!PhysicsShapes.RayCapsule(o, d, wa, wb, wr + r, maxDistance, out t)) return false;
            Vector3 at = o + d * t, q = PhysicsShapes.ClosestOnSegment(at, wa, wb);
            normal = (at - q).normalized;
            point = q + normal * wr;
            return true;
        }

        internal override Vector3 Closest(Vector3 p)
        {
            Vector3 q = PhysicsShapes.ClosestOnSegment(p, wa, wb), v = p - q;
            return v.sqrMagnitude <= wr * wr ? p : q + v.normalized * wr;
        }
    }

    public class MeshCollider : Collider
    {
        Mesh m_mesh;
        bool m_assigned, m_convex;
        // Triangles in world space, grouped in batches of 16 with their boxes; rebuilt on a new mesh or pose.
        Vector3[] lv, wv; int[] tris; Bounds[] batch;
        const int Batch = 16;

        // Unity gives a new mesh collider the mesh of the object's MeshFilter; done here on first use.
        public Mesh sharedMesh
        {
            get
            {
                if (!m_assigned && gameObject != null)
                {
                    MeshFilter mf = GetComponent<MeshFilter>();
                    if (mf != null && mf.sharedMesh != null) { m_mesh = mf.sharedMesh; m_assigned = true; tris = null; shapeDirty = true; }
                }
                return m_mesh;
            }
            set { m_mesh = value; m_assigned = true; tris = null; shapeDirty = true; }
        }
        /// <summary>
        /// In this stub, convex only makes casts against this mesh hit its triangles from both
        /// sides, and collisions still test the raw triangles. In Unity, a convex mesh collider
        /// collides against the mesh's convex hull instead.
        /// </summary>
        public bool convex { get { return m_convex; } set { m_convex = value; } }

        internal override bool Unsettled { get { return !m_assigned; } }
        internal bool HasTriangles { get { return tris != null && batch != null && batch.Length > 0; } }

        internal override void Refresh()
        {
            Transform t = transform;
            bmin = bmax = t.position;
            Mesh m = sharedMesh;
            if (m == null) { tris = null; batch = null; return; }
            if (tris == null) { tris = m.triangles; lv = m.vertices; }
            if (tris == null || lv == null || tris.Length < 3) { tris = null; batch = null; return; }
            if (wv == null || wv.Length != lv.Length) wv = new Vector3[lv.Length];
            for (int i = 0; i < lv.Length; i++) wv[i] = t.TransformPoint(lv[i]);
            int nt = tris.Length / 3, nb = (nt + Batch - 1) / Batch;
            batch = new Bounds[nb];
            for (int bi = 0; bi < nb; bi++)
            {
                Vector3 mn = Vector3.positiveInfinity, mx = Vector3.negativeInfinity;
                for (int k = bi * Batch * 3; k < Math.Min(nt * 3, (bi + 1) * Batch * 3); k++)
                { mn = Vector3.Min(mn, wv[tris[k]]); mx = Vector3.Max(mx, wv[tris[k]]); }
                var bb = new Bounds(); bb.SetMinMax(mn, mx); batch[bi] = bb;
                if (bi == 0) { bmin = mn; bmax = mx; } else { bmin = Vector3.Min(bmin, mn); bmax = Vector3.Max(bmax, mx); }
            }
        }

        int End(int bi) { return Math.Min(tris.Length / 3 * 3, (bi + 1) * Batch * 3); }

        internal override bool Cast(Vector3 o, Vector3 d, float r, float maxDistance, out float t, out Vector3 point, out Vector3 normal)
        {
            t = float.PositiveInfinity; point = normal = Vector3.zero;
            if (!HasTriangles) return false;
            bool any = false;
            float lim = maxDistance;
            var ray = new Ray(o, d);
            for (int bi = 0; bi < batch.Length; bi++)
            {
                Bounds bb = batch[bi];
                bb.Expand(2f * r + 1e-4f);
                float bt;
                if (!bb.Contains(o) && (!bb.IntersectRay(ray, out bt) || bt > lim)) continue;
                int end = End(bi);
                for (int k = bi * Batch * 3; k < end; k += 3)
                {
                    Vector3 a = wv[tris[k]], b = wv[tris[k + 1]], c = wv[tris[k + 2]];
                    float tt; Vector3 n;
                    if (!PhysicsShapes.SweepTriangle(o, d, r, a, b, c, lim, m_convex, out tt, out n)) continue;
                    if (tt < t)
                    {
                        t = tt; lim = tt; any = true;
                        Vector3 at = o + d * tt;
                        point = r > 0f ? PhysicsShapes.ClosestOnTriangle(at, a, b, c) : at;
                        normal = n;
                    }
                }
            }
            return any;
        }

        internal override Vector3 Closest(Vector3 p)
        {
            if (!HasTriangles) return bmin;
            Vector3 best = bmin; float bd = float.PositiveInfinity;
            for (int bi = 0; bi < batch.Length; bi++)
            {
                if (batch[bi].SqrDistance(p) > bd) continue;
                int end = End(bi);
                for (int k = bi * Batch * 3; k < end; k += 3)
                {
                    Vector3 q = PhysicsShapes.ClosestOnTriangle(p, wv[tris[k]], wv[tris[k + 1]], wv[tris[k + 2]]);
                    float dd = (q - p).sqrMagnitude;
                    if (dd < bd) { bd = dd; best = q; }
                }
            }
            return best;
        }

        // Triangles (world space) whose batch touches the box `area`, until `visit` returns true.
        internal void ForTriangles(Bounds area, Func<Vector3, Vector3, Vector3, bool> visit)
        {
            if (!HasTriangles) return;
            for (int bi = 0; bi < batch.Length; bi++)
            {
                if (!batch[bi].Intersects(area)) continue;
                int end = End(bi);
                for (int k = bi * Batch * 3; k < end; k += 3)
                    if (visit(wv[tris[k]], wv[tris[k + 1]], wv[tris[k + 2]])) return;
            }
        }
    }

    public class Rigidbody : Component
    {
        Vector3 accel, deltaV;
        public Rigidbody() { Physics.Register(this); }

        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public float mass { get; set; } = 1f;
        public float drag { get; set; }
        public float angularDrag { get; set; } = 0.05f;
        /// <summary>
        /// This cap is a fixed constant here and can't be changed. Unity exposes it as the settable
        /// Rigidbody.maxAngularVelocity.
        /// </summary>
        const float maxAngularVelocity = 7f;   // Unity's default cap (rad/s)
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        public bool detectCollisions { get; set; } = true;
        public bool freezeRotation { get; set; }
        public RigidbodyInterpolation interpolation { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        /// <summary>
        /// This stub always gives the transform's position. Unity computes the centre of mass from
        /// the attached colliders, or from a centerOfMass that has been set.
        /// </summary>
        public Vector3 worldCenterOfMass { get { return transform.position; } }
        public Vector3 position { get { return transform.position; } set { transform.position = value; } }

        // Forces are gathered and applied at the next physics step, as in Unity.
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            float m = Math.Max(1e-7f, mass);
            switch (mode)
            {
                case ForceMode.Force: accel += force / m; break;
                case ForceMode.Acceleration: accel += force; break;
                case ForceMode.Impulse: deltaV += force / m; break;
                default: deltaV += force; break;
            }
        }

        internal void Integrate(float dt)
        {
            Vector3 a = accel, dv = deltaV;
            accel = deltaV = Vector3.zero;
            if (isKinematic) return;
            if (useGravity) a += Physics.gravityAt != null ? Physics.gravityAt(worldCenterOfMass) : Physics.gravity;
            Vector3 v = (velocity + a * dt + dv) * (1f / (1f + Math.Max(0f, drag) * dt));
            velocity = v;
            Transform t = transform;
            t.position = t.position + v * dt;
            Vector3 w = freezeRotation ? Vector3.zero : angularVelocity * (1f / (1f + Math.Max(0f, angularDrag) * dt));
            if (w.magnitude > maxAngularVelocity) w = w.normalized * maxAngularVelocity;
            angularVelocity = w;
            float wm = w.magnitude;
            if (wm > 1e-7f) t.rotation = Quaternion.AngleAxis(wm * dt * Mathf.Rad2Deg, w / wm) * t.rotation;
        }
    }
}
