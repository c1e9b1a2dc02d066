// Stand-in for the game's world item data (SSSGame, SSSGame.Vegetation, SSSGame.Render): world data
// cells, the instance rows of biome items (wild trees, stumps) and inventory items (planted trees,
// saplings), their handlers and descriptors, and the resource manager's area query. Rows live in
// per-cell buffers as in the game; an instance is one row, its proxy GameObject drawn at the row's
// pose. Plain managed versions of the members the plug-in calls.
using System;
using System.Collections.Generic;
using SandSailorStudio;
using SandSailorStudio.Inventory;
using Unity.Mathematics;
using UnityEngine;
using Il2CppCollections = Il2CppSystem.Collections.Generic;

namespace SSSGame
{
    public enum DataAccessMode { Read, Create, StereoTile }
    public enum InstanceActivationContext { None, Player, Maintenance, PlacementToolConstructed }
    public enum InstanceDestructionLevel { None }
    public enum VegetationType { Grass, Bush, Tree }

    /// <summary>Per-cell data kept by one data handler.</summary>
    public class CellDataContainer : Il2CppSystem.Object { }

    /// <summary>A square of the world and the data each handler keeps in it.</summary>
    public class WorldDataCell : Il2CppSystem.Object
    {
        public Rect area;
        public readonly Dictionary<int, CellDataContainer> containers = new();
        public readonly List<Structure> structures = new();
        public CellDataContainer GetDataContainer(int slot) => containers.TryGetValue(slot, out var c) ? c : null;
    }

    /// <summary>A tile of cells read with one access mode.</summary>
    public class WorldTileData : Il2CppSystem.Object
    {
        public WorldDataManager manager;
        public WorldDataCell GetCell(float x, float z, DataAccessMode mode) => manager.OpenCell(x, z, mode);
    }

    /// <summary>The world's cells, a grid of squares cellSize wide.</summary>
    public class WorldDataManager : MonoBehaviour
    {
        public float cellSize = 32f;
        private readonly Dictionary<(int, int), WorldDataCell> _cells = new();

        private void Awake() => GameManagers.Register(this);

        /// <summary>The cell at a point; Create makes it when it does not exist yet.</summary>
        public WorldDataCell OpenCell(float x, float z, DataAccessMode mode)
        {
            var key = ((int)Mathf.Floor(x / cellSize), (int)Mathf.Floor(z / cellSize));
            if (_cells.TryGetValue(key, out var cell)) return cell;
            if (mode == DataAccessMode.Read) return null;
            cell = new WorldDataCell { area = new Rect(key.Item1 * cellSize, key.Item2 * cellSize, cellSize, cellSize) };
            _cells[key] = cell;
            return cell;
        }

        /// <summary>Files a structure in a cell, taking it out of the cell it was filed in.</summary>
        public void FileStructure(Structure structure, WorldDataCell cell)
        {
            structure._cell?.structures.Remove(structure);
            structure._cell = cell;
            cell?.structures.Add(structure);
        }

        public WorldTileData OpenData(float x, float z, DataAccessMode mode) => new() { manager = this };

        /// <summary>Adds every existing cell that a circle touches.</summary>
        public void QueryCells(Vector3 centre, float radius, Il2CppCollections.ICollection<WorldDataCell> cells)
        {
            foreach (var cell in _cells.Values)
            {
                var a = cell.area;
                float dx = Mathf.Max(a.xMin - centre.x, 0f, centre.x - a.xMax);
                float dz = Mathf.Max(a.yMin - centre.z, 0f, centre.z - a.yMax);
                if (dx * dx + dz * dz <= radius * radius) cells.Add(cell);
            }
        }
    }

    /// <summary>The position, rotation (Euler degrees), scale and optional per-row data of a
    /// buffer's rows.</summary>
    public class InstancesDataArrays : Il2CppSystem.Object
    {
        public float3[] positions = new float3[0];
        public float3[] rotations = new float3[0];
        public float3[] scale = new float3[0];
        public uint[] customData;
        public half[] healthBars;
        public uint[] uniqueIds;

        public int Length => positions.Length;
        public bool UsesUniqueIds() => uniqueIds != null;
        public bool UsesCustomData() => customData != null;
        public bool UsesHealth() => healthBars != null;

