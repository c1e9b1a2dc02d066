/*
 * Resolves what the crosshair targets, decides whether it may be moved, and mirrors or refreshes a
 * structure once it has been moved. Targeting first reads the picking manager's selected pickable,
 * which it caches until ForgetWorld clears it. When nothing is highlighted, it casts a ray from
 * the camera centre and searches the resource manager's instances around the hit point for bare
 * scenery. Structure eligibility requires a finished, dismantlable structure whose attached
 * children all live under its transform, placed by an allowed tool. Natural objects are refused
 * while villagers work on them. StructureMirror reflects a structure's parts across a plane
 * through its root and leaves a marker child, and StructureVfx restarts visual effects so they
 * follow the new position.
 */
using System;
using System.Collections.Generic;
using AskaShared;
using BepInEx;
using BepInEx.Core.Logging.Interpolation;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using SandSailorStudio;
using SSSGame;
using SSSGame.Render;
using UnityEngine;
using UnityEngine.VFX;

namespace AskaMovingDay;

/// <summary>
/// A plane given by a point on it and a unit normal; the normal is normalized in the constructor,
/// which the reflection formulas below rely on.
/// </summary>
internal readonly struct MirrorPlane
{
    internal readonly Vector3 Point;
    internal readonly Vector3 Normal;

    internal MirrorPlane(Vector3 point, Vector3 normal) { Point = point; Normal = normal.normalized; }

    /// <summary>
    /// Subtracts twice the component along the normal and ignores the plane's position. With normal
    /// (1,0,0), v = (3,2,0) gives (3,2,0) - 2·3·(1,0,0) = (-3,2,0).
    /// </summary>
    internal Vector3 ReflectDirection(Vector3 v) => v - 2f * Vector3.Dot(v, Normal) * Normal;
    /// <summary>
    /// Shifts the point so the plane passes through the origin, reflects it, and shifts it back.
    /// With Point (10,0,0), normal x and p = (13,1,0): p - Point = (3,1,0), which reflects to
    /// (-3,1,0) and becomes (7,1,0).
    /// </summary>
    internal Vector3 ReflectPoint(Vector3 p) => Point + ReflectDirection(p - Point);
}

internal static partial class StructureMirror
{
    /// <summary>
    /// A child with this name under the root is the only record that a structure has been mirrored.
    /// </summary>
    private const string MarkerName = "MovingDay_Mirrored";
    /// <summary>
    /// Preview children are descended one level instead of being reflected whole, and their Logic
    /// child is left where it is.
    /// </summary>
    private const string PreviewName = "Preview";
    private const string LogicName = "Logic";

    /// <summary>
    /// With a plain name, Transform.Find looks only at direct children, so the marker counts only
    /// when it sits directly under the root.
    /// </summary>
    internal static bool IsMirrored(Structure structure) => structure != null && structure.transform.Find(MarkerName) != null;

    /// <summary>
    /// localNormal is in the structure's own space. TransformDirection turns it into a world axis
    /// that follows the structure's rotation, and the plane passes through the root position, so
    /// the structure flips in place. A null or already mirrored structure returns false and changes
    /// nothing.
    /// </summary>
    internal static bool TryApply(Structure structure, Vector3 localNormal, out string report)
    {
        if (structure == null) { report = "the structure is gone"; return false; }
        if (IsMirrored(structure)) { report = "it is already mirrored"; return false; }

        Transform root = structure.transform;
        MirrorPlane plane = new(root.position, root.TransformDirection(localNormal));

        var skipped = new List<string>();
        var targets = Parts(root, skipped);
        foreach (Transform part in targets) Reflect(part, plane);

        // Added only after Parts has collected the targets, so the marker itself is never
        // reflected, and it makes any later call stop at IsMirrored.
        new GameObject(MarkerName).transform.SetParent(root, false);
        // Run receives this plane's point reflection, and its returned text is appended to the
        // report.
        string nav = NavigationRefresh.Run(structure, plane.ReflectPoint);
        report = $"mirrored {targets.Count} part(s) across local {Fmt(localNormal)}"
            + (skipped.Count == 0 ? string.Empty : $"; skipped {string.Join(", ", skipped)} (nested structure)")
            + $"; navigation: {nav}";
        return true;
    }

