/*
 * Mirrors add-on pieces that sit on the negative-x side of the outermost structure above them. It
 * does this in one scan when a world opens and through a Harmony postfix each time a structure is
 * added to a modular building's container. Both paths use IsWorkshopAddon and then Mirror, which
 * calls StructureMirror.TryApply. Arm installs the hook. RunOnLoad sets the shared per-world flag,
 * and the postfix does nothing until RunOnLoad has passed its checks.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using SandSailorStudio;
using SSSGame;
using UnityEngine;

namespace AskaMovingDay;

/// <summary>
/// Optionally mirrors walls, windows and doors that an add-on mod such as Workshop adds, so that a modular building can be built in mirror image.
/// </summary>
/// <remarks>
/// It acts only on the host when the setting is on.
/// </remarks>
internal static class AddonMirror
{
    private const string Prefix = "[MovingDay][mirror]";

    /// <summary>The name prefix that Workshop's structures carry.</summary>
    private const string WorkshopPrefix = "Workshop_";

    /// <summary>Whether add-ons are mirrored in this world, decided once when it loads rather than once for each structure.</summary>
    private static bool _mirrorThisWorld;

    /// <summary>Arms the hook that mirrors an add-on's walls when they are added to a mirrored building.</summary>
    /// <param name="harmony">The instance that is patching.</param>
    internal static void Arm(Harmony harmony)
    {
        // DeclaredMethod finds the method only when ModularBuilding itself declares it, and it may
        // be non-public.
        MethodInfo method = AccessTools.DeclaredMethod(typeof(ModularBuilding), "_OnStructureAddedToContainer");

        // Only AddedToContainerPostfix is supplied as a hook, and the other slot is null, so the
        // game's method runs before this code does.
        ArmingReport.TryPatch(
            harmony,
            method,
            "SSSGame.ModularBuilding._OnStructureAddedToContainer [mirror]",
            null,
            new HarmonyMethod(typeof(AddonMirror), nameof(AddedToContainerPostfix)));
    }

    /// <summary>Whether a structure is an add-on that the game does not see, and so which way it is mirrored.</summary>
    /// <param name="structure">The structure, which may be none.</param>
    /// <param name="onMirroredSide">Whether it is on the mirrored side of the structure it is built on.</param>
    /// <param name="localNormal">The axis in its own space along which it is mirrored.</param>
    /// <returns>Whether <paramref name="structure"/> is an add-on on a modular building.</returns>
    internal static bool IsWorkshopAddon(Structure? structure, out bool onMirroredSide, out Vector3 localNormal)
    {
        onMirroredSide = false;
        localNormal = Vector3.zero;

        if (structure == null)
        {
            return false;
        }

        // The add-on itself.

        BuildingModule? module = structure!.GetModule();
        if (module == null)
        {
            return false;
        }

        // The outermost structure that the add-on sits under.
        Structure? top = TopStructure(structure);

        // When no ancestor carries a Structure, TopStructure returns the piece itself, so the
        // pointer comparison rejects free-standing pieces. The Workshop name test is made on the
        // outermost structure, not on the piece.
        if (top == null || top.Pointer == structure.Pointer || !IsWorkshop(top))
        {
            return false;
        }

        ModularBuilding? building = top.GetModularBuilding();

        // Pieces parented beneath that structure are rejected unless its modular building holds
        // their module.
        if (building == null || !building.HasModule(module))
        {
            return false;
        }

        // The side is the add-on's position in the space of the structure it is built on.

        Transform own = structure.transform;
        Transform origin = top.transform;
        // For example, a piece at local x = -1.5 in the outermost structure's space is on the
        // mirrored side, while x = 0 is not.
        onMirroredSide = origin.InverseTransformPoint(own.position).x < 0f;

        Vector3 toOrigin = own.InverseTransformDirection(origin.position - own.position);
        // toOrigin is the direction to the outermost structure, given in the piece's own axes. A
        // direction mostly along z, such as (0.4, 0, -3), flips across x (right). A direction
        // mostly along x, such as (2, 0, 0.5), flips across z (forward). Equal magnitudes pick
        // right.
        localNormal = Mathf.Abs(toOrigin.z) >= Mathf.Abs(toOrigin.x) ? Vector3.right : Vector3.forward;
        return true;
    }

    /// <summary>Decides whether add-ons are mirrored in this world, and mirrors those that are already loaded.</summary>
    internal static void RunOnLoad()
    {
        // The flag is cleared first, so a world opened with the setting off, or as a client, never
        // keeps true from an earlier world.
        _mirrorThisWorld = false;

        if (!Plugin.ConfigMirrorAddons.Value)
        {
            return;
        }

        if (!SessionGate.IsLocalPlayerMaster(out _))
        {
            return;
        }

        _mirrorThisWorld = true;

        Il2CppArrayBase<Structure>? loaded = UnityEngine.Object.FindObjectsOfType<Structure>();
        int found = 0;
        int mirrored = 0;
        int failed = 0;

        for (int i = 0; loaded is not null && i < loaded.Length; i++)
        {
            if (!IsWorkshopAddon(loaded[i], out bool mirror, out Vector3 normal))
            {
                continue;
            }

            found++;

            if (!mirror)
            {
                continue;
            }

            // Mirror catches its own exceptions, so one failing piece does not stop the scan. Its
            // threw output separates a failure from a piece that needed no change.
            if (Mirror(loaded[i], normal, out bool threw))
            {
                mirrored++;
            }

            if (threw)
            {
                failed++;
            }
        }
    }

    /// <summary>Mirrors an add-on that has just been added to a building.</summary>
    /// <param name="__instance">The building that the add-on has been added to.</param>
    /// <param name="structure">The add-on that has been added.</param>
    public static void AddedToContainerPostfix(ModularBuilding __instance, Structure structure)
    {
        // This is checked first because the postfix runs after every addition to any modular
        // building.
        if (!_mirrorThisWorld)
        {
            return;
        }

        try
        {
            // The result of TryGet is not checked. A null manager skips the loading test, and the
            // piece is still processed.
            SandSailorStudio.GameManagers.TryGet(out SettlementManager? manager);

            // A world that is still loading is left alone.
            if (manager != null && manager.IsLoading)
            {
                return;
            }

            if (!IsWorkshopAddon(structure, out bool onMirroredSide, out Vector3 localNormal) || !onMirroredSide)
            {
                return;
            }

            // Only the host does this.
            if (!SessionGate.IsLocalPlayerMaster(out _))
            {
                return;
            }

            Mirror(structure, localNormal, out _);
        }
        catch (Exception e)
        {
            // Exceptions from the checks are logged here instead of escaping into the patched game
            // method.
            Plugin.Log.LogError($"{Prefix} the new add-on pass threw: {e}");
        }
    }

    /// <summary>Mirrors one add-on, and reports whether it threw rather than whether it changed anything.</summary>
    /// <param name="structure">The add-on.</param>
    /// <param name="localNormal">The axis in its own space along which it is mirrored.</param>
    /// <param name="threw">Whether it threw, as opposed to there being nothing to do.</param>
    /// <returns>Whether it was mirrored.</returns>
    private static bool Mirror(Structure structure, Vector3 localNormal, out bool threw)
    {
        threw = false;
        // The name is read before the attempt, so the log line can still identify the piece if
        // TryApply throws.
        string name = structure.name;

        try
        {
            if (StructureMirror.TryApply(structure, localNormal, out _))
            {
                return true;
            }
        }
        catch (Exception e)
        {
            threw = true;

            Plugin.Log.LogError($"{Prefix} mirroring '{name}' threw: {e}");
        }

        return false;
    }

    /// <summary>The highest structure above <paramref name="structure"/> in the hierarchy, or the structure itself if there is none.</summary>
    private static Structure? TopStructure(Structure structure)
    {
        Structure top = structure;

        // The walk goes all the way to the root instead of stopping at the first Structure. With
        // structures A above B above the piece, A is returned.
        for (Transform? parent = structure.transform.parent; parent != null; parent = parent!.parent)
        {
            Structure? containing = parent!.GetComponent<Structure>();

            if (containing != null)
            {
                top = containing;
            }
        }

        return top;
    }

    /// <summary>Whether a structure is a Workshop structure, which is distinguished by its name.</summary>
    private static bool IsWorkshop(Structure structure) => structure.name.StartsWith(WorkshopPrefix, StringComparison.Ordinal);
}
