/*
 * Indexes a triangle mesh in a bounding-box tree and cuts it with planes, returning the
 * cross-section as point pairs. The constructor validates input, reorders triangles along a Morton
 * curve and halves them into leaves of at most 48 triangles. It also derives a distance tolerance
 * from the mesh diagonal. Section normalizes the plane and returns a cached answer for its slot
 * when the plane matches; otherwise Collect walks the tree and merges segments under quantized
 * endpoint keys. Caps on segments and triangle tests bound the work, and LastTruncated reports
 * when they cut a query short.
 */
using System;
using System.Collections.Generic;

namespace CraftSettings
{
    /// <summary>Immutable static mesh with triangle leaves and axis-aligned spatial partitioning.</summary>
    public sealed class SliceContourIndex
    {
        private const int LeafTriangles = 48;
        /// <summary>
        /// Upper limit on distinct merged segments per query.
        /// </summary>
        private const int MaximumSegments = 16384;
        /// <summary>
        /// Upper limit on triangles tested per query.
        /// </summary>
        private const int MaximumTriangleTests = 200000;
        /// <summary>
        /// Holds the caller's positions array itself, so later changes to it would leave node
        /// bounds stale.
        /// </summary>
        private readonly UnityEngine.Vector3[] vertices;
        /// <summary>
        /// Index triples in Morton order; each leaf covers one contiguous run of triangles.
        /// </summary>
        private readonly int[] triangles;
        /// <summary>
        /// Flat tree with node 0 as root; children are referenced by index.
        /// </summary>
        private readonly Node[] nodes;
        /// <summary>
        /// Distance tolerance for on-plane tests, point merging and key quantization.
        /// </summary>
        private readonly float epsilon;
        /// <summary>
        /// Minimum corner of the root box, used as the quantization origin.
        /// </summary>
        private readonly UnityEngine.Vector3 origin;
        /// <summary>
        /// Two independent plane caches, so two alternating planes don't evict each other.
        /// </summary>
        private readonly Query[] queries = { new Query(), new Query() };
        public int TriangleCount { get { return triangles.Length / 3; } }
        /// <summary>
        /// Reset on every Section call, so a cache hit reports 0 tests.
        /// </summary>
        public int LastTriangleTests { get; private set; }
        /// <summary>
        /// Counts cache misses over the object's lifetime; never reset.
        /// </summary>
        public int QueryBuilds { get; private set; }
        public bool LastTruncated { get; private set; }

        public SliceContourIndex(UnityEngine.Vector3[] positions, int[] indices)
        {
            if (positions == null || indices == null || indices.Length % 3 != 0) throw new ArgumentException("Invalid contour mesh.");
            vertices = positions;
            // Every position must be finite, even one no index references.
            foreach (var value in vertices) if (!Finite(value)) throw new ArgumentException("Invalid contour vertex.");
            foreach (int index in indices) if (index < 0 || index >= vertices.Length) throw new ArgumentException("Invalid contour index.");
            triangles = SpatialOrder(indices);
            if (triangles.Length > 0)
            {
                var nodeList = new List<Node>();
                Build(0, triangles.Length / 3, nodeList);
                nodes = nodeList.ToArray();
                origin = nodes[0].min;
                double sizeX = (double)nodes[0].max.x - nodes[0].min.x, sizeY = (double)nodes[0].max.y - nodes[0].min.y, sizeZ = (double)nodes[0].max.z - nodes[0].min.z;
                double diagonal = Math.Sqrt(sizeX * sizeX + sizeY * sizeY + sizeZ * sizeZ);
                // Tolerance is one millionth of the diagonal with a floor of 1e-7: a 10-unit
                // diagonal gives 1e-5.
                epsilon = (float)Math.Max(1e-7, diagonal * 0.000001);
            }
            else { nodes = new Node[0]; epsilon = 1e-7f; }
        }

