/*
 * Tests the hover tooltip state and how it is fitted on screen, the thumbnail request queue, the
 * part thumbnail cache, and the export of three preview views as PNG files. The tooltip and queue
 * tests pass frame numbers in directly. The thumbnail and export tests build real meshes, render
 * textures and files. Tests that redirect KSPUtil.ApplicationRootPath or RenderTexture.active put
 * the old value back in finally and delete their temporary root, so other tests in the Engine
 * collection see unchanged global state.
 */
using System;
using System.IO;
using System.Linq;
using CraftSettings;
using UnityEngine;
using Xunit;

[Collection("Engine")]
public class ThemeTests
{
    /// <summary>
    /// Within frame 5 the offer with the larger last argument wins: "target" at 10 beats the offers
    /// at 0 made before and after it, and the empty label offered at 10 is not the one kept. Frame
    /// 6 starts over, so its offer at 0 replaces "target". ClearSource only removes a label offered
    /// under the same last argument: 10 leaves "next frame", which came from 0, and 0 clears it.
    /// </summary>
    [Fact]
    public void TooltipKeepsTheHighestOfferOfAFrameAndANewFrameReplacesIt()
    {
        var state = new IconTooltipState();
        Assert.False(state.Visible(0, Vector2.zero));
        state.Offer(5, "window", new Vector2(1, 1), 0);
        state.Offer(5, "", new Vector2(2, 2), 10);
        state.Offer(5, "target", new Vector2(3, 3), 10);
        state.Offer(5, "window again", new Vector2(4, 4), 0);
        Assert.Equal("target", state.Label);
        state.Offer(6, "next frame", new Vector2(5, 5), 0);
        Assert.Equal("next frame", state.Label);
        state.ClearSource(10);
        Assert.Equal("next frame", state.Label);
        state.ClearSource(0);
        Assert.Null(state.Label);
    }

    /// <summary>
    /// The second vector is the pointer position stored with the offer. The label stays visible on
    /// its own frame and on the next one after a drift of 0.005. It is hidden two frames later, on
    /// a frame before the offer, and after a one-pixel move.
    /// </summary>
    [Fact]
    public void TooltipShowsForOneFrameOfLagWhileThePointerStaysPut()
    {
        var state = new IconTooltipState();
        state.Offer(5, "label", new Vector2(100, 100), new Vector2(86, 86), 5);
        Assert.True(state.Visible(5, new Vector2(86, 86)));
        Assert.True(state.Visible(6, new Vector2(86.005f, 86)));
        Assert.False(state.Visible(7, new Vector2(86, 86)));
        Assert.False(state.Visible(4, new Vector2(86, 86)));
        Assert.False(state.Visible(6, new Vector2(87, 86)));
    }

    /// <summary>
    /// Fit keeps two pixels clear of every edge. A 900-wide label on an 800-wide screen shrinks to
    /// 800 − 4 = 796 at x 2. A label at (790, 590) is pulled back to 800 − 2 − 100 = 698 and 600 −
    /// 2 − 20 = 578, and negative positions clamp to 2.
    /// </summary>
    [Fact]
    public void TooltipIsFittedInsideTheScreenWithATwoPixelMargin()
    {
        Assert.Equal(new Rect(2f, 50f, 796f, 20f), IconTooltipUi.Fit(new Vector2(300f, 50f), 900f, 20f, 800f, 600f));
        Assert.Equal(new Rect(698f, 578f, 100f, 20f), IconTooltipUi.Fit(new Vector2(790f, 590f), 100f, 20f, 800f, 600f));
        Assert.Equal(new Rect(2f, 2f, 100f, 20f), IconTooltipUi.Fit(new Vector2(-10f, -10f), 100f, 20f, 800f, 600f));
    }

    /// <summary>
    /// At frame 100, "b" touched at 99 survives while "x" touched at 98 is dropped. "a" is returned
    /// before "b" even though it was touched later, so touching a key again keeps its place from
    /// the first request. Removing an unknown key is ignored, and Take reports false with a null
    /// key once nothing is left.
    /// </summary>
    [Fact]
    public void ThumbnailRequestsComeOldestFirstAndStaleOnesAreDropped()
    {
        var requests = new CraftThumbnailRequests();
        requests.Touch("a", 98);
        requests.Touch("b", 99);
        requests.Touch("x", 98);
        requests.Touch("a", 100);
        requests.Touch("gone", 100);
        requests.Remove("gone");
        requests.Remove("unknown");
        Assert.True(requests.Take(100, out string key));
        Assert.Equal("a", key);
        Assert.True(requests.Take(100, out key));
        Assert.Equal("b", key);
        Assert.False(requests.Take(100, out key));
        Assert.Null(key);
        requests.Touch("c", 100);
        requests.Clear();
        Assert.False(requests.Take(100, out key));
    }

    /// <summary>
    /// Get returns null until a Tick has rendered that key, and each Tick renders one pending part
    /// in the order the parts were asked for. After 63 more keys are requested, b, which was used
    /// after a, is kept and a has been evicted as the least recently used.
    /// </summary>
    [Fact]
    public void PartThumbnailsRenderOnePerTickInRequestOrderAndEvictTheLeastRecent()
    {
        AvailablePart IconPart(string name)
        {
            var icon = new GameObject(name + " icon");
            var model = new GameObject("model");
            model.transform.SetParent(icon.transform, false);
            var mesh = new Mesh { vertices = new[] { Vector3.zero, Vector3.right, Vector3.up }, triangles = new[] { 0, 1, 2 } };
            model.AddComponent<MeshFilter>().sharedMesh = mesh;
            model.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("KSP/Diffuse"));
            icon.SetActive(false);
            return new AvailablePart { name = name, iconPrefab = icon };
        }

