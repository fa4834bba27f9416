/*
 * Exercises the edit history of the craft settings: text undo and redo grouping and limits in
 * CraftTextHistory, part-by-part comparison in CraftHistoryComparison, the deduplicating roster
 * and symmetry-aware ordering. The text tests feed Record calls with explicit times and then walk
 * the stacks with Step, whose bool picks undo (true) or redo (false) and which returns the text to
 * show. The comparison tests build parts through P and read back flag sets, so one row can carry
 * several CraftHistoryChange bits at once.
 */
using System;
using System.Linq;
using CraftSettings;
using Xunit;

public class HistoryTests
{
    /// <summary>
    /// Identity pose: zero position and a rotation quaternion with w = 1.
    /// </summary>
    static readonly CraftHistoryPose Origin = new CraftHistoryPose(0, 0, 0, 0, 0, 0, 1);

    /// <summary>
    /// Uses the id as both of the first two constructor arguments; by default the part hangs off
    /// "root" at the origin pose with no resources or symmetry.
    /// </summary>
    static CraftHistoryPart P(string id, int order, CraftHistoryPose? pose = null, string parent = "root",
        CraftHistoryResource[] resources = null, string[] symmetry = null)
    {
        return new CraftHistoryPart(id, id, "def", parent, order, pose ?? Origin, resources, symmetry);
    }

    /// <summary>
    /// Compares one part against its edited self; no rows means no change, and Single fails the
    /// test if the comparison ever yields more than one row.
    /// </summary>
    static CraftHistoryChange Change(CraftHistoryPart before, CraftHistoryPart after)
    {
        CraftHistoryDifference[] rows = CraftHistoryComparison.Compare(new[] { before }, new[] { after });
        return rows.Length == 0 ? CraftHistoryChange.None : rows.Single().change;
    }

    [Fact]
    public void ContinuousEditsWithinTheGroupWindowShareOneUndoEntry()
    {
        var history = new CraftTextHistory();
        // A record whose before and after text match leaves nothing to undo.
        history.Record("a", "a", 0f, true);
        Assert.False(history.CanUndo);

        history.Record("a", "ab", 0f, true);
        // The records at 0, 0.6 and 1.2 fold into the entry opened at 0, so one undo from "abcd"
        // goes straight back to "a"; the record at 2 stands alone.
        history.Record("ab", "abc", 0.6f, true);
        history.Record("abc", "abcd", 1.2f, true);
        history.Record("abcd", "abcde", 2f, true);
        Assert.Equal("abcd", history.Step("abcde", true));
        Assert.Equal("a", history.Step("abcd", true));
        Assert.False(history.CanUndo);
        // With nothing left to undo, Step hands back the text it was given.
        Assert.Equal("a", history.Step("a", true));

        history.Reset();
        history.Record("x", "xy", 0f, false);
        // A continuous record does not join an entry that was recorded as non-continuous, even 0.1
        // later.
        history.Record("xy", "xyz", 0.1f, true);
        Assert.Equal("xy", history.Step("xyz", true));
    }

    [Fact]
    public void StepMovesEntriesAcrossAndARecordClearsRedo()
    {
        var history = new CraftTextHistory();
        history.Record("a", "b", 0f, false);
        history.Record("b", "c", 1f, false);
        Assert.Equal("b", history.Step("c", true));
        Assert.True(history.CanRedo);
        // Redo returns the after text of the entry that undo moved across.
        Assert.Equal("c", history.Step("b", false));
        Assert.False(history.CanRedo);

        history.Record("c", "cd", 5f, true);
        Assert.Equal("c", history.Step("cd", true));
        Assert.Equal("cd", history.Step("c", false));
        history.Record("cd", "cde", 5.1f, true);
        // After undo and redo, the record at 5.1 opens its own entry instead of merging with the
        // one at 5.
        Assert.Equal("cd", history.Step("cde", true));

        // A new record after an undo empties the redo stack, so the following redo has nothing to
        // apply and returns "cdX" unchanged.
        history.Record("cd", "cdX", 6f, false);
        Assert.False(history.CanRedo);
        Assert.Equal("cdX", history.Step("cdX", false));
    }

