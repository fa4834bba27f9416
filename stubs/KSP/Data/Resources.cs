// Stand-in for the game's assembly (Assembly-CSharp): part resources, their list and the resource definitions library.
using System;
using System.Collections;
using System.Collections.Generic;

/// <summary>
/// Models a part's resources and the definitions they name. PartResourceList stores resources in a
/// DictionaryValueList keyed by the name's string hash code. That list keeps insertion order for
/// indexing and enumeration and refuses a second entry with the same key.
/// PartResourceDefinitionList instead replaces a definition of the same id, and the replacement
/// moves to the end of the order. Adding from a RESOURCE node needs a known definition. When the
/// name is already listed, that resource is reloaded rather than added twice.
/// PartResourceLibrary.Instance loads definitions on first use from the database's
/// RESOURCE_DEFINITION nodes and falls back to the fixed stock set only when none load.
/// </summary>
public class PartResource {
    public enum FlowMode {
        None = 0,
        Out = 1,
        In = 2,
        Both = 3
    }

    public Part part;
    public PartResourceDefinition info;
    public string resourceName;
    public double amount;
    public double maxAmount;
    public bool _flowState = true;
    public FlowMode _flowMode = FlowMode.Both;
    public bool isTweakable = true;
    public bool isVisible = true;
    public bool hideFlow;
    public bool simulationResource;

    public PartResource(Part part) {
        this.part = part;
    }

    public PartResource(PartResource source) {
        part = source.part;
        info = source.info;
        resourceName = source.resourceName;
        amount = source.amount;
        maxAmount = source.maxAmount;
        _flowState = source._flowState;
        _flowMode = source._flowMode;
        isTweakable = source.isTweakable;
        isVisible = source.isVisible;
        hideFlow = source.hideFlow;
        simulationResource = source.simulationResource;
    }

    public bool flowState {
        get { return _flowState; }
        set { _flowState = value; }
    }

    public FlowMode flowMode {
        get { return _flowMode; }
        set { _flowMode = value; }
    }

    internal void SetInfo(PartResourceDefinition definition) {
        info = definition;
        if (definition == null) return;
        resourceName = definition.name;
        isTweakable = definition.isTweakable;
        isVisible = definition.isVisible;
    }

    public void Load(ConfigNode node) {
        string name = node.GetValue("name");
        if (name != null) {
            resourceName = name;
            PartResourceDefinition definition = PartResourceLibrary.Instance.GetDefinition(name);
            if (definition != null) SetInfo(definition);
        }
        node.TryGetValue("amount", ref amount);
        node.TryGetValue("maxAmount", ref maxAmount);
        node.TryGetValue("flowState", ref _flowState);
        node.TryGetValue("isTweakable", ref isTweakable);
        node.TryGetValue("hideFlow", ref hideFlow);
        node.TryGetValue("isVisible", ref isVisible);
        string mode = node.GetValue("flowMode");
        if (mode != null) {
            try { _flowMode = (FlowMode)Enum.Parse(typeof(FlowMode), mode); } catch (Exception) { }
        }
    }

    public void Save(ConfigNode node) {
        node.AddValue("name", resourceName);
        node.AddValue("amount", amount);
        node.AddValue("maxAmount", maxAmount);
        node.AddValue("flowState", _flowState);
        node.AddValue("isTweakable", isTweakable);
        node.AddValue("hideFlow", hideFlow);
        node.AddValue("isVisible", isVisible);
        node.AddValue("flowMode", _flowMode.ToString());
    }
}

// The game's ordered dictionary (the storage of PartResourceList).
public class DictionaryValueList<TKey, TValue> : IEnumerable<TValue> {
    private readonly Dictionary<TKey, TValue> dictionary = new Dictionary<TKey, TValue>();
    private readonly List<TValue> list = new List<TValue>();
    private readonly List<TKey> keys = new List<TKey>();

    public int Count { get { return list.Count; } }

    public TValue At(int index) { return list[index]; }

    public bool Add(TKey key, TValue value) {
        if (dictionary.ContainsKey(key)) return false;
        dictionary.Add(key, value);
        list.Add(value);
        keys.Add(key);
        return true;
    }

    public bool Remove(TKey key) {
        int index = keys.IndexOf(key);
        if (index < 0) return false;
        dictionary.Remove(key);
        keys.RemoveAt(index);
        list.RemoveAt(index);
        return true;
    }

    public bool Contains(TKey key) { return dictionary.ContainsKey(key); }

    public bool TryGetValue(TKey key, out TValue value) { return dictionary.TryGetValue(key, out value); }

    public void Clear() {
        dictionary.Clear();
        list.Clear();
        keys.Clear();
    }

    public IEnumerator<TValue> GetEnumerator() { return list.GetEnumerator(); }
    IEnumerator IEnumerable.GetEnumerator() { return list.GetEnumerator(); }
}

public class PartResourceList : IEnumerable<PartResource> {
    public DictionaryValueList<int, PartResource> dict = new DictionaryValueList<int, PartResource>();
    public Part part;

    public PartResourceList(Part part) {
        this.part = part;
    }

    public int Count { get { return dict.Count; } }

    public PartResource this[int index] { get { return dict.At(index); } }

