// Stand-in (Unity): geometry behind the physics stand-in - ray and swept-sphere tests against spheres,
// capsules, boxes and triangles, closest points, and the overlap tests used by Physics.Simulate.
using System;

namespace UnityEngine
{
    internal static class PhysicsShapes
    {
        // Ray from outside a sphere; a ray starting inside reports nothing, as in Unity.
        public static bool RaySphere(Vector3 o, Vector3 d, Vector3 c, float R, float max, out float t)
        {
            t = 0f;
            Vector3 m = o - c;
            float b = Vector3.Dot(m, d), cc = Vector3.Dot(m, m) - R * R;
            if (cc <= 0f || b > 0f) return false;
            float disc = b * b - cc;
            if (disc < 0f) return false;
            t = Math.Max(0f, -b - (float)Math.Sqrt(disc));
            return t <= max;
        }

        public static bool RayCapsule(Vector3 o, Vector3 d, Vector3 a, Vector3 b, float R, float max, out float t)
        {
            t = float.PositiveInfinity;
            if ((o - ClosestOnSegment(o, a, b)).sqrMagnitude <= R * R) return false;
            Vector3 ba = b - a, oa = o - a;
            float baba = Vector3.Dot(ba, ba);
            if (baba > 1e-12f)
            {
                float bard = Vector3.Dot(ba, d), baoa = Vector3.Dot(ba, oa);
                float k2 = baba - bard * bard, k1 = baba * Vector3.Dot(oa, d) - baoa * bard;
                float k0 = baba * Vector3.Dot(oa, oa) - baoa * baoa - R * R * baba;
                float h = k1 * k1 - k2 * k0;
                if (k2 > 1e-12f && h >= 0f)
                {
                    float tc = (-k1 - (float)Math.Sqrt(h)) / k2, y = baoa + tc * bard;
                    if (tc >= 0f && y > 0f && y < baba) t = tc;
                }
            }
            float ts;
            if (RaySphere(o, d, a, R, max, out ts) && ts < t) t = ts;
            if (RaySphere(o, d, b, R, max, out ts) && ts < t) t = ts;
            return !float.IsPositiveInfinity(t) && t <= max;
        }

        // Broad test: does the ray segment [0, max] come within r of the world box [mn, mx]?
        public static bool RayBox(Vector3 o, Vector3 d, Vector3 mn, Vector3 mx, float r, float max)
        {
            float t0 = 0f, t1 = max;
            return Slab1(o.x, d.x, mn.x - r, mx.x + r, ref t0, ref t1) && Slab1(o.y, d.y, mn.y - r, mx.y + r, ref t0, ref t1)
                && Slab1(o.z, d.z, mn.z - r, mx.z + r, ref t0, ref t1);
        }

        static bool Slab1(float o, float d, float lo, float hi, ref float t0, ref float t1)
        {
            if (d > -1e-12f && d < 1e-12f) return o >= lo && o <= hi;
            float a = (lo - o) / d, b = (hi - o) / d;
            if (a > b) { float x = a; a = b; b = x; }
            if (a > t0) t0 = a;
            if (b < t1) t1 = b;
            return t0 <= t1;
        }

        // Ray against a box centred at the origin with half extents h, in the box's own frame.
        public static bool Slab(Vector3 o, Vector3 d, Vector3 h, float max, out float t, out Vector3 n)
        {
            t = 0f; n = Vector3.zero;
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
            int axis = -1; float sign = 0f;
            for (int i = 0; i < 3; i++)
            {
                float oi = o[i], di = d[i], hi = h[i];
                if (Math.Abs(di) < 1e-12f) { if (Math.Abs(oi) > hi) return false; continue; }
                float t1 = (-hi - oi) / di, t2 = (hi - oi) / di, s = -1f;
                if (t1 > t2) { float x = t1; t1 = t2; t2 = x; s = 1f; }
                if (t1 > tmin) { tmin = t1; axis = i; sign = s; }
                if (t2 < tmax) tmax = t2;
                if (tmin > tmax) return false;
            }
            if (axis < 0 || tmin < 0f || tmin > max) return false;
            t = tmin;
            Vector3 nn = Vector3.zero; nn[axis] = sign; n = nn;
            return true;
        }

