/*
 * Refuses a moved building's placement when any of its attached parts would hit something at the
 * ghost's candidate pose, by handing each part's overlap hits to the game's own footprint check.
 * CaptureAtGhostStart resets all state, snapshots each qualifying descendant structure's footprint
 * box relative to the root, captures the layer mask and prepares an empty ignore collection. After
 * that, each footprint validation call on the ghost's own StructureLogic re-poses every box,
 * collects what overlaps it, filters out the ghost and exempt colliders, and asks
 * _CheckValidFootprint; a refusal forces the result to false. The verdict feeds IsBlocked,
 * BlockingObstacleName, the overlay colours and a HUD warning. All state is static and cleared by
 * Reset, so one ghost is tracked at a time.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using SSSGame;
using Types;
using UnityEngine;

namespace AskaMovingDay
{
    /// <summary>
    /// Tests the volumes of a moved building's annexes at the ghost's candidate pose, so the
    /// building cannot be set down on top of - or inside - another structure.
    /// </summary>
    /// <remarks>
    /// The tool does not approximate the game's rule, it USES it: on every candidate pose each annex's
    /// overlapping colliders are handed to the game's own
    /// <see cref="FootprintValidator._CheckValidFootprint"/>, and a refusal there refuses the placement.
    /// </remarks>
    internal static class ShellValidation
    {
        /// <summary>
        /// Prepended to every log line this class writes, so its messages can be picked out of the
        /// shared log.
        /// </summary>
        private const string Prefix = "[MovingDay][shell]";

        /// <summary>
        /// Whether the game's own footprint rule refuses an annex at the current candidate pose.
        /// Cleared when a pose tests clear and on reset.
        /// </summary>
        internal static bool IsBlocked { get; private set; }

        /// <summary>The name of what refused - for the log and the player's warning.</summary>
        internal static string BlockingObstacleName { get; private set; }

        /// <summary>Called as a structure's ghost session begins, before the game builds the ghost.</summary>
        internal static void CaptureAtGhostStart(Structure root)
        {
            // Reset runs first so the previous ghost's annexes, mask, cached ghost references and
            // once-per-move log guards cannot carry over into this move.
            Reset();
            // With no root, Annexes stays empty, so the postfix returns at its Annexes.Count check
            // and the game's own verdict is all that applies.
            if (root == null)
            {
                Plugin.Log.LogWarning(Prefix + " no root structure - the annexes of this building are NOT validated, only its root footprint.");
                return;
            }
            try
            {
                // Collect can throw part-way through; annexes added before the throw stay in the
                // list and are still tested.
                Collect(root);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"{Prefix} classifying the building's annexes failed after {Annexes.Count} were collected ({ex.Message}) - the move goes ahead and those are still validated, but any others are not.");
            }
            // The ignore collection is prepared only when there is something to test; with zero
            // annexes IsRefusedByGame is never reached.
            if (Annexes.Count > 0) ResolveDelegatedRule();
        }

        /// <summary>
        /// Prepares the empty ignore list the game's own footprint rule is asked with. If this cannot
        /// be done at ghost start there is NOTHING the tool may substitute - see
        /// <see cref="IsRefusedByGame"/> - so the verdict degrades to "unvalidated" and the warning
        /// is the log's only evidence. Done once per ghost, not once per frame.
        /// </summary>
        private static void ResolveDelegatedRule()
        {
            try
            {
                // The game's rule takes an Il2Cpp ICollection, so a native List is created and
                // cast to that interface. It stays empty: the rule itself excludes nothing, and
                // the exclusions happen earlier, in Evaluate's filtering.
                var empty = new Il2CppSystem.Collections.Generic.List<Collider>();
                _ignoreCollection = empty.TryCast<Il2CppSystem.Collections.Generic.ICollection<Collider>>();
                // TryCast gives null when the cast fails; a null collection makes every
                // IsRefusedByGame call answer "not refused".
                if (_ignoreCollection == null)
                {
                    Plugin.Log.LogWarning(Prefix + " the game's own footprint rule is NOT available (an Il2Cpp ICollection<Collider> could not be obtained) - NO annex is validated on this move and nothing here can block a placement.");
                }
            }
            catch (Exception ex)
            {
                // Explicitly nulled so a value assigned before the throw can never switch the rule
                // on.
                _ignoreCollection = null;
                Plugin.Log.LogWarning($"{Prefix} the game's own footprint rule is NOT available ({ex.Message}) - NO annex is validated on this move and nothing here can block a placement.");
            }
        }

        /// <summary>Clears the overlay and drops every cached reference.</summary>
        internal static void Reset()
        {
            AnnexOverlay.Reset();
            Annexes.Clear();
            Candidates.Clear();
            // The one-element array is static and reused, so its slot is emptied to drop any
            // collider it still references.
            SingleCandidate[0] = null;
            // With no captured mask the postfix falls back to the mask the game passes into each
            // call.
            _maskValue = 0;
            _maskCaptured = false;
            _failureLogged = false;
            _delegationFailureLogged = false;
            _overlayFailureLogged = false;
            _ignoreCollection = null;
            _verdictSeen = false;
            _verdictText = null;
            _notifiedObstacleName = null;
            _notifyFailureLogged = false;
            // Clearing the cached ghost and zeroing the countdown makes the next IsGhostLogic call
            // try to resolve the ghost at once instead of waiting out a retry interval.
            _ghostLogic = null;
            _ghostLogicPointer = IntPtr.Zero;
            _ghostPreview = null;
            _ghostResolveCountdown = 0;
            IsBlocked = false;
            BlockingObstacleName = null;
        }

        /// <summary>
        /// Postfix on the game's footprint validation: while a ghost is live, refuses the placement when
        /// the game's own rule refuses one of the building's annexes at the candidate pose. The game's
        /// verdict is otherwise left untouched.
        /// </summary>
        public static void ValidateFootprintShellPostfix(StructureLogic __instance, LayerMask objectsMask, ref bool __result)
        {
            try
            {
                // Each guard below returns without touching __result, so whenever any of them
                // fails the game's verdict stands unchanged.
                if (__instance == null) return;
                // Only acts while the tool is in its GHOST state with an active session, so every
                // other placement in the game keeps the game's own verdict.
                if (MovingDayTool.CurrentState != MoveState.GHOST || MovingDayTool.ActiveSession == null) return;
                if (!GhostSession.IsLive) return;
                if (Annexes.Count == 0) return;

                // Which object is asking: only the recorded ghost's own validation is checked.
                if (!IsGhostLogic(__instance)) return;

                // The captured mask wins; otherwise this call's mask is used. A zero mask could
                // hit nothing, so the check is skipped and the previously recorded verdict is kept
                // rather than a clear one written.
                int maskValue = _maskCaptured ? _maskValue : objectsMask.value;
                if (maskValue == 0) return;

                // Without a usable, finite candidate pose nothing is tested and neither the
                // verdict nor __result changes.
                if (!GhostSession.TryGetCandidatePose(out var candidatePosition, out var candidateRotation)) return;
                if (!PoseMath.IsUsable(candidatePosition) || !PoseMath.IsUsable(candidateRotation)) return;

                // Evaluate returns true with blockingAnnex set to the first refused annex in list
                // order, and blockingCollider set to the collider the game's rule refused for it.
                var blocked = Evaluate(maskValue, candidatePosition, candidateRotation, out var blockingAnnex, out var blockingCollider);
                // A null annex records a clear verdict; a non-null one records the block and its
                // obstacle name.
                RecordVerdict(blocked ? blockingAnnex : null, blockingCollider);
                // The result can only be lowered here: a pose the game refused stays refused, a
                // pose it accepted becomes refused, and nothing here ever sets it true.
                if (blocked) __result = false;
                // Recoloured after the verdict so the boxes match the BlockedThisFrame flags
                // Evaluate just wrote.
                SyncOverlay();
            }
            catch (Exception ex)
            {
                // A buggy transform read must NEVER neuter the game's own footprint check: leave __result
                // alone and say so once so the gap stays visible.
                if (!_failureLogged)
                {
                    // The guard is cleared only by Reset, so at most one error is logged per move
                    // however many frames throw.
                    _failureLogged = true;
                    Plugin.Log.LogError($"{Prefix} the annex footprint check threw - the game's own verdict is left untouched (logged once per move): {ex}");
                }
            }
        }

        // ---- Detection sweep --------------------------------------------------------------------------------

        /// <summary>
        /// Walks the root's descendants, keeps the game's own structures with a module, classifies
        /// them as the game does, and snapshots each survivor's volume in the ROOT's frame.
        /// </summary>
        private static void Collect(Structure root)
        {
            // The root's transform is the frame every annex is stored in, so without it no offset
            // can be computed.
            var rootTransform = root.transform;
            if (rootTransform == null)
            {
                Plugin.Log.LogWarning(Prefix + " the root has no transform - the annexes of this building are NOT validated, only its root footprint.");
                return;
            }
            CaptureMask(root);
            // Membership is checked against this building's module chain; with no modular building
            // nothing is collected and the return is silent.
            var rootBuilding = root.GetModularBuilding();
            if (rootBuilding == null) return;

            // The game's own enumeration, including inactive children.
            var descendants = root.GetComponentsInChildren<Structure>(true);
            if (descendants == null)
            {
                Plugin.Log.LogWarning($"{Prefix} '{SafeName(root)}': GetComponentsInChildren<Structure>(true) returned null - only the root footprint is validated.");
                return;
            }

            // The root is identified by native pointer so it can be skipped among its own
            // descendants.
            var rootPointer = root.Pointer;
            for (int i = 0; i < descendants.Length; i++)
            {
                // Each descendant gets its own try, so one unreadable child is logged and skipped
                // while the rest are still collected.
                try
                {
                    var child = descendants[i];
                    if (child == null) continue;
                    if (child.Pointer == rootPointer) continue; // the root is itself on this list
                    CollectOne(child, rootBuilding, rootTransform);
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning($"{Prefix} descendant[{i}]: reading it threw ({ex.Message}) - its volume is NOT validated.");
                }
            }
        }

        private static void CollectOne(Structure child, ModularBuilding rootBuilding, Transform rootTransform)
        {
            // A structure with no module cannot belong to the root's module chain, so it is
            // skipped without a log line.
            var module = child.GetModule();
            if (module == null) return;

            var name = SafeName(child);
            bool active = child.IsActive;
            bool dismantled = child.Dismantled;
            if (!active)
            {
                return; // Reason: the game ignores inactive structures.
            }
            if (dismantled)
            {
                return; // Reason: the game ignores dismantled / being-removed structures.
            }

            // Part of the building's module chain.
            if (!rootBuilding.HasModule(module))
            {
                return; // Reason: not part of this building - the game ignores them too.
            }

            // Own walls / doors: excluded as the game does.
            var template = child.Template;
            if (template != null && template.ignoreCollisionValidation)
            {
                return; // Reason: this structure is exempt from collision validation.
            }

            // Searches inactive children too, since the logic may sit on a child object rather
            // than on the structure itself.
            var logic = child.GetComponentInChildren<StructureLogic>(true);
            if (logic == null)
            {
                Plugin.Log.LogWarning($"{Prefix} skipped '{name}': no StructureLogic on it, so it has no footprint volume to test - its volume is NOT validated.");
                return;
            }
            var footprint = logic.FootprintCollider;
            if (footprint == null)
            {
                Plugin.Log.LogWarning($"{Prefix} skipped '{name}': its StructureLogic has no FootprintCollider - its volume is NOT validated.");
                return;
            }
            var footprintTransform = footprint.transform;
            if (footprintTransform == null)
            {
                Plugin.Log.LogWarning($"{Prefix} skipped '{name}': its FootprintCollider has no transform - its volume is NOT validated.");
                return;
            }

            // The footprint box's world centre and half extents.
            var local = footprint.size;
            var scale = footprintTransform.lossyScale;
            // TransformPoint applies the transform's position, rotation and scale, so the box
            // centre comes out in world space.
            var worldCenter = footprintTransform.TransformPoint(footprint.center);
            var worldRotation = footprintTransform.rotation;
            var halfExtents = new Vector3(
                Mathf.Abs(local.x * scale.x) * 0.5f,
                Mathf.Abs(local.y * scale.y) * 0.5f,
                Mathf.Abs(local.z * scale.z) * 0.5f);
            // A NaN or infinite scale or position shows up here. Reject it rather than test a fictitious volume.
            if (!PoseMath.IsUsable(worldCenter) || !PoseMath.IsUsable(halfExtents) || !PoseMath.IsUsable(worldRotation))
            {
                Plugin.Log.LogWarning($"{Prefix} skipped '{name}': its footprint box does not read as a finite volume (centre {Fmt(worldCenter)}, half extents {Fmt(halfExtents)}) - its volume is NOT validated.");
                return;
            }
            // Origin relative to the ROOT. OverlapBox takes a world point, so storing the offset relative to
            // the root is what lets the same annex be re-tested at any candidate pose - and what lets the
            // overlay pose the annex against the ghost.
            var invRoot = Quaternion.Inverse(rootTransform.rotation);
            var originInRoot = invRoot * (worldCenter - rootTransform.position);
            var orientationInRoot = invRoot * worldRotation;

            // The half extents are kept as measured here; Evaluate reuses them unchanged at every
            // pose, since a pose changes only position and rotation.
            Annexes.Add(new Annex(child, name, logic, footprint, originInRoot, orientationInRoot, halfExtents));
        }

        /// <summary>
        /// Captures the game's own footprint-check layer mask once, before any ghost is parented:
        /// <c>PlacementTool.footprintCheckMask</c>. Reading it once avoids a property getter on every
        /// validation call.
        /// </summary>
        private static void CaptureMask(Structure root)
        {
            try
            {
                // Read from the root's template's placement tool, and the same mask is then used
                // for every annex.
                var template = root.Template;
                var placementTool = template != null ? template.placementTool : null;
                if (placementTool == null)
                {
                    Plugin.Log.LogWarning($"{Prefix} PlacementTool.footprintCheckMask could not be reached (no placement tool on the root's template) - the annex sweep falls back to the mask the game passes into each validation call.");
                    return;
                }
                // Stored as the raw int that Physics.OverlapBox takes as its layer mask.
                _maskValue = placementTool.footprintCheckMask.value;
                _maskCaptured = true;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"{Prefix} reading PlacementTool.footprintCheckMask threw ({ex.Message}) - the annex sweep falls back to the mask the game passes into each validation call.");
            }
        }

        // ---- Verdict ----------------------------------------------------------------------------------------

        /// <summary>
        /// Tests every volume at one pose and reports the first one the GAME'S OWN rule refuses.
        /// </summary>
        private static bool Evaluate(int maskValue, Vector3 candidatePosition, Quaternion candidateRotation, out Annex blockingAnnex, out Collider blockingCollider)
        {
            blockingAnnex = null;
            blockingCollider = null;

            // The ghost's own colliders overlap its own footprint boxes and are never obstacles.
            Transform ghostRoot = _ghostPreview == null ? null : _ghostPreview.transform;

            for (int i = 0; i < Annexes.Count; i++)
            {
                var annex = Annexes[i];
                // Both per-annex fields are reset on every call, so they describe only this pose;
                // SyncOverlay and RecordVerdict read them afterwards.
                annex.BlockedThisFrame = false;
                annex.ObstacleThisFrame = null;

                // The stored root-relative offset is re-posed: rotated by the candidate rotation,
                // then moved by the candidate position. Example: offset (-5,0,0) at position
                // (2,0,3) with no rotation gives a centre of (-3,0,3).
                var worldCenter = candidatePosition + candidateRotation * annex.OffsetInRoot;
                var worldRotation = candidateRotation * annex.RotationInRoot;
                var hits = Physics.OverlapBox(worldCenter, annex.HalfExtents, worldRotation, maskValue);
                if (hits == null) continue;

                // Candidates is shared scratch space, refilled for each annex; IsRefusedByGame and
                // FindRefused read it right after it is filled.
                Candidates.Clear();
                for (int j = 0; j < hits.Length; j++)
                {
                    Collider collider = hits[j];
                    // The object cast tests for a plain null reference, without Unity's overloaded
                    // equality that also reports destroyed objects as null.
                    if ((object)collider == null) continue;
                    if (GhostSession.IsExemptCollider(collider)) continue;
                    // Colliders anywhere under the ghost's preview belong to the moving building
                    // itself and are dropped.
                    if (ghostRoot != null && IsUnder(collider, ghostRoot)) continue;
                    Candidates.Add(collider);
                }

                // A footprint cannot be refused by nothing the mask can see.
                if (Candidates.Count == 0) continue;

                Collider refused;
                if (IsRefusedByGame(annex, out refused))
                {
                    annex.BlockedThisFrame = true;
                    // Which collider the game's own rule refused - NOT blindly the first raw hit.
                    annex.ObstacleThisFrame = DescribeObstacle(refused);
                    // The loop keeps going after a refusal so every annex gets its own overlay
                    // colour, but only the first refused annex in list order is reported.
                    if (blockingAnnex == null)
                    {
                        blockingAnnex = annex;
                        blockingCollider = refused;
                    }
                }
            }

            return blockingAnnex != null;
        }

        /// <summary>
        /// Asks the game's own footprint rule whether this annex's footprint is valid with the
        /// candidates standing in its way. The overlap box and the structures tested ARE the tool's;
        /// every decision inside the rule is the game's.
        /// </summary>
        private static bool IsRefusedByGame(Annex annex, out Collider refused)
        {
            refused = null;

            // Answering false means "not refused", so with no rule available the annex counts as
            // clear and the placement is not blocked here.
            if (_ignoreCollection == null)
            {
                ReportDelegationUnavailable("the game's own footprint rule was not available at ghost start");
                return false;
            }
            var logic = annex.Logic;
            var footprint = annex.Footprint;
            if (logic == null || footprint == null)
            {
                ReportDelegationUnavailable($"annex '{annex.Name}' no longer has the StructureLogic and footprint collider the game's own rule is asked through");
                return false;
            }

            try
            {
                // All candidates are tested together first; only a refusal is narrowed down to one collider.
                var overlapBox = new Il2CppReferenceArray<Collider>(Candidates.ToArray());
                bool acceptedTogether = logic._CheckValidFootprint(footprint, overlapBox, _ignoreCollection);
                // Accepted together means no collider needs to be named, so the narrowing pass is
                // skipped.
                if (acceptedTogether) return false;
                refused = FindRefused(logic, footprint);
                return true;
            }
            catch (Exception ex)
            {
                ReportDelegationUnavailable($"asking the game's own rule about annex '{annex.Name}' threw ({ex.Message})");
                return false;
            }
        }

        /// <summary>
        /// Narrows a refusal down to the one collider behind it, by asking the game's own rule about
        /// EACH of the candidates alone.
        /// </summary>
        private static Collider FindRefused(StructureLogic logic, BoxCollider footprint)
        {
            try
            {
                for (int i = 0; i < Candidates.Count; i++)
                {
                    // Each candidate in turn is placed in the reused one-element array and wrapped
                    // as its own native array for a separate call.
                    SingleCandidate[0] = Candidates[i];
                    var overlapBox = new Il2CppReferenceArray<Collider>(SingleCandidate);
                    bool acceptedAlone = logic._CheckValidFootprint(footprint, overlapBox, _ignoreCollection);
                    // The first candidate the rule refuses on its own is named, in OverlapBox
                    // order after filtering.
                    if (!acceptedAlone) return Candidates[i];
                }
                // Refused together, yet every one holds alone: name the first.
                return Candidates[0];
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"{Prefix} narrowing the refusal down to one collider threw ({ex.Message}) - the annex is still blocked, and the first hit is named instead.");
                // Candidates[0] exists here, because Evaluate skips any annex whose candidate list
                // is empty before the rule is asked.
                return Candidates[0];
            }
            finally
            {
                // Never keep the game's collider alive behind a cached single-element array.
                SingleCandidate[0] = null;
            }
        }

        private static void ReportDelegationUnavailable(string reason)
        {
            // Only the first reason per move is logged; later reasons, even different ones, are
            // dropped until Reset clears the guard.
            if (_delegationFailureLogged) return;
            _delegationFailureLogged = true;
            Plugin.Log.LogWarning($"{Prefix} {reason} - that annex is treated as UNVALIDATED, the game's own verdict is left untouched and nothing here blocks the placement (logged once per move).");
        }

        private static bool IsUnder(Collider collider, Transform root)
        {
            // IsChildOf is also true when the transform is the root itself, so the preview's own
            // colliders are excluded as well as its descendants'.
            var t = collider.transform;
            return t != null && t.IsChildOf(root);
        }

        /// <summary>
        /// Resolved against the recorded ghost - see the comment on
        /// <see cref="ValidateFootprintShellPostfix"/>.
        /// </summary>
        private static bool IsGhostLogic(StructureLogic logic)
        {
            EnsureGhostResolved();
            // Until the ghost is resolved every call answers false, so the postfix does nothing
            // and the game's verdict stands through the retries.
            if (_ghostLogicPointer == IntPtr.Zero) return false;
            return logic.Pointer == _ghostLogicPointer;
        }

        /// <summary>
        /// Resolves the ghost's StructureLogic off the session's ghost preview data. Retried every
        /// few calls until it succeeds, so a slow capture cannot lock it to nothing.
        /// </summary>
        private static void EnsureGhostResolved()
        {
            // Still alive: nothing to do. Otherwise (never resolved, or destroyed) forget it and retry.
            if (_ghostLogic != null) return;
            // The pointer and preview come from the logic, so they are forgotten whenever the
            // logic is missing.
            _ghostLogicPointer = IntPtr.Zero;
            _ghostPreview = null;
            // Example with an interval of 5: a failed attempt sets the countdown to 5, the next
            // five calls count it down to 0 and return, and the sixth call tries again. After
            // Reset the countdown is 0, so the first call tries at once.
            if (_ghostResolveCountdown > 0)
            {
                _ghostResolveCountdown--;
                return;
            }
            _ghostResolveCountdown = GhostResolveRetryInterval;

            var previewData = GhostSession.GhostPreviewData;
            if (previewData == null) return;
            // TryCast gives null when the session's preview data is not node structure data; the
            // attempt then waits for the next retry.
            var nodeData = previewData.TryCast<NodeStructurePreviewData>();
            if (nodeData == null) return;

            // The preview data's own logic is preferred; failing that, the logic is looked up
            // through its preview's structure preview.
            var logic = nodeData.structureLogic;
            if (logic == null)
            {
                var preview = nodeData.preview;
                var structurePreview = preview != null ? preview.structurePreview : null;
                logic = structurePreview != null ? structurePreview.logic : null;
            }
            if (logic == null) return;

            _ghostLogic = logic;
            _ghostLogicPointer = logic.Pointer;
            // The preview instance is the hierarchy Evaluate excludes hits under and the object
            // the overlay is built beneath.
            _ghostPreview = nodeData.previewInstance;

            // The overlay is built on each successful resolve, so a ghost re-resolved after its
            // logic was destroyed gets its overlay rebuilt.
            BuildOverlay();
        }

        /// <summary>
        /// Decides whether the annex overlay is drawn and, if so, builds it via
        /// <see cref="AnnexOverlay.Begin"/>. Nothing is drawn when the game already draws its own footprints.
        /// </summary>
        private static void BuildOverlay()
        {
            try
            {
                if (Annexes.Count == 0) return;
                var overlayRoot = _ghostPreview;
                if (overlayRoot == null) return;
                var overlayTransform = overlayRoot.transform;
                if (overlayTransform == null) return;

                // When the game draws its own footprints nothing is added here, and SyncOverlay's
                // later recolouring calls have no boxes of this tool's to colour.
                if (GameDrawsOwnFootprints(_ghostLogic, out _)) return;

                // Recoloured with the game's own verdict each frame.
                if (!AnnexOverlay.Begin(overlayRoot)) return;

                // The preview's world scale is divided out of offsets and sizes, because the
                // overlay boxes live under the preview and inherit its scale.
                var scale = overlayTransform.lossyScale;
                for (int i = 0; i < Annexes.Count; i++)
                {
                    var annex = Annexes[i];
                    var structure = annex.Structure;
                    var structureObject = structure != null ? structure.gameObject : null;
                    // The overlay takes full box sizes, so the half extents are doubled. Example
                    // at a preview scale of 2: offset (-5,0,0) becomes (-2.5,0,0), and half
                    // extents (2,1.5,6) become a size of (4,3,12), then (2,1.5,6).
                    AnnexOverlay.Add(annex.Name, structureObject,
                        Descale(annex.OffsetInRoot, scale), annex.RotationInRoot,
                        Descale(annex.HalfExtents * 2f, scale));
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"{Prefix} building the annex overlay threw ({ex.Message}) - no annex boxes are drawn on this move. Validation and the move itself are unaffected.");
            }
        }

        /// <summary>
        /// Recolours each annex box with this frame's verdict. A failure is logged once and never
        /// alters the verdict.
        /// </summary>
        private static void SyncOverlay()
        {
            try
            {
                // Index i follows the same Annexes order in which BuildOverlay added the boxes, so
                // each colour lands on its own annex's box.
                for (int i = 0; i < Annexes.Count; i++) AnnexOverlay.SetBlocked(i, Annexes[i].BlockedThisFrame);
            }
            catch (Exception ex)
            {
                if (!_overlayFailureLogged)
                {
                    _overlayFailureLogged = true;
                    Plugin.Log.LogWarning($"{Prefix} recolouring the annex overlay threw - the verdict above is already written and stands (logged once per move): {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Whether the GAME already draws its own footprint shells for this ghost -
        /// <c>StructureLogic.fakeFootprints</c> is non-empty.
        /// </summary>
        private static bool GameDrawsOwnFootprints(StructureLogic logic, out int count)
        {
            count = 0;
            try
            {
                if (logic == null) return false;
                var fakeFootprints = logic.fakeFootprints;
                if (fakeFootprints == null) return false;
                // The count is passed out as well as the answer; any non-empty list means the game
                // draws its own shells.
                count = fakeFootprints.Count;
                return count > 0;
            }
            catch (Exception ex)
            {
                count = 0;
                Plugin.Log.LogWarning($"{Prefix} reading the ghost's StructureLogic.fakeFootprints threw ({ex.Message}) - treated as the game drawing none, so the annex overlay boxes ARE drawn.");
                return false;
            }
        }

        /// <summary>
        /// Un-bakes the preview's scale from a world-space offset/size, so the overlay copies
        /// - which live UNDER the preview - land in the ghost's own space.
        /// </summary>
        private static Vector3 Descale(Vector3 value, Vector3 scale)
        {
            // A scale component smaller than 0.0001 in magnitude is not divided by, so a zero
            // scale cannot produce infinities. Example: 6 at scale 2 gives 3; 6 at scale 0 stays
            // 6.
            return new Vector3(
                Mathf.Abs(scale.x) < 0.0001f ? value.x : value.x / scale.x,
                Mathf.Abs(scale.y) < 0.0001f ? value.y : value.y / scale.y,
                Mathf.Abs(scale.z) < 0.0001f ? value.z : value.z / scale.z);
        }

        private static void RecordVerdict(Annex annex, Collider obstacle)
        {
            // A clear verdict's text includes only the annex count, so it repeats identically
            // frame after frame and ReportVerdict lets it through once.
            if (annex == null)
            {
                IsBlocked = false;
                BlockingObstacleName = null;
                ReportVerdict($"clear ({Annexes.Count} annex(es) tested)");
                return;
            }

            // The name Evaluate worked out for this annex is preferred; the collider is described
            // afresh only when none was stored.
            string name = annex.ObstacleThisFrame ?? DescribeObstacle(obstacle);
            IsBlocked = true;
            BlockingObstacleName = name;
            ReportVerdict(
                $"BLOCKED - the GAME'S OWN footprint rule refuses annex '{annex.Name}' against obstacle '{name}'");
        }

        /// <summary>Records the current verdict; only a changed verdict reaches the player.</summary>
        private static void ReportVerdict(string text)
        {
            // The first verdict after Reset always counts as changed; after that only a different
            // text, compared ordinally, goes on to the HUD step.
            bool changed = !_verdictSeen || !string.Equals(text, _verdictText, StringComparison.Ordinal);
            if (!changed) return;
            _verdictSeen = true;
            _verdictText = text;
            // The player needs to be TOLD a move is refused, not just have the box turn red.
            NotifyBlockedTransition();
        }

        /// <summary>
        /// Raises the HUD warning when a placement refusal begins, and re-raises it when the refusing
        /// obstacle changes.
        /// </summary>
        private static void NotifyBlockedTransition()
        {
            // Forgetting the last obstacle on a clear verdict means a later refusal by the same
            // obstacle is announced again.
            if (!IsBlocked)
            {
                _notifiedObstacleName = null;
                return;
            }
            string obstacle = BlockingObstacleName;
            // The same obstacle is not announced twice in a row, even when the verdict text
            // changed because a different annex is now refused.
            if (string.Equals(obstacle, _notifiedObstacleName, StringComparison.Ordinal)) return;
            _notifiedObstacleName = obstacle;
            try
            {
                // A raw prefab name is never handed to the player.
                Hud.Warn(IsPlayerFacingName(obstacle)
                    ? "Blocked by " + obstacle
                    : "Blocked by another structure");
            }
            catch (Exception ex)
            {
                // Reason: the refusal is already recorded and blocks the move - the warning is the bonus.
                if (_notifyFailureLogged) return;
                // Like the other guards this one is cleared by Reset, so one failing warning is
                // logged once per move.
                _notifyFailureLogged = true;
                Plugin.Log.LogWarning(
                    $"{Prefix} notifying the player of a blocked move threw (logged once per move): {ex.Message}");
            }
        }

        /// <summary>
        /// Whether a collider/structure name is safe to show the player. The "(Clone)" suffix is
        /// Unity's, a name with a digit beside an "x" and no space is a size variant, and the
        /// listed prefixes are raw prefab names.
        /// </summary>
        private static bool IsPlayerFacingName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return false;
            // Trailing whitespace is trimmed first so "Hut(Clone) " is still caught. The size rule
            // applies only to names without a space: "3x3TPL" is rejected, while "Small 3x3 Hut"
            // passes that rule. Prefixes are matched case-insensitively, so "building site" is
            // rejected too.
            string n = name.TrimEnd();
            if (n.EndsWith("(Clone)", StringComparison.OrdinalIgnoreCase)) return false;
            if (n.IndexOf(' ') < 0 && HasDigitAdjacentToX(n)) return false;
            for (int i = 0; i < RawPrefabPrefixes.Length; i++)
            {
                if (n.StartsWith(RawPrefabPrefixes[i], StringComparison.OrdinalIgnoreCase)) return false;
            }
            return true;
        }

        /// <summary>
        /// Names starting with any of these prefixes, matched case-insensitively, are hidden from
        /// the player.
        /// </summary>
        private static readonly string[] RawPrefabPrefixes =
        {
            "House_", "Building", "Structure_",
        };

        /// <summary>True for "3x3TPL" and "3X3TPL".</summary>
        private static bool HasDigitAdjacentToX(string value)
        {
            // Each 'x' or 'X' is checked for a digit on either side. Example: "Box" has an x with
            // 'o' on its left and nothing on its right, so it gives false; "x3" gives true.
            for (int i = 0; i < value.Length; i++)
            {
                if (value[i] != 'x' && value[i] != 'X') continue;
                bool left = i > 0 && char.IsDigit(value[i - 1]);
                bool right = i + 1 < value.Length && char.IsDigit(value[i + 1]);
                if (left || right) return true;
            }
            return false;
        }

        /// <summary>
        /// Best available identity for a refusing collider. Walks from the collider up to its owning
        /// <c>Structure</c> so the name is a building part rather than the bare collider.
        /// </summary>
        private static string DescribeObstacle(Collider collider)
        {
            // A null collider is named with a generic word so the verdict text and warning always
            // have something to show.
            if ((object)collider == null) return "something";
            try
            {
                // GetComponentInParent also checks the collider's own object before walking up its
                // parents.
                var owner = collider.GetComponentInParent<Structure>();
                if (owner != null)
                {
                    // Each name source has its own try, so a throwing custom name still falls
                    // through to the structure name, and then to the collider's object name.
                    try
                    {
                        var custom = owner.GetCustomName();
                        if (!string.IsNullOrWhiteSpace(custom)) return custom;
                    }
                    catch (Exception ex)
                    {
                        Plugin.Log.LogWarning($"{Prefix} reading the blocking structure's custom name threw: {ex.Message}");
                    }
                    try
                    {
                        var assigned = owner.StructureName;
                        if (!string.IsNullOrWhiteSpace(assigned)) return assigned;
                    }
                    catch (Exception ex)
                    {
                        Plugin.Log.LogWarning($"{Prefix} reading the blocking structure's name threw: {ex.Message}");
                    }
                }
                return SafeName(collider);
            }
            catch (Exception ex)
            {
                // Even a failure here yields text, so building the verdict and warning never
                // throws from this method.
                return "<threw: " + ex.Message + ">";
            }
        }

        /// <summary>Formats a vector with two decimals for log lines.</summary>
        private static string Fmt(Vector3 v)
        {
            // Two decimals are enough to see a NaN, an infinity or an implausible size in a
            // skipped-annex warning.
            return $"({v.x:F2},{v.y:F2},{v.z:F2})";
        }

        /// <summary>
        /// One structure whose volume the sweep tests. Stored relative to the ROOT, because the
        /// sweep re-tests the building at candidate poses.
        /// </summary>
        private sealed class Annex
        {
            internal Annex(Structure structure, string name, StructureLogic logic, BoxCollider footprint,
                           Vector3 offsetInRoot, Quaternion rotationInRoot, Vector3 halfExtents)
            {
                Structure = structure;
                Name = name;
                Logic = logic;
                Footprint = footprint;
                OffsetInRoot = offsetInRoot;
                RotationInRoot = rotationInRoot;
                HalfExtents = halfExtents;
            }

            /// <summary>The game's own structure, the overlay's mount point.</summary>
            internal Structure Structure { get; }
            /// <summary>
            /// Read once through SafeName at capture and reused in log lines, the verdict text and
            /// the overlay.
            /// </summary>
            internal string Name { get; }

            /// <summary>The annex's own StructureLogic - the object whose <c>_CheckValidFootprint</c> is asked.</summary>
            internal StructureLogic Logic { get; }

            /// <summary>The annex's own footprint collider, the first argument the game's rule is asked with.</summary>
            internal BoxCollider Footprint { get; }

            /// <summary>Box centre in the ROOT's local space.</summary>
            internal Vector3 OffsetInRoot { get; }
            /// <summary>
            /// The box's rotation relative to the root, combined with the candidate rotation at
            /// each pose.
            /// </summary>
            internal Quaternion RotationInRoot { get; }
            /// <summary>
            /// Half extents in world units as measured at capture, already including the
            /// footprint's scale.
            /// </summary>
            internal Vector3 HalfExtents { get; }

            /// <summary>Written once per frame by the sweep, read by the verdict and the overlay.</summary>
            internal bool BlockedThisFrame { get; set; }

            /// <summary>What the game's own rule refused, from the same call that decided it.</summary>
            internal string ObstacleThisFrame { get; set; }
        }

        // ---- Fields -----------------------------------------------------------------------------------------

        private const int GhostResolveRetryInterval = 5;

        /// <summary>
        /// Every non-exempt structure volume in the tested building.
        /// </summary>
        private static readonly List<Annex> Annexes = new List<Annex>();

        /// <summary>
        /// Reused for each pose's query result: non-exempt colliders that are not part of the ghost.
        /// </summary>
        private static readonly List<Collider> Candidates = new List<Collider>();

        /// <summary>One-element array handed to the game's footprint rule - see <see cref="FindRefused"/>.</summary>
        private static readonly Collider[] SingleCandidate = new Collider[1];

        /// <summary>
        /// Null-safe name for formatted strings - reading the name of a stale IL2CPP object throws.
        /// </summary>
        private static string SafeName(UnityEngine.Object obj)
        {
            try
            {
                return obj != null ? obj.name : "<null>";
            }
            catch (Exception ex)
            {
                return "<threw: " + ex.Message + ">";
            }
        }
        /// <summary>
        /// Captured once from <c>PlacementTool.footprintCheckMask</c> before any ghost is parented.
        /// </summary>
        private static int _maskValue;

        /// <summary>True once <see cref="_maskValue"/> holds a real mask (it can legitimately be 0, so it cannot double as the valid flag).</summary>
        private static bool _maskCaptured;

        /// <summary>Set by the validation postfix if it throws mid-pass; stops one bad move spamming the log.</summary>
        private static bool _failureLogged;

        /// <summary>One-shot guard for the delegation-unavailable warning.</summary>
        private static bool _delegationFailureLogged;

        /// <summary>One-shot guard for the overlay's failure warning.</summary>
        private static bool _overlayFailureLogged;

        /// <summary>Empty ignore list handed to the game's footprint rule.</summary>
        private static Il2CppSystem.Collections.Generic.ICollection<Collider> _ignoreCollection;

        /// <summary>True once a verdict has been recorded, so the first one is always reported.</summary>
        private static bool _verdictSeen;

        /// <summary>
        /// The last reported verdict text, compared against each new one to detect a change.
        /// </summary>
        private static string _verdictText;

        /// <summary>
        /// The obstacle the last "Blocked by " warning named, and its one-shot warning guard. Edge
        /// detection on the refusing obstacle means a refusal is ANNOUNCED once rather than every frame.
        /// </summary>
        private static string _notifiedObstacleName;

        private static bool _notifyFailureLogged;

        /// <summary>
        /// The ghost's StructureLogic, and its native pointer for the cheap comparison. Pointer, not
        /// reference equality: IL2CPP wrapper references are not guaranteed stable.
        /// </summary>
        private static StructureLogic _ghostLogic;

        private static IntPtr _ghostLogicPointer;

        /// <summary>The ghost's GameObject - excluded from the hit set.</summary>
        private static GameObject _ghostPreview;

        /// <summary>
        /// Calls left before the next attempt to resolve the ghost; zero means try on the next
        /// call.
        /// </summary>
        private static int _ghostResolveCountdown;
    }
}
