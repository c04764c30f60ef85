// Stand-in (game): ProtoVessel, ProtoPartSnapshot, ProtoPartModuleSnapshot - vessels as saved (VESSEL/PART/MODULE
// nodes), made into live vessels with Load and written back with Save; ShipConstruction flight ids.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Converts between saved vessel nodes and live objects. The node constructors parse VESSEL, PART,
/// MODULE and RESOURCE nodes into snapshots. Refresh and the Part/PartModule constructors capture a
/// live vessel, Save writes the same keys back, and Load hands the snapshot to VesselHost.Build
/// only while no live, non-dead vessel is attached. ShipConstruction counts upward from its last
/// id, skipping ids already in use.
/// </summary>
public enum DiscoveryLevels { None = 0, Presence = 1, Name = 4, StateVectors = 8, Appearance = 16, Owned = 29, Unowned = 8 }
public enum UntrackedObjectClass { A, B, C, D, E, F, G, H, I }

public static class ShipConstruction
{
    static uint last = 100000;
    public static uint GetUniqueFlightID(FlightState flightState)
    {
        var used = new HashSet<uint>();
        if (flightState != null && flightState.protoVessels != null)
            foreach (ProtoVessel pv in flightState.protoVessels)
                foreach (ProtoPartSnapshot p in pv.protoPartSnapshots) used.Add(p.flightID);
        foreach (Vessel v in VesselHost.All) foreach (Part p in v.parts) if (p != null) used.Add(p.flightID);
        do last++; while (used.Contains(last));
        return last;
    }
}

public class ProtoPartModuleSnapshot
{
    public string moduleName;
    public ConfigNode moduleValues;
    public PartModule moduleRef;
    public ProtoPartModuleSnapshot(ConfigNode node) { moduleValues = node; moduleName = node.GetValue("name"); }
    public ProtoPartModuleSnapshot(PartModule m)
    {
        moduleRef = m; moduleName = m.moduleName;
        moduleValues = new ConfigNode("MODULE");
        m.Save(moduleValues);
    }
    public void Save(ConfigNode node) { moduleValues.CopyTo(node); if (!node.HasValue("name")) node.AddValue("name", moduleName); }
}

public class ProtoPartResourceSnapshot
{
    public string resourceName;
    public double amount, maxAmount;
    public bool flowState = true;
    public ConfigNode resourceValues;
    public PartResource resourceRef;
    public ProtoPartResourceSnapshot(ConfigNode node)
    {
        resourceValues = node; resourceName = node.GetValue("name");
        amount = VesselHost.ParseDouble(node.GetValue("amount"), 0); maxAmount = VesselHost.ParseDouble(node.GetValue("maxAmount"), 0);
        flowState = VesselHost.ParseBool(node.GetValue("flowState"), true);
    }
    public ProtoPartResourceSnapshot(PartResource r)
    {
        resourceRef = r; resourceName = r.resourceName; amount = r.amount; maxAmount = r.maxAmount; flowState = r.flowState;
        resourceValues = new ConfigNode("RESOURCE"); r.Save(resourceValues);
    }
    public void Save(ConfigNode node)
    {
        node.AddValue("name", resourceName); node.AddValue("amount", VesselHost.Str(amount));
        node.AddValue("maxAmount", VesselHost.Str(maxAmount)); node.AddValue("flowState", flowState ? "True" : "False");
    }
}

public class ProtoPartSnapshot
{
    public string partName;
    public uint flightID, persistentId;
    public int parentIdx = -1;
    public Vector3 position;
    public Quaternion rotation = Quaternion.identity;
    public List<ProtoPartModuleSnapshot> modules = new List<ProtoPartModuleSnapshot>();
    public List<ProtoPartResourceSnapshot> resources = new List<ProtoPartResourceSnapshot>();
    public List<ProtoCrewMember> protoModuleCrew = new List<ProtoCrewMember>();
    public List<string> protoCrewNames = new List<string>();
    public AvailablePart partInfo;
    public Part partRef;
    public ProtoVessel pVesselRef;

