// Stand-in for the game's assembly (Assembly-CSharp): GameDatabase (the cfg files under GameData), PartLoader (part prefabs compiled from PART nodes) and AvailablePart.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using UnityEngine;

/// <summary>
/// Builds an in-memory catalog of parts from a GameData folder. GameDatabase.Load reads every cfg
/// file in ordinal path order and keeps each top-level node under a url made of the file's relative
/// path without ".cfg" plus the node's name value, so a PART named fuelTank in Squad/Parts/tank.cfg
/// gets Squad/Parts/tank/fuelTank. GetTexture reads image files from disk on first request and
/// caches them by url. LoadParts reloads the database before the resource definitions, because
/// LoadDefinitions reads RESOURCE_DEFINITION nodes from it. It then destroys the previous prefabs
/// and icons and compiles each PART node, logging and skipping any that throws. Each part becomes
/// an inactive, persistent GameObject with the Part type named by its module value, filled from the
/// node and given a generated cylinder model whose copy becomes the icon.
/// </summary>
public class AvailablePart {
    public string name;
    public string title;
    public string description = "";
    public PartCategories category = PartCategories.none;
    public Part partPrefab;
    public GameObject iconPrefab;
    public ConfigNode partConfig;
    public string partUrl;
    public string configFileFullName;
}

public class PartVariant {
}

public class GameDatabase {
    private static GameDatabase instance;
    private readonly List<Config> configs = new List<Config>();
    private readonly Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>(StringComparer.OrdinalIgnoreCase);

    private sealed class Config {
        public string type;
        public string url;
        public string file;
        public ConfigNode node;
    }

    public static GameDatabase Instance {
        get {
            if (instance == null) instance = new GameDatabase();
            return instance;
        }
    }

    // The GameData folder the database was read from (null before PartLoader.LoadParts).
    internal string GameDataFolder { get; private set; }

    // Reads every *.cfg under the folder (in path order), keeping each top-level node with its url.
    internal void Load(string gameDataFolder) {
        configs.Clear();
        textures.Clear();
        GameDataFolder = Path.GetFullPath(gameDataFolder);
        if (!Directory.Exists(GameDataFolder)) return;
        List<string> files = new List<string>(Directory.GetFiles(GameDataFolder, "*.cfg", SearchOption.AllDirectories));
        files.Sort(StringComparer.Ordinal);
        foreach (string file in files) {
            ConfigNode root = ConfigNode.Load(file);
            if (root == null) continue;
            string relative = file.Substring(GameDataFolder.Length).Replace('\\', '/').Trim('/');
            string fileUrl = relative.Substring(0, relative.Length - ".cfg".Length);
            foreach (ConfigNode node in root.nodes) {
                string nodeName = node.GetValue("name") ?? node.name;
                configs.Add(new Config { type = node.name, url = fileUrl + "/" + nodeName, file = file, node = node });
            }
        }
    }

    public ConfigNode[] GetConfigNodes(string typeName) {
        List<ConfigNode> result = new List<ConfigNode>();
        foreach (Config config in configs) if (config.type == typeName) result.Add(config.node);
        return result.ToArray();
    }

    internal IEnumerable<KeyValuePair<ConfigNode, string[]>> GetConfigsWithUrl(string typeName) {
        foreach (Config config in configs)
            if (config.type == typeName) yield return new KeyValuePair<ConfigNode, string[]>(config.node, new[] { config.url, config.file });
    }

    // A texture by its GameData url without extension (PNG or JPG files are read).
    public Texture2D GetTexture(string url, bool asNormalMap) {
        if (string.IsNullOrEmpty(url) || GameDataFolder == null) return null;
        Texture2D texture;
        if (textures.TryGetValue(url, out texture)) return texture;
        foreach (string extension in new[] { ".png", ".jpg", ".jpeg", ".PNG", ".JPG" }) {
            string path = Path.Combine(GameDataFolder, url.Replace('\\', '/') + extension);
            if (!File.Exists(path)) continue;
            texture = new Texture2D(2, 2);
            if (!texture.LoadImage(File.ReadAllBytes(path))) continue;
            texture.name = url;
            textures[url] = texture;
            return texture;
        }
        return null;
    }
}

