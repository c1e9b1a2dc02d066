/*
 * Commits a confirmed move of a natural scenery instance into the game's own vegetation data.
 * TryMove runs every check first and captures the stored origin. It then hands inventory-backed
 * records to InventoryTreeCommit and biome records to TryWriteBiomeRow, which either rewrites the
 * row in its own cell or refiles it into the destination cell's list. Only after a write succeeds
 * are the vegetation cells at both ends cleared and the navmesh marked dirty. TryReadPose reads a
 * record's stored pose through the same slot lookup the write uses.
 */
using System;
using AwesomeTechnologies.VegetationSystem;
using BepInEx.Logging;
using Il2CppInterop.Runtime;
using SSSGame;
using Unity.Mathematics;
using UnityEngine;

namespace AskaMovingDay;

// Moves an instance the game placed itself: a log, a rock, a patch of grass.
//
// THE FORMAT. Vegetation Studio keeps every placed instance as a float3
// position, a float3 rotation (degrees) and a float3 scale, in
// InstancesDataArrays, one list per (cell, item). A move rewrites the position
// and rotation of that record.
//
// THE SLOT. An instance's row is found by its index and checked against its
// unique id where the list keeps them. When the move crosses into another
// cell, the row is removed from the old list and appended to the
// destination's list.
//
// THE RENDER. ClearCache on the two vegetation cells the instance crosses
// makes the moved row redraw.
internal static class NaturalCommit
{
    private const string Prefix = "[MovingDay][commit][natural]";

    // How far the instance's row is allowed to have left its stake before the
    // move is refused. Anything past float32 rounding (1cm) means the slot no
    // longer holds the picked object.
    internal const float OriginToleranceSqr = 0.0001f;

    // The record's position, for the snapshot. Returns false when the record is
    // neither a dense item nor a biome row, so it must not be moved at all.
    internal static bool TryReadPose(WorldItemInstance record, out Vector3 position, out Quaternion rotation, out Vector3 scale)
    {
        // Inventory-backed records have their own pose reader and return before the defaults below
        // are set.
        InventoryItemInstance inventory = record.TryCast<InventoryItemInstance>();
        if (inventory != null)
            return InventoryTreeCommit.TryReadPose(inventory, out position, out rotation, out scale);

        // These defaults are assigned before any early return because every out parameter must be
        // set; a caller that ignores a false return sees an identity pose at the origin with unit
        // scale.
        position = Vector3.zero;
        rotation = Quaternion.identity;
        scale = Vector3.one;

        BiomeItemInstance biome = record.TryCast<BiomeItemInstance>();
        // The null-conditionals let a record that is not a biome instance, or that has no buffer,
        // reach TryGetSlot with null arrays, which then returns false.
        InstancesDataArrays arrays = biome?.GetBuffer()?.instances;
        if (!TryGetSlot(biome, arrays, out int slot))
            return false;

        float3 p = arrays.positions[slot];
        float3 e = arrays.rotations[slot];
        float3 s = arrays.scale[slot];
        position = new Vector3(p.x, p.y, p.z);
        // Rotations are stored as Euler degrees, so they are rebuilt with Quaternion.Euler; the
        // write path stores eulerAngles back in the same form.
        rotation = Quaternion.Euler(e.x, e.y, e.z);
        scale = new Vector3(s.x, s.y, s.z);
        return true;
    }

    // Writes the move. Solo-only: another client's copy could not be told.
    // Returns false with failReason set when the write was refused, after
    // logging the specific reason.
    internal static bool TryMove(MoveSession session, Vector3 position, Quaternion rotation, out string failReason)
    {
        if (session == null)
        {
            failReason = "the move was lost before it could be applied";
            Plugin.Log.LogWarning($"{Prefix} refused: there is no move session.");
            return false;
        }

        string name = session.DisplayName;

        // Every check from here to the pose test runs before any data is touched, so a refusal
        // leaves the world as it was and only sets failReason and logs the cause.
        if (!session.IsTargetAlive())
        {
            failReason = "it is no longer there";
            Plugin.Log.LogWarning($"{Prefix} refused for '{name}': the instance is destroyed or now holds another record.");
            return false;
        }

        if (!Targeting.IsEligible(session.NaturalObject, out string eligibility))
        {
            failReason = eligibility;
            Plugin.Log.LogWarning($"{Prefix} refused for '{name}': {eligibility}.");
            return false;
        }

        if (!SessionGate.IsHostAlone(out string gateReason))
        {
            failReason = gateReason;
            Plugin.Log.LogWarning($"{Prefix} refused for '{name}': {gateReason}.");
            return false;
        }

        // The log treats an unusable pose as non-finite; such a value would otherwise be copied
        // straight into the stored float3 row.
        if (!PoseMath.IsUsable(position) || !PoseMath.IsUsable(rotation))
        {
            failReason = "the confirmed placement could not be used";
            Plugin.Log.LogWarning($"{Prefix} refused for '{name}': the pose is not finite.");
            return false;
        }

        // The pose the write expects to find. Captured before the write,
        // because a refile changes what the record reads as.
        Vector3 from = session.NaturalOrigin;

        // Dispatch on the record's kind; the inPlace and outcome values that each writer reports
        // are discarded here.
        InventoryItemInstance inventory = session.NaturalObject.TryCast<InventoryItemInstance>();
        bool applied = inventory != null
            ? InventoryTreeCommit.TryWrite(inventory, from, position, rotation, name, out _, out _, out failReason)
            : TryWriteBiomeRow(session.NaturalObject.TryCast<BiomeItemInstance>(), from, position, rotation, name, out _, out _, out failReason);
        if (!applied)
            return false;

        // The redraw and the nav refresh run only after a successful write, and neither can turn
        // the result into a failure: this method returns nothing and NaturalNavRefresh.Run catches
        // its own exceptions.
        ClearVegetationCells(from, position);

        NaturalNavRefresh.Run(from, position, name);

        failReason = null;
        return true;
    }

