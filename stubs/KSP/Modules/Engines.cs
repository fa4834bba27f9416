// Stand-in for the game's stock engine modules: engines, multi-mode engines and gimbals with the fields, events and actions the plug-in edits.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The game's engine burns propellant and produces thrust every physics frame, scaled by
/// thrustPercentage and the throttle. This stub has no such update, so Activate and Shutdown change
/// only the stored flags and which event is shown.
/// </summary>
public class ModuleEngines : PartModule
{
    [KSPField(guiActiveEditor = false)]
    public string engineID = "";
    [KSPField(guiActiveEditor = false)]
    public float maxThrust;
    [KSPField(guiActiveEditor = false)]
    public float minThrust;
    [KSPField(guiActiveEditor = false)]
    public bool allowShutdown = true;
    [KSPField(guiActiveEditor = false)]
    public bool allowRestart = true;
    [KSPField(isPersistant = true, guiActiveEditor = false)]
    public bool staged;
    [KSPField(isPersistant = true, guiActiveEditor = false)]
    public bool flameout;
    [KSPField(isPersistant = true, guiActiveEditor = false)]
    public bool EngineIgnited;
    [KSPField(isPersistant = true, guiActiveEditor = false)]
    public bool engineShutdown;
    [KSPField(isPersistant = true, guiActiveEditor = false)]
    public float currentThrottle;
    [KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true, guiName = "Thrust Limiter")]
    [UI_FloatRange(minValue = 0f, maxValue = 100f, stepIncrement = 0.5f)]
    public float thrustPercentage = 100f;
    [KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true, guiName = "Independent Throttle")]
    public bool independentThrottle;
    [KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true, guiName = "Independent Throttle %")]
    [UI_FloatRange(minValue = 0f, maxValue = 100f, stepIncrement = 0.5f)]
    public float independentThrottlePercentage;

    [KSPEvent(guiActive = true, guiName = "Activate Engine")]
    public virtual void Activate() {
        if (!allowRestart && engineShutdown) return;
        staged = true;
        EngineIgnited = true;
        flameout = false;
        engineShutdown = false;
        SetEventStates();
    }
    [KSPEvent(guiActive = true, guiName = "Shutdown Engine")]
    public virtual void Shutdown() {
        if (!allowShutdown) return;
        EngineIgnited = false;
        engineShutdown = true;
        currentThrottle = 0f;
        SetEventStates();
    }
    [KSPAction("Toggle Engine")]
    public void OnAction(KSPActionParam param) { if (EngineIgnited) Shutdown(); else Activate(); }
    [KSPAction("Shutdown Engine")]
    public void ShutdownAction(KSPActionParam param) { Shutdown(); }
    [KSPAction("Activate Engine")]
    public void ActivateAction(KSPActionParam param) { Activate(); }

    public override void OnStart(StartState state) { base.OnStart(state); SetEventStates(); }
    public override bool IsStageable() { return true; }

    // Only the event that changes the engine's state is offered.
    void SetEventStates() {
        if (Events == null) return;
        BaseEvent activate = Events["Activate"], shutdown = Events["Shutdown"];
        if (activate != null) activate.active = !EngineIgnited;
        if (shutdown != null) shutdown.active = EngineIgnited && allowShutdown;
    }
}

public class ModuleEnginesFX : ModuleEngines
{
    [KSPField(guiActiveEditor = false)]
    public string runningEffectName = "";
    [KSPField(guiActiveEditor = false)]
    public string powerEffectName = "";
}

public class MultiModeEngine : PartModule
{
    [KSPField(guiActiveEditor = false)]
    public string primaryEngineID = "";
    [KSPField(guiActiveEditor = false)]
    public string secondaryEngineID = "";
    [KSPField(isPersistant = true, guiActiveEditor = false)]
    public bool runningPrimary = true;
    [KSPField(guiActive = true, guiActiveEditor = true, guiName = "Mode")]
    public string mode = "";

    ModuleEngines primaryEngine;
    ModuleEngines secondaryEngine;

    public override void OnStart(StartState state) {
        base.OnStart(state);
        foreach (ModuleEngines engine in EnginesOf(part)) {
            if (primaryEngine == null && engine.engineID == primaryEngineID) primaryEngine = engine;
            else if (secondaryEngine == null && engine.engineID == secondaryEngineID) secondaryEngine = engine;
        }
        if (primaryEngine == null || secondaryEngine == null) return;
        if (runningPrimary) SetPrimary(false); else SetSecondary(false);
    }

