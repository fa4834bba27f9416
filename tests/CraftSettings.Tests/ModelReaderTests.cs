/*
 * Runs the model readers end to end on files built on disk: a JSON parser, a GLB container and
 * glTF reader, an OBJ/MTL reader with its path and texture lookup rules, and the mesh builder that
 * normalizes size. Each test gets a random temp folder whose "Model" subfolder is the model root,
 * so files written beside it stand for content outside the allowed folder. Helpers assemble GLB
 * bytes chunk by chunk and a small glTF document whose parts single tests swap out to reach one
 * rule at a time. Tests either pin exact decoded values or expect an IOException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using CraftSettings;
using UnityEngine;
using Xunit;

public class ModelReaderTests : IDisposable
{
    /// <summary>
    /// The GLB header magic and the chunk type codes for the JSON and binary chunks, written as
    /// little-endian uints by BinaryWriter.
    /// </summary>
    const uint Magic = 0x46546C67, JsonChunk = 0x4E4F534A, BinChunk = 0x004E4942;
    static readonly byte[] Png = Convert.FromBase64String(
        "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg==");

    /// <summary>
    /// Kept apart from root so tests can place files one level above the model folder.
    /// </summary>
    readonly string top = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    readonly string root;

    public ModelReaderTests()
    {
        root = Path.Combine(top, "Model");
        Directory.CreateDirectory(root);
    }

    /// <summary>
    /// Deletes the whole tree, including files written outside root.
    /// </summary>
    public void Dispose() { Directory.Delete(top, true); }

    string Write(string relative, string text)
    {
        // Paths are relative to top, not root, so "Model/..." lands inside the model folder and
        // "secret.mtl" lands outside it.
        string path = Path.Combine(top, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// The result is a 12-byte header (magic, version, total length) and then each chunk as length,
    /// type and data. lengthDelta is added to the declared total so a test can make the header
    /// disagree with the real size. Chunks are written as given, so unaligned or duplicate chunks
    /// can be produced on purpose.
    /// </summary>
    static byte[] Container(uint magic, uint version, int lengthDelta, params (uint type, byte[] data)[] chunks)
    {
        var body = new MemoryStream();
        var writer = new BinaryWriter(body);
        foreach (var chunk in chunks) { writer.Write((uint)chunk.data.Length); writer.Write(chunk.type); writer.Write(chunk.data); }
        var file = new MemoryStream();
        var header = new BinaryWriter(file);
        // The 12 covers the three header uints; body.Length already holds each chunk's 8-byte
        // length and type prefix.
        header.Write(magic); header.Write(version); header.Write((uint)(12 + body.Length + lengthDelta)); header.Write(body.ToArray());
        return file.ToArray();
    }

    /// <summary>
    /// Pads to a multiple of 4, the chunk alignment GLB requires: 5 bytes gain 3, an aligned array
    /// is returned as is.
    /// </summary>
    static byte[] Padded(byte[] data, byte pad)
    {
        var result = data.ToList();
        while (result.Count % 4 != 0) result.Add(pad);
        return result.ToArray();
    }

    /// <summary>
    /// Single quotes become double quotes so test JSON needs no escaping; spaces are used as
    /// padding because they read as trailing JSON whitespace.
    /// </summary>
    static byte[] JsonBytes(string json) => Padded(Encoding.UTF8.GetBytes(json.Replace('\'', '"')), (byte)' ');

    string Glb(string json, byte[] bin = null)
    {
        // A fresh random name per call keeps several documents in one test from overwriting each
        // other.
        string path = Path.Combine(root, Path.GetRandomFileName() + ".glb");
        var chunks = new List<(uint, byte[])> { (JsonChunk, JsonBytes(json)) };
        if (bin != null) chunks.Add((BinChunk, Padded(bin, 0)));
        File.WriteAllBytes(path, Container(Magic, 2, 0, chunks.ToArray()));
        return path;
    }

    // Four positions (0,0,0) (1,0,0) (0,1,0) (1,1,0), then the ushort indices 0 1 2, then the PNG.
    static byte[] TriangleBin()
    {
        var stream = new MemoryStream();
        var writer = new BinaryWriter(stream);
        foreach (float value in new float[] { 0, 0, 0, 1, 0, 0, 0, 1, 0, 1, 1, 0 }) writer.Write(value);
        // The fourth index only fills the indices out to 8 bytes, so the PNG starts at byte 56
        // where the third buffer view begins.
        foreach (ushort index in new ushort[] { 0, 1, 2, 0 }) writer.Write(index);
        writer.Write(Png);
        return Padded(stream.ToArray(), 0);
    }

    static string Model(string primitive = "{'attributes':{'POSITION':0},'indices':1,'material':0}",
        string graph = "'scenes':[{'nodes':[0]}],'nodes':[{'mesh':0,'translation':[1,0,0]}]",
        string buffer = null) =>
        "{'asset':{'version':'2.0'}," + graph + ",'meshes':[{'primitives':[" + primitive + "]}]," +
        "'materials':[{'name':'Pa\\u0069nt','pbrMetallicRoughness':{'baseColorFactor':[1,0.5,0.25,0.5],'baseColorTexture':{'index':0}}}]," +
        "'textures':[{'source':0}],'images':[{'bufferView':2,'mimeType':'image/png'}]," +
        "'accessors':[{'bufferView':0,'componentType':5126,'count':3,'type':'VEC3'},{'bufferView':1,'componentType':5123,'count':3,'type':'SCALAR'}," +
        "{'bufferView':0,'componentType':5126,'count':4,'type':'VEC3'}]," +
        "'bufferViews':[{'buffer':0,'byteOffset':0,'byteLength':48},{'buffer':0,'byteOffset':48,'byteLength':6},{'buffer':0,'byteOffset':56,'byteLength':" + Png.Length + "}]," +
        "'buffers':[" + (buffer ?? "{'byteLength':" + (56 + Png.Length) + "}") + "]}";

    [Fact]
    public void JsonParsesEveryValueShapeAndAcceptsTrailingPadding()
    {
        Dictionary<string, object> json = ModelJson.Parse(
            "{\"a\":[1,-2.5e2,0.125,true,false,null,{}],\"A\":\"q\\\"\\\\\\/\\b\\f\\n\\r\\t\\u00e9\\ud83d\\ude00\",\"n\":null,\"d\":1,\"d\":2} \r\n\t ");
        // With "d" given twice the later value wins, and numbers come back as doubles.
        Assert.Equal(2.0, json["d"]);
        var list = Assert.IsType<List<object>>(json["a"]);
        Assert.Equal(new object[] { 1.0, -250.0, 0.125, true, false, null }, list.Take(6).ToArray());
        Assert.IsType<Dictionary<string, object>>(list[6]);
        Assert.Equal("q\"\\/\b\f\n\r\t\u00e9\ud83d\ude00", json["A"]);
        // A null value still keeps its key, and keys are case-sensitive, so "N" does not find "n".
        Assert.True(json.ContainsKey("n"));
        Assert.Null(json["n"]);
        Assert.False(json.ContainsKey("N"));
    }

    [Fact]
    public void MalformedJsonThrowsIOException()
    {
        foreach (string text in new[] {
            "", "[1]", "\"text\"", "{", "{\"a\":1,}", "{\"a\" 1}", "{\"a\":tru}", "{\"a\":\"x}", "{\"a\":\"\\q\"}",
            "{\"a\":\"\\u12\"}", "{\"a\":1} x", "{\"a\":\"line\nbreak\"}", "{'a':1}", "{\"a\":-}", "{\"a\":[1 2]}" })
            Assert.Throws<IOException>(() => ModelJson.Parse(text));
    }

    [Fact]
    public void GlbReadsATexturedTriangleMirroredIntoUnityAxes()
    {
        ObjMaterials.Data data = GlbReference.Read(Glb(Model(), TriangleBin()), root);
        // (0,0,0), (1,0,0), (0,1,0) shifted to (1,0,0), (2,0,0), (1,1,0) and mirrored on x give
        // these values, each listed twice, once per face side.
        Assert.Equal(new[] {
            new Vector3(-1f, 0f, 0f), new Vector3(-1f, 0f, 0f), new Vector3(-2f, 0f, 0f), new Vector3(-2f, 0f, 0f),
            new Vector3(-1f, 1f, 0f), new Vector3(-1f, 1f, 0f) }, data.positions);
        // Vertex i has copies 2i and 2i+1: triangle 0 1 2 becomes front 0 4 2, reversed to undo
        // the mirror, and back 1 3 5 in the original order.
        Assert.Equal(new[] { 0, 4, 2, 1, 3, 5 }, data.groups[0]);
        Assert.Empty(data.groups[1]);
        // "GLB Default" follows the document's material, and its group stays empty because the
        // primitive uses material 0.
        Assert.Equal(new[] { "Paint", "GLB Default" }, data.surfaces.Select(s => s.name).ToArray());
        // The expected alpha is 1 although baseColorFactor gives 0.5.
        Assert.Equal(new Color(1f, 0.5f, 0.25f, 1f), data.surfaces[0].color);
        Assert.Equal(Png, data.surfaces[0].textureData);
        Assert.False(data.completeNormals);
        Assert.All(data.uv, uv => Assert.Equal(new Vector2(0f, 1f), uv));
    }

    [Fact]
    public void GlbContainersWithABrokenHeaderOrChunkTableAreRefused()
    {
        byte[] json = JsonBytes("{'asset':{'version':'2.0'}}");
        // In order: wrong magic, version 1, declared length four bytes long and short, an
        // unaligned JSON chunk, two JSON chunks, two BIN chunks, BIN with no JSON first, asset
        // version 1.0, a trailing JSON comma, and four stray bytes after the chunks.
        var broken = new[] {
            Container(0x46546C68, 2, 0, (JsonChunk, json)),
            Container(Magic, 1, 0, (JsonChunk, json)),
            Container(Magic, 2, 4, (JsonChunk, json)),
            Container(Magic, 2, -4, (JsonChunk, json)),
            Container(Magic, 2, 0, (JsonChunk, json.Concat(new byte[] { 32, 32 }).ToArray())),
            Container(Magic, 2, 0, (JsonChunk, json), (JsonChunk, json)),
            Container(Magic, 2, 0, (JsonChunk, json), (BinChunk, new byte[4]), (BinChunk, new byte[4])),
            Container(Magic, 2, 0, (BinChunk, new byte[8])),
            Container(Magic, 2, 0, (JsonChunk, JsonBytes("{'asset':{'version':'1.0'}}"))),
            Container(Magic, 2, 0, (JsonChunk, JsonBytes("{'asset':{'version':'2.0'},}"))),
            Container(Magic, 2, 0, (JsonChunk, json)).Concat(new byte[4]).ToArray()
        };
        for (int i = 0; i < broken.Length; i++)
        {
            // Rewriting the length at byte 8 to the full file size leaves the four uncovered bytes
            // as the only fault.
            if (i == broken.Length - 1) BitConverter.GetBytes((uint)broken[i].Length).CopyTo(broken[i], 8);
            string path = Path.Combine(root, "broken" + i + ".glb");
            File.WriteAllBytes(path, broken[i]);
            Assert.Throws<IOException>(() => GlbReference.Open(path, root));
        }
        string unknownChunk = Path.Combine(root, "extra.glb");
        File.WriteAllBytes(unknownChunk, Container(Magic, 2, 0, (JsonChunk, json), (0x12345678u, new byte[4])));
        // A chunk of unknown type after the JSON is skipped, not refused.
        Assert.NotNull(GlbReference.Open(unknownChunk, root));
    }

    [Fact]
    public void GlbRequiredExtensionsMustBeOnTheSupportedList()
    {
        string unsupported = Glb("{'asset':{'version':'2.0'},'extensionsRequired':['KHR_texture_transform','KHR_draco_mesh_compression']}");
        // The message names the unsupported extension, not the supported one listed before it.
        Assert.Contains("KHR_draco_mesh_compression", Assert.Throws<IOException>(() => GlbReference.Open(unsupported, root)).Message);
        Assert.Throws<IOException>(() => GlbReference.Open(Glb("{'asset':{'version':'2.0'},'extensionsRequired':[7]}"), root));
        Assert.NotNull(GlbReference.Open(Glb(
            "{'asset':{'version':'2.0'},'extensionsRequired':['KHR_materials_unlit','KHR_texture_transform','KHR_mesh_quantization']}"), root));
    }

    [Fact]
    public void GlbBuffersComeFromTheBinChunkDataUrisOrFilesInsideTheModelFolder()
    {
        byte[] bin = TriangleBin();
        // The base64 data URI carries the whole TriangleBin in place of a BIN chunk; six positions
        // are three vertices, each doubled.
        string dataUri = "{'uri':'data:application/octet-stream;base64," + Convert.ToBase64String(bin) + "','byteLength':" + bin.Length + "}";
        Assert.Equal(6, GlbReference.Read(Glb(Model(buffer: dataUri)), root).positions.Count);
        File.WriteAllBytes(Path.Combine(root, "tri data.bin"), bin);
        // The uri is percent-decoded, so "tri%20data.bin" finds "tri data.bin".
        Assert.Equal(6, GlbReference.Read(Glb(Model(buffer: "{'uri':'tri%20data.bin','byteLength':" + bin.Length + "}")), root).positions.Count);

        File.WriteAllBytes(Path.Combine(top, "outside.bin"), bin);
        // Refused: a file above the model folder, a data URI without the base64 marker, a
        // byteLength four bytes past the BIN chunk, and a second buffer without a uri.
        foreach (string buffer in new[] {
            "{'uri':'../outside.bin','byteLength':8}",
            "{'uri':'data:application/octet-stream,AAAA','byteLength':3}",
            "{'byteLength':" + (bin.Length + 4) + "}",
            "{'byteLength':8},{'byteLength':8}" })
            Assert.Throws<IOException>(() => GlbReference.Read(Glb(Model(buffer: buffer), bin), root));
    }

    /// <summary>
    /// Bytes 0-3 hold 0x80 and 0x7F, 4-7 hold 0xFF, 8-11 a NaN, 12-15 the sparse index 2, 16-19 the
    /// value 7.5 and 20-31 the floats 1, 2, 3.
    /// </summary>
    static byte[] AccessorBin()
    {
        var stream = new MemoryStream();
        var writer = new BinaryWriter(stream);
        writer.Write(new byte[] { 0x80, 0x7F, 0, 0, 0xFF, 0, 0, 0 });
        writer.Write(float.NaN);
        writer.Write(new byte[] { 2, 0, 0, 0 });
        foreach (float value in new[] { 7.5f, 1f, 2f, 3f }) writer.Write(value);
        return stream.ToArray();
    }

    /// <summary>
    /// View 6 repeats view 5 with a compression extension; view 7 runs from 30 to 38, past the
    /// 32-byte buffer.
    /// </summary>
    const string AccessorViews = "'bufferViews':[{'byteOffset':0,'byteLength':4},{'byteOffset':4,'byteLength':4},{'byteOffset':8,'byteLength':4}," +
        "{'byteOffset':12,'byteLength':4},{'byteOffset':16,'byteLength':4},{'byteOffset':20,'byteLength':12}," +
        "{'byteOffset':20,'byteLength':12,'extensions':{'EXT_meshopt_compression':{}}},{'byteOffset':30,'byteLength':8}],'buffers':[{'byteLength':32}]";

    /// <summary>
    /// Open succeeds on these documents and each accessor is decoded only by Accessor(i), so one
    /// document can hold many bad accessors.
    /// </summary>
    GlbReference.Document Accessors(string accessors) =>
        GlbReference.Open(Glb("{'asset':{'version':'2.0'},'accessors':[" + accessors + "]," + AccessorViews + "}", AccessorBin()), root);

    [Fact]
    public void GlbAccessorsDecodeNormalizedIntegersAndSparseSubstitutions()
    {
        GlbReference.Document doc = Accessors(
            "{'bufferView':0,'componentType':5120,'normalized':true,'count':2,'type':'SCALAR'}," +
            "{'bufferView':0,'componentType':5120,'count':2,'type':'SCALAR'}," +
            "{'bufferView':1,'componentType':5121,'normalized':true,'count':1,'type':'SCALAR'}," +
            "{'bufferView':5,'componentType':5126,'count':3,'type':'SCALAR','sparse':{'count':1,'indices':{'bufferView':3,'componentType':5121},'values':{'bufferView':4}}}," +
            "{'componentType':5126,'count':3,'type':'SCALAR','sparse':{'count':1,'indices':{'bufferView':3,'componentType':5121},'values':{'bufferView':4}}}," +
            "{'bufferView':5,'byteOffset':4,'componentType':5126,'count':1,'type':'VEC2'}");
        // Normalized signed bytes map 127 to 1 and -128 to -1.
        Assert.Equal(new[] { -1.0, 1.0 }, doc.Accessor(0).Select(v => v[0]));
        Assert.Equal(new[] { -128.0, 127.0 }, doc.Accessor(1).Select(v => v[0]));
        Assert.Equal(1.0, doc.Accessor(2)[0][0]);
        // Index 2 from view 3 takes 7.5 from view 4, turning 1, 2, 3 into 1, 2, 7.5.
        Assert.Equal(new[] { 1.0, 2.0, 7.5 }, doc.Accessor(3).Select(v => v[0]));
        // Without a bufferView the base values are zeros before the sparse value is applied.
        Assert.Equal(new[] { 0.0, 0.0, 7.5 }, doc.Accessor(4).Select(v => v[0]));
        // byteOffset 4 skips the float 1, so the single VEC2 is (2, 3).
        Assert.Equal(new[] { 2.0, 3.0 }, doc.Accessor(5)[0]);
    }

    [Fact]
    public void GlbAccessorsThatLeaveTheirDataOrHoldInvalidValuesAreRefused()
    {
        // One fault each: a NaN value, 24 bytes needed from a 12-byte view, a count of 10000001,
        // component type 5124, a MAT3 needing 36 bytes, a compressed view, a view past the buffer,
        // a sparse index 2 with count 2, and views 8 and 9 that do not exist.
        GlbReference.Document doc = Accessors(
            "{'bufferView':2,'componentType':5126,'count':1,'type':'SCALAR'}," +
            "{'bufferView':5,'componentType':5126,'count':2,'type':'VEC3'}," +
            "{'bufferView':5,'componentType':5126,'count':10000001,'type':'SCALAR'}," +
            "{'bufferView':5,'componentType':5124,'count':1,'type':'SCALAR'}," +
            "{'bufferView':5,'componentType':5126,'count':1,'type':'MAT3'}," +
            "{'bufferView':6,'componentType':5126,'count':1,'type':'SCALAR'}," +
            "{'bufferView':7,'componentType':5126,'count':1,'type':'SCALAR'}," +
            "{'componentType':5126,'count':2,'type':'SCALAR','sparse':{'count':1,'indices':{'bufferView':3,'componentType':5121},'values':{'bufferView':4}}}," +
            "{'bufferView':8,'componentType':5126,'count':1,'type':'SCALAR'}," +
            "{'bufferView':9,'componentType':5126,'count':1,'type':'SCALAR'}");
        for (int i = 0; i < 10; i++) Assert.Throws<IOException>(() => doc.Accessor(i));
    }

    [Fact]
    public void GlbTriangleStripsAndFansKeepOneWindingAndOtherModesAreRefused()
    {
        byte[] bin = TriangleBin();
        ObjMaterials.Data strip = GlbReference.Read(Glb(Model("{'attributes':{'POSITION':2},'mode':5}"), bin), root);
        // With no material the triangles fall into group 1; mode 5 gives 0 1 2 then 2 1 3, so the
        // second front copy is 4 6 2 and its back copy 5 3 7.
        Assert.Equal(new[] { 0, 4, 2, 1, 3, 5, 4, 6, 2, 5, 3, 7 }, strip.groups[1]);
        ObjMaterials.Data fan = GlbReference.Read(Glb(Model("{'attributes':{'POSITION':2},'mode':6}"), bin), root);
        // Mode 6 fans around vertex 0, giving 0 1 2 and 0 2 3.
        Assert.Equal(new[] { 0, 4, 2, 1, 3, 5, 0, 6, 4, 1, 5, 7 }, fan.groups[1]);
        // Refused: line mode, four unindexed vertices as plain triangles, a Draco primitive, and
        // material 5 when only material 0 exists.
        foreach (string primitive in new[] {
            "{'attributes':{'POSITION':2},'mode':1}",
            "{'attributes':{'POSITION':2}}",
            "{'attributes':{'POSITION':0},'extensions':{'KHR_draco_mesh_compression':{}}}",
            "{'attributes':{'POSITION':0},'material':5}" })
            Assert.Throws<IOException>(() => GlbReference.Read(Glb(Model(primitive), bin), root));
        // Moving the primitive under an unrelated key leaves the mesh with no primitives.
        Assert.Contains("no triangle mesh", Assert.Throws<IOException>(() =>
            GlbReference.Read(Glb(Model().Replace("'primitives':[{", "'primitives':[],'x':[{"), bin), root)).Message);
    }

    [Fact]
    public void GlbSceneRootsAreChosenOnceAndBrokenNodeGraphsAreRefused()
    {
        byte[] bin = TriangleBin();
        // Without scenes, nodes that are no node's child are roots: node 0 with child 1, and node
        // 2, so 12 positions and node 1 is drawn once.
        Assert.Equal(12, GlbReference.Read(Glb(Model(graph: "'nodes':[{'children':[1]},{'mesh':0},{'mesh':0}]"), bin), root).positions.Count);
        ObjMaterials.Data second = GlbReference.Read(Glb(Model(graph:
            "'scene':1,'scenes':[{'nodes':[0]},{'nodes':[1]}],'nodes':[{'mesh':0},{'mesh':0,'translation':[0,0,5]}]"), bin), root);
        Assert.All(second.positions, p => Assert.Equal(5f, p.z));
        // Node 2 has two parents; the next graph is a cycle 0 to 1 to 0.
        Assert.Throws<IOException>(() => GlbReference.Read(Glb(Model(graph: "'nodes':[{'children':[2]},{'children':[2]},{'mesh':0}]"), bin), root));
        Assert.Throws<IOException>(() => GlbReference.Read(Glb(Model(graph: "'scenes':[{'nodes':[0]}],'nodes':[{'children':[1]},{'children':[0]}]"), bin), root));
    }

    [Fact]
    public void ObjReadsGroupsMaterialsAndTexturesMirroredIntoUnityAxes()
    {
        // The Kd before any newmtl adds no warning; d 0.5 becomes Wood's alpha, and the -s option
        // comes before the texture name.
        Write("Model/ship/ship.mtl", "Kd 0 1 0\nnewmtl Wood\nKd 1 0 0\nd 0.5\nmap_Kd -s 2 2 1 wood.png\n");
        Write("Model/ship/textures/wood.png", "png");
        string obj = Write("Model/ship/ship.obj",
            "# ship\nmtllib ship.mtl\nv 1 0 0\nv 2 0 0\nv 2 1 0\nv 1 1 0\nvt 0 0\nvt 1 0\nvt 1 1\nvt 0 1\nvn 0 0 1\n" +
            "f 1 2 3\nusemtl Wood\nf 1/1/1 2/2/1 3/3/1 -1/4/1\nusemtl Missing\nf -4//1 -3//1 -2//1\n");
        ObjMaterials.Data data = ObjMaterials.Read(obj, root);
        Assert.Empty(data.warnings);
        Assert.Equal(new[] { "", "Wood", "Missing" }, data.surfaces.Select(s => s.name).ToArray());
        Assert.Equal(new Color(1f, 0f, 0f, 0.5f), data.surfaces[1].color);
        Assert.Equal(Path.Combine(root, "ship", "textures", "wood.png"), data.surfaces[1].texture);
        Assert.Equal(new Color(.78f, .82f, .87f), data.surfaces[2].color);
        Assert.Equal(new Vector3(-1f, 0f, 0f), data.positions[0]);
        // The quad splits into 1 2 3 and 1 3 4; its copies start after the first face's six,
        // vertex k at 6+2k front and 7+2k back.
        Assert.Equal(new[] { 6, 10, 8, 7, 9, 11, 6, 12, 10, 7, 11, 13 }, data.groups[1]);
        Assert.Equal(new Vector2(0f, 1f), data.uv[12]);
        Assert.Equal(new Vector3(0f, 0f, 1f), data.normals[12]);
        // The back copy carries the normal negated.
        Assert.Equal(new Vector3(0f, 0f, -1f), data.normals[13]);
        // The first face has no normals.
        Assert.False(data.completeNormals);
    }

    [Fact]
    public void ObjMaterialAndTexturePathsThatLeaveTheModelFolderAreRefused()
    {
        Write("secret.mtl", "newmtl Secret\nKd 1 0 0\n");
        Write("secret.png", "png");
        Write("Model2/near.png", "png");
        Write("Model/inside.mtl", "newmtl Inside\nmap_Kd ../secret.png\n");
        string obj = Write("Model/a.obj", "mtllib ../secret.mtl\nmtllib inside.mtl\nv 0 0 0\nv 1 0 0\nv 0 1 0\nusemtl Secret\nf 1 2 3\nusemtl Inside\nf 1 2 3\n");
        ObjMaterials.Data data = ObjMaterials.Read(obj, root);
        // One warning for the MTL above the folder and one for the texture above it; neither
        // throws.
        Assert.Equal(2, data.warnings.Count);
        Assert.Equal(new Color(.78f, .82f, .87f), data.surfaces[0].color);
        Assert.Equal("", data.surfaces[1].texture);
        // Model2 starts with root's name yet lies outside it.
        Assert.Throws<IOException>(() => ObjMaterials.LocalPath(root, obj, "../Model2/near.png"));
        Assert.Throws<IOException>(() => ObjMaterials.LocalPath(root, obj, Path.Combine(top, "secret.png")));
        // A backslash counts as a separator and "sub\.." collapses, leaving root/b.png.
        Assert.Equal(Path.Combine(root, "b.png"), ObjMaterials.LocalPath(root, obj, "sub\\../b.png"));
        foreach (string name in new[] { "", "../a.obj", "ship\\..\\..\\a.obj", "/abs/a.obj", "a.fbx" })
            Assert.Throws<IOException>(() => ObjReference.Resolve(name));
        // The extension is matched regardless of case and the path lands under Model.
        Assert.EndsWith(Path.Combine("Model", "ship", "b.GLB"), ObjReference.Resolve("ship/b.GLB"));
    }

    [Fact]
    public void ObjIndicesAreOneBasedOrRelativeAndBadInputThrows()
    {
        string vertices = "v 0 0 0\nv 1 0 0\nv 0 1 0\n";
        Assert.Equal(6, ObjMaterials.Read(Write("Model/ok.obj", vertices + "f -3 2 -1\n"), root).positions.Count);
        // Refused: index 0, index 4 of three vertices, a texture coordinate when there are no vt
        // lines, no faces at all, and a NaN coordinate.
        foreach (string text in new[] { vertices + "f 0 1 2\n", vertices + "f 1 2 4\n", vertices + "f 1/1 2 3\n", vertices, "v NaN 0 0\n" + vertices + "f 1 2 3\n" })
            Assert.Throws<IOException>(() => ObjMaterials.Read(Write("Model/bad.obj", text), root));
    }

    [Fact]
    public void TextureOptionsAreSkippedBeforeTheFileName()
    {
        Assert.Equal("wood.png", ObjMaterials.TextureReference("-s 2 2 1 wood.png"));
        Assert.Equal("wood.png", ObjMaterials.TextureReference("-o 0.5 wood.png"));
        Assert.Equal("tex.png", ObjMaterials.TextureReference("-mm 0 1 tex.png"));
        // Option arguments are skipped, and the name's words are joined by single spaces.
        Assert.Equal("my tex.png", ObjMaterials.TextureReference("-bm 0.5 -clamp on my  tex.png"));
        Assert.Equal("quoted name.png", ObjMaterials.TextureReference("\"quoted name.png\""));
    }

    [Fact]
    public void TexturesAreFoundByExactPathThenLeafThenTexturesThenSearchAndDuplicatesAreRefused()
    {
        string owner = Write("Model/ship/ship.obj", "");
        // Each reference is settled by a different lookup step, and f.png exists twice.
        foreach (string file in new[] { "ship/maps/g.png", "ship/g.png", "ship/h.png", "ship/textures/h.png", "ship/textures/c.png",
            "textures/d.png", "ship/deep/er/e.png", "ship/x/f.png", "ship/y/f.png" })
            Write(Path.Combine("Model", file), "png");
        string Find(string reference) => ObjMaterials.FindTexture(root, owner, reference).Substring(root.Length + 1).Replace('\\', '/');
        // A path taken from the OBJ folder wins first.
        Assert.Equal("ship/maps/g.png", Find("maps/g.png"));
        // Next the leaf name in the OBJ folder, which also beats its textures folder.
        Assert.Equal("ship/g.png", Find("elsewhere/g.png"));
        Assert.Equal("ship/h.png", Find("h.png"));
        Assert.Equal("ship/textures/c.png", Find("c.png"));
        // Then the textures folder at the model root.
        Assert.Equal("textures/d.png", Find("d.png"));
        // Last, a search of the model folder that ignores case.
        Assert.Equal("ship/deep/er/e.png", Find("E.PNG"));
        // Two search matches are ambiguous and refused, as is no match.
        Assert.Throws<IOException>(() => Find("f.png"));
        Assert.Throws<IOException>(() => Find("missing.png"));
    }

    [Fact]
    public void MakeMeshScalesTheXSpanToOneAroundTheCentre()
    {
        var data = new ObjMaterials.Data { completeNormals = false };
        data.positions.AddRange(new[] { new Vector3(2f, 0f, 0f), new Vector3(6f, 1f, 0f), new Vector3(4f, 2f, 0f) });
        data.uv.AddRange(new Vector2[3]);
        data.groups.Add(new List<int> { 0, 1, 2 });
        Mesh mesh = ObjMaterials.MakeMesh(data);
        // The x span 2 to 6 gives scale 1/4 around centre (4,1,0): (2,0,0) becomes (-0.5,-0.25,0).
        Assert.Equal(new[] { new Vector3(-0.5f, -0.25f, 0f), new Vector3(0.5f, 0f, 0f), new Vector3(0f, 0.25f, 0f) }, mesh.vertices);
        Assert.Equal(1f, mesh.bounds.size.x, 5);

        data.positions.Clear();
        data.positions.AddRange(new[] { new Vector3(1f, 0f, 0f), new Vector3(1f, 3f, 0f), new Vector3(1f, 0f, 4f) });
        // With zero x span the size is (0,3,4); 0.6 is 3 divided by 5, the length of that size.
        Assert.Equal(0.6f, ObjMaterials.MakeMesh(data).bounds.size.y, 5);
        data.positions.Clear();
        data.positions.AddRange(Enumerable.Repeat(Vector3.one, 3));
        // Identical points have zero size and are refused.
        Assert.Throws<IOException>(() => ObjMaterials.MakeMesh(data));
    }
}
