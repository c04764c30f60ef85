// Stand-in (game): vessels and parts. A Vessel sits on its root part's GameObject; parts are child GameObjects.
// A vessel keeps latitude, longitude and altitude on its body and follows the body's surface each frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public enum VesselType { Debris, SpaceObject, Unknown, Probe, Relay, Rover, Lander, Ship, Plane, Station, Base, EVA, Flag, DeployedScienceController, DeployedSciencePart, DroppedPart, DeployedGroundPart }

public class VesselRanges
{
    public class Situation
    {
        public float load, unload, pack, unpack;
        public Situation(float load, float unload, float pack, float unpack) { this.load = load; this.unload = unload; this.pack = pack; this.unpack = unpack; }
    }
    public Situation prelaunch = new Situation(2250, 2500, 350, 200);
    public Situation landed = new Situation(2250, 2500, 350, 200);
    public Situation splashed = new Situation(2250, 2500, 350, 200);
    public Situation flying = new Situation(2250, 2500, 350, 200);
    public Situation subOrbital = new Situation(15000, 15000, 10000, 200);
    public Situation orbit = new Situation(2250, 2500, 350, 200);
    public Situation escaping = new Situation(2250, 2500, 350, 200);
}

public class Vessel : MonoBehaviour
{
    public enum Situations { LANDED = 1, SPLASHED = 2, PRELAUNCH = 4, FLYING = 8, SUB_ORBITAL = 16, ORBITING = 32, ESCAPING = 64, DOCKED = 128 }
    public enum State { INACTIVE, ACTIVE, DEAD }

    public Guid id = Guid.NewGuid();
    public uint persistentId;
    public string vesselName = "Unnamed";
    public VesselType vesselType = VesselType.Ship;
    public List<Part> parts = new List<Part>();
    public Part rootPart;
    public CelestialBody mainBody;
    public double latitude, longitude, altitude, terrainAltitude, heightFromTerrain = -1;
    public Situations situation = Situations.LANDED;
    public bool Landed, Splashed;
    public bool LandedOrSplashed => Landed || Splashed;
    public bool loaded = true, packed;
    public State state = State.ACTIVE;
    public bool isEVA;
    public KerbalEVA evaController;
    public ProtoVessel protoVessel;
    public VesselRanges vesselRanges = new VesselRanges();
    public OrbitRendererBase orbitRenderer;
    public Vector3d srf_velocity;
    public double srfSpeed;
    public Vector3d upAxis;
    public string landedAt = "";
    public double launchTime, missionTime;

    Vector3d lastWorld, prevFixed;
    bool placed, hasPrev, velocitySet;
    int ignoreG;

    /// Mass-weighted centre of the parts.
    public Vector3 CoM
    {
        get
        {
            Vector3 sum = Vector3.zero; float m = 0;
            foreach (Part p in parts) if (p != null) { float pm = Mathf.Max(1e-4f, p.mass); sum += p.transform.position * pm; m += pm; }
            return m > 0 ? sum / m : transform.position;
        }
    }
    public Vector3d CoMD => (Vector3d)CoM;
    public float totalMass { get { float m = 0; foreach (Part p in parts) if (p != null) m += p.mass + p.GetResourceMass(); return m; } }

    public Vector3d GetWorldPos3D() => mainBody != null ? mainBody.GetWorldSurfacePosition(latitude, longitude, altitude) : (Vector3d)transform.position;

    public List<ProtoCrewMember> GetVesselCrew()
    {
        var l = new List<ProtoCrewMember>();
        foreach (Part p in parts) if (p != null) l.AddRange(p.protoModuleCrew);
        return l;
    }
    public int GetCrewCount() => GetVesselCrew().Count;

    public T FindPartModuleImplementing<T>() where T : class
    {
        foreach (Part p in parts) { if (p == null) continue; T m = p.FindModuleImplementing<T>(); if (m != null) return m; }
        return null;
    }
    public List<T> FindPartModulesImplementing<T>() where T : class
    {
        var l = new List<T>();
        foreach (Part p in parts) if (p != null) l.AddRange(p.FindModulesImplementing<T>());
        return l;
    }

    /// Puts the vessel (its root) at a world position; latitude, longitude and altitude follow.
    public void SetPosition(Vector3 position) { SetPosition((Vector3d)position); }
    public void SetPosition(Vector3 position, bool usePristineCoords) { SetPosition((Vector3d)position); }
    public void SetPosition(Vector3d position)
    {
        if (mainBody != null)
        {
            latitude = mainBody.GetLatitude(position);
            longitude = mainBody.GetLongitude(position);
            altitude = mainBody.GetAltitude(position);
        }
        transform.position = (Vector3)position;
        lastWorld = position;
        placed = true;
        UpdateSituation();
    }

