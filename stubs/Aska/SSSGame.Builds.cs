// Stand-in for the game's build mode (SSSGame, SSSGame.Builds.Placing): the player's builder with its states, the
// placement tools and the placement they produce, the structure logic with its footprint check,
// the ghost's preview data and the input contexts. Plain managed versions of the members the
// plug-in calls; the patched methods are real, non-inlined methods with the game's parameter names.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using Il2CppCollections = Il2CppSystem.Collections.Generic;

namespace SSSGame
{
    public enum PlacementValidity
    {
        // Not refused: the builder takes an unchecked placement as a valid one.
        Unchecked = 0,
        Valid = 0,
        PlacementBlocked = 2
    }

    /// <summary>Where and how a structure would be built.</summary>
    public class Placement : Il2CppSystem.Object
    {
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
        public int configurationIndex;
        public PlacementValidity Validity;

        public int ConfigurationIndex => configurationIndex;
        public Vector3 GetPivotPosition() => position;
        public Quaternion GetPivotRotation() => rotation;
    }

    /// <summary>A placement on an anchor point, turned by the tool's angle.</summary>
    public class AnchorPointPlacement : Placement { }

    /// <summary>How a template is placed; the footprint check mask names the layers that can block it.</summary>
    public class PlacementTool : ScriptableObject
    {
        public LayerMask footprintCheckMask;

        /// <summary>A fresh placement for the builder to move around.</summary>
        public virtual Placement CreatePlacement() => new Placement();

        /// <summary>Moves the placement to the aimed ground point.</summary>
        public virtual void UpdatePlacement(Placement placement, Vector3 aimedPoint)
        {
            placement.position = aimedPoint;
        }
    }

    /// <summary>A tool that shows the validation material on the ghost.</summary>
    public class ValidationPlacementTool : PlacementTool
    {
        public Material validationMaterial;
    }

    /// <summary>Places on the aimed point, turned by an angle the player changes.</summary>
    public class AnchorPointPlacementTool : ValidationPlacementTool
    {
        public float _angle;
        public AnchorPointPlacement _pointPlacement;

        public override Placement CreatePlacement() => _pointPlacement = new AnchorPointPlacement();

        public override void UpdatePlacement(Placement placement, Vector3 aimedPoint)
        {
            placement.position = aimedPoint;
            placement.rotation = Quaternion.Euler(0f, _angle, 0f);
        }
    }

    /// <summary>Checks a footprint box against the colliders overlapping it.</summary>
    public class FootprintValidator : MonoBehaviour
    {
        /// <summary>Whether one overlapping collider leaves the footprint valid: only a trigger or a
        /// collider of the footprint's own structure does.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool _CheckValidFootprint(BoxCollider footprint, Collider colliderToTest)
        {
            if (colliderToTest == null || colliderToTest == footprint || colliderToTest.isTrigger) return true;
            var own = footprint == null ? null : footprint.GetComponentInParent<Structure>();
            return own != null && colliderToTest.transform.IsChildOf(own.transform);
        }

