/*
 * Shows MovingDay's messages through the game's notification menu, as info or as warning.
 * ShowSelection remembers the last name it showed, so one move's selection is announced only when
 * the name changes, and Clear must run between moves for the same name to be announced again.
 * Every path goes through Display, which drops empty text and logs, rather than throws, when the
 * game call fails.
 */
using System;
using BepInEx.Core.Logging.Interpolation;
using SSSGame;

namespace AskaMovingDay;

/// <summary>
/// Everything MovingDay says back to the player, shown on the game's own notification.
///
/// The selection line names the structure once per change.
/// </summary>
internal static class Hud
{
    private static string _selectionName;

    /// <summary>
    /// The current selection, while a move is being targeted. Repeated calls with the same name show
    /// nothing again.
    /// </summary>
    internal static void ShowSelection(string displayName)
    {
        // A null, empty or blank name all become the same fallback, so two unnamed selections in a
        // row count as one and the second shows nothing.
        var name = string.IsNullOrWhiteSpace(displayName) ? "this structure" : displayName;
        if (_selectionName == name) return;

        _selectionName = name;
        Display(NotificationType.Info, "Moving: " + name);
    }

    /// <summary>
    /// Forgets the selection, so the next one is shown again.
    /// </summary>
    internal static void Clear()
    {
        _selectionName = null;
    }

    internal static void Notify(string message)
    {
        Display(NotificationType.Info, message);
    }

    internal static void Warn(string message)
    {
        Display(NotificationType.Warning, message);
    }

    private static void Display(NotificationType type, string message)
    {
        if (string.IsNullOrEmpty(message)) return;
        try
        {
            // Copied into a local because the game's call takes the text by reference.
            string text = message;
            NotificationMenu.Display(type, ref text, false);
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"[MovingDay] showing the notification '{message}' threw: {e}");
        }
    }
}
