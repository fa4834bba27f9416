// Stand-in for Unity's engine (UnityEngine): Physics ray casts as simple geometric tests against the
// enabled colliders of active objects (box, sphere, capsule, mesh triangles); no simulation.
using System;
using System.Collections.Generic;

namespace UnityEngine {
    /// <summary>
    /// Only point, normal, distance and collider are ever filled in this stub; Unity's RaycastHit
    /// also reports transform, rigidbody, triangleIndex, barycentric and texture coordinates, which
    /// do not exist here.
    /// </summary>
    public struct RaycastHit {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; internal set; }
    }

    public static class Physics {
        const int IgnoreRaycastLayer = 2;

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance) {
            var hits = new List<RaycastHit>();
            if (ray.direction == Vector3.zero) return hits.ToArray();
            foreach (Collider collider in Object.FindObjectsOfType<Collider>()) {
                if (collider == null || !collider.enabled || !collider.gameObject.activeInHierarchy) continue;
                if (collider.gameObject.layer == IgnoreRaycastLayer) continue;
                if (Cast(collider, ray, out RaycastHit hit) && hit.distance <= maxDistance) hits.Add(hit);
            }
            return hits.ToArray();
        }

        static bool Cast(Collider collider, Ray ray, out RaycastHit hit) {
            hit = new RaycastHit { collider = collider };
            Matrix4x4 toWorld = collider.transform.localToWorldMatrix;
            Matrix4x4 toLocal = collider.transform.worldToLocalMatrix;
            // In local space the ray keeps its world parameter: p(t) = o + t d with d unnormalized.
            Vector3 o = toLocal.MultiplyPoint3x4(ray.origin), d = toLocal.MultiplyVector(ray.direction);
            float t;
            Vector3 localNormal;
            if (collider is SphereCollider sphere) {
                // The sphere stays a sphere, scaled by the largest axis scale, as in Unity.
                Vector3 c = toWorld.MultiplyPoint3x4(sphere.center);
                float scale = Math.Max(toWorld.MultiplyVector(Vector3.right).magnitude,
                    Math.Max(toWorld.MultiplyVector(Vector3.up).magnitude, toWorld.MultiplyVector(Vector3.forward).magnitude));
                float radius = sphere.radius * scale;
                if (!Sphere(ray.origin - c, ray.direction, radius, out t)) return false;
                hit.distance = t;
                hit.point = ray.GetPoint(t);
                hit.normal = (hit.point - c).normalized;
                return true;
            }
            if (collider is CapsuleCollider capsule) {
                // As in Unity: the radius scales by the larger of the two cross axes, the height by its own axis, and a
                // capsule shorter than its diameter is a sphere.
                Vector3 axis = capsule.direction == 0 ? Vector3.right : capsule.direction == 2 ? Vector3.forward : Vector3.up;
                Vector3 cross1 = capsule.direction == 0 ? Vector3.up : Vector3.right, cross2 = capsule.direction == 2 ? Vector3.up : Vector3.forward;
                Vector3 c = toWorld.MultiplyPoint3x4(capsule.center), along = toWorld.MultiplyVector(axis);
                float radius = capsule.radius * Math.Max(toWorld.MultiplyVector(cross1).magnitude, toWorld.MultiplyVector(cross2).magnitude);
                float half = Math.Max(0f, capsule.height * along.magnitude * 0.5f - radius);
                if (!Capsule(ray.origin, ray.direction, c - along.normalized * half, c + along.normalized * half, radius, out t, out Vector3 nearest)) return false;
                hit.distance = t;
                hit.point = ray.GetPoint(t);
                hit.normal = (hit.point - nearest).normalized;
                return true;
            }
            if (collider is BoxCollider box) {
                if (!Box(o, d, box.center - box.size * 0.5f, box.center + box.size * 0.5f, out t, out localNormal)) return false;
            } else if (collider is MeshCollider meshCollider && meshCollider.sharedMesh != null) {
                if (!Triangles(o, d, meshCollider.sharedMesh.vertices, meshCollider.sharedMesh.triangles, out t, out localNormal)) return false;
            } else {
                return false;
            }
            hit.distance = t;
            hit.point = ray.GetPoint(t);
            hit.normal = toLocal.transpose.MultiplyVector(localNormal).normalized;
            return true;
        }

        static bool Sphere(Vector3 offset, Vector3 d, float radius, out float t) {
            double b = Vector3.Dot(offset, d), c = offset.sqrMagnitude - (double)radius * radius;
            double disc = b * b - c;
            t = 0f;
            if (c <= 0 || disc < 0) return false;
            double near = -b - Math.Sqrt(disc);
            if (near < 0) return false;
            t = (float)near;
            return true;
        }

        // The nearest hit of a unit ray on the capsule around segment p0-p1: its side (the cylinder, between the ends)
        // or one of its end spheres; nearest is the point of the segment under the hit. A ray starting inside misses.
        static bool Capsule(Vector3 o, Vector3 d, Vector3 p0, Vector3 p1, float radius, out float t, out Vector3 nearest) {
            t = 0f; nearest = p0;
            Vector3 axis = p1 - p0;
            double length = axis.magnitude;
            Vector3 u = length > 1e-9 ? axis / (float)length : Vector3.zero;
            Vector3 w = o - p0;
            double along = Vector3.Dot(w, u);
            Vector3 radial = w - u * (float)Math.Max(0.0, Math.Min(length, along));
            if (radial.sqrMagnitude <= (double)radius * radius) return false;
            double best = double.PositiveInfinity;
            if (length > 1e-9) {
                Vector3 dp = d - u * Vector3.Dot(d, u), wp = w - u * (float)along;
                double a = dp.sqrMagnitude, b = Vector3.Dot(wp, dp), c = wp.sqrMagnitude - (double)radius * radius;
                double disc = b * b - a * c;
                if (a > 1e-12 && disc >= 0) {
                    double side = (-b - Math.Sqrt(disc)) / a, at = along + side * Vector3.Dot(d, u);
                    if (side >= 0 && at >= 0 && at <= length) { best = side; nearest = p0 + u * (float)at; }
                }
            }
            foreach (Vector3 end in new[] { p0, p1 }) {
                float cap;
                if (Sphere(o - end, d, radius, out cap) && cap < best) { best = cap; nearest = end; }
            }
            if (double.IsPositiveInfinity(best)) return false;
            t = (float)best;
            return true;
        }

        static bool Box(Vector3 o, Vector3 d, Vector3 lo, Vector3 hi, out float t, out Vector3 normal) {
            double tNear = double.NegativeInfinity, tFar = double.PositiveInfinity;
            int axis = -1;
            t = 0f; normal = Vector3.zero;
            for (int i = 0; i < 3; i++) {
                if (Math.Abs(d[i]) < 1e-12) {
                    if (o[i] < lo[i] || o[i] > hi[i]) return false;
                    continue;
                }
                double t1 = (lo[i] - o[i]) / (double)d[i], t2 = (hi[i] - o[i]) / (double)d[i];
                if (t1 > t2) { double tmp = t1; t1 = t2; t2 = tmp; }
                if (t1 > tNear) { tNear = t1; axis = i; }
                if (t2 < tFar) tFar = t2;
                if (tNear > tFar) return false;
            }
            // A ray starting inside the box does not hit it, as in Unity.
            if (axis < 0 || tNear < 0) return false;
            t = (float)tNear;
            normal[axis] = d[axis] > 0 ? -1f : 1f;
            return true;
        }

        static bool Triangles(Vector3 o, Vector3 d, Vector3[] vertices, int[] triangles, out float t, out Vector3 normal) {
            t = float.PositiveInfinity; normal = Vector3.zero;
            if (vertices == null || triangles == null) return false;
            for (int i = 0; i + 2 < triangles.Length; i += 3) {
                int i0 = triangles[i], i1 = triangles[i + 1], i2 = triangles[i + 2];
                if (i0 < 0 || i1 < 0 || i2 < 0 || i0 >= vertices.Length || i1 >= vertices.Length || i2 >= vertices.Length) continue;
                Vector3 a = vertices[i0], e1 = vertices[i1] - a, e2 = vertices[i2] - a;
                // Unity's triangles are clockwise seen from the front (left-handed), so the front
                // normal is Cross(e1, e2); back faces are not hit.
                Vector3 n = Vector3.Cross(e1, e2);
                if (Vector3.Dot(n, d) >= 0f) continue;
                Vector3 p = Vector3.Cross(d, e2);
                double det = Vector3.Dot(e1, p);
                if (Math.Abs(det) < 1e-20) continue;
                Vector3 s = o - a;
                double u = Vector3.Dot(s, p) / det;
                if (u < 0 || u > 1) continue;
                Vector3 q = Vector3.Cross(s, e1);
                double v = Vector3.Dot(d, q) / det;
                if (v < 0 || u + v > 1) continue;
                double hitT = Vector3.Dot(e2, q) / det;
                if (hitT < 0 || hitT >= t) continue;
                t = (float)hitT;
                normal = n;
            }
            return !float.IsPositiveInfinity(t);
        }
    }
}
