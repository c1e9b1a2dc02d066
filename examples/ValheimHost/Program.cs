// Host example for src/MovingDay: does the loader's and the game's part and no more. It builds a small
// world, adds the real MovingDayPlugin so Awake() and Start() run as the loader runs them, then runs
// frames driven by typed lines from standard input.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using MovingDay;
using UnityEngine;

namespace ValheimHost
{
    public static class Host
    {
        public static MovingDayPlugin Plugin;

        /// <summary>Ground, a few built pieces with a chest, a tamed animal, the local player holding the build tool, then the plug-in.</summary>
        public static void Build(string configDir = null)
        {
            SceneObjects.Clear();
            if (configDir != null) Paths.ConfigPath = configDir;
            LayerMask.SetLayerName(10, "piece");
            LayerMask.SetLayerName(11, "terrain");
            new ZDOMan(1001L);
            new ZRoutedRpc(1001L);
            var game = new GameObject("_GameMain");
            game.AddComponent<ZNet>();
            var scene = game.AddComponent<ZNetScene>();
            game.AddComponent<ZoneSystem>();
            game.AddComponent<ClutterSystem>();
            game.AddComponent<MessageHud>();
            game.AddComponent<Console>();
            game.AddComponent<Chat>();

            var ground = new GameObject("Heightmap") { layer = 11 };
            var hm = ground.AddComponent<Heightmap>();
            ground.transform.position = new Vector3(0f, 0f, 0f);
            hm.m_width = 64; hm.m_scale = 1f;
            hm.m_heights = new float[65 * 65];
            for (int z = 0; z <= 64; z++) for (int x = 0; x <= 64; x++) hm.m_heights[z * 65 + x] = 10f + x * 0.01f;
            hm.Regenerate();

            var wall = PiecePrefab("wood_wall", new Vector3(2f, 2f, 0.2f), false);
            var chest = PiecePrefab("piece_chest_wood", new Vector3(1f, 1f, 1f), true);
            PiecePrefab("CargoCrate", new Vector3(0.5f, 0.5f, 0.5f), true);
            scene.AddPrefab(new GameObject("portal_wood")).AddComponent<TeleportWorld>();
            Place(wall, new Vector3(20f, 12f, 20f), 0f);
            Place(wall, new Vector3(22f, 12.1f, 20f), 0f);
            Place(wall, new Vector3(20f, 14f, 20f), 5f);   // off the 22.5-degree grid, as a hand-turned piece stands
            var c = Place(chest, new Vector3(21f, 11.5f, 21f), 0f).GetComponent<Container>();
            c.GetInventory().AddItem(new ItemDrop.ItemData { m_stack = 20, m_shared = { m_name = "Wood" } });
            c.GetInventory().AddItem(new ItemDrop.ItemData { m_stack = 5, m_shared = { m_name = "Copper", m_teleportable = false } });

            var boar = new GameObject("Boar");
            boar.transform.position = new Vector3(23f, 11.2f, 22f);
            boar.AddComponent<ZNetView>();
            boar.AddComponent<Character>().m_tamed = true;
            boar.AddComponent<Rigidbody>();

            var playerObj = new GameObject("Player");
            playerObj.transform.position = new Vector3(10f, 10.5f, 10f);
            var player = playerObj.AddComponent<Player>();
            player.m_playerName = "Host"; player.m_playerID = 1001L;
            Player.m_localPlayer = player;
            player.EquipItem(new ItemDrop.ItemData { m_shared = { m_name = "Hammer", m_buildPieces = new PieceTable { m_selected = wall } } });
            var cam = new GameObject("Main Camera") { tag = "MainCamera" };
            cam.AddComponent<Camera>();
            cam.AddComponent<GameCamera>();
            Aim(new Vector3(20f, 12f, 20f));
            game.AddComponent<Game>();
            SeedOrphans(scene);

            Plugin = new GameObject("BepInEx_Manager").AddComponent<MovingDayPlugin>();
            FrameLoop.RunFrame();
        }

        /// <summary>A piece's prefab, kept by the scene before its parts are added, so it never wakes and holds no record.</summary>
        static GameObject PiecePrefab(string name, Vector3 size, bool container)
        {
            var go = ZNetScene.instance.AddPrefab(new GameObject(name) { layer = 10 });
            go.AddComponent<BoxCollider>().size = size;
            var shape = GameObject.CreatePrimitive(PrimitiveType.Cube);
            go.AddComponent<MeshFilter>().sharedMesh = shape.GetComponent<MeshFilter>().sharedMesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = shape.GetComponent<MeshRenderer>().sharedMaterial;
            UnityEngine.Object.DestroyImmediate(shape);
            go.AddComponent<ZNetView>();
            go.AddComponent<Piece>();
            go.AddComponent<WearNTear>();
            if (container) go.AddComponent<Container>();
            foreach (float x in new[] { -size.x / 2f, size.x / 2f })
            {
                var snap = new GameObject("_snappoint") { tag = "snappoint" };
                snap.transform.SetParent(go.transform, false);
                snap.transform.localPosition = new Vector3(x, -size.y / 2f, 0f);
            }
            return go;
        }

