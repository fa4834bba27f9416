/*
 * Turns a start and current pose into the readings a measuring tool reports: straight-line
 * distance, an angle between two rotations signed by an axis, a twist angle about a fixed axis,
 * and a running total that stays continuous when a reading wraps past ±180 degrees. All angles are
 * in degrees. Degenerate or non-finite input gives 0, or the unchanged total, instead of NaN.
 */
using System;
using UnityEngine;

namespace CraftSettings {
    public static class ToolMeasureMath {
        public static float Distance(Vector3 start, Vector3 current) {
            return Vector3.Distance(start, current);
        }

        public static float SignedRotation(Quaternion start, Quaternion current, Vector3 axis) {
            double startX = start.x;
            double startY = start.y;
            double startZ = start.z;
            double startW = start.w;
            double currentX = current.x;
            double currentY = current.y;
            double currentZ = current.z;
            double currentW = current.w;
            // Squared lengths let inputs that are not unit quaternions still work, because the dot
            // product is divided by their product below.
            double startLengthSquared = startX * startX + startY * startY + startZ * startZ + startW * startW;
            double currentLengthSquared = currentX * currentX + currentY * currentY + currentZ * currentZ + currentW * currentW;
            if (startLengthSquared < 1e-20 || currentLengthSquared < 1e-20 || double.IsNaN(startLengthSquared) || double.IsInfinity(startLengthSquared) || double.IsNaN(currentLengthSquared) || double.IsInfinity(currentLengthSquared)) {
                return 0f;
            }
            double dot = startX * currentX + startY * currentY + startZ * currentZ + startW * currentW;
            // Abs(dot) treats q and -q as the same rotation, so the shorter path is measured. The
            // clamp keeps Acos inside its domain despite rounding, so the magnitude lies in [0,
            // 180].
            double similarity = Math.Min(1d, Math.Max(0d, Math.Abs(dot) / Math.Sqrt(startLengthSquared * currentLengthSquared)));
            double magnitude = 2d * Math.Acos(similarity) * 180d / Math.PI;
            // This is the vector part of current times the conjugate of start, the delta
            // rotation's axis scaled by the sine of half its angle. It is negated when dot is
            // negative, to match the shorter path. Only its sign along the axis is used, so the
            // axis need not be unit length.
            double signedX = -currentW * startX + startW * currentX - currentY * startZ + currentZ * startY;
            double signedY = -currentW * startY + startW * currentY - currentZ * startX + currentX * startZ;
            double signedZ = -currentW * startZ + startW * currentZ - currentX * startY + currentY * startX;
            double signed = (signedX * axis.x + signedY * axis.y + signedZ * axis.z) * (dot < 0d ? -1 : 1);
            return (float)(signed < 0d ? -magnitude : magnitude);
        }

        public static float UnwrapAngle(float previous, float current, float total) {
            if (float.IsNaN(previous) || float.IsInfinity(previous) || float.IsNaN(current) || float.IsInfinity(current) || float.IsNaN(total) || float.IsInfinity(total)) {
                return total;
            }
            // Wrapping by the shortest step: with previous 170 and current -170, delta is -340,
            // becomes 20, and the total rises by 20 instead of falling by 340.
            float delta = (current - previous) % 360f;
            if (delta > 180f) {
                delta -= 360f;
            } else if (delta < -180f) {
                delta += 360f;
            }
            return total + delta;
        }

        public static float FixedAxisRotation(Quaternion basis, Quaternion current, Vector3 axis) {
            double axisX = axis.x;
            double axisY = axis.y;
            double axisZ = axis.z;
            double axisLength = Math.Sqrt(axisX * axisX + axisY * axisY + axisZ * axisZ);
            if (axisLength < 1e-10 || double.IsNaN(axisLength) || double.IsInfinity(axisLength)) {
                return 0f;
            }
            double rotatedX = (double)(-current.w) * (double)basis.x + (double)basis.w * (double)current.x - (double)current.y * (double)basis.z + (double)current.z * (double)basis.y;
            double rotatedY = (double)(-current.w) * (double)basis.y + (double)basis.w * (double)current.y - (double)current.z * (double)basis.x + (double)current.x * (double)basis.z;
            double rotatedZ = (double)(-current.w) * (double)basis.z + (double)basis.w * (double)current.z - (double)current.x * (double)basis.y + (double)current.y * (double)basis.x;
            double rotatedW = (double)current.w * (double)basis.w + (double)current.x * (double)basis.x + (double)current.y * (double)basis.y + (double)current.z * (double)basis.z;
            double sine = (rotatedX * axisX + rotatedY * axisY + rotatedZ * axisZ) / axisLength;
            if (double.IsNaN(sine) || double.IsInfinity(sine) || double.IsNaN(rotatedW) || double.IsInfinity(rotatedW) || sine * sine + rotatedW * rotatedW < 1e-20) {
                return 0f;
            }
            // Atan2 of the axis component against w gives half the twist, so doubling yields
            // (-360, 360], which is then folded. For example, 270 becomes -90.
            double signed = 2d * Math.Atan2(sine, rotatedW) * 180d / Math.PI;
            signed %= 360d;
            if (signed > 180d) {
                signed -= 360d;
            } else if (signed < -180d) {
                signed += 360d;
            }
            return (float)signed;
        }
    }
}
