// Stand-in for the game's assembly (Assembly-CSharp): Part, a craft's part with its tree links, attach nodes, modules and resources.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Highlighting;
using UnityEngine;

public class Part : MonoBehaviour {
    public enum AutoStrutMode {
        Off = 0,
        Root = 1,
        Heaviest = 2,
        Grandparent = 3,
        ForceRoot = 4,
        ForceHeaviest = 5,
        ForceGrandparent = 6
    }

    public AvailablePart partInfo;
    public string partName = "Part";
    public uint craftID;
    public uint persistentId;

    public Part parent;
    public Part potentialParent;
    public List<Part> children = new List<Part>();
    public List<Part> symmetryCounterparts = new List<Part>();
    public SymmetryMethod symMethod;

    public AttachModes attachMode;
    public AttachRules attachRules = new AttachRules();
    public List<AttachNode> attachNodes = new List<AttachNode>();
    public AttachNode srfAttachNode;
    public Vector3 attPos;
    public Vector3 attPos0;
    public Quaternion attRotation = Quaternion.identity;
    public Quaternion attRotation0 = Quaternion.identity;
    public Vector3 orgPos;
    public Quaternion orgRot = Quaternion.identity;
    public Quaternion initRotation = Quaternion.identity;
    public Vector3 mirrorVector = Vector3.one;

    public AutoStrutMode autoStrutMode;
    public bool rigidAttachment;
    public bool sameVesselCollision;

    public int inverseStage;
    public int defaultInverseStage;
    public int inStageIndex;
    public int manualStageOffset = -1;
    public int separationIndex;
    public int resourcePriorityOffset;
    public bool stagingOn;
    public VStackIcon stackIcon;

    public float mass;
    public int CrewCapacity;

    public PartModuleList Modules;
    public PartResourceList Resources;
    public PartResourceList SimulationResources;

    public Highlighter highlighter;
    public Collider collider;
    public MaterialPropertyBlock mpb = new MaterialPropertyBlock();
    public UIPartActionWindow PartActionWindow;
    public Vessel vessel;
    private ShipConstruct shipConstruct;

    // The part whose per-part lists these are; a copy made by Instantiate still holds its original's.
    private Part stateOwner;
    private bool modulesStarted;
    private bool modulesStartFinished;

    // The ship holding the part: the one set, else the editor's ship when it lists the part.
    public ShipConstruct ship {
        get {
            if (shipConstruct != null) return shipConstruct;
            EditorLogic editor = EditorLogic.fetch;
            return editor != null && editor.ship != null && editor.ship.parts.Contains(this) ? editor.ship : null;
        }
        set { shipConstruct = value; }
    }

    protected void Awake() {
        EnsureOwnState();
    }

    protected void Start() {
        if (!modulesStarted) ModulesOnStart();
        if (!modulesStartFinished) ModulesOnStartFinished();
        UpdateStageability(false, true);
    }

    // Gives a part made by Instantiate its own tree links, attach nodes, resources and module list.
    internal void EnsureOwnState() {
        if (ReferenceEquals(stateOwner, this)) return;
        stateOwner = this;
        children = children == null ? new List<Part>() : new List<Part>(children);
        symmetryCounterparts = symmetryCounterparts == null ? new List<Part>() : new List<Part>(symmetryCounterparts);
        attachRules = attachRules == null ? new AttachRules() : attachRules.Clone();
        List<AttachNode> nodes = new List<AttachNode>();
        if (attachNodes != null) foreach (AttachNode node in attachNodes) if (node != null) nodes.Add(node.CopyFor(this));
        attachNodes = nodes;
        if (srfAttachNode != null) srfAttachNode = srfAttachNode.CopyFor(this);
        PartResourceList resources = new PartResourceList(this);
        if (Resources != null) foreach (PartResource resource in Resources) resources.Add(new PartResource(resource) { part = this });
        Resources = resources;
        SimulationResources = new PartResourceList(this);
        ResetSimulation();
        if (mpb == null) mpb = new MaterialPropertyBlock();
        stackIcon = new VStackIcon(this);
        modulesStarted = false;
        modulesStartFinished = false;
        highlighter = GetComponent<Highlighter>() ?? gameObject.AddComponent<Highlighter>();
        CollectModules();
    }

    private void CollectModules() {
        Modules = new PartModuleList(this);
        foreach (PartModule module in GetComponents<PartModule>()) {
            module.part = this;
            if (module.moduleName == null) module.moduleName = module.ClassName;
            Modules.Add(module);
        }
    }

    public void InitializeModules() {
        EnsureOwnState();
        CollectModules();
    }

    // The modules' start state: the vessel's in flight, Editor in the editor.
    private PartModule.StartState StartState {
        get { return vessel != null ? vessel.StartState : HighLogic.LoadedSceneIsEditor ? PartModule.StartState.Editor : PartModule.StartState.None; }
    }