        /// <summary>Builds a piece as the player does: its record names the builder.</summary>
        static GameObject Place(GameObject prefab, Vector3 pos, float yaw)
        {
            var go = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.Euler(0f, yaw, 0f));
            go.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_creator, 1001L);
            return go;
        }

        /// <summary>
        /// Records the plug-in's scan should tag, beside healthy ones: a build ghost's record (12,11,8) and one of an
        /// uninstalled mod's prefab (6,10,14) near the player, a wall buried 22 m deep (-25,-12,-25) and a chest fallen
        /// into the void (100,-300,100); healthy: a wall sunk just under 15 m (0,-4,5) and a portal, not a piece,
        /// buried deeper (3,-20,3). The tamed boar's prefab is listed too, so its record resolves.
        /// </summary>
        static void SeedOrphans(ZNetScene scene)
        {
            scene.AddPrefab(new GameObject("Boar"));
            Record(scene.AddPrefab(new GameObject("wood_wall_MovingDayGhost")).name, new Vector3(12f, 11f, 8f));
            Record("OldModBench", new Vector3(6f, 10.2f, 14f)).Set(ZDOVars.s_creatorName, "Aldo");
            Place(scene.GetPrefab("wood_wall"), new Vector3(-25f, -12f, -25f), 0f);
            Place(scene.GetPrefab("piece_chest_wood"), new Vector3(100f, -300f, 100f), 0f);
            Record("wood_wall", new Vector3(0f, -4f, 5f));
            Record("portal_wood", new Vector3(3f, -20f, 3f)).Set(ZDOVars.s_tag, "Home");
        }

        /// <summary>A record with no object shown for it, as in a sector no one is near.</summary>
        static ZDO Record(string prefab, Vector3 pos)
        {
            ZDO zdo = ZDOMan.instance.CreateNewZDO(pos, prefab.GetStableHashCode());
            zdo.Set(ZDOVars.s_creator, 1001L);
            return zdo;
        }

        /// <summary>
        /// Joins the world as a client on the machine hostName, connected to the server this host runs in the same
        /// process (its admin list names hostName if asked), then starts the client's game; typed lines then run on the client.
        /// </summary>
        public static void Connect(string hostName, bool admin)
        {
            ZNet server = ZNet.instance;
            if (!server.IsServer()) { System.Console.WriteLine("Already connected."); return; }
            if (admin) server.m_adminList.Add(hostName);
            new ZRoutedRpc(2002L);
            var client = new GameObject("_ClientMain");
            client.AddComponent<ZNet>().Connect(server, hostName);
            client.AddComponent<Game>();
            FrameLoop.RunFrame();
            System.Console.WriteLine("Connected as client " + hostName + (admin ? " (admin)" : "") + ".");
        }

        /// <summary>Points the camera from above the player at a world point.</summary>
        public static void Aim(Vector3 target)
        {
            var cam = Camera.main.transform;
            cam.position = Player.m_localPlayer.transform.position + Vector3.up * 2f;
            cam.rotation = Quaternion.LookRotation(target - cam.position);
        }

        static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
        static KeyCode K(string s) => (KeyCode)Enum.Parse(typeof(KeyCode), s, true);

        /// <summary>Runs one typed line; returns false on quit.</summary>
        public static bool Execute(string line)
        {
            string[] p = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (p.Length == 0) return true;
            switch (p[0].ToLowerInvariant())
            {
                case "key": Input.Press(K(p[1])); FrameLoop.RunFrame(); break;
                case "hold": Input.Hold(K(p[1])); break;
                case "release": Input.Release(K(p[1])); break;
                case "aim": Aim(new Vector3(F(p[1]), F(p[2]), F(p[3]))); break;
                case "scroll": Input.Scroll(F(p[1])); FrameLoop.RunFrame(); break;
                case "click": Input.Press(p.Length > 1 && p[1] == "right" ? KeyCode.Mouse1 : KeyCode.Mouse0); FrameLoop.RunFrame(); break;
                case "frame": for (int i = 0, n = p.Length > 1 ? int.Parse(p[1]) : 1; i < n; i++) FrameLoop.RunFrame(); break;
                case "console": Console.instance.TryRunCommand(line.Trim().Substring(7).Trim()); break;
                case "connect": Connect(p[1], p.Length > 2 && p[2] == "admin"); break;
                case "list":
                    var ghost = Traverse.Create(Player.m_localPlayer).Field<GameObject>("m_placementGhost").Value;
                    System.Console.WriteLine("  camera distance=" + UnityEngine.Object.FindObjectOfType<GameCamera>().m_distance.ToString("F1") + " build ghost="
                        + (ghost != null && ghost.activeSelf ? "shown pos=" + ghost.transform.position + " yaw=" + ghost.transform.eulerAngles.y.ToString("F1") : "hidden"));
                    foreach (var go in SceneObjects.GameObjects.Where(g => g.activeInHierarchy && (g.GetComponent<Piece>() != null || g.GetComponent<Character>() != null)).ToList())
                        System.Console.WriteLine("  " + go.name + " pos=" + go.transform.position + " yaw=" + go.transform.eulerAngles.y.ToString("F1")
                            + (go.GetComponent<Container>() is Container c ? " items=" + string.Join(",", c.GetInventory().GetAllItems().Select(i => i.m_shared.m_name + "x" + i.m_stack)) : ""));
                    break;
                case "help":
                    System.Console.WriteLine("key K | hold K | release K | aim x y z | scroll n | click left|right | frame n | console <line> | connect host [admin] | list | help | quit"
                        + " | player name x y z | give name item n | equip item | open | raise x z radius metres");
                    break;
                case "player": case "give": case "equip": case "open": case "raise": World(p); break;
                case "quit": return false;
                default: System.Console.WriteLine("Unknown command; type help."); break;
            }
            return true;
        }

        // --- World set-up typed by the user: other players, their items, a chest in use, dug or raised ground. ---

        /// <summary>Runs "player", "give", "equip", "open" or "raise".</summary>
        static void World(string[] p)
        {
            Player named = p.Length > 1 ? Player.GetAllPlayers().FirstOrDefault(x => x.GetPlayerName() == p[1]) : null;
            switch (p[0].ToLowerInvariant())
            {
                case "player": // moves the named player, or lets a new one join there
                    var to = new Vector3(F(p[2]), F(p[3]), F(p[4]));
                    if (named == null)
                    {
                        named = new GameObject(p[1]).AddComponent<Player>();
                        named.m_playerName = p[1]; named.m_playerID = 2000L + Player.GetAllPlayers().Count;
                    }
                    named.transform.position = to;
                    break;
                case "give": // ores and metals cannot go through a portal
                    bool metal = new[] { "Copper", "Tin", "Iron", "Bronze", "Silver" }.Contains(p[2]);
                    named.GetInventory().AddItem(new ItemDrop.ItemData { m_stack = int.Parse(p[3]), m_shared = { m_name = p[2], m_teleportable = !metal } });
                    break;
                case "equip": // the local player takes the hammer (the build tool) or another item in hand
                    var hammer = new ItemDrop.ItemData { m_shared = { m_name = p[1] } };
                    if (p[1] == "Hammer") hammer.m_shared.m_buildPieces = new PieceTable { m_selected = ZNetScene.instance.GetPrefab("wood_wall") };
                    Player.m_localPlayer.EquipItem(hammer);
                    break;
                case "open": // someone has every chest open
                    foreach (var c in UnityEngine.Object.FindObjectsOfType<Container>()) c.m_inUse = true;
                    break;
                case "raise": // the hoe raises (or digs with a negative value) the ground around x z
                    var at = new Vector3(F(p[1]), 0f, F(p[2]));
                    Heightmap.FindHeightmap(at).RaiseGround(at, F(p[3]), F(p[4]));
                    break;
            }
            System.Console.WriteLine("  ok");
        }

        public static void Main()
        {
            Build();
            System.Console.WriteLine("Config " + Plugin.Config.ConfigFilePath + ":");
            foreach (string l in File.ReadAllLines(Plugin.Config.ConfigFilePath).Where(l => l.Contains(" = ")))
                System.Console.WriteLine("  " + l);
            System.Console.WriteLine("World ready. Type help for commands.");
            string line;
            while ((line = System.Console.ReadLine()) != null)
            {
                // A name that matches nothing, an unknown key or a missing number is reported and the line skipped.
                try { if (!Execute(line)) break; }
                catch (Exception e) when (e is ArgumentException || e is FormatException || e is IndexOutOfRangeException || e is NullReferenceException)
                { System.Console.WriteLine("Can't do that: " + e.Message); }
            }
        }
    }
}