        /// <summary>Sorts triangles by the Morton code of their centroids so that leaves stay spatially compact.</summary>
        private int[] SpatialOrder(int[] source)
        {
            int count = source.Length / 3;
            if (count == 0) return new int[0];
            // The grid spans only vertices the indices reference.
            var min = vertices[source[0]]; var max = min;
            foreach (int index in source) { min = Min(min, vertices[index]); max = Max(max, vertices[index]); }
            var keys = new int[count];
            var order = new int[count];
            for (int i = 0; i < count; i++)
            {
                int a = source[i * 3], b = source[i * 3 + 1], c = source[i * 3 + 2];
                double centroidX = ((double)vertices[a].x + vertices[b].x + vertices[c].x) / 3.0;
                double centroidY = ((double)vertices[a].y + vertices[b].y + vertices[c].y) / 3.0;
                double centroidZ = ((double)vertices[a].z + vertices[b].z + vertices[c].z) / 3.0;
                uint x = Grid(centroidX, min.x, max.x), y = Grid(centroidY, min.y, max.y), z = Grid(centroidZ, min.z, max.z);
                // Interleaves the three 10-bit cells into a 30-bit key, so the int stays
                // non-negative: x=1, y=1, z=0 gives 1 | 2 = 3.
                keys[i] = (int)Spread(x) | (int)(Spread(y) << 1) | (int)(Spread(z) << 2);
                order[i] = i;
            }
            // Sorts the triangle numbers together with their keys.
            Array.Sort(keys, order);
            var result = new int[source.Length];
            for (int i = 0; i < count; i++)
            {
                int target = order[i] * 3;
                result[i * 3] = source[target]; result[i * 3 + 1] = source[target + 1]; result[i * 3 + 2] = source[target + 2];
            }
            return result;
        }

        private static uint Grid(double value, float min, float max)
        {
            double range = (double)max - min;
            // A flat axis puts every centroid in cell 0.
            if (range <= 0.0) return 0;
            // Scales into 0..1023 and truncates: a centroid halfway along the axis lands at 511.5,
            // cell 511.
            return (uint)Math.Max(0.0, Math.Min(1023.0, (value - min) / range * 1023.0));
        }

        private static uint Spread(uint value)
        {
            // Spreads the low 10 bits so each lands two zeros apart, leaving room for the other
            // axes; 3 (binary 11) becomes 9 (binary 1001).
            value = (value | (value << 16)) & 0x030000FF;
            value = (value | (value << 8)) & 0x0300F00F;
            value = (value | (value << 4)) & 0x030C30C3;
            value = (value | (value << 2)) & 0x09249249;
            return value;
        }

        private int Build(int start, int count, List<Node> list)
        {
            // The slot is reserved before recursing, so a parent always precedes its children and
            // the root is node 0.
            int id = list.Count; list.Add(default(Node));
            var node = new Node { start = start, count = count, left = -1, right = -1 };
            if (count <= LeafTriangles)
            {
                // A leaf's box is the min and max over all its triangles' vertices.
                node.min = node.max = vertices[triangles[start * 3]];
                for (int i = start * 3; i < (start + count) * 3; i++) { node.min = Min(node.min, vertices[triangles[i]]); node.max = Max(node.max, vertices[triangles[i]]); }
            }
            else
            {
                // Splits by count, relying on Morton order for spatial grouping: 100 triangles
                // split 50 and 50, then each 50 splits to 25 and 25.
                int center = count / 2;
                node.left = Build(start, center, list); node.right = Build(start + center, count - center, list);
                // An inner box is the union of its children's boxes.
                node.min = Min(list[node.left].min, list[node.right].min); node.max = Max(list[node.left].max, list[node.right].max);
            }
            list[id] = node; return id;
        }

        public UnityEngine.Vector3[] Section(UnityEngine.Vector3 normal, float offset, int slot)
        {
            LastTriangleTests = 0; LastTruncated = false;
            // Degenerate planes and empty meshes return a new empty array without touching the
            // cache.
            if (!Finite(normal) || !Finite(offset) || normal.sqrMagnitude < 1e-12f || nodes.Length == 0) return new UnityEngine.Vector3[0];
            double normalMagnitude = Math.Sqrt((double)normal.x * normal.x + (double)normal.y * normal.y + (double)normal.z * normal.z);
            normal = new UnityEngine.Vector3((float)(normal.x / normalMagnitude), (float)(normal.y / normalMagnitude), (float)(normal.z / normalMagnitude));
            // Normalizing both parts keeps the same plane with distances in world units: normal
            // (0,0,2), offset 4 becomes (0,0,1), offset 2.
            offset = (float)(offset / normalMagnitude);
            var query = queries[slot == 0 ? 0 : 1];
            // A hit needs a near-identical normal and an offset within a quarter tolerance; it
            // returns the cached array, shared with earlier callers, which must not modify it.
            if (query.valid && (query.normal - normal).sqrMagnitude < 1e-12f
                && Math.Abs(query.offset - offset) <= epsilon * 0.25f)
                { LastTruncated = query.truncated; return query.points; }
            QueryBuilds++;
            var merged = new Dictionary<SegmentKey, Segment>();
            Collect(0, normal, offset, merged);
            var result = new List<UnityEngine.Vector3>(Math.Min(merged.Count, MaximumSegments) * 2);
            // Keep crossing edges and coplanar edges used by a single triangle (the outline of a coplanar face).
            foreach (var segment in merged.Values)
                if (segment.crossing || segment.coplanar == 1)
                {
                    // Points 2k and 2k+1 form one segment; segments come in dictionary order, not
                    // chained.
                    if (result.Count >= 32768) break; result.Add(segment.a); result.Add(segment.b);
                }
            // Even a truncated result is cached together with its flag.
            query.valid = true; query.truncated = LastTruncated; query.normal = normal; query.offset = offset; query.points = result.ToArray();
            return query.points;
        }