public class PartLoader {
    private static PartLoader instance;
    private readonly List<AvailablePart> loadedParts = new List<AvailablePart>();

    public static PartLoader Instance {
        get {
            if (instance == null) instance = new PartLoader();
            return instance;
        }
    }

    public static List<AvailablePart> LoadedPartsList { get { return Instance.loadedParts; } }

    public static AvailablePart getPartInfoByName(string partName) {
        if (partName == null) return null;
        foreach (AvailablePart part in Instance.loadedParts) if (part.name == partName) return part;
        return null;
    }

    // Host hook: reads GameData (cfg files, resource definitions) and compiles every PART node into an AvailablePart.
    public static void LoadParts(string gameDataFolder) {
        GameDatabase.Instance.Load(gameDataFolder);
        PartResourceLibrary.Instance.LoadDefinitions();
        foreach (AvailablePart old in Instance.loadedParts) {
            if (old.partPrefab != null) UnityEngine.Object.DestroyImmediate(old.partPrefab.gameObject);
            if (old.iconPrefab != null) UnityEngine.Object.DestroyImmediate(old.iconPrefab);
        }
        Instance.loadedParts.Clear();
        foreach (KeyValuePair<ConfigNode, string[]> config in GameDatabase.Instance.GetConfigsWithUrl("PART")) {
            try {
                AvailablePart part = CompilePart(config.Key, config.Value[0], config.Value[1]);
                if (part != null) Instance.loadedParts.Add(part);
            } catch (Exception e) {
                Debug.LogError("[PartLoader] Cannot compile " + config.Value[0] + ": " + e);
            }
        }
    }

    private static AvailablePart CompilePart(ConfigNode node, string url, string file) {
        string name = node.GetValue("name");
        if (string.IsNullOrEmpty(name)) return null;
        name = name.Replace('_', '.');
        Type partType = FindType(node.GetValue("module"), typeof(Part)) ?? typeof(Part);

        GameObject go = new GameObject(name);
        go.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(go);
        GameObject model = new GameObject("model");
        model.transform.SetParent(go.transform, false);
        Part part = (Part)go.AddComponent(partType);
        part.EnsureOwnState();
        part.partName = partType.Name;

        AvailablePart info = new AvailablePart {
            name = name,
            title = node.GetValue("title") ?? name,
            description = node.GetValue("description") ?? "",
            partPrefab = part,
            partConfig = node,
            partUrl = url.Substring(0, url.LastIndexOf('/') + 1) + name,
            configFileFullName = file
        };
        string category = node.GetValue("category");
        if (category != null) {
            try { info.category = (PartCategories)Enum.Parse(typeof(PartCategories), category, true); } catch (Exception) { }
        }
        part.partInfo = info;

        node.TryGetValue("mass", ref part.mass);
        node.TryGetValue("CrewCapacity", ref part.CrewCapacity);
        string rules = node.GetValue("attachRules");
        if (rules != null) part.attachRules = AttachRules.Parse(rules);
        foreach (ConfigNode.Value value in node.values) {
            if (value.name.StartsWith("node_stack_", StringComparison.Ordinal))
                part.attachNodes.Add(AttachNode.Parse(value.name.Substring("node_stack_".Length), value.value, AttachNode.NodeType.Stack, part));
            else if (value.name == "node_attach")
                part.srfAttachNode = AttachNode.Parse("srfAttach", value.value, AttachNode.NodeType.Surface, part);
        }
        foreach (ConfigNode moduleNode in node.GetNodes("MODULE")) part.AddModule(moduleNode);
        foreach (ConfigNode resourceNode in node.GetNodes("RESOURCE")) {
            if (part.AddResource(resourceNode) == null)
                Debug.LogWarning("[PartLoader] " + name + ": unknown resource " + resourceNode.GetValue("name"));
        }

        BuildModel(model, part);
        GameObject icon = UnityEngine.Object.Instantiate(model);
        icon.name = name + " icon";
        icon.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(icon);
        info.iconPrefab = icon;
        return info;
    }

