// Stand-in (game): science - experiments (EXPERIMENT_DEFINITION), subjects with caps, data, ResearchAndDevelopment with
// the science total, ScienceUtil; the career totals Funding and Reputation; ProgressTracking (bodies reached).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

[Flags]
public enum ExperimentSituations { SrfLanded = 1, SrfSplashed = 2, FlyingLow = 4, FlyingHigh = 8, InSpaceLow = 16, InSpaceHigh = 32 }

public enum TransactionReasons
{
    None, ContractAdvance, ContractReward, ContractPenalty, ContractDecline, VesselRecovery, VesselLoss,
    ScienceTransmission, StructureConstruction, StructureRepair, StructureCollapse, Progression,
    RnDTechResearch, RnDPartPurchase, Cheating, Strategies, CrewRecruited, Any
}

internal static class SciText
{
    internal static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    internal static string Clean(string s) { if (string.IsNullOrEmpty(s)) return s ?? ""; int i = s.IndexOf('^'); return i >= 0 ? s.Substring(0, i) : s; }
    internal static float F(ConfigNode n, string key, float def) { float v; return n != null && float.TryParse(n.GetValue(key), NumberStyles.Float, Inv, out v) ? v : def; }
    internal static double D(ConfigNode n, string key, double def) { double v; return n != null && double.TryParse(n.GetValue(key), NumberStyles.Float, Inv, out v) ? v : def; }
    internal static bool B(ConfigNode n, string key, bool def) { string s = n?.GetValue(key); return s == null ? def : s.Trim().Equals("true", StringComparison.OrdinalIgnoreCase) || s.Trim() == "1"; }
    internal static string S(float f) => f.ToString("R", Inv);
    internal static string S(double d) => d.ToString("R", Inv);
    internal static double UT() { try { return Planetarium.GetUniversalTime(); } catch { return 0; } }
    // Scenario modules of the career exist only in the game modes that have them.
    internal static bool ModeHas(bool career, bool science)
    {
        Game g = HighLogic.CurrentGame;
        if (g == null) return true;
        if (g.Mode == Game.Modes.CAREER) return true;
        if (g.Mode == Game.Modes.SCIENCE_SANDBOX) return science;
        return false;
    }
}

public class ScienceExperiment
{
    public string id = "";
    public string experimentTitle = "";
    public float baseValue = 10f;
    public float scienceCap = 10f;
    public float dataScale = 1f;
    public uint situationMask = 63;
    public uint biomeMask;
    public bool requireAtmosphere, requireNoAtmosphere;
    public float requiredExperimentLevel;
    public bool applyScienceScale = true;

    public void Load(ConfigNode node)
    {
        id = node.GetValue("id") ?? id;
        experimentTitle = node.GetValue("title") ?? id;
        baseValue = SciText.F(node, "baseValue", baseValue);
        scienceCap = SciText.F(node, "scienceCap", scienceCap);
        dataScale = SciText.F(node, "dataScale", dataScale);
        if (dataScale <= 0f) dataScale = 1f;
        uint m;
        if (uint.TryParse(node.GetValue("situationMask"), out m)) situationMask = m;
        if (uint.TryParse(node.GetValue("biomeMask"), out m)) biomeMask = m;
        requireAtmosphere = SciText.B(node, "requireAtmosphere", false);
        requireNoAtmosphere = SciText.B(node, "requireNoAtmosphere", false);
        requiredExperimentLevel = SciText.F(node, "requiredExperimentLevel", 0f);
        applyScienceScale = SciText.B(node, "applyScienceScale", true);
    }
    /// <summary>
    /// Always true in this stub; in a career game KSP compares requiredExperimentLevel with the
    /// upgrade level of the Research and Development facility.
    /// </summary>
    public bool IsUnlocked() => true;
    public bool BiomeIsRelevantWhile(ExperimentSituations s) => (biomeMask & (uint)s) != 0;
    public bool IsAvailableWhile(ExperimentSituations s, CelestialBody body)
    {
        if ((situationMask & (uint)s) == 0) return false;
        if (body != null && requireAtmosphere && !body.atmosphere) return false;
        if (body != null && requireNoAtmosphere && body.atmosphere) return false;
        return true;
    }
    public override string ToString() => id;
}

