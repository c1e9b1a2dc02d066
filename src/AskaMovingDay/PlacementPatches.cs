/*
 * Registers and implements the Harmony patches on the game's structure-placement code. The two
 * Build prefixes catch a confirmed build. For the mod's own builder they read the placement's
 * pivot pose and rotation index, hand them to MovingDayTool, and skip the game's build. For any
 * other builder they let the build run, unless a move is in flight, in which case they abandon it.
 * The footprint patches make colliders that GhostSession marks as exempt pass the game's checks,
 * either by answering the check directly or by adding them to the game's ignore collection in a
 * prefix and taking them out in the matching postfix through Harmony's __state. The _EndBuilding
 * postfixes note a pending build-mode exit, and Arm also wires the ShellValidation and
 * NaturalPreview postfixes.
 */
using BepInEx.Logging;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using SSSGame;
using UnityEngine;
using Il2CppCollections = Il2CppSystem.Collections.Generic;
using MgdList = System.Collections.Generic.List<UnityEngine.Collider>;

namespace AskaMovingDay;

/// <summary>
/// The game's structure-placement patches, armed through <see cref="ArmingReport"/> so a failure
/// is a line naming the method rather than a quiet loss of the placement and the footprint grace.
/// </summary>
public static class PlacementPatches
{
    /// <summary>
    /// Reported to the host when the confirmed <see cref="Placement"/> could not be read, so a
    /// rotation is never forced from a value that is not there.
    /// </summary>
    internal const int UnknownConfigurationIndex = int.MinValue;

    // These have to be the exact parameter lists the game declares its Build overloads with,
    // because AccessTools.DeclaredMethod resolves each overload by them.
    private static readonly System.Type[] BuildArgs3 =
    [typeof(Settlement), typeof(Structure), typeof(StructureTemplate.Options)];

    /// <summary>
    /// Parameter list of the five-argument Build overload, the one that also takes the
    /// StructureTemplate and the Placement.
    /// </summary>
    private static readonly System.Type[] BuildArgs5 =
    [typeof(StructureTemplate), typeof(Placement), typeof(Settlement), typeof(Structure),
     typeof(StructureTemplate.Options)];

    /// <summary>
    /// Patches are armed in this order. On the ValidateFootprint overload that takes an ignore
    /// collection, two postfixes with equal priority are registered, and Harmony runs
    /// equal-priority postfixes in registration order. So the ignore-list cleanup runs before the
    /// shell postfix registered further down.
    /// </summary>
    internal static void Arm(Harmony harmony)
    {
        var buildPrefix = new HarmonyMethod(typeof(PlacementPatches), nameof(BuildPrefix));
        var buildWithPlacementPrefix = new HarmonyMethod(
            typeof(PlacementPatches), nameof(BuildPrefixWithPlacement));
        var endPostfix = new HarmonyMethod(typeof(PlacementPatches), nameof(EndBuildingPostfix));

        ArmDeclared(harmony, typeof(PlayerBuilder), nameof(PlayerBuilder.Build),
            BuildArgs3, required: true, prefix: buildPrefix);
        // The Placement-carrying overload: a build confirmed through it must be suppressed as
        // surely as one from the other.
        ArmDeclared(harmony, typeof(PlayerBuilder), nameof(PlayerBuilder.Build),
            BuildArgs5, required: true, prefix: buildWithPlacementPrefix);

        // The game asks the placement gate whether a tile takes a footprint through these
        // overloads. While a structure is being moved, its own colliders are exempt.
        ArmDeclared(harmony, typeof(FootprintValidator), "_CheckValidFootprint",
            [typeof(BoxCollider), typeof(Il2CppReferenceArray<Collider>), typeof(Il2CppCollections.ICollection<Collider>)],
            required: true,
            prefix: new HarmonyMethod(typeof(PlacementPatches), nameof(CheckFootprintIgnorePrefix)),
            postfix: new HarmonyMethod(typeof(PlacementPatches), nameof(CheckFootprintIgnorePostfix)));
        // Declared on StructureLogic itself.
        ArmDeclared(harmony, typeof(StructureLogic), "ValidateFootprint",
            [typeof(LayerMask), typeof(Il2CppCollections.ICollection<Collider>)],
            required: true,
            prefix: new HarmonyMethod(typeof(PlacementPatches), nameof(ValidateFootprintPrefix)),
            postfix: new HarmonyMethod(typeof(PlacementPatches), nameof(ValidateFootprintPostfix)));
        // The single-collider overload gets only a prefix, and that prefix can skip the game's
        // check altogether for an exempt collider.
        ArmDeclared(harmony, typeof(FootprintValidator), "_CheckValidFootprint",
            [typeof(BoxCollider), typeof(Collider)],
            required: true,
            prefix: new HarmonyMethod(typeof(PlacementPatches), nameof(CheckValidFootprintPrefix)));

        // The terminal point the Build pass runs through once a structure has been spawned and
        // charged, however it was reached.
        ArmDeclared(harmony, typeof(PlayerBuilder), "_EndBuilding", [],
            required: true, postfix: endPostfix);

        // Each controller subtype may declare its own _EndBuilding, so each is patched where it
        // exists.
        foreach (var type in new[]
        {
            typeof(PlayerBuilder_NewController),
            typeof(PlayerBuilder_Invector),
            typeof(PlayerBuilder_Naughty)
        })
            ArmDeclared(harmony, type, "_EndBuilding", [], required: false, postfix: endPostfix);

        // The shell validation runs after the game's own footprint check, on both overloads.
        ArmDeclared(harmony, typeof(StructureLogic), "ValidateFootprint",
            [typeof(LayerMask), typeof(Il2CppCollections.ICollection<Collider>)],
            required: true,
            postfix: new HarmonyMethod(typeof(ShellValidation), nameof(ShellValidation.ValidateFootprintShellPostfix)));
        // The single-collider ValidateFootprint overload gets only the shell postfix. No
        // ignore-list injection is armed on it.
        ArmDeclared(harmony, typeof(StructureLogic), "ValidateFootprint",
            [typeof(LayerMask), typeof(Collider)],
            required: true,
            postfix: new HarmonyMethod(typeof(ShellValidation), nameof(ShellValidation.ValidateFootprintShellPostfix)));

        // First among the postfixes, so the natural verdict is written onto the game's answer
        // before any other postfix reads or changes it.
        ArmDeclared(harmony, typeof(PlayerBuilder), "get_BuildPlacement", [],
            required: true,
            postfix: new HarmonyMethod(typeof(NaturalPreview), nameof(NaturalPreview.NaturalVerdictPostfix))
            {
                priority = Priority.First
            });
    }

