// Stand-in (game): PartLoader (compiles the database's PART nodes into AvailableParts, with a built-in kerbalEVA
// part), AvailablePart, and the host's vessel operations VesselHost (spawn, EVA, move, recover, scene reload).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using UnityEngine;

public class AvailablePart
{
    public string name, title, description = "", manufacturer = "", category = "none", partUrl = "", author = "";
    public float cost, partSize = 1f;
    public ConfigNode partConfig;
    public ConfigNode internalConfig;
    /// <summary>
    /// Nothing here ever fills this field, so it stays empty in this stub. In KSP, the part loader
    /// fills it with the text its modules report about themselves.
    /// </summary>
    public string moduleInfo = "";
    Part prefab;

    public AvailablePart(ConfigNode node, string url)
    {
        partConfig = node; partUrl = url;
        name = node.GetValue("name");
        title = node.GetValue("title") ?? name;
        description = node.GetValue("description") ?? "";
        manufacturer = node.GetValue("manufacturer") ?? "";
        category = node.GetValue("category") ?? "none";
        author = node.GetValue("author") ?? "";
        cost = VesselHost.ParseFloat(node.GetValue("cost"), 0);
    }

    /// The part as loaded from its cfg, on an inactive object (no vessel, no OnStart).
    public Part partPrefab
    {
        get
        {
            // This stub builds the prefab the first time it is read and keeps it for later reads.
            // In KSP, PartLoader builds each part's prefab while the game is loading.
            if (prefab == null)
            {
                prefab = VesselHost.BuildPart(this, null);
                prefab.gameObject.name = name + " (prefab)";
                prefab.gameObject.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(prefab.gameObject);
            }
            return prefab;
        }
        set => prefab = value;
    }

    /// How many fit in one inventory slot (ModuleCargoPart stackableQuantity), 1 otherwise.
    public int StackCapacity
    {
        get
        {
            foreach (ConfigNode m in partConfig.GetNodes("MODULE"))
                if (m.GetValue("name") == "ModuleCargoPart") return Math.Max(1, (int)VesselHost.ParseFloat(m.GetValue("stackableQuantity"), 1));
            return 1;
        }
    }
}

public static class PartLoader
{
    public static List<AvailablePart> LoadedPartsList = new List<AvailablePart>();
    static Dictionary<string, AvailablePart> byName = new Dictionary<string, AvailablePart>();
    public const string KerbalEvaPart = "kerbalEVA";

    public static AvailablePart getPartInfoByName(string partName)
    {
        if (string.IsNullOrEmpty(partName)) return null;
        return byName.TryGetValue(partName, out var ap) ? ap : null;
    }

    /// The built-in EVA kerbal's PART node: KerbalEVA and a 3-slot ModuleInventoryPart.
    public static ConfigNode KerbalEvaNode()
    {
        var n = new ConfigNode("PART");
        n.AddValue("name", KerbalEvaPart);
        n.AddValue("title", "Kerbal");
        n.AddValue("mass", "0.094");
        n.AddValue("CrewCapacity", "1");
        n.AddValue("crashTolerance", "12");
        var eva = new ConfigNode("MODULE"); eva.AddValue("name", "KerbalEVA"); n.AddNode(eva);
        var inv = new ConfigNode("MODULE"); inv.AddValue("name", "ModuleInventoryPart"); inv.AddValue("InventorySlots", "3"); n.AddNode(inv);
        return n;
    }

    /// Host: puts the built-in kerbalEVA PART into the GameDatabase unless it has one, so that cfg patches
    /// (the ModuleManager stand-in, run after this) can add modules to it. Returns true if it was added.
    public static bool AddBuiltinParts()
    {
        if (GameDatabase.Instance.GetConfigs("PART").Any(c => c.config.GetValue("name") == KerbalEvaPart)) return false;
        var file = new UrlDir.UrlFile { parent = GameDatabase.Instance.root, name = KerbalEvaPart, fileExtension = "cfg", url = "Squad/Parts/kerbalEVA/" + KerbalEvaPart };
        file.AddConfig(KerbalEvaNode());
        GameDatabase.Instance.root.files.Add(file);
        return true;
    }

