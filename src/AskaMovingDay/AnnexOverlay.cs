using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using Rendering = UnityEngine.Rendering;

namespace AskaMovingDay
{
    // Ghost annex boxes drawn in the move preview.
    //
    // Each annex is mirrored by clones of its own meshes, or by a plain cube
    // when no geometry can be read. A clone is drawn in the clear material set
    // while its spot is legal, and in the blocked material set while it is not.
    //
    // Clones sit directly under the preview root. Each is posed from the source
    // renderer's world matrix, expressed in the moving structure's own frame, so
    // position, rotation and scale come out of one matrix.
    //
    // Materials: the blocked material is an untinted copy of the game's own
    // validation material. The clear material is an untinted copy of the
    // preview's own material. It is sampled only when it is not the
    // invalid-placement material; otherwise sampling is retried on later
    // frames. When neither source is reachable, a fallback shader found by name
    // is tinted green and red.
    static partial class AnnexOverlay
    {
        /// <summary>
        /// Log tag put in front of every warning this class writes.
        /// </summary>
        const string Prefix = "[MovingDay][overlay]";

        // Plain boxes carry this prefix, and the preview sampler skips anything
        // named with it.
        const string BoxNamePrefix = "MovingDayAnnexGhost:";

        // Geometry clones carry this prefix so the overlay, a destroyed and
        // recreated preview, and anyone reading the hierarchy can all tell the
        // mesh clones from the moving structure's own children.
        const string CloneNamePrefix = "MovingDayAnnexGhost:mesh:";

        // A sampled material whose name holds this is the game's invalid-placement look.
        const string InvalidMaterialMarker = "InvalidPlacement";

        /// <summary>
        /// Green at full alpha for legal spots; used only when both materials come from a fallback
        /// shader, and only through Prepare.
        /// </summary>
        static readonly Color ClearTint = new Color(0.15f, 0.85f, 0.25f, 1f);
        /// <summary>
        /// Red with alpha 0.42 for blocked spots; like the green tint it is applied only on the
        /// fallback-shader path, and whether the alpha shows through depends on the shader found.
        /// </summary>
        static readonly Color BlockedTint = new Color(1f, 0.2f, 0.15f, 0.42f);
        /// <summary>
        /// Colour property names probed by Prepare in this order; every one the shader has is set,
        /// not just the first, and Material.color is used only when none of them exists.
        /// </summary>
        static readonly string[] ColourProperties = { "_BaseColor", "_Color", "_TintColor", "_UnlitColor", "_MainColor" };

        /// <summary>
        /// One entry per Add call, in call order, so a position in this list is the annex index
        /// SetBlocked receives; only Reset empties it.
        /// </summary>
        static readonly List<Box> Boxes = new List<Box>();

        /// <summary>
        /// Both are materials this class created with new Material, so Reset destroys them without
        /// touching the game's originals.
        /// </summary>
        static Material _clearMaterial;
        static Material _blockedMaterial;
        /// <summary>
        /// The preview transform every box and clone is parented under; set only after Begin has
        /// resolved materials.
        /// </summary>
        static Transform _parent;
        /// <summary>
        /// Frame the clone poses are measured in; while it is null no clone is built and every
        /// annex becomes a cube.
        /// </summary>
        static Transform _structureRoot;
        /// <summary>
        /// Kept so the clear material can be sampled again from the same preview on later frames.
        /// </summary>
        static GameObject _preview;
        /// <summary>
        /// True while a clear material is still wanted from the preview; SetBlocked retries as long
        /// as it holds.
        /// </summary>
        static bool _clearPending;
        /// <summary>
        /// Starts at -1 so the first retry always runs, since Time.frameCount is never negative.
        /// </summary>
        static int _lastClearAttemptFrame = -1;
        /// <summary>
        /// Descriptive strings for the source report; no decision reads them.
        /// </summary>
        static string _clearOrigin = "<unresolved>";
        static string _blockedOrigin = "<unresolved>";
        /// <summary>
        /// Layer read from the preview in Begin; -1 means unknown, and ApplyLayer then leaves new
        /// objects on their default layer.
        /// </summary>
        static int _previewLayer = -1;
        static int _materialSourceLayer = -1;
        /// <summary>
        /// Name of the owner of the renderer the clear material was last sampled from, quoted in
        /// the clear origin text.
        /// </summary>
        static string _materialSourceObject = "<none>";
        /// <summary>
        /// Once-per-move latches for warnings and notes; Reset clears them so each new move can log
        /// again.
        /// </summary>
        static bool _failureLogged;
        static bool _sampleFailureLogged;
        static bool _lodFailOpenLogged;
        static bool _fallbackLogged;

        // True once Begin has a parent and at least one usable material.
        internal static bool IsReady { get; private set; }

        // Start an overlay for the given ghost preview. Returns false when no
        // material can be built. The feature then degrades to "no annex boxes
        // this move", never to a broken move.
        internal static bool Begin(GameObject preview)
        {
            // Reset runs first so boxes and materials from an earlier move are destroyed even when
            // this start fails partway through.
            Reset();
            try
            {
                if (preview == null)
                {
                    return false;
                }
                var previewTransform = preview.transform;
                if (previewTransform == null)
                {
                    return false;
                }
                // Layer and structure root are read before the materials, so both are in place for
                // the first Add.
                _previewLayer = ReadLayer(preview);
                _structureRoot = ResolveStructureRoot();

                if (!TryResolveMaterials(preview))
                {
                    return false;
                }

                // _parent and IsReady are set together and only after materials exist; Add checks
                // IsReady, so no box is parented to a preview whose overlay failed to start.
                _parent = previewTransform;
                IsReady = true;
                return true;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning(
                    $"{Prefix} the annex overlay could not be started ({ex.Message}) - no annex boxes are drawn on this move, and the move itself is unaffected.");
                // Clears anything built before the throw, so IsReady is false and Add records
                // nothing but empty entries.
                Reset();
                return false;
            }
        }