        /// <summary>Resizes every array to the given row count, keeping the rows that fit.</summary>
        public void AllocToSize(int size)
        {
            Array.Resize(ref positions, size);
            Array.Resize(ref rotations, size);
            Array.Resize(ref scale, size);
            if (customData != null) Array.Resize(ref customData, size);
            if (healthBars != null) Array.Resize(ref healthBars, size);
            if (uniqueIds != null) Array.Resize(ref uniqueIds, size);
        }
    }

    /// <summary>The item info of a world item and what it is drawn from.</summary>
    public class WorldItemDescriptor : Il2CppSystem.Object
    {
        public ItemInfo itemInfo;
        public GameObject sourceObject;
        public GameObject GetSourceObject() => sourceObject;
    }

    /// <summary>What a world item instance is shown as: the GameObject that carries its colliders.</summary>
    public class WorldItemObject : MonoBehaviour
    {
        public WorldItemInstance WorldInstance;
    }

    /// <summary>One world item: a row in a cell's buffer, with a proxy object while it is active.</summary>
    public class WorldItemInstance : Il2CppSystem.Object
    {
        public bool Destroyed;
        public uint UniqueId;
        public int Index;
        public WorldDataCell Cell;
        public GameObject gameObject;
        public WorldItemDescriptor _descriptor;
        private readonly HashSet<InstanceActivationContext> _contexts = new();

        public WorldItemDescriptor Descriptor => _descriptor;
        public bool HasActiveContext(InstanceActivationContext context) => _contexts.Contains(context);
        public void ActivateContext(InstanceActivationContext context) => _contexts.Add(context);
    }
}

namespace SSSGame.Vegetation
{
    /// <summary>The render settings of a vegetation species: the fallback draw batch and one
    /// asset per quality level, each with its own batch.</summary>
    public class VFXVegetationConfig : ScriptableObject
    {
        public SSSGame.CRBDrawBatch fallbackDrawBatch;
        public Il2CppCollections.List<VFXVegetationAsset> visualEffectAssets = new();
    }

    public class VFXVegetationAsset : Il2CppSystem.Object
    {
        public SSSGame.CRBDrawBatch drawBatch;
    }
}

namespace SSSGame
{
    using SSSGame.Vegetation;

    /// <summary>A draw batch: the level-of-detail meshes and the stump mesh of a species.</summary>
    public class CRBDrawBatch : ScriptableObject
    {
        public LodMesh[] lodMesh;
        public SubMeshRef stumpMesh;
        public Material material;

        public class LodMesh : Il2CppSystem.Object
        {
            public Mesh mesh;
        }

        public class SubMeshRef : Il2CppSystem.Object
        {
            public Mesh mesh;
            public int subMesh;
        }
    }

    /// <summary>Biome-level settings of a vegetation species.</summary>
    public class BiomeInfo : Il2CppSystem.Object
    {
        public VegetationType VegetationType;
        public ScriptableObject RenderConfig;
        /// <summary>Whether the biome's rows of this species are saved (kept) rather than regrown.</summary>
        public bool persistent = true;
    }

    /// <summary>The descriptor of a biome species.</summary>
    public class BiomeItemDescriptor : WorldItemDescriptor
    {
        public int biomeItemId;
        public BiomeInfo biomeInfo;
        public GameObject vegetationObject;
        public BiomeInfo GetBiomeInfo() => biomeInfo;
        public GameObject GetVegetationObject() => vegetationObject;
    }

    /// <summary>The rows of one biome species in one cell.</summary>
    public class BiomeItemInstancesBuffer : Il2CppSystem.Object
    {
        public InstancesDataArrays instances = new();
    }

    /// <summary>The biome rows of every species kept in a cell.</summary>
    public class BiomeCellDataContainer : CellDataContainer
    {
        public readonly Dictionary<int, BiomeItemInstancesBuffer> buffers = new();
    }

    /// <summary>A biome item (wild tree, stump): a row of its species' buffer in its cell.</summary>
    public class BiomeItemInstance : WorldItemInstance
    {
        public static BiomeProceduralDataHandler Handler;
        public BiomeItemInstancesBuffer _buffer;

        public new BiomeItemDescriptor Descriptor => _descriptor as BiomeItemDescriptor;
        public BiomeItemInstancesBuffer GetBuffer() => _buffer;
        /// <summary>Spent (a stump) when its row's health has run out.</summary>
        public bool IsExhausted() => _buffer?.instances.healthBars is { } h && Index >= 0 && Index < h.Length && h[Index] <= 0f;
    }