    public ProtoPartSnapshot(ConfigNode node, ProtoVessel pv, Game game = null)
    {
        pVesselRef = pv;
        partName = node.GetValue("name") ?? node.GetValue("part");
        if (partName != null && partName.Contains("_") && PartLoader.getPartInfoByName(partName) == null)
        {
            string n = partName.Substring(0, partName.LastIndexOf('_'));
            if (PartLoader.getPartInfoByName(n) != null) partName = n;
        }
        partInfo = PartLoader.getPartInfoByName(partName);
        flightID = (uint)VesselHost.ParseDouble(node.GetValue("uid") ?? node.GetValue("flightID"), 0);
        persistentId = (uint)VesselHost.ParseDouble(node.GetValue("persistentId"), 0);
        parentIdx = (int)VesselHost.ParseDouble(node.GetValue("parent"), -1);
        if (node.HasValue("position")) position = (Vector3)VesselHost.Convert(node.GetValue("position"), typeof(Vector3));
        if (node.HasValue("rotation")) rotation = (Quaternion)VesselHost.Convert(node.GetValue("rotation"), typeof(Quaternion));
        foreach (ConfigNode m in node.GetNodes("MODULE")) modules.Add(new ProtoPartModuleSnapshot(m));
        foreach (ConfigNode r in node.GetNodes("RESOURCE")) resources.Add(new ProtoPartResourceSnapshot(r));
        KerbalRoster roster = (game ?? HighLogic.CurrentGame)?.CrewRoster as KerbalRoster;
        foreach (string c in node.GetValues("crew"))
        {
            protoCrewNames.Add(c);
            ProtoCrewMember pcm = roster != null ? roster[c] : null;
            if (pcm != null) { protoModuleCrew.Add(pcm); pcm.rosterStatus = ProtoCrewMember.RosterStatus.Assigned; }
        }
    }

    public ProtoPartSnapshot(Part p, ProtoVessel pv)
    {
        pVesselRef = pv; partRef = p; p.protoPartSnapshot = this;
        partInfo = p.partInfo; partName = p.partInfo != null ? p.partInfo.name : p.partName;
        flightID = p.flightID; persistentId = p.persistentId;
        if (p.vessel != null && p.vessel.rootPart != null)
        {
            Transform root = p.vessel.rootPart.transform;
            position = root.InverseTransformPoint(p.transform.position);
            rotation = Quaternion.Inverse(root.rotation) * p.transform.rotation;
            parentIdx = p.parent != null ? p.vessel.parts.IndexOf(p.parent) : -1;
        }
        foreach (PartModule m in p.Modules) if (m != null) modules.Add(new ProtoPartModuleSnapshot(m));
        foreach (PartResource r in p.Resources) resources.Add(new ProtoPartResourceSnapshot(r));
        protoModuleCrew.AddRange(p.protoModuleCrew);
        protoCrewNames.AddRange(p.protoModuleCrew.Select(c => c.name));
    }

    public void Save(ConfigNode node)
    {
        node.AddValue("name", partName);
        node.AddValue("uid", flightID.ToString());
        node.AddValue("persistentId", persistentId.ToString());
        node.AddValue("parent", parentIdx.ToString());
        node.AddValue("position", VesselHost.Str(position));
        node.AddValue("rotation", VesselHost.Str(rotation));
        foreach (ProtoCrewMember c in protoModuleCrew) node.AddValue("crew", c.name);
        foreach (ProtoPartModuleSnapshot m in modules) m.Save(node.AddNode("MODULE"));
        foreach (ProtoPartResourceSnapshot r in resources) r.Save(node.AddNode("RESOURCE"));
    }
}

public class ProtoVessel
{
    public Guid vesselID = Guid.NewGuid();
    public uint persistentId;
    public string vesselName = "Unnamed";
    public VesselType vesselType = VesselType.Ship;
    public Vessel.Situations situation = Vessel.Situations.LANDED;
    public bool landed, splashed, persistent;
    public string landedAt = "";
    public double latitude, longitude, altitude, height = -1, launchTime, missionTime, lastUT;
    public int rootIndex;
    public string bodyName;
    public CelestialBody mainBody;
    public List<ProtoPartSnapshot> protoPartSnapshots = new List<ProtoPartSnapshot>();
    public ConfigNode discoveryInfo;
    public Vessel vesselRef;
    public Vessel.State state = Vessel.State.INACTIVE;

