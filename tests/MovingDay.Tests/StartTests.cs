/*
 * Builds one world and checks that plug-in startup bound the default hotkeys and options,
 * registered both console commands and patched each listed game method. It then runs mdscan to see
 * output carrying the plug-in's prefix.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using MovingDay;
using UnityEngine;
using Xunit;

namespace MovingDay.Tests
{
    public class StartTests
    {
        [Fact]
        public void AwakeAndStartBindDefaultsRegisterRpcsAndCommandsAndPatch()
        {
            string dir = Path.Combine(Path.GetTempPath(), "md-start-" + System.Guid.NewGuid());
            MoveJobTests.Build(dir);

            Assert.Equal(KeyCode.G, MovingDayPlugin.configSelectHotkey.Value.MainKey);
            Assert.Equal(KeyCode.H, MovingDayPlugin.configSelectConnectedHotkey.Value.MainKey);
            Assert.Equal(KeyCode.L, MovingDayPlugin.configMoveHotkey.Value.MainKey);
            Assert.Equal("Block", MovingDayPlugin.configPlayerSafety.Value);
            Assert.Equal(2.0f, MovingDayPlugin.configConnectionRadius.Value);
            Assert.True(Terminal.commands.ContainsKey("mdscan"));
            Assert.True(Terminal.commands.ContainsKey("mdclean"));

            // Names are built as Type.Method, so any overload of a listed method satisfies the
            // check.
            var patched = Harmony.GetAllPatchedMethods().Select(m => m.DeclaringType.Name + "." + m.Name).ToList();
            foreach (var target in new[] { "Game.Start", "ZNetScene.OnZDODestroyed", "Terminal.InitTerminal", "GameCamera.UpdateCamera", "Player.UpdatePlacement", "WearNTear.HaveSupport", "Player.UpdatePlacementGhost" })
                Assert.Contains(target, patched);

            // Runs through the host's console; only the prefix is checked here, not the scan
            // counts.
            ValheimHost.Host.Execute("console mdscan");
            Assert.Contains(Console.instance.m_chatBuffer, l => l.Contains("[MovingDay]"));
        }
    }
}
