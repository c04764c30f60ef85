// Stand-in (game): celestial bodies, their fixed terrain height function, ocean, biomes and PQS spheres.
using System;
using System.Collections.Generic;
using UnityEngine;

// A smooth deterministic height field on the unit sphere: offset + sum of amp*sin(k.n + phase).
// Immutable, so it is safe on any thread.
public sealed class TerrainShape
{
    readonly double offset;
    readonly double[] t;   // kx, ky, kz, phase, amp per term
    public readonly double MaxSlope, MinHeight, MaxHeight;

    public TerrainShape(double radius, double offset, double[] terms)
    {
        this.offset = offset; t = terms;
        double s = 0, a = 0;
        for (int i = 0; i < t.Length; i += 5)
        {
            a += Math.Abs(t[i + 4]);
            s += Math.Abs(t[i + 4]) * Math.Sqrt(t[i] * t[i] + t[i + 1] * t[i + 1] + t[i + 2] * t[i + 2]);
        }
        MinHeight = offset - a; MaxHeight = offset + a;
        MaxSlope = s / (radius + MinHeight);
    }

    // n must be a unit vector in the body frame.
    public double Height(double x, double y, double z)
    {
        double h = offset;
        for (int i = 0; i < t.Length; i += 5) h += t[i + 4] * Math.Sin(t[i] * x + t[i + 1] * y + t[i + 2] * z + t[i + 3]);
        return h;
    }

    // Gradient of the height with respect to n (not yet projected on the tangent plane).
    public void Gradient(double x, double y, double z, out double gx, out double gy, out double gz)
    {
        gx = gy = gz = 0;
        for (int i = 0; i < t.Length; i += 5)
        {
            double c = t[i + 4] * Math.Cos(t[i] * x + t[i + 1] * y + t[i + 2] * z + t[i + 3]);
            gx += c * t[i]; gy += c * t[i + 1]; gz += c * t[i + 2];
        }
    }
}

public class CelestialBody : MonoBehaviour
{
    public string bodyName = "";
    public string displayName = "";
    public double Radius;
    public double gravParameter;
    public double GeeASL;
    public double rotationPeriod;
    public double solarDayLength;
    public double sphereOfInfluence = double.PositiveInfinity;
    public bool rotates = true;
    public bool inverseRotation = true;   // the stand-in keeps the surface still in world space
    public bool ocean;
    public bool atmosphere;
    public bool atmosphereContainsOxygen;
    public double atmospherePressureSeaLevel;
    public double atmosphereDepth;
    public bool isHomeWorld;
    public int flightGlobalsIndex;
    public CelestialBody referenceBody;
    public Transform bodyTransform;
    public PQS pqsController;
    public CBAttributeMapSO BiomeMap;
    public PQSSurfaceObject[] pqsSurfaceObjects = new PQSSurfaceObject[0];
    public List<CelestialBody> orbitingBodies = new List<CelestialBody>();
    public TerrainShape terrain;          // null: no solid surface (the sun)

    internal Vector3d centre;
    internal Func<Vector3d> positionFunc; // for a body that moves (the sun)

    public Vector3d position => positionFunc != null ? positionFunc() : centre;

    void Update()
    {
        if (positionFunc != null) transform.position = (Vector3)position;
    }

    // ---- directions and positions (body frame = world axes; +Y is the north pole, lon 0 on +X, east +Z)
    static void Dir(double lat, double lon, out double x, out double y, out double z)
    {
        double la = lat * Math.PI / 180.0, lo = lon * Math.PI / 180.0, c = Math.Cos(la);
        x = c * Math.Cos(lo); y = Math.Sin(la); z = c * Math.Sin(lo);
    }

    public Vector3d GetRelSurfaceNVector(double lat, double lon)
    {
        Dir(lat, lon, out double x, out double y, out double z);
        return new Vector3d(x, y, z);
    }

    public Vector3d GetSurfaceNVector(double lat, double lon) => GetRelSurfaceNVector(lat, lon);

    public Vector3d GetRelSurfacePosition(double lat, double lon, double alt)
    {
        Dir(lat, lon, out double x, out double y, out double z);
        double r = Radius + alt;
        return new Vector3d(x * r, y * r, z * r);
    }

    public Vector3d GetWorldSurfacePosition(double lat, double lon, double alt)
    {
        Dir(lat, lon, out double x, out double y, out double z);
        double r = Radius + alt;
        Vector3d c = position;
        return new Vector3d(c.x + x * r, c.y + y * r, c.z + z * r);
    }

