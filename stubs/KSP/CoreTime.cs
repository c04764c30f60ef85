// Stand-in (game): game time (Planetarium UT, TimeWarp, TimingManager), flight-scene flags, FinePrint waypoints, the space centre.
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

/// <summary>
/// Game time, warp and flight-scene state are static fields that the host sets directly.
/// TimingManager runs registered callbacks stage by stage, in the enum's order, from one hidden
/// GameObject created on the first Add. The waypoint list lives on a manager that exists only while
/// HighLogic.CurrentGame is set.
/// </summary>
public class Planetarium
{
    /// Always present; K-WORLD sets Sun.
    public static Planetarium fetch = new Planetarium();

    public CelestialBody Sun;
    public CelestialBody Home;
    /// Universal time in seconds (host: GameHost advances it with frames × TimeWarp rate).
    public double time;

    public static double GetUniversalTime() { return fetch.time; }
    public static void SetUniversalTime(double t) { fetch.time = t; }
}

public class TimeWarp
{
    public enum Modes { HIGH, LOW }

    public static float[] warpRates = { 1f, 5f, 10f, 50f, 100f, 1000f, 10000f, 100000f };
    public static int CurrentRateIndex { get; private set; }
    public static Modes WarpMode = Modes.HIGH;

    public static float CurrentRate => warpRates[Mathf.Clamp(CurrentRateIndex, 0, warpRates.Length - 1)];
    public static float deltaTime => Time.deltaTime;
    public static float fixedDeltaTime => Time.fixedDeltaTime;

    /// <summary>
    /// instant is ignored and no altitude or situation limit is checked. The index is clamped into
    /// warpRates and applied at once, and the call returns true even when nothing changed, whereas
    /// the game can refuse a rate or ease into it.
    /// </summary>
    public static bool SetRate(int rateIndex, bool instant, bool postScreenMessage = true)
    {
        int i = Mathf.Clamp(rateIndex, 0, warpRates.Length - 1);
        if (i == CurrentRateIndex) return true;
        CurrentRateIndex = i;
        if (postScreenMessage) ScreenMessages.PostScreenMessage("Warp " + CurrentRate.ToString(CultureInfo.InvariantCulture) + "x", 1f, ScreenMessageStyle.UPPER_CENTER);
        return true;
    }
}

/// Callbacks run each physics frame by stage (driven by a hidden behaviour that follows the frame loop).
public class TimingManager : MonoBehaviour
{
    public enum TimingStage { ObscenelyEarly, Early, Precalc, Earlyish, Normal, FashionablyLate, FlightIntegrator, Late, BetterLateThanNever }

    static readonly SortedDictionary<TimingStage, List<Callback>> fixedUpdate = new SortedDictionary<TimingStage, List<Callback>>();
    static readonly SortedDictionary<TimingStage, List<Callback>> update = new SortedDictionary<TimingStage, List<Callback>>();
    static TimingManager driver;

    static void Ensure()
    {
        if (driver != null) return;
        var go = new GameObject("TimingManager");
        DontDestroyOnLoad(go);
        driver = go.AddComponent<TimingManager>();
    }

    static void Add(SortedDictionary<TimingStage, List<Callback>> d, TimingStage s, Callback c)
    {
        List<Callback> l;
        if (!d.TryGetValue(s, out l)) d[s] = l = new List<Callback>();
        if (!l.Contains(c)) l.Add(c);
        Ensure();
    }

    public static void Reset() { fixedUpdate.Clear(); update.Clear(); driver = null; }

    public static void FixedUpdateAdd(TimingStage stage, Callback c) { Add(fixedUpdate, stage, c); }
    public static void FixedUpdateRemove(TimingStage stage, Callback c) { List<Callback> l; if (fixedUpdate.TryGetValue(stage, out l)) l.Remove(c); }
    public static void UpdateAdd(TimingStage stage, Callback c) { Add(update, stage, c); }
    public static void UpdateRemove(TimingStage stage, Callback c) { List<Callback> l; if (update.TryGetValue(stage, out l)) l.Remove(c); }

    static void Run(SortedDictionary<TimingStage, List<Callback>> d)
    {
        foreach (var l in d.Values)
            foreach (Callback c in l.ToArray())
            {
                // A callback of a destroyed behaviour is dropped.
                var o = c.Target as UnityEngine.Object;
                if (c.Target is UnityEngine.Object && o == null) { l.Remove(c); continue; }
                try { c(); } catch (Exception e) { Debug.LogException(e); }
            }
    }

