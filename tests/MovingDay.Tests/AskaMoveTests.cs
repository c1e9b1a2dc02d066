using System.IO;
using System.Linq;
using AskaHost;
using AskaMovingDay;
using SSSGame;
using SSSGame.UI;
using Types;
using SandSailorStudio.UI;
using UnityEngine;
using Xunit;

namespace MovingDay.Tests
{
    /// <summary>Structure moves driven through AskaHost's typed commands, as a player does them.</summary>
    public class AskaMoveTests
    {
        static string NewDir() => Path.Combine(Path.GetTempPath(), "aska-move-" + System.Guid.NewGuid());

        static void Run(params string[] lines) { foreach (var l in lines) Host.Execute(l); }

        static Structure Find(string name) => Object.FindObjectsOfType<Structure>().Single(s => s.StructureName == name);

        static void Near(Vector3 expected, Vector3 actual) => Assert.True(Vector3.Distance(expected, actual) < 0.01f, expected + " != " + actual);

        static string[] Hud() => NotificationMenu.Shown.Select(n => n.Text).ToArray();

        [Fact]
        public void MovingAHouseAPenAndAWorkshopBringsSleepersAnimalsAndAddOns()
        {
            Host.Build(NewDir());
            Run("aim 6 1 4", "key Mouse2");
            Assert.Contains("Are you sure you want to move this? (House)", ((ConfirmActionMenu)MenuManager.Instance.TopMenu).MessageText);
            Run("yes", "aim 12 0 8", "click left", "frame 2",
                "aim -6 0.5 4", "key Mouse2", "yes", "aim -12 0 10", "click left", "frame 2",
                "aim 0 1 9", "key Mouse2", "yes", "aim 0 0 20", "click left", "frame 2");

            Near(new Vector3(12f, 0f, 8f), Find("House").transform.position);
            var sleeper = Object.FindObjectsOfType<Villager>().Single(v => v.GetName() == "Bjorn");
            Near(new Vector3(13f, 0.5f, 9f), sleeper.transform.position);
            Near(new Vector3(-12f, 0f, 10f), Find("Animal Pen").transform.position);
            Assert.All(Object.FindObjectsOfType<Pet>(), p => Assert.InRange(p.transform.position.z, 9.9f, 10.6f));
            Near(new Vector3(-2.5f, 0f, 20f), Find("Sawhorse").transform.position);
            Near(new Vector3(2.5f, 0f, 20f), Find("Grindstone").transform.position);
            Assert.Equal(new[] { "Moved House.", "Moved Animal Pen.", "Moved Workshop." }, Hud().Where(t => t.StartsWith("Moved")));
            Assert.Equal(MoveState.IDLE, MovingDayTool.CurrentState);
        }

        [Fact]
        public void WithoutConfirmationTheMoveKeyGoesStraightToTheGhost()
        {
            string dir = NewDir();
            Directory.CreateDirectory(Path.Combine(dir, "BepInEx", "config"));
            File.WriteAllText(Path.Combine(dir, "BepInEx", "config", "ixretro.movingday.cfg"), "[MovingDay]\nRequireConfirmation = false\n");
            Host.Build(dir);
            Run("aim 6 1 4", "key Mouse2");
            Assert.Equal(MoveState.GHOST, MovingDayTool.CurrentState);
            Assert.False(MenuManager.Instance.TopMenu is ConfirmActionMenu);
            Run("aim 12 0 8", "click left", "frame 2");
            Near(new Vector3(12f, 0f, 8f), Find("House").transform.position);
        }

        [Theory]
        [InlineData("no", "Move cancelled.")]
        [InlineData("yes|key Escape", "Move cancelled.")]
        [InlineData("yes|key Mouse2", "Move cancelled.")]
        [InlineData("yes|destroy Animal Pen|frame 2", "What you were moving is gone.")]
        [InlineData("yes|click right|frame 2", "Move cancelled.")]
        public void EachCancelLeavesThePenWhereItWasAndTheToolIdle(string steps, string hud)
        {
            Host.Build(NewDir());
            Run("aim -6 0.5 4", "key Mouse2");
            Run(steps.Split('|'));
            Run("aim -12 0 10", "click left", "frame 2");

            Assert.Equal(MoveState.IDLE, MovingDayTool.CurrentState);
            Assert.Contains(hud, Hud());
            Assert.DoesNotContain("Moved Animal Pen.", Hud());
            Assert.DoesNotContain(Object.FindObjectsOfType<Structure>(), s => s.transform.position == new Vector3(-12f, 0f, 10f));
            Assert.All(Object.FindObjectsOfType<Pet>(), p => Assert.InRange(p.transform.position.z, 3.9f, 4.6f));
        }

