/*
 * Drives the mdscan and mdclean console commands through the host's command line and reads back
 * what the console printed. Each test rebuilds a world in a fresh temp directory and scans it. It
 * picks the seeded orphans out by the tag printed beside each one. It then checks counts, radius
 * filters, deletions, the server round trip for admin and non-admin clients, and removal of
 * destroyed records from the scene table. LiveIds snapshots the surviving records, so a test can
 * prove exactly which ones a command removed.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;
using ValheimHost;
using Xunit;

namespace MovingDay.Tests
{
    /// <summary>The mdscan / mdclean console commands typed into the host world, which seeds one orphan of each kind beside healthy records.</summary>
    public class ConsoleCommandTests
    {
        /// <summary>
        /// A new Guid per build gives each test its own directory, so no config or save state
        /// carries over.
        /// </summary>
        static void Build() => MoveJobTests.Build(Path.Combine(Path.GetTempPath(), "md-console-" + System.Guid.NewGuid()));

        /// <summary>Types the lines and returns what the console printed for them.</summary>
        static List<string> Type(params string[] lines)
        {
            // The buffer length is noted before executing, so only lines printed by these commands
            // are returned even though the buffer keeps earlier output.
            int from = Console.instance.m_chatBuffer.Count;
            foreach (string l in lines) Host.Execute(l);
            return Console.instance.m_chatBuffer.Skip(from).ToList();
        }

        /// <summary>The ids of the records the world still holds.</summary>
        static List<string> LiveIds() => Enumerable.Range(1, 200).Select(i => ZDOMan.instance.GetZDO(new ZDOID(1001L, (uint)i)))
            .Where(z => z != null && z.IsValid()).Select(z => z.m_uid.ToString()).ToList();

        /// <summary>
        /// Single throws unless exactly one scan line carries the marker and this tag, so each tag
        /// must name one orphan; the first user:id pair on the line is returned, for example
        /// "1001:7".
        /// </summary>
        static string IdOf(List<string> output, string tag) => Regex.Match(output.Single(l => l.Contains("MD] ") && l.Contains("[" + tag + "]")), @"\d+:\d+").Value;

        [Fact]
        public void MdscanListsTheOrphansOfEachKindWithinTheRangeAsked()
        {
            Build();
            // With no argument the scan covers all loaded sectors, so all four kinds show up.
            var all = Type("console mdscan");
            Assert.Contains("[MovingDay] MovingDay Scan: Found 4 orphaned ZDO(s) across loaded sectors.", all);
            Assert.Contains(all, l => l.Contains("(wood_wall_MovingDayGhost) at (12,11,8) [Ghost Tag]"));
            Assert.Contains(all, l => l.Contains("at (6,10,14) [Missing Prefab] | Creator: Aldo"));
            Assert.Contains(all, l => l.Contains("(wood_wall) at (-25,-12,-25) [Deep Underground]") && l.Contains("Buried 22.1m"));
            Assert.Contains(all, l => l.Contains("(piece_chest_wood) at (100,-300,100) [Void]"));

            // origin: 50 m round (0,0,0); here: 20 m round the player at (10,10); a number: that radius round the player.
            Assert.Contains("[MovingDay] MovingDay Scan: Found 3 orphaned ZDO(s) within 50m.", Type("console mdscan origin"));
            Assert.Contains("[MovingDay] MovingDay Scan: Found 2 orphaned ZDO(s) within 20m.", Type("console mdscan here"));
            // The smallest radius leaves only the ghost-tagged piece.
            var near = Type("console mdscan 5");
            Assert.Contains("[MovingDay] MovingDay Scan: Found 1 orphaned ZDO(s) within 5m.", near);
            Assert.Contains(near, l => l.Contains("[Ghost Tag]"));
        }

        [Fact]
        public void MdcleanDestroysOnlyTheOrphansMeantAndRefusesBadIds()
        {
            Build();
            var scan = Type("console mdscan");
            string ghost = IdOf(scan, "Ghost Tag"), missing = IdOf(scan, "Missing Prefab"), deep = IdOf(scan, "Deep Underground"), voidId = IdOf(scan, "Void");
            var before = LiveIds();

            // A malformed id and an unknown id are both refused before anything is destroyed,
            // which the unchanged snapshot confirms.
            Assert.Contains("[MovingDay] Invalid ZDOID format. Expected <userID>:<id>", Type("console mdclean 1001:x"));
            Assert.Contains("[MovingDay] ZDO 5:99 not found in loaded sectors.", Type("console mdclean 5:99"));
            Assert.Equal(before, LiveIds());

            // The id comes from the scan output, so it is already in the user:id form the command
            // parses.
            Assert.Contains(Type("console mdclean " + ghost), l => l.StartsWith("[MovingDay] Cleaned ZDO " + ghost));
            // A bare number is a radius round the origin: the buried wall 35 m from it goes, though 49 m from the player.
            Assert.Contains("[MovingDay] Cleaned 2 orphaned ZDO(s).", Type("console mdclean 40"));
            // After the single clean and the radius clean, the ghost, missing-prefab and deep
            // records are gone and the void chest is still there.
            Assert.Equal(before.Except(new[] { ghost, missing, deep }), LiveIds());
            // Both lines run and their output is joined; the void chest lies outside both radii,
            // so each finds nothing.
            Assert.Contains("[MovingDay] No orphaned ZDOs found to clean.", Type("console mdclean here", "console mdclean origin"));
            // "all" ignores distance and takes the one orphan left.
            Assert.Contains("[MovingDay] Cleaned 1 orphaned ZDO(s).", Type("console mdclean all"));
            Assert.Equal(before.Except(new[] { ghost, missing, deep, voidId }), LiveIds());
        }

        [Fact]
        public void ClientRequestsAreCarriedOutByTheServerAndANonAdminClientIsRefused()
        {
            Build();
            var before = LiveIds();
            // Once connected as an admin client, commands go to the server, whose replies carry
            // their own prefix and cover the whole world rather than loaded sectors.
            Type("connect alice admin");
            var scan = Type("console mdscan");
            Assert.Contains("[MovingDay] MovingDay Server Scan: Found 4 orphaned ZDO(s) across world.", scan);
            Assert.Contains(scan, l => l.StartsWith("[Server MD]") && l.Contains("[Void]"));
            // Records another client owns: the server takes them over, as only an owner's destroy counts.
            foreach (string tag in new[] { "Ghost Tag", "Void" }) Zdo(IdOf(scan, tag)).SetOwner(3003L);
            // The server's "here" takes two records near the player; the deep wall is not among
            // them and survives, as the final snapshot shows.
            Assert.Contains("[MovingDay] Server permanently cleaned 2 orphaned ZDO(s) across world.", Type("console mdclean here"));
            Assert.Contains("[MovingDay] Server permanently cleaned 1 orphaned ZDO(s) across world.", Type("console mdclean " + IdOf(scan, "Void")));
            Assert.Equal(before.Except(new[] { IdOf(scan, "Ghost Tag"), IdOf(scan, "Missing Prefab"), IdOf(scan, "Void") }), LiveIds());

            // The server refuses bob's scan; bob's own game already refuses his clean.
            Build();
            Type("connect bob");
            // The scan refusal comes back with the server prefix, while the clean refusal carries
            // the local prefix.
            Assert.Contains("[MovingDay Server] You are not permitted to use this command without admin status.", Type("console mdscan"));
            Assert.Contains("[MovingDay] You are not permitted to use this command without admin status.", Type("console mdclean all"));
            Assert.Equal(before, LiveIds());
        }

        [Fact]
        public void GameStartClearsTheServerFlagAndTheClientsPingIsAnsweredThroughRpcsRegisteredAgain()
        {
            // Set true before building to prove Game.Start resets it; the following scan then runs
            // locally and reports loaded sectors.
            MovingDayPlugin.s_serverHasMovingDay = true;
            Build();
            Assert.False(MovingDayPlugin.s_serverHasMovingDay);
            Assert.Contains("[MovingDay] MovingDay Scan: Found 4 orphaned ZDO(s) across loaded sectors.", Type("console mdscan"));

            // The client's routed RPC is new, so only the handlers Game.Start registers again can take the server's pong.
            Type("connect alice admin");
            // The ping and pong exchanged while connecting set the flag, after which mdscan asks
            // the server instead of scanning locally.
            Assert.True(MovingDayPlugin.s_serverHasMovingDay);
            Assert.Contains("[MovingDay] Requesting scan from dedicated server...", Type("console mdscan"));
        }

        /// <summary>
        /// Reads the scene's private record-to-view table by reflection, so the test can see which
        /// records still have a shown object.
        /// </summary>
        static Dictionary<ZDO, ZNetView> Instances() => (Dictionary<ZDO, ZNetView>)typeof(ZNetScene)
            .GetField("m_instances", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(ZNetScene.instance);
        /// <summary>
        /// The parse result is ignored; callers only pass ids taken from scan output.
        /// </summary>
        static ZDO Zdo(string id) { MovingDayPlugin.TryParseZDOID(id, out ZDOID zdoid); return ZDOMan.instance.GetZDO(zdoid); }
        /// <summary>
        /// Used below as a Harmony prefix on ZNetView.ResetZDO, so tearing down a view throws.
        /// </summary>
        static void FailTeardown() => throw new System.InvalidOperationException("teardown failed");

        [Fact]
        public void ADestroyedRecordTakesItsObjectAndLeavesTheSceneTableEvenWhenTeardownThrows()
        {
            Build();
            var scan = Type("console mdscan");
            ZDO deep = Zdo(IdOf(scan, "Deep Underground")), chest = Zdo(IdOf(scan, "Void"));
            ZNetView wall = Instances()[deep], chestView = Instances()[chest];
            // Counted while both the deep wall and the chest are shown.
            int shown = Instances().Count;

            // The frame lets Unity finish destroying the view; `wall == null` uses Unity's
            // overloaded equality, which is true for a destroyed object.
            Type("console mdclean " + deep.m_uid, "frame");
            Assert.Null(wall.GetZDO());
            Assert.True(wall == null);
            Assert.False(Instances().ContainsKey(deep));
            // A record with no object shown goes to the scene's own handler, and the table keeps the rest.
            Type("console mdclean " + IdOf(scan, "Missing Prefab"));
            // Only the deep wall's entry has left the table; the missing-prefab record had no
            // entry, so the count drops by one.
            Assert.Equal(shown - 1, Instances().Count);

            var warnings = new List<string>();
            Application.LogCallback log = (text, trace, type) => { if (type == LogType.Warning) warnings.Add(text); };
            var harmony = new Harmony("test.failing-teardown");
            // Patched under its own Harmony id, so UnpatchAll in finally removes only this prefix
            // and leaves the plug-in's patches alone.
            harmony.Patch(AccessTools.Method(typeof(ZNetView), "ResetZDO"), prefix: new HarmonyMethod(typeof(ConsoleCommandTests), nameof(FailTeardown)));
            Application.logMessageReceived += log;
            try { Type("console mdclean " + chest.m_uid, "frame"); }
            finally { Application.logMessageReceived -= log; harmony.UnpatchAll("test.failing-teardown"); }
            // Even when teardown throws, a warning is logged, the table entry is removed and the
            // record invalidated. The view object itself is left alive, which Unity equality
            // reports as non-null.
            Assert.Contains(warnings, w => w.Contains("Handled exception in OnZDODestroyed for ZDO " + chest.m_uid + ": teardown failed"));
            Assert.False(Instances().ContainsKey(chest));
            Assert.False(chest.IsValid());
            Assert.True(chestView != null);
        }
    }
}
