// Stand-in (game): the running game (HighLogic, Game, FlightState), scenes with their add-ons and scenario modules, saves.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

public class FlightState
{
    public List<ProtoVessel> protoVessels = new List<ProtoVessel>();
    public double universalTime;
    public int activeVesselIdx = -1;
}

public class Game
{
    public enum Modes { SANDBOX, CAREER, SCENARIO, SCENARIO_NON_RESUMABLE, SCIENCE_SANDBOX, MISSION, MISSION_BUILDER }

    public string Title = "";
    public Modes Mode = Modes.CAREER;
    public GameScenes startScene = GameScenes.SPACECENTER;
    public FlightState flightState = new FlightState();
    public KerbalRoster CrewRoster;
    /// The saved nodes of the scenario modules (SCENARIO, with name = the module's class name), kept across scenes.
    public List<ConfigNode> scenarios = new List<ConfigNode>();

    public double UniversalTime => Planetarium.GetUniversalTime();

    public ConfigNode ScenarioNode(string moduleName)
    {
        return scenarios.FirstOrDefault(n => n.GetValue("name") == moduleName);
    }

    public void SetScenarioNode(ConfigNode node)
    {
        string n = node.GetValue("name");
        int i = scenarios.FindIndex(s => s.GetValue("name") == n);
        if (i >= 0) scenarios[i] = node; else scenarios.Add(node);
    }

    /// Adds a vessel from its VESSEL node to the flight state (and to the scene in flight).
    public ProtoVessel AddVessel(ConfigNode vesselNode)
    {
        ProtoVessel pv = GamePersistence.VesselFromNode(vesselNode, this);
        if (pv == null) return null;
        flightState.protoVessels.Add(pv);
        if (HighLogic.LoadedSceneIsFlight && HighLogic.CurrentGame == this) pv.Load(flightState);
        return pv;
    }

    public ConfigNode Save()
    {
        var g = new ConfigNode("GAME");
        // The version saved here is always this fixed text in this stub, unlike KSP, which writes
        // the running game's version number.
        g.AddValue("version", "stand-in");
        g.AddValue("Title", Title);
        g.AddValue("Mode", Mode);
        g.AddValue("scene", (int)HighLogic.LoadedScene);
        g.AddValue("UT", Planetarium.GetUniversalTime());
        foreach (ConfigNode s in scenarios) g.AddNode(s.CreateCopy());
        ConfigNode fs = g.AddNode("FLIGHTSTATE");
        fs.AddValue("UT", Planetarium.GetUniversalTime());
        fs.AddValue("activeVessel", flightState.activeVesselIdx);
        GamePersistence.SaveVessels(this, fs);
        if (CrewRoster != null) GamePersistence.SaveRoster(CrewRoster, g.AddNode("ROSTER"));
        FinePrint.WaypointManager.Save(g);
        return g;
    }

    public static Game Load(ConfigNode g)
    {
        var game = new Game();
        g.TryGetValue("Title", ref game.Title);
        g.TryGetValue("Mode", ref game.Mode);
        double ut = 0;
        g.TryGetValue("UT", ref ut);
        Planetarium.SetUniversalTime(ut);
        game.flightState.universalTime = ut;
        foreach (ConfigNode s in g.GetNodes("SCENARIO")) game.scenarios.Add(s.CreateCopy());
        ConfigNode r = g.GetNode("ROSTER");
        game.CrewRoster = r != null ? GamePersistence.LoadRoster(r, game) : GamePersistence.NewRoster(game);
        ConfigNode fs = g.GetNode("FLIGHTSTATE");
        if (fs != null)
        {
            fs.TryGetValue("activeVessel", ref game.flightState.activeVesselIdx);
            foreach (ConfigNode v in fs.GetNodes("VESSEL"))
            {
                ProtoVessel pv = GamePersistence.VesselFromNode(v, game);
                if (pv != null) game.flightState.protoVessels.Add(pv);
            }
        }
        FinePrint.WaypointManager.Load(g);
        return game;
    }
}