        // Anchor one annex box: a clone of the annex's own meshes when its
        // geometry can be read, else a plain primitive cube at the stored local
        // pose. A box entry is recorded even when the overlay is not ready, so
        // indices stay aligned with the caller's annex list.
        internal static void Add(string name, GameObject annexRoot, Vector3 localPosition, Quaternion localRotation, Vector3 localScale)
        {
            // The entry is appended before any check. If the overlay is not ready, the empty Box
            // makes SetBlocked a no-op for this index while later indices stay correct: with
            // annexes A, B and C and a failed start, Boxes still holds three entries and
            // SetBlocked(2) still lands on C's slot.
            var box = new Box();
            Boxes.Add(box);
            if (!IsReady)
            {
                return;
            }
            try
            {
                // Clones start in the clear state, which shows the annex's own materials.
                if (BuildClones(box, name, annexRoot) > 0)
                {
                    ApplyCloneMaterials(box, /*blocked*/ false);
                    return;
                }
            }
            catch (Exception ex)
            {
                ReportFailure($"cloning the geometry of annex '{name}' threw ({ex.Message}); it falls back to a plain box");
                // Drops any clones made before the throw, so a box holds either clones or a cube,
                // never both.
                DestroyClones(box);
            }
            // Reached both when no clone was built and after a throw, so every annex of a ready
            // overlay at least gets a cube attempt.
            AddCube(box, name, localPosition, localRotation, localScale);
        }

        // Fallback: a primitive cube with its colliders stripped, posed at the
        // stored local pose under the preview root.
        static void AddCube(Box box, string name, Vector3 localPosition, Quaternion localRotation, Vector3 localScale)
        {
            GameObject cube = null;
            try
            {
                // CreatePrimitive returns a cube that carries a collider, which StripColliders
                // then removes.
                cube = GameObject.CreatePrimitive(PrimitiveType.Cube);
                if (cube == null)
                {
                    ReportFailure("a primitive cube could not be created");
                    return;
                }
                // A cube that keeps any collider is discarded rather than left in the preview;
                // DestroyImmediate removes it at once, so it never shows for a frame.
                if (!StripColliders(cube))
                {
                    UnityEngine.Object.DestroyImmediate(cube);
                    return;
                }
                // The prefix lets TakePreviewMaterial skip this cube when it samples the preview's
                // own material.
                cube.name = BoxNamePrefix + (name ?? "<unnamed>");
                ApplyLayer(cube);

                var cubeTransform = cube.transform;
                // worldPositionStays false makes the three values below a pose relative to the
                // preview, not world coordinates.
                cubeTransform.SetParent(_parent, false);
                cubeTransform.localPosition = localPosition;
                cubeTransform.localRotation = localRotation;
                cubeTransform.localScale = localScale;

                // The renderer exists on the primitive by construction.
                Renderer renderer = cube.GetComponent<MeshRenderer>();
                if (renderer == null)
                {
                    ReportFailure($"the cube for annex '{name}' has no MeshRenderer");
                    UnityEngine.Object.DestroyImmediate(cube);
                    return;
                }
                // Starts clear, as the clone path does; SetBlocked switches it later.
                ApplyMaterial(renderer, /*blocked*/ false);

                // A translucent cube must not cast or receive shadows.
                renderer.shadowCastingMode = Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                renderer.lightProbeUsage = Rendering.LightProbeUsage.Off;
                renderer.reflectionProbeUsage = Rendering.ReflectionProbeUsage.Off;

                // The Box fields are filled only on full success, so a half-built cube never
                // reaches SetBlocked.
                box.Object = cube;
                box.Renderer = renderer;
            }
            catch (Exception ex)
            {
                ReportFailure($"building the box for annex '{name}' threw ({ex.Message})");
                try
                {
                    if (cube != null)
                    {
                        UnityEngine.Object.DestroyImmediate(cube);
                    }
                }
                catch { }
                // Leaves the entry empty, so SetBlocked finds no renderer and returns.
                box.Object = null;
                box.Renderer = null;
            }
        }