public class ScienceSubject
{
    public string id = "";
    public string title = "";
    public float dataScale = 1f;
    public float subjectValue = 1f;
    public float scienceCap;
    public float science;
    public float scientificValue = 1f;

    public ScienceSubject(string id, string title, float dataScale, float subjectValue, float scienceCap)
    {
        this.id = id; this.title = title; this.dataScale = dataScale; this.subjectValue = subjectValue; this.scienceCap = scienceCap;
    }
    public ScienceSubject(ScienceExperiment exp, ExperimentSituations sit, CelestialBody body, string biome = "", string biomeDisplayName = "")
        : this(exp, sit, null, null, body, biome, biomeDisplayName) { }
    public ScienceSubject(ScienceExperiment exp, ExperimentSituations sit, string sourceUid, string sourceTitle, CelestialBody body, string biome = "", string biomeDisplayName = "")
    {
        bool useBiome = exp.BiomeIsRelevantWhile(sit) || !string.IsNullOrEmpty(sourceUid);
        string b = useBiome ? (biome ?? "") : "";
        string bodyName = body != null ? body.bodyName : "";
        id = exp.id + "@" + bodyName + sit + b.Replace(" ", "") + (string.IsNullOrEmpty(sourceUid) ? "" : "_" + sourceUid);
        string where = SciText.Clean(body != null ? body.displayName : bodyName);
        string bd = useBiome ? SciText.Clean(string.IsNullOrEmpty(biomeDisplayName) ? b : biomeDisplayName) : "";
        title = exp.experimentTitle + (string.IsNullOrEmpty(sourceTitle) ? "" : " of " + sourceTitle) + " " + ScienceUtil.SituationText(sit) + " " + where + (bd.Length > 0 ? "'s " + bd : "");
        dataScale = exp.dataScale;
        subjectValue = ScienceUtil.SituationValue(body, sit);
        scienceCap = exp.scienceCap * subjectValue;
    }
    public ScienceSubject(ConfigNode node) { Load(node); }

    public void Load(ConfigNode node)
    {
        id = node.GetValue("id") ?? "";
        title = node.GetValue("title") ?? id;
        dataScale = SciText.F(node, "dsc", 1f);
        subjectValue = SciText.F(node, "sbv", 1f);
        scienceCap = SciText.F(node, "cap", 0f);
        science = SciText.F(node, "sci", 0f);
        scientificValue = SciText.F(node, "scv", 1f);
    }
    public void Save(ConfigNode node)
    {
        node.AddValue("id", id);
        node.AddValue("title", title);
        node.AddValue("dsc", SciText.S(dataScale));
        node.AddValue("scv", SciText.S(scientificValue));
        node.AddValue("sbv", SciText.S(subjectValue));
        node.AddValue("sci", SciText.S(science));
        node.AddValue("cap", SciText.S(scienceCap));
    }
    public bool IsSameSubject(ScienceSubject s) => s != null && s.id == id;
    public bool HasPartialIDstring(string part) => id.Contains(part);
    public override string ToString() => id;
}

public class ScienceData
{
    public float dataAmount;
    public float baseTransmitValue;
    public float transmitBonus;
    public string subjectID = "";
    public string title = "";
    public bool triggered;
    public uint container;
    public float labValue;