/// Where the game meets vessels and crew (K-VESSEL's ProtoVessel and KerbalRoster) when it saves and loads.
public static class GamePersistence
{
    public static ProtoVessel VesselFromNode(ConfigNode node, Game game) { return new ProtoVessel(node, game); }

    public static void SaveVessels(Game game, ConfigNode flightState)
    {
        VesselHost.RefreshAll();
        Vessel active = FlightGlobals.ActiveVessel;
        if (active != null && active.protoVessel != null) game.flightState.activeVesselIdx = game.flightState.protoVessels.IndexOf(active.protoVessel);
        flightState.SetValue("activeVessel", game.flightState.activeVesselIdx);
        foreach (ProtoVessel pv in game.flightState.protoVessels)
        {
            if (pv == null) continue;
            pv.Save(flightState.AddNode("VESSEL"));
        }
    }

    public static KerbalRoster NewRoster(Game game) { return KerbalRoster.GenerateInitialCrewRoster(); }
    public static void SaveRoster(KerbalRoster roster, ConfigNode node) { roster.Save(node); }
    public static KerbalRoster LoadRoster(ConfigNode node, Game game) { return new KerbalRoster(node); }

    /// Writes the current game to a file (the game's cfg syntax); fires onGameStateSave with the GAME node first.
    public static string SaveGame(string file)
    {
        Game g = HighLogic.CurrentGame;
        if (g == null) return null;
        HighLogic.SaveScenarios();
        ConfigNode gameNode = g.Save();
        GameEvents.onGameStateSave.Fire(gameNode);
        var root = new ConfigNode("root");
        root.AddNode(gameNode);
        string path = SavePath(file);
        root.Save(path);
        GameEvents.onGameStateSaved.Fire(g);
        Console.WriteLine("[Game] saved " + path);
        return path;
    }

    public static Game LoadGame(string file)
    {
        string path = SavePath(file);
        ConfigNode root = ConfigNode.Load(path);
        ConfigNode g = root != null ? root.GetNode("GAME") : null;
        if (g == null) { Console.WriteLine("[Game] no save " + path); return null; }
        GameEvents.onGameStateLoad.Fire(g);
        Game game = Game.Load(g);
        Console.WriteLine("[Game] loaded " + path);
        return game;
    }

    public static string SavePath(string file)
    {
        if (string.IsNullOrEmpty(file)) file = "persistent";
        if (!Path.HasExtension(file)) file += ".sfs";
        // A relative name goes straight under saves in this stub, with HighLogic.SaveFolder
        // ignored, unlike KSP, which keeps each save in its own folder under saves.
        return Path.IsPathRooted(file) ? file : Path.Combine(KSPUtil.ApplicationRootPath, "saves", file);
    }
}

/// The base of scenario modules: created per scene by the game, loaded from and saved to the game's SCENARIO nodes.
public class ScenarioModule : MonoBehaviour
{
    public virtual void OnAwake() { }
    public virtual void OnLoad(ConfigNode node) { }
    public virtual void OnSave(ConfigNode node) { }
    public void Load(ConfigNode node) { OnLoad(node); }
    public void Save(ConfigNode node) { OnSave(node); }
}

/// Holds the scenario modules of the open scene.
public class ScenarioRunner : MonoBehaviour
{
    public static ScenarioRunner Instance { get; private set; }
    readonly List<ScenarioModule> modules = new List<ScenarioModule>();

    public static List<ScenarioModule> GetLoadedModules() { return Instance != null ? Instance.modules.Where(m => m != null).ToList() : new List<ScenarioModule>(); }
    public static T GetModule<T>() where T : ScenarioModule { return GetLoadedModules().OfType<T>().FirstOrDefault(); }

    internal static ScenarioRunner Create()
    {
        var go = new GameObject("ScenarioRunner");
        Instance = go.AddComponent<ScenarioRunner>();
        return Instance;
    }

    /// The modules stop belonging to a game (a new or loaded game replaces it): nothing of them is saved any more.
    internal static void Detach() { if (Instance != null) Instance.modules.Clear(); Instance = null; }

