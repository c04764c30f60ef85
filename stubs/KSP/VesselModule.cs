// Stand-in (game): PartModule and its Fields/Events/Actions, built by reflection from [KSPField], [KSPEvent] and
// [KSPAction]; persistent fields, event states and action states are saved and loaded.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine;

/// <summary>
/// Mimics the game's part-module plumbing: PartModule creates its field, event and action lists on
/// first access by reflecting over attributed members from the concrete type down to MonoBehaviour,
/// keeping the most-derived member when names repeat. Load and Save pass a config node through
/// those lists before calling OnLoad or OnSave, and they log exceptions from those overrides
/// instead of rethrowing them.
/// </summary>
public enum StartState { None = 0, Editor = 1, PreLaunch = 2, Landed = 4, Splashed = 8, Flying = 16, Orbital = 32, SubOrbital = 64, Docked = 128 }

public enum KSPActionType { Toggle, Activate, Deactivate }

[Flags]
public enum KSPActionGroup { None = 0, Stage = 1, Gear = 2, Light = 4, RCS = 8, SAS = 16, Brakes = 32, Abort = 64, Custom01 = 128, Custom02 = 256, Custom03 = 512, Custom04 = 1024, Custom05 = 2048, Custom06 = 4096, Custom07 = 8192, Custom08 = 16384, Custom09 = 32768, Custom10 = 65536, REPLACEWITHDEFAULT = 131072 }

public class KSPActionParam
{
    public KSPActionGroup group;
    public KSPActionType type;
    public KSPActionParam(KSPActionGroup group, KSPActionType type) { this.group = group; this.type = type; }
}

public class PartModule : MonoBehaviour
{
    public Part part;
    public Vessel vessel => part != null ? part.vessel : null;
    string modName;
    public string moduleName { get => modName ?? (modName = GetType().Name); set => modName = value; }
    public bool isEnabled = true;
    public ProtoPartModuleSnapshot snapshot;

    BaseFieldList fields; BaseEventList events; BaseActionList actions;
    public BaseFieldList Fields => fields ?? (fields = new BaseFieldList(this));
    public BaseEventList Events => events ?? (events = new BaseEventList(this));
    public BaseActionList Actions => actions ?? (actions = new BaseActionList(this));

    public virtual void OnAwake() { }
    public virtual void OnStart(StartState state) { }
    public virtual void OnStartFinished(StartState state) { }
    public virtual void OnLoad(ConfigNode node) { }
    public virtual void OnSave(ConfigNode node) { }
    public virtual string GetInfo() { return ""; }
    public virtual string GetModuleDisplayName() { return moduleName; }
    public virtual void OnActive() { }
    public virtual void OnInactive() { }

    /// Sets the [KSPField] fields named in the node (with type conversion), event and action states, then OnLoad.
    public void Load(ConfigNode node)
    {
        if (node == null) return;
        if (node.HasValue("isEnabled")) isEnabled = VesselHost.ParseBool(node.GetValue("isEnabled"), true);
        Fields.Load(node);
        ConfigNode ev = node.GetNode("EVENTS");
        if (ev != null) Events.Load(ev);
        ConfigNode ac = node.GetNode("ACTIONS");
        if (ac != null) Actions.Load(ac);
        try { OnLoad(node); } catch (Exception e) { Debug.LogException(e); }
    }

    /// Writes name, isEnabled, the persistent fields, EVENTS, ACTIONS, then OnSave.
    public void Save(ConfigNode node)
    {
        node.AddValue("name", moduleName);
        node.AddValue("isEnabled", isEnabled ? "True" : "False");
        Fields.Save(node);
        Events.Save(node.AddNode("EVENTS"));
        Actions.Save(node.AddNode("ACTIONS"));
        try { OnSave(node); } catch (Exception e) { Debug.LogException(e); }
    }
}

public abstract class BaseMember
{
    public string name, guiName;
    public object host;
    protected static IEnumerable<Type> Chain(Type t) { for (; t != null && t != typeof(MonoBehaviour); t = t.BaseType) yield return t; }
    protected const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
}

public class BaseField : BaseMember
{
    public bool guiActive, guiActiveEditor, isPersistant;
    public string guiUnits = "", guiFormat = "";
    public readonly FieldInfo FieldInfo;
    public readonly PropertyInfo PropertyInfo;
    public readonly KSPField Attribute;
    public object uiControlFlight, uiControlEditor;

