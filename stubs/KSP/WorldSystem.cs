// Stand-in (game): the stand-in solar system (Sun, Kerbin, Mun, Laythe) and the terrain ray hook for Physics.
using System;
using UnityEngine;

public static class WorldSystem
{
    // The launch site (the space centre's coordinates): Kerbin's centre sits so that sea level there is the world
    // origin, where floats are most precise, and Kerbin's terrain is turned so the site is low land by the sea.
    public const double SiteLatitude = -0.0972, SiteLongitude = -74.5577;
    public static readonly Vector3d KerbinCentre = Centre(600000, SiteLatitude, SiteLongitude);
    public const double SunDistance = 13599840256;

    static readonly double[] KerbinTerms = {
        -0.316, -2.588, 0.447, 0.082, 1494.1,   0.938, 1.846, 2.253, 4.649, 2256.1,   2.075, 0.176, 0.799, 5.912, 2005.9,
        -6.414, -2.93, 1.521, 4.259, 541.6,   -4.339, 7.272, -0.44, 3.023, 673.7,   6.37, -2.962, 1.738, 0.294, 485.1,
        -15.773, 2.683, 29.938, 4.702, 294.6,   -43.839, -17.078, 11.884, 2.136, 313.6,
        44.792, -186.086, -181.77, 0.491, 23.7,   -112.377, -313.641, 112.196, 2.863, 28.6,
        761.579, -1040.18, -173.055, 5.307, 4.4,   1683.896, -164.354, -41.888, 3.01, 4.4 };
    static readonly double[] MunTerms = {
        -0.279, 0.35, 2.484, 3.191, 1894.4,   -2.673, 0.101, 1.101, 0.591, 1587.7,   0.79, 0.593, -1.758, 3.32, 1324.3,
        -0.96, -1.583, 9.116, 4.023, 599.9,   6.563, -1.724, -8.962, 6.256, 722.5,   4.486, -3.987, -5.835, 0.441, 695.9,
        -12.974, 45.146, -14.783, 5.324, 175.1,   11.322, 24.357, -20.134, 2.09, 319.6,
        -258.057, 47.473, -42.093, 4.598, 23.4,   92.588, -247.064, -51.053, 1.695, 38.5,
        -1006.302, -367.768, 1232.709, 0.63, 6.5,   -879.404, -741.297, 836.265, 1.862, 3.7 };
    static readonly double[] LaytheTerms = {
        -2.373, 0.401, -1.178, 3.931, 1330.8,   2.001, -0.141, 0.827, 3.989, 2197.5,   0.162, 1.684, 1.196, 4.764, 1898.4,
        -0.627, 5.038, 8.722, 5.787, 562.2,   4.703, -7.389, 0.269, 2.205, 630.6,   2.047, 9.82, 4.421, 5.381, 776.8,
        18.506, -25.002, 28.701, 1.79, 184.5,   23.88, -7.113, -27.744, 4.83, 305.9,
        172.884, -133.791, 301.467, 3.176, 39.0,   -97.971, -217.752, 51.352, 1.24, 28.3,
        1475.593, -454.63, -147.278, 4.046, 5.3,   198.455, 402.282, 1475.567, 2.709, 5.7 };

    static GameObject root;

    // Idempotent: builds the system once (again only after everything was destroyed).
    public static void Create()
    {
        var list = FlightGlobals.bodyList;
        if (root != null && list.Count > 0 && list[0] != null)
        {
            Physics.terrainRaycaster = TerrainRay;
            Physics.gravityAt = p => (Vector3)FlightGlobals.getGeeForceAtPosition(p);
            return;
        }
        if (building) return;
        building = true;
        try { Build(list); } finally { building = false; }
    }

    static bool building;

