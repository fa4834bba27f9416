// Stand-in for the game's assembly (Assembly-CSharp): the attributes and enums the game's data types declare.
using System;

[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
public class KSPField : Attribute {
    public string guiName = "";
    public string guiUnits = "";
    public string guiFormat = "";
    public bool guiActive;
    public bool guiActiveEditor = true;
    public bool isPersistant;
    public string category = "";
    public bool advancedTweakable;
}

[AttributeUsage(AttributeTargets.Method)]
public class KSPEvent : Attribute {
    public string name = "";
    public string guiName = "";
    public string guiIcon = "";
    public string category = "";
    public bool active = true;
    public bool guiActive;
    public bool guiActiveEditor;
    public bool guiActiveUncommand;
    public bool guiActiveUnfocused;
    public bool externalToEVAOnly = true;
    public bool requireFullControl = true;
    public float unfocusedRange = 2f;
    public bool advancedTweakable;
    public bool isPersistent;
}

[AttributeUsage(AttributeTargets.Method)]
public class KSPAction : Attribute {
    public string guiName = "";
    public KSPActionGroup actionGroup;
    public bool requireFullControl = true;
    public bool advancedTweakable;
    public bool isPersistent = true;
    public bool activeEditor = true;

    public KSPAction() { }

    public KSPAction(string guiName) {
        this.guiName = guiName;
    }

    public KSPAction(string guiName, KSPActionGroup actionGroup) {
        this.guiName = guiName;
        this.actionGroup = actionGroup;
    }
}

[Flags]
public enum KSPActionGroup {
    None = 0,
    Stage = 1,
    Gear = 2,
    Light = 4,
    RCS = 8,
    SAS = 16,
    Brakes = 32,
    Abort = 64,
    Custom01 = 128,
    Custom02 = 256,
    Custom03 = 512,
    Custom04 = 1024,
    Custom05 = 2048,
    Custom06 = 4096,
    Custom07 = 8192,
    Custom08 = 16384,
    Custom09 = 32768,
    Custom10 = 65536,
    REPLACEWITHDEFAULT = 131072
}

[Flags]
public enum KSPAxisGroup {
    None = 0,
    Pitch = 1,
    Yaw = 2,
    Roll = 4,
    TranslateX = 8,
    TranslateY = 16,
    TranslateZ = 32,
    MainThrottle = 64,
    WheelSteer = 128,
    WheelThrottle = 256,
    Custom01 = 512,
    Custom02 = 1024,
    Custom03 = 2048,
    Custom04 = 4096
}

public enum KSPActionType {
    Activate,
    Deactivate,
    Toggle
}

public class KSPActionParam {
    public KSPActionGroup group;
    public KSPActionType type;

    public KSPActionParam(KSPActionGroup group, KSPActionType type) {
        this.group = group;
        this.type = type;
    }
}

[Flags]
public enum UI_Scene {
    None = 0,
    Flight = 1,
    Editor = 2,
    All = 3
}

[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
public abstract class UI_Control : Attribute {
    public UI_Scene scene = UI_Scene.All;
    public bool controlEnabled = true;
    public bool affectSymCounterparts = true;
    public Callback<BaseField, object> onFieldChanged;
}

[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
public class UI_FloatRange : UI_Control {
    public float minValue;
    public float maxValue = 10f;
    public float stepIncrement = 1f;
}

[AttributeUsage(AttributeTargets.Class)]
public class KSPAddon : Attribute {
    public enum Startup {
        Instantly = -2,
        EveryScene = -1,
        MainMenu = 2,
        Settings = 3,
        Credits = 4,
        SpaceCentre = 5,
        EditorAny = 6,
        Flight = 7,
        TrackingStation = 8,
        PSystemSpawn = 9,
        EditorVAB = 6,
        EditorSPH = 6,
        FlightAndEditor = -3,
        FlightEditorAndKSC = -4,
        AllGameScenes = -5
    }

    public Startup startup;
    public bool once;

    public KSPAddon(Startup startup, bool once) {
        this.startup = startup;
        this.once = once;
    }
}

public enum GameScenes {
    LOADING = 0,
    LOADINGBUFFER = 1,
    MAINMENU = 2,
    SETTINGS = 3,
    CREDITS = 4,
    SPACECENTER = 5,
    EDITOR = 6,
    FLIGHT = 7,
    TRACKSTATION = 8,
    PSYSTEM = 9,
    MISSIONBUILDER = 10
}

public enum SymmetryMethod {
    Radial = 0,
    Mirror = 1
}

public enum VesselType {
    Debris = 0,
    SpaceObject = 1,
    Unknown = 2,
    Probe = 3,
    Relay = 4,
    Rover = 5,
    Lander = 6,
    Ship = 7,
    Plane = 8,
    Station = 9,
    Base = 10,
    EVA = 11,
    Flag = 12,
    DeployedScienceController = 13,
    DeployedSciencePart = 14,
    DroppedPart = 15,
    DeployedGroundPart = 16
}

public enum PartCategories {
    none = -1,
    Propulsion = 0,
    Control = 1,
    Structural = 2,
    Aero = 3,
    Utility = 4,
    Science = 5,
    Pods = 6,
    FuelTank = 7,
    Engine = 8,
    Communication = 9,
    Electrical = 10,
    Ground = 11,
    Thermal = 12,
    Payload = 13,
    Coupling = 14,
    Cargo = 15,
    Robotics = 16
}

public enum AttachModes {
    STACK = 0,
    SRF_ATTACH = 1
}

public enum AttachNodeMethod {
    FIXED_JOINT = 0,
    HINGE_JOINT = 1,
    LOCKED_JOINT = 2
}

public class AttachRules {
    public bool stack;
    public bool srfAttach;
    public bool allowStack;
    public bool allowSrfAttach;
    public bool allowCollision;

    public static AttachRules Parse(string value) {
        AttachRules rules = new AttachRules();
        string[] parts = (value ?? "").Split(',');
        bool[] flags = new bool[5];
        for (int i = 0; i < parts.Length && i < flags.Length; i++) flags[i] = parts[i].Trim() == "1";
        rules.stack = flags[0];
        rules.srfAttach = flags[1];
        rules.allowStack = flags[2];
        rules.allowSrfAttach = flags[3];
        rules.allowCollision = flags[4];
        return rules;
    }

    public AttachRules Clone() {
        return (AttachRules)MemberwiseClone();
    }
}