    [KSPEvent(guiActive = true, guiActiveEditor = true, guiName = "Toggle Mode")]
    public void ModeEvent() { if (runningPrimary) SetSecondary(true); else SetPrimary(true); }
    [KSPAction("Toggle Mode")]
    public void ModeAction(KSPActionParam param) { ModeEvent(); }

    public void SetPrimary(bool calledByPlayer) { Switch(primaryEngine, secondaryEngine); runningPrimary = true; mode = primaryEngineID; }
    public void SetSecondary(bool calledByPlayer) { Switch(secondaryEngine, primaryEngine); runningPrimary = false; mode = secondaryEngineID; }

    // The running engine takes over the ignition of the other, which is switched off.
    static void Switch(ModuleEngines on, ModuleEngines off) {
        if (on == null || off == null) return;
        bool ignited = off.EngineIgnited || on.EngineIgnited;
        off.EngineIgnited = false;
        off.isEnabled = false;
        SetEvents(off, false);
        on.isEnabled = true;
        SetEvents(on, true);
        on.EngineIgnited = ignited;
        if (ignited) on.staged = true;
    }
    static void SetEvents(PartModule module, bool active) {
        if (module.Events != null) foreach (BaseEvent item in module.Events) item.active = active;
    }
    static IEnumerable<ModuleEngines> EnginesOf(Part part) {
        if (part == null) yield break;
        foreach (PartModule module in part.Modules) { var engine = module as ModuleEngines; if (engine != null) yield return engine; }
    }
}

/// <summary>
/// The game's gimbal turns the thrust transform each physics frame within its axis ranges, scaled
/// by gimbalLimiter and held still by gimbalLock. This stub never moves anything, so these fields
/// are only loaded, stored and toggled.
/// </summary>
public class ModuleGimbal : PartModule
{
    [KSPField(guiActiveEditor = false)]
    public string gimbalTransformName = "thrustTransform";
    [KSPField(guiActiveEditor = false)]
    public float gimbalRange = 1f;
    [KSPField(guiActiveEditor = false)]
    public float gimbalRangeXP;
    [KSPField(guiActiveEditor = false)]
    public float gimbalRangeXN;
    [KSPField(guiActiveEditor = false)]
    public float gimbalRangeYP;
    [KSPField(guiActiveEditor = false)]
    public float gimbalRangeYN;
    [KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true, guiName = "Gimbal")]
    public bool gimbalLock;
    [KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true, guiName = "Gimbal Limit")]
    [UI_FloatRange(minValue = 0f, maxValue = 100f, stepIncrement = 1f)]
    public float gimbalLimiter = 100f;
    [KSPField(isPersistant = true, guiActiveEditor = true, guiName = "Yaw")]
    public bool enableYaw = true;
    [KSPField(isPersistant = true, guiActiveEditor = true, guiName = "Pitch")]
    public bool enablePitch = true;
    [KSPField(isPersistant = true, guiActiveEditor = true, guiName = "Roll")]
    public bool enableRoll = true;

    // Axis ranges left at zero in the part config take the common range.
    public override void OnLoad(ConfigNode node) {
        base.OnLoad(node);
        if (gimbalRangeXP == 0f) gimbalRangeXP = gimbalRange;
        if (gimbalRangeXN == 0f) gimbalRangeXN = gimbalRange;
        if (gimbalRangeYP == 0f) gimbalRangeYP = gimbalRange;
        if (gimbalRangeYN == 0f) gimbalRangeYN = gimbalRange;
    }

    [KSPEvent(guiActive = true, guiActiveEditor = true, guiName = "Toggle Gimbal")]
    public void ToggleToggle() { gimbalLock = !gimbalLock; }
    [KSPAction("Toggle Gimbal")]
    public void ToggleAction(KSPActionParam param) { gimbalLock = !gimbalLock; }
    [KSPAction("Lock Gimbal")]
    public void LockAction(KSPActionParam param) { gimbalLock = true; }
    [KSPAction("Free Gimbal")]
    public void FreeAction(KSPActionParam param) { gimbalLock = false; }
}