    static void Build(System.Collections.Generic.List<CelestialBody> list)
    {
        list.Clear();
        FlightGlobals.ClearVessels();
        root = new GameObject("PSystem");
        UnityEngine.Object.DontDestroyOnLoad(root);
        var fg = new GameObject("FlightGlobals");
        fg.transform.SetParent(root.transform, false);
        FlightGlobals.fetch = fg.AddComponent<FlightGlobals>();

        CelestialBody sun = Body("Sun", null, new Vector3d(0, 0, 0), 261600000, 1.1723328e18, 432000, 432000, 1e12, null, 0, false, false, 0);
        sun.gameObject.AddComponent<Sun>().sun = sun;
        Sun.Instance = sun.GetComponent<Sun>();

        // Kerbin's sphere of influence here is 1000 km, far smaller than in the game.
        // FlightGlobals.BodyAt therefore hands a point farther out to the Sun, unless the point
        // lies inside the Mun's or Laythe's sphere.
        CelestialBody kerbin = Body("Kerbin", sun, KerbinCentre, 600000, 3.5316e12, 21549.425, 21600, 1000000,
            TurnLongitude(KerbinTerms, -SiteLongitude), 250, true, true, 101.325);
        kerbin.isHomeWorld = true; kerbin.atmosphereDepth = 70000;
        // Unlike the game, where Kerbin orbits the Sun, every planet and moon here keeps a fixed
        // centre in world space. Only the Sun moves: it circles Kerbin westward once per solar
        // day, so day and night still pass over a still surface.
        sun.positionFunc = () => SunPosition(kerbin);
        sun.transform.position = (Vector3)sun.position;
        Biomes(kerbin, KerbinBiome, "Water", "Shores", "Grasslands", "Highlands", "Mountains", "Deserts", "Tundra", "IceCaps");

        // The Mun sits at a fixed point 2000 km up the +Y axis. In the game it orbits Kerbin much
        // farther out.
        CelestialBody mun = Body("Mun", kerbin, new Vector3d(0, 2000000, 0), 200000, 6.5138398e10, 138984.38, 141115.4, 600000,
            MunTerms, 0, false, false, 0);
        Biomes(mun, MunBiome, "Midlands", "Highlands", "Lowlands", "Poles");

        // Laythe is a direct child of the Sun here, with a fixed centre 2500 km down the −Y axis.
        // In the game it is a moon of Jool.
        CelestialBody laythe = Body("Laythe", sun, new Vector3d(0, -2500000, 0), 500000, 1.962e12, 52980.879, 53007.7, 800000,
            LaytheTerms, -300, true, true, 60.795);
        laythe.atmosphereDepth = 50000;
        Biomes(laythe, LaytheBiome, "Water", "Shallows", "Dunes", "Peaks", "Poles");

        for (int i = 0; i < list.Count; i++) list[i].flightGlobalsIndex = i;
        Planetarium.fetch.Sun = sun;
        Planetarium.fetch.Home = kerbin;

        var camGo = new GameObject("FlightCamera");
        UnityEngine.Object.DontDestroyOnLoad(camGo);
        camGo.tag = "MainCamera";
        Camera cam = camGo.AddComponent<Camera>();
        Vector3 up = kerbin.GetSurfaceNVector(SiteLatitude, SiteLongitude);   // above the site, a little south
        camGo.transform.position = (Vector3)kerbin.GetWorldSurfacePosition(SiteLatitude - 0.0025, SiteLongitude, 90);
        camGo.transform.rotation = Quaternion.LookRotation(Vector3.ProjectOnPlane(new Vector3(0, 1, 0), up) - up * 0.3f, up);
        FlightCamera fc = camGo.AddComponent<FlightCamera>();
        fc.mainCamera = cam;
        FlightCamera.fetch = fc;

        Physics.terrainRaycaster = TerrainRay;
        Physics.gravityAt = p => (Vector3)FlightGlobals.getGeeForceAtPosition(p);
    }

    // The sun circles the home body's axis once a solar day, westward; at UT 0 it stands 45 deg east of the site.
    static Vector3d SunPosition(CelestialBody home)
    {
        double ut = Planetarium.GetUniversalTime();
        double lon = SiteLongitude + 45.0 - 360.0 * ut / home.solarDayLength;
        Vector3d n = home.GetRelSurfaceNVector(0, lon), c = home.position;
        return new Vector3d(c.x + n.x * SunDistance, c.y + n.y * SunDistance, c.z + n.z * SunDistance);
    }

    static Vector3d Centre(double radius, double lat, double lon)
    {
        double la = lat * Math.PI / 180, lo = lon * Math.PI / 180;
        return new Vector3d(-radius * Math.Cos(la) * Math.Cos(lo), -radius * Math.Sin(la), -radius * Math.Cos(la) * Math.Sin(lo));
    }

    // The same height field turned about the pole: h'(lat, lon) = h(lat, lon + deg).
    static double[] TurnLongitude(double[] terms, double deg)
    {
        double c = Math.Cos(deg * Math.PI / 180), s = Math.Sin(deg * Math.PI / 180);
        var t = (double[])terms.Clone();
        for (int i = 0; i < t.Length; i += 5) { t[i] = terms[i] * c + terms[i + 2] * s; t[i + 2] = -terms[i] * s + terms[i + 2] * c; }
        return t;
    }

    static CelestialBody Body(string name, CelestialBody parent, Vector3d centre, double radius, double gm, double rot,
                              double solarDay, double soi, double[] terms, double offset, bool ocean, bool atmo, double kPa)
    {
        var go = new GameObject(name);
        go.transform.SetParent(root.transform, false);
        go.transform.position = (Vector3)centre;
        var b = go.AddComponent<CelestialBody>();
        b.bodyName = name; b.displayName = name + "^N";
        b.centre = centre; b.Radius = radius; b.gravParameter = gm; b.GeeASL = gm / (radius * radius) / 9.80665;
        b.rotationPeriod = rot; b.solarDayLength = solarDay; b.sphereOfInfluence = soi;
        b.referenceBody = parent ?? b;
        if (parent != null) parent.orbitingBodies.Add(b);
        b.ocean = ocean; b.atmosphere = atmo; b.atmosphereContainsOxygen = atmo; b.atmospherePressureSeaLevel = kPa;
        b.bodyTransform = go.transform;
        if (terms != null)
        {
            b.terrain = new TerrainShape(radius, offset, terms);
            b.pqsController = Sphere(b, go.transform, name, false);
            if (ocean) b.pqsController.ChildSpheres = new[] { Sphere(b, b.pqsController.transform, name + "Ocean", true) };
        }
        FlightGlobals.bodyList.Add(b);
        return b;
    }

