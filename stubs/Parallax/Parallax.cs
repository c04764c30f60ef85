// Stand-in (game mod Parallax): terrain scatters (rocks, grass) per body from its config, placed per terrain quad as the
// quads are built, and the PQS mod that masks scatters off the quads under a decal.
using System;
using System.Collections.Generic;
using System.Linq;
using Parallax.PQS_Mods;
using UnityEngine;

namespace Parallax
{
    /// One kind of scatter of a body.
    public class Scatter
    {
        public string scatterName;
        public string body;
        public int density = 100;     // objects per quad
        public bool fast;
        public override string ToString() { return scatterName; }
    }

    /// A body's scatters, split as Parallax does into fast (GPU) and ordinary ones.
    public class ParallaxScatterBody
    {
        public string bodyName;
        public Dictionary<string, Scatter> scatters = new Dictionary<string, Scatter>();
        public Dictionary<string, Scatter> fastScatters = new Dictionary<string, Scatter>();
    }

    public static class ConfigLoader
    {
        public static Dictionary<string, ParallaxScatterBody> parallaxScatterBodies = new Dictionary<string, ParallaxScatterBody>();

        /// Reads every `ParallaxScatters { body = X  Scatter { name = ...  density = ...  fast = ... } }` node.
        public static void Load()
        {
            parallaxScatterBodies.Clear();
            foreach (ConfigNode n in GameDatabase.Instance.GetConfigNodes("ParallaxScatters"))
            {
                string body = n.GetValue("body");
                if (string.IsNullOrEmpty(body)) continue;
                ParallaxScatterBody sb;
                if (!parallaxScatterBodies.TryGetValue(body, out sb)) parallaxScatterBodies[body] = sb = new ParallaxScatterBody { bodyName = body };
                foreach (ConfigNode s in n.GetNodes("Scatter"))
                {
                    var sc = new Scatter { scatterName = s.GetValue("name"), body = body };
                    if (string.IsNullOrEmpty(sc.scatterName)) continue;
                    s.TryGetValue("density", ref sc.density);
                    s.TryGetValue("fast", ref sc.fast);
                    (sc.fast ? sb.fastScatters : sb.scatters)[sc.scatterName] = sc;
                }
            }
            Debug.Log("[Parallax] scatters for " + parallaxScatterBodies.Count + " bodies: " + string.Join("; ", parallaxScatterBodies.Values.Select(b =>
                b.bodyName + " " + string.Join(",", b.fastScatters.Keys.Concat(b.scatters.Keys)))));
        }
    }

    /// One scatter kind on one quad: how many objects stand there and whether the quad's mask is read.
    public class ScatterQuadData
    {
        public Scatter scatter;
        public bool readBlockMap;
        public int objectCount;
    }

    /// The scatters of one built quad.
    public class ScatterSystemQuadData
    {
        public PQ quad;
        public PQSMod blockMapPQSMod;
        public List<ScatterQuadData> quadScatters = new List<ScatterQuadData>();
        public int ObjectCount { get { return quadScatters.Sum(q => q.objectCount); } }
    }

    public class ScatterComponent : MonoBehaviour
    {
        public static Dictionary<PQ, ScatterSystemQuadData> scatterQuadData = new Dictionary<PQ, ScatterSystemQuadData>();

        /// A quad was built: its scatters are placed, except those its mask (a scatter-removing decal) blocks, which
        /// keep only the objects outside the decal's disc.
        public static void OnQuadVisibleBuilt(PQ quad)
        {
            if (quad == null || quad.sphereRoot == null || quad.sphereRoot.celestialBody == null) return;
            ParallaxScatterBody sb;
            if (!ConfigLoader.parallaxScatterBodies.TryGetValue(quad.sphereRoot.celestialBody.name, out sb)) return;
            PQSMod mask;
            PQSMod_MapDecalVertexRemoveScatter.maskedScattersPerQuad.TryGetValue(quad, out mask);
            var decal = mask as PQSMod_MapDecalVertexRemoveScatter;
            var data = new ScatterSystemQuadData { quad = quad, blockMapPQSMod = mask };
            foreach (Scatter s in sb.fastScatters.Values.Concat(sb.scatters.Values))
            {
                bool blocked = decal != null && decal.modEnabled && decal.blockedScatters != null && decal.blockedScatters.Contains(s.scatterName);
                int count = blocked ? Mathf.RoundToInt(s.density * (1f - decal.CoveredFraction(quad))) : s.density;
                data.quadScatters.Add(new ScatterQuadData { scatter = s, readBlockMap = blocked, objectCount = count });
            }
            scatterQuadData[quad] = data;
        }

        public static void OnQuadDestroyed(PQ quad)
        {
            if (quad != null) scatterQuadData.Remove(quad);
        }

