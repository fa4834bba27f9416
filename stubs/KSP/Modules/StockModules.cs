// Stand-in for the game's stock part modules: decouplers, parachutes, reaction wheels, shrouds, fairings and fireworks with the fields, events and actions the plug-in edits.
using UnityEngine;

public abstract class ModuleDecouplerBase : PartModule
{
    [KSPField(guiActiveEditor = false)]
    public float ejectionForce = 10f;
    [KSPField(isPersistant = true, guiActiveEditor = true, guiName = "Force Percent")]
    [UI_FloatRange(minValue = 0f, maxValue = 100f, stepIncrement = 0.5f)]
    public float ejectionForcePercent = 100f;
    [KSPField(isPersistant = true, guiActiveEditor = false)]
    public bool isDecoupled;

    [KSPEvent(guiActive = true, guiName = "Decouple")]
    public void Decouple() { isDecoupled = true; if (Events != null && Events["Decouple"] != null) Events["Decouple"].active = false; }
    [KSPAction("Decouple")]
    public void DecoupleAction(KSPActionParam param) { if (!isDecoupled) Decouple(); }
    public override bool IsStageable() { return true; }
}

public class ModuleDecouple : ModuleDecouplerBase
{
    [KSPField(guiActiveEditor = false)]
    public string explosiveNodeID = "";
}

public class ModuleAnchoredDecoupler : ModuleDecouplerBase
{
    [KSPField(guiActiveEditor = false)]
    public string explosiveNodeID = "srf";
}

public class ModuleParachute : PartModule
{
    public enum deploymentStates { STOWED, ACTIVE, SEMIDEPLOYED, DEPLOYED, CUT }

    [KSPField(guiActiveEditor = false)]
    public string semiDeployedAnimation = "";
    [KSPField(guiActiveEditor = false)]
    public string fullyDeployedAnimation = "";
    [KSPField(isPersistant = true, guiActiveEditor = false)]
    public deploymentStates deploymentState = deploymentStates.STOWED;
    [KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true, guiName = "Min Pressure")]
    [UI_FloatRange(minValue = 0.01f, maxValue = 0.75f, stepIncrement = 0.01f)]
    public float minAirPressureToOpen = 0.04f;
    [KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true, guiName = "Altitude")]
    [UI_FloatRange(minValue = 50f, maxValue = 5000f, stepIncrement = 50f)]
    public float deployAltitude = 1000f;
    [KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true, guiName = "Spread Angle")]
    [UI_FloatRange(minValue = 0f, maxValue = 20f, stepIncrement = 1f)]
    public float spreadAngle = 7f;

    [KSPEvent(guiActive = true, guiName = "Deploy Chute")]
    public void Deploy() { if (deploymentState == deploymentStates.STOWED) deploymentState = deploymentStates.ACTIVE; }
    [KSPEvent(guiActive = true, guiName = "Cut Chute")]
    public void CutParachute() { if (deploymentState != deploymentStates.STOWED) deploymentState = deploymentStates.CUT; }
    [KSPEvent(guiActive = true, guiName = "Repack Chute")]
    public void Repack() { if (deploymentState == deploymentStates.CUT) deploymentState = deploymentStates.STOWED; }
    [KSPAction("Deploy Chute")]
    public void DeployAction(KSPActionParam param) { Deploy(); }
    [KSPAction("Cut Chute")]
    public void CutAction(KSPActionParam param) { CutParachute(); }
    public override bool IsStageable() { return true; }
}

public class ModuleReactionWheel : PartModule
{
    public enum WheelState { Active, Disabled, Broken }

    [KSPField(guiActiveEditor = false)]
    public float PitchTorque;
    [KSPField(guiActiveEditor = false)]
    public float YawTorque;
    [KSPField(guiActiveEditor = false)]
    public float RollTorque;
    [KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true, guiName = "Wheel Authority")]
    [UI_FloatRange(minValue = 0f, maxValue = 100f, stepIncrement = 0.5f)]
    public float authorityLimiter = 100f;
    [KSPField(isPersistant = true, guiActiveEditor = false)]
    public int actuatorModeCycle;
    [KSPField(guiActive = true, guiActiveEditor = true, guiName = "State")]
    public string stateString = "Active";
    [KSPField(isPersistant = true, guiActiveEditor = false)]
    public WheelState wheelState = WheelState.Active;

    public WheelState State {
        get { return wheelState; }
        set { wheelState = value; stateString = value.ToString(); }
    }
    public override void OnStart(StartState state) { base.OnStart(state); State = wheelState; }

    [KSPEvent(guiActive = true, guiActiveEditor = true, guiName = "Toggle Torque")]
    public void OnToggle() { if (wheelState != WheelState.Broken) State = wheelState == WheelState.Active ? WheelState.Disabled : WheelState.Active; }
    [KSPAction("Activate Wheel")]
    public void Activate(KSPActionParam param) { if (wheelState != WheelState.Broken) State = WheelState.Active; }
    [KSPAction("Deactivate Wheel")]
    public void Deactivate(KSPActionParam param) { if (wheelState != WheelState.Broken) State = WheelState.Disabled; }
    [KSPAction("Toggle Wheel")]
    public void Toggle(KSPActionParam param) { OnToggle(); }
}

