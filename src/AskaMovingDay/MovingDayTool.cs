/*
 * Runs one move at a time of a picked structure or natural object, as a static state machine
 * driven from Update. Each frame the ghost and natural previews tick, then PollInput acts on
 * deferred flags in a fixed priority (loss, placement confirm, dialog decline, dialog accept)
 * before polling the dialog or keys. TryStartMove builds a MoveSession, checks eligibility and
 * host rules, then opens the Yes/No dialog or goes straight to ghost placement. Dialog and patch
 * callbacks only record a pose or set flags; the Cancel, EnterGhost or Commit they lead to runs on
 * a later PollInput, and ForceIdle clears every pending flag.
 */
using SSSGame;
using UnityEngine;
using Types;
using BepInEx.Logging;

namespace AskaMovingDay
{
    // State machine: IDLE -> PROMPTING -> GHOST -> CONFIRMING -> IDLE.
    // IDLE:       move ready, waiting for input; every exit rejoins IDLE.
    // PROMPTING:  waiting on the Moving Day-owned Yes/No dialog.
    // GHOST:      "a move is in flight" - the target stays in place, its colliders exempt; the
    //              game's own ghost placement is running (with NaturalPreview for a natural object).
    // CONFIRMING: the player's final click was seen; the move is committed this frame.
    // Every path back to IDLE goes through ForceIdle, which also releases any ghost.
    public class MovingDayTool : MonoBehaviour
    {
        /// <summary>
        /// Changed only inside this class; every return to IDLE goes through ForceIdle.
        /// </summary>
        internal static MoveState CurrentState { get; private set; } = MoveState.IDLE;
        /// <summary>
        /// Set by TryStartMove once all checks pass and cleared by ForceIdle; it is briefly
        /// non-null while the state is still IDLE, which Cancel accounts for.
        /// </summary>
        internal static MoveSession ActiveSession { get; private set; }

        // True while a move is in flight (prompting, ghosting or confirming): the build
        // interface gate skips the target, and gameplay must not start another move.
        internal static bool IsMoveInFlight => ActiveSession != null
            || CurrentState == MoveState.GHOST || CurrentState == MoveState.CONFIRMING;

        // Deferred transitions: ghost-placement events fire inside SSSInput.Manager.Update,
        // so acting on them immediately would mutate build state mid-iteration.
        private static bool _pendingConfirm;
        /// <summary>
        /// Checked before _pendingConfirm in PollInput, so a loss recorded in the same frame as a
        /// confirmation wins.
        /// </summary>
        private static bool _pendingLost;
        /// <summary>
        /// The confirmed pose is not reset by ForceIdle; OnPlacementConfirmed overwrites it before
        /// raising _pendingConfirm, so Commit never reads a pose from an earlier move.
        /// </summary>
        private static Vector3 _confirmedPosition;
        private static Quaternion _confirmedRotation;
        private static int _confirmedConfigurationIndex = PlacementPatches.UnknownConfigurationIndex;
        /// <summary>
        /// True only while the dialog waits for an answer; both dialog callbacks ignore calls while
        /// it is false, so only the first answer counts.
        /// </summary>
        private static bool _dialogOpen;
        /// <summary>
        /// Raised by the dialog callbacks and consumed on the next PollInput, decline checked
        /// before accept.
        /// </summary>
        private static bool _pendingDialogConfirm;
        private static bool _pendingDialogCancel;

        private void Start() => ForceIdle(); // no move can survive a (re)load of the script

        private void OnDestroy()
        {
            // The move is ended first, while Targeting and SessionGate still hold their world
            // references.
            ForceIdle();
            Targeting.ForgetWorld();
            SessionGate.ForgetWorld();
        }

        private void Update()
        {
            // The ticks run outside the try, so only exceptions from input handling are caught
            // below.
            GhostSession.Tick();
            NaturalPreview.Tick();
            try { PollInput(); }
            catch (System.Exception ex)
            {
                Plugin.Log.LogError($"[MovingDay] move-mode input handling threw: {ex}");
                // Any failure in input handling ends the move so no half-set state survives.
                ForceIdle();
            }
        }