    public BaseField(KSPField a, MemberInfo member, object host)
    {
        Attribute = a; this.host = host; name = member.Name;
        FieldInfo = member as FieldInfo; PropertyInfo = member as PropertyInfo;
        guiName = string.IsNullOrEmpty(a.guiName) ? name : a.guiName;
        guiActive = a.guiActive; guiActiveEditor = a.guiActiveEditor; isPersistant = a.isPersistant;
        var toggle = member.GetCustomAttribute<UI_Toggle>();
        if (toggle != null) uiControlFlight = uiControlEditor = toggle;
    }

    public Type FieldType => FieldInfo != null ? FieldInfo.FieldType : PropertyInfo.PropertyType;
    public object GetValue(object target) => FieldInfo != null ? FieldInfo.GetValue(target) : PropertyInfo.GetValue(target);
    public T GetValue<T>(object target) => (T)GetValue(target);
    public object value => GetValue(host);
    public void SetValue(object newValue, object target)
    {
        object v = newValue is string s && FieldType != typeof(string) ? VesselHost.Convert(s, FieldType) : newValue;
        if (v == null && FieldType.IsValueType) return;
        if (FieldInfo != null) FieldInfo.SetValue(target, v); else if (PropertyInfo.CanWrite) PropertyInfo.SetValue(target, v);
    }
    public bool Read(string text, object target)
    {
        object v = VesselHost.Convert(text, FieldType);
        if (v == null && FieldType != typeof(string)) return false;
        SetValue(v, target);
        return true;
    }
    public string GetStringValue(object target, bool gui) => VesselHost.Str(GetValue(target));
}

public class BaseFieldList : IEnumerable<BaseField>
{
    readonly List<BaseField> list = new List<BaseField>();
    public readonly object host;