    /// Reads RESOURCE_DEFINITION and PART nodes from the GameDatabase into LoadedPartsList. A kerbalEVA PART in the
    /// database is used and gets KerbalEVA/ModuleInventoryPart if it lacks them. If the built-in one has to be added
    /// only now (AddBuiltinParts was not called before the patches ran), the MODULEs of `@PART[kerbalEVA...]` patch
    /// nodes still in the database are added to it.
    public static void CompileAll()
    {
        LoadedPartsList.Clear(); byName.Clear();
        PartResourceLibrary.Instance.GetDefinition("ElectricCharge");
        PartResourceLibrary.Instance.Load(GameDatabase.Instance.GetConfigNodes("RESOURCE_DEFINITION"));
        if (AddBuiltinParts())
        {
            ConfigNode eva = GameDatabase.Instance.GetConfigs("PART").First(c => c.config.GetValue("name") == KerbalEvaPart).config;
            foreach (ConfigNode patch in VesselHost.EvaPatches())
                foreach (ConfigNode m in patch.GetNodes("MODULE"))
                    eva.AddNode(m.CreateCopy());
        }
        foreach (UrlDir.UrlConfig uc in GameDatabase.Instance.GetConfigs("PART"))
        {
            ConfigNode node = uc.config;
            string name = node.GetValue("name");
            if (string.IsNullOrEmpty(name)) continue;
            if (name.StartsWith(KerbalEvaPart)) EnsureEvaModules(node);
            Add(new AvailablePart(node, uc.url));
        }
        Debug.Log("[PartLoader] compiled " + LoadedPartsList.Count + " parts");
    }

    static void EnsureEvaModules(ConfigNode node)
    {
        var names = node.GetNodes("MODULE").Select(m => m.GetValue("name")).ToList();
        if (!names.Contains("KerbalEVA")) { var m = new ConfigNode("MODULE"); m.AddValue("name", "KerbalEVA"); node.AddNode(m); }
        if (!names.Contains("ModuleInventoryPart")) { var m = new ConfigNode("MODULE"); m.AddValue("name", "ModuleInventoryPart"); m.AddValue("InventorySlots", "3"); node.AddNode(m); }
        if (!node.HasValue("CrewCapacity")) node.AddValue("CrewCapacity", "1");
    }

    static void Add(AvailablePart ap)
    {
        if (byName.ContainsKey(ap.name)) { Debug.LogWarning("[PartLoader] duplicate part " + ap.name); return; }
        byName[ap.name] = ap;
        LoadedPartsList.Add(ap);
    }
}

public static class VesselHost
{
    static readonly List<Vessel> all = new List<Vessel>();
    static Dictionary<string, Type> moduleTypes;

    /// The live (not destroyed) vessels.
    public static List<Vessel> All { get { all.RemoveAll(v => v == null); return all.ToList(); } }

    // ---------------------------------------------------------------- host operations

    /// Builds a vessel of the given parts (the first is the root, the others stacked above it), on the body at
    /// latitude/longitude and altitude above sea level (never below the terrain), crews it from the roster, makes
    /// it the active vessel and starts its part modules.
    public static Vessel Spawn(string[] partNames, CelestialBody body, double lat, double lon, double alt)
    {
        if (partNames == null || partNames.Length == 0) throw new ArgumentException("no parts");
        uint fid = ShipConstruction.GetUniqueFlightID(FlightStateOrNull());
        var parts = new List<Part>();
        foreach (string n in partNames)
        {
            AvailablePart ap = PartLoader.getPartInfoByName(n) ?? throw new ArgumentException("unknown part " + n);
            Part p = BuildPart(ap, null);
            p.flightID = fid; p.persistentId = fid; fid++;
            parts.Add(p);
        }
        Vessel v = Assemble(parts, parts[0].partInfo.title);
        v.persistentId = parts[0].flightID;
        v.PlaceAt(body, lat, lon, alt);
        v.launchTime = Planetarium.GetUniversalTime();
        KerbalRoster roster = HighLogic.CurrentGame != null ? HighLogic.CurrentGame.CrewRoster as KerbalRoster : null;
        if (roster != null)
            foreach (Part p in parts)
                for (int i = p.protoModuleCrew.Count; i < p.CrewCapacity; i++)
                {
                    ProtoCrewMember c = roster.Crew.FirstOrDefault(k => k.rosterStatus == ProtoCrewMember.RosterStatus.Available);
                    if (c == null) break;
                    p.AddCrewmember(c);
                }
        Launch(v);
        return v;
    }