        private static void PollInput()
        {
            // Deferred placement outcomes come first; clearing _pendingConfirm here drops a
            // confirmation that raced the loss.
            if (_pendingLost)
            {
                _pendingLost = false;
                _pendingConfirm = false;
                Cancel("the confirmed placement could not be read", "The move was cancelled - the placement could not be read.", warn: true);
                return;
            }
            if (_pendingConfirm)
            {
                _pendingConfirm = false;
                CompleteConfirmation();
                return;
            }

            // A decline clears any accept flag too, so a decline never leads into ghost placement.
            if (_pendingDialogCancel)
            {
                _pendingDialogCancel = false;
                _pendingDialogConfirm = false;
                Cancel("the move was not confirmed", "Move cancelled.");
                return;
            }
            if (_pendingDialogConfirm)
            {
                _pendingDialogConfirm = false;
                EnterGhost("the move was confirmed");
                return;
            }

            // While the dialog is open only Esc, a lost target and a vanished dialog are checked;
            // the move key does nothing.
            if (_dialogOpen)
            {
                if (Input.GetKeyDown(KeyCode.Escape)) { Cancel("cancelled by the player", "Move cancelled."); return; }
                if (ActiveSession == null || !ActiveSession.IsTargetAlive())
                { Cancel("the target structure no longer exists", "What you were moving is gone.", warn: true); return; }
                if (ConfirmDialog.HasVanished())
                {
                    Plugin.Log.LogWarning("[MovingDay] the confirmation dialog went away without answering - treating it as a decline.");
                    // Cleared before Close so a late callback from the vanished dialog is ignored.
                    _dialogOpen = false;
                    ConfirmDialog.Close();
                    Cancel("the confirmation dialog went away", "Move cancelled.");
                }
                return;
            }

            var state = CurrentState;
            if (state == MoveState.IDLE)
            {
                // The move key starts a move only when no blocking menu is open.
                if (Input.GetKeyDown(Plugin.ConfigMoveButton.Value) && !MenuGate.IsBlockingMenuOpen())
                    TryStartMove();
                return;
            }

            // Past IDLE with no dialog open a move is live, so the move key or Esc cancels it.
            if (Input.GetKeyDown(Plugin.ConfigMoveButton.Value) || Input.GetKeyDown(KeyCode.Escape))
            { Cancel("cancelled by the player"); return; }
            if (ActiveSession != null && !ActiveSession.IsTargetAlive())
            { Cancel("the target structure no longer exists", "What you were moving is gone."); return; }
            // A natural object move depends on NaturalPreview staying live; if it stops during
            // GHOST the move is cancelled.
            if (state == MoveState.GHOST && ActiveSession != null
                && ActiveSession.Kind == MoveTargetKind.NaturalObject && !NaturalPreview.IsLive)
            {
                Cancel("the natural object preview closed", "The move was cancelled - the preview stopped.", warn: true);
            }
        }

        private static void TryStartMove()
        {
            MoveSession session;
            // A picked structure takes precedence; otherwise a picked natural object, then an
            // aimed bare one.
            if (Targeting.TryGetPickedStructure(out var rawStructure))
            {
                var root = Targeting.ResolveRoot(rawStructure);
                session = MoveSession.TryCreate(root);
            }
            else if (Targeting.TryGetPickedNatural(out var picked) || Targeting.TryGetAimedBareNatural(out picked))
                session = MoveSession.TryCreateNatural(picked);
            else
                return;

            // A null session means the target's state could not be read.
            if (session == null)
            {
                Hud.Warn("Can't move this: its state could not be read.");
                return;
            }
            if (!IsEligible(session, out var reason))
            {
                Hud.Warn("Can't move this: " + reason + ".");
                return;
            }
            // Structures need the local player to be master; natural objects need the host to be
            // alone. Both branches fill the same hostReason.
            if (!(session.Kind == MoveTargetKind.Structure
                    ? SessionGate.IsLocalPlayerMaster(out var hostReason)
                    : SessionGate.IsHostAlone(out hostReason)))
            {
                Hud.Warn("Can't move this: " + hostReason + ".");
                return;
            }

            // From here IsMoveInFlight is true, before the dialog or ghost starts.
            ActiveSession = session;
            if (!Plugin.ConfigRequireConfirmation.Value)
            {
                EnterGhost("RequireConfirmation is off");
                return;
            }
            CurrentState = MoveState.PROMPTING;
            // Set before TryOpen so the callbacks accept an answer; if TryOpen fails it is cleared
            // and Cancel resets everything.
            _dialogOpen = true;
            var prompt = "Are you sure you want to move this? (" + session.DisplayName + ")";
            if (ConfirmDialog.TryOpen("Moving Day", prompt, session.Target, OnDialogConfirmed, OnDialogDeclined))
                Hud.Clear(); // designed prompt UI instead of the HUD text block
            else
            {
                _dialogOpen = false;
                Cancel("the confirmation dialog could not be opened", "The move was cancelled - the confirmation dialog could not be opened. Set RequireConfirmation to false to move without one.", warn: true);
            }
        }