    [Fact]
    public void HistoryIsCappedButKeepsTheNewestEntry()
    {
        var history = new CraftTextHistory();
        for (int i = 0; i < 100; i++) history.Record("t" + i, "t" + (i + 1), i, false);
        string text = "t100";
        // Of the 100 entries only the newest 80 survive: 80 undos from t100 reach t20 and CanUndo
        // is then false.
        for (int i = 0; i < 80; i++) text = history.Step(text, true);
        Assert.Equal("t20", text);
        Assert.False(history.CanUndo);

        history.Reset();
        string huge = new string('h', 9000000);
        // An entry of 9,000,000 characters is still kept while it is the only one.
        history.Record(huge, "x", 0f, false);
        Assert.True(history.CanUndo);
        history.Record("x", "y", 1f, false);
        // The next record pushes the oversized entry out, leaving only the x to y entry.
        Assert.Equal("x", history.Step("y", true));
        Assert.False(history.CanUndo);

        history.Reset();
        string half = new string('a', 4500000), other = new string('b', 4500000);
        // Two strings of 4,500,000 characters together make the first entry too much to keep once
        // a second is recorded.
        history.Record(half, other, 0f, false);
        history.Record(other, "c", 1f, false);
        // Assert.Same shows that undo returns the very string instance passed to Record.
        Assert.Same(other, history.Step("c", true));
        Assert.False(history.CanUndo);
    }

    [Fact]
    public void RemovedRowsComeFirstThenAddedAndChangedInNewOrder()
    {
        var before = new[] { P("c", 0), P("a", 1), P("gone2", 2), P("gone1", 3) };
        var after = new[] { P("new", 0), P("a", 1, parent: "c"), P("c", 2) };
        CraftHistoryDifference[] rows = CraftHistoryComparison.Compare(before, after);
        // Removed rows come first in their old order (gone2 before gone1), then the rest follow
        // the new order.
        Assert.Equal(new[] { "gone2", "gone1", "new", "a", "c" }, rows.Select(row => row.Part.id));
        Assert.Equal(new[] { CraftHistoryChange.Removed, CraftHistoryChange.Removed, CraftHistoryChange.Added },
            rows.Take(3).Select(row => row.change).ToArray());
        // Order is judged by rank among parts present on both sides: "a" keeps the value 1 but
        // moves from after "c" to before it, so both "a" and "c" get the Order flag.
        Assert.Equal(CraftHistoryChange.Parent | CraftHistoryChange.Order, rows[3].change);
        Assert.Equal(CraftHistoryChange.Order, rows[4].change);
        Assert.Null(rows[2].before);
        Assert.Null(rows[0].after);

        // Raw order values 0 and 2 becoming 5 and 9 keep "a" ahead of "c", so only "b" produces a
        // row.
        Assert.DoesNotContain(CraftHistoryComparison.Compare(new[] { P("a", 0), P("b", 1), P("c", 2) }, new[] { P("a", 5), P("c", 9) }),
            row => row.change != CraftHistoryChange.Removed);
        // A duplicate id on either side throws ArgumentException.
        Assert.Throws<ArgumentException>(() => CraftHistoryComparison.Compare(new[] { P("a", 0), P("a", 1) }, new CraftHistoryPart[0]));
    }

    [Fact]
    public void PosesChangeOnlyPastTheirTolerance()
    {
        CraftHistoryPart start = P("a", 0, new CraftHistoryPose(1, 2, 3, 0, 0, 0, 1));
        // A 0.00005 shift is inside the position tolerance, and w = -2 against w = 1 is the same
        // rotation once normalised and sign is ignored.
        Assert.Equal(CraftHistoryChange.None, Change(start, P("a", 0, new CraftHistoryPose(1.00005, 2, 3, 0, 0, 0, -2))));
        // A 0.0002 shift exceeds the position tolerance.
        Assert.Equal(CraftHistoryChange.Position, Change(start, P("a", 0, new CraftHistoryPose(1, 2.0002, 3, 0, 0, 0, 1))));
        // NaN coordinates never compare equal, so they always count as moved.
        Assert.Equal(CraftHistoryChange.Position, Change(start, P("a", 0, new CraftHistoryPose(double.NaN, 2, 3, 0, 0, 0, 1))));
        Assert.Equal(CraftHistoryChange.Rotation, Change(start, P("a", 0, new CraftHistoryPose(1, 2, 3, 0, 0.7071068, 0, 0.7071068))));
        // A small rotation of about 0.11 degrees about y already counts as a rotation change.
        Assert.Equal(CraftHistoryChange.Rotation, Change(start, P("a", 0, new CraftHistoryPose(1, 2, 3, 0, 0.001, 0, 1))));
        // The zero quaternion and an infinite component cannot be normalised and are reported as
        // rotated.
        Assert.Equal(CraftHistoryChange.Rotation, Change(start, P("a", 0, new CraftHistoryPose(1, 2, 3, 0, 0, 0, 0))));
        Assert.Equal(CraftHistoryChange.Rotation, Change(start, P("a", 0, new CraftHistoryPose(1, 2, 3, 0, 0, 0, double.PositiveInfinity))));
    }

