// Stand-in (game): crew - ProtoCrewMember (trait, level, experience, career log, inventory), KerbalRoster, FlightLog.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Experience
{
    public class ExperienceTrait
    {
        public string TypeName, Title, Description;
        /// <summary>
        /// Title and Description are both just the type name in this stub, whereas KSP takes a
        /// trait's title and description from its config definition.
        /// </summary>
        public ExperienceTrait(string typeName) { TypeName = typeName; Title = typeName; Description = typeName; }
    }
}

public class FlightLog : IEnumerable<FlightLog.Entry>
{
    public class Entry
    {
        public int flight;
        public string type, target;
        public Entry(int flight, string type, string target) { this.flight = flight; this.type = type; this.target = target; }
        public Entry(int flight, string type) : this(flight, type, "") { }
        public override string ToString() => flight + "," + type + (string.IsNullOrEmpty(target) ? "" : "," + target);
    }

    public int Flight;
    public List<Entry> Entries = new List<Entry>();
    public int Count => Entries.Count;
    public Entry this[int i] => Entries[i];

    public void AddEntry(Entry e) { Entries.Add(e); }
    public void AddEntry(string type, string target) { Entries.Add(new Entry(Flight, type, target)); }
    public void AddEntry(string type) { Entries.Add(new Entry(Flight, type, "")); }
    public bool HasEntry(string type) => Entries.Any(e => e.type == type);
    public bool HasEntry(string type, string target) => Entries.Any(e => e.type == type && e.target == target);

    public void Save(ConfigNode node)
    {
        node.AddValue("flight", Flight.ToString());
        foreach (Entry e in Entries) node.AddValue(e.flight.ToString(), e.type + (string.IsNullOrEmpty(e.target) ? "" : "," + e.target));
    }
    public void Load(ConfigNode node)
    {
        Entries.Clear();
        foreach (ConfigNode.Value v in node.values)
        {
            if (v.name == "flight") { int.TryParse(v.value, out Flight); continue; }
            if (!int.TryParse(v.name, out int f)) continue;
            string[] p = v.value.Split(new[] { ',' }, 2);
            Entries.Add(new Entry(f, p[0].Trim(), p.Length > 1 ? p[1].Trim() : ""));
        }
    }
    public IEnumerator<Entry> GetEnumerator() => Entries.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => Entries.GetEnumerator();
}

public class ProtoCrewMember
{
    public enum RosterStatus { Available, Assigned, Dead, Missing }
    public enum KerbalType { Crew, Applicant, Unowned, Tourist }
    public enum Gender { Male, Female }

    public string name;
    public KerbalType type = KerbalType.Crew;
    public Gender gender;
    string traitName = "Pilot";
    public Experience.ExperienceTrait experienceTrait = new Experience.ExperienceTrait("Pilot");
    public string trait { get => traitName; set { traitName = value; experienceTrait = new Experience.ExperienceTrait(value); } }
    public int experienceLevel;
    public float experience, courage = 0.5f, stupidity = 0.5f;
    public bool isBadass, veteran;
    public RosterStatus rosterStatus = RosterStatus.Available;
    public FlightLog careerLog = new FlightLog(), flightLog = new FlightLog();
    public Part seat;
    public int seatIdx = -1;
    /// The kerbal's own inventory as saved (STOREDPARTS inside); on EVA it is in the EVA part, and comes back on recovery.
    public ConfigNode InventoryNode = new ConfigNode("INVENTORY");
    ModuleInventoryPart heldInventory;

    public ProtoCrewMember(KerbalType type, string name) { this.type = type; this.name = name; }
    public ProtoCrewMember(string name, string trait) { this.name = name; this.trait = trait; }

    /// The kerbal's inventory module: the EVA part's while on EVA, else one kept aside, loaded from InventoryNode.
    public ModuleInventoryPart KerbalInventoryModule
    {
        get
        {
            if (seat != null && seat.vessel != null && seat.vessel.isEVA)
            {
                var eva = seat.FindModuleImplementing<ModuleInventoryPart>();
                if (eva != null) return eva;
            }
            if (heldInventory == null)
            {
                var go = new GameObject("kerbalInventory " + name);
                UnityEngine.Object.DontDestroyOnLoad(go);
                heldInventory = go.AddComponent<ModuleInventoryPart>();
                heldInventory.InventorySlots = 3;
                heldInventory.kerbalName = name;
                heldInventory.kerbal = this;
                heldInventory.LoadInventory(InventoryNode);
            }
            return heldInventory;
        }
    }

