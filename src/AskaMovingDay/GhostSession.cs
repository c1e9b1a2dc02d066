/*
 * Runs one move as a ghost placement inside the game's own PlayerBuilder. Begin checks the
 * session, captures the target's colliders and yaw, turns off terraforming fields, puts the
 * target's template (or the carrier template for a natural object) on the builder and starts
 * building. While the session is live, Tick runs each frame to settle build-mode exits the game
 * reports and to write, then check, the opening rotation. End or Abandon tears the session down.
 * All state is static, so only one session can exist at a time, and every teardown path goes
 * through ClearExemptColliders, which reverts ignore-list injections, resets shell validation,
 * restores the seeded rotation and puts back the terraforming flag.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;
using Il2CppInterop.Runtime;
using SSSGame;
using AskaShared.Game;

namespace AskaMovingDay
{
    /// <summary>
    /// Puts the game's own placement machinery into "ghost" mode for one move:
    /// the build mode the BUILD MENU opens, except that the machinery places and
    /// validates a copy of the TARGET's template instead of whatever the player
    /// currently has selected in hand.
    ///
    /// Everything here fails soft: on any unexpected state the ghost simply never
    /// goes live.
    /// </summary>
    internal static class GhostSession
    {
        /// <summary>
        /// The name of the template a natural object's move is placed as.
        /// </summary>
        private const string NaturalCarrierAsset = "Item_Markers_GenericMarker";

        /// <summary>
        /// Cached carrier template. FindNaturalCarrier sets it once a match is found, and it is
        /// then reused by later sessions; no teardown path clears it.
        /// </summary>
        private static StructureTemplate _naturalCarrier;

        /// <summary>
        /// The builder the live session drives. It is null whenever no session is live, and End and
        /// Abandon clear it before doing their own cleanup.
        /// </summary>
        private static PlayerBuilder _builder;
        /// <summary>
        /// True from just before the template is applied in Begin until End or Abandon; most
        /// queries below return nothing while it is false.
        /// </summary>
        private static bool _live;
        /// <summary>
        /// True while the template setter and _StartBuilding run, so Tick and IsOurBuilder ignore
        /// the builder while the game is still entering build mode.
        /// </summary>
        private static bool _starting;
        /// <summary>
        /// Re-entrancy guard for End; NoteBuildModeExitPending also ignores exits reported while
        /// End is tearing the session down.
        /// </summary>
        private static bool _ending;
        /// <summary>
        /// Set once the game itself has left build mode, so End does not call _EndBuilding a second
        /// time.
        /// </summary>
        private static bool _gameLeftBuildMode;
        private static bool _exitPending;
        /// <summary>
        /// Frame on which the exit was reported; the int.MinValue sentinel means none.
        /// ResolvePendingExit acts only on a later frame.
        /// </summary>
        private static int _exitPendingFrame = int.MinValue;
        /// <summary>
        /// Shared empty array, so _exempt is never null and loops over it need no null check.
        /// </summary>
        private static readonly Collider[] NoColliders = new Collider[0];
        private static Collider[] _exempt = NoColliders;

        // Native identities (Pointer) of the colliders currently exempt.
        private static readonly System.Collections.Generic.HashSet<IntPtr> _exemptPointers =
            new System.Collections.Generic.HashSet<IntPtr>();

        // An ignore-list addition that has not been reverted yet.
        private sealed class PendingInjection
        {
            /// <summary>
            /// Keeps the exact collection each list was added to, so ReleaseInjections can revert
            /// entries into the right collection even when the caller never called
            /// RemoveExemptColliders.
            /// </summary>
            public PendingInjection(Il2CppSystem.Collections.Generic.ICollection<Collider> collection, List<Collider> added)
            {
                Collection = collection;
                Added = added;
            }
            public Il2CppSystem.Collections.Generic.ICollection<Collider> Collection { get; }
            public List<Collider> Added { get; }
        }

        /// <summary>
        /// Outstanding injections in the order they were made. RemoveExemptColliders drops the
        /// matching record, and ReleaseInjections reverts whatever is left at teardown.
        /// </summary>
        private static readonly List<PendingInjection> _pendingInjections = new List<PendingInjection>();

        // One warning per failure KIND per session.
        private static bool _injectionFailureLogged;
        /// <summary>
        /// Both warning flags are reset by ReleaseInjections, so each warning can appear once per
        /// session.
        /// </summary>
        private static bool _injectionCapLogged;

        // A counter rising past this means entries are leaking; the cap bounds a
        // leak's worst case and a warning says so once.
        private const int MaxPendingInjections = 32;

        // The yaw the ghost's opening build envelope is put at - the move target's own.
        private static float _seedYaw;
        /// <summary>
        /// True once a yaw is known for this session; ApplyRotationSeed does nothing without it.
        /// </summary>
        private static bool _haveSeedYaw;
        /// <summary>
        /// Set once the seed has been written or given up on, so ApplyRotationSeed runs its body at
        /// most once per session.
        /// </summary>
        private static bool _seedApplied;
        /// <summary>
        /// Counts Tick frames spent waiting for a readable anchor tool; MaxSeedWaitFrames bounds
        /// the wait.
        /// </summary>
        private static int _seedWaitFrames;
        private const int MaxSeedWaitFrames = 30;

        // The value written for that seed, re-read one frame later (see
        // VerifyRotationSeed).
        private static float _seedWritten;

        // Set by ApplyRotationSeed and consumed one frame later; ResetRotationSeed
        // clears it.
        private static bool _seedVerifyPending;

        // The abort-path restore target and the exact tool the seed was written to.
        // Null whenever no seed is in force; every restore path clears them.
        private static AnchorPointPlacementTool _seededTool;
        /// <summary>
        /// _angle as it was before the seed overwrote it; RestoreRotationSeed writes it back.
        /// </summary>
        private static float _priorAngle;
        private static AnchorPointPlacement _seededPlacement;
        /// <summary>
        /// The placement rotation before the seed replaced its yaw.
        /// </summary>
        private static Quaternion _priorPlacementRotation;

        // The builder whose public debugNoTerraformingFields flag the ghost session set
        // to true, and what it was before.
        private static PlayerBuilder _terraformBuilder;
        /// <summary>
        /// Distinguishes "flag was saved" from "saved value is false", so a failed suppression is
        /// never undone with a stale value.
        /// </summary>
        private static bool _terraformFlagSet;
        private static bool _savedTerraformFlag;

        // How close, in degrees, the re-read _angle must be to the value written for
        // the seed to count as held.
        private const float SeedDriftTolerance = 1f;

        // True from a successful Begin() until End() is called by the tool side.
        internal static bool IsLive => _live;

        /// <summary>
        /// Starts a ghost placement session for <paramref name="session"/>.
        /// Returns true when the game is now showing the move target instead of
        /// whatever the player had selected.
        /// </summary>
        internal static bool Begin(MoveSession session)
        {
            // End restores and clears all shared state, so the new session starts from the fresh
            // state instead of stacking on the old one.
            if (_live)
            {
                // A previous session never ended. End it cleanly rather than stack.
                Plugin.Log.LogWarning("[MovingDay] a ghost placement session was already live - ending it before starting another.");
                End();
            }
            // Cleared here so a value left from an earlier session cannot make this session's End
            // skip EndBuilding.
            _gameLeftBuildMode = false;

            if (session == null) return false;

            // A natural object needs no Structure target, because its template comes from
            // FindNaturalCarrier.
            bool natural = session.Kind == MoveTargetKind.NaturalObject;
            Structure target = session.Target;
            if (!natural && target == null)
            {
                Plugin.Log.LogWarning("[MovingDay] the move target is gone - ghost placement cannot start.");
                return false;
            }

            StructureTemplate template;
            try
            {
                // A natural object is placed as the carrier marker - the same
                // template every time.
                template = natural ? FindNaturalCarrier() : target.Template;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"[MovingDay] reading the move target's template threw: {e}");
                return false;
            }
            // For a natural object this is null when no loaded template carries the carrier name.
            if (template == null)
            {
                Plugin.Log.LogWarning("[MovingDay] the move target has no build template - ghost placement cannot start.");
                return false;
            }

            PlayerBuilder builder = ResolveBuilder();
            if (builder == null) return false;

            try
            {
                // Only an idle builder is taken over. Any other state returns false before any
                // session state has been changed.
                if (builder.CurrentState != PlayerBuilder.State.Default)
                {
                    // The builder is busy with its own placement. Leave it alone.
                    return false;
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"[MovingDay] reading the player builder's state threw: {e}");
                return false;
            }

            // The colliders this session must ignore.
            CaptureExemptColliders(session);
            if (!natural)
            {
                // Shell validation is captured for structures only; natural objects skip it.
                ShellValidation.CaptureAtGhostStart(target);
            }

            // The yaw the ghost opens at.
            if (natural)
            {
                CaptureNaturalRotationSeed();
            }
            else
            {
                CaptureRotationSeed(target);
            }

            // The session is marked live before the template is applied, so IsExemptCollider
            // already answers for collision tests the game runs while entering build mode.
            // _starting keeps Tick and IsOurBuilder out until start-up is done.
            _builder = builder;
            _live = true;
            _starting = true;

            // Saved and set before build mode starts; ClearExemptColliders puts the flag back on
            // every teardown path.
            SuppressTerraformingFields(builder);
            EnsureLastStructureTemplate(template, builder);

            try
            {
                // The template setter can change the builder's state by itself, which is why the
                // state is read again right after it.
                builder.StructureTemplate = template;
                PlayerBuilder.State startState = builder.CurrentState;
                // If the setter already moved the builder to Building, _StartBuilding is not
                // called a second time.
                if (startState != PlayerBuilder.State.Building)
                {
                    if (startState == PlayerBuilder.State.Default)
                    {
                        builder._StartBuilding();
                    }
                    else
                    {
                        // Any state other than Default or Building is left alone here; the check
                        // after start-up then abandons the session.
                        Plugin.Log.LogWarning(
                            $"[MovingDay] the template setter left the player builder in state {startState} - not calling _StartBuilding() on top of it.");
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"[MovingDay] starting the game's placement session threw: {e}");
                // _starting is cleared before Abandon so no later read sees a half-started
                // session.
                _starting = false;
                Abandon(builder);
                return false;
            }
            _starting = false;

            PlayerBuilder.State afterStart;
            try
            {
                afterStart = builder.CurrentState;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"[MovingDay] re-reading the player builder's state threw: {e}");
                Abandon(builder);
                return false;
            }

            // Any result other than Building, including Default when _StartBuilding did nothing,
            // unwinds the session through Abandon.
            if (afterStart != PlayerBuilder.State.Building)
            {
                Plugin.Log.LogWarning(
                    $"[MovingDay] _StartBuilding() left the player builder in state {afterStart}, expected PLACEMENT - ghost placement did not start.");
                Abandon(builder);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Ends the placement session if one is live. Idempotent. The guard below
        /// refuses an overlapping call.
        /// </summary>
        internal static void End()
        {
            // Ending build mode can make the game call back into this class; while _ending is set
            // those calls return at once instead of recursing.
            if (_ending) return;
            _ending = true;
            try
            {
                // Captured before the flags are cleared, because it decides below whether
                // _EndBuilding is still needed.
                bool exitHandled = _gameLeftBuildMode;
                _gameLeftBuildMode = false;
                _exitPending = false;
                _exitPendingFrame = int.MinValue;

                // Even with no live session the exempt state is cleared, so End is safe to call at
                // any time and more than once.
                if (!_live)
                {
                    _builder = null;
                    _starting = false;
                    ClearExemptColliders();
                    return;
                }

                _live = false;
                _starting = false;
                PlayerBuilder builder = _builder;
                _builder = null;
                ClearExemptColliders();

                // When the game already left build mode, _EndBuilding is skipped. The
                // input-context repair runs in both cases.
                if (!exitHandled) EndBuilding(builder);
                RepairLeakedInputContext(builder);
            }
            finally { _ending = false; }
        }

        // The game can leave build mode on its own. Note it, and let the next
        // frame decide whether the builder is still building.
        internal static void NoteBuildModeExitPending()
        {
            // Exits reported while End is running come from End's own _EndBuilding and are
            // ignored.
            if (_ending) return;
            _exitPending = true;
            _exitPendingFrame = Time.frameCount;
        }

        private static void ResolvePendingExit()
        {
            // For example, an exit noted on frame 100 is ignored by a Tick on frame 100 and
            // settled on frame 101 by re-reading the builder's state.
            if (!_exitPending || Time.frameCount <= _exitPendingFrame) return;
            _exitPending = false;

            PlayerBuilder.State state;
            try
            {
                PlayerBuilder b = _builder;
                // A missing builder counts as Default, so the move ends.
                state = b == null ? PlayerBuilder.State.Default : b.CurrentState;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning(
                    $"[MovingDay] the player builder's state could not be read after the game left build mode, so the move ends: {e.Message}");
                _gameLeftBuildMode = true;
                MovingDayTool.OnBuildModeExited();
                return;
            }

            // Back in Building a frame later means the exit was transient, and the session carries
            // on.
            if (state == PlayerBuilder.State.Building) return; // still alive (transient)
            _gameLeftBuildMode = true;
            MovingDayTool.OnBuildModeExited();
        }

        /// <summary>
        /// Runs every frame while the session is live: resolves a pending
        /// build-mode exit, then checks and applies the rotation seed.
        /// Cannot throw into the game.
        /// </summary>
        internal static void Tick()
        {
            // No per-frame work runs while Begin is still starting the builder.
            if (!_live || _starting) return;
            try
            {
                ResolvePendingExit();
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"[MovingDay] resolving the game's build-mode exit threw: {e}");
            }
            // _live is read again because the exit path above hands control to MovingDayTool,
            // after which the session may no longer be live.
            if (!_live) return;
            try
            {
                // Verify runs before Apply, so the check sees the value Apply wrote on the
                // previous Tick, one frame later.
                VerifyRotationSeed();
                ApplyRotationSeed();
            }
            catch (Exception e)
            {
                // Marking the seed applied after a throw stops it from being retried and failing
                // again every frame.
                _seedApplied = true;
                _seedVerifyPending = false;
                Plugin.Log.LogError($"[MovingDay] seeding the ghost's opening rotation threw - the ghost keeps the game's own rotation: {e}");
            }
        }

        /// <summary>
        /// Read the move target's own yaw. Captured once per session, in Begin().
        /// </summary>
        private static void CaptureRotationSeed(Structure target)
        {
            try
            {
                // Unity's eulerAngles.y lies in [0, 360), and that value is written straight into
                // the tool's _angle.
                _seedYaw = target.transform.eulerAngles.y;
                _haveSeedYaw = true;
            }
            catch (Exception e)
            {
                _haveSeedYaw = false;
                Plugin.Log.LogWarning(
                    $"[MovingDay] the move target's yaw could not be read, so the ghost opens at the game's own rotation: {e.Message}");
            }
        }

        // A natural object opens at yaw zero.
        private static void CaptureNaturalRotationSeed()
        {
            _haveSeedYaw = true;
            _seedYaw = 0f;
        }

        /// <summary>
        /// Takes the rotation the anchor tool has gathered since the seed was applied,
        /// resets the tool to zero and returns the taken angle. Zero when nothing is seeded.
        /// </summary>
        internal static float TakeRotationInput()
        {
            // Returns zero until the seed has been applied, so rotation gathered before the seed
            // is never taken.
            AnchorPointPlacementTool anchor = _live && _seedApplied && _builder != null ? ResolveAnchorTool(_builder) : null;
            if (anchor == null) return 0f;

            // DeltaAngle brings the angle into (-180, 180]; for example _angle 350 is returned as
            // -10.
            float taken = Mathf.DeltaAngle(0f, anchor._angle);
            // Resetting _angle and the placement yaw to zero means the next call returns only the
            // rotation gathered since this one.
            anchor._angle = 0f;

            AnchorPointPlacement placement = anchor._pointPlacement;
            if (placement != null)
            {
                Vector3 euler = placement.rotation.eulerAngles;
                // Only the yaw is zeroed; pitch and roll are kept.
                placement.rotation = Quaternion.Euler(euler.x, 0f, euler.z);
            }
            return taken;
        }

        /// <summary>The carrier template for natural objects, looked up by name once.</summary>
        private static StructureTemplate FindNaturalCarrier()
        {
            if (_naturalCarrier != null) return _naturalCarrier;
            // The scan runs to the end, so if several templates share the name, the last one found
            // is kept. A miss caches nothing and is scanned again on the next call.
            foreach (StructureTemplate candidate in Resources.FindObjectsOfTypeAll<StructureTemplate>())
            {
                if (candidate != null && candidate.name == NaturalCarrierAsset)
                {
                    _naturalCarrier = candidate;
                }
            }
            return _naturalCarrier;
        }

        private static void ApplyRotationSeed()
        {
            // Returns at once after the seed has been written or abandoned, and when no yaw was
            // captured.
            if (_seedApplied || !_haveSeedYaw) return;
            PlayerBuilder builder = _builder;
            AnchorPointPlacementTool anchor = builder == null ? null : ResolveAnchorTool(builder);
            if (anchor == null)
            {
                // The tool may not be readable on the first build-mode frame yet;
                // retry for a bounded span.
                if (++_seedWaitFrames < MaxSeedWaitFrames) return;
                _seedApplied = true;
                Plugin.Log.LogWarning(
                    $"[MovingDay] no AnchorPointPlacementTool was readable within {MaxSeedWaitFrames} frames of the ghost opening - it keeps the game's own rotation.");
                return;
            }
            _seedApplied = true;

            float seed = _seedYaw;
            // The prior angle and the tool are recorded before the write, so RestoreRotationSeed
            // can put back exactly what this write displaced.
            _priorAngle = anchor._angle;
            _seededTool = anchor;
            anchor._angle = seed;

            // The tool's own placement rotation as well.
            AnchorPointPlacement placement = anchor._pointPlacement;
            if (placement != null)
            {
                Vector3 euler = placement.rotation.eulerAngles;
                // Only the yaw is replaced by the seed; the placement keeps its pitch and roll.
                _priorPlacementRotation = placement.rotation;
                _seededPlacement = placement;
                placement.rotation = Quaternion.Euler(euler.x, seed, euler.z);
            }
            _seedWritten = seed;
            // Arms VerifyRotationSeed for the next Tick.
            _seedVerifyPending = true;
        }

        // One frame later: say whether the opening angle actually held.
        private static void VerifyRotationSeed()
        {
            if (!_seedVerifyPending) return;
            _seedVerifyPending = false;
            PlayerBuilder builder = _builder;
            AnchorPointPlacementTool anchor = builder == null ? null : ResolveAnchorTool(builder);
            if (anchor == null)
            {
                Plugin.Log.LogWarning(
                    "[MovingDay] the seeded ghost rotation could not be checked - the placement tool was no longer readable a frame later.");
                return;
            }
            float now = anchor._angle;
            // DeltaAngle handles wrap-around. A seed of 359.5 read back as 0.2 gives a drift of
            // 0.7, which counts as held; 350 read back as 10 gives 20, which is logged.
            float drift = Mathf.Abs(Mathf.DeltaAngle(_seedWritten, now));
            if (drift <= SeedDriftTolerance) return;
            Plugin.Log.LogWarning(
                $"[MovingDay] the seeded ghost rotation did NOT hold: _angle was set to {_seedWritten:F2} and reads {now:F2} one frame later ({drift:F2} degrees off). " +
                "The game's placement reset happens later than the ghost's first live frame, so the seed needs to be applied later still.");
        }


        /// <summary>
        /// The builder's placement tool as an AnchorPointPlacementTool, or null.
        /// </summary>
        private static AnchorPointPlacementTool ResolveAnchorTool(PlayerBuilder builder)
        {
            PlacementTool tool = builder._placementTool;
            // TryCast gives null when the tool is some other placement tool type.
            return tool == null ? null : tool.TryCast<AnchorPointPlacementTool>();
        }

        /// <summary>
        /// Seeds the builder's LastStructureTemplate with the ghost's template
        /// before build mode starts.
        /// </summary>
        private static void EnsureLastStructureTemplate(StructureTemplate template, PlayerBuilder builder)
        {
            try
            {
                if (builder == null || template == null) return;
                StructureTemplate lastTemplate = ((StructureBuilder)builder).LastStructureTemplate;
                // Compares the native objects rather than the managed wrappers; when the template
                // is already set, nothing is written.
                if (lastTemplate != null
                    && lastTemplate.Pointer == template.Pointer)
                {
                    return;
                }
                ((StructureBuilder)builder).LastStructureTemplate = template;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning(
                    $"[MovingDay] seeding LastStructureTemplate threw and was skipped - the move is unaffected: {e}");
            }
        }

        /// <summary>Session-scoped back to the fresh seedable state. Called from
        /// ClearExemptColliders, which every teardown path already passes through.</summary>
        private static void ResetRotationSeed()
        {
            // Restore runs first, while the seeded tool and placement are still recorded; the
            // other fields are then zeroed for the next session.
            RestoreRotationSeed();
            _seedYaw = 0f;
            _haveSeedYaw = false;
            _seedApplied = false;
            _seedWaitFrames = 0;
            _seedWritten = 0f;
            _seedVerifyPending = false;
        }

        /// <summary>Puts back exactly what the seed displaced.</summary>
        private static void RestoreRotationSeed()
        {
            AnchorPointPlacementTool anchor = _seededTool;
            AnchorPointPlacement placement = _seededPlacement;
            // The records are cleared before writing, so a throw below still leaves no seed
            // recorded and a second call does nothing.
            _seededTool = null;
            _seededPlacement = null;
            if (anchor == null && placement == null) return;
            try
            {
                if (anchor != null) anchor._angle = _priorAngle;
                if (placement != null) placement.rotation = _priorPlacementRotation;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning(
                    $"[MovingDay] the build tool's own rotation could not be put back after the move, so build mode may open at the moved structure's angle: {e.Message}");
            }
        }

        /// <summary>
        /// Saves and, while the ghost session is live, sets PlayerBuilder's public
        /// debugNoTerraformingFields. Fail-soft.
        /// </summary>
        private static void SuppressTerraformingFields(PlayerBuilder builder)
        {
            if (builder == null) return;
            try
            {
                // The current value is saved before it is overwritten, so the restore returns the
                // builder to what Begin saw.
                _savedTerraformFlag = builder.debugNoTerraformingFields;
                _terraformBuilder = builder;
                _terraformFlagSet = true;
                builder.debugNoTerraformingFields = true;
            }
            catch (Exception e)
            {
                _terraformFlagSet = false;
                _terraformBuilder = null;
                Plugin.Log.LogWarning(
                    $"[MovingDay] could not set PlayerBuilder.debugNoTerraformingFields, so moving a large terraforming-point structure may crash the game on placement: {e.Message}");
            }
        }

        /// <summary>Put the public flag back to exactly what Begin() observed.</summary>
        private static void RestoreTerraformingFields()
        {
            PlayerBuilder builder = _terraformBuilder;
            bool haveFlag = _terraformFlagSet;
            bool saved = _savedTerraformFlag;
            // Cleared before the write, so this runs once per suppression even if the write
            // throws.
            _terraformBuilder = null;
            _terraformFlagSet = false;
            if (!haveFlag) return;
            try
            {
                if (builder != null) builder.debugNoTerraformingFields = saved;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning(
                    $"[MovingDay] restoring PlayerBuilder.debugNoTerraformingFields threw, so it may be left suppressed: {e.Message}");
            }
        }

        /// <summary>True when <paramref name="builder"/> is the one the live ghost
        /// session drives.</summary>
        internal static bool IsOurBuilder(PlayerBuilder builder)
        {
            // False while Begin is still starting the builder, even though _builder is already
            // set.
            if (!_live || _starting) return false;
            if (builder == null || _builder == null) return false;
            if (MovingDayTool.ActiveSession == null) return false;
            try
            {
                // Native pointers decide identity, so two wrapper objects for one builder still
                // match.
                return builder.Pointer == _builder.Pointer;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"[MovingDay] comparing the player builder identity threw: {e}");
                return false;
            }
        }

        /// <summary>True when <paramref name="collider"/> belongs to the structure being moved.
        /// Called on every collision-test sample - it must never throw into the game.</summary>
        internal static bool IsExemptCollider(Collider collider)
        {
            if (!_live) return false;
            if (_exemptPointers.Count == 0 || collider == null) return false;
            if (MovingDayTool.ActiveSession == null) return false;
            try
            {
                // A lookup of the collider's native pointer in the set built by
                // CaptureExemptColliders.
                return _exemptPointers.Contains(collider.Pointer);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"[MovingDay] reading a collider's native identity threw, so it is treated as belonging to the structure being moved: {e}");
                // When the pointer cannot be read, the collider counts as exempt.
                return true;
            }
        }

        /// <summary>
        /// The ghost's current preview data. Null when no session is live.
        /// </summary>
        internal static StructurePreviewData GhostPreviewData
        {
            get
            {
                if (!_live) return null;
                try
                {
                    PlayerBuilder b = _builder;
                    // Any exception reading the preview data yields null.
                    return b == null ? null : b.previewData;
                }
                catch { return null; }
            }
        }

        /// <summary>
        /// The pivot pose of the game's current build placement.
        /// </summary>
        internal static bool TryGetCandidatePose(out Vector3 position, out Quaternion rotation)
        {
            position = Vector3.zero;
            rotation = Quaternion.identity;
            if (!_live) return false;
            try
            {
                PlayerBuilder b = _builder;
                if (b == null) return false;
                // The cast reaches the BuildPlacement member declared on StructureBuilder.
                Placement placement = ((StructureBuilder)b).BuildPlacement;
                if (placement == null) return false;
                position = placement.GetPivotPosition();
                rotation = placement.GetPivotRotation();
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// The validity of the game's current build placement.
        /// </summary>
        internal static bool TryGetCandidateValidity(out PlacementValidity validity)
        {
            validity = default;
            // Gives false when no session is live, no builder is set or the game has no current
            // placement.
            Placement placement = _live && _builder != null ? ((StructureBuilder)_builder).BuildPlacement : null;
            if (placement == null) return false;
            validity = placement.Validity;
            return true;
        }

        /// <summary>
        /// The gameObject of the builder's current NodeStructurePreviewData.
        /// </summary>
        internal static GameObject GhostPreviewInstance
        {
            get
            {
                if (!_live || _builder == null) return null;
                // Null when the preview data is not a NodeStructurePreviewData or has no instance.
                return _builder.previewData?.TryCast<NodeStructurePreviewData>()?.previewInstance;
            }
        }

        /// <summary>The validation material of the builder's placement tool, when it is
        /// a ValidationPlacementTool.</summary>
        internal static Material GhostValidationMaterial
        {
            get
            {
                if (!_live) return null;
                try
                {
                    PlayerBuilder b = _builder;
                    PlacementTool tool = b == null ? null : b._placementTool;
                    if (tool == null) return null;
                    ValidationPlacementTool vpt = tool.TryCast<ValidationPlacementTool>();
                    return vpt == null ? null : vpt.validationMaterial;
                }
                catch { return null; }
            }
        }

        /// <summary>
        /// Adds the move target's colliders to a footprint ignore list and records
        /// what was added, so it can be reverted.
        /// Fails soft: returns null when there is no session, nothing to exempt, or
        /// nothing was added.
        /// </summary>
        internal static List<Collider> AddExemptColliders(
            Il2CppSystem.Collections.Generic.ICollection<Collider> toIgnore)
        {
            if (!_live || _exempt.Length == 0 || toIgnore == null) return null;
            if (MovingDayTool.ActiveSession == null) return null;
            // Once 32 records are outstanding, further calls add nothing and return null; the cap
            // warning is logged once per session.
            if (_pendingInjections.Count >= MaxPendingInjections)
            {
                if (!_injectionCapLogged)
                {
                    _injectionCapLogged = true;
                    Plugin.Log.LogWarning(
                        $"[MovingDay] {MaxPendingInjections} footprint ignore-list injections are still outstanding, so the matching cleanup is not running - " +
                        "no more will be made. The per-collider exemption still applies.");
                }
                return null;
            }
            List<Collider> added = null;
            try
            {
                for (int i = 0; i < _exempt.Length; i++)
                {
                    Collider collider = _exempt[i];
                    if (collider == null) continue;
                    // Colliders the collection already held are left out of the list, so reverting
                    // never removes an entry this class did not add.
                    if (toIgnore.Contains(collider)) continue; // already ignored - do not revert it later
                    toIgnore.Add(collider);
                    (added ?? (added = new List<Collider>(_exempt.Length))).Add(collider);
                }
            }
            catch (Exception e)
            {
                // Logged once per session.
                if (!_injectionFailureLogged)
                {
                    _injectionFailureLogged = true;
                    Plugin.Log.LogWarning(
                        $"[MovingDay] adding the move target's colliders to the footprint ignore list failed ({e.Message}) - the per-collider exemption still applies.");
                }
            }
            // Additions made before a throw are still recorded, so they are reverted later.
            if (added != null)
            {
                _pendingInjections.Add(new PendingInjection(toIgnore, added));
            }
            return added;
        }

        /// <summary>Reverts <see cref="AddExemptColliders"/> for exactly the ids it added.</summary>
        internal static void RemoveExemptColliders(
            Il2CppSystem.Collections.Generic.ICollection<Collider> toIgnore, List<Collider> added)
        {
            // A null or empty list from AddExemptColliders makes this a no-op.
            if (added == null || added.Count == 0) return;
            // Remove the newest matching record.
            for (int i = _pendingInjections.Count - 1; i >= 0; i--)
            {
                // Matched by list reference, the newest record first, so each returned list
                // removes only its own record.
                if (ReferenceEquals(_pendingInjections[i].Added, added))
                {
                    _pendingInjections.RemoveAt(i);
                    break;
                }
            }
            // Removal from the collection goes ahead even when no matching record was found.
            RemoveInjected(toIgnore, added);
        }

        private static void RemoveInjected(
            Il2CppSystem.Collections.Generic.ICollection<Collider> toIgnore, List<Collider> added)
        {
            if (toIgnore == null || added == null) return;
            try
            {
                for (int i = 0; i < added.Count; i++)
                {
                    Collider collider = added[i];
                    if (collider != null) toIgnore.Remove(collider);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"[MovingDay] removing the move target's colliders from a footprint ignore list threw: {e}");
            }
        }

        /// <summary>Session-teardown backstop: any addition still outstanding is
        /// reverted so the move's colliders do not leak into an ignore list past
        /// the session.</summary>
        private static void ReleaseInjections()
        {
            // Each leftover record is reverted against the collection it was made on.
            if (_pendingInjections.Count > 0)
            {
                Plugin.Log.LogWarning(
                    $"[MovingDay] {_pendingInjections.Count} footprint ignore-list injection(s) outlived their validation call - removing them on teardown.");
                for (int i = 0; i < _pendingInjections.Count; i++)
                    RemoveInjected(_pendingInjections[i].Collection, _pendingInjections[i].Added);
                _pendingInjections.Clear();
            }
            // Warn once per session, not once per lifetime.
            _injectionFailureLogged = false;
            _injectionCapLogged = false;
        }

        /// <summary>Unwinds a session the game refused to enter so the builder is not left
        /// with our template applied.</summary>
        private static void Abandon(PlayerBuilder builder)
        {
            // Unlike End, this always calls _EndBuilding, because the game did not report leaving
            // build mode during a failed start.
            _live = false;
            _starting = false;
            _builder = null;
            ClearExemptColliders();
            EndBuilding(builder);
            RepairLeakedInputContext(builder);
        }

        /// <summary>
        /// Removes the builder's building input context from its InputManager when it
        /// is still registered after the ghost session ended.
        /// Remove-only, guarded by HasContext, fail-soft, cannot throw.
        /// </summary>
        private static void RepairLeakedInputContext(PlayerBuilder builder)
        {
            if (builder == null) return;
            try
            {
                // Only the PlayerBuilder_NewController subtype carries the buildingContext this
                // checks.
                PlayerBuilder_NewController controller = builder.TryCast<PlayerBuilder_NewController>();
                if (controller == null) return;
                InputContext.Context leaked = controller.buildingContext;
                if (leaked == null) return;
                InputManager inputManager = builder._inputManager;
                if (inputManager == null) return;
                // Removes the context only when it is still registered.
                if (!inputManager.HasContext(leaked)) return;
                inputManager.RemoveContext(leaked);
                Plugin.Log.LogWarning(
                    $"[MovingDay] the game's building input context ('{leaked.name}') was still on the input stack after the ghost session ended - removed it. Left in place it silently kills the menu shortcut keys ('b', Esc, inventory, map) until the game is restarted.");
            }
            catch (Exception e)
            {
                Plugin.Log.LogError(
                    $"[MovingDay] checking the input context stack after the ghost session threw: {e}");
            }
        }

        private static void EndBuilding(PlayerBuilder builder)
        {
            if (builder == null) return;
            try
            {
                // A builder already in Default has nothing to end.
                if (builder.CurrentState == PlayerBuilder.State.Default) return;
                builder._EndBuilding();
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"[MovingDay] ending the game's placement session threw: {e}");
            }
        }

        private static void CaptureExemptColliders(MoveSession session)
        {
            // Clearing first drops any prior session's pointers and undoes its seed and
            // terraforming changes before new colliders are captured.
            ClearExemptColliders();
            System.Collections.Generic.IReadOnlyList<Collider> source = session.TargetColliders;
            if (source == null || source.Count == 0) return;

            List<Collider> copy = new List<Collider>(source.Count);
            for (int i = 0; i < source.Count; i++)
            {
                Collider collider = source[i];
                if (collider == null) continue;
                try
                {
                    // The pointer is read first; if reading it throws, the collider goes into
                    // neither the set nor the array.
                    _exemptPointers.Add(collider.Pointer);
                    copy.Add(collider);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogError($"[MovingDay] reading a move-target collider's native identity threw: {e}");
                }
            }
            // Falls back to the shared empty array when no collider could be captured.
            _exempt = copy.Count == 0 ? NoColliders : copy.ToArray();
        }

        private static void ClearExemptColliders()
        {
            // Outstanding injections are reverted while _exempt still reflects this session,
            // before the rest of the state is reset.
            ReleaseInjections();
            _exempt = NoColliders;
            _exemptPointers.Clear();
            ShellValidation.Reset();
            ResetRotationSeed();
            RestoreTerraformingFields();
        }

        /// <summary>The local player's PlayerBuilder, falling back to any in the
        /// scene. Null-safe.</summary>
        internal static PlayerBuilder ResolveBuilder()
        {
            try
            {
                // Prefer the local player's own hierarchy.
                Character localChar = LocalPlayerTool.LocalCharacter;
                if (localChar != null)
                {
                    // Passing true also searches inactive children of the local character.
                    PlayerBuilder b = localChar.GetComponentInChildren<PlayerBuilder>(true);
                    if (b != null) return b;
                    b = localChar.GetComponentInParent<PlayerBuilder>();
                    if (b != null) return b;
                }
                // Fallback when the local character has no builder in its children or parents: the
                // first PlayerBuilder Unity finds in the scene.
                PlayerBuilder any = UnityEngine.Object.FindObjectOfType<PlayerBuilder>();
                if (any == null) Plugin.Log.LogWarning("[MovingDay] no PlayerBuilder could be found - ghost placement cannot start.");
                return any;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"[MovingDay] resolving the player builder threw: {e}");
                return null;
            }
        }
    }
}
