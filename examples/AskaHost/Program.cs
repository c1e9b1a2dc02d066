// Host example for src/AskaMovingDay: does the loader's and the game's part and no more. It
// loads the real Plugin as the BepInEx 6 chainloader does at game start (Load()), then builds a small
// settlement, then runs frames driven by typed lines from standard input.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using AskaMovingDay;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using SandSailorStudio;
using SandSailorStudio.Inventory;
using SandSailorStudio.Localization;
using SandSailorStudio.UI;
using SSSGame;
using SSSGame.AI;
using SSSGame.Network;
using SSSGame.Pathfinding;
using SSSGame.Render;
using SSSGame.UI;
using SSSGame.Vegetation;
using Unity.Mathematics;
using UnityEngine;
using AwesomeTechnologies.VegetationSystem;

namespace AskaHost
{
    /// <summary>
    /// Holds the scene that Build makes and the state that Execute and Report share from one typed
    /// line to the next. Build has to run first, because Execute reads Player, Settlement and the
    /// templates that Build registers.
    /// </summary>
    public static class Host
    {
        /// <summary>
        /// Structure prefabs sit on layer 8, their trigger footprints on layer 9 and vegetation on
        /// layer 10. The shared tool's footprintCheckMask is 1 &lt;&lt; 8 = 256, so its footprint
        /// checks only see structure bodies.
        /// </summary>
        public const int StructureLayer = 8, StructureVolumeLayer = 9, VegetationLayer = 10;
        public static Plugin Plugin;
        public static Character Player;
        public static Settlement Settlement;
        /// <summary>
        /// An inactive parent for every prefab made by Prefab, so the prefabs stay inactive in the
        /// hierarchy while templates and vegetation descriptors point at them.
        /// </summary>
        static GameObject s_prefabs;
        /// <summary>
        /// The anchor-point tool that Template gives to every template. The wall and the fence
        /// replace it with tools of their own.
        /// </summary>
        static AnchorPointPlacementTool s_tool;
        /// <summary>
        /// How many entries of NotificationMenu.Shown have already been printed. Report prints only
        /// the entries from this index onward.
        /// </summary>
        static int s_hudShown;
        /// <summary>
        /// The top menu seen at the last Report. A dialog is printed only when the top menu differs
        /// from this one.
        /// </summary>
        static Menu s_dialogShown;
        /// <summary>
        /// Every template made by Template, in creation order. TemplateNamed searches it by
        /// structureName.
        /// </summary>
        static readonly List<StructureTemplate> s_templates = new();
        /// <summary>
        /// The next unique id for a biome row. It starts at 1, rises by one per row and is not
        /// reset by Build.
        /// </summary>
        static uint s_nextRowId = 1;

