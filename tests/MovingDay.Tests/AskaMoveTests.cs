using System.IO;
using System.Linq;
using AskaHost;
using AskaMovingDay;
using SSSGame;
using SSSGame.Pathfinding;
using AwesomeTechnologies.VegetationSystem;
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
        /// <summary>A fresh process (no patches, counts from zero, no world's mirror decision) and start directory, with the plug-in's .cfg
        /// holding the given lines when there are any.</summary>
        internal static string NewDir(string config = null)
        {
            // Harmony patches last for the whole process, so patches applied by an earlier test
            // would still be active. Unpatching by the plug-in's id removes only the patches that
            // id owns.
            new HarmonyLib.Harmony(Plugin.PluginGuid).UnpatchAll(Plugin.PluginGuid);
            ArmingReport.Armed = ArmingReport.Attempted = 0;
            // The field is private and static, so it can only be reached by reflection. If the
            // type or field is renamed, GetType or GetField returns null and this line throws, and
            // every test then fails at setup.
            typeof(Plugin).Assembly.GetType("AskaMovingDay.AddonMirror").GetField("_mirrorThisWorld", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, false);
            // A new Guid keeps each test's directory apart. With no config, the path is returned
            // without the directory being created.
            string dir = Path.Combine(Path.GetTempPath(), "aska-move-" + System.Guid.NewGuid());
            if (config == null) return dir;
            Directory.CreateDirectory(Path.Combine(dir, "BepInEx", "config"));
            // The file gets a section header followed by the given lines. For example,
            // NewDir("RequireConfirmation = false") writes "[MovingDay]\nRequireConfirmation =
            // false\n".
            File.WriteAllText(Path.Combine(dir, "BepInEx", "config", "ixretro.movingday.cfg"), "[MovingDay]\n" + config + "\n");
            return dir;
        }

        /// <summary>
        /// Theory steps arrive here after being split on '|', so "yes|key Escape" runs as two
        /// commands, in that order.
        /// </summary>
        static void Run(params string[] lines) { foreach (var l in lines) Host.Execute(l); }

        /// <summary>
        /// Single throws when no structure or more than one structure has the name. Find therefore
        /// also proves that a move left no copy behind.
        /// </summary>
        static Structure Find(string name) => Object.FindObjectsOfType<Structure>().Single(s => s.StructureName == name);

        /// <summary>
        /// Distances under 0.01 count as equal, and the failure message shows both vectors.
        /// </summary>
        static void Near(Vector3 expected, Vector3 actual) => Assert.True(Vector3.Distance(expected, actual) < 0.01f, expected + " != " + actual);

        /// <summary>
        /// Every notification shown so far is returned, in order. Tests compare whole arrays, so
        /// one extra message fails them.
        /// </summary>
        static string[] Hud() => NotificationMenu.Shown.Select(n => n.Text).ToArray();

        /// <summary>
        /// Both handlers are searched and destroyed instances are skipped, so the live instance is
        /// found when a move has replaced the old one. Single demands exactly one live match.
        /// </summary>
        static WorldItemInstance Natural(string name) => BiomeItemInstance.Handler.instances.Cast<WorldItemInstance>()
            .Concat(InventoryItemInstance.Handler.instances).Single(n => !n.Destroyed && n.Descriptor.itemInfo.Name == name);

        /// <summary>
        /// GameObject.Find gives null when no active object has this name, so this throws if no
        /// natural preview is drawn.
        /// </summary>
        static string PreviewModel() => GameObject.Find("MovingDay natural preview").transform.GetChild(0).name;

        [Fact]
        public void MovingAHouseAPenAWorkshopAndAFenceBringsSleepersAnimalsAndAddOnsAndTheFenceTakesItsGroundsVariant()
        {
            Host.Build(NewDir());
            var score = Find("Smokehouse").GetComponent<StructureScoreManager>()._neighborsIndividualModifiers;
            Assert.True(score.ContainsKey(Find("House")));
            Run("aim 6 1 4", "key Mouse2");
            Assert.Contains("Are you sure you want to move this? (House)", ((ConfirmActionMenu)MenuManager.Instance.TopMenu).MessageText);
            // Three moves in a row, each taking the same command pattern: key Mouse2, yes, aim,
            // frame 1, click left, frame 2.
            Run("yes", "aim 12 0 8", "frame 1", "click left", "frame 2",
                "aim -6 0.5 4", "key Mouse2", "yes", "aim -12 0 10", "frame 1", "click left", "frame 2",
                "aim 0 1 9", "key Mouse2", "yes", "aim 0 0 20", "frame 1", "click left", "frame 2");
            var fence = Find("Fence");
            Run("aim -2 0.5 6", "key Mouse2", "yes", "aim -2 0 11", "click left", "frame 2");

            Near(new Vector3(-2f, 0f, 11f), Find("Fence").transform.position);
            Assert.Same(fence, Find("Fence"));
            Near(new Vector3(12f, 0f, 8f), Find("House").transform.position);
            Assert.False(score.ContainsKey(Find("House")));
            // The House keeps its starting 30° yaw through a move without turning, which the wheel
            // test confirms with 30 + 45 = 75.
            Assert.Equal(30f, Find("House").transform.eulerAngles.y, 2);
            var sleeper = Object.FindObjectsOfType<Villager>().Single(v => v.GetName() == "Bjorn");
            // The expected point matches an offset of (1, 0.5, 1) in the House's own frame, turned
            // by its 30° yaw and added to (12, 0, 8): x = 12 + cos30 + sin30 ≈ 13.366 and z = 8 −
            // sin30 + cos30 ≈ 8.366.
            Near(new Vector3(13.366f, 0.5f, 8.366f), sleeper.transform.position);
            Near(new Vector3(-12f, 0f, 10f), Find("Animal Pen").transform.position);
            // The pen went from z 4 to z 10, and the pets' band moves with it. The cancel test
            // checks the same band unshifted, 3.9 to 4.6.
            Assert.All(Object.FindObjectsOfType<Pet>(), p => Assert.InRange(p.transform.position.z, 9.9f, 10.6f));
            // The Workshop went from (0, 0, 9) to (0, 0, 20), and its add-ons keep their x of ±2.5
            // at the new z.
            Near(new Vector3(-2.5f, 0f, 20f), Find("Sawhorse").transform.position);
            Near(new Vector3(2.5f, 0f, 20f), Find("Grindstone").transform.position);
            // Onto the slope, tilted 10 degrees: the fence is rebuilt in its variant for that tilt.
            Run("aim -2 0.5 11", "key Mouse2", "yes", "aim 20 1.044 16", "frame 1", "click left", "frame 2");
            // On the slope the Fence's configuration changes; on flat ground the object was kept.
            Assert.Equal(2, Find("Fence").ConfigurationIndex);
            Assert.Equal(20f, Find("Fence").transform.position.x, 2);
            // The Fence was moved twice, so its message appears twice.
            Assert.Equal(new[] { "Moved House.", "Moved Animal Pen.", "Moved Workshop.", "Moved Fence.", "Moved Fence." }, Hud().Where(t => t.StartsWith("Moved")));
            Assert.Equal(MoveState.IDLE, MovingDayTool.CurrentState);
        }

        [Fact]
        public void TheMouseWheelTurnsAStructureAndATreeInBuildMode()
        {
            Host.Build(NewDir());
            Run("aim 6 1 4", "key Mouse2", "yes", "aim 12 0 8", "frame 2", "rotate 45", "click left", "frame 2",
                "aim -5 1 -5", "key Mouse2", "yes", "aim -8 0 -2", "frame 2", "rotate -90", "click left", "frame 2");
            // The House starts at 30°, and the 45 from the wheel brings it to 75.
            Assert.Equal(75f, Find("House").transform.eulerAngles.y, 2);
            // The tree starts at yaw 0. Turning it by −90 reads back as 270, because eulerAngles
            // lie in [0, 360).
            Assert.Equal(270f, Natural("Pine Tree").gameObject.transform.eulerAngles.y, 2);
        }

        [Fact]
        public void WithoutConfirmationTheMoveKeyGoesStraightToTheGhost()
        {
            Host.Build(NewDir("RequireConfirmation = false"));
            Run("aim 6 1 4", "key Mouse2");
            // With confirmation off, Mouse2 enters GHOST in one step and no dialog opens.
            Assert.Equal(MoveState.GHOST, MovingDayTool.CurrentState);
            Assert.False(MenuManager.Instance.TopMenu is ConfirmActionMenu);
            Run("aim 12 0 8", "click left", "frame 2");
            Near(new Vector3(12f, 0f, 8f), Find("House").transform.position);
        }

        [Theory]
        [InlineData("no", "Move cancelled.")]
        [InlineData("yes|key Escape", "Move cancelled.")]
        [InlineData("yes|destroy Animal Pen|frame 2", "What you were moving is gone.")]
        [InlineData("yes|click right|frame 2", "Move cancelled.")]
        [InlineData("yes|join Sigrid|build Sigrid Palisade Wall|frame 2", "The move was cancelled - the placement could not be read.")]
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
        [InlineData("aim 9 1 -1", "Can't move this: its attached structures aren't all connected to it.")]
        [InlineData("master off|aim 6 1 4", "Can't move this: only the host can move structures.")]
        [InlineData("menu|aim 6 1 4", null)]
        public void EachRefusalWarnsAndOpensNoDialog(string steps, string warning)
        {
            Host.Build(NewDir());
            Run(steps.Split('|'));
            // Mouse2 comes after the setup steps, so a refusal has to be decided at the moment the
            // key is pressed.
            Run("key Mouse2");

            Assert.Equal(MoveState.IDLE, MovingDayTool.CurrentState);
            Assert.False(MenuManager.Instance.TopMenu is ConfirmActionMenu);
            // In the "menu" case no warning is expected, so the HUD must stay empty rather than
            // merely lack the text.
            Assert.Equal(warning == null ? new string[0] : new[] { warning }, Hud());
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void LoadingASaveOrAttachingAnAddOnMirrorsTheNegativeSideOnlyWhenMirrorAddonsIsOn(bool mirrorAddons)
        {
            Host.Build(NewDir("MirrorAddons = " + mirrorAddons.ToString().ToLowerInvariant()));
            // The save is loaded with two add-ons at z 7 beside the Workshop's two original ones,
            // and the Workshop then moves from z 9 to z 20.
            Run("load Bjorn Astrid Sigrid", "addon -2.5 7 Grindstone", "addon 2.5 7 Sawhorse",
                "aim 0 1 9", "key Mouse2", "yes", "aim 0 0 20", "click left", "frame 2");

            var addons = Object.FindObjectsOfType<Structure>().Where(s => s.Parent != null && s.Parent.StructureName == "Workshop").ToArray();
            // The three arrays pair up index by index. The entries at x −2.5 are the ones expected
            // to be mirrored when the option is on, and x 2.5 never is.
            Assert.Equal(new[] { mirrorAddons, false, mirrorAddons, false }, addons.Select(StructureMirror.IsMirrored));
            Assert.Equal(new[] { -2.5f, 2.5f, -2.5f, 2.5f }, addons.Select(s => s.transform.position.x));
            // Each add-on keeps its offset from the Workshop. The originals end at z 20, and the
            // loaded ones at z 7 end at 7 + 11 = 18.
            Assert.Equal(new[] { 20f, 20f, 18f, 18f }, addons.Select(s => s.transform.position.z));
        }

        [Theory]
        [InlineData("master on", true)]
        [InlineData("master off", false)]
        public void ALoadWithALostVillagerSetsStaleHomePointsAndTheCoreSpotAgainOnlyOnTheMaster(string master, bool repaired)
        {
            Host.Build(NewDir());
            Run(master, "load Bjorn@1,1 Astrid core@5,5 Sigrid");

            var bjorn = Object.FindObjectsOfType<Villager>().Single(v => v.GetName() == "Bjorn");
            // The load string gives Bjorn a home point of (1, 1), and the core spot is given as
            // (5, 5). On the master, Bjorn's home point goes back to (6, 0, 4), where the House
            // stands, and the core spot goes back to (0, 0, −8). Off the master, the loaded values
            // stay.
            Assert.Equal(repaired ? new Vector3(6f, 0f, 4f) : new Vector3(1f, 0f, 1f), bjorn.HomeOrigin);
            Assert.Equal(repaired ? new Vector3(0f, 0f, -8f) : new Vector3(5f, 0f, 5f), Host.Settlement._lastCorePosition);
        }

        [Fact]
        public void AnAddOnOverlappingAnotherStructureBlocksTheClickWhileTheTargetsOwnSpotDoesNot()
        {
            Host.Build(NewDir());
            // The Workshop's ghost at (−2, 0, 4) brings its add-ons near the Animal Pen, so the
            // click is refused, the tool stays in GHOST and the Workshop stays at z 9.
            Run("aim 0 1 9", "key Mouse2", "yes", "aim -2 0 4", "frame 1", "click left", "frame 2");
            Assert.Contains("Blocked by Animal Pen", Hud());
            Assert.Equal(MoveState.GHOST, MovingDayTool.CurrentState);
            Near(new Vector3(0f, 0f, 9f), Find("Workshop").transform.position);

            // (7, 0, 5) overlaps the House's own current spot at (6, 4). That overlap must not
            // block the move.
            Run("key Escape", "aim 6 1 4", "key Mouse2", "yes", "aim 7 0 5", "frame 1", "click left", "frame 2");
            Near(new Vector3(7f, 0f, 5f), Find("House").transform.position);
        }

        [Fact]
        public void TheWatchtowerMovesWithinItsOwnOutpostWhileTheGamesOwnChecksStillRefuseOtherBuilds()
        {
            Host.Build(NewDir());
            Run("aim -9 1 0", "key Mouse2", "yes", "aim -7 0 -1", "frame 1", "click left", "frame 2");
            Near(new Vector3(-7f, 0f, -1f), Find("Watchtower").transform.position);
            // After the move, the Watchtower has to belong to the cell that covers its new spot.
            Assert.Same(Object.FindObjectOfType<WorldDataManager>().OpenCell(-7f, -1f, DataAccessMode.Read), Find("Watchtower")._cell);

            // A right click leaves the ghost, and the build picked right after it is no part of the move.
            Run("aim -7 1 -1", "key Mouse2", "yes", "aim -7 0 -3", "frame 1", "click right", "build Host Storage Hut", "aim 6 0 -12", "frame 1", "click left", "frame 1");
            Near(new Vector3(-7f, 0f, -1f), Find("Watchtower").transform.position);
            Assert.Equal(new[] { "Moved Watchtower." }, Hud().Where(t => t.StartsWith("Moved")));

            // A second Watchtower is tried at (8, 0, 12), and Single shows it was refused. Of the
            // two Storage Huts tried next, the one at (6, 0, 4), over the House, is refused.
            Run("build Host Watchtower", "aim 8 0 12", "frame 1", "click left", "click right", "build Host Storage Hut",
                "aim 6 0 4", "frame 1", "click left", "aim 10 0 8", "frame 1", "click left", "frame 1");
            Assert.Single(Object.FindObjectsOfType<Structure>(), s => s.StructureName == "Watchtower");
            Assert.Equal(new[] { "(12.00, 0.00, -4.00)", "(6.00, 0.00, -12.00)", "(10.00, 0.00, 8.00)" },
                Object.FindObjectsOfType<Structure>().Where(s => s.StructureName == "Storage Hut").Select(s => s.transform.position.ToString()));
        }

        [Fact]
        public void ATreeMoveIsRefusedWithAnotherPlayerJoinedOrAVillagerChoppingIsDrawnRefusedOverAHouseAndEscapeOrAClickOnTheSeaLeavesTheTreeWhereItStood()
        {
            // Each refusal case gets a fresh world and ends at the key press with exactly one
            // warning.
            foreach (var (step, warning) in new[] { ("join Sigrid", "natural object moves are not available with other players connected"), ("work Astrid Pine Tree", "a villager is working on it") })
            {
                Host.Build(NewDir());
                Run(step, "aim -5 1 -5", "key Mouse2");
                Assert.Equal(new[] { "Can't move this: " + warning + "." }, Hud());
            }

            Host.Build(NewDir());
            Run("aim -5 1 -5", "key Mouse2", "yes", "aim 6 0 4", "frame 2");
            Assert.Equal(MoveState.GHOST, MovingDayTool.CurrentState);
            // The game's marker carrying the move is hidden; the preview is drawn refused over the house only.
            var carrier = ((NodeStructurePreviewData)Host.Player.GetComponent<PlayerBuilder>().previewData).previewInstance;
            Assert.False(carrier.GetComponent<MeshRenderer>().enabled);
            var look = GameObject.Find("MovingDay natural preview").GetComponentInChildren<MeshRenderer>();
            Assert.Equal("Ghost_Refused", look.sharedMaterial.name);
            Run("aim -8 0 -2", "frame 2");
            // Over free ground at (−8, 0, −2), the preview shows the tree's own material instead
            // of the refused one.
            Assert.Equal("Bark", look.sharedMaterial.name);
            Run("key Escape");
            Assert.Equal(MoveState.IDLE, MovingDayTool.CurrentState);
            var pine = Natural("Pine Tree");
            Near(new Vector3(-5f, 0f, -5f), pine.gameObject.transform.position);

            // A click out on the sea, where no ground lies under the tree's new spot.
            Run("aim -5 1 -5", "key Mouse2", "yes", "aim 0 -0.2 -29", "frame 1", "click left", "frame 2");
            Assert.Contains("The move was cancelled - the placement could not be read.", Hud());
            Near(new Vector3(-5f, 0f, -5f), pine.gameObject.transform.position);

            // Aimed at the stump's top, the ray goes on to the ground behind it.
            Run("aim -5 1 -5", "key Mouse2", "yes", "aim -3 0.6 -7", "frame 1", "click left", "frame 2");
            Assert.Contains("Moved Pine Tree.", Hud());
            pine = Natural("Pine Tree");
            Near(new Vector3(-4.286f, 0f, -10f), pine.gameObject.transform.position);
        }

        [Fact]
        public void AStumpIntoAnotherCellASaplingAPlantedPineAndAnUnhighlightedJuniperEachMoveKeepingTheirGrowth()
        {
            Host.Build(NewDir());
            Run("aim -3 0.3 -7", "key Mouse2", "yes", "frame 1");
            Assert.Equal("pine_stump", PreviewModel());
            // The stump moves from (−3, −7) to (2, −9); the tree at (−5, −5) stands in one cell
            // and (2, −9) in another. The sapling is picked up next.
            Run("aim 2 0 -9", "frame 1", "click left", "frame 2", "aim 3 0.5 -7", "key Mouse2", "yes", "frame 1");
            Assert.Equal("pine_sapling", PreviewModel());
            Run("aim 3 0 -10", "frame 1", "click left", "frame 2",
                "aim 5 1 -5", "key Mouse2", "yes", "aim 8 0 -3", "frame 1", "click left", "frame 2",
                "aim -8 0.5 -10", "key Mouse2", "yes", "aim -12 0 -8", "frame 1", "click left", "frame 2");

            Assert.Equal(new[] { "Moved Pine Stump.", "Moved Pine Sapling.", "Moved Planted Pine.", "Moved Juniper." }, Hud().Where(t => t.StartsWith("Moved")));
            Near(new Vector3(2f, 0f, -9f), Natural("Pine Stump").gameObject.transform.position);
            Assert.True(((BiomeItemInstance)Natural("Pine Stump")).IsExhausted());
            Near(new Vector3(3f, 0f, -10f), Natural("Pine Sapling").gameObject.transform.position);
            Assert.True(((ResourceItem)((InventoryItemInstance)Natural("Pine Sapling")).GetItem()).IsExhausted());
            Near(new Vector3(8f, 0f, -3f), Natural("Planted Pine").gameObject.transform.position);
            Near(new Vector3(-12f, 0f, -8f), Natural("Juniper").gameObject.transform.position);
            var dirty = Object.FindObjectOfType<PathfindingManager>().TerrainBuilder.dirtyRegions;
            // Both the old stump spot (−3, −7) and the new one (2, −9) must fall inside regions
            // marked for the navmesh to rebuild.
            Assert.Contains(dirty, r => r.Contains(new Vector2(-3f, -7f)));
            Assert.Contains(dirty, r => r.Contains(new Vector2(2f, -9f)));
        }

        [Fact]
        public void TreesLeavingTheirCellAreRefiledAndOnlyAWrittenMoveRedrawsAndMarksTheNavmesh()
        {
            Host.Build(NewDir());
            var cells = Object.FindObjectOfType<VegetationSystemPro>().VegetationCellList;
            // The villager starts work after the ghost is shown but before the click, so the
            // refusal comes when the move is written rather than when it starts.
            Run("aim -5 1 -5", "key Mouse2", "yes", "aim 2 0 -8", "frame 1", "work Astrid Pine Tree", "click left", "frame 2");
            Assert.Contains("Couldn't move Pine Tree: a villager is working on it.", Hud());
            Assert.Empty(Object.FindObjectOfType<PathfindingManager>().TerrainBuilder.dirtyRegions);
            // A refused write leaves no dirty navmesh region and leaves every vegetation cell
            // cached.
            Assert.All(cells, c => Assert.True(c.cached));

            Host.Build(NewDir());
            cells = Object.FindObjectOfType<VegetationSystemPro>().VegetationCellList;
            var world = Object.FindObjectOfType<WorldDataManager>();
            var oldPineRows = ((BiomeItemInstance)Natural("Pine Tree")).GetBuffer().instances;
            var plantedItem = ((InventoryItemInstance)Natural("Planted Pine")).GetItem();
            Run("aim -5 1 -5", "key Mouse2", "yes", "aim 2 0 -8", "frame 1", "click left", "frame 2",
                "aim 5 1 -5", "key Mouse2", "yes", "aim -3 0 -3", "frame 1", "click left", "frame 2");

            var pine = (BiomeItemInstance)Natural("Pine Tree");
            Assert.Equal(0, oldPineRows.Length);
            Assert.Same(world.OpenCell(2f, -8f, DataAccessMode.Read), pine.Cell);
            Assert.Equal(2f, pine.GetBuffer().instances.positions[pine.Index].x, 3);
            var planted = (InventoryItemInstance)Natural("Planted Pine");
            Assert.Same(world.OpenCell(-3f, -3f, DataAccessMode.Read), planted.Cell);
            // The planted pine keeps its item object: it is refiled into a new cell, not rebuilt.
            Assert.Same(plantedItem, planted.GetItem());
            Near(new Vector3(-3f, 0f, -3f), planted.GetBuffer().positions[planted.Index]);
            // The pine moves from x −5 to x 2 and the planted pine from x 5 to x −3. Only the two
            // cells centred at x −16 and x 16 are left uncached for a redraw.
            Assert.Equal(new[] { new Vector3(-16f, 0f, -16f), new Vector3(16f, 0f, -16f) }, cells.Where(c => !c.cached).Select(c => c.VegetationCellBounds.center));
        }
    }
}
