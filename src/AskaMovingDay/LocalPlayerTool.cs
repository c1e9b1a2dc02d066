/*
 * Shared helper of the game's plug-ins: puts a tool component on the local player. Register keeps
 * the tool's name, local position and (IL2CPP-registered) component type, and gives the loader's
 * manager object a watcher that gets a frame from the game as long as the game runs. Whenever there
 * is a local player without the tool (the player appeared after the plug-in loaded, or a new one
 * after a world was left), one GameObject named after the tool goes under that player's character,
 * at the given local position, with the tool's component on it, so the tool gets its frames from the
 * game as long as the player is there. LocalCharacter is the local player's character.
 */
using System;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using SSSGame;
using UnityEngine;

namespace AskaShared.Game
{
    public static class LocalPlayerTool
    {
        private static Character _local;
        private static ManualLogSource _log;
        private static string _name;
        private static Vector3 _localPosition;
        private static Type _toolType;
        // The tool's holder on the local player; Unity's null check finds it gone with its player.
        private static GameObject _holder;
        private static Watcher _watcher;

        /// <summary>The local player's character, or null while there is none.</summary>
        public static Character LocalCharacter
        {
            get
            {
                // Unity's overloaded null check treats a character destroyed with its world as
                // null, so the scene is searched again.
                if (_local != null) return _local;
                foreach (var character in UnityEngine.Object.FindObjectsOfType<Character>())
                    if (character != null && character.isLocalPlayer) return _local = character;
                return null;
            }
        }

        /// <summary>Keeps the tool: a child named <paramref name="name"/> at
        /// <paramref name="localPosition"/> carrying a <paramref name="toolType"/> component, put on
        /// the local player now if there is one, else when one appears.</summary>
        public static void Register(ManualLogSource log, string name, Vector3 localPosition, Type toolType)
        {
            _log = log;
            _name = name;
            _localPosition = localPosition;
            _toolType = toolType;
            if (_watcher == null) _watcher = IL2CPPChainloader.AddUnityComponent<Watcher>();
            if (!PutOnLocalPlayer())
                log.LogInfo($"{name}: the tool goes on the local player once one appears.");
        }

        private static bool PutOnLocalPlayer()
        {
            var character = LocalCharacter;
            if (character == null) return false;
            var existing = character.transform.Find(_name);
            if (existing != null) UnityEngine.Object.Destroy(existing.gameObject);

            _holder = new GameObject(_name);
            _holder.transform.SetParent(character.transform, false);
            _holder.transform.localPosition = _localPosition;
            _holder.AddComponent(_toolType);
            _log.LogInfo($"{_name}: registered on the local player '{character.GetName()}'.");
            return true;
        }

        /// <summary>Each frame, puts the tool on a local player that has none.</summary>
        private sealed class Watcher : MonoBehaviour
        {
            private void Update()
            {
                if (_holder == null) PutOnLocalPlayer();
            }
        }
    }
}
