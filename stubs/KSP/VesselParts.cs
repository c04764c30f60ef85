// Stand-in (game): stock part modules the mod uses - KerbalEVA, ModuleInventoryPart (slots with stored part stacks),
// ModuleCargoPart, ModuleScienceContainer, ModuleLight - and the DictionaryValueList collection.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Gives reduced versions of stock modules. Inventory slots are keyed by index in an
/// insertion-ordered map, and each change is pushed to an attached kerbal. The science container
/// enforces a capacity and rejects repeated subjects. The light and EVA modules only flip flags and
/// event visibility.
/// </summary>
public class DictionaryValueList<TKey, TValue> : IEnumerable<TValue>
{
    readonly Dictionary<TKey, TValue> dict = new Dictionary<TKey, TValue>();
    readonly List<TKey> keys = new List<TKey>();
    public int Count => keys.Count;
    public TValue At(int index) => dict[keys[index]];
    public TKey KeyAt(int index) => keys[index];
    public bool ContainsKey(TKey key) => dict.ContainsKey(key);
    public bool TryGetValue(TKey key, out TValue value) => dict.TryGetValue(key, out value);
    public TValue this[TKey key]
    {
        get => dict[key];
        set { if (!dict.ContainsKey(key)) keys.Add(key); dict[key] = value; }
    }
    public void Add(TKey key, TValue value) { dict.Add(key, value); keys.Add(key); }
    public bool Remove(TKey key) { keys.Remove(key); return dict.Remove(key); }
    public void Clear() { dict.Clear(); keys.Clear(); }
    public List<TKey> KeysList => new List<TKey>(keys);
    public List<TValue> ValuesList => keys.Select(k => dict[k]).ToList();
    public IEnumerator<TValue> GetEnumerator() => keys.Select(k => dict[k]).ToList().GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public class KerbalAnimationState
{
    public string animationName;
    public KerbalAnimationState(string animationName) { this.animationName = animationName; }
}

public class KerbalAnimationManager
{
    public KerbalAnimationState seatIdle = new KerbalAnimationState("idle_seated");
    public KerbalAnimationState idle = new KerbalAnimationState("idle");
    public KerbalAnimationState walkFwd = new KerbalAnimationState("wkC_forward");
    public KerbalAnimationState swimFwd = new KerbalAnimationState("swim_forward");
}

public class KerbalEVA : PartModule
{
    public float walkSpeed = 0.8f, runSpeed = 2.2f, swimSpeed = 0.8f, strafeSpeed = 0.3f, turnRate = 3f, jumpForce = 3f;
    [KSPField(isPersistant = true)] public bool lampOn;
    public KerbalAnimationManager Animations = new KerbalAnimationManager();
    public ProtoCrewMember Crew => part != null && part.protoModuleCrew.Count > 0 ? part.protoModuleCrew[0] : null;
    public ModuleInventoryPart ModuleInventoryPartReference => part != null ? part.FindModuleImplementing<ModuleInventoryPart>() : null;
    public bool OnALadder, JetpackDeployed;
    /// <summary>
    /// Always false in this stub; in the game it reports whether the kerbal is sitting in an
    /// external command seat.
    /// </summary>
    public bool IsSeated() => false;

    [KSPEvent(guiActive = true, guiName = "Lights")]
    public void ToggleLamp() { lampOn = !lampOn; }
}

public class StoredPart
{
    public string partName, variantName = "";
    public int slotIndex, quantity = 1, stackCapacity = 1;
    public ProtoPartSnapshot snapshot;
    public StoredPart(string partName, int slotIndex) { this.partName = partName; this.slotIndex = slotIndex; }