    /// The named kerbal (or the first crew member) leaves the vessel as an EVA kerbal 2 m east of it, made active.
    public static Vessel Eva(Vessel from, string kerbal)
    {
        ProtoCrewMember c = from.GetVesselCrew().FirstOrDefault(k => string.IsNullOrEmpty(kerbal) || k.name == kerbal)
            ?? throw new ArgumentException("no kerbal " + kerbal + " aboard " + from.vesselName);
        if (c.seat != null) c.seat.RemoveCrewmember(c);
        foreach (Part p in from.parts) p.protoModuleCrew.Remove(c);
        AvailablePart ap = PartLoader.getPartInfoByName(PartLoader.KerbalEvaPart) ?? throw new InvalidOperationException("no kerbalEVA part");
        Part eva = BuildPart(ap, null);
        eva.flightID = ShipConstruction.GetUniqueFlightID(FlightStateOrNull());
        eva.persistentId = eva.flightID;
        Vessel v = Assemble(new List<Part> { eva }, c.name);
        v.persistentId = eva.flightID;
        eva.AddCrewmember(c);
        ModuleInventoryPart inv = eva.FindModuleImplementing<ModuleInventoryPart>();
        if (inv != null) { inv.LoadInventory(c.InventoryNode); c.InventoryNode = new ConfigNode("INVENTORY"); }
        Offset(from, 2, 0, 0, out double lat, out double lon, out double alt);
        v.PlaceAt(from.mainBody, lat, lon, from.Landed || from.Splashed ? Math.Min(alt, from.altitude) : alt);
        v.launchTime = Planetarium.GetUniversalTime();
        Launch(v);
        return v;
    }

    /// Moves a vessel by metres east, north and up over its body's surface (never below the terrain).
    public static void Move(Vessel v, double east, double north, double up)
    {
        Offset(v, east, north, up, out double lat, out double lon, out double alt);
        Vector3 from = v.transform.position;
        v.PlaceAt(v.mainBody, lat, lon, alt);
        // The move counts as a second's travel: a part (kinematic here, a physical body in the game) that meets another
        // body on the way, such as a creature's hitbox, strikes it at that speed, and the vessel stops there.
        Vector3 d = v.transform.position - from;
        foreach (Part p in v.parts)
        {
            float t = p.rb != null && p.rb.isKinematic ? Physics.Carry(p.GetComponent<Collider>(), d, d) : -1f;
            if (t < 0) continue;
            Vector3d at = (Vector3d)(from + d.normalized * t);
            v.PlaceAt(v.mainBody, v.mainBody.GetLatitude(at), v.mainBody.GetLongitude(at), v.mainBody.GetAltitude(at));
            break;
        }
    }

    /// Puts a vessel at another latitude/longitude, keeping its height above the surface.
    public static void Goto(Vessel v, double lat, double lon)
    {
        double h = Math.Max(0, v.heightFromTerrain);
        CelestialBody b = v.mainBody;
        double t = b.TerrainAltitude(lat, lon, true);
        double surface = b.ocean ? Math.Max(t, 0) : t;
        v.PlaceAt(b, lat, lon, surface + h);
    }

