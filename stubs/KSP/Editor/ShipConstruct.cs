// Stand-in for the game's assembly (Assembly-CSharp): the editor craft (ShipConstruct) and craft files, paths and undo backups (ShipConstruction).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public enum EditorFacility {
    None = 0,
    VAB = 1,
    SPH = 2
}

public class ShipConstruct {
    /// <summary>
    /// A fixed version string written into every saved craft, whereas the game writes the version
    /// of the build that is running.
    /// </summary>
    public const string Version = "1.12.5";
    private static readonly string[] ShipKeys = { "ship", "version", "description", "type", "size", "rot" };
    private static readonly string[] PartKeys = {
        "part", "partName", "persistentId", "pos", "attPos", "attPos0", "rot", "attRot", "attRot0", "mir", "symMethod",
        "autostrutMode", "rigidAttachment", "istg", "resPri", "dstg", "sidx", "sqor", "sepI", "attm", "sameVesselCollision",
        "modCost", "modMass", "modSize", "link", "sym", "srfN", "attN"
    };
    // Values of a PART node that the stand-in does not model (staging, symmetry method, mirror ...), kept per part so
    // that a loaded craft saves them back unchanged. A part the editor made gets the game's defaults.
    private static readonly ConditionalWeakTable<Part, ConfigNode> carried = new ConditionalWeakTable<Part, ConfigNode>();

    public List<Part> parts = new List<Part>();
    public string shipName = "";
    public string shipDescription = "";
    public EditorFacility shipFacility;
    public Quaternion rotation = Quaternion.identity;
    private Vector3 shipSize;
    public VesselDeltaV vesselDeltaV;
    // Ship values and nodes of a loaded craft that the stand-in does not model, written back in their order.
    private ConfigNode shipExtras = new ConfigNode();

    public ShipConstruct() { }

    public ShipConstruct(string shipName, string shipDescription, EditorFacility shipFacility) {
        this.shipName = shipName ?? "";
        this.shipDescription = shipDescription ?? "";
        this.shipFacility = shipFacility;
    }

    public void Add(Part part) { if (part != null && !parts.Contains(part)) parts.Add(part); }

    public bool Remove(Part part) { return parts.Remove(part); }

    // Dry mass is the parts' own mass, fuel mass the mass of their resources; the return value is both.
    public float GetShipMass(out float dryMass, out float fuelMass) {
        dryMass = 0f; fuelMass = 0f;
        foreach (Part part in parts) {
            if (part == null) continue;
            // Only part.mass is summed, whereas the game's GetShipMass also adds the mass that
            // part modules report as modifiers, so craft with such modules give a different dry
            // mass here.
            dryMass += part.mass;
            fuelMass += part.GetResourceMass();
        }
        return dryMass + fuelMass;
    }

    // The craft in the game's file form: the ship values, then one PART node a part in list order (the root first).
    public ConfigNode SaveShip() {
        ConfigNode node = new ConfigNode("ShipConstruct");
        node.AddValue("ship", shipName ?? "");
        node.AddValue("version", Version);
        node.AddValue("description", (shipDescription ?? "").Replace("\r\n", "¨").Replace("\n", "¨"));
        node.AddValue("type", shipFacility.ToString());
        shipSize = CalculateSize();
        node.AddValue("size", ConfigNode.WriteVector(shipSize));
        node.AddValue("rot", ConfigNode.WriteQuaternion(rotation));
        foreach (ConfigNode.Value value in shipExtras.values) node.AddValue(value.name, value.value);
        foreach (Part part in parts) {
            if (part == null) continue;
            SavePart(part, node.AddNode("PART"));
        }
        foreach (ConfigNode extra in shipExtras.nodes) node.AddNode(extra.CreateCopy());
        return node;
    }