    public double GetLatitude(Vector3d pos, bool overrideMode = false)
    {
        Vector3d c = position;
        double x = pos.x - c.x, y = pos.y - c.y, z = pos.z - c.z, r = Math.Sqrt(x * x + y * y + z * z);
        if (r <= 0) return 0;
        return Math.Asin(Math.Max(-1.0, Math.Min(1.0, y / r))) * 180.0 / Math.PI;
    }

    public double GetLongitude(Vector3d pos, bool overrideMode = false)
    {
        Vector3d c = position;
        double x = pos.x - c.x, z = pos.z - c.z;
        if (x == 0 && z == 0) return 0;
        return Math.Atan2(z, x) * 180.0 / Math.PI;
    }

    public double GetAltitude(Vector3d pos)
    {
        Vector3d c = position;
        double x = pos.x - c.x, y = pos.y - c.y, z = pos.z - c.z;
        return Math.Sqrt(x * x + y * y + z * z) - Radius;
    }

    // Height of the terrain above sea level; below 0 only when allowNegative (or on a body without ocean).
    public double TerrainAltitude(double lat, double lon, bool allowNegative = false)
    {
        if (terrain == null) return 0;
        Dir(lat, lon, out double x, out double y, out double z);
        double h = terrain.Height(x, y, z);
        return (ocean && !allowNegative && h < 0) ? 0 : h;
    }

    // Host helper: the outward normal of the terrain surface at a point (world axes).
    public Vector3d GetTerrainNormal(double lat, double lon)
    {
        Dir(lat, lon, out double x, out double y, out double z);
        if (terrain == null) return new Vector3d(x, y, z);
        return TerrainNormalAt(x, y, z, Radius + terrain.Height(x, y, z));
    }

    internal Vector3d TerrainNormalAt(double x, double y, double z, double r)
    {
        terrain.Gradient(x, y, z, out double gx, out double gy, out double gz);
        double d = gx * x + gy * y + gz * z;
        gx -= d * x; gy -= d * y; gz -= d * z;
        double nx = x - gx / r, ny = y - gy / r, nz = z - gz / r, m = Math.Sqrt(nx * nx + ny * ny + nz * nz);
        return new Vector3d(nx / m, ny / m, nz / m);
    }

    // Velocity of the rotating surface frame at a world position (spin is eastward about +Y).
    public Vector3d getRFrmVel(Vector3d pos)
    {
        if (!rotates || rotationPeriod <= 0) return new Vector3d(0, 0, 0);
        double w = 2 * Math.PI / rotationPeriod;
        Vector3d c = position;
        return new Vector3d(-w * (pos.z - c.z), 0, w * (pos.x - c.x));
    }

    // Host helper: biome name at a point (degrees).
    public string BiomeName(double lat, double lon)
    {
        var a = BiomeMap != null ? BiomeMap.GetAtt(lat * Math.PI / 180.0, lon * Math.PI / 180.0) : null;
        return a != null ? a.name : "";
    }

    // ---- terrain ray (the hook for Physics on layer 15); o, d in world space, d unit length
    internal bool RayTerrain(double ox, double oy, double oz, double dx, double dy, double dz, double maxDist,
                             out double hitT, out Vector3d normal, out int face)
    {
        hitT = 0; normal = new Vector3d(0, 0, 0); face = 0;
        if (terrain == null || pqsController == null) return false;
        Vector3d c = position;
        ox -= c.x; oy -= c.y; oz -= c.z;
        double rOut = Radius + terrain.MaxHeight + 1.0;
        double b = ox * dx + oy * dy + oz * dz, cc = ox * ox + oy * oy + oz * oz - rOut * rOut, disc = b * b - cc;
        if (disc < 0) return false;
        double sq = Math.Sqrt(disc), t0 = Math.Max(0, -b - sq), t1 = Math.Min(maxDist, -b + sq);
        if (t0 > t1) return false;
        double L = 1.0 + terrain.MaxSlope * 1.05;
        double t = t0, f = F(ox, oy, oz, dx, dy, dz, t);
        if (f < 0) return false;                       // starts under the ground: single-sided like a mesh collider
        for (int i = 0; i < 5000; i++)
        {
            if (f < 1e-4) break;
            double tn = t + Math.Max(f / L, 1e-5);
            if (tn > t1) return false;
            double fn = F(ox, oy, oz, dx, dy, dz, tn);
            if (fn < 0)
            {
                double lo = t, hi = tn;
                for (int k = 0; k < 40; k++) { double m = 0.5 * (lo + hi); if (F(ox, oy, oz, dx, dy, dz, m) < 0) hi = m; else lo = m; }
                tn = lo; fn = 0;
            }
            t = tn; f = fn;
            if (i == 4999) return false;
        }
        hitT = t;
        double px = ox + dx * t, py = oy + dy * t, pz = oz + dz * t, r = Math.Sqrt(px * px + py * py + pz * pz);
        px /= r; py /= r; pz /= r;
        normal = TerrainNormalAt(px, py, pz, r);
        double ax = Math.Abs(px), ay = Math.Abs(py), az = Math.Abs(pz);
        face = ax >= ay && ax >= az ? (px > 0 ? 0 : 1) : ay >= az ? (py > 0 ? 2 : 3) : (pz > 0 ? 4 : 5);
        return true;
    }

