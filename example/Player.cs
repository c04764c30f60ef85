// The host's part: starts the stand-in game and runs the player's commands, one a line.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using KSP.UI.Screens;
using UnityEngine;

/// <summary>
/// Drives the game from text commands, one line at a time. Program calls Start once, which finds
/// the repository with Root, launches the game host with its GameData plus extra mod folders, and
/// opens a new game; it then passes each input line to Run. Run splits the line into words and
/// hands each command to the host helpers, usually running one or more frames afterwards so the
/// effect shows. Press, Pick, Bda and Microbe handle the longer commands. Bda and Microbe reach mod
/// types only by reflection through ModType and Call, and print a message when that mod's assembly
/// is not loaded. Show gathers what is visible into text.
/// </summary>
public static class Player
{
    /// <summary>
    /// Numbers are parsed and printed with '.' as the decimal point whatever the machine's locale.
    /// </summary>
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// The repository: the folder above this program's output that holds GameData/Daltarex.
    public static string Root()
    {
        // Walks from the output folder up through its parents and returns the first one holding
        // GameData/Daltarex, so the nearest such folder wins.
        for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
            if (Directory.Exists(Path.Combine(d.FullName, "GameData", "Daltarex"))) return d.FullName;
        // Reached once the filesystem root has been checked, when Parent becomes null.
        throw new DirectoryNotFoundException("GameData/Daltarex not found above " + AppContext.BaseDirectory);
    }

    /// Starts the game on the repository's GameData (with the ModuleManager stand-in and the named stand-in mods)
    /// and opens a new career game at the space centre.
    public static void Start(params string[] mods)
    {
        string root = Root();
        // ModuleManager always comes first, and Distinct drops a repeated name. For example, mods
        // {"BDArmory"} gives root/stubs/ModuleManager/GameData, then root/stubs/BDArmory/GameData.
        var extra = new[] { "ModuleManager" }.Concat(mods).Distinct().Select(m => Path.Combine(root, "stubs", m, "GameData")).ToArray();
        GameHost.Start(Path.Combine(root, "GameData"), extra);
        GameHost.NewGame("example");
    }

