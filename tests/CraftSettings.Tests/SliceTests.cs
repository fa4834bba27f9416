/*
 * Tests the slicing code through its pure parts. These are validating and serializing cut
 * operations, applying and replaying cuts on small meshes, and an immutable text undo history.
 * They also include plane sections through an indexed mesh with per-slot caching and work caps,
 * clipping to the camera's depth range, preview rectangles, axis labels and the tool's state. The
 * fixtures are tiny so that the expected numbers can be worked out by hand: a 2 x 1 rectangle of
 * area 2 and a unit cube of twelve triangles. Area and Length sum the triangle areas and segment
 * lengths of the results.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using CraftSettings;
using UnityEngine;
using Xunit;

public class SliceTests
{
    static readonly Vector3 X = new Vector3(1f, 0f, 0f);

    // A 2 x 1 rectangle in the XY plane, one triangle per material group, with u = x / 2.
    static SliceMeshData Rectangle() => new SliceMeshData(
        new[] { new Vector3(0f, 0f, 0f), new Vector3(2f, 0f, 0f), new Vector3(2f, 1f, 0f), new Vector3(0f, 1f, 0f) },
        Enumerable.Repeat(new Vector3(0f, 0f, 1f), 4).ToArray(),
        new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f) },
        new List<int[]> { new[] { 0, 1, 2 }, new[] { 0, 2, 3 } });

    static double Area(SliceMeshData mesh)
    {
        double area = 0;
        foreach (int[] group in mesh.groups)
            for (int i = 0; i < group.Length; i += 3)
            {
                Vector3 a = mesh.vertices[group[i]], b = mesh.vertices[group[i + 1]], c = mesh.vertices[group[i + 2]];
                // Half the length of the cross product of two edges is the triangle's area; the
                // rectangle's two triangles give 1 + 1 = 2.
                area += Vector3.Cross(b - a, c - a).magnitude / 2;
            }
        return area;
    }

    [Fact]
    public void ValidateScalesTheNormalToUnitLengthWithItsOffsetsAndIsIdempotent()
    {
        // The normal (0,0,2) has length 2, so it becomes (0,0,1) and both offsets are divided by
        // 2: 4 becomes 2 and 6 becomes 3. Validating the result again changes nothing.
        SliceOperation band = ReferenceSliceMath.Validate(new SliceOperation(2, new Vector3(0f, 0f, 2f), 4f, 6f));
        Assert.Equal(new Vector3(0f, 0f, 1f), band.normal);
        Assert.Equal(2f, band.first);
        Assert.Equal(3f, band.second);
        Assert.Equal(band, ReferenceSliceMath.Validate(band));
        // A second normal is scaled with its own offset: (0,3,0) with 6 becomes (0,1,0) with 2.
        SliceOperation tilted = ReferenceSliceMath.Validate(new SliceOperation(2, X, 1f, new Vector3(0f, 3f, 0f), 6f));
        Assert.Equal(new Vector3(0f, 1f, 0f), tilted.secondNormal);
        Assert.Equal(2f, tilted.second);
    }

    [Fact]
    public void ValidateRejectsBadModesNonFiniteValuesZeroNormalsAndEmptyBands()
    {
        // Only modes 0, 1 and 2 are valid; NaN or infinite values, a zero normal and bands that
        // leave no width between their planes are refused.
        Assert.Throws<ArgumentException>(() => ReferenceSliceMath.Validate(new SliceOperation(3, X, 0f, 0f)));
        Assert.Throws<ArgumentException>(() => ReferenceSliceMath.Validate(new SliceOperation(-1, X, 0f, 0f)));
        Assert.Throws<ArgumentException>(() => ReferenceSliceMath.Validate(new SliceOperation(0, new Vector3(float.NaN, 0f, 0f), 0f, 0f)));
        Assert.Throws<ArgumentException>(() => ReferenceSliceMath.Validate(new SliceOperation(0, X, float.PositiveInfinity, 0f)));
        Assert.Throws<ArgumentException>(() => ReferenceSliceMath.Validate(new SliceOperation(0, Vector3.zero, 0f, 0f)));
        Assert.Throws<ArgumentException>(() => ReferenceSliceMath.Validate(new SliceOperation(2, X, 1f, 1f)));
        Assert.Throws<ArgumentException>(() => ReferenceSliceMath.Validate(new SliceOperation(2, X, 1f, new Vector3(2f, 0f, 0f), 1f)));
    }

    [Fact]
    public void BandBoundariesAreOrderedAndASecondNormalIsKeptOnlyWhenReallyTilted()
    {
        // With one shared normal the band offsets are sorted, so 3 and 1 become 1 and 3.
        SliceOperation reversed = ReferenceSliceMath.Validate(new SliceOperation(2, X, 3f, 1f));
        Assert.Equal(1f, reversed.first);
        Assert.Equal(3f, reversed.second);
        // A second normal parallel to the first is dropped to zero after its offset is rescaled (6
        // / 2 = 3), and a one-sided cut never keeps a second normal.
        SliceOperation sameNormal = ReferenceSliceMath.Validate(new SliceOperation(2, X, 1f, new Vector3(2f, 0f, 0f), 6f));
        Assert.Equal(Vector3.zero, sameNormal.secondNormal);
        Assert.Equal(3f, sameNormal.second);
        SliceOperation oneSide = ReferenceSliceMath.Validate(new SliceOperation(0, X, 1f, new Vector3(0f, 1f, 0f), 6f));
        Assert.Equal(Vector3.zero, oneSide.secondNormal);
        // Offsets along two different normals can't be compared, so a tilted band keeps them in
        // the given order.
        SliceOperation tiltedBackwards = ReferenceSliceMath.Validate(new SliceOperation(2, X, 3f, new Vector3(0f, 1f, 0f), 1f));
        Assert.Equal(3f, tiltedBackwards.first);
        Assert.Equal(1f, tiltedBackwards.second);
    }

    [Fact]
    public void HistoryTextRoundTripsWithSixOrNineInvariantFields()
    {
        CultureInfo culture = Thread.CurrentThread.CurrentCulture;
        try
        {
            // Under de-DE the default decimal separator is a comma, so equal text here shows that
            // Serialize and Parse use the invariant culture.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            var operations = new[] {
                new SliceOperation(0, new Vector3(0f, 0f, 1f), 0.5f, 0f),
                new SliceOperation(2, X, 1f / 3f, new Vector3(0f, 1f, 0f), 1.5f)
            };
            string text = ReferenceSliceMath.Serialize(operations);
            // Fields are mode, normal x y z, first and second, plus second normal x y z when it is
            // tilted; cuts are joined with '|'. The "R" format lets 1/3 parse back to the same
            // float.
            Assert.Equal("0,0,0,1,0.5,0|2,1,0,0," + (1f / 3f).ToString("R", CultureInfo.InvariantCulture) + ",1.5,0,1,0", text);
            List<SliceOperation> parsed = ReferenceSliceMath.Parse(text);
            Assert.Equal(operations, parsed);
            Assert.Equal(text, ReferenceSliceMath.Serialize(parsed));
            Assert.Empty(ReferenceSliceMath.Parse(null));
        }
        finally { Thread.CurrentThread.CurrentCulture = culture; }
    }

    [Fact]
    public void ParseRejectsMalformedOversizedOrOverlongHistories()
    {
        // Refused: an empty cut between two pipes, five or seven fields, NaN, a non-numeric mode
        // and a text made overlong by padding one number.
        Assert.Throws<ArgumentException>(() => ReferenceSliceMath.Parse("0,0,0,1,0.5,0||0,0,0,1,0.5,0"));
        Assert.Throws<ArgumentException>(() => ReferenceSliceMath.Parse("0,0,0,1,0.5"));
        Assert.Throws<ArgumentException>(() => ReferenceSliceMath.Parse("0,0,0,1,0.5,0,1"));
        Assert.Throws<ArgumentException>(() => ReferenceSliceMath.Parse("0,0,0,1,NaN,0"));
        Assert.Throws<ArgumentException>(() => ReferenceSliceMath.Parse("x,0,0,1,0.5,0"));
        Assert.Throws<ArgumentException>(() => ReferenceSliceMath.Parse("0,0,0,1,0.5," + new string('0', 32760)));
        string cut = "0,0,0,1,0.5,0";
        // 128 cuts is the most that Parse accepts, and Serialize refuses 129 as well.
        Assert.Equal(128, ReferenceSliceMath.Parse(string.Join("|", Enumerable.Repeat(cut, 128))).Count);
        Assert.Throws<ArgumentException>(() => ReferenceSliceMath.Parse(string.Join("|", Enumerable.Repeat(cut, 129))));
        Assert.Throws<ArgumentException>(() => ReferenceSliceMath.Serialize(Enumerable.Repeat(new SliceOperation(0, X, 0f, 0f), 129)));
    }

    [Fact]
    public void OneSidedCutsKeepTheirHalfSpaceWithInterpolatedAttributes()
    {
        // Mode 0 with normal +x and offset 1 keeps x <= 1, half the rectangle, so the area is 1.
        // New vertices on the cut carry u = x / 2, which shows that the attributes are
        // interpolated.
        SliceMeshData left = ReferenceSliceMath.Apply(Rectangle(), new SliceOperation(0, X, 1f, 0f));
        Assert.Equal(1.0, Area(left), 5);
        Assert.Equal(2, left.groups.Count);
        Assert.All(left.vertices, v => Assert.True(v.x <= 1f + 1e-6f));
        for (int i = 0; i < left.vertices.Length; i++) Assert.Equal(left.vertices[i].x / 2f, left.uv[i].x, 5);
        Assert.Equal(left.vertices.Length, left.normals.Length);

        // (-2,0,0) with -2 normalizes to -x = -1; mode 1 keeps the side where -x >= -1, that is x
        // <= 1 again.
        SliceMeshData right = ReferenceSliceMath.Apply(Rectangle(), new SliceOperation(1, new Vector3(-2f, 0f, 0f), -2f, 0f));
        Assert.Equal(1.0, Area(right), 5);
        Assert.All(right.vertices, v => Assert.True(v.x <= 1f + 1e-6f));

        // Keeping x <= 0 leaves only the rectangle's left edge, so no vertex survives, yet both
        // groups remain as empty arrays.
        SliceMeshData edge = ReferenceSliceMath.Apply(Rectangle(), new SliceOperation(0, X, 0f, 0f));
        Assert.Empty(edge.vertices);
        Assert.Equal(new[] { 0, 0 }, edge.groups.Select(g => g.Length).ToArray());
    }

    [Fact]
    public void ABandCutKeepsBothOuterSidesAndATiltedBandEmitsNothingTwice()
    {
        // The band removes 0.5 < x < 1.5 and keeps both outer strips: 0.5 + 0.5 = 1.
        SliceMeshData band = ReferenceSliceMath.Apply(Rectangle(), new SliceOperation(2, X, 0.5f, 1.5f));
        Assert.Equal(1.0, Area(band), 5);
        Assert.Contains(band.vertices, v => v.x < 0.5f);
        Assert.Contains(band.vertices, v => v.x > 1.5f);
        Assert.DoesNotContain(band.vertices, v => v.x > 0.5f + 1e-5f && v.x < 1.5f - 1e-5f);

        // Kept: x <= 1, plus x + y >= 1.5 beyond x = 1; the part of x + y >= 1.5 with x <= 1 must not come twice.
        SliceMeshData tilted = ReferenceSliceMath.Apply(Rectangle(),
            new SliceOperation(2, X, 1f, new Vector3(1f, 1f, 0f), 1.5f));
        // 1 for x <= 1, plus 0.375 where x runs from 1 to 1.5 and 0.5 where it runs from 1.5 to 2,
        // gives 1.875. Counting the overlap with x <= 1 (0.125) a second time would give 2.0.
        Assert.Equal(1.875, Area(tilted), 4);
    }

    [Fact]
    public void ReplayAppliesCutsInOrderAndAnEmptyHistoryGivesADeepCopy()
    {
        var source = Rectangle();
        var cuts = new[] { new SliceOperation(0, X, 1.5f, 0f), new SliceOperation(1, X, 0.5f, 0f) };
        // Keeping x <= 1.5 and then x >= 0.5 leaves the strip 0.5 to 1.5, with area 1, and matches
        // two nested Apply calls vertex for vertex.
        SliceMeshData replayed = ReferenceSliceMath.Replay(source, cuts);
        Assert.Equal(1.0, Area(replayed), 5);
        Assert.Equal(ReferenceSliceMath.Apply(ReferenceSliceMath.Apply(source, cuts[0]), cuts[1]).vertices, replayed.vertices);

        // With no cuts, Replay still returns new arrays, and writing into the copy leaves the
        // source unchanged.
        SliceMeshData copy = ReferenceSliceMath.Replay(source, new SliceOperation[0]);
        Assert.NotSame(source.vertices, copy.vertices);
        Assert.NotSame(source.groups[0], copy.groups[0]);
        copy.vertices[0] = new Vector3(9f, 9f, 9f);
        Assert.Equal(Vector3.zero, source.vertices[0]);

        // Null normals and UVs come back as empty arrays, both from a copy and from a cut.
        var bare = new SliceMeshData(source.vertices, null, null, source.groups);
        Assert.Empty(ReferenceSliceMath.Replay(bare, new SliceOperation[0]).normals);
        SliceMeshData cutBare = ReferenceSliceMath.Apply(bare, cuts[0]);
        Assert.Empty(cutBare.normals);
        Assert.Empty(cutBare.uv);
    }

    [Fact]
    public void MalformedMeshesAreRejectedBeforeCutting()
    {
        var cut = new SliceOperation(0, X, 1f, 0f);
        SliceMeshData Broken(Action<SliceMeshData> change) { var mesh = Rectangle(); change(mesh); return mesh; }
        // Every attribute array must match the vertex count, each index must be in range, groups
        // must hold whole triangles, and positions must be finite; more than 3,000,000 vertices is
        // refused even with no cuts.
        Assert.Throws<ArgumentException>(() => ReferenceSliceMath.Apply(Broken(m => m.uv = new Vector2[3]), cut));
        Assert.Throws<ArgumentException>(() => ReferenceSliceMath.Apply(Broken(m => m.normals = new Vector3[5]), cut));
        Assert.Throws<ArgumentException>(() => ReferenceSliceMath.Apply(Broken(m => m.groups[0] = new[] { 0, 1, 4 }), cut));
        Assert.Throws<ArgumentException>(() => ReferenceSliceMath.Apply(Broken(m => m.groups[0] = new[] { 0, 1 }), cut));
        Assert.Throws<ArgumentException>(() => ReferenceSliceMath.Apply(Broken(m => m.vertices[1] = new Vector3(float.NaN, 0f, 0f)), cut));
        Assert.Throws<ArgumentException>(() => ReferenceSliceMath.Replay(new SliceMeshData { vertices = new Vector3[3000001] }, new SliceOperation[0]));
    }

    [Fact]
    public void HistoryKeepsTheGivenTextAndUndoRedoAndRejoinAreSteps()
    {
        // The trailing zero in 0.50 shows that the history stores text as given, without reparsing
        // it. Count 2 is the empty start state plus this one, and pushing the current text returns
        // the same instance.
        const string stored = "0,0,0,1,0.50,0";
        var history = ReferenceSliceHistory.FromCurrent(stored);
        Assert.Equal(stored, history.Current);
        Assert.Equal(2, history.Count);
        Assert.Same(history, history.Push(stored));

        var cut = history.Push("1,1,0,0,0.25,0");
        Assert.Equal(stored, cut.Undo().Current);
        Assert.Equal("1,1,0,0,0.25,0", cut.Undo().Redo().Current);
        // Undoing twice reaches the empty start state, and the history can't go back further.
        Assert.Equal("", cut.Undo().Undo().Current);
        Assert.False(cut.Undo().Undo().CanUndo);

        // Pushing an empty text, which rejoins every cut, is an ordinary step that can be undone.
        var rejoined = cut.Push("");
        Assert.Equal("", rejoined.Current);
        Assert.Equal("1,1,0,0,0.25,0", rejoined.Undo().Current);

        // Pushing after an undo drops the redo branch; cut itself keeps its state because each
        // operation returns a new history. Text that does not parse is refused.
        var branch = cut.Undo().Push("0,0,1,0,2,0");
        Assert.False(branch.CanRedo);
        Assert.Equal(3, branch.Count);
        Assert.Equal("1,1,0,0,0.25,0", cut.Current);
        Assert.Throws<ArgumentException>(() => cut.Push("0,0,0"));
    }

    [Fact]
    public void HistoryIsCappedAtOneHundredTwentyNineStates()
    {
        var history = ReferenceSliceHistory.FromCurrent("");
        // The start state plus 140 pushes make 141 states; the oldest are dropped down to 129, so
        // the earliest left is push 12 and 128 undos reach it.
        for (int i = 1; i <= 140; i++) history = history.Push("0,0,0,1," + i + ",0");
        Assert.Equal(ReferenceSliceHistory.MaximumStates, history.Count);
        int undos = 0;
        while (history.CanUndo) { history = history.Undo(); undos++; }
        Assert.Equal(128, undos);
        Assert.Equal("0,0,0,1,12,0", history.Current);
    }

    static readonly Vector3[] Cube = {
        new Vector3(0f, 0f, 0f), new Vector3(1f, 0f, 0f), new Vector3(1f, 1f, 0f), new Vector3(0f, 1f, 0f),
        new Vector3(0f, 0f, 1f), new Vector3(1f, 0f, 1f), new Vector3(1f, 1f, 1f), new Vector3(0f, 1f, 1f)
    };
    static readonly int[] CubeTriangles = {
        0, 2, 1, 0, 3, 2, 4, 5, 6, 4, 6, 7, 0, 1, 5, 0, 5, 4, 1, 2, 6, 1, 6, 5, 2, 3, 7, 2, 7, 6, 3, 0, 4, 3, 4, 7
    };

    /// <summary>
    /// Segments are stored as pairs of end points, so the array is walked two at a time.
    /// </summary>
    static float Length(Vector3[] segments)
    {
        float length = 0f;
        for (int i = 0; i < segments.Length; i += 2) length += (segments[i + 1] - segments[i]).magnitude;
        return length;
    }

    [Fact]
    public void ASectionThroughACubeIsItsPerimeterAndACoplanarFaceGivesOnlyItsOutline()
    {
        var index = new SliceContourIndex(Cube, CubeTriangles);
        // The plane z = 0.5 crosses the four side faces, and their segments form a unit square of
        // length 4.
        Vector3[] middle = index.Section(new Vector3(0f, 0f, 1f), 0.5f, 0);
        Assert.Equal(4f, Length(middle), 4);
        Assert.All(middle, p => Assert.Equal(0.5f, p.z, 5));

        // (0,0,2) with 0 is the bottom face's own plane. Eight points are four segments, the
        // face's outline only, without the diagonal the two face triangles share.
        Vector3[] bottom = index.Section(new Vector3(0f, 0f, 2f), 0f, 0);
        Assert.Equal(8, bottom.Length);
        Assert.Equal(4f, Length(bottom), 4);

        // A zero normal and a plane past the cube both give an empty section.
        Assert.Empty(index.Section(Vector3.zero, 0f, 0));
        Assert.Empty(index.Section(new Vector3(0f, 0f, 1f), 3f, 0));
    }

    [Fact]
    public void EachSlotCachesItsLastSectionIncludingAScaledNormal()
    {
        var index = new SliceContourIndex(Cube, CubeTriangles);
        Vector3[] first = index.Section(new Vector3(0f, 0f, 1f), 0.5f, 0);
        // (0,0,2) with offset 1 scales to the same plane as (0,0,1) with 0.5, so slot 0 returns
        // the same cached array without building again.
        Assert.Same(first, index.Section(new Vector3(0f, 0f, 2f), 1f, 0));
        Assert.Equal(1, index.QueryBuilds);
        // Slot 1 keeps its own cache, so querying it doesn't evict slot 0, and only two builds
        // happen in total.
        index.Section(new Vector3(1f, 0f, 0f), 0.5f, 1);
        Assert.Same(first, index.Section(new Vector3(0f, 0f, 1f), 0.5f, 0));
        Assert.Equal(2, index.QueryBuilds);
    }

    [Fact]
    public void InvalidContourMeshesAreRejected()
    {
        Assert.Throws<ArgumentException>(() => new SliceContourIndex(null, new int[0]));
        Assert.Throws<ArgumentException>(() => new SliceContourIndex(Cube, new[] { 0, 1 }));
        Assert.Throws<ArgumentException>(() => new SliceContourIndex(Cube, new[] { 0, 1, 8 }));
        Assert.Throws<ArgumentException>(() => new SliceContourIndex(new[] { Vector3.zero, Vector3.one, new Vector3(float.NaN, 0f, 0f) }, new[] { 0, 1, 2 }));
        Assert.Empty(new SliceContourIndex(Cube, new int[0]).Section(new Vector3(0f, 0f, 1f), 0.5f, 0));
    }

    [Fact]
    public void LargeSectionsStopAtTheSegmentOrTriangleTestCapAndReportTruncation()
    {
        const int columns = 10000;
        var vertices = new List<Vector3>();
        var triangles = new List<int>();
        for (int i = 0; i <= columns; i++) { vertices.Add(new Vector3(i, 0f, -1f)); vertices.Add(new Vector3(i, 0f, 1f)); }
        // Each column's two triangles cross z = 0, which gives 20,000 segments; the result is cut
        // to 16,384 segments, which is 32,768 points. The repeated query comes from the cache and
        // still reports truncation.
        for (int i = 0; i < columns; i++) triangles.AddRange(new[] { 2 * i, 2 * i + 2, 2 * i + 1, 2 * i + 2, 2 * i + 3, 2 * i + 1 });
        var strip = new SliceContourIndex(vertices.ToArray(), triangles.ToArray());
        Assert.Equal(2 * 16384, strip.Section(new Vector3(0f, 0f, 1f), 0f, 0).Length);
        Assert.True(strip.LastTruncated);
        strip.Section(new Vector3(0f, 0f, 1f), 0f, 0);
        Assert.True(strip.LastTruncated);

        // Flat triangles just above and below the plane share grid cells, so every leaf straddles it and is tested.
        vertices.Clear(); triangles.Clear();
        foreach (float z in new[] { -5000f, 5000f })
        {
            // Two large triangles at z = ±5000 stretch the bounds around the thin layers.
            triangles.AddRange(new[] { vertices.Count, vertices.Count + 1, vertices.Count + 2 });
            vertices.AddRange(new[] { new Vector3(0f, 0f, z), new Vector3(1f, 0f, z), new Vector3(0f, 1f, z) });
        }
        for (int i = 0; i < 105000; i++)
            foreach (float z in new[] { 0.1f, -0.1f })
            {
                // 105,000 positions on rows of 324, each with one triangle at z = 0.1 and one at z
                // = -0.1, make 210,000 triangles, none crossing z = 0; testing stops at 200,000
                // and reports truncation.
                float x = i % 324, y = i / 324;
                triangles.AddRange(new[] { vertices.Count, vertices.Count + 1, vertices.Count + 2 });
                vertices.AddRange(new[] { new Vector3(x, y, z), new Vector3(x + 0.5f, y, z), new Vector3(x, y + 0.5f, z) });
            }
        var layers = new SliceContourIndex(vertices.ToArray(), triangles.ToArray());
        Assert.Empty(layers.Section(new Vector3(0f, 0f, 1f), 0f, 0));
        Assert.True(layers.LastTruncated);
        Assert.Equal(200000, layers.LastTriangleTests);
    }

    [Fact]
    public void DepthIntervalClipsASegmentToTheCameraRange()
    {
        // Depth runs from 0.5 to 2.5 and reaches the near distance 1 at t = (1 - 0.5) / 2 = 0.25,
        // so the visible part is 0.25 to 1. Reversed, it is 0 to 0.75.
        Assert.True(SliceContourProjection.DepthInterval(0.5f, 2.5f, 1f, 100f, out float first, out float last));
        Assert.Equal(0.25f, first, 5);
        Assert.Equal(1f, last, 5);
        Assert.True(SliceContourProjection.DepthInterval(2.5f, 0.5f, 1f, 100f, out first, out last));
        Assert.Equal(0f, first, 5);
        Assert.Equal(0.75f, last, 5);
        Assert.True(SliceContourProjection.DepthInterval(5f, 5f, 1f, 100f, out first, out last));
        Assert.Equal(0f, first);
        Assert.Equal(1f, last);
        // False when the whole segment lies before near, for a near of 0, for near equal to far
        // and for NaN.
        Assert.False(SliceContourProjection.DepthInterval(0.5f, 0.5f, 1f, 100f, out first, out last));
        Assert.False(SliceContourProjection.DepthInterval(0.1f, 0.5f, 1f, 100f, out first, out last));
        Assert.False(SliceContourProjection.DepthInterval(2f, 3f, 0f, 100f, out first, out last));
        Assert.False(SliceContourProjection.DepthInterval(2f, 3f, 5f, 5f, out first, out last));
        Assert.False(SliceContourProjection.DepthInterval(float.NaN, 3f, 1f, 100f, out first, out last));
    }

    [Fact]
    public void ThePlanePreviewIsARectangleOnThePlaneAroundTheBounds()
    {
        var bounds = new Bounds(Vector3.zero, new Vector3(2f, 4f, 6f));
        // The rectangle lies on the plane z = 0.7 around the bounds' centre, with half sizes 1.25
        // times the bounds' half extents: 1 becomes 1.25 and 2 becomes 2.5.
        Vector3[] corners = SlicePlanePreviewMath.Corners(bounds, new Vector3(5f, 5f, 0.7f), new Vector3(0f, 0f, 3f));
        Assert.Equal(new[] {
            new Vector3(-1.25f, -2.5f, 0.7f), new Vector3(1.25f, -2.5f, 0.7f),
            new Vector3(1.25f, 2.5f, 0.7f), new Vector3(-1.25f, 2.5f, 0.7f) }, corners);
        Vector3[] small = SlicePlanePreviewMath.Corners(new Bounds(Vector3.zero, new Vector3(0.1f, 0.1f, 0.1f)), Vector3.zero, new Vector3(0f, 1f, 0f));
        // Tiny bounds still give corners 0.3 from the centre, and a near-zero normal or an
        // infinite point gives no rectangle.
        Assert.All(small, c => Assert.Equal(0.3f, Mathf.Max(Mathf.Abs(c.x), Mathf.Abs(c.z)), 5));
        Assert.Empty(SlicePlanePreviewMath.Corners(bounds, Vector3.zero, new Vector3(0.001f, 0f, 0f)));
        Assert.Empty(SlicePlanePreviewMath.Corners(bounds, new Vector3(float.PositiveInfinity, 0f, 0f), X));
    }

    [Fact]
    public void AxisLabelsFollowTheScreenDirectionOfThePositiveSide()
    {
        // Axes 0, 1 and 2 map to x, y and z; any other index falls back to x.
        Assert.Equal(Vector3.right, SliceAxisMath.Normal(7));
        Assert.Equal(Vector3.right, SliceAxisMath.Normal(-1));
        Assert.Equal(Vector3.up, SliceAxisMath.Normal(1));
        Assert.Equal(Vector3.forward, SliceAxisMath.Normal(2));
        string negative, positive;
        // A screen direction that is too short gives the generic pair; otherwise the pair follows
        // the screen direction of the positive side, and flipping its sign swaps the two labels.
        SliceAxisMath.AxisLabels(0, new Vector2(0.001f, 0.001f), out negative, out positive);
        Assert.Equal(("음의 방향 제거", "양의 방향 제거"), (negative, positive));
        SliceAxisMath.AxisLabels(0, new Vector2(1f, 1f), out negative, out positive);
        Assert.Equal(("왼쪽 제거", "오른쪽 제거"), (negative, positive));
        SliceAxisMath.AxisLabels(0, new Vector2(-1f, 0.5f), out negative, out positive);
        Assert.Equal(("오른쪽 제거", "왼쪽 제거"), (negative, positive));
        SliceAxisMath.AxisLabels(1, new Vector2(0.2f, 1f), out negative, out positive);
        Assert.Equal(("위쪽 제거", "아래쪽 제거"), (negative, positive));
        SliceAxisMath.AxisLabels(1, new Vector2(0.2f, -1f), out negative, out positive);
        Assert.Equal(("아래쪽 제거", "위쪽 제거"), (negative, positive));
    }

    [Fact]
    public void TheToolCyclesAxesOnlyWhileActiveAndAnyChangeDropsTheFirstMark()
    {
        var tool = new SliceToolState();
        // While inactive, cycling and marking do nothing.
        tool.CycleAxis();
        tool.MarkFirst();
        Assert.Equal(0, tool.Axis);
        Assert.False(tool.HasFirst);
        tool.SetActive(true);
        tool.MarkFirst();
        Assert.True(tool.HasFirst);
        // Cycling clears the first mark, and the third cycle wraps z back to x.
        tool.CycleAxis();
        Assert.False(tool.HasFirst);
        tool.CycleAxis();
        Assert.Equal(Vector3.forward, tool.Normal);
        tool.CycleAxis();
        Assert.Equal(0, tool.Axis);
        tool.MarkFirst();
        // Activating again, even when already active, clears the mark, and completing a cut clears
        // it as well.
        tool.SetActive(true);
        Assert.False(tool.HasFirst);
        tool.MarkFirst();
        tool.CompleteCut();
        Assert.False(tool.HasFirst);
    }
}
