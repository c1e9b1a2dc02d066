/*
 * Wraps each Harmony patch attempt so that a missing target method or a throwing Patch call is
 * logged under its label and returned as false instead of escaping to the caller. Two shared
 * counters tally attempts and successes across every call, so their difference shows how many
 * hooks failed to attach.
 */
using System;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;

namespace AskaMovingDay;

/// <summary>
/// Records which Harmony arming steps succeeded or failed. Arming every patch through this single
/// helper gives one diagnosable surface instead of silent coverage holes.
/// </summary>
internal static class ArmingReport
{
    /// <summary>
    /// Attempts one patch and records the outcome. <paramref name="target"/> missing or Harmony
    /// refusing both count as failures; neither throws into the caller.
    /// </summary>
    internal static bool TryPatch(
        Harmony harmony,
        MethodBase? target,
        string label,
        HarmonyMethod? prefix = null,
        HarmonyMethod? postfix = null)
    {
        // Counted before any check, so a null target still adds to the attempts while leaving
        // Armed unchanged.
        Attempted++;

        if (target == null)
        {
            Plugin.Log.LogWarning($"[arm-fail] {label}: target method not found");
            return false;
        }

        try
        {
            harmony.Patch(target, prefix: prefix, postfix: postfix);
            Armed++;
            return true;
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"[arm-fail] {label}: {ex.Message}");
            return false;
        }
    }

    internal static void LogTotal()
    {
        Plugin.Log.LogInfo($"[MovingDay] armed {Armed} of {Attempted} patches.");
    }

    /// <summary>
    /// Raised only after Patch returns without throwing, so Attempted minus Armed is the number of
    /// failed hooks.
    /// </summary>
    internal static int Armed;
    internal static int Attempted;
}
