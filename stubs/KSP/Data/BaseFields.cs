// Stand-in for the game's assembly (Assembly-CSharp): BaseField/BaseEvent/BaseAction, the reflected [KSPField]/[KSPEvent]/[KSPAction] members of a part module.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;

public class BaseField<T> where T : KSPField {
    public string name;
    public string guiName;
    public string guiUnits;
    public string guiFormat;
    public bool guiActive;
    public bool guiActiveEditor;
    public bool isPersistant;
    public string category;
    public bool advancedTweakable;
    public UI_Control uiControlEditor;
    public UI_Control uiControlFlight;
    public object host;
    private readonly MemberInfo member;

    public BaseField(T attribute, MemberInfo member, object host) {
        this.member = member;
        this.host = host;
        name = member.Name;
        guiName = string.IsNullOrEmpty(attribute.guiName) ? member.Name : attribute.guiName;
        guiUnits = attribute.guiUnits;
        guiFormat = attribute.guiFormat;
        guiActive = attribute.guiActive;
        guiActiveEditor = attribute.guiActiveEditor;
        isPersistant = attribute.isPersistant;
        category = attribute.category;
        advancedTweakable = attribute.advancedTweakable;
        foreach (object control in member.GetCustomAttributes(typeof(UI_Control), true)) {
            UI_Control ui = (UI_Control)control;
            if ((ui.scene & UI_Scene.Editor) != 0 && uiControlEditor == null) uiControlEditor = ui;
            if ((ui.scene & UI_Scene.Flight) != 0 && uiControlFlight == null) uiControlFlight = ui;
        }
    }

    public FieldInfo FieldInfo { get { return member as FieldInfo; } }

    public Type FieldType { get { return member is FieldInfo f ? f.FieldType : ((PropertyInfo)member).PropertyType; } }

    public object GetValue(object host) {
        if (member is FieldInfo f) return f.GetValue(host);
        PropertyInfo p = (PropertyInfo)member;
        return p.CanRead ? p.GetValue(host, null) : null;
    }

    public bool SetValue(object newValue, object host) {
        try {
            Type type = FieldType;
            if (newValue != null && !type.IsInstanceOfType(newValue)) {
                if (newValue is string text) {
                    if (!ConfigNode.TryReadObject(text, type, out newValue)) return false;
                } else {
                    newValue = type.IsEnum ? Enum.ToObject(type, newValue) : Convert.ChangeType(newValue, type, CultureInfo.InvariantCulture);
                }
            }
            if (member is FieldInfo f) f.SetValue(host, newValue);
            else {
                PropertyInfo p = (PropertyInfo)member;
                if (!p.CanWrite) return false;
                p.SetValue(host, newValue, null);
            }
            return true;
        } catch (Exception) {
            return false;
        }
    }

    // Reads the field from its config text (the game's BaseField.Read).
    public bool Read(string value, object host) {
        object parsed;
        return ConfigNode.TryReadObject(value, FieldType, out parsed) && SetValue(parsed, host);
    }

    internal string GetStringValue(object host) {
        return ConfigNode.WriteObject(GetValue(host));
    }
}

public class BaseField : BaseField<KSPField> {
    public BaseField(KSPField attribute, MemberInfo member, object host) : base(attribute, member, host) { }
}

public class BaseFieldList<T, U> : IEnumerable<T> where T : BaseField<U> where U : KSPField {
    protected readonly List<T> fields = new List<T>();
    public object host;

    public int Count { get { return fields.Count; } }

    public T this[int index] { get { return fields[index]; } }

    public T this[string name] {
        get {
            foreach (T field in fields) if (field.name == name) return field;
            return null;
        }
    }

    // Writes the persistent fields into a module node.
    public void Save(ConfigNode node) {
        foreach (T field in fields)
            if (field.isPersistant) node.AddValue(field.name, field.GetStringValue(field.host));
    }

    // Reads every field the node names, persistent or not (part configs set non-persistent fields too).
    public void Load(ConfigNode node) {
        foreach (ConfigNode.Value value in node.values) {
            T field = this[value.name];
            if (field != null && !field.Read(value.value, field.host))
                UnityEngine.Debug.LogWarning("[BaseFieldList] Cannot read " + value.name + " = " + value.value);
        }
    }

    public IEnumerator<T> GetEnumerator() { return fields.GetEnumerator(); }
    IEnumerator IEnumerable.GetEnumerator() { return fields.GetEnumerator(); }
}

public class BaseFieldList : BaseFieldList<BaseField, KSPField> {
    public BaseFieldList(object host) {
        this.host = host;
        foreach (MemberInfo member in Members(host.GetType())) {
            object[] attributes = member.GetCustomAttributes(typeof(KSPField), true);
            if (attributes.Length > 0) fields.Add(new BaseField((KSPField)attributes[0], member, host));
        }
    }

