/*
 * Holds the state of one move: either a structure with every collider under it, or a natural world
 * object with its starting position and unique id. The two factories either build a session or log
 * and return null. Callers poll IsTargetAlive while the move lasts and call Teardown when it ends;
 * after that the session drops its references and always reports its target as gone. DisplayName
 * is fixed at creation, from the structure's names or from the object's item name.
 */
using System;
using System.Collections.Generic;
using BepInEx.Core.Logging.Interpolation;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using SSSGame;
using UnityEngine;

namespace AskaMovingDay;

/// <summary>
/// One player-activated move, from the moment the key press was recognised until it ends.
///
/// It owns the target and the colliders the overlap query exempts, and nothing else the game owns.
/// The colliders are collected once, when the move starts, rather than inside each frame's
/// validation, so the exemption covers every collider under the target.
/// </summary>
internal sealed class MoveSession
{
    /// <summary>
    /// One shared empty array stands for no colliders: for natural objects, for structures that
    /// have none, and after teardown.
    /// </summary>
    private static readonly Collider[] NoColliders = new Collider[0];

    // Set once, by Teardown; a torn-down session is never alive again.
    private bool _tornDown;

    // The move's own name for its target, resolved once when the move is taken up.
    internal string DisplayName { get; }

    // The natural object's identity when the move was taken up, checked by IsTargetAlive.
    private readonly uint _naturalUniqueId;

    private MoveSession(Structure target, Collider[] colliders, string displayName)
    {
        // Kind follows from the constructor used: this one for structures, the one below for
        // natural objects.
        Kind = MoveTargetKind.Structure;
        Target = target;
        TargetColliders = colliders;
        DisplayName = displayName;
    }

    // A natural object's session holds no structure and no colliders.
    private MoveSession(WorldItemInstance naturalObject, Vector3 origin, string displayName)
    {
        Kind = MoveTargetKind.NaturalObject;
        NaturalObject = naturalObject;
        NaturalOrigin = origin;
        // Copied now so IsTargetAlive can tell whether the instance's id has changed since the
        // move began.
        _naturalUniqueId = naturalObject.UniqueId;
        TargetColliders = NoColliders;
        DisplayName = displayName;
    }

    /// <summary>
    /// Where a natural object stood when the move was taken up.
    /// </summary>
    internal Vector3 NaturalOrigin { get; }

    internal MoveTargetKind Kind { get; }

    // Nulled by Teardown so a held session stops pinning a structure the game has released.
    internal Structure Target { get; private set; }

    // Non-null only when Kind is NaturalObject. IL2CPP type, nulled by Teardown.
    internal WorldItemInstance NaturalObject { get; private set; }

    // Emptied by Teardown alongside Target.
    internal IReadOnlyList<Collider> TargetColliders { get; private set; }

    internal static MoveSession TryCreate(Structure target)
    {
        if (target == null) return null;
        try
        {
            // Colliders and name are both resolved here, once; if either throws, there is no
            // session rather than a partial one.
            return new MoveSession(target, CollectColliders(target), ResolveDisplayName(target));
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"[MovingDay] creating the move session threw: {e}");
            return null;
        }
    }

    /// <summary>
    /// For a press that resolved to a natural object the game does not itself permit moving - a wild
    /// tree, a fruit bush, or any other vegetated resource. Captures that object's position up front.
    /// </summary>
    internal static MoveSession TryCreateNatural(WorldItemInstance target)
    {
        if (target == null) return null;
        try
        {
            // An object whose pose cannot be read gets no session; only the position is kept, and
            // the rotation and scale are discarded.
            if (!NaturalCommit.TryReadPose(target, out var origin,
                    out _, out _)) return null;
            // A missing descriptor or item info, or a blank name, falls back to the generic name.
            var name = target.Descriptor?.itemInfo?.Name;
            return new MoveSession(target, origin,
                string.IsNullOrWhiteSpace(name) ? "this object" : name);
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"[MovingDay] creating the natural object move session threw: {e}");
            return null;
        }
    }

    /// <summary>
    /// True while the target is still the one this session was created for and is still in play.
    /// A natural object must not be destroyed and must keep its unique id; a structure must be active
    /// and not dismantled.
    /// </summary>
    internal bool IsTargetAlive()
    {
        // Checked first, so a torn-down session answers false without touching any game object.
        if (_tornDown) return false;
        try
        {
            // A natural session never looks at Target, and a structure session never looks at
            // NaturalObject.
            if (Kind == MoveTargetKind.NaturalObject)
                return NaturalObject != null && !NaturalObject.Destroyed
                                             && NaturalObject.UniqueId == _naturalUniqueId;
            if (Target == null) return false;
            return Target.IsActive && !Target.Dismantled;
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"[MovingDay] re-checking the move target threw: {e}");
            return false;
        }
    }

    internal void Teardown()
    {
        // Every call after the first does nothing.
        if (_tornDown) return;
        _tornDown = true;
        Target = null;
        NaturalObject = null;
        // Reset to the shared empty array rather than null, so readers can still enumerate
        // TargetColliders after teardown.
        TargetColliders = NoColliders;
    }

    private static Collider[] CollectColliders(Structure target)
    {
        try
        {
            // includeInactive: true so a child nested under an inactive object cannot escape the
            // exemption.
            Il2CppArrayBase<Collider> all = target.GetComponentsInChildren<Collider>(true);
            if (all == null || all.Length == 0)
            {
                // Noted once here rather than per attempt in the validation path.
                Plugin.Log.LogWarning("[MovingDay] the move target has no colliders - the self-overlap exemption will have nothing to ignore.");
                return NoColliders;
            }

            var list = new List<Collider>(all.Length);
            // Null entries in the game's array are dropped, so every collider in the result is
            // non-null.
            for (int i = 0; i < all.Length; i++)
                if (all[i] != null) list.Add(all[i]);
            return list.ToArray();
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"[MovingDay] collecting the target's colliders threw: {e}");
            return NoColliders;
        }
    }

    /// <summary>
    /// CustomName is the player-assigned name in the settlement Structure List and can be the empty
    /// string for an unnamed structure; StructureName is the game's own per-type name. Either may be
    /// empty, so fall through to a generic.
    /// </summary>
    internal static string ResolveDisplayName(Structure target)
    {
        try
        {
            // Tried in order: custom name, then type name, then the generic name. A throw from
            // either read is logged and falls through to the next choice, so an unnamed structure
            // whose type name reads fine still gets that type name.
            var custom = target.GetCustomName();
            if (!string.IsNullOrWhiteSpace(custom)) return custom;
        }
        catch (Exception e) { Plugin.Log.LogError($"[MovingDay] reading the target's custom name threw: {e}"); }

        try
        {
            var name = target.StructureName;
            if (!string.IsNullOrWhiteSpace(name)) return name;
        }
        catch (Exception e) { Plugin.Log.LogError($"[MovingDay] reading the target's structure name threw: {e}"); }

        return "this structure";
    }
}