    // --- the biome row's own tuple ---

    private static bool TryWriteBiomeRow(BiomeItemInstance instance, Vector3 from, Vector3 position, Quaternion rotation, string name, out bool inPlace, out string outcome, out string failReason)
    {
        inPlace = false;
        outcome = null;

        BiomeProceduralDataHandler handler = BiomeItemInstance.Handler;
        InstancesDataArrays oldArrays = instance?.GetBuffer()?.instances;
        WorldDataCell oldCell = instance?.Cell;

        // A missing handler, a record with no cell, or a slot that fails TryGetSlot all read as a
        // missing record.
        if (handler == null || oldCell == null || !TryGetSlot(instance, oldArrays, out int slot))
        {
            failReason = "its record could not be found";
            return false;
        }

        float3 live = oldArrays.positions[slot];
        // The tolerance is compared squared: 0.0001 is 0.01 squared, so a row 0.005 off in x
        // passes (0.000025) while one 0.02 off fails (0.0004).
        if ((new Vector3(live.x, live.y, live.z) - from).sqrMagnitude > OriginToleranceSqr)
        {
            failReason = "it is no longer there";
            Plugin.Log.LogWarning($"{Prefix} refused for '{name}': slot {slot} now holds a record at ({live.x:F2},{live.y:F2},{live.z:F2}), not the picked object.");
            return false;
        }

        // eulerAngles yields degrees, matching the stored format, and is computed once for either
        // write path.
        float3 euler = ToFloat3(rotation.eulerAngles);

        // The area test uses only x and z. A pose still inside the old cell's area keeps the
        // record in place; otherwise the destination cell is opened with DataAccessMode.Create.
        WorldDataCell newCell = oldCell.area.Contains(new Vector2(position.x, position.z))
            ? oldCell
            : handler.DataManager.OpenCell(position.x, position.z, DataAccessMode.Create);
        if (newCell == null)
        {
            failReason = "the destination is not loaded";
            Plugin.Log.LogWarning($"{Prefix} refused for '{name}': no loaded world cell at ({position.x:F1},{position.z:F1}).");
            return false;
        }

        // Il2Cpp wrappers are compared by native pointer, because two separate wrapper objects can
        // stand for the same game cell.
        inPlace = newCell.Pointer == oldCell.Pointer;
        // Example: in a five-row list with no unique ids, only slot 4 may leave its cell, while
        // slot 2 is refused.
        if (!inPlace && !oldArrays.UsesUniqueIds() && slot != oldArrays.Length - 1)
        {
            // Without uids a row is known by its slot index alone, and a slot
            // below the end can be filled again by the removal of the object
            // being moved; refuse rather than gamble on it.
            failReason = "it can't leave this part of the world";
            Plugin.Log.LogWarning($"{Prefix} refused for '{name}': slot {slot} of {oldArrays.Length} is in a list with no unique ids.");
            return false;
        }

        // This is the outcome for the in-place path; Refile overwrites it with the result of
        // activating the new row.
        outcome = "the instance kept its row";

        bool ok = inPlace
            ? WriteInPlace(handler, instance, oldArrays, slot, oldCell, position, rotation, euler)
            : Refile(handler, instance, oldArrays, slot, oldCell, newCell, position, euler, name, out outcome);

        // WriteInPlace always returns true, so this message applies only to a Refile that found no
        // destination list.
        failReason = ok ? null : "the destination has no record list for it";
        return ok;
    }

