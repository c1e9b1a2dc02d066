// Stand-in for the game's settlement systems that cache positions (SSSGame, SSSGame.Combat,
// SSSGame.Pathfinding): the defence perimeter graph and its enclosure test, structure scores,
// damage focus points, harvest markers and forestry cells, farm crops, and the navigation mesh
// registry. Plain managed versions of the members the plug-in calls.
using System;
using System.Collections.Generic;
using AwesomeTechnologies.VegetationSystem;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using SandSailorStudio;
using SandSailorStudio.Attributes;
using UnityEngine;
using Il2CppCollections = Il2CppSystem.Collections.Generic;

namespace SSSGame
{
    /// <summary>A node of the defence perimeter graph.</summary>
    public interface IGraphNode
    {
        IntPtr Pointer { get; }
    }

    /// <summary>A wall node: registered in the perimeter graph, linked to adjacent nodes.</summary>
    public class DefencePerimeterNode : MonoBehaviour, IGraphNode
    {
        public Il2CppCollections.List<IGraphNode> adjacency = new();
        public bool _cachedPosition;

        public void Register()
        {
            if (GameManagers.TryGet(out PerimeterDefenceManager m) && !m.nodes.Contains(this)) { m.nodes.Add(this); m._graphDirty = true; }
        }

        public void Unregister()
        {
            if (GameManagers.TryGet(out PerimeterDefenceManager m) && m.nodes.Remove(this)) m._graphDirty = true;
        }

        public void Disconnect(IGraphNode other)
        {
            adjacency.Remove(other);
            if (other is DefencePerimeterNode node) node.adjacency.Remove(this);
        }
    }

    [Flags]
    public enum StructureFlags
    {
        None = 0,
        HousingPerimeterOwner = 1
    }

    /// <summary>A structure's score (comfort, defence) and the neighbours within its radius it counts.</summary>
    public class StructureScoreManager : MonoBehaviour
    {
        public Structure OwnerStructure => GetComponent<Structure>();
        public StructureFlags housingFlags;
        public Il2CppSystem.Object _scoreAttr;
        public bool IsWalled;
        public Il2CppCollections.Dictionary<Structure, CustomOperationAttributeModifier> _neighborsIndividualModifiers = new();
        public Il2CppCollections.Dictionary<int, Il2CppCollections.List<Structure>> _neighborsCountTable = new();
        public float neighbourRadius = 15f;

        // The structures standing within the radius when the score starts count from the start.
        private void Start() { foreach (var s in FindObjectsOfType<Structure>()) _OnStructureAdded(s); }

        /// <summary>Counts an added structure once when it stands within the radius.</summary>
        public void _OnStructureAdded(Structure structure)
        {
            if (structure == null || structure == OwnerStructure || _neighborsIndividualModifiers.ContainsKey(structure)) return;
            if (Vector3.Distance(structure.transform.position, transform.position) <= neighbourRadius)
                _neighborsIndividualModifiers[structure] = new CustomOperationAttributeModifier { value = 1f };
        }

        /// <summary>Drops every record of a removed structure.</summary>
        public void _OnStructureRemoved(Structure structure)
        {
            _neighborsIndividualModifiers.Remove(structure);
            var tables = _neighborsCountTable.GetEnumerator();
            while (tables.MoveNext()) while (tables.Current.Value.Remove(structure)) { }
        }
    }

    /// <summary>The defence perimeter: its wall graph, and the structures it tests for enclosure.</summary>
    public class PerimeterDefenceManager : MonoBehaviour
    {
        public class StructureReference : Il2CppSystem.Object
        {
            public StructureScoreManager structure;
            public Vector3 position;
        }

        public Il2CppCollections.List<IGraphNode> nodes = new();
        public Il2CppCollections.List<StructureReference> structures = new();
        public bool _graphDirty;

        private void Awake() => GameManagers.Register(this);

        /// <summary>Marks each tracked structure walled when its cached position lies inside the
        /// polygon of the wall nodes (in graph order, on the ground plane).</summary>
        public void _CheckPointsInPolygon()
        {
            for (int i = 0; i < structures.Count; i++)
                if (structures[i].structure != null) structures[i].structure.IsWalled = InsidePolygon(structures[i].position);
        }

        public bool IsStructureDefended(StructureScoreManager structure) => structure != null && structure.IsWalled;

        private bool InsidePolygon(Vector3 p)
        {
            var corners = new List<Vector3>();
            for (int i = 0; i < nodes.Count; i++)
                if (nodes[i] is Component c && c != null) corners.Add(c.transform.position);
            bool inside = false;
            for (int i = 0, j = corners.Count - 1; i < corners.Count; j = i++)
            {
                Vector3 a = corners[i], b = corners[j];
                if ((a.z > p.z) != (b.z > p.z) && p.x < (b.x - a.x) * (p.z - a.z) / (b.z - a.z) + a.x) inside = !inside;
            }
            return corners.Count >= 3 && inside;
        }
    }

    [Flags]
    public enum ActionType
    {
        None = 0,
        Planting = 2
    }

    /// <summary>A forestry marker: the area foresters plant and harvest in.</summary>
    public class HarvestMarker : MonoBehaviour
    {
        public float radius = 10f;
        public bool _readyToRegister;
        public ActionType _areaType;
    }

    /// <summary>Forestry data kept in a world cell.</summary>
    public class ForestryCellDataContainer : CellDataContainer { }

    /// <summary>Keeps forestry data in its slot of each world cell.</summary>
    public class ForestryDataHandler : Il2CppSystem.Object
    {
        public static ForestryDataHandler Handler;
        public int slotId = 3;
        public int GetSlotId() => slotId;
    }

