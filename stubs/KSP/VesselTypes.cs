// Stand-in (game): vessels, parts, part modules, crew.
using UnityEngine;

public class KSPActionParam { }
public class Vessel : UnityEngine.MonoBehaviour { }
public class Part : UnityEngine.MonoBehaviour { }
public class ProtoCrewMember { }
public class ProtoVessel { }
public class ModuleInventoryPart : PartModule { }
public class StoredPart { }
public class KerbalEVA : PartModule { }
public class VesselRanges { }

public enum StartState { None = 0, Editor = 1, PreLaunch = 2, Landed = 4, Splashed = 8, Flying = 16, Orbital = 32 }

public class PartModule : MonoBehaviour
{
    public virtual void OnStart(StartState state) { }
    public virtual void OnLoad(ConfigNode node) { }
    public virtual void OnSave(ConfigNode node) { }
    public virtual string GetInfo() { return ""; }
}

