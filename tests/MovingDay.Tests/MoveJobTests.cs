/*
 * Plays each move job through the host's scripted input and checks messages, selection, ghost
 * placement and the moved world. The input covers aiming, keys, clicks, scrolling and frame steps.
 * Start clears the plug-in statics and can write a config file before building, so each test
 * begins from defaults or from exactly the options it writes. TryMove runs one fixed sequence:
 * select the connected structure, enter Move Mode, aim elsewhere and click. It reads success from
 * the HUD, so the safety tests vary only config text and setup lines.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using MovingDay;
using UnityEngine;
using Xunit;
using Host = ValheimHost.Host;

namespace MovingDay.Tests
{
    /// <summary>Each job of issue 6 typed into the host as a player types it.</summary>
    public class MoveJobTests
    {
        /// <summary>A fresh world and plug-in start with the given .cfg text (option values a user wrote).</summary>
        static void Start(string cfg = null)
        {
            // A fresh directory per start keeps config from one test out of the next.
            string dir = Path.Combine(Path.GetTempPath(), "md-move-" + System.Guid.NewGuid());
            Directory.CreateDirectory(dir);
            // Written before Build, so the plug-in reads these values when it binds its options.
            if (cfg != null) File.WriteAllText(Path.Combine(dir, "com.example.movingday.cfg"), cfg);
            Debug.WriteToConsole = false;
            // The plug-in's statics outlive a world in one test process; a new game start has none.
            MovingDaySelection.ClearSelection();
            MovingDayGhost.m_activeGhosts.Clear();
            MovingDayPlugin.m_inMoveMode = false;
            Build(dir);
        }
        /// <summary>A world built as in a new process: without the last world's plug-in patches.</summary>
        internal static void Build(string dir)
        {
            // Unpatching under the plug-in's Harmony id first keeps patches from piling up on the
            // same methods when one test process builds several worlds.
            new Harmony("com.example.movingday").UnpatchAll("com.example.movingday");
            Host.Build(dir);
        }
        static void Run(params string[] lines) { foreach (var l in lines) Host.Execute(l); }
        /// <summary>
        /// Checks membership in the HUD's message list rather than only the latest message.
        /// </summary>
        static bool Said(string msg) => MessageHud.instance.m_messages.Contains(msg);
        /// <summary>
        /// Only active objects with an exact name count, so destroyed or hidden pieces drop out.
        /// </summary>
        static GameObject[] Named(string name) => SceneObjects.GameObjects.Where(g => g.activeInHierarchy && g.name == name).ToArray();
        // The host's walls, without the orphan it buries deep for mdscan.
        static GameObject[] Walls() => Named("wood_wall(Clone)").Where(w => w.transform.position.y > -5f).ToArray();
        /// <summary>
        /// Indexes into the filtered walls in scene enumeration order.
        /// </summary>
        static GameObject Wall(int i) => Walls()[i];
        /// <summary>
        /// Reads the player's private placement-ghost field through Harmony's Traverse.
        /// </summary>
        static GameObject PlacementGhost() => Traverse.Create(Player.m_localPlayer).Field<GameObject>("m_placementGhost").Value;
        /// <summary>
        /// Lets metal stay in containers; without it the chest check refuses the move, as the chest
        /// test shows.
        /// </summary>
        const string Allow = "[Safety]\nContainerMetalAction = Allow\n";

        [Fact]
        public void SelectAndDeselectWithHighlightOnlyWithBuildTool()
        {
            Start();
            // Each G toggles the aimed piece, so two aim points select two walls.
            Run("aim 20 12 20", "key G", "aim 22 12.1 20", "key G");
            Assert.True(Said("Selected piece (Total: 2)"));
            Assert.NotNull(Wall(1).GetComponent<MovingDaySelectionHighlight>());
            Assert.NotNull(Wall(1).transform.Find("MovingDaySelectionHighlightRoot"));
            // A third G on the second wall deselects it, and the frame lets its highlight go.
            Run("key G", "frame");
            Assert.True(Said("Deselected piece (Total: 1)"));
            Assert.Null(Wall(1).GetComponent<MovingDaySelectionHighlight>());

            // A non-build item in hand clears the selection and its highlights, and G selects
            // nothing.
            Run("equip Club", "aim 20 14 20", "key G", "frame");
            Assert.Empty(MovingDaySelection.m_selectedPieces);
            Assert.Null(Wall(0).GetComponent<MovingDaySelectionHighlight>());
            Run("equip Hammer", "frame");   // the kept record brings the selection back with the tool
            Assert.Equal(new[] { Wall(0).GetComponent<Piece>() }, MovingDaySelection.m_selectedPieces);
        }

        [Fact]
        public void SelectConnectedTakesTheWholeStructureAfterAHarmlessEmptyMove()
        {
            Start();
            // L with nothing selected only reports, so the H that follows starts from a clean
            // state.
            Run("key L");
            Assert.True(Said("No pieces selected to move."));
            Run("aim 22 12.1 20", "key H");
            // H from one aimed wall gathers four connected pieces, and each gets a highlight.
            Assert.True(Said("Selected structure of 4 pieces."));
            Assert.All(MovingDaySelection.m_selectedPieces, p => Assert.NotNull(p.GetComponent<MovingDaySelectionHighlight>()));
        }

        [Fact]
        public void MoveModeGhostFollowsAimSnapsRisesAndTurnsWhileCameraAndPlacementWait()
        {
            Start();
            var cam = Object.FindObjectOfType<GameCamera>();
            // Sets the baseline distance that the end of the test checks again once Move Mode owns
            // the wheel.
            Run("scroll 1");
            Assert.Equal(3f, cam.m_distance);   // outside Move Mode the wheel zooms
            Run("aim 20 12 20", "key G", "key L");
            Assert.True(Said("Entered Move Mode. Left Click to place, Right Click/Esc to cancel."));
            // The game's own placement ghost is hidden while Move Mode shows one ghost for the
            // single selected wall.
            Assert.False(PlacementGhost().activeSelf);
            var ghost = MovingDayGhost.m_activeGhosts.Single().gameObject;

            Run("aim 24.3 10.56 20.3", "frame");   // the ghost's left snap point meets the second wall's
            Assert.True(Vector3.Distance(new Vector3(24f, 12.1f, 20f), ghost.transform.position) < 0.01f);
            Assert.Equal(Wall(0).GetComponent<Piece>(), Traverse.Create(Player.m_localPlayer).Field<Piece>("m_hoveringPiece").Value);

            Run("hold UpArrow", "frame 30", "release UpArrow", "frame");
            // Thirty held frames lift the ghost by 2.5 m, so the expected height is 12.1 + 2.5 =
            // 14.6, to two decimals.
            Assert.Equal(12.1f + 2.5f, ghost.transform.position.y, 2);
            Run("key Home");
            Assert.True(Said("Height adjustment reset to 0 (flush)."));
            Run("aim 30 10.6 30", "scroll 1");
            // One notch turns the ghost to 22.5 degrees.
            Assert.Equal(22.5f, ghost.transform.eulerAngles.y, 2);
            Assert.Equal(3f, cam.m_distance);   // the wheel turned the ghost, not the camera
        }

        [Fact]
        public void GameGhostSnappedToAnOffGridPieceTurnsToItsYaw()
        {
            Start();
            Run("aim 19.99 14 19.9", "frame");   // the ghost's right snap point meets the top wall's, which stands at 5 degrees
            // Matched within a tenth of a degree, while the position must coincide with the top
            // wall's.
            Assert.Equal(5f, PlacementGhost().transform.eulerAngles.y, 1);
            Assert.True(Vector3.Distance(Wall(2).transform.position, PlacementGhost().transform.position) < 0.01f);
        }

        [Fact]
        public void ConfirmMovesPiecesRecordsAnimalsChestAndTerrainAndHoldsSupportForAWhile()
        {
            Start(Allow);
            // Ground is raised inside the structure before the move, so the test can check that
            // the terrain travels with it.
            Run("raise 20 21 2 0.5", "aim 22 12.1 20", "key H", "key L", "aim 10 10.3 25", "frame", "hold LeftControl", "frame");
            var before = Walls().Select(w => w.transform.position).ToArray();
            Vector3 boar = Named("Boar")[0].transform.position;
            Run("scroll 1", "scroll 1", "scroll 1", "scroll 1", "click left", "release LeftControl", "frame");   // four notches: half a turn
            Assert.True(Said("Structure moved successfully!"));

            // The first wall is the pivot. Each wall must land at pivot plus its old offset from
            // the first wall, turned 90 degrees. Its record's position and yaw must match the
            // object.
            Vector3 pivot = Wall(0).transform.position;
            Quaternion turn = Quaternion.Euler(0f, 90f, 0f);
            for (int i = 0; i < 3; i++)
            {
                Assert.True(Vector3.Distance(pivot + turn * (before[i] - before[0]), Wall(i).transform.position) < 0.01f);
                Assert.Equal(Wall(i).transform.position, Wall(i).GetComponent<ZNetView>().GetZDO().GetPosition());
                Assert.Equal(90f, Wall(i).GetComponent<ZNetView>().GetZDO().GetRotation().eulerAngles.y, 1);
            }
            // The boar inside keeps its offset to the pivot, turned the same way.
            Assert.True(Vector3.Distance(pivot + turn * (boar - before[0]), Named("Boar")[0].transform.position) < 0.01f);
            // The chest's contents survive the move unchanged, copper included, because Allow is
            // set.
            Assert.Equal("Woodx20,Copperx5", string.Join(",", Object.FindObjectOfType<Container>().GetInventory().GetAllItems().Select(i => i.m_shared.m_name + "x" + i.m_stack)));
            // The raised ground went along (one metre on from the pivot, turned) and the old spot is level again.
            Vector3 raised = pivot + turn * Vector3.forward;
            Assert.Equal(0.5f, ZoneSystem.instance.GetGroundHeight(raised) - MovingDayTerrain.GetBaseHeight(raised), 1);
            // The old raised spot reads base height again, to two decimals.
            Assert.Equal(0f, ZoneSystem.instance.GetGroundHeight(new Vector3(20f, 0f, 21f)) - MovingDayTerrain.GetBaseHeight(new Vector3(20f, 0f, 21f)), 2);

            // Without MoveTamedAnimals the boar stays; a structure set down in the air stands 5 s, then falls.
            Start("[Safety]\nContainerMetalAction = Allow\nMoveTamedAnimals = false\n");
            boar = Named("Boar")[0].transform.position;
            // The held UpArrow lifts the ghost so the structure is set down in the air.
            Run("aim 22 12.1 20", "key H", "key L", "aim 10 10.3 25", "hold UpArrow", "frame 60", "release UpArrow", "click left", "frame 240");
            Assert.Equal(boar, Named("Boar")[0].transform.position);
            // The walls still stand 240 frames after placing.
            Assert.Equal(3, Walls().Length);
            Run("frame 70");
            // 70 frames later they are gone, so support is held only for a window after the move.
            Assert.Empty(Walls());
        }

        /// <summary>Sets the world up, selects the structure and tries to move it 15 m away; true when it moved.</summary>
        static bool TryMove(string cfg, params string[] setup)
        {
            Start(cfg);
            Run(setup);
            // The target differs from the confirm test's aim only in z, so a refusal comes from
            // the safety checks rather than from placement.
            Run("aim 22 12.1 20", "key H", "key L", "aim 10 10.3 30", "frame", "click left");
            return Said("Structure moved successfully!");
        }

        [Fact]
        public void PlayerSafetyAndPlayerMetalOptions()
        {
            // By default the host standing inside refuses the move.
            Assert.False(TryMove(Allow, "player Host 19 11 17.5"));
            Assert.True(Said("Cannot move: You are inside the building."));
            Assert.True(TryMove(Allow + "PlayerSafetyAction = Teleport\n", "player Host 19 11 17.5"));
            // Teleport carries the host along, so he ends beyond z 25.
            Assert.True(Player.m_localPlayer.transform.position.z > 25f);
            Assert.True(TryMove(Allow + "PlayerSafetyAction = Ignore\n", "player Host 19 11 17.5"));
            // Ignore leaves the host exactly where he stood.
            Assert.Equal(17.5f, Player.m_localPlayer.transform.position.z);

            // Another player inside is named in the refusal; with Ignore he stays put.
            Assert.False(TryMove(Allow + "PlayerSafetyAction = Block\n", "player Bob 21 11 19"));
            Assert.True(Said("Cannot move: Player 'Bob' is inside."));
            Assert.True(TryMove(Allow + "PlayerSafetyAction = Ignore\n", "player Bob 21 11 19"));
            Assert.Equal(19f, Named("Bob")[0].transform.position.z);

            // Iron on a player inside still refuses the move under Ignore, until PlayerMetalAction
            // allows it.
            Assert.False(TryMove(Allow + "PlayerSafetyAction = Ignore\n", "player Bob 21 11 19", "give Bob Iron 3"));
            Assert.True(Said("Cannot move: Player 'Bob' is carrying non-teleportable items."));
            Assert.True(TryMove(Allow + "PlayerSafetyAction = Ignore\nPlayerMetalAction = Allow\n", "player Bob 21 11 19", "give Bob Iron 3"));
            Assert.True(TryMove(Allow + "PlayerSafetyAction = Teleport\nPlayerMetalAction = LeaveBehind\n", "player Host 19 11 17.5", "give Host Iron 3"));
            // LeaveBehind wins over Teleport for a player carrying metal.
            Assert.Equal(17.5f, Player.m_localPlayer.transform.position.z);   // left behind, not carried along
        }

        [Fact]
        public void ChestSafetyAndContainerMetalOptions()
        {
            // An open container refuses the move by default; ChestSafetyAction Ignore lets it go
            // ahead.
            Assert.False(TryMove(Allow, "open"));
            Assert.True(Said("Cannot move: A container is currently open/in use."));
            Assert.True(TryMove(Allow + "ChestSafetyAction = Ignore\n", "open"));

            // With no config the chest's copper refuses the move.
            Assert.False(TryMove(null));
            Assert.True(Said("Cannot move: Chest contains non-teleportable items."));
            Assert.True(TryMove(Allow));
            Assert.Contains(Named("piece_chest_wood(Clone)")[0].GetComponent<Container>().GetInventory().GetAllItems(), i => i.m_shared.m_name == "Copper");

            // Drop moves the copper out of the chest into one crate standing at (21,21) in x and
            // z.
            Assert.True(TryMove("[Safety]\nContainerMetalAction = Drop\n"));
            var crate = Named("CargoCrate(Clone)").Single();
            Assert.Equal(new Vector2(21f, 21f), new Vector2(crate.transform.position.x, crate.transform.position.z));
            Assert.Equal("Copper", crate.GetComponent<Container>().GetInventory().GetAllItems().Single().m_shared.m_name);
            Assert.DoesNotContain(Named("piece_chest_wood(Clone)")[0].GetComponent<Container>().GetInventory().GetAllItems(), i => i.m_shared.m_name == "Copper");
        }

        [Fact]
        public void CancelWithRightClickLeavesEverythingAndKeepsTheSelection()
        {
            Start();
            Run("aim 20 12 20", "key G", "aim 22 12.1 20", "key G");
            var before = Walls().Select(w => w.transform.position).ToArray();
            Run("key L", "aim 10 10.3 25", "frame");
            // The ghost objects are captured before canceling; Assert.False(g) uses Unity's bool
            // conversion, which is false once an object is destroyed.
            var ghosts = MovingDayGhost.m_activeGhosts.Select(g => g.gameObject).ToList();
            Run("click right", "frame");
            Assert.True(Said("Move canceled."));
            Assert.All(ghosts, g => Assert.False(g));
            Assert.Equal(before, Walls().Select(w => w.transform.position).ToArray());
            Assert.Equal(2, MovingDaySelection.m_selectedPieces.Count);
            // Canceling restores the game's own placement ghost.
            Assert.True(PlacementGhost().activeSelf);
        }

        [Fact]
        public void SharedSelectionIsOwnUntilAnotherPlugInOffersOne()
        {
            Start();
            // The reference is kept so the test can see whether the selection property still
            // returns this set.
            var own = MovingDaySelection.m_selectedPieces;
            // Another plug-in, loaded beside this one, that keeps its selected pieces in a public static set.
            var asm = AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("PrefabHammer"), AssemblyBuilderAccess.Run);
            var tb = asm.DefineDynamicModule("PrefabHammer").DefineType("PrefabHammer.PrefabHammerPlugin", TypeAttributes.Public);
            tb.DefineField("m_selectedPieces", typeof(System.Collections.Generic.HashSet<Piece>), FieldAttributes.Public | FieldAttributes.Static);
            var shared = new System.Collections.Generic.HashSet<Piece>();
            // The field is static, so it is set with a null target.
            tb.CreateType().GetField("m_selectedPieces").SetValue(null, shared);
            // Until the plug-in starts again, the selection keeps its own set even though the
            // other type now exists.
            Assert.Same(own, MovingDaySelection.m_selectedPieces);

            Start();
            Run("aim 20 12 20", "key G");
            // After a restart, selections go into the other plug-in's set.
            Assert.Same(shared, MovingDaySelection.m_selectedPieces);
            Assert.Equal(new[] { Wall(0).GetComponent<Piece>() }, shared);
        }
    }
}
