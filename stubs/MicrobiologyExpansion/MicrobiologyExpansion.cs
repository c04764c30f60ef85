// Stand-in (game mod MicrobiologyExpansion): its database of discovered and lab-processed microbes, kept in the save.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// A microbe the mod knows of.
public class Microbe
{
    public string name;
    public string displayName;
    public string body;
    public bool processed;
    public Microbe(string name) { this.name = name; displayName = name; }
    public override string ToString() { return name; }
}

public class MicrobiologyDatabase
{
    static MicrobiologyDatabase instance;
    public static MicrobiologyDatabase Instance { get { return instance ?? (instance = new MicrobiologyDatabase()); } }

    readonly List<Microbe> discovered = new List<Microbe>();

    /// The microbes discovered in this game, in order of discovery.
    public List<Microbe> DiscoveredMicrobes { get { return discovered; } }

    public bool IsMicrobeProcessed(Microbe microbe) { return microbe != null && microbe.processed; }

    public Microbe Find(string name) { return discovered.FirstOrDefault(m => m.name == name); }

    /// Host: discovers a microbe (once). Returns it.
    public Microbe Discover(string name, string body = null)
    {
        Microbe m = Find(name);
        if (m != null) return m;
        m = new Microbe(name) { body = body };
        discovered.Add(m);
        Debug.Log("[MicrobiologyExpansion] discovered microbe " + name + (body != null ? " on " + body : ""));
        return m;
    }

    /// Host: a lab processes a microbe (discovering it first if needed). Returns it.
    public Microbe Process(string name)
    {
        Microbe m = Discover(name);
        if (!m.processed) { m.processed = true; Debug.Log("[MicrobiologyExpansion] processed microbe " + name); }
        return m;
    }

    public void Clear() { discovered.Clear(); }
}

/// Forgets the microbes of an earlier start (in the same process).
[KSPAddon(KSPAddon.Startup.Instantly, false)]
public class MicrobiologyStart : MonoBehaviour
{
    void Awake() { MicrobiologyDatabase.Instance.Clear(); }
}

/// Keeps the database in the save (SCENARIO MicrobiologyScenario, one MICROBE node per microbe).
[KSPScenario(ScenarioCreationOptions.AddToAllGames, GameScenes.SPACECENTER, GameScenes.FLIGHT, GameScenes.TRACKSTATION, GameScenes.EDITOR)]
public class MicrobiologyScenario : ScenarioModule
{
    public override void OnLoad(ConfigNode node)
    {
        MicrobiologyDatabase db = MicrobiologyDatabase.Instance;
        db.Clear();
        foreach (ConfigNode n in node.GetNodes("MICROBE"))
        {
            string name = n.GetValue("name");
            if (string.IsNullOrEmpty(name)) continue;
            Microbe m = new Microbe(name) { body = n.GetValue("body") };
            bool p = false; n.TryGetValue("processed", ref p); m.processed = p;
            db.DiscoveredMicrobes.Add(m);
        }
    }

    public override void OnSave(ConfigNode node)
    {
        foreach (Microbe m in MicrobiologyDatabase.Instance.DiscoveredMicrobes)
        {
            ConfigNode n = node.AddNode("MICROBE");
            n.AddValue("name", m.name);
            if (m.body != null) n.AddValue("body", m.body);
            n.AddValue("processed", m.processed);
        }
    }
}
