// Stand-in for the game's structures and settlements (SSSGame): a structure with its template,
// parent, attached child structures, modules and build site; the settlement that lists them with
// its outposts and core; the settlement and population managers. Plain managed versions of the
// members the plug-in calls; the patched methods are real, non-inlined methods.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;
using SandSailorStudio;
using SSSGame.UI;
using Il2CppCollections = Il2CppSystem.Collections.Generic;

namespace SSSGame
{
    /// <summary>The description a structure is built from.</summary>
    public class StructureTemplate : ScriptableObject
    {
        public string structureName;
        public PlacementTool placementTool;
        public bool ignoreCollisionValidation;
        /// <summary>Only one structure of a unique template may stand in a settlement.</summary>
        public bool unique;
        /// <summary>What a build spawns: a copy of this prefab.</summary>
        public GameObject prefab;

        /// <summary>How a build is carried out.</summary>
        public class Options : Il2CppSystem.Object
        {
            public bool finished = true;
        }
    }

    /// <summary>A template whose variants sit on differently tilted ground, one per configuration.</summary>
    public class SkewedNodeTemplate : StructureTemplate { }

    /// <summary>The template of a settlement core.</summary>
    public class SettlementTemplate : StructureTemplate { }

    /// <summary>A built (or being built) structure.</summary>
    public class Structure : MonoBehaviour
    {
        public StructureTemplate _template;
        public Structure _parent;
        public string _customName = "";
        public bool _active = true;
        public bool _dismantled;
        public bool nonDismantlable;
        public int _configurationIndex;
        public Settlement _settlement;
        public StructureContainer childStructureContainer;
        public BuildSite buildSite;
        public ConfirmActionMenu _confirmDismantleMenu;
        public BuildingModule _module;
        public ModularBuilding _modularBuilding;
        public WorldDataCell _cell;

        public StructureTemplate Template => _template;
        public Structure Parent => _parent;
        public bool IsActive => _active;
        public bool Dismantled => _dismantled;
        public Settlement Settlement => _settlement;
        public string StructureName => _template == null ? name : _template.structureName;
        public int ConfigurationIndex { get => _configurationIndex; set => _configurationIndex = value; }

        public string GetCustomName() => _customName;
        public bool IsNonDismantlable() => nonDismantlable;
        public Vector3 GetPosition() => transform.position;
        public BuildingModule GetModule() => _module;
        public ModularBuilding GetModularBuilding() => _modularBuilding;

        public bool HasUnbuiltChildStructures()
        {
            var children = childStructureContainer == null ? null : childStructureContainer.allChildren;
            for (int i = 0; children != null && i < children.Count; i++)
                if (children[i] != null && !children[i].IsActive) return true;
            return false;
        }

        /// <summary>Builds the structure again from its template in its current configuration, as an
        /// unfinished build site at the same pose, and removes this one.</summary>
        public Structure _RecreateStructure(bool finished)
        {
            if (_template == null || _template.prefab == null) return null;
            var copy = UnityEngine.Object.Instantiate(_template.prefab, transform.position, transform.rotation, transform.parent)
                .GetComponent<Structure>();
            copy._template = _template;
            copy._configurationIndex = _configurationIndex;
            copy._settlement = _settlement;
            copy._customName = _customName;
            copy._active = finished;
            copy.buildSite = finished ? null : copy.gameObject.AddComponent<BuildSite>();
            if (_settlement != null)
            {
                int index = _settlement._structures.IndexOf(this);
                if (index >= 0) _settlement._structures[index] = copy;
                else _settlement._structures.Add(copy);
            }
            _dismantled = true;
            UnityEngine.Object.Destroy(gameObject);
            return copy;
        }
    }

    /// <summary>The structures attached to a structure (add-ons, walls, doors).</summary>
    public class StructureContainer : MonoBehaviour
    {
        public Il2CppCollections.List<Structure> allChildren = new();
    }

    /// <summary>An unfinished structure's building site.</summary>
    public class BuildSite : MonoBehaviour
    {
        /// <summary>Finishes the build at once; the builder index -1 means nobody in particular.</summary>
        public void FinishBuild(int builderIndex)
        {
            var structure = GetComponent<Structure>();
            if (structure != null) { structure._active = true; structure.buildSite = null; }
            UnityEngine.Object.Destroy(this);
        }
    }

    /// <summary>One module of a modular building.</summary>
    public class BuildingModule : Il2CppSystem.Object
    {
        public string moduleName;
    }

    /// <summary>A building made of modules; structures added to its container join it.</summary>
    public class ModularBuilding : MonoBehaviour
    {
        public Il2CppCollections.List<BuildingModule> modules = new();

        public bool HasModule(BuildingModule module) => module != null && modules.Contains(module);

        /// <summary>Attaches a structure's module to this building (the game's container callback).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void _OnStructureAddedToContainer(Structure structure)
        {
            if (structure == null) return;
            var module = structure.GetModule();
            if (module != null && !modules.Contains(module)) modules.Add(module);
            structure._modularBuilding = this;
        }

        /// <summary>Adds a structure to the building's container, as building an add-on does.</summary>
        public void AddStructure(Structure structure) => _OnStructureAddedToContainer(structure);
    }

    /// <summary>An outpost: the structure that extends a settlement's area.</summary>
    public class OutpostStructure : MonoBehaviour
    {
        public int OutpostId;
        public float radius = 20f;
        public Vector3 _outpostOrigin;
    }

    /// <summary>The settlement's default outpost, centred on its core.</summary>
    public class DefaultOutpostComponent : MonoBehaviour
    {
        public float radius = 30f;
    }

    /// <summary>A settlement: its structures, outposts and core.</summary>
    public class Settlement : MonoBehaviour
    {
        public Il2CppCollections.List<Structure> _structures = new();
        public Il2CppCollections.List<OutpostStructure> _outposts = new();
        public DefaultOutpostComponent _defaultOutpost;
        public Structure _core;
        public Vector3 _lastCorePosition;
        public bool _settlementBoundsDirty;

        public Structure GetSettlementCore() => _core;

        /// <summary>The outpost whose area overlaps a circle at the position, or null. Radius and
        /// position come by reference, as the game passes them; includeDefault also tests the
        /// default outpost around the core.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Component FindOverlappingOutpost(ref Vector3 position, ref float radius, ref bool includeDefault)
        {
            for (int i = 0; i < _outposts.Count; i++)
            {
                var outpost = _outposts[i];
                if (outpost != null && Flat(outpost._outpostOrigin, position) < outpost.radius + radius) return outpost;
            }
            if (includeDefault && _defaultOutpost != null
                && Flat(_defaultOutpost.transform.position, position) < _defaultOutpost.radius + radius)
                return _defaultOutpost;
            return null;
        }

        /// <summary>True when the template may be built: it is not unique, or no structure of it
        /// stands in the settlement yet (optionally counting unfinished ones).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CheckUniqueness(StructureTemplate template, bool includeUnfinished)
        {
            if (template == null || !template.unique) return true;
            for (int i = 0; i < _structures.Count; i++)
            {
                var s = _structures[i];
                if (s != null && s.Template == template && !s.Dismantled && (includeUnfinished || s.IsActive)) return false;
            }
            return true;
        }

        private static float Flat(Vector3 a, Vector3 b) => new Vector2(a.x - b.x, a.z - b.z).magnitude;
    }

    /// <summary>Keeps the world's settlements.</summary>
    public class SettlementManager : MonoBehaviour
    {
        public Settlement worldSettlement;
        public bool IsLoading;

        private void Awake() => GameManagers.Register(this);
    }
}