    /// Runs one command line; returns false for an unknown command.
    public static bool Run(string line)
    {
        // A null separator splits on any whitespace, and RemoveEmptyEntries collapses runs of it,
        // so "move  1 2" gives three words.
        string[] a = line.Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        // Blank lines and '#' lines count as handled, so they never return false.
        if (a.Length == 0 || a[0].StartsWith("#")) return true;
        // Read before the command runs: a command that changes the active vessel, such as vessel
        // or eva, only affects the lines after it.
        Vessel v = FlightGlobals.ActiveVessel;
        switch (a[0])
        {
            // The scene name is matched case-insensitively against GameScenes, so "scene flight"
            // opens GameScenes.FLIGHT.
            case "scene": GameHost.OpenScene((GameScenes)Enum.Parse(typeof(GameScenes), a[1], true)); break;
            case "vessel":
                // vessel <parts,comma-separated> <body> <lat> <lon> [alt]; First throws when no
                // body has that name.
                CelestialBody b = FlightGlobals.Bodies.First(x => x.name == a[2]);
                double lat = D(a[3]), lon = D(a[4]);
                // Without the sixth word, the altitude is the terrain altitude at lat/lon on that
                // body.
                VesselHost.Spawn(a[1].Split(','), b, lat, lon, a.Length > 5 ? D(a[5]) : b.TerrainAltitude(lat, lon, true));
                GameHost.Frame();
                break;
            // Any words after eva are joined with single spaces and passed as a name; with none,
            // null is passed.
            case "eva": VesselHost.Eva(v, a.Length > 1 ? string.Join(" ", a.Skip(1)) : null); GameHost.Frame(); break;
            // The third offset is optional and defaults to 0.
            case "move": VesselHost.Move(v, D(a[1]), D(a[2]), a.Length > 3 ? D(a[3]) : 0); GameHost.Frame(); break;
            case "goto": VesselHost.Goto(v, D(a[1]), D(a[2])); GameHost.Frame(); break;
            // The first word after the command is the module; the rest, which may contain spaces,
            // names the event.
            case "event": Press(v, a[1], string.Join(" ", a.Skip(2)), false); break;
            case "action": Press(v, a[1], string.Join(" ", a.Skip(2)), true); break;
            case "key":
                // key <key> [held keys...]: the held keys go down, the main key is pressed during
                // one frame, then the held keys are released and a second frame runs. For example,
                // "key S LeftShift" delivers Shift+S together.
                var held = a.Skip(2).Select(Key).ToList();
                foreach (KeyCode k in held) Input.Hold(k, true);
                Input.Press(Key(a[1]));
                GameHost.Frame();
                foreach (KeyCode k in held) Input.Hold(k, false);
                GameHost.Frame();
                break;
            // Any third word other than "off" holds the key down. No frame runs, so the change
            // shows on the next command that advances the game.
            case "hold": Input.Hold(Key(a[1]), a.Length < 3 || a[2] != "off"); break;
            case "launcher":
                // With no launcher, an empty list is used, so the lookup below gives null rather
                // than throwing.
                var shown = ApplicationLauncher.Instance != null ? ApplicationLauncher.Instance.Visible : new List<ApplicationLauncherButton>();
                // A number is a 1-based position among the visible buttons ("launcher 1" is the
                // first); ElementAtOrDefault gives null when out of range. Any other word is
                // matched against a button's Owner.
                var btn = int.TryParse(a[1], out int n) ? shown.ElementAtOrDefault(n - 1) : shown.FirstOrDefault(x => x.Owner == a[1]);
                // The message lists the owners of the visible buttons, so the right name or
                // position can be chosen.
                if (btn == null) Console.WriteLine("[Host] no launcher button " + a[1] + " (" + string.Join(", ", shown.Select(x => x.Owner)) + ")");
                else { btn.Click(); GameHost.Frame(); }
                break;
            // The label is taken from the trimmed line rather than the split words, so inner
            // spacing stays as typed; 6 is the length of "click ".
            case "click": GUIHost.Click(line.Trim().Substring(6)); GameHost.Frame(); GameHost.Frame(); break;
            // 5 is the length of "type ", so the text keeps its inner spacing.
            case "type": GUIHost.Type(line.Trim().Substring(5)); GameHost.Frame(); break;
            case "pick": Pick(string.Join(" ", a.Skip(1))); break;
            case "wait": GameHost.Wait(D(a[1])); break;
            case "warp": GameHost.Warp(D(a[1])); break;
            case "recover": VesselHost.Recover(v); GameHost.Frame(); break;
            case "stow":
                // Uses the first part on the active vessel with an inventory module. With none,
                // inv is null, the loop does nothing, and only the frame runs.
                ModuleInventoryPart inv = v.parts.Select(p => p.FindModuleImplementing<ModuleInventoryPart>()).FirstOrDefault(m => m != null);
                // stow <part> [count], with count defaulting to 1; each pass stores one item.
                for (int i = a.Length > 2 ? int.Parse(a[2]) : 1; i > 0 && inv != null; i--)
                {
                    // An existing stack of the same part with room is filled before an empty slot
                    // is used. With stackCapacity 3 and quantity 2, the stack goes to 3; the next
                    // item finds no open stack and takes FirstEmptySlot.
                    StoredPart stack = Enumerable.Range(0, inv.storedParts.Count).Select(k => inv.storedParts.At(k))
                        .FirstOrDefault(sp => sp.partName == a[1] && sp.quantity < sp.stackCapacity);
                    // If the update or the store returns false, the loop stops and the remaining
                    // items are not stored.
                    if (stack != null ? !inv.UpdateStackAmountAtSlot(stack.slotIndex, stack.quantity + 1) : !inv.StoreCargoPartAtSlot(a[1], inv.FirstEmptySlot()))
                    { Console.WriteLine("[Host] no room for " + a[1]); break; }
                }
                GameHost.Frame();
                break;
            // With no name given, the save is named "persistent"; load below uses the same
            // default.
            case "save": Console.WriteLine("[Host] saved " + GameHost.Save(a.Length > 1 ? a[1] : "persistent")); break;
            case "load": GameHost.Load(a.Length > 1 ? a[1] : "persistent"); break;
            case "show": Console.WriteLine(Show()); break;
            case "bda": Bda(a); break;
            case "microbe": Microbe(a); break;
            // Only this branch returns false; Program does not check the result.
            default: Console.WriteLine("[Host] unknown command: " + a[0]); return false;
        }
        return true;
    }

    /// <summary>
    /// Throws FormatException on a word that is not a number.
    /// </summary>
    static double D(string s) => double.Parse(s, Inv);
    /// <summary>
    /// Case-insensitive, so "space" gives KeyCode.Space.
    /// </summary>
    static KeyCode Key(string s) => (KeyCode)Enum.Parse(typeof(KeyCode), s, true);