    /// Recovers a vessel: its crew goes back to the roster, onVesselRecovered fires with its ProtoVessel, it goes.
    public static void Recover(Vessel v)
    {
        if (v.protoVessel == null) v.protoVessel = new ProtoVessel(v); else v.protoVessel.Refresh();
        ProtoVessel pv = v.protoVessel;
        List<ProtoCrewMember> crew = v.GetVesselCrew();
        foreach (ProtoCrewMember c in crew) c.rosterStatus = ProtoCrewMember.RosterStatus.Available;
        GameEvents.onVesselRecovered.Fire(pv, false);
        // An EVA kerbal's gear is in the EVA part during the event, and goes back to the crew record after it.
        foreach (ProtoCrewMember c in crew)
        {
            if (c.seat != null && v.isEVA) { var inv = c.seat.FindModuleImplementing<ModuleInventoryPart>(); if (inv != null) c.StoreInventory(inv); }
            c.seat = null;
        }
        foreach (Part p in v.parts) p.protoModuleCrew.Clear();
        v.Die();
    }

    /// Finds an event of the vessel's part modules by method name or gui name and invokes it (when it is active,
    /// unless force). False when there is none.
    public static bool Invoke(Vessel v, string eventName, bool force = false)
    {
        foreach (Part p in v.parts)
            foreach (PartModule m in p.Modules)
                foreach (BaseEvent e in m.Events)
                    if ((e.name == eventName || e.guiName == eventName) && (force || e.active)) { e.Invoke(); return true; }
        return false;
    }

    /// Builds the vessels of the current game's flight state that are not live (used when the flight scene opens).
    public static void LoadFlightState()
    {
        FlightState fs = FlightStateOrNull();
        if (fs == null) return;
        foreach (ProtoVessel pv in fs.protoVessels.ToList()) pv.Load(fs);
        if (FlightGlobals.ActiveVessel == null)
        {
            int i = fs.activeVesselIdx;
            Vessel a = i >= 0 && i < fs.protoVessels.Count ? fs.protoVessels[i].vesselRef : null;
            if (a == null) a = All.FirstOrDefault();
            if (a != null) SetActive(a);
        }
    }

    /// Host (HighLogic.LoadScene): after the scene is cleared - the flight scene builds the flight state's vessels.
    public static void OnSceneObjects(GameScenes scene) { if (scene == GameScenes.FLIGHT) LoadFlightState(); }
    /// Host (HighLogic.LoadScene): before the scene is cleared - vessels' state goes into their ProtoVessels.
    public static void OnSceneLeaving(GameScenes scene)
    {
        RefreshAll();
        FlightState fs = FlightStateOrNull();
        Vessel a = FlightGlobals.ActiveVessel;
        int i = fs != null && a != null && a.protoVessel != null ? fs.protoVessels.IndexOf(a.protoVessel) : -1;
        if (i >= 0) fs.activeVesselIdx = i;
        all.Clear();
    }

    /// Takes every live vessel's state into its ProtoVessel (before a scene change or a save).
    public static void RefreshAll() { foreach (Vessel v in All) if (v.protoVessel != null && v.state != Vessel.State.DEAD) v.protoVessel.Refresh(); }

    // ---------------------------------------------------------------- building

    internal static FlightState FlightStateOrNull() => HighLogic.CurrentGame != null ? HighLogic.CurrentGame.flightState : null;

    internal static Type ModuleType(string name)
    {
        if (name == null) return null;
        int n = AppDomain.CurrentDomain.GetAssemblies().Length;
        if (moduleTypes == null || (!moduleTypes.ContainsKey(name) && n != scannedAssemblies)) Scan();
        return moduleTypes.TryGetValue(name, out Type t) ? t : null;
    }
    static int scannedAssemblies;
    static void Scan()
    {
        moduleTypes = new Dictionary<string, Type>();
        Assembly[] asms = AppDomain.CurrentDomain.GetAssemblies();
        scannedAssemblies = asms.Length;
        foreach (Assembly a in asms)
        {
            Type[] ts;
            try { ts = a.GetTypes(); } catch (ReflectionTypeLoadException e) { ts = e.Types.Where(t => t != null).ToArray(); } catch { continue; }
            foreach (Type t in ts)
                if (typeof(PartModule).IsAssignableFrom(t) && !t.IsAbstract && !moduleTypes.ContainsKey(t.Name)) moduleTypes[t.Name] = t;
        }
    }