        using (var thumbnails = new CraftPartThumbnails())
        {
            AvailablePart a = IconPart("a"), b = IconPart("b");
            Assert.Null(thumbnails.Get("a", a, null));
            Assert.Null(thumbnails.Get("b", b, null));
            thumbnails.Tick();
            Texture first = thumbnails.Get("a", a, null);
            Assert.NotNull(first);
            Assert.Equal(128, first.width);
            Assert.Null(thumbnails.Get("b", b, null));
            thumbnails.Tick();
            Assert.NotNull(thumbnails.Get("b", b, null));

            for (int i = 0; i < 63; i++) thumbnails.Get("c" + i, null, null);
            Assert.NotNull(thumbnails.Get("b", b, null));
            Assert.Null(thumbnails.Get("a", a, null));
        }
    }

    /// <summary>
    /// Export must leave RenderTexture.active pointing at "other", as it found it. Each file goes
    /// into CraftBackup.ImageFolder under the redirected root. Its name is the craft name with "/"
    /// and ":" turned into "_", then one stamp shared by all three files, then Front, Side or Top
    /// in that order. The content check reads the fixed eight-byte signature and the IHDR chunk
    /// type at offset 12. The folder must hold exactly these three files.
    /// </summary>
    [Fact]
    public void ExportWritesThreeRealPngsNamedAfterTheCraft()
    {
        string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        string oldRoot = KSPUtil.ApplicationRootPath;
        RenderTexture previous = RenderTexture.active;
        var views = Enumerable.Range(0, 3).Select(i => new RenderTexture(8, 4, 24)).ToArray();
        var other = new RenderTexture(2, 2, 0);
        try
        {
            KSPUtil.ApplicationRootPath = root;
            foreach (RenderTexture view in views) Assert.True(view.Create());
            RenderTexture.active = other;
            string[] paths = VesselPreviewPng.Export(views, "My/Craft:1");
            Assert.Same(other, RenderTexture.active);
            Assert.Equal(3, paths.Length);
            string[] directions = { "Front", "Side", "Top" };
            string stamp = null;
            for (int i = 0; i < 3; i++)
            {
                Assert.Equal(CraftBackup.ImageFolder, Path.GetDirectoryName(paths[i]));
                var name = System.Text.RegularExpressions.Regex.Match(Path.GetFileName(paths[i]), @"^My_Craft_1_(\d{8}_\d{6}_\d{3}_[0-9a-f]{8})_" + directions[i] + @"\.png$");
                Assert.True(name.Success, paths[i]);
                Assert.Equal(stamp ?? name.Groups[1].Value, name.Groups[1].Value);
                stamp = name.Groups[1].Value;
                byte[] bytes = File.ReadAllBytes(paths[i]);
                Assert.Equal(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, bytes.Take(8).ToArray());
                Assert.Equal("IHDR", System.Text.Encoding.ASCII.GetString(bytes, 12, 4));
            }
            Assert.Equal(paths.OrderBy(p => p), Directory.GetFiles(CraftBackup.ImageFolder).OrderBy(p => p));
        }
        finally
        {
            RenderTexture.active = previous;
            KSPUtil.ApplicationRootPath = oldRoot;
            if (Directory.Exists(root)) Directory.Delete(root, true);
        }
    }

    /// <summary>
    /// The third view was never created, so Export throws InvalidOperationException, and it throws
    /// the same for only two views; either way the redirected root is never created.
    /// </summary>
    [Fact]
    public void ExportOfAViewNotYetRenderedWritesNothing()
    {
        string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        string oldRoot = KSPUtil.ApplicationRootPath;
        try
        {
            KSPUtil.ApplicationRootPath = root;
            var views = Enumerable.Range(0, 3).Select(i => new RenderTexture(8, 4, 24)).ToArray();
            views[0].Create();
            views[1].Create();
            Assert.Throws<InvalidOperationException>(() => VesselPreviewPng.Export(views, "Craft"));
            Assert.Throws<InvalidOperationException>(() => VesselPreviewPng.Export(views.Take(2).ToArray(), "Craft"));
            Assert.False(Directory.Exists(root));
        }
        finally
        {
            KSPUtil.ApplicationRootPath = oldRoot;
            if (Directory.Exists(root)) Directory.Delete(root, true);
        }
    }

    /// <summary>
    /// Every frame is checked before anything is written. A zero-filled buffer, a changed signature
    /// byte, a changed byte at offset 12, a null frame, or only two frames all throw
    /// InvalidDataException and leave the folder uncreated. An empty craft name falls back to an
    /// "Untitled_" prefix.
    /// </summary>
    [Fact]
    public void AnyFrameThatIsNotAPngStopsTheWriteBeforeAFileIsMade()
    {
        byte[] Png() { return new Texture2D(2, 2, TextureFormat.RGB24, false).EncodeToPNG(); }
        string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        try
        {
            byte[] noHeader = Png();
            noHeader[12] = (byte)'X';
            byte[] wrongSignature = Png();
            wrongSignature[1] = 0;
            foreach (byte[] bad in new[] { new byte[20], wrongSignature, noHeader, null })
                Assert.Throws<InvalidDataException>(() => VesselPreviewPng.WriteFiles(folder, "Craft", new[] { Png(), Png(), bad }));
            Assert.Throws<InvalidDataException>(() => VesselPreviewPng.WriteFiles(folder, "Craft", new[] { Png(), Png() }));
            Assert.False(Directory.Exists(folder));

            string[] written = VesselPreviewPng.WriteFiles(folder, "", new[] { Png(), Png(), Png() });
            Assert.StartsWith("Untitled_", Path.GetFileName(written[0]));
            Assert.Equal(3, Directory.GetFiles(folder).Length);
        }
        finally { if (Directory.Exists(folder)) Directory.Delete(folder, true); }
    }
}