    // A part module's button or action: on the active vessel, else (events an EVA kerbal may press from outside)
    // on another loaded vessel within the event's unfocused range.
    static void Press(Vessel v, string module, string name, bool action)
    {
        // Other loaded vessels are sorted by distance from the active one, so the nearest matching
        // module is used first.
        var near = FlightGlobals.VesselsLoaded.Where(x => x != v)
            .OrderBy(x => (x.GetWorldPos3D() - v.GetWorldPos3D()).magnitude);
        // The active vessel is searched before any other.
        foreach (Vessel x in new[] { v }.Concat(near))
            foreach (Part p in x.parts)
                foreach (PartModule m in p.Modules)
                {
                    // A module matches either by its configured moduleName or by its C# class
                    // name.
                    if (m.moduleName != module && m.GetType().Name != module) continue;
                    if (action)
                    {
                        // An action or event matches by its internal name or by its displayed
                        // guiName.
                        BaseAction act = m.Actions.FirstOrDefault(e => e.name == name || e.guiName == name);
                        if (act == null) continue;
                        // Actions fire with no focus or range check, as an Activate with no action
                        // group.
                        act.Invoke(new KSPActionParam(KSPActionGroup.None, KSPActionType.Activate));
                    }
                    else
                    {
                        BaseEvent e = m.Events.FirstOrDefault(ev => ev.name == name || ev.guiName == name);
                        if (e == null) continue;
                        // On the active vessel, the event must be active and shown in the part
                        // menu. On another vessel, the player must be an EVA kerbal, the event
                        // must be offered unfocused, and it must be within unfocusedRange plus 5
                        // m; an unfocusedRange of 2 allows up to 7 m.
                        bool ok = x == v ? e.active && e.guiActive
                            : e.active && e.guiActiveUnfocused && v.isEVA && (x.GetWorldPos3D() - v.GetWorldPos3D()).magnitude <= e.unfocusedRange + 5;
                        // The first matching event decides the outcome: if it is not offered, the
                        // search stops instead of trying vessels farther away.
                        if (!ok) { Console.WriteLine("[Host] " + module + " \"" + name + "\" is not offered here"); return; }
                        e.Invoke();
                    }
                    // At most one action or event fires per command, followed by one frame.
                    GameHost.Frame();
                    return;
                }
        // Reached only when no loaded vessel has a matching module with that action or event.
        Console.WriteLine("[Host] no " + module + " \"" + name + "\" within reach");
    }

    // Clicks an object in the world: the mouse is put over it and the left button pressed.
    static void Pick(string name)
    {
        // Takes the first active object whose name matches exactly.
        GameObject go = EngineHost.AllGameObjects().FirstOrDefault(g => g != null && g.activeInHierarchy && g.name == name);
        Camera cam = Camera.main;
        if (go == null || cam == null) { Console.WriteLine("[Host] nothing called " + name + " to pick"); return; }
        Collider c = go.GetComponentInChildren<Collider>();
        // Aims at the centre of the collider's bounds, or at the object's origin when it has no
        // collider.
        Vector3 at = c != null ? c.bounds.center : go.transform.position;
        // The camera is brought over the object (up from the nearest body) so nothing else stands in the way.
        CelestialBody b = FlightGlobals.Bodies.OrderBy(x => (x.position - (Vector3d)at).magnitude - x.Radius).FirstOrDefault();
        // Up points from the nearest body's centre through the target; with no bodies, world up is
        // used.
        Vector3 up = b != null ? ((Vector3)((Vector3d)at - b.position)).normalized : Vector3.up;
        float r = c != null ? c.bounds.extents.magnitude : 1f;
        // The camera sits 20 m beyond the object's bounding radius, straight above it.
        cam.transform.position = at + up * (r + 20f);
        // Looks straight down. The camera's up is world forward flattened onto the ground plane;
        // when forward is nearly parallel to up (squared length at most 0.01), Vector3.right is
        // used, since LookRotation needs an up that differs from the view direction.
        cam.transform.rotation = Quaternion.LookRotation(-up, Vector3.ProjectOnPlane(Vector3.forward, up).sqrMagnitude > 0.01f
            ? Vector3.ProjectOnPlane(Vector3.forward, up) : Vector3.right);
        // The mouse is placed at the target's screen point before the button is pressed.
        Input.SetMousePosition(cam.WorldToScreenPoint(at));
        Input.PressMouse(0);
        GameHost.Frame();
        GameHost.Frame();
    }

