// Stand-in for the game's assembly (Assembly-CSharp): PartModule, a part's behaviour with [KSPField] persistence, and the part's module list.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Awake takes the owning Part from the same GameObject and builds the field, event and action
/// lists before OnAwake runs. A copy made by Instantiate gets fresh lists. Save calls OnSave
/// between the persistent fields and the EVENTS and ACTIONS nodes, while Load calls OnLoad last.
/// PartModuleList keeps a part's modules in insertion order.
/// </summary>
public class PartModule : MonoBehaviour {
    [Flags]
    public enum StartState {
        None = 0,
        Editor = 1,
        PreLaunch = 2,
        Landed = 4,
        Docked = 8,
        Flying = 16,
        Splashed = 32,
        SubOrbital = 64,
        Orbital = 128
    }

    public Part part;
    public string moduleName;
    public bool isEnabled = true;
    [KSPField(isPersistant = true, guiActiveEditor = false)]
    public bool stagingEnabled = true;
    private BaseFieldList fields;
    private BaseEventList events;
    private BaseActionList actions;

    public string ClassName { get { return GetType().Name; } }

    // The lists are built for this module: a copy made by Instantiate gets its own on first use.
    public BaseFieldList Fields {
        get {
            if (fields == null || !ReferenceEquals(fields.host, this)) fields = new BaseFieldList(this);
            return fields;
        }
    }

    public BaseEventList Events {
        get {
            if (events == null || !ReferenceEquals(events.host, this)) events = new BaseEventList(this);
            return events;
        }
    }

    public BaseActionList Actions {
        get {
            if (actions == null || !ReferenceEquals(actions.host, this)) actions = new BaseActionList(this);
            return actions;
        }
    }

    protected void Awake() {
        if (moduleName == null) moduleName = ClassName;
        if (part == null || part.gameObject != gameObject) part = GetComponent<Part>();
        BaseFieldList unusedFields = Fields;
        BaseEventList unusedEvents = Events;
        BaseActionList unusedActions = Actions;
        OnAwake();
    }

    public virtual void OnAwake() { }

    public virtual void OnStart(StartState state) { }

    public virtual void OnStartFinished(StartState state) { }

    public virtual void OnLoad(ConfigNode node) { }

    public virtual void OnSave(ConfigNode node) { }

    public virtual bool IsStageable() { return false; }

    // Writes the module into its MODULE node: name, isEnabled, persistent fields, OnSave, EVENTS, ACTIONS.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save(ConfigNode node) {
        if (!node.HasValue("name")) node.AddValue("name", moduleName ?? ClassName);
        node.AddValue("isEnabled", isEnabled);
        Fields.Save(node);
        OnSave(node);
        Events.OnSave(node.AddNode("EVENTS"));
        Actions.OnSave(node.AddNode("ACTIONS"));
        node.AddNode("UPGRADESAPPLIED");
    }

    // Reads a MODULE node (from a part config or a craft): every named field, EVENTS, ACTIONS, then OnLoad.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load(ConfigNode node) {
        if (moduleName == null) moduleName = ClassName;
        string enabled = node.GetValue("isEnabled");
        bool parsed;
        if (enabled != null && bool.TryParse(enabled, out parsed)) isEnabled = parsed;
        Fields.Load(node);
        ConfigNode eventsNode = node.GetNode("EVENTS");
        if (eventsNode != null) Events.OnLoad(eventsNode);
        ConfigNode actionsNode = node.GetNode("ACTIONS");
        if (actionsNode != null) Actions.OnLoad(actionsNode);
        OnLoad(node);
    }
}

public class PartModuleList : IEnumerable<PartModule> {
    private readonly List<PartModule> modules = new List<PartModule>();
    public Part part;

    public PartModuleList(Part part) {
        this.part = part;
    }

    public int Count { get { return modules.Count; } }

    public PartModule this[int index] { get { return modules[index]; } }

    public void Add(PartModule module) { modules.Add(module); }

    public bool Remove(PartModule module) { return modules.Remove(module); }

    public bool Contains(PartModule module) { return modules.Contains(module); }

    public int IndexOf(PartModule module) { return modules.IndexOf(module); }

    public List<T> GetModules<T>() where T : class {
        List<T> result = new List<T>();
        foreach (PartModule m in modules) if (m is T typed) result.Add(typed);
        return result;
    }

    public IEnumerator<PartModule> GetEnumerator() { return modules.GetEnumerator(); }
    IEnumerator IEnumerable.GetEnumerator() { return modules.GetEnumerator(); }
}
