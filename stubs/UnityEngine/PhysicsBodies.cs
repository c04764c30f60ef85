// Stand-in (Unity): Collider and its shapes (sphere, box, capsule, mesh) placed by their Transform
// (world position, rotation, lossyScale), and Rigidbody, integrated by Physics.Simulate.
using System;

namespace UnityEngine
{
    public class Collider : Component
    {
        bool m_enabled = true, m_trigger;
        public Collider() { Physics.Register(this); }

        public bool enabled { get { return m_enabled; } set { m_enabled = value; } }
        public bool isTrigger { get { return m_trigger; } set { m_trigger = value; } }
        public PhysicMaterial sharedMaterial { get; set; }
        public PhysicMaterial material { get { return sharedMaterial; } set { sharedMaterial = value; } }
        public Rigidbody attachedRigidbody { get { return gameObject == null ? null : GetComponentInParent<Rigidbody>(); } }

        // World-space axis-aligned box around the collider; empty while the collider is off.
        public Bounds bounds { get { return Physics.Usable(this) ? WorldBounds() : new Bounds(Vector3.zero, Vector3.zero); } }

        // Nearest point of the collider to `position` (the position itself when inside a solid shape).
        public Vector3 ClosestPoint(Vector3 position) { return Closest(position); }
        public Vector3 ClosestPointOnBounds(Vector3 position) { return bounds.ClosestPoint(position); }

        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default(RaycastHit);
            float t; Vector3 p, n;
            Vector3 d = ray.direction.normalized;
            if (!Physics.Usable(this) || d.sqrMagnitude == 0f || !Cast(ray.origin, d, 0f, maxDistance, out t, out p, out n)) return false;
            hitInfo = new RaycastHit(p, n, t, this);
            return true;
        }

        // Sweeps a sphere of radius r (0: a ray) from o along the unit direction d; the first touch within
        // maxDistance gives its distance, the contact point on this collider and the surface normal there.
        internal virtual bool Cast(Vector3 o, Vector3 d, float r, float maxDistance, out float t, out Vector3 point, out Vector3 normal)
        { t = 0f; point = normal = Vector3.zero; return false; }
        internal virtual Bounds WorldBounds() { return new Bounds(transform.position, Vector3.zero); }
        internal virtual Vector3 Closest(Vector3 p) { return transform.position; }

        internal static float MaxAbs(float a, float b) { return Math.Max(Math.Abs(a), Math.Abs(b)); }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        internal void World(out Vector3 c, out float r)
        {
            Vector3 s = transform.lossyScale;
            c = transform.TransformPoint(center);
            r = Math.Abs(radius) * MaxAbs(MaxAbs(s.x, s.y), s.z);
        }

        internal override bool Cast(Vector3 o, Vector3 d, float r, float maxDistance, out float t, out Vector3 point, out Vector3 normal)
        {
            Vector3 c; float R; World(out c, out R);
            point = normal = Vector3.zero;
            if (!PhysicsShapes.RaySphere(o, d, c, R + r, maxDistance, out t)) return false;
            normal = (o + d * t - c).normalized;
            point = c + normal * R;
            return true;
        }

        internal override Bounds WorldBounds()
        {
            Vector3 c; float R; World(out c, out R);
            return new Bounds(c, Vector3.one * (2f * R));
        }