public class ModuleJettison : PartModule
{
    [KSPField(guiActiveEditor = false)]
    public string jettisonName = "";
    [KSPField(isPersistant = true, guiActiveEditor = false)]
    public bool isJettisoned;
    [KSPField(isPersistant = true, guiActiveEditor = true, guiName = "Shroud")]
    public bool shroudHideOverride;

    public Transform jettisonTransform;

    public override void OnStart(StartState state) {
        base.OnStart(state);
        if (jettisonTransform == null && part != null && !string.IsNullOrEmpty(jettisonName)) {
            // A comma-separated jettisonName yields only its first entry here.
            Transform[] found = part.FindModelTransforms(jettisonName.Split(',')[0].Trim());
            if (found != null && found.Length > 0) jettisonTransform = found[0];
        }
        if (jettisonTransform != null && (isJettisoned || shroudHideOverride)) jettisonTransform.gameObject.SetActive(false);
    }

    [KSPEvent(guiActive = true, guiName = "Jettison")]
    public void Jettison() {
        isJettisoned = true;
        // This stub only hides the shroud model; the game's module also throws it off as a
        // separate object with its own force.
        if (jettisonTransform != null) jettisonTransform.gameObject.SetActive(false);
    }
    [KSPAction("Jettison")]
    public void JettisonAction(KSPActionParam param) { if (!isJettisoned) Jettison(); }
}

/// <summary>
/// The game's procedural fairing module carries shape, panel and deploy fields and events, but this
/// stub's body is empty.
/// </summary>
public class ModuleProceduralFairing : PartModule
{
}

public class ModulePartFirework : PartModule
{
    [KSPField(guiActiveEditor = false)]
    public int maxShots = 12;
    [KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true, guiName = "Shots")]
    public int fireworkShots = 12;
    [KSPField(isPersistant = true, guiActiveEditor = true, guiName = "Shell Mass")]
    [UI_FloatRange(minValue = 0.001f, maxValue = 0.1f, stepIncrement = 0.001f)]
    public float shellMass = 0.01f;
    [KSPField(isPersistant = true, guiActiveEditor = true, guiName = "Shell Drag")]
    [UI_FloatRange(minValue = 0f, maxValue = 1f, stepIncrement = 0.01f)]
    public float shellDrag = 0.1f;
    [KSPField(isPersistant = true, guiActiveEditor = true, guiName = "Burst Spread")]
    [UI_FloatRange(minValue = 0f, maxValue = 100f, stepIncrement = 1f)]
    public float burstSpread = 50f;
    [KSPField(isPersistant = true, guiActiveEditor = true, guiName = "Burst Duration")]
    [UI_FloatRange(minValue = 0.1f, maxValue = 5f, stepIncrement = 0.1f)]
    public float burstDuration = 1f;
    [KSPField(isPersistant = true, guiActiveEditor = true, guiName = "Flare Size")]
    [UI_FloatRange(minValue = 0.1f, maxValue = 5f, stepIncrement = 0.1f)]
    public float burstFlareSize = 1f;
    [KSPField(isPersistant = true, guiActiveEditor = true, guiName = "Shell Velocity")]
    [UI_FloatRange(minValue = 10f, maxValue = 200f, stepIncrement = 1f)]
    public float shellVelocity = 60f;
    [KSPField(isPersistant = true, guiActiveEditor = true, guiName = "Shell Duration")]
    [UI_FloatRange(minValue = 0.5f, maxValue = 10f, stepIncrement = 0.1f)]
    public float shellDuration = 2.5f;
    [KSPField(isPersistant = true, guiActiveEditor = true, guiName = "Shell Spread")]
    [UI_FloatRange(minValue = 0f, maxValue = 1f, stepIncrement = 0.01f)]
    public float variationOnShellDirection = 0.1f;
    [KSPField(isPersistant = true, guiActiveEditor = true, guiName = "Spread Multiplier")]
    [UI_FloatRange(minValue = 0f, maxValue = 10f, stepIncrement = 0.1f)]
    public float variationOnShellDirMultiplier = 1f;

    [KSPEvent(guiActive = true, guiName = "Launch")]
    public void LaunchShell() { if (fireworkShots > 0) fireworkShots--; }
    [KSPAction("Launch")]
    public void LaunchAction(KSPActionParam param) { LaunchShell(); }
    public override bool IsStageable() { return true; }
}