    /// <summary>Keeps the biome rows: descriptors, per-cell buffers and the live instances.</summary>
    public class BiomeProceduralDataHandler : Il2CppSystem.Object
    {
        public const int Slot = 1;
        public WorldDataManager DataManager;
        public readonly List<BiomeItemDescriptor> descriptors = new();
        public readonly List<BiomeItemInstance> instances = new();

        public bool IsPersistent(BiomeInfo info) => info != null && info.persistent;

        public BiomeItemDescriptor GetItemDescriptor(ref BiomeInfo info)
        {
            foreach (var d in descriptors) if (d.biomeInfo == info) return d;
            return null;
        }

        public void SetDirty(WorldDataCell cell) { }

        public BiomeItemInstancesBuffer GetItemDataBuffer(WorldDataCell cell, int biomeItemId, int lod, DataAccessMode mode)
        {
            if (cell == null) return null;
            if (cell.GetDataContainer(Slot) is not BiomeCellDataContainer container)
            {
                if (mode == DataAccessMode.Read && cell.GetDataContainer(Slot) != null) return null;
                container = new BiomeCellDataContainer();
                cell.containers[Slot] = container;
            }
            if (!container.buffers.TryGetValue(biomeItemId, out var buffer))
                container.buffers[biomeItemId] = buffer = new BiomeItemInstancesBuffer { instances = new InstancesDataArrays { uniqueIds = new uint[0], healthBars = new half[0] } };
            return buffer;
        }

        /// <summary>Removes an instance's row from its buffer without any effect; the rows after it
        /// move up one.</summary>
        public void RemoveInstanceDataSilent(BiomeItemInstance instance)
        {
            var arrays = instance?._buffer?.instances;
            if (arrays == null || instance.Index < 0 || instance.Index >= arrays.Length) return;
            int row = instance.Index, last = arrays.Length - 1;
            for (int i = row; i < last; i++)
            {
                arrays.positions[i] = arrays.positions[i + 1];
                arrays.rotations[i] = arrays.rotations[i + 1];
                arrays.scale[i] = arrays.scale[i + 1];
                if (arrays.customData != null) arrays.customData[i] = arrays.customData[i + 1];
                if (arrays.healthBars != null) arrays.healthBars[i] = arrays.healthBars[i + 1];
                if (arrays.uniqueIds != null) arrays.uniqueIds[i] = arrays.uniqueIds[i + 1];
            }
            arrays.AllocToSize(last);
            foreach (var other in instances)
                if (other._buffer == instance._buffer && other.Index > row) other.Index--;
            instances.Remove(instance);
            instance.Destroyed = true;
            if (instance.gameObject != null) UnityEngine.Object.Destroy(instance.gameObject);
            instance.gameObject = null;
        }

        /// <summary>The live instance of a row, made (with its proxy) when it is not live yet.</summary>
        public WorldItemInstance GetInstance(WorldDataCell cell, BiomeItemDescriptor descriptor, BiomeItemInstancesBuffer buffer,
            int row, bool activate, bool silent)
        {
            foreach (var i in instances)
                if (i._buffer == buffer && i.Index == row) return i;
            if (buffer == null || row < 0 || row >= buffer.instances.Length) return null;
            var a = buffer.instances;
            var instance = new BiomeItemInstance
            {
                _descriptor = descriptor, _buffer = buffer, Index = row, Cell = cell,
                UniqueId = a.uniqueIds == null ? 0u : a.uniqueIds[row]
            };
            if (descriptor.sourceObject != null)
            {
                var p = a.positions[row]; var r = a.rotations[row];
                instance.gameObject = UnityEngine.Object.Instantiate(descriptor.sourceObject,
                    new Vector3(p.x, p.y, p.z), Quaternion.Euler(r.x, r.y, r.z));
                instance.gameObject.SetActive(true);
                var proxy = instance.gameObject.GetComponent<WorldItemObject>() ?? instance.gameObject.AddComponent<WorldItemObject>();
                proxy.WorldInstance = instance;
            }
            instances.Add(instance);
            return instance;
        }
    }

    /// <summary>An item in the world's inventory data.</summary>
    public class Item : Il2CppSystem.Object
    {
        public ItemInfo info;
        public int count = 1;
    }

    /// <summary>A resource item; Data bits keep its state (0x2000: cut).</summary>
    public class ResourceItem : Item
    {
        public uint Data;
        public bool exhausted;
        public float health = 100f;
        public float GetHealth() => health;
        public bool IsExhausted() => exhausted;
        public void SetHighlighted(bool on) { }
        public void SetTouched(bool on) { }
    }

