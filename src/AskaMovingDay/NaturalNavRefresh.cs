/*
 * Marks a one-metre square of the terrain navmesh dirty around both the old and the new spot of a
 * moved object, so pathing there gets rebuilt. A missing builder or any exception ends the refresh
 * without affecting the move.
 */
using System;
using BepInEx.Logging;
using SSSGame;
using UnityEngine;

namespace AskaMovingDay;

// Tells the live navmesh that natural scenery changed where it stands, by
// marking a small region dirty at the old and the new spot.
internal static class NaturalNavRefresh
{
    private const string Prefix = "[MovingDay][commit][natural][nav]";
    private const float SpotHalfSize = 0.5f;

    internal static void Run(Vector3 from, Vector3 to, string name)
    {
        try
        {
            TerrainNavmeshBuilder builder = NavigationRefresh.TryGetBuilder(out _);
            if (builder == null) return;

            builder.MarkDirtyRegion(Spot(from));
            builder.MarkDirtyRegion(Spot(to));
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"{Prefix} '{name}': marking the navmesh dirty threw, so villagers path as before the move until the cells rebuild: {ex}");
        }
    }

    /// <summary>
    /// Example: a spot at x 10, z 20 gives a rect starting at (9.5, 19.5), 1 by 1, with world z
    /// mapped onto the rect's y.
    /// </summary>
    private static Rect Spot(Vector3 at)
        => new(at.x - SpotHalfSize, at.z - SpotHalfSize, 1f, 1f);
}