        /// <summary>The plug-in, then ground, the game's managers, a settlement (core, a house with villagers,
        /// a pen with goats, a workshop with two add-ons), wild and planted trees, a stump and a sapling,
        /// the local player as session master.</summary>
        public static void Build(string configDir = null)
        {
            // Clears scene objects, shown notifications, report counters and templates, so a
            // second Build in the same process starts from empty lists.
            SceneObjects.Clear();
            NotificationMenu.Shown.Clear();
            s_hudShown = 0; s_dialogShown = null;
            s_templates.Clear();
            // Set before LoadPlugin, so the plug-in's config file is created under this folder.
            // Main later reads it back through Plugin.Config.ConfigFilePath.
            Paths.ConfigPath = Path.Combine(configDir ?? Environment.CurrentDirectory, "BepInEx", "config");
            // The loader's part, at game start, before any world exists.
            Plugin = IL2CPPChainloader.Instance.LoadPlugin<Plugin>();
            // Layer names are registered after the plug-in has loaded, so name lookups made during
            // the plug-in's load do not yet resolve.
            LayerMask.SetLayerName(StructureLayer, "Structure");
            LayerMask.SetLayerName(StructureVolumeLayer, "StructureVolume");
            LayerMask.SetLayerName(VegetationLayer, "Vegetation");

            // A 50 by 50 ground box centred 0.5 m down with a height of 1, so its top face lies at
            // y 0.
            var ground = new GameObject("Ground");
            ground.AddComponent<Terrain>();
            var gc = ground.AddComponent<BoxCollider>();
            gc.size = new Vector3(50f, 1f, 50f); gc.center = new Vector3(0f, -0.5f, 0f);
            // The island lies in the sea, a water volume whose surface is just below the shore.
            var sea = new GameObject("Sea").AddComponent<BoxCollider>();
            // The trigger's top face is at -0.7 + 0.5 = -0.2, just under the ground's top at 0.
            // Being a trigger, it does not stop raycasts or bodies the way solid ground does.
            sea.size = new Vector3(400f, 1f, 400f); sea.center = new Vector3(0f, -0.7f, 0f); sea.isTrigger = true;
            // A slope tilted 10 degrees, rising eastward from level ground at x 14 (z 11 to 21).
            var slope = new GameObject("Slope");
            // 0.868 is about 5 × sin 10°. Turning the box by 10° about z lowers its west top edge,
            // at local x -5, by that much. It also moves that edge to x 19 − 5 × cos 10° ≈ 14.08,
            // so the edge meets y 0 there, and the east edge ends near (23.9, 1.74).
            slope.transform.SetPositionAndRotation(new Vector3(19f, 0.868f, 16f), Quaternion.Euler(0f, 0f, 10f));
            slope.AddComponent<Terrain>();
            var sc = slope.AddComponent<BoxCollider>();
            sc.size = new Vector3(10f, 1f, 10f); sc.center = new Vector3(0f, -0.5f, 0f);

            // All game managers share one object. NetworkSession.isMaster starts true, so the
            // local player runs the session until "master off" changes it.
            var game = new GameObject("_GameManagers");
            var settlements = game.AddComponent<SettlementManager>();
            var population = game.AddComponent<PopulationManager>();
            game.AddComponent<PerimeterDefenceManager>();
            game.AddComponent<PathfindingManager>();
            var worldData = game.AddComponent<WorldDataManager>();
            game.AddComponent<ResourceManager>();
            game.AddComponent<PickingManager>();
            game.AddComponent<NetworkSession>().isMaster = true;
            var players = game.AddComponent<PlayerManager>();
            // Its centre is set to the player's transform once the player exists.
            var colliders = game.AddComponent<InstanceColliderManager>();
            // The vegetation renderer's cells, 32 m squares with their draw lists cached.
            var vegetation = game.AddComponent<VegetationSystemPro>();
            // A 4 by 4 grid of cells. x and z run from -2 to 1, giving cell centres at -48, -16,
            // 16 and 48, so the grid covers -64 to 64 on both axes, 64 m tall around y 0.
            for (int x = -2; x < 2; x++)
                for (int z = -2; z < 2; z++)
                    vegetation.VegetationCellList.Add(new VegetationCell { VegetationCellBounds = new Bounds(new Vector3(x * 32f + 16f, 0f, z * 32f + 16f), new Vector3(32f, 64f, 32f)), cached = true });
            // Both static handlers use the same WorldDataManager. Descriptor, AddBiomeRow, the
            // inventory CreateInstance calls and LiveNaturals all go through them.
            BiomeItemInstance.Handler = new BiomeProceduralDataHandler { DataManager = worldData };
            InventoryItemInstance.Handler = new InventoryItemsDataHandler { DataManager = worldData };

            // Created and deactivated before the first Prefab call, which parents every new prefab
            // here.
            s_prefabs = new GameObject("_Prefabs");
            s_prefabs.SetActive(false);
            var ui = new GameObject("UI");
            var menus = ui.AddComponent<MenuManager>();
            var loc = ui.AddComponent<LocalizationManager>();
            // The confirm and cancel keys read "Yes" and "No". These match the "yes" and "no"
            // answers that Execute accepts for an open dialog.
            loc.texts["common.confirm"] = "Yes";
            loc.texts["common.cancel"] = "No";
            // The confirm dialog and the inventory menu are the only menu prefabs. "menu" opens
            // the second one by its name, "InventoryMenu".
            menus.prefabs.Add(Prefab("ConfirmActionMenu").AddComponent<ConfirmActionMenu>());
            menus.prefabs.Add(Prefab("InventoryMenu").AddComponent<Menu>());

            // The tool's validationMaterial is named Ghost_Refused. "list" prints each drawn
            // renderer's material name, so a ghost drawn in this material is visible in that
            // output.
            var refused = new Material(Shader.Find("Standard")) { name = "Ghost_Refused" };
            s_tool = new AnchorPointPlacementTool { name = "AnchorPointPlacementTool", footprintCheckMask = 1 << StructureLayer, validationMaterial = refused };
            // The core's prefab is marked nonDismantlable, so every core placed from it carries
            // that flag.
            var coreT = Template<SettlementTemplate>("Settlement Core", new Vector3(2f, 2f, 2f));
            coreT.prefab.GetComponent<Structure>().nonDismantlable = true;
            var hutT = Template<StructureTemplate>("Storage Hut", new Vector3(3f, 2f, 3f));
            var wallT = Template<StructureTemplate>("Palisade Wall", new Vector3(4f, 2f, 0.5f));
            // The wall alone swaps the shared anchor-point tool for a plain PlacementTool.
            wallT.placementTool = new PlacementTool { name = "PlacementTool" };
            var houseT = Template<StructureTemplate>("House", new Vector3(4f, 3f, 4f));
            var bed = new GameObject("Bed");
            bed.transform.SetParent(houseT.prefab.transform, false);
            bed.transform.localPosition = new Vector3(1f, 0.5f, 1f);
            bed.AddComponent<Interaction>();
            // The house prefab has a bed child with an Interaction at local (1, 0.5, 1). Build
            // later starts that interaction to put the first villager to sleep.
            houseT.prefab.AddComponent<Homestead>();
            var penT = Template<StructureTemplate>("Animal Pen", new Vector3(4f, 1f, 4f));
            penT.prefab.AddComponent<Kennel>();
            var workshopT = Template<StructureTemplate>("Workshop_Small", new Vector3(3f, 3f, 3f));
            workshopT.structureName = "Workshop";
            // structureName "Workshop" replaces the name "Workshop_Small" that Template set, so
            // TemplateNamed and "destroy" must use "Workshop". The container and ModularBuilding
            // receive its add-ons.
            workshopT.prefab.GetComponent<Structure>().childStructureContainer = workshopT.prefab.AddComponent<StructureContainer>();
            workshopT.prefab.AddComponent<ModularBuilding>();
            // The fence is the one SkewedNodeTemplate with a skewed tool. "list" prints a
            // ConfigurationIndex only for structures built from this template type.
            var fenceT = Template<SkewedNodeTemplate>("Fence", new Vector3(3f, 1f, 0.3f));
            fenceT.placementTool = new SSSGame.Builds.Placing.SkewedAnchorPointPlacementTool { name = "SkewedAnchorPointPlacementTool", footprintCheckMask = 1 << StructureLayer };
            var smokeT = Template<StructureTemplate>("Smokehouse", new Vector3(2f, 2f, 2f));
            // Its score counts the structures within 8 m as neighbours.
            var score = smokeT.prefab.AddComponent<StructureScoreManager>();
            score.neighbourRadius = 8f; score._scoreAttr = new SandSailorStudio.Attributes.CustomOperationAttributeModifier();
            var rackT = Template<StructureTemplate>("Drying Rack", new Vector3(1f, 1f, 1f));
            var towerT = Template<StructureTemplate>("Watchtower", new Vector3(2f, 6f, 2f));
            // Only the tower is marked unique, and its OutpostStructure radius is 10 m.
            towerT.unique = true;
            towerT.prefab.AddComponent<OutpostStructure>().radius = 10f;
            var sawT = Template<StructureTemplate>("Sawhorse", new Vector3(1.5f, 1.5f, 1.5f));
            var grindT = Template<StructureTemplate>("Grindstone", new Vector3(1.5f, 1.5f, 1.5f));
            // A marker has neither a solid body nor a footprint, only a drawn post.
            var marker = Template<StructureTemplate>("Item_Markers_GenericMarker", new Vector3(1f, 1f, 1f)).prefab;
            // The true argument includes inactive children, so both the body collider and the
            // Logic footprint are removed. This leaves the marker with only a mesh and a renderer.
            foreach (var c in marker.GetComponentsInChildren<BoxCollider>(true))
                UnityEngine.Object.DestroyImmediate(c);
            marker.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = "marker_post" };
            marker.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = "Marker" };

