/*
 * Shared helper of the game's plug-ins: puts a tool component on the local player. Register makes
 * one GameObject named after the tool under the local player's character, at the given local
 * position, with the tool's (IL2CPP-registered) component on it, so the tool gets its frames from
 * the game as long as the player is there. LocalCharacter is the local player's character.
 */
using System;
using BepInEx.Logging;
using SSSGame;
using UnityEngine;

namespace AskaShared.Game
{
    public static class LocalPlayerTool
    {
        private static Character _local;

        /// <summary>The local player's character, or null while there is none.</summary>
        public static Character LocalCharacter
        {
            get
            {
                if (_local != null) return _local;
                foreach (var character in UnityEngine.Object.FindObjectsOfType<Character>())
                    if (character != null && character.isLocalPlayer) return _local = character;
                return null;
            }
        }

        /// <summary>Creates the tool on the local player: a child named <paramref name="name"/> at
        /// <paramref name="localPosition"/> carrying a <paramref name="toolType"/> component.</summary>
        public static void Register(ManualLogSource log, string name, Vector3 localPosition, Type toolType)
        {
            var character = LocalCharacter;
            if (character == null)
            {
                log.LogWarning($"{name}: there is no local player to put the tool on.");
                return;
            }
            var existing = character.transform.Find(name);
            if (existing != null) UnityEngine.Object.Destroy(existing.gameObject);

            var holder = new GameObject(name);
            holder.transform.SetParent(character.transform, false);
            holder.transform.localPosition = localPosition;
            holder.AddComponent(toolType);
            log.LogInfo($"{name}: registered on the local player '{character.GetName()}'.");
        }
    }
}