    // Public fields and properties of the most derived type first, then those of each base type.
    internal static IEnumerable<MemberInfo> Members(Type type) {
        const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        for (Type t = type; t != null && t != typeof(object); t = t.BaseType) {
            foreach (FieldInfo f in t.GetFields(flags)) yield return f;
            foreach (PropertyInfo p in t.GetProperties(flags)) yield return p;
        }
    }
}

public delegate void BaseEventDelegate();

public class BaseEvent {
    public string name;
    public string guiName;
    public string guiIcon;
    public string category;
    public bool active;
    public bool guiActive;
    public bool guiActiveEditor;
    public bool guiActiveUncommand;
    public bool guiActiveUnfocused;
    public bool externalToEVAOnly;
    public bool requireFullControl;
    public float unfocusedRange;
    public bool advancedTweakable;
    public bool isPersistent;
    public bool assigned;
    private readonly BaseEventDelegate onEvent;

    public BaseEvent(string name, BaseEventDelegate onEvent, KSPEvent attribute) {
        this.name = name;
        this.onEvent = onEvent;
        guiName = string.IsNullOrEmpty(attribute.guiName) ? name : attribute.guiName;
        guiIcon = attribute.guiIcon;
        category = attribute.category;
        active = attribute.active;
        guiActive = attribute.guiActive;
        guiActiveEditor = attribute.guiActiveEditor;
        guiActiveUncommand = attribute.guiActiveUncommand;
        guiActiveUnfocused = attribute.guiActiveUnfocused;
        externalToEVAOnly = attribute.externalToEVAOnly;
        requireFullControl = attribute.requireFullControl;
        unfocusedRange = attribute.unfocusedRange;
        advancedTweakable = attribute.advancedTweakable;
        isPersistent = attribute.isPersistent;
    }

    public void Invoke() {
        if (onEvent != null) onEvent();
    }

    public void OnSave(ConfigNode node) {
        node.AddValue("active", active);
        node.AddValue("guiActive", guiActive);
        node.AddValue("guiActiveEditor", guiActiveEditor);
        node.AddValue("guiActiveUncommand", guiActiveUncommand);
        node.AddValue("guiActiveUnfocused", guiActiveUnfocused);
        node.AddValue("externalToEVAOnly", externalToEVAOnly);
        node.AddValue("requireFullControl", requireFullControl);
        node.AddValue("unfocusedRange", unfocusedRange);
        node.AddValue("advancedTweakable", advancedTweakable);
        node.AddValue("guiName", guiName);
        node.AddValue("guiIcon", guiIcon);
        node.AddValue("category", category);
    }

    public void OnLoad(ConfigNode node) {
        node.TryGetValue("active", ref active);
        node.TryGetValue("guiActive", ref guiActive);
        node.TryGetValue("guiActiveEditor", ref guiActiveEditor);
        node.TryGetValue("guiActiveUncommand", ref guiActiveUncommand);
        node.TryGetValue("guiActiveUnfocused", ref guiActiveUnfocused);
        node.TryGetValue("externalToEVAOnly", ref externalToEVAOnly);
        node.TryGetValue("requireFullControl", ref requireFullControl);
        node.TryGetValue("unfocusedRange", ref unfocusedRange);
        node.TryGetValue("advancedTweakable", ref advancedTweakable);
        node.TryGetValue("guiName", ref guiName);
        node.TryGetValue("guiIcon", ref guiIcon);
        node.TryGetValue("category", ref category);
    }
}

public class BaseEventList : IEnumerable<BaseEvent> {
    private readonly List<BaseEvent> events = new List<BaseEvent>();
    public object host;

    public BaseEventList(object host) {
        this.host = host;
        const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        foreach (MethodInfo method in host.GetType().GetMethods(flags)) {
            object[] attributes = method.GetCustomAttributes(typeof(KSPEvent), true);
            if (attributes.Length == 0 || method.GetParameters().Length != 0) continue;
            KSPEvent attribute = (KSPEvent)attributes[0];
            string eventName = string.IsNullOrEmpty(attribute.name) ? method.Name : attribute.name;
            if (this[eventName] != null) continue;
            events.Add(new BaseEvent(eventName, (BaseEventDelegate)Delegate.CreateDelegate(typeof(BaseEventDelegate), host, method), attribute));
        }
    }

    public int Count { get { return events.Count; } }

    public BaseEvent this[int index] { get { return events[index]; } }

    public BaseEvent this[string name] {
        get {
            foreach (BaseEvent e in events) if (e.name == name) return e;
            return null;
        }
    }

