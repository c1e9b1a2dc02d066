/*
 * Sets villagers' homes and the settlement core again after a save's population has loaded. Arm
 * patches the start of PopulationManager.DeserializeAsync. The prefix hooks a handler onto that
 * manager's OnVillagerLost event and remembers the manager. The handler acts once while the
 * manager still reports loading: it unhooks itself, repairs positions on the master only, then
 * runs the mirror's load pass. The watched manager and one cached delegate are the only shared
 * state.
 */
using System;
using BepInEx.Core.Logging.Interpolation;
using HarmonyLib;
using Il2CppInterop.Runtime;
using SandSailorStudio;
using SSSGame;
using UnityEngine;

namespace AskaMovingDay;

/// <summary>
/// Puts a moved settlement back in its resting place when the host next loads the save.
///
/// The repair waits for a villager to be reported lost while the population loads and then, on
/// the session's master only, sets each villager's home again from its homestead and the
/// settlement's core from its core structure.
/// </summary>
internal static class LoadRepair
{
    private const string Prefix = "[MovingDay][load-repair]";

    /// <summary>
    /// Below this distance a position is left as it is.
    /// </summary>
    private const float MinChange = 0.01f;

    /// <summary>
    /// The manager whose load this repair is watching, kept so the watch can be withdrawn.
    /// </summary>
    private static PopulationManager _loading;
    /// <summary>
    /// Converted once and reused, so removal hands the event the same delegate object that was
    /// added.
    /// </summary>
    private static Il2CppSystem.Action _onVillagerLost;

    internal static void Arm(Harmony harmony)
    {
        // One patch, on the start of the population load.
        ArmingReport.TryPatch(harmony,
            AccessTools.DeclaredMethod(typeof(PopulationManager), nameof(PopulationManager.DeserializeAsync)),
            "SSSGame.PopulationManager.DeserializeAsync [load-repair]",
            prefix: new HarmonyMethod(typeof(LoadRepair), nameof(PopulationLoadPrefix)));
    }

    /// <summary>
    /// Starts a load pass. Any earlier watch is withdrawn first, so two loads cannot repair
    /// twice.
    /// </summary>
    public static void PopulationLoadPrefix(PopulationManager __instance)
    {
        try
        {
            // Drops the watch on any earlier manager before hooking this one.
            Unsubscribe();
            _onVillagerLost ??= DelegateSupport.ConvertDelegate<Il2CppSystem.Action>((Action)OnVillagerLostWhileLoading);
            __instance.OnVillagerLost += _onVillagerLost;
            _loading = __instance;
        }
        catch (Exception e) { Plugin.Log.LogError($"{Prefix} subscribing to the end of the population load threw: {e}"); }
    }

    private static void OnVillagerLostWhileLoading()
    {
        var manager = _loading;
        // With no manager watched, or one that has finished loading, the event is ignored and the
        // watch stays in place.
        if (manager == null || !manager.IsLoading) return;

        // Withdrawn before anything is written, so nothing the repair causes can come back around.
        Unsubscribe();

        try { Run(manager); }
        catch (Exception e) { Plugin.Log.LogError($"{Prefix} threw: {e}"); }

        // The mirror's load pass runs off the same event.
        try { AddonMirror.RunOnLoad(); }
        catch (Exception e) { Plugin.Log.LogError($"[MovingDay][mirror] the load pass threw: {e}"); }
    }

    private static void Unsubscribe()
    {
        var manager = _loading;
        // Cleared before the removal is tried, so even if removal throws,
        // OnVillagerLostWhileLoading no longer sees that manager as being loaded.
        _loading = null;
        if (manager == null || _onVillagerLost == null) return;
        try { manager.OnVillagerLost -= _onVillagerLost; }
        catch (Exception e) { Plugin.Log.LogWarning($"{Prefix} unsubscribing from an earlier population load threw: {e.Message}"); }
    }

    /// <summary>
    /// One pass, run only when the local player is the session's master.
    /// </summary>
    private static void Run(PopulationManager population)
    {
        // Without a settlement manager, playerSettlement stays null and the core step is skipped.
        GameManagers.TryGet<SettlementManager>(out var settlements);
        var playerSettlement = settlements == null ? null : settlements.worldSettlement;

        var allVillagers = population.GetAllVillagers();
        // A null villager list counts as zero villagers, so the loop below does not run.
        int count = allVillagers == null ? 0 : allVillagers.Count;

        // Only the session's master repairs; everyone else keeps what the save says.
        if (!SessionGate.IsLocalPlayerMaster(out _)) return;

        // VILLAGERS. Each villager's home is set again from its homestead's transform; a villager
        // without a homestead is left as it is.
        var villagers = new System.Collections.Generic.List<string>();
        for (int i = 0; i < count; i++)
        {
            var villager = allVillagers[i];
            var homestead = villager == null ? null : villager.GetHomestead();
            // Null villagers are skipped here too, since they yield no homestead.
            if (homestead == null) continue;

            PositionRefresh.SetHomePoint(villager, homestead.transform.position, MinChange, villagers);
        }

        // THE CORE. Set again from the settlement's core structure.
        var corrections = new System.Collections.Generic.List<string>();
        var core = playerSettlement == null ? null : PositionRefresh.FindCore(playerSettlement);
        // Both the settlement and its core must be found; otherwise the core stays where the save
        // put it.
        if (playerSettlement != null && core != null)
            PositionRefresh.SetCorePosition(playerSettlement, core.transform.position, MinChange, corrections);
    }
}