    public ScienceData(float amount, float xmitValue, float xmitBonus, string id, string dataName, bool triggered = false, uint container = 0u)
    {
        dataAmount = amount; baseTransmitValue = xmitValue; transmitBonus = xmitBonus; subjectID = id; title = dataName;
        this.triggered = triggered; this.container = container;
    }
    public ScienceData(ConfigNode node) { Load(node); }
    public void Load(ConfigNode node)
    {
        subjectID = node.GetValue("subjectID") ?? "";
        title = node.GetValue("title") ?? "";
        dataAmount = SciText.F(node, "data", 0f);
        baseTransmitValue = SciText.F(node, "xmit", 0f);
        transmitBonus = SciText.F(node, "xmitBonus", 0f);
        labValue = SciText.F(node, "labValue", 0f);
        triggered = SciText.B(node, "triggered", false);
        uint c; if (uint.TryParse(node.GetValue("container"), out c)) container = c;
    }
    public void Save(ConfigNode node)
    {
        node.AddValue("subjectID", subjectID);
        node.AddValue("data", SciText.S(dataAmount));
        node.AddValue("xmit", SciText.S(baseTransmitValue));
        node.AddValue("xmitBonus", SciText.S(transmitBonus));
        node.AddValue("labValue", SciText.S(labValue));
        node.AddValue("title", title);
        node.AddValue("triggered", triggered ? "True" : "False");
        node.AddValue("container", container.ToString(SciText.Inv));
    }
    public ScienceData Copy() => new ScienceData(dataAmount, baseTransmitValue, transmitBonus, subjectID, title, triggered, container) { labValue = labValue };
    public override string ToString() => title + " (" + subjectID + ", " + dataAmount.ToString("0.##", SciText.Inv) + " Mits)";
}

public interface IScienceDataContainer
{
    ScienceData[] GetData();
    int GetScienceCount();
    bool IsRerunnable();
    void ReviewData();
    void ReviewDataItem(ScienceData data);
    void DumpData(ScienceData data);
    void ReturnData(ScienceData data);
}

public static class ScienceUtil
{
    // Situation value of a body: the home world gives the base values, its moons twice, other bodies four times,
    // the sun (a body without a parent) six times.
    static readonly Dictionary<ExperimentSituations, float> baseValue = new Dictionary<ExperimentSituations, float>
    {
        { ExperimentSituations.SrfLanded, 0.3f }, { ExperimentSituations.SrfSplashed, 0.4f },
        { ExperimentSituations.FlyingLow, 0.7f }, { ExperimentSituations.FlyingHigh, 0.9f },
        { ExperimentSituations.InSpaceLow, 1.0f }, { ExperimentSituations.InSpaceHigh, 1.5f },
    };
    public static float BodyFactor(CelestialBody body)
    {
        if (body == null || body.isHomeWorld) return 1f;
        if (body.referenceBody == null || body.referenceBody == body) return 6f;
        if (body.referenceBody.isHomeWorld) return 2f;
        return 4f;
    }
    /// <summary>
    /// The multiplier comes from the fixed table times BodyFactor, so no body can have its own
    /// values; KSP reads these per-situation multipliers from each body's scienceValues settings.
    /// </summary>
    public static float SituationValue(CelestialBody body, ExperimentSituations sit)
    {
        float v; if (!baseValue.TryGetValue(sit, out v)) v = 1f;
        return v * BodyFactor(body);
    }
    public static string SituationText(ExperimentSituations sit)
    {
        switch (sit)
        {
            case ExperimentSituations.SrfLanded: return "while landed at";
            case ExperimentSituations.SrfSplashed: return "while splashed down at";
            case ExperimentSituations.FlyingLow: return "while flying low over";
            case ExperimentSituations.FlyingHigh: return "while flying high over";
            case ExperimentSituations.InSpaceLow: return "while in space near";
            default: return "while in space high over";
        }
    }
    /// <summary>
    /// Both limits are derived from the atmosphere depth and the radius in this stub, whereas KSP
    /// takes the flying and space altitude thresholds from each body's scienceValues settings.
    /// </summary>
    public static double FlyingAltitudeThreshold(CelestialBody b) => b != null && b.atmosphere ? b.atmosphereDepth * 18.0 / 70.0 : 0;
    public static double SpaceAltitudeThreshold(CelestialBody b) => b != null ? Math.Max(b.Radius * 0.4, b.atmosphere ? b.atmosphereDepth : 0) : 250000;

