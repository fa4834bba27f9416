// Stand-in for the game's assembly (Assembly-CSharp): the game's event hub (GameEvents, EventData, EventVoid) and callback delegates.
using System;
using System.Collections.Generic;
using KSP.UI.Screens;

/// <summary>
/// Events carry a name and an ordered list of handlers; each Add skips null and any handler already
/// in the list. Fire passes its arguments to every handler through the shared Run. GameEvents holds
/// one static event per editor, scene, UI, settings and crew change, and HighLogic.LoadScene fires
/// onGameSceneLoadRequested before it records the new scene.
/// </summary>
public delegate void Callback();
public delegate void Callback<T>(T arg1);
public delegate void Callback<T, U>(T arg1, U arg2);

public abstract class BaseGameEvent {
    public string EventName { get; private set; }
    protected BaseGameEvent(string eventName) { EventName = eventName; }

    // Handlers run on a copy of the list, so a handler may add or remove handlers (or itself) while the event fires.
    // A throwing handler is logged and the remaining handlers still run, as in the game.
    protected static void Run<TDelegate>(List<TDelegate> handlers, Action<TDelegate> call, string name) {
        foreach (TDelegate handler in handlers.ToArray()) {
            try { call(handler); }
            catch (Exception e) { UnityEngine.Debug.LogError("[GameEvents] " + name + ": " + e); }
        }
    }
}

public class EventVoid : BaseGameEvent {
    public delegate void OnEvent();
    private readonly List<OnEvent> handlers = new List<OnEvent>();
    public EventVoid(string eventName) : base(eventName) { }
    public void Add(OnEvent evt) { if (evt != null && !handlers.Contains(evt)) handlers.Add(evt); }
    public void Remove(OnEvent evt) { handlers.Remove(evt); }
    public void Fire() { Run(handlers, h => h(), EventName); }
}

public class EventData<T> : BaseGameEvent {
    public delegate void OnEvent(T data);
    private readonly List<OnEvent> handlers = new List<OnEvent>();
    public EventData(string eventName) : base(eventName) { }
    public void Add(OnEvent evt) { if (evt != null && !handlers.Contains(evt)) handlers.Add(evt); }
    public void Remove(OnEvent evt) { handlers.Remove(evt); }
    public void Fire(T data) { Run(handlers, h => h(data), EventName); }
}

public class EventData<T1, T2> : BaseGameEvent {
    public delegate void OnEvent(T1 data0, T2 data1);
    private readonly List<OnEvent> handlers = new List<OnEvent>();
    public EventData(string eventName) : base(eventName) { }
    public void Add(OnEvent evt) { if (evt != null && !handlers.Contains(evt)) handlers.Add(evt); }
    public void Remove(OnEvent evt) { handlers.Remove(evt); }
    public void Fire(T1 data0, T2 data1) { Run(handlers, h => h(data0, data1), EventName); }
}

public class EventData<T1, T2, T3> : BaseGameEvent {
    public delegate void OnEvent(T1 data0, T2 data1, T3 data2);
    private readonly List<OnEvent> handlers = new List<OnEvent>();
    public EventData(string eventName) : base(eventName) { }
    public void Add(OnEvent evt) { if (evt != null && !handlers.Contains(evt)) handlers.Add(evt); }
    public void Remove(OnEvent evt) { handlers.Remove(evt); }
    public void Fire(T1 data0, T2 data1, T3 data2) { Run(handlers, h => h(data0, data1, data2), EventName); }
}

public static class GameEvents {
    public static EventData<Part> onEditorPartPlaced = new EventData<Part>("onEditorPartPlaced");
    public static EventData<Part> onEditorPartDeleted = new EventData<Part>("onEditorPartDeleted");
    public static EventData<ShipConstruct> onEditorShipModified = new EventData<ShipConstruct>("onEditorShipModified");
    public static EventData<ShipConstruct> onEditorUndo = new EventData<ShipConstruct>("onEditorUndo");
    public static EventData<ShipConstruct> onEditorRedo = new EventData<ShipConstruct>("onEditorRedo");
    public static EventData<ShipConstruct, CraftBrowserDialog.LoadType> onEditorLoad = new EventData<ShipConstruct, CraftBrowserDialog.LoadType>("onEditorLoad");
    public static EventVoid onEditorRestart = new EventVoid("onEditorRestart");
    public static EventData<VesselCrewManifest> onEditorShipCrewModified = new EventData<VesselCrewManifest>("onEditorShipCrewModified");
    public static EventData<Part, PartVariant> onEditorVariantApplied = new EventData<Part, PartVariant>("onEditorVariantApplied");
    public static EventVoid onGUIApplicationLauncherReady = new EventVoid("onGUIApplicationLauncherReady");
    public static EventData<GameScenes> onGameSceneLoadRequested = new EventData<GameScenes>("onGameSceneLoadRequested");
    public static EventVoid onHideUI = new EventVoid("onHideUI");
    public static EventVoid onShowUI = new EventVoid("onShowUI");
    public static EventVoid OnGameSettingsApplied = new EventVoid("OnGameSettingsApplied");
    public static EventData<ProtoCrewMember> onKerbalAdded = new EventData<ProtoCrewMember>("onKerbalAdded");
    public static EventData<ProtoCrewMember> onKerbalRemoved = new EventData<ProtoCrewMember>("onKerbalRemoved");
    public static EventData<ProtoCrewMember, ProtoCrewMember.RosterStatus, ProtoCrewMember.RosterStatus> onKerbalStatusChanged =
        new EventData<ProtoCrewMember, ProtoCrewMember.RosterStatus, ProtoCrewMember.RosterStatus>("onKerbalStatusChanged");
}
