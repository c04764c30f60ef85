// Stand-in (game): GameEvents, the game's event hub (Add, Remove, Fire).
using System;
using System.Collections.Generic;

public class EventVoid
{
    public delegate void OnEvent();
    readonly List<OnEvent> handlers = new List<OnEvent>();
    public string name;
    public EventVoid(string name) { this.name = name; }
    public void Add(OnEvent h) { if (!handlers.Contains(h)) handlers.Add(h); }
    public void Remove(OnEvent h) { handlers.Remove(h); }
    public int Count => handlers.Count;
    public void Fire()
    {
        // A handler that throws is caught and written to Console in this stub, and the rest still
        // run; the game's own GameEvents write such errors to the Unity log instead.
        foreach (var h in handlers.ToArray())
            try { h(); } catch (Exception e) { Console.WriteLine("[GameEvents] " + name + ": " + e); }
    }
}

public class EventData<T>
{
    public delegate void OnEvent(T data);
    readonly List<OnEvent> handlers = new List<OnEvent>();
    public string name;
    public EventData(string name) { this.name = name; }
    public void Add(OnEvent h) { if (!handlers.Contains(h)) handlers.Add(h); }
    public void Remove(OnEvent h) { handlers.Remove(h); }
    public int Count => handlers.Count;
    public void Fire(T data)
    {
        foreach (var h in handlers.ToArray())
            try { h(data); } catch (Exception e) { Console.WriteLine("[GameEvents] " + name + ": " + e); }
    }
}

public class EventData<T, U>
{
    public delegate void OnEvent(T data0, U data1);
    readonly List<OnEvent> handlers = new List<OnEvent>();
    public string name;
    public EventData(string name) { this.name = name; }
    public void Add(OnEvent h) { if (!handlers.Contains(h)) handlers.Add(h); }
    public void Remove(OnEvent h) { handlers.Remove(h); }
    public int Count => handlers.Count;
    public void Fire(T data0, U data1)
    {
        foreach (var h in handlers.ToArray())
            try { h(data0, data1); } catch (Exception e) { Console.WriteLine("[GameEvents] " + name + ": " + e); }
    }
}

public class EventData<T, U, V>
{
    public delegate void OnEvent(T data0, U data1, V data2);
    readonly List<OnEvent> handlers = new List<OnEvent>();
    public string name;
    public EventData(string name) { this.name = name; }
    public void Add(OnEvent h) { if (!handlers.Contains(h)) handlers.Add(h); }
    public void Remove(OnEvent h) { handlers.Remove(h); }
    public int Count => handlers.Count;
    public void Fire(T data0, U data1, V data2)
    {
        foreach (var h in handlers.ToArray())
            try { h(data0, data1, data2); } catch (Exception e) { Console.WriteLine("[GameEvents] " + name + ": " + e); }
    }
}

public static class GameEvents
{
    // scenes and game state
    public static EventData<GameScenes> onGameSceneLoadRequested = new EventData<GameScenes>("onGameSceneLoadRequested");
    public static EventData<GameScenes> onLevelWasLoaded = new EventData<GameScenes>("onLevelWasLoaded");
    public static EventData<GameScenes> onLevelWasLoadedGUIReady = new EventData<GameScenes>("onLevelWasLoadedGUIReady");
    public static EventData<ConfigNode> onGameStateSave = new EventData<ConfigNode>("onGameStateSave");
    public static EventData<ConfigNode> onGameStateLoad = new EventData<ConfigNode>("onGameStateLoad");
    public static EventData<Game> onGameStateSaved = new EventData<Game>("onGameStateSaved");
    public static EventData<Game> onGameStateCreated = new EventData<Game>("onGameStateCreated");
    public static EventVoid onGUIApplicationLauncherReady = new EventVoid("onGUIApplicationLauncherReady");
    public static EventVoid onGUIApplicationLauncherDestroyed = new EventVoid("onGUIApplicationLauncherDestroyed");

    // vessels
    public static EventData<Vessel> onVesselChange = new EventData<Vessel>("onVesselChange");
    public static EventData<Vessel, Vessel> onVesselSwitching = new EventData<Vessel, Vessel>("onVesselSwitching");
    public static EventData<Vessel> onVesselCreate = new EventData<Vessel>("onVesselCreate");
    public static EventData<Vessel> onVesselLoaded = new EventData<Vessel>("onVesselLoaded");
    public static EventData<Vessel> onVesselWillDestroy = new EventData<Vessel>("onVesselWillDestroy");
    public static EventData<Vessel> onVesselDestroy = new EventData<Vessel>("onVesselDestroy");
    public static EventData<Vessel> onVesselGoOnRails = new EventData<Vessel>("onVesselGoOnRails");
    public static EventData<Vessel> onVesselGoOffRails = new EventData<Vessel>("onVesselGoOffRails");
    public static EventData<ProtoVessel, bool> onVesselRecovered = new EventData<ProtoVessel, bool>("onVesselRecovered");
    public static EventData<Part> onPartDie = new EventData<Part>("onPartDie");
    public static EventData<ModuleInventoryPart> onModuleInventoryChanged = new EventData<ModuleInventoryPart>("onModuleInventoryChanged");


    public static class Contract
    {
        public static EventData<global::Contracts.Contract> onOffered = new EventData<global::Contracts.Contract>("Contract.onOffered");
        public static EventData<global::Contracts.Contract> onAccepted = new EventData<global::Contracts.Contract>("Contract.onAccepted");
        public static EventData<global::Contracts.Contract> onDeclined = new EventData<global::Contracts.Contract>("Contract.onDeclined");
        public static EventData<global::Contracts.Contract> onCompleted = new EventData<global::Contracts.Contract>("Contract.onCompleted");
        public static EventData<global::Contracts.Contract> onFailed = new EventData<global::Contracts.Contract>("Contract.onFailed");
        public static EventData<global::Contracts.Contract> onCancelled = new EventData<global::Contracts.Contract>("Contract.onCancelled");
        public static EventData<global::Contracts.Contract> onFinished = new EventData<global::Contracts.Contract>("Contract.onFinished");
        public static EventVoid onContractsLoaded = new EventVoid("Contract.onContractsLoaded");
        public static EventData<global::Contracts.Contract, global::Contracts.ContractParameter> onParameterChange =
            new EventData<global::Contracts.Contract, global::Contracts.ContractParameter>("Contract.onParameterChange");
    }
}