        internal override Vector3 Closest(Vector3 p)
        {
            Vector3 c; float R; World(out c, out R);
            Vector3 v = p - c;
            return v.sqrMagnitude <= R * R ? p : c + v.normalized * R;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        // Centre, orthonormal axes and half extents in world units.
        internal void World(out Vector3 c, out Vector3 ax, out Vector3 ay, out Vector3 az, out Vector3 h)
        {
            Transform t = transform;
            Quaternion q = t.rotation;
            Vector3 s = t.lossyScale;
            c = t.TransformPoint(center);
            ax = q * Vector3.right; ay = q * Vector3.up; az = q * Vector3.forward;
            h = new Vector3(Math.Abs(size.x * s.x), Math.Abs(size.y * s.y), Math.Abs(size.z * s.z)) * 0.5f;
        }

        internal override bool Cast(Vector3 o, Vector3 d, float r, float maxDistance, out float t, out Vector3 point, out Vector3 normal)
        {
            Vector3 c, ax, ay, az, h; World(out c, out ax, out ay, out az, out h);
            Vector3 rel = o - c;
            Vector3 lo = new Vector3(Vector3.Dot(rel, ax), Vector3.Dot(rel, ay), Vector3.Dot(rel, az));
            Vector3 ld = new Vector3(Vector3.Dot(d, ax), Vector3.Dot(d, ay), Vector3.Dot(d, az));
            point = normal = Vector3.zero;
            Vector3 ln;
            if (!PhysicsShapes.RayRoundedBox(lo, ld, h, r, maxDistance, out t, out ln)) return false;
            Vector3 lc = lo + ld * t;
            Vector3 lp = new Vector3(Mathf.Clamp(lc.x, -h.x, h.x), Mathf.Clamp(lc.y, -h.y, h.y), Mathf.Clamp(lc.z, -h.z, h.z));
            if (r > 0f && (lc - lp).sqrMagnitude > 1e-12f) ln = (lc - lp).normalized;
            point = c + ax * lp.x + ay * lp.y + az * lp.z;
            normal = (ax * ln.x + ay * ln.y + az * ln.z).normalized;
            return true;
        }

        internal override Bounds WorldBounds()
        {
            Vector3 c, ax, ay, az, h; World(out c, out ax, out ay, out az, out h);
            Vector3 e = new Vector3(
                Math.Abs(ax.x) * h.x + Math.Abs(ay.x) * h.y + Math.Abs(az.x) * h.z,
                Math.Abs(ax.y) * h.x + Math.Abs(ay.y) * h.y + Math.Abs(az.y) * h.z,
                Math.Abs(ax.z) * h.x + Math.Abs(ay.z) * h.y + Math.Abs(az.z) * h.z);
            return new Bounds(c, e * 2f);
        }

        internal override Vector3 Closest(Vector3 p)
        {
            Vector3 c, ax, ay, az, h; World(out c, out ax, out ay, out az, out h);
            Vector3 rel = p - c;
            return c + ax * Mathf.Clamp(Vector3.Dot(rel, ax), -h.x, h.x) + ay * Mathf.Clamp(Vector3.Dot(rel, ay), -h.y, h.y)
                     + az * Mathf.Clamp(Vector3.Dot(rel, az), -h.z, h.z);
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;   // 0 = X, 1 = Y, 2 = Z (local axis)

        // End points of the core segment and the radius, in world units.
        internal void World(out Vector3 a, out Vector3 b, out float r)
        {
            Transform t = transform;
            Vector3 s = t.lossyScale;
            int dir = direction < 0 || direction > 2 ? 1 : direction;
            Vector3 axis = dir == 0 ? Vector3.right : dir == 2 ? Vector3.forward : Vector3.up;
            float axisScale = Math.Abs(dir == 0 ? s.x : dir == 2 ? s.z : s.y);
            float radial = dir == 0 ? MaxAbs(s.y, s.z) : dir == 2 ? MaxAbs(s.x, s.y) : MaxAbs(s.x, s.z);
            r = Math.Abs(radius) * radial;
            float half = Math.Max(Math.Abs(height) * axisScale * 0.5f, r) - r;
            Vector3 c = t.TransformPoint(center), w = t.TransformDirection(axis);
            a = c - w * half; b = c + w * half;
        }

        internal override bool Cast(Vector3 o, Vector3 d, float r, float maxDistance, out float t, out Vector3 point, out Vector3 normal)
        {
            Vector3 a, b; float R; World(out a, out b, out R);
            point = normal = Vector3.zero;
            if (!PhysicsShapes.RayCapsule(o, d, a, b, R + r, maxDistance, out t)) return false;
            Vector3 at = o + d * t, q = PhysicsShapes.ClosestOnSegment(at, a, b);
            normal = (at - q).normalized;
            point = q + normal * R;
            return true;
        }

        internal override Bounds WorldBounds()
        {
            Vector3 a, b; float R; World(out a, out b, out R);
            var bb = new Bounds(a, Vector3.one * (2f * R));
            bb.Encapsulate(new Bounds(b, Vector3.one * (2f * R)));
            return bb;
        }

        internal override Vector3 Closest(Vector3 p)
        {
            Vector3 a, b; float R; World(out a, out b, out R);
            Vector3 q = PhysicsShapes.ClosestOnSegment(p, a, b), v = p - q;
            return v.sqrMagnitude <= R * R ? p : q + v.normalized * R;
        }
    }

    public class MeshCollider : Collider
    {
        Mesh m_mesh;
        bool m_assigned;
        // World-space copy of the triangles, rebuilt when the mesh is assigned again or the transform moves.
        Vector3[] wv; int[] tris; Bounds[] batch; Bounds wb;
        Vector3 kPos, kScale; Quaternion kRot; bool built;
        const int Batch = 16;

        // Unity gives a new mesh collider the mesh of the object's MeshFilter; done here on first use.
        public Mesh sharedMesh
        {
            get
            {
                if (!m_assigned && gameObject != null)
                {
                    MeshFilter mf = GetComponent<MeshFilter>();
                    if (mf != null && mf.sharedMesh != null) { m_mesh = mf.sharedMesh; m_assigned = true; }
                }
                return m_mesh;
            }
            set { m_mesh = value; m_assigned = true; tris = null; built = false; }
        }
        public bool convex { get; set; }

        bool Build()
        {
            Mesh m = sharedMesh;
            if (m == null) { tris = null; return false; }
            Transform t = transform;
            Vector3 p = t.position, s = t.lossyScale; Quaternion q = t.rotation;
            if (built && tris != null && p == kPos && s == kScale && q == kRot) return true;
            if (tris == null) { tris = m.triangles; lv = m.vertices; }
            if (tris == null || lv == null || tris.Length < 3) { tris = null; return false; }
            if (wv == null || wv.Length != lv.Length) wv = new Vector3[lv.Length];
            for (int i = 0; i < lv.Length; i++) wv[i] = t.TransformPoint(lv[i]);
            int nt = tris.Length / 3, nb = (nt + Batch - 1) / Batch;
            batch = new Bounds[nb];
            for (int bi = 0; bi < nb; bi++)
            {
                Vector3 mn = Vector3.positiveInfinity, mx = Vector3.negativeInfinity;
                for (int k = bi * Batch * 3; k < Math.Min(tris.Length - 2, (bi + 1) * Batch * 3); k++)
                { mn = Vector3.Min(mn, wv[tris[k]]); mx = Vector3.Max(mx, wv[tris[k]]); }
                var bb = new Bounds(); bb.SetMinMax(mn, mx); batch[bi] = bb;
                if (bi == 0) wb = bb; else wb.Encapsulate(bb);
            }
            kPos = p; kScale = s; kRot = q; built = true;
            return true;
        }
        Vector3[] lv;

        internal override bool Cast(Vector3 o, Vector3 d, float r, float maxDistance, out float t, out Vector3 point, out Vector3 normal)
        {
            t = float.PositiveInfinity; point = normal = Vector3.zero;
            if (!Build()) return false;
            bool any = false;
            float lim = maxDistance;
            for (int bi = 0; bi < batch.Length; bi++)
            {
                Bounds bb = batch[bi];
                bb.Expand(2f * r + 1e-4f);
                float bt;
                if (!bb.Contains(o) && (!bb.IntersectRay(new Ray(o, d), out bt) || bt > lim)) continue;
                int end = Math.Min(tris.Length - 2, (bi + 1) * Batch * 3);
                for (int k = bi * Batch * 3; k < end; k += 3)
                {
                    Vector3 a = wv[tris[k]], b = wv[tris[k + 1]], c = wv[tris[k + 2]];
                    float tt; Vector3 n;
                    if (!PhysicsShapes.SweepTriangle(o, d, r, a, b, c, lim, convex, out tt, out n)) continue;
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

        internal override Bounds WorldBounds()
        {
            return Build() ? wb : new Bounds(transform.position, Vector3.zero);
        }

        internal override Vector3 Closest(Vector3 p)
        {
            if (!Build()) return transform.position;
            Vector3 best = transform.position; float bd = float.PositiveInfinity;
            for (int bi = 0; bi < batch.Length; bi++)
            {
                if (batch[bi].SqrDistance(p) > bd) continue;
                int end = Math.Min(tris.Length - 2, (bi + 1) * Batch * 3);
                for (int k = bi * Batch * 3; k < end; k += 3)
                {
                    Vector3 q = PhysicsShapes.ClosestOnTriangle(p, wv[tris[k]], wv[tris[k + 1]], wv[tris[k + 2]]);
                    float dd = (q - p).sqrMagnitude;
                    if (dd < bd) { bd = dd; best = q; }
                }
            }
            return best;
        }

        // Triangles (world space) whose batch touches the box `area`.
        internal void ForTriangles(Bounds area, Func<Vector3, Vector3, Vector3, bool> visit)
        {
            if (!Build()) return;
            for (int bi = 0; bi < batch.Length; bi++)
            {
                if (!batch[bi].Intersects(area)) continue;
                int end = Math.Min(tris.Length - 2, (bi + 1) * Batch * 3);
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
        public float maxAngularVelocity { get; set; } = 7f;
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        public bool detectCollisions { get; set; } = true;
        public bool freezeRotation { get; set; }
        public RigidbodyInterpolation interpolation { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public Vector3 centerOfMass { get; set; }
        public Vector3 worldCenterOfMass { get { return transform.TransformPoint(centerOfMass); } }
        public Vector3 position { get { return transform.position; } set { transform.position = value; } }
        public Quaternion rotation { get { return transform.rotation; } set { transform.rotation = value; } }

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
        public void AddForce(float x, float y, float z, ForceMode mode = ForceMode.Force) { AddForce(new Vector3(x, y, z), mode); }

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