        // Sphere of radius r swept against the box (the box grown by r with rounded edges).
        public static bool RayRoundedBox(Vector3 o, Vector3 d, Vector3 h, float r, float max, out float t, out Vector3 n)
        {
            if (r <= 0f) return Slab(o, d, h, max, out t, out n);
            t = float.PositiveInfinity; n = Vector3.zero;
            Vector3 q = new Vector3(Mathf.Clamp(o.x, -h.x, h.x), Mathf.Clamp(o.y, -h.y, h.y), Mathf.Clamp(o.z, -h.z, h.z));
            if ((o - q).sqrMagnitude <= r * r) return false;
            float tt; Vector3 nn;
            for (int i = 0; i < 3; i++)
            {
                Vector3 he = h; he[i] += r;
                if (Slab(o, d, he, max, out tt, out nn) && tt < t) { t = tt; n = nn; }
                int j = (i + 1) % 3, k = (i + 2) % 3;
                for (int sj = -1; sj <= 1; sj += 2)
                    for (int sk = -1; sk <= 1; sk += 2)
                    {
                        Vector3 a = Vector3.zero; a[j] = sj * h[j]; a[k] = sk * h[k];
                        Vector3 b = a; a[i] = -h[i]; b[i] = h[i];
                        if (RayCapsule(o, d, a, b, r, max, out tt) && tt < t) t = tt;
                    }
            }
            return !float.IsPositiveInfinity(t) && t <= max;
        }

        // Ray (r = 0) or swept sphere against a triangle. One-sided (front = clockwise as seen, Unity's
        // winding) unless twoSided. The normal returned faces the caster.
        public static bool SweepTriangle(Vector3 o, Vector3 d, float r, Vector3 a, Vector3 b, Vector3 c, float max,
            bool twoSided, out float t, out Vector3 n)
        {
            t = float.PositiveInfinity; n = Vector3.zero;
            Vector3 n0 = Vector3.Cross(b - a, c - a);
            float len = n0.magnitude;
            if (len < 1e-12f) return false;
            n0 /= len;
            float dn = Vector3.Dot(d, n0);
            Vector3 nf = n0;
            if (dn >= 0f)
            {
                if (!twoSided || dn == 0f) return false;
                nf = -n0; dn = -dn;
            }
            if (r <= 0f)
            {
                float tp = Vector3.Dot(a - o, nf) / dn;
                if (tp < 0f || tp > max || !Inside(o + d * tp, a, b, c, n0, len)) return false;
                t = tp; n = nf;
                return true;
            }
            if ((o - ClosestOnTriangle(o, a, b, c)).sqrMagnitude <= r * r) return false;
            float tf = Vector3.Dot(a + nf * r - o, nf) / dn, te;
            if (tf >= 0f && tf <= max && Inside(o + d * tf - nf * r, a, b, c, n0, len)) t = tf;
            if (RayCapsule(o, d, a, b, r, max, out te) && te < t) t = te;
            if (RayCapsule(o, d, b, c, r, max, out te) && te < t) t = te;
            if (RayCapsule(o, d, c, a, r, max, out te) && te < t) t = te;
            if (float.IsPositiveInfinity(t) || t > max) return false;
            Vector3 at = o + d * t;
            n = (at - ClosestOnTriangle(at, a, b, c)).normalized;
            return true;
        }

        static bool Inside(Vector3 p, Vector3 a, Vector3 b, Vector3 c, Vector3 n, float len)
        {
            float eps = -1e-6f * len;
            return Vector3.Dot(Vector3.Cross(b - a, p - a), n) >= eps
                && Vector3.Dot(Vector3.Cross(c - b, p - b), n) >= eps
                && Vector3.Dot(Vector3.Cross(a - c, p - c), n) >= eps;
        }