    /// One part from its cfg: a GameObject with a box collider, a kinematic rigidbody, the MODULEs (fields set
    /// from the node, OnAwake and OnLoad) and RESOURCEs. Not started and not on a vessel.
    public static Part BuildPart(AvailablePart ap, Transform parent)
    {
        ConfigNode cfg = ap.partConfig;
        var go = new GameObject(ap.name);
        if (parent != null) go.transform.SetParent(parent, false);
        Part p = go.AddComponent<Part>();
        p.partInfo = ap; p.partName = ap.name;
        p.mass = ParseFloat(cfg.GetValue("mass"), p.mass);
        p.crashTolerance = ParseFloat(cfg.GetValue("crashTolerance"), p.crashTolerance);
        p.maxTemp = ParseDouble(cfg.GetValue("maxTemp"), p.maxTemp);
        p.skinMaxTemp = ParseDouble(cfg.GetValue("skinMaxTemp"), p.maxTemp);
        p.buoyancy = ParseFloat(cfg.GetValue("buoyancy"), p.buoyancy);
        p.explosionPotential = ParseFloat(cfg.GetValue("explosionPotential"), p.explosionPotential);
        p.CrewCapacity = (int)ParseFloat(cfg.GetValue("CrewCapacity"), 0);
        go.AddComponent<BoxCollider>();
        p.rb = go.AddComponent<Rigidbody>();
        p.rb.isKinematic = true;
        p.rb.useGravity = false;
        p.rb.mass = Math.Max(0.001f, p.mass);
        p.partBuoyancy = go.AddComponent<PartBuoyancy>();
        foreach (ConfigNode mn in cfg.GetNodes("MODULE"))
        {
            string mname = mn.GetValue("name");
            Type t = ModuleType(mname);
            if (t == null) { Debug.LogWarning("[PartLoader] " + ap.name + ": no module type " + mname); continue; }
            var m = (PartModule)go.AddComponent(t);
            m.part = p;
            p.Modules.Add(m);
            try { m.OnAwake(); } catch (Exception e) { Debug.LogException(e); }
            m.Load(mn);
        }
        foreach (ConfigNode rn in cfg.GetNodes("RESOURCE"))
        {
            var r = new PartResource(p);
            r.Load(rn);
            if (!rn.HasValue("amount")) r.amount = r.maxAmount;
            if (!string.IsNullOrEmpty(r.resourceName)) p.Resources.Add(r);
        }
        return p;
    }

    /// A live vessel from a ProtoVessel: parts from their cfg, then the saved module values, resources and crew.
    internal static Vessel Build(ProtoVessel pv)
    {
        var parts = new List<Part>();
        foreach (ProtoPartSnapshot s in pv.protoPartSnapshots)
        {
            AvailablePart ap = s.partInfo ?? PartLoader.getPartInfoByName(s.partName);
            if (ap == null) { Debug.LogWarning("[ProtoVessel] " + pv.vesselName + ": unknown part " + s.partName); continue; }
            Part p = BuildPart(ap, null);
            p.flightID = s.flightID; p.persistentId = s.persistentId;
            p.protoPartSnapshot = s; s.partRef = p;
            var used = new HashSet<PartModule>();
            foreach (ProtoPartModuleSnapshot ms in s.modules)
            {
                PartModule m = p.Modules.FirstOrDefault(x => x.moduleName == ms.moduleName && !used.Contains(x));
                if (m == null) continue;
                used.Add(m); ms.moduleRef = m; m.snapshot = ms;
                m.Load(ms.moduleValues);
            }
            foreach (ProtoPartResourceSnapshot rs in s.resources)
            {
                PartResource r = p.Resources[rs.resourceName];
                if (r == null) { r = new PartResource(p) { resourceName = rs.resourceName, info = PartResourceLibrary.Instance.GetDefinition(rs.resourceName) }; p.Resources.Add(r); }
                r.amount = rs.amount; r.maxAmount = rs.maxAmount; r.flowState = rs.flowState; rs.resourceRef = r;
            }
            foreach (ProtoCrewMember c in s.protoModuleCrew) p.AddCrewmember(c);
            parts.Add(p);
        }
        if (parts.Count == 0) return null;
        int root = pv.rootIndex >= 0 && pv.rootIndex < parts.Count ? pv.rootIndex : 0;
        if (root != 0) { Part r = parts[root]; parts.RemoveAt(root); parts.Insert(0, r); }
        Vessel v = Assemble(parts, pv.vesselName, pv.protoPartSnapshots);
        v.id = pv.vesselID; v.persistentId = pv.persistentId; v.vesselType = pv.vesselType;
        v.launchTime = pv.launchTime; v.missionTime = pv.missionTime;
        v.isEVA |= pv.vesselType == VesselType.EVA;
        if (v.isEVA) MakeDynamic(v.rootPart);
        v.protoVessel = pv; pv.vesselRef = v;
        CelestialBody body = pv.mainBody ?? FindBody(pv.bodyName, -1);
        if (body != null) v.PlaceAt(body, pv.latitude, pv.longitude, pv.altitude);
        Register(v);
        Start(v);
        return v;
    }