    public BaseFieldList(object host)
    {
        this.host = host;
        var seen = new HashSet<string>();
        for (Type t = host.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            foreach (MemberInfo m in t.GetMembers(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                if (!(m is FieldInfo) && !(m is PropertyInfo)) continue;
                var a = m.GetCustomAttribute<KSPField>();
                if (a != null && seen.Add(m.Name)) list.Add(new BaseField(a, m, host));
            }
    }

    public int Count => list.Count;
    public BaseField this[int i] => list[i];
    public BaseField this[string name] => list.FirstOrDefault(f => f.name == name);
    public T GetValue<T>(string name) { var f = this[name]; return f == null ? default(T) : (T)f.GetValue(host); }
    public object GetValue(string name) => this[name]?.GetValue(host);
    public bool SetValue(string name, object value) { var f = this[name]; if (f == null) return false; f.SetValue(value, host); return true; }

    public void Load(ConfigNode node)
    {
        foreach (BaseField f in list)
        {
            if (!node.HasValue(f.name)) continue;
            try { f.Read(node.GetValue(f.name), host); }
            catch (Exception e) { Debug.LogWarning("[PartModule] field " + f.name + ": " + e.Message); }
        }
    }
    public void Save(ConfigNode node)
    {
        foreach (BaseField f in list)
            if (f.isPersistant) node.AddValue(f.name, VesselHost.Str(f.GetValue(host)));
    }
    public IEnumerator<BaseField> GetEnumerator() => list.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => list.GetEnumerator();
}

public delegate void BaseEventDelegate();
public delegate void BaseActionDelegate(KSPActionParam param);

public class BaseEvent : BaseMember
{
    public bool active, guiActive, guiActiveEditor, guiActiveUnfocused, externalToEVAOnly, isPersistent = true;
    public float unfocusedRange;
    public int id;
    readonly BaseEventDelegate onEvent;

    public BaseEvent(string name, BaseEventDelegate del, KSPEvent a, object host)
    {
        this.name = name; onEvent = del; this.host = host; id = name.GetHashCode();
        guiName = string.IsNullOrEmpty(a.guiName) ? name : a.guiName;
        active = a.active; guiActive = a.guiActive; guiActiveEditor = a.guiActiveEditor;
        guiActiveUnfocused = a.guiActiveUnfocused; externalToEVAOnly = a.externalToEVAOnly; unfocusedRange = a.unfocusedRange;
    }
    public void Invoke() { onEvent(); }

    public void Save(ConfigNode node)
    {
        node.AddValue("active", active ? "True" : "False");
        node.AddValue("guiActive", guiActive ? "True" : "False");
        node.AddValue("guiName", guiName ?? "");
        node.AddValue("guiActiveUnfocused", guiActiveUnfocused ? "True" : "False");
    }
    public void Load(ConfigNode node)
    {
        if (node.HasValue("active")) active = VesselHost.ParseBool(node.GetValue("active"), active);
        if (node.HasValue("guiActive")) guiActive = VesselHost.ParseBool(node.GetValue("guiActive"), guiActive);
        if (node.HasValue("guiActiveUnfocused")) guiActiveUnfocused = VesselHost.ParseBool(node.GetValue("guiActiveUnfocused"), guiActiveUnfocused);
        if (node.HasValue("guiName")) guiName = node.GetValue("guiName");
    }
}

public class BaseEventList : IEnumerable<BaseEvent>
{
    readonly List<BaseEvent> list = new List<BaseEvent>();
    public BaseEventList(object host)
    {
        var seen = new HashSet<string>();
        for (Type t = host.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                var a = m.GetCustomAttribute<KSPEvent>();
                if (a == null || m.GetParameters().Length != 0 || !seen.Add(m.Name)) continue;
                MethodInfo mi = m;
                list.Add(new BaseEvent(m.Name, () => VesselHost.Call(mi, host, null), a, host));
            }
    }
    public int Count => list.Count;
    public BaseEvent this[int i] => list[i];
    public BaseEvent this[string name] => list.FirstOrDefault(e => e.name == name);
    public BaseEvent Find(string name) => this[name];
    public void Add(BaseEvent e) { list.Add(e); }
    public void Save(ConfigNode node) { foreach (BaseEvent e in list) e.Save(node.AddNode(e.name)); }
    public void Load(ConfigNode node) { foreach (BaseEvent e in list) { ConfigNode n = node.GetNode(e.name); if (n != null) e.Load(n); } }
    public IEnumerator<BaseEvent> GetEnumerator() => list.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => list.GetEnumerator();
}

public class BaseAction : BaseMember
{
    public bool active = true;
    public KSPActionGroup actionGroup, defaultActionGroup;
    readonly BaseActionDelegate onAction;
    /// <summary>
    /// The attribute's action group is never read, so actionGroup and defaultActionGroup stay None
    /// until Load sets them; in the game, a group given in [KSPAction] becomes the action's default
    /// group.
    /// </summary>
    public BaseAction(string name, BaseActionDelegate del, KSPAction a, object host)
    {
        this.name = name; onAction = del; this.host = host;
        guiName = string.IsNullOrEmpty(a.guiName) ? name : a.guiName;
    }
    public void Invoke(KSPActionParam param) { onAction(param); }
}

public class BaseActionList : IEnumerable<BaseAction>
{
    readonly List<BaseAction> list = new List<BaseAction>();
    public BaseActionList(object host)
    {
        var seen = new HashSet<string>();
        for (Type t = host.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                var a = m.GetCustomAttribute<KSPAction>();
                var ps = m.GetParameters();
                if (a == null || ps.Length != 1 || ps[0].ParameterType != typeof(KSPActionParam) || !seen.Add(m.Name)) continue;
                MethodInfo mi = m;
                list.Add(new BaseAction(m.Name, p => VesselHost.Call(mi, host, new object[] { p }), a, host));
            }
    }
    public int Count => list.Count;
    public BaseAction this[int i] => list[i];
    public BaseAction this[string name] => list.FirstOrDefault(e => e.name == name);
    public void Save(ConfigNode node)
    {
        foreach (BaseAction a in list) { ConfigNode n = node.AddNode(a.name); n.AddValue("actionGroup", a.actionGroup.ToString()); n.AddValue("active", a.active ? "True" : "False"); }
    }
    public void Load(ConfigNode node)
    {
        foreach (BaseAction a in list)
        {
            ConfigNode n = node.GetNode(a.name);
            if (n == null) continue;
            if (n.HasValue("actionGroup") && Enum.TryParse(n.GetValue("actionGroup").Replace(" ", ""), true, out KSPActionGroup g)) a.actionGroup = g;
            if (n.HasValue("active")) a.active = VesselHost.ParseBool(n.GetValue("active"), true);
        }
    }
    public IEnumerator<BaseAction> GetEnumerator() => list.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => list.GetEnumerator();
}