    public static ExperimentSituations GetExperimentSituation(Vessel v)
    {
        if (v == null) return ExperimentSituations.SrfLanded;
        switch (v.situation)
        {
            case Vessel.Situations.LANDED: case Vessel.Situations.PRELAUNCH: return ExperimentSituations.SrfLanded;
            case Vessel.Situations.SPLASHED: return ExperimentSituations.SrfSplashed;
        }
        CelestialBody b = v.mainBody;
        if (b != null && b.atmosphere && v.altitude < b.atmosphereDepth)
            return v.altitude < FlyingAltitudeThreshold(b) ? ExperimentSituations.FlyingLow : ExperimentSituations.FlyingHigh;
        return v.altitude < SpaceAltitudeThreshold(b) ? ExperimentSituations.InSpaceLow : ExperimentSituations.InSpaceHigh;
    }

    // Biome name at latitude and longitude in degrees ("" when the body has no biome map).
    public static string GetExperimentBiome(CelestialBody body, double lat, double lon)
    {
        if (body == null || body.BiomeMap == null) return "";
        var a = body.BiomeMap.GetAtt(lat * Math.PI / 180.0, lon * Math.PI / 180.0);
        return a != null ? (a.name ?? "") : "";
    }
    public static string GetExperimentBiomeLocalized(CelestialBody body, double lat, double lon) => GetBiomedisplayName(body, GetExperimentBiome(body, lat, lon));

    public static string GetBiomedisplayName(CelestialBody body, string biome)
    {
        if (string.IsNullOrEmpty(biome)) return "";
        if (body != null && body.BiomeMap != null && body.BiomeMap.Attributes != null)
            foreach (var a in body.BiomeMap.Attributes)
                if (a != null && (a.name == biome || (a.name ?? "").Replace(" ", "") == biome))
                    return string.IsNullOrEmpty(a.displayname) ? a.name : SciText.Clean(a.displayname);
        return biome;
    }
}

[KSPScenario(ScenarioCreationOptions.AddToAllGames, GameScenes.SPACECENTER, GameScenes.EDITOR, GameScenes.FLIGHT, GameScenes.TRACKSTATION)]
public class ResearchAndDevelopment : ScenarioModule
{
    public static ResearchAndDevelopment Instance { get; private set; }
    float science;
    readonly Dictionary<string, ScienceSubject> subjects = new Dictionary<string, ScienceSubject>();

    public float Science => science;

    public override void OnAwake()
    {
        if (!SciText.ModeHas(true, true)) return;
        Instance = this;
        GameEvents.onVesselRecovered.Add(OnVesselRecovered);
    }
    void OnDestroy()
    {
        if (Instance != this) return;
        Instance = null;
        GameEvents.onVesselRecovered.Remove(OnVesselRecovered);
    }
    public override void OnLoad(ConfigNode node)
    {
        science = SciText.F(node, "sci", science);
        foreach (ConfigNode n in node.GetNodes("Science"))
        {
            var s = new ScienceSubject(n);
            if (s.id.Length > 0) subjects[s.id] = s;
        }
    }
    public override void OnSave(ConfigNode node)
    {
        node.AddValue("sci", SciText.S(science));
        foreach (ScienceSubject s in subjects.Values) s.Save(node.AddNode("Science"));
    }

    public void AddScience(float value, TransactionReasons reason)
    {
        // Only the total changes and a console line is written; KSP also fires
        // GameEvents.OnScienceChanged with the new total and the reason, so listeners of that
        // event hear nothing from this stub.
        science += value;
        Console.WriteLine("[R&D] science " + (value >= 0 ? "+" : "") + value.ToString("0.##", SciText.Inv) + " (" + reason + ") = " + science.ToString("0.##", SciText.Inv));
    }
    public void SetScience(float value, TransactionReasons reason) { AddScience(value - science, reason); }

