/*
 * Turns OBJ model files into Unity meshes and sorts parts by where their config came from.
 * ObjMaterials.Read parses positions, UVs, normals and faces, and collects faces into one group
 * per `usemtl` name, with materials taken from the MTL files that ReadMtl loads and FindTexture
 * resolves. MakeMesh then turns the parsed data into a submesh per group, centred on its bounds
 * and scaled by its X width. ObjReference runs a plainer route that reads positions only, gives
 * back faces their own vertices through SeparateBackFaces, and scales in the same way.
 * PartOriginRules maps part URLs to stock, DLC or mod origins and recomputes parent indices when
 * parts are removed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

namespace CraftSettings
{
    public static class ObjMaterials
    {
        /// <summary>
        /// One material from an MTL file. Color alpha comes from `d` or `Tr`, and texture holds the
        /// resolved full path of `map_Kd`.
        /// </summary>
        public sealed class Surface
        {
            public string name = "";
            public string texture = "";
            public Color color = Color.white;
            public string alphaMode = "AUTO";
            public float cutoff = .1f;
            public double[] offset = new double[2], scale = { 1, 1 };
            public byte[] textureData;
            public int texCoord;
            public double rotation;
        }
        /// <summary>
        /// Read's output. positions, uv and normals are index-aligned, with two entries per face
        /// corner: a front copy and a back copy whose normal is negated. Each list in groups holds
        /// triangle indices into them, and surfaces[i] describes groups[i].
        /// </summary>
        public sealed class Data
        {
            public readonly List<Vector3> positions = new List<Vector3>(), normals = new List<Vector3>();
            public readonly List<Vector2> uv = new List<Vector2>();
            public readonly List<List<int>> groups = new List<List<int>>();
            public readonly List<Surface> surfaces = new List<Surface>();
            public readonly List<string> warnings = new List<string>();
            /// <summary>
            /// Cleared when any face corner lacks a normal index, so MakeMesh recalculates every
            /// normal instead of mixing given and zero ones.
            /// </summary>
            public bool completeNormals = true;
        }
        /// <summary>
        /// Parses with the invariant culture so "1.5" reads the same in every locale. NaN and
        /// Infinity parse as text, so they are rejected here.
        /// </summary>
        static float Number(string text)
        {
            var n = float.Parse(text, CultureInfo.InvariantCulture);
            if (float.IsNaN(n) || float.IsInfinity(n)) throw new IOException("OBJ/MTL 숫자가 올바르지 않습니다.");
            return n;
        }
        /// <summary>
        /// A null separator array makes Split break on any whitespace, and RemoveEmptyEntries drops
        /// runs of it.
        /// </summary>
        static string[] Words(string text) { return text.Split(null as char[], StringSplitOptions.RemoveEmptyEntries); }
        /// <summary>
        /// Resolves reference relative to owner's folder and throws if the result is rooted or
        /// falls outside root.
        /// </summary>
        public static string LocalPath(string root, string owner, string reference)
        {
            var relativePath = reference.Trim().Trim('"').Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar);
            if (Path.IsPathRooted(relativePath)) throw new IOException("외부 절대 경로: " + reference);
            // The trailing separator keeps a sibling folder such as "ModelX" from passing the
            // prefix check for "Model".
            var rootFull = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var candidate = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(owner), relativePath));
            if (!candidate.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase)) throw new IOException("model 폴더 밖의 경로: " + reference);
            return candidate;
        }
        /// <summary>
        /// Removes leading MTL map options so that only the file name is left. For "-s 1 1 1
        /// tex.png" the loop skips -s and up to three numbers, giving "tex.png". "-mm 0 1 a.png"
        /// skips three words, and any other option such as "-bm 0.5 b.png" skips one value.
        /// </summary>
        public static string TextureReference(string expression)
        {
            var words = Words(expression); int index = 0;
            while (index < words.Length && words[index].StartsWith("-", StringComparison.Ordinal))
            {
                var option = words[index++];
                if (option == "-o" || option == "-s" || option == "-t") { float ignored; for (int i = 0; index < words.Length && i < 3 && float.TryParse(words[index], NumberStyles.Float, CultureInfo.InvariantCulture, out ignored); index++, i++) { } }
                else index = Math.Min(words.Length, index + (option == "-mm" ? 2 : 1));
            }
            return string.Join(" ", words.Skip(index).ToArray()).Trim('"');
        }
        /// <summary>
        /// Tries the exact relative path first. If that fails, it climbs from the MTL's folder up
        /// to root. At each level it tries the bare file name, then a "textures" subfolder, then a
        /// recursive search. That search accepts a single match and throws on several.
        /// </summary>
        public static string FindTexture(string root, string owner, string reference)
        {
            var path = LocalPath(root, owner, reference);
            if (File.Exists(path)) return path;
            var leaf = Path.GetFileName(reference.Replace('\\', '/'));
            var folder = Path.GetDirectoryName(owner);
            var rootFull = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
            while (folder != null && folder.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase))
            {
                var local = Path.Combine(folder, leaf);
                if (File.Exists(local)) return local;
                var textures = Path.Combine(folder, "textures", leaf);
                if (File.Exists(textures)) return textures;
                // The search scans every subfolder of the current level, so at higher levels it
                // covers the whole tree below them.
                var matches = Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Where(p => string.Equals(Path.GetFileName(p), leaf, StringComparison.OrdinalIgnoreCase)).ToArray();
                if (matches.Length == 1) return matches[0];
                if (matches.Length > 1) throw new IOException("같은 이름의 텍스처가 여러 개라 자동 연결할 수 없습니다: " + leaf);
                // Stops at root so the search never climbs above the model folder.
                if (string.Equals(folder, rootFull, StringComparison.OrdinalIgnoreCase)) break;
                folder = Path.GetDirectoryName(folder);
            }
            throw new IOException("텍스처 누락: " + reference);
        }
        /// <summary>
        /// Lines before the first `newmtl` are ignored. A repeated material name replaces the
        /// earlier entry. A missing texture becomes a warning, and its material is still kept.
        /// </summary>
        public static Dictionary<string, Surface> ReadMtl(string path, string root, List<string> warnings)
        {
            var result = new Dictionary<string, Surface>(StringComparer.Ordinal); Surface current = null;
            foreach (var raw in File.ReadLines(path))
            {
                // Comments are cut at '#' before splitting. value keeps the rest of the line with
                // its inner spaces, which matters for names and paths that contain spaces.
                var line = raw.Split('#')[0].Trim(); var words = Words(line); if (words.Length == 0) continue;
                var value = line.Substring(words[0].Length).Trim();
                // Only `Kd`, `d`, `Tr` and `map_Kd` are read. `Kd` keeps the alpha already set, so
                // `d` may come before or after it.
                if (words[0] == "newmtl") { current = new Surface { name = value }; result[value] = current; }
                else if (current == null) continue;
                else if (words[0] == "Kd" && words.Length >= 4) current.color = new Color(Number(words[1]), Number(words[2]), Number(words[3]), current.color.a);
                else if ((words[0] == "d" || words[0] == "Tr") && words.Length >= 2) { var c = current.color; c.a = Mathf.Clamp01(words[0] == "Tr" ? 1 - Number(words[1]) : Number(words.Last())); current.color = c; }
                else if (words[0] == "map_Kd") { try { current.texture = FindTexture(root, path, TextureReference(value)); } catch (IOException e) { warnings.Add(e.Message); } }
            }
            return result;
        }
        /// <summary>
        /// Converts a 1-based or negative OBJ index into a 0-based list index. With count 5, "1"
        /// gives 0 and "-1" gives 4. "0" and "6" throw.
        /// </summary>
        static int Index(string token, int count)
        {
            var value = int.Parse(token, CultureInfo.InvariantCulture);
            value = value < 0 ? count + value : value - 1;
            if (value < 0 || value >= count) throw new IOException("OBJ 정점/UV/노멀 번호가 올바르지 않습니다.");
            return value;
        }
        /// <summary>
        /// Requires at least one face. Faces met before any `usemtl` go to a group with an empty
        /// name. The X coordinate of positions and normals is negated, and faces are wound in
        /// reverse to match.
        /// </summary>
        public static Data Read(string path, string root)
        {
            var result = new Data(); var vertices = new List<Vector3>(); var textures = new List<Vector2>(); var normals = new List<Vector3>();
            var materials = new Dictionary<string, Surface>(StringComparer.Ordinal); var names = new List<string>(); int current = -1;
            foreach (var raw in File.ReadLines(path))
            {
                var line = raw.Split('#')[0].Trim(); var words = Words(line); if (words.Length == 0) continue;
                var rest = line.Substring(words[0].Length).Trim();
                // Indices in faces can only refer to vertices read earlier in the file, because
                // lists grow as lines are read.
                if (words[0] == "v" && words.Length >= 4) vertices.Add(new Vector3(-Number(words[1]), Number(words[2]), Number(words[3])));
                else if (words[0] == "vt" && words.Length >= 3) textures.Add(new Vector2(Number(words[1]), Number(words[2])));
                else if (words[0] == "vn" && words.Length >= 4) normals.Add(new Vector3(-Number(words[1]), Number(words[2]), Number(words[3])).normalized);
                else if (words[0] == "mtllib") { try { var files = File.Exists(LocalPath(root, path, rest)) ? new[] { rest.Trim('"') } : Words(rest); foreach (var file in files) { try { foreach (var pair in ReadMtl(LocalPath(root, path, file), root, result.warnings)) materials[pair.Key] = pair.Value; } catch (Exception e) { result.warnings.Add("MTL 읽기 실패: " + file + " · " + e.Message); } } } catch (IOException) { foreach (var file in Words(rest)) { try { foreach (var pair in ReadMtl(LocalPath(root, path, file), root, result.warnings)) materials[pair.Key] = pair.Value; } catch (Exception e) { result.warnings.Add("MTL 읽기 실패: " + file + " · " + e.Message); } } } }
                else if (words[0] == "usemtl") { current = names.IndexOf(rest); if (current < 0) { current = names.Count; names.Add(rest); result.groups.Add(new List<int>()); } }
                else if (words[0] == "f" && words.Length >= 4)
                {
                    if (current < 0) { current = names.Count; names.Add(""); result.groups.Add(new List<int>()); }
                    var start = result.positions.Count;
                    for (int i = 1; i < words.Length; i++)
                    {
                        var parts = words[i].Split('/');
                        var position = vertices[Index(parts[0], vertices.Count)];
                        var uv = parts.Length > 1 && parts[1] != "" ? textures[Index(parts[1], textures.Count)] : Vector2.zero;
                        bool hasNormal = parts.Length > 2 && parts[2] != ""; var normal = hasNormal ? normals[Index(parts[2], normals.Count)] : Vector3.zero;
                        if (!hasNormal) result.completeNormals = false;
                        // Each corner is stored twice, at start + 2k with its normal and at start
                        // + 2k + 1 with the normal negated, so the back side lights correctly.
                        result.positions.Add(position); result.positions.Add(position); result.uv.Add(uv); result.uv.Add(uv); result.normals.Add(normal); result.normals.Add(-normal);
                    }
                    // Fans the polygon around its first corner. For a quad with start 0, i = 1
                    // adds {0,4,2, 1,3,5} and i = 2 adds {0,6,4, 1,5,7}, which is two front
                    // triangles and two reversed back triangles.
                    for (int i = 1; i < words.Length - 2; i++) result.groups[current].AddRange(new[] { start, start + (i + 1) * 2, start + i * 2, start + 1, start + i * 2 + 1, start + (i + 1) * 2 + 1 });
                }
            }
            if (result.positions.Count == 0) throw new IOException("OBJ에 표시할 면이 없습니다.");
            // Surfaces are added in the order names were first seen, which matches the group
            // indices. A material missing from the MTLs gets a default grey.
            foreach (var name in names) { Surface surface; result.surfaces.Add(materials.TryGetValue(name, out surface) ? surface : new Surface { name = name, color = new Color(.78f, .82f, .87f) }); }
            return result;
        }
        /// <summary>
        /// Creates a submesh per group. Vertices are centred on the bounds and divided by the X
        /// width. With X from -2 to 2, span is 4, so (2,1,0) becomes (0.5,0.25,0).
        /// </summary>
        public static Mesh MakeMesh(Data data)
        {
            // 32-bit indices allow more than 65535 vertices, and the doubled corners reach that
            // count quickly.
            var mesh = new Mesh { name = "CraftSettings.TexturedOBJ", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
            try
            {
                mesh.SetVertices(data.positions); mesh.SetUVs(0, data.uv); mesh.subMeshCount = data.groups.Count;
                for (int i = 0; i < data.groups.Count; i++) mesh.SetTriangles(data.groups[i], i);
                mesh.RecalculateBounds(); var center = mesh.bounds.center; var span = mesh.bounds.size.x;
                // A model flat in X falls back to the length of the bounds diagonal.
                if (span < .000001f) span = mesh.bounds.size.magnitude;
                if (span < .000001f) throw new IOException("OBJ 크기가 0입니다.");
                mesh.vertices = data.positions.Select(v => (v - center) / span).ToArray();
                // Scaling is uniform, so the parsed normals still hold after the vertices are
                // rescaled.
                if (data.completeNormals) mesh.SetNormals(data.normals); else mesh.RecalculateNormals(); mesh.RecalculateBounds();
                return mesh;
            }
            catch { UnityEngine.Object.Destroy(mesh); throw; }
        }
    }
    public static class ObjReference
    {
        public sealed class Geometry { public Vector3[] vertices; public int[] triangles; }
        public static string Folder { get { return Path.Combine(ModPaths.Folder, "Model"); } }
        /// <summary>
        /// Accepts `.obj` in any letter case, plus whatever GlbReference.Supported accepts.
        /// </summary>
        public static bool Supported(string path) { return string.Equals(Path.GetExtension(path), ".obj", StringComparison.OrdinalIgnoreCase) || GlbReference.Supported(path); }
        /// <summary>
        /// Rejects empty, rooted, `..`-containing or unsupported names. The made-up owner "anchor"
        /// only makes LocalPath resolve relative to Folder itself.
        /// </summary>
        public static string Resolve(string name)
        {
            if (string.IsNullOrEmpty(name) || Path.IsPathRooted(name) || name.Split('/', '\\').Any(segment => segment == "..") || !Supported(name)) throw new IOException("3D 파일 이름을 확인하세요.");
            return ObjMaterials.LocalPath(Folder, Path.Combine(Folder, "anchor"), name);
        }
        /// <summary>
        /// Reads only `v` and `f` lines. Each fan triangle is stored as six indices: the reversed
        /// front copy, then the original-order back copy, both using the same vertices.
        /// </summary>
        public static Geometry ReadGeometry(string path)
        {
            var vertices = new List<Vector3>(); var triangles = new List<int>();
            foreach (var raw in File.ReadLines(path))
            {
                var line = raw.Split('#')[0].Trim(); if (line.Length == 0) continue;
                var parts = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (parts[0] == "v" && parts.Length >= 4)
                {
                    float x = float.Parse(parts[1], CultureInfo.InvariantCulture), y = float.Parse(parts[2], CultureInfo.InvariantCulture), z = float.Parse(parts[3], CultureInfo.InvariantCulture);
                    if (float.IsNaN(x) || float.IsInfinity(x) || float.IsNaN(y) || float.IsInfinity(y) || float.IsNaN(z) || float.IsInfinity(z)) throw new IOException("OBJ 좌표가 올바르지 않습니다.");
                    vertices.Add(new Vector3(-x, y, z));
                }
                else if (parts[0] == "f" && parts.Length >= 4)
                {
                    // Takes only the position part of "v/vt/vn" and converts negative indices
                    // relative to the vertices read so far.
                    int[] face = parts.Skip(1).Select(f => int.Parse(f.Split('/')[0], CultureInfo.InvariantCulture)).Select(i => i < 0 ? vertices.Count + i : i - 1).ToArray();
                    if (face.Any(i => i < 0 || i >= vertices.Count)) throw new IOException("OBJ 면의 정점 번호가 올바르지 않습니다.");
                    for (int i = 1; i < face.Length - 1; i++) triangles.AddRange(new[] { face[0], face[i + 1], face[i], face[0], face[i], face[i + 1] });
                }
            }
            if (vertices.Count == 0 || triangles.Count == 0) throw new IOException("OBJ에 표시할 면이 없습니다.");
            return new Geometry { vertices = vertices.ToArray(), triangles = triangles.ToArray() };
        }
        public static Mesh Load(string path)
        {
            // Back faces get their own vertex copies first, so RecalculateNormals gives each side
            // its own normal instead of averaging them away.
            var geometry = SeparateBackFaces(ReadGeometry(path));
            var vertices = geometry.vertices;
            var mesh = new Mesh();
            try
            {
                mesh.name = Path.GetFileName(path);
                mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                mesh.vertices = vertices;
                mesh.triangles = geometry.triangles;
                mesh.RecalculateBounds();
                var center = mesh.bounds.center;
                var span = mesh.bounds.size.x;
                if (span < 0.000001f) span = mesh.bounds.size.magnitude;
                if (span < 0.000001f) throw new IOException("OBJ 크기가 0입니다.");
                mesh.vertices = vertices.Select(v => (v - center) / span).ToArray();
                mesh.RecalculateNormals();
                mesh.RecalculateBounds();
                return mesh;
            }
            catch
            {
                UnityEngine.Object.Destroy(mesh);
                throw;
            }
        }
        /// <summary>
        /// Depends on ReadGeometry's layout of six indices per triangle: the last three of each
        /// group are moved into a second copy of the vertices. With 4 vertices, {0,2,1,0,1,2}
        /// becomes {0,2,1,4,5,6}.
        /// </summary>
        public static Geometry SeparateBackFaces(Geometry source)
        {
            var vertexCount = source.vertices.Length;
            var triangles = (int[])source.triangles.Clone();
            for (int i = 0; i < triangles.Length; i += 6)
                for (int offset = 3; offset < 6; offset++) triangles[i + offset] += vertexCount;
            return new Geometry { vertices = source.vertices.Concat(source.vertices).ToArray(), triangles = triangles };
        }
    }
    public static class PartOriginRules
    {
        static readonly string[] helperNames = { "CraftSettingsRulerMarker", "CraftSettingsReferenceImage" };
        /// <summary>
        /// Matches a helper name exactly, or followed by "_", " (" or "(", ignoring case, which
        /// covers copies named like "Name (1)" or "Name(Clone)".
        /// </summary>
        public static bool IsCraftHelperName(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            foreach (var helper in helperNames) if (name.Equals(helper, StringComparison.OrdinalIgnoreCase) || name.StartsWith(helper + "_", StringComparison.OrdinalIgnoreCase) || name.StartsWith(helper + " (", StringComparison.OrdinalIgnoreCase) || name.StartsWith(helper + "(", StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
        public static bool IsCraftHelperPart(Part part)
        {
            if (part == null) return false;
            if (part.FindModuleImplementing<ModuleCraftRulerMarker>() != null || part.FindModuleImplementing<ModuleCraftReferenceImage>() != null) return true;
            return IsCraftHelperName(part.partInfo == null ? null : part.partInfo.name) || IsCraftHelperName(part.name);
        }
        /// <summary>
        /// Helper parts count as Mod even without part info. Otherwise the part URL is preferred
        /// and the config file path is the fallback.
        /// </summary>
        public static PartOrigin ClassifyPart(Part part)
        {
            if (IsCraftHelperPart(part)) return PartOrigin.Mod;
            if (part == null || part.partInfo == null) return PartOrigin.Unknown;
            return Classify(string.IsNullOrEmpty(part.partInfo.partUrl) ? part.partInfo.configFileFullName : part.partInfo.partUrl);
        }
        /// <summary>
        /// Takes the first folder after "GameData". For "C:/Game/GameData/Squad/Parts/x.cfg" the
        /// cut at the match + 10 (the length of "/GameData/") leaves "Squad/Parts/x.cfg", so the
        /// result is Stock. An empty url is Unknown, and every other folder is Mod.
        /// </summary>
        public static PartOrigin Classify(string url)
        {
            if (string.IsNullOrEmpty(url)) return PartOrigin.Unknown;
            var path = url.Replace('\\', '/').Trim('/'); int gameData = path.IndexOf("/GameData/", StringComparison.OrdinalIgnoreCase);
            if (gameData >= 0) path = path.Substring(gameData + 10); else if (path.StartsWith("GameData/", StringComparison.OrdinalIgnoreCase)) path = path.Substring(9);
            string root = path.Split('/')[0];
            if (root.Equals("Squad", StringComparison.OrdinalIgnoreCase)) return PartOrigin.Stock;
            if (root.Equals("SquadExpansion", StringComparison.OrdinalIgnoreCase)) return PartOrigin.Dlc;
            return PartOrigin.Mod;
        }
        /// <summary>
        /// Re-parents the parts that are kept after removal. The first kept index becomes the root.
        /// Removed parts and the root get -1. Every other part climbs past removed ancestors to the
        /// nearest kept one, or to the root if there is none. With parents {-1,0,1} and removed
        /// {false,true,false} the result is {-1,-1,0}.
        /// </summary>
        public static int[] Parents(int[] parents, bool[] removed)
        {
            if (parents.Length != removed.Length) throw new ArgumentException("Mismatched part lists");
            int root = -1; for (int i = 0; i < removed.Length; i++) if (!removed[i]) { root = i; break; }
            var result = new int[parents.Length];
            for (int i = 0; i < parents.Length; i++)
            {
                if (removed[i] || i == root) { result[i] = -1; continue; }
                int p = parents[i]; var seen = new HashSet<int>();
                // seen is checked only while walking through removed ancestors, which is where a
                // cycle would otherwise loop forever.
                while (p >= 0 && removed[p]) { if (!seen.Add(p)) throw new InvalidOperationException("Cyclic part hierarchy"); p = parents[p]; }
                result[i] = p < 0 ? root : p;
            }
            return result;
        }
        /// <summary>
        /// Marks a part as removed when it or any of its ancestors is selected. With parents
        /// {-1,0,1} and selected {false,true,false} the result is {false,true,true}.
        /// </summary>
        public static bool[] ExpandRemoval(int[] parents, bool[] selected)
        {
            if (parents.Length != selected.Length) throw new ArgumentException("Mismatched part lists");
            var result = (bool[])selected.Clone();
            for (int i = 0; i < parents.Length; i++)
            {
                int p = i; var seen = new HashSet<int>();
                while (p >= 0)
                {
                    // Each part's walk checks every index for range and repeats, so bad parent
                    // data throws instead of looping or reading past the array.
                    if (p >= parents.Length || !seen.Add(p)) throw new InvalidOperationException("Invalid part hierarchy");
                    if (selected[p]) { result[i] = true; break; }
                    p = parents[p];
                }
            }
            return result;
        }
    }
}