        // The eligibility rules for whatever kind the picked object turned out to be.
        private static bool IsEligible(MoveSession session, out string reason)
        {
            // Each kind is checked against its own object: Target for structures, NaturalObject
            // otherwise.
            return session.Kind == MoveTargetKind.Structure
                ? Targeting.IsEligible(session.Target, out reason)
                : Targeting.IsEligible(session.NaturalObject, out reason);
        }

        // PROMPTING -> GHOST (prompt accepted) or straight from TryStartMove (RequireConfirmation off).
        private static void EnterGhost(string reason)
        {
            var session = ActiveSession;
            // Rechecked because the target may have gone while the dialog was open.
            if (session == null || !session.IsTargetAlive())
            { Cancel("the target structure no longer exists", "What you were moving is gone.", warn: true); return; }
            // GHOST is set before the ghost session starts so OnPlacementConfirmed, which acts
            // only in GHOST, accepts the first click; a failed start below cancels back to IDLE.
            CurrentState = MoveState.GHOST;

            if (!GhostSession.Begin(session))
            { Cancel("the ghost placement session could not be started", "Can't move this: the build preview could not be started.", warn: true); return; }
            if (session.Kind == MoveTargetKind.NaturalObject)
            {
                // NaturalPreview draws the object at the aimed spot, while the ghost session started
                // above supplies the click-confirm input; the object itself moves only at commit.
                if (!NaturalPreview.Begin(session.NaturalObject))
                { Cancel("the natural object preview could not be started", "Can't move this: the preview could not be started.", warn: true); return; }
                // Natural objects get no aim-and-click notice, unlike structures below.
                Hud.ShowSelection(session.DisplayName);
                return;
            }
            Hud.ShowSelection(session.DisplayName);
            Hud.Notify("Aim and left-click to place it, or press Esc to cancel.");
        }

        // The confirming mouse click, intercepted in PlacementPatches' Build prefix.
        internal static void OnPlacementConfirmed(Vector3 position, Quaternion rotation, int configurationIndex)
        {
            // Clicks outside GHOST are dropped, so a second click while CONFIRMING changes
            // nothing.
            if (CurrentState != MoveState.GHOST || ActiveSession == null) return;
            // For natural objects the preview's pose replaces the clicked one; if it cannot be
            // resolved the click is treated as a loss.
            if (ActiveSession.Kind == MoveTargetKind.NaturalObject
                && !NaturalPreview.TryResolvePose(position, out position, out rotation))
            { OnPlacementLost(); return; }
            _confirmedPosition = position;
            _confirmedRotation = rotation;
            _confirmedConfigurationIndex = configurationIndex;
            _pendingConfirm = true;
            // CONFIRMING also makes OnBuildModeExited ignore the build-mode exit that can follow
            // the click.
            CurrentState = MoveState.CONFIRMING;
        }

        // The placement was lost - a confirmation may still be coming (it races the loss event).
        internal static void OnPlacementLost()
        {
            // Example: a confirm and a loss in the same frame set both flags; PollInput sees
            // _pendingLost first, cancels, and clears _pendingConfirm.
            if (CurrentState != MoveState.GHOST && CurrentState != MoveState.CONFIRMING) return;
            _pendingLost = true;
        }

        // Called from the build-mode-exit patch: the game itself is leaving build mode.
        internal static void OnBuildModeExited()
        {
            // When a confirmation or loss is pending, that outcome decides the move instead of the
            // build-mode exit.
            if (_pendingConfirm || _pendingLost || CurrentState == MoveState.CONFIRMING) return;
            Cancel("the game left build mode");
        }

