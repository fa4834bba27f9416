/*
 * Checks the reference-image helpers, the part-origin rules and the helper- and mod-part removal
 * of CraftSettings. Pure math and layout functions are called directly with worked values, while
 * removal and popup behaviour run on an EditorLogic that InEditor builds in a temp root folder.
 * Add wires each part into the editor's part list and parent/child links by hand, so snapshots,
 * detaching and restoring see a consistent craft. GUI tests use an OriginRow component that draws
 * the removal controls each frame, and Click presses its button and reads back the result labels.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using CraftSettings;
using UnityEngine;
using Xunit;

/// <summary>
/// Shares the "Engine" collection so that Host, HighLogic and EditorLogic statics are never changed
/// by two tests at once.
/// </summary>
[Collection("Engine")]
public class ReferenceTests
{
    /// <summary>
    /// StepWidth adds a step to a width. A NaN width falls back so that 2.5 results, an infinite
    /// step leaves the width at 3, and results clamp to [0.01, 10000]: 0.3 - 0.5 becomes 0.01, and
    /// 9999.8 + 0.5 becomes 10000.
    /// </summary>
    [Fact]
    public void WidthStepsFallBackOnNonFiniteInputAndStayInRange()
    {
        Assert.Equal(2.5f, ReferenceImageMath.StepWidth(2f, 0.5f));
        Assert.Equal(2.5f, ReferenceImageMath.StepWidth(float.NaN, 0.5f));
        Assert.Equal(3f, ReferenceImageMath.StepWidth(3f, float.PositiveInfinity));
        Assert.Equal(0.01f, ReferenceImageMath.StepWidth(0.3f, -0.5f));
        Assert.Equal(10000f, ReferenceImageMath.StepWidth(9999.8f, 0.5f));
    }

    /// <summary>
    /// Arguments are (width, turn, seconds). At a full turn the width doubles every half second: 2
    /// becomes 4. A turn of 7 counts as a full turn, -1 halves, and a negative time changes
    /// nothing. NaN falls back before growing to 4. Results clamp as well: 9000 grown to 36000
    /// gives 10000, and 0.02 shrunk to 0.005 gives 0.01.
    /// </summary>
    [Fact]
    public void TheWidthDialDoublesEveryHalfSecondAtFullTurn()
    {
        Assert.Equal(4f, ReferenceImageMath.NextWidth(2f, 1f, 0.5f), 4);
        Assert.Equal(4f, ReferenceImageMath.NextWidth(2f, 7f, 0.5f), 4);
        Assert.Equal(1f, ReferenceImageMath.NextWidth(2f, -1f, 0.5f), 4);
        Assert.Equal(2f, ReferenceImageMath.NextWidth(2f, 1f, -3f));
        Assert.Equal(4f, ReferenceImageMath.NextWidth(float.NaN, 1f, 0.5f), 4);
        Assert.Equal(10000f, ReferenceImageMath.NextWidth(9000f, 1f, 1f));
        Assert.Equal(0.01f, ReferenceImageMath.NextWidth(0.02f, -1f, 1f));
    }

    /// <summary>
    /// Clamp maps non-finite values to 1 and limits others to [0, 1]. DisplayOpacity never shows
    /// less than 0.1, so a near-invisible or negative opacity stays visible.
    /// </summary>
    [Fact]
    public void OpacityClampsNonFiniteToOneAndNeverDisplaysBelowTheFloor()
    {
        Assert.Equal(1f, ReferenceOpacityMath.Clamp(float.NaN));
        Assert.Equal(1f, ReferenceOpacityMath.Clamp(float.NegativeInfinity));
        Assert.Equal(0f, ReferenceOpacityMath.Clamp(-2f));
        Assert.Equal(1f, ReferenceOpacityMath.Clamp(3f));
        Assert.Equal(0.1f, ReferenceOpacityMath.DisplayOpacity(0.02f));
        Assert.Equal(0.1f, ReferenceOpacityMath.DisplayOpacity(-1f));
        Assert.Equal(0.6f, ReferenceOpacityMath.DisplayOpacity(0.6f));
    }

    /// <summary>
    /// For MASK at opacity 1 with cutoff 0.5, alpha 128 (about 0.502) becomes 255 and 127 becomes
    /// 0, with RGB untouched. At opacity 0.5 every alpha falls below the cutoff. OPAQUE makes all
    /// alpha 255, and BLEND leaves it as loaded.
    /// </summary>
    [Fact]
    public void PreparedTexturesGetHardAlphaOnlyForOpaqueAndMask()
    {
        Color32[] Pixels() => new[] { new Color32(10, 20, 30, 128), new Color32(1, 2, 3, 127), new Color32(4, 5, 6, 0) };
        var mask = Pixels();
        ReferenceOpacityMath.PrepareTexture(mask, "MASK", 1f, 0.5f);
        Assert.Equal(new byte[] { 255, 0, 0 }, mask.Select(c => c.a).ToArray());
        Assert.Equal(new byte[] { 10, 1, 4 }, mask.Select(c => c.r).ToArray());
        var faded = Pixels();
        ReferenceOpacityMath.PrepareTexture(faded, "MASK", 0.5f, 0.5f);
        Assert.Equal(new byte[] { 0, 0, 0 }, faded.Select(c => c.a).ToArray());
        var opaque = Pixels();
        ReferenceOpacityMath.PrepareTexture(opaque, "OPAQUE", 0f, 1f);
        Assert.All(opaque, c => Assert.Equal(255, c.a));
        var blend = Pixels();
        ReferenceOpacityMath.PrepareTexture(blend, "BLEND", 1f, 0.5f);
        Assert.Equal(new byte[] { 128, 127, 0 }, blend.Select(c => c.a).ToArray());
    }

    /// <summary>
    /// Once a MASK texture is prepared, its cutoff is already baked into the alpha, so the material
    /// uses 1. An unprepared mask applies the cutoff itself (0.2 gives 0, 0.6 gives 1). BLEND
    /// passes the opacity through, and AUTO with NaN falls back to 1.
    /// </summary>
    [Fact]
    public void MaterialAlphaIsNotAppliedTwiceToAPreparedMask()
    {
        Assert.Equal(1f, ReferenceOpacityMath.MaterialAlpha("OPAQUE", 0.2f, false, 0.5f));
        Assert.Equal(1f, ReferenceOpacityMath.MaterialAlpha("MASK", 0.2f, true, 0.5f));
        Assert.Equal(0f, ReferenceOpacityMath.MaterialAlpha("MASK", 0.2f, false, 0.5f));
        Assert.Equal(1f, ReferenceOpacityMath.MaterialAlpha("MASK", 0.6f, false, 0.5f));
        Assert.Equal(0.4f, ReferenceOpacityMath.MaterialAlpha("BLEND", 0.4f, true, 0.5f));
        Assert.Equal(1f, ReferenceOpacityMath.MaterialAlpha("AUTO", float.NaN, false, 0.5f));
    }

    /// <summary>
    /// The cases pair each Fade input set with a Cutout set so that, for the combinations shown,
    /// fading and alpha cutout are never both on. A NaN opacity does not turn fading on.
    /// </summary>
    [Fact]
    public void FadeAndCutoutNeverApplyTogether()
    {
        Assert.True(ReferenceOpacityMath.Fade(0.5f, false, "OPAQUE", false));
        Assert.False(ReferenceOpacityMath.Fade(1f, true, "OPAQUE", true));
        Assert.True(ReferenceOpacityMath.Fade(1f, true, "BLEND", false));
        Assert.True(ReferenceOpacityMath.Fade(1f, true, "AUTO", true));
        Assert.False(ReferenceOpacityMath.Fade(1f, false, "BLEND", true));
        Assert.False(ReferenceOpacityMath.Fade(float.NaN, false, "AUTO", true));
        Assert.True(ReferenceOpacityMath.Cutout(false, true, "MASK", false));
        Assert.True(ReferenceOpacityMath.Cutout(false, true, "AUTO", true));
        Assert.False(ReferenceOpacityMath.Cutout(false, true, "AUTO", false));
        Assert.False(ReferenceOpacityMath.Cutout(true, true, "MASK", true));
        Assert.False(ReferenceOpacityMath.Cutout(false, false, "MASK", true));
    }

    /// <summary>
    /// A 114-wide row at x 10 gives a 100-wide track at x 17, inset 7 on each side, half of a
    /// 14-wide thumb. The thumb's x runs from 10 at 0 to 110 at 1, values above 1 clamp, and at 0.5
    /// its centre sits on the track's midpoint.
    /// </summary>
    [Fact]
    public void SliderTrackIsInsetByHalfAThumbAndTheThumbSpansIt()
    {
        var row = new Rect(10f, 0f, 114f, 20f);
        Rect track = ReferenceSliderLayout.Track(row);
        Assert.Equal(new Rect(17f, 6f, 100f, 8f), track);
        Assert.Equal(new Rect(10f, 3f, 114f, 14f), ReferenceSliderLayout.Control(row));
        Assert.Equal(10f, ReferenceSliderLayout.Thumb(row, 0f).x);
        Assert.Equal(110f, ReferenceSliderLayout.Thumb(row, 1f).x);
        Assert.Equal(110f, ReferenceSliderLayout.Thumb(row, 4f).x);
        Assert.Equal(track.x + track.width * 0.5f, ReferenceSliderLayout.Thumb(row, 0.5f).center.x);
    }

    /// <summary>
    /// For a width of 228 the model layout right-aligns its buttons: slice undo at x 84, 28 wide,
    /// with redo 6 further, and the texture ending at 214. Image mode drops two rows (36 and 34)
    /// and has no slice buttons, and a 40-high message adds 46 including a 6 gap.
    /// </summary>
    [Fact]
    public void ThePropertiesLayoutRightAlignsTheModelButtonsAndAddsTheMessageHeight()
    {
        ReferencePropertyRects model = ReferenceWindowLayout.Properties(228f, 20f, true, 0f);
        Assert.Equal(84f, model.SliceUndo.x);
        Assert.Equal(28f, model.SliceUndo.width);
        Assert.Equal(14f + 200f, model.Texture.xMax);
        Assert.Equal(model.SliceUndo.xMax + 6f, model.SliceRedo.x);
        ReferencePropertyRects image = ReferenceWindowLayout.Properties(228f, 20f, false, 0f);
        Assert.Equal(0f, image.SliceUndo.width);
        Assert.Equal(model.Height - 36f - 34f, image.Height);
        ReferencePropertyRects message = ReferenceWindowLayout.Properties(228f, 20f, false, 40f);
        Assert.Equal(image.Height + 46f, message.Height);
        Assert.Equal(image.OpacityCard.yMax + 6f, message.Message.y);
    }

    /// <summary>
    /// Fits a window into a 1920x1080 screen. A 3000-wide window shrinks to 1904 and starts at x
    /// 16. A window whose y of 900 would overflow the bottom is moved up to 1080 - 300 = 780.
    /// </summary>
    [Fact]
    public void FitKeepsASixteenPixelMarginAndTheWholeWindowOnScreen()
    {
        Assert.Equal(new Rect(16f, 0f, 1904f, 500f), ReferenceWindowLayout.Fit(new Rect(5000f, -20f, 10f, 10f), 3000f, 500f, 1920f, 1080f));
        Assert.Equal(new Rect(100f, 780f, 300f, 300f), ReferenceWindowLayout.Fit(new Rect(100f, 900f, 10f, 10f), 300f, 300f, 1920f, 1080f));
    }

    /// <summary>
    /// Only a bare file name with an image extension resolves, into GameData/CraftHelper/image, and
    /// the extension's case is kept. Empty names, subfolders, parent steps and unsupported
    /// extensions raise IOException.
    /// </summary>
    [Fact]
    public void ImageNamesMustBeBareImageFileNames()
    {
        Assert.EndsWith(Path.Combine("GameData", "CraftHelper", "image", "plan.JPEG"), ImageFiles.Resolve("plan.JPEG"));
        Assert.Throws<IOException>(() => ImageFiles.Resolve(""));
        Assert.Throws<IOException>(() => ImageFiles.Resolve("sub/plan.png"));
        Assert.Throws<IOException>(() => ImageFiles.Resolve("../plan.png"));
        Assert.Throws<IOException>(() => ImageFiles.Resolve("plan.gif"));
    }

    /// <summary>
    /// Minimal tree node for TryCollect. A reference is always also a helper, and the constructor
    /// links the child into its parent's list.
    /// </summary>
    sealed class Node
    {
        public readonly string Name;
        public readonly bool Reference, Helper;
        public Node Parent;
        public readonly List<Node> Children = new List<Node>();
        public Node(string name, bool reference, bool helper, Node parent = null)
        {
            Name = name; Reference = reference; Helper = helper || reference; Parent = parent;
            if (parent != null) parent.Children.Add(this);
        }
    }

    /// <summary>
    /// The graph has a cycle (marker lists reference as a child), a null child, a null entry and a
    /// pin reachable only through its Parent link. Collection must still terminate and return
    /// exactly reference, marker and pin.
    /// </summary>
    [Fact]
    public void RemovalCollectsReferencesWithTheirHelperSubtreeAndRefusesRegularParts()
    {
        bool Collect(Node[] parts, out HashSet<Node> removal) =>
            ReferenceRemovalSafety.TryCollect(parts, n => n.Reference, n => n.Helper, n => n.Children, n => n.Parent, out removal);
        var root = new Node("root", false, false);
        var reference = new Node("reference", true, false, root);
        var marker = new Node("marker", false, true, reference);
        var linkedOnlyByParent = new Node("pin", false, true);
        linkedOnlyByParent.Parent = marker;
        reference.Children.Add(null);
        marker.Children.Add(reference);
        Assert.True(Collect(new[] { root, reference, marker, linkedOnlyByParent, null }, out HashSet<Node> removal));
        Assert.Equal(new[] { "marker", "pin", "reference" }, removal.Select(n => n.Name).OrderBy(n => n).ToArray());

        // A second reference carrying a regular tank makes collection fail, and the tank must not
        // end up in the removal set.
        var second = new Node("second", true, false, root);
        var tank = new Node("tank", false, false, second);
        Assert.False(Collect(new[] { root, reference, marker, second, tank }, out removal));
        Assert.DoesNotContain(tank, removal);
    }

    /// <summary>
    /// Matching ignores case and accepts the base name with "_digits", " (n)" or "(Clone)" after
    /// it. Any other extra letters fail, and null fails.
    /// </summary>
    [Fact]
    public void HelperPartNamesMatchTheirSuffixedForms()
    {
        Assert.True(PartOriginRules.IsCraftHelperName("CraftSettingsReferenceImage"));
        Assert.True(PartOriginRules.IsCraftHelperName("craftsettingsrulermarker_4012"));
        Assert.True(PartOriginRules.IsCraftHelperName("CraftSettingsRulerMarker (1)"));
        Assert.True(PartOriginRules.IsCraftHelperName("CraftSettingsReferenceImage(Clone)"));
        Assert.False(PartOriginRules.IsCraftHelperName("CraftSettingsReferenceImageX"));
        Assert.False(PartOriginRules.IsCraftHelperName(null));
    }

    /// <summary>
    /// Origin is read from the first folder after GameData, or from the path's first folder when
    /// there is no GameData. The stock folder gives Stock and the expansion folder gives Dlc, while
    /// a mod folder gives Mod even if a stock-named folder appears deeper. An empty path gives
    /// Unknown.
    /// </summary>
    [Fact]
    public void PartOriginIsReadFromTheFirstFolderUnderGameData()
    {
        Assert.Equal(PartOrigin.Stock, PartOriginRules.Classify("Squad/Parts/tank/part/fuelTank"));
        Assert.Equal(PartOrigin.Stock, PartOriginRules.Classify(@"C:\Game\GameData\Squad\Parts\tank.cfg"));
        Assert.Equal(PartOrigin.Dlc, PartOriginRules.Classify("GameData/SquadExpansion/Serenity/Parts/x.cfg"));
        Assert.Equal(PartOrigin.Mod, PartOriginRules.Classify("/ksp/GameData/MyMod/Squad/part.cfg"));
        Assert.Equal(PartOrigin.Unknown, PartOriginRules.Classify(""));
    }

    /// <summary>
    /// Parent arrays use -1 for the root. With parents [-1, 0, 1] and part 1 removed, part 2 is
    /// removed with it. In Parents, a kept part hangs from its nearest kept ancestor: with the root
    /// removed in [-1, 0, 0], part 2 reattaches to part 1. Mismatched lengths, a bad index and a
    /// cycle are refused.
    /// </summary>
    [Fact]
    public void RemovalSpreadsToDescendantsAndKeptPartsHangFromTheNearestKeptAncestor()
    {
        Assert.Equal(new[] { false, true, true }, PartOriginRules.ExpandRemoval(new[] { -1, 0, 1 }, new[] { false, true, false }));
        Assert.Equal(new[] { -1, -1, 0 }, PartOriginRules.Parents(new[] { -1, 0, 1 }, new[] { false, true, false }));
        Assert.Equal(new[] { -1, -1, 1 }, PartOriginRules.Parents(new[] { -1, 0, 0 }, new[] { true, false, false }));
        Assert.Equal(new[] { -1, -1 }, PartOriginRules.Parents(new[] { -1, 0 }, new[] { true, true }));
        Assert.Throws<ArgumentException>(() => PartOriginRules.ExpandRemoval(new[] { -1 }, new[] { false, false }));
        Assert.Throws<InvalidOperationException>(() => PartOriginRules.ExpandRemoval(new[] { 1, 0 }, new[] { false, false }));
        Assert.Throws<InvalidOperationException>(() => PartOriginRules.ExpandRemoval(new[] { 5 }, new[] { false }));
        Assert.Throws<InvalidOperationException>(() => PartOriginRules.Parents(new[] { -1, 2, 1, 1 }, new[] { false, true, true, false }));
    }

    /// <summary>
    /// Reads the editor's non-public rootPart field by reflection so tests can set the root
    /// directly without going through editor placement.
    /// </summary>
    static readonly FieldInfo RootField = typeof(EditorLogic).GetField("rootPart", BindingFlags.Instance | BindingFlags.NonPublic);

    /// <summary>
    /// Resets the host, points the application root at a fresh temp folder and enters the editor
    /// scene before handing a new EditorLogic to the test. The finally block undoes all of it and
    /// deletes the folder, so backups written during the test do not remain.
    /// </summary>
    static void InEditor(Action<EditorLogic> test)
    {
        string oldRoot = KSPUtil.ApplicationRootPath;
        string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        try
        {
            Host.Reset();
            KSPUtil.ApplicationRootPath = folder;
            HighLogic.LoadedScene = GameScenes.EDITOR;
            test(new GameObject("Editor").AddComponent<EditorLogic>());
        }
        finally
        {
            Host.Reset();
            HighLogic.LoadedScene = GameScenes.LOADING;
            EditorLogic.fetch = null;
            KSPUtil.ApplicationRootPath = oldRoot;
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }
    }

    /// <summary>
    /// craftID is the part count plus one, so ids are unique and nonzero. Each part sits one unit
    /// higher than the last, giving every part a distinct pose. A null parent makes the part the
    /// root. Otherwise the parent, child list, transform and surface attach node are all linked,
    /// because snapshots compare these links.
    /// </summary>
    static Part Add(EditorLogic editor, string name, Part parent, string url = "Squad/Parts/tank", string module = null, bool compound = false)
    {
        var go = new GameObject(name);
        Part part = compound ? go.AddComponent<CompoundPart>() : go.AddComponent<Part>();
        part.partInfo = new AvailablePart { name = name, partUrl = url };
        part.craftID = (uint)editor.ship.parts.Count + 1;
        if (module != null) part.AddModule(module);
        part.srfAttachNode = new AttachNode { id = "srfAttach", owner = part, nodeType = AttachNode.NodeType.Surface };
        part.transform.position = new Vector3(0f, editor.ship.parts.Count, 0f);
        if (parent == null) RootField.SetValue(editor, part);
        else
        {
            part.parent = part.potentialParent = parent;
            parent.children.Add(part);
            part.transform.SetParent(parent.transform, true);
            part.attachMode = AttachModes.SRF_ATTACH;
            part.srfAttachNode.attachedPart = parent;
            part.srfAttachNode.attachedPartId = parent.craftID;
        }
        editor.ship.parts.Add(part);
        return part;
    }

    /// <summary>
    /// Module names that turn a test part into a reference image or a ruler marker.
    /// </summary>
    const string Reference = "ModuleCraftReferenceImage", Marker = "ModuleCraftRulerMarker";

    /// <summary>
    /// The snapshot records poses, attach ids, child lists, part order and the scene. Changing any
    /// one of them makes RequireCurrent throw, and undoing the change makes it pass again, as the
    /// moves back and the double Reverse show.
    /// </summary>
    [Fact]
    public void TheRemovalSnapshotNoticesAnyLinkPoseOrContextChange()
    {
        InEditor(editor =>
        {
            Part root = Add(editor, "root", null), tank = Add(editor, "tank", root);
            var snapshot = new HelperRemovalSnapshot(editor);
            tank.transform.position += new Vector3(0.01f, 0f, 0f);
            Assert.Throws<InvalidOperationException>(() => snapshot.RequireCurrent());
            tank.transform.position -= new Vector3(0.01f, 0f, 0f);
            snapshot.RequireCurrent();
            tank.srfAttachNode.attachedPartId = 99;
            Assert.Throws<InvalidOperationException>(() => snapshot.RequireCurrent());
            tank.srfAttachNode.attachedPartId = root.craftID;
            root.children.Clear();
            Assert.Throws<InvalidOperationException>(() => snapshot.RequireCurrent());
            root.children.Add(tank);
            editor.ship.parts.Reverse();
            Assert.Throws<InvalidOperationException>(() => snapshot.RequireCurrent());
            editor.ship.parts.Reverse();
            snapshot.RequireCurrent();
            HighLogic.LoadedScene = GameScenes.FLIGHT;
            Assert.Throws<InvalidOperationException>(() => snapshot.RequireCurrent());
        });
    }

    /// <summary>
    /// Detach refuses the root, a regular part, and a reference whose child is a regular part that
    /// would be left without a parent. Afterwards the snapshot is still current, so a refused
    /// detach leaves the craft unchanged.
    /// </summary>
    [Fact]
    public void DetachRefusesTheRootRegularPartsAndOrphaningAKeptPart()
    {
        InEditor(editor =>
        {
            Part root = Add(editor, "root", null, module: Reference);
            Part tank = Add(editor, "tank", root);
            Part carrier = Add(editor, "carrier", root, module: Reference);
            Add(editor, "payload", carrier);
            var snapshot = new HelperRemovalSnapshot(editor);
            Assert.Throws<InvalidOperationException>(() => snapshot.Detach(new[] { root }, false));
            Assert.Throws<InvalidOperationException>(() => snapshot.Detach(new[] { tank }, false));
            Assert.Throws<InvalidOperationException>(() => snapshot.Detach(new[] { carrier }, false));
            snapshot.RequireCurrent();
        });
    }

    /// <summary>
    /// Detaching takes the helpers out of the part list, the root's children, the attach node, the
    /// parent and transform links, and deactivates the marker, and the returned snapshot matches
    /// this new state. A part added afterwards stays in place when TryRestore puts the helpers back
    /// at their old positions ahead of it.
    /// </summary>
    [Fact]
    public void DetachedHelpersLeaveTheCraftAndTryRestorePutsThemBackBeforeLaterParts()
    {
        InEditor(editor =>
        {
            Part root = Add(editor, "root", null), reference = Add(editor, "reference", root, module: Reference);
            Part marker = Add(editor, "marker", reference, module: Marker), tank = Add(editor, "tank", root);
            root.attachNodes.Add(new AttachNode { id = "top", owner = root, attachedPart = reference, attachedPartId = reference.craftID });
            var snapshot = new HelperRemovalSnapshot(editor);
            HelperRemovalSnapshot detached = snapshot.Detach(new[] { reference, marker }, false);
            Assert.Equal(new[] { root, tank }, editor.ship.parts);
            Assert.Equal(new[] { tank }, root.children);
            Assert.Null(root.attachNodes[0].attachedPart);
            Assert.Null(reference.parent);
            Assert.Null(reference.transform.parent);
            Assert.False(marker.gameObject.activeSelf);
            detached.RequireCurrent();

            Part late = Add(editor, "late", tank);
            Assert.True(snapshot.TryRestore());
            Assert.Equal(new[] { root, reference, marker, tank, late }, editor.ship.parts);
            Assert.Equal(new[] { reference, tank }, root.children);
            Assert.Equal(new[] { late }, tank.children);
            Assert.Same(reference, root.attachNodes[0].attachedPart);
            Assert.Same(reference.transform, marker.transform.parent);
            Assert.True(marker.gameObject.activeSelf);
        });
    }

    /// <summary>
    /// A reference may be deleted only when nothing depends on it. A regular child, a pinned marker
    /// or a strut targeting it blocks deletion. The craft root may itself be deletable, but once
    /// free is made the root, it no longer is.
    /// </summary>
    [Fact]
    public void AReferenceMayBeDeletedOnlyWithoutRegularPartsRootRoleStrutsOrPins()
    {
        InEditor(editor =>
        {
            Part root = Add(editor, "root", null);
            Part free = Add(editor, "free", root, module: Reference);
            Part loaded = Add(editor, "loaded", root, module: Reference);
            Add(editor, "tank", loaded);
            Part pinned = Add(editor, "pinned", root, module: Reference);
            Add(editor, "pin", pinned, module: Marker);
            Part braced = Add(editor, "braced", root, module: Reference);
            ((CompoundPart)Add(editor, "strut", root, compound: true)).target = braced;
            Assert.True(ReferenceImageController.CanDeleteReference(free));
            Assert.True(ReferenceImageController.CanDeleteReference(root));
            Assert.False(ReferenceImageController.CanDeleteReference(loaded));
            Assert.False(ReferenceImageController.CanDeleteReference(pinned));
            Assert.False(ReferenceImageController.CanDeleteReference(braced));
            RootField.SetValue(editor, free);
            Assert.False(ReferenceImageController.CanDeleteReference(free));
        });
    }

    /// <summary>
    /// A right-click on the same reference is ignored during the frame that opened the popup. After
    /// that frame it closes the popup once, and a click on another part never does. Once the pin
    /// button is pressed, which takes two frames to show its unpin tooltip, same-target clicks no
    /// longer close it.
    /// </summary>
    [Fact]
    public void ARightClickOnTheSameReferenceClosesItsPopupOnlyAfterTheOpeningFrameAndNeverWhenPinned()
    {
        InEditor(editor =>
        {
            Part root = Add(editor, "root", null), reference = Add(editor, "reference", root, module: Reference);
            var image = reference.FindModuleImplementing<ModuleCraftReferenceImage>();
            var controller = new GameObject("Tools").AddComponent<ReferenceImageController>();
            controller.OpenProperties(image);
            Assert.False(controller.DismissSameTarget(reference));
            Host.Frame();
            Assert.False(controller.DismissSameTarget(root));
            Assert.True(controller.DismissSameTarget(reference));
            Assert.False(controller.DismissSameTarget(reference));

            controller.OpenProperties(image);
            Host.Frame();
            GUIControlRecord pin = GUIHost.Find(L10n.Text("고정"));
            GUIHost.QueueMouseDown(pin.Center, 0);
            GUIHost.QueueMouseUp(pin.Center, 0);
            Host.Frame();
            Host.Frame();
            Assert.Equal(L10n.Text("고정 해제"), GUIHost.Find(L10n.Text("고정 해제")).Tooltip);
            Assert.False(controller.DismissSameTarget(reference));
        });
    }

    /// <summary>
    /// Draws the category icon and the result text each GUI frame so that Click can find and press
    /// the icon. Mods picks which origin category the icon stands for.
    /// </summary>
    sealed class OriginRow : MonoBehaviour
    {
        public bool Mods = true;
        void OnGUI()
        {
            var removal = GetComponent<PartRemovalController>();
            removal.DrawCategoryIcon(Mods);
            removal.DrawResult();
        }
    }

    static PartRemovalController OriginRows() => new GameObject("Vessel window").AddComponent<PartRemovalController>();

    /// <summary>
    /// Reuses the OriginRow if one is present. One frame draws the icon, the press is queued, and
    /// three frames let the click, the removal or restore, and the redraw run. It returns the label
    /// texts of the last frame joined by "|".
    /// </summary>
    static string Click(PartRemovalController removal, bool mods)
    {
        var row = removal.GetComponent<OriginRow>() ?? removal.gameObject.AddComponent<OriginRow>();
        row.Mods = mods;
        Host.Frame();
        GUIControlRecord icon = GUIHost.LastFrame.SelectMany(w => w.Controls).First(c => c.Kind == "Button");
        GUIHost.QueueMouseDown(icon.Center, 0);
        GUIHost.QueueMouseUp(icon.Center, 0);
        Host.Frame();
        Host.Frame();
        Host.Frame();
        return string.Join("|", GUIHost.LastFrame.SelectMany(w => w.Controls).Where(c => c.Kind == "Label").Select(c => c.Text));
    }

    /// <summary>
    /// Removing mods takes out the mod part and the stock part on it and temporarily hides the
    /// reference under the expansion part, and writes one BeforeModRemoval backup. Removing the
    /// other category then takes the expansion part. Each restore click brings back its own parts
    /// with their original parent, transform and child order, and the reference is unhidden only
    /// when its expansion parent returns.
    /// </summary>
    [Fact]
    public void RemovingModPartsHidesThemWithTheirSubtreeUntilRestored()
    {
        InEditor(editor =>
        {
            Part root = Add(editor, "root", null);
            Part mod = Add(editor, "mod", root, url: "MyMod/Parts/engine");
            Part stockOnMod = Add(editor, "stockOnMod", mod);
            Part dlc = Add(editor, "dlc", root, url: "SquadExpansion/Serenity/Parts/hinge");
            Part reference = Add(editor, "reference", dlc, url: "", module: Reference);
            var removal = OriginRows();

            Assert.Equal(L10n.Text("3개가 제거되었습니다."), Click(removal, true));
            Assert.Equal(new[] { root, dlc }, editor.ship.parts);
            Assert.Equal(new[] { dlc }, root.children);
            Assert.Empty(dlc.children);
            Assert.False(mod.gameObject.activeSelf);
            Assert.False(stockOnMod.gameObject.activeSelf);
            Assert.True(PartRemovalController.IsTemporarilyHidden(reference));
            Assert.Single(Directory.GetFiles(CraftBackup.BackupFolder, "*BeforeModRemoval*"));

            Assert.Equal(L10n.Text("1개가 제거되었습니다."), Click(removal, false));
            Assert.Equal(new[] { root }, editor.ship.parts);

            Assert.Equal(L10n.Text("2개가 복구되었습니다."), Click(removal, true));
            Assert.Equal(new HashSet<Part> { root, mod, stockOnMod }, new HashSet<Part>(editor.ship.parts));
            Assert.True(PartRemovalController.IsTemporarilyHidden(reference));
            Assert.Equal(L10n.Text("2개가 복구되었습니다."), Click(removal, false));
            Assert.Equal(new HashSet<Part> { root, mod, stockOnMod, dlc, reference }, new HashSet<Part>(editor.ship.parts));
            Assert.Same(mod, stockOnMod.parent);
            Assert.Equal(new[] { mod, dlc }, root.children);
            Assert.True(stockOnMod.gameObject.activeSelf);
            Assert.Same(stockOnMod.transform.parent, mod.transform);
            Assert.False(PartRemovalController.IsTemporarilyHidden(reference));
        });
    }

    /// <summary>
    /// A craft with no parts of the other category reports 0 removed and is left alone. Removing a
    /// mod root empties the craft and clears the root, while HasCraftOrRestore stays true so the
    /// next click can restore the root and its tank.
    /// </summary>
    [Fact]
    public void RemovingAModRootHidesTheWholeCraftAndACraftWithoutModPartsIsLeftAlone()
    {
        InEditor(editor =>
        {
            Part root = Add(editor, "root", null, url: "MyMod/Parts/pod");
            Part tank = Add(editor, "tank", root);
            var removal = OriginRows();
            Assert.Equal(L10n.Text("0개가 제거되었습니다."), Click(removal, false));
            Assert.Equal(new[] { root, tank }, editor.ship.parts);

            Assert.Equal(L10n.Text("2개가 제거되었습니다."), Click(removal, true));
            Assert.Empty(editor.ship.parts);
            Assert.Null(EditorLogic.RootPart);
            Assert.True(removal.HasCraftOrRestore);
            Click(removal, true);
            Assert.Same(root, EditorLogic.RootPart);
            Assert.Equal(new[] { root, tank }, editor.ship.parts);
        });
    }

    /// <summary>
    /// A kept strut targeting a mod part blocks the removal. No result label is shown, but the
    /// backup has already been written, and the parts, parent link, active state and hidden state
    /// stay as they were.
    /// </summary>
    [Fact]
    public void AKeptStrutOnAModPartBlocksRemovalAndLeavesTheCraftUntouched()
    {
        InEditor(editor =>
        {
            Part root = Add(editor, "root", null);
            Part mod = Add(editor, "mod", root, url: "MyMod/Parts/wing");
            Part strut = Add(editor, "strut", root, compound: true);
            ((CompoundPart)strut).target = mod;
            var removal = OriginRows();
            Assert.Equal("", Click(removal, true));
            Assert.Single(Directory.GetFiles(CraftBackup.BackupFolder, "*BeforeModRemoval*"));
            Assert.Equal(new[] { root, mod, strut }, editor.ship.parts);
            Assert.Same(root, mod.parent);
            Assert.True(mod.gameObject.activeSelf);
            Assert.False(PartRemovalController.IsTemporarilyHidden(mod));
        });
    }
}
