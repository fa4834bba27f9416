using System;
using UnityEngine;

namespace CraftSettings
{
    /// <summary>Pure camera-ray interval for a contour segment. Polygon shadow testing remains outside this type.</summary>
    public static class SliceContourProjection
    {
        /// <summary>Returns the visible [first, last] parameters of segment AB over the camera's valid depth range.</summary>
        public static bool DepthInterval(float a, float b, float near, float far, out float first, out float last)
        {
            first = 0f; last = 1f;
            if (!Finite(a) || !Finite(b) || !Finite(near) || !Finite(far) || near <= 0f || far <= near) return false;
            double span = (double)b - a;
            // A segment at constant depth is either wholly visible or wholly hidden; first and
            // last stay 0 and 1.
            if (span == 0.0) return a >= near && a <= far;
            // Example: a = 0.5, b = 2.5, near 1, far 100 gives t0 = 0.25 and t1 = 49.75, clamped
            // to [0.25, 1].
            double t0 = (near - a) / span, t1 = (far - a) / span;
            first = (float)Math.Max(0.0, Math.Min(t0, t1)); last = (float)Math.Min(1.0, Math.Max(t0, t1));
            return first <= last;
        }
        private static bool Finite(float v) { return !float.IsNaN(v) && !float.IsInfinity(v); }
    }
}
