/*
 * Tests the reference image and 3D model jobs end to end. Run first writes small generated media
 * into the game folder with WriteMedia, then plays the commands on the Sample craft. Picture
 * builds the image bytes, and WriteMedia assembles an OBJ with its material and texture and a GLB
 * by hand. After and References slice the combined output into each screen dump and into each
 * reference part's saved fields. Tests read fields such as fileName, width and sliceOperations
 * back from craft prints, compare where lines and part listings, and look for backups in
 * SaveFile/Backup_Craft.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using StbImageWriteSharp;
using Xunit;

/// <summary>
/// The reference image and 3D model jobs, run from the start with small files written into the game folder's
/// GameData/CraftHelper/image and Model before the run. Points (@x,y) are where the sample craft and the popup
/// show with the start's fixed camera and screen: an image on the fuel tank is centred at 960,588 and its popup
/// opens at 978,588.
/// </summary>
public class ReferenceJobTests
{
    /// <summary>
    /// Returns encoded image bytes of the given size with three colour channels. The fill (byte)(i
    /// * 7) wraps past 255 and gives a fixed, varied pattern. Setting jpg picks JPEG at quality 90
    /// instead of PNG.
    /// </summary>
    static byte[] Picture(int width, int height, bool jpg)
    {
        var data = new byte[width * height * 3];
        for (int i = 0; i < data.Length; i++) data[i] = (byte)(i * 7);
        var stream = new MemoryStream();
        if (jpg) new ImageWriter().WriteJpg(data, width, height, ColorComponents.RedGreenBlue, stream, 90);
        else new ImageWriter().WritePng(data, width, height, ColorComponents.RedGreenBlue, stream);
        return stream.ToArray();
    }

    // side.png 64x32 and photo.jpg 40x30; Model/ship/hull.obj (a 2 x 1 x 0.5 box with an MTL and a PNG texture) and
    // Model/wing.glb (a 4 x 1 plate with a tip, positions and indices in its binary chunk).
    static void WriteMedia(string root)
    {
        // The image and Model/ship folders are created first so the writes below have somewhere to
        // land.
        string mod = Path.Combine(root, "GameData", "CraftHelper"), ship = Path.Combine(mod, "Model", "ship");
        Directory.CreateDirectory(Path.Combine(mod, "image"));
        Directory.CreateDirectory(ship);
        File.WriteAllBytes(Path.Combine(mod, "image", "side.png"), Picture(64, 32, false));
        File.WriteAllBytes(Path.Combine(mod, "image", "photo.jpg"), Picture(40, 30, true));
        File.WriteAllBytes(Path.Combine(ship, "hull.png"), Picture(8, 8, false));
        // The material gives Paint a diffuse colour and points it at hull.png in the same folder.
        File.WriteAllText(Path.Combine(ship, "hull.mtl"), "newmtl Paint\nKd 1 0.5 0.25\nmap_Kd hull.png\n");
        var obj = new StringBuilder("mtllib hull.mtl\n");
        // The three nested loops give the 8 box corners in a fixed order. Vertex 1 is (-1, 0,
        // -0.25), 2 is (-1, 0, 0.25) and 5 is (1, 0, -0.25), so the box is 2 wide, 1 high and 0.5
        // deep.
        foreach (string x in new[] { "-1", "1" }) foreach (string y in new[] { "0", "1" }) foreach (string z in new[] { "-0.25", "0.25" })
            obj.Append("v ").Append(x).Append(' ').Append(y).Append(' ').Append(z).Append('\n');
        obj.Append("vt 0 0\nvt 1 0\nvt 1 1\nvt 0 1\nusemtl Paint\n");
        // Each corner of a face gets the texture coordinate of its position in the face. So 1 2 4
        // 3 becomes 1/1 2/2 4/3 3/4, and every face maps the full 0..1 square.
        foreach (string face in new[] { "1 2 4 3", "5 7 8 6", "1 5 6 2", "3 4 8 7", "1 3 7 5", "2 6 8 4" })
            obj.Append("f ").Append(string.Join(" ", face.Split(' ').Select((v, i) => v + "/" + (i + 1)))).Append('\n');
        File.WriteAllText(Path.Combine(ship, "hull.obj"), obj.ToString());

        var bin = new MemoryStream();
        var writer = new BinaryWriter(bin);
        // Five positions: a 4 x 1 rectangle at z = 0 and a tip at (2, 0.5, 1). Fifteen floats of 4
        // bytes make 60 bytes.
        foreach (float v in new float[] { 0, 0, 0, 4, 0, 0, 4, 1, 0, 0, 1, 0, 2, 0.5f, 1 }) writer.Write(v);
        // Six triangles: two fill the rectangle and four join its edges to the tip, vertex 4.
        // Eighteen ushorts make 36 bytes, so the buffer is 96 bytes, matching the offsets and
        // lengths in the JSON below.
        foreach (ushort i in new ushort[] { 0, 1, 2, 0, 2, 3, 0, 1, 4, 1, 2, 4, 2, 3, 4, 3, 0, 4 }) writer.Write(i);
        // The JSON is written with single quotes to avoid escaping and turned into double quotes
        // before encoding. The accessor counts and bufferView sizes must match the bytes written
        // above.
        string json = "{'asset':{'version':'2.0'},'scene':0,'scenes':[{'nodes':[0]}],'nodes':[{'mesh':0}]," +
            "'meshes':[{'primitives':[{'attributes':{'POSITION':0},'indices':1}]}]," +
            "'accessors':[{'bufferView':0,'componentType':5126,'count':5,'type':'VEC3'},{'bufferView':1,'componentType':5123,'count':18,'type':'SCALAR'}]," +
            "'bufferViews':[{'buffer':0,'byteOffset':0,'byteLength':60},{'buffer':0,'byteOffset':60,'byteLength':36}],'buffers':[{'byteLength':" + bin.Length + "}]}";
        // Chunk data must fill a multiple of four bytes, so the JSON is padded with spaces; a
        // 401-character string would round up to 404. The text is ASCII, so characters and bytes
        // count the same.
        var text = Encoding.UTF8.GetBytes(json.Replace('\'', '"').PadRight((json.Length + 3) / 4 * 4));
        var glb = new BinaryWriter(File.Create(Path.Combine(mod, "Model", "wing.glb")));
        using (glb)
        {
            // The 12-byte header holds a fixed magic value, version 2 and the total length. The 28
            // is that header plus the 8-byte length and type fields of each of the two chunks.
            glb.Write(0x46546C67u); glb.Write(2u); glb.Write((uint)(28 + text.Length + bin.Length));
            // Each chunk is its byte length, a fixed type tag and then the data: the JSON first,
            // then the binary buffer.
            glb.Write((uint)text.Length); glb.Write(0x4E4F534Au); glb.Write(text);
            glb.Write((uint)bin.Length); glb.Write(0x004E4942u); glb.Write(bin.ToArray());
        }
    }

    static string Run(GameRun game, params string[] commands)
    {
        // Media is written before every scripted run. A test that needs a file gone deletes it
        // afterwards and calls game.Run directly.
        WriteMedia(game.Root);
        return game.Run("Sample", commands);
    }

    // What each run of a command printed, in order.
    static string[] After(string output, string command) => output.Split(new[] { "> " + command + "\n" }, StringSplitOptions.None).Skip(1).ToArray();

    // The reference parts' saved fields (fileName, width, ...) in one `craft` print, part by part.
    static List<Dictionary<string, string>> References(string craft)
    {
        var parts = new List<Dictionary<string, string>>();
        // Blocks are the text between PART lines, and only those holding the reference module are
        // kept, in craft order. Each line becomes a key and a value, split at the first " = ", and
        // lines without one are dropped. When a key repeats in a block, its last value wins.
        foreach (string block in craft.Split(new[] { "PART\n" }, StringSplitOptions.None).Where(b => b.Contains("name = ModuleCraftReferenceImage")))
            parts.Add(block.Split('\n').Select(l => l.TrimStart().Split(new[] { " = " }, 2, StringSplitOptions.None)).Where(kv => kv.Length == 2)
                .GroupBy(kv => kv[0]).ToDictionary(g => g.Key, g => g.Last()[1]));
        return parts;
    }

    /// <summary>
    /// Parses with the invariant culture so craft numbers with a decimal point read the same under
    /// any system locale.
    /// </summary>
    static double Number(string text) => double.Parse(text, CultureInfo.InvariantCulture);

    [Fact]
    public void ImagesAndModelsAreListedPlacedAndComeBackWithTheCraft()
    {
        using (var game = new GameRun())
        {
            // Adds two images and two models, each dropped on a different part, then changes
            // reference #1 with Grow and a drag. It cuts model #3 and prints its where line before
            // the cut, after it, and after saving and reloading. The last popup opened is the one
            // whose height field is checked below.
            string output = Run(game,
                "click Add", "click Image", "screen", "click side.png", "drop fuelTank", "click photo.jpg", "drop mk1pod.v2",
                "click Add", "click 3D (OBJ/GLB)", "screen", "click ship/hull.obj", "drop liquidEngine2", "click wing.glb", "drop parachuteSingle",
                "click Close", "rclick CraftSettingsReferenceImage#1", "click Grow", "drag @1100,801 @1178,801", "click @1500,300",
                "where CraftSettingsReferenceImage#3", "click 3D cut", "click @945,631", "click Remove left", "key esc",
                "where CraftSettingsReferenceImage#3", "click File", "click Save", "load Sample", "where CraftSettingsReferenceImage#3", "craft",
                "rclick CraftSettingsReferenceImage#2", "screen");
            string[] screens = After(output, "screen"), where = After(output, "where CraftSettingsReferenceImage#3");
            foreach (string row in new[] { "Label \"photo.jpg\"", "Label \"JPG\"", "Label \"side.png\"", "Label \"PNG\"" }) Assert.Contains(row, screens[0]);
            foreach (string row in new[] { "tip=\"ship/hull.obj\"", "Label \"OBJ\"", "Label \"wing.glb\"", "Label \"GLB\"" }) Assert.Contains(row, screens[1]);
            // The 13 parts are the sample's 9 plus the four references.
            Assert.Contains("loaded \"Sample\" (13 parts)", output);
            List<Dictionary<string, string>> saved = References(After(output, "craft")[0]);
            // References come back in the order they were added, with the OBJ path kept relative
            // to the Model folder.
            Assert.Equal(new[] { "side.png", "photo.jpg", "ship/hull.obj", "wing.glb" }, saved.Select(p => p["fileName"]));
            // saved[0] is the side.png reference, which the Grow click and the drag changed.
            Assert.Equal(new[] { "2.5", "0.55" }, new[] { saved[0]["width"], saved[0]["opacity"] });
            Assert.StartsWith("1,", saved[2]["sliceOperations"]);
            // The cut narrows the model, and the reloaded craft shows it cut the same way.
            Assert.NotEqual(where[0].Split('\n')[0], where[1].Split('\n')[0]);
            Assert.Equal(where[1].Split('\n')[0], where[2].Split('\n')[0]);
            // A 40x30 picture 2 m wide is 1.5 m high.
            Assert.Contains("Label \"Image properties\"", screens[2]);
            Assert.Contains("TextField \"1.50\"", screens[2]);
            // The word error appears nowhere in the run's log.
            Assert.DoesNotContain("error", output);
        }
    }

    [Fact]
    public void InFlightPinsAndImagesShowNothingAndAModelShowsAtItsWidthWithItsCutUnlessItsFileIsGone()
    {
        using (var game = new GameRun())
        {
            // Places two measuring pins, an image and a cut model, sets the model's width to 3 and
            // makes a drag in its popup. The craft is then saved, and its parts are listed in the
            // editor and again after launch.
            string output = Run(game, "click Measure length", "drop fuelTank", "drop liquidEngine2", "click Add", "click Image", "click side.png", "drop fuelTank",
                "click Add", "click 3D (OBJ/GLB)", "click ship/hull.obj", "drop liquidEngine2", "click Close", "click 3D cut", "click @945,631", "click Remove left",
                "key esc", "rclick CraftSettingsReferenceImage#2", "click @1167,797", "key ctrl+a", "type 3", "key enter", "drag @1264,915 @1169,915",
                "click @1500,300", "click File", "click Save", "parts", "launch", "parts");
            // hull.obj is deleted after this run. The second run calls game.Run directly so that
            // Run does not write the media back.
            File.Delete(Path.Combine(game.Root, "GameData", "CraftHelper", "Model", "ship", "hull.obj"));
            string missing = game.Run("Sample", "launch", "parts");
            string[] parts = After(output, "parts");
            // Reference parts are numbered after the sample's parts, so the model, added last, is
            // _13.
            string model = parts[0].Split('\n').Single(l => l.StartsWith("CraftSettingsReferenceImage_13"));
            // Width 3 makes the 2 x 1 x 0.5 box 1.5 high and 0.75 deep; the cut leaves less than its 3 m length.
            Assert.Matches(@"; drawn \([12]\.\d,1\.5,0\.8\)$", model);
            // In flight the model line must match the editor one, except that its collider is
            // gone.
            Assert.Contains(model.Replace("colliders CraftSettings.ReferenceModel MeshCollider", "colliders none"), parts[1]);
            // The pins and the image draw nothing and collide with nothing in flight.
            foreach (string part in new[] { "RulerMarker_10", "RulerMarker_11", "ReferenceImage_12" })
                Assert.Matches("CraftSettings" + part + " .*: renderers none; colliders none\n", parts[1]);
            // With its file gone, the model logs this warning and draws nothing.
            Assert.Contains("[Warning] [CraftHelper] Flight model could not be displayed: ship/hull.obj", missing);
            Assert.Contains("CraftSettingsReferenceImage_13 \"Reference image/3D\": renderers none; colliders none", missing);
        }
    }

    [Fact]
    public void PropertiesPopupSizesByDialStepAndTypingAndItsPinKeepsItOpen()
    {
        using (var game = new GameRun())
        {
            // Opens the image popup, drags the dial and clicks Shrink. It then pins the popup,
            // commits width 3 with Enter, right-clicks the part again, types 4 and clicks outside.
            // Last, it unpins and right-clicks once more.
            string output = Run(game,
                "click Add", "click Image", "click side.png", "drop fuelTank", "click Close", "rclick CraftSettingsReferenceImage", "screen",
                "drag @1178,683 @1230,683", "craft", "click Shrink", "craft",
                "click Pin", "click @1150,717", "key ctrl+a", "type 3", "key enter", "craft", "rclick CraftSettingsReferenceImage", "screen",
                "click @1150,717", "key ctrl+a", "type 4", "click @1500,300", "craft", "screen",
                "click Unpin", "rclick CraftSettingsReferenceImage", "screen");
            string[] screens = After(output, "screen");
            // Gives one width per craft print, read from the single reference.
            double[] widths = After(output, "craft").Select(c => Number(References(c)[0]["width"])).ToArray();
            Assert.Contains("Label \"Image properties\"", screens[0]);
            Assert.Contains("TextField \"1.00\"", screens[0]);
            Assert.True(widths[0] > 2.0, "the dial grows the width while held: " + widths[0]);
            // Shrink takes exactly 0.5 off, so a dial result of 2.3 would become 1.8.
            Assert.Equal(widths[0] - 0.5, widths[1], 5);
            // Enter commits, a right click on the same part does not dismiss, a click outside commits: all pinned.
            Assert.Equal(new[] { 3.0, 4.0 }, widths.Skip(2));
            foreach (string screen in screens.Skip(1).Take(2)) Assert.Contains("tip=\"Unpin\"", screen);
            // The field keeps the typed 4 as entered, while the first screen showed the width with
            // two decimals.
            Assert.Contains("TextField \"4\"", screens[2]);
            // Once unpinned, the right click on the part leaves no properties popup on the screen.
            Assert.DoesNotContain("Image properties", screens[3]);
        }
    }

    [Fact]
    public void SlicerCutsAPlaneAndABandThatThePopupUndoesRedoesAndJoins()
    {
        using (var game = new GameRun())
        {
            // One click on the model shows the cut buttons, Remove left cuts it, and two more
            // clicks make a second cut. The popup then undoes twice, redoes twice, joins and
            // applies the texture, with a craft print after each step.
            string output = Run(game,
                "click Add", "click 3D (OBJ/GLB)", "click ship/hull.obj", "drop fuelTank", "click Close",
                "click 3D cut", "click @945,588", "screen", "click Remove left", "click @965,588", "click @980,588", "craft", "key esc",
                "rclick CraftSettingsReferenceImage", "click Undo", "craft", "click Undo", "craft", "click Redo", "click Redo", "craft",
                "click Join", "craft", "click Apply texture", "craft");
            Assert.Contains("Button \"Remove right\"", After(output, "screen")[0]);
            List<Dictionary<string, string>> states = After(output, "craft").Select(c => References(c)[0]).ToList();
            string[] cuts = states.Select(s => s["sliceOperations"]).ToArray();
            // Operations are stored joined by |, the first starting with 1 and the second with 2.
            Assert.Equal(2, cuts[0].Split('|').Length);
            Assert.StartsWith("1,", cuts[0]);
            Assert.StartsWith("2,", cuts[0].Split('|')[1]);
            // Undo leaves the first cut and then nothing, the two Redos bring back the exact text,
            // and Join clears the list.
            Assert.Equal(new[] { cuts[0].Split('|')[0], "", cuts[0], "" }, cuts.Skip(1).Take(4));
            Assert.Equal(new[] { "True", "False" }, new[] { states[4]["textureEnabled"], states[5]["textureEnabled"] });
            // A backup of the slice history is written along the way.
            Assert.NotEmpty(Directory.GetFiles(Path.Combine(game.Root, "GameData", "CraftHelper", "SaveFile", "Backup_Craft"), "*BeforeModelSliceHistory*"));
        }
    }

    [Fact]
    public void RemovalIsRefusedWhileAStockPartHangsBelowAReference()
    {
        using (var game = new GameRun())
        {
            // The parachute is moved onto reference #1. Deleting that reference with Remove all is
            // then tried once before and once after the parachute is deleted.
            string output = Run(game,
                "click Add", "click Image", "click side.png", "drop fuelTank", "click Add", "click 3D (OBJ/GLB)", "click wing.glb", "drop liquidEngine2",
                "pick parachuteSingle", "drop CraftSettingsReferenceImage#1", "delete CraftSettingsReferenceImage#1", "click Remove all", "screen", "craft",
                "delete parachuteSingle#2", "click Remove all", "craft");
            string[] crafts = After(output, "craft");
            // The refusal names the reference as _10, the first number after the sample's 9 parts,
            // and both references stay in place.
            Assert.Contains("cannot delete CraftSettingsReferenceImage_10", output);
            Assert.Contains("Ordinary parts are attached to it", After(output, "screen")[0]);
            Assert.Equal(2, References(crafts[0]).Count);
            // With the parachute gone the removal goes through, and the engine the GLB was dropped
            // on stays.
            Assert.Empty(References(crafts[1]));
            Assert.Contains("part = liquidEngine2_6", crafts[1]);
            Assert.NotEmpty(Directory.GetFiles(Path.Combine(game.Root, "GameData", "CraftHelper", "SaveFile", "Backup_Craft"), "*BeforeReferenceRemoval*"));
        }
    }

    [Fact]
    public void ModAndDlcPartsAreTemporarilyRemovedAndRestored()
    {
        using (var game = new GameRun())
        {
            // The image is the only mod part, and DLC removal takes the two hinges and the
            // controller. The two groups are restored in the opposite order.
            string output = Run(game,
                "click Add", "click Image", "click side.png", "drop fuelTank", "click Close", "click Edit", "click Craft properties",
                "click Remove mod parts", "screen", "click Remove DLC parts", "screen", "craft",
                "click Restore DLC parts", "click Restore mod parts", "screen", "craft");
            string[] screens = After(output, "screen"), crafts = After(output, "craft");
            Assert.Contains("\"1 parts removed.\"", screens[0]);
            Assert.Contains("\"3 parts removed.\"", screens[1]);
            // The message left on screen comes from the last restore, which covers the single mod
            // part.
            Assert.Contains("\"1 parts restored.\"", screens[2]);
            Assert.Empty(References(crafts[0]));
            Assert.DoesNotContain("hinge.01", crafts[0]);
            Assert.Equal("side.png", References(crafts[1]).Single()["fileName"]);
            foreach (string part in new[] { "hinge.01_7", "hinge.01_8", "controller1000_9" }) Assert.Contains("part = " + part, crafts[1]);
        }
    }
}