    // Science earned for this data: data / dataScale * subjectValue * xmitScalar, no more than what is left below the cap.
    public static float GetScienceValue(float dataAmount, ScienceSubject subject, float xmitScalar = 1f)
    {
        if (subject == null) return 0f;
        float raw = dataAmount / Math.Max(1e-6f, subject.dataScale) * subject.subjectValue * xmitScalar;
        return Mathf.Clamp(raw, 0f, Math.Max(0f, subject.scienceCap - subject.science));
    }
    public static float GetReferenceDataValue(float dataAmount, ScienceSubject subject) => subject == null ? 0f : dataAmount / Math.Max(1e-6f, subject.dataScale) * subject.subjectValue;
    public static float GetSubjectValue(float subjectScience, ScienceSubject subject) => subject == null || subject.scienceCap <= 0f ? 0f : Mathf.Clamp01(1f - subjectScience / subject.scienceCap);
    public static float GetNextScienceValue(float dataAmount, ScienceSubject subject, float xmitScalar = 1f)
    {
        if (subject == null) return 0f;
        float first = GetScienceValue(dataAmount, subject, xmitScalar);
        float left = Math.Max(0f, subject.scienceCap - subject.science - first);
        float raw = dataAmount / Math.Max(1e-6f, subject.dataScale) * subject.subjectValue * xmitScalar;
        return Mathf.Clamp(raw, 0f, left);
    }

    public float SubmitScienceData(float dataAmount, ScienceSubject subject, float xmitScalar = 1f, ProtoVessel source = null, bool reverseEngineered = false)
    {
        if (subject == null) return 0f;
        ScienceSubject s;
        if (!subjects.TryGetValue(subject.id, out s)) subjects[subject.id] = s = subject;
        else if (!ReferenceEquals(s, subject)) { s.scienceCap = subject.scienceCap; s.subjectValue = subject.subjectValue; s.dataScale = subject.dataScale; }
        float got = GetScienceValue(dataAmount, s, xmitScalar);
        s.science += got;
        s.scientificValue = GetSubjectValue(s.science, s);
        if (!ReferenceEquals(s, subject)) { subject.science = s.science; subject.scientificValue = s.scientificValue; }
        if (got > 0f) AddScience(got, TransactionReasons.ScienceTransmission);
        return got;
    }

    // Recovered vessels pay the science of the data they carry (ScienceData nodes of their part modules).
    void OnVesselRecovered(ProtoVessel pv, bool quick)
    {
        if (pv == null || pv.protoPartSnapshots == null) return;
        foreach (var p in pv.protoPartSnapshots)
        {
            if (p == null || p.modules == null) continue;
            foreach (var m in p.modules)
            {
                if (m == null || m.moduleValues == null) continue;
                foreach (ConfigNode n in m.moduleValues.GetNodes("ScienceData"))
                {
                    var d = new ScienceData(n);
                    ScienceSubject s = GetSubjectByID(d.subjectID) ?? SubjectFromId(d.subjectID, d.title);
                    if (s != null) SubmitScienceData(d.dataAmount, s, 1f, pv, false);
                }
            }
        }
    }
    static ScienceSubject SubjectFromId(string id, string title)
    {
        if (string.IsNullOrEmpty(id)) return null;
        int at = id.IndexOf('@');
        ScienceExperiment e = at > 0 ? GetExperiment(id.Substring(0, at)) : null;
        if (e == null) return null;
        return new ScienceSubject(id, title, e.dataScale, 1f, e.scienceCap);
    }

    // ---- experiments (EXPERIMENT_DEFINITION nodes of the game database) ----
    static object cacheDb;
    static int cacheCount = -1;
    static Dictionary<string, ScienceExperiment> experiments = new Dictionary<string, ScienceExperiment>();
    static Dictionary<string, ScienceExperiment> Experiments()
    {
        GameDatabase db = GameDatabase.Instance;
        ConfigNode[] nodes = db != null ? db.GetConfigNodes("EXPERIMENT_DEFINITION") : new ConfigNode[0];
        if (!ReferenceEquals(db, cacheDb) || nodes.Length != cacheCount)
        {
            var d = new Dictionary<string, ScienceExperiment>();
            foreach (ConfigNode n in nodes)
            {
                string id = n.GetValue("id");
                if (string.IsNullOrEmpty(id)) continue;
                var e = new ScienceExperiment(); e.Load(n); d[id] = e;
            }
            experiments = d; cacheDb = db; cacheCount = nodes.Length;
        }
        return experiments;
    }
    public static ScienceExperiment GetExperiment(string experimentID)
    {
        ScienceExperiment e;
        return experimentID != null && Experiments().TryGetValue(experimentID, out e) ? e : null;
    }
    public static List<string> GetExperimentIDs() => Experiments().Keys.ToList();

