/*
 * Reports whether the game's menu stack holds any menu, treating a missing menu manager or a
 * failed read as no menu open.
 */
using System;
using BepInEx.Core.Logging.Interpolation;

namespace AskaMovingDay;

/// <summary>
/// Tells callers whether a blocking menu is open.
/// </summary>
internal static class MenuGate
{
    /// <summary>
    /// True while a menu is on the game's menu stack.
    /// </summary>
    internal static bool IsBlockingMenuOpen()
    {
        try
        {
            var manager = SandSailorStudio.UI.MenuManager.Instance;
            // Any menu at all on the stack counts as blocking.
            return manager != null && manager.MenuStackCount > 0;
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"[MovingDay] reading the menu stack threw: {e}");
            return false;
        }
    }
}
