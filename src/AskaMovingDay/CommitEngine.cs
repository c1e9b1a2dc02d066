/*
 * Moves a built structure to a confirmed position and rotation in one guarded pass. TryMove checks
 * the session, master status and pose, then decides whether a skewed-node structure needs a
 * different variant. With the transform still at the origin it captures occupants, penned animals
 * and the old pose. It then writes the new pose, re-seats, refreshes and re-initialises effects in
 * a fixed order, and swaps the variant last. Any refusal before the write leaves the structure
 * untouched and hands a reason back to the caller, while ReplaceVariant only logs its own
 * failures.
 */
using System;
using Il2CppInterop.Runtime.InteropTypes;
using SSSGame;
using UnityEngine;

namespace AskaMovingDay;

/// <summary>
/// Applies a confirmed pose - position AND rotation - to the structure of a move session.
/// Refusals are logged and handed back as a reason.
/// </summary>
internal static class CommitEngine
{
    /// <summary>
    /// Refusals use Prefix, while problems during the variant swap, which runs after the move, use
    /// VariantPrefix, so a log line shows whether the structure had already moved.
    /// </summary>
    private const string Prefix = "[MovingDay][commit]";
    private const string VariantPrefix = "[MovingDay][variant]";

    /// <summary>
    /// Moves the session's structure to the given pose. Returns true when the session target still
    /// resolves, the local player is master, the pose is usable, the variant could be decided and
    /// the transform write did not throw. False with <paramref name="failReason"/> set otherwise.
    /// </summary>
    internal static bool TryMove(MoveSession session, Vector3 position, Quaternion rotation, int configurationIndex, out string? failReason)
    {
        // Each check sets failReason, logs and returns before anything is read from or written to
        // the structure.
        if (session == null) { failReason = "the move was lost before it could be applied"; Plugin.Log.LogWarning($"{Prefix} refused: there is no move session."); return false; }
        string name = session.DisplayName;
        if (!session.IsTargetAlive()) { failReason = "the structure no longer exists"; Plugin.Log.LogWarning($"{Prefix} refused for '{name}': the target is gone, dismantled or inactive."); return false; }
        // The gate supplies its own reason text, which is passed to the caller and the log
        // unchanged.
        if (!SessionGate.IsLocalPlayerMaster(out string? gateReason)) { failReason = gateReason; Plugin.Log.LogWarning($"{Prefix} refused for '{name}': {gateReason}."); return false; }
        if (!PoseMath.IsUsable(position)) { failReason = "the confirmed position could not be used"; Plugin.Log.LogWarning($"{Prefix} refused for '{name}': the confirmed position {Fmt(position)} is not a finite point."); return false; }
        if (!PoseMath.IsUsable(rotation)) { failReason = "the confirmed rotation could not be used"; Plugin.Log.LogWarning($"{Prefix} refused for '{name}': the confirmed rotation ({rotation.x},{rotation.y},{rotation.z},{rotation.w}) is not a usable quaternion."); return false; }

        Structure target = session.Target;

        Transform transform;
        // Reading the transform is wrapped so that any exception becomes a refusal rather than
        // escaping from TryMove.
        try
        {
            transform = target.transform;
        }
        catch (Exception ex)
        {
            failReason = "the structure could not be read";
            Plugin.Log.LogError($"{Prefix} reading '{name}' transform threw: {ex}");
            return false;
        }
        if (transform == null) { failReason = "the structure could not be read"; Plugin.Log.LogWarning($"{Prefix} refused for '{name}': it has no transform."); return false; }

        // The variant is decided before anything is captured or written, so refusing here leaves
        // the structure exactly where it was.
        if (!TryResolveVariant(target, configurationIndex, name, out bool replace)) { failReason = "this structure could not be placed on that ground"; return false; }

        // Capture everything the re-seat will need at the ORIGIN, with the transform still untouched.
        Vector3 previousPosition = SafeTransformPosition(transform);
        System.Collections.Generic.List<Occupants.Occupant>? occupants = Occupants.Collect(target, name);
        System.Collections.Generic.List<PenAnimals.Animal>? animals = PenAnimals.Collect(target, name);
        // The captured pose is handed to PositionRefresh.Run after the write, so it must be taken
        // while the transform still holds the old pose.
        PositionRefresh.PreMovePose refreshPre = PositionRefresh.Capture(transform, name);

        // World transform - the exact pose the player confirmed.
        try
        {
            // Position and rotation are written in one call, and a throw here is the last refusal,
            // raised before any captured occupant or animal is touched.
            transform.SetPositionAndRotation(position, rotation);
        }
        catch (Exception ex)
        {
            failReason = "the game refused the new position";
            Plugin.Log.LogError($"{Prefix} SetPositionAndRotation on '{name}' threw: {ex}");
            return false;
        }

        Vector3 delta = SafeTransformPosition(transform) - previousPosition;

        // Re-seat the occupants before the variant replacement.
        Occupants.Reseat(occupants, name);

        PositionRefresh.Run(target, refreshPre, name);

        // Penned animals are re-seated at the new position as well.
        PenAnimals.Reseat(animals, name);

        // Re-initialise the structure's own effects at the new position.
        StructureVfx.Reinit(target, name);

        // The variant is swapped last, once everything else stands at the new pose.
        if (replace) ReplaceVariant(target, configurationIndex, name);

        failReason = null;
        return true;
    }