    private static bool TryGetSlot(BiomeItemInstance instance, InstancesDataArrays arrays, out int slot)
    {
        // The slot is the instance's stored Index, and -1 stands for a null instance so that it
        // fails the range check below.
        slot = instance == null ? -1 : instance.Index;
        if (arrays == null || slot < 0 || slot >= arrays.Length)
        {
            Plugin.Log.LogWarning($"{Prefix} no valid slot: index {slot}, length {(arrays == null ? -1 : arrays.Length)}.");
            return false;
        }

        // Where the list keeps unique ids, a matching index is not enough: the id in that slot
        // must also equal the instance's, or the slot now belongs to another row.
        if (arrays.UsesUniqueIds() && arrays.uniqueIds[slot] != instance.UniqueId)
        {
            Plugin.Log.LogWarning($"{Prefix} slot {slot} holds uid {arrays.uniqueIds[slot]}, not the instance's uid {instance.UniqueId}.");
            return false;
        }

        return true;
    }

    // The common case: the pose stays inside the same cell. Move the proxy,
    // rewrite the position and rotation, and mark the cell dirty for the next
    // save.
    private static bool WriteInPlace(BiomeProceduralDataHandler handler, BiomeItemInstance instance,
        InstancesDataArrays arrays, int slot, WorldDataCell cell, Vector3 to, Quaternion rotation, float3 euler)
    {
        // The proxy GameObject is optional; when it is absent, only the stored row moves, and the
        // object shows up through the vegetation redraw.
        GameObject proxy = instance.gameObject;
        if (proxy != null)
            proxy.transform.SetPositionAndRotation(to, rotation);

        // Scale is left untouched; only position and rotation are rewritten.
        arrays.positions[slot] = ToFloat3(to);
        arrays.rotations[slot] = euler;

        handler.SetDirty(cell);
        return true;
    }

    // The instance crossed a cell boundary. Its row has to live in the
    // destination cell's buffer for that cell to stream it around: save the
    // destination rows to the side, remove the item from its old row, grow the
    // destination list, put the saved rows back, and append the new pose.
    private static bool Refile(BiomeProceduralDataHandler handler, BiomeItemInstance instance,
        InstancesDataArrays oldArrays, int slot, WorldDataCell oldCell, WorldDataCell newCell,
        Vector3 to, float3 euler, string name, out string outcome)
    {
        outcome = null;
        BiomeItemDescriptor descriptor = instance.Descriptor;

        BiomeItemInstancesBuffer buffer = handler.GetItemDataBuffer(newCell, descriptor.biomeItemId, 0, DataAccessMode.Read);
        InstancesDataArrays newArrays = buffer?.instances;
        if (newArrays == null)
        {
            // The destination cell has no record list for this item. No row
            // has been touched.
            Plugin.Log.LogWarning($"{Prefix} refused for '{name}': the destination cell gave no record list.");
            return false;
        }

        // The moved row's scale, custom data and health are copied before RemoveInstanceDataSilent
        // runs, so they outlive the removal. A list without a column contributes 0 or the default
        // half instead.
        float3 scale = oldArrays.scale[slot];
        uint customData = oldArrays.UsesCustomData() ? oldArrays.customData[slot] : 0u;
        half health = oldArrays.UsesHealth() ? oldArrays.healthBars[slot] : default;

        // Snapshot the destination rows before the old row's removal and the
        // new row's append.
        int oldLength = newArrays.Length;
        // The column flags are read once and used for both the save and the restore, so both loops
        // cover the same columns.
        bool usesCustom = newArrays.UsesCustomData();
        bool usesHealth = newArrays.UsesHealth();
        bool usesUids = newArrays.UsesUniqueIds();

        // Arrays for the optional columns are allocated whatever the flags say; only the flagged
        // ones are filled and later written back.
        float3[] savedPositions = new float3[oldLength];
        float3[] savedRotations = new float3[oldLength];
        float3[] savedScales = new float3[oldLength];
        uint[] savedCustom = new uint[oldLength];
        half[] savedHealth = new half[oldLength];
        uint[] savedUids = new uint[oldLength];
        // maxUid tracks the largest existing id so the appended row can be given a fresh one.
        uint maxUid = 0;

        for (int i = 0; i < oldLength; i++)
        {
            savedPositions[i] = newArrays.positions[i];
            savedRotations[i] = newArrays.rotations[i];
            savedScales[i] = newArrays.scale[i];
            if (usesCustom) savedCustom[i] = newArrays.customData[i];
            if (usesHealth) savedHealth[i] = newArrays.healthBars[i];
            if (usesUids)
            {
                savedUids[i] = newArrays.uniqueIds[i];
                maxUid = Math.Max(maxUid, savedUids[i]);
            }
        }

        // Remove the old row, then grow the destination and put its saved
        // rows back.
        handler.RemoveInstanceDataSilent(instance);
        handler.SetDirty(oldCell);

        // The destination grows by exactly one row. The saved rows are written back afterwards, so
        // the code does not depend on AllocToSize keeping what the list held.
        newArrays.AllocToSize(oldLength + 1);

        for (int i = 0; i < oldLength; i++)
        {
            newArrays.positions[i] = savedPositions[i];
            newArrays.rotations[i] = savedRotations[i];
            newArrays.scale[i] = savedScales[i];
            if (usesCustom) newArrays.customData[i] = savedCustom[i];
            if (usesHealth) newArrays.healthBars[i] = savedHealth[i];
            if (usesUids) newArrays.uniqueIds[i] = savedUids[i];
        }

        // The new row goes at index oldLength, the slot that AllocToSize just added.
        newArrays.positions[oldLength] = ToFloat3(to);
        newArrays.rotations[oldLength] = euler;
        newArrays.scale[oldLength] = scale;
        if (usesCustom) newArrays.customData[oldLength] = customData;
        if (usesHealth) newArrays.healthBars[oldLength] = health;
        if (usesUids)
            newArrays.uniqueIds[oldLength] = oldLength == 0 ? 0u : maxUid + 1;

        handler.SetDirty(newCell);

        // ActivateNewRow catches its own exceptions, so Refile reports success once the rows are
        // written, whatever activation reports.
        outcome = ActivateNewRow(handler, descriptor, newCell, buffer, oldLength);
        return true;
    }

