/*
 * Moves a picked natural tree's world record to a new position. TryReadPose reads the pose from
 * the tree's buffer row. TryWrite later checks that the same row still holds the tree at its
 * starting point. If the destination lies inside the tree's current cell, it updates the record in
 * place; otherwise it removes the record and creates a new instance there. Both methods find the
 * row through TryGetSlot, which matches the instance's index and unique id against the buffer, and
 * the outcome and failReason strings exist only for the caller's reports.
 */
using System;
using BepInEx.Core.Logging.Interpolation;
using SSSGame;
using UnityEngine;

namespace AskaMovingDay;

/// <summary>
/// Re-homing a picked natural tree into loaded terrain.
///
/// Inside the tree's own cell the record is moved in place. Elsewhere the old record is removed and a
/// new one is created at the destination with the picked tree's rotation and scale, once the
/// destination cell is proven loaded and the game is willing to release the tree.
/// </summary>
internal static class InventoryTreeCommit
{
    private const string Prefix = "[MovingDay][commit][natural][tree]";

    /// <summary>
    /// Reads the picked tree's pose from its buffer row. False when its row cannot be found.
    /// </summary>
    internal static bool TryReadPose(InventoryItemInstance tree,
        out Vector3 position, out Quaternion rotation, out Vector3 scale)
    {
        // When this returns false, the caller gets the zero position, the identity rotation and
        // unit scale.
        position = default; rotation = Quaternion.identity; scale = Vector3.one;
        var buffer = tree.GetBuffer();
        if (!TryGetSlot(tree, buffer, out var slot)) return false;
        // Read from the recorded row rather than from the proxy's transform.
        position = buffer.GetPosAt(ref slot);
        rotation = buffer.GetRotAt(ref slot);
        scale = buffer.GetScaleAt(ref slot);
        Plugin.Log.LogInfo($"{Prefix} recorded pose at {position.x:F2},{position.y:F2},{position.z:F2}.");
        return true;
    }

    /// <summary>
    /// Writes the tree into its new place. Returns false when the tree cannot be moved; failReason
    /// says why.
    /// </summary>
    internal static bool TryWrite(InventoryItemInstance tree,
        Vector3 from, Vector3 to, Quaternion rotation, string name,
        out bool inPlace, out string outcome, out string failReason)
    {
        // failReason starts as the missing-record message, so the first early return below reports
        // it without setting it again.
        inPlace = false; outcome = null;
        failReason = "its record could not be found";
        var handler = InventoryItemInstance.Handler;
        var buffer  = tree.GetBuffer();
        var oldCell = tree.Cell;
        var item    = tree.GetItem();
        var resource = item?.TryCast<VegetationResourceItem>();
        // A missing handler or old cell, an item that is not a vegetation resource, or a row whose
        // id no longer matches all end here with that default reason.
        if (handler == null || oldCell == null || resource == null
            || !TryGetSlot(tree, buffer, out var slot)) return false;
        var position = buffer.GetPosAt(ref slot);
        // Squared distance is compared with 0.01 squared: a drift of 0.02 along x gives 0.0004 and
        // is refused, while 0.005 gives 0.000025 and passes.
        if ((position - from).sqrMagnitude > NaturalCommit.OriginToleranceSqr)
        {
            // Further than a centimetre from where the move began, the slot no longer holds the
            // picked tree.
            failReason = "it is no longer there";
            Plugin.Log.LogWarning($"{Prefix} refused for '{name}': slot {slot} now holds a record at ({position.x:F2},{position.y:F2},{position.z:F2}), not the picked tree.");
            return false;
        }

        var valid = true;
        // Only x and z are tested against the cell's area, so the destination's height never
        // decides between the two paths.
        if (oldCell.area.Contains(new Vector2(to.x, to.z)))
        {
            tree.UpdatePositionAndRotation(ref to, ref rotation, ref valid, ref valid);
            // This path keeps the record, its row and its unique id, so nothing is removed or
            // created.
            inPlace = true;
            outcome = $"the record kept its row, data {DataOf(tree)}, {StateOf(resource)}";
            return true;
        }

        // Prove there is a loaded cell at the destination before touching anything, so a refusal
        // leaves the tree where it was.
        if (handler.DataManager.OpenCell(to.x, to.z, DataAccessMode.Create) == null)
        {
            failReason = "the destination is not loaded";
            Plugin.Log.LogWarning($"{Prefix} refused for '{name}': no loaded world cell at ({to.x:F1},{to.z:F1}).");
            return false;
        }

        // An empty item, or one the game will not release, is left alone.
        if (item.count <= 0 || !tree.IsRemovable(InstanceDestructionLevel.None))
        {
            failReason = "the game is holding on to it";
            Plugin.Log.LogWarning($"{Prefix} refused for '{name}': item count {item.count}, removable {tree.IsRemovable(InstanceDestructionLevel.None)}.");
            return false;
        }

        resource.SetHighlighted(false);
        resource.SetTouched(false);

        // The new instance takes the picked tree's own scale.
        var scale = buffer.GetScaleAt(ref slot);
        // Taken while the old row still exists, so the outcome string can show the data before and
        // after.
        var dataBefore = DataOf(tree);
        tree._SetDirtyContainer();
        // The old record is removed before the new one is created, so from here on a false return
        // leaves the tree without its old record.
        handler.RemoveInstanceDataSilent(tree);
        // The create call takes a single scale value, so only x is passed here and the full vector
        // is applied just after; a tree scaled (1.0, 1.2, 1.0) is created at 1.0 and then set to
        // (1.0, 1.2, 1.0).
        var added = handler.CreateInstance(item, to, rotation, scale.x, 0u, 0);
        if (added == null)
        {
            // Unlike the earlier refusals, this one comes after the old record is gone, which is
            // why it logs as an error.
            failReason = "the game could not place it";
            Plugin.Log.LogError($"{Prefix} '{name}' was removed from its old spot, but the game made no record at ({to.x:F1},{to.z:F1}).");
            return false;
        }
        added.SetScale(ref scale, ref valid, ref valid);
        outcome = $"new row {added.Index}, proxy {(added.gameObject == null ? "absent" : "present")}, data {dataBefore} -> {DataOf(added)}, scale ({scale.x:F2},{scale.y:F2},{scale.z:F2}), {StateOf(resource)}";
        return true;
    }

    private static bool TryGetSlot(InventoryItemInstance tree, InventoryItemInstancesBufferBase buffer, out int slot)
    {
        // The instance's index is trusted only when the row at that index carries the same unique
        // id; a row that now holds another record fails the check.
        slot = tree.Index;
        if (buffer != null && buffer.IsValidIndex(ref slot) && buffer.GetUniqueIdAt(ref slot) == tree.UniqueId)
            return true;
        Plugin.Log.LogWarning($"{Prefix} no valid slot: index {slot}, uid {tree.UniqueId}, buffer {(buffer == null ? "absent" : buffer.GetSize().ToString())} row(s).");
        return false;
    }

    private static string DataOf(InventoryItemInstance tree)
    {
        // A buffer that is not a vegetation buffer yields a placeholder, so the outcome text can
        // always be built; otherwise the data prints as eight hex digits.
        var vegetation = tree.GetBuffer()?.TryCast<VegetationItemInstancesBuffer>();
        var slot = tree.Index;
        return vegetation != null ? $"0x{vegetation.GetDataAt(ref slot):X8}" : "<no vegetation row>";
    }

    private static string StateOf(ResourceItem item) =>
        $"health {item.GetHealth():F1}, exhausted {item.IsExhausted()}";
}