    /// <summary>A planted tree or sapling.</summary>
    public class VegetationResourceItem : ResourceItem { }

    /// <summary>The item info of a vegetation resource: its render profile and wild twin.</summary>
    public class VegetationResourceInfo : ItemInfo
    {
        public VFXVegetationConfig vfxProfile;
        public GameObject prefab;
        public BiomeInfo biomeEquivalentObstacle;
        public BiomeInfo GetBiomeEquivalentObstacle() => biomeEquivalentObstacle;
    }

    public struct NetworkID
    {
        public uint value;
        public bool IsValid => value != 0;
    }

    /// <summary>The rows of inventory items in one cell.</summary>
    public class InventoryItemInstancesBufferBase : Il2CppSystem.Object
    {
        public readonly List<Vector3> positions = new();
        public readonly List<Quaternion> rotations = new();
        public readonly List<Vector3> scales = new();
        public readonly List<uint> uniqueIds = new();

        public int GetSize() => positions.Count;
        public bool IsValidIndex(ref int index) => index >= 0 && index < positions.Count;
        public Vector3 GetPosAt(ref int index) => positions[index];
        public Quaternion GetRotAt(ref int index) => rotations[index];
        public Vector3 GetScaleAt(ref int index) => scales[index];
        public uint GetUniqueIdAt(ref int index) => uniqueIds[index];

        public virtual int AddRow(Vector3 position, Quaternion rotation, Vector3 scale, uint uniqueId, uint data)
        {
            positions.Add(position); rotations.Add(rotation); scales.Add(scale); uniqueIds.Add(uniqueId);
            return positions.Count - 1;
        }

        public virtual void RemoveRow(int index)
        {
            positions.RemoveAt(index); rotations.RemoveAt(index); scales.RemoveAt(index); uniqueIds.RemoveAt(index);
        }
    }

    /// <summary>Inventory rows of vegetation, with a data word per row.</summary>
    public class VegetationItemInstancesBuffer : InventoryItemInstancesBufferBase
    {
        public readonly List<uint> data = new();
        public uint GetDataAt(ref int index) => data[index];
        public override int AddRow(Vector3 position, Quaternion rotation, Vector3 scale, uint uniqueId, uint d)
        {
            data.Add(d);
            return base.AddRow(position, rotation, scale, uniqueId, d);
        }
        public override void RemoveRow(int index) { data.RemoveAt(index); base.RemoveRow(index); }
    }

    public class InventoryCellDataContainer : CellDataContainer
    {
        public readonly VegetationItemInstancesBuffer buffer = new();
    }

    /// <summary>An inventory item in the world (planted tree, sapling): a row in its cell's buffer.</summary>
    public class InventoryItemInstance : WorldItemInstance
    {
        public static InventoryItemsDataHandler Handler;
        public Item _item;
        public NetworkID AttachedObjectNetworkID;
        public InventoryItemInstancesBufferBase _buffer;

        public Item GetItem() => _item;
        public InventoryItemInstancesBufferBase GetBuffer() => _buffer;
        public bool IsRemovable(InstanceDestructionLevel level) => !Destroyed && !AttachedObjectNetworkID.IsValid;
        public void _SetDirtyContainer() { }

        public void UpdatePositionAndRotation(ref Vector3 position, ref Quaternion rotation, ref bool updateProxy, ref bool notify)
        {
            _buffer.positions[Index] = position;
            _buffer.rotations[Index] = rotation;
            if (updateProxy && gameObject != null) gameObject.transform.SetPositionAndRotation(position, rotation);
        }

        public void SetScale(ref Vector3 scale, ref bool updateProxy, ref bool notify)
        {
            _buffer.scales[Index] = scale;
            if (updateProxy && gameObject != null) gameObject.transform.localScale = scale;
        }
    }

    /// <summary>Keeps the inventory rows: per-cell buffers and the live instances.</summary>
    public class InventoryItemsDataHandler : Il2CppSystem.Object
    {
        public const int Slot = 2;
        public WorldDataManager DataManager;
        public readonly List<InventoryItemInstance> instances = new();
        private uint _nextUniqueId = 1;

