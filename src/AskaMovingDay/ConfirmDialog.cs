/*
 * Opens the game's yes/no confirmation menu through MenuManager and keeps one pending dialog's
 * menu, callbacks and liveness clock in static fields. TryOpen closes any dialog still tracked,
 * resolves a prefab (the manager's own first, then the given structure's dismantle prompt), wraps
 * HandleConfirm and HandleCancel as Il2Cpp delegates, opens the menu and only then starts
 * tracking. Either handler clears the shared state with Forget before running the caller's
 * callback. The caller polls HasVanished to learn whether the dialog disappeared unanswered, and
 * calls Close to dismiss a dialog it no longer wants.
 */
using System;
using BepInEx.Logging;
using Il2CppInterop.Runtime;
using SandSailorStudio.Localization;
using SandSailorStudio.UI;
using SSSGame;
using SSSGame.UI;
using UnityEngine;

namespace AskaMovingDay
{
    /// <summary>
    /// The game's OWN confirmation prompt - title, message, Yes, No - opened as a normal menu,
    /// confirmed or cancelled by two handlers that only forward to the caller's callbacks.
    ///
    /// <para>
    /// Why a separate class: the caller needs to know THE DIALOG'S STATE across frames - is it
    /// still open, did it resolve. If the dialog will not OPEN, TryOpen returns false and the
    /// caller decides what to do instead.
    /// </para>
    /// </summary>
    internal static class ConfirmDialog
    {
        /// <summary>Localization key of the confirm button's caption.</summary>
        private const string ConfirmCaptionKey = "common.confirm";

        /// <summary>Localization key of the cancel button's caption.</summary>
        private const string CancelCaptionKey = "common.cancel";

        private const string Prefix = "[MovingDay][dialog]";

        /// <summary>
        /// How long a tracked dialog must stay inactive before it counts as gone without an
        /// answer, so a closing animation is not mistaken for a cancel.
        /// </summary>
        private const float VanishGraceSeconds = 5f;

        // Kept as MEMBERS: the delegates handed to the game must outlive this call, since the
        // handlers fire long after TryOpen returns. One dialog at a time, so one pair is all
        // there is.
        private static Action<ConfirmActionMenu> _confirmHandler;
        private static Action<ConfirmActionMenu> _cancelHandler;
        /// <summary>
        /// The caller's callbacks. Forget nulls them, so once one handler has run, a later handler
        /// call finds null and runs nothing.
        /// </summary>
        private static Action _onConfirm;
        private static Action _onCancel;
        /// <summary>
        /// The instance OpenMenuPrefab returned, not the prefab. HasVanished reads its IsActive and
        /// Close hands it back to MenuManager.
        /// </summary>
        private static Menu _menu;

        /// <summary>
        /// True from a successful open until the first Forget. HasVanished and Close do nothing
        /// useful while it is false.
        /// </summary>
        private static bool _tracking;
        /// <summary>
        /// Unscaled time at which the dialog was last seen active. For example, last seen at 10.0
        /// and polled while inactive at 15.2 gives 5.2 &gt; 5, so it counts as vanished; at exactly
        /// 15.0 it does not.
        /// </summary>
        private static float _lastAliveAt;

        /// <summary>
        /// Opens the game's own confirmation dialog.
        ///
        /// <para>
        /// Returns true when it opened - <paramref name="onConfirm"/> or
        /// <paramref name="onCancel"/> runs later, on the game's confirm/cancel path. Returns
        /// false when a callback is missing, there is no MenuManager, no prefab could be
        /// resolved, or the open itself failed: in that case neither callback has run.
        /// </para>
        /// </summary>
        /// <param name="title">The dialog's caption.</param>
        /// <param name="message">The dialog's body; also repeated as a notification when the title does not come back from the localizer unchanged.</param>
        /// <param name="prefabSource">A structure whose dismantle-confirmation prefab is the fallback source of the dialog.</param>
        /// <param name="onConfirm">Runs when the user confirms. Required.</param>
        /// <param name="onCancel">Runs when the user cancels. Required.</param>
        internal static bool TryOpen(string title, string message, Structure prefabSource,
            Action onConfirm, Action onCancel)
        {
            // Closing first drops a still-pending earlier dialog before its fields are
            // overwritten. Because Close clears the old callbacks before closing, the old onCancel
            // does not run.
            Close();
            if (onConfirm == null || onCancel == null)
            {
                return false;
            }

            MenuManager manager;
            try
            {
                // The read is guarded because it can throw; nothing has been stored yet, so
                // returning false leaves no state behind.
                manager = MenuManager.Instance;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"{Prefix} reading MenuManager.Instance threw: {e}");
                return false;
            }
            if (manager == null)
            {
                Plugin.Log.LogWarning($"{Prefix} there is no MenuManager - the confirmation dialog cannot be opened.");
                return false;
            }