        // Clone every enabled, active MeshRenderer under the annex that is not
        // on a non-zero LOD level. Returns the number of clones built - 0 means
        // the caller falls back to a plain box.
        static int BuildClones(Box box, string name, GameObject annexRoot)
        {
            if (annexRoot == null)
            {
                NoteNoGeometry(name, "the annex has no live GameObject to read geometry from");
                return 0;
            }
            if (_structureRoot == null)
            {
                NoteNoGeometry(name, "the moving structure's root transform could not be resolved, so no clone could be posed");
                return 0;
            }

            // Inactive renderers are included so that the refusal counts below account for every
            // renderer; each one is then filtered on its own.
            Il2CppArrayBase<MeshRenderer> renderers = annexRoot.GetComponentsInChildren<MeshRenderer>(includeInactive: true);
            if (renderers == null || renderers.Length == 0)
            {
                NoteNoGeometry(name, "it has no MeshRenderer anywhere under it");
                return 0;
            }

            // Renderers on a non-zero LOD level would draw the same shape again
            // over level 0, so they are skipped.
            var rejected = BuildLodRejectSet(annexRoot, name);

            // Per-reason counters feed the single note written when nothing was built. For
            // example, 4 renderers, of which 2 are disabled and 2 sit on LOD level 1, give built
            // 0, and the annex gets a plain box.
            int total = renderers.Length;
            int built = 0;
            int disabled = 0;
            int inactive = 0;
            int lodRejected = 0;
            int noMeshFilter = 0;
            int noSharedMesh = 0;
            int noMeshMaterials = 0;
            int unreadable = 0;
            for (int i = 0; i < total; i++)
            {
                // Each renderer has its own try, so one that throws is counted as unreadable and
                // the loop moves on to the rest.
                try
                {
                    var source = renderers[i];
                    if (source == null)
                    {
                        unreadable++;
                        continue;
                    }

                    // A switched-off renderer is a part of the structure that is
                    // not shown this frame; cloning it would draw it anyway.
                    if (!source.enabled)
                    {
                        disabled++;
                        continue;
                    }
                    var owner = source.gameObject;
                    if (owner == null || !owner.activeInHierarchy)
                    {
                        inactive++;
                        continue;
                    }
                    // Compared by native pointer, the same key BuildLodRejectSet stores, so
                    // identity does not depend on which managed wrapper was handed back.
                    if (rejected.Contains(source.Pointer))
                    {
                        lodRejected++;
                        continue;
                    }
                    var meshFilter = owner.GetComponent<MeshFilter>();
                    if (meshFilter == null)
                    {
                        noMeshFilter++;
                        continue;
                    }
                    // sharedMesh is read rather than mesh, so the clone refers to the annex's mesh
                    // asset instead of creating an instance copy.
                    var mesh = meshFilter.sharedMesh;
                    if (mesh == null)
                    {
                        noSharedMesh++;
                        continue;
                    }
                    // These materials are the clone's clear look, and their count sets how many
                    // blocked slots are built.
                    var natural = source.sharedMaterials;
                    if (natural == null || natural.Length == 0)
                    {
                        noMeshMaterials++;
                        continue;
                    }

                    // A null result means BuildClone already tore down its half-built object, so
                    // nothing is counted as built.
                    var clone = BuildClone(name, source, owner, mesh, natural);
                    if (clone == null)
                    {
                        continue;
                    }
                    if (box.Clones == null)
                    {
                        // Created lazily, so a box with no built clone keeps Clones null and
                        // SetBlocked takes the cube path.
                        box.Clones = new List<Clone>(total);
                    }
                    box.Clones.Add(clone);
                    built++;
                }
                catch (Exception ex)
                {
                    unreadable++;
                    ReportFailure($"cloning one renderer of annex '{name}' threw ({ex.Message}); that part is not drawn");
                }
            }

            if (built == 0)
            {
                NoteNoGeometry(
                    name,
                    $"all {total} of its MeshRenderer(s) were refused - {disabled} disabled, {inactive} inactive, {lodRejected} on a non-zero LOD level, {noMeshFilter} with no MeshFilter, {noSharedMesh} with a null sharedMesh, {noMeshMaterials} with no materials, {unreadable} unreadable");
            }
            return built;
        }

        // One clone: a GameObject carrying ONLY a MeshFilter and a MeshRenderer,
        // parented directly under the preview root, with its transform derived
        // from the source renderer. Returns null - after destroying any
        // half-built object - when either component could not be attached.
        static Clone BuildClone(string annexName, MeshRenderer source, GameObject owner, Mesh mesh, Il2CppReferenceArray<Material> natural)
        {
            // Declared outside the try so the catch can destroy it.
            GameObject host = null;
            try
            {
                var sourceTransform = source.transform;
                if (sourceTransform == null)
                {
                    return null;
                }
                // The name ends with the source object's name, and it also starts with
                // BoxNamePrefix, so TakePreviewMaterial skips clones just as it skips cubes.
                host = new GameObject(CloneNamePrefix + (annexName ?? "<unnamed>") + ":" + SafeName(owner));
                if (host == null)
                {
                    return null;
                }
                var filter = AddComponent<MeshFilter>(host);
                if (filter == null)
                {
                    ReportFailure($"a MeshFilter could not be added to a geometry clone of annex '{annexName}'");
                    UnityEngine.Object.DestroyImmediate(host);
                    return null;
                }
                var renderer = AddComponent<MeshRenderer>(host);
                if (renderer == null)
                {
                    ReportFailure($"a MeshRenderer could not be added to a geometry clone of annex '{annexName}'");
                    UnityEngine.Object.DestroyImmediate(host);
                    return null;
                }
                filter.sharedMesh = mesh;
                // No material is assigned here; ApplyCloneMaterials puts the
                // clear or blocked set on the clone.
                ApplyLayer(host);

                var hostTransform = host.transform;
                // With worldPositionStays false the pose written below is local to the preview, so
                // the clone moves with the preview.
                hostTransform.SetParent(_parent, false);

                // World-space source pose re-expressed in the moving structure's own frame:
                //   structureRoot.worldToLocal * source.localToWorld
                // which covers position, rotation and scale in one matrix.
                var derived = _structureRoot.worldToLocalMatrix * sourceTransform.localToWorldMatrix;
                // Column 3 holds the translation. Example: a root at world (10,0,0) with no
                // rotation and an unrotated source at world (12,1,0) with scale 2 give translation
                // (2,1,0), identity rotation and lossyScale (2,2,2), placed that far from the
                // preview's origin.
                var column3 = derived.GetColumn(3);
                hostTransform.localPosition = new Vector3(column3.x, column3.y, column3.z);
                hostTransform.localRotation = derived.rotation;
                hostTransform.localScale = derived.lossyScale;

                // Clones neither cast nor receive shadows and use no probes.
                renderer.shadowCastingMode = Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                renderer.lightProbeUsage = Rendering.LightProbeUsage.Off;
                renderer.reflectionProbeUsage = Rendering.ReflectionProbeUsage.Off;

                // Natural keeps the source's own material array, and Blocked fills the same number
                // of slots with the blocked material, so either set covers every submesh.
                return new Clone
                {
                    Object = host,
                    Renderer = renderer,
                    Natural = natural,
                    Blocked = BuildBlockedMaterials(natural.Length),
                };
            }
            catch (Exception ex)
            {
                ReportFailure($"building a geometry clone for annex '{annexName}' threw ({ex.Message}); that part is not drawn");
                try
                {
                    if (host != null)
                    {
                        UnityEngine.Object.DestroyImmediate(host);
                    }
                }
                catch { }
                return null;
            }
        }

