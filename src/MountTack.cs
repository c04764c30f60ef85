/*
 * Draws smoky vent plumes, registers named surface markers on a celestial body, and runs a
 * saddlebag window that moves trade goods between a kerbal's pack and per-pilot pannier counts. A
 * PlumeInfo parsed from config feeds VentPlume.Init, which builds one camera-facing sheet per
 * layer; LateUpdate then shows or hides the sheets, turns them and scrolls their noise.
 * XenoAnomaly.Register keeps one object per id and rebuilds the body's surface-object array around
 * it. For the saddlebags, BagBeastNear picks a beast, Open sets the state that OnGUI draws from,
 * and Update closes the window when the pilot leaves; stored counts live in the trade state's
 * numbers under keys built from pilot and part name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Daltarex
{
    /// <summary>
    /// Every field starts at the default shown here and keeps it unless a matching key in the
    /// config node overwrites it.
    /// </summary>
    public class PlumeInfo
    {
        public Vector3 offset = Vector3.zero;
        public float height = 12f;
        public float radius = 0.25f;
        public float spread = 3f;
        public float rise = 0.6f;
        public float lean = 0.15f;
        public int sheets = 3;
        public Color color = new Color(0.06f, 0.055f, 0.05f, 0.85f);
        public Color colorTop = new Color(0.22f, 0.26f, 0.28f, 0f);
        public static PlumeInfo Parse(ConfigNode n)
        {
            var p = new PlumeInfo();
            n.TryGetValue("offset", ref p.offset);
            n.TryGetValue("height", ref p.height);
            n.TryGetValue("radius", ref p.radius);
            n.TryGetValue("spread", ref p.spread);
            n.TryGetValue("rise", ref p.rise);
            n.TryGetValue("lean", ref p.lean);
            n.TryGetValue("sheets", ref p.sheets);
            n.TryGetValue("color", ref p.color);
            n.TryGetValue("colorTop", ref p.colorTop);
            // The clamp keeps the count between 1 and 6, so 0 becomes 1 and 9 becomes 6; at the
            // top layer, 5, BuildMesh's width factor is still positive at 0.25.
            p.sheets = Mathf.Clamp(p.sheets, 1, 6);
            return p;
        }
    }

    // A vent's own breath: column geometry standing on its own Y, noise scrolled up the column
    // to where it dissolves, and the whole thing turned about its own axis to face the camera.
    public class VentPlume : MonoBehaviour
    {
        PlumeInfo info;
        CreatureController owner;
        /// <summary>
        /// These three lists and the two arrays below run in parallel, indexed by sheet.
        /// </summary>
        readonly List<Transform> sheets = new List<Transform>();
        readonly List<Material> mats = new List<Material>();
        readonly List<Renderer> rends = new List<Renderer>();
        float[] speeds;
        float[] phases;
        /// <summary>
        /// New mesh renderers start enabled, so this starts true and LateUpdate only touches the
        /// renderers once visibility actually changes.
        /// </summary>
        bool shown = true;
        // When there is no owning creature, this decides the plume's visibility.
        public System.Func<bool> Visible;
        /// <summary>
        /// Giving an owner hands visibility to that creature, and its instance ID seeds the phases
        /// so each creature gets its own stable look.
        /// </summary>
        public void Init(CreatureController c, PlumeInfo p) { owner = c; Init(c.GetInstanceID(), p); }
        public void Init(int seed, PlumeInfo p)
        {
            info = p;
            transform.localPosition = p.offset;
            // Stock alpha-blended particle shader: unlit, unshadowed, wants no light.
            Shader shader = Shader.Find("KSP/Particles/Alpha Blended")
                            ?? Shader.Find("Legacy Shaders/Particles/Alpha Blended")
                            ?? Shader.Find("Particles/Alpha Blended");
            speeds = new float[p.sheets];
            phases = new float[p.sheets];
            var rng = new System.Random(seed);
            for (int i = 0; i < p.sheets; i++)
            {
                GameObject sheet = new GameObject("xeno_plume_" + i);
                sheet.transform.SetParent(transform, false);
                sheet.AddComponent<MeshFilter>().sharedMesh = BuildMesh(p, i);
                var mr = sheet.AddComponent<MeshRenderer>();
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                mr.receiveShadows = false;
                Material m = new Material(shader);
                // Layers alternate between the two shared noise textures: even layers use texture
                // 0 and odd layers use texture 1.
                m.mainTexture = Tex(i % 2);
                // Vertical tiling grows with each layer: 1.6 for layer 0, 2.0 for layer 1 and 2.4
                // for layer 2, so the sheets don't scroll in step.
                m.mainTextureScale = new Vector2(1f, 1.6f + 0.4f * i);
                // The call is guarded because the fallback shaders may not expose this property.
                if (m.HasProperty("_TintColor")) m.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.5f));
                mr.sharedMaterial = m;
                sheets.Add(sheet.transform);
                mats.Add(m);
                rends.Add(mr);
                // With the defaults (rise 0.6, height 12) the base is 0.05, giving scroll speeds
                // of 0.04, 0.0575 and 0.075 for layers 0, 1 and 2.
                speeds[i] = p.rise / p.height * (0.8f + 0.35f * i);
                // A seeded generator makes the starting offsets repeat exactly for the same seed.
                phases[i] = (float)rng.NextDouble();
            }
        }
        /// <summary>
        /// Builds a flat strip in local XY, with Y running up the column: 15 rows of two vertices
        /// joined by 28 triangles, and colour and alpha carried per vertex.
        /// </summary>
        static Mesh BuildMesh(PlumeInfo p, int layer)
        {
            var verts = new List<Vector3>();
            var uvs = new List<Vector2>();
            var cols = new List<Color>();
            var tris = new List<int>();
            // The row loop is inclusive, so 14 rings give 15 rows, from g = 0 at the vent to g = 1
            // at the crown.
            const int rings = 14;
            // Each outer sheet is a touch narrower than its inner neighbour.
            float narrow = 1f - 0.15f * layer;
            for (int i = 0; i <= rings; i++)
            {
                float g = i / (float)rings;
                float y = p.height * g;
                // Broadens quickly off the throat and keeps spreading.
                float half = (p.radius + (p.spread - p.radius) * Mathf.Pow(g, 0.75f)) * narrow;
                // More lean the higher the plume goes.
                float bend = p.lean * p.height * g * g;
                Color c = Color.Lerp(p.color, p.colorTop, Mathf.SmoothStep(0f, 1f, g));
                // Solid at the vent, dissolved out by the crown; the outer sheets a reading dimmer.
                float life = Mathf.SmoothStep(0f, 1f, g / 0.04f) * (1f - Mathf.SmoothStep(0.45f, 1f, g));
                // Alpha falls linearly between the two colour alphas, 0.85 to 0 by default, before
                // the life fade and the 0.75 dimming for outer layers.
                c.a = Mathf.Lerp(p.color.a, p.colorTop.a, g) * life * (layer == 0 ? 1f : 0.75f);
                verts.Add(new Vector3(-half + bend, y, 0f));
                verts.Add(new Vector3(half + bend, y, 0f));
                uvs.Add(new Vector2(0f, g));
                uvs.Add(new Vector2(1f, g));
                cols.Add(c);
                cols.Add(c);
                if (i > 0)
                {
                    // b is the previous row's left vertex; b+1 is its right, and b+2 and b+3 are
                    // the new row's left and right, giving two triangles per row step.
                    int b = (i - 1) * 2;
                    tris.AddRange(new[] { b, b + 2, b + 1, b + 1, b + 2, b + 3 });
                }
            }
            var mesh = new Mesh();
            mesh.SetVertices(verts);
            mesh.SetUVs(0, uvs);
            mesh.SetColors(cols);
            mesh.SetTriangles(tris, 0);
            // Generous half-widths off the up axis keep the leaning crown inside the bounds
            // at every vent angle.
            mesh.bounds = new Bounds(new Vector3(0f, p.height * 0.5f, 0f),
                new Vector3(p.spread * 2f + p.lean * p.height * 2f, p.height, p.spread * 2f + p.lean * p.height * 2f));
            return mesh;
        }
        // Two noise fields, generated once and shared by every plume.
        static readonly Texture2D[] texs = new Texture2D[2];
        /// <summary>
        /// Builds the texture lazily: four octaves of smoothed value noise whose weights add up to
        /// 1.0, so n stays between 0 and 1.
        /// </summary>
        static Texture2D Tex(int seed)
        {
            if (texs[seed] != null) return texs[seed];
            var t = new Texture2D(64, 256, TextureFormat.RGBA32, true);
            // A fixed seed per index makes the same noise come out on every run.
            var rng = new System.Random(311 + seed * 17);
            // Lattice horizontal/vertical cell counts per octave; values 0..1.
            int[] ncell = { 4, 8, 16, 32 };
            int[] vcell = { 8, 16, 32, 64 };
            float[] w = { 0.50f, 0.27f, 0.15f, 0.08f };
            float[][,] lat = new float[4][,];
            for (int o = 0; o < 4; o++)
            {
                lat[o] = new float[ncell[o], vcell[o]];
                for (int u = 0; u < ncell[o]; u++) for (int v = 0; v < vcell[o]; v++) lat[o][u, v] = (float)rng.NextDouble();
            }
            for (int y = 0; y < 256; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    float uu = x / 64f, vv = y / 256f;
                    float n = 0f;
                    for (int o = 0; o < 4; o++)
                    {
                        float fx = uu * ncell[o], fy = vv * vcell[o];
                        int ix = (int)fx, iy = (int)fy;
                        float tx = fx - ix, ty = fy - iy;
                        // This is the 3t² − 2t³ ease, which removes visible creases at the lattice
                        // cell edges.
                        tx = tx * tx * (3 - 2 * tx);
                        ty = ty * ty * (3 - 2 * ty);
                        // Wrapping the neighbour index makes the last cell blend into the first.
                        // For example, with 4 cells at x = 63, fx is 3.9375, ix is 3 and ix1 is 0,
                        // so the texture tiles under Repeat.
                        int ix1 = (ix + 1) % ncell[o], iy1 = (iy + 1) % vcell[o];
                        ix %= ncell[o]; iy %= vcell[o];
                        float a = Mathf.Lerp(lat[o][ix, iy], lat[o][ix1, iy], tx);
                        float b = Mathf.Lerp(lat[o][ix, iy1], lat[o][ix1, iy1], tx);
                        n += Mathf.Lerp(a, b, ty) * w[o];
                    }
                    // mid is 0 down the centre line of the texture and 1 at either edge.
                    float mid = Mathf.Abs(uu - 0.5f) * 2f;
                    float outer = 0.55f + 0.45f * n;
                    // outer runs from 0.55 to 1 with the noise, which gives the edge its rag. At n
                    // = 0.5, outer is 0.775: fully solid out to mid 0.27, then fading to clear at
                    // 0.775.
                    float solid = Mathf.Clamp01(1f - Mathf.SmoothStep(outer * 0.35f, outer, mid));
                    // wisp is 0 for n at or below 0.28 and reaches 1 near n = 0.81; alpha never
                    // drops below 30% of solid.
                    float wisp = Mathf.Clamp01((n - 0.28f) * 1.9f);
                    float alpha = solid * (0.30f + 0.70f * wisp);
                    float lum = 0.75f + 0.25f * n;
                    t.SetPixel(x, y, new Color(lum, lum, lum, alpha));
                }
            }
            t.wrapMode = TextureWrapMode.Repeat;
            // Passing true rebuilds the mip levels from the pixels just set.
            t.Apply(true);
            texs[seed] = t;
            return t;
        }
        void LateUpdate()
        {
            bool vis;
            // The owner takes priority over the Visible delegate. With neither set the method
            // returns here, leaving the renderers as they are.
            if (owner != null) vis = owner.Lod < 3 && owner.isActiveAndEnabled;
            else if (Visible != null) vis = Visible();
            else return;
            if (vis != shown)
            {
                shown = vis;
                foreach (var r in rends) if (r != null) r.enabled = vis;
            }
            if (!vis) return;
            // The flight camera is preferred, with Camera.main as the fallback.
            Camera cam = FlightCamera.fetch != null ? FlightCamera.fetch.mainCamera : Camera.main;
            if (cam == null) return;
            Vector3 up = transform.up;
            Vector3 toCam = cam.transform.position - transform.position;
            // Removing the component of the camera vector along the plume's axis means the sheets
            // only turn about that axis.
            Vector3 faceFwd = toCam - up * Vector3.Dot(toCam, up);
            // When the camera looks straight down the axis the projection vanishes, so forward is
            // used to avoid normalizing a zero vector.
            if (faceFwd.sqrMagnitude < 1e-4f) faceFwd = transform.forward;
            float t = Time.time;
            for (int i = 0; i < sheets.Count; i++)
            {
                // Face the camera, about its own axis, then fan the outer sheets either side.
                Quaternion q = Quaternion.LookRotation(faceFwd.normalized, up);
                // Fan angles centre on zero: three sheets sit at −14, 0 and +14 degrees, and a
                // single sheet sits at 0.
                sheets[i].rotation = q * Quaternion.Euler(0f, (i - (sheets.Count - 1) * 0.5f) * 14f, 0f);
                // The offset scrolls negative so the noise travels up the column toward the
                // crown, where it dissolves.
                mats[i].mainTextureOffset = new Vector2(phases[i] + Mathf.Sin(t * 0.07f + i) * 0.03f,
                    -(t * speeds[i] + phases[i]));
            }
        }
    }

    // Registered on the body's own surface-object array, so it is listed like every other
    // surface marker.
    public class XenoAnomaly : PQSSurfaceObject
    {
        /// <summary>
        /// Keyed by id, so calling Register again for the same id updates and moves the existing
        /// object instead of making another one.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<string, XenoAnomaly> all =
            new System.Collections.Generic.Dictionary<string, XenoAnomaly>();
        public string objectName;
        public string displayName;
        public CelestialBody body;
        public double lat, lon, alt;
        public override string SurfaceObjectName => objectName;
        public override string DisplaySurfaceObjectName => displayName;
        /// <summary>
        /// The result is the surface normal at lat/lon scaled by radius plus alt, so alt counts
        /// from the body's radius.
        /// </summary>
        public override Vector3d PlanetRelativePosition => body.GetRelSurfaceNVector(lat, lon) * (body.Radius + alt);
        public static void Register(CelestialBody b, string id, string display, double lat, double lon)
        {
            if (b == null) return;
            try
            {
                XenoAnomaly xa;
                // The null check also catches an entry whose Unity object has been destroyed,
                // because a destroyed object compares equal to null; a fresh one is then created.
                if (!all.TryGetValue(id, out xa) || xa == null)
                {
                    GameObject go = new GameObject(id);
                    UnityEngine.Object.DontDestroyOnLoad(go);
                    xa = go.AddComponent<XenoAnomaly>();
                    xa.objectName = id;
                    all[id] = xa;
                }
                xa.displayName = display;
                xa.body = b; xa.lat = lat; xa.lon = lon;
                // Two metres above the terrain.
                xa.alt = Geo.Terrain(b, lat, lon) + 2d;
                // Detaching first lets the world position be set plainly, and reparenting with
                // true keeps that position under the body's transform.
                xa.transform.SetParent(null, false);
                xa.transform.position = b.GetWorldSurfacePosition(lat, lon, xa.alt);
                xa.transform.SetParent(b.bodyTransform != null ? b.bodyTransform : b.transform, true);
                // Rebuilding the array drops nulls and any earlier entry with this object or this
                // name, then appends this one, so re-registering never adds a duplicate.
                var list = new System.Collections.Generic.List<PQSSurfaceObject>();
                if (b.pqsSurfaceObjects != null)
                foreach (var o in b.pqsSurfaceObjects)
                    if (o != null && o != xa && o.SurfaceObjectName != id) list.Add(o);
                list.Add(xa);
                b.pqsSurfaceObjects = list.ToArray();
            }
            catch (Exception e) { XenoLog.Warn("Could not register anomaly " + id + ": " + e.Message); }
        }
    }

    // SADDLEBAGS, MOUNTS. A riding beast carries panniers: trade goods, kept per pilot and
    // shared by every mount that pilot rides.
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public class Saddlebags : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared on destroy only while it still points here.
        /// </summary>
        public static Saddlebags Instance;
        /// <summary>
        /// A non-null kerbal means the window is open; beast supplies the kind and stack limits.
        /// </summary>
        Vessel kerbal;
        CreatureController beast;
        Rect win = new Rect(700f, 120f, 470f, 480f);
        Vector2 sc1, sc2;
        string note = "";

        void Awake() { Instance = this; }
        void OnDestroy() { if (Instance == this) Instance = null; }

        // The nearest bagged beast to this vessel: the one it rides, or one close by.
        public static CreatureController BagBeastNear(Vessel k, float range = 5f)
        {
            // A ridden mount that has bags wins whatever the range.
            if (MountController.IsRiding(k) && MountController.Instance.Mount != null
                && MountController.Instance.Mount.def.mount.bags > 0)
                return MountController.Instance.Mount;
            XenoSpawner sp = XenoSpawner.Instance;
            if (sp == null || k == null) return null;
            Vector3d p = k.GetWorldPos3D();
            CreatureController best = null;
            double bd = range;
            foreach (CreatureController c in sp.Creatures)
            {
                if (c == null || c.def.mount == null || c.def.mount.bags <= 0) continue;
                // Subtracting a quarter of the size favours big beasts: at range 5, a beast of
                // size 8 qualifies up to 7 m away, centre to centre.
                double d = (c.WorldPos - p).magnitude - c.def.size * 0.25;
                if (d < bd) { bd = d; best = c; }
            }
            return best;
        }
        public void Open(Vessel k, CreatureController c) { kerbal = k; beast = c; note = ""; }
        public bool IsOpen { get { return kerbal != null; } }

        // The bags belong to the PILOT: every mount a kerbal rides shares his panniers.
        static string Who(Vessel k) { List<ProtoCrewMember> cr = k.GetVesselCrew(); return cr.Count > 0 ? cr[0].name : k.vesselName; }
        /// <summary>
        /// Keys take the form bags:&lt;pilot&gt;:&lt;part&gt;, where the pilot is the first crew
        /// member's name or else the vessel name.
        /// </summary>
        static string Key(Vessel k, string part) { return "bags:" + Who(k) + ":" + part; }
        /// <summary>
        /// Collects every numeric state entry under the pilot's prefix, skipping values of 0.5 or
        /// less and rounding the rest, so 2.6 reads as 3.
        /// </summary>
        public static Dictionary<string, int> Contents(Vessel k)
        {
            var d = new Dictionary<string, int>();
            XenoTradeState st = XenoTradeState.Instance;
            if (st == null || k == null) return d;
            string pre = "bags:" + Who(k) + ":";
            foreach (KeyValuePair<string, double> kv in st.Num)
                if (kv.Key.StartsWith(pre) && kv.Value > 0.5) d[kv.Key.Substring(pre.Length)] = (int)Math.Round(kv.Value);
            return d;
        }

        void Update()
        {
            if (kerbal == null) return;
            // The window closes if another vessel becomes active, the beast is gone, or the pilot
            // is neither riding nor within 8 m of it.
            if (kerbal != FlightGlobals.ActiveVessel || beast == null ||
                (!MountController.IsRiding(kerbal) && (beast.WorldPos - kerbal.GetWorldPos3D()).magnitude > 8)) { kerbal = null; beast = null; }
        }
        void OnGUI()
        {
            if (kerbal == null || !HighLogic.LoadedSceneIsFlight) return;
            GUI.skin = HighLogic.Skin;
            win = GUILayout.Window(GetInstanceID(), win, Draw, beast.def.displayName + "'s saddlebags", GUILayout.Width(470));
        }

        static GUIStyle rich, small, btn;
        void Draw(int id)
        {
            // The styles are static and built once, on the first draw, then shared by every
            // instance.
            if (rich == null)
            {
                rich = new GUIStyle(HighLogic.Skin.label) { richText = true, wordWrap = true, fontSize = 13 };
                small = new GUIStyle(rich) { fontSize = 11 };
                btn = new GUIStyle(HighLogic.Skin.button) { fontSize = 12, fontStyle = FontStyle.Bold };
            }
            MountInfo m = beast.def.mount;
            XenoTradeState st = XenoTradeState.Instance;
            ModuleInventoryPart kinv = KerbalInv(kerbal);
            var bags = Contents(kerbal);

            GUILayout.Label("<b>Panniers</b>: " + bags.Count + " of " + m.bags + " kinds, up to " +
                m.bagStack + " of each", rich);
            if (!string.IsNullOrEmpty(note)) GUILayout.Label("<i>" + note + "</i>", small);

            sc1 = GUILayout.BeginScrollView(sc1, GUILayout.Height(170));
            if (bags.Count == 0) GUILayout.Label("<color=#A0A0A0>Empty. The beast looks relieved.</color>", small);
            foreach (KeyValuePair<string, int> kv in bags.OrderBy(x => x.Key))
            {
                GUILayout.BeginHorizontal(HighLogic.Skin.box);
                GUILayout.Label("<b>" + Name(kv.Key) + "</b>  x" + kv.Value, rich, GUILayout.Width(250));
                if (GUILayout.Button("Take 1", btn)) Take(kinv, kv.Key, 1);
                if (GUILayout.Button("Take all", btn)) Take(kinv, kv.Key, kv.Value);
                GUILayout.EndHorizontal();
            }
            GUILayout.EndScrollView();

            GUILayout.Label("<b>" + Who(kerbal) + "'s pack</b> (trade goods only)", rich);
            sc2 = GUILayout.BeginScrollView(sc2, GUILayout.Height(170));
            var goods = new Dictionary<string, int>();
            // Counts are summed per part name across inventory slots, and a slot reporting
            // quantity 0 still counts as 1.
            foreach (StoredPart p in XenoTrade.Slots(kinv))
                if (XenoTrade.Good(p.partName) != null)
                {
                    int had;
                    goods.TryGetValue(p.partName, out had);
                    goods[p.partName] = had + Math.Max(1, p.quantity);
                }
            if (goods.Count == 0) GUILayout.Label("<color=#A0A0A0>Nothing to stow: coins and goods only.</color>", small);
            foreach (KeyValuePair<string, int> kv in goods.OrderBy(x => x.Key))
            {
                int inBag;
                bags.TryGetValue(kv.Key, out inBag);
                // Stowing is allowed for a kind already in the bag or when a free kind slot
                // remains, and only below the stack limit. With 3 kinds allowed and 3 stored, a
                // new kind is greyed out.
                bool can = (inBag > 0 || bags.Count < m.bags) && inBag < m.bagStack;
                GUILayout.BeginHorizontal(HighLogic.Skin.box);
                GUILayout.Label("<b>" + Name(kv.Key) + "</b>  x" + kv.Value, rich, GUILayout.Width(250));
                GUI.enabled = can;
                if (GUILayout.Button("Stow 1", btn)) Stow(kinv, kv.Key, 1, inBag);
                // Stow all is capped by the remaining room: with 7 in the pack, 5 bagged and a
                // stack of 10, it stows 5.
                if (GUILayout.Button("Stow all", btn)) Stow(kinv, kv.Key, Math.Min(kv.Value, m.bagStack - inBag), inBag);
                GUI.enabled = true;
                GUILayout.EndHorizontal();
            }
            GUILayout.EndScrollView();

            // Clearing kerbal hides the window from the next OnGUI onward.
            if (GUILayout.Button("Close", btn)) kerbal = null;
            GUI.DragWindow();
        }

        static ModuleInventoryPart KerbalInv(Vessel k) { return k != null && k.rootPart != null ? XenoTrade.Inventory(k.rootPart) : null; }
        static string Name(string part) { GoodDef d = XenoTrade.Good(part); return d != null ? d.displayName : part; }
        /// <summary>
        /// Goods leave the pack before anything is written, so a failed removal changes no count;
        /// the new total builds on the inBag read this frame.
        /// </summary>
        void Stow(ModuleInventoryPart inv, string part, int n, int inBag)
        {
            XenoTradeState st = XenoTradeState.Instance;
            if (st == null || n <= 0) return;
            if (!XenoTrade.Remove(inv, part, n)) { note = "It won't come out of your pack."; return; }
            st.Set(Key(kerbal, part), inBag + n);
            note = "You lash " + n + " x " + Name(part) + " into the panniers.";
        }
        /// <summary>
        /// Only the amount the pack actually accepted is subtracted, and once an entry falls to 0.5
        /// or below it is removed, so the kind stops using a pannier slot.
        /// </summary>
        void Take(ModuleInventoryPart inv, string part, int n)
        {
            XenoTradeState st = XenoTradeState.Instance;
            if (st == null || n <= 0) return;
            int took = XenoTrade.Add(inv, part, n);
            if (took <= 0) { note = "Your pack is full."; return; }
            st.Set(Key(kerbal, part), Math.Max(0d, st.Get(Key(kerbal, part), 0d) - took));
            if (st.Get(Key(kerbal, part), 0d) <= 0.5) st.Num.Remove(Key(kerbal, part));
            note = "You take " + took + " x " + Name(part) + " from the panniers." + (took < n ? " (Your pack could not hold the rest.)" : "");
        }
    }
}
