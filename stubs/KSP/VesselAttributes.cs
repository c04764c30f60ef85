// Stand-in (game): the attributes that mark add-ons, scenarios and part module members.
using System;

[AttributeUsage(AttributeTargets.Class)]
public class KSPAddon : Attribute
{
    /// <summary>The scene that starts an add-on. Negative values stand for groups of scenes.</summary>
    public enum Startup
    {
        /// <summary>Every game scene that the app launcher lists: space centre, flight, tracking station, editor.</summary>
        AllGameScenes = -5,
        FlightAndKSC = -3,
        Instantly = -2,
        EveryScene = -1,
        MainMenu = 2,
        SpaceCentre = 5,
        TrackingStation = 6,
        Flight = 7,
        EditorAny = 8
    }

    public Startup startup;
    public bool once;

    public KSPAddon(Startup startup, bool once)
    {
        this.startup = startup;
        this.once = once;
    }
}

/// <summary>
/// Only these scenes are declared in this stub; KSP's GameScenes has more members, such as
/// SETTINGS, CREDITS and PSYSTEM.
/// </summary>
public enum GameScenes { LOADING = 0, MAINMENU = 2, SPACECENTER = 5, EDITOR = 6, FLIGHT = 7, TRACKSTATION = 8 }

public enum ScenarioCreationOptions { None = 0, AddToAllGames = 1 }

[AttributeUsage(AttributeTargets.Class)]
public class KSPScenario : Attribute
{
    public ScenarioCreationOptions createOptions;
    public GameScenes[] tgtScenes;

    public KSPScenario(ScenarioCreationOptions createOptions, params GameScenes[] tgtScenes)
    {
        this.createOptions = createOptions;
        this.tgtScenes = tgtScenes;
    }
}

[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
public class KSPField : Attribute
{
    public bool isPersistant;
    public bool guiActive;
    public bool guiActiveEditor;
    public string guiName;
}

[AttributeUsage(AttributeTargets.Method)]
public class KSPEvent : Attribute
{
    public bool active = true;
    public bool guiActive;
    public bool guiActiveEditor;
    public bool guiActiveUnfocused;
    public bool externalToEVAOnly = true;
    public float unfocusedRange = 2f;
    public string guiName;
}

[AttributeUsage(AttributeTargets.Method)]
public class KSPAction : Attribute
{
    public string guiName;
    public KSPAction(string guiName) { this.guiName = guiName; }
}

[AttributeUsage(AttributeTargets.Field)]
public class UI_Toggle : Attribute
{
    public string enabledText = "On";
    public string disabledText = "Off";
}
