/*
 * Sorts world records into natural kinds (trees, stumps, growing saplings) and finds their render
 * config and visual prefab. A record is either a BiomeItemInstance or an InventoryItemInstance
 * whose item is a vegetation resource, and most methods try the biome cast first and fall back to
 * the inventory path. For inventory trees the render config is the item info's vfxProfile, while
 * the prefab and the biome-equivalent config come from looking up the info's biome-equivalent
 * obstacle in the static BiomeItemInstance.Handler. The class keeps no state.
 */
using AwesomeTechnologies.VegetationSystem;
using SSSGame;
using SSSGame.Vegetation;

namespace AskaMovingDay;

internal static class NaturalRecord
{
    /// <summary>
    /// Flag bit in a resource item's Data: set on an inventory tree means a stump, clear on an
    /// exhausted resource means a growing sapling.
    /// </summary>
    private const uint CutTreeDataBit = 0x2000;

    /// <summary>
    /// Null gives false; biome records are decided by Targeting.IsKeptNatural, and any other record
    /// only by IsTree.
    /// </summary>
    internal static bool IsMovable(WorldItemInstance record)
    {
        if (record == null)
            return false;

        var natural = record.TryCast<BiomeItemInstance>();
        if (natural == null)
            return IsTree(record.TryCast<InventoryItemInstance>());

        return Targeting.IsKeptNatural(natural);
    }

    /// <summary>
    /// An inventory record is a tree only if it is not destroyed, not attached to a networked
    /// object, holds a VegetationResourceItem, and its info has a vfxProfile; a null record gives
    /// false.
    /// </summary>
    internal static bool IsTree(InventoryItemInstance record)
        => record != null
            && !record.Destroyed
            && !record.AttachedObjectNetworkID.IsValid
            && record.GetItem()?.TryCast<VegetationResourceItem>() != null
            && TreeConfigOf(record.Descriptor?.itemInfo) != null;

    /// <summary>
    /// Unlike IsMovable, there is no null check here, so callers must pass a record.
    /// </summary>
    internal static bool DrawnAsTree(WorldItemInstance record)
    {
        var natural = record.TryCast<BiomeItemInstance>();
        if (natural == null)
            return IsTree(record.TryCast<InventoryItemInstance>());

        return natural.Descriptor?.GetBiomeInfo()?.VegetationType == VegetationType.Tree;
    }

    /// <summary>
    /// A biome stump is an exhausted tree-type biome item; an inventory stump is an IsTree record
    /// whose resource has the cut-tree bit set.
    /// </summary>
    internal static bool IsStump(WorldItemInstance record)
    {
        if (!DrawnAsTree(record))
            return false;

        var natural = record.TryCast<BiomeItemInstance>();
        if (natural != null)
            return natural.IsExhausted();

        var resource = ResourceItemOf(record);
        return resource != null && (resource.Data & CutTreeDataBit) != 0;
    }

    /// <summary>
    /// Only inventory records with a ResourceItem can match, so biome records always give false;
    /// the tree test is not applied here.
    /// </summary>
    internal static bool IsGrowingSapling(WorldItemInstance record)
    {
        var resource = ResourceItemOf(record);
        return resource != null && resource.IsExhausted() && (resource.Data & CutTreeDataBit) == 0;
    }

    private static ResourceItem ResourceItemOf(WorldItemInstance record)
        => record.TryCast<InventoryItemInstance>()?.GetItem()?.TryCast<ResourceItem>();

    /// <summary>
    /// Null when the biome info has no RenderConfig or it is not a VFXVegetationConfig, or when an
    /// inventory record's info has no vfxProfile.
    /// </summary>
    internal static VFXVegetationConfig RenderConfigOf(WorldItemInstance record)
    {
        var natural = record.TryCast<BiomeItemInstance>();
        if (natural == null)
            return TreeConfigOf(record.Descriptor?.itemInfo);

        var info = natural.Descriptor?.GetBiomeInfo();
        return info?.RenderConfig == null
            ? null
            : info.RenderConfig.TryCast<VFXVegetationConfig>();
    }

    internal static VFXVegetationConfig BiomeEquivalentConfigOf(WorldItemInstance record)
    {
        var info = BiomeEquivalentOf(record)?.GetBiomeInfo();
        return info?.RenderConfig == null
            ? null
            : info.RenderConfig.TryCast<VFXVegetationConfig>();
    }

    internal static UnityEngine.GameObject VisualPrefabOf(WorldItemInstance record)
    {
        var natural = record.TryCast<BiomeItemInstance>();
        return natural != null
            ? natural.Descriptor?.GetVegetationObject()
            : BiomeEquivalentOf(record)?.GetVegetationObject();
    }

    internal static string BiomeEquivalentName(WorldItemInstance record)
    {
        var descriptor = BiomeEquivalentOf(record);
        return descriptor?.itemInfo != null ? descriptor.itemInfo.name : "<none>";
    }

    /// <summary>
    /// Null when the info is not a VegetationResourceInfo, it has no biome-equivalent obstacle, or
    /// the static Handler is not set yet.
    /// </summary>
    private static BiomeItemDescriptor BiomeEquivalentOf(WorldItemInstance record)
    {
        var info = record.Descriptor?.itemInfo?.TryCast<VegetationResourceInfo>();
        var obstacle = info?.GetBiomeEquivalentObstacle();
        var handler = BiomeItemInstance.Handler;
        return obstacle == null || handler == null
            ? null
            : handler.GetItemDescriptor(ref obstacle);
    }

    private static VFXVegetationConfig TreeConfigOf(SandSailorStudio.Inventory.ItemInfo info)
        => info?.TryCast<VegetationResourceInfo>()?.vfxProfile;
}