    /// <summary>
    /// Collects the root's direct children, replacing a Preview child with its own children other
    /// than Logic. Any part for which HoldsNestedStructure is true is recorded by name in skipped
    /// and left in place, and the kept parts stay in hierarchy order.
    /// </summary>
    private static List<Transform> Parts(Transform root, List<string> skipped)
    {
        var all = new List<Transform>();
        for (int i = 0; i < root.childCount; i++)
        {
            Transform child = root.GetChild(i);
            if (child.name != PreviewName) { all.Add(child); continue; }
            for (int p = 0; p < child.childCount; p++)
            {
                Transform preview = child.GetChild(p);
                if (preview.name != LogicName) all.Add(preview);
            }
        }

        var movable = new List<Transform>(all.Count);
        foreach (Transform part in all)
        {
            if (HoldsNestedStructure(part, root)) skipped.Add(part.name);
            else movable.Add(part);
        }

        return movable;
    }

    /// <summary>
    /// Rebuilds world position and orientation from the reflected point and the reflected forward
    /// and up vectors. A reflected basis is left-handed, which no rotation can represent, so
    /// LookRotation yields the right-handed version, and negating local x scale then restores the
    /// true mirror image.
    /// </summary>
    private static void Reflect(Transform part, MirrorPlane plane)
    {
        Vector3 position = plane.ReflectPoint(part.position);
        Vector3 forward = plane.ReflectDirection(part.forward);
        Vector3 up = plane.ReflectDirection(part.up);
        part.SetPositionAndRotation(position, Quaternion.LookRotation(forward, up));

        Vector3 scale = part.localScale;
        part.localScale = new Vector3(-scale.x, scale.y, scale.z);
    }

    private static string Fmt(Vector3 v) => $"({v.x:F0},{v.y:F0},{v.z:F0})";
}

internal static class StructureVfx
{
    private const string Prefix = "[MovingDay][commit][vfx]";

    /// <summary>
    /// Gathers every VisualEffect under the structure, inactive ones included, and calls Reinit on
    /// each so that its particles restart at the current location. A failed scan aborts the whole
    /// pass, while a failure on one effect only skips that effect.
    /// </summary>
    internal static void Reinit(Structure root, string structureName)
    {
        if (root == null) return;

        Il2CppArrayBase<VisualEffect> effects;
        try { effects = root.GetComponentsInChildren<VisualEffect>(true); }
        catch (Exception ex) { Plugin.Log.LogWarning($"{Prefix} '{structureName}': scanning for visual effects threw ({ex.Message}) - the move stands, but any effect particles stay at the old site."); return; }
        // No effects means there is nothing to restart.
        if (effects is null || effects.Length == 0) return;

        int restarted = 0;
        for (int i = 0; i < effects.Length; i++)
        {
            VisualEffect effect;
            // Even indexing into the IL2CPP array is guarded, so an unreadable entry skips that
            // index only.
            try { effect = effects[i]; }
            catch (Exception ex) { Plugin.Log.LogWarning($"{Prefix} '{structureName}': reading VisualEffect[{i}] threw: {ex.Message} - skipping it."); continue; }
            if (effect == null) continue;

            try
            {
                effect.Reinit();
                restarted++;
            }
            catch (Exception ex) { Plugin.Log.LogWarning($"{Prefix} '{structureName}': restarting effect '{SafeName(effect)}' threw: {ex.Message} - its particles stay at the old site."); }
        }

    }

    /// <summary>
    /// Used only while logging a failure: reading the name of a broken native object can itself
    /// throw, so the log line still gets written with a placeholder.
    /// </summary>
    private static string SafeName(VisualEffect effect)
    {
        try { return effect.name; }
        catch (Exception ex) { return "<threw: " + ex.Message + ">"; }
    }
}

internal static class Targeting
{
    /// <summary>
    /// Found lazily by GetPickingManager and kept until ForgetWorld clears it, so the next lookup
    /// searches the scene again.
    /// </summary>
    private static PickingManager _pickingManager;

    /// <summary>
    /// Viewport coordinates, where (0.5, 0.5) is the middle of the screen, the spot the crosshair
    /// marks.
    /// </summary>
    private static readonly Vector3 ScreenCentre = new(0.5f, 0.5f, 0f);