        public static Vector3 ClosestOnSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a;
            float l = Vector3.Dot(ab, ab);
            if (l < 1e-20f) return a;
            return a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / l);
        }

        public static Vector3 ClosestOnTriangle(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
        {
            Vector3 ab = b - a, ac = c - a, ap = p - a;
            float d1 = Vector3.Dot(ab, ap), d2 = Vector3.Dot(ac, ap);
            if (d1 <= 0f && d2 <= 0f) return a;
            Vector3 bp = p - b;
            float d3 = Vector3.Dot(ab, bp), d4 = Vector3.Dot(ac, bp);
            if (d3 >= 0f && d4 <= d3) return b;
            float vc = d1 * d4 - d3 * d2;
            if (vc <= 0f && d1 >= 0f && d3 <= 0f) return a + ab * (d1 / (d1 - d3));
            Vector3 cp = p - c;
            float d5 = Vector3.Dot(ab, cp), d6 = Vector3.Dot(ac, cp);
            if (d6 >= 0f && d5 <= d6) return c;
            float vb = d5 * d2 - d1 * d6;
            if (vb <= 0f && d2 >= 0f && d6 <= 0f) return a + ac * (d2 / (d2 - d6));
            float va = d3 * d6 - d5 * d4;
            if (va <= 0f && d4 - d3 >= 0f && d5 - d6 >= 0f) return b + (c - b) * ((d4 - d3) / ((d4 - d3) + (d5 - d6)));
            float den = 1f / (va + vb + vc);
            return a + ab * (vb * den) + ac * (vc * den);
        }

        // ---------------- overlap of two colliders (for Simulate) ----------------
        static bool Round(Collider c, out Vector3 p0, out Vector3 p1, out float R)
        {
            var s = c as SphereCollider;
            if (s != null) { p0 = p1 = s.wc; R = s.wr; return true; }
            var k = c as CapsuleCollider;
            if (k != null) { p0 = k.wa; p1 = k.wb; R = k.wr; return true; }
            p0 = p1 = Vector3.zero; R = 0f;
            return false;
        }

        static bool Empty(Collider c) { var m = c as MeshCollider; return m != null && !m.HasTriangles; }

        // Contact normal points from b towards a.
        public static bool Overlap(Collider a, Collider b, out ContactPoint cp)
        {
            cp = new ContactPoint();
            if (Empty(a) || Empty(b)) return false;
            Vector3 p0, p1; float R;
            if (Round(a, out p0, out p1, out R)) return RoundVs(p0, p1, R, b, a, false, out cp);
            if (Round(b, out p0, out p1, out R)) return RoundVs(p0, p1, R, a, b, true, out cp);
            var ba = a as BoxCollider; var bb = b as BoxCollider;
            bool hit;
            Vector3 axis = Vector3.zero; float depth = 0f;
            if (ba != null && bb != null) hit = BoxBox(ba, bb, out axis, out depth);
            else if (ba != null && b is MeshCollider) hit = BoxMesh(ba, (MeshCollider)b);
            else if (bb != null && a is MeshCollider) hit = BoxMesh(bb, (MeshCollider)a);
            else return false;   // two mesh colliders never touch (as for non-convex meshes in Unity)
            if (!hit) return false;
            Vector3 ca = a.WorldBounds().center, q = b.Closest(a.Closest(b.WorldBounds().center));
            // Two boxes: the face axis of least overlap is the normal and the overlap the depth; a box on a
            // mesh only touches (no depth known, so nothing is pushed).
            if (depth > 0f) cp = new ContactPoint(q, axis, a, b, -depth);
            else cp = new ContactPoint(q, (ca - q).normalized, a, b, 0f);
            return true;
        }

        static bool RoundVs(Vector3 p0, Vector3 p1, float R, Collider other, Collider self, bool flip, out ContactPoint cp)
        {
            cp = new ContactPoint();
            float len = (p1 - p0).magnitude;
            int n = len < 1e-6f ? 1 : Math.Min(64, (int)Math.Ceiling(len / Math.Max(1e-3f, R * 0.5f)) + 1);
            float best = float.PositiveInfinity; Vector3 bs = p0, bq = p0;
            for (int i = 0; i < n; i++)
            {
                Vector3 s = n == 1 ? p0 : Vector3.Lerp(p0, p1, i / (float)(n - 1));
                Vector3 q = other.Closest(s);
                float dd = (q - s).sqrMagnitude;
                if (dd < best) { best = dd; bs = s; bq = q; }
            }
            if (best > R * R) return false;
            Vector3 nrm = (bs - bq).sqrMagnitude > 1e-12f ? (bs - bq).normalized : (bs - other.WorldBounds().center).normalized;
            Vector3 point = bq;
            float sep = (float)Math.Sqrt(best) - R;
            cp = flip ? new ContactPoint(point, -nrm, other, self, sep) : new ContactPoint(point, nrm, self, other, sep);
            return true;
        }

        // Separating-axis test of two boxes; on overlap, the face axis (of either box) of least overlap,
        // pointing from q towards p, and that overlap.
        static bool BoxBox(BoxCollider p, BoxCollider q, out Vector3 axis, out float depth)
        {
            axis = Vector3.zero; depth = 0f;
            Vector3 ca = p.wc, cb = q.wc, ea = p.wh, eb = q.wh;
            Vector3[] A = { p.ax, p.ay, p.az }, B = { q.ax, q.ay, q.az };
            var Rm = new float[3, 3]; var AR = new float[3, 3];
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++) { Rm[i, j] = Vector3.Dot(A[i], B[j]); AR[i, j] = Math.Abs(Rm[i, j]) + 1e-6f; }
            Vector3 tw = cb - ca;
            var tl = new Vector3(Vector3.Dot(tw, A[0]), Vector3.Dot(tw, A[1]), Vector3.Dot(tw, A[2]));
            float best = float.PositiveInfinity;
            for (int i = 0; i < 3; i++)
            {
                float o = ea[i] + eb[0] * AR[i, 0] + eb[1] * AR[i, 1] + eb[2] * AR[i, 2] - Math.Abs(tl[i]);
                if (o < 0f) return false;
                if (o < best) { best = o; axis = tl[i] > 0f ? -A[i] : A[i]; }
            }
            for (int j = 0; j < 3; j++)
            {
                float tj = tl[0] * Rm[0, j] + tl[1] * Rm[1, j] + tl[2] * Rm[2, j];
                float o = ea[0] * AR[0, j] + ea[1] * AR[1, j] + ea[2] * AR[2, j] + eb[j] - Math.Abs(tj);
                if (o < 0f) return false;
                if (o < best) { best = o; axis = tj > 0f ? -B[j] : B[j]; }
            }
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                {
                    int i1 = (i + 1) % 3, i2 = (i + 2) % 3, j1 = (j + 1) % 3, j2 = (j + 2) % 3;
                    float ra = ea[i1] * AR[i2, j] + ea[i2] * AR[i1, j];
                    float rb = eb[j1] * AR[i, j2] + eb[j2] * AR[i, j1];
                    if (Math.Abs(tl[i2] * Rm[i1, j] - tl[i1] * Rm[i2, j]) > ra + rb) return false;
                }
            depth = best;
            return true;
        }

        static bool BoxMesh(BoxCollider box, MeshCollider mesh)
        {
            Vector3 h = box.wh;
            bool hit = false;
            mesh.ForTriangles(box.WorldBounds(), (a, b, d) => hit = BoxTriangle(h, box.Local(a), box.Local(b), box.Local(d)));
            return hit;
        }

        // Separating-axis test of a triangle against a box centred at the origin with half extents h.
        static bool BoxTriangle(Vector3 h, Vector3 v0, Vector3 v1, Vector3 v2)
        {
            for (int i = 0; i < 3; i++)
                if (Math.Min(v0[i], Math.Min(v1[i], v2[i])) > h[i] || Math.Max(v0[i], Math.Max(v1[i], v2[i])) < -h[i]) return false;
            Vector3 nrm = Vector3.Cross(v1 - v0, v2 - v0);
            float rn = h.x * Math.Abs(nrm.x) + h.y * Math.Abs(nrm.y) + h.z * Math.Abs(nrm.z);
            if (Math.Abs(Vector3.Dot(nrm, v0)) > rn) return false;
            Vector3[] e = { v1 - v0, v2 - v1, v0 - v2 };
            for (int i = 0; i < 3; i++)
                for (int k = 0; k < 3; k++)
                {
                    Vector3 u = Vector3.zero; u[i] = 1f;
                    Vector3 axis = Vector3.Cross(u, e[k]);
                    if (axis.sqrMagnitude < 1e-12f) continue;
                    float p0 = Vector3.Dot(v0, axis), p1 = Vector3.Dot(v1, axis), p2 = Vector3.Dot(v2, axis);
                    float r = h.x * Math.Abs(axis.x) + h.y * Math.Abs(axis.y) + h.z * Math.Abs(axis.z);
                    if (Math.Min(p0, Math.Min(p1, p2)) > r || Math.Max(p0, Math.Max(p1, p2)) < -r) return false;
                }
            return true;
        }

        // A fast body that passed through b during the step: its collider (a sphere, else the sphere inside
        // its bounds) swept over the step's motion.
        public static bool SweptTouch(Collider a, Collider b, Vector3 move, out ContactPoint cp, out float travelled)
        {
            cp = new ContactPoint(); travelled = 0f;
            // For any collider that is not a sphere, this sweeps only the largest sphere that fits
            // inside its world box, so thin parts of the real shape are not tested. Unity's
            // continuous collision detection sweeps the collider's actual shape.
            Vector3 c; float R;
            var s = a as SphereCollider;
            if (s != null) { c = s.wc; R = s.wr; }
            else { Bounds ab = a.WorldBounds(); c = ab.center; R = Math.Min(ab.extents.x, Math.Min(ab.extents.y, ab.extents.z)); }
            float dist = move.magnitude;
            Vector3 d = move / dist;
            float t; Vector3 p, n;
            if (!b.Cast(c - move, d, R, dist, out t, out p, out n)) return false;
            cp = new ContactPoint(p, n, a, b, 0f);
            travelled = t;
            return true;
        }
    }
}