            // The local player keeps the default position at the origin. "build Host ..." finds
            // the player by characterName "Host".
            var playerObj = new GameObject("Player");
            Player = playerObj.AddComponent<Character>();
            Player.characterName = "Host"; Player.isLocalPlayer = true;
            players.players.Add(Player);
            colliders.centre = playerObj.transform;
            // This is the builder that Place receives, and that Execute later reaches through
            // GetComponent<PlayerBuilder>().
            var builder = playerObj.AddComponent<PlayerBuilder_NewController>();
            // The MainCamera tag lets Camera.main find this camera, in Aim and in the
            // centre-screen ray of a joined player's build.
            var cam = new GameObject("Main Camera") { tag = "MainCamera" };
            cam.AddComponent<Camera>();

            // The settlement is registered as the world settlement and bound to the player's
            // builder before anything is placed. Place passes Settlement into every Build call.
            Settlement = new GameObject("Settlement").AddComponent<Settlement>();
            Settlement._defaultOutpost = Settlement.gameObject.AddComponent<DefaultOutpostComponent>();
            settlements.worldSettlement = Settlement;
            builder.settlement = Settlement;
            // The core is placed first, at (0, 0, -8). Its position is stored as the last core
            // position, which "load core@x,z" can overwrite.
            Settlement._core = Place(builder, coreT, new Vector3(0f, 0f, -8f), 0f);
            Settlement._lastCorePosition = Settlement._core.transform.position;

            // The house stands at (6, 0, 4), turned 30°.
            var house = Place(builder, houseT, new Vector3(6f, 0f, 4f), 30f);
            var home = house.GetComponent<Homestead>();
            // The agent list is created on this instance before AddResident is called.
            home._taskAgents = new();
            // Offsets are added to the house's position without its 30° turn. Bjorn stands at (6,
            // 0, 1) and Astrid at (7, 0, 1). Each one becomes a resident of the house and joins
            // the population.
            foreach (var (name, offset) in new[] { ("Bjorn", new Vector3(0f, 0f, -3f)), ("Astrid", new Vector3(1f, 0f, -3f)) })
            {
                var v = new GameObject(name).AddComponent<Villager>();
                v.transform.position = house.transform.position + offset;
                home.AddResident(v);
                population.AddVillager(v);
            }
            // The first villager the population returns is the one put to bed.
            var bjorn = population.GetAllVillagers()[0];
            // The session list is set before Begin. Both calls find the bed's Interaction, the
            // only Interaction under the house.
            house.GetComponentInChildren<Interaction>()._activeSessions = new();
            house.GetComponentInChildren<Interaction>().Begin(bjorn);
            bjorn.GetSurvival().IsSleeping = true;