    public void SetRotation(Quaternion rotation) { transform.rotation = rotation; }
    public void SetRotation(Quaternion rotation, bool setPos) { transform.rotation = rotation; }

    public void SetWorldVelocity(Vector3d velocity)
    {
        srf_velocity = velocity; srfSpeed = velocity.magnitude; velocitySet = true;
        foreach (Part p in parts) if (p != null && p.rb != null && !p.rb.isKinematic) p.rb.velocity = (Vector3)velocity;
    }

    /// <summary>
    /// The counter is only counted down in Follow and is read nowhere else in this stub, so it
    /// suppresses nothing; in KSP the call makes the vessel ignore g-forces for that many frames.
    /// </summary>
    public void IgnoreGForces(int frames) { ignoreG = Math.Max(ignoreG, frames); }

    public void Die()
    {
        if (state == State.DEAD) return;
        try { GameEvents.onVesselWillDestroy.Fire(this); } catch (Exception e) { Debug.LogException(e); }
        state = State.DEAD;
        foreach (Part p in parts)
            if (p != null) { foreach (ProtoCrewMember c in p.protoModuleCrew) { c.rosterStatus = ProtoCrewMember.RosterStatus.Dead; c.seat = null; } p.protoModuleCrew.Clear(); }
        VesselHost.Unregister(this, true);
        foreach (Part p in parts.ToArray()) if (p != null && p.gameObject != gameObject) Destroy(p.gameObject);
        Destroy(gameObject);
    }

    public void MakeActive() { VesselHost.SetActive(this); }

    /// Host: places the vessel on its body by geographic position; altitude below the ground is raised to it.
    public void PlaceAt(CelestialBody body, double lat, double lon, double alt)
    {
        mainBody = body; latitude = lat; longitude = lon; altitude = alt;
        ClampToGround();
        Vector3d w = body.GetWorldSurfacePosition(latitude, longitude, altitude);
        transform.position = (Vector3)w;
        Vector3 up = (Vector3)(w - body.position).normalized;
        transform.rotation = Quaternion.FromToRotation(Vector3.up, up);
        lastWorld = w; placed = true;
        if (Dynamic != null) Dynamic.velocity = Vector3.zero;
        srf_velocity = new Vector3d(0, 0, 0); srfSpeed = 0; hasPrev = false;
        UpdateSituation();
    }

    bool ClampToGround()
    {
        if (mainBody == null) return false;
        double t = mainBody.TerrainAltitude(latitude, longitude, true);
        if (altitude >= t) return false;
        altitude = t;
        return true;
    }

    internal void UpdateSituation()
    {
        if (mainBody == null) return;
        terrainAltitude = mainBody.TerrainAltitude(latitude, longitude, true);
        double surface = mainBody.ocean ? Math.Max(terrainAltitude, 0) : terrainAltitude;
        heightFromTerrain = altitude - surface;
        Splashed = mainBody.ocean && terrainAltitude < 0 && altitude <= 0.5;
        Landed = !Splashed && altitude - terrainAltitude <= 0.5;
        // This stub only ever picks SPLASHED, LANDED or FLYING, judged by altitude against the
        // terrain alone; KSP also sets PRELAUNCH, SUB_ORBITAL, ORBITING and ESCAPING, based on the
        // vessel's orbit.
        situation = Splashed ? Situations.SPLASHED : Landed ? Situations.LANDED : Situations.FLYING;
        landedAt = Landed ? mainBody.name : "";
        foreach (Part p in parts)
            if (p != null) { p.WaterContact = mainBody.ocean && altitude < 0.5; p.submergedPortion = p.WaterContact ? Math.Min(1, Math.Max(0, 0.5 - altitude)) : 0; }
        Vector3d w = mainBody.GetWorldSurfacePosition(latitude, longitude, altitude);
        upAxis = (w - mainBody.position).normalized;
    }

    /// Follows the body's surface: a transform moved by someone else gives new coordinates, else the vessel is
    /// put back where its coordinates now are (the body may have turned). Speed over the surface is measured.
    void FixedUpdate() { Follow(Time.fixedDeltaTime); Dynamics(Time.fixedDeltaTime); }

    Rigidbody Dynamic => rootPart != null && rootPart.rb != null && !rootPart.rb.isKinematic ? rootPart.rb : null;

