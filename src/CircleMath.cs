/*
 * Computes ellipse and cylinder-section geometry in a plane spanned by caller-supplied right and
 * up vectors around a centre. Radii pass through Radius, which takes the absolute value and floors
 * it at MinRadius. Arithmetic runs in double and returns through AsFloat, which throws instead of
 * yielding NaN or infinity. Handle's endpoint offsets feed both HandlePoint and Resize, and
 * Project produces the plane coordinates Resize takes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CraftSettings
{
    public static class CircleMath
    {
        public const float MinRadius = 0.001f;

        public static float SignedHeight(Vector3 center, Vector3 normal, Vector3 world)
        {
            RequireFinite(center);
            RequireFinite(normal);
            RequireFinite(world);
            // The axis is normalised, so only its direction matters; a near-zero length is
            // rejected before the division.
            double length = Math.Sqrt((double)normal.x * normal.x + (double)normal.y * normal.y + (double)normal.z * normal.z);
            if (length < 0.000001d)
            {
                throw new ArgumentException("The cylinder axis must not be zero.");
            }
            return AsFloat(((double)world.x - center.x) * normal.x / length + ((double)world.y - center.y) * normal.y / length + ((double)world.z - center.z) * normal.z / length);
        }

        /// <summary>
        /// Moves height units along the normalised axis, so passing SignedHeight of a point gives
        /// that point's foot on the axis.
        /// </summary>
        public static Vector3 SectionCenter(Vector3 center, Vector3 normal, float height)
        {
            RequireFinite(center);
            RequireFinite(normal);
            RequireFinite(height);
            double length = Math.Sqrt((double)normal.x * normal.x + (double)normal.y * normal.y + (double)normal.z * normal.z);
            if (length < 0.000001d)
            {
                throw new ArgumentException("The cylinder axis must not be zero.");
            }
            return new Vector3(AsFloat(center.x + normal.x * height / length), AsFloat(center.y + normal.y * height / length), AsFloat(center.z + normal.z * height / length));
        }

        public static float SectionSpan(IEnumerable<float> heights)
        {
            if (heights == null) throw new ArgumentNullException("heights");
            // Both bounds start at 0, so the span always includes height 0: heights {2, 5} give 5,
            // not 3, and an empty sequence gives 0.
            double minimum = 0d, maximum = 0d;
            foreach (float value in heights)
            {
                RequireFinite(value);
                minimum = Math.Min(minimum, value);
                maximum = Math.Max(maximum, value);
            }
            return AsFloat(maximum - minimum);
        }

        public static float NextSectionHeight(IEnumerable<float> heights)
        {
            if (heights == null) throw new ArgumentNullException("heights");
            // An empty or all-negative sequence therefore yields 1, while {2.5} yields 3.5.
            float maximum = 0f;
            foreach (float value in heights)
            {
                RequireFinite(value);
                maximum = Math.Max(maximum, value);
            }
            float next = AsFloat(maximum + 1d);
            // From 16777216 upward, adding 1 rounds back to the same float, so without this check
            // the returned height would repeat the maximum.
            if (next <= maximum) throw new ArgumentException("The cylinder height exceeds the supported range.");
            return next;
        }

        public static Vector3 HandlePoint(Vector3 center, Vector3 right, Vector3 up, float rx, float ry, int endpoint)
        {
            RequireFinite(center);
            RequireFinite(right);
            RequireFinite(up);
            // Corner endpoints land at (±rx, ±ry), the corners of the bounding rectangle, not on
            // the ellipse.
            Vector2 role = Handle(endpoint);
            double x = role.x * Radius(rx);
            double y = role.y * Radius(ry);
            return new Vector3(AsFloat(center.x + right.x * x + up.x * y), AsFloat(center.y + right.y * x + up.y * y), AsFloat(center.z + right.z * x + up.z * y));
        }

        /// <summary>
        /// In (right, up) terms, endpoint 0 is the centre, and 1 to 8 run clockwise from the
        /// top-left corner; odd numbers are corners and even numbers edge midpoints.
        /// </summary>
        public static Vector2 Handle(int endpoint)
        {
            switch (endpoint)
            {
                case 0: return new Vector2(0f, 0f);
                case 1: return new Vector2(-1f, 1f);
                case 2: return new Vector2(0f, 1f);
                case 3: return new Vector2(1f, 1f);
                case 4: return new Vector2(1f, 0f);
                case 5: return new Vector2(1f, -1f);
                case 6: return new Vector2(0f, -1f);
                case 7: return new Vector2(-1f, -1f);
                case 8: return new Vector2(-1f, 0f);
                default: throw new ArgumentOutOfRangeException("endpoint");
            }
        }

        public static Vector2 Resize(Vector2 initial, int endpoint, Vector2 projected, bool preserveRatio)
        {
            RequireFinite(initial);
            RequireFinite(projected);
            Vector2 role = Handle(endpoint);
            float baseRx = Radius(initial.x);
            float baseRy = Radius(initial.y);
            // Handle has already run, so an invalid endpoint throws even here; the centre handle
            // leaves both radii as they were.
            if (endpoint == 0) return new Vector2(baseRx, baseRy);

            // Edge handles change only their own axis; Radius takes the absolute value, so
            // dragging past the centre mirrors rather than going negative.
            float rx = role.x == 0f ? baseRx : Radius(projected.x);
            float ry = role.y == 0f ? baseRy : Radius(projected.y);
            if (preserveRatio && role.x != 0f && role.y != 0f)
            {
                double scaleX = (double)rx / baseRx;
                double scaleY = (double)ry / baseRy;
                // The axis that moved further from its original size wins: base (2, 1) dragged to
                // (3, 1.2) gives scales 1.5 and 1.2, so the result is (3, 1.5).
                double scale = Math.Abs(scaleX - 1d) >= Math.Abs(scaleY - 1d) ? scaleX : scaleY;
                scale = Math.Max(scale, Math.Max((double)MinRadius / baseRx, (double)MinRadius / baseRy));
                rx = AsFloat(baseRx * scale);
                ry = AsFloat(baseRy * scale);
            }
            return new Vector2(rx, ry);
        }

        public static Vector2 Project(Vector3 center, Vector3 right, Vector3 up, Vector3 world)
        {
            RequireFinite(center);
            RequireFinite(right);
            RequireFinite(up);
            RequireFinite(world);
            // These dot products equal plane coordinates only when right and up are unit length
            // and perpendicular.
            Vector3 value = world - center;
            return new Vector2(AsFloat((double)value.x * right.x + (double)value.y * right.y + (double)value.z * right.z), AsFloat((double)value.x * up.x + (double)value.y * up.y + (double)value.z * up.z));
        }

        public static Vector3 Point(Vector3 center, Vector3 right, Vector3 up, float rx, float ry, float angle)
        {
            RequireFinite(center);
            RequireFinite(right);
            RequireFinite(up);
            RequireFinite(angle);
            // angle is in radians; 0 gives the point rx along right.
            double x = Radius(rx) * Math.Cos(angle);
            double y = Radius(ry) * Math.Sin(angle);
            return new Vector3(
                AsFloat(center.x + right.x * x + up.x * y),
                AsFloat(center.y + right.y * x + up.y * y),
                AsFloat(center.z + right.z * x + up.z * y));
        }

        public static bool IsCircle(float rx, float ry)
        {
            double a = Radius(rx), b = Radius(ry);
            // Relative tolerance of 0.1%: radii 1 and 1.0009 count as a circle, but 1 and 1.002 do
            // not.
            return Math.Abs(a - b) <= Math.Max(a, b) * 0.001d;
        }

        public static Vector2 FromDimensions(Vector2 existing, float majorOrDiameter, float minor, bool circle)
        {
            RequireFinite(existing);
            RequireFinite(majorOrDiameter);
            if (majorOrDiameter < 0.002f)
            {
                throw new ArgumentException("Circle dimensions must be positive and at least the minimum size.");
            }
            float rx = majorOrDiameter / 2f;
            // For a circle, minor is neither checked nor used.
            if (circle) return new Vector2(rx, rx);

            RequireFinite(minor);
            if (minor < 0.002f)
            {
                throw new ArgumentException("Circle dimensions must be positive and at least the minimum size.");
            }
            if (majorOrDiameter < minor)
            {
                throw new ArgumentException("The major axis must not be shorter than the minor axis.");
            }
            float ry = minor / 2f;
            // The major radius goes to whichever axis was larger before, with ties going to x:
            // existing (1, 3) with major 4 and minor 2 gives (1, 2).
            return existing.x >= existing.y ? new Vector2(rx, ry) : new Vector2(ry, rx);
        }

        public static float Circumference(float rx, float ry)
        {
            double a = Radius(rx), b = Radius(ry);
            double sum = a + b;
            double h = (a - b) * (a - b) / (sum * sum);
            // Ramanujan's second approximation of an ellipse perimeter; with equal radii, h is 0
            // and the result is 2πa.
            return AsFloat(Math.PI * sum * (1d + 3d * h / (10d + Math.Sqrt(4d - 3d * h))));
        }

        private static float Radius(float value)
        {
            RequireFinite(value);
            return Math.Max(MinRadius, Math.Abs(value));
        }

        private static void RequireFinite(float value)
        {
            if (float.IsNaN(value) || float.IsInfinity(value)) throw new ArgumentException("Circle dimensions must be finite.");
        }
        private static void RequireFinite(Vector2 value) { RequireFinite(value.x); RequireFinite(value.y); }
        private static void RequireFinite(Vector3 value) { RequireFinite(value.x); RequireFinite(value.y); RequireFinite(value.z); }
        private static float AsFloat(double value)
        {
            // The range test also catches finite doubles that would become infinity when cast to
            // float.
            if (double.IsNaN(value) || double.IsInfinity(value) || value > float.MaxValue || value < -float.MaxValue)
            {
                throw new ArgumentException("Circle dimensions exceed the supported range.");
            }
            return (float)value;
        }
    }
}