        // CONFIRMING: the player's final click was seen. The ghost is released, then the
        // move is committed in the same Update.
        private static void CompleteConfirmation()
        {
            if (ActiveSession == null)
            { Cancel("the move session was gone by the time the placement was acted on", "The move was cancelled - it was lost before it could be applied.", warn: true); return; }
            // The ghost is released before committing; Commit's ForceIdle calls ReleaseGhost again
            // afterwards.
            ReleaseGhost();
            Commit();
        }

        private static void OnDialogConfirmed()
        {
            if (!_dialogOpen) return; // answered already
            _dialogOpen = false;
            _pendingDialogConfirm = true;
        }

        private static void OnDialogDeclined()
        {
            if (!_dialogOpen) return;
            _dialogOpen = false;
            _pendingDialogCancel = true;
        }

        // ---- commit ----

        private static void Commit()
        {
            // Session and state are captured because ForceIdle in the finally clears both before
            // the result is reported.
            var session = ActiveSession;
            var stateAtCommit = CurrentState;
            var name = "the structure";
            bool ok = false;
            bool threw = false;
            string reason = null;
            try
            {
                if (session != null) name = session.DisplayName;
                // Natural objects commit without a configuration index; every other case, a null
                // session included, goes to CommitEngine.
                if (session != null && session.Kind == MoveTargetKind.NaturalObject)
                    ok = NaturalCommit.TryMove(session, _confirmedPosition, _confirmedRotation, out reason);
                else
                    ok = CommitEngine.TryMove(session, _confirmedPosition, _confirmedRotation, _confirmedConfigurationIndex, out reason);
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogError($"[MovingDay] committing the move of '{name}' threw: {ex}");
                threw = true;
                ok = false;
                // After an exception the outcome is unknown, so the reason asks the player to
                // check.
                reason = "something went wrong applying it - check whether it moved";
            }
            finally
            {
                // A failed commit always ends the move - never leave it live afterwards.
                ForceIdle();
                if (ok) Hud.Notify($"Moved {name}.");
                else
                {
                    // The "original is untouched" note is added only when TryMove returned false
                    // without throwing.
                    var guidance = threw ? string.Empty : " - the original is untouched";
                    Plugin.Log.LogWarning($"[MovingDay] state {stateAtCommit} -> IDLE: '{name}' was NOT moved ({reason}){guidance}.");
                    Hud.Warn($"Couldn't move {name}: {reason}.");
                }
            }
        }

        // ---- ghost session teardown ----

        private static void ReleaseGhost()
        {
            // Each end call has its own try so a failure in one still lets the other run.
            try { GhostSession.End(); }
            catch (System.Exception ex) { Plugin.Log.LogError($"[MovingDay] ending the ghost placement session threw: {ex}"); }
            try { NaturalPreview.End(); }
            catch (System.Exception ex) { Plugin.Log.LogError($"[MovingDay] ending the natural object preview threw: {ex}"); }
        }

        private static void Cancel(string reason, string notice = "Move cancelled.", bool warn = false)
        {
            // Cancel does nothing only when already IDLE with no session; an IDLE state holding a
            // session is still torn down.
            if (CurrentState == MoveState.IDLE)
            {
                if (ActiveSession == null) return;
            }
            ForceIdle();
            if (warn) Hud.Warn(notice); else Hud.Notify(notice);
        }

        // The single exit: releases the ghost, restores the target, returns to IDLE.
        private static void ForceIdle()
        {
            var session = ActiveSession;
            // The statics are cleared before any teardown call, so the tool is IDLE even if the
            // calls below throw.
            ActiveSession = null;
            CurrentState = MoveState.IDLE;
            _pendingConfirm = false;
            _pendingLost = false;
            _dialogOpen = false;
            _pendingDialogConfirm = false;
            _pendingDialogCancel = false;
            // Each teardown step is wrapped so a failure does not skip the later steps.
            try { ConfirmDialog.Close(); }
            catch (System.Exception ex) { Plugin.Log.LogError($"[MovingDay] closing the confirmation dialog threw: {ex}"); }
            ReleaseGhost();
            if (session != null)
            {
                // Runs last, after the dialog and previews are closed.
                try { session.Teardown(); }
                catch (System.Exception ex) { Plugin.Log.LogError($"[MovingDay] tearing down the move session threw: {ex}"); }
            }
            Hud.Clear(); // a move ends = cues off, never stuck
        }
    }
}
