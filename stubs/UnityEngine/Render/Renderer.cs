// Stand-in for Unity's engine (UnityEngine): renderers with real world bounds, and materials/shaders as named holders.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering {
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1, UseProxyVolume = 2, CustomProvided = 4 }
    public enum ReflectionProbeUsage { Off = 0, BlendProbes = 1, BlendProbesAndSkybox = 2, Simple = 3 }
    public enum BlendMode { Zero = 0, One = 1, DstColor = 2, SrcColor = 3, OneMinusDstColor = 4, SrcAlpha = 5, OneMinusSrcColor = 6, DstAlpha = 7, OneMinusDstAlpha = 8, SrcAlphaSaturate = 9, OneMinusSrcAlpha = 10 }
    public enum CullMode { Off = 0, Front = 1, Back = 2 }
    public enum CompareFunction { Disabled = 0, Never = 1, Less = 2, Equal = 3, LessEqual = 4, Greater = 5, NotEqual = 6, GreaterEqual = 7, Always = 8 }
}

namespace UnityEngine {
    public sealed class Shader : Object {
        static readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();

        // Any name gives a holder; the same name gives the same shader.
        public static Shader Find(string name) {
            if (name == null) return null;
            Shader shader;
            // Unity returns null when no shader of that name exists. Here a missing name is
            // created instead, so Find gives null only for a null name.
            if (!shaders.TryGetValue(name, out shader) || shader == null) {
                shader = new Shader { name = name };
                shaders[name] = shader;
            }
            return shader;
        }
    }

    public class Material : Object {
        readonly Dictionary<string, object> properties = new Dictionary<string, object>();
        readonly Dictionary<string, string> tags = new Dictionary<string, string>();
        readonly HashSet<string> keywords = new HashSet<string>();
        int queue = -1;

        public Material(Shader shader) {
            this.shader = shader;
        }

        public Material(Material source) {
            if (source == null) throw new ArgumentNullException(nameof(source));
            shader = source.shader;
            name = source.name;
            CopyPropertiesFromMaterial(source);
        }

        public Shader shader { get; set; }

        public int renderQueue {
            // A material without its own queue reports 2000 whatever its shader is. Unity reports
            // the shader's queue, for example 3000 for a transparent shader.
            get => queue >= 0 ? queue : 2000;
            set => queue = value;
        }

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        public Vector2 mainTextureScale { get; set; } = new Vector2(1f, 1f);
        public Vector2 mainTextureOffset { get; set; }

        /// <summary>
        /// This is true only for names set through a setter on this material. Unity also answers
        /// true for any property the shader declares.
        /// </summary>
        public bool HasProperty(string name) => name != null && properties.ContainsKey(name);

        public void SetFloat(string name, float value) { properties[name] = value; }
        public void SetInt(string name, int value) { properties[name] = (float)value; }
        public void SetColor(string name, Color value) { properties[name] = value; }
        public void SetTexture(string name, Texture value) { properties[name] = value; }

        public float GetFloat(string name) { object v; return properties.TryGetValue(name, out v) && v is float f ? f : 0f; }
        public Color GetColor(string name) { object v; return properties.TryGetValue(name, out v) && v is Color c ? c : default(Color); }
        public Texture GetTexture(string name) { object v; return properties.TryGetValue(name, out v) ? v as Texture : null; }

        public void SetOverrideTag(string tag, string val) { tags[tag] = val; }
        /// <summary>
        /// searchFallbacks is ignored, and only tags set by SetOverrideTag are seen. Unity also
        /// reads the shader's own tags, and this stub has none.
        /// </summary>
        public string GetTag(string tag, bool searchFallbacks) { string v; return tags.TryGetValue(tag, out v) ? v : ""; }
        public void EnableKeyword(string keyword) { keywords.Add(keyword); }
        public void DisableKeyword(string keyword) { keywords.Remove(keyword); }

        /// <summary>
        /// This binds no pass and only checks that a shader is set. Unity activates the pass for
        /// the GL drawing that follows.
        /// </summary>
        public bool SetPass(int pass) => shader != null;

        public void CopyPropertiesFromMaterial(Material mat) {
            if (mat == null) throw new ArgumentNullException(nameof(mat));
            foreach (var item in mat.properties) properties[item.Key] = item.Value;
            foreach (var item in mat.tags) tags[item.Key] = item.Value;
            keywords.Clear();
            keywords.UnionWith(mat.keywords);
            queue = mat.queue;
            mainTextureScale = mat.mainTextureScale;
            mainTextureOffset = mat.mainTextureOffset;
        }
    }

    public sealed class MaterialPropertyBlock {
        internal readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public void Clear() { values.Clear(); }
        public void SetFloat(string name, float value) { values[name] = value; }
        public void SetColor(string name, Color value) { values[name] = value; }
        public float GetFloat(string name) { object v; return values.TryGetValue(name, out v) && v is float f ? f : 0f; }
        public Color GetColor(string name) { object v; return values.TryGetValue(name, out v) && v is Color c ? c : default(Color); }
    }

    public class Renderer : Component {
        Material[] slots = new Material[0];
        readonly HashSet<Material> instances = new HashSet<Material>();
        readonly Dictionary<int, MaterialPropertyBlock> blocks = new Dictionary<int, MaterialPropertyBlock>();

        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public Rendering.LightProbeUsage lightProbeUsage { get; set; } = Rendering.LightProbeUsage.BlendProbes;
        public Rendering.ReflectionProbeUsage reflectionProbeUsage { get; set; } = Rendering.ReflectionProbeUsage.BlendProbes;