    public void Save(ConfigNode node)
    {
        node.AddValue("slotIndex", slotIndex.ToString());
        node.AddValue("partName", partName);
        node.AddValue("quantity", quantity.ToString());
        node.AddValue("stackCapacity", stackCapacity.ToString());
        node.AddValue("variantName", variantName ?? "");
    }
    public static StoredPart Load(ConfigNode node)
    {
        var s = new StoredPart(node.GetValue("partName"), (int)VesselHost.ParseFloat(node.GetValue("slotIndex"), 0));
        s.quantity = (int)VesselHost.ParseFloat(node.GetValue("quantity"), 1);
        s.stackCapacity = (int)VesselHost.ParseFloat(node.GetValue("stackCapacity"), 1);
        s.variantName = node.GetValue("variantName") ?? "";
        return s;
    }
}

public class ModuleCargoPart : PartModule
{
    [KSPField] public int stackableQuantity = 1;
    [KSPField] public float packedVolume = 1f;
    [KSPField] public bool kinematicDelay, reinitResourcesOnStoreInVessel;
}

public class ModuleInventoryPart : PartModule
{
    [KSPField] public int InventorySlots = 9;
    [KSPField] public float packedVolumeLimit = 0f, massLimit = 0f;
    [KSPField] public bool allowedKerbalEva = true;
    public string kerbalName;
    /// The kerbal whose own inventory this is (kept aside while the kerbal is not on EVA).
    public ProtoCrewMember kerbal;
    public DictionaryValueList<int, StoredPart> storedParts = new DictionaryValueList<int, StoredPart>();

    public List<string> InventoryPartsList
    {
        get { var l = new List<string>(); for (int i = 0; i < storedParts.Count; i++) l.Add(storedParts.At(i).partName); return l; }
    }
    public bool InventoryIsEmpty => storedParts.Count == 0;
    public bool InventoryIsFull => FirstEmptySlot() < 0;
    public int TotalEmptySlots() { int n = 0; for (int i = 0; i < InventorySlots; i++) if (!storedParts.ContainsKey(i)) n++; return n; }

    public int FirstEmptySlot() { for (int i = 0; i < InventorySlots; i++) if (!storedParts.ContainsKey(i)) return i; return -1; }
    public bool IsSlotEmpty(int slot) => !storedParts.ContainsKey(slot);
    public bool ContainsPart(string partName) { for (int i = 0; i < storedParts.Count; i++) if (storedParts.At(i).partName == partName) return true; return false; }
    public int TotalAmountOfPartStored(string partName)
    { int n = 0; for (int i = 0; i < storedParts.Count; i++) if (storedParts.At(i).partName == partName) n += storedParts.At(i).quantity; return n; }

    /// Puts one of the part in an empty slot; its stack capacity comes from the part's ModuleCargoPart.
    public bool StoreCargoPartAtSlot(string partName, int slotIndex)
    {
        if (slotIndex < 0 || slotIndex >= InventorySlots || storedParts.ContainsKey(slotIndex)) return false;
        AvailablePart ap = PartLoader.getPartInfoByName(partName);
        if (ap == null) return false;
        var s = new StoredPart(partName, slotIndex) { quantity = 1, stackCapacity = ap.StackCapacity };
        storedParts.Add(slotIndex, s);
        Changed();
        return true;
    }
    public bool StoreCargoPartAtSlot(Part part, int slotIndex) => part != null && part.partInfo != null && StoreCargoPartAtSlot(part.partInfo.name, slotIndex);

    public bool UpdateStackAmountAtSlot(int slotIndex, int amount, string variantName = "")
    {
        if (!storedParts.TryGetValue(slotIndex, out StoredPart s) || amount < 1 || amount > Math.Max(1, s.stackCapacity)) return false;
        s.quantity = amount;
        if (!string.IsNullOrEmpty(variantName)) s.variantName = variantName;
        Changed();
        return true;
    }

    public bool ClearPartAtSlot(int slotIndex)
    {
        if (!storedParts.Remove(slotIndex)) return false;
        Changed();
        return true;
    }

