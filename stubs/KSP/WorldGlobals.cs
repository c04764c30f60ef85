// Stand-in (game): FlightGlobals, FlightCamera, Krakensbane, Orbit and its driver/renderer.
using System;
using System.Collections.Generic;
using UnityEngine;

public class FlightGlobals : MonoBehaviour
{
    public static FlightGlobals fetch;
    static readonly List<CelestialBody> bodies = new List<CelestialBody>();
    static readonly List<Vessel> vessels = new List<Vessel>();
    static readonly List<Vessel> loaded = new List<Vessel>();
    static Vessel active;

    internal static List<CelestialBody> bodyList => bodies;
    // The stand-in system is built on first use if the host has not built it yet.
    public static List<CelestialBody> Bodies { get { if (bodies.Count == 0 || bodies[0] == null) WorldSystem.Create(); return bodies; } }
    // Destroyed vessels drop out of the lists.
    public static List<Vessel> Vessels { get { vessels.RemoveAll(v => v == null); return vessels; } }
    public static List<Vessel> VesselsLoaded { get { loaded.RemoveAll(v => v == null); return loaded; } }
    public static Vessel ActiveVessel => active != null ? active : null;
    public static bool ready => bodies.Count > 0 && bodies[0] != null && ActiveVessel != null;

    // The body whose sphere of influence holds the active vessel; the home body without one.
    public static CelestialBody currentMainBody
    {
        get
        {
            Vessel v = ActiveVessel;
            return v != null ? BodyAt((Vector3d)v.transform.position) : GetHomeBody();
        }
    }

    public static void CreateSystem() => WorldSystem.Create();

    // ---- registration (K-VESSEL calls these)
    public static void AddVessel(Vessel v) { if (v != null && !vessels.Contains(v)) vessels.Add(v); }
    public static void RemoveVessel(Vessel v)
    {
        vessels.Remove(v); loaded.Remove(v);
        if (ReferenceEquals(active, v)) active = null;
    }
    public static void SetVesselLoaded(Vessel v, bool isLoaded)
    {
        if (isLoaded) { AddVessel(v); if (!loaded.Contains(v)) loaded.Add(v); }
        else loaded.Remove(v);
    }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static bool SetActiveVessel(Vessel v)
    {
        if (v == null) return false;
        AddVessel(v);
        active = v;
        return true;
    }
    public static void ForceSetActiveVessel(Vessel v) { SetActiveVessel(v); }

    // ---- bodies
    public static CelestialBody GetHomeBody()
    {
        foreach (var b in Bodies) if (b != null && b.isHomeWorld) return b;
        return null;
    }
    public static string GetHomeBodyName() { var b = GetHomeBody(); return b != null ? b.bodyName : "Kerbin"; }
    public static CelestialBody GetBodyByName(string name)
    {
        foreach (var b in Bodies) if (b != null && (b.bodyName == name || b.name == name)) return b;
        return null;
    }

    // The innermost body whose sphere of influence contains pos (the sun otherwise).
    public static CelestialBody BodyAt(Vector3d pos)
    {
        CelestialBody best = null; double bestSoi = double.MaxValue;
        foreach (var b in bodies)
        {
            if (b == null) continue;
            Vector3d c = b.position;
            double dx = pos.x - c.x, dy = pos.y - c.y, dz = pos.z - c.z, d = Math.Sqrt(dx * dx + dy * dy + dz * dz);
            if (d <= b.sphereOfInfluence && b.sphereOfInfluence < bestSoi) { best = b; bestSoi = b.sphereOfInfluence; }
        }
        return best ?? GetHomeBody();
    }

    // Gravity acceleration of the current main body at a world position.
    public static Vector3d getGeeForceAtPosition(Vector3d pos) => getGeeForceAtPosition(pos, currentMainBody);
    public static Vector3d getGeeForceAtPosition(Vector3d pos, CelestialBody body)
    {
        if (body == null) return new Vector3d(0, 0, 0);
        Vector3d c = body.position;
        double dx = c.x - pos.x, dy = c.y - pos.y, dz = c.z - pos.z, r2 = dx * dx + dy * dy + dz * dz, r = Math.Sqrt(r2);
        if (r <= 0) return new Vector3d(0, 0, 0);
        double g = body.gravParameter / r2 / r;
        return new Vector3d(dx * g, dy * g, dz * g);
    }

