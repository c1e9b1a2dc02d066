/*
 * Keeps villagers with a building while it is moved. Collect runs before the move: it walks every
 * Interaction under the structure and takes each villager from the active sessions. For each
 * villager it records one of two things: the anchor transform the villager is matched to, when
 * that transform lies under the structure and so moves with it, or the villager's pose relative to
 * the structure's root. Reseat runs after the move and writes each villager's world pose from that
 * record, using the Occupant objects that carry data between the two calls. Engine reads are
 * wrapped in their own try blocks, so a failure skips one entry and logs it instead of stopping
 * the move.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using SSSGame;
using UnityEngine;

namespace AskaMovingDay;

internal static class Occupants
{
    /// <summary>
    /// Tag put at the front of every log line from this class, so these lines can be found
    /// together.
    /// </summary>
    private const string Prefix = "[MovingDay][commit][occupants]";

    /// <summary>
    /// Must run while the root is still at its old place, because the delta path stores poses
    /// relative to the root's current transform. It returns an empty list rather than null when the
    /// root or its transform is missing or cannot be read, so the caller can pass the result
    /// straight to Reseat.
    /// </summary>
    internal static List<Occupant> Collect(Structure root, string structureName)
    {
        var occupants = new List<Occupant>();
        if (root == null)
        {
            Plugin.Log.LogWarning($"{Prefix} '{structureName}': no structure to scan - anyone inside will be left behind.");
            return occupants;
        }

        Transform rootTransform;
        // Reading transform goes through interop and can throw, so it is guarded apart from the
        // null check below.
        try { rootTransform = root.transform; }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"{Prefix} '{structureName}': reading the root transform threw ({ex.Message}) - the move goes ahead, but anyone inside will be left behind.");
            return occupants;
        }

        if (rootTransform == null)
        {
            Plugin.Log.LogWarning($"{Prefix} '{structureName}': the root has no transform - the move goes ahead, but anyone inside will be left behind.");
            return occupants;
        }

        int occupiedCount = 0;
        try
        {
            Sweep(root, rootTransform, occupants, out occupiedCount);
        }
        catch (Exception ex)
        {
            // Partial collection is kept: occupants collected before the failure are still re-seated.
            Plugin.Log.LogWarning($"{Prefix} '{structureName}': scanning for occupants failed after {occupants.Count} were collected ({ex.Message}) - the move goes ahead and those are still re-seated, but any others inside will be left behind.");
        }
        return occupants;
    }

    /// <summary>
    /// Call after the root has been moved, passing the list from Collect. A null or empty list does
    /// nothing and null entries are skipped. An exception for one villager is logged and the loop
    /// goes on to the next.
    /// </summary>
    internal static void Reseat(List<Occupant> occupants, string structureName)
    {
        if (occupants == null || occupants.Count == 0)
        {
            return;
        }

        for (int i = 0; i < occupants.Count; i++)
        {
            Occupant occupant = occupants[i];
            if (occupant == null)
            {
                continue;
            }
            try { ReseatOne(occupant, structureName); }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"{Prefix} '{structureName}': re-seating '{occupant.VillagerName}' threw: {ex}");
            }
        }
    }

    /// <summary>
    /// The true argument includes inactive children. Each Interaction is read in its own try, so a
    /// bad one skips only itself. An Interaction counts as occupied when its _activeSessions list
    /// is non-empty.
    /// </summary>
    private static int Sweep(Structure root, Transform rootTransform, List<Occupant> occupants, out int occupiedCount)
    {
        occupiedCount = 0;
        Il2CppArrayBase<Interaction> anchors = root.GetComponentsInChildren<Interaction>(true);
        if (anchors == null)
        {
            return 0;
        }
        // Dedupe villagers by Il2Cpp pointer: two anchors can share a villager.
        var seen = new HashSet<IntPtr>();
        for (int a = 0; a < anchors.Length; a++)
        {
            Interaction interaction;
            try { interaction = anchors[a]; }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"{Prefix} reading Interaction[{a}] threw: {ex.Message} - skipping it.");
                continue;
            }
            if (interaction == null)
            {
                continue;
            }

            Il2CppSystem.Collections.Generic.List<InteractionSession> activeSessions;
            try { activeSessions = interaction._activeSessions; }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"{Prefix} reading _activeSessions on Interaction[{a}] ('{SafeName(interaction)}') threw: {ex.Message} - skipping it.");
                continue;
            }
            if (activeSessions == null || activeSessions.Count == 0)
            {
                continue;
            }

            occupiedCount++;
            try { CollectFromInteraction(interaction, activeSessions, rootTransform, occupants, seen); }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"{Prefix} reading the occupied Interaction[{a}] ('{SafeName(interaction)}', runtime type {TypeNameOf(interaction)}) threw: {ex.Message} - skipping it.");
            }
        }
        return anchors.Length;
    }

    /// <summary>
    /// Sessions whose agent is null, or is not a Villager so that TryCast yields null, are skipped.
    /// Because the seen set is shared across anchors, a villager reached again through a later
    /// Interaction is ignored. The first one in GetComponentsInChildren order therefore decides how
    /// that villager is re-seated.
    /// </summary>
    private static void CollectFromInteraction(Interaction interaction, Il2CppSystem.Collections.Generic.List<InteractionSession> sessions, Transform rootTransform, List<Occupant> occupants, HashSet<IntPtr> seen)
    {
        string typeName = TypeNameOf(interaction);
        string ownerName = SafeName(interaction);

        for (int s = 0; s < sessions.Count; s++)
        {
            InteractionSession session;
            try { session = sessions[s]; }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"{Prefix} '{ownerName}' ({typeName}): reading active session[{s}] threw: {ex.Message} - skipping it.");
                continue;
            }
            if (session == null)
            {
                continue;
            }

            IInteractionAgent? agent = session.Agent;
            if (agent == null)
            {
                continue;
            }
            Villager villager = agent.TryCast<Villager>();
            if (villager == null)
            {
                continue;
            }
            if (!seen.Add(villager.Pointer))
            {
                continue;
            }

            try { CollectOne(villager, typeName, ownerName, rootTransform, occupants); }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"{Prefix} '{ownerName}' ({typeName}): collecting the villager in session[{s}] threw: {ex.Message} - it will be left behind.");
            }
        }
    }

    /// <summary>
    /// Chooses the re-seat path for one villager. If _mtTarget is set and lies under the root, the
    /// villager is tied to that transform. Otherwise, including when reading _mtTarget or calling
    /// IsChildOf throws, the pose is stored relative to the root.
    /// </summary>
    private static void CollectOne(Villager villager, string typeName, string ownerName, Transform rootTransform, List<Occupant> occupants)
    {
        string villagerName = SafeVillagerName(villager);

        Transform? anchor;
        try { anchor = villager._mtTarget; }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"{Prefix} occupant '{villagerName}' on '{ownerName}' ({typeName}): reading _mtTarget threw: {ex.Message} - taking the delta path.");
            anchor = null;
        }
        bool anchorInsideRoot = false;
        if (anchor != null)
        {
            try { anchorInsideRoot = anchor.IsChildOf(rootTransform); }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"{Prefix} occupant '{villagerName}' on '{ownerName}' ({typeName}): _mtTarget.IsChildOf(root) threw: {ex.Message} - taking the delta path.");
                anchorInsideRoot = false;
            }
        }

        // Informational only.
        string state = $"IsSleeping={IsSleepingText(villager)}, _mtActive={MtActiveText(villager)}, _mtForceRotation={MtForceRotationText(villager)}";

        if (anchorInsideRoot)
        {
            // The anchor moves with the root, so the villager is re-seated at the anchor's new pose.
            occupants.Add(Occupant.OnAnchor(villager, villagerName, typeName, ownerName, anchor!));
            return;
        }

        Transform? villagerTransform = villager.transform;
        if (villagerTransform == null)
        {
            Plugin.Log.LogWarning($"{Prefix} occupant '{villagerName}' on '{ownerName}' ({typeName}): no transform to read a pre-move pose from - it will be left behind.");
            return;
        }

        Vector3 worldPosition = villagerTransform.position;
        Quaternion worldRotation = villagerTransform.rotation;
        // Worked example at unit scale: a root at (10,0,0) with no rotation and a villager at
        // (12,0,1) give local (2,0,1). If the root ends up at (20,0,5) turned 90 degrees about Y,
        // ReseatOne's TransformPoint yields (21,0,3).
        Vector3 localPosition = rootTransform.InverseTransformPoint(worldPosition);
        // The rotation relative to the root is inverse(root) times world, which ReseatOne undoes
        // later as root times local.
        Quaternion localRotation = Quaternion.Inverse(rootTransform.rotation) * worldRotation;

        occupants.Add(Occupant.OnDelta(villager, villagerName, typeName, ownerName, rootTransform, localPosition, localRotation));
    }

    /// <summary>
    /// Reads the target pose only now, after the move, so the anchor and root transforms report
    /// their new places. If the villager, its transform, the anchor or the root is gone, this
    /// occupant is skipped with a warning and nothing is written.
    /// </summary>
    private static void ReseatOne(Occupant occupant, string structureName)
    {
        Villager? villager = occupant.Villager;
        if (villager == null)
        {
            Plugin.Log.LogWarning($"{Prefix} '{structureName}': skipping '{occupant.VillagerName}' ({occupant.PathName} path) - the villager is gone.");
            return;
        }

        Transform? villagerTransform = villager.transform;
        if (villagerTransform == null)
        {
            Plugin.Log.LogWarning($"{Prefix} '{structureName}': skipping '{occupant.VillagerName}' ({occupant.PathName} path) - the villager has no transform.");
            return;
        }

        Vector3 targetPosition;
        Quaternion targetRotation;
        if (occupant.Path == ReseatPath.Anchor)
        {
            Transform? anchor = occupant.Anchor;
            if (anchor == null)
            {
                Plugin.Log.LogWarning($"{Prefix} '{structureName}': skipping '{occupant.VillagerName}' - the anchor on '{occupant.OwnerName}' ({occupant.InteractionTypeName}) is gone.");
                return;
            }
            targetPosition = anchor.position;
            targetRotation = anchor.rotation;
        }
        else
        {
            Transform? movedRoot = occupant.Root;
            if (movedRoot == null)
            {
                Plugin.Log.LogWarning($"{Prefix} '{structureName}': skipping '{occupant.VillagerName}' - the move root is gone, so its pose cannot be reconstructed.");
                return;
            }

            targetPosition = movedRoot.TransformPoint(occupant.LocalPosition);
            targetRotation = movedRoot.rotation * occupant.LocalRotation;
        }

        // A running match-target would otherwise pull the villager back after the write below.
        try { villager.AbortMatchTarget(); }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"{Prefix} '{structureName}': AbortMatchTarget() on '{occupant.VillagerName}' threw: {ex.Message} - re-seating anyway, but a running match-target may pull it back.");
        }

        // Both values are in world space, so the result does not depend on which parent the
        // villager's transform has.
        villagerTransform.SetPositionAndRotation(targetPosition, targetRotation);
    }

    /// <summary>
    /// Gives the runtime Il2Cpp type name for log lines, which can be a subclass of Interaction. A
    /// failure becomes a placeholder string instead of an exception.
    /// </summary>
    private static string TypeNameOf(Il2CppSystem.Object obj)
    {
        if (obj == null)
        {
            return "<null>";
        }
        try { return obj.GetIl2CppType().Name; }
        catch (Exception ex) { return "<type read threw: " + ex.Message + ">"; }
    }

    private static string SafeVillagerName(Villager villager)
    {
        // A null name is logged as <null> rather than as an empty field.
        try { return villager.GetName() ?? "<null>"; }
        catch (Exception ex) { return "<threw: " + ex.Message + ">"; }
    }

    /// <summary>
    /// This and the two helpers after it build text for logging only, and turn any exception into a
    /// placeholder string.
    /// </summary>
    private static string IsSleepingText(Villager villager)
    {
        try
        {
            VillagerSurvival survival = villager.GetSurvival();
            if (survival == null)
            {
                return "<GetSurvival() returned null>";
            }
            return survival.IsSleeping.ToString();
        }
        catch (Exception ex) { return "<threw: " + ex.Message + ">"; }
    }

    private static string MtActiveText(Villager villager)
    {
        try { return villager._mtActive.ToString(); }
        catch (Exception ex) { return "<threw: " + ex.Message + ">"; }
    }

    private static string MtForceRotationText(Villager villager)
    {
        try { return villager._mtForceRotation.ToString(); }
        catch (Exception ex) { return "<threw: " + ex.Message + ">"; }
    }

    private static Vector3 SafePosition(Transform transform)
    {
        try { return transform.position; }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"{Prefix} reading a transform position threw: {ex.Message}");
            return Vector3.zero;
        }
    }

    /// <summary>
    /// Returns &lt;null&gt; for a missing object and a placeholder if reading name throws, so
    /// callers can build log lines without guards of their own.
    /// </summary>
    private static string SafeName(UnityEngine.Object? obj)
    {
        try { return obj != null ? obj.name : "<null>"; }
        catch (Exception ex) { return "<threw: " + ex.Message + ">"; }
    }

    private static string FmtFull(Vector3 v)
    {
        return $"({v.x:R},{v.y:R},{v.z:R})";
    }

    /// <summary>
    /// Picks which data an Occupant uses. Anchor re-seats at a transform that moved with the
    /// structure. Delta rebuilds the pose from the root and a stored local offset.
    /// </summary>
    internal enum ReseatPath
    {
        Anchor,
        Delta
    }

    /// <summary>
    /// Built only through OnAnchor and OnDelta, so Path always matches which of Anchor or Root is
    /// set. On the other path those fields hold null, zero or identity, and ReseatOne does not read
    /// them.
    /// </summary>
    internal sealed class Occupant
    {
        private Occupant(Villager villager, string villagerName, string interactionTypeName, string ownerName, ReseatPath path, Transform? anchor, Transform? root, Vector3 localPosition, Quaternion localRotation)
        {
            Villager = villager;
            VillagerName = villagerName;
            InteractionTypeName = interactionTypeName;
            OwnerName = ownerName;
            Path = path;
            Anchor = anchor;
            Root = root;
            LocalPosition = localPosition;
            LocalRotation = localRotation;
        }

        internal static Occupant OnAnchor(Villager villager, string villagerName, string interactionTypeName, string ownerName, Transform anchor)
        {
            return new Occupant(villager, villagerName, interactionTypeName, ownerName, ReseatPath.Anchor, anchor, null, Vector3.zero, Quaternion.identity);
        }

        internal static Occupant OnDelta(Villager villager, string villagerName, string interactionTypeName, string ownerName, Transform root, Vector3 localPosition, Quaternion localRotation)
        {
            return new Occupant(villager, villagerName, interactionTypeName, ownerName, ReseatPath.Delta, null, root, localPosition, localRotation);
        }

        internal Villager Villager { get; }
        internal string VillagerName { get; }
        internal string InteractionTypeName { get; }
        internal string OwnerName { get; }
        internal ReseatPath Path { get; }
        /// <summary>
        /// Short label that appears in the skip warnings.
        /// </summary>
        internal string PathName => Path == ReseatPath.Anchor ? "anchor" : "delta";
        internal Transform? Anchor { get; }
        internal Transform? Root { get; }
        internal Vector3 LocalPosition { get; }
        internal Quaternion LocalRotation { get; }
    }
}