    /// A vessel whose root rigidbody is not kinematic (an EVA kerbal) feels the body's gravity, floats in the
    /// sea by its buoyancy (with water drag; not while its part's buoyancy is switched off) and has ground
    /// friction when landed.
    void Dynamics(float dt)
    {
        Rigidbody rb = Dynamic;
        if (rb == null || mainBody == null || dt <= 0 || state == State.DEAD) return;
        Vector3d gee = FlightGlobals.getGeeForceAtPosition(GetWorldPos3D(), mainBody);
        rb.AddForce((Vector3)gee, ForceMode.Acceleration);
        Vector3 up = (Vector3)upAxis;
        if (mainBody.ocean && altitude < 0.3 && (rootPart.partBuoyancy == null || rootPart.partBuoyancy.enabled))
        {
            float sub = Mathf.Clamp01((float)(0.3 - altitude) / 0.9f);
            rb.AddForce(up * ((float)gee.magnitude * rootPart.buoyancy * 1.6f * sub), ForceMode.Acceleration);
            rb.velocity = rb.velocity * (1f / (1f + 1.5f * dt * sub));
        }
        if (Landed)
        {
            Vector3 v = rb.velocity, vh = v - up * Vector3.Dot(v, up);
            rb.velocity = v - vh * Mathf.Min(1f, 4f * dt);
        }
    }
    void LateUpdate() { Follow(0); }

    void Follow(float dt)
    {
        if (mainBody == null || state == State.DEAD || !placed) return;
        if (ignoreG > 0 && dt > 0) ignoreG--;
        Vector3d now = (Vector3d)transform.position;
        if ((now - (Vector3d)(Vector3)lastWorld).magnitude > 1e-3)
        {
            latitude = mainBody.GetLatitude(now); longitude = mainBody.GetLongitude(now); altitude = mainBody.GetAltitude(now);
            if (ClampToGround() && Dynamic != null)
            {
                Vector3 v = Dynamic.velocity, up = (Vector3)upAxis;
                float d = Vector3.Dot(v, up);
                if (d < 0) Dynamic.velocity = v - up * d;
            }
        }
        Vector3d w = mainBody.GetWorldSurfacePosition(latitude, longitude, altitude);
        Vector3 oldUp = (Vector3)upAxis;
        UpdateSituation();
        if (oldUp != Vector3.zero) transform.rotation = Quaternion.FromToRotation(oldUp, (Vector3)upAxis) * transform.rotation;
        transform.position = (Vector3)w;
        if (Dynamic != null && altitude - terrainAltitude <= 0.01)
        {
            Vector3 v = Dynamic.velocity, up = (Vector3)upAxis;
            float d = Vector3.Dot(v, up);
            if (d < 0) Dynamic.velocity = v - up * d;
        }
        if (Dynamic != null) { srf_velocity = (Vector3d)Dynamic.velocity; srfSpeed = srf_velocity.magnitude; }
        else if (dt > 0)
        {
            if (!velocitySet) srf_velocity = hasPrev ? (w - prevFixed) * (1.0 / dt) : new Vector3d(0, 0, 0);
            srfSpeed = srf_velocity.magnitude;
            velocitySet = false;
        }
        if (dt > 0) { prevFixed = w; hasPrev = true; }
        lastWorld = w;
    }

    void OnDestroy() { if (state != State.DEAD) VesselHost.Unregister(this, false); }
}

public class PartBuoyancy : MonoBehaviour { }

public class PartModuleList : IEnumerable<PartModule>
{
    readonly List<PartModule> list = new List<PartModule>();
    public int Count => list.Count;
    public PartModule this[int i] => list[i];
    public PartModule this[string name] => list.FirstOrDefault(m => m != null && m.moduleName == name);
    public bool Contains(string name) => this[name] != null;
    public bool Contains<T>() where T : class => list.Any(m => m is T);
    public T GetModule<T>() where T : class => list.OfType<T>().FirstOrDefault();
    public List<T> GetModules<T>() where T : class => list.OfType<T>().ToList();
    public void Add(PartModule m) { list.Add(m); }
    public void Remove(PartModule m) { list.Remove(m); }
    public IEnumerator<PartModule> GetEnumerator() => list.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => list.GetEnumerator();
}

public class Part : MonoBehaviour
{
    public enum HighlightType { Disabled, AlwaysOn, OnMouseOver }