            // A build site the villagers have not finished yet.
            Place(builder, hutT, new Vector3(12f, 0f, -4f), 0f, null, false);
            // A wall placed by the plain tool, a build style the plug-in refuses.
            Place(builder, wallT, new Vector3(-12f, 0f, -4f), 0f);

            // A fence, built in the variant that stands on level ground.
            Place(builder, fenceT, new Vector3(-2f, 0f, 6f), 0f);
            // A smokehouse whose drying rack is attached to it but stands as an object of its own.
            var smokehouse = Place(builder, smokeT, new Vector3(9f, 0f, -1f), 0f);
            // The smokehouse instance gets its own container after placement. Its rack is placed
            // with the smokehouse as parent at (11, 0, -1), 2 m to its east.
            smokehouse.childStructureContainer = smokehouse.gameObject.AddComponent<StructureContainer>();
            smokehouse.childStructureContainer.allChildren = new() { Place(builder, rackT, new Vector3(11f, 0f, -1f), 0f, smokehouse) };
            // An outpost, of which a settlement may have one.
            Place(builder, towerT, new Vector3(-9f, 0f, 0f), 0f);

            var pen = Place(builder, penT, new Vector3(-6f, 0f, 4f), 0f);
            var kennel = pen.GetComponent<Kennel>();
            // Both pet lists are created before Own and Add use them.
            kennel._ownedPets = new(); kennel._hostedPets = new();
            // Each goat is warped through its controller to the pen's position plus an offset,
            // ending at (-7, 0, 4) and (-5, 0, 4.5). Each is owned and hosted by the kennel.
            foreach (var (name, offset) in new[] { ("Goat", new Vector3(-1f, 0f, 0f)), ("Goat (2)", new Vector3(1f, 0f, 0.5f)) })
            {
                var pet = new GameObject(name).AddComponent<Pet>();
                pet._AIController = pet.gameObject.AddComponent<CreatureController>();
                pet._AIController.Warp(pen.transform.position + offset);
                kennel.Own(pet);
                kennel._hostedPets.Add(pet);
            }

            // The container and module lists are created on the placed instance, because AddOn
            // appends to both.
            var workshop = Place(builder, workshopT, new Vector3(0f, 0f, 9f), 0f);
            workshop.childStructureContainer.allChildren = new();
            workshop.GetComponent<ModularBuilding>().modules = new();
            workshop._modularBuilding = workshop.GetComponent<ModularBuilding>();
            // The local offsets ±2.5 go through the workshop's transform. With yaw 0 this gives
            // world points (-2.5, 0, 9) and (2.5, 0, 9).
            foreach (var (t, x) in new[] { (sawT, -2.5f), (grindT, 2.5f) })
                AddOn(builder, workshop, t, workshop.transform.TransformPoint(new Vector3(x, 0f, 0f)));

            // Vegetation: a wild pine and a stump (a pine row whose health is spent) kept as biome
            // rows, a juniper the crosshair does not highlight, and a planted pine and a growing
            // sapling kept as inventory rows. The pine's render config holds its batch meshes.
            var pineConfig = new VFXVegetationConfig
            {
                name = "VFXVegetation_Pine",
                fallbackDrawBatch = new CRBDrawBatch
                {
                    name = "Pine",
                    lodMesh = new[] { new CRBDrawBatch.LodMesh { mesh = new Mesh { name = "pine_lod0" } } },
                    stumpMesh = new CRBDrawBatch.SubMeshRef { mesh = new Mesh { name = "pine_stump" } }
                }
            };
            var pineInfo = new ItemInfo { name = "Pine Tree", displayName = "Pine Tree" };
            // Descriptor ids 1, 2 and 3 key each species' row buffer. The stump shares the pine's
            // render config.
            var pine = Descriptor(1, pineInfo, Vegetation("Tree_Pine", new Vector3(0.8f, 6f, 0.8f)), pineConfig);
            var stump = Descriptor(2, new ItemInfo { name = "Pine Stump", displayName = "Pine Stump" }, Vegetation("Tree_Pine_Stump", new Vector3(0.8f, 0.6f, 0.8f)), pineConfig);
            // The juniper prefab has no Pickable and no render config.
            var juniper = Descriptor(3, new ItemInfo { name = "Juniper", displayName = "Juniper" }, Vegetation("Bush_Juniper", new Vector3(1.2f, 1f, 1.2f), pickable: false), null);
            // Overrides the Tree type that Descriptor gives every descriptor.
            juniper.biomeInfo.VegetationType = VegetationType.Bush;
            // The pine is given health 100. The stump is given health 0 and a 45° turn, matching
            // the stump described above as a pine row whose health is spent.
            AddBiomeRow(worldData, pine, new Vector3(-5f, 0f, -5f), 0f, 100f);
            AddBiomeRow(worldData, stump, new Vector3(-3f, 0f, -7f), 45f, 0f);
            AddBiomeRow(worldData, juniper, new Vector3(-8f, 0f, -10f), 0f, 100f);
            // Both inventory species name the pine's biomeInfo as their biomeEquivalentObstacle.
            var planted = new VegetationResourceInfo { name = "Planted Pine", displayName = "Planted Pine", prefab = Vegetation("Tree_Pine_Planted", new Vector3(0.8f, 6f, 0.8f)), biomeEquivalentObstacle = pine.biomeInfo, vfxProfile = pineConfig };
            var sapling = new VegetationResourceInfo { name = "Pine Sapling", displayName = "Pine Sapling", prefab = Vegetation("pine_sapling", new Vector3(0.3f, 1f, 0.3f)), biomeEquivalentObstacle = pine.biomeInfo, vfxProfile = new VFXVegetationConfig { name = "VFXVegetation_PineSapling" } };
            // The planted pine goes in at (5, 0, -5). The sapling item is marked exhausted and
            // turned 90° at (3, 0, -7).
            InventoryItemInstance.Handler.CreateInstance(new VegetationResourceItem { info = planted }, new Vector3(5f, 0f, -5f), Quaternion.identity, 1f, 0u, 0);
            InventoryItemInstance.Handler.CreateInstance(new VegetationResourceItem { info = sapling, exhausted = true }, new Vector3(3f, 0f, -7f), Quaternion.Euler(0f, 90f, 0f), 1f, 0u, 0);

