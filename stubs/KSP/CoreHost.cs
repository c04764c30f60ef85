// Stand-in (game): the start of the stand-in game and what the host program drives it with.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

public static class GameHost
{
    public const float FrameTime = 0.02f;

    /// Runs after a scene is cleared, before its scenario modules and add-ons are created (other stand-in areas may
    /// hook the world or vessels in here).
    public static Action<GameScenes> BeforeSceneObjects;
    /// Runs after a game is created or loaded, before its first scene opens.
    public static Action<Game> GameReady;

    public static List<string> GameDataDirs { get; private set; } = new List<string>();

    /// Every line the game showed the player, in order: "[Screen] ...", "[Message] title: text", "[Popup] title: text [button]",
    /// "[Launcher] ...", "[Waypoint] ..." (each also printed to Console).
    public static readonly List<string> Shown = new List<string>();

    /// Starts the game: root path, GameData configs, plugin assemblies, the "Instantly" add-ons (ModuleManager stand-in),
    /// the parts (PartLoader), then the main menu.
    public static void Start(string gameDataDir, params string[] extraGameDataDirs)
    {
        var dirs = new List<string> { Path.GetFullPath(gameDataDir) };
        if (extraGameDataDirs != null) dirs.AddRange(extraGameDataDirs.Where(d => !string.IsNullOrEmpty(d)).Select(Path.GetFullPath));
        GameDataDirs = dirs;

        string root = Path.GetDirectoryName(dirs[0].TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        KSPUtil.ApplicationRootPath = root.EndsWith(Path.DirectorySeparatorChar.ToString()) ? root : root + Path.DirectorySeparatorChar;

        EngineHost.Reset();
        TimingManager.Reset();
        HighLogic.BeginLoading();
        Shown.Clear();
        ScreenMessages.Clear();
        KSP.UI.Screens.MessageSystem.Reset();
        PopupDialog.ClearAll();
        InputLockManager.ClearControlLocks();
        FinePrint.WaypointManager.Reset();
        Planetarium.SetUniversalTime(0);
        TimeWarp.SetRate(0, true, false);

        UnpatchAll();
        GameDatabase.Reset();
        GameDatabase.Instance.LoadConfigs(dirs);
        AssemblyLoader.loadedAssemblies.Clear();
        AssemblyLoader.LoadPlugins(dirs);
        Console.WriteLine("[Game] GameData: " + string.Join(", ", dirs) + " (" + GameDatabase.Instance.root.AllConfigs.Count() + " configs, "
            + AssemblyLoader.loadedAssemblies.Count + " plugins: " + string.Join(", ", AssemblyLoader.loadedAssemblies.Select(a => a.name)) + ")");

        Planetarium.fetch.Sun = null;
        Planetarium.fetch.Home = null;
        HighLogic.BuildWorld();
        HighLogic.CreateAddons(GameScenes.LOADING);
        Frame();
        Frame();
        PartLoader.CompileAll();
        HighLogic.LoadScene(GameScenes.MAINMENU);
    }

    // A start is a fresh process: Harmony patches made by the plug-ins of an earlier start in this process are undone.
    static void UnpatchAll()
    {
        Type harmony = AppDomain.CurrentDomain.GetAssemblies().Where(a => a.GetName().Name == "0Harmony")
            .Select(a => a.GetType("HarmonyLib.Harmony")).FirstOrDefault(t => t != null);
        if (harmony != null) harmony.GetMethod("UnpatchAll").Invoke(Activator.CreateInstance(harmony, "GameHost"), new object[] { null });
    }

    /// A new game (career, with the starting crew) that opens at the space centre.
    public static Game NewGame(string name)
    {
        FinePrint.WaypointManager.Reset();
        Planetarium.SetUniversalTime(0);
        var g = new Game { Title = name, Mode = Game.Modes.CAREER };
        g.CrewRoster = GamePersistence.NewRoster(g);
        HighLogic.SetGame(g);
        GameEvents.onGameStateCreated.Fire(g);
        GameReady?.Invoke(g);
        HighLogic.LoadScene(GameScenes.SPACECENTER);
        return g;
    }

    public static void OpenScene(GameScenes scene) { HighLogic.LoadScene(scene); }

    /// One frame of FrameTime: game time moves by the frame times the warp rate (while a game runs).
    public static void Frame()
    {
        if (HighLogic.CurrentGame != null && HighLogic.LoadedSceneIsGame)
            Planetarium.SetUniversalTime(Planetarium.GetUniversalTime() + 0.02 * TimeWarp.CurrentRate);
        EngineHost.Step(FrameTime);
    }

    /// Lets time pass in frames.
    public static void Wait(double seconds)
    {
        int n = Math.Max(1, (int)Math.Round(seconds / FrameTime));
        for (int i = 0; i < n; i++) Frame();
    }

    /// Jumps game time, then runs one frame.
    public static void Warp(double seconds)
    {
        Planetarium.SetUniversalTime(Planetarium.GetUniversalTime() + seconds);
        Frame();
    }

    /// Saves under <root>/saves/ (".sfs" added when the name has no extension). Returns the path.
    public static string Save(string file) { return GamePersistence.SaveGame(file); }

    /// Loads a save and opens the space centre.
    public static Game Load(string file)
    {
        Game g = GamePersistence.LoadGame(file);
        if (g == null) return null;
        HighLogic.SetGame(g);
        GameReady?.Invoke(g);
        HighLogic.LoadScene(GameScenes.SPACECENTER);
        return g;
    }

    /// Host: what is on screen now (screen messages not expired, the message list, open popups), one a line.
    public static string OnScreen()
    {
        var lines = new List<string>();
        lines.AddRange(ScreenMessages.Active.Select(m => "[Screen] " + m.message));
        lines.AddRange(KSP.UI.Screens.MessageSystem.Instance.messages.Select(m => "[Message] " + m.messageTitle));
        lines.AddRange(PopupDialog.Open.Select(p => "[Popup] " + p.title + ": " + p.message));
        return string.Join("\n", lines);
    }
}
