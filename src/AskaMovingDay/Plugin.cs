/*
 * BepInEx entry point for the plugin. Load binds three config entries under the MovingDay section,
 * registers MovingDayTool with the Il2Cpp runtime and the local player's tool roster, and then
 * arms every patch group on one Harmony instance before logging the arming total and a load line.
 */
using AskaShared.Game;
using AskaMovingDay;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;
using SSSGame;
using Il2CppCollections = Il2CppSystem.Collections.Generic;
using UnityEngine;

namespace AskaMovingDay;

[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
public class Plugin : BasePlugin
{
    public const string PluginGuid = "ixretro.movingday";
    public const string PluginName = "Moving Day";
    public const string PluginVersion = "1.5.0";

    internal static ManualLogSource Log;
    internal static ConfigEntry<bool> ConfigRequireConfirmation;
    internal static ConfigEntry<KeyCode> ConfigMoveButton;
    internal static ConfigEntry<bool> ConfigMirrorAddons;

    public override void Load()
    {
        Log = base.Log;

        ConfigRequireConfirmation = Config.Bind("MovingDay",
            "RequireConfirmation", true,
            "Ask for confirmation before a structure is actually moved.");

        ConfigMoveButton = Config.Bind("MovingDay",
            "MoveButton", KeyCode.Mouse2,
            "The button that starts a move and cancels one in progress. Mouse2 is the middle mouse button.");

        ConfigMirrorAddons = Config.Bind("MovingDay",
            "MirrorAddons", true,
            "Mirror the add-ons on one side of each workshop, so add-ons on both sides face the same way. " +
            "Nothing is saved. A change takes effect at the next world load.");

        // The type is registered with the Il2Cpp runtime before it is handed, by type, to the tool
        // roster on the next line.
        ClassInjector.RegisterTypeInIl2Cpp<MovingDayTool>();
        // The tool joins the local player's tool roster.
        LocalPlayerTool.Register(Log, "MovingDay_Tool", Vector3.zero, typeof(MovingDayTool));

        // The plugin GUID doubles as the Harmony id, so every group below patches under the same
        // owner.
        var harmony = new Harmony(PluginGuid);
        PlacementPatches.Arm(harmony);
        SelfConflict.Arm(harmony);
        LoadRepair.Arm(harmony);
        AddonMirror.Arm(harmony);
        // Called after all four Arm calls, so the total covers every group.
        ArmingReport.LogTotal();
        Log.LogInfo($"{PluginName} v{PluginVersion} loaded.");
    }

    /// <summary>
    /// With ConditionalAttribute, calls to Trace and the evaluation of their arguments are dropped
    /// from any build compiled without the DEV symbol.
    /// </summary>
    [System.Diagnostics.Conditional("DEV")]
    internal static void Trace(string message)
    {
        Log.LogInfo(message);
    }
}