    [Fact]
    public void ResourcesAndSymmetryCompareAfterNormalising()
    {
        Func<double, double, CraftHistoryResource[]> fuel = (amount, capacity) =>
            new[] { new CraftHistoryResource("Ox", 1, 2), new CraftHistoryResource("LF", amount, capacity) };
        CraftHistoryPart start = P("a", 0, resources: fuel(1000, 2000), symmetry: new[] { "c", "b" });
        // Resources match regardless of order and within a relative tolerance (0.0000005 on 1000);
        // symmetry ids are compared as a set with duplicates, empty ids and the part's own id "a"
        // dropped.
        Assert.Equal(CraftHistoryChange.None, Change(start, P("a", 0, resources: fuel(1000.0000005, 2000).Reverse().ToArray(), symmetry: new[] { "b", "a", "c", "b", "" })));
        Assert.Equal(CraftHistoryChange.Resources, Change(start, P("a", 0, resources: fuel(1000.01, 2000), symmetry: new[] { "b", "c" })));
        // Near zero the amount tolerance is absolute: 1e-10 matches 0 while 1e-8 does not.
        Assert.Equal(CraftHistoryChange.None, Change(P("a", 0, resources: fuel(0, 1)), P("a", 0, resources: fuel(1e-10, 1))));
        Assert.Equal(CraftHistoryChange.Resources, Change(P("a", 0, resources: fuel(0, 1)), P("a", 0, resources: fuel(1e-8, 1))));
        // Losing a resource and a symmetry partner raises both flags on one row.
        Assert.Equal(CraftHistoryChange.Resources | CraftHistoryChange.Symmetry, Change(start, P("a", 0, resources: fuel(1000, 2000).Take(1).ToArray(), symmetry: new[] { "b" })));

        CraftHistoryPart unknown = P("a", 0, resources: fuel(double.NaN, double.PositiveInfinity));
        // NaN amounts differ even from NaN, while matching infinite capacities compare equal.
        Assert.Equal(CraftHistoryChange.Resources, Change(unknown, P("a", 0, resources: fuel(double.NaN, double.PositiveInfinity))));
        Assert.Equal(CraftHistoryChange.None, Change(P("a", 0, resources: fuel(1, double.PositiveInfinity)), P("a", 0, resources: fuel(1, double.PositiveInfinity))));
    }

    [Fact]
    public void RosterKeepsTheLatestOfEachIdInOrder()
    {
        var roster = new CraftHistoryRoster();
        CraftHistoryPart late = P("b", 0);
        // Null entries and the empty id are skipped, and the later "b" replaces the earlier one.
        roster.Apply(new[] { P("c", 1), P("b", 5), null, P("", 0), P("a", 1), late });
        // The roster is sorted by order value, with the last "b" at 0 first; "a" and "c" share
        // order 1, and "a" comes first.
        Assert.Equal(new[] { "b", "a", "c" }, roster.Parts.Select(part => part.id));
        Assert.Same(late, roster.Parts[0]);
        roster.Apply(null);
        Assert.Equal(0, roster.Count);
    }

    [Fact]
    public void SymmetryGroupsStayTogetherAtTheirFirstOrder()
    {
        var parts = new[]
        {
            P("root", 0), P("wingL", 1, symmetry: new[] { "wingR" }), P("engine", 2), P("wingR", 3),
            P("finA", 4, symmetry: new[] { "finB", "missing" }), P("finB", 6, symmetry: new[] { "finC" }), P("tail", 5), P("finC", 7)
        };
        // Each symmetry group is pulled forward to the order of its first member: wingR joins
        // wingL at 1, and finA at 4 drags finB and, through finB, finC ahead of tail at 5, while
        // the unknown id "missing" is ignored.
        Assert.Equal(new[] { "root", "wingL", "wingR", "engine", "finA", "finB", "finC", "tail" },
            CraftHistoryGrouping.OrderedParts(parts, false).Select(part => part.id));
        // The reversed ordering is exactly the forward list backwards.
        Assert.Equal(new[] { "tail", "finC", "finB", "finA", "engine", "wingR", "wingL", "root" },
            CraftHistoryGrouping.OrderedParts(parts, true).Select(part => part.id));
    }
}