    // A type of an installed (stand-in) mod, reached as the game reaches it; null when the mod is not installed.
    static Type ModType(string assembly, string type)
    {
        // Searches the game's list of loaded assemblies by name; GetType returns null when the
        // type is absent.
        AssemblyLoader.LoadedAssembly la = AssemblyLoader.loadedAssemblies.FirstOrDefault(x => x.name == assembly);
        return la != null ? la.assembly.GetType(type) : null;
    }

    // Calls a stand-in mod's method with the given leading arguments, the rest at their defaults.
    static object Call(Type t, string method, object target, params object[] args)
    {
        // Found by name alone, so the method must not be overloaded.
        MethodInfo m = t.GetMethod(method);
        // Trailing parameters take their declared defaults. For example, Call(bullet, "FireAt",
        // null, from, dir, v) fills caliber 20, bulletMass 0.1, speed 1000, explosive false and
        // tntMass 0.05.
        object[] all = m.GetParameters().Select((p, i) => i < args.Length ? args[i] : p.DefaultValue).ToArray();
        // Static methods are called with a null target.
        return m.Invoke(target, all);
    }

    // BDArmory: `bda fire <object>` fires a round from the active vessel at the nearest object of that name (or
    // name start), `bda blast <object> <kg>` sets off an explosion at it, `bda scan` reads the radar, heat and flight
    // state of every other loaded vessel and the GPS targets of the active vessel's team.
    static void Bda(string[] a)
    {
        // Finding PooledBullet is taken as the test that the mod's assembly is loaded.
        Type bullet = ModType("BDArmory", "BDArmory.Bullets.PooledBullet");
        if (bullet == null) { Console.WriteLine("[Host] BDArmory is not installed"); return; }
        Vessel v = FlightGlobals.ActiveVessel;
        // The firing point is 1.5 m from the vessel's origin, along the line from the body's
        // centre through the vessel.
        Vector3 from = v.transform.position + (Vector3)(v.GetWorldPos3D() - v.mainBody.position).normalized * 1.5f;
        if (a[1] == "scan")
        {
            Type radar = ModType("BDArmory", "BDArmory.Radar.RadarUtils"), tm = ModType("BDArmory", "BDArmory.UI.BDATargetManager");
            Type ti = ModType("BDArmory", "BDArmory.Targeting.TargetInfo");
            foreach (Vessel x in FlightGlobals.VesselsLoaded.Where(x => x != v))
            {
                // TargetInfo.For is called statically with the vessel, and its flags are read by
                // reflection.
                object info = Call(ti, "For", null, x);
                // Prints the distance, the Scan result as a cross-section in m², and the heat
                // target in K, all in invariant culture.
                Console.WriteLine(string.Format(Inv, "[BDArmory] radar: {0} at {1:F0} m: {2:F1} m², {3:F0} K, {4}", x.vesselName,
                    (x.transform.position - from).magnitude, Call(radar, "Scan", null, x, from), Call(tm, "GetVesselHeatTarget", null, x, from),
                    (bool)ti.GetProperty("isFlying").GetValue(info) ? "flying" : (bool)ti.GetProperty("isLandedOrSurfaceSplashed").GetValue(info) ? "landed" : "?"));
            }
            // The team is read from the first MissileFire module on the active vessel; with none,
            // "Neutral" is used.
            PartModule wm = v.parts.SelectMany(p => p.Modules.Cast<PartModule>()).FirstOrDefault(m => m.moduleName == "MissileFire");
            string team = wm != null ? wm.GetType().GetProperty("Team").GetValue(wm).ToString() : "Neutral";
            foreach (object g in (System.Collections.IEnumerable)Call(tm, "GPSTargetList", null, team))
                Console.WriteLine("[BDArmory] GPS target of team " + team + ": " + g);
            return;
        }
        // Matches on the start of the name and picks the object nearest the firing point; squared
        // distances sort the same as distances.
        GameObject go = EngineHost.AllGameObjects().Where(g => g != null && g.activeInHierarchy && g.name.StartsWith(a[2]))
            .OrderBy(g => (g.transform.position - from).sqrMagnitude).FirstOrDefault();
        if (go == null) { Console.WriteLine("[Host] nothing called " + a[2]); return; }
        Collider c = go.GetComponentInChildren<Collider>();
        Vector3 at = c != null ? c.bounds.center : go.transform.position;
        if (a[1] == "fire")
        {
            // The direction is not normalised here, because FireAt normalises it.
            object round = Call(bullet, "FireAt", null, from, at - from, v);
            // Lets physics steps pass so the round flies before its hits are read.
            GameHost.Wait(0.2);
            // hits holds the collider names the round met while flying.
            var hits = (List<string>)bullet.GetField("hits").GetValue(round);
            Console.WriteLine("[Host] the round hit " + (hits.Count > 0 ? string.Join(", ", hits) : "nothing"));
        }
        else if (a[1] == "blast") { Call(ModType("BDArmory", "BDArmory.FX.ExplosionFx"), "CreateExplosion", null, at, (float)D(a[3])); GameHost.Frame(); }
    }

