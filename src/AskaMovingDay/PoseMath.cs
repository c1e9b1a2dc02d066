/*
 * Stateless checks that a position or rotation is usable as a structure pose: every component
 * finite, and for a quaternion a non-negligible length.
 */
namespace AskaMovingDay;

using UnityEngine;

/// <summary>
/// The client's checks on structure poses.
/// </summary>
/// <remarks>
/// A build confirmation must carry a usable position and rotation.
/// </remarks>
internal static class PoseMath
{
    /// <summary>
    /// A vector that can be the authority for a structure's pose: finite on every axis. A
    /// quaternion additionally must not have collapsed to zero length.
    /// </summary>
    internal static bool IsUsable(Vector3 v)
    {
        return IsFinite(v.x) && IsFinite(v.y) && IsFinite(v.z);
    }

    internal static bool IsUsable(Quaternion q)
    {
        if (!IsFinite(q.x) || !IsFinite(q.y) || !IsFinite(q.z) || !IsFinite(q.w))
            return false;
        // Compares the squared length, so the threshold means a length above 0.001. The all-zero
        // quaternion gives 0 and fails, while identity (0,0,0,1) gives 1 and passes.
        return q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w > 1e-6f;
    }

    internal static bool IsFinite(float f)
    {
        // Rejects NaN and both infinities.
        return !float.IsNaN(f) && !float.IsInfinity(f);
    }
}