            // The camera is aimed 1 m above the house, two frames run, and Report then prints any
            // notification or dialog raised by then.
            Aim(house.transform.position + Vector3.up);
            FrameLoop.RunFrame();
            FrameLoop.RunFrame();
            Report();
        }

        /// <summary>
        /// The false argument keeps the new object's local transform under the inactive parent.
        /// </summary>
        static GameObject Prefab(string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(s_prefabs.transform, false);
            return go;
        }

        /// <summary>A structure prefab (body collider, footprint under Logic, pickable) and its template.</summary>
        static T Template<T>(string name, Vector3 size) where T : StructureTemplate, new()
        {
            // The body collider is centred at half height, so its base rests on the pivot. For the
            // house, a height of 3 gives a centre of 1.5 and a span of 0 to 3. The Logic child
            // copies the size and centre as a trigger footprint on layer 9. Every template starts
            // with s_tool, structureName equal to name, and is registered in s_templates.
            var go = Prefab(name);
            go.layer = StructureLayer;
            go.AddComponent<Structure>();
            go.AddComponent<StructureInteraction>();
            go.AddComponent<Pickable>();
            var body = go.AddComponent<BoxCollider>();
            body.size = size; body.center = new Vector3(0f, size.y / 2f, 0f);
            var logic = new GameObject("Logic") { layer = StructureVolumeLayer };
            logic.transform.SetParent(go.transform, false);
            var footprint = logic.AddComponent<BoxCollider>();
            footprint.size = size; footprint.center = body.center; footprint.isTrigger = true;
            logic.AddComponent<StructureLogic>().FootprintCollider = footprint;
            var t = new T { name = name, structureName = name, prefab = go, placementTool = s_tool };
            s_templates.Add(t);
            return t;
        }

        /// <summary>Builds a finished structure through the player's builder, as the game does.</summary>
        static Structure Place(PlayerBuilder builder, StructureTemplate t, Vector3 pos, float yaw, Structure parent = null, bool finished = true) =>
            builder.Build(t, new AnchorPointPlacement { position = pos, rotation = Quaternion.Euler(0f, yaw, 0f) }, Settlement, parent, new StructureTemplate.Options { finished = finished });

        /// <summary>Builds an add-on into a modular building's container, as attaching one in the game does.</summary>
        static void AddOn(PlayerBuilder builder, Structure building, StructureTemplate t, Vector3 pos)
        {
            // The add-on is placed with the building as parent. Its module is named after the
            // template's structureName, and it is reparented keeping its world position. It is
            // then added to the building's container and ModularBuilding. Both lists must already
            // exist, as Build creates them for the workshop.
            var addon = Place(builder, t, pos, 0f, building);
            addon._module = new BuildingModule { moduleName = t.structureName };
            addon.transform.SetParent(building.transform, true);
            building.childStructureContainer.allChildren.Add(addon);
            building.GetComponent<ModularBuilding>().AddStructure(addon);
        }

        /// <summary>A vegetation prefab on the trees' own layer: its collider, a mesh of its name, and a chopping spot.</summary>
        static GameObject Vegetation(string name, Vector3 size, bool pickable = true)
        {
            // Layer 10, a collider centred at half height, and a "Chop" child whose Interaction
            // "work" finds. Pickable is added only when pickable is true, and the mesh takes the
            // prefab's name.
            var go = Prefab(name);
            go.layer = VegetationLayer;
            var c = go.AddComponent<BoxCollider>();
            c.size = size; c.center = new Vector3(0f, size.y / 2f, 0f);
            if (pickable) go.AddComponent<Pickable>();
            var chop = new GameObject("Chop");
            chop.transform.SetParent(go.transform, false);
            chop.AddComponent<Interaction>();
            var mesh = new Mesh { name = name };
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = "Bark" };
            return go;
        }

        static BiomeItemDescriptor Descriptor(int id, ItemInfo info, GameObject source, VFXVegetationConfig config)
        {
            // One prefab serves as both the source and the vegetation object. biomeInfo starts as
            // a persistent Tree with the given render config. The descriptor is registered with
            // the biome handler.
            var d = new BiomeItemDescriptor
            {
                biomeItemId = id, itemInfo = info, sourceObject = source, vegetationObject = source,
                biomeInfo = new BiomeInfo { VegetationType = VegetationType.Tree, persistent = true, RenderConfig = config }
            };
            BiomeItemInstance.Handler.descriptors.Add(d);
            return d;
        }

        /// <summary>Adds a row to the species' buffer in the cell at the point and makes it live.</summary>
        static void AddBiomeRow(WorldDataManager world, BiomeItemDescriptor d, Vector3 p, float yaw, float health)
        {
            // Opens or creates the cell at the point and the species' buffer, then appends one
            // row. For an empty buffer, row is 0 and the size becomes 1. Position, yaw, unit
            // scale, health as a half and the next unique id fill that row, and GetInstance then
            // makes it live.
            var cell = world.OpenCell(p.x, p.z, DataAccessMode.Create);
            var buffer = BiomeItemInstance.Handler.GetItemDataBuffer(cell, d.biomeItemId, 0, DataAccessMode.Create);
            var rows = buffer.instances;
            int row = rows.Length;
            rows.AllocToSize(row + 1);
            rows.positions[row] = new float3(p.x, p.y, p.z);
            rows.rotations[row] = new float3(0f, yaw, 0f);
            rows.scale[row] = new float3(1f, 1f, 1f);
            rows.healthBars[row] = new half(health);
            rows.uniqueIds[row] = s_nextRowId++;
            BiomeItemInstance.Handler.GetInstance(cell, d, buffer, row, true, false);
        }

        /// <summary>Points the camera from above the player at a world point.</summary>
        public static void Aim(Vector3 target)
        {
            // With the player at the origin, the camera sits at (0, 2, 0). Aiming at the house's
            // raised point (6, 1, 4) gives it the look direction (6, -1, 4).
            var cam = Camera.main.transform;
            cam.position = Player.transform.position + Vector3.up * 2f;
            cam.rotation = Quaternion.LookRotation(target - cam.position);
        }

        /// <summary>Prints the HUD notifications and the dialog opened since the last report.</summary>
        static void Report()
        {
            // Prints only the notifications added since the last call, then advances s_hudShown
            // past them.
            var shown = NotificationMenu.Shown;
            for (; s_hudShown < shown.Count; s_hudShown++)
                Console.WriteLine("HUD " + shown[s_hudShown].Type + ": " + shown[s_hudShown].Text);
            // The null test guards against no MenuManager existing.
            var top = MenuManager.Instance == null ? null : MenuManager.Instance.TopMenu;
            // Prints a dialog only when it has just become the top menu. Because any top menu, or
            // null, is stored, a dialog that closes and opens again is printed again.
            if (top is ConfirmActionMenu d && top != s_dialogShown)
                Console.WriteLine("Dialog \"" + d.TitleText + "\": " + d.MessageText + " [" + d.ConfirmText + "] [" + d.CancelText + "]  (answer: yes | no)");
            s_dialogShown = top;
        }

        /// <summary>
        /// First throws InvalidOperationException for an unknown name, which Main reports before
        /// skipping the line.
        /// </summary>
        static StructureTemplate TemplateNamed(string name) => s_templates.First(t => t.structureName == name);

        /// <summary>
        /// Biome instances come first, then inventory instances. Destroyed ones and ones without a
        /// game object are skipped.
        /// </summary>
        static IEnumerable<WorldItemInstance> LiveNaturals() =>
            BiomeItemInstance.Handler.instances.Cast<WorldItemInstance>().Concat(InventoryItemInstance.Handler.instances).Where(n => !n.Destroyed && n.gameObject != null);

        /// <summary>
        /// Yaw is printed with one decimal and a dot separator, for example " yaw=30.0".
        /// </summary>
        static string Pose(Transform t) => " pos=" + t.position + " yaw=" + t.eulerAngles.y.ToString("F1", CultureInfo.InvariantCulture);
        /// <summary>
        /// The invariant culture reads "2.5" the same in every locale. Text that is not a number
        /// throws FormatException.
        /// </summary>
        static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
        /// <summary>
        /// Matches key names ignoring case, so "escape" and "Escape" both give KeyCode.Escape.
        /// </summary>
        static KeyCode K(string s) => (KeyCode)Enum.Parse(typeof(KeyCode), s, true);

        /// <summary>Runs one typed line; returns false on quit.</summary>
        public static bool Execute(string line)
        {
            // Splits on spaces and drops empty pieces. A blank line returns before Report runs.
            string[] p = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (p.Length == 0) return true;
            switch (p[0].ToLowerInvariant())
            {
                // Each input command runs one frame, so the game sees the press or scroll.
                case "key": Input.Press(K(p[1])); FrameLoop.RunFrame(); break;
                case "click": Input.Press(p.Length > 1 && p[1] == "right" ? KeyCode.Mouse1 : KeyCode.Mouse0); FrameLoop.RunFrame(); break;
                // Converts degrees into scroll notches. If rotateStep were 15, "rotate 45" would
                // scroll 3.
                case "rotate": Input.Scroll(F(p[1]) / Player.GetComponent<PlayerBuilder>().rotateStep); FrameLoop.RunFrame(); break;
                // Aiming only moves the camera and runs no frame.
                case "aim": Aim(new Vector3(F(p[1]), F(p[2]), F(p[3]))); break;
                // With no count given, one frame runs.
                case "frame": for (int i = 0, n = p.Length > 1 ? int.Parse(p[1]) : 1; i < n; i++) FrameLoop.RunFrame(); break;
                case "yes":
                case "no":
                    // The player clicks a button of the open dialog.
                    if (MenuManager.Instance?.TopMenu is ConfirmActionMenu dialog)
                    {
                        // The answer is followed by a frame, so its effects show before Report.
                        if (p[0] == "yes") dialog.Confirm(); else dialog.Cancel();
                        FrameLoop.RunFrame();
                    }
                    else Console.WriteLine("No dialog is open.");
                    break;
                // The name is every word after the command, so "destroy Palisade Wall" works.
                // Every structure with that StructureName is destroyed, and no frame is run.
                case "destroy":
                    // The structure goes as a fire or a dismantle would take it.
                    foreach (var s in UnityEngine.Object.FindObjectsOfType<Structure>().Where(s => s.StructureName == string.Join(" ", p.Skip(1))))
                        UnityEngine.Object.Destroy(s.gameObject);
                    break;
                // Any argument other than "off", or none at all, sets isMaster back to true.
                case "master":
                    // Another player hosts the session when off.
                    UnityEngine.Object.FindObjectOfType<SSSGame.Network.NetworkSession>().isMaster = p.Length < 2 || p[1] != "off";
                    break;
                case "join":
                    // Another player joins the session.
                    var guest = new GameObject("Guest").AddComponent<Character>();
                    guest.characterName = p.Length > 1 ? p[1] : "Guest";
                    UnityEngine.Object.FindObjectOfType<PlayerManager>().players.Add(guest);
                    guest.gameObject.AddComponent<PlayerBuilder_NewController>().settlement = Settlement;
                    break;
                // p[1] is the player's characterName and the remaining words are the template's
                // structureName. A joined player's point comes from a ray through the screen
                // centre, reaching up to 30 m and hitting only layer 0.
                case "build":
                    // The local player picks a template and enters build mode (the aim places it, a left
                    // click builds); a joined player's confirmed build of it at the aimed point arrives.
                    var who = UnityEngine.Object.FindObjectOfType<PlayerManager>().players.First(c => c.characterName == p[1]);
                    var pb = who.GetComponent<PlayerBuilder>();
                    pb.StructureTemplate = TemplateNamed(string.Join(" ", p.Skip(2)));
                    // The pick is input, so a frame goes by as it is made, as for a key or a click.
                    FrameLoop.RunFrame();
                    if (who.isLocalPlayer) { pb._StartBuilding(); break; }
                    Physics.Raycast(Camera.main.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0f)), out RaycastHit at, 30f, 1);
                    pb._buildPlacement = new Placement { position = at.point };
                    pb.Build(Settlement, null, new StructureTemplate.Options());
                    break;
                case "menu":
                    // Opens the inventory, or closes the menu on top.
                    var mm = MenuManager.Instance;
                    if (mm.TopMenu != null) mm.CloseMenu(mm.TopMenu);
                    else mm.OpenMenuPrefab(mm.prefabs.First(m => m.name == "InventoryMenu"), null);
                    break;
                // p[1] and p[2] are x and z, and the remaining words name the template. The add-on
                // goes to the first ModularBuilding found, which is the workshop, and is built by
                // the local player's builder.
                case "addon":
                    // An add-on is attached to the workshop at the point.
                    AddOn(Player.GetComponent<PlayerBuilder>(), UnityEngine.Object.FindObjectOfType<ModularBuilding>().GetComponent<Structure>(),
                        TemplateNamed(string.Join(" ", p.Skip(3))), new Vector3(F(p[1]), 0f, F(p[2])));
                    break;
                case "work":
                    // A villager starts chopping the named tree, stump or bush.
                    var worker = UnityEngine.Object.FindObjectsOfType<Villager>().First(v => v.GetName() == p[1]);
                    LiveNaturals().First(n => n.Descriptor.itemInfo.Name == string.Join(" ", p.Skip(2)))
                        .gameObject.GetComponentInChildren<Interaction>().Begin(worker);
                    break;
                case "load":
                    // The save's population loads; a named villager no longer in the world is lost.
                    // name@x,z is a home point the save holds for the villager, core@x,z the core's spot.
                    var saved = new List<string>();
                    foreach (var entry in p.Skip(1).Select(e => e.Split('@')))
                    {
                        var xz = entry.Length < 2 ? null : entry[1].Split(',');
                        Vector3? point = xz == null ? null : new Vector3(F(xz[0]), 0f, F(xz[1]));
                        if (entry[0] == "core") Settlement._lastCorePosition = point.Value;
                        else
                        {
                            saved.Add(entry[0]);
                            if (point != null) UnityEngine.Object.FindObjectsOfType<Villager>().First(v => v.GetName() == entry[0]).HomeOrigin = point.Value;
                        }
                    }
                    // Only the collected names are passed to DeserializeAsync, and one frame then
                    // runs.
                    UnityEngine.Object.FindObjectOfType<PopulationManager>().DeserializeAsync(saved.ToArray());
                    FrameLoop.RunFrame();
                    break;
                case "list":
                    // Each structure line notes its parent, a mirrored flag and the fence variant
                    // where they apply.
                    foreach (var s in UnityEngine.Object.FindObjectsOfType<Structure>())
                        Console.WriteLine("  structure " + s.StructureName + Pose(s.transform) + (s.Parent != null ? " on " + s.Parent.StructureName : "") + (StructureMirror.IsMirrored(s) ? " mirrored" : "") + (s.Template is SkewedNodeTemplate ? " variant=" + s.ConfigurationIndex : ""));
                    foreach (var v in UnityEngine.Object.FindObjectsOfType<Villager>())
                        Console.WriteLine("  villager " + v.GetName() + Pose(v.transform) + " home=" + (v.GetHomestead() == null ? "none" : v.GetHomestead().name) + " homePoint=" + v.HomeOrigin);
                    Console.WriteLine("  settlement corePoint=" + Settlement._lastCorePosition);
                    foreach (var sc in UnityEngine.Object.FindObjectsOfType<StructureScoreManager>())
                    {
                        var near = new List<string>();
                        // Null keys are skipped when naming neighbours.
                        foreach (var n in sc._neighborsIndividualModifiers) if (n.Key != null) near.Add(n.Key.StructureName);
                        Console.WriteLine("  score of " + sc.OwnerStructure.StructureName + " neighbours=" + string.Join(",", near));
                    }
                    foreach (var a in UnityEngine.Object.FindObjectsOfType<Pet>())
                        Console.WriteLine("  animal " + a.GetName() + Pose(a.transform) + " pen=" + (a._kennel == null ? "none" : a._kennel.name));
                    foreach (var n in LiveNaturals())
                        Console.WriteLine("  tree " + n.Descriptor.itemInfo.Name + Pose(n.gameObject.transform) + (n is BiomeItemInstance b && b.IsExhausted() ? " spent" : ""));
                    // What the builder's ghost and the plug-in's natural preview draw, and in what.
                    var ghost = (Player.GetComponent<PlayerBuilder>().previewData as NodeStructurePreviewData)?.previewInstance;
                    // Draws from the builder's ghost and the object named "MovingDay natural
                    // preview", whichever exist. Only enabled renderers are printed.
                    foreach (var r in new[] { ghost, GameObject.Find("MovingDay natural preview") }.Where(g => g != null).SelectMany(g => g.GetComponentsInChildren<MeshRenderer>()).Where(r => r.enabled))
                        Console.WriteLine("  drawn " + r.name + Pose(r.transform) + " in " + r.sharedMaterial.name);
                    break;
                case "help":
                    Console.WriteLine("key K (Mouse2, Escape, ...) | click left|right | rotate degrees | aim x y z | frame n | yes | no | destroy name | master on|off | join name | build player template | menu | addon x z template | work villager tree | load villager... | list | help | quit");
                    break;
                // Quit returns before Report, and Main leaves its loop.
                case "quit": return false;
                default: Console.WriteLine("Unknown command; type help."); break;
            }
            // Runs after every command except quit and blank lines, printing notifications and a
            // newly opened dialog.
            Report();
            return true;
        }

        /// <summary>
        /// Builds the scene, prints the config entries (lines containing " = "), then runs one
        /// typed line at a time until input ends or quit is typed.
        /// </summary>
        public static void Main()
        {
            Build();
            Console.WriteLine("Config " + Plugin.Config.ConfigFilePath + ":");
            foreach (string l in File.ReadAllLines(Plugin.Config.ConfigFilePath).Where(l => l.Contains(" = ")))
                Console.WriteLine("  " + l);
            Console.WriteLine("Settlement ready. Type help for commands.");
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                // A name that matches nothing, or a missing number, is reported and the line skipped.
                try { if (!Execute(line)) break; }
                catch (Exception e) when (e is InvalidOperationException || e is FormatException || e is IndexOutOfRangeException || e is NullReferenceException)
                { Console.WriteLine("Can't do that: " + e.Message); }
            }
        }
    }
}