    public void ModulesOnStart() {
        modulesStarted = true;
        PartModule.StartState state = StartState;
        foreach (PartModule module in Modules.GetModules<PartModule>()) {
            try { module.OnStart(state); } catch (Exception e) { Debug.LogException(e); }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModulesOnStartFinished() {
        modulesStartFinished = true;
        PartModule.StartState state = StartState;
        foreach (PartModule module in Modules.GetModules<PartModule>()) {
            try { module.OnStartFinished(state); } catch (Exception e) { Debug.LogException(e); }
        }
    }

    // Staging follows the modules: the part is staged while an enabled module with staging on can be staged.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateStageability(bool propagate, bool iconUpdate) {
        bool stageable = false;
        foreach (PartModule module in Modules)
            if (module != null && module.isEnabled && module.stagingEnabled && module.IsStageable()) stageable = true;
        stagingOn = stageable;
        if (iconUpdate && stackIcon != null) {
            if (stagingOn) stackIcon.CreateIcon();
            else stackIcon.RemoveIcon(true);
        }
        if (!propagate) return;
        foreach (Part child in children) if (child != null) child.UpdateStageability(true, iconUpdate);
    }

    /// <summary>
    /// The body is empty in this stub, so a call sets up or changes no auto-strut joints, unlike
    /// the game's Part, which rebuilds the part's auto-strut joints to match its autoStrutMode.
    /// </summary>
    public void UpdateAutoStrut() {
    }

    // ---- modules ----

    public PartModule AddModule(string moduleName) {
        Type type = PartLoader.FindModuleType(moduleName);
        if (type == null) {
            Debug.LogWarning("[Part] No PartModule named " + moduleName + " in the loaded assemblies");
            return null;
        }
        EnsureOwnState();
        bool inactive = !gameObject.activeInHierarchy;
        PartModule module = (PartModule)gameObject.AddComponent(type);
        module.part = this;
        module.moduleName = moduleName;
        Modules.Add(module);
        if (inactive) module.OnAwake();
        return module;
    }

    public PartModule AddModule(ConfigNode node) {
        PartModule module = AddModule(node.GetValue("name"));
        if (module != null) module.Load(node);
        return module;
    }

    public T FindModuleImplementing<T>() where T : class {
        if (Modules == null) return null;
        foreach (PartModule module in Modules) if (module is T typed) return typed;
        return null;
    }

    // ---- resources ----

    public PartResource AddResource(ConfigNode node) {
        EnsureOwnState();
        PartResource resource = Resources.Add(node);
        if (resource != null) ResetSimulation();
        return resource;
    }

    public bool RemoveResource(PartResource resource) {
        bool removed = Resources.Remove(resource);
        if (removed && SimulationResources != null) SimulationResources.Remove(resource.resourceName);
        return removed;
    }

    public bool RemoveResource(string name) {
        PartResource resource = Resources.Get(name);
        return resource != null && RemoveResource(resource);
    }

    public void ResetSimulation() {
        SimulationResources = new PartResourceList(this);
        foreach (PartResource resource in Resources)
            SimulationResources.Add(new PartResource(resource) { simulationResource = true });
    }

    public void ResetSimulationResources() {
        if (SimulationResources == null || SimulationResources.Count != Resources.Count) {
            ResetSimulation();
            return;
        }
        foreach (PartResource resource in Resources) {
            PartResource simulated = SimulationResources.Get(resource.resourceName);
            if (simulated == null) {
                ResetSimulation();
                return;
            }
            simulated.amount = resource.amount;
            simulated.maxAmount = resource.maxAmount;
            simulated._flowState = resource._flowState;
            simulated._flowMode = resource._flowMode;
        }
    }

    public float GetResourceMass() {
        double total = 0d;
        if (Resources != null)
            foreach (PartResource resource in Resources) if (resource.info != null) total += resource.amount * resource.info.density;
        return (float)total;
    }

    // ---- model ----

    public Transform FindModelTransform(string childName) {
        Transform[] found = FindModelTransforms(childName);
        return found.Length > 0 ? found[0] : null;
    }

    public Transform[] FindModelTransforms(string childName) {
        List<Transform> result = new List<Transform>();
        Queue<Transform> pending = new Queue<Transform>();
        for (int i = 0; i < transform.childCount; i++) pending.Enqueue(transform.GetChild(i));
        while (pending.Count > 0) {
            Transform t = pending.Dequeue();
            if (t.name == childName) result.Add(t);
            for (int i = 0; i < t.childCount; i++) pending.Enqueue(t.GetChild(i));
        }
        return result.ToArray();
    }

    public List<T> FindModelComponents<T>() where T : Component {
        List<T> result = new List<T>();
        Transform model = FindModelTransform("model");
        if (model != null) result.AddRange(model.GetComponentsInChildren<T>(true));
        return result;
    }

    public void RefreshHighlighter() {
        if (highlighter != null) highlighter.ReinitMaterials();
    }
}

public class CompoundPart : Part {
    public Part target;
}

public class AttachNode {
    public enum NodeType {
        Stack = 0,
        Surface = 1,
        Dock = 2
    }

    public string id = "";
    public Part owner;
    public Part attachedPart;
    public uint attachedPartId;
    public NodeType nodeType;
    public AttachNodeMethod attachMethod = AttachNodeMethod.FIXED_JOINT;
    public Vector3 position;
    public Vector3 orientation;
    public int size = 1;

    // A copy of this node owned by another part.
    internal AttachNode CopyFor(Part newOwner) {
        AttachNode copy = (AttachNode)MemberwiseClone();
        copy.owner = newOwner;
        return copy;
    }

    // Reads `x, y, z, ox, oy, oz[, size[, method]]` as a part config's node_stack_* / node_attach.
    internal static AttachNode Parse(string id, string definition, NodeType type, Part owner) {
        string[] parts = (definition ?? "").Split(',');
        float[] f = new float[6];
        for (int i = 0; i < 6 && i < parts.Length; i++)
            float.TryParse(parts[i].Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out f[i]);
        AttachNode node = new AttachNode { id = id, owner = owner, nodeType = type };
        node.position = new Vector3(f[0], f[1], f[2]);
        node.orientation = new Vector3(f[3], f[4], f[5]);
        int size;
        if (parts.Length > 6 && int.TryParse(parts[6].Trim(), out size)) node.size = size;
        else if (type == NodeType.Surface) node.size = 0;
        int method;
        if (parts.Length > 7 && int.TryParse(parts[7].Trim(), out method)) node.attachMethod = (AttachNodeMethod)method;
        return node;
    }
}
