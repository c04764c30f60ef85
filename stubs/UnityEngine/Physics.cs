// Stand-in (Unity): the physics scene - Physics queries (ray and sphere casts against the active colliders
// plus the terrain hook on layer 15), Physics.Simulate and the collision/trigger messages, RaycastHit,
// Collision, ContactPoint, LayerMask and the physics enums.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ForceMode { Force = 0, Acceleration = 5, Impulse = 1, VelocityChange = 2 }
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }
    public enum CollisionDetectionMode { Discrete = 0, Continuous = 1, ContinuousDynamic = 2, ContinuousSpeculative = 3 }
    public enum RigidbodyInterpolation { None = 0, Interpolate = 1, Extrapolate = 2 }

    public struct LayerMask
    {
        int mask;
        public int value { get { return mask; } set { mask = value; } }
        public static implicit operator int(LayerMask m) { return m.mask; }
        public static implicit operator LayerMask(int i) { return new LayerMask { mask = i }; }
    }

    public struct RaycastHit
    {
        Vector3 m_point, m_normal;
        float m_distance;
        Collider m_collider;
        public RaycastHit(Vector3 point, Vector3 normal, float distance, Collider collider)
        { m_point = point; m_normal = normal; m_distance = distance; m_collider = collider; }
        public Vector3 point { get { return m_point; } set { m_point = value; } }
        public Vector3 normal { get { return m_normal; } set { m_normal = value; } }
        public float distance { get { return m_distance; } set { m_distance = value; } }
        public Collider collider { get { return m_collider; } }
    }

    public struct ContactPoint
    {
        Vector3 m_point, m_normal;
        Collider m_this, m_other;
        float m_separation;
        public ContactPoint(Vector3 point, Vector3 normal, Collider thisCollider, Collider otherCollider, float separation)
        { m_point = point; m_normal = normal; m_this = thisCollider; m_other = otherCollider; m_separation = separation; }
        public Vector3 point { get { return m_point; } }
        public Vector3 normal { get { return m_normal; } }
        public Collider thisCollider { get { return m_this; } }
        public Collider otherCollider { get { return m_other; } }
        public float separation { get { return m_separation; } }
    }

    public class Collision
    {
        readonly Collider m_collider;
        readonly Vector3 m_relVel;
        readonly ContactPoint[] m_contacts;
        public Collision(Collider other, Vector3 relativeVelocity, ContactPoint[] contacts)
        { m_collider = other; m_relVel = relativeVelocity; m_contacts = contacts ?? new ContactPoint[0]; }
        public Collider collider { get { return m_collider; } }
        public Vector3 relativeVelocity { get { return m_relVel; } }
        public ContactPoint[] contacts { get { return m_contacts; } }
    }

    public static class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        public const int AllLayers = -1;
        public const int TerrainLayer = 15;

        public static Vector3 gravity = new Vector3(0f, -9.81f, 0f);
        public static bool queriesHitTriggers = true;

        // Host hooks. The terrain ray (K-WORLD) answers for layer 15; gravityAt, when set, replaces the
        // uniform `gravity` for rigidbodies with useGravity (e.g. the pull of the nearest body).
        public delegate bool TerrainRaycaster(Ray ray, float maxDistance, out RaycastHit hit);
        public static TerrainRaycaster terrainRaycaster;
        public static Func<Vector3, Vector3> gravityAt;

        // ---------------- registries (main thread only, like Unity's physics scene) ----------------
        static readonly List<Collider> colliders = new List<Collider>();
        static readonly List<Rigidbody> bodies = new List<Rigidbody>();
        static int pruneAt = 64;
        static readonly HashSet<long> ignoredPairs = new HashSet<long>();
        static Dictionary<long, bool> contacts = new Dictionary<long, bool>();   // pair -> isTrigger
        static readonly Dictionary<long, Collider[]> contactPairs = new Dictionary<long, Collider[]>();

        internal static void Register(Collider c) { colliders.Add(c); }
        internal static void Register(Rigidbody rb) { bodies.Add(rb); }

        static void Prune<T>(List<T> list) where T : Component
        {
            int j = 0;
            for (int i = 0; i < list.Count; i++)
                if (list[i] != null && list[i].gameObject != null) list[j++] = list[i];
            if (j < list.Count) list.RemoveRange(j, list.Count - j);
        }

        static long PairKey(Collider a, Collider b)
        {
            long x = a.GetInstanceID(), y = b.GetInstanceID();
            if (x > y) { long t = x; x = y; y = t; }
            return (x << 32) ^ (y & 0xffffffffL);
        }

        internal static bool Usable(Collider c)
        {
            return c != null && c.enabled && c.gameObject != null && c.gameObject.activeInHierarchy;
        }

        static bool Wanted(Collider c, int layerMask, QueryTriggerInteraction q)
        {
            if (c == null || !c.enabled || c.gameObject == null || (layerMask & (1 << c.gameObject.layer)) == 0) return false;
            if (c.isTrigger)
            {
                if (q == QueryTriggerInteraction.Ignore) return false;
                if (q == QueryTriggerInteraction.UseGlobal && !queriesHitTriggers) return false;
            }
            return c.Prepare();
        }

        // ---------------- queries ----------------
        // Every hit of a ray (radius 0) or swept sphere, at most one per collider, in scene order.
        static List<RaycastHit> CastAll(Vector3 origin, Vector3 direction, float radius, float maxDistance,
            int layerMask, QueryTriggerInteraction q, bool nearestOnly)
        {
            var result = new List<RaycastHit>();
            float len = direction.magnitude;
            if (len < 1e-12f || float.IsNaN(len) || maxDistance < 0f) return result;
            Vector3 d = direction / len;
            if (colliders.Count > pruneAt) { Prune(colliders); pruneAt = colliders.Count * 2 + 64; }
            float best = float.PositiveInfinity;
            for (int i = 0; i < colliders.Count; i++)
            {
                Collider c = colliders[i];
                if (!Wanted(c, layerMask, q)) continue;
                float lim = nearestOnly ? Math.Min(maxDistance, best) : maxDistance;
                if (!PhysicsShapes.RayBox(origin, d, c.bmin, c.bmax, radius, lim)) continue;
                float t; Vector3 p, n;
                if (!c.Cast(origin, d, radius, lim, out t, out p, out n)) continue;
                var h = new RaycastHit(p, n, t, c);
                if (nearestOnly) { result.Clear(); best = t; }
                result.Add(h);
            }
            if ((layerMask & (1 << TerrainLayer)) != 0 && terrainRaycaster != null)
            {
                RaycastHit th;
                float lim = nearestOnly ? Math.Min(maxDistance, best) : maxDistance;
                bool got = terrainRaycaster(new Ray(origin, d), radius > 0f ? lim + radius * 20f : lim, out th);
                if (got && radius > 0f)
                {
                    // A swept sphere meets the terrain where its centre is `radius` above the surface
                    // (the surface taken as the plane at the ray's hit).
                    Vector3 n = th.normal.normalized;
                    float ts = th.distance - radius / Math.Max(0.05f, -Vector3.Dot(d, n));
                    got = ts >= 0f;
                    if (got) th = new RaycastHit(origin + d * ts - n * radius, n, ts, th.collider);
                }
                if (got && th.distance <= lim)
                {
                    bool dup = false;   // a collider already hit keeps one hit, the nearer one
                    for (int i = 0; i < result.Count && th.collider != null; i++)
                        if (ReferenceEquals(result[i].collider, th.collider))
                        { dup = true; if (th.distance < result[i].distance) result[i] = th; }
                    if (!dup) { if (nearestOnly) result.Clear(); result.Add(th); }
                }
            }
            return result;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return CastAll(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction, true).Count > 0;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var l = CastAll(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction, true);
            hitInfo = l.Count > 0 ? l[0] : default(RaycastHit);
            return l.Count > 0;
        }

        public static bool Raycast(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Raycast(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);
        }

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return CastAll(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction, false).ToArray();
        }

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return RaycastAll(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);
        }

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var l = CastAll(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction, false);
            int n = Math.Min(l.Count, results == null ? 0 : results.Length);
            for (int i = 0; i < n; i++) results[i] = l[i];
            return n;
        }

        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return RaycastNonAlloc(ray.origin, ray.direction, results, maxDistance, layerMask, queryTriggerInteraction);
        }

        // Sweeps a sphere along the ray; colliders the sphere already overlaps at the start are not reported.
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo,
            float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var l = CastAll(origin, direction, Math.Max(0f, radius), maxDistance, layerMask, queryTriggerInteraction, true);
            hitInfo = l.Count > 0 ? l[0] : default(RaycastHit);
            return l.Count > 0;
        }

        public static bool SphereCast(Ray ray, float radius, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return SphereCast(ray.origin, radius, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        }

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (collider1 == null || collider2 == null) return;
            long k = PairKey(collider1, collider2);
            if (ignore) ignoredPairs.Add(k); else ignoredPairs.Remove(k);
        }

        // Host: collider `a` was just carried `move` by its kinematic body (a vessel the host moved, which in the game
        // is a physical body): the first other body's collider it met on the way gets OnCollisionEnter on both sides at
        // relative velocity `velocity`, as a moving body's contact would. Returns how far along it met it, or -1.
        public static float Carry(Collider a, Vector3 move, Vector3 velocity)
        {
            if (a == null || !a.Prepare() || move.sqrMagnitude < 1e-10f) return -1f;
            Collider best = null; ContactPoint bcp = new ContactPoint(); float bt = float.PositiveInfinity;
            foreach (Collider b in colliders)
            {
                if (b == null || !b.enabled || b.isTrigger || b.attachedRigidbody == null || b.transform.root == a.transform.root) continue;
                if (ignoredPairs.Contains(PairKey(a, b)) || !b.Prepare()) continue;
                if (PhysicsShapes.SweptTouch(a, b, move, out ContactPoint cp, out float t) && t < bt) { best = b; bcp = cp; bt = t; }
            }
            if (best == null) return -1f;
            SendCollision(a, best, bcp, velocity, Vector3.zero, "OnCollisionEnter");
            return bt;
        }

        // ---------------- simulation ----------------
        struct Pending { public Collider a, b; public bool trigger; public ContactPoint cp; public Vector3 va, vb; }

        // One physics step: integrates the non-kinematic rigidbodies, then finds which colliders touch and
        // sends OnCollisionEnter/Exit (at least one non-kinematic body, no trigger) and OnTriggerEnter/Exit
        // (a trigger and at least one rigidbody) to both sides.
        public static void Simulate(float step)
        {
            if (step <= 0f) return;
            Prune(bodies);
            if (colliders.Count > pruneAt || bodies.Count > 0) { Prune(colliders); pruneAt = colliders.Count * 2 + 64; }
            if (bodies.Count == 0 && contacts.Count == 0) return;
            var prevPos = new Dictionary<Rigidbody, Vector3>();
            var preVel = new Dictionary<Rigidbody, Vector3>();
            foreach (var rb in bodies)
            {
                if (!rb.gameObject.activeInHierarchy) continue;
                preVel[rb] = rb.velocity;
                prevPos[rb] = rb.transform.position;
                rb.Integrate(step);
            }

            // Attached rigidbody of every usable collider.
            var owner = new Dictionary<Collider, Rigidbody>();
            foreach (var rb in bodies)
            {
                if (!rb.gameObject.activeInHierarchy) continue;
                foreach (var c in rb.GetComponentsInChildren<Collider>())
                    if (!owner.ContainsKey(c) && ReferenceEquals(c.attachedRigidbody, rb)) owner[c] = rb;
            }
            var live = new List<Collider>();
            if (owner.Count > 0)
                foreach (var c in colliders) if (c != null && c.enabled && c.Prepare()) live.Add(c);

            var found = new List<Pending>();
            var now = new Dictionary<long, bool>();
            for (int i = 0; i < live.Count; i++)
            {
                Collider a = live[i];
                Rigidbody ra;
                if (!owner.TryGetValue(a, out ra)) continue;                // pairs start from a body's collider
                if (!ra.detectCollisions) continue;
                Vector3 from = Vector3.zero;
                bool swept = !ra.isKinematic && ra.collisionDetectionMode != CollisionDetectionMode.Discrete
                    && prevPos.TryGetValue(ra, out from);
                Vector3 move = swept ? ra.transform.position - from : Vector3.zero;
                Vector3 amin = a.bmin, amax = a.bmax;
                if (swept) { amin = Vector3.Min(amin, amin - move); amax = Vector3.Max(amax, amax - move); }
                for (int j = 0; j < live.Count; j++)
                {
                    if (i == j) continue;
                    Collider b = live[j];
                    if (b.bmin.x > amax.x || b.bmax.x < amin.x || b.bmin.y > amax.y || b.bmax.y < amin.y
                        || b.bmin.z > amax.z || b.bmax.z < amin.z) continue;
                    Rigidbody rb;
                    owner.TryGetValue(b, out rb);
                    if (rb != null && ReferenceEquals(rb, ra)) continue;
                    if (rb != null && !rb.detectCollisions) continue;
                    if (rb != null && j < i) continue;                          // body-body pairs are seen once
                    bool trigger = a.isTrigger || b.isTrigger;
                    bool dynamic = !ra.isKinematic || (rb != null && !rb.isKinematic);
                    if (!trigger && !dynamic) continue;
                    long key = PairKey(a, b);
                    if (ignoredPairs.Contains(key) || now.ContainsKey(key)) continue;
                    ContactPoint cp;
                    float travelled = -1f;
                    bool touch = PhysicsShapes.Overlap(a, b, out cp);
                    if (!touch && swept && move.sqrMagnitude > 1e-10f)
                        touch = PhysicsShapes.SweptTouch(a, b, move, out cp, out travelled);
                    if (!touch) continue;
                    // Only a moving body against a fixed collider or a kinematic body is pushed
                    // out and loses its inward speed. Two non-kinematic bodies get the messages
                    // but no response, and nothing bounces or feels friction. Unity's solver
                    // resolves every such contact.
                    if (!trigger && !ra.isKinematic && (rb == null || rb.isKinematic)) Respond(ra, cp, move, travelled);
                    else if (!trigger && ra.isKinematic && rb != null && !rb.isKinematic)
                        Respond(rb, new ContactPoint(cp.point, -cp.normal, b, a, cp.separation), Vector3.zero, -1f);
                    now[key] = trigger;
                    if (contacts.ContainsKey(key)) continue;
                    Vector3 va, vb;
                    if (!preVel.TryGetValue(ra, out va)) va = ra.velocity;
                    vb = Vector3.zero;
                    if (rb != null && !preVel.TryGetValue(rb, out vb)) vb = rb.velocity;
                    found.Add(new Pending { a = a, b = b, trigger = trigger, cp = cp, va = va, vb = vb });
                    contactPairs[key] = new[] { a, b };
                }

                // The terrain (layer 15, through the hook) against a moving body's collider.
                Vector3 pp;
                if (terrainRaycaster == null || ra.isKinematic || !prevPos.TryGetValue(ra, out pp)) continue;
                if (!(a is SphereCollider) && !(a is CapsuleCollider)) continue;   // boxes and meshes: see TerrainTouch
                Collider tc; ContactPoint tcp; float tt; Vector3 tmove = ra.transform.position - pp;
                if (!TerrainTouch(a, tmove, ra, out tc, out tcp, out tt)) continue;
                if (!a.isTrigger) Respond(ra, tcp, tmove, tt);
                if (tc == null || ReferenceEquals(tc, a)) continue;
                long tkey = PairKey(a, tc);
                if (ignoredPairs.Contains(tkey) || now.ContainsKey(tkey)) continue;
                now[tkey] = a.isTrigger;
                if (contacts.ContainsKey(tkey)) continue;
                Vector3 tva;
                if (!preVel.TryGetValue(ra, out tva)) tva = ra.velocity;
                found.Add(new Pending { a = a, b = tc, trigger = a.isTrigger, cp = tcp, va = tva, vb = Vector3.zero });
                contactPairs[tkey] = new[] { a, tc };
            }

            var gone = new List<KeyValuePair<long, bool>>();
            foreach (var kv in contacts) if (!now.ContainsKey(kv.Key)) gone.Add(kv);
            contacts = now;

            // Only Enter and Exit messages are ever sent. Unlike Unity, no OnCollisionStay or
            // OnTriggerStay follows on later steps while a pair keeps touching.
            foreach (var p in found)
            {
                if (p.trigger) SendTrigger(p.a, p.b, "OnTriggerEnter");
                else SendCollision(p.a, p.b, p.cp, p.va, p.vb, "OnCollisionEnter");
            }
            foreach (var kv in gone)
            {
                Collider[] pair;
                if (!contactPairs.TryGetValue(kv.Key, out pair)) continue;
                contactPairs.Remove(kv.Key);
                if (pair[0] == null || pair[1] == null) continue;
                if (kv.Value) SendTrigger(pair[0], pair[1], "OnTriggerExit");
                else
                {
                    Rigidbody r0 = pair[0].attachedRigidbody, r1 = pair[1].attachedRigidbody;
                    // An exit Collision here carries one contact with zero point, normal and
                    // separation, because SendCollision always builds one. Unity passes no
                    // contacts on exit.
                    SendCollision(pair[0], pair[1], new ContactPoint(), r0 != null ? r0.velocity : Vector3.zero,
                        r1 != null ? r1.velocity : Vector3.zero, "OnCollisionExit");
                }
            }
            if (ignoredPairs.Count > 0 && bodies.Count == 0 && colliders.Count == 0) ignoredPairs.Clear();
        }

        // Does collider `a` (as its sphere: a sphere collider itself, else the largest sphere in its bounds)
        // meet the terrain during this step's motion, or rest on it? `travelled` >= 0 when it met it on the way.
        // Only sphere and capsule colliders (thrown rocks and the like) meet the terrain here: vessels keep
        // their parts (boxes) on the ground themselves, and a box sitting half in the ground must not be lifted.
        static bool TerrainTouch(Collider a, Vector3 move, Rigidbody rb, out Collider tc, out ContactPoint cp, out float travelled)
        {
            float dist = move.magnitude;
            Vector3 g = gravityAt != null ? gravityAt(a.bmin) : gravity;
            if (g.sqrMagnitude < 1e-12f) g = -move;
            if (dist > 1e-5f && TerrainProbe(a, Ball(a, move, out float R), R, Ball(a, move, out R) - move, move / dist, dist, out tc, out cp, out travelled))
                return true;
            tc = null; cp = new ContactPoint(); travelled = -1f;
            if (g.sqrMagnitude < 1e-12f) return false;
            Vector3 c = Ball(a, g, out R);
            return TerrainProbe(a, c, R, c, g.normalized, 0f, out tc, out cp, out travelled);
        }

        // The sphere of the collider that leads along `towards` (a capsule's foremost end).
        static Vector3 Ball(Collider a, Vector3 towards, out float R)
        {
            var sc = a as SphereCollider;
            if (sc != null) { R = sc.wr; return sc.wc; }
            var k = (CapsuleCollider)a;
            R = k.wr;
            return Vector3.Dot(k.wb - k.wa, towards) >= 0f ? k.wb : k.wa;
        }

        static bool TerrainProbe(Collider a, Vector3 c, float R, Vector3 from, Vector3 dir, float dist,
            out Collider tc, out ContactPoint cp, out float travelled)
        {
            tc = null; cp = new ContactPoint(); travelled = -1f;
            RaycastHit th;
            if (!terrainRaycaster(new Ray(from, dir), dist + R * 20f + 0.05f, out th)) return false;
            Vector3 n = th.normal.normalized;
            float cos = -Vector3.Dot(dir, n);
            if (cos <= 0f) return false;
            float ts = th.distance - R / Math.Max(0.05f, cos);
            if (ts > dist + 1e-3f) return false;
            // Met on the way (ts >= 0), or within reach of the surface (plane at the hit) at the end.
            float depth = Vector3.Dot(c - th.point, n) - R;
            if (ts >= 0f && dist > 0f) travelled = ts;
            else if (depth > 1e-3f) return false;
            tc = th.collider;
            cp = new ContactPoint(th.point, n, a, tc, Math.Min(-1e-6f, depth));
            return true;
        }

        // A moving body meeting a fixed one stops at its surface: pushed out, inward speed removed.
        static void Respond(Rigidbody rb, ContactPoint cp, Vector3 move, float travelled)
        {
            Vector3 n = cp.normal;
            if (n.sqrMagnitude < 0.5f) return;
            Transform t = rb.transform;
            if (travelled >= 0f) t.position = t.position - move + move.normalized * travelled;
            else if (cp.separation < 0f) t.position = t.position - n * cp.separation;
            else return;   // touching with no depth known: the motion is left alone
            float vn = Vector3.Dot(rb.velocity, n);
            if (vn < 0f) rb.velocity = rb.velocity - n * vn;
        }

        // The message goes to the collider's object and, when different, to its rigidbody's object.
        static void Deliver(Collider self, string message, object arg)
        {
            if (self == null || self.gameObject == null) return;
            self.gameObject.SendMessage(message, arg, SendMessageOptions.DontRequireReceiver);
            Rigidbody rb = self.attachedRigidbody;
            if (rb != null && rb.gameObject != null && !ReferenceEquals(rb.gameObject, self.gameObject))
                rb.gameObject.SendMessage(message, arg, SendMessageOptions.DontRequireReceiver);
        }

        static void SendTrigger(Collider a, Collider b, string message)
        {
            Deliver(a, message, b);
            if (a != null && b != null) Deliver(b, message, a);
        }

        static void SendCollision(Collider a, Collider b, ContactPoint cp, Vector3 va, Vector3 vb, string message)
        {
            // Each side sees the other's velocity relative to its own.
            Deliver(a, message, new Collision(b, vb - va, new[] { new ContactPoint(cp.point, cp.normal, a, b, cp.separation) }));
            if (a != null && b != null)
                Deliver(b, message, new Collision(a, va - vb, new[] { new ContactPoint(cp.point, -cp.normal, b, a, cp.separation) }));
        }
    }
}