    internal ScenarioModule AddModule(Type t, ConfigNode node)
    {
        var m = (ScenarioModule)gameObject.AddComponent(t);
        modules.Add(m);
        try { m.OnAwake(); } catch (Exception e) { Debug.LogException(e); }
        try { m.OnLoad(node); } catch (Exception e) { Debug.LogException(e); }
        return m;
    }
}

public static class HighLogic
{
    public static GameScenes LoadedScene { get; private set; } = GameScenes.LOADING;
    public static bool LoadedSceneIsFlight => LoadedScene == GameScenes.FLIGHT;
    public static bool LoadedSceneIsEditor => LoadedScene == GameScenes.EDITOR;
    public static bool LoadedSceneIsGame => LoadedScene == GameScenes.SPACECENTER || LoadedScene == GameScenes.FLIGHT || LoadedScene == GameScenes.TRACKSTATION || LoadedScene == GameScenes.EDITOR;
    public static bool LoadedSceneHasPlanetarium => LoadedScene == GameScenes.SPACECENTER || LoadedScene == GameScenes.FLIGHT || LoadedScene == GameScenes.TRACKSTATION;

    public static Game CurrentGame;
    public static string SaveFolder = "default";

    static GUISkin skin;
    public static GUISkin Skin { get { return skin ?? (skin = GUI.skin); } set { skin = value; } }
    public static UISkinDef UISkin = new UISkinDef();

    // ---- add-ons ----
    const int Instantly = -2;
    static readonly HashSet<Type> onceCreated = new HashSet<Type>();

    static bool AddonRunsIn(KSPAddon.Startup s, GameScenes scene)
    {
        switch ((int)s)
        {
            case -5: return scene == GameScenes.SPACECENTER || scene == GameScenes.FLIGHT || scene == GameScenes.TRACKSTATION || scene == GameScenes.EDITOR;
            case -3: return scene == GameScenes.FLIGHT || scene == GameScenes.SPACECENTER;
            case -1: return scene != GameScenes.LOADING;
            case Instantly: return scene == GameScenes.LOADING;
            case 2: return scene == GameScenes.MAINMENU;
            case 5: return scene == GameScenes.SPACECENTER;
            case 6: return scene == GameScenes.TRACKSTATION;
            case 7: return scene == GameScenes.FLIGHT;
            case 8: return scene == GameScenes.EDITOR;
            default: return false;
        }
    }

    /// Creates the [KSPAddon] add-ons of a scene (GameScenes.LOADING = the "Instantly" ones), each on its own object.
    public static void CreateAddons(GameScenes scene)
    {
        foreach (Type t in AssemblyLoader.AllTypes())
        {
            if (t.IsAbstract || !typeof(MonoBehaviour).IsAssignableFrom(t)) continue;
            var a = (KSPAddon)Attribute.GetCustomAttribute(t, typeof(KSPAddon), false);
            if (a == null || !AddonRunsIn(a.startup, scene)) continue;
            if (a.once && !onceCreated.Add(t)) continue;
            try { new GameObject(t.Name).AddComponent(t); }
            catch (Exception e) { Debug.LogException(e); }
        }
    }

    /// Host: back to the loading scene with no game and no add-on created yet.
    public static void BeginLoading()
    {
        onceCreated.Clear();
        CurrentGame = null;
        LoadedScene = GameScenes.LOADING;
        KSP.UI.Screens.ApplicationLauncher.Teardown();
    }

    // ---- scenarios ----
    public static IEnumerable<Type> ScenarioTypes()
    {
        foreach (Type t in AssemblyLoader.AllTypes())
        {
            if (t.IsAbstract || !typeof(ScenarioModule).IsAssignableFrom(t)) continue;
            if (Attribute.GetCustomAttribute(t, typeof(KSPScenario), false) != null) yield return t;
        }
    }