        public Matrix4x4 localToWorldMatrix => transform.localToWorldMatrix;

        public Material sharedMaterial {
            get => slots.Length == 0 ? null : slots[0];
            set {
                if (slots.Length == 0) slots = new Material[1];
                slots[0] = value;
            }
        }

        public Material[] sharedMaterials {
            get => (Material[])slots.Clone();
            set => slots = value == null ? new Material[0] : (Material[])value.Clone();
        }

        // Reading material makes this renderer's own copy of the shared material, once, as Unity does.
        public Material material {
            get {
                if (slots.Length == 0 || slots[0] == null) return null;
                if (!instances.Contains(slots[0])) slots[0] = Instance(slots[0]);
                return slots[0];
            }
            set => sharedMaterial = value;
        }

        public Material[] materials {
            get {
                for (int i = 0; i < slots.Length; i++)
                    if (slots[i] != null && !instances.Contains(slots[i])) slots[i] = Instance(slots[i]);
                return (Material[])slots.Clone();
            }
            set => sharedMaterials = value;
        }

        Material Instance(Material shared) {
            var copy = new Material(shared) { name = shared.name + " (Instance)" };
            instances.Add(copy);
            return copy;
        }

        public void GetSharedMaterials(List<Material> m) {
            m.Clear();
            m.AddRange(slots);
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties) { SetBlock(-1, properties); }
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) { SetBlock(materialIndex, properties); }

        public void GetPropertyBlock(MaterialPropertyBlock dest) {
            dest.Clear();
            MaterialPropertyBlock own;
            if (blocks.TryGetValue(-1, out own)) foreach (var item in own.values) dest.values[item.Key] = item.Value;
        }

        void SetBlock(int index, MaterialPropertyBlock properties) {
            if (properties == null) { blocks.Remove(index); return; }
            var copy = new MaterialPropertyBlock();
            foreach (var item in properties.values) copy.values[item.Key] = item.Value;
            blocks[index] = copy;
        }

        // World-space box around the mesh's local bounds, or a point at the transform without a mesh.
        public Bounds bounds {
            get {
                Bounds local;
                if (!LocalBounds(out local)) return new Bounds(transform.position, Vector3.zero);
                Matrix4x4 m = transform.localToWorldMatrix;
                Vector3 min = local.min, max = local.max;
                var result = new Bounds(m.MultiplyPoint3x4(min), Vector3.zero);
                for (int i = 1; i < 8; i++)
                    result.Encapsulate(m.MultiplyPoint3x4(new Vector3((i & 1) != 0 ? max.x : min.x, (i & 2) != 0 ? max.y : min.y, (i & 4) != 0 ? max.z : min.z)));
                return result;
            }
        }

        internal virtual bool LocalBounds(out Bounds local) { local = default(Bounds); return false; }
    }

    public class MeshFilter : Component {
        public Mesh sharedMesh { get; set; }
    }

    public class MeshRenderer : Renderer {
        internal override bool LocalBounds(out Bounds local) {
            MeshFilter filter = GetComponent<MeshFilter>();
            Mesh mesh = filter == null ? null : filter.sharedMesh;
            local = mesh == null ? default(Bounds) : mesh.bounds;
            return mesh != null;
        }
    }

    public class SkinnedMeshRenderer : Renderer {
        public Mesh sharedMesh { get; set; }

        // Without bones or blend shapes the baked pose is the shared mesh itself.
        public void BakeMesh(Mesh mesh) {
            if (mesh == null) throw new ArgumentNullException(nameof(mesh));
            Mesh source = sharedMesh;
            if (source == null) return;
            mesh.subMeshCount = 1;
            mesh.triangles = new int[0];
            mesh.indexFormat = source.indexFormat;
            mesh.vertices = source.vertices;
            mesh.normals = source.normals;
            mesh.uv = source.uv;
            mesh.colors = source.colors;
            mesh.subMeshCount = source.subMeshCount;
            for (int i = 0; i < source.subMeshCount; i++) mesh.SetTriangles(source.GetTriangles(i), i);
            mesh.RecalculateBounds();
        }

        internal override bool LocalBounds(out Bounds local) {
            local = sharedMesh == null ? default(Bounds) : sharedMesh.bounds;
            return sharedMesh != null;
        }
    }

    public class LineRenderer : Renderer {
        Vector3[] points = new Vector3[0];

        public bool useWorldSpace { get; set; } = true;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;

        public int positionCount {
            get => points.Length;
            set => Array.Resize(ref points, Math.Max(0, value));
        }

        public void SetPosition(int index, Vector3 position) {
            if (index < 0 || index >= points.Length) { Debug.LogError("LineRenderer.SetPosition index out of bounds!"); return; }
            points[index] = position;
        }

        internal override bool LocalBounds(out Bounds local) {
            local = default(Bounds);
            if (points.Length == 0) return false;
            Matrix4x4 toLocal = useWorldSpace ? transform.worldToLocalMatrix : Matrix4x4.identity;
            local = new Bounds(toLocal.MultiplyPoint3x4(points[0]), Vector3.zero);
            for (int i = 1; i < points.Length; i++) local.Encapsulate(toLocal.MultiplyPoint3x4(points[i]));
            float half = Math.Max(startWidth, endWidth) * 0.5f;
            local.extents += new Vector3(half, half, half);
            return true;
        }
    }
}