    // Scenery is neither networked nor pickable, so the crosshair-driven flow above never sees it. The ray still hits its collider, so this is found by tracing the ray to that point instead.
    private const float BareReachMeters = 30f;
    /// <summary>
    /// Doubled to 40 on every axis for the box passed to GetAllInstancesList, centred on the ray's
    /// hit point.
    /// </summary>
    private const float BareQueryRadiusMeters = 20f;

    /// <summary>
    /// Tries a StructureInteraction in the parents first, then in the children including inactive
    /// ones, and asks it for its structure. If there is none, or it returns null, the nearest
    /// Structure among the parents is used. A throw is logged and treated as no target.
    /// </summary>
    internal static bool TryGetPickedStructure(out Structure structure)
    {
        structure = null;
        try
        {
            GameObject picked = ReadPicked();
            if (picked == null) return false;

            StructureInteraction interaction = picked.GetComponentInParent<StructureInteraction>();
            if (interaction == null) interaction = picked.GetComponentInChildren<StructureInteraction>(true);
            if (interaction != null) structure = interaction.GetStructure();

            if (structure == null) structure = picked.GetComponentInParent<Structure>();
            return structure != null;
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"[MovingDay] resolving the picked structure threw: {ex}");
            structure = null;
            return false;
        }
    }

    /// <summary>
    /// Succeeds only when the parent WorldItemObject's instance passes NaturalRecord.IsMovable;
    /// with no WorldItemObject the candidate is null, and the call returns false.
    /// </summary>
    internal static bool TryGetPickedNatural(out WorldItemInstance instance)
    {
        instance = null;
        try
        {
            GameObject picked = ReadPicked();
            if (picked == null) return false;

            WorldItemObject worldItem = picked.GetComponentInParent<WorldItemObject>();
            WorldItemInstance candidate = worldItem == null ? null : worldItem.WorldInstance;
            if (!NaturalRecord.IsMovable(candidate))
            {
                candidate?.TryCast<BiomeItemInstance>()?.Descriptor?.GetBiomeInfo();
                return false;
            }

            candidate.TryCast<InventoryItemInstance>();
            instance = candidate;
            return true;
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"[MovingDay] resolving the picked natural object threw: {ex}");
            return false;
        }
    }

    /// <summary>
    /// Eligible means no villager is busy with the object. A null instance throws inside IsWorked
    /// and ends up here as a refusal with the generic reason.
    /// </summary>
    internal static bool IsEligible(WorldItemInstance instance, out string reason)
    {
        try { return !VillagerWork.IsWorked(instance, out reason); }
        catch (Exception ex)
        {
            Plugin.Log.LogError("[MovingDay] natural object eligibility check threw: " + ex);
            reason = "its state could not be read";
            return false;
        }
    }

    /// <summary>
    /// Follows Parent links to the topmost structure; for A → B → C where C has no parent, it
    /// returns C. The walk stops after 64 steps, so a deeper chain returns the structure 64 levels
    /// up. On a throw it falls back to the structure it was given.
    /// </summary>
    internal static Structure ResolveRoot(Structure structure)
    {
        if (structure == null) return null;
        try
        {
            Structure root = structure;
            for (int i = 0; i < 64; i++)
            {
                Structure parent = root.Parent;
                if (parent == null) break;
                root = parent;
            }
            return root;
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError("[MovingDay] resolving the move root threw: " + ex);
            return structure;
        }
    }

    /// <summary>
    /// Checks run in a fixed order and the first failure supplies the reason shown to the player. A
    /// placement tool name that is missing or unreadable comes back null and is refused just like a
    /// tool outside the allowed set.
    /// </summary>
    internal static bool IsEligible(Structure structure, out string reason)
    {
        if (structure == null) { reason = "nothing targeted"; return false; }

        try
        {
            if (!structure.IsActive) { reason = "it is not finished being built"; return false; }
            if (structure.Dismantled) { reason = "it is being dismantled"; return false; }
            if (structure.IsNonDismantlable()) { reason = "it cannot be dismantled"; return false; }
            if (structure.HasUnbuiltChildStructures()) { reason = "part of it is still being built"; return false; }
            if (!AllDescendantsMovable(structure, out reason)) return false;

            string toolName = PlacementToolTypeName(structure);
            if (toolName == null || !AllowedPlacementTools.Contains(toolName))
            {
                reason = "it uses a build style Moving Day can't move safely yet";
                return false;
            }
        }
        catch (Exception ex) { Plugin.Log.LogError($"[MovingDay] eligibility check threw: {ex}"); reason = "its state could not be read"; return false; }
        reason = null;
        return true;
    }

    /// <summary>
    /// A missing container or child list counts as nothing to check. Each non-null child must sit
    /// inside the root's transform hierarchy, because moving the root transform carries only its
    /// transform descendants. It must also be active and not dismantled.
    /// </summary>
    private static bool AllDescendantsMovable(Structure root, out string reason)
    {
        reason = null;
        StructureContainer container = root.childStructureContainer;
        if (container == null) return true;

        var children = container.allChildren;
        if (children == null) return true;

        Transform rootTransform = root.transform;
        for (int i = 0; i < children.Count; i++)
        {
            Structure child = children[i];
            if (child == null) continue;

            Transform childTransform = child.transform;
            if (rootTransform == null || childTransform == null || !childTransform.IsChildOf(rootTransform))
            {
                reason = "its attached structures aren't all connected to it";
                return false;
            }

            if (!child.IsActive || child.Dismantled)
            {
                reason = "one of its attached structures is being removed";
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Ordinal comparison, so the names must match exactly, including case; they are compared with
    /// the IL2CPP type's short name, without its namespace.
    /// </summary>
    private static readonly HashSet<string> AllowedPlacementTools = new(StringComparer.Ordinal)
    {
        "TerraformingPointPlacementTool",
        "AnchorPointPlacementTool",
        "SkewedAnchorPointPlacementTool",
    };

    private static string PlacementToolTypeName(Structure structure)
    {
        try
        {
            StructureTemplate template = structure.Template;
            if (template == null) return null;

            PlacementTool tool = template.placementTool;
            if (tool == null) return null;

            // The runtime IL2CPP type is used, so a subclass reports its own name and is refused
            // unless it is listed itself.
            return tool.GetIl2CppType().Name;
        }
        catch (Exception ex)
        {
            // The static flag is never reset, so every later failure still returns null but is not
            // logged.
            if (!_templateReadFailureLogged)
            {
                _templateReadFailureLogged = true;
                Plugin.Log.LogError($"[MovingDay] reading a structure's placement tool threw, so it is refused as an unsupported build style - reported once rather than once per look: {ex}");
            }
            return null;
        }
    }

    private static bool _templateReadFailureLogged;

    internal static void ForgetWorld() => _pickingManager = null;

    /// <summary>
    /// Returns null when there is no picking manager or nothing is selected.
    /// </summary>
    private static GameObject ReadPicked()
    {
        PickingManager manager = GetPickingManager();
        Pickable pickable = manager == null ? null : manager.SelectedPickable;
        return pickable == null ? null : pickable.gameObject;
    }

    private static PickingManager GetPickingManager()
    {
        // Unity's overloaded null check treats a destroyed manager as null, so the scene is
        // searched again after the old one is gone.
        if (_pickingManager == null) _pickingManager = GameObject.FindObjectOfType<PickingManager>();
        return _pickingManager;
    }

    // The collider the ray enters first, except the player's own body, which always sits along the way.
    private static bool TryFirstSolidHit(Ray ray, out RaycastHit first)
    {
        first = default;

        Character local = AskaShared.Game.LocalPlayerTool.LocalCharacter;
        Transform own = local == null ? null : local.transform;

        // found makes the first acceptable hit set first unconditionally, before any distance
        // comparison.
        bool found = false;
        Il2CppArrayBase<RaycastHit> hits = Physics.RaycastAll(ray, BareReachMeters, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
        foreach (RaycastHit hit in hits)
        {
            Transform colliderTransform = hit.collider == null ? null : hit.collider.transform;
            if (colliderTransform == null) continue;
            if (own != null && colliderTransform.IsChildOf(own)) continue;
            // RaycastAll returns hits in no guaranteed order, so the loop keeps the hit with the
            // smallest distance; trigger colliders are excluded by the query itself.
            if (found && hit.distance >= first.distance) continue;

            first = hit;
            found = true;
        }

        return found;
    }

    /// <summary>
    /// Runs only when the picking manager has nothing selected, so it never overrides the
    /// highlighted target. The first BiomeItemInstance whose game object contains the hit collider
    /// decides the result through IsKeptNatural, and no later instance is tried even when that one
    /// is refused.
    /// </summary>
    internal static bool TryGetAimedBareNatural(out WorldItemInstance instance)
    {
        instance = null;
        try
        {
            if (ReadPicked() != null) return false;

            Camera camera = Camera.main;
            if (camera == null || !TryFirstSolidHit(camera.ViewportPointToRay(ScreenCentre), out RaycastHit hit)) return false;

            if (!GameManagers.TryGet(out ResourceManager resources) || resources == null)
            {
                Plugin.Log.LogWarning("[MovingDay] no ResourceManager was found, so an object the crosshair does not highlight cannot be targeted.");
                return false;
            }

            // Centred on the blocker itself, which is on the object, rather than on the player - the aimed tree can be up to the full reach away.
            var allInstances = new Il2CppSystem.Collections.Generic.List<WorldItemInstance>();
            float extent = BareQueryRadiusMeters * 2f;
            resources.GetAllInstancesList(allInstances, hit.point, Quaternion.identity, new Vector3(extent, extent, extent), (SandSailorStudio.Render.SDFShape)1, null, InstanceActivationContext.Player, false);

            // IsChildOf is also true when both transforms are the same, so a collider on the
            // instance's own object still matches.
            Transform start = hit.collider.transform;
            for (int i = 0; i < allInstances.Count; i++)
            {
                if (allInstances[i]?.TryCast<BiomeItemInstance>() is not BiomeItemInstance natural) continue;

                GameObject owner = natural.gameObject;
                if (owner == null || !start.IsChildOf(owner.transform)) continue;

                bool eligible = IsKeptNatural(natural);
                instance = eligible ? natural : null;
                return eligible;
            }

            return false;
        }
        catch (Exception ex) { Plugin.Log.LogError($"[MovingDay] resolving the aimed natural object threw: {ex}"); return false; }
    }

    /// <summary>
    /// Refuses destroyed objects, and accepts only when both the handler and the descriptor exist
    /// and the handler reports the descriptor's biome info as persistent.
    /// </summary>
    internal static bool IsKeptNatural(BiomeItemInstance natural)
    {
        if (natural == null || natural.Destroyed) return false;

        BiomeProceduralDataHandler handler = BiomeItemInstance.Handler;
        BiomeItemDescriptor descriptor = natural.Descriptor;
        return handler != null && descriptor != null && handler.IsPersistent(descriptor.GetBiomeInfo());
    }
}

internal static class VillagerWork
{
    /// <summary>
    /// Two separate checks give two different reasons: an active villager session on the object, or
    /// the maintenance activation context on the instance. The instance must not be null.
    /// </summary>
    internal static bool IsWorked(WorldItemInstance instance, out string reason)
    {
        if (HasVillagerSession(instance.gameObject)) { reason = "a villager is working on it"; return true; }
        if (instance.HasActiveContext(InstanceActivationContext.Maintenance)) { reason = "a villager is on the way to it"; return true; }

        reason = null;
        return false;
    }

    /// <summary>
    /// Looks through every Interaction under the object, inactive ones included, and skips null
    /// session lists and null sessions.
    /// </summary>
    internal static bool HasVillagerSession(GameObject proxy)
    {
        if (proxy == null) return false;

        Il2CppArrayBase<Interaction> interactions = proxy.GetComponentsInChildren<Interaction>(true);
        foreach (Interaction interaction in interactions)
        {
            Il2CppSystem.Collections.Generic.List<InteractionSession> sessions = interaction._activeSessions;
            if (sessions == null) continue;

            for (int i = 0; i < sessions.Count; i++)
            {
                // The pattern fails on a null agent, and only agents that cast to Villager count,
                // so other agents do not block the move.
                if (sessions[i]?.Agent is IInteractionAgent agent && agent.TryCast<Villager>() != null) return true;
            }
        }
        return false;
    }
}