    /// An EVA kerbal's rigidbody moves by physics (gravity, buoyancy and ground from its Vessel), upright.
    static void MakeDynamic(Part p)
    {
        p.rb.isKinematic = false;
        p.rb.useGravity = false;
        p.rb.freezeRotation = true;
    }

    static Vessel Assemble(List<Part> parts, string name, List<ProtoPartSnapshot> snaps = null)
    {
        Part root = parts[0];
        Vessel v = root.gameObject.AddComponent<Vessel>();
        v.vesselName = name;
        v.rootPart = root;
        v.parts = parts;
        float h = 0;
        for (int i = 0; i < parts.Count; i++)
        {
            Part p = parts[i];
            p.vessel = v;
            if (i == 0) continue;
            p.transform.SetParent(root.transform, false);
            ProtoPartSnapshot s = snaps != null ? snaps.FirstOrDefault(x => x.partRef == p) : null;
            if (s != null && s.position != Vector3.zero) { p.transform.localPosition = s.position; p.transform.localRotation = s.rotation; }
            else { h += 1.25f; p.transform.localPosition = new Vector3(0, h, 0); }
            p.parent = root; root.children.Add(p);
        }
        v.evaController = root.FindModuleImplementing<KerbalEVA>();
        v.isEVA = v.evaController != null;
        v.vesselType = v.isEVA ? VesselType.EVA : VesselType.Ship;
        if (v.isEVA) MakeDynamic(root);
        return v;
    }

    static void Launch(Vessel v)
    {
        v.protoVessel = new ProtoVessel(v);
        FlightState fs = FlightStateOrNull();
        if (fs != null && !fs.protoVessels.Contains(v.protoVessel)) fs.protoVessels.Add(v.protoVessel);
        Register(v);
        GameEvents.onVesselCreate.Fire(v);
        SetActive(v);
        Start(v);
        GameEvents.onVesselLoaded.Fire(v);
    }

    static void Start(Vessel v)
    {
        StartState st = v.Splashed ? StartState.Splashed : v.Landed ? StartState.Landed : StartState.Flying;
        foreach (Part p in v.parts.ToList())
            foreach (PartModule m in p.Modules)
            {
                try { m.OnStart(st); } catch (Exception e) { Debug.LogException(e); }
            }
        foreach (Part p in v.parts.ToList())
            foreach (PartModule m in p.Modules)
            {
                try { m.OnStartFinished(st); } catch (Exception e) { Debug.LogException(e); }
            }
    }

    internal static void Register(Vessel v)
    {
        if (!all.Contains(v)) all.Add(v);
        FlightGlobals.AddVessel(v);
        FlightGlobals.SetVesselLoaded(v, true);
    }

    internal static void Unregister(Vessel v, bool died)
    {
        all.Remove(v);
        bool wasActive = ReferenceEquals(FlightGlobals.ActiveVessel, v);
        FlightGlobals.RemoveVessel(v);
        if (!died) return;
        try { GameEvents.onVesselDestroy.Fire(v); } catch { }
        FlightState fs = FlightStateOrNull();
        if (fs != null && v.protoVessel != null) fs.protoVessels.Remove(v.protoVessel);
        if (wasActive) { Vessel next = All.FirstOrDefault(x => x != v && x.state != Vessel.State.DEAD); if (next != null) SetActive(next); }
    }

