/*
 * Cuts triangle meshes with planes and stores the list of cuts as text. Validate checks and
 * normalises each SliceOperation; Serialize and Parse convert a history of up to 128 operations to
 * a compact '|' and ',' string and back, validating in both directions. Apply clips every triangle
 * of every material group against the operation's planes and fan-triangulates what remains. It
 * calls Process twice: once to count output vertices, and once to fill arrays sized exactly from
 * that count. Replay applies a history in order, feeding each result into the next cut. Output
 * meshes are unwelded: each kept triangle gets three vertices of its own, with at most 3,000,000
 * vertices in total.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace CraftSettings
{
    /// <summary>
    /// Flat per-vertex arrays plus one triangle index list per material group. Normals and uv may
    /// be empty; otherwise they match vertices one to one.
    /// </summary>
    public sealed class SliceMeshData
    {
        public Vector3[] vertices = new Vector3[0];
        public Vector3[] normals = new Vector3[0];
        public Vector2[] uv = new Vector2[0];
        public List<int[]> groups = new List<int[]>();

        public SliceMeshData()
        {
        }

        /// <summary>
        /// Stores the given arrays and list as they are, without copying or checking; ValidateMesh
        /// checks them when the mesh is sliced.
        /// </summary>
        public SliceMeshData(Vector3[] positions, Vector3[] vertexNormals,
                             Vector2[] textureCoordinates, List<int[]> materialGroups)
        {
            vertices = positions;
            normals = vertexNormals;
            uv = textureCoordinates;
            groups = materialGroups;
        }
    }

    /// <summary>
    /// One cut, with each plane written as normal·p = offset. Mode 0 keeps normal·p ≤ first and
    /// mode 1 keeps normal·p ≥ first. Mode 2 removes a band: it keeps normal·p ≤ first, plus the
    /// points with normal·p &gt; first that also satisfy secondNormal·p ≥ second (normal is used
    /// when secondNormal is zero).
    /// </summary>
    public struct SliceOperation
    {
        public int mode;
        public Vector3 normal;
        public Vector3 secondNormal;
        public float first;
        public float second;

        /// <summary>
        /// secondNormal stays zero, so a second boundary, if used, shares normal.
        /// </summary>
        public SliceOperation(int kind, Vector3 direction, float start, float end)
        {
            mode = kind;
            normal = direction;
            secondNormal = new Vector3();
            first = start;
            second = end;
        }

        public SliceOperation(int kind, Vector3 direction, float start,
                              Vector3 endDirection, float end)
        {
            mode = kind;
            normal = direction;
            secondNormal = endDirection;
            first = start;
            second = end;
        }
    }

    public static class ReferenceSliceMath
    {
        public const int MaximumVertices = 3000000;
        public const int MaximumOperations = 128;
        /// <summary>
        /// Limit on the text length Parse accepts.
        /// </summary>
        const int MaximumSerializedLength = 32768;

        /// <summary>
        /// Working copy of one corner; normal and uv stay zero when the mesh has none.
        /// </summary>
        struct Vertex
        {
            public Vector3 position;
            public Vector3 normal;
            public Vector2 uv;
        }

        static bool Finite(float value)
        {
            // Rejects NaN and both infinities; applied to operation and mesh values before any
            // clipping arithmetic.
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        static bool Finite(Vector3 value)
        {
            return Finite(value.x) && Finite(value.y) && Finite(value.z);
        }

        static bool Finite(Vector2 value)
        {
            return Finite(value.x) && Finite(value.y);
        }

        /// <summary>
        /// Returns a normalised copy. The normal is scaled to unit length in double precision, and
        /// its offset is divided by the same length so the plane does not move. For example, normal
        /// (0,2,0) with first 4 becomes (0,1,0) with first 2. Normals within 1e-6 of unit length
        /// are left unchanged.
        /// </summary>
        public static SliceOperation Validate(SliceOperation operation)
        {
            if (operation.mode < 0 || operation.mode > 2 ||
                !Finite(operation.normal) || !Finite(operation.secondNormal) ||
                !Finite(operation.first) || !Finite(operation.second))
                throw new ArgumentException("Slice operation contains an invalid mode or non-finite value.");

            // Only mode 2 can carry its own second normal, and only when that normal is nonzero;
            // otherwise second shares normal and is rescaled along with first.
            bool ownSecondNormal = operation.mode == 2 &&
                             (operation.secondNormal.x != 0f || operation.secondNormal.y != 0f ||
                              operation.secondNormal.z != 0f);
            double length = Math.Sqrt((double)operation.normal.x * operation.normal.x +
                                      (double)operation.normal.y * operation.normal.y +
                                      (double)operation.normal.z * operation.normal.z);
            if (length <= 0d)
                throw new ArgumentException("Slice plane normal must be nonzero.");
            if (Math.Abs(length - 1d) > 1e-6d)
            {
                operation.normal = new Vector3(
                    (float)(operation.normal.x / length),
                    (float)(operation.normal.y / length),
                    (float)(operation.normal.z / length));
                operation.first = (float)(operation.first / length);
                if (!ownSecondNormal)
                    operation.second = (float)(operation.second / length);
                // Dividing by a tiny length can overflow a float offset to infinity, and that case
                // is rejected here.
                if (!Finite(operation.first) || !Finite(operation.second))
                    throw new ArgumentException("Normalized slice offsets exceed the supported range.");
            }
            if (ownSecondNormal)
            {
                double secondLength = Math.Sqrt((double)operation.secondNormal.x * operation.secondNormal.x +
                                                (double)operation.secondNormal.y * operation.secondNormal.y +
                                                (double)operation.secondNormal.z * operation.secondNormal.z);
                if (Math.Abs(secondLength - 1d) > 1e-6d)
                {
                    operation.secondNormal = new Vector3(
                        (float)(operation.secondNormal.x / secondLength),
                        (float)(operation.secondNormal.y / secondLength),
                        (float)(operation.secondNormal.z / secondLength));
                    // The second offset is rescaled by its own normal's length.
                    operation.second = (float)(operation.second / secondLength);
                    if (!Finite(operation.second))
                        throw new ArgumentException("Normalized second slice offset exceeds the supported range.");
                }
            }
            else
                operation.secondNormal = new Vector3();
            if (operation.mode == 2)
            {
                // A second normal exactly equal to the normalised first normal counts as the same
                // direction, so the band is a slab between two parallel planes.
                bool sameDirection = !ownSecondNormal ||
                                     (operation.normal.x == operation.secondNormal.x &&
                                      operation.normal.y == operation.secondNormal.y &&
                                      operation.normal.z == operation.secondNormal.z);
                if (sameDirection)
                {
                    // Only offsets sharing one normal are swapped into order, so first 5 and
                    // second 2 become 2 and 5. An explicit equal second normal with first above
                    // second goes to the width check instead.
                    if (!ownSecondNormal && operation.first > operation.second)
                    {
                        float swap = operation.first;
                        operation.first = operation.second;
                        operation.second = swap;
                    }
                    // A band 1e-6 wide or narrower is rejected, which includes equal boundaries.
                    if ((double)operation.second - operation.first <= 1e-6d)
                        throw new ArgumentException("Slice band must have two distinct ordered boundaries.");
                    // Clearing the equal second normal makes the operation serialize in the
                    // shorter six-field form.
                    operation.secondNormal = new Vector3();
                }
            }
            return operation;
        }

        /// <summary>
        /// Validates each operation in input order and throws as soon as a 129th operation appears;
        /// a null sequence throws as well.
        /// </summary>
        static List<SliceOperation> Operations(IEnumerable<SliceOperation> operations)
        {
            if (operations == null)
                throw new ArgumentNullException("operations");
            List<SliceOperation> validated = new List<SliceOperation>();
            foreach (SliceOperation operation in operations)
            {
                if (validated.Count >= MaximumOperations)
                    throw new ArgumentException("Slice history exceeds the 128-operation limit.");
                validated.Add(Validate(operation));
            }
            return validated;
        }

        /// <summary>
        /// Writes each validated operation as the mode, then normal x, y and z, first and second;
        /// secondNormal is appended only when nonzero. Each entry therefore has 6 or 9 comma
        /// fields, matching Parse; for example, mode 0 with normal (0,1,0) and first 2 gives
        /// "0,0,1,0,2,0". Floats use the round-trip "R" format with the invariant culture, so Parse
        /// restores the same values under any locale.
        /// </summary>
        public static string Serialize(IEnumerable<SliceOperation> operations)
        {
            StringBuilder output = new StringBuilder();
            foreach (SliceOperation operation in Operations(operations))
            {
                // '|' goes only between entries, so an empty history gives an empty string.
                if (output.Length > 0)
                    output.Append('|');
                output.Append(operation.mode.ToString(CultureInfo.InvariantCulture));
                float[] components = new float[] {
                    operation.normal.x,
                    operation.normal.y,
                    operation.normal.z,
                    operation.first,
                    operation.second
                };
                foreach (float component in components)
                {
                    output.Append(',');
                    output.Append(component.ToString("R", CultureInfo.InvariantCulture));
                }
                if (operation.secondNormal.x != 0f || operation.secondNormal.y != 0f ||
                    operation.secondNormal.z != 0f)
                {
                    foreach (float component in new float[] {
                        operation.secondNormal.x, operation.secondNormal.y, operation.secondNormal.z
                    })
                    {
                        output.Append(',');
                        output.Append(component.ToString("R", CultureInfo.InvariantCulture));
                    }
                }
            }
            return output.ToString();
        }

        /// <summary>
        /// Null or empty text gives an empty list. Any other text must split into at most 128
        /// entries of 6 or 9 comma fields, each number finite. Every entry passes through Validate,
        /// so a parsed history holds the same normalised values Serialize would write.
        /// </summary>
        public static List<SliceOperation> Parse(string text)
        {
            List<SliceOperation> result = new List<SliceOperation>();
            if (text == null || text.Length == 0)
                return result;
            // Checked before splitting, so oversized text is rejected without parsing any entry.
            if (text.Length > MaximumSerializedLength)
                throw new ArgumentException("Serialized slice history is too long.");

            string[] operations = text.Split('|');
            if (operations.Length > MaximumOperations)
                throw new ArgumentException("Slice history exceeds the 128-operation limit.");
            foreach (string item in operations)
            {
                string[] parts = item.Split(',');
                int mode;
                if ((parts.Length != 6 && parts.Length != 9) ||
                    !int.TryParse(parts[0], NumberStyles.Integer,
                                  CultureInfo.InvariantCulture, out mode))
                    throw new ArgumentException("Invalid serialized slice operation.");
                float[] values = new float[parts.Length - 1];
                for (int i = 0; i < values.Length; ++i)
                {
                    if (!float.TryParse(parts[i + 1], NumberStyles.Float,
                                        CultureInfo.InvariantCulture, out values[i]) ||
                        !Finite(values[i]))
                        throw new ArgumentException("Invalid serialized slice number.");
                }
                // With 9 fields the last three form the second normal; values[4] is still the
                // second offset.
                Vector3 second = parts.Length == 9 ?
                    new Vector3(values[5], values[6], values[7]) : new Vector3();
                result.Add(Validate(new SliceOperation(mode,
                    new Vector3(values[0], values[1], values[2]), values[3], second, values[4])));
            }
            return result;
        }

        static void ValidateMesh(SliceMeshData source)
        {
            // Throws on the first problem found. Normals and uv may each be null or empty;
            // otherwise they need one entry per vertex. Every group must be a whole number of
            // triangles with indices inside the vertex array.
            if (source == null)
                throw new ArgumentNullException("source");
            if (source.vertices == null || source.groups == null)
                throw new ArgumentException("Slice mesh needs vertices and material groups.");
            if (source.vertices.Length > MaximumVertices)
                throw new ArgumentException("Slice mesh exceeds the 3,000,000-vertex limit.");
            int count = source.vertices.Length;
            if (source.normals != null && source.normals.Length != 0 && source.normals.Length != count)
                throw new ArgumentException("Slice mesh normal count does not match its vertices.");
            if (source.uv != null && source.uv.Length != 0 && source.uv.Length != count)
                throw new ArgumentException("Slice mesh UV count does not match its vertices.");
            foreach (Vector3 vertex in source.vertices)
            {
                if (!Finite(vertex))
                    throw new ArgumentException("Slice mesh contains a non-finite vertex.");
            }
            if (source.normals != null)
            {
                foreach (Vector3 normal in source.normals)
                {
                    if (!Finite(normal))
                        throw new ArgumentException("Slice mesh contains a non-finite normal.");
                }
            }
            if (source.uv != null)
            {
                foreach (Vector2 coordinate in source.uv)
                {
                    if (!Finite(coordinate))
                        throw new ArgumentException("Slice mesh contains a non-finite UV.");
                }
            }
            foreach (int[] group in source.groups)
            {
                if (group == null || group.Length % 3 != 0)
                    throw new ArgumentException("Slice mesh material group is not a triangle list.");
                foreach (int index in group)
                {
                    if (index < 0 || index >= count)
                        throw new ArgumentException("Slice mesh triangle index is out of range.");
                }
            }
        }

        /// <summary>
        /// Signed distance, in double, from the plane normal·p = boundary; it is a true distance
        /// because Validate makes normals unit length. greater flips the sign so "inside" is always
        /// the non-positive side. For example, normal (0,1,0), boundary 2 and a point at y = 5 give
        /// 3, or -3 with greater.
        /// </summary>
        static double Distance(Vertex vertex, Vector3 normal, float boundary, bool greater)
        {
            double raw = (double)normal.x * vertex.position.x +
                         (double)normal.y * vertex.position.y +
                         (double)normal.z * vertex.position.z - boundary;
            return greater ? -raw : raw;
        }

        static float Blend(float start, float end, double fraction)
        {
            return (float)(start + (end - start) * fraction);
        }

        static Vertex Blend(Vertex start, Vertex end, double fraction)
        {
            // Fraction is clamped to 0..1, so the new vertex always lies on the edge between the
            // two corners; interpolated normals are not renormalised.
            fraction = Math.Max(0d, Math.Min(1d, fraction));
            return new Vertex {
                position = new Vector3(
                    Blend(start.position.x, end.position.x, fraction),
                    Blend(start.position.y, end.position.y, fraction),
                    Blend(start.position.z, end.position.z, fraction)),
                normal = new Vector3(
                    Blend(start.normal.x, end.normal.x, fraction),
                    Blend(start.normal.y, end.normal.y, fraction),
                    Blend(start.normal.z, end.normal.z, fraction)),
                uv = new Vector2(
                    Blend(start.uv.x, end.uv.x, fraction),
                    Blend(start.uv.y, end.uv.y, fraction))
            };
        }

        /// <summary>
        /// Clips a convex polygon against one plane, walking edges from the last vertex to the
        /// first. An edge that crosses the plane adds the crossing point, and an end vertex on the
        /// inside is kept. With strict, vertices exactly on the plane count as outside. One plane
        /// adds at most one corner, so a triangle becomes at most 4 corners and a second clip at
        /// most 5, within the 6 and 8 slots Apply allocates.
        /// </summary>
        static int Clip(Vertex[] source, int sourceCount, Vertex[] polygon,
                        Vector3 normal, float boundary, bool greater, bool strict)
        {
            if (sourceCount == 0)
                return 0;
            int result = 0;
            Vertex previous = source[sourceCount - 1];
            double previousDistance = Distance(previous, normal, boundary, greater);
            for (int index = 0; index < sourceCount; ++index)
            {
                Vertex current = source[index];
                double currentDistance = Distance(current, normal, boundary, greater);
                bool previousInside = strict ? previousDistance < 0d : previousDistance <= 0d;
                bool currentInside = strict ? currentDistance < 0d : currentDistance <= 0d;
                if (previousInside != currentInside)
                    polygon[result++] = Blend(previous, current,
                                              previousDistance / (previousDistance - currentDistance));
                if (currentInside)
                    polygon[result++] = current;
                previous = current;
                previousDistance = currentDistance;
            }
            return result;
        }

        /// <summary>
        /// Keeps a triangle only if the squared cross product of its two edges exceeds 1e-24 times
        /// the product of their squared lengths, so the sine of the corner angle must be above
        /// 1e-12. Zero-area and sliver pieces from clipping are dropped.
        /// </summary>
        static bool Triangle(Vertex a, Vertex b, Vertex c)
        {
            double ux = (double)b.position.x - a.position.x;
            double uy = (double)b.position.y - a.position.y;
            double uz = (double)b.position.z - a.position.z;
            double vx = (double)c.position.x - a.position.x;
            double vy = (double)c.position.y - a.position.y;
            double vz = (double)c.position.z - a.position.z;
            double cx = uy * vz - uz * vy;
            double cy = uz * vx - ux * vz;
            double cz = ux * vy - uy * vx;
            double crossLength = cx * cx + cy * cy + cz * cz;
            double scale = (ux * ux + uy * uy + uz * uz) * (vx * vx + vy * vy + vz * vz);
            return crossLength > 0d && crossLength > scale * 1e-24d;
        }

        static Vertex Read(SliceMeshData source, int index, bool normals, bool uv)
        {
            return new Vertex {
                position = source.vertices[index],
                normal = normals ? source.normals[index] : new Vector3(),
                uv = uv ? source.uv[index] : new Vector2()
            };
        }

        /// <summary>
        /// Clips every triangle of one group and returns how many vertices it keeps. With output
        /// null it only counts; with output set it writes each kept triangle's three vertices from
        /// offset onward, and their indices into output.groups[group]. Both runs get the same
        /// inputs and keep the same triangles, which lets Apply size its arrays from the first run.
        /// </summary>
        static int Process(SliceMeshData source, SliceOperation operation, int group,
                           Vertex[] triangle, Vertex[] polygon, Vertex[] scratch,
                           SliceMeshData output, int offset)
        {
            bool normals = source.normals != null && source.normals.Length != 0;
            bool uv = source.uv != null && source.uv.Length != 0;
            int kept = 0;
            int[] indices = source.groups[group];
            for (int start = 0; start < indices.Length; start += 3)
            {
                for (int corner = 0; corner < 3; ++corner)
                    triangle[corner] = Read(source, indices[start + corner], normals, uv);

                // Mode 2 clips each triangle twice, once for each side of the band, and may emit
                // pieces from both passes.
                int passes = operation.mode == 2 ? 2 : 1;
                for (int pass = 0; pass < passes; ++pass)
                {
                    // Modes 0 and 1, and pass 0 of mode 2, clip against normal and first. Only
                    // mode 2's second pass uses second and, when set, secondNormal, keeping the
                    // far side.
                    bool greater = operation.mode == 1 || (operation.mode == 2 && pass == 1);
                    float boundary = operation.mode == 2 && pass == 1 ? operation.second : operation.first;
                    Vector3 boundaryNormal = operation.mode == 2 && pass == 1 &&
                        (operation.secondNormal.x != 0f || operation.secondNormal.y != 0f ||
                         operation.secondNormal.z != 0f) ? operation.secondNormal : operation.normal;
                    int count = Clip(triangle, 3, polygon, boundaryNormal, boundary,
                                     greater, false);
                    Vertex[] current = polygon;
                    // The far-side piece is also clipped strictly to normal·p > first. A point on
                    // the first plane then belongs to pass 0 only, and no area is emitted twice
                    // when the two planes are not parallel.
                    if (operation.mode == 2 && pass == 1)
                    {
                        count = Clip(polygon, count, scratch, operation.normal,
                                     operation.first, true, true);
                        current = scratch;
                    }
                    // Fan triangulation from the first corner; a convex polygon with n corners
                    // gives n - 2 triangles.
                    for (int fan = 1; fan + 1 < count; ++fan)
                    {
                        if (!Triangle(current[0], current[fan], current[fan + 1]))
                            continue;
                        // The sum is taken in long before any write, so it cannot overflow int,
                        // and the cap also applies during the counting pass.
                        if ((long)offset + kept + 3L > MaximumVertices)
                            throw new ArgumentException("Slice result exceeds the 3,000,000-vertex limit; use a simpler model or fewer cuts.");
                        if (output != null)
                        {
                            for (int vertex = 0; vertex < 3; ++vertex)
                            {
                                Vertex written = vertex == 0 ? current[0] :
                                    (vertex == 1 ? current[fan] : current[fan + 1]);
                                int target = offset + kept + vertex;
                                output.vertices[target] = written.position;
                                if (normals)
                                    output.normals[target] = written.normal;
                                if (uv)
                                    output.uv[target] = written.uv;
                                // Indices sit in the group's own array but point at global vertex
                                // slots, and no two triangles share a slot.
                                output.groups[group][kept + vertex] = target;
                            }
                        }
                        kept += 3;
                    }
                }
            }
            return kept;
        }

        /// <summary>
        /// Validates both inputs, counts the kept vertices per group, and allocates the result with
        /// exact lengths (normals and uv only if the source has them). It then runs the same
        /// clipping again to fill the result. Groups keep their order even when they end up empty,
        /// so a mesh lying entirely on the removed side yields empty arrays.
        /// </summary>
        public static SliceMeshData Apply(SliceMeshData source, SliceOperation operation)
        {
            ValidateMesh(source);
            operation = Validate(operation);
            int[] counts = new int[source.groups.Count];
            Vertex[] triangle = new Vertex[3];
            // Buffers reused for every triangle; their sizes cover the at most 4 and 5 corners
            // Clip can produce.
            Vertex[] polygon = new Vertex[6];
            Vertex[] scratch = new Vertex[8];
            int total = 0;
            for (int group = 0; group < counts.Length; ++group)
            {
                counts[group] = Process(source, operation, group, triangle, polygon, scratch, null, total);
                total += counts[group];
            }
            bool normals = source.normals != null && source.normals.Length != 0;
            bool uv = source.uv != null && source.uv.Length != 0;
            SliceMeshData result = new SliceMeshData {
                vertices = new Vector3[total],
                normals = new Vector3[normals ? total : 0],
                uv = new Vector2[uv ? total : 0]
            };
            foreach (int count in counts)
                result.groups.Add(new int[count]);
            // Offsets advance by the same counts as in the first pass, so each group's vertices
            // are contiguous.
            int offset = 0;
            for (int group = 0; group < counts.Length; ++group)
                offset += Process(source, operation, group, triangle, polygon, scratch, result, offset);
            return result;
        }

        /// <summary>
        /// Validates the mesh and the whole history before cutting, then applies each operation to
        /// the previous result; Apply checks each intermediate mesh again.
        /// </summary>
        public static SliceMeshData Replay(SliceMeshData source, IEnumerable<SliceOperation> operations)
        {
            ValidateMesh(source);
            List<SliceOperation> history = Operations(operations);
            if (history.Count > 0)
            {
                SliceMeshData result = source;
                foreach (SliceOperation operation in history)
                    result = Apply(result, operation);
                return result;
            }
            // With no operations a deep copy is returned, so callers never receive the source
            // arrays; null normals or uv become empty arrays.
            SliceMeshData copy = new SliceMeshData {
                vertices = (Vector3[])source.vertices.Clone(),
                normals = source.normals == null ? new Vector3[0] : (Vector3[])source.normals.Clone(),
                uv = source.uv == null ? new Vector2[0] : (Vector2[])source.uv.Clone()
            };
            foreach (int[] group in source.groups)
                copy.groups.Add((int[])group.Clone());
            return copy;
        }
    }
}