    internal void StoreInventory(ModuleInventoryPart inv)
    {
        var n = new ConfigNode("INVENTORY");
        inv.SaveInventory(n);
        InventoryNode = n;
        if (heldInventory != null && heldInventory != inv) heldInventory.LoadInventory(n);
    }

    public void Save(ConfigNode node)
    {
        node.AddValue("name", name);
        node.AddValue("gender", gender.ToString());
        node.AddValue("type", type.ToString());
        node.AddValue("trait", trait);
        node.AddValue("brave", VesselHost.Str(courage));
        node.AddValue("dumb", VesselHost.Str(stupidity));
        node.AddValue("badS", isBadass ? "True" : "False");
        node.AddValue("veteran", veteran ? "True" : "False");
        node.AddValue("state", rosterStatus.ToString());
        node.AddValue("experience", VesselHost.Str(experience));
        node.AddValue("experienceLevel", experienceLevel.ToString());
        careerLog.Save(node.AddNode("CAREER_LOG"));
        flightLog.Save(node.AddNode("FLIGHT_LOG"));
        ConfigNode inv = InventoryNode.CreateCopy(); inv.name = "INVENTORY"; node.AddNode(inv);
    }

    public ProtoCrewMember(ConfigNode node)
    {
        name = node.GetValue("name");
        Enum.TryParse(node.GetValue("gender") ?? "Male", out gender);
        Enum.TryParse(node.GetValue("type") ?? "Crew", out type);
        trait = node.GetValue("trait") ?? "Pilot";
        courage = VesselHost.ParseFloat(node.GetValue("brave"), courage);
        stupidity = VesselHost.ParseFloat(node.GetValue("dumb"), stupidity);
        isBadass = VesselHost.ParseBool(node.GetValue("badS"), false);
        veteran = VesselHost.ParseBool(node.GetValue("veteran"), false);
        Enum.TryParse(node.GetValue("state") ?? "Available", out rosterStatus);
        experience = VesselHost.ParseFloat(node.GetValue("experience"), 0);
        experienceLevel = (int)VesselHost.ParseFloat(node.GetValue("experienceLevel"), 0);
        if (node.HasNode("CAREER_LOG")) careerLog.Load(node.GetNode("CAREER_LOG"));
        if (node.HasNode("FLIGHT_LOG")) flightLog.Load(node.GetNode("FLIGHT_LOG"));
        if (node.HasNode("INVENTORY")) InventoryNode = node.GetNode("INVENTORY").CreateCopy();
    }

    public override string ToString() => name;
}

public class KerbalRoster : IEnumerable<ProtoCrewMember>
{
    class XpType { public string description; public float recover, flight; }
    static readonly Dictionary<string, XpType> xpTypes = new Dictionary<string, XpType>();
    static readonly float[] levelXp = { 0f, 2f, 8f, 16f, 32f, 64f };

    readonly List<ProtoCrewMember> kerbals = new List<ProtoCrewMember>();

    public KerbalRoster() { }

    /// A new career's roster: four experienced crew.
    public static KerbalRoster GenerateInitialCrewRoster()
    {
        var r = new KerbalRoster();
        r.AddCrewMember(new ProtoCrewMember("Jebediah Kerman", "Pilot") { isBadass = true, veteran = true, courage = 0.5f, stupidity = 0.5f });
        r.AddCrewMember(new ProtoCrewMember("Bill Kerman", "Engineer") { veteran = true, courage = 0.5f, stupidity = 0.8f });
        r.AddCrewMember(new ProtoCrewMember("Bob Kerman", "Scientist") { veteran = true, courage = 0.3f, stupidity = 0.1f });
        r.AddCrewMember(new ProtoCrewMember("Valentina Kerman", "Pilot") { isBadass = true, veteran = true, gender = ProtoCrewMember.Gender.Female, courage = 0.55f, stupidity = 0.4f });
        return r;
    }