    double F(double ox, double oy, double oz, double dx, double dy, double dz, double t)
    {
        double x = ox + dx * t, y = oy + dy * t, z = oz + dz * t, r = Math.Sqrt(x * x + y * y + z * z);
        return r - Radius - terrain.Height(x / r, y / r, z / r);
    }
}

// Marks the body that is a star (the mod finds stars through it).
public class Sun : MonoBehaviour
{
    public static Sun Instance;
    public CelestialBody sun;
    void Awake() { Instance = this; }
}

public class PQSSurfaceObject : MonoBehaviour
{
    public virtual string SurfaceObjectName => "";
    public virtual string DisplaySurfaceObjectName => "";
    public virtual Vector3d PlanetRelativePosition => new Vector3d();
}

public class PQS : MonoBehaviour
{
    public double radius;
    public CelestialBody celestialBody;
    public bool isOcean;
    public PQ[] quads = new PQ[0];
    public PQS[] ChildSpheres = new PQS[0];
    public PQSMod[] mods = new PQSMod[0];
    public int modCount;

    // Runs the quad hooks of every enabled mod (in order) over every quad.
    public void RebuildSphere()
    {
        var list = new List<PQSMod>();
        foreach (var m in mods) if (m != null && m.modEnabled) list.Add(m);
        list.Sort((a, b) => a.order.CompareTo(b.order));
        var stack = new List<PQ>();
        foreach (var q in quads) if (q != null) stack.Add(q);
        while (stack.Count > 0)
        {
            var q = stack[stack.Count - 1]; stack.RemoveAt(stack.Count - 1);
            foreach (var m in list) m.OnQuadPreBuild(q);
            foreach (var m in list) m.OnQuadBuilt(q);
            if (q.subNodes != null) foreach (var s in q.subNodes) if (s != null) stack.Add(s);
        }
    }
}

public class PQSMod : MonoBehaviour
{
    public PQS sphere;
    public bool modEnabled = true;
    public int order;
    public virtual void OnSetup() { }
    public virtual void OnQuadPreBuild(PQ quad) { }
    public virtual void OnQuadBuilt(PQ quad) { }
}

public class PQ : MonoBehaviour
{
    public PQ[] subNodes = new PQ[4];
    public MeshRenderer meshRenderer;
    public PQS sphereRoot;
    public Vector3d positionPlanetRelative;
}

public class MapSO : ScriptableObject
{
    public enum MapDepth { Greyscale = 1, HeightAlpha = 2, RGB = 3, RGBA = 4 }
    public MapDepth Depth;
    public Texture2D Map;
    public virtual void CreateMap(MapDepth depth, Texture2D tex) { Depth = depth; Map = tex; }
}

// Biomes are named by a rule on height and latitude (see WorldSystem), not read from a picture.
public class CBAttributeMapSO : MapSO
{
    public class MapAttribute
    {
        public string name;
        public string displayname;
        public Color mapColor;
        public float value;
    }

    public MapAttribute[] Attributes = new MapAttribute[0];
    public CelestialBody body;
    public Func<double, double, double, string> rule;   // (latDeg, lonDeg, height) -> biome name

    // lat, lon in radians, as the game's map lookup takes them.
    public virtual MapAttribute GetAtt(double lat, double lon)
    {
        if (Attributes.Length == 0) return null;
        double la = lat * 180.0 / Math.PI, lo = lon * 180.0 / Math.PI;
        string n = rule != null && body != null ? rule(la, lo, body.TerrainAltitude(la, lo, true)) : null;
        foreach (var a in Attributes) if (a.name == n) return a;
        return Attributes[0];
    }
}
