/*
 * Builds and runs the put-back ghost of a natural object. Begin reads the object's pose, samples
 * the terrain under it, clones its drawn meshes under one scaled root and starts NaturalPlacement.
 * It marks the preview live only after all of that succeeds. Tick then runs each frame: it adds
 * turn input, rests the root on the ground at the candidate pose, stores NaturalPlacement's
 * verdict and swaps in the refusal material. NaturalVerdictPostfix reports that stored verdict to
 * the game's builder. End tears all shared static state down and is called before every Begin and
 * on any failure.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using SSSGame;
using SSSGame.Builds.Placing;
using SSSGame.Vegetation;
using UnityEngine;
using UnityEngine.Rendering;

namespace AskaMovingDay
{
    /// <summary>
    /// The Put Back ghost of a natural object: clones of the meshes the object is drawn with, under a root that carries the object's own
    /// scale, kept on the ground at the candidate pose and turned as the player turns it.
    /// </summary>
    internal static partial class NaturalPreview
    {
        private const string Prefix = "[MovingDay][preview][natural]";

        /// <summary>
        /// The ray starts 200 m above the point and runs 400 m down, so it finds ground from 200 m
        /// above the point to 200 m below it.
        /// </summary>
        private const float GroundRayStartMeters = 200f;
        private const float GroundRayLengthMeters = 400f;

        /// <summary>
        /// The grid mod is looked up by this plugin GUID in the IL2CPP chainloader.
        /// </summary>
        private const string GridLockGuid = "ixretro.gridlock";

        /// <summary>
        /// Sapling configs are named prefix + species + suffix; the species between them names the
        /// model.
        /// </summary>
        private const string SaplingConfigPrefix = "VFXVegetation_";
        private const string SaplingConfigSuffix = "Sapling";

        /// <summary>
        /// Set true only as the last step of a successful Begin and cleared first thing in End; it
        /// gates both Tick and the postfix.
        /// </summary>
        internal static bool IsLive => _live;
        private static bool _live;
        /// <summary>
        /// These three lists are parallel by index: clone renderer, its own materials, and its
        /// refused-material array. The refused array stays null until the first refusal.
        /// </summary>
        private static readonly List<MeshRenderer> Clones = new List<MeshRenderer>();
        private static readonly List<Il2CppReferenceArray<Material>> CloneMaterials = new List<Il2CppReferenceArray<Material>>();
        private static readonly List<Il2CppReferenceArray<Material>> CloneRefused = new List<Il2CppReferenceArray<Material>>();

        /// <summary>
        /// Raw turn input summed since Begin, in degrees; snapping is applied later, so small turns
        /// add up to a step.
        /// </summary>
        private static float _turnDegrees;
        /// <summary>
        /// Zero means no snapping: grid lock is absent, disabled, or missing an entry.
        /// </summary>
        private static float _rotationStep;
        private static KeyCode _freeMoveKey;
        private static GameObject _root;
        private static Transform _rootTransform;
        private static int _groundMask;
        /// <summary>
        /// How far the ground sat above the pivot at Begin. For example, pivot y 10 and ground 10.3
        /// give 0.3; on ground at 12 the pivot goes to 11.7.
        /// </summary>
        private static float _depth;
        private static Quaternion _originRotation;
        private static float _originYaw;
        /// <summary>
        /// Union of all clone meshes in the root's space, unscaled; it is handed to
        /// NaturalPlacement.Begin.
        /// </summary>
        private static Bounds _drawnBounds;
        /// <summary>
        /// Verdict from the last successful Tick; it is zero until then.
        /// </summary>
        private static PlacementValidity _verdict;
        private static bool _shownRefused;

        /// <summary>
        /// Reset by End together with the rest of the preview's state.
        /// </summary>
        private static nint _carrierGhost;
        private static Il2CppArrayBase<Renderer> _carrierRenderers;

        /// <summary>
        /// Sapling model renderers found so far, by model name.
        /// </summary>
        private static readonly Dictionary<string, MeshRenderer> SaplingRenderers = new Dictionary<string, MeshRenderer>();

        /// <summary>
        /// Begin the preview of a chosen object: sample the ground under it, build the clone root and start the placement check. Set up once;
        /// every later update is Tick. False leaves nothing half-built.
        /// </summary>
        internal static bool Begin(WorldItemInstance instance)
        {
            // Tears down any earlier preview first, so two roots never coexist.
            End();
            try
            {
                if (!NaturalCommit.TryReadPose(instance, out var pivot, out var rotation, out var scale))
                {
                    return false;
                }

                var spawnProxy = instance.gameObject;
                // The object's own transform chain is excluded, so its colliders are not taken for
                // ground.
                if (!TrySampleGround(pivot, spawnProxy != null ? spawnProxy.transform : null, out var groundY, out var layer))
                {
                    Plugin.Log.LogWarning(Prefix + $" no terrain was found under the object at ({pivot.x:F1},{pivot.z:F1}).");
                    return false;
                }

                // NaturalPlacement.Begin runs only after BuildClones, because it needs
                // _drawnBounds. End destroys a root that was built before a later failure.
                if (!BuildClones(instance, spawnProxy, scale) || !NaturalPlacement.Begin(instance, scale, _drawnBounds))
                {
                    End();
                    return false;
                }

                // Later rays hit only the terrain's layer; for example, layer 8 gives mask 256.
                _groundMask = 1 << layer;
                _depth = groundY - pivot.y;
                _originRotation = rotation;
                _originYaw = rotation.eulerAngles.y;
                _verdict = PlacementValidity.Unchecked;
                _turnDegrees = 0f;
                // Grid lock settings are reread at every Begin, so a changed setting applies to
                // the next preview.
                ReadGridLockRotation();
                _live = true;
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError(Prefix + $" starting the preview threw: {e}");
                // Clears whatever was set up before the throw.
                End();
                return false;
            }
        }

        internal static void Tick()
        {
            if (!_live)
            {
                return;
            }

            try
            {
                HideCarrier();
                // The raw turn is accumulated here; ShownYaw decides what is drawn.
                _turnDegrees += GhostSession.TakeRotationInput();
                // With no candidate or no ground, the root is hidden rather than left at a stale
                // pose. _verdict keeps its last value.
                if (!GhostSession.TryGetCandidatePose(out var pivot, out _) || !TryResolvePose(pivot, out var position, out var rotation))
                {
                    if (_root.activeSelf)
                    {
                        _root.SetActive(false);
                    }
                    return;
                }

                // Moving the root moves every clone together.
                _rootTransform.SetPositionAndRotation(position, rotation);
                _verdict = NaturalPlacement.Check(position, rotation);
                // The refused look follows the game's candidate validity: any nonzero value counts
                // as refused.
                ShowRefused(GhostSession.TryGetCandidateValidity(out var validity) && validity != 0);
                // The root is activated only after it is posed, so it never shows a frame at an
                // old place.
                if (!_root.activeSelf)
                {
                    _root.SetActive(true);
                }
            }
            catch (Exception e)
            {
                // Any throw closes the preview so it does not throw again every frame.
                Plugin.Log.LogError(Prefix + $" updating the preview threw, so it is closed: {e}");
                End();
            }
        }

        /// <summary>
        /// Our own fit, kept in step with grid lock rather than built on it so it works with grid lock absent: the object sits on the ground,
        /// turned in increments of GridLock's RotationStep while GridLock's FreeMoveKey is not held.
        /// </summary>
        internal static bool TryResolvePose(Vector3 pivot, out Vector3 position, out Quaternion rotation)
        {
            position = new Vector3();
            // DeltaAngle gives the shortest signed turn from the origin yaw. For example, origin
            // 350° and shown 10° give +20°. That turn is applied about world up on top of the
            // original rotation, so the object's own tilt is kept.
            var yaw = ShownYaw();
            rotation = Quaternion.AngleAxis(Mathf.DeltaAngle(_originYaw, yaw), Vector3.up) * _originRotation;
            // Only the terrain layer is hit, and trigger colliders are ignored.
            if (!Physics.Raycast(new Vector3(pivot.x, pivot.y + GroundRayStartMeters, pivot.z), Vector3.down, out var hit, GroundRayLengthMeters, _groundMask, QueryTriggerInteraction.Ignore))
            {
                return false;
            }
            // X and z follow the candidate pivot; y keeps the ground offset measured at Begin.
            position = new Vector3(pivot.x, hit.point.y - _depth, pivot.z);
            return true;
        }

        /// <summary>
        /// Postfix on the game's placement result: while the preview is live and the builder is ours, the verdict is the one this preview
        /// last checked.
        /// </summary>
        public static void NaturalVerdictPostfix(PlayerBuilder __instance, Placement __result)
        {
            // Results for other builders, null results and idle previews are left as the game set
            // them.
            if (!_live || __result == null || !GhostSession.IsOurBuilder(__instance))
            {
                return;
            }
            __result.Validity = _verdict;
        }

        private static float ShownYaw()
        {
            var yaw = _originYaw + _turnDegrees;
            // The absolute yaw is snapped, not the turn. With a 15° step, yaw 37° rounds 2.47 to
            // 2, giving 30°. Holding the free-move key shows the unsnapped yaw.
            return _rotationStep > 0f && !Input.GetKey(_freeMoveKey) ? Mathf.Round(yaw / _rotationStep) * _rotationStep : yaw;
        }

        private static void ReadGridLockRotation()
        {
            _rotationStep = 0f;
            // Snapping needs the plugin loaded, its instance a BasePlugin, and Grid/Enabled
            // present and true.
            if (!IL2CPPChainloader.Instance.Plugins.TryGetValue(GridLockGuid, out var info)
                || !(info.Instance is BasePlugin grid)
                || !grid.Config.TryGetEntry("Grid", "Enabled", out ConfigEntry<bool> enabled)
                || !enabled.Value)
            {
                return;
            }
            // Both entries must exist, or the step stays zero. RotationStep is stored as a double
            // and narrowed here.
            if (grid.Config.TryGetEntry("Grid", "RotationStep", out ConfigEntry<double> step)
                && grid.Config.TryGetEntry("Grid", "FreeMoveKey", out ConfigEntry<KeyCode> freeMoveKey))
            {
                _rotationStep = (float)step.Value;
                _freeMoveKey = freeMoveKey.Value;
            }
        }

        internal static void End()
        {
            // The preview stops being live first; the clone lists are emptied before the root is
            // destroyed.
            _live = false;
            _shownRefused = false;
            _rootTransform = null;
            _carrierGhost = IntPtr.Zero;
            _carrierRenderers = null;
            Clones.Clear();
            CloneMaterials.Clear();
            CloneRefused.Clear();
            NaturalPlacement.End();
            var root = _root;
            // The field is cleared before Destroy, so nothing reaches a root that is being
            // destroyed. Destroying the root also destroys its clone children.
            _root = null;
            if (root != null)
            {
                UnityEngine.Object.Destroy(root);
            }
        }

        /// <summary>
        /// The game's ghost validation material over every clone while refused, so a refusal looks the way the game's own refusal looks;
        /// the clones' own materials come back once it is no longer refused.
        /// </summary>
        private static void ShowRefused(bool refused)
        {
            // Materials are swapped only when the refused state changes, not every frame.
            if (refused == _shownRefused)
            {
                return;
            }
            var red = GhostSession.GhostValidationMaterial;
            // With no validation material the state is left unchanged, so the next refused tick
            // tries again.
            if (refused && red == null)
            {
                return;
            }
            _shownRefused = refused;
            for (var i = 0; i < Clones.Count; i++)
            {
                if (refused)
                {
                    if (CloneRefused[i] == null)
                    {
                        // One entry per material slot, so every submesh of the clone is drawn
                        // refused.
                        var materials = new Il2CppReferenceArray<Material>(CloneMaterials[i].Length);
                        for (var part = 0; part < materials.Length; part++)
                        {
                            materials[part] = red;
                        }
                        // Cached per clone and reused on later refusals.
                        CloneRefused[i] = materials;
                    }
                    Clones[i].sharedMaterials = CloneRefused[i];
                }
                else
                {
                    Clones[i].sharedMaterials = CloneMaterials[i];
                }
            }
        }

        // === the drawn mesh, and what footprint it spans

        /// <summary>
        /// Builds the clone root from the object's drawn visual, the batch's stump or standing mesh, a growing sapling's model and the spawn
        /// proxy's visible parts, each placed relative to its owner under a root that carries the object's scale.
        /// </summary>
        /// <remarks>
        /// Returns false when nothing drawable was found, or when a stump has no stump mesh or materials.
        /// </remarks>
        private static bool BuildClones(WorldItemInstance instance, GameObject proxy, Vector3 scale)
        {
            // The camera's culling mask lets parts on layers the camera never draws be skipped.
            var camera = Camera.main;
            if (camera == null)
            {
                Plugin.Log.LogWarning(Prefix + " there is no main camera to read the drawn layers from.");
                return false;
            }
            var cameraMask = camera.cullingMask;
            var log = new StringBuilder();

            var parts = new List<MeshRenderer>();
            var partOwners = new List<GameObject>();
            // Native mesh pointers are shared by both CollectVisible calls, so a proxy part
            // repeating a visual mesh is skipped.
            var meshes = new HashSet<nint> { };

            // The drawn model first.
            var visual = NaturalRecord.VisualPrefabOf(instance);
            if (visual != null)
            {
                CollectVisible(visual, false, cameraMask, parts, partOwners, meshes, log, "visual");
            }

            // What the record says of the object: a stump, a tree drawn in a batch, and its render config.
            var stump = NaturalRecord.IsStump(instance);
            var drawnTree = NaturalRecord.DrawnAsTree(instance);
            var renderConfig = NaturalRecord.RenderConfigOf(instance);

            // The tree's atlas material, named after the drawn part's material, or else the batch's own material.
            var batchMaterial = !drawnTree ? null : parts.Count > 0 ? FindAtlasMaterial(parts[0].sharedMaterial, log) : BatchMaterial(renderConfig, log);

            // A stump's mesh, or the standing tree's batch mesh; the biome equivalent's config is tried when the own one has none.
            var mesh = stump ? FindStumpMesh(renderConfig, log) : batchMaterial != null ? FindStandingMesh(renderConfig, log) : null;
            // The biome equivalent's config is tried only when a stump, or a batch tree with a
            // material, found no mesh in its own config.
            if (mesh == null && (stump || batchMaterial != null))
            {
                var biomeEquivalent = NaturalRecord.BiomeEquivalentConfigOf(instance);
                mesh = stump ? FindStumpMesh(biomeEquivalent, log) : FindStandingMesh(biomeEquivalent, log);
            }
            Il2CppReferenceArray<Material> modelMaterials = null;
            var modelLayer = 0;
            // A found mesh replaces the collected visual parts. Its materials come from the first
            // part, overridden by the batch material; its layer comes from the first part, or 0. A
            // non-batch stump with no visual parts ends with null materials and is refused below.
            if (mesh != null && (parts.Count > 0 || batchMaterial != null))
            {
                modelMaterials = parts.Count > 0 ? parts[0].sharedMaterials : null;
                if (batchMaterial != null)
                {
                    modelMaterials = new Il2CppReferenceArray<Material>(1);
                    modelMaterials[0] = batchMaterial;
                }
                modelLayer = parts.Count > 0 ? parts[0].gameObject.layer : 0;
                parts.Clear();
                partOwners.Clear();
                log.Append($" [batch mesh drawn in: {MaterialNames(modelMaterials)}]");
            }

            // A growing sapling is drawn as its own model, found by the render config's name.
            var saplingRenderer = NaturalRecord.IsGrowingSapling(instance) ? FindSaplingRenderer(renderConfig, log) : null;
            if (saplingRenderer != null)
            {
                mesh = saplingRenderer.GetComponent<MeshFilter>().sharedMesh;
                modelMaterials = saplingRenderer.sharedMaterials;
                parts.Clear();
                partOwners.Clear();
            }

            // The spawn proxy's visible parts.
            if (proxy != null)
            {
                // Proxy parts are collected after any replacement, so they are always kept
                // alongside the model.
                CollectVisible(proxy, true, cameraMask, parts, partOwners, meshes, log, "proxy");
            }

            if (stump && modelMaterials == null)
            {
                Plugin.Log.LogWarning(Prefix + " the stump has no stump mesh, or no drawn tree part to take its materials from.");
                return false;
            }
            if (parts.Count == 0 && modelMaterials == null)
            {
                Plugin.Log.LogWarning(Prefix + " no drawn mesh was found to preview.");
                return false;
            }

            // The root carries the object's scale and stays inactive until the first Tick poses
            // it.
            _root = new GameObject("MovingDay natural preview");
            _rootTransform = _root.transform;
            _rootTransform.localScale = scale;
            _root.SetActive(false);

            if (modelMaterials != null)
            {
                // The single model mesh sits at the root's origin, that is, at the pivot.
                AddClone(mesh.name, modelLayer, mesh, modelMaterials, Matrix4x4.identity);
            }

            for (var i = 0; i < parts.Count; i++)
            {
                var part = parts[i];
                // Each part keeps its pose relative to the object it was collected from, either
                // the visual or the proxy.
                var relative = partOwners[i].transform.worldToLocalMatrix * part.transform.localToWorldMatrix;
                AddClone(part.name, part.gameObject.layer, part.GetComponent<MeshFilter>().sharedMesh, part.sharedMaterials, relative);
            }
            return true;
        }

        private static MeshRenderer FindSaplingRenderer(VFXVegetationConfig config, StringBuilder log)
        {
            // A null config gives an empty name, which fails the prefix check.
            var configName = config == null ? "" : config.name;
            if (!configName.StartsWith(SaplingConfigPrefix, StringComparison.Ordinal) ||
                !configName.EndsWith(SaplingConfigSuffix, StringComparison.Ordinal))
            {
                log.Append($" [sapling: render config '{configName}' does not name a model]");
                return null;
            }

            // For example, "VFXVegetation_BirchSapling" gives species "Birch" and model name
            // "birch_sapling".
            var speciesName = configName.Substring(SaplingConfigPrefix.Length, configName.Length - SaplingConfigPrefix.Length - SaplingConfigSuffix.Length);
            var modelName = speciesName.ToLowerInvariant() + "_sapling";
            // A cached renderer is reused only while it still exists under Unity's null check.
            if (SaplingRenderers.TryGetValue(modelName, out var cached) && cached != null)
            {
                return cached;
            }

            MeshRenderer loaded = null;
            // Every loaded MeshFilter is searched, not only those in the scene.
            foreach (var asset in Resources.FindObjectsOfTypeAll(Il2CppType.Of<MeshFilter>()))
            {
                var filter = asset.TryCast<MeshFilter>();
                var mesh = filter == null ? null : filter.sharedMesh;
                var renderer = mesh == null || mesh.name != modelName ? null : filter.GetComponent<MeshRenderer>();
                if (renderer == null || renderer.sharedMaterial == null)
                {
                    continue;
                }
                // The first match is kept as a fallback in case every match uses a runtime copy.
                loaded ??= renderer;
                // A material named "(Instance)" is a runtime copy; a renderer drawn with the unmodified asset is preferred.
                if (!renderer.sharedMaterial.name.EndsWith("(Instance)", StringComparison.Ordinal))
                {
                    loaded = renderer;
                    break;
                }
            }

            log.Append(loaded == null
                ? " [sapling: no loaded model is named '" + modelName + "']"
                : $" [sapling model '{modelName}' drawn in: {MaterialNames(loaded.sharedMaterials)}]");
            if (loaded != null)
            {
                SaplingRenderers[modelName] = loaded;
            }
            return loaded;
        }

        private static void AddClone(string name, int layer, Mesh mesh, Il2CppReferenceArray<Material> materials, Matrix4x4 relative)
        {
            // The source layer is kept so the camera draws the clone as it drew the source.
            var host = new GameObject(name) { layer = layer };
            var filter = AddComponent<MeshFilter>(host);
            var renderer = AddComponent<MeshRenderer>(host);
            filter.sharedMesh = mesh;
            renderer.sharedMaterials = materials;
            // Shadows and probes are turned off for the ghost.
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.lightProbeUsage = LightProbeUsage.Off;
            renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
            Clones.Add(renderer);
            CloneMaterials.Add(materials);
            // A null placeholder keeps the three lists aligned by index.
            CloneRefused.Add(null);

            var transform = host.transform;
            // Passing false keeps the local values set below relative to the root.
            transform.SetParent(_rootTransform, false);
            // Column 3 of the matrix holds its translation.
            var at = relative.GetColumn(3);
            transform.localPosition = new Vector3(at.x, at.y, at.z);
            transform.localRotation = relative.rotation;
            transform.localScale = relative.lossyScale;
            // The first child starts the bounds fresh, so bounds from an earlier preview are
            // dropped.
            Encapsulate(_rootTransform.childCount == 1, Matrix4x4.TRS(transform.localPosition, transform.localRotation, transform.localScale), mesh.bounds);
        }

        /// <summary>
        /// Grows the drawn bounds, in the root's space, over the eight corners of a part's local bounds. The object's own scale is carried
        /// by the root and is not applied here.
        /// </summary>
        private static void Encapsulate(bool first, Matrix4x4 toRoot, Bounds local)
        {
            var min = local.min;
            var max = local.max;
            for (var corner = 0; corner < 8; corner++)
            {
                // Each bit of the corner index picks min or max for one axis. For example, corner
                // 5 (binary 101) gives max x, min y and max z.
                var point = new Vector3((corner & 1) == 0 ? min.x : max.x, (corner & 2) == 0 ? min.y : max.y, (corner & 4) == 0 ? min.z : max.z);
                var p = toRoot.MultiplyPoint3x4(point);
                if (first && corner == 0)
                {
                    _drawnBounds = new Bounds(p, Vector3.zero);
                }
                else
                {
                    _drawnBounds.Encapsulate(p);
                }
            }
        }

        private static Mesh FindStumpMesh(VFXVegetationConfig config, StringBuilder log)
        {
            // The fallback batch is tried first, then each quality asset in order until one has a
            // stump mesh.
            var mesh = StumpOf(config?.fallbackDrawBatch, log, "fallback");
            var qualities = config?.visualEffectAssets;
            for (var i = 0; mesh == null && qualities != null && i < qualities.Count; i++)
            {
                mesh = StumpOf(qualities[i].drawBatch, log, label: $"quality {i}");
            }
            if (mesh == null)
            {
                log.Append($" [stump: no draw batch of render config '{(config == null ? "<none>" : config.name)}' has a stump mesh]");
            }
            return mesh;
        }

        private static Material BatchMaterial(VFXVegetationConfig config, StringBuilder log)
        {
            var material = config?.fallbackDrawBatch?.material;
            log.Append($" [no prefab material to name the atlas, so the batch material '{(material == null ? "<none>" : material.name)}' is used]");
            return material;
        }

        private static Mesh FindStandingMesh(VFXVegetationConfig config, StringBuilder log)
        {
            // Same search order as for stumps, but a miss is not logged.
            var mesh = StandingOf(config?.fallbackDrawBatch, log, "fallback");
            var qualities = config?.visualEffectAssets;
            for (var i = 0; mesh == null && qualities != null && i < qualities.Count; i++)
            {
                mesh = StandingOf(qualities[i].drawBatch, log, label: $"quality {i}");
            }
            return mesh;
        }

        /// <summary>
        /// A batch's first LOD mesh, when it has one.
        /// </summary>
        private static Mesh StandingOf(CRBDrawBatch batch, StringBuilder log, string label)
        {
            var lods = batch == null ? null : batch.lodMesh;
            // Only LOD 0 is used, and only when the LOD array is non-empty.
            var mesh = lods == null || lods.Length == 0 ? null : lods[0]?.mesh;
            if (mesh != null)
            {
                log.Append($" [standing mesh '{mesh.name}' from {label} batch '{batch.name}']");
            }
            return mesh;
        }

        /// <summary>
        /// The atlas of whatever the named prefab is drawn in, found by the "_atlas" suffix on the prefab material's name; a missing one is
        /// logged and null returned.
        /// </summary>
        private static Material FindAtlasMaterial(Material prefabMaterial, StringBuilder log)
        {
            if (prefabMaterial == null)
            {
                return null;
            }
            // For example, a prefab material "Bark" looks for "Bark_atlas"; the first loaded
            // material with that exact name wins.
            var atlasName = prefabMaterial.name + "_atlas";
            foreach (var asset in Resources.FindObjectsOfTypeAll(Il2CppType.Of<Material>()))
            {
                if (asset.name == atlasName)
                {
                    return asset.TryCast<Material>();
                }
            }
            log.Append($" [no loaded material is named '{atlasName}']");
            return null;
        }

        private static Mesh StumpOf(CRBDrawBatch batch, StringBuilder log, string label)
        {
            var sub = batch == null ? null : batch.stumpMesh;
            var mesh = sub?.mesh;
            if (mesh != null)
            {
                // The submesh is only logged; the whole mesh is returned.
                log.Append($" [stump mesh '{mesh.name}' from {label} batch '{batch.name}', submesh {sub.subMesh} of {mesh.subMeshCount}]");
            }
            return mesh;
        }

        private static string MaterialNames(Il2CppReferenceArray<Material> materials)
        {
            var names = new StringBuilder();
            for (var i = 0; materials != null && i < materials.Length; i++)
            {
                names.Append(i == 0 ? "" : ", ").Append(materials[i] == null ? "<none>" : materials[i].name);
            }
            return names.ToString();
        }

        private static void CollectVisible(GameObject root, bool live, int cameraMask, List<MeshRenderer> parts, List<GameObject> owners, HashSet<nint> meshes, StringBuilder log, string label)
        {
            // Renderers in LOD levels 1 and up are recorded by native pointer. This leaves only
            // LOD 0 and renderers outside any LOD group.
            var higherLods = new HashSet<nint>();
            foreach (var group in root.GetComponentsInChildren<LODGroup>(true))
            {
                var lods = group.GetLODs();
                for (var level = 1; level < lods.Length; level++)
                {
                    var higher = lods[level]?.renderers;
                    if (higher != null)
                    {
                        foreach (var r in higher)
                        {
                            if (r != null)
                            {
                                higherLods.Add(r.Pointer);
                            }
                        }
                    }
                }
            }

            foreach (var renderer in root.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (renderer == null)
                {
                    continue;
                }
                var filter = renderer.GetComponent<MeshFilter>();
                var mesh = filter == null ? null : filter.sharedMesh;
                // The first matching reason is the one logged. For a live object the whole
                // hierarchy must be active; otherwise only the renderer's own GameObject flag is
                // checked.
                var skip = mesh == null ? "no mesh" :
                    higherLods.Contains(renderer.Pointer) ? "lower LOD" :
                    !renderer.enabled ? "disabled" :
                    (live ? !renderer.gameObject.activeInHierarchy : !renderer.gameObject.activeSelf) ? "inactive" :
                    null;
                // meshes.Add is reached only when nothing earlier skipped the part, so a skipped
                // renderer never claims its mesh.
                skip ??= (cameraMask & (1 << renderer.gameObject.layer)) == 0 ? $"layer {renderer.gameObject.layer} not drawn" :
                    renderer.shadowCastingMode == ShadowCastingMode.ShadowsOnly ? "shadows only" :
                    // A mesh already kept is not drawn a second time over the first.
                    !meshes.Add(mesh.Pointer) ? "same mesh as an earlier part" :
                    null;
                log.Append($" [{label} '{renderer.name}' mesh '{(mesh == null ? "-" : mesh.name)}' {(skip == null ? "USED" : "skipped: " + skip)}]");
                if (skip == null)
                {
                    parts.Add(renderer);
                    // The owner is the root passed in, used later to place the part relative to
                    // it.
                    owners.Add(root);
                }
            }
        }

        // === ground, and components

        /// <summary>
        /// The highest terrain surface under a point. Hits that are not terrain are skipped, and so is anything in the same transform chain
        /// as the excluded transform.
        /// </summary>
        private static bool TrySampleGround(Vector3 at, Transform exclude, out float groundY, out int layer)
        {
            groundY = 0f;
            layer = 0;
            var found = false;
            foreach (var hit in Physics.RaycastAll(new Vector3(at.x, at.y + GroundRayStartMeters, at.z), Vector3.down, GroundRayLengthMeters))
            {
                var hitTransform = hit.collider == null ? null : hit.collider.transform;
                // Both children of the excluded transform and its ancestors are skipped.
                if (hitTransform == null || (exclude != null && (hitTransform.IsChildOf(exclude) || exclude.IsChildOf(hitTransform))))
                {
                    continue;
                }
                if (hitTransform.GetComponent<Terrain>() == null)
                {
                    continue;
                }
                // The highest terrain hit wins, and its layer becomes the mask for later rays.
                if (!found || hit.point.y > groundY)
                {
                    groundY = hit.point.y;
                    layer = hitTransform.gameObject.layer;
                    found = true;
                }
            }
            return found;
        }

        private static T AddComponent<T>(GameObject host) where T : Il2CppSystem.Object
        {
            // The component is added by IL2CPP type and cast to its managed wrapper; a failed add
            // gives null.
            var component = host.AddComponent(Il2CppType.Of<T>());
            return component == null ? null : component.TryCast<T>();
        }
    }
}