    public ProtoVessel(ConfigNode node, Game game)
    {
        if (node.HasValue("pid")) { try { vesselID = new Guid(node.GetValue("pid")); } catch { } }
        persistentId = (uint)VesselHost.ParseDouble(node.GetValue("persistentId"), 0);
        vesselName = node.GetValue("name") ?? vesselName;
        if (node.HasValue("type")) Enum.TryParse(node.GetValue("type"), true, out vesselType);
        if (node.HasValue("sit")) Enum.TryParse(node.GetValue("sit"), true, out situation);
        landed = VesselHost.ParseBool(node.GetValue("landed"), false);
        splashed = VesselHost.ParseBool(node.GetValue("splashed"), false);
        persistent = VesselHost.ParseBool(node.GetValue("prst"), false);
        landedAt = node.GetValue("landedAt") ?? "";
        latitude = VesselHost.ParseDouble(node.GetValue("lat"), 0);
        longitude = VesselHost.ParseDouble(node.GetValue("lon"), 0);
        altitude = VesselHost.ParseDouble(node.GetValue("alt"), 0);
        height = VesselHost.ParseDouble(node.GetValue("hgt"), -1);
        launchTime = VesselHost.ParseDouble(node.GetValue("lct"), 0);
        missionTime = VesselHost.ParseDouble(node.GetValue("met"), 0);
        lastUT = VesselHost.ParseDouble(node.GetValue("lastUT"), 0);
        rootIndex = (int)VesselHost.ParseDouble(node.GetValue("root"), 0);
        ConfigNode orbit = node.GetNode("ORBIT");
        bodyName = node.GetValue("body");
        int refIdx = orbit != null ? (int)VesselHost.ParseDouble(orbit.GetValue("REF"), -1) : -1;
        mainBody = VesselHost.FindBody(bodyName, refIdx);
        foreach (ConfigNode p in node.GetNodes("PART")) protoPartSnapshots.Add(new ProtoPartSnapshot(p, this, game));
        discoveryInfo = node.GetNode("DISCOVERY");
    }

    public ProtoVessel(Vessel v) { vesselRef = v; v.protoVessel = this; Refresh(); }

    /// Takes the live vessel's state into the snapshots.
    public void Refresh()
    {
        Vessel v = vesselRef;
        if (v == null) return;
        vesselID = v.id; persistentId = v.persistentId; vesselName = v.vesselName; vesselType = v.vesselType;
        situation = v.situation; landed = v.Landed; splashed = v.Splashed; landedAt = v.landedAt;
        latitude = v.latitude; longitude = v.longitude; altitude = v.altitude; height = v.heightFromTerrain;
        mainBody = v.mainBody; bodyName = v.mainBody != null ? v.mainBody.name : bodyName;
        launchTime = v.launchTime; missionTime = v.missionTime; state = v.state;
        lastUT = Planetarium.GetUniversalTime();
        protoPartSnapshots.Clear();
        foreach (Part p in v.parts) if (p != null) protoPartSnapshots.Add(new ProtoPartSnapshot(p, this));
        rootIndex = Math.Max(0, v.parts.IndexOf(v.rootPart));
    }

    public List<ProtoCrewMember> GetVesselCrew()
    {
        if (vesselRef != null && vesselRef.state != Vessel.State.DEAD) return vesselRef.GetVesselCrew();
        return protoPartSnapshots.SelectMany(p => p.protoModuleCrew).ToList();
    }

    /// Builds the live vessel from the snapshots (once), on its body at its coordinates.
    public void Load(FlightState st) { Load(st, null); }
    public void Load(FlightState st, Vessel unused)
    {
        if (vesselRef != null && vesselRef.state != Vessel.State.DEAD) return;
        vesselRef = VesselHost.Build(this);
    }