        private void Collect(int index, UnityEngine.Vector3 normal, float offset, Dictionary<SegmentKey, Segment> result)
        {
            // Truncation is flagged and the subtree skipped once either cap is reached.
            if (result.Count >= MaximumSegments || LastTriangleTests >= MaximumTriangleTests) { LastTruncated = true; return; }
            var node = nodes[index];
            var center = node.min * 0.5f + node.max * 0.5f;
            var extents = node.max * 0.5f - node.min * 0.5f;
            double centerDistance = Dot(normal, center) - offset;
            // Half-size of the box projected on the normal: extents (1,1,1) with normal (0,0,1)
            // give radius 1, so a centre 1.5 from the plane is skipped.
            double radius = Math.Abs((double)normal.x) * extents.x + Math.Abs((double)normal.y) * extents.y + Math.Abs((double)normal.z) * extents.z;
            if (Math.Abs(centerDistance) > radius + epsilon) return;
            if (node.left >= 0) { Collect(node.left, normal, offset, result); Collect(node.right, normal, offset, result); return; }
            for (int t = node.start * 3; t < (node.start + node.count) * 3; t += 3)
            {
                if (result.Count >= MaximumSegments || LastTriangleTests >= MaximumTriangleTests)
                { LastTruncated = true; return; }
                LastTriangleTests++;
                var a = vertices[triangles[t]]; var b = vertices[triangles[t + 1]]; var c = vertices[triangles[t + 2]];
                double da = Dot(normal, a) - offset, db = Dot(normal, b) - offset, dc = Dot(normal, c) - offset;
                bool za = Math.Abs(da) <= epsilon, zb = Math.Abs(db) <= epsilon, zc = Math.Abs(dc) <= epsilon;
                // A coplanar triangle adds all three edges; an edge shared by two coplanar
                // triangles reaches count 2 and Section drops it.
                if (za && zb && zc) { Add(a, b, true, result); Add(b, c, true, result); Add(c, a, true, result); continue; }
                // All three vertices strictly on one side means no intersection.
                if ((da > epsilon && db > epsilon && dc > epsilon) || (da < -epsilon && db < -epsilon && dc < -epsilon)) continue;
                UnityEngine.Vector3 p = default(UnityEngine.Vector3), q = default(UnityEngine.Vector3);
                int hits = 0;
                if (za) Hit(a, ref p, ref q, ref hits);
                if (zb) Hit(b, ref p, ref q, ref hits);
                if (zc) Hit(c, ref p, ref q, ref hits);
                // On-plane vertices are recorded before edge crossings; Hit keeps at most two
                // distinct points.
                Edge(a, b, da, db, ref p, ref q, ref hits); Edge(b, c, db, dc, ref p, ref q, ref hits); Edge(c, a, dc, da, ref p, ref q, ref hits);
                // A triangle touching the plane at one vertex yields one hit and no segment.
                if (hits >= 2) Add(p, q, false, result);
            }
        }