    public static double getAltitudeAtPos(Vector3d pos) => getAltitudeAtPos(pos, currentMainBody);
    public static double getAltitudeAtPos(Vector3d pos, CelestialBody body) => body != null ? body.GetAltitude(pos) : 0;

    public static Vector3 getUpAxis(Vector3d pos) => getUpAxis(currentMainBody, pos);
    public static Vector3 getUpAxis(CelestialBody body, Vector3d pos)
    {
        if (body == null) return new Vector3(0, 1, 0);
        Vector3d c = body.position;
        double dx = pos.x - c.x, dy = pos.y - c.y, dz = pos.z - c.z, r = Math.Sqrt(dx * dx + dy * dy + dz * dz);
        return r > 0 ? new Vector3((float)(dx / r), (float)(dy / r), (float)(dz / r)) : new Vector3(0, 1, 0);
    }

    // Host helper: forget every vessel (a new game, or the scene was wiped).
    public static void ClearVessels() { vessels.Clear(); loaded.Clear(); active = null; }
}

// The flight camera: a GameObject with a Camera tagged MainCamera that looks at the active vessel.
public class FlightCamera : MonoBehaviour
{
    public static FlightCamera fetch;
    public Camera mainCamera;
    public float Distance = 25f;       // metres from the target
    public float camPitch = 20f;       // degrees above the local horizon
    public float camHdg;               // degrees, 0 = looking north
    public bool followActiveVessel = true;

    void Awake() { fetch = this; }

    public void SetDistance(float d) { Distance = d; }

    /// <summary>
    /// Unlike the game's camera, which the player turns with the mouse, this one reads no input.
    /// Each frame it sets the position and rotation straight from Distance, camPitch and camHdg.
    /// </summary>
    void LateUpdate()
    {
        Vessel v = FlightGlobals.ActiveVessel;
        if (!followActiveVessel || v == null) return;
        Vector3 target = v.transform.position;
        CelestialBody b = FlightGlobals.currentMainBody;
        Vector3 up = b != null ? FlightGlobals.getUpAxis(b, (Vector3d)target) : new Vector3(0, 1, 0);
        Vector3 north = Vector3.ProjectOnPlane(new Vector3(0, 1, 0), up);
        if (north.sqrMagnitude < 1e-6f) north = Vector3.ProjectOnPlane(new Vector3(0, 0, 1), up);
        north = north.normalized;
        Vector3 look = Quaternion.AngleAxis(camHdg, up) * north;
        Vector3 dir = (look * Mathf.Cos(camPitch * Mathf.Deg2Rad) - up * Mathf.Sin(camPitch * Mathf.Deg2Rad)).normalized;
        transform.position = target - dir * Distance;
        transform.rotation = Quaternion.LookRotation(dir, up);
    }
}

public class Krakensbane : MonoBehaviour
{
    // No floating frame in the stand-in: the frame never moves.
    public static Vector3d GetFrameVelocity() => new Vector3d(0, 0, 0);
    public static Vector3 GetFrameVelocityV3f() => new Vector3(0, 0, 0);
}

// Keplerian orbit from state vectors (the game's frame: Z is the body's pole).
public class Orbit
{
    public double inclination, eccentricity, semiMajorAxis, LAN, argumentOfPeriapsis, meanAnomalyAtEpoch, epoch;
    public CelestialBody referenceBody;
    public Vector3d pos, vel;

    public Orbit() { }
    public Orbit(double inc, double e, double sma, double lan, double argPe, double mEp, double t, CelestialBody body)
    {
        inclination = inc; eccentricity = e; semiMajorAxis = sma; LAN = lan; argumentOfPeriapsis = argPe;
        meanAnomalyAtEpoch = mEp; epoch = t; referenceBody = body;
    }