    void FixedUpdate() { if (driver == this) Run(fixedUpdate); }
    void Update() { if (driver == this) Run(update); }
}

public static class FlightDriver
{
    public static bool Pause;
    /// <summary>
    /// Only the flag is set and displayMessage is ignored; nothing here stops physics or time,
    /// unlike the game's pause.
    /// </summary>
    public static void SetPause(bool pause, bool displayMessage = true) { Pause = pause; }
}

public static class MapView
{
    public static bool MapIsEnabled;
    public static void EnterMapView() { MapIsEnabled = true; }
    public static void ExitMapView() { MapIsEnabled = false; }
}

/// A part's collision helper (plain: keeps enabled).
public class CollisionEnhancer : MonoBehaviour { }

/// The space centre's site on the home body (K-WORLD or the host may set Instance and the coordinates).
public class SpaceCenter
{
    public static SpaceCenter Instance;
    public double Latitude;
    public double Longitude;
    public double AreaRadius = 3000;
}

namespace FinePrint
{
    public class Waypoint
    {
        public string celestialName;
        public double latitude, longitude, altitude, height;
        public string name;
        public string id;
        public int seed;
        public int index;
        public bool isOnSurface, isNavigatable, isCustom, isExplored, isClustered;
        public bool visible = true;
        public Guid navigationId;
        public Color color = new Color(1f, 1f, 1f, 1f);

        public void Save(ConfigNode n)
        {
            n.AddValue("celestialName", celestialName); n.AddValue("latitude", latitude); n.AddValue("longitude", longitude);
            n.AddValue("altitude", altitude); n.AddValue("height", height); n.AddValue("name", name); n.AddValue("id", id);
            n.AddValue("seed", seed); n.AddValue("index", index); n.AddValue("isOnSurface", isOnSurface);
            n.AddValue("isNavigatable", isNavigatable); n.AddValue("isCustom", isCustom); n.AddValue("isExplored", isExplored);
            n.AddValue("visible", visible); n.AddValue("navigationId", navigationId.ToString());
        }

        public static Waypoint Load(ConfigNode n)
        {
            var w = new Waypoint();
            n.TryGetValue("celestialName", ref w.celestialName); n.TryGetValue("latitude", ref w.latitude); n.TryGetValue("longitude", ref w.longitude);
            n.TryGetValue("altitude", ref w.altitude); n.TryGetValue("height", ref w.height); n.TryGetValue("name", ref w.name); n.TryGetValue("id", ref w.id);
            n.TryGetValue("seed", ref w.seed); n.TryGetValue("index", ref w.index); n.TryGetValue("isOnSurface", ref w.isOnSurface);
            n.TryGetValue("isNavigatable", ref w.isNavigatable); n.TryGetValue("isCustom", ref w.isCustom); n.TryGetValue("isExplored", ref w.isExplored);
            n.TryGetValue("visible", ref w.visible); n.TryGetValue("navigationId", ref w.navigationId);
            return w;
        }
    }

    /// The waypoints of the current game (kept in the save by GameHost under WAYPOINTS).
    public class WaypointManager
    {
        static WaypointManager instance;
        public List<Waypoint> Waypoints = new List<Waypoint>();

        /// Null when no game is running, as in a menu.
        public static WaypointManager Instance()
        {
            if (HighLogic.CurrentGame == null) return null;
            return instance ?? (instance = new WaypointManager());
        }

        public static void AddWaypoint(Waypoint w)
        {
            WaypointManager m = Instance();
            if (m == null || w == null) return;
            w.index = m.Waypoints.Count;
            m.Waypoints.Add(w);
            ShownText.Print("Waypoint", w.name + " on " + w.celestialName + " at " + w.latitude.ToString("F3", CultureInfo.InvariantCulture) + ", " + w.longitude.ToString("F3", CultureInfo.InvariantCulture));
        }

        public static void RemoveWaypoint(Waypoint w) { if (instance != null) instance.Waypoints.Remove(w); }

        public static void Reset() { instance = null; }

        public static void Save(ConfigNode game)
        {
            if (instance == null) return;
            ConfigNode n = game.AddNode("WAYPOINTS");
            foreach (Waypoint w in instance.Waypoints) w.Save(n.AddNode("WAYPOINT"));
        }

        public static void Load(ConfigNode game)
        {
            instance = new WaypointManager();
            ConfigNode n = game.GetNode("WAYPOINTS");
            if (n != null) foreach (ConfigNode w in n.GetNodes("WAYPOINT")) instance.Waypoints.Add(Waypoint.Load(w));
        }
    }
}