    public void OnSave(ConfigNode node) {
        foreach (BaseEvent e in events) if (e.isPersistent) e.OnSave(node.AddNode(e.name));
    }

    public void OnLoad(ConfigNode node) {
        foreach (ConfigNode child in node.nodes) {
            BaseEvent e = this[child.name];
            if (e != null) e.OnLoad(child);
        }
    }

    public IEnumerator<BaseEvent> GetEnumerator() { return events.GetEnumerator(); }
    IEnumerator IEnumerable.GetEnumerator() { return events.GetEnumerator(); }
}

public delegate void BaseActionDelegate(KSPActionParam param);

public class BaseAction {
    public string name;
    public string guiName;
    public bool active = true;
    public bool activeEditor = true;
    public bool noLongerAssignable;
    public bool wasActiveBeforePartWasAdjusted;
    public bool requireFullControl;
    public bool advancedTweakable;
    public bool isPersistent;
    public KSPActionGroup actionGroup;
    public KSPActionGroup defaultActionGroup;
    public KSPActionGroup[] overrideGroups;
    private readonly BaseActionDelegate onEvent;

    public BaseAction(string name, BaseActionDelegate onEvent, KSPAction attribute) {
        this.name = name;
        this.onEvent = onEvent;
        guiName = string.IsNullOrEmpty(attribute.guiName) ? name : attribute.guiName;
        actionGroup = attribute.actionGroup;
        defaultActionGroup = attribute.actionGroup;
        requireFullControl = attribute.requireFullControl;
        advancedTweakable = attribute.advancedTweakable;
        isPersistent = attribute.isPersistent;
        activeEditor = attribute.activeEditor;
    }

    public void Invoke(KSPActionParam param) {
        if (onEvent != null) onEvent(param);
    }

    public void OnSave(ConfigNode node) {
        node.AddValue("actionGroup", actionGroup.ToString());
        if (!active) node.AddValue("active", active);
        node.AddValue("wasActiveBeforePartWasAdjusted", wasActiveBeforePartWasAdjusted);
        if (overrideGroups != null)
            foreach (KSPActionGroup group in overrideGroups) node.AddValue("overrideGroup", group.ToString());
    }

    public void OnLoad(ConfigNode node) {
        string group = node.GetValue("actionGroup");
        if (group != null) {
            try { actionGroup = (KSPActionGroup)Enum.Parse(typeof(KSPActionGroup), group); } catch (Exception) { }
        }
        node.TryGetValue("active", ref active);
        node.TryGetValue("wasActiveBeforePartWasAdjusted", ref wasActiveBeforePartWasAdjusted);
        string[] overrides = node.GetValues("overrideGroup");
        if (overrides.Length == 0) return;
        List<KSPActionGroup> groups = new List<KSPActionGroup>();
        foreach (string text in overrides) {
            try { groups.Add((KSPActionGroup)Enum.Parse(typeof(KSPActionGroup), text)); } catch (Exception) { }
        }
        overrideGroups = groups.ToArray();
    }
}

public class BaseActionList : IEnumerable<BaseAction> {
    private readonly List<BaseAction> actions = new List<BaseAction>();
    public object host;

    public BaseActionList(object host) {
        this.host = host;
        const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        foreach (MethodInfo method in host.GetType().GetMethods(flags)) {
            object[] attributes = method.GetCustomAttributes(typeof(KSPAction), true);
            ParameterInfo[] parameters = method.GetParameters();
            if (attributes.Length == 0 || parameters.Length != 1 || parameters[0].ParameterType != typeof(KSPActionParam)) continue;
            if (this[method.Name] != null) continue;
            actions.Add(new BaseAction(method.Name, (BaseActionDelegate)Delegate.CreateDelegate(typeof(BaseActionDelegate), host, method), (KSPAction)attributes[0]));
        }
    }

    public int Count { get { return actions.Count; } }

    public BaseAction this[int index] { get { return actions[index]; } }

    public BaseAction this[string name] {
        get {
            foreach (BaseAction a in actions) if (a.name == name) return a;
            return null;
        }
    }

    public void OnSave(ConfigNode node) {
        foreach (BaseAction a in actions) if (a.isPersistent) a.OnSave(node.AddNode(a.name));
    }

    public void OnLoad(ConfigNode node) {
        foreach (ConfigNode child in node.nodes) {
            BaseAction a = this[child.name];
            if (a != null) a.OnLoad(child);
        }
    }

    public IEnumerator<BaseAction> GetEnumerator() { return actions.GetEnumerator(); }
    IEnumerator IEnumerable.GetEnumerator() { return actions.GetEnumerator(); }
}