        // One BLOCKED material per material slot, so every slot of a clone
        // draws the blocked state.
        static Il2CppReferenceArray<Material> BuildBlockedMaterials(int slots)
        {
            // Null when there is no blocked material or no slot; ApplyCloneMaterials then hides
            // the clone while it is blocked. With 3 slots the set is three references to one
            // blocked material.
            var blocked = _blockedMaterial;
            if (blocked == null || slots <= 0)
            {
                return null;
            }
            var set = new Il2CppReferenceArray<Material>(slots);
            for (int i = 0; i < slots; i++)
            {
                set[i] = blocked;
            }
            return set;
        }

        // The renderers that sit on a NON-ZERO LOD level, as native object
        // pointers. Level 0 is never rejected. When the LOD table cannot be
        // read, an empty set is returned and every renderer stays eligible.
        static HashSet<IntPtr> BuildLodRejectSet(GameObject annexRoot, string annexName)
        {
            // Keys are native pointers, which is what BuildClones checks against.
            var rejected = new HashSet<IntPtr>();
            try
            {
                // includeInactive: a level's renderers may be switched off for
                // a frame by the group itself.
                var groups = annexRoot.GetComponentsInChildren<LODGroup>(includeInactive: true);
                if (groups == null || groups.Length == 0)
                {
                    return rejected; // no LOD anywhere: every renderer is eligible
                }
                // Example: a group with levels 0, 1 and 2 adds every renderer listed on levels 1
                // and 2, while a renderer under the annex that belongs to no group stays eligible.
                for (int i = 0; i < groups.Length; i++)
                {
                    try
                    {
                        var group = groups[i];
                        if (group == null)
                        {
                            continue;
                        }
                        var lods = group.GetLODs();
                        if (lods == null || lods.Length == 0)
                        {
                            NoteLodFailOpen(annexName, "LODGroup.GetLODs() described no levels");
                            continue;
                        }

                        // Level 0 is the highest-detail level and the one the
                        // overlay mirrors, so the walk starts at level 1.
                        for (int level = 1; level < lods.Length; level++)
                        {
                            var lod = lods[level];
                            if (lod == null)
                            {
                                continue;
                            }
                            var levelRenderers = lod.renderers; // may be null for an empty level
                            if (levelRenderers == null)
                            {
                                continue;
                            }
                            for (int r = 0; r < levelRenderers.Length; r++)
                            {
                                var renderer = levelRenderers[r];
                                if (renderer != null)
                                {
                                    rejected.Add(renderer.Pointer);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A bad group is skipped, and the other groups still add their renderers.
                        NoteLodFailOpen(annexName, $"reading one LODGroup threw ({ex.Message})");
                    }
                }
            }
            catch (Exception ex)
            {
                NoteLodFailOpen(annexName, $"walking the LODGroups threw ({ex.Message})");
                // Fail open: nothing is known to be rejected.
                return new HashSet<IntPtr>();
            }
            return rejected;
        }

        // Adds a component through its Il2Cpp type and casts it back; null on failure.
        static T AddComponent<T>(GameObject host) where T : Il2CppSystem.Object
        {
            try
            {
                // Adds the component by its Il2Cpp type object and casts the result back to T; a
                // null from either step, or a throw, gives null, which BuildClone treats as
                // failure.
                var added = host.AddComponent(Il2CppInterop.Runtime.Il2CppType.Of<T>());
                return added == null ? null : added.TryCast<T>();
            }
            catch (Exception ex)
            {
                ReportFailure($"adding a {typeof(T).Name} to a geometry clone threw ({ex.Message})");
                return null;
            }
        }

        // Put every clone on its blocked or natural material set. A clone with
        // no set for the wanted state is hidden. The set is reassigned only
        // when its first slot differs from what the renderer already shows.
        static void ApplyCloneMaterials(Box box, bool blocked)
        {
            // Cube boxes have no clones, so for them this does nothing.
            var clones = box.Clones;
            if (clones == null)
            {
                return;
            }
            for (int i = 0; i < clones.Count; i++)
            {
                var clone = clones[i];
                if (clone == null)
                {
                    continue;
                }
                var renderer = clone.Renderer;
                if (renderer == null)
                {
                    continue;
                }
                // The clear state uses the annex's own material array, not _clearMaterial.
                var materials = blocked ? clone.Blocked : clone.Natural;
                if (materials == null || materials.Length == 0)
                {
                    // With no set for this state the clone is hidden: for example, with no blocked
                    // material a blocked clone disappears instead of keeping its clear look.
                    if (renderer.enabled)
                    {
                        renderer.enabled = false;
                    }
                }
                else
                {
                    var first = materials[0];
                    var shared = renderer.sharedMaterial;
                    // Same means both are null or both are the same native object. Switching to
                    // blocked while slot 0 still shows the annex's own material reassigns the
                    // whole set; a later blocked call finds slot 0 already blocked and writes
                    // nothing.
                    if (!(shared == null ? first == null : (first != null && shared.Pointer == first.Pointer)))
                    {
                        renderer.sharedMaterials = materials;
                    }
                    // Shows a clone again that an earlier missing set had hidden, once a set
                    // exists for the wanted state.
                    if (!renderer.enabled)
                    {
                        renderer.enabled = true;
                    }
                }
            }
        }

        static void DestroyClones(Box box)
        {
            // The box stops pointing at its clones before any of them is destroyed.
            var clones = box.Clones;
            box.Clones = null;
            if (clones == null)
            {
                return;
            }
            for (int i = 0; i < clones.Count; i++)
            {
                var clone = clones[i];
                if (clone == null)
                {
                    continue;
                }
                // References are cleared before destruction, so nothing left in the entry refers
                // to a destroyed object.
                var host = clone.Object;
                clone.Object = null;
                clone.Renderer = null;
                clone.Natural = null;
                clone.Blocked = null;
                DestroyOverlayObject(host, "an annex geometry clone");
            }
        }

        // The moving structure's own transform, taken from the active move
        // session. Returns null outside a session or when the read fails, and
        // every caller must then degrade rather than assume.
        static Transform ResolveStructureRoot()
        {
            try
            {
                var session = MovingDayTool.ActiveSession;
                if (session == null)
                {
                    return null;
                }
                var target = session.Target;
                if (target == null)
                {
                    return null;
                }
                return target.transform;
            }
            catch (Exception ex)
            {
                // A throw here only turns off cloning; Begin carries on, and the annexes become
                // cubes.
                Plugin.Log.LogWarning(
                    $"{Prefix} the moving structure's root transform could not be read ({ex.Message}) - the annexes fall back to plain boxes on this move.");
                return null;
            }
        }

        // Marks once per move that an annex fell back to a plain box.
        static void NoteNoGeometry(string annexName, string reason)
        {
            if (_fallbackLogged)
            {
                return;
            }
            _fallbackLogged = true;
        }

        // Marks once per move that the LOD walk failed open.
        static void NoteLodFailOpen(string annexName, string reason)
        {
            if (_lodFailOpenLogged)
            {
                return;
            }
            _lodFailOpenLogged = true;
        }

        // Switch one annex between its clear and blocked look.
        internal static void SetBlocked(int index, bool blocked)
        {
            // An out-of-range index is ignored, and so is any call after Reset has emptied the
            // list.
            if (index < 0 || index >= Boxes.Count)
            {
                return;
            }
            // The pending clear material is retried here, at most once per frame, before the
            // recolour below.
            if (_clearPending)
            {
                RetryClearMaterial();
            }
            var box = Boxes[index];
            if (box == null)
            {
                return;
            }
            try
            {
                // A box with clones is recoloured through their material sets; otherwise its cube
                // renderer goes through ApplyMaterial.
                if (box.Clones != null && box.Clones.Count > 0)
                {
                    ApplyCloneMaterials(box, blocked);
                }
                else
                {
                    var renderer = box.Renderer;
                    if (renderer == null)
                    {
                        // Empty entries, from a failed start or a failed cube, end here.
                        return;
                    }
                    ApplyMaterial(renderer, blocked);
                }
            }
            catch (Exception ex)
            {
                ReportFailure($"recolouring an annex box threw ({ex.Message})");
            }
        }

        // At most one clear-material attempt per frame while it is pending.
        static void RetryClearMaterial()
        {
            try
            {
                // Example: when five annexes are recoloured in one frame, only the first
                // SetBlocked call samples the preview; the other four see the same frame number
                // and return.
                int frame = Time.frameCount;
                if (frame == _lastClearAttemptFrame)
                {
                    return;
                }
                _lastClearAttemptFrame = frame;
                // Rejected and Unavailable both leave the flag set, so sampling goes on once per
                // frame until the preview shows a usable material or Reset clears the flag.
                if (TryResolveClearMaterial() == ClearSample.Resolved)
                {
                    _clearPending = false;
                }
            }
            catch { }
        }

        internal static void Reset()
        {
            // Every object this class created is destroyed, each box's clones before its cube.
            // Then the list and the materials go, and every field returns to its starting value.
            for (int i = 0; i < Boxes.Count; i++)
            {
                var box = Boxes[i];
                if (box == null)
                {
                    continue;
                }
                DestroyClones(box);
                var obj = box.Object;
                box.Object = null;
                box.Renderer = null;
                DestroyOverlayObject(obj, "an annex box");
            }
            Boxes.Clear();
            DestroyMaterial(ref _clearMaterial);
            DestroyMaterial(ref _blockedMaterial);
            _parent = null;
            _preview = null;
            _structureRoot = null;
            _clearPending = false;
            _lastClearAttemptFrame = -1;
            _clearOrigin = "<unresolved>";
            _blockedOrigin = "<unresolved>";
            _previewLayer = -1;
            _materialSourceLayer = -1;
            _materialSourceObject = "<none>";
            IsReady = false;
            // Clearing the latches re-arms the once-per-move warnings for the next move.
            _failureLogged = false;
            _sampleFailureLogged = false;
            _lodFailOpenLogged = false;
            _fallbackLogged = false;
        }

        // -- materials: copied from the game, named shader only as fallback --

        static bool TryResolveMaterials(GameObject preview)
        {
            // Stored before sampling, so this first sample and every later retry read the same
            // preview.
            _preview = preview;
            var validation = GhostSession.GhostValidationMaterial;
            if (validation != null)
            {
                var validationSource = DescribeSource(validation);
                // A copy, so Reset can destroy it without destroying the game's validation
                // material.
                _blockedMaterial = new Material(validation);
                if (_blockedMaterial == null)
                {
                    _blockedOrigin = "<none> - copying the game's validation material produced nothing. Blocked annexes draw no box.";
                }
                else
                {
                    _blockedOrigin = $"a copy of the game's OWN ValidationPlacementTool.validationMaterial '{SafeName(validation)}' (shader '{SafeShaderName(validation)}'), used UNTINTED - it is the game's invalid-placement material and already carries its own colour.{validationSource}";
                }
            }
            else
            {
                _blockedOrigin = "<none> - ValidationPlacementTool.validationMaterial was not reachable. Blocked annexes draw no box.";
            }

            // Sampling follows the blocked material, so both game sources are tried before any
            // fallback shader.
            var sample = TryResolveClearMaterial();
            // Any result other than Resolved leaves sampling pending for later frames.
            _clearPending = sample != ClearSample.Resolved;
            if (sample == ClearSample.Rejected)
            {
                _clearOrigin = "DEFERRED - the ghost is showing the game's invalid-placement material right now, and sampling it would make every legal annex red. Retried on later frames. Until then a clear annex draws no box.";
            }
            else if (sample == ClearSample.Unavailable)
            {
                _clearOrigin = "not resolved - the preview offered no material to sample. Retried on later frames, and until then a clear annex draws no box.";
            }
            // A Rejected sample counts as success even when no material exists yet: the preview
            // did offer a material, so the clear one is left to later retries instead of a
            // fallback shader.
            if (_blockedMaterial != null || _clearMaterial != null || sample == ClearSample.Rejected)
            {
                LogSources();
                return true;
            }

            // Reached only when no game material was obtained and the preview offered none to
            // sample.
            var shader = FindFallbackShader(out var shaderName);
            if (shader == null)
            {
                Plugin.Log.LogWarning(
                    $"{Prefix} no material could be built for the annex boxes (the preview's own renderers, the game's validation material and every fallback shader were all unreachable) - NO annex boxes are drawn on this move. The move itself is unaffected.");
                return false;
            }
            // Both materials come from the one shader and differ only by the tint Prepare sets.
            _clearMaterial = new Material(shader);
            _blockedMaterial = new Material(shader);
            if (_clearMaterial == null || _blockedMaterial == null)
            {
                DestroyMaterial(ref _clearMaterial);
                DestroyMaterial(ref _blockedMaterial);
                Plugin.Log.LogWarning(
                    $"{Prefix} a material could not be built from shader '{shaderName}' - NO annex boxes are drawn on this move. The move itself is unaffected.");
                return false;
            }
            var clearSource = DescribeSource(_clearMaterial);
            var clearReport = Prepare(_clearMaterial, ClearTint);
            var blockedReport = Prepare(_blockedMaterial, BlockedTint);
            // The green-tinted material is final, so no later sampling replaces it.
            _clearPending = false;
            _clearOrigin = $"a fallback shader found by name, '{shaderName}', TINTED green (neither the game's validation material nor the preview's own renderers were reachable). {clearReport}{clearSource}";
            _blockedOrigin = "a fallback shader found by name, '" + shaderName + "', TINTED red (same source as the clear material). " + blockedReport;
            LogSources();
            return true;
        }

        // Sample the preview's own material as the clear material, refusing it
        // while it is the invalid-placement material.
        static ClearSample TryResolveClearMaterial()
        {
            try
            {
                // Reads the stored preview, so retries after Begin sample the same object.
                var preview = _preview;
                if (preview == null)
                {
                    return ClearSample.Unavailable;
                }
                var sampled = TakePreviewMaterial(preview);
                if (sampled == null)
                {
                    return ClearSample.Unavailable;
                }
                // A refused sample leaves _clearMaterial null and the retry flag set.
                if (IsInvalidPlacementMaterial(sampled))
                {
                    return ClearSample.Rejected;
                }
                // Copied so that Reset destroys only a material this class made.
                var copy = new Material(sampled);
                if (copy == null)
                {
                    return ClearSample.Unavailable;
                }
                _clearMaterial = copy;
                _clearOrigin = $"a copy of the ghost preview's OWN natural material '{SafeName(sampled)}' (shader '{SafeShaderName(sampled)}', from '{_materialSourceObject}'), used UNTINTED so a clear annex reads in the structure's own natural colour, as the game's own main ghost does.{DescribeSource(sampled)}";
                return ClearSample.Resolved;
            }
            catch (Exception ex)
            {
                if (!_sampleFailureLogged)
                {
                    _sampleFailureLogged = true;
                    Plugin.Log.LogWarning(
                        $"{Prefix} resolving the annex overlay's clear material threw ({ex.Message}) - clear annexes draw no box (logged once per move). Validation and the move itself are unaffected.");
                }
                // Any throw counts as Unavailable, so retries continue on later frames.
                return ClearSample.Unavailable;
            }
        }

        // True for the game's invalid-placement material, by name or by identity
        // with the validation material; a failed check counts as invalid.
        static bool IsInvalidPlacementMaterial(Material sampled)
        {
            try
            {
                if (sampled == null)
                {
                    return false;
                }
                // A case-insensitive substring match, so a material named "Ghost_invalidplacement
                // (Instance)" is refused.
                var name = SafeName(sampled);
                if (!string.IsNullOrEmpty(name) && name.IndexOf(InvalidMaterialMarker, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
                // Also refused when it is the validation material object itself, compared by
                // native pointer, whatever its name.
                var validation = GhostSession.GhostValidationMaterial;
                if (validation != null && sampled.Pointer == validation.Pointer)
                {
                    return true;
                }
                return false;
            }
            catch
            {
                // A check that throws refuses the material, so a doubtful sample is retried later
                // instead of becoming the clear look.
                return true;
            }
        }

        static void LogSources()
        {
        }

        static string DescribeSource(Material material)
        {
            return string.Empty;
        }

        // The shared material of the first enabled, active renderer under the
        // preview that is not one of the overlay's own boxes.
        static Material TakePreviewMaterial(GameObject preview)
        {
            // Cleared on every call, so the reported source never names an object from an earlier
            // sample.
            _materialSourceLayer = -1;
            _materialSourceObject = "<none>";
            try
            {
                if (preview == null)
                {
                    return null;
                }
                // Inactive renderers are listed but skipped below, so only what is drawn right now
                // is sampled; the first qualifying renderer in hierarchy order wins.
                var renderers = preview.GetComponentsInChildren<Renderer>(true);
                if (renderers == null)
                {
                    return null;
                }
                for (int i = 0; i < renderers.Length; i++)
                {
                    var renderer = renderers[i];
                    if (renderer == null || !renderer.enabled)
                    {
                        continue;
                    }
                    var owner = renderer.gameObject;
                    if (owner == null || !owner.activeInHierarchy)
                    {
                        continue;
                    }
                    var ownerName = SafeName(owner);
                    // Every clone name also begins with the box prefix, so neither cubes nor
                    // clones are sampled as the preview's own material.
                    if (!string.IsNullOrEmpty(ownerName) && ownerName.StartsWith(BoxNamePrefix, StringComparison.Ordinal))
                    {
                        continue;
                    }
                    var material = renderer.sharedMaterial;
                    if (material == null)
                    {
                        continue;
                    }
                    // Source layer and object are recorded only when a material is returned.
                    _materialSourceLayer = owner.layer;
                    _materialSourceObject = ownerName;
                    return material;
                }
            }
            catch (Exception ex)
            {
                if (!_sampleFailureLogged)
                {
                    _sampleFailureLogged = true;
                    Plugin.Log.LogWarning(
                        $"{Prefix} reading a material off the ghost preview's own renderers threw ({ex.Message}) - clear annexes draw no box (logged once per move).");
                }
            }
            return null;
        }

        static Shader FindFallbackShader(out string found)
        {
            // Tried in this order, and the first Shader.Find hit wins; a throw for one name just
            // moves on to the next.
            string[] names = { "Sprites/Default", "Hidden/Internal-Colored", "Legacy Shaders/Transparent/Diffuse", "Universal Render Pipeline/Unlit", "Unlit/Color" };
            for (int i = 0; i < names.Length; i++)
            {
                try
                {
                    var shader = Shader.Find(names[i]);
                    if (shader != null)
                    {
                        found = names[i];
                        return shader;
                    }
                }
                catch { }
            }
            found = null;
            return null;
        }

        // Colour the material only through a property the shader actually has;
        // Material.color is the last resort. Returns a report of what was set.
        static string Prepare(Material material, Color colour)
        {
            // After a normal run, set and absent together hold all five property names.
            var set = new List<string>();
            var absent = new List<string>();
            try
            {
                for (int i = 0; i < ColourProperties.Length; i++)
                {
                    if (!material.HasProperty(ColourProperties[i]))
                    {
                        absent.Add(ColourProperties[i]);
                    }
                    else
                    {
                        // Every property the shader has is set, so a shader with both _Color and
                        // _BaseColor gets the tint in both.
                        material.SetColor(ColourProperties[i], colour);
                        set.Add(ColourProperties[i]);
                    }
                }
                // Material.color is written only when none of the five names exists.
                if (set.Count == 0)
                {
                    material.color = colour;
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning(
                    $"{Prefix} tinting an annex box material threw ({ex.Message}) - the boxes are drawn in whatever colour the material already carried.");
                // On a throw the material keeps whatever colour it already had, and the report
                // records the message.
                return "colour probe threw (" + ex.Message + ").";
            }
            if (set.Count == 0)
            {
                return "NO colour property exists on this material (absent: " + Join(absent) + ") - it CANNOT show green versus red, and Material.color was the only thing left to try. If the boxes draw but are all one colour, this line is the reason.";
            }
            return $"colour properties set: {Join(set)}; absent: {Join(absent)}.";
        }

        static string Join(List<string> names)
        {
            if (names.Count != 0)
            {
                return string.Join(", ", names);
            }
            return "<none>";
        }

        static void DestroyMaterial(ref Material material)
        {
            // The field is nulled before destruction, so even a throw leaves no reference to the
            // destroyed material; Destroy itself is deferred until later in the frame.
            var doomed = material;
            material = null;
            if (doomed == null)
            {
                return;
            }
            try
            {
                UnityEngine.Object.Destroy(doomed);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"{Prefix} destroying an annex box material threw ({ex.Message}).");
            }
        }

        // -- layers, colliders and teardown --

        static void ApplyLayer(GameObject obj)
        {
            try
            {
                // -1 means the layer could not be read, so the object keeps the layer Unity gave
                // it.
                if (obj == null || _previewLayer < 0)
                {
                    return;
                }
                // The recursion covers any children, so every object under this one gets the
                // preview's layer.
                SetLayerRecursively(obj.transform, _previewLayer);
            }
            catch { }
        }

        static void SetLayerRecursively(Transform transform, int layer)
        {
            if (transform == null)
            {
                return;
            }
            transform.gameObject.layer = layer;
            for (int i = 0; i < transform.childCount; i++)
            {
                SetLayerRecursively(transform.GetChild(i), layer);
            }
        }

        static int ReadLayer(GameObject obj)
        {
            try
            {
                // Gives -1 on null or on a throw, which ApplyLayer treats as leaving the layer
                // unchanged.
                return obj == null ? -1 : obj.layer;
            }
            catch
            {
                return -1;
            }
        }

        static bool StripColliders(GameObject cube)
        {
            try
            {
                // Only the cube's own colliders are read, not those of its children.
                var colliders = cube.GetComponents<Collider>();
                if (colliders != null)
                {
                    for (int i = 0; i < colliders.Length; i++)
                    {
                        var collider = colliders[i];
                        if (collider != null)
                        {
                            // DestroyImmediate is used so that the re-check below already sees the
                            // collider gone; a deferred Destroy would still list it this frame.
                            UnityEngine.Object.DestroyImmediate(collider);
                        }
                    }
                }
                // Any collider still present makes the caller discard the whole cube.
                var remaining = cube.GetComponents<Collider>();
                if (remaining != null && remaining.Length > 0)
                {
                    ReportFailure($"{remaining.Length} collider(s) could not be removed from an annex box");
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                ReportFailure($"removing the collider from an annex box threw ({ex.Message})");
                return false;
            }
        }

        static void DestroyOverlayObject(GameObject obj, string what)
        {
            if (obj == null)
            {
                return;
            }
            try
            {
                // Destroy takes effect only later in the frame, so the object is first hidden and
                // detached from the preview; until then it neither draws nor turns up in
                // GetComponentsInChildren calls on the preview.
                obj.SetActive(false);
                obj.transform.SetParent(null, false);
                UnityEngine.Object.Destroy(obj);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning(
                    $"{Prefix} destroying {what} threw ({ex.Message}) - it may stay visible until the preview is despawned.");
            }
        }

        static void ReportFailure(string reason)
        {
            // Only the first failure of a move is written; later ones are dropped until Reset
            // clears the latch.
            if (_failureLogged)
            {
                return;
            }
            _failureLogged = true;
            Plugin.Log.LogWarning(
                $"{Prefix} {reason} - that annex is not drawn in the ghost. Validation and the move itself are unaffected (logged once per move).");
        }

        static string SafeName(UnityEngine.Object obj)
        {
            try
            {
                // Gives "<null>" for a missing object and "<unnamed>" when reading the name
                // throws, so callers can build messages without checks of their own.
                return obj == null ? "<null>" : obj.name;
            }
            catch
            {
                return "<unnamed>";
            }
        }

        static string SafeShaderName(Material material)
        {
            try
            {
                if (material == null)
                {
                    return "<null>";
                }
                var shader = material.shader;
                // Separates three cases: a missing material, a material with no shader, and a
                // shader whose name cannot be read.
                return shader == null ? "<no shader>" : shader.name;
            }
            catch
            {
                return "<unreadable>";
            }
        }

        /// <summary>
        /// One mesh clone: its host object, its renderer, and the two material sets that
        /// ApplyCloneMaterials chooses between.
        /// </summary>
        sealed class Clone
        {
            internal GameObject Object;
            internal Renderer Renderer;
            internal Il2CppReferenceArray<Material> Natural;
            internal Il2CppReferenceArray<Material> Blocked;
        }

        /// <summary>
        /// One annex entry: either a cube in Object and Renderer, or a list of Clones, or neither
        /// when nothing could be built.
        /// </summary>
        sealed class Box
        {
            internal GameObject Object;
            internal Renderer Renderer;
            internal List<Clone> Clones;
        }

        enum ClearSample
        {
            // A clear material was copied from the preview.
            Resolved = 0,
            // The preview showed the invalid-placement material; retried later.
            Rejected = 1,
            // No material could be sampled; retried later.
            Unavailable = 2,
        }
    }
}