    /// Saves the live scenario modules into the current game's SCENARIO nodes.
    public static void SaveScenarios()
    {
        if (CurrentGame == null) return;
        foreach (ScenarioModule m in ScenarioRunner.GetLoadedModules())
        {
            var n = new ConfigNode("SCENARIO");
            n.AddValue("name", m.GetType().Name);
            var a = (KSPScenario)Attribute.GetCustomAttribute(m.GetType(), typeof(KSPScenario), false);
            if (a != null && a.tgtScenes != null) n.AddValue("scene", string.Join(", ", a.tgtScenes.Select(s => ((int)s).ToString(CultureInfo.InvariantCulture))));
            try { m.OnSave(n); } catch (Exception e) { Debug.LogException(e); }
            CurrentGame.SetScenarioNode(n);
        }
    }

    static void CreateScenarios(GameScenes scene)
    {
        if (CurrentGame == null) return;
        ScenarioRunner runner = ScenarioRunner.Create();
        foreach (Type t in ScenarioTypes())
        {
            var a = (KSPScenario)Attribute.GetCustomAttribute(t, typeof(KSPScenario), false);
            if (a.tgtScenes == null || !a.tgtScenes.Contains(scene)) continue;
            ConfigNode node = CurrentGame.ScenarioNode(t.Name);
            if (node == null && a.createOptions != ScenarioCreationOptions.AddToAllGames) continue;
            if (node == null) { node = new ConfigNode("SCENARIO"); node.AddValue("name", t.Name); }
            runner.AddModule(t, node);
        }
    }

    /// Host: the running game is replaced (new or loaded game); the open scene's modules no longer save into it.
    public static void SetGame(Game g)
    {
        ScenarioRunner.Detach();
        CurrentGame = g;
    }

    /// The solar system lives through every scene, as the game builds it while loading (K-WORLD; idempotent).
    public static void BuildWorld()
    {
        FlightGlobals.CreateSystem();
        if (Planetarium.fetch.Sun == null) Planetarium.fetch.Sun = FlightGlobals.GetBodyByName("Sun") ?? FlightGlobals.Bodies.FirstOrDefault();
        if (Planetarium.fetch.Home == null) Planetarium.fetch.Home = FlightGlobals.GetHomeBody();
        // The space centre's site on the home body (the coordinates the mod itself falls back to).
        if (SpaceCenter.Instance == null) SpaceCenter.Instance = new SpaceCenter { Latitude = -0.0972, Longitude = -74.5577 };
    }

    // ---- scenes ----
    /// The scene change: the old scene's scenario modules save, the scene is cleared, then the new scene's scenario
    /// modules (OnAwake, OnLoad) and add-ons are created; the first frame runs and the UI (app launcher) gets ready.
    public static void LoadScene(GameScenes scene)
    {
        // The whole scene change runs at once inside this call in this stub, with two frames
        // advanced before it returns, unlike KSP, where the new scene finishes loading over later
        // frames.
        GameEvents.onGameSceneLoadRequested.Fire(scene);
        SaveScenarios();
        if (CurrentGame != null)
        {
            Vessel active = FlightGlobals.ActiveVessel;
            int i = active != null && active.protoVessel != null ? CurrentGame.flightState.protoVessels.IndexOf(active.protoVessel) : -1;
            if (i >= 0) CurrentGame.flightState.activeVesselIdx = i;
        }
        VesselHost.OnSceneLeaving(LoadedScene);
        KSP.UI.Screens.ApplicationLauncher.Teardown();
        InputLockManager.ClearControlLocks();
        PopupDialog.OnSceneChange();
        MapView.MapIsEnabled = false;
        FlightDriver.Pause = false;
        EngineHost.ClearScene();
        LoadedScene = scene;
        Console.WriteLine("[Game] scene " + scene);
        BuildWorld();
        GameHost.BeforeSceneObjects?.Invoke(scene);
        CreateScenarios(scene);
        VesselHost.OnSceneObjects(scene);
        CreateAddons(scene);
        GameHost.Frame();
        GameEvents.onLevelWasLoaded.Fire(scene);
        if (LoadedSceneIsGame) KSP.UI.Screens.ApplicationLauncher.MakeReady();
        GameEvents.onLevelWasLoadedGUIReady.Fire(scene);
        GameHost.Frame();
    }
}
