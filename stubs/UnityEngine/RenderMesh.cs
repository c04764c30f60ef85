// Stand-in (Unity): Mesh (keeps its vertex data, sub-meshes and bounds; real normals, tangents and
// bounds maths), MeshFilter, Renderer, MeshRenderer, SkinnedMeshRenderer, LineRenderer, TrailRenderer,
// StaticBatchingUtility, and the RequireComponent attribute used by components that bring others along.
// Mesh never changes an array in place (it replaces it), so a shallow copy of a mesh is a true copy.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1, m_Type2;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2) { m_Type0 = requiredComponent; m_Type1 = requiredComponent2; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2, Type requiredComponent3) { m_Type0 = requiredComponent; m_Type1 = requiredComponent2; m_Type2 = requiredComponent3; }
    }

    public sealed class Mesh : Object
    {
        static readonly Vector3[] NoV3 = new Vector3[0];
        Vector3[] verts = NoV3, norms = NoV3;
        Vector4[] tans = new Vector4[0];
        Color[] cols = new Color[0];
        Vector2[][] uvs = { new Vector2[0], new Vector2[0], new Vector2[0], new Vector2[0], new Vector2[0], new Vector2[0], new Vector2[0], new Vector2[0] };
        int[][] subs = { new int[0] };
        Bounds box;

        public Mesh() { name = ""; }

        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        public bool isReadable { get; private set; } = true;
        public int vertexCount { get { return verts.Length; } }
        public Bounds bounds { get { return box; } set { box = value; } }

        public Vector3[] vertices { get { return (Vector3[])verts.Clone(); } set { SetVerts(Copy(value)); } }
        public Vector3[] normals { get { return (Vector3[])norms.Clone(); } set { norms = Copy(value); } }
        public Vector4[] tangents { get { return (Vector4[])tans.Clone(); } set { tans = Copy(value); } }
        public Color[] colors { get { return (Color[])cols.Clone(); } set { cols = Copy(value); } }
        public Color32[] colors32
        {
            get { var r = new Color32[cols.Length]; for (int i = 0; i < r.Length; i++) r[i] = cols[i]; return r; }
            set { var r = new Color[value == null ? 0 : value.Length]; for (int i = 0; i < r.Length; i++) r[i] = value[i]; cols = r; }
        }
        public Vector2[] uv { get { return GetUV(0); } set { SetUV(0, value); } }
        public Vector2[] uv2 { get { return GetUV(1); } set { SetUV(1, value); } }
        public Vector2[] uv3 { get { return GetUV(2); } set { SetUV(2, value); } }
        public Vector2[] uv4 { get { return GetUV(3); } set { SetUV(3, value); } }
        Vector2[] GetUV(int ch) { return (Vector2[])uvs[ch].Clone(); }
        void SetUV(int ch, Vector2[] v) { var u = (Vector2[][])uvs.Clone(); u[ch] = Copy(v); uvs = u; }

        /// <summary>All sub-meshes' triangles one after the other; setting it makes one sub-mesh and recalculates the bounds.</summary>
        public int[] triangles
        {
            get { var l = new List<int>(); foreach (var s in subs) l.AddRange(s); return l.ToArray(); }
            set { if (!Check(value)) return; subs = new[] { Copy(value) }; RecalculateBounds(); }
        }
        public int subMeshCount
        {
            get { return subs.Length; }
            set
            {
                if (value < 0) throw new ArgumentException("subMeshCount must be non-negative");
                var n = new int[value][];
                for (int i = 0; i < value; i++) n[i] = i < subs.Length ? subs[i] : new int[0];
                subs = n;
            }
        }

        static T[] Copy<T>(T[] a) { return a == null ? new T[0] : (T[])a.Clone(); }
        static T[] Copy<T>(List<T> a) { return a == null ? new T[0] : a.ToArray(); }
        // As in Unity, bad triangles are refused with a logged error and the mesh keeps what it had.
        bool Check(int[] tris)
        {
            if (tris == null) return true;
            if (tris.Length % 3 != 0) { Debug.LogError("Failed setting triangles. The number of supplied triangle indices must be a multiple of 3."); return false; }
            foreach (int i in tris)
                if (i < 0 || i >= verts.Length) { Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices. IndexCount: " + tris.Length + ", VertexCount: " + verts.Length); return false; }
            return true;
        }

        public void SetVertices(List<Vector3> inVertices) { SetVerts(Copy(inVertices)); }
        public void SetVertices(Vector3[] inVertices) { SetVerts(Copy(inVertices)); }
        // As in Unity, fewer vertices than the triangles use are refused with a logged error.
        void SetVerts(Vector3[] v)
        {
            int max = -1;
            foreach (var s in subs) foreach (int i in s) if (i > max) max = i;
            if (max >= v.Length) { Debug.LogError("Mesh.vertices is too small. The supplied vertex array has less vertices than are referenced by the triangles array."); return; }
            verts = v;
        }
        public void SetNormals(List<Vector3> inNormals) { norms = Copy(inNormals); }
        public void SetNormals(Vector3[] inNormals) { norms = Copy(inNormals); }
        public void SetTangents(List<Vector4> inTangents) { tans = Copy(inTangents); }
        public void SetTangents(Vector4[] inTangents) { tans = Copy(inTangents); }
        public void SetColors(List<Color> inColors) { cols = Copy(inColors); }
        public void SetColors(Color[] inColors) { cols = Copy(inColors); }
        public void SetColors(List<Color32> inColors) { colors32 = Copy(inColors); }
        public void SetUVs(int channel, List<Vector2> uvs) { SetUV(channel, Copy(uvs)); }
        public void SetUVs(int channel, Vector2[] uvs) { SetUV(channel, uvs); }
        public void GetVertices(List<Vector3> vertices) { vertices.Clear(); vertices.AddRange(verts); }
        public void GetNormals(List<Vector3> normals) { normals.Clear(); normals.AddRange(norms); }
        public void GetUVs(int channel, List<Vector2> uvs) { uvs.Clear(); uvs.AddRange(this.uvs[channel]); }

        public void SetTriangles(int[] triangles, int submesh) { SetTriangles(triangles, submesh, true, 0); }
        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds, int baseVertex = 0)
        {
            if (submesh < 0 || submesh >= subs.Length) { Debug.LogError("Failed setting triangles. Submesh index is out of bounds."); return; }
            var t = Copy(triangles);
            if (baseVertex != 0) for (int i = 0; i < t.Length; i++) t[i] += baseVertex;
            if (!Check(t)) return;
            var n = (int[][])subs.Clone(); n[submesh] = t; subs = n;
            if (calculateBounds) RecalculateBounds();
        }
        public void SetTriangles(List<int> triangles, int submesh) { SetTriangles(Copy(triangles), submesh, true, 0); }
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds, int baseVertex = 0) { SetTriangles(Copy(triangles), submesh, calculateBounds, baseVertex); }
        public int[] GetTriangles(int submesh)
        {
            if (submesh < 0 || submesh >= subs.Length) { Debug.LogError("Failed getting triangles. Submesh index is out of bounds."); return new int[0]; }
            return (int[])subs[submesh].Clone();
        }
        public int[] GetIndices(int submesh) { return GetTriangles(submesh); }

        public void Clear() { Clear(true); }
        /// <summary>
        /// keepVertexLayout is ignored, so both overloads clear the same way.
        /// </summary>
        public void Clear(bool keepVertexLayout)
        {
            verts = NoV3; norms = NoV3; tans = new Vector4[0]; cols = new Color[0];
            var u = new Vector2[uvs.Length][]; for (int i = 0; i < u.Length; i++) u[i] = new Vector2[0]; uvs = u;
            subs = new[] { new int[0] };
            box = default(Bounds);
        }

        public void RecalculateBounds()
        {
            if (verts.Length == 0) { box = default(Bounds); return; }
            Vector3 lo = verts[0], hi = verts[0];
            foreach (var v in verts) { lo = Vector3.Min(lo, v); hi = Vector3.Max(hi, v); }
            box = new Bounds((lo + hi) * 0.5f, hi - lo);
        }

        /// <summary>Each vertex gets the normalised sum of the (area-weighted) normals of its triangles.</summary>
        public void RecalculateNormals()
        {
            var n = new Vector3[verts.Length];
            foreach (var s in subs)
                for (int i = 0; i + 2 < s.Length; i += 3)
                {
                    Vector3 f = Vector3.Cross(verts[s[i + 1]] - verts[s[i]], verts[s[i + 2]] - verts[s[i]]);
                    n[s[i]] += f; n[s[i + 1]] += f; n[s[i + 2]] += f;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            norms = n;
        }

        /// <summary>Tangents along +u from the first UV set, made orthogonal to the normals; w is the handedness.</summary>
        public void RecalculateTangents()
        {
            var uv0 = uvs[0];
            if (uv0.Length != verts.Length || norms.Length != verts.Length) { tans = new Vector4[verts.Length]; return; }
            var t1 = new Vector3[verts.Length]; var t2 = new Vector3[verts.Length];
            foreach (var s in subs)
                for (int i = 0; i + 2 < s.Length; i += 3)
                {
                    int a = s[i], b = s[i + 1], c = s[i + 2];
                    Vector3 e1 = verts[b] - verts[a], e2 = verts[c] - verts[a];
                    Vector2 d1 = uv0[b] - uv0[a], d2 = uv0[c] - uv0[a];
                    float det = d1.x * d2.y - d2.x * d1.y;
                    if (Math.Abs(det) < 1e-12f) continue;
                    float r = 1f / det;
                    Vector3 sd = (e1 * d2.y - e2 * d1.y) * r, td = (e2 * d1.x - e1 * d2.x) * r;
                    t1[a] += sd; t1[b] += sd; t1[c] += sd;
                    t2[a] += td; t2[b] += td; t2[c] += td;
                }
            var res = new Vector4[verts.Length];
            for (int i = 0; i < res.Length; i++)
            {
                Vector3 nn = norms[i], t = (t1[i] - nn * Vector3.Dot(nn, t1[i])).normalized;
                float w = Vector3.Dot(Vector3.Cross(nn, t), t2[i]) < 0f ? -1f : 1f;
                res[i] = new Vector4(t.x, t.y, t.z, w);
            }
            tans = res;
        }

        /// <summary>
        /// Both are empty here; Unity's Optimize reorders vertices and indices.
        /// </summary>
        public void MarkDynamic() { }
        public void Optimize() { }
        /// <summary>
        /// Uploads nothing; only the readable flag can change.
        /// </summary>
        public void UploadMeshData(bool markNoLongerReadable) { if (markNoLongerReadable) isReadable = false; }
    }

    public sealed class MeshFilter : Component
    {
        Mesh shared;
        int ownedBy;   // instance id of the filter that made its own mesh (a copy by Instantiate is not that filter)
        bool own { get { return ownedBy != 0 && ownedBy == GetInstanceID(); } set { ownedBy = value ? GetInstanceID() : 0; } }
        public Mesh sharedMesh { get { return shared; } set { shared = value; own = false; } }
        /// <summary>This filter's own mesh: the shared one is copied on first use, as Unity does.</summary>
        public Mesh mesh
        {
            get
            {
                if (shared == null) { shared = new Mesh(); own = true; }
                else if (!own) { shared = Object.Instantiate(shared); own = true; }
                return shared;
            }
            set { shared = value; own = true; }
        }
    }

    public class Renderer : Component
    {
        Material[] mats = new Material[0];
        int matsOwnedBy;   // instance id of the renderer that made its own material copies
        bool ownMats { get { return matsOwnedBy != 0 && matsOwnedBy == GetInstanceID(); } set { matsOwnedBy = value ? GetInstanceID() : 0; } }
        bool on = true;

        public bool enabled { get { return on; } set { on = value; } }
        /// <summary>
        /// True whenever the renderer is enabled on an active object, whereas Unity's isVisible
        /// means some camera sees it.
        /// </summary>
        public bool isVisible { get { return on && gameObject != null && gameObject.activeInHierarchy; } }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        public string sortingLayerName { get; set; } = "Default";

        public Material sharedMaterial
        {
            get { return mats.Length > 0 ? mats[0] : null; }
            set { if (mats.Length == 0) mats = new Material[1]; else mats = (Material[])mats.Clone(); mats[0] = value; ownMats = false; }
        }
        public Material[] sharedMaterials { get { return (Material[])mats.Clone(); } set { mats = value == null ? new Material[0] : (Material[])value.Clone(); ownMats = false; } }
        /// <summary>This renderer's own copy of its first material (made on first use).</summary>
        public Material material
        {
            get { var m = materials; return m.Length > 0 ? m[0] : null; }
            set { sharedMaterial = value; }
        }
        public Material[] materials
        {
            get
            {
                if (!ownMats)
                {
                    var n = new Material[mats.Length];
                    for (int i = 0; i < n.Length; i++) if (mats[i] != null) { n[i] = new Material(mats[i]); n[i].name = mats[i].name + " (Instance)"; }
                    mats = n; ownMats = true;
                }
                return (Material[])mats.Clone();
            }
            set { sharedMaterials = value; }
        }

        /// <summary>The model-space box this renderer draws, before its transform.</summary>
        internal virtual Bounds LocalBounds()
        {
            var mf = GetComponent<MeshFilter>();
            return mf != null && mf.sharedMesh != null ? mf.sharedMesh.bounds : default(Bounds);
        }
        internal virtual Transform BoundsSpace() { return transform; }
        /// <summary>The world-space box around the renderer's geometry.</summary>
        public Bounds bounds
        {
            get
            {
                Bounds lb = LocalBounds();
                Transform t = BoundsSpace();
                Vector3 c = lb.center, e = lb.extents;
                var w = new Bounds(t.TransformPoint(c), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    w.Encapsulate(t.TransformPoint(c + new Vector3((i & 1) != 0 ? e.x : -e.x, (i & 2) != 0 ? e.y : -e.y, (i & 4) != 0 ? e.z : -e.z)));
                return w;
            }
        }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        public SkinQuality quality { get; set; } = SkinQuality.Auto;
        public bool updateWhenOffscreen { get; set; }
        Bounds? local;
        public Bounds localBounds
        {
            get { return local ?? (sharedMesh != null ? sharedMesh.bounds : default(Bounds)); }
            set { local = value; }
        }
        internal override Bounds LocalBounds() { return localBounds; }
        internal override Transform BoundsSpace() { return rootBone != null ? rootBone : transform; }
        public void BakeMesh(Mesh mesh)
        {
            if (mesh == null || sharedMesh == null) return;
            mesh.Clear();
            // No skinning is done: vertices, normals and first UVs are copied unchanged, whereas
            // Unity bakes the pose the bones give. Tangents and colours are not copied.
            mesh.vertices = sharedMesh.vertices; mesh.normals = sharedMesh.normals; mesh.uv = sharedMesh.uv;
            mesh.subMeshCount = sharedMesh.subMeshCount;
            for (int i = 0; i < sharedMesh.subMeshCount; i++) mesh.SetTriangles(sharedMesh.GetTriangles(i), i);
        }
    }

    /// <summary>
    /// Neither class adds anything to Renderer, so none of Unity's position or width members exist
    /// here.
    /// </summary>
    public sealed class LineRenderer : Renderer { }
    public sealed class TrailRenderer : Renderer { }

    public static class StaticBatchingUtility
    {
        // Plain: the meshes stay as they are (nothing is drawn); the objects are only marked static.
        public static void Combine(GameObject staticBatchRoot)
        {
            if (staticBatchRoot == null) return;
            foreach (var r in staticBatchRoot.GetComponentsInChildren<MeshRenderer>(true)) r.gameObject.isStatic = true;
        }
        public static void Combine(GameObject[] gos, GameObject staticBatchRoot)
        {
            if (gos == null) return;
            foreach (var g in gos) if (g != null) g.isStatic = true;
        }
    }
}