            // Null only when both the manager lookup and the structure's fallback produce nothing.
            ConfirmActionMenu prefab = ResolvePrefab(manager, prefabSource);
            if (prefab == null)
            {
                Plugin.Log.LogWarning($"{Prefix} no ConfirmActionMenu prefab could be resolved - the confirmation dialog cannot be opened.");
                return false;
            }

            ConfirmActionMenu.ConfirmActionMenuParameters parameters;
            try
            {
                // The button captions are passed as localization keys rather than text, and
                // CloseOnConfirm makes the dialog close itself after a confirm.
                parameters = new ConfirmActionMenu.ConfirmActionMenuParameters
                {
                    Title = title,
                    Message = message,
                    ConfirmMessage = ConfirmCaptionKey,
                    CancelMessage = CancelCaptionKey,
                    CloseOnConfirm = true,
                    HideCancelButton = false,
                    DontCloseOnEscape = false
                };
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"{Prefix} building the confirmation parameters threw: {e}");
                return false;
            }

            // From here on state is stored, so every failure path below calls Forget before
            // returning false.
            _onConfirm = onConfirm;
            _onCancel = onCancel;
            // The managed handlers are kept in static fields so they stay referenced while the
            // game holds the converted Il2Cpp delegates.
            _confirmHandler = HandleConfirm;
            _cancelHandler = HandleCancel;
            try
            {
                parameters.OnConfirm = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<ConfirmActionMenu>>(_confirmHandler);
                parameters.OnCancel = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<ConfirmActionMenu>>(_cancelHandler);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"{Prefix} converting the confirm/cancel callbacks threw: {e}");
                Forget();
                return false;
            }

            Menu opened;
            try
            {
                // OpenMenuPrefab instantiates the prefab and hands it the parameters.
                opened = manager.OpenMenuPrefab(prefab, parameters);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"{Prefix} opening the confirmation dialog threw: {e}");
                Forget();
                return false;
            }
            if (opened == null)
            {
                Plugin.Log.LogWarning($"{Prefix} OpenMenuPrefab returned nothing - the confirmation dialog did not open.");
                Forget();
                return false;
            }

            // Tracking starts only after a non-null menu exists, and the clock is seeded now so
            // the grace window counts from the open.
            _menu = opened;
            _tracking = true;
            _lastAliveAt = SafeNow();

            // When the localizer does not hand the title back unchanged, repeat the question as
            // a notification so the user still sees what is being asked.
            if (!RawTextRenders(title))
            {
                Plugin.Log.LogWarning(
                    $"{Prefix} the localizer does not pass unknown keys through, so the dialog's own title and message may not read as written - repeating the question as a notification.");
                // The notice carries the message, not the title, since the message is what states
                // the question.
                Hud.Notify(message);
            }
            return true;
        }

        /// <summary>
        /// True once a tracked dialog has been inactive (or gone) for longer than
        /// <see cref="VanishGraceSeconds"/> without either handler having run. While the dialog
        /// is active the clock is reset, so a closing animation does not count as a cancel.
        /// </summary>
        internal static bool HasVanished()
        {
            if (!_tracking)
            {
                return false;
            }

            float now = SafeNow();
            bool alive;
            try
            {
                // A null menu, one whose IsActive is false, or a throw while reading it all count
                // as not alive.
                alive = _menu != null && _menu.IsActive;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"{Prefix} reading the dialog's state threw: {e}");
                alive = false;
            }
            if (alive)
            {
                // Seeing the dialog active restarts the grace window, so only a continuous
                // inactive stretch longer than five seconds reports true.
                _lastAliveAt = now;
                return false;
            }

            return now - _lastAliveAt > VanishGraceSeconds;
        }

        /// <summary>Stops tracking and drops the callbacks WITHOUT closing the dialog.</summary>
        internal static void Forget()
        {
            // The handler delegates are deliberately not cleared, so the converted delegates the
            // game still holds keep valid targets.
            _tracking = false;
            _menu = null;
            _onConfirm = null;
            _onCancel = null;
        }

        /// <summary>
        /// Closes the dialog if WE opened it and have had no answer yet. No-op otherwise, and
        /// never closes someone else's dialog. The callbacks are cleared BEFORE closing, so a
        /// lingering callback cannot fire off the close.
        /// </summary>
        internal static void Close()
        {
            if (!_tracking)
            {
                // Even with nothing tracked, Forget runs so no stray callback survives into the
                // next open.
                Forget();
                return;
            }

            // The menu is copied before Forget nulls it, and the callbacks are gone before
            // CloseMenu runs, so if closing goes through the cancel path, HandleCancel finds
            // nothing to run.
            Menu menu = _menu;
            Forget();
            if (menu == null)
            {
                return;
            }

            // Close through the same MenuManager that opened the dialog.
            try
            {
                // If no MenuManager exists now, the dialog is left open but is no longer tracked.
                MenuManager manager = MenuManager.Instance;
                if (manager != null)
                {
                    manager.CloseMenu(menu);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"{Prefix} closing the confirmation dialog threw: {e}");
            }
        }

        // A handler runs INSIDE the dialog's own OnCancel/OnConfirm call site, with the dialog
        // still open, so Forget() - not Close() - and the dialog closes itself after they return.
        private static void HandleConfirm(ConfirmActionMenu menu)
        {
            // The callback is copied before Forget clears it. Clearing first means a callback that
            // calls TryOpen again finds nothing tracked, and its new state is not wiped when this
            // handler returns.
            Action onConfirm = _onConfirm;
            Forget();
            try
            {
                if (onConfirm != null)
                {
                    // An exception from the caller's code is logged here and not passed back into
                    // the game's menu code.
                    onConfirm();
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"{Prefix} handling the confirmation threw: {e}");
            }
        }

        /// <summary>
        /// Mirrors HandleConfirm for the cancel path: copy, Forget, run, log any throw.
        /// </summary>
        private static void HandleCancel(ConfirmActionMenu menu)
        {
            Action onCancel = _onCancel;
            Forget();
            try
            {
                if (onCancel != null)
                {
                    onCancel();
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"{Prefix} handling the cancellation threw: {e}");
            }
        }

        /// <summary>
        /// Tries the manager's registered prefab first. A throw there is logged as a warning and
        /// falls through to the structure's dismantle prefab; null means neither source yielded
        /// one.
        /// </summary>
        private static ConfirmActionMenu ResolvePrefab(MenuManager manager, Structure prefabSource)
        {
            try
            {
                ConfirmActionMenu fromManager = manager.GetPrefab<ConfirmActionMenu>();
                if (fromManager != null)
                {
                    return fromManager;
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning(
                    $"{Prefix} MenuManager.GetPrefab<ConfirmActionMenu>() failed ({e.Message}) - falling back to the structure's own dismantle dialog.");
            }

            try
            {
                if (prefabSource != null)
                {
                    ConfirmActionMenu fromStructure = prefabSource._confirmDismantleMenu;
                    if (fromStructure != null)
                    {
                        return fromStructure;
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"{Prefix} reading the structure's dismantle dialog prefab threw: {e}");
            }
            return null;
        }

        /// <summary>
        /// True when the localizer hands the text back UNCHANGED, or when that cannot be checked
        /// (empty text, no LocalizationManager, or the check threw).
        /// </summary>
        private static bool RawTextRenders(string sample)
        {
            if (string.IsNullOrEmpty(sample))
            {
                // An empty or null title is treated as rendering, so no notification is shown.
                return true;
            }
            try
            {
                LocalizationManager manager = LocalizationManager.Instance;
                if (manager == null)
                {
                    return true;
                }
                // An ordinal comparison: if Loc returns "Move house?" for "Move house?", the text
                // passes through and no notice is needed; any other result triggers the
                // notification.
                return string.Equals(manager.Loc(sample, false), sample, StringComparison.Ordinal);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"{Prefix} the raw-text check threw: {e}");
                // A failed check also returns true, so an error here suppresses the notification
                // rather than adding one.
                return true;
            }
        }

        private static float SafeNow()
        {
            try
            {
                // Unscaled time keeps the grace window advancing even when the game's time scale
                // is zero.
                return Time.unscaledTime;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"{Prefix} reading the clock threw: {e}");
                // Returning 0 on failure makes now minus _lastAliveAt zero or negative, so a clock
                // failure reads as not vanished.
                return 0f;
            }
        }
    }
}