        private void Hit(UnityEngine.Vector3 point, ref UnityEngine.Vector3 a, ref UnityEngine.Vector3 b, ref int count)
        {
            // A second point is kept only if farther than the tolerance from the first; later
            // points are ignored.
            if (count == 0) { a = point; count = 1; } else if (count == 1 && (point - a).sqrMagnitude > epsilon * epsilon) { b = point; count = 2; }
        }
        private void Edge(UnityEngine.Vector3 a, UnityEngine.Vector3 b, double da, double db, ref UnityEngine.Vector3 p, ref UnityEngine.Vector3 q, ref int count)
        {
            // Only strictly opposite signs count; t = da/(da-db), so da=1 and db=-3 cut a quarter
            // of the way from a to b.
            if ((da > epsilon && db < -epsilon) || (da < -epsilon && db > epsilon))
                Hit(a + (b - a) * (float)(da / (da - db)), ref p, ref q, ref count);
        }
        private void Add(UnityEngine.Vector3 a, UnityEngine.Vector3 b, bool coplanar, Dictionary<SegmentKey, Segment> result)
        {
            // Non-finite and near-zero-length segments are dropped.
            if (!Finite(a) || !Finite(b) || (a - b).sqrMagnitude <= epsilon * epsilon) return;
            // Endpoints snap to a grid of twice the tolerance from the origin, so points that
            // close usually share a cell.
            var key = new SegmentKey { ax = Quantize(a.x, origin.x), ay = Quantize(a.y, origin.y), az = Quantize(a.z, origin.z),
                bx = Quantize(b.x, origin.x), by = Quantize(b.y, origin.y), bz = Quantize(b.z, origin.z) };
            // Lexicographic endpoint order makes AB and BA produce the same key.
            if (key.ax > key.bx || (key.ax == key.bx && (key.ay > key.by || (key.ay == key.by && key.az > key.bz))))
            { long tx = key.ax, ty = key.ay, tz = key.az; key.ax = key.bx; key.ay = key.by; key.az = key.bz; key.bx = tx; key.by = ty; key.bz = tz; }
            Segment segment;
            if (!result.TryGetValue(key, out segment))
            {
                // At the cap new segments are refused, while existing ones still get updated.
                if (result.Count >= MaximumSegments) return;
                // The first-seen endpoints are stored; Segment is a class, so the update below
                // changes the stored entry.
                segment = new Segment { a = a, b = b }; result.Add(key, segment);
            }
            if (coplanar) segment.coplanar++; else segment.crossing = true;
        }
        private long Quantize(float value, float start) { return (long)Math.Round(((double)value - start) / (epsilon * 2.0)); }
        private static double Dot(UnityEngine.Vector3 a, UnityEngine.Vector3 b) { return (double)a.x * b.x + (double)a.y * b.y + (double)a.z * b.z; }
        private static UnityEngine.Vector3 Min(UnityEngine.Vector3 a, UnityEngine.Vector3 b) { return new UnityEngine.Vector3(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z)); }
        private static UnityEngine.Vector3 Max(UnityEngine.Vector3 a, UnityEngine.Vector3 b) { return new UnityEngine.Vector3(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z)); }
        private static bool Finite(UnityEngine.Vector3 v) { return Finite(v.x) && Finite(v.y) && Finite(v.z); }
        private static bool Finite(float v) { return !float.IsNaN(v) && !float.IsInfinity(v); }
        /// <summary>
        /// Leaves have left and right at -1; start and count are in triangles, not indices.
        /// </summary>
        private struct Node { public UnityEngine.Vector3 min, max; public int start, count, left, right; }
        private sealed class Query { public bool valid, truncated; public UnityEngine.Vector3 normal; public float offset; public UnityEngine.Vector3[] points = new UnityEngine.Vector3[0]; }
        private struct SegmentKey : IEquatable<SegmentKey>
        {
            public long ax, ay, az, bx, by, bz;
            public bool Equals(SegmentKey b) { return ax == b.ax && ay == b.ay && az == b.az && bx == b.bx && by == b.by && bz == b.bz; }
            public override bool Equals(object other) { return other is SegmentKey && Equals((SegmentKey)other); }
            public override int GetHashCode() { unchecked { int h = ax.GetHashCode(); h = h * 397 ^ ay.GetHashCode(); h = h * 397 ^ az.GetHashCode(); h = h * 397 ^ bx.GetHashCode(); h = h * 397 ^ by.GetHashCode(); return h * 397 ^ bz.GetHashCode(); } }
        }
        /// <summary>
        /// Crossing is set by any triangle cutting through the edge; coplanar counts coplanar
        /// triangles sharing it.
        /// </summary>
        private sealed class Segment { public UnityEngine.Vector3 a, b; public bool crossing; public int coplanar; }
    }
}
