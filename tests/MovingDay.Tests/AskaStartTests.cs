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
            ManualLogSource.LogEvent += listen;
            try { AskaHost.Host.Build(Path.Combine(Path.GetTempPath(), "aska-start-" + System.Guid.NewGuid())); }
            finally { ManualLogSource.LogEvent -= listen; }

            Assert.True(Plugin.ConfigRequireConfirmation.Value);
            Assert.Equal(KeyCode.Mouse2, Plugin.ConfigMoveButton.Value);
            Assert.True(Plugin.ConfigMirrorAddons.Value);
            Assert.NotNull(AskaHost.Host.Player.transform.Find("MovingDay_Tool").GetComponent<MovingDayTool>());

            var owners = Harmony.GetAllPatchedMethods()
                .SelectMany(m => Harmony.GetPatchInfo(m).Prefixes.Concat(Harmony.GetPatchInfo(m).Postfixes))
                .Select(p => p.PatchMethod.DeclaringType.Name).ToList();
            foreach (var group in new[] { "PlacementPatches", "SelfConflict", "LoadRepair", "AddonMirror" })
                Assert.Contains(owners, o => o.StartsWith(group));
            Assert.Equal(ArmingReport.Attempted, ArmingReport.Armed);
            Assert.Contains($"[MovingDay] armed {ArmingReport.Armed} of {ArmingReport.Armed} patches.", log);
        }
    }
}