    /// <summary>
    /// Captures the confirmed <see cref="Placement"/> before the real build turns it into a
    /// structure, then suppresses the build.
    /// </summary>
    public static bool BuildPrefix(PlayerBuilder __instance)
        => HandleConfirmedBuild(__instance, null, "Build3");

    /// <summary>
    /// The Placement-carrying overload, for the same confirmation through the other door: it reads
    /// the Placement its argument carries and falls back to the one the builder holds only when
    /// the argument is not there.
    /// </summary>
    public static bool BuildPrefixWithPlacement(PlayerBuilder __instance, Placement placement)
        => HandleConfirmedBuild(__instance, placement, "Build5");

    /// <summary>
    /// Returns Harmony's run-original flag. It is true only for a builder that is not ours while no
    /// move is in flight. Every path for our own builder returns false, whether the pose was
    /// captured, the placement was null, or something threw, so the game never spawns or charges
    /// the structure.
    /// </summary>
    private static bool HandleConfirmedBuild(PlayerBuilder instance, Placement placementArg, string overloadTag)
    {
        // A builder that is not ours with no move in flight reaches the return-true line and
        // builds normally.
        if (!GhostSession.IsOurBuilder(instance))
        {
            // Any other builder on the client is the player's own. But a build confirmed while a
            // move is in flight would spawn and charge for a second structure, so it is
            // suppressed and the move abandoned.
            if (MovingDayTool.IsMoveInFlight)
            {
                Plugin.Log.LogError(
                    "[MovingDay] a build was confirmed while a move was in flight, but the builder was " +
                    "not ours - suppressing it and abandoning the move rather than spawning and charging " +
                    "for a second structure.");
                // OnPlacementLost comes before the return, so the move is abandoned as well as the
                // build skipped.
                MovingDayTool.OnPlacementLost();
                return false;
            }
            return true;
        }

        try
        {
            // Read through the base type rather than the builder's own property.
            var placement = placementArg ?? ((StructureBuilder)instance).BuildPlacement;
            // This check is reached when the argument was null and the builder's own
            // BuildPlacement is null too. The Build3 path always passes null, so there it depends
            // on BuildPlacement alone.
            if (placement is null)
            {
                Plugin.Log.LogWarning(
                    "[MovingDay] the confirmed placement could not be read - abandoning the move rather " +
                    "than guessing where it goes.");
                MovingDayTool.OnPlacementLost();
                return false;
            }

            // The pivot pose of the confirmed placement.
            var position = placement.GetPivotPosition();
            var rotation = placement.GetPivotRotation();
            // The placement's own rotation reading.
            int configurationIndex;
            // A failed rotation read is caught on its own so that the position and rotation
            // already read are still confirmed. MovingDayTool then receives
            // UnknownConfigurationIndex instead of a real index.
            try
            {
                configurationIndex = placement.ConfigurationIndex;
            }
            catch (System.Exception rotationEx)
            {
                configurationIndex = UnknownConfigurationIndex;
                Plugin.Log.LogWarning(
                    "[MovingDay] reading the confirmed Placement.ConfigurationIndex threw: " +
                    rotationEx.Message);
            }
            // Reached only after the pivot position, rotation and index are all in hand. A throw
            // in GetPivotPosition or GetPivotRotation lands in the outer catch instead.
            MovingDayTool.OnPlacementConfirmed(position, rotation, configurationIndex);
        }
        catch (System.Exception ex)
        {
            Plugin.Log.LogError("[MovingDay] capturing the confirmed placement threw: " + ex);
            // Even on a throw the build is suppressed, so no structure is spawned or charged.
            MovingDayTool.OnPlacementLost();
        }

        return false;
    }

