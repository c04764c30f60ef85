// Stand-in (Unity): the built-in primitive meshes used by GameObject.CreatePrimitive (Unity's sizes: unit cube,
// sphere of radius 0.5, cylinder and capsule 2 high with radius 0.5, 10x10 plane facing +Y, unit quad facing -Z).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    static class PrimitiveMeshes
    {
        static readonly Dictionary<PrimitiveType, Mesh> cache = new Dictionary<PrimitiveType, Mesh>();

        internal static void Attach(GameObject go, PrimitiveType type)
        {
            var mesh = Get(type);
            var mf = go.GetComponent<MeshFilter>();
            if (mf != null) mf.sharedMesh = mesh;
            // a MeshCollider without its own mesh uses the MeshFilter's (U-PHYSICS)
        }

        static Mesh Get(PrimitiveType type)
        {
            if (cache.TryGetValue(type, out var m) && m != null) return m;
            var b = new Builder();
            switch (type)
            {
                case PrimitiveType.Cube: b.Cube(); break;
                case PrimitiveType.Sphere: b.Round(0.5f, 0f); break;
                case PrimitiveType.Capsule: b.Round(0.5f, 0.5f); break;
                case PrimitiveType.Cylinder: b.Cylinder(); break;
                case PrimitiveType.Plane: b.Grid(10f, 10, Vector3.up); break;
                default: b.Grid(1f, 1, Vector3.back); break;
            }
            m = b.Make(type.ToString());
            cache[type] = m;
            return m;
        }

        sealed class Builder
        {
            readonly List<Vector3> v = new List<Vector3>(), n = new List<Vector3>();
            readonly List<Vector2> uv = new List<Vector2>();
            readonly List<int> t = new List<int>();

            int Add(Vector3 p, Vector3 normal, Vector2 u) { v.Add(p); n.Add(normal); uv.Add(u); return v.Count - 1; }

            // Unity's front faces wind clockwise seen from outside: cross(b-a, c-a) points outwards.
            void Tri(int a, int b, int c)
            {
                var cr = Vector3.Cross(v[b] - v[a], v[c] - v[a]);
                if (cr.sqrMagnitude < 1e-12f) return;
                if (Vector3.Dot(cr, n[a] + n[b] + n[c]) < 0f) { int s = b; b = c; c = s; }
                t.Add(a); t.Add(b); t.Add(c);
            }
            void QuadFace(int a, int b, int c, int d) { Tri(a, b, c); Tri(a, c, d); }

            internal void Cube()
            {
                Vector3[] normals = { Vector3.forward, Vector3.back, Vector3.up, Vector3.down, Vector3.right, Vector3.left };
                foreach (var nn in normals)
                {
                    Vector3 a = Mathf.Abs(nn.y) > 0.5f ? Vector3.right : Vector3.up;
                    Vector3 u = Vector3.Cross(nn, a), w = Vector3.Cross(nn, u);
                    Vector3 c = nn * 0.5f;
                    int i0 = Add(c - u * 0.5f - w * 0.5f, nn, new Vector2(0, 0));
                    int i1 = Add(c + u * 0.5f - w * 0.5f, nn, new Vector2(1, 0));
                    int i2 = Add(c + u * 0.5f + w * 0.5f, nn, new Vector2(1, 1));
                    int i3 = Add(c - u * 0.5f + w * 0.5f, nn, new Vector2(0, 1));
                    QuadFace(i0, i1, i2, i3);
                }
            }

            // A latitude-longitude sphere; with halfGap > 0 its halves move apart along Y (a capsule).
            internal void Round(float r, float halfGap)
            {
                // The 24 segments and 16 rings are this stub's own tessellation, so the sphere and
                // capsule vertex and triangle counts need not match Unity's built-in meshes.
                const int seg = 24, rings = 16;
                var specs = new List<KeyValuePair<int, float>>();
                if (halfGap <= 0f) for (int i = 0; i <= rings; i++) specs.Add(new KeyValuePair<int, float>(i, 0f));
                else
                {
                    for (int i = 0; i <= rings / 2; i++) specs.Add(new KeyValuePair<int, float>(i, halfGap));
                    for (int i = rings / 2; i <= rings; i++) specs.Add(new KeyValuePair<int, float>(i, -halfGap));
                }
                var idx = new int[specs.Count, seg + 1];
                for (int k = 0; k < specs.Count; k++)
                {
                    int i = specs[k].Key;
                    float lat = Mathf.PI * i / rings, y = Mathf.Cos(lat), s = Mathf.Sin(lat);
                    for (int j = 0; j <= seg; j++)
                    {
                        float lon = 2f * Mathf.PI * j / seg;
                        var dir = new Vector3(s * Mathf.Cos(lon), y, s * Mathf.Sin(lon));
                        var p = dir * r + new Vector3(0, specs[k].Value, 0);
                        idx[k, j] = Add(p, dir, new Vector2((float)j / seg, 0.5f + p.y / (2f * (r + halfGap))));
                    }
                }
                for (int k = 0; k + 1 < specs.Count; k++)
                    for (int j = 0; j < seg; j++)
                        QuadFace(idx[k, j], idx[k, j + 1], idx[k + 1, j + 1], idx[k + 1, j]);
            }

            internal void Cylinder()
            {
                // The 24 sides and separate cap fans are likewise this stub's own layout, so the
                // cylinder's counts need not match Unity's.
                const int seg = 24;
                for (int j = 0; j < seg; j++)
                {
                    float a0 = 2f * Mathf.PI * j / seg, a1 = 2f * Mathf.PI * (j + 1) / seg;
                    var d0 = new Vector3(Mathf.Cos(a0), 0, Mathf.Sin(a0)); var d1 = new Vector3(Mathf.Cos(a1), 0, Mathf.Sin(a1));
                    int b0 = Add(d0 * 0.5f + Vector3.down, d0, new Vector2((float)j / seg, 0));
                    int b1 = Add(d1 * 0.5f + Vector3.down, d1, new Vector2((float)(j + 1) / seg, 0));
                    int t1 = Add(d1 * 0.5f + Vector3.up, d1, new Vector2((float)(j + 1) / seg, 1));
                    int t0 = Add(d0 * 0.5f + Vector3.up, d0, new Vector2((float)j / seg, 1));
                    QuadFace(b0, b1, t1, t0);
                }
                foreach (var cap in new[] { Vector3.up, Vector3.down })
                {
                    int c = Add(cap, cap, new Vector2(0.5f, 0.5f));
                    for (int j = 0; j < seg; j++)
                    {
                        float a0 = 2f * Mathf.PI * j / seg, a1 = 2f * Mathf.PI * (j + 1) / seg;
                        int p0 = Add(new Vector3(Mathf.Cos(a0) * 0.5f, cap.y, Mathf.Sin(a0) * 0.5f), cap, new Vector2(0.5f + Mathf.Cos(a0) * 0.5f, 0.5f + Mathf.Sin(a0) * 0.5f));
                        int p1 = Add(new Vector3(Mathf.Cos(a1) * 0.5f, cap.y, Mathf.Sin(a1) * 0.5f), cap, new Vector2(0.5f + Mathf.Cos(a1) * 0.5f, 0.5f + Mathf.Sin(a1) * 0.5f));
                        Tri(c, p0, p1);
                    }
                }
            }

            // A flat square of the given size centred on the origin, facing the given normal (+Y or -Z).
            internal void Grid(float size, int cells, Vector3 normal)
            {
                Vector3 ax = Vector3.right, ay = normal.y != 0f ? Vector3.forward : Vector3.up;
                var idx = new int[cells + 1, cells + 1];
                for (int i = 0; i <= cells; i++)
                    for (int j = 0; j <= cells; j++)
                    {
                        float fx = (float)i / cells, fy = (float)j / cells;
                        idx[i, j] = Add(ax * ((fx - 0.5f) * size) + ay * ((fy - 0.5f) * size), normal, new Vector2(fx, fy));
                    }
                for (int i = 0; i < cells; i++)
                    for (int j = 0; j < cells; j++) QuadFace(idx[i, j], idx[i + 1, j], idx[i + 1, j + 1], idx[i, j + 1]);
            }

            /// <summary>
            /// Only vertices, normals, uv and triangles are set, whereas Unity's built-in primitive
            /// meshes also carry tangents.
            /// </summary>
            internal Mesh Make(string name)
            {
                var m = new Mesh();
                m.name = name;
                m.vertices = v.ToArray();
                m.normals = n.ToArray();
                m.uv = uv.ToArray();
                m.triangles = t.ToArray();
                m.RecalculateBounds();
                return m;
            }
        }
    }
}
