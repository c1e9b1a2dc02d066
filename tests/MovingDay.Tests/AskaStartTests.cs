/*
 * Builds a host world through the plug-in's load path while capturing every BepInEx log line. It
 * then checks the tool-registration messages and the config defaults. It checks that the tool sits
 * on the local player and returns on the next local player after the first is destroyed. Finally,
 * it checks that each patch group is armed.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AskaMovingDay;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace MovingDay.Tests
{
    public class AskaStartTests
    {
        [Fact]
        public void LoadBindsDefaultsRegistersTheToolAndArmsEveryPatch()
        {
            var log = new List<string>();
            System.Action<string, string, string> listen = (level, source, text) => log.Add(text);
            // The listener is attached only for the build and removed in finally, so a failing
            // build cannot leave it subscribed to later tests' logging.
            ManualLogSource.LogEvent += listen;
            try { AskaHost.Host.Build(AskaMoveTests.NewDir()); }
            finally { ManualLogSource.LogEvent -= listen; }
            // Loaded before the local player exists, the tool goes on the player once one appears.
            Assert.Equal(new[] { "MovingDay_Tool: the tool goes on the local player once one appears.", "MovingDay_Tool: registered on the local player 'Host'." },
                log.Where(l => l.StartsWith("MovingDay_Tool")));

            Assert.True(Plugin.ConfigRequireConfirmation.Value);
            Assert.Equal(KeyCode.Mouse2, Plugin.ConfigMoveButton.Value);
            Assert.True(Plugin.ConfigMirrorAddons.Value);
            Assert.NotNull(AskaHost.Host.Player.transform.Find("MovingDay_Tool").GetComponent<MovingDayTool>());
            // The world is left, and the local player of the next one gets the tool again.
            Object.Destroy(AskaHost.Host.Player.gameObject);
            // Object.Destroy takes effect at the end of a frame, so one frame is run before
            // checking that the local character is cleared.
            FrameLoop.RunFrame();
            Assert.Null(AskaShared.Game.LocalPlayerTool.LocalCharacter);
            var next = new GameObject("Player").AddComponent<SSSGame.Character>();
            next.isLocalPlayer = true;
            // A further frame gives the plug-in its chance to see the new local player and hang
            // the tool under it.
            FrameLoop.RunFrame();
            Assert.NotNull(next.transform.Find("MovingDay_Tool").GetComponent<MovingDayTool>());

            // Collects the declaring class name of every prefix and postfix on every
            // Harmony-patched method in the process; the StartsWith check below accepts any class
            // whose name begins with a group name.
            var owners = Harmony.GetAllPatchedMethods()
                .SelectMany(m => Harmony.GetPatchInfo(m).Prefixes.Concat(Harmony.GetPatchInfo(m).Postfixes))
                .Select(p => p.PatchMethod.DeclaringType.Name).ToList();
            foreach (var group in new[] { "PlacementPatches", "SelfConflict", "LoadRepair", "AddonMirror" })
                Assert.Contains(owners, o => o.StartsWith(group));
            // Equal counts mean no patch failed to arm; the expected log line repeats Armed for
            // both numbers, so it only matches when the two agree.
            Assert.Equal(ArmingReport.Attempted, ArmingReport.Armed);
            Assert.Contains($"[MovingDay] armed {ArmingReport.Armed} of {ArmingReport.Armed} patches.", log);
        }
    }
}
