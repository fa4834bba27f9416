/*
 * Builds four corners of a rectangle that lies in the plane through point with the given normal.
 * The rectangle is centred on the bounds centre projected onto that plane and sized to cover the
 * bounds with margin. Non-finite input, a near-zero normal or a non-finite result gives an empty
 * array.
 */
using UnityEngine;

namespace CraftSettings
{
    public static class SlicePlanePreviewMath
    {
        public static Vector3[] Corners(Bounds bounds, Vector3 point, Vector3 normal)
        {
            if (!Finite(bounds.center) || !Finite(bounds.extents) || !Finite(point) || !Finite(normal) || normal.sqrMagnitude < 1e-5f) return new Vector3[0];
            normal = normal.normalized;
            // The helper axis is picked so it is not parallel to the normal: an up normal takes
            // right, giving u = right.
            var helper = Mathf.Abs(normal.y) > 0.5f ? Vector3.right : Mathf.Abs(normal.x) > 0.5f ? Vector3.forward : Vector3.right;
            var u = Vector3.Cross(Vector3.Cross(normal, helper), normal).normalized;
            if (u.sqrMagnitude < 1e-5f) return new Vector3[0];
            var v = Vector3.Cross(normal, u).normalized;
            // Half-size is the bounds extent along the axis times 1.25, at least 0.3: extents
            // (2,1,1) along u = right give 2.5.
            float major = Mathf.Max(0.3f, Vector3.Dot(bounds.extents, Abs(u)) * 1.25f);
            float minor = Mathf.Max(0.3f, Vector3.Dot(bounds.extents, Abs(v)) * 1.25f);
            // Moves the bounds centre along the normal onto the plane.
            var center = bounds.center + normal * Vector3.Dot(normal, point - bounds.center);
            if (!Finite(center) || !Finite(major) || !Finite(minor)) return new Vector3[0];
            // Corners go around the rectangle, so consecutive corners share an edge.
            var corners = new[] { center - u * major - v * minor, center + u * major - v * minor, center + u * major + v * minor, center - u * major + v * minor };
            foreach (var corner in corners) if (!Finite(corner)) return new Vector3[0];
            return corners;
        }
        private static Vector3 Abs(Vector3 value) { return new Vector3(Mathf.Abs(value.x), Mathf.Abs(value.y), Mathf.Abs(value.z)); }
        private static bool Finite(Vector3 value) { return Finite(value.x) && Finite(value.y) && Finite(value.z); }
        private static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
    }
}