    /// Makes a vessel the active one (onVesselSwitching and onVesselChange fire).
    public static void SetActive(Vessel v)
    {
        Vessel old = FlightGlobals.ActiveVessel;
        if (ReferenceEquals(old, v)) { v.state = Vessel.State.ACTIVE; return; }
        GameEvents.onVesselSwitching.Fire(old, v);
        if (old != null) old.state = Vessel.State.INACTIVE;
        v.state = Vessel.State.ACTIVE;
        FlightGlobals.ForceSetActiveVessel(v);
        FlightState fs = FlightStateOrNull();
        int idx = fs != null && v.protoVessel != null ? fs.protoVessels.IndexOf(v.protoVessel) : -1;
        if (idx >= 0) fs.activeVesselIdx = idx;
        GameEvents.onVesselChange.Fire(v);
    }

    static void Offset(Vessel v, double east, double north, double up, out double lat, out double lon, out double alt)
    {
        double r = v.mainBody.Radius + v.altitude;
        lat = v.latitude + north / r * 180.0 / Math.PI;
        double c = Math.Cos(v.latitude * Math.PI / 180.0);
        lon = v.longitude + (Math.Abs(c) < 1e-9 ? 0 : east / (r * c) * 180.0 / Math.PI);
        alt = v.altitude + up;
        if (lat > 90) { lat = 180 - lat; lon += 180; }
        if (lat < -90) { lat = -180 - lat; lon += 180; }
        lon = ((lon + 180) % 360 + 360) % 360 - 180;
    }

    /// MODULEs of the `@PART[...]` patch nodes in the database whose filter matches kerbalEVA.
    internal static IEnumerable<ConfigNode> EvaPatches()
    {
        var list = new List<ConfigNode>();
        try
        {
            foreach (UrlDir.UrlConfig uc in GameDatabase.Instance.root.AllConfigs)
            {
                string n = uc.type ?? uc.config.name;
                if (!n.StartsWith("@PART[") && !n.StartsWith("+PART[")) continue;
                int a = n.IndexOf('['), b = n.IndexOf(']');
                if (b <= a) continue;
                foreach (string f in n.Substring(a + 1, b - a - 1).Split('|', ','))
                    if (Wild(f.Trim(), PartLoader.KerbalEvaPart)) { list.Add(uc.config); break; }
            }
        }
        catch (Exception e) { Debug.LogWarning("[PartLoader] kerbalEVA patches: " + e.Message); }
        return list;
    }

    static bool Wild(string pattern, string s)
    {
        string rx = "^" + System.Text.RegularExpressions.Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$";
        return System.Text.RegularExpressions.Regex.IsMatch(s, rx);
    }

    // ---------------------------------------------------------------- bodies

    internal static CelestialBody FindBody(string name, int index)
    {
        List<CelestialBody> bodies = FlightGlobals.Bodies;
        if (!string.IsNullOrEmpty(name) && bodies != null)
        {
            CelestialBody b = bodies.FirstOrDefault(x => x != null && (x.name == name || x.bodyName == name));
            if (b != null) return b;
        }
        if (bodies != null && index >= 0 && index < bodies.Count) return bodies[index];
        return FlightGlobals.GetHomeBody();
    }

    internal static int BodyIndex(CelestialBody b) => b == null || FlightGlobals.Bodies == null ? -1 : FlightGlobals.Bodies.IndexOf(b);

    // ---------------------------------------------------------------- values