    public Vessel vessel;
    public AvailablePart partInfo;
    public string partName = "";
    public uint flightID, persistentId;
    public PartModuleList Modules = new PartModuleList();
    public PartResourceList Resources = new PartResourceList();
    public List<ProtoCrewMember> protoModuleCrew = new List<ProtoCrewMember>();
    public int CrewCapacity;
    public Part parent;
    public List<Part> children = new List<Part>();
    public ProtoPartSnapshot protoPartSnapshot;
    public Rigidbody rb;
    public Rigidbody Rigidbody => rb;
    public PartBuoyancy partBuoyancy;
    public float mass = 0.1f, crashTolerance = 9f, buoyancy = 1f, explosionPotential = 0.5f;
    public double temperature = 288, skinTemperature = 288, maxTemp = 2000, skinMaxTemp = 2000;
    public bool WaterContact;
    public double submergedPortion, submergedDynamicPressurekPa, staticPressureAtm = 1;
    public HighlightType highlightType = HighlightType.OnMouseOver;
    public bool exploded;

    public T FindModuleImplementing<T>() where T : class
    {
        foreach (PartModule m in Modules) if (m is T t && m != null) return t;
        return null;
    }
    public List<T> FindModulesImplementing<T>() where T : class
    {
        var l = new List<T>();
        foreach (PartModule m in Modules) if (m is T t && m != null) l.Add(t);
        return l;
    }

    public float GetResourceMass()
    {
        double m = 0;
        foreach (PartResource r in Resources) m += r.amount * (r.info != null ? r.info.density : 0);
        return (float)m;
    }

    /// Draws (positive) or stores (negative) a resource across the vessel's parts, this part first; returns how much moved.
    public double RequestResource(string resourceName, double demand) => RequestResource(resourceName, demand, false);
    /// <summary>
    /// This stub draws from or stores into any part of the vessel that holds the resource with flow
    /// enabled, starting with this part. It ignores the resource's flow mode and the crossfeed
    /// rules that KSP applies, so, for example, a resource that cannot flow in KSP is still pulled
    /// from other parts here.
    /// </summary>
    public double RequestResource(string resourceName, double demand, bool simulate)
    {
        IEnumerable<Part> pool = vessel != null ? new[] { this }.Concat(vessel.parts.Where(p => p != this && p != null)) : new[] { this };
        double left = Math.Abs(demand), moved = 0;
        foreach (Part p in pool)
        {
            PartResource r = p.Resources[resourceName];
            if (r == null || !r.flowState) continue;
            double can = demand >= 0 ? r.amount : r.maxAmount - r.amount;
            double take = Math.Min(can, left);
            if (take <= 0) continue;
            if (!simulate) r.amount += demand >= 0 ? -take : take;
            left -= take; moved += take;
            if (left <= 1e-12) break;
        }
        return demand >= 0 ? moved : -moved;
    }
    public double RequestResource(int resourceID, double demand)
    {
        var def = PartResourceLibrary.Instance.GetDefinition(resourceID);
        return def == null ? 0 : RequestResource(def.name, demand);
    }

    public Collider[] GetPartColliders() => GetComponentsInChildren<Collider>(false);

    /// <summary>
    /// Only the field is stored and nothing is drawn; in KSP the highlight type changes how the
    /// part is highlighted.
    /// </summary>
    public void SetHighlightType(HighlightType type) { highlightType = type; }

    public Transform FindModelTransform(string childName)
    {
        if (string.IsNullOrEmpty(childName)) return null;
        foreach (Transform t in GetComponentsInChildren<Transform>(true))
            if (t.name == childName && t != transform) return t;
        return null;
    }
    public Transform[] FindModelTransforms(string childName)
        => GetComponentsInChildren<Transform>(true).Where(t => t.name == childName && t != transform).ToArray();
    public Transform FindModelComponent(string childName) => FindModelTransform(childName);

    /// Blows the part up: the crew dies, the part leaves its vessel; a vessel left without parts dies.
    public void explode()
    {
        if (exploded) return;
        exploded = true;
        Debug.Log("[Part] " + partName + " exploded");
        foreach (ProtoCrewMember c in protoModuleCrew) c.rosterStatus = ProtoCrewMember.RosterStatus.Dead;
        protoModuleCrew.Clear();
        try { GameEvents.onPartDie.Fire(this); } catch { }
        Vessel v = vessel;
        if (v == null) { Destroy(gameObject); return; }
        if (v.rootPart == this || v.parts.Count <= 1) { v.Die(); return; }
        // Children are reattached to the vessel's root part and stay in this vessel; in KSP the
        // parts below an exploded part break off as separate vessels.
        foreach (Part c in children.ToArray()) { c.transform.SetParent(v.rootPart.transform, true); c.parent = v.rootPart; v.rootPart.children.Add(c); }
        if (parent != null) parent.children.Remove(this);
        v.parts.Remove(this);
        vessel = null;
        Destroy(gameObject);
    }
    public void Die() { explode(); }