    public PartResource this[string name] { get { return Get(name); } }

    public bool Contains(string name) { return dict.Contains(name.GetHashCode()); }

    public PartResource Get(string name) { return name == null ? null : Get(name.GetHashCode()); }

    public PartResource Get(int id) {
        PartResource resource;
        return dict.TryGetValue(id, out resource) ? resource : null;
    }

    public PartResource Add(PartResource resource) {
        return dict.Add(resource.resourceName.GetHashCode(), resource) ? resource : null;
    }

    // Adds a resource read from a RESOURCE node (the part's resource when the name is already listed).
    public PartResource Add(ConfigNode node) {
        string name = node.GetValue("name");
        if (string.IsNullOrEmpty(name) || PartResourceLibrary.Instance.GetDefinition(name) == null) return null;
        PartResource existing = Get(name);
        if (existing != null) {
            existing.Load(node);
            return existing;
        }
        PartResource resource = new PartResource(part);
        resource.Load(node);
        return Add(resource);
    }

    public bool Remove(PartResource resource) { return resource != null && ReferenceEquals(Get(resource.resourceName), resource) && dict.Remove(resource.resourceName.GetHashCode()); }

    public bool Remove(string name) { return name != null && dict.Remove(name.GetHashCode()); }

    public void Clear() { dict.Clear(); }

    public IEnumerator<PartResource> GetEnumerator() { return dict.GetEnumerator(); }
    IEnumerator IEnumerable.GetEnumerator() { return dict.GetEnumerator(); }
}

public class PartResourceDefinition {
    public string name;
    public int id;
    public string displayName;
    public float density;
    public bool isTweakable = true;
    public bool isVisible = true;

    public PartResourceDefinition(string name) {
        this.name = name;
        id = name.GetHashCode();
        displayName = name;
    }

    public void Load(ConfigNode node) {
        node.TryGetValue("displayName", ref displayName);
        node.TryGetValue("density", ref density);
        node.TryGetValue("isTweakable", ref isTweakable);
        node.TryGetValue("isVisible", ref isVisible);
    }
}

public class PartResourceDefinitionList : IEnumerable<PartResourceDefinition> {
    private readonly DictionaryValueList<int, PartResourceDefinition> dict = new DictionaryValueList<int, PartResourceDefinition>();

    public int Count { get { return dict.Count; } }

    public PartResourceDefinition this[string name] {
        get {
            PartResourceDefinition definition;
            return name != null && dict.TryGetValue(name.GetHashCode(), out definition) ? definition : null;
        }
    }

    public bool Contains(string name) { return name != null && dict.Contains(name.GetHashCode()); }

    public void Add(PartResourceDefinition definition) {
        dict.Remove(definition.id);
        dict.Add(definition.id, definition);
    }

    public void Clear() { dict.Clear(); }

    public IEnumerator<PartResourceDefinition> GetEnumerator() { return dict.GetEnumerator(); }
    IEnumerator IEnumerable.GetEnumerator() { return dict.GetEnumerator(); }
}

public class PartResourceLibrary {
    private static PartResourceLibrary instance;
    public PartResourceDefinitionList resourceDefinitions = new PartResourceDefinitionList();

    // The stock definitions (name, display name, density, tweakable and visible), used when GameData holds no RESOURCE_DEFINITION nodes.
    private static readonly object[][] Stock = {
        new object[] { "LiquidFuel", "Liquid Fuel", 0.005f, true },
        new object[] { "Oxidizer", "Oxidizer", 0.005f, true },
        new object[] { "MonoPropellant", "Monopropellant", 0.004f, true },
        new object[] { "XenonGas", "Xenon Gas", 0.0001f, true },
        new object[] { "SolidFuel", "Solid Fuel", 0.0075f, true },
        new object[] { "ElectricCharge", "Electric Charge", 0f, true },
        new object[] { "IntakeAir", "Intake Air", 0.005f, false },
        new object[] { "Ore", "Ore", 0.01f, true },
        new object[] { "Ablator", "Ablator", 0.001f, true }
    };

    public static PartResourceLibrary Instance {
        get {
            if (instance == null) {
                instance = new PartResourceLibrary();
                instance.LoadDefinitions();
            }
            return instance;
        }
    }

    public PartResourceDefinition GetDefinition(string name) { return resourceDefinitions[name]; }

    // Reads RESOURCE_DEFINITION nodes from the loaded GameData; the stock set when there are none.
    internal void LoadDefinitions() {
        resourceDefinitions.Clear();
        foreach (ConfigNode node in GameDatabase.Instance.GetConfigNodes("RESOURCE_DEFINITION")) {
            string name = node.GetValue("name");
            if (string.IsNullOrEmpty(name)) continue;
            PartResourceDefinition definition = new PartResourceDefinition(name);
            definition.Load(node);
            resourceDefinitions.Add(definition);
        }
        if (resourceDefinitions.Count > 0) return;
        foreach (object[] row in Stock) {
            PartResourceDefinition definition = new PartResourceDefinition((string)row[0]) {
                displayName = (string)row[1],
                density = (float)row[2],
                isTweakable = (bool)row[3],
                isVisible = (bool)row[3]
            };
            resourceDefinitions.Add(definition);
        }
    }
}