    internal static object Call(MethodInfo m, object target, object[] args)
    {
        try { return m.Invoke(target, args); }
        catch (TargetInvocationException e) when (e.InnerException != null) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); throw; }
    }

    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public static float ParseFloat(string s, float def) => s != null && float.TryParse(s.Trim(), NumberStyles.Float, Inv, out float f) ? f : def;
    public static double ParseDouble(string s, double def) => s != null && double.TryParse(s.Trim(), NumberStyles.Float, Inv, out double d) ? d : def;
    public static bool ParseBool(string s, bool def) => s != null && bool.TryParse(s.Trim(), out bool b) ? b : def;

    static double[] Nums(string s)
    {
        string[] p = s.Split(new[] { ',', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        var r = new double[p.Length];
        for (int i = 0; i < p.Length; i++) if (!double.TryParse(p[i], NumberStyles.Float, Inv, out r[i])) return null;
        return r;
    }

    /// A cfg string as a value of the type (string, numbers, bool, enums, vectors, quaternion, colour); null if it won't parse.
    public static object Convert(string s, Type t)
    {
        if (t == typeof(string)) return s;
        if (s == null) return null;
        s = s.Trim();
        if (t == typeof(float)) return float.TryParse(s, NumberStyles.Float, Inv, out float f) ? (object)f : null;
        if (t == typeof(double)) return double.TryParse(s, NumberStyles.Float, Inv, out double d) ? (object)d : null;
        if (t == typeof(int)) return int.TryParse(s, NumberStyles.Integer, Inv, out int i) ? (object)i : double.TryParse(s, NumberStyles.Float, Inv, out double di) ? (object)(int)di : null;
        if (t == typeof(uint)) return uint.TryParse(s, NumberStyles.Integer, Inv, out uint u) ? (object)u : null;
        if (t == typeof(long)) return long.TryParse(s, NumberStyles.Integer, Inv, out long l) ? (object)l : null;
        if (t == typeof(short)) return short.TryParse(s, NumberStyles.Integer, Inv, out short sh) ? (object)sh : null;
        if (t == typeof(byte)) return byte.TryParse(s, NumberStyles.Integer, Inv, out byte by) ? (object)by : null;
        if (t == typeof(bool)) return bool.TryParse(s, out bool b) ? (object)b : s == "1" ? true : s == "0" ? (object)false : null;
        if (t.IsEnum) { try { return Enum.Parse(t, s.Replace("|", ","), true); } catch { return null; } }
        double[] n = Nums(s);
        if (n == null) return null;
        if (t == typeof(Vector2) && n.Length >= 2) return new Vector2((float)n[0], (float)n[1]);
        if (t == typeof(Vector3) && n.Length >= 3) return new Vector3((float)n[0], (float)n[1], (float)n[2]);
        if (t == typeof(Vector3d) && n.Length >= 3) return new Vector3d(n[0], n[1], n[2]);
        if (t == typeof(Vector4) && n.Length >= 4) return new Vector4((float)n[0], (float)n[1], (float)n[2], (float)n[3]);
        if (t == typeof(Quaternion) && n.Length >= 4) return new Quaternion((float)n[0], (float)n[1], (float)n[2], (float)n[3]);
        if (t == typeof(Color) && n.Length >= 3) return new Color((float)n[0], (float)n[1], (float)n[2], n.Length > 3 ? (float)n[3] : 1f);
        return null;
    }

    /// A value as cfg text.
    public static string Str(object o)
    {
        switch (o)
        {
            case null: return "";
            case string s: return s;
            case bool b: return b ? "True" : "False";
            case float f: return f.ToString("R", Inv);
            case double d: return d.ToString("R", Inv);
            case IFormattable n when o.GetType().IsPrimitive: return n.ToString(null, Inv);
            case Vector2 v: return Str(v.x) + "," + Str(v.y);
            case Vector3 v: return Str(v.x) + "," + Str(v.y) + "," + Str(v.z);
            case Vector3d v: return Str(v.x) + "," + Str(v.y) + "," + Str(v.z);
            case Vector4 v: return Str(v.x) + "," + Str(v.y) + "," + Str(v.z) + "," + Str(v.w);
            case Quaternion q: return Str(q.x) + "," + Str(q.y) + "," + Str(q.z) + "," + Str(q.w);
            case Color c: return Str(c.r) + "," + Str(c.g) + "," + Str(c.b) + "," + Str(c.a);
            default: return o.ToString();
        }
    }
}