    // A new biome instance starts deactivated, so a live add leaves it
    // invisible until the cell is streamed again. Request it now, but only
    // when the collider manager already has the cell in range; otherwise
    // streaming activates it later. Wrapped: a throw here must not convert
    // success into failure.
    private static string ActivateNewRow(BiomeProceduralDataHandler handler, BiomeItemDescriptor descriptor,
        WorldDataCell cell, BiomeItemInstancesBuffer buffer, int row)
    {
        try
        {
            // A missing manager is reported in the returned outcome rather than treated as a
            // failure.
            InstanceColliderManager manager = UnityEngine.Object.FindObjectOfType<InstanceColliderManager>();
            if (manager == null)
                return "new row not activated: no InstanceColliderManager";
            if (!manager.IsOfInterest(cell))
                return "new row left to streaming: its cell is not in range";

            // The row passed in is the index Refile appended, so this asks the game for the
            // instance that now stands in the moved object's place.
            WorldItemInstance live = handler.GetInstance(cell, descriptor, buffer, row, false, false);
            if (live == null)
                return "new row not activated: the game gave no instance";

            live.ActivateContext(InstanceActivationContext.PlacementToolConstructed);
            return "new row activated, proxy " + (live.gameObject == null ? "absent" : "present");
        }
        catch (Exception ex)
        {
            // The exception is logged in full, but only a short outcome string goes back, and the
            // move still counts as done.
            Plugin.Log.LogError($"{Prefix} activating the new row threw: {ex}");
            return "new row activation threw";
        }
    }

    // Rebuild the two vegetation cells the instance crosses, so the moved row
    // draws immediately and its old spot clears.
    private static void ClearVegetationCells(Vector3 from, Vector3 to)
    {
        // When the vegetation system or its cell list is missing, the write still stands; only the
        // redraw waits.
        VegetationSystemPro vsp = UnityEngine.Object.FindObjectOfType<VegetationSystemPro>();
        if (vsp == null || vsp.VegetationCellList == null)
        {
            Plugin.Log.LogWarning($"{Prefix} no VegetationSystemPro was found, so the moved object redraws only when its cells next refresh.");
            return;
        }

        // A result of -1 means the point lies in no vegetation cell, and that end is skipped.
        int oldIndex = FindVegetationCell(vsp, from);
        int newIndex = FindVegetationCell(vsp, to);
        if (oldIndex >= 0)
            vsp.ClearCache(vsp.VegetationCellList[oldIndex]);
        // A move within one vegetation cell clears that cell once rather than twice.
        if (newIndex >= 0 && newIndex != oldIndex)
            vsp.ClearCache(vsp.VegetationCellList[newIndex]);
    }

    private static int FindVegetationCell(VegetationSystemPro vsp, Vector3 at)
    {
        var list = vsp.VegetationCellList;
        // This is a linear scan with inclusive bounds that ignores y. The first match wins, so a
        // point on a shared edge resolves to the lower index; null entries are skipped.
        for (int i = 0; i < list.Count; i++)
        {
            var cell = list[i];
            if (cell == null) continue;
            Bounds b = cell.VegetationCellBounds;
            if (at.x >= b.min.x && at.x <= b.max.x && at.z >= b.min.z && at.z <= b.max.z)
                return i;
        }
        return -1;
    }

    private static float3 ToFloat3(Vector3 v) => new(v.x, v.y, v.z);
}
