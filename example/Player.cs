// The host's part: starts the stand-in game and runs the player's commands, one a line.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using KSP.UI.Screens;
using UnityEngine;

public static class Player
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// The repository: the folder above this program's output that holds GameData/Daltarex.
    public static string Root()
    {
        for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
            if (Directory.Exists(Path.Combine(d.FullName, "GameData", "Daltarex"))) return d.FullName;
        throw new DirectoryNotFoundException("GameData/Daltarex not found above " + AppContext.BaseDirectory);
    }

    /// Starts the game on the repository's GameData (with the ModuleManager stand-in and the named stand-in mods)
    /// and opens a new career game at the space centre.
    public static void Start(params string[] mods)
    {
        string root = Root();
        var extra = new[] { "ModuleManager" }.Concat(mods).Distinct().Select(m => Path.Combine(root, "stubs", m, "GameData")).ToArray();
        GameHost.Start(Path.Combine(root, "GameData"), extra);
        GameHost.NewGame("example");
    }

    /// Runs one command line; returns false for an unknown command.
    public static bool Run(string line)
    {
        string[] a = line.Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        if (a.Length == 0 || a[0].StartsWith("#")) return true;
        Vessel v = FlightGlobals.ActiveVessel;
        switch (a[0])
        {
            case "scene": GameHost.OpenScene((GameScenes)Enum.Parse(typeof(GameScenes), a[1], true)); break;
            case "vessel":
                CelestialBody b = FlightGlobals.Bodies.First(x => x.name == a[2]);
                double lat = D(a[3]), lon = D(a[4]);
                VesselHost.Spawn(a[1].Split(','), b, lat, lon, a.Length > 5 ? D(a[5]) : b.TerrainAltitude(lat, lon, true));
                GameHost.Frame();
                break;
            case "eva": VesselHost.Eva(v, a.Length > 1 ? string.Join(" ", a.Skip(1)) : null); GameHost.Frame(); break;
            case "move": VesselHost.Move(v, D(a[1]), D(a[2]), a.Length > 3 ? D(a[3]) : 0); GameHost.Frame(); break;
            case "goto": VesselHost.Goto(v, D(a[1]), D(a[2])); GameHost.Frame(); break;
            case "event": Press(v, a[1], string.Join(" ", a.Skip(2)), false); break;
            case "action": Press(v, a[1], string.Join(" ", a.Skip(2)), true); break;
            case "key":
                var held = a.Skip(2).Select(Key).ToList();
                foreach (KeyCode k in held) Input.Hold(k, true);
                Input.Press(Key(a[1]));
                GameHost.Frame();
                foreach (KeyCode k in held) Input.Hold(k, false);
                GameHost.Frame();
                break;
            case "hold": Input.Hold(Key(a[1]), a.Length < 3 || a[2] != "off"); break;
            case "launcher":
                var shown = ApplicationLauncher.Instance != null ? ApplicationLauncher.Instance.Visible : new List<ApplicationLauncherButton>();
                var btn = int.TryParse(a[1], out int n) ? shown.ElementAtOrDefault(n - 1) : shown.FirstOrDefault(x => x.Owner == a[1]);
                if (btn == null) Console.WriteLine("[Host] no launcher button " + a[1] + " (" + string.Join(", ", shown.Select(x => x.Owner)) + ")");
                else { btn.Click(); GameHost.Frame(); }
                break;
            case "click": GUIHost.Click(line.Trim().Substring(6)); GameHost.Frame(); GameHost.Frame(); break;
            case "type": GUIHost.Type(line.Trim().Substring(5)); GameHost.Frame(); break;
            case "pick": Pick(string.Join(" ", a.Skip(1))); break;
            case "wait": GameHost.Wait(D(a[1])); break;
            case "warp": GameHost.Warp(D(a[1])); break;
            case "recover": VesselHost.Recover(v); GameHost.Frame(); break;
            case "save": Console.WriteLine("[Host] saved " + GameHost.Save(a.Length > 1 ? a[1] : "persistent")); break;
            case "load": GameHost.Load(a.Length > 1 ? a[1] : "persistent"); break;
            case "show": Console.WriteLine(Show()); break;
            default: Console.WriteLine("[Host] unknown command: " + a[0]); return false;
        }
        return true;
    }

    static double D(string s) => double.Parse(s, Inv);
    static KeyCode Key(string s) => (KeyCode)Enum.Parse(typeof(KeyCode), s, true);

    // A part module's button or action: on the active vessel, else (events an EVA kerbal may press from outside)
    // on another loaded vessel within the event's unfocused range.
    static void Press(Vessel v, string module, string name, bool action)
    {
        var near = FlightGlobals.VesselsLoaded.Where(x => x != v)
            .OrderBy(x => (x.GetWorldPos3D() - v.GetWorldPos3D()).magnitude);
        foreach (Vessel x in new[] { v }.Concat(near))
            foreach (Part p in x.parts)
                foreach (PartModule m in p.Modules)
                {
                    if (m.moduleName != module && m.GetType().Name != module) continue;
                    if (action)
                    {
                        BaseAction act = m.Actions.FirstOrDefault(e => e.name == name || e.guiName == name);
                        if (act == null) continue;
                        act.Invoke(new KSPActionParam(KSPActionGroup.None, KSPActionType.Activate));
                    }
                    else
                    {
                        BaseEvent e = m.Events.FirstOrDefault(ev => ev.name == name || ev.guiName == name);
                        if (e == null) continue;
                        bool ok = x == v ? e.active && e.guiActive
                            : e.active && e.guiActiveUnfocused && v.isEVA && (x.GetWorldPos3D() - v.GetWorldPos3D()).magnitude <= e.unfocusedRange + 5;
                        if (!ok) { Console.WriteLine("[Host] " + module + " \"" + name + "\" is not offered here"); return; }
                        e.Invoke();
                    }
                    GameHost.Frame();
                    return;
                }
        Console.WriteLine("[Host] no " + module + " \"" + name + "\" within reach");
    }

    // Clicks an object in the world: the mouse is put over it and the left button pressed.
    static void Pick(string name)
    {
        GameObject go = EngineHost.AllGameObjects().FirstOrDefault(g => g != null && g.activeInHierarchy && g.name == name);
        Camera cam = Camera.main;
        if (go == null || cam == null) { Console.WriteLine("[Host] nothing called " + name + " to pick"); return; }
        Collider c = go.GetComponentInChildren<Collider>();
        Vector3 at = c != null ? c.bounds.center : go.transform.position;
        // The camera is brought over the object (up from the nearest body) so nothing else stands in the way.
        CelestialBody b = FlightGlobals.Bodies.OrderBy(x => (x.position - (Vector3d)at).magnitude - x.Radius).FirstOrDefault();
        Vector3 up = b != null ? ((Vector3)((Vector3d)at - b.position)).normalized : Vector3.up;
        float r = c != null ? c.bounds.extents.magnitude : 1f;
        cam.transform.position = at + up * (r + 20f);
        cam.transform.rotation = Quaternion.LookRotation(-up, Vector3.ProjectOnPlane(Vector3.forward, up).sqrMagnitude > 0.01f
            ? Vector3.ProjectOnPlane(Vector3.forward, up) : Vector3.right);
        Input.SetMousePosition(cam.WorldToScreenPoint(at));
        Input.PressMouse(0);
        GameHost.Frame();
        GameHost.Frame();
    }

    /// What the player sees: the last window text, the active vessel's part fields and the game's messages.
    public static string Show()
    {
        var lines = new List<string> { GUIHost.LastPassText.TrimEnd() };
        Vessel v = FlightGlobals.ActiveVessel;
        if (v != null && HighLogic.LoadedSceneIsFlight)
            foreach (Part p in v.parts)
                foreach (PartModule m in p.Modules)
                {
                    foreach (BaseField f in m.Fields.Where(f => f.guiActive))
                        lines.Add("(" + m.moduleName + ") " + (f.guiName ?? f.name) + ": " + f.GetStringValue(m, true));
                    foreach (BaseEvent e in m.Events.Where(e => e.active && e.guiActive))
                        lines.Add("(" + m.moduleName + ") <" + e.guiName + ">");
                }
        lines.Add(GameHost.OnScreen());
        return string.Join("\n", lines.Where(l => l.Length > 0));
    }
}
