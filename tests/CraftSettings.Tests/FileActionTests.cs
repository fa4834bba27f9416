/*
 * Tests file-side features against the engine host. These are craft backups and editor undo/redo
 * over ShipConstruction's backup list. They also cover private CraftSettingsAddon helpers reached
 * through reflection, marker-part stripping before stock saves, note storage and folder
 * resolution. Each instance makes a unique temp folder for use as the game root and records the
 * root path, loaded scene and editor facility. Dispose restores these values, resets the host,
 * clears backups and deletes the folder, so each test may change global engine state.
 * EditorWithTwoParts writes one part definition, loads it, starts the VAB editor and builds the
 * two-part ship that the backup and undo tests use.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using CraftSettings;
using Expansions.Serenity;
using UnityEngine;
using Xunit;

public class FileActionTests : IDisposable
{
    /// <summary>
    /// The GUID in "N" format gives every test instance its own folder.
    /// </summary>
    readonly string root = Path.Combine(Path.GetTempPath(), "CraftSettingsFiles-" + Guid.NewGuid().ToString("N"));
    readonly string oldRoot = KSPUtil.ApplicationRootPath;
    readonly GameScenes oldScene = HighLogic.LoadedScene;
    readonly EditorFacility oldFacility = EditorDriver.editorFacility;

    public FileActionTests()
    {
        Directory.CreateDirectory(root);
        Host.Reset();
    }

    public void Dispose()
    {
        Host.Reset();
        ShipConstruction.ClearBackups();
        KSPUtil.ApplicationRootPath = oldRoot;
        HighLogic.LoadedScene = oldScene;
        EditorDriver.editorFacility = oldFacility;
        Directory.Delete(root, true);
    }

    /// <summary>
    /// The root path is set before LoadParts and StartEditor so that GameData resolves inside the
    /// temp folder. The first part is dropped on nothing to become the root, and the second is
    /// dropped onto it.
    /// </summary>
    EditorLogic EditorWithTwoParts()
    {
        KSPUtil.ApplicationRootPath = root;
        string parts = Path.Combine(root, "GameData", "Test", "tank.cfg");
        Directory.CreateDirectory(Path.GetDirectoryName(parts));
        File.WriteAllText(parts, "PART\n{\n\tname = testTank\n\tmodule = Part\n\tnode_attach = 0, 0, 0, 1, 0, 0, 1\n" +
            "\tRESOURCE\n\t{\n\t\tname = LiquidFuel\n\t\tamount = 5\n\t\tmaxAmount = 10\n\t}\n}\n");
        PartLoader.LoadParts(Path.Combine(root, "GameData"));
        EditorDriver.StartEditor(EditorFacility.VAB);
        // One host frame runs before EditorLogic.fetch is read.
        Host.Frame();
        EditorLogic editor = EditorLogic.fetch;
        Part pod = editor.HostSpawnPart("testTank");
        Assert.True(editor.HostDropOn(null));
        editor.HostSpawnPart("testTank");
        Assert.True(editor.HostDropOn(pod));
        Assert.Equal(2, editor.ship.parts.Count);
        return editor;
    }

    /// <summary>
    /// The surface node's owner is the new part, so Attach can point it at the parent.
    /// </summary>
    static Part NewPart(string name)
    {
        Part part = new GameObject(name).AddComponent<Part>();
        part.srfAttachNode = new AttachNode { id = "srfAttach", owner = part, nodeType = AttachNode.NodeType.Surface };
        return part;
    }

    /// <summary>
    /// Sets the three links that the layout check compares: parent, the parent's children list and
    /// the surface node's attached part.
    /// </summary>
    static void Attach(Part child, Part parent)
    {
        child.parent = parent;
        parent.children.Add(child);
        child.srfAttachNode.attachedPart = parent;
    }

    /// <summary>
    /// Unwraps TargetInvocationException so that Assert.Throws sees the helper's own exception
    /// type.
    /// </summary>
    static object CallAddon(string name, params object[] arguments)
    {
        MethodInfo method = typeof(CraftSettingsAddon).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static);
        try { return method.Invoke(null, arguments); }
        catch (TargetInvocationException error) { throw error.InnerException; }
    }

    [Fact]
    public void BackupWritesACraftTheGameLoadsBackAndThrowsWhenItCannotWrite()
    {
        EditorLogic editor = EditorWithTwoParts();
        // The file name replaces '/' and ':' with '_', giving "Kerbal_X_1", while the loaded craft
        // keeps the original ship name.
        editor.ship.shipName = "Kerbal/X:1";
        string folder = Path.Combine(root, "GameData", "CraftHelper", "SaveFile");
        Directory.CreateDirectory(Path.GetDirectoryName(folder));
        // A plain file where the SaveFile folder belongs makes Save throw an IOException.
        File.WriteAllText(folder, "not a folder");
        Assert.ThrowsAny<IOException>(() => CraftBackup.Save(editor.ship, "BeforeCraftTextEdit"));
        File.Delete(folder);

        // Two saves of the same ship get different file names under SaveFile/Backup_Craft.
        string first = CraftBackup.Save(editor.ship, "BeforeCraftTextEdit");
        string second = CraftBackup.Save(editor.ship, "BeforeCraftTextEdit");
        Assert.NotEqual(first, second);
        Assert.Equal(Path.Combine(folder, "Backup_Craft"), Path.GetDirectoryName(first));
        Assert.StartsWith("Kerbal_X_1_BeforeCraftTextEdit_", Path.GetFileName(first));
        Assert.EndsWith(".craft", first);

        ShipConstruct loaded = ShipConstruction.LoadShip(first);
        Assert.Equal("Kerbal/X:1", loaded.shipName);
        // The loaded backup keeps part order, craft ids, the parent link and the resource amount
        // of 5 from the part definition. A null ship throws.
        Assert.Equal(editor.ship.parts.Select(part => part.partInfo.name + "_" + part.craftID),
            loaded.parts.Select(part => part.partInfo.name + "_" + part.craftID));
        Assert.Same(loaded.parts[0], loaded.parts[1].parent);
        Assert.Equal(5d, loaded.parts[1].Resources.Get("LiquidFuel").amount);
        Assert.Throws<InvalidOperationException>(() => CraftBackup.Save(null, "BeforeCraftTextEdit"));
    }

    [Fact]
    public void EditorUndoRedoStepsThroughBackupsOnlyWhenTheEditorIsSettled()
    {
        EditorLogic editor = EditorWithTwoParts();
        // The freshly built ship can be undone but not redone.
        Assert.True(EditorUndoRedo.CanUndo);
        Assert.False(EditorUndoRedo.CanRedo);

        // While a spawned part is still held, undo is refused. Destroying the held part settles
        // the editor again.
        editor.HostSpawnPart("testTank");
        Assert.False(EditorUndoRedo.CanUndo);
        Assert.False(EditorUndoRedo.TryUndo());
        editor.DestroySelectedPart();

        editor.toolsUI.SetMode(ConstructionMode.Move, false);
        Assert.True(editor.HostSelect(editor.ship.parts[1]));
        EditorGizmos.GizmoOffset gizmo = UnityEngine.Object.FindObjectOfType<EditorGizmos.GizmoOffset>();
        // Undo is also refused during a gizmo drag and outside the editor scene.
        gizmo.HostBeginDrag(Vector3.up);
        Assert.False(EditorUndoRedo.CanUndo);
        gizmo.HostEndDrag();
        editor.toolsUI.SetMode(ConstructionMode.Place, false);

        HighLogic.LoadedScene = GameScenes.FLIGHT;
        Assert.False(EditorUndoRedo.CanUndo);
        HighLogic.LoadedScene = GameScenes.EDITOR;

        // Two undos reach the one-part ship, after which nothing is left to undo. Redo restores
        // the second part.
        Assert.True(EditorUndoRedo.TryUndo());
        Assert.True(EditorUndoRedo.TryUndo());
        Assert.Single(EditorLogic.fetch.ship.parts);
        Assert.False(EditorUndoRedo.CanUndo);
        Assert.True(EditorUndoRedo.TryRedo());
        Assert.Equal(2, EditorLogic.fetch.ship.parts.Count);

        // An empty ShipConstruct as the oldest backup blocks undo and leaves the current ship
        // unchanged.
        ShipConstruction.backups[0] = new ConfigNode("ShipConstruct");
        Assert.False(EditorUndoRedo.CanUndo);
        Assert.False(EditorUndoRedo.TryUndo());
        Assert.Equal(2, EditorLogic.fetch.ship.parts.Count);
    }

    [Fact]
    public void ConnectionLayoutNeedsAConsistentTreeInsideTheShip()
    {
        // Builds a root → a → b chain, applies one change and asks ConnectionPartsValid whether
        // the list and the tree still agree.
        Func<Action<Part, Part, Part, List<Part>>, bool> valid = change =>
        {
            Part root = NewPart("root"), a = NewPart("a"), b = NewPart("b");
            Attach(a, root);
            Attach(b, a);
            var parts = new List<Part> { root, a, b };
            change(root, a, b, parts);
            return (bool)CallAddon("ConnectionPartsValid", parts, root);
        };
        Assert.True(valid((root, a, b, parts) => { }));
        // Rejected cases are a part listed twice, a null entry, parents outside the list, a
        // missing child entry, a duplicated child, a child listed under the wrong parent, a cycle,
        // and attach or surface nodes that point outside the ship.
        Assert.False(valid((root, a, b, parts) => parts.Add(b)));
        Assert.False(valid((root, a, b, parts) => parts.Add(null)));
        Assert.False(valid((root, a, b, parts) => root.parent = NewPart("outside")));
        Assert.False(valid((root, a, b, parts) => b.parent = NewPart("outside")));
        Assert.False(valid((root, a, b, parts) => a.children.Remove(b)));
        Assert.False(valid((root, a, b, parts) => a.children.Add(b)));
        Assert.False(valid((root, a, b, parts) => root.children.Add(b)));
        Assert.False(valid((root, a, b, parts) => { root.children.Remove(a); a.parent = b; b.children.Add(a); }));
        Assert.False(valid((root, a, b, parts) => b.srfAttachNode.attachedPart = NewPart("outside")));
        Assert.False(valid((root, a, b, parts) => a.attachNodes.Add(new AttachNode { id = "top", owner = a, attachedPart = NewPart("outside") })));
    }

    [Fact]
    public void RoboticAncestorsDecideTheLayoutAndCyclesAreCaught()
    {
        Part root = NewPart("root"), servo = NewPart("servo"), arm = NewPart("arm"), hand = NewPart("hand"), finger = NewPart("finger");
        // Only servo gets a ModuleRoboticServoHinge. InitializeModules registers it, so IsRobotic
        // is true for servo alone.
        servo.gameObject.AddComponent<ModuleRoboticServoHinge>();
        servo.InitializeModules();
        Attach(servo, root);
        Attach(arm, servo);
        Attach(hand, arm);
        Attach(finger, hand);
        Assert.True((bool)CallAddon("IsRobotic", servo));
        Assert.False((bool)CallAddon("IsRobotic", arm));

        var robotic = new HashSet<Part> { servo };
        // A part is not its own robotic parent: servo gets null while finger finds servo.
        Assert.Null(CallAddon("NearestRoboticParent", servo, robotic));
        Assert.Same(servo, CallAddon("NearestRoboticParent", finger, robotic));
        // GrandparentCrossesRobotics is true for arm and hand and false for finger. PartDepth
        // counts finger as 4 steps below the root.
        Assert.True((bool)CallAddon("GrandparentCrossesRobotics", arm, robotic));
        Assert.True((bool)CallAddon("GrandparentCrossesRobotics", hand, robotic));
        Assert.False((bool)CallAddon("GrandparentCrossesRobotics", finger, robotic));
        Assert.Equal(4, (int)CallAddon("PartDepth", finger));

        // Making root a child of finger closes a loop. NearestRoboticParent throws, and PartDepth
        // returns 5 instead of looping.
        root.parent = finger;
        Assert.Throws<InvalidOperationException>(() => CallAddon("NearestRoboticParent", root, new HashSet<Part>()));
        Assert.Equal(5, (int)CallAddon("PartDepth", root));
    }

    [Fact]
    public void CleanCopyDropsMarkerPartsAndTheirReferences()
    {
        // The marker parts are named CraftSettingsRulerMarker_2 and CraftSettingsReferenceImage_4,
        // and other parts refer to them by link, attN, sym and srfN.
        ConfigNode original = ConfigNode.Parse(
            "PART\n{\npart = pod_1\nlink = CraftSettingsRulerMarker_2\nlink = tank_3\nlink = tank_5\nattN = top,CraftSettingsRulerMarker_2\nattN = bottom,tank_3\n}\n" +
            "PART\n{\npart = CraftSettingsRulerMarker_2\nlink = CraftSettingsReferenceImage_4\n}\n" +
            "PART\n{\npart = tank_3\nsym = CraftSettingsReferenceImage_4\nsym = tank_5\nsrfN = srfAttach,CraftSettingsReferenceImage_4\n}\n" +
            "PART\n{\npart = CraftSettingsReferenceImage_4\n}\nPART\n{\npart = tank_5\nsym = tank_3\n}\n");
        string before = original.ToString();
        ConfigNode copy = StockCraftSaveFilter.CleanCopy(original);
        // The input is not changed. Links and sym entries to markers are dropped, and attachment
        // targets become "Null".
        Assert.Equal(before, original.ToString());
        Assert.Equal(new[] { "pod_1", "tank_3", "tank_5" }, copy.GetNodes("PART").Select(part => part.GetValue("part")));
        ConfigNode pod = copy.GetNodes("PART")[0], tank = copy.GetNodes("PART")[1];
        Assert.Equal(new[] { "tank_3", "tank_5" }, pod.GetValues("link"));
        Assert.Equal(new[] { "top,Null", "bottom,tank_3" }, pod.GetValues("attN"));
        Assert.Equal(new[] { "tank_5" }, tank.GetValues("sym"));
        Assert.Equal("srfAttach,Null", tank.GetValue("srfN"));

        ConfigNode plain = ConfigNode.Parse("PART\n{\npart = pod_1\n}\n");
        // A craft with no markers still comes back as a new node. A marker as the first part, or a
        // marker with a non-marker child, throws.
        Assert.NotSame(plain, StockCraftSaveFilter.CleanCopy(plain));
        Assert.Throws<InvalidOperationException>(() => StockCraftSaveFilter.CleanCopy(ConfigNode.Parse(
            "PART\n{\npart = CraftSettingsRulerMarker_1\n}\nPART\n{\npart = pod_2\n}\n")));
        Assert.Throws<InvalidOperationException>(() => StockCraftSaveFilter.CleanCopy(ConfigNode.Parse(
            "PART\n{\npart = pod_1\nlink = CraftSettingsRulerMarker_2\n}\nPART\n{\npart = CraftSettingsRulerMarker_2\nlink = tank_3\n}\nPART\n{\npart = tank_3\n}\n")));
    }

    [Fact]
    public void NotesLoadSaveAndRefuseInvalidText()
    {
        string path = Path.Combine(root, "PluginData", "notes.txt");
        // A missing notes file loads as "". Each Save overwrites the file with plain UTF-8 bytes
        // and leaves no other files in the folder. Saving null reads back as "".
        Assert.Equal("", CraftNotesStorage.Load(path));
        CraftNotesStorage.Save(path, "첫 메모\nline");
        CraftNotesStorage.Save(path, "두 번째");
        Assert.Equal("두 번째", CraftNotesStorage.Load(path));
        Assert.Equal(Encoding.UTF8.GetBytes("두 번째"), File.ReadAllBytes(path));
        Assert.Equal(new[] { path }, Directory.GetFiles(Path.GetDirectoryName(path)));
        CraftNotesStorage.Save(path, null);
        Assert.Equal("", CraftNotesStorage.Load(path));

        // These bytes make Load throw from the ArgumentException family. An empty path makes Save
        // throw ArgumentException.
        File.WriteAllBytes(path, new byte[] { 0x61, 0xFF, 0x62 });
        Assert.ThrowsAny<ArgumentException>(() => CraftNotesStorage.Load(path));
        Assert.Throws<ArgumentException>(() => CraftNotesStorage.Save("", "text"));
    }

    [Fact]
    public void FoldersResolveUnderTheGameRootAndTheSaveMustBeOneName()
    {
        string game = Path.GetFullPath(root);
        // Game, GameData and Flags ignore the save name. SPH and VAB resolve to
        // saves/<save>/Ships/<facility>.
        Assert.Equal(game, EditorFileActions.ResolveFolder(root, "career", EditorFolder.Game));
        Assert.Equal(Path.Combine(game, "GameData"), EditorFileActions.ResolveFolder(root, "career", EditorFolder.GameData));
        Assert.Equal(Path.Combine(game, "GameData", "Squad", "Flags"), EditorFileActions.ResolveFolder(root, "", EditorFolder.Flags));
        Assert.Equal(Path.Combine(game, "saves", "career", "Ships", "SPH"), EditorFileActions.ResolveFolder(root, "career", EditorFolder.SPH));
        Assert.Equal(Path.Combine(game, "saves", "career", "Ships", "VAB"), EditorFileActions.ResolveFolder(root, "career", EditorFolder.VAB));
        // For VAB the save name must be a single plain name. Empty, null, ".", "..", a name with a
        // separator and a name containing NUL all throw IOException.
        foreach (string save in new[] { "", null, ".", "..", "a/b", "a\0b" })
            Assert.Throws<IOException>(() => EditorFileActions.ResolveFolder(root, save, EditorFolder.VAB));
    }
}