    /// <summary>One cell of a farm field's grid, with its drawing ranges.</summary>
    public class FarmGridCellData : Il2CppSystem.Object
    {
        public Vector2Int startEndIndices;
        public VegetationItemIndexes vegetationIndexes;
        public Il2CppSystem.Object vfxRenderConfig;
    }

    public class FarmCropGrid : Il2CppSystem.Object
    {
        public Il2CppReferenceArray<FarmGridCellData> gridData = new(0);
    }

    /// <summary>A farm field's crops, tied to the world cell under it.</summary>
    public class FarmCrop : MonoBehaviour
    {
        public WorldDataManager _worldDataManager;
        public WorldDataCell cell;
        public WorldTileData tileData;
        public FarmCropGrid farmCropGrid;
        public Il2CppSystem.Object _selectedCellInstancesBuffer;
        public Il2CppSystem.Object _selectedCellData;
        public Il2CppSystem.Object _actor;

        public void _DisposeCrop() => _actor = null;
        public void _InitializeActor() => _actor = cell == null ? null : new Il2CppSystem.Object();
    }
}

namespace SSSGame.Combat
{
    /// <summary>Where attackers aim at a structure; the focus point is cached once initialized.</summary>
    public class StructureDamageReceiver : MonoBehaviour
    {
        public bool _initialized;
        public Vector3 _cachedFocusPoint;
    }
}

namespace SSSGame
{
    /// <summary>A structure's part of the navigation mesh (interface proxy: built from a pointer).</summary>
    public class INavMeshStructure : Il2CppSystem.Object
    {
        public INavMeshStructure(IntPtr pointer) : base(pointer) { }
    }

    /// <summary>Rebuilds the terrain navigation mesh; keeps the registered structures and links
    /// and the regions to rebuild.</summary>
    public class TerrainNavmeshBuilder : Il2CppSystem.Object
    {
        public readonly List<IntPtr> structures = new();
        public readonly List<IntPtr> links = new();
        public readonly List<Rect> dirtyRegions = new();

        public void AddStructure(Il2CppSystem.Object structure) { if (!structures.Contains(structure.Pointer)) structures.Add(structure.Pointer); }
        public void RemoveStructure(INavMeshStructure structure) => structures.Remove(structure.Pointer);
        public void AddLink(Il2CppSystem.Object link) { if (!links.Contains(link.Pointer)) links.Add(link.Pointer); }
        public void RemoveLink(Il2CppSystem.Object link) => links.Remove(link.Pointer);
        public void MarkDirtyRegion(Rect region) => dirtyRegions.Add(region);
    }
}

namespace SSSGame.Pathfinding
{
    /// <summary>The world's pathfinding: whether this peer builds navmesh, and its terrain builder.</summary>
    public class PathfindingManager : MonoBehaviour
    {
        public bool generateNavMesh = true;
        public TerrainNavmeshBuilder TerrainBuilder = new();

        private void Awake() => GameManagers.Register(this);
    }

    /// <summary>Anything that adds to the navigation mesh.</summary>
    public class NavMeshStructure : MonoBehaviour { }

    /// <summary>An off-mesh link (a door); its original position is where it was localized.</summary>
    public class NavLink : MonoBehaviour
    {
        public Vector3 originalPosition;
        public bool _localized;

        public void Remove() => _localized = false;

        public void UpdateTransform()
        {
            originalPosition = transform.position;
            _localized = true;
        }
    }

    /// <summary>A point sampled on the navigation mesh at start.</summary>
    public class NavMeshSampler : MonoBehaviour
    {
        public bool _initialized;
        public Vector3 _initialPosition;
    }

    public struct NavMeshDataInstance
    {
        public bool valid;
        public UnityEngine.Object owner;
    }

    /// <summary>A structure's navigation: the source objects it contributes, its bounds and links,
    /// and its own interior navmesh.</summary>
    public class StructureNavigation : NavMeshStructure
    {
        public bool _boundsInitialized;
        public Bounds _fullBounds;
        public Il2CppCollections.List<GameObject> _sourceGos;
        public bool generateLocalNavMesh;
        public NavMeshDataInstance _navMeshDataInstance;
        public Il2CppCollections.List<NavLink> links = new();

        public void _PrecalculateFullBounds()
        {
            var renderers = GetComponentsInChildren<Collider>(true);
            _fullBounds = new Bounds(transform.position, Vector3.zero);
            foreach (var c in renderers) _fullBounds.Encapsulate(c.bounds);
            _boundsInitialized = true;
        }

        public void ConstructLocalSourcesAsParent() => ConstructSources();

        public void ConstructSources()
        {
            _sourceGos = new Il2CppCollections.List<GameObject>();
            foreach (var c in GetComponentsInChildren<Collider>(true)) _sourceGos.Add(c.gameObject);
        }

        public void RemoveData() => _navMeshDataInstance = default;
        public void AddData() => _navMeshDataInstance = new NavMeshDataInstance { valid = true };
        public void UpdateLocalNavMesh() { }

        public void _EnableLinksBasedOnLayer(bool force)
        {
            for (int i = 0; i < links.Count; i++) if (links[i] != null) links[i].UpdateTransform();
        }

        /// <summary>Registers this structure and its links with the terrain builder.</summary>
        public void _LocalizeStructure()
        {
            if (!GameManagers.TryGet(out PathfindingManager m) || m.TerrainBuilder == null) return;
            m.TerrainBuilder.AddStructure(this);
            for (int i = 0; i < links.Count; i++) if (links[i] != null) m.TerrainBuilder.AddLink(links[i]);
        }
    }
}