    // ---- subjects ----
    public static ScienceSubject GetSubjectByID(string subjectID)
    {
        ScienceSubject s;
        return Instance != null && subjectID != null && Instance.subjects.TryGetValue(subjectID, out s) ? s : null;
    }
    public static List<ScienceSubject> GetSubjects() => Instance != null ? Instance.subjects.Values.ToList() : new List<ScienceSubject>();
    public static ScienceSubject GetExperimentSubject(ScienceExperiment experiment, ExperimentSituations situation, CelestialBody body, string biome, string biomeDisplayName)
        => GetExperimentSubject(experiment, situation, null, null, body, biome, biomeDisplayName);
    public static ScienceSubject GetExperimentSubject(ScienceExperiment experiment, ExperimentSituations situation, string sourceUId, string sourceTitle, CelestialBody body, string biome, string biomeDisplayName)
    {
        if (experiment == null) return null;
        var fresh = new ScienceSubject(experiment, situation, sourceUId, sourceTitle, body, biome, biomeDisplayName);
        if (Instance == null) return fresh;
        ScienceSubject s;
        if (Instance.subjects.TryGetValue(fresh.id, out s)) return s;
        Instance.subjects[fresh.id] = fresh;
        return fresh;
    }
}

[KSPScenario(ScenarioCreationOptions.AddToAllGames, GameScenes.SPACECENTER, GameScenes.EDITOR, GameScenes.FLIGHT, GameScenes.TRACKSTATION)]
public class Funding : ScenarioModule
{
    public static Funding Instance { get; private set; }
    // Funds of a new career game.
    public static double StartingFunds = 25000;
    /// <summary>
    /// A new game always starts from the static StartingFunds here; KSP sets starting funds from
    /// the difficulty settings of the career when the game is created.
    /// </summary>
    double funds = StartingFunds;
    public double Funds => funds;

    public override void OnAwake() { if (SciText.ModeHas(true, false)) Instance = this; }
    void OnDestroy() { if (Instance == this) Instance = null; }
    public override void OnLoad(ConfigNode node) { funds = SciText.D(node, "funds", funds); }
    public override void OnSave(ConfigNode node) { node.AddValue("funds", SciText.S(funds)); }
    public void AddFunds(double value, TransactionReasons reason)
    {
        // Only the balance changes and a console line is written; KSP also fires
        // GameEvents.OnFundsChanged with the new balance and the reason.
        funds += value;
        Console.WriteLine("[Funding] " + (value >= 0 ? "+" : "") + value.ToString("0.##", SciText.Inv) + " (" + reason + ") = " + funds.ToString("0.##", SciText.Inv));
    }
    public void SetFunds(double value, TransactionReasons reason) { AddFunds(value - funds, reason); }
}

[KSPScenario(ScenarioCreationOptions.AddToAllGames, GameScenes.SPACECENTER, GameScenes.EDITOR, GameScenes.FLIGHT, GameScenes.TRACKSTATION)]
public class Reputation : ScenarioModule
{
    public static Reputation Instance { get; private set; }
    public const float RepRange = 1000f;
    float rep;
    public float reputation => rep;
    public static float CurrentRep => Instance != null ? Instance.rep : 0f;
    public static float UnitRep => CurrentRep / RepRange;