        /// Host: objects of a scatter kind on the quads of a body within `range` metres of a surface point.
        public static int CountNear(CelestialBody b, double lat, double lon, double range, string scatterName = null)
        {
            if (b == null || b.pqsController == null) return 0;
            Vector3d dir = b.GetRelSurfaceNVector(lat, lon).normalized;
            double maxAngle = range / b.Radius;
            int n = 0;
            foreach (var kv in scatterQuadData)
            {
                if (kv.Key == null || kv.Key.sphereRoot != b.pqsController) continue;
                double a = Math.Acos(Math.Max(-1.0, Math.Min(1.0, Vector3d.Dot(kv.Key.positionPlanetRelative.normalized, dir))));
                if (a > maxAngle) continue;
                foreach (var q in kv.Value.quadScatters) if (scatterName == null || q.scatter.scatterName == scatterName) n += q.objectCount;
            }
            return n;
        }
    }

    /// Loads the scatter config at start-up (each time the game starts).
    [KSPAddon((KSPAddon.Startup)(-2), false)]
    public class ParallaxLoader : MonoBehaviour
    {
        void Awake()
        {
            ConfigLoader.Load();
            ScatterComponent.scatterQuadData.Clear();
            PQSMod_MapDecalVertexRemoveScatter.maskedScattersPerQuad.Clear();
        }
    }

    /// In flight, the terrain near the active vessel is built into quads (the stand-in subdivides the cube face under
    /// the vessel down to quads of a few km, as the PQS does near the camera), and Parallax scatters every leaf quad
    /// that is new; quads that were split are destroyed for it.
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public class ParallaxQuads : MonoBehaviour
    {
        public const int Levels = 8;
        float next;

        void Update()
        {
            if (Time.time < next) return;
            next = Time.time + 1f;
            Vessel v = FlightGlobals.ActiveVessel;
            if (v == null || v.mainBody == null) return;
            BuildAround(v.mainBody, v.mainBody.GetRelSurfaceNVector(v.latitude, v.longitude));
        }

        /// Host: builds the quads of a body around a surface direction and scatters the new leaves. Returns the leaf count.
        public static int BuildAround(CelestialBody b, Vector3d dir)
        {
            PQS pqs = b != null ? b.pqsController : null;
            if (pqs == null || pqs.quads == null) return 0;
            dir = dir.normalized;
            int leaves = 0;
            foreach (PQ face in pqs.quads)
            {
                if (face == null) continue;
                Vector3d n = face.positionPlanetRelative.normalized;
                Vector3d u, w; Axes(n, out u, out w);
                double dn = Vector3d.Dot(dir, n);
                if (dn > 0)
                {
                    double fu = Vector3d.Dot(dir, u) / dn, fw = Vector3d.Dot(dir, w) / dn;
                    if (Math.Abs(fu) <= 1 && Math.Abs(fw) <= 1) Split(pqs, face, n, u, w, -1, 1, -1, 1, fu, fw, Levels);
                }
                leaves += Scatter(face);
            }
            return leaves;
        }

        static void Axes(Vector3d n, out Vector3d u, out Vector3d w)
        {
            Vector3d a = Math.Abs(n.y) < 0.9 ? new Vector3d(0, 1, 0) : new Vector3d(1, 0, 0);
            u = Vector3d.Cross(a, n).normalized;
            w = Vector3d.Cross(n, u).normalized;
        }

        // Splits the quad covering [u0,u1]x[w0,w1] of the face into four, then the child holding (fu,fw) again.
        static void Split(PQS pqs, PQ q, Vector3d n, Vector3d u, Vector3d w, double u0, double u1, double w0, double w1, double fu, double fw, int level)
        {
            if (level <= 0) return;
            double um = (u0 + u1) / 2, wm = (w0 + w1) / 2;
            if (q.subNodes == null || q.subNodes.Length < 4) q.subNodes = new PQ[4];
            bool fresh = q.subNodes.All(s => s == null);
            for (int i = 0; i < 4; i++)
            {
                double a0 = i % 2 == 0 ? u0 : um, a1 = i % 2 == 0 ? um : u1, b0 = i < 2 ? w0 : wm, b1 = i < 2 ? wm : w1;
                if (q.subNodes[i] == null)
                {
                    var go = new GameObject(q.name + "." + i);
                    go.transform.SetParent(q.transform, false);
                    PQ c = go.AddComponent<PQ>();
                    c.sphereRoot = pqs;
                    c.subNodes = new PQ[4];
                    Vector3d d = n + u * ((a0 + a1) / 2) + w * ((b0 + b1) / 2);
                    c.positionPlanetRelative = d.normalized;
                    q.subNodes[i] = c;
                }
                if (fu >= a0 && fu <= a1 && fw >= b0 && fw <= b1) Split(pqs, q.subNodes[i], n, u, w, a0, a1, b0, b1, fu, fw, level - 1);
            }
            if (fresh) ScatterComponent.OnQuadDestroyed(q);
        }

        static int Scatter(PQ q)
        {
            if (q == null) return 0;
            bool leaf = q.subNodes == null || q.subNodes.All(s => s == null);
            if (!leaf) { int n = 0; foreach (PQ s in q.subNodes) n += Scatter(s); return n; }
            if (!ScatterComponent.scatterQuadData.ContainsKey(q))
            {
                foreach (PQSMod m in q.sphereRoot.mods) if (m != null && m.modEnabled) m.OnQuadPreBuild(q);
                ScatterComponent.OnQuadVisibleBuilt(q);
            }
            return 1;
        }
    }
}