    // The part's model as the game loads it from the part's mesh files, which the stand-in does not ship: a body of
    // the part's size (a 16-sided cylinder from its lowest to its highest node, as wide as its stack node size or
    // surface node offset) with a textured KSP material and a mesh collider, as the part's collider.
    private static void BuildModel(GameObject model, Part part) {
        var nodes = new List<AttachNode>(part.attachNodes);
        if (part.srfAttachNode != null) nodes.Add(part.srfAttachNode);
        float bottom = 0f, top = 0f, radius = 0f;
        for (int i = 0; i < nodes.Count; i++) {
            Vector3 p = nodes[i].position;
            if (i == 0 || p.y < bottom) bottom = p.y;
            if (i == 0 || p.y > top) top = p.y;
            radius = Mathf.Max(radius, new Vector2(p.x, p.z).magnitude);
            if (nodes[i].nodeType == AttachNode.NodeType.Stack) radius = Mathf.Max(radius, 0.3125f * Mathf.Pow(2f, nodes[i].size));
        }
        if (radius < 0.1f) radius = 0.15f;
        if (top - bottom < 0.1f) {
            // A radial part stands out from its node, away from the way the node faces.
            if (part.srfAttachNode != null && part.srfAttachNode.orientation.y < 0f) top = bottom + 0.3f;
            else bottom = top - 0.3f;
        }
        const int sides = 16;
        var vertices = new List<Vector3>();
        var uv = new List<Vector2>();
        var triangles = new List<int>();
        for (int i = 0; i <= sides; i++) {
            float a = (i + 0.5f) * Mathf.PI * 2f / sides;
            var rim = new Vector3(Mathf.Cos(a) * radius, 0f, Mathf.Sin(a) * radius);
            vertices.Add(rim + Vector3.up * bottom); uv.Add(new Vector2((float)i / sides, 0f));
            vertices.Add(rim + Vector3.up * top); uv.Add(new Vector2((float)i / sides, 1f));
            if (i == sides) continue;
            int b = i * 2;
            triangles.AddRange(new[] { b, b + 1, b + 3, b, b + 3, b + 2 });
        }
        int low = vertices.Count, high = low + 1;
        vertices.Add(Vector3.up * bottom); uv.Add(new Vector2(0.5f, 0.5f));
        vertices.Add(Vector3.up * top); uv.Add(new Vector2(0.5f, 0.5f));
        for (int i = 0; i < sides; i++) triangles.AddRange(new[] { low, i * 2, i * 2 + 2, high, i * 2 + 3, i * 2 + 1 });
        var mesh = new Mesh { name = part.partInfo.name + " body" };
        mesh.vertices = vertices.ToArray();
        mesh.uv = uv.ToArray();
        mesh.triangles = triangles.ToArray();
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        GameObject body = new GameObject("body");
        body.transform.SetParent(model.transform, false);
        body.AddComponent<MeshFilter>().sharedMesh = mesh;
        var material = new Material(Shader.Find("KSP/Bumped Specular")) { name = part.partInfo.name };
        material.SetTexture("_MainTex", new Texture2D(4, 4));
        material.SetTexture("_BumpMap", new Texture2D(4, 4));
        material.SetColor("_Color", Color.white);
        body.AddComponent<MeshRenderer>().sharedMaterial = material;
        MeshCollider collider = body.AddComponent<MeshCollider>();
        collider.sharedMesh = mesh;
        part.collider = collider;
    }

    // A type by its class name in any loaded assembly (the game's AssemblyLoader lookup).
    internal static Type FindModuleType(string className) {
        return FindType(className, typeof(PartModule));
    }

    private static readonly Dictionary<string, Type> foundTypes = new Dictionary<string, Type>();

    private static Type FindType(string className, Type baseType) {
        if (string.IsNullOrEmpty(className)) return null;
        Type found;
        if (foundTypes.TryGetValue(className, out found) && baseType.IsAssignableFrom(found)) return found;
        foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies()) {
            Type[] types;
            try { types = assembly.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types; }
            foreach (Type type in types)
                if (type != null && type.Name == className && baseType.IsAssignableFrom(type) && !type.IsAbstract) return foundTypes[className] = type;
        }
        return null;
    }
}