    static readonly Vector3d[] Faces = {
        new Vector3d(1, 0, 0), new Vector3d(-1, 0, 0), new Vector3d(0, 1, 0),
        new Vector3d(0, -1, 0), new Vector3d(0, 0, 1), new Vector3d(0, 0, -1) };

    static PQS Sphere(CelestialBody b, Transform parent, string name, bool isOcean)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.position = (Vector3)b.centre;
        var pqs = go.AddComponent<PQS>();
        pqs.radius = b.Radius; pqs.celestialBody = b; pqs.isOcean = isOcean;
        pqs.quads = new PQ[6];
        for (int i = 0; i < 6; i++)
        {
            var qgo = new GameObject(name + " quad " + i);
            qgo.transform.SetParent(go.transform, false);
            var q = qgo.AddComponent<PQ>();
            q.sphereRoot = pqs;
            q.positionPlanetRelative = Faces[i];
            q.meshRenderer = qgo.AddComponent<MeshRenderer>();
            if (!isOcean) { qgo.layer = 15; qgo.AddComponent<MeshCollider>(); }
            pqs.quads[i] = q;
        }
        return pqs;
    }

    static void Biomes(CelestialBody b, Func<double, double, double, string> rule, params string[] names)
    {
        var map = ScriptableObject.CreateInstance<CBAttributeMapSO>();
        map.body = b; map.rule = rule;
        map.Attributes = new CBAttributeMapSO.MapAttribute[names.Length];
        for (int i = 0; i < names.Length; i++)
        {
            string d = names[i] == "IceCaps" ? "Ice Caps" : names[i];
            float k = (i + 1f) / names.Length;
            map.Attributes[i] = new CBAttributeMapSO.MapAttribute { name = names[i], displayname = d, value = k, mapColor = new Color(k, 1f - k, 0.5f, 1f) };
        }
        b.BiomeMap = map;
    }

    // ---- biome rules: (latitude deg, longitude deg, terrain height m) -> name
    static string KerbinBiome(double lat, double lon, double h)
    {
        if (h < -60) return "Water";
        if (h < 25) return "Shores";
        if (Math.Abs(lat) > 70) return "IceCaps";
        if (h > 3800) return "Mountains";
        if (h > 2000) return "Highlands";
        if (Math.Abs(lat) > 50) return "Tundra";
        if (Math.Abs(lat) < 25 && Math.Sin(3 * lon * Math.PI / 180 + 4) > 0.6) return "Deserts";
        return "Grasslands";
    }

    static string MunBiome(double lat, double lon, double h)
    {
        if (Math.Abs(lat) > 75) return "Poles";
        if (h > 1500) return "Highlands";
        if (h < -1500) return "Lowlands";
        return "Midlands";
    }

    static string LaytheBiome(double lat, double lon, double h)
    {
        if (Math.Abs(lat) > 75) return "Poles";
        if (h < -100) return "Water";
        if (h < 0) return "Shallows";
        if (h < 400) return "Dunes";
        return "Peaks";
    }

    // ---- Physics hook: rays meet the terrain of every body (layer 15); the nearest hit wins.
    static bool TerrainRay(Ray ray, float maxDistance, out RaycastHit hit)
    {
        hit = default(RaycastHit);
        Vector3 o = ray.origin, d = ray.direction;
        double dx = d.x, dy = d.y, dz = d.z, m = Math.Sqrt(dx * dx + dy * dy + dz * dz);
        if (m <= 0) return false;
        dx /= m; dy /= m; dz /= m;
        double best = double.MaxValue; bool any = false;
        foreach (var b in FlightGlobals.bodyList)
        {
            if (b == null || b.pqsController == null || !b.pqsController.gameObject.activeInHierarchy) continue;
            if (!b.RayTerrain(o.x, o.y, o.z, dx, dy, dz, maxDistance, out double t, out Vector3d n, out int face) || t >= best) continue;
            PQ q = b.pqsController.quads[face];
            Collider col = q != null ? q.GetComponent<Collider>() : null;
            var p = new Vector3((float)(o.x + dx * t), (float)(o.y + dy * t), (float)(o.z + dz * t));
            hit = new RaycastHit(p, new Vector3((float)n.x, (float)n.y, (float)n.z), (float)t, col);
            best = t; any = true;
        }
        return any;
    }
}