        /// <summary>Whether every overlapping collider not on the ignore list leaves the footprint valid.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool _CheckValidFootprint(BoxCollider footprint, Il2CppReferenceArray<Collider> overlapping,
            Il2CppCollections.ICollection<Collider> collidersToIgnore)
        {
            for (int i = 0; overlapping != null && i < overlapping.Length; i++)
            {
                var c = overlapping[i];
                if (c == null || (collidersToIgnore != null && collidersToIgnore.Contains(c))) continue;
                if (!_CheckValidFootprint(footprint, c)) return false;
            }
            return true;
        }
    }

    /// <summary>A structure's logic: its footprint collider and the check of that footprint.</summary>
    public class StructureLogic : FootprintValidator
    {
        public BoxCollider FootprintCollider;
        public Il2CppCollections.List<BoxCollider> fakeFootprints = new();

        /// <summary>The colliders in the mask that overlap the footprint box.</summary>
        protected Collider[] OverlapFootprint(LayerMask objectsMask)
        {
            var box = FootprintCollider;
            if (box == null) return new Collider[0];
            var t = box.transform;
            var s = t.lossyScale;
            var half = new Vector3(Mathf.Abs(box.size.x * s.x), Mathf.Abs(box.size.y * s.y), Mathf.Abs(box.size.z * s.z)) * 0.5f;
            return Physics.OverlapBox(t.TransformPoint(box.center), half, t.rotation, objectsMask.value);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool ValidateFootprint(LayerMask objectsMask, Il2CppCollections.ICollection<Collider> toIgnoreFromOverlap)
        {
            if (FootprintCollider == null) return true;
            return _CheckValidFootprint(FootprintCollider, new Il2CppReferenceArray<Collider>(OverlapFootprint(objectsMask)), toIgnoreFromOverlap);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool ValidateFootprint(LayerMask objectsMask, Collider toIgnore)
        {
            if (FootprintCollider == null) return true;
            foreach (var c in OverlapFootprint(objectsMask))
                if (c != toIgnore && !_CheckValidFootprint(FootprintCollider, c)) return false;
            return true;
        }
    }

    /// <summary>The ghost's preview data while a structure is being placed.</summary>
    public class StructurePreviewData : Il2CppSystem.Object { }

    /// <summary>A structure preview component: the logic of the previewed structure.</summary>
    public class StructurePreview : MonoBehaviour
    {
        public StructureLogic logic;
    }

    public class PreviewHolder : Il2CppSystem.Object
    {
        public StructurePreview structurePreview;
    }

    /// <summary>The preview data of a node structure: the ghost instance and its logic.</summary>
    public class NodeStructurePreviewData : StructurePreviewData
    {
        public GameObject previewInstance;
        public StructureLogic structureLogic;
        public PreviewHolder preview;
    }

    public class InputContext : Il2CppSystem.Object
    {
        /// <summary>A named set of input bindings on the input stack.</summary>
        public class Context : Il2CppSystem.Object
        {
            public string name;
        }
    }

    /// <summary>The stack of input contexts; the top one receives input.</summary>
    public class InputManager : MonoBehaviour
    {
        private readonly List<InputContext.Context> _stack = new();
        public bool HasContext(InputContext.Context context) => _stack.Contains(context);
        public void RemoveContext(InputContext.Context context) => _stack.Remove(context);
    }

    /// <summary>The base of every builder: the placement being built and the last template used.</summary>
    public class StructureBuilder : MonoBehaviour
    {
        public Placement _buildPlacement;
        public StructureTemplate LastStructureTemplate;

        public Placement BuildPlacement => _buildPlacement;
    }

    /// <summary>The player's builder: picks a template, shows its ghost on the aimed point, and on a
    /// left click builds it there.</summary>
    public class PlayerBuilder : StructureBuilder
    {
        public enum State
        {
            Default,
            Building
        }

        public State CurrentState { get; private set; } = State.Default;
        public PlacementTool _placementTool;
        public StructurePreviewData previewData;
        public bool debugNoTerraformingFields;
        public InputManager _inputManager;
        public Settlement settlement;
        public float reach = 30f;
        /// <summary>Degrees a notch of the mouse wheel turns the anchor tool's angle in build mode.</summary>
        public float rotateStep = 15f;
        private StructureTemplate _template;

        public StructureTemplate StructureTemplate
        {
            get => _template;
            set => _template = value;
        }

        /// <summary>The placement being built (declared here as well as on the base, as the game does).</summary>
        public new Placement BuildPlacement
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => _buildPlacement;
        }

        /// <summary>Enters build mode with the current template: its tool makes a placement and a
        /// ghost copy of its prefab shows where it goes.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void _StartBuilding()
        {
            if (_template == null || CurrentState != State.Default) return;
            _placementTool = _template.placementTool;
            _buildPlacement = _placementTool == null ? new Placement() : _placementTool.CreatePlacement();
            var data = new NodeStructurePreviewData();
            if (_template.prefab != null)
            {
                data.previewInstance = Object.Instantiate(_template.prefab);
                data.previewInstance.name = _template.prefab.name + " (Preview)";
                data.structureLogic = data.previewInstance.GetComponentInChildren<StructureLogic>(true);
            }
            previewData = data;
            CurrentState = State.Building;
        }

        /// <summary>Leaves build mode and removes the ghost.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void _EndBuilding()
        {
            var ghost = (previewData as NodeStructurePreviewData)?.previewInstance;
            if (ghost != null) Object.Destroy(ghost);
            previewData = null;
            _buildPlacement = null;
            CurrentState = State.Default;
        }

        /// <summary>Builds a copy of the template's prefab at the placement, in the settlement.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Structure Build(StructureTemplate template, Placement placement, Settlement settlement, Structure parent,
            StructureTemplate.Options options)
        {
            if (template == null || template.prefab == null || placement == null) return null;
            var go = Object.Instantiate(template.prefab, placement.GetPivotPosition(), placement.GetPivotRotation());
            var structure = go.GetComponent<Structure>();
            if (structure == null) return null;
            structure._template = template;
            structure._parent = parent;
            structure._configurationIndex = placement.ConfigurationIndex;
            structure._settlement = settlement;
            structure._active = options == null || options.finished;
            if (settlement != null) settlement._structures.Add(structure);
            // A finished outpost extends the settlement from where it stands.
            var outpost = go.GetComponentInChildren<OutpostStructure>(true);
            if (outpost != null && settlement != null && structure._active)
            {
                outpost._outpostOrigin = go.transform.position;
                settlement._outposts.Add(outpost);
            }
            LastStructureTemplate = template;
            return structure;
        }

        /// <summary>Builds the current template at the current placement.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Structure Build(Settlement settlement, Structure parent, StructureTemplate.Options options)
            => Build(_template, _buildPlacement, settlement, parent, options);

        /// <summary>One frame of build mode: the placement follows the aimed ground point and is
        /// checked (footprint, a unique template standing once in the settlement, an outpost's
        /// area clear of the other outposts); a left click on a placement that is not refused (Unchecked or Valid) builds and ends build mode, Esc or a right click ends it.</summary>
        private void Update()
        {
            if (CurrentState != State.Building) return;
            if (Input.GetKeyDown(KeyCode.Escape) || Input.GetMouseButtonDown(1)) { _EndBuilding(); return; }
            var camera = Camera.main;
            var placement = _buildPlacement;
            if (camera == null || placement == null) return;
            if (_placementTool is AnchorPointPlacementTool anchor) anchor._angle += Input.mouseScrollDelta.y * rotateStep;
            if (Physics.Raycast(camera.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0f)), out RaycastHit hit, reach, 1 << 0))
                (_placementTool ?? new PlacementTool()).UpdatePlacement(placement, hit.point);
            var data = previewData as NodeStructurePreviewData;
            if (data?.previewInstance != null)
                data.previewInstance.transform.SetPositionAndRotation(placement.GetPivotPosition(), placement.GetPivotRotation());
            var logic = data?.structureLogic;
            bool valid = logic == null || logic.ValidateFootprint(_placementTool == null ? default : _placementTool.footprintCheckMask, new Il2CppCollections.List<Collider>());
            if (valid && settlement != null)
            {
                valid = settlement.CheckUniqueness(_template, true);
                var outpost = data?.previewInstance == null ? null : data.previewInstance.GetComponentInChildren<OutpostStructure>(true);
                if (valid && outpost != null)
                {
                    var at = placement.GetPivotPosition();
                    float radius = outpost.radius;
                    bool includeDefault = false;
                    valid = settlement.FindOverlappingOutpost(ref at, ref radius, ref includeDefault) == null;
                }
            }
            placement.Validity = valid ? PlacementValidity.Valid : PlacementValidity.PlacementBlocked;
            // The ghost's look and the click read the placement as the builder hands it out.
            var shown = BuildPlacement;
            if (Input.GetMouseButtonDown(0) && shown != null && shown.Validity == PlacementValidity.Valid)
            {
                Build(_template, shown, settlement, null, new StructureTemplate.Options());
                _EndBuilding();
            }
        }
    }

    public class PlayerBuilder_NewController : PlayerBuilder
    {
        public InputContext.Context buildingContext;
    }

    public class PlayerBuilder_Invector : PlayerBuilder { }

    public class PlayerBuilder_Naughty : PlayerBuilder { }
}

namespace SSSGame.Builds.Placing
{
    /// <summary>Places on an anchor point, turned by the tool's angle, in the variant built for the
    /// ground's tilt under it: one variant a step of tilt, 0 on level ground.</summary>
    public class SkewedAnchorPointPlacementTool : AnchorPointPlacementTool
    {
        public float degreesPerVariant = 5f;

        public override void UpdatePlacement(Placement placement, Vector3 aimedPoint)
        {
            base.UpdatePlacement(placement, aimedPoint);
            placement.configurationIndex = Physics.Raycast(aimedPoint + Vector3.up, Vector3.down, out RaycastHit ground, 2f, 1 << 0)
                ? Mathf.RoundToInt(Vector3.Angle(ground.normal, Vector3.up) / degreesPerVariant) : 0;
        }
    }
}
