/*
 * Converts between view directions and pitch/yaw orbit angles, places an orbiting camera at a
 * distance from a focus point, and turns a pixel drag into an orthographic pan offset.
 * CameraPosition sends the direction through OrbitAngles and back through ViewDirection, which
 * yields a unit vector, so the direction's length never scales the distance. Every entry point
 * except OrthographicPan rejects NaN or infinite input with ArgumentException.
 */
using System;
using UnityEngine;

namespace CraftSettings {
public static class EditorAxisMath {
static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
public static Vector2 OrbitAngles(Vector3 direction) {
if (!Finite(direction.x) || !Finite(direction.y) || !Finite(direction.z)) throw new ArgumentException("Invalid view direction.");
double x = direction.x, y = direction.y, z = direction.z, length = Math.Sqrt(x * x + y * y + z * z);
if (length < 1e-12) throw new ArgumentException("View direction cannot be zero.");
double horizontal = Math.Sqrt(x * x + z * z);
// Returns pitch in x and yaw in y, both in radians, with yaw 0 looking down −Z. For a straight-up
// or straight-down direction the yaw is undefined, so 0 is returned. For example, direction (1, 0,
// 0) gives pitch 0 and yaw −π/2.
return new Vector2((float)Math.Asin(Math.Max(-1.0, Math.Min(1.0, y / length))), horizontal < length * 1e-12 ? 0f : (float)Math.Atan2(-x, -z));
}
public static Vector3 ViewDirection(Vector2 angles) {
if (!Finite(angles.x) || !Finite(angles.y)) throw new ArgumentException("Invalid camera angles.");
double horizontal = Math.Cos(angles.x);
return new Vector3((float)(-Math.Sin(angles.y) * horizontal), (float)Math.Sin(angles.x), (float)(-Math.Cos(angles.y) * horizontal));
}
public static Vector3 CameraPosition(Vector3 focus, Vector3 direction, float distance) {
if (!Finite(focus.x) || !Finite(focus.y) || !Finite(focus.z) || !Finite(distance) || distance <= 0f) throw new ArgumentException("Invalid camera focus or distance.");
Vector3 position = focus + ViewDirection(OrbitAngles(direction)) * distance;
if (!Finite(position.x) || !Finite(position.y) || !Finite(position.z)) throw new ArgumentException("Camera position exceeds the supported range.");
return position;
}
public static Vector3 OrthographicPan(Vector3 right, Vector3 up, Vector2 delta, float halfHeight, int pixelHeight) {
// Converts pixels to world units from the orthographic half height. For example, half height 5 on
// a 500 px view gives 0.02, so a drag of (10, 0) returns −0.2 along right, opposite to the drag.
float worldPerPixel = halfHeight * 2f / Mathf.Max(1, pixelHeight);
return (right * delta.x + up * delta.y) * -worldPerPixel;
}
}
}
