/*
 * Builds zoo scenery under a root transform from Unity primitives and generated meshes. Callers
 * give positions in layout coordinates, and P multiplies only x by sx; sizes and offsets inside a
 * placard group are not scaled. Any object that keeps a collider is put on layer 15 and recorded
 * in the shared colliders list. Unless it is marked as floor, that collider also goes into
 * Geo.ProbeIgnore; otherwise the primitive's collider is removed. Enclosure shapes come from
 * Outline as closed loops of layout points that the fence and cage builders walk with wrap-around,
 * while the mesh generators emit already-spread vertices and finish through TwoSided or UpFacing.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Daltarex
{
    public class ZooBuilder
    {
        /// <summary>
        /// Default parent for every builder call whose parent argument is null.
        /// </summary>
        public readonly Transform root;
        public readonly float sx;            // the layout width multiplier; every x is taken against it
        /// <summary>
        /// Every collider the builders keep, in creation order; colliders removed because collide
        /// was false never appear here.
        /// </summary>
        public readonly List<Collider> colliders = new List<Collider>();

        public ZooBuilder(Transform root, float sx) { this.root = root; this.sx = sx; }

        // A layout x is spread by sx.
        public Vector3 P(float x, float y, float z) => new Vector3(x * sx, y, z);
        /// <summary>
        /// Overload for points already held as a vector, with the same x-only spread.
        /// </summary>
        public Vector3 P(Vector3 v) => P(v.x, v.y, v.z);

        public GameObject Group(string name, Transform parent = null)
        {
            // SetParent with worldPositionStays false keeps the new object's local position,
            // rotation and scale at identity under the parent.
            var g = new GameObject(name); g.transform.SetParent(parent ?? root, false); return g;
        }

        /// <summary>
        /// Objects with no Collider component return at once without a layer change. Unity defers
        /// Destroy to the end of the frame, so a removed collider still exists until then.
        /// </summary>
        void Register(GameObject g, bool collide, bool floor)
        {
            var c = g.GetComponent<Collider>(); if (c == null) return;
            if (!collide) { UnityEngine.Object.Destroy(c); return; }
            g.layer = 15; colliders.Add(c);
            if (!floor) Geo.ProbeIgnore.Add(c);
        }

        public GameObject Box(Transform parent, string name, float x, float y, float z, float w, float h, float l, Material m,
                              bool collide = false, bool floor = false, float yawDeg = 0f)
        {
            var g = GameObject.CreatePrimitive(PrimitiveType.Cube); g.name = name;
            g.transform.SetParent(parent ?? root, false);
            // Position is spread, and the yaw is multiplied by sx as well: with sx of -1 a 30
            // degree yaw becomes -30.
            g.transform.localPosition = P(x, y, z); g.transform.localRotation = Quaternion.Euler(0, yawDeg * sx, 0);
            // Unity's cube primitive is one unit per side, so w, h and l are the local size
            // directly; y is the box centre, not its base.
            g.transform.localScale = new Vector3(w, h, l);
            g.GetComponent<Renderer>().sharedMaterial = m;
            Register(g, collide, floor);
            return g;
        }

        public GameObject Cylinder(Transform parent, string name, float x, float y0, float z, float diameter, float height,
                                   Material m, bool collide = false)
        {
            var g = GameObject.CreatePrimitive(PrimitiveType.Cylinder); g.name = name;
            g.transform.SetParent(parent ?? root, false);
            // Unity's cylinder primitive is two units tall and centred on its origin, so a y scale
            // of half the height gives the full height, and raising the centre by half puts the
            // base at y0; height 3 gives scale 1.5 and spans y0 to y0 + 3.
            g.transform.localPosition = P(x, y0 + height * 0.5f, z);
            g.transform.localScale = new Vector3(diameter, height * 0.5f, diameter);
            g.GetComponent<Renderer>().sharedMaterial = m;
            // floor is always false here, so any kept cylinder collider also joins ProbeIgnore.
            Register(g, collide, false);
            return g;
        }

        public GameObject Sphere(Transform parent, string name, Vector3 c, float d, Material m)
        {
            // c is a layout point and d a diameter, since the sphere primitive is one unit across;
            // spheres never keep a collider.
            var g = GameObject.CreatePrimitive(PrimitiveType.Sphere); g.name = name;
            g.transform.SetParent(parent ?? root, false); g.transform.localPosition = P(c);
            g.transform.localScale = Vector3.one * d;
            g.GetComponent<Renderer>().sharedMaterial = m;
            Register(g, false, false);
            return g;
        }

        public GameObject Beam(Transform parent, string name, Vector3 a, Vector3 b, float t, Material m, bool collide = false)
        {
            // Both ends are spread before measuring, so the length is taken after scaling x; ends
            // closer than 0.001 produce no object and a null return.
            var pa = P(a); var pb = P(b);
            var d = pb - pa; float len = d.magnitude;
            if (len < 0.001f) return null;
            var g = GameObject.CreatePrimitive(PrimitiveType.Cube); g.name = name;
            g.transform.SetParent(parent ?? root, false);
            g.transform.localPosition = (pa + pb) * 0.5f;
            // LookRotation lays local z along the beam; within about 18 degrees of vertical (|dot|
            // over 0.95) world up would be nearly parallel to it, so forward is used as the up
            // hint instead.
            g.transform.localRotation = Quaternion.LookRotation(d / len, Mathf.Abs(Vector3.Dot(d / len, Vector3.up)) > 0.95f ? Vector3.forward : Vector3.up);
            // Thickness t on x and y and the full length on z, centred on the midpoint, so the
            // cube spans exactly from one end to the other.
            g.transform.localScale = new Vector3(t, t, len);
            g.GetComponent<Renderer>().sharedMaterial = m;
            Register(g, collide, false);
            return g;
        }

        public GameObject MeshObject(Transform parent, string name, Mesh mesh, Material m, bool collide = false, bool floor = false)
        {
            // A bare GameObject has no collider, so the branch below repeats Register's
            // bookkeeping by hand; mesh vertices are used as given and not passed through P.
            var g = new GameObject(name); g.transform.SetParent(parent ?? root, false);
            g.AddComponent<MeshFilter>().sharedMesh = mesh;
            g.AddComponent<MeshRenderer>().sharedMaterial = m;
            if (collide)
            {
                // Non-convex, so the collider follows the mesh triangles rather than a convex
                // hull.
                var mc = g.AddComponent<MeshCollider>(); mc.convex = false; mc.sharedMesh = mesh;
                g.layer = 15; colliders.Add(mc);
                if (!floor) Geo.ProbeIgnore.Add(mc);
            }
            return g;
        }

        // A post at each outline point and two rails to the next one.
        public void Fence(Transform parent, ZooEnclosureDef e, float height, float spacing, Material post, Material rail, bool collide)
        {
            // Outline returns layout points at y 0, and Cylinder and Beam spread them, so the
            // fence lines up with the enclosure whatever sx is.
            var pts = Outline(e, spacing);
            for (int i = 0; i < pts.Count; i++)
            {
                // The modulo joins the last point back to the first so the loop closes.
                Vector3 a = pts[i], b = pts[(i + 1) % pts.Count];
                Cylinder(parent, "post", a.x, e.floor, a.z, 0.18f, height, post, collide);
                // Only the lower rail, at 45% of the height, can collide; the upper rail at 92%
                // never does.
                Beam(parent, "rail", new Vector3(a.x, e.floor + height * 0.45f, a.z), new Vector3(b.x, e.floor + height * 0.45f, b.z), 0.1f, rail, collide);
                Beam(parent, "rail", new Vector3(a.x, e.floor + height * 0.92f, a.z), new Vector3(b.x, e.floor + height * 0.92f, b.z), 0.1f, rail, false);
            }
        }

        // Bars round the outline with a top and a low rail; a roof of bars over a rectangular cage.
        public void Cage(Transform parent, ZooEnclosureDef e, float barSpacing, Material bars, bool roof)
        {
            var pts = Outline(e, barSpacing);
            float top = e.floor + e.height;
            for (int i = 0; i < pts.Count; i++)
            {
                Vector3 a = pts[i], b = pts[(i + 1) % pts.Count];
                // Bars always collide whatever the caller wants, and neither rail ever does; the
                // low rail sits a fixed 0.3 above the floor.
                Cylinder(parent, "bar", a.x, e.floor, a.z, 0.12f, e.height, bars, true);
                Beam(parent, "topRail", new Vector3(a.x, top, a.z), new Vector3(b.x, top, b.z), 0.18f, bars, false);
                Beam(parent, "midRail", new Vector3(a.x, e.floor + 0.3f, a.z), new Vector3(b.x, e.floor + 0.3f, b.z), 0.14f, bars, false);
            }
            // Circular enclosures get no roof; any other shape gets straight bars laid out from x,
            // z, width and length.
            if (!roof || e.Circular) return;
            // Bars run along z and step across the width every 2.5 bar spacings; the 0.01 margin
            // keeps the last bar at the far edge despite float drift. Width 20 with spacing 2
            // steps by 5 and lays bars at -10, -5, 0, 5 and 10.
            for (float dx = -e.width * 0.5f; dx <= e.width * 0.5f + 0.01f; dx += barSpacing * 2.5f)
                Beam(parent, "roofBar", new Vector3(e.x + dx, top, e.z - e.length * 0.5f), new Vector3(e.x + dx, top, e.z + e.length * 0.5f), 0.1f, bars, false);
        }

        /// <summary>
        /// Returns a closed loop of layout points at y 0 with no repeated start point, so callers
        /// wrap the last point to the first themselves; wedge is checked before circle, and the
        /// rectangle is the fallback.
        /// </summary>
        public static List<Vector3> Outline(ZooEnclosureDef e, float spacing)
        {
            var p = new List<Vector3>();
            if (e.Wedge)
            {
                // Angles run from +z towards +x (x uses sine, z cosine), so angle 0 points along
                // +z and span is split evenly on either side.
                float a0 = (e.angle - e.span * 0.5f) * Mathf.Deg2Rad, a1 = (e.angle + e.span * 0.5f) * Mathf.Deg2Rad;
                // Counts are arc length over spacing, with minimums of 3 on the outer arc, 2 on
                // the inner and 1 per radial side; span 40, outer radius 30 and spacing 2 give
                // 0.698 × 30 / 2 ≈ 10.5, which rounds to 10.
                int arc = Mathf.Max(3, Mathf.RoundToInt((a1 - a0) * e.outerRadius / spacing));
                int inner = Mathf.Max(2, Mathf.RoundToInt((a1 - a0) * e.innerRadius / spacing));
                int side = Mathf.Max(1, Mathf.RoundToInt((e.outerRadius - e.innerRadius) / spacing));
                // The four runs go out along the a0 edge, round the outer arc, back in along a1
                // and round the inner arc; each stops one step short of its end because the next
                // run starts there.
                for (int q = 0; q < side; q++)
                {
                    float r = Mathf.Lerp(e.innerRadius, e.outerRadius, q / (float)side);
                    p.Add(new Vector3(e.hubX + Mathf.Sin(a0) * r, 0, e.hubZ + Mathf.Cos(a0) * r));
                }
                for (int i = 0; i < arc; i++)
                {
                    float a = Mathf.Lerp(a0, a1, i / (float)arc);
                    p.Add(new Vector3(e.hubX + Mathf.Sin(a) * e.outerRadius, 0, e.hubZ + Mathf.Cos(a) * e.outerRadius));
                }
                for (int q = 0; q < side; q++)
                {
                    float r = Mathf.Lerp(e.outerRadius, e.innerRadius, q / (float)side);
                    p.Add(new Vector3(e.hubX + Mathf.Sin(a1) * r, 0, e.hubZ + Mathf.Cos(a1) * r));
                }
                for (int i = 0; i < inner; i++)
                {
                    float a = Mathf.Lerp(a1, a0, i / (float)inner);
                    p.Add(new Vector3(e.hubX + Mathf.Sin(a) * e.innerRadius, 0, e.hubZ + Mathf.Cos(a) * e.innerRadius));
                }
                return p;
            }
            if (e.Circular)
            {
                // At least 8 points; radius 10 with spacing 2 gives 2π × 10 / 2 ≈ 31.4, so 31.
                int segs = Mathf.Max(8, Mathf.RoundToInt(2f * Mathf.PI * e.radius / spacing));
                for (int i = 0; i < segs; i++)
                {
                    float a = i * 2f * Mathf.PI / segs;
                    p.Add(new Vector3(e.x + Mathf.Sin(a) * e.radius, 0, e.z + Mathf.Cos(a) * e.radius));
                }
                return p;
            }
            // The rectangle is axis-aligned about x and z; yaw is not applied here.
            float hw = e.width * 0.5f, hl = e.length * 0.5f;
            Vector3[] cor = { new Vector3(-hw,0,-hl), new Vector3(hw,0,-hl), new Vector3(hw,0,hl), new Vector3(-hw,0,hl) };
            for (int c = 0; c < 4; c++)
            {
                var a = cor[c]; var b = cor[(c + 1) % 4];
                // Each side gets its own count, so spacing only approximates the request: width
                // 20, length 10 and spacing 3 give sides of 7, 3, 7 and 3 points, 20 in all.
                int n = Mathf.Max(1, Mathf.RoundToInt((b - a).magnitude / spacing));
                for (int i = 0; i < n; i++)
                {
                    // i stops below n, so each corner appears once, as the start of the side
                    // leaving it.
                    var q = Vector3.Lerp(a, b, i / (float)n);
                    p.Add(new Vector3(e.x + q.x, 0, e.z + q.z));
                }
            }
            return p;
        }

        // Every face is added a second time with its winding flipped.
        public static Mesh TwoSided(string name, List<Vector3> v, List<int> tri, List<Vector2> uv = null)
        {
            int n = v.Count;
            // The back copy needs its own vertices, offset by n, so RecalculateNormals gives them
            // normals pointing the other way instead of averaging them with the front.
            var vv = new List<Vector3>(n * 2); vv.AddRange(v); vv.AddRange(v);
            var tt = new List<int>(tri.Count * 2); tt.AddRange(tri);
            // Reversing a triangle swaps its second and third index; only whole triples are
            // copied.
            for (int i = 0; i + 2 < tri.Count; i += 3) { tt.Add(tri[i] + n); tt.Add(tri[i + 2] + n); tt.Add(tri[i + 1] + n); }
            var m = new Mesh { name = name };
            // Above 65000 vertices the mesh switches to 32-bit indices, because 16-bit indices
            // cannot address more than 65535 vertices.
            if (vv.Count > 65000) m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            m.SetVertices(vv); m.SetTriangles(tt, 0);
            // UVs are doubled to match the doubled vertices, and are dropped entirely when their
            // count differs from the vertex count.
            if (uv != null && uv.Count == n) { var u2 = new List<Vector2>(uv); u2.AddRange(uv); m.SetUVs(0, u2); }
            m.RecalculateNormals(); m.RecalculateBounds(); return m;
        }

        // Every face is wound so that it faces up.
        public static Mesh UpFacing(string name, List<Vector3> v, List<int> tri, List<Vector2> uv)
        {
            // Rewrites the caller's tri list in place. A triangle whose (b − a) × (c − a) has
            // negative y is reversed by swapping its last two indices; triangles with y exactly
            // zero, such as vertical ones, keep their winding.
            for (int i = 0; i + 2 < tri.Count; i += 3)
            {
                var a = v[tri[i]]; var b = v[tri[i + 1]]; var c = v[tri[i + 2]];
                if (Vector3.Cross(b - a, c - a).y < 0f) { int t = tri[i + 1]; tri[i + 1] = tri[i + 2]; tri[i + 2] = t; }
            }
            var m = new Mesh { name = name };
            if (v.Count > 65000) m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            m.SetVertices(v); m.SetTriangles(tri, 0);
            // Unlike TwoSided, uv is set without checking its count against the vertices.
            if (uv != null) m.SetUVs(0, uv);
            m.RecalculateNormals(); m.RecalculateBounds(); return m;
        }

        // A flat annulus sector from angle a0 to a1 in degrees.
        public Mesh SectorMesh(float hx, float hz, float r0, float r1, float a0Deg, float a1Deg, float y)
        {
            // Vertices go through P here, so the mesh can be handed straight to MeshObject.
            var v = new List<Vector3>(); var tri = new List<int>();
            // One step per 4 degrees or part of one, at least 2; a 40 degree span gives 10 steps,
            // 22 vertices and 20 triangles before TwoSided doubles them.
            int arc = Mathf.Max(2, Mathf.CeilToInt(Mathf.Abs(a1Deg - a0Deg) / 4f));
            for (int i = 0; i <= arc; i++)
            {
                float a = Mathf.Lerp(a0Deg, a1Deg, i / (float)arc) * Mathf.Deg2Rad;
                v.Add(P(hx + Mathf.Sin(a) * r0, y, hz + Mathf.Cos(a) * r0));
                v.Add(P(hx + Mathf.Sin(a) * r1, y, hz + Mathf.Cos(a) * r1));
            }
            // Vertices alternate inner then outer per step, so each step forms the quad o, o+1,
            // o+2, o+3, split into two triangles.
            for (int i = 0; i < arc; i++) { int o = i * 2; tri.Add(o); tri.Add(o + 1); tri.Add(o + 2); tri.Add(o + 1); tri.Add(o + 3); tri.Add(o + 2); }
            return TwoSided("zooSector", v, tri);
        }

        public void Ground(Transform parent, ZooEnclosureDef e, Material m, float y, float thick = 0.08f)
        {
            // Each shape puts its top surface at y + thick: the sector is a flat sheet at that
            // height, the cylinder rises thick from y, and the box is centred half a thickness up.
            // Ground never collides.
            if (e.Wedge) MeshObject(parent, "ground", SectorMesh(e.hubX, e.hubZ, e.innerRadius, e.outerRadius, e.angle - e.span * 0.5f, e.angle + e.span * 0.5f, y + thick), m, false, false);
            else if (e.Circular) Cylinder(parent, "ground", e.x, y, e.z, e.radius * 2f, thick, m);
            else Box(parent, "ground", e.x, y + thick * 0.5f, e.z, e.width, thick, e.length, m, false, false, 0f);
        }

        // A dome of ribs from the eave up overhead, horizontal hoops, and a skin between.
        public void Dome(Transform parent, float cx, float y0, float cz, float r, float h, Material frame, Material skin, int meridians = 16, int parallels = 5)
        {
            for (int i = 0; i < meridians; i++)
            {
                float a = i * 2f * Mathf.PI / meridians;
                Vector3 prev = Vector3.zero;
                // Each rib is 8 beams from the eave circle at y0 up to height h, and all ribs meet
                // at cx, y0 + h, cz; Beam spreads these layout points.
                for (int j = 0; j <= 8; j++)
                {
                    float w = j / 8f * Mathf.PI * 0.5f;
                    var pt = new Vector3(cx + Mathf.Sin(a) * Mathf.Cos(w) * r, y0 + Mathf.Sin(w) * h, cz + Mathf.Cos(a) * Mathf.Cos(w) * r);
                    if (j > 0) Beam(parent, "rib", prev, pt, 0.16f, frame);
                    prev = pt;
                }
            }
            for (int j = 1; j <= parallels; j++)
            {
                // Dividing by parallels + 1 keeps hoops off both the eave and the apex; with 5
                // parallels they sit at 15, 30, 45, 60 and 75 degrees. Each hoop uses twice as
                // many straight segments as there are ribs.
                float w = j / (parallels + 1f) * Mathf.PI * 0.5f, rr = Mathf.Cos(w) * r, yy = y0 + Mathf.Sin(w) * h;
                for (int i = 0; i < meridians * 2; i++)
                {
                    float a0 = i * 2f * Mathf.PI / (meridians * 2), a1 = (i + 1) * 2f * Mathf.PI / (meridians * 2);
                    Beam(parent, "ring", new Vector3(cx + Mathf.Sin(a0) * rr, yy, cz + Mathf.Cos(a0) * rr), new Vector3(cx + Mathf.Sin(a1) * rr, yy, cz + Mathf.Cos(a1) * rr), 0.12f, frame);
                }
            }
            // The skin is a fixed 24 by 10 grid and gets no collider.
            MeshObject(parent, "skin", HemisphereMesh(cx, y0, cz, r, h, 24, 10), skin);
        }

        /// <summary>
        /// Builds a half-dome mesh with spread vertices, radius r across and height h up.
        /// </summary>
        Mesh HemisphereMesh(float cx, float y0, float cz, float r, float h, int seg, int rings)
        {
            var v = new List<Vector3>(); var tri = new List<int>();
            for (int ring = 0; ring <= rings; ring++)
            {
                float w = ring / (float)rings * Mathf.PI * 0.5f;
                // Rows hold seg + 1 vertices because the last repeats the first position to close
                // the seam; 24 segments and 10 rings give 11 × 25 = 275 vertices and 480 triangles
                // before doubling.
                for (int i = 0; i <= seg; i++)
                {
                    float a = i * 2f * Mathf.PI / seg;
                    v.Add(P(cx + Mathf.Sin(a) * Mathf.Cos(w) * r, y0 + Mathf.Sin(w) * h, cz + Mathf.Cos(a) * Mathf.Cos(w) * r));
                }
            }
            for (int ring = 0; ring < rings; ring++)
                for (int i = 0; i < seg; i++)
                {
                    // o and p are neighbours in one ring, q and s the same pair one ring higher;
                    // the row stride is seg + 1.
                    int o = ring * (seg + 1) + i, p = o + 1, q = o + seg + 1, s = q + 1;
                    tri.Add(o); tri.Add(q); tri.Add(p); tri.Add(p); tri.Add(q); tri.Add(s);
                }
            return TwoSided("zooDome", v, tri);
        }

        // A cylinder of wall at radius r from y0 to y1.
        public Mesh WallRing(float cx, float cz, float r, float y0, float y1, int seg)
        {
            var v = new List<Vector3>(); var tri = new List<int>();
            // Each column holds a bottom and a top vertex, with seg + 1 columns so the last closes
            // the seam.
            for (int i = 0; i <= seg; i++)
            {
                float a = i * 2f * Mathf.PI / seg;
                v.Add(P(cx + Mathf.Sin(a) * r, y0, cz + Mathf.Cos(a) * r));
                v.Add(P(cx + Mathf.Sin(a) * r, y1, cz + Mathf.Cos(a) * r));
            }
            for (int i = 0; i < seg; i++)
            {
                int o = i * 2, p = o + 1, q = o + 2, s = o + 3;
                tri.Add(o); tri.Add(p); tri.Add(q); tri.Add(p); tri.Add(s); tri.Add(q);
            }
            return TwoSided("zooWallRing", v, tri);
        }

        // A tube down a polyline: a ring of `sides` at each sample, turned along the path. Faces near
        // holeNear that point along holeDir are left out.
        public Mesh TubeMesh(IList<Vector3> path, float radius, int sides, bool closedLoop, Vector3? holeNear = null, Vector3 holeDir = default(Vector3), float holeRadius = 0f)
        {
            var v = new List<Vector3>(); var tri = new List<int>();
            int n = path.Count;
            var dirs = new List<Vector3>();
            // Each sample gets a frame: forward from its neighbours (one-sided at the ends of an
            // open path), side from world up, and up from those two.
            for (int i = 0; i < n; i++)
            {
                var prev = path[closedLoop ? (i - 1 + n) % n : Mathf.Max(0, i - 1)];
                var next = path[closedLoop ? (i + 1) % n : Mathf.Min(n - 1, i + 1)];
                var fwd = (next - prev).normalized;
                var side = Vector3.Cross(Vector3.up, fwd).normalized;
                // When the path runs vertically the cross product is zero and normalises to zero,
                // so world right is used as side instead.
                if (side.sqrMagnitude < 0.5f) side = Vector3.right;
                var up = Vector3.Cross(fwd, side).normalized;
                for (int s = 0; s < sides; s++)
                {
                    float a = s * 2f * Mathf.PI / sides;
                    var d = side * Mathf.Cos(a) + up * Mathf.Sin(a);
                    // Ring vertex s of sample i sits at index i × sides + s, with no seam
                    // duplicate; only positions are spread, while dirs keeps unspread directions
                    // for the hole test.
                    v.Add(P(path[i] + d * radius));
                    dirs.Add(d);
                }
            }
            // A closed loop has one leg per sample, wrapping back to the first; an open path has
            // one fewer.
            int legs = closedLoop ? n : n - 1;
            for (int i = 0; i < legs; i++)
            {
                int j = (i + 1) % n;
                for (int s = 0; s < sides; s++)
                {
                    int s1 = (s + 1) % sides;
                    int o = i * sides + s, p = i * sides + s1, q = j * sides + s, r = j * sides + s1;
                    if (holeNear.HasValue)
                    {
                        // The hole test uses the leg's midpoint on the centre line, in layout
                        // coordinates, and a face direction from two opposite corners; holeDir is
                        // not normalised, so its length scales the 0.15 threshold.
                        var mid = (path[i] + path[j]) * 0.5f;
                        var outward = (dirs[o] + dirs[r]).normalized;
                        if ((mid - holeNear.Value).magnitude < holeRadius && Vector3.Dot(outward, holeDir) > 0.15f) continue;
                    }
                    tri.Add(o); tri.Add(q); tri.Add(p); tri.Add(p); tri.Add(q); tri.Add(r);
                }
            }
            return TwoSided("zooTube", v, tri);
        }

        // A walkway slab under every leg of a tube.
        public void TubeFloor(Transform parent, IList<Vector3> path, float radius, bool closedLoop, Material m)
        {
            int n = path.Count, legs = closedLoop ? n : n - 1;
            // Slabs are centred radius × 0.62 + 0.15 below the centre line and are 0.3 thick, so
            // their tops sit radius × 0.62 under it; with radius 2 the top is 1.24 below and the
            // slab 2.8 wide.
            float len = radius * 0.62f;
            float w = radius * 1.4f;
            for (int i = 0; i < legs; i++)
            {
                var a = path[i] - Vector3.up * (len + 0.15f); var b = path[(i + 1) % n] - Vector3.up * (len + 0.15f);
                var pa = P(a); var pb = P(b);
                // Legs shorter than 0.01 after spreading are skipped.
                var d = pb - pa; float seg = d.magnitude; if (seg < 0.01f) continue;
                var g = GameObject.CreatePrimitive(PrimitiveType.Cube); g.name = "walkway";
                g.transform.SetParent(parent ?? root, false);
                g.transform.localPosition = (pa + pb) * 0.5f;
                g.transform.localRotation = Quaternion.LookRotation(d / seg, Vector3.up);
                // Each slab is 0.6 longer than its leg, overlapping its neighbours by 0.3 at each
                // end to cover the joints where the path bends.
                g.transform.localScale = new Vector3(w, 0.3f, seg + 0.6f);
                g.GetComponent<Renderer>().sharedMaterial = m;
                // Walkways always collide and are not treated as floor, so they also join
                // ProbeIgnore.
                Register(g, true, false);
            }
        }

        public void Placard(Transform parent, float x, float z, float faceYaw, Texture2D picture, string text, Material board)
        {
            // Only the group's position and yaw go through sx; the post, sign, portrait and label
            // offsets are local to the group and unscaled.
            var g = Group("placard", parent); g.transform.localPosition = P(x, 0f, z); g.transform.localRotation = Quaternion.Euler(0, faceYaw * sx, 0);
            var post = GameObject.CreatePrimitive(PrimitiveType.Cylinder); post.transform.SetParent(g.transform, false);
            // A y scale of 0.8 on the two-unit cylinder gives a post from 0 to 1.6; the sign above
            // spans 1.35 to 2.45.
            post.transform.localPosition = new Vector3(0f, 0.8f, 0f); post.transform.localScale = new Vector3(0.12f, 0.8f, 0.12f);
            // No placard part keeps a collider, and none is added to colliders.
            post.GetComponent<Renderer>().sharedMaterial = ZooMat.Solid(ZooMat.Steel); UnityEngine.Object.Destroy(post.GetComponent<Collider>());
            var sign = GameObject.CreatePrimitive(PrimitiveType.Cube); sign.transform.SetParent(g.transform, false);
            sign.transform.localPosition = new Vector3(0f, 1.9f, 0f); sign.transform.localScale = new Vector3(1.6f, 1.1f, 0.08f);
            sign.GetComponent<Renderer>().sharedMaterial = board; UnityEngine.Object.Destroy(sign.GetComponent<Collider>());
            var face = GameObject.CreatePrimitive(PrimitiveType.Quad); face.name = "portrait";
            // The sign's front face is at z -0.04, so the portrait sits 0.01 in front of it on the
            // -z side, the side Unity's Quad faces; the label sits 0.02 in front.
            face.transform.SetParent(g.transform, false); face.transform.localPosition = new Vector3(0f, 2.05f, -0.05f);
            face.transform.localScale = new Vector3(0.75f, 0.75f, 1f);
            face.GetComponent<Renderer>().sharedMaterial = ZooMat.Picture(picture); UnityEngine.Object.Destroy(face.GetComponent<Collider>());
            // If building the text throws, the message is logged and the placard remains without a
            // finished label.
            try
            {
                var lab = new GameObject("label"); lab.transform.SetParent(g.transform, false); lab.transform.localPosition = new Vector3(0f, 1.52f, -0.06f);
                var tm = lab.AddComponent<TextMesh>();
                var font = Resources.GetBuiltinResource<Font>("Arial.ttf");
                // When the font is found, its material is used so the glyphs render; otherwise the
                // TextMesh keeps its defaults.
                if (font != null) { tm.font = font; lab.GetComponent<MeshRenderer>().sharedMaterial = font.material; }
                tm.text = text; tm.anchor = TextAnchor.MiddleCenter; tm.alignment = TextAlignment.Center;
                tm.characterSize = 0.045f; tm.fontSize = 48; tm.color = Color.white;
            }
            catch (Exception ex) { XenoLog.Dbg("Zoo placard text: " + ex.Message); }
        }

        /// <summary>
        /// Post and bulb are placed from y 0 in parent space, with the bulb centred 0.2 above the
        /// post top; neither keeps a collider.
        /// </summary>
        public Renderer Lamp(Transform parent, float x, float z, float h, bool on)
        {
            Cylinder(parent, "lampPost", x, 0, z, 0.14f, h, ZooMat.Solid(ZooMat.Dark));
            var bulb = Sphere(parent, "lamp", new Vector3(x, h + 0.2f, z), 0.5f, on ? ZooMat.Glow(ZooMat.Lamp) : ZooMat.Solid(ZooMat.LampOff));
            return bulb.GetComponent<Renderer>();
        }
    }
}