    private void SavePart(Part part, ConfigNode node) {
        ConfigNode extras = Extras(part);
        node.AddValue("part", PartId(part));
        node.AddValue("partName", part.partName ?? "Part");
        node.AddValue("persistentId", Int(part.persistentId));
        node.AddValue("pos", ConfigNode.WriteVector(part.transform.position));
        node.AddValue("attPos", ConfigNode.WriteVector(part.attPos));
        node.AddValue("attPos0", ConfigNode.WriteVector(part.attPos0));
        node.AddValue("rot", ConfigNode.WriteQuaternion(part.transform.rotation));
        node.AddValue("attRot", ConfigNode.WriteQuaternion(part.attRotation));
        node.AddValue("attRot0", ConfigNode.WriteQuaternion(part.attRotation0));
        node.AddValue("mir", ConfigNode.WriteVector(part.mirrorVector));
        node.AddValue("symMethod", part.symMethod.ToString());
        node.AddValue("autostrutMode", part.autoStrutMode.ToString());
        node.AddValue("rigidAttachment", part.rigidAttachment.ToString());
        node.AddValue("istg", Int(part.inverseStage));
        node.AddValue("resPri", Int(part.resourcePriorityOffset));
        node.AddValue("dstg", Int(part.defaultInverseStage));
        node.AddValue("sidx", Int(part.inStageIndex));
        node.AddValue("sqor", Int(part.manualStageOffset));
        node.AddValue("sepI", Int(part.separationIndex));
        node.AddValue("attm", Int((int)part.attachMode));
        node.AddValue("sameVesselCollision", part.sameVesselCollision.ToString());
        node.AddValue("modCost", extras.GetValue("modCost") ?? "0");
        node.AddValue("modMass", extras.GetValue("modMass") ?? "0");
        node.AddValue("modSize", extras.GetValue("modSize") ?? "0,0,0");
        foreach (Part child in part.children) if (child != null && parts.Contains(child)) node.AddValue("link", PartId(child));
        foreach (Part other in part.symmetryCounterparts) if (other != null && parts.Contains(other)) node.AddValue("sym", PartId(other));
        AttachNode surface = part.srfAttachNode;
        if (surface != null && surface.attachedPart != null && parts.Contains(surface.attachedPart))
            node.AddValue("srfN", (string.IsNullOrEmpty(surface.id) ? "srfAttach" : surface.id) + "," + PartId(surface.attachedPart));
        foreach (AttachNode attach in part.attachNodes) {
            if (attach == null) continue;
            Part other = attach.attachedPart;
            node.AddValue("attN", attach.id + "," + (other != null && parts.Contains(other) ? PartId(other) : "Null_0"));
        }
        foreach (ConfigNode.Value value in extras.values) {
            if (Array.IndexOf(PartKeys, value.name) < 0) node.AddValue(value.name, value.value);
        }
        foreach (ConfigNode extra in extras.nodes) node.AddNode(extra.CreateCopy());
        foreach (PartModule module in part.Modules) {
            if (module == null) continue;
            module.Save(node.AddNode("MODULE"));
        }
        foreach (PartResource resource in part.Resources) {
            if (resource == null) continue;
            resource.Save(node.AddNode("RESOURCE"));
        }
    }

    private static string Int(long value) { return value.ToString(CultureInfo.InvariantCulture); }

    private static string PartId(Part part) {
        string name = part.partInfo != null ? part.partInfo.name : part.name;
        return name + "_" + part.craftID.ToString(CultureInfo.InvariantCulture);
    }

    private static ConfigNode Extras(Part part) {
        ConfigNode extras;
        return carried.TryGetValue(part, out extras) ? extras : new ConfigNode();
    }

    // Rebuilds the craft from a craft node: each PART from its prefab in node order, then the links, attach nodes and
    // symmetry between them. Returns false, leaving this ship untouched, if any part cannot be made.
    public bool LoadShip(ConfigNode root) {
        if (root == null) return false;
        ConfigNode[] nodes = root.GetNodes("PART");
        List<Part> created = new List<Part>();
        Dictionary<string, Part> byId = new Dictionary<string, Part>(StringComparer.Ordinal);
        try {
            foreach (ConfigNode node in nodes) {
                Part part = LoadPart(node);
                if (part == null) throw new InvalidOperationException("Cannot load part " + node.GetValue("part"));
                created.Add(part);
                string id = node.GetValue("part");
                if (!byId.ContainsKey(id)) byId.Add(id, part);
            }
            foreach (Part part in created) if (part.craftID == 0) part.craftID = ShipConstruction.NewCraftID(created);
            for (int i = 0; i < nodes.Length; i++) Connect(created[i], nodes[i], byId);
        }
        catch (Exception e) {
            Debug.LogWarning("[ShipConstruct] " + e.Message);
            foreach (Part part in created) if (part != null) UnityEngine.Object.DestroyImmediate(part.gameObject);
            return false;
        }
        shipName = root.GetValue("ship") ?? "";
        shipDescription = (root.GetValue("description") ?? "").Replace("¨", "\n");
        EditorFacility facility;
        shipFacility = Enum.TryParse(root.GetValue("type"), out facility) ? facility : EditorDriver.editorFacility;
        string rot = root.GetValue("rot");
        rotation = rot != null ? ConfigNode.ParseQuaternion(rot) : Quaternion.identity;
        string size = root.GetValue("size");
        shipSize = size != null ? ConfigNode.ParseVector3(size) : Vector3.zero;
        shipExtras = new ConfigNode();
        foreach (ConfigNode.Value value in root.values) if (Array.IndexOf(ShipKeys, value.name) < 0) shipExtras.AddValue(value.name, value.value);
        foreach (ConfigNode extra in root.nodes) if (extra.name != "PART") shipExtras.AddNode(extra.CreateCopy());
        parts = created;
        return true;
    }