    /// <summary>
    /// The game's own answer about whether a collider is a valid footprint, except for the
    /// colliders that are exempt while a structure is being moved.
    /// </summary>
    /// <remarks>
    /// Any other collider - and every collider outside a move - falls straight through to the
    /// game's own verdict.
    /// </remarks>
    public static bool CheckValidFootprintPrefix(Collider colliderToTest, ref bool __result)
    {
        try
        {
            // Harmony prefix protocol: returning true runs the game's method, which then sets
            // __result. Returning false skips it and keeps the __result set here.
            if (!GhostSession.IsExemptCollider(colliderToTest))
                return true; // the game answers
            __result = true;
            return false; // answered as valid, the game's check skipped
        }
        catch (System.Exception ex)
        {
            // A throw keeps the placement open rather than handing the answer back to the game.
            Plugin.Log.LogError(
                "[MovingDay] the footprint exemption check threw, so this collider is answered as " +
                "valid rather than handed back to the game: " + ex);
            // A throw here is treated as an exempt collider, so the tile reads as valid.
            __result = true;
            return false;
        }
    }

    /// <summary>
    /// Adds the exempt colliders to the game's ignore list for the length of the check; the
    /// postfix removes them again.
    /// </summary>
    public static void ValidateFootprintPrefix(
        Il2CppCollections.ICollection<Collider> toIgnoreFromOverlap, out MgdList __state)
    {
        // __state is assigned before the try so that the out parameter is definitely set on the
        // catch path. If AddExemptColliders throws, the postfix then receives null.
        __state = null;
        try { __state = GhostSession.AddExemptColliders(toIgnoreFromOverlap); }
        catch (System.Exception ex)
        {
            Plugin.Log.LogError("[MovingDay] the footprint ignore-list injection threw: " + ex);
        }
    }

    public static void ValidateFootprintPostfix(
        Il2CppCollections.ICollection<Collider> toIgnoreFromOverlap, MgdList __state)
    {
        // Harmony passes the prefix's __state into this postfix. RemoveExemptColliders therefore
        // gets back whatever AddExemptColliders returned for this same call, which is null if the
        // injection threw.
        try { GhostSession.RemoveExemptColliders(toIgnoreFromOverlap, __state); }
        catch (System.Exception ex)
        {
            Plugin.Log.LogError("[MovingDay] the footprint ignore-list cleanup threw: " + ex);
        }
    }

    /// <summary>
    /// Adds the exempt colliders to the validator's ignore list for the length of the check; the
    /// postfix removes them again.
    /// </summary>
    public static void CheckFootprintIgnorePrefix(
        Il2CppCollections.ICollection<Collider> collidersToIgnore, out MgdList __state)
    {
        // Set before the try for the same reason as in ValidateFootprintPrefix: the catch path
        // must leave the out parameter assigned.
        __state = null;
        try { __state = GhostSession.AddExemptColliders(collidersToIgnore); }
        catch (System.Exception ex)
        {
            Plugin.Log.LogError("[MovingDay] the footprint ignore-list injection threw: " + ex);
        }
    }

    public static void CheckFootprintIgnorePostfix(
        Il2CppCollections.ICollection<Collider> collidersToIgnore, MgdList __state)
    {
        // Undoes the injection made by CheckFootprintIgnorePrefix for this same call, using the
        // state it returned.
        try { GhostSession.RemoveExemptColliders(collidersToIgnore, __state); }
        catch (System.Exception ex)
        {
            Plugin.Log.LogError("[MovingDay] the footprint ignore-list cleanup threw: " + ex);
        }
    }

    /// <summary>
    /// The one terminal point the Build pass runs through, however it was reached. For our own
    /// builder the build-mode exit is noted as pending.
    /// </summary>
    public static void EndBuildingPostfix(PlayerBuilder __instance)
    {
        try
        {
            // Builders that are not ours end their build pass untouched. No exit is recorded for
            // them.
            if (!GhostSession.IsOurBuilder(__instance))
                return;
            GhostSession.NoteBuildModeExitPending();
        }
        catch (System.Exception ex)
        {
            Plugin.Log.LogError("[MovingDay] handling the game's build-mode exit threw: " + ex);
        }
    }

    private static void ArmDeclared(Harmony harmony, System.Type type, string name,
        System.Type[] parameters, bool required, HarmonyMethod prefix = null, HarmonyMethod postfix = null)
    {
        // DeclaredMethod finds only methods declared on the type itself, not inherited ones. That
        // is why each controller subtype is looked up separately and may come back null.
        var original = AccessTools.DeclaredMethod(type, name, parameters);
        if (original == null && !required)
            return;
        // Only an optional method that was not found is skipped silently. A required one reaches
        // TryPatch even when original is null, with a label built from the type's full name and
        // the method name.
        ArmingReport.TryPatch(harmony, original, type.FullName + "." + name, prefix, postfix);
    }
}