    public void Save(ConfigNode node)
    {
        if (vesselRef != null && vesselRef.state != Vessel.State.DEAD) Refresh();
        node.AddValue("pid", vesselID.ToString("N"));
        node.AddValue("persistentId", persistentId.ToString());
        node.AddValue("name", vesselName);
        node.AddValue("type", vesselType.ToString());
        node.AddValue("sit", situation.ToString());
        node.AddValue("landed", landed ? "True" : "False");
        node.AddValue("splashed", splashed ? "True" : "False");
        node.AddValue("landedAt", landedAt ?? "");
        node.AddValue("prst", persistent ? "True" : "False");
        node.AddValue("lat", VesselHost.Str(latitude));
        node.AddValue("lon", VesselHost.Str(longitude));
        node.AddValue("alt", VesselHost.Str(altitude));
        node.AddValue("hgt", VesselHost.Str(height));
        node.AddValue("lct", VesselHost.Str(launchTime));
        node.AddValue("met", VesselHost.Str(missionTime));
        node.AddValue("lastUT", VesselHost.Str(lastUT));
        node.AddValue("root", rootIndex.ToString());
        if (bodyName != null) node.AddValue("body", bodyName);
        // Only REF is written into ORBIT here; the game's vessel node stores the full orbital
        // elements, such as semi-major axis, eccentricity and inclination.
        ConfigNode orbit = node.AddNode("ORBIT");
        orbit.AddValue("REF", VesselHost.BodyIndex(mainBody).ToString());
        foreach (ProtoPartSnapshot p in protoPartSnapshots) p.Save(node.AddNode("PART"));
        if (discoveryInfo != null) { ConfigNode d = discoveryInfo.CreateCopy(); d.name = "DISCOVERY"; node.AddNode(d); }
    }

    public static ConfigNode CreatePartNode(string partName, uint id, params ProtoCrewMember[] crew)
    {
        var n = new ConfigNode("PART");
        n.AddValue("name", partName);
        n.AddValue("uid", id.ToString());
        n.AddValue("persistentId", id.ToString());
        n.AddValue("parent", "-1");
        n.AddValue("position", "0,0,0");
        n.AddValue("rotation", "0,0,0,1");
        if (crew != null) foreach (ProtoCrewMember c in crew) if (c != null) n.AddValue("crew", c.name);
        AvailablePart ap = PartLoader.getPartInfoByName(partName);
        if (ap != null && ap.partConfig != null)
        {
            // Each MODULE node gets only the module's name here, so the modules load with their
            // field defaults; the game saves each prefab module's values into the node.
            foreach (ConfigNode m in ap.partConfig.GetNodes("MODULE")) { var mn = new ConfigNode("MODULE"); mn.AddValue("name", m.GetValue("name")); n.AddNode(mn); }
            foreach (ConfigNode r in ap.partConfig.GetNodes("RESOURCE")) n.AddNode(r.CreateCopy());
        }
        return n;
    }

    public static ConfigNode CreateDiscoveryNode(DiscoveryLevels level, UntrackedObjectClass size, double lifeTime, double maxLifeTime)
    {
        var n = new ConfigNode("DISCOVERY");
        n.AddValue("state", ((int)level).ToString());
        n.AddValue("lastObservedTime", "0");
        n.AddValue("lifetime", VesselHost.Str(lifeTime));
        n.AddValue("refTime", VesselHost.Str(maxLifeTime));
        n.AddValue("size", ((int)size).ToString());
        return n;
    }

    public static ConfigNode CreateVesselNode(string vesselName, VesselType type, Orbit orbit, int rootPartIndex, ConfigNode[] partNodes, params ConfigNode[] additionalNodes)
    {
        var n = new ConfigNode("VESSEL");
        n.AddValue("pid", Guid.NewGuid().ToString("N"));
        n.AddValue("name", vesselName);
        n.AddValue("type", type.ToString());
        n.AddValue("sit", "ORBITING");
        n.AddValue("landed", "False");
        n.AddValue("splashed", "False");
        n.AddValue("prst", "False");
        n.AddValue("lct", VesselHost.Str(Planetarium.GetUniversalTime()));
        n.AddValue("root", rootPartIndex.ToString());
        CelestialBody body = orbit != null ? orbit.referenceBody : null;
        if (body != null) n.AddValue("body", body.name);
        // The orbit argument is used only for its reference body, so ORBIT holds REF alone, unlike
        // the game, which writes the orbit's full elements.
        ConfigNode o = n.AddNode("ORBIT");
        o.AddValue("REF", VesselHost.BodyIndex(body).ToString());
        if (partNodes != null) foreach (ConfigNode p in partNodes) if (p != null) n.AddNode(p);
        if (additionalNodes != null) foreach (ConfigNode a in additionalNodes) if (a != null) n.AddNode(a);
        return n;
    }
}