    private Part LoadPart(ConfigNode node) {
        string id = node.GetValue("part");
        if (string.IsNullOrEmpty(id)) return null;
        int separator = id.LastIndexOf('_');
        string name = separator > 0 ? id.Substring(0, separator) : id;
        uint craftID;
        if (separator <= 0 || !uint.TryParse(id.Substring(separator + 1), NumberStyles.None, CultureInfo.InvariantCulture, out craftID)) craftID = 0;
        AvailablePart info = PartLoader.getPartInfoByName(name);
        if (info == null || info.partPrefab == null) return null;
        Part part = ShipConstruction.CreatePart(info);
        part.craftID = craftID;
        uint persistentId;
        if (uint.TryParse(node.GetValue("persistentId"), NumberStyles.None, CultureInfo.InvariantCulture, out persistentId)) part.persistentId = persistentId;
        string value;
        Vector3 position = (value = node.GetValue("pos")) != null ? ConfigNode.ParseVector3(value) : Vector3.zero;
        Quaternion partRotation = (value = node.GetValue("rot")) != null ? ConfigNode.ParseQuaternion(value) : Quaternion.identity;
        part.transform.SetPositionAndRotation(position, partRotation);
        if ((value = node.GetValue("attPos")) != null) part.attPos = ConfigNode.ParseVector3(value);
        if ((value = node.GetValue("attPos0")) != null) part.attPos0 = ConfigNode.ParseVector3(value);
        if ((value = node.GetValue("attRot")) != null) part.attRotation = ConfigNode.ParseQuaternion(value);
        if ((value = node.GetValue("attRot0")) != null) part.attRotation0 = ConfigNode.ParseQuaternion(value);
        if ((value = node.GetValue("mir")) != null) part.mirrorVector = ConfigNode.ParseVector3(value);
        if ((value = node.GetValue("partName")) != null) part.partName = value;
        SymmetryMethod method;
        if (Enum.TryParse(node.GetValue("symMethod"), out method)) part.symMethod = method;
        Part.AutoStrutMode strut;
        if (Enum.TryParse(node.GetValue("autostrutMode"), out strut)) part.autoStrutMode = strut;
        node.TryGetValue("rigidAttachment", ref part.rigidAttachment);
        node.TryGetValue("sameVesselCollision", ref part.sameVesselCollision);
        node.TryGetValue("istg", ref part.inverseStage);
        node.TryGetValue("resPri", ref part.resourcePriorityOffset);
        node.TryGetValue("dstg", ref part.defaultInverseStage);
        node.TryGetValue("sidx", ref part.inStageIndex);
        node.TryGetValue("sqor", ref part.manualStageOffset);
        node.TryGetValue("sepI", ref part.separationIndex);
        int attm = (int)part.attachMode;
        node.TryGetValue("attm", ref attm);
        part.attachMode = (AttachModes)attm;
        part.initRotation = partRotation;
        ConfigNode extras = new ConfigNode();
        foreach (ConfigNode.Value item in node.values) {
            if (Array.IndexOf(PartKeys, item.name) >= 0 && item.name != "modCost" && item.name != "modMass" && item.name != "modSize") continue;
            extras.AddValue(item.name, item.value);
        }
        foreach (ConfigNode child in node.nodes) if (child.name != "MODULE" && child.name != "RESOURCE") extras.AddNode(child.CreateCopy());
        carried.Remove(part);
        carried.Add(part, extras);
        LoadModules(part, node.GetNodes("MODULE"));
        foreach (ConfigNode resourceNode in node.GetNodes("RESOURCE")) {
            string resourceName = resourceNode.GetValue("name");
            PartResource existing = resourceName == null ? null : part.Resources.Get(resourceName);
            if (existing != null) existing.Load(resourceNode);
            else part.AddResource(resourceNode);
        }
        return part;
    }

    // A MODULE node goes to the module at its index when the names agree, otherwise to the first unused module of that name.
    private static void LoadModules(Part part, ConfigNode[] moduleNodes) {
        HashSet<PartModule> used = new HashSet<PartModule>();
        for (int i = 0; i < moduleNodes.Length; i++) {
            string name = moduleNodes[i].GetValue("name");
            PartModule module = i < part.Modules.Count && ModuleName(part.Modules[i]) == name && !used.Contains(part.Modules[i]) ? part.Modules[i] : null;
            if (module == null) module = part.Modules.FirstOrDefault(m => m != null && !used.Contains(m) && ModuleName(m) == name);
            if (module == null) continue;
            used.Add(module);
            module.Load(moduleNodes[i]);
        }
    }

    private static string ModuleName(PartModule module) { return module.moduleName ?? module.ClassName; }