    public override void OnAwake() { if (SciText.ModeHas(true, false)) Instance = this; }
    void OnDestroy() { if (Instance == this) Instance = null; }
    public override void OnLoad(ConfigNode node) { rep = SciText.F(node, "rep", rep); }
    public override void OnSave(ConfigNode node) { node.AddValue("rep", SciText.S(rep)); }
    // Reputation stays within [-RepRange, RepRange]; returns the change actually made.
    public float AddReputation(float value, TransactionReasons reason)
    {
        float before = rep;
        // The change is added in full and only clamped at the limits; KSP scales gains and losses
        // on curves, so they shrink as reputation nears either end, and it also fires
        // GameEvents.OnReputationChanged.
        rep = Mathf.Clamp(rep + value, -RepRange, RepRange);
        Console.WriteLine("[Reputation] " + (value >= 0 ? "+" : "") + value.ToString("0.##", SciText.Inv) + " (" + reason + ") = " + rep.ToString("0.##", SciText.Inv));
        return rep - before;
    }
    public void SetReputation(float value, TransactionReasons reason) { AddReputation(value - rep, reason); }
}

public class ProgressNode
{
    public string Id;
    public double reachedUT = -1, completedUT = -1;
    public bool IsReached => reachedUT >= 0;
    public bool IsComplete => completedUT >= 0;
    public ProgressNode(string id) { Id = id; }
    public void Reach() { if (!IsReached) reachedUT = SciText.UT(); }
    public void Complete() { Reach(); if (!IsComplete) completedUT = SciText.UT(); }
}

public class CelestialBodySubtree : ProgressNode
{
    public CelestialBody Body;
    public CelestialBodySubtree(CelestialBody body) : base(body != null ? body.bodyName : "") { Body = body; }
}

// Records the bodies reached: the home world from the start, and every body an active vessel is at.
[KSPScenario(ScenarioCreationOptions.AddToAllGames, GameScenes.SPACECENTER, GameScenes.EDITOR, GameScenes.FLIGHT, GameScenes.TRACKSTATION)]
public class ProgressTracking : ScenarioModule
{
    public static ProgressTracking Instance { get; private set; }
    readonly Dictionary<string, CelestialBodySubtree> trees = new Dictionary<string, CelestialBodySubtree>();

    public override void OnAwake() { if (SciText.ModeHas(true, true)) Instance = this; }
    void OnDestroy() { if (Instance == this) Instance = null; }

    public CelestialBodySubtree GetBodyTree(CelestialBody body)
    {
        if (body == null) return null;
        CelestialBodySubtree t;
        if (!trees.TryGetValue(body.bodyName, out t)) trees[body.bodyName] = t = new CelestialBodySubtree(body);
        else if (t.Body == null) t.Body = body;
        if (body.isHomeWorld) t.Reach();
        return t;
    }
    public CelestialBodySubtree GetBodyTree(string bodyName)
    {
        CelestialBody b = FlightGlobals.Bodies?.FirstOrDefault(x => x != null && (x.bodyName == bodyName || x.name == bodyName));
        if (b != null) return GetBodyTree(b);
        CelestialBodySubtree t;
        return trees.TryGetValue(bodyName ?? "", out t) ? t : null;
    }
    // Host: mark a body as reached.
    public void SetReached(CelestialBody body) { GetBodyTree(body)?.Reach(); }

    void Update()
    {
        if (Instance != this) return;
        Vessel v = FlightGlobals.ActiveVessel;
        if (v != null && v.mainBody != null) GetBodyTree(v.mainBody).Reach();
    }
    public override void OnLoad(ConfigNode node)
    {
        foreach (ConfigNode n in node.GetNodes("BODY"))
        {
            string name = n.GetValue("name");
            if (string.IsNullOrEmpty(name)) continue;
            var t = new CelestialBodySubtree(null) { Id = name };
            t.reachedUT = SciText.D(n, "reached", -1);
            t.completedUT = SciText.D(n, "completed", -1);
            trees[name] = t;
        }
    }
    public override void OnSave(ConfigNode node)
    {
        foreach (var t in trees.Values)
        {
            if (!t.IsReached) continue;
            ConfigNode n = node.AddNode("BODY");
            n.AddValue("name", t.Id);
            n.AddValue("reached", SciText.S(t.reachedUT));
            if (t.IsComplete) n.AddValue("completed", SciText.S(t.completedUT));
        }
    }
}