    /// Removes up to n of the part, emptiest stacks last; true when n were removed.
    public bool RemoveNPartsFromInventory(string partName, int n, bool playSound = true)
    {
        int left = n;
        foreach (StoredPart s in storedParts.ValuesList.Where(x => x.partName == partName).OrderBy(x => x.slotIndex))
        {
            if (left <= 0) break;
            int take = Math.Min(left, s.quantity);
            s.quantity -= take; left -= take;
            if (s.quantity <= 0) storedParts.Remove(s.slotIndex);
        }
        Changed();
        return left <= 0;
    }

    void Changed() { if (kerbal != null) kerbal.StoreInventory(this); }

    public void SaveInventory(ConfigNode node)
    {
        ConfigNode sp = node.AddNode("STOREDPARTS");
        for (int i = 0; i < storedParts.Count; i++) storedParts.At(i).Save(sp.AddNode("STOREDPART"));
    }
    public void LoadInventory(ConfigNode node)
    {
        storedParts.Clear();
        ConfigNode sp = node != null ? node.GetNode("STOREDPARTS") : null;
        if (sp == null) return;
        foreach (ConfigNode n in sp.GetNodes("STOREDPART"))
        {
            StoredPart s = StoredPart.Load(n);
            if (!string.IsNullOrEmpty(s.partName) && !storedParts.ContainsKey(s.slotIndex)) storedParts.Add(s.slotIndex, s);
        }
    }

    public override void OnSave(ConfigNode node) { SaveInventory(node); }
    public override void OnLoad(ConfigNode node) { if (node.HasNode("STOREDPARTS")) LoadInventory(node); }
}

public class ModuleScienceContainer : PartModule, IScienceDataContainer
{
    [KSPField] public bool allowRepeatedSubjects, evaOnlyStorage;
    [KSPField] public float storageRange = 2f;
    [KSPField] public int capacity;
    readonly List<ScienceData> storedData = new List<ScienceData>();

    public bool HasData(ScienceData data) => data != null && storedData.Any(d => d == data || d.subjectID == data.subjectID);
    public bool AddData(ScienceData data)
    {
        if (data == null || (capacity > 0 && storedData.Count >= capacity)) return false;
        if (!allowRepeatedSubjects && HasData(data)) return false;
        storedData.Add(data);
        return true;
    }
    public void RemoveData(ScienceData data) { storedData.Remove(data); }
    public ScienceData[] GetData() => storedData.ToArray();
    public int GetScienceCount() => storedData.Count;
    public void DumpData(ScienceData data) { storedData.Remove(data); }
    public bool IsRerunnable() => true;
    /// <summary>
    /// ReviewData and ReviewDataItem do nothing here; the game's container opens the science
    /// results dialog for its data.
    /// </summary>
    public void ReviewData() { }
    public void ReviewDataItem(ScienceData data) { }
    public void ReturnData(ScienceData data) { AddData(data); }

    public override void OnSave(ConfigNode node) { foreach (ScienceData d in storedData) d.Save(node.AddNode("ScienceData")); }
    public override void OnLoad(ConfigNode node)
    {
        if (!node.HasNode("ScienceData")) return;
        storedData.Clear();
        foreach (ConfigNode n in node.GetNodes("ScienceData")) storedData.Add(new ScienceData(n));
    }
}

public class ModuleLight : PartModule
{
    [KSPField(isPersistant = true)] public bool isOn;
    [KSPField] public string lightName = "";
    [KSPField] public float resourceAmount = 0.04f;

    [KSPEvent(guiActive = true, guiName = "Lights On")]
    public void LightsOn() { isOn = true; Events["LightsOn"].active = false; Events["LightsOff"].active = true; }
    [KSPEvent(guiActive = true, guiName = "Lights Off", active = false)]
    public void LightsOff() { isOn = false; Events["LightsOn"].active = true; Events["LightsOff"].active = false; }
    [KSPAction("Toggle Light")]
    public void ToggleLightAction(KSPActionParam p) { if (isOn) LightsOff(); else LightsOn(); }

    public override void OnStart(StartState state) { Events["LightsOn"].active = !isOn; Events["LightsOff"].active = isOn; }
}