        [Theory]
        [InlineData("aim 0 1 -8", "Can't move this: it cannot be dismantled.")]
        [InlineData("aim 12 1 -4", "Can't move this: it is not finished being built.")]
        [InlineData("aim -12 1 -4", "Can't move this: it uses a build style Moving Day can't move safely yet.")]
        [InlineData("master off|aim 6 1 4", "Can't move this: only the host can move structures.")]
        [InlineData("menu|aim 6 1 4", null)]
        public void EachRefusalWarnsAndOpensNoDialog(string steps, string warning)
        {
            Host.Build(NewDir());
            Run(steps.Split('|'));
            Run("key Mouse2");

            Assert.Equal(MoveState.IDLE, MovingDayTool.CurrentState);
            Assert.False(MenuManager.Instance.TopMenu is ConfirmActionMenu);
            Assert.Equal(warning == null ? new string[0] : new[] { warning }, Hud());
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void LoadingASaveMirrorsTheAddOnOnTheNegativeSideOnlyWhenMirrorAddonsIsOn(bool mirrorAddons)
        {
            string dir = NewDir();
            Directory.CreateDirectory(Path.Combine(dir, "BepInEx", "config"));
            File.WriteAllText(Path.Combine(dir, "BepInEx", "config", "ixretro.movingday.cfg"), "[MovingDay]\nMirrorAddons = " + mirrorAddons.ToString().ToLowerInvariant() + "\n");
            Host.Build(dir);
            Run("load Bjorn Astrid Sigrid");

            Assert.Equal(mirrorAddons, StructureMirror.IsMirrored(Find("Sawhorse")));
            Assert.False(StructureMirror.IsMirrored(Find("Grindstone")));
        }

        [Fact]
        public void AnAddOnOverlappingAnotherStructureBlocksTheClickWhileTheTargetsOwnSpotDoesNot()
        {
            Host.Build(NewDir());
            Run("aim 0 1 9", "key Mouse2", "yes", "aim -2 0 4", "frame 1", "click left", "frame 2");
            Assert.Contains("Blocked by Animal Pen", Hud());
            Assert.Equal(MoveState.GHOST, MovingDayTool.CurrentState);
            Near(new Vector3(0f, 0f, 9f), Find("Workshop").transform.position);

            Run("key Escape", "aim 6 1 4", "key Mouse2", "yes", "aim 7 0 5", "frame 1", "click left", "frame 2");
            Near(new Vector3(7f, 0f, 5f), Find("House").transform.position);
        }

        [Fact]
        public void ATreeMoveIsRefusedWithAnotherPlayerJoinedAndEscapeLeavesTheTreeWhereItStood()
        {
            Host.Build(NewDir());
            Run("join Sigrid", "aim -5 1 -5", "key Mouse2");
            Assert.Equal(new[] { "Can't move this: natural object moves are not available with other players connected." }, Hud());

            Host.Build(NewDir());
            Run("aim -5 1 -5", "key Mouse2", "yes", "aim -8 0 -2", "frame 2");
            Assert.Equal(MoveState.GHOST, MovingDayTool.CurrentState);
            Run("key Escape");
            Assert.Equal(MoveState.IDLE, MovingDayTool.CurrentState);
            var pine = SSSGame.BiomeItemInstance.Handler.instances.Single(n => n.Descriptor.itemInfo.Name == "Pine Tree");
            Near(new Vector3(-5f, 0f, -5f), pine.gameObject.transform.position);

            Run("aim -5 1 -5", "key Mouse2", "yes", "aim -8 0 -2", "frame 1", "click left", "frame 2");
            Assert.Contains("Moved Pine Tree.", Hud());
            pine = SSSGame.BiomeItemInstance.Handler.instances.Single(n => !n.Destroyed && n.Descriptor.itemInfo.Name == "Pine Tree");
            Near(new Vector3(-8f, 0f, -2f), pine.gameObject.transform.position);
        }
    }
}