    // MicrobiologyExpansion: `microbe discover <name>` (on the active vessel's body) or `microbe process <name>`.
    static void Microbe(string[] a)
    {
        Type db = ModType("MicrobiologyExpansion", "MicrobiologyDatabase");
        if (db == null) { Console.WriteLine("[Host] MicrobiologyExpansion is not installed"); return; }
        // The database is used through its static Instance property.
        object inst = db.GetProperty("Instance").GetValue(null);
        Vessel v = FlightGlobals.ActiveVessel;
        // With no active vessel, null is passed in place of a body name.
        if (a[1] == "discover") Call(db, "Discover", inst, a[2], v != null ? v.mainBody.name : null);
        else Call(db, "Process", inst, a[2]);
        GameHost.Frame();
    }

    /// What the player sees: the last window text, the active vessel's part fields and the game's messages.
    public static string Show()
    {
        // The last window text comes first; empty entries are dropped when the lines are joined.
        var lines = new List<string> { GUIHost.LastPassText.TrimEnd() };
        Vessel v = FlightGlobals.ActiveVessel;
        if (v != null && HighLogic.LoadedSceneIsFlight)
            foreach (Part p in v.parts)
                foreach (PartModule m in p.Modules)
                {
                    // Lists the fields shown in the part menu, each labelled with its guiName or,
                    // failing that, its name.
                    foreach (BaseField f in m.Fields.Where(f => f.guiActive))
                        lines.Add("(" + m.moduleName + ") " + (f.guiName ?? f.name) + ": " + f.GetStringValue(m, true));
                    // Each event that is both active and shown is listed in angle brackets.
                    foreach (BaseEvent e in m.Events.Where(e => e.active && e.guiActive))
                        lines.Add("(" + m.moduleName + ") <" + e.guiName + ">");
                }
        // The creatures in sight (within 1 km of the active vessel).
        if (v != null && HighLogic.LoadedSceneIsFlight)
            foreach (var c in UnityEngine.Object.FindObjectsOfType<Daltarex.CreatureController>())
            {
                double d = (c.WorldPos - v.GetWorldPos3D()).magnitude;
                var h = c.GetComponent<Daltarex.CreatureHealth>();
                // The HP part appears only when the creature has a CreatureHealth component.
                if (d <= 1000) lines.Add("(creature) " + c.def.displayName + " " + d.ToString("F0", Inv) + " m " + c.state
                    + (h != null ? " hp " + h.hp.ToString("F0", Inv) + "/" + h.info.hp.ToString("F0", Inv) : ""));
            }
        // Lamps that are lit and clips that play (doors, gates) within 1 km, and the zoo's holograms.
        if (v != null && HighLogic.LoadedSceneIsFlight)
        {
            // Measures from a component's transform to the active vessel.
            Func<Component, double> far = c => ((Vector3d)c.transform.position - v.GetWorldPos3D()).magnitude;
            foreach (var l in UnityEngine.Object.FindObjectsOfType<Light>().Where(l => l.enabled && far(l) <= 1000))
                lines.Add("(light) " + l.name + " " + far(l).ToString("F0", Inv) + " m on");
            // Enumerating an Animation yields its states; a state is listed only when enabled.
            foreach (var a in UnityEngine.Object.FindObjectsOfType<Animation>().Where(a => far(a) <= 1000))
                foreach (AnimationState s in a)
                    if (s.enabled) lines.Add("(animation) " + a.name + " " + far(a).ToString("F0", Inv) + " m plays " + s.name);
        }
        // Holograms are listed whatever the scene or distance.
        foreach (var h in UnityEngine.Object.FindObjectsOfType<Daltarex.ZooHolo>())
            lines.Add("(hologram) " + h.transform.parent.name + ": " + h.transform.GetChild(0).GetChild(0).name);
        // The game's on-screen messages are appended last.
        lines.Add(GameHost.OnScreen());
        return string.Join("\n", lines.Where(l => l.Length > 0));
    }
}