    public int Count => kerbals.Count;
    public ProtoCrewMember this[int i] => kerbals[i];
    public ProtoCrewMember this[string name] => kerbals.FirstOrDefault(k => k.name == name);
    public IEnumerable<ProtoCrewMember> Crew => kerbals.Where(k => k.type == ProtoCrewMember.KerbalType.Crew);
    public IEnumerable<ProtoCrewMember> Tourist => kerbals.Where(k => k.type == ProtoCrewMember.KerbalType.Tourist);
    public IEnumerable<ProtoCrewMember> Applicants => kerbals.Where(k => k.type == ProtoCrewMember.KerbalType.Applicant);
    public IEnumerable<ProtoCrewMember> Kerbals(ProtoCrewMember.RosterStatus status) => kerbals.Where(k => k.rosterStatus == status);
    public IEnumerable<ProtoCrewMember> Kerbals(ProtoCrewMember.KerbalType type, params ProtoCrewMember.RosterStatus[] status)
        => kerbals.Where(k => k.type == type && (status.Length == 0 || status.Contains(k.rosterStatus)));
    public bool Exists(string name) => this[name] != null;
    public void AddCrewMember(ProtoCrewMember c) { if (c != null && !kerbals.Contains(c)) kerbals.Add(c); }
    public bool Remove(ProtoCrewMember c) => kerbals.Remove(c);
    public bool Remove(string name) => kerbals.Remove(this[name]);

    public ProtoCrewMember GetNewKerbal(ProtoCrewMember.KerbalType type = ProtoCrewMember.KerbalType.Crew)
    {
        string[] traits = { "Pilot", "Engineer", "Scientist" };
        string n;
        int i = kerbals.Count;
        // Names are numbered from the roster size, and the trait is picked by that number modulo
        // 3, so the results repeat in sequence. KSP instead draws a random name and trait for each
        // new kerbal.
        do n = "Kerbal" + (++i) + " Kerman"; while (Exists(n));
        var c = new ProtoCrewMember(n, traits[i % 3]) { type = type };
        kerbals.Add(c);
        return c;
    }

    public static void AddExperienceType(string type, string description, float recoverValue, float flightValue)
    {
        xpTypes[type] = new XpType { description = description, recover = recoverValue, flight = flightValue };
    }

    /// Experience from career logs: each distinct (type, target) entry counts once, with its registered value.
    public static float CalculateExperience(FlightLog[] logs)
    {
        // Each entry adds only the recover value registered for its type, and the flight value
        // passed to AddExperienceType is never read. The target body does not scale the value
        // here, unlike KSP, which multiplies an entry's value by a factor for its body.
        var seen = new HashSet<string>();
        float xp = 0;
        if (logs == null) return 0;
        foreach (FlightLog log in logs)
            if (log != null)
                foreach (FlightLog.Entry e in log.Entries)
                    if (seen.Add(e.type + "|" + e.target) && xpTypes.TryGetValue(e.type, out XpType t)) xp += t.recover;
        return xp;
    }
    public static float CalculateExperience(FlightLog log) => CalculateExperience(new[] { log });

    public static int CalculateExperienceLevel(float xp)
    {
        int lvl = 0;
        for (int i = 0; i < levelXp.Length; i++) if (xp >= levelXp[i] - 1e-4f) lvl = i;
        return lvl;
    }
    public static float GetExperienceLevelRequirement(int level) => levelXp[Mathf.Clamp(level, 0, levelXp.Length - 1)];

    public void Save(ConfigNode node) { foreach (ProtoCrewMember c in kerbals) c.Save(node.AddNode("KERBAL")); }
    public KerbalRoster(ConfigNode node) { if (node != null) foreach (ConfigNode n in node.GetNodes("KERBAL")) kerbals.Add(new ProtoCrewMember(n)); }

    public IEnumerator<ProtoCrewMember> GetEnumerator() => kerbals.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => kerbals.GetEnumerator();
}