namespace Parallax.PQS_Mods
{
    /// A decal that removes the named scatters from the terrain under a disc (its colour map is the mask: black = clear, as the mod's mask writes 0 inside the site disc).
    public class PQSMod_MapDecalVertexRemoveScatter : PQSMod
    {
        /// Which mask each quad reads (Parallax allows one per quad: the first that claims it).
        public static Dictionary<PQ, PQSMod> maskedScattersPerQuad = new Dictionary<PQ, PQSMod>();

        public List<string> blockedScatters = new List<string>();
        public double radius;
        public Vector3 position;
        public float angle;
        public MapSO colorMap;
        public Texture2D colorMapT2D;
        public Vector3d normalisedPosition;
        public double inclusionAngle;

        /// Centre direction and the angle within which quads are masked: 4·atan(radius / body radius).
        public override void OnSetup()
        {
            normalisedPosition = ((Vector3d)position).normalized;
            double r = sphere != null && sphere.radius > 0 ? sphere.radius : 600000.0;
            inclusionAngle = 4.0 * Math.Atan(radius / r);
        }

        public override void OnQuadPreBuild(PQ quad)
        {
            if (quad == null || !modEnabled) return;
            if (sphere != null && quad.sphereRoot != sphere) return;
            double ang = Math.Acos(Math.Max(-1.0, Math.Min(1.0, Vector3d.Dot(quad.positionPlanetRelative.normalized, normalisedPosition))));
            PQSMod cur;
            bool has = maskedScattersPerQuad.TryGetValue(quad, out cur) && cur != null;
            if (ang <= inclusionAngle) { if (!has) maskedScattersPerQuad[quad] = this; }
            else if (has && cur == this) maskedScattersPerQuad.Remove(quad);
        }

        /// The share of a quad's objects that fall under the cleared (black) part of the mask: sampled on a 5×5 grid
        /// over a square of the quad's angular size around its centre.
        public float CoveredFraction(PQ quad)
        {
            if (sphere == null || sphere.radius <= 0) return 0f;
            Vector3d c = quad.positionPlanetRelative.normalized;
            double size = QuadAngle(quad);
            Vector3d a = Math.Abs(c.y) < 0.9 ? new Vector3d(0, 1, 0) : new Vector3d(1, 0, 0);
            Vector3d u = Vector3d.Cross(a, c).normalized, w = Vector3d.Cross(c, u).normalized;
            int cleared = 0, total = 0;
            for (int i = 0; i < 5; i++)
                for (int j = 0; j < 5; j++)
                {
                    Vector3d p = (c + u * (size * (i - 2) / 5.0) + w * (size * (j - 2) / 5.0)).normalized;
                    double ang = Math.Acos(Math.Max(-1.0, Math.Min(1.0, Vector3d.Dot(p, normalisedPosition))));
                    double r = ang * sphere.radius / Math.Max(1.0, radius);   // 0 at the centre, 1 at the rim
                    total++;
                    if (r < 1 && MaskValue((float)r) < 0.5f) cleared++;
                }
            return total > 0 ? (float)cleared / total : 0f;
        }

        // The mask as a radial texture: its value at distance r (0..1) from the centre along +u.
        float MaskValue(float r)
        {
            Texture2D t = colorMapT2D != null ? colorMapT2D : (colorMap != null ? colorMap.Map : null);
            if (t == null) return 1f;
            try { return t.GetPixelBilinear(0.5f + r * 0.5f, 0.5f).r; } catch { return 1f; }
        }

        static double QuadAngle(PQ q)
        {
            int depth = 0;
            for (Transform t = q.transform.parent; t != null && t.GetComponent<PQ>() != null; t = t.parent) depth++;
            return (Math.PI / 2) / Math.Pow(2, depth);
        }
    }
}