    public void AddCrewmember(ProtoCrewMember c)
    {
        if (c == null || protoModuleCrew.Contains(c)) return;
        protoModuleCrew.Add(c);
        c.seat = this;
        c.rosterStatus = ProtoCrewMember.RosterStatus.Assigned;
    }
    public void RemoveCrewmember(ProtoCrewMember c) { if (protoModuleCrew.Remove(c) && c.seat == this) c.seat = null; }
}

public class PartResourceDefinition
{
    public string name, displayName, abbreviation;
    public int id;
    public float density, unitCost, volume = 5f;
    public PartResourceDefinition(string name) { this.name = name; displayName = name; abbreviation = name; id = name.GetHashCode(); }
}

public class PartResourceLibrary
{
    static PartResourceLibrary instance;
    public static PartResourceLibrary Instance => instance ?? (instance = new PartResourceLibrary());
    public readonly Dictionary<string, PartResourceDefinition> resourceDefinitions = new Dictionary<string, PartResourceDefinition>();

    public PartResourceDefinition GetDefinition(string name)
    {
        if (string.IsNullOrEmpty(name)) return null;
        // An unknown name gets a new definition created and stored here, with zero density, so
        // later lookups find it; KSP's library returns null for a resource name it has not loaded.
        if (!resourceDefinitions.TryGetValue(name, out var d)) resourceDefinitions[name] = d = new PartResourceDefinition(name);
        return d;
    }
    public PartResourceDefinition GetDefinition(int id) => resourceDefinitions.Values.FirstOrDefault(d => d.id == id);

    /// Reads RESOURCE_DEFINITION nodes (name, density, unitCost, displayName, abbreviation).
    public void Load(IEnumerable<ConfigNode> nodes)
    {
        foreach (ConfigNode n in nodes)
        {
            string name = n.GetValue("name");
            if (string.IsNullOrEmpty(name)) continue;
            var d = GetDefinition(name);
            d.density = VesselHost.ParseFloat(n.GetValue("density"), d.density);
            d.unitCost = VesselHost.ParseFloat(n.GetValue("unitCost"), d.unitCost);
            d.volume = VesselHost.ParseFloat(n.GetValue("volume"), d.volume);
            if (n.HasValue("displayName")) d.displayName = n.GetValue("displayName");
            if (n.HasValue("abbreviation")) d.abbreviation = n.GetValue("abbreviation");
        }
    }
}

public class PartResource
{
    public Part part;
    public string resourceName;
    public PartResourceDefinition info;
    public double amount, maxAmount;
    public bool flowState = true, isTweakable = true;
    public PartResource(Part part) { this.part = part; }

    public void Load(ConfigNode node)
    {
        resourceName = node.GetValue("name");
        info = PartResourceLibrary.Instance.GetDefinition(resourceName);
        amount = VesselHost.ParseDouble(node.GetValue("amount"), amount);
        maxAmount = VesselHost.ParseDouble(node.GetValue("maxAmount"), maxAmount);
        if (node.HasValue("flowState")) flowState = VesselHost.ParseBool(node.GetValue("flowState"), true);
    }
    public void Save(ConfigNode node)
    {
        node.AddValue("name", resourceName);
        node.AddValue("amount", VesselHost.Str(amount));
        node.AddValue("maxAmount", VesselHost.Str(maxAmount));
        node.AddValue("flowState", flowState ? "True" : "False");
    }
}

public class PartResourceList : IEnumerable<PartResource>
{
    readonly List<PartResource> list = new List<PartResource>();
    public int Count => list.Count;
    public PartResource this[int i] => list[i];
    public PartResource this[string name] => list.FirstOrDefault(r => r.resourceName == name);
    public bool Contains(string name) => this[name] != null;
    public bool Contains(int id) => list.Any(r => r.info != null && r.info.id == id);
    public PartResource Get(string name) => this[name];
    public PartResource Get(int id) => list.FirstOrDefault(r => r.info != null && r.info.id == id);
    public void Add(PartResource r) { list.Add(r); }
    public void Remove(PartResource r) { list.Remove(r); }
    public void Clear() { list.Clear(); }
    public IEnumerator<PartResource> GetEnumerator() => list.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => list.GetEnumerator();
}