    /// <summary>
    /// Returns false only to refuse the move, and replace reports whether a swap is needed. A
    /// structure whose template is not a SkewedNodeTemplate never needs one. For a skewed-node
    /// structure, UnknownConfigurationIndex means no variant was found. Otherwise a swap is needed only when the
    /// index differs: current 2 with confirmed 2 gives replace false, and confirmed 3 gives true.
    /// </summary>
    private static bool TryResolveVariant(Structure target, int configurationIndex, string name, out bool replace)
    {
        replace = false;
        try
        {
            StructureTemplate template = target.Template;
            // TryCast yields null when the template is another type, so a null template and a
            // non-skewed template take the same path.
            if ((template == null ? null : template.TryCast<SkewedNodeTemplate>()) == null)
            {
                replace = false;
                return true;
            }
            // An unusable index for a skewed-node structure is a refusal.
            if (configurationIndex == PlacementPatches.UnknownConfigurationIndex)
            {
                Plugin.Log.LogWarning($"{Prefix} refused for '{name}': the confirmed placement did not yield a variant to build it as.");
                return false;
            }
            replace = target.ConfigurationIndex != configurationIndex;
            return true;
        }
        catch (Exception ex)
        {
            // An exception while deciding counts as a refusal, so no move happens with an
            // undecided variant.
            replace = false;
            Plugin.Log.LogError($"{Prefix} refused for '{name}': deciding which variant it should be threw: {ex}");
            return false;
        }
    }

    /// <summary>
    /// Replaces the structure's variant object so it agrees with the new pose: the configuration
    /// index is set first, the game recreates the structure from it, and the replacement's build
    /// site is finished. Failures are logged; the structure then keeps the tilt it was built with.
    /// </summary>
    private static void ReplaceVariant(Structure target, int configurationIndex, string name)
    {
        Structure replacement;
        try
        {
            // This must remain BEFORE _RecreateStructure: the replacement is built from the index.
            target.ConfigurationIndex = configurationIndex;

            // The returned structure, not target, is the one whose build site is finished below.
            replacement = target._RecreateStructure(false);
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"{VariantPrefix} '{name}': replacing it threw, so it stands in the right place with the tilt it was built with: {ex}");
            return;
        }

        // The is-null pattern skips Unity's overloaded equality, so this catches only a missing
        // reference, not a destroyed object.
        if (replacement is null)
        {
            Plugin.Log.LogWarning($"{VariantPrefix} '{name}': the game handed back no replacement, so it stands in the right place with the tilt it was built with.");
            return;
        }

        try
        {
            BuildSite? site = replacement.buildSite;
            if (site == null)
            {
                Plugin.Log.LogWarning($"{VariantPrefix} '{name}': the replacement has no build site to finish - a blueprint may be standing where the structure was.");
                return;
            }
            site.FinishBuild(-1);
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"{VariantPrefix} '{name}': finishing the replacement threw - a blueprint may be standing where the structure was: {ex}");
        }
    }

    // Defensive readers. A destroyed or odd structure must never make them throw.
    private static string SafeConfigurationIndex(Structure structure)
    {
        try { return structure.ConfigurationIndex.ToString(); }
        catch (Exception ex) { return $"<unreadable: {ex.Message}>"; }
    }

    private static string SafeGameObjectName(Structure structure)
    {
        try
        {
            GameObject? go = structure == null ? null : structure.gameObject;
            return go == null ? "<null or destroyed>" : go.name;
        }
        catch (Exception ex) { return $"<threw: {ex.Message}>"; }
    }

    /// <summary>
    /// Logs and returns Vector3.zero when the read throws, so callers always receive a value.
    /// </summary>
    private static Vector3 SafeTransformPosition(Transform transform)
    {
        try { return transform.position; }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"{Prefix} reading transform.position threw: {ex}");
            return Vector3.zero;
        }
    }

    private static Vector3 SafeEuler(Transform transform)
    {
        try
        {
            return transform.rotation.eulerAngles;
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"{Prefix} reading the transform rotation threw: {ex}");
            return Vector3.zero;
        }
    }

    private static string SafeStructurePosition(Structure structure)
    {
        try { return Fmt(structure.GetPosition()); }
        catch (Exception ex) { return $"<threw: {ex.Message}>"; }
    }

    /// <summary>
    /// Formats each axis to two decimals in the current culture, e.g. (1.234, 0, -5.5) becomes
    /// (1.23,0.00,-5.50) where the decimal separator is a point.
    /// </summary>
    private static string Fmt(Vector3 v) => $"({v.x:F2},{v.y:F2},{v.z:F2})";
}