    /// <summary>
    /// Fills only the six classical elements, the epoch and the raw state vectors. The game's Orbit
    /// also derives values such as the period and the apoapsis and periapsis heights, which this
    /// class lacks.
    /// </summary>
    public void UpdateFromStateVectors(Vector3d position, Vector3d velocity, CelestialBody body, double UT)
    {
        pos = position; vel = velocity; referenceBody = body; epoch = UT;
        double mu = body != null && body.gravParameter > 0 ? body.gravParameter : 1;
        double rx = position.x, ry = position.y, rz = position.z, vx = velocity.x, vy = velocity.y, vz = velocity.z;
        double r = Math.Sqrt(rx * rx + ry * ry + rz * rz), v2 = vx * vx + vy * vy + vz * vz;
        if (r <= 0) return;
        double hx = ry * vz - rz * vy, hy = rz * vx - rx * vz, hz = rx * vy - ry * vx, h = Math.Sqrt(hx * hx + hy * hy + hz * hz);
        double rv = rx * vx + ry * vy + rz * vz;
        double ex = ((v2 - mu / r) * rx - rv * vx) / mu, ey = ((v2 - mu / r) * ry - rv * vy) / mu, ez = ((v2 - mu / r) * rz - rv * vz) / mu;
        double e = Math.Sqrt(ex * ex + ey * ey + ez * ez);
        double energy = v2 / 2 - mu / r;
        semiMajorAxis = Math.Abs(energy) < 1e-12 ? double.PositiveInfinity : -mu / (2 * energy);
        eccentricity = e;
        const double D = 180.0 / Math.PI;
        inclination = h > 0 ? Math.Acos(Math.Max(-1, Math.Min(1, hz / h))) * D : 0;
        double nx = -hy, ny = hx, n = Math.Sqrt(nx * nx + ny * ny);
        LAN = n > 1e-9 ? (Math.Atan2(ny, nx) * D + 360) % 360 : 0;
        double bx = n > 1e-9 ? nx / n : 1, by = n > 1e-9 ? ny / n : 0;   // line of nodes (x axis when equatorial)
        double argPe = 0, nu;
        if (e > 1e-9)
        {
            argPe = Angle(bx, by, 0, ex, ey, ez, hx, hy, hz);
            nu = Angle(ex / e, ey / e, ez / e, rx, ry, rz, hx, hy, hz);
        }
        else nu = Angle(bx, by, 0, rx, ry, rz, hx, hy, hz);
        argumentOfPeriapsis = argPe * D;
        if (e < 1)
        {
            double E = 2 * Math.Atan(Math.Sqrt((1 - e) / (1 + e)) * Math.Tan(nu / 2));
            meanAnomalyAtEpoch = E - e * Math.Sin(E);
        }
        else
        {
            double t = Math.Sqrt((e - 1) / (e + 1)) * Math.Tan(nu / 2);
            double F = 0.5 * Math.Log((1 + t) / (1 - t));
            meanAnomalyAtEpoch = e * Math.Sinh(F) - F;
        }
    }

    // Angle from a to b (radians, 0..2pi) turning about the axis h.
    static double Angle(double ax, double ay, double az, double bx, double by, double bz, double hx, double hy, double hz)
    {
        double cx = ay * bz - az * by, cy = az * bx - ax * bz, cz = ax * by - ay * bx;
        double s = Math.Sqrt(cx * cx + cy * cy + cz * cz) * Math.Sign(cx * hx + cy * hy + cz * hz);
        double a = Math.Atan2(s, ax * bx + ay * by + az * bz);
        return a < 0 ? a + 2 * Math.PI : a;
    }
}

public class OrbitDriver : MonoBehaviour
{
    public Orbit orbit = new Orbit();
    public Vessel vessel;
    public CelestialBody celestialBody;
    public CelestialBody referenceBody => orbit != null ? orbit.referenceBody : null;
}

public class OrbitRendererBase : MonoBehaviour
{
    public enum DrawMode { OFF, REDRAW_ONLY, REDRAW_AND_FOLLOW, REDRAW_AND_RECALCULATE }
    public enum DrawIcons { NONE, ALL, OBJ, OBJ_PE_AP }
    public DrawMode drawMode = DrawMode.REDRAW_AND_RECALCULATE;
    public DrawIcons drawIcons = DrawIcons.ALL;
}

public class OrbitRenderer : OrbitRendererBase { }
