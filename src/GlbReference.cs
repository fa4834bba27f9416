/*
 * Loads a binary glTF file into an ObjMaterials.Data mesh. Open validates the container, parses
 * the JSON chunk and resolves every listed buffer into a Document, whose Accessor, View and Image
 * methods turn index references into decoded numbers or raw image bytes. Read then builds one
 * surface per material plus a trailing default. It walks the scene's node tree depth-first,
 * multiplying column-major transforms and optionally blending skin joint matrices per vertex. Each
 * vertex is appended twice with opposite normals, so every triangle goes front and back into its
 * material's index group. The explicit checks throw IOException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace CraftSettings
{
    /// <summary>Reads GLB reference meshes into ObjMaterials data.</summary>
    public static class GlbReference
    {
        /// <summary>
        /// Parsed GLB state: the JSON tree and each buffer's bytes, with path and root kept for
        /// resolving external URIs. Its methods follow index chains from accessors to buffer views
        /// to buffers, and Item makes any out-of-range index throw.
        /// </summary>
        public sealed class Document
        {
            internal Dictionary<string, object> json;
            /// <summary>
            /// Filled by Open in the order of the JSON "buffers" array, so a view's "buffer" number
            /// indexes it directly.
            /// </summary>
            internal readonly List<byte[]> buffers = new List<byte[]>();
            internal string path, root;

            internal List<object> Items(string key) { return Array(Get(json, key)); }
            /// <summary>
            /// Inline data URIs are accepted only in base64 form and are decoded after the first
            /// comma. Any other URI is unescaped and read as a file located by
            /// ObjMaterials.LocalPath from root and path.
            /// </summary>
            internal byte[] Resource(string uri)
            {
                if (uri.StartsWith("data:", StringComparison.Ordinal))
                {
                    int comma = uri.IndexOf(','); if (comma < 0 || !uri.Substring(0, comma).EndsWith(";base64", StringComparison.Ordinal)) throw new IOException("Unsupported GLB data URI");
                    return Convert.FromBase64String(uri.Substring(comma + 1));
                }
                return File.ReadAllBytes(ObjMaterials.LocalPath(root, path, Uri.UnescapeDataString(uri)));
            }
            /// <summary>
            /// Copies a buffer view's byte range out of its buffer. Length has no default, so a
            /// view without byteLength fails, and the end is summed as long so a huge offset cannot
            /// wrap. Example: offset 10 and length 20 need 30 bytes, so a 25-byte buffer throws.
            /// </summary>
            internal byte[] View(int index)
            {
                Dictionary<string, object> view = Item(Items("bufferViews"), index);
                int buffer = Int(view, "buffer", 0), offset = Int(view, "byteOffset", 0), length = Int(view, "byteLength", -1);
                if (buffer < 0 || buffer >= buffers.Count || offset < 0 || length < 0 || offset + (long)length > buffers[buffer].Length) throw new IOException("GLB buffer view exceeds data");
                byte[] result = new byte[length]; Buffer.BlockCopy(buffers[buffer], offset, result, 0, length); return result;
            }
            /// <summary>
            /// Byte width of one component for each accepted component type code; any other code is
            /// rejected before data is read.
            /// </summary>
            static int Size(int component)
            {
                switch (component)
                {
                    case 5120: case 5121: return 1;
                    case 5122: case 5123: return 2;
                    case 5125: case 5126: return 4;
                    default: throw new IOException("Unsupported GLB component type");
                }
            }
            /// <summary>
            /// Reads one component at a byte offset. Normalized integers are scaled into [0, 1] or
            /// [-1, 1]; signed ones are clamped because the most negative value overshoots, for
            /// example -128 / 127 ≈ -1.008 becomes -1. Float components are never scaled, and NaN
            /// or infinity is rejected.
            /// </summary>
            static double Component(byte[] data, int at, int type, bool normalized)
            {
                double value;
                switch (type)
                {
                    case 5120: value = unchecked((sbyte)data[at]); return normalized ? Math.Max(-1, value / 127) : value;
                    case 5121: value = data[at]; return normalized ? value / 255 : value;
                    case 5122: value = BitConverter.ToInt16(data, at); return normalized ? Math.Max(-1, value / 32767) : value;
                    case 5123: value = BitConverter.ToUInt16(data, at); return normalized ? value / 65535 : value;
                    case 5125: value = BitConverter.ToUInt32(data, at); return normalized ? value / 4294967295.0 : value;
                    case 5126: value = BitConverter.ToSingle(data, at); if (double.IsNaN(value) || double.IsInfinity(value)) throw new IOException("Invalid GLB float"); return value;
                    default: throw new IOException("Unsupported GLB component type");
                }
            }
            /// <summary>
            /// Decodes count elements of width components each from one buffer view, honoring
            /// byteStride for interleaved data. Views marked with the meshopt extension are
            /// refused.
            /// </summary>
            double[][] Values(Dictionary<string, object> accessor, int count, int width, int component, int viewIndex, int offset)
            {
                Dictionary<string, object> view = Item(Items("bufferViews"), viewIndex);
                if (Get(Map(Get(view, "extensions") ?? new Dictionary<string, object>()), "EXT_meshopt_compression") != null) throw new IOException("Meshopt-compressed GLB is not supported");
                // Without byteStride, elements are tightly packed; a stride smaller than one
                // element would make elements overlap and is rejected below.
                byte[] data = View(viewIndex); int size = Size(component), elementSize = checked(size * width), stride = Int(view, "byteStride", elementSize);
                // The last element must end inside the view, computed in long. Example: count 3,
                // stride 16, 12-byte elements at offset 0 need 2 × 16 + 12 = 44 bytes. A zero
                // count skips this check. Once it passes, the int offsets in the loop below cannot
                // overflow.
                if (count < 0 || offset < 0 || stride < elementSize || (count > 0 && offset + (long)(count - 1) * stride + elementSize > data.Length)) throw new IOException("GLB accessor exceeds buffer view");
                bool normalized = Get(accessor, "normalized") is bool && (bool)Get(accessor, "normalized");
                double[][] values = new double[count][];
                for (int i = 0; i < count; i++) values[i] = new double[width];
                for (int i = 0; i < count; i++)
                    for (int k = 0; k < width; k++) values[i][k] = Component(data, offset + i * stride + k * size, component, normalized);
                return values;
            }
            /// <summary>
            /// Returns an accessor's elements as rows of doubles. An accessor without bufferView
            /// starts as all zeros, which its sparse block can then overwrite.
            /// </summary>
            public double[][] Accessor(int index)
            {
                Dictionary<string, object> a = Item(Items("accessors"), index); int count = Int(a, "count", -1); string type = Text(a, "type", "");
                // Component count per element comes from the type string; MAT4 gives 16 values,
                // which Read multiplies as column-major inverse bind matrices. Other types map to
                // 0 and are rejected, as is a count over ten million.
                int width = type == "SCALAR" ? 1 : type == "VEC2" ? 2 : type == "VEC3" ? 3 : type == "VEC4" ? 4 : type == "MAT4" ? 16 : 0;
                if (width == 0 || count < 0 || count > 10000000) throw new IOException("Unsupported GLB accessor shape");
                int view = Int(a, "bufferView", -1); double[][] values;
                if (view >= 0) values = Values(a, count, width, Int(a, "componentType", 0), view, Int(a, "byteOffset", 0));
                else { values = new double[count][]; for (int i = 0; i < count; i++) values[i] = new double[width]; }
                // Sparse entries replace whole elements. Indices are read as single unnormalized
                // numbers, hence the empty accessor map, while values use the accessor's own
                // component type and normalized flag. Example: indices [2, 5] replace rows 2 and
                // 5. The entry count and every index must lie within count.
                Dictionary<string, object> sparse = Get(a, "sparse") as Dictionary<string, object>;
                if (sparse != null)
                {
                    int n = Int(sparse, "count", 0); if (n < 0 || n > count) throw new IOException("Invalid GLB sparse count");
                    Dictionary<string, object> i = Map(Get(sparse, "indices")), v = Map(Get(sparse, "values"));
                    double[][] indexes = Values(new Dictionary<string, object>(), n, 1, Int(i, "componentType", 0), Int(i, "bufferView", -1), Int(i, "byteOffset", 0));
                    double[][] replacements = Values(a, n, width, Int(a, "componentType", 0), Int(v, "bufferView", -1), Int(v, "byteOffset", 0));
                    for (int k = 0; k < n; k++) { int target = checked((int)indexes[k][0]); if (target < 0 || target >= count) throw new IOException("Invalid GLB sparse index"); values[target] = replacements[k]; }
                }
                return values;
            }
            /// <summary>
            /// Resolves a texture to its source image's bytes. Only an empty, PNG or JPEG mime type
            /// passes. An image without uri is read from its buffer view, otherwise from its data
            /// URI or external file.
            /// </summary>
            internal byte[] Image(int texture)
            {
                Dictionary<string, object> t = Item(Items("textures"), texture), image = Item(Items("images"), Int(t, "source", -1));
                string mime = Text(image, "mimeType", ""); if (mime != "" && mime != "image/png" && mime != "image/jpeg") throw new IOException("GLB texture must be PNG/JPEG");
                if (Get(image, "uri") == null) return View(Int(image, "bufferView", -1));
                return Resource(Text(image, "uri", ""));
            }
        }

        /// <summary>
        /// JSON helpers: Map requires an object, Get yields null for a missing key, Array treats
        /// anything that is not a list as empty, and Item bounds-checks an index before requiring
        /// an object.
        /// </summary>
        static Dictionary<string, object> Map(object value) { Dictionary<string, object> r = value as Dictionary<string, object>; if (r == null) throw new IOException("Invalid GLB object"); return r; }
        static object Get(Dictionary<string, object> map, string key) { object v; return map.TryGetValue(key, out v) ? v : null; }
        static List<object> Array(object value) { return value as List<object> ?? new List<object>(); }
        static double Number(object value, double fallback) { return value == null ? fallback : Convert.ToDouble(value, CultureInfo.InvariantCulture); }
        /// <summary>
        /// Missing keys take the fallback. Numbers outside int range throw OverflowException from
        /// the checked cast rather than wrapping, and fractions are truncated, so 2.7 becomes 2.
        /// </summary>
        static int Int(Dictionary<string, object> map, string key, int fallback) { return checked((int)Number(Get(map, key), fallback)); }
        static string Text(Dictionary<string, object> map, string key, string fallback) { return Get(map, key) as string ?? fallback; }
        static Dictionary<string, object> Item(List<object> list, int index) { if (index < 0 || index >= list.Count) throw new IOException("GLB index out of range"); return Map(list[index]); }

        public static bool Supported(string path) { return string.Equals(Path.GetExtension(path), ".glb", StringComparison.OrdinalIgnoreCase); }

        /// <summary>
        /// Validates the GLB container, then the JSON's asset version, required extensions and
        /// buffers, and returns a Document with every listed buffer loaded.
        /// </summary>
        public static Document Open(string path, string root)
        {
            Document doc = new Document { path = path, root = root };
            byte[] bin = null; using (FileStream stream = File.OpenRead(path)) using (BinaryReader reader = new BinaryReader(stream))
            {
                // The twelve-byte header needs the magic number, container version 2 and a total
                // length equal to the file's size, so truncated or padded files fail here.
                if (stream.Length < 20 || reader.ReadUInt32() != 0x46546C67 || reader.ReadUInt32() != 2 || (long)reader.ReadUInt32() != stream.Length) throw new IOException("Invalid GLB 2.0 header");
                while (stream.Position < stream.Length)
                {
                    if (stream.Length - stream.Position < 8) throw new IOException("Truncated GLB chunk");
                    uint length = reader.ReadUInt32(), type = reader.ReadUInt32();
                    // Chunk lengths must fit in the remaining bytes and be multiples of four; the
                    // int.MaxValue test keeps the cast passed to ReadBytes from going negative.
                    if (length > int.MaxValue || length > stream.Length - stream.Position || length % 4 != 0) throw new IOException("Invalid GLB chunk length");
                    byte[] bytes = reader.ReadBytes((int)length);
                    // A second JSON or binary chunk throws, and a missing JSON chunk fails below.
                    // Chunks of any other type are read and dropped, which still advances the
                    // stream.
                    if (type == 0x4E4F534A) { if (doc.json != null) throw new IOException("Duplicate GLB JSON chunk"); doc.json = ModelJson.Parse(Encoding.UTF8.GetString(bytes)); }
                    else if (type == 0x004E4942) { if (bin != null) throw new IOException("Duplicate GLB BIN chunk"); bin = bytes; }
                }
            }
            if (doc.json == null) throw new IOException("GLB JSON chunk missing");
            Dictionary<string, object> asset = Map(Get(doc.json, "asset")); if (Text(asset, "version", "") != "2.0") throw new IOException("Only glTF 2.0 is supported");
            // Only three required extensions are tolerated; any other name, or a non-string entry,
            // aborts the load.
            foreach (object element in Array(Get(doc.json, "extensionsRequired")))
            {
                string extension = element as string; if (extension != "KHR_materials_unlit" && extension != "KHR_texture_transform" && extension != "KHR_mesh_quantization") throw new IOException("Unsupported required GLB extension: " + element);
            }
            int bufferIndex = 0;
            foreach (object element in doc.Items("buffers"))
            {
                // A buffer with a uri is loaded from it, and only the first buffer may fall back
                // to the embedded binary chunk. The declared byteLength may be shorter than the
                // data but not missing or longer. Example: byteLength 100 over a 96-byte chunk
                // throws.
                Dictionary<string, object> buffer = Map(element); byte[] data = Get(buffer, "uri") != null ? doc.Resource(Text(buffer, "uri", "")) : (bufferIndex == 0 ? bin : null);
                if (data == null || Int(buffer, "byteLength", -1) < 0 || Int(buffer, "byteLength", -1) > data.Length) throw new IOException("Missing GLB buffer data"); doc.buffers.Add(data); bufferIndex++;
            }
            return doc;
        }

        static double[] Identity() { return new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 }; }
        /// <summary>
        /// Column-major 4×4 product a·b, with element (row, column) at column * 4 + row. Callers
        /// put the parent on the left, so Multiply(parent, local) maps local coordinates into the
        /// parent's space.
        /// </summary>
        static double[] Multiply(double[] a, double[] b)
        {
            double[] result = new double[16];
            for (int column = 0; column < 4; column++) for (int row = 0; row < 4; row++) for (int i = 0; i < 4; i++) result[column * 4 + row] += a[i * 4 + row] * b[column * 4 + i];
            return result;
        }
        static double[] Vector(Dictionary<string, object> value, string key, double[] fallback)
        {
            List<object> list = Array(Get(value, key)); if (list.Count == 0) return fallback;
            return list.Select(v => Number(v, 0)).ToArray();
        }
        /// <summary>
        /// Uses an explicit 16-number matrix when present. Otherwise it builds translation ·
        /// rotation · scale from the quaternion (x, y, z, w), with each rotation column multiplied
        /// by its scale factor. Missing parts default to identity values, and parts of the wrong
        /// length throw.
        /// </summary>
        static double[] Transform(Dictionary<string, object> node)
        {
            double[] matrix = Vector(node, "matrix", new double[0]); if (matrix.Length == 16) return matrix;
            double[] translation = Vector(node, "translation", new double[] { 0, 0, 0 }), rotation = Vector(node, "rotation", new double[] { 0, 0, 0, 1 }), scale = Vector(node, "scale", new double[] { 1, 1, 1 });
            if (translation.Length != 3 || rotation.Length != 4 || scale.Length != 3) throw new IOException("Invalid GLB node transform");
            double x = rotation[0], y = rotation[1], z = rotation[2], w = rotation[3];
            double[] m = new double[16];
            m[0] = (1 - 2 * y * y - 2 * z * z) * scale[0]; m[1] = (2 * x * y + 2 * z * w) * scale[0]; m[2] = (2 * x * z - 2 * y * w) * scale[0];
            m[4] = (2 * x * y - 2 * z * w) * scale[1]; m[5] = (1 - 2 * x * x - 2 * z * z) * scale[1]; m[6] = (2 * y * z + 2 * x * w) * scale[1];
            m[8] = (2 * x * z + 2 * y * w) * scale[2]; m[9] = (2 * y * z - 2 * x * w) * scale[2]; m[10] = (1 - 2 * x * x - 2 * y * y) * scale[2];
            m[12] = translation[0]; m[13] = translation[1]; m[14] = translation[2]; m[15] = 1; return m;
        }
        /// <summary>
        /// Applies the affine matrix to a point, then negates X. Mirroring flips winding, and the
        /// add lambda in Read lists corners as a, c, b for the copies carrying the transformed
        /// normal.
        /// </summary>
        static Vector3 Position(double[] m, double[] p) { return new Vector3((float)-(m[0] * p[0] + m[4] * p[1] + m[8] * p[2] + m[12]), (float)(m[1] * p[0] + m[5] * p[1] + m[9] * p[2] + m[13]), (float)(m[2] * p[0] + m[6] * p[1] + m[10] * p[2] + m[14])); }
        /// <summary>
        /// Transforms a normal by the inverse transpose of the matrix's upper 3×3, built from
        /// cofactors divided by the determinant, so non-uniform scale keeps normals perpendicular.
        /// A near-singular matrix, with a determinant below 1e-20, yields up instead of dividing. X
        /// is negated to match Position.
        /// </summary>
        static Vector3 Normal(double[] m, double[] n)
        {
            double a = m[0], b = m[4], c = m[8], d = m[1], e = m[5], f = m[9], g = m[2], h = m[6], i = m[10];
            double det = a * (e * i - f * h) - b * (d * i - f * g) + c * (d * h - e * g); if (Math.Abs(det) < 1e-20) return Vector3.up;
            double nx = (e * i - f * h) * n[0] + (f * g - d * i) * n[1] + (d * h - e * g) * n[2], ny = (c * h - b * i) * n[0] + (a * i - c * g) * n[1] + (b * g - a * h) * n[2], nz = (b * f - c * e) * n[0] + (c * d - a * f) * n[1] + (a * e - b * d) * n[2];
            return new Vector3((float)-(nx / det), (float)(ny / det), (float)(nz / det)).normalized;
        }
        /// <summary>
        /// Surface and group lists stay index-aligned, so a primitive's material number selects
        /// both its colour data and the index list its triangles join.
        /// </summary>
        public static ObjMaterials.Data Read(string path, string root)
        {
            Document doc = Open(path, root); ObjMaterials.Data data = new ObjMaterials.Data();
            List<object> materials = doc.Items("materials");
            for (int m = 0; m < materials.Count; m++)
            {
                Dictionary<string, object> material = Map(materials[m]), pbr = Get(material, "pbrMetallicRoughness") as Dictionary<string, object> ?? new Dictionary<string, object>();
                ObjMaterials.Surface surface = new ObjMaterials.Surface { name = Text(material, "name", "GLB Material"), alphaMode = Text(material, "alphaMode", "OPAQUE"), cutoff = (float)Number(Get(material, "alphaCutoff"), .5) };
                double[] color = Vector(pbr, "baseColorFactor", new double[] { 1, 1, 1, 1 }); if (color.Length != 4) throw new IOException("Invalid GLB material color");
                // Opaque materials ignore the alpha factor, so alpha is forced to 1; other modes
                // keep it alongside the cutoff.
                surface.color = new Color((float)color[0], (float)color[1], (float)color[2], (float)color[3]); if (surface.alphaMode == "OPAQUE") surface.color.a = 1;
                Dictionary<string, object> texture = Get(pbr, "baseColorTexture") as Dictionary<string, object>;
                if (texture != null)
                {
                    surface.textureData = doc.Image(Int(texture, "index", -1)); surface.texCoord = Int(texture, "texCoord", 0);
                    Dictionary<string, object> extensions = Map(Get(texture, "extensions") ?? new Dictionary<string, object>());
                    Dictionary<string, object> transform = Get(extensions, "KHR_texture_transform") as Dictionary<string, object>;
                    // KHR_texture_transform values replace the surface's UV offset, scale and
                    // rotation, and a texCoord given there overrides the texture's own set.
                    if (transform != null) { surface.offset = Vector(transform, "offset", new double[] { 0, 0 }); surface.scale = Vector(transform, "scale", new double[] { 1, 1 }); surface.rotation = Number(Get(transform, "rotation"), 0); surface.texCoord = Int(transform, "texCoord", surface.texCoord); }
                }
                data.surfaces.Add(surface);
            }
            // The fallback surface goes last, so every real material keeps its glTF index and
            // primitives without a material land here.
            int defaultMaterial = data.surfaces.Count;
            data.surfaces.Add(new ObjMaterials.Surface { name = "GLB Default", color = Color.white, alphaMode = "OPAQUE" });
            // One empty index list per surface, the fallback included, so groups[material] exists
            // for every accepted material index.
            foreach (var ignored in data.surfaces) data.groups.Add(new List<int>());
            List<object> nodes = doc.Items("nodes");
            // With scenes, roots come from the scene chosen by the "scene" key, which defaults to
            // the first. Without scenes, every node that is nobody's child is a root; for example,
            // nodes 0 → 1 give roots [0].
            List<object> scenes = doc.Items("scenes"); List<int> roots = scenes.Count > 0 ? Array(Get(Item(scenes, Int(doc.json, "scene", 0)), "nodes")).Select(v => (int)Number(v, 0)).ToList() : Enumerable.Range(0, nodes.Count).Where(n => !nodes.Any(v => Array(Get(Map(v), "children")).Any(child => (int)Number(child, 0) == n))).ToList();
            HashSet<int> active = new HashSet<int>(); Dictionary<int, int> parents = new Dictionary<int, int>();
            // The child-to-parent map is read only by the world lambda, but a node listed under
            // two parents throws for every file.
            for (int p = 0; p < nodes.Count; p++)
                foreach (object child in Array(Get(Item(nodes, p), "children"))) { int c = (int)Number(child, 0); if (parents.ContainsKey(c)) throw new IOException("GLB node has multiple parents"); parents[c] = p; }
            Dictionary<int, double[]> worldCache = new Dictionary<int, double[]>(); HashSet<int> worldActive = new HashSet<int>();
            Func<int, double[]> world = null;
            // Memoized world matrix of any node, found by recursing up the parent map, so joints
            // outside the branch being visited still resolve. worldActive holds the chain in
            // progress: meeting a node again means a cycle, and chains over 256 are refused.
            world = id => { double[] cached; if (worldCache.TryGetValue(id, out cached)) return cached; if (!worldActive.Add(id) || worldActive.Count > 256) throw new IOException("Cyclic GLB skin hierarchy"); int parentId; double[] local = Multiply(parents.TryGetValue(id, out parentId) ? world(parentId) : Identity(), Transform(Item(nodes, id))); worldActive.Remove(id); worldCache[id] = local; return local; };
            Action<int, double[]> visit = null;
            visit = (id, parent) =>
            {
                // active is the current root-to-node path, so a node reached again on its own path
                // signals a cycle and paths deeper than 256 stop. Each node is removed on exit, so
                // only the current path counts.
                if (!active.Add(id) || active.Count > 256) throw new IOException("Cyclic or too deep GLB hierarchy");
                Dictionary<string, object> node = Item(nodes, id); double[] nodeWorld = Multiply(parent, Transform(node));
                int mesh = Int(node, "mesh", -1);
                if (mesh >= 0)
                    foreach (object element in Array(Get(Item(doc.Items("meshes"), mesh), "primitives")))
                    {
                        Dictionary<string, object> primitive = Map(element); Dictionary<string, object> extensions = Map(Get(primitive, "extensions") ?? new Dictionary<string, object>());
                        if (Get(extensions, "KHR_draco_mesh_compression") != null) throw new IOException("Draco-compressed GLB is not supported");
                        Dictionary<string, object> attrs = Map(Get(primitive, "attributes")); int material = Int(primitive, "material", defaultMaterial);
                        if (material < 0 || material >= data.surfaces.Count) throw new IOException("Invalid GLB material index");
                        ObjMaterials.Surface surface = data.surfaces[material];
                        double[][] positions = doc.Accessor(Int(attrs, "POSITION", -1));
                        // UVs come from the set the material selected, for example TEXCOORD_1 when
                        // texCoord is 1; a missing set leaves UVs at zero.
                        int normalIndex = Int(attrs, "NORMAL", -1), uvIndex = Int(attrs, "TEXCOORD_" + surface.texCoord, -1);
                        double[][] normals = normalIndex < 0 ? null : doc.Accessor(normalIndex);
                        double[][] uvs = uvIndex < 0 ? null : doc.Accessor(uvIndex);
                        int skinIndex = Int(node, "skin", -1); double[][] weights = null, joints = null, inverses = null; List<object> jointIds = null;
                        if (skinIndex >= 0)
                        {
                            Dictionary<string, object> skin = Item(doc.Items("skins"), skinIndex); jointIds = Array(Get(skin, "joints")); int inverseIndex = Int(skin, "inverseBindMatrices", -1);
                            // Without inverseBindMatrices every joint uses identity. Skinning
                            // reads only WEIGHTS_0 and JOINTS_0, each with one row per position,
                            // and needs one inverse matrix per joint.
                            inverses = inverseIndex >= 0 ? doc.Accessor(inverseIndex) : jointIds.Select(v => Identity()).ToArray(); weights = doc.Accessor(Int(attrs, "WEIGHTS_0", -1)); joints = doc.Accessor(Int(attrs, "JOINTS_0", -1));
                            if (weights.Length != positions.Length || joints.Length != positions.Length || inverses.Length != jointIds.Count) throw new IOException("Invalid GLB skin attributes");
                        }
                        // One primitive without normals marks the whole result incomplete; its
                        // vertices carry zero normals.
                        if (normals == null) data.completeNormals = false;
                        if ((normals != null && normals.Length != positions.Length) || (uvs != null && uvs.Length != positions.Length)) throw new IOException("GLB attribute count mismatch");
                        // Each source vertex v takes two slots: start + 2v with the transformed
                        // normal and start + 2v + 1 with its negation, which the add lambda relies
                        // on.
                        int start = data.positions.Count;
                        for (int v = 0; v < positions.Length; v++)
                        {
                            if (positions[v].Length != 3) throw new IOException("Invalid GLB position shape");
                            double[] matrix = nodeWorld;
                            if (weights != null)
                            {
                                // Blends the joint matrices (joint world · inverse bind) by weight
                                // and divides by the weight total, so weights need not sum to 1.
                                // Example: weights 0.2 and 0.2 give a total of 0.4, so each joint
                                // counts 0.5. Non-positive weights are skipped, and if none remain
                                // the node's own world matrix is used.
                                matrix = new double[16]; double total = 0;
                                for (int influence = 0; influence < weights[v].Length; influence++)
                                {
                                    double weight = weights[v][influence]; if (weight <= 0) continue;
                                    int jointOrdinal = (int)joints[v][influence]; if (jointOrdinal < 0 || jointOrdinal >= jointIds.Count || inverses[jointOrdinal].Length != 16) throw new IOException("GLB joint index out of range");
                                    double[] joint = Multiply(world((int)Number(jointIds[jointOrdinal], 0)), inverses[jointOrdinal]);
                                    for (int i = 0; i < 16; i++) matrix[i] += weight * joint[i];
                                    total += weight;
                                }
                                if (total > 0) for (int i = 0; i < 16; i++) matrix[i] /= total; else matrix = nodeWorld;
                            }
                            Vector3 p = Position(matrix, positions[v]), n = normals == null ? Vector3.zero : Normal(matrix, normals[v]);
                            double u0 = uvs == null ? 0 : uvs[v][0], v0 = uvs == null ? 0 : uvs[v][1];
                            double su = u0 * surface.scale[0], sv = v0 * surface.scale[1], angle = surface.rotation;
                            // UVs are scaled, rotated by the angle and offset, and then V is
                            // flipped. Example: with unit scale, zero rotation and zero offset,
                            // (0.25, 0.1) becomes (0.25, 0.9).
                            Vector2 uv = new Vector2((float)(Math.Cos(angle) * su + Math.Sin(angle) * sv + surface.offset[0]), (float)(1 - (-Math.Sin(angle) * su + Math.Cos(angle) * sv + surface.offset[1])));
                            data.positions.Add(p); data.positions.Add(p); data.normals.Add(n); data.normals.Add(-n); data.uv.Add(uv); data.uv.Add(uv);
                        }
                        int indexAccessor = Int(primitive, "indices", -1);
                        // Without an index accessor, vertices are used in order; otherwise each
                        // index goes through a checked cast and must address one of this
                        // primitive's positions.
                        int[] indices = indexAccessor < 0 ? Enumerable.Range(0, positions.Length).ToArray() : doc.Accessor(indexAccessor).Select(v => checked((int)v[0])).ToArray();
                        if (indices.Any(index => index < 0 || index >= positions.Length)) throw new IOException("GLB triangle index out of range");
                        // Emits each face twice: the even slots as a, c, b and the odd slots as a,
                        // b, c, giving opposite windings to the two normal copies.
                        int mode = Int(primitive, "mode", 4); Action<int, int, int> add = (a, b, c) => data.groups[material].AddRange(new[] { start + a * 2, start + c * 2, start + b * 2, start + a * 2 + 1, start + b * 2 + 1, start + c * 2 + 1 });
                        // Mode 4 takes indices three at a time and needs a multiple of three. Mode
                        // 5 swaps the first two corners on odd steps, so indices 0..3 give (0, 1,
                        // 2) then (2, 1, 3). Mode 6 pairs the first index with each consecutive
                        // pair, and any other mode throws.
                        if (mode == 4) { if (indices.Length % 3 != 0) throw new IOException("Incomplete GLB triangle"); for (int i = 0; i < indices.Length; i += 3) add(indices[i], indices[i + 1], indices[i + 2]); }
                        else if (mode == 5) for (int i = 2; i < indices.Length; i++) add(indices[i - 2 + i % 2], indices[i - 1 - i % 2], indices[i]);
                        else if (mode == 6) for (int i = 2; i < indices.Length; i++) add(indices[0], indices[i - 1], indices[i]);
                        else throw new IOException("GLB supports triangle primitives only");
                    }
                // Children receive this node's world matrix as their parent transform.
                foreach (object child in Array(Get(node, "children"))) visit((int)Number(child, 0), nodeWorld);
                active.Remove(id);
            };
            // Every root starts from the identity matrix.
            foreach (int id in roots) visit(id, Identity());
            // Fails when no vertex was produced or every group stayed empty, for example a scene
            // of nodes without meshes.
            if (data.positions.Count == 0 || !data.groups.Any(g => g.Count > 0)) throw new IOException("GLB contains no triangle mesh");
            return data;
        }
    }
}
