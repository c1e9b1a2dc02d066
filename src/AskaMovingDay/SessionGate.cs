using System;
using SSSGame;
using SSSGame.Network;
using UnityEngine;

namespace AskaMovingDay;

// The whole of the protection against moving what other players stand on:
// a move requires the local player be the session master, and that no other
// player has joined.
internal static class SessionGate
{
    // Reasons name the actual cause.
    private const string HostOnly = "only the host can move structures";
    private const string NotAlone = "natural object moves are not available with other players connected";

    // Found on first read and cached until ForgetWorld.
    private static NetworkSession _session;
    private static PlayerManager _playerManager;

    // True when the local player may initiate a move. Fail-closed on every
    // read failure; checked on every try, so a join mid-press is caught and
    // the press reports why it failed.
    internal static bool IsHostAlone(out string reason)
    {
        if (!IsLocalPlayerMaster(out reason))
        {
            if (reason == HostOnly) reason = NotAlone;
            return false;
        }

        try
        {
            if (_playerManager == null)
                _playerManager = UnityEngine.Object.FindObjectOfType<PlayerManager>();
            if (_playerManager == null)
            {
                reason = "the player list could not be found";
                return false;
            }

            if (_playerManager.JoinedPlayerCount > 1)
            {
                reason = NotAlone;
                return false;
            }
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"[MovingDay] reading the player list threw: {ex}");
            reason = "the player list could not be read";
            return false;
        }

        reason = null;
        return true;
    }

    // True when the local player is the session master.
    internal static bool IsLocalPlayerMaster(out string reason)
    {
        try
        {
            NetworkSession session = GetSession();
            if (session == null)
            {
                reason = "the network session could not be found";
                return false;
            }
            if (!session.isMaster)
            {
                reason = HostOnly;
                return false;
            }
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"[MovingDay] reading the network session threw: {ex}");
            reason = "the network session could not be read";
            return false;
        }

        reason = null;
        return true;
    }

    // World-scoped handles go dead across world reloads: null them on the
    // reset path.
    internal static void ForgetWorld()
    {
        _session = null;
        _playerManager = null;
    }

    private static NetworkSession GetSession()
    {
        if (_session == null) _session = UnityEngine.Object.FindObjectOfType<NetworkSession>();
        return _session;
    }
}