    private static void Connect(Part part, ConfigNode node, Dictionary<string, Part> byId) {
        foreach (string link in node.GetValues("link")) {
            Part child;
            if (!byId.TryGetValue(link, out child) || child == part) continue;
            child.parent = part;
            child.potentialParent = part;
            if (!part.children.Contains(child)) part.children.Add(child);
            child.transform.SetParent(part.transform, true);
        }
        foreach (string sym in node.GetValues("sym")) {
            Part other;
            if (byId.TryGetValue(sym, out other) && other != part && !part.symmetryCounterparts.Contains(other)) part.symmetryCounterparts.Add(other);
        }
        foreach (string value in node.GetValues("srfN")) {
            string[] split = value.Split(',');
            Part other;
            if (split.Length > 1 && part.srfAttachNode != null && byId.TryGetValue(split[1].Trim(), out other)) {
                part.srfAttachNode.attachedPart = other;
                part.srfAttachNode.attachedPartId = other.craftID;
            }
        }
        foreach (string value in node.GetValues("attN")) {
            string[] split = value.Split(',');
            if (split.Length < 2) continue;
            AttachNode attach = part.attachNodes.FirstOrDefault(n => n != null && n.id == split[0].Trim());
            Part other;
            if (attach == null || !byId.TryGetValue(split[1].Trim(), out other)) continue;
            attach.attachedPart = other;
            attach.attachedPartId = other.craftID;
        }
    }

    // The craft's extent: the union of its parts' renderer bounds, or of their positions where a part has none.
    private Vector3 CalculateSize() {
        bool any = false;
        Bounds total = new Bounds();
        foreach (Part part in parts) {
            if (part == null) continue;
            Renderer[] renderers = part.GetComponentsInChildren<Renderer>(false);
            bool drawn = false;
            foreach (Renderer renderer in renderers) {
                if (renderer == null || renderer.GetComponentInParent<Part>() != part) continue;
                if (!any) { total = renderer.bounds; any = true; } else total.Encapsulate(renderer.bounds);
                drawn = true;
            }
            if (drawn) continue;
            if (!any) { total = new Bounds(part.transform.position, Vector3.zero); any = true; } else total.Encapsulate(part.transform.position);
        }
        return any ? total.size : Vector3.zero;
    }
}

public class VesselDeltaV : MonoBehaviour {
    // Stage delta-v is not simulated; the flags record that a recalculation was asked for.
    public bool calcsDirty;
    /// <summary>
    /// Both arguments are ignored and nothing is recalculated, whereas the game's VesselDeltaV
    /// reruns its stage simulation once marked dirty.
    /// </summary>
    public void SetCalcsDirty(bool resetStageCount, bool forceRecalc) { calcsDirty = true; }
}

public static class ShipConstruction {
    // Undo states, oldest first; EditorLogic's undoLevel counts how many of them lead up to the current craft.
    public static List<ConfigNode> backups = new List<ConfigNode>();
    public static ConfigNode ShipConfig;
    public static VesselCrewManifest ShipManifest;

    public static string GetShipsSubfolderFor(EditorFacility facility) { return facility == EditorFacility.SPH ? "SPH" : "VAB"; }

    // <game>/saves/<save>/Ships/<VAB|SPH>/<name>.craft for the facility the editor is in.
    public static string GetSavePath(string shipName) {
        return KSPUtil.ApplicationRootPath + "saves/" + HighLogic.SaveFolder + "/Ships/" + GetShipsSubfolderFor(EditorDriver.editorFacility) + "/" + shipName + ".craft";
    }

    public static ShipConstruct LoadShip(string filePath) {
        ConfigNode node = File.Exists(filePath) ? ConfigNode.Load(filePath) : null;
        return LoadShip(node);
    }

    public static ShipConstruct LoadShip(ConfigNode node) {
        if (node == null) return null;
        ShipConstruct ship = new ShipConstruct();
        return ship.LoadShip(node) ? ship : null;
    }

    public static void CreateBackup(ShipConstruct ship) { backups.Add(ship.SaveShip()); }

    public static void ClearBackups() { backups.Clear(); }

    // A part for the editor from its prefab, active, named and with its modules set up.
    internal static Part CreatePart(AvailablePart info) {
        Part part = UnityEngine.Object.Instantiate(info.partPrefab);
        part.gameObject.SetActive(true);
        part.name = info.name;
        part.partInfo = info;
        part.InitializeModules();
        return part;
    }

    // One more than the highest craft ID the parts use, so a new part never repeats one.
    internal static uint NewCraftID(IEnumerable<Part> parts) {
        uint highest = 0;
        foreach (Part part in parts) if (part != null && part.craftID > highest) highest = part.craftID;
        return highest == uint.MaxValue ? 1u : highest + 1u;
    }
}
