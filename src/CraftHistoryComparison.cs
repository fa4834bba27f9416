/*
 * Compares two snapshots of craft parts keyed by id and reports which parts were removed, added or
 * changed, and orders parts so that symmetry-linked parts sit together. Compare builds id lookups
 * for both snapshots and lists removals in old order, then additions and per-field change flags in
 * new order. CraftHistoryRoster dedupes a snapshot by id and sorts it. CraftHistoryGrouping then
 * uses that sorted list and joins symmetry partners with union-find. The part constructor sorts
 * resources and symmetry ids, so the comparison can walk those arrays by position.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CraftSettings
{
    public struct CraftHistoryPose
    {
        public readonly double x, y, z, qx, qy, qz, qw;

        public CraftHistoryPose(double x, double y, double z, double qx, double qy, double qz, double qw)
        {
            this.x = x; this.y = y; this.z = z;
            this.qx = qx; this.qy = qy; this.qz = qz; this.qw = qw;
        }
    }

    public sealed class CraftHistoryResource
    {
        public readonly string name;
        public readonly double amount, capacity;

        public CraftHistoryResource(string name, double amount, double capacity)
        {
            this.name = name ?? "";
            this.amount = amount;
            this.capacity = capacity;
        }
    }

    public sealed class CraftHistoryPart
    {
        public readonly string id, name, definition, parent;
        public readonly int order;
        public readonly CraftHistoryPose pose;
        public readonly CraftHistoryResource[] resources;
        public readonly string[] symmetry;

        public CraftHistoryPart(string id, string name, string definition, string parent,
            int order, CraftHistoryPose pose, IEnumerable<CraftHistoryResource> resources,
            IEnumerable<string> symmetry = null)
        {
            this.id = id;
            // The display name falls back to the definition, then to the id.
            this.name = name ?? definition ?? id;
            this.definition = definition ?? "";
            this.parent = parent ?? "";
            this.order = order;
            this.pose = pose;
            // Null entries are dropped and the rest are sorted by name, which lets ResourcesEqual
            // compare the two arrays slot by slot.
            this.resources = (resources ?? Enumerable.Empty<CraftHistoryResource>())
                .Where(r => r != null).OrderBy(r => r.name, StringComparer.Ordinal).ToArray();
            // Empty ids, the part's own id and duplicates are removed and the rest sorted, so
            // SequenceEqual ignores the order in which partners were listed.
            this.symmetry = (symmetry ?? Enumerable.Empty<string>())
                .Where(s => !string.IsNullOrEmpty(s) && s != id)
                .Distinct(StringComparer.Ordinal).OrderBy(s => s, StringComparer.Ordinal).ToArray();
        }
    }

    public sealed class CraftHistoryDifference
    {
        public readonly CraftHistoryChange change;
        public readonly CraftHistoryPart before, after;
        /// <summary>
        /// Gives the new part for added or changed entries and the old one for removals.
        /// </summary>
        public CraftHistoryPart Part { get { return after ?? before; } }

        public CraftHistoryDifference(CraftHistoryChange change, CraftHistoryPart before, CraftHistoryPart after)
        {
            this.change = change;
            this.before = before;
            this.after = after;
        }
    }

    public static class CraftHistoryComparison
    {
        public static CraftHistoryDifference[] Compare(IEnumerable<CraftHistoryPart> previous,
            IEnumerable<CraftHistoryPart> current)
        {
            // ToDictionary throws if a snapshot holds two parts with the same id or a null id.
            var before = previous.ToDictionary(p => p.id, StringComparer.Ordinal);
            var after = current.ToDictionary(p => p.id, StringComparer.Ordinal);
            // Ranks are counted only among parts present in both snapshots, so inserting or
            // removing other parts does not flag Order. With old A,B,C and new A,X,B,C, the ranks
            // of A, B and C are 0,1,2 in both.
            var oldOrder = before.Values.OrderBy(p => p.order).Where(p => after.ContainsKey(p.id))
                .Select((p, i) => new { p.id, rank = i }).ToDictionary(p => p.id, p => p.rank, StringComparer.Ordinal);
            var newOrder = after.Values.OrderBy(p => p.order).Where(p => before.ContainsKey(p.id))
                .Select((p, i) => new { p.id, rank = i }).ToDictionary(p => p.id, p => p.rank, StringComparer.Ordinal);

            var result = new List<CraftHistoryDifference>();
            foreach (CraftHistoryPart old in before.Values.OrderBy(p => p.order))
                if (!after.ContainsKey(old.id)) result.Add(new CraftHistoryDifference(CraftHistoryChange.Removed, old, null));

            foreach (CraftHistoryPart now in after.Values.OrderBy(p => p.order))
            {
                CraftHistoryPart old;
                if (!before.TryGetValue(now.id, out old))
                {
                    result.Add(new CraftHistoryDifference(CraftHistoryChange.Added, null, now));
                    continue;
                }
                // Several change flags can be combined on one entry; parts with no flag are left
                // out of the result.
                var changed = CraftHistoryChange.None;
                if (old.parent != now.parent) changed |= CraftHistoryChange.Parent;
                if (Moved(old.pose, now.pose)) changed |= CraftHistoryChange.Position;
                if (Rotated(old.pose, now.pose)) changed |= CraftHistoryChange.Rotation;
                if (oldOrder[now.id] != newOrder[now.id]) changed |= CraftHistoryChange.Order;
                if (!ResourcesEqual(old.resources, now.resources)) changed |= CraftHistoryChange.Resources;
                if (!old.symmetry.SequenceEqual(now.symmetry)) changed |= CraftHistoryChange.Symmetry;
                if (changed != CraftHistoryChange.None) result.Add(new CraftHistoryDifference(changed, old, now));
            }
            return result.ToArray();
        }

        static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }

        /// <summary>
        /// The squared distance must exceed 1e-8, so the part must move more than 1e-4. A NaN or
        /// infinite difference counts as moved, including two equal infinities, since their
        /// difference is NaN.
        /// </summary>
        static bool Moved(CraftHistoryPose a, CraftHistoryPose b)
        {
            double dx = a.x - b.x, dy = a.y - b.y, dz = a.z - b.z;
            return !Finite(dx) || !Finite(dy) || !Finite(dz) || dx * dx + dy * dy + dz * dz > 1e-8;
        }

        static bool Rotated(CraftHistoryPose a, CraftHistoryPose b)
        {
            // Taking |dot| over the product of the norms compares the quaternions regardless of
            // length and sign. For example, q and -q give |dot|/norms = 1 and count as unchanged.
            double norms = Math.Sqrt((a.qx * a.qx + a.qy * a.qy + a.qz * a.qz + a.qw * a.qw)
                * (b.qx * b.qx + b.qy * b.qy + b.qz * b.qz + b.qw * b.qw));
            double dot = a.qx * b.qx + a.qy * b.qy + a.qz * b.qz + a.qw * b.qw;
            // A near-zero quaternion counts as rotated. Math.Min clamps rounding that would push
            // the ratio above 1.
            return !Finite(norms) || !Finite(dot) || norms < 1e-12
                || 1.0 - Math.Min(1.0, Math.Abs(dot) / norms) > 1e-8;
        }

        static bool ResourcesEqual(CraftHistoryResource[] a, CraftHistoryResource[] b)
        {
            // This relies on both arrays being sorted by name in the part constructor.
            if (a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++)
                if (a[i].name != b[i].name || !Equal(a[i].amount, b[i].amount) || !Equal(a[i].capacity, b[i].capacity)) return false;
            return true;
        }

        static bool Equal(double a, double b)
        {
            // a == b covers equal infinities. Otherwise both values must be finite and the
            // tolerance is relative above magnitude 1: 1000 and 1000.0000005 differ by 5e-7, which
            // is within 1e-6. NaN never equals anything.
            return a == b || Finite(a) && Finite(b) && Math.Abs(a - b) <= 1e-9 * Math.Max(1.0, Math.Max(Math.Abs(a), Math.Abs(b)));
        }
    }

    public sealed class CraftHistoryRoster
    {
        CraftHistoryPart[] parts = new CraftHistoryPart[0];
        public int Count { get { return parts.Length; } }
        /// <summary>
        /// Returns a copy so callers cannot reorder the roster's own array; the part objects
        /// themselves are shared.
        /// </summary>
        public CraftHistoryPart[] Parts { get { return (CraftHistoryPart[])parts.Clone(); } }

        public void Apply(IEnumerable<CraftHistoryPart> snapshot)
        {
            var latest = new Dictionary<string, CraftHistoryPart>(StringComparer.Ordinal);
            foreach (CraftHistoryPart part in snapshot ?? Enumerable.Empty<CraftHistoryPart>())
                if (part != null && !string.IsNullOrEmpty(part.id)) latest[part.id] = part;
            // Ties in order are broken by id so the result does not depend on input order.
            parts = latest.Values.OrderBy(p => p.order).ThenBy(p => p.id, StringComparer.Ordinal).ToArray();
        }
    }

    public static class CraftHistoryGrouping
    {
        public static CraftHistoryPart[] OrderedParts(IEnumerable<CraftHistoryPart> source, bool reverse)
        {
            var parts = GroupedParts(source);
            // The whole list is reversed, so both the groups and the order within each group flip.
            if (reverse) Array.Reverse(parts);
            return parts;
        }

        public static CraftHistoryPart[] GroupedParts(IEnumerable<CraftHistoryPart> source)
        {
            var roster = new CraftHistoryRoster();
            roster.Apply(source);
            CraftHistoryPart[] parts = roster.Parts;

            // Each id starts as its own root; symmetry ids not in the roster are skipped below.
            var parents = parts.ToDictionary(p => p.id, p => p.id, StringComparer.Ordinal);
            foreach (CraftHistoryPart part in parts)
                foreach (string friend in part.symmetry)
                    if (parents.ContainsKey(friend))
                    {
                        string a = Find(parents, part.id), b = Find(parents, friend);
                        if (a != b) parents[b] = a;
                    }

            // Groups are ordered by their lowest order value. For example, A(0) linked to B(2) and
            // C(1) give A, B, C.
            return parts.GroupBy(p => Find(parents, p.id)).OrderBy(g => g.Min(p => p.order))
                .SelectMany(g => g.OrderBy(p => p.order).ThenBy(p => p.id, StringComparer.Ordinal)).ToArray();
        }

        /// <summary>
        /// Id must already be a key; the second loop points every node on the path straight at the
        /// root to shorten later lookups.
        /// </summary>
        private static string Find(Dictionary<string, string> parents, string id)
        {
            string root = id;
            while (parents[root] != root) root = parents[root];
            while (parents[id] != id)
            {
                string next = parents[id];
                parents[id] = root;
                id = next;
            }
            return root;
        }
    }
}