        /// <summary>Makes a row for the item at the pose (uniform scale) and its live instance with a proxy.</summary>
        public InventoryItemInstance CreateInstance(Item item, Vector3 position, Quaternion rotation, float scale, uint data, int flags)
        {
            var cell = DataManager == null ? null : DataManager.OpenCell(position.x, position.z, DataAccessMode.Create);
            if (cell == null || item == null) return null;
            if (cell.GetDataContainer(Slot) is not InventoryCellDataContainer container)
                cell.containers[Slot] = container = new InventoryCellDataContainer();
            uint id = _nextUniqueId++;
            int row = container.buffer.AddRow(position, rotation, Vector3.one * scale, id, data);
            var instance = new InventoryItemInstance
            {
                _item = item, _buffer = container.buffer, Index = row, Cell = cell, UniqueId = id,
                _descriptor = new WorldItemDescriptor { itemInfo = item.info, sourceObject = (item.info as VegetationResourceInfo)?.prefab }
            };
            if (instance._descriptor.sourceObject != null)
            {
                instance.gameObject = UnityEngine.Object.Instantiate(instance._descriptor.sourceObject, position, rotation);
                instance.gameObject.SetActive(true);
                instance.gameObject.transform.localScale = Vector3.one * scale;
                var proxy = instance.gameObject.GetComponent<WorldItemObject>() ?? instance.gameObject.AddComponent<WorldItemObject>();
                proxy.WorldInstance = instance;
            }
            instances.Add(instance);
            return instance;
        }

        /// <summary>Removes an instance's row without any effect; later rows move up one.</summary>
        public void RemoveInstanceDataSilent(InventoryItemInstance instance)
        {
            if (instance?._buffer == null || !instance._buffer.IsValidIndex(ref instance.Index)) return;
            int row = instance.Index;
            instance._buffer.RemoveRow(row);
            foreach (var other in instances)
                if (other._buffer == instance._buffer && other.Index > row) other.Index--;
            instances.Remove(instance);
            instance.Destroyed = true;
            if (instance.gameObject != null) UnityEngine.Object.Destroy(instance.gameObject);
            instance.gameObject = null;
        }
    }

    /// <summary>Gives colliders to the instances near the player: only cells within range of the
    /// centre (the player) are of interest.</summary>
    public class InstanceColliderManager : MonoBehaviour
    {
        public Transform centre;
        public float range = 64f;

        public bool IsOfInterest(WorldDataCell cell)
        {
            if (cell == null || centre == null) return false;
            var p = centre.position;
            var a = cell.area;
            float dx = Mathf.Max(a.xMin - p.x, 0f, p.x - a.xMax);
            float dz = Mathf.Max(a.yMin - p.z, 0f, p.z - a.yMax);
            return dx * dx + dz * dz <= range * range;
        }
    }

    /// <summary>The world's resources: every live world item instance, and the harvest markers.</summary>
    public class ResourceManager : MonoBehaviour
    {
        public readonly List<HarvestMarker> harvestMarkers = new();

        private void Awake() => GameManagers.Register(this);

        /// <summary>Adds every live instance whose position lies in the box (or sphere) around the point.</summary>
        public void GetAllInstancesList(Il2CppCollections.List<WorldItemInstance> result, Vector3 centre, Quaternion rotation,
            Vector3 size, SandSailorStudio.Render.SDFShape shape, Il2CppSystem.Object filter, InstanceActivationContext context, bool activate)
        {
            var all = new List<WorldItemInstance>();
            if (BiomeItemInstance.Handler != null) all.AddRange(BiomeItemInstance.Handler.instances);
            if (InventoryItemInstance.Handler != null) all.AddRange(InventoryItemInstance.Handler.instances);
            var inverse = Quaternion.Inverse(rotation);
            foreach (var instance in all)
            {
                if (instance.Destroyed || instance.gameObject == null) continue;
                var local = inverse * (instance.gameObject.transform.position - centre);
                bool inside = shape == SandSailorStudio.Render.SDFShape.Sphere
                    ? local.magnitude <= size.x * 0.5f
                    : Mathf.Abs(local.x) <= size.x * 0.5f && Mathf.Abs(local.y) <= size.y * 0.5f && Mathf.Abs(local.z) <= size.z * 0.5f;
                if (inside)
                {
                    result.Add(instance);
                    if (activate) instance.ActivateContext(context);
                }
            }
        }

        public void RegisterHarvestMarker(HarvestMarker marker) { if (!harvestMarkers.Contains(marker)) harvestMarkers.Add(marker); }
        public void UnregisterHarvestMarker(HarvestMarker marker) => harvestMarkers.Remove(marker);
    }
}
