/*
 * Keeps a moved structure consistent with the game systems that cache its position. A caller takes
 * the root's pose with Capture before the move, then calls Run after it, which builds one
 * MovedRoot holding the root, its transform, that pose and a name. Run calls the refreshes in a
 * fixed order, each through RunSystem, so an exception in one is logged and the next still runs.
 * Each refresh either finds components under the root, including inactive ones, or walks a
 * manager's entries for those under it, and then rewrites a cached position or registers the
 * component again. Points that must keep their offset from the root are carried by
 * MovedRoot.MapPoint, which needs the captured pose; the others are set to the component's current
 * transform position.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSystem.Collections;
using SandSailorStudio;
using SandSailorStudio.Attributes;
using UnityEngine;
using AwesomeTechnologies.VegetationSystem;
using SSSGame;
using SSSGame.AI;
using SSSGame.Combat;
using Il2CppCollections = Il2CppSystem.Collections.Generic;

namespace AskaMovingDay
{
    /// <summary>
    /// Brings back into agreement the world a game structure has just been carried to.
    /// </summary>
    /// <remarks>
    /// This class refreshes the answers to a moved root in every system that keeps its own copy of where a structure
    /// stands: the perimeter graph a walled structure was threaded into and the entries the enclosure test reads, the
    /// villagers' home points, the cached focus points, the settlement core position, the outpost origins, the forestry
    /// markers, the farm crops and navigation. Each system is refreshed on its own and its result is logged.
    /// </remarks>
    internal static partial class PositionRefresh
    {
        /// <summary>
        /// Tag that starts each log line written here, followed by the structure name and, where
        /// there is one, the system name.
        /// </summary>
        private const string Prefix = "[MovingDay][commit][refresh]";

        /// <summary>
        /// Where a structure's root stands before the move lands.
        /// </summary>
        internal static PreMovePose Capture(Transform root, string structureName)
        {
            // Any exception while reading the pose, such as from a null root, becomes a warning
            // and a null pose rather than reaching the caller.
            try
            {
                // Both values are world-space, which is the space MapPoint later compares them
                // against the root's current pose in.
                return new PreMovePose(root.position, root.rotation);
            }
            catch (Exception exception)
            {
                Plugin.Log.LogWarning(
                    $"{Prefix} '{structureName}': reading the pre-move pose threw ({exception.Message}) - systems that carry a cached point will report that they could not.");
                // A null pose does not stop Run; only MovedRoot.MapPoint throws on it, so just the
                // refreshes that call MapPoint fail and are logged.
                return null;
            }
        }

        /// <summary>
        /// Refreshes every system one structure's site takes part in. Each system is refreshed on its own, so a system
        /// that throws is logged and the systems after it still run.
        /// </summary>
        internal static void Run(Structure root, PreMovePose before, string structureName)
        {
            Transform transform;
            // The transform is read once here; if the root cannot give it, no refresh could find
            // components or map points, so the whole pass ends after one error.
            try
            {
                transform = root.transform;
            }
            catch (Exception exception)
            {
                Plugin.Log.LogError(
                    $"{Prefix} '{structureName}': reading the root transform threw, so nothing was refreshed: {exception}");

                return;
            }

            // One MovedRoot is shared by every refresh; its members are read-only, so no refresh
            // can change what a later one sees through it.
            MovedRoot moved = new MovedRoot(root, transform, before, structureName);

            // Each step reads the root's current transform and the game's own state rather than
            // anything an earlier step returned.
            RunSystem("wall nodes", RefreshWallNodes, moved);
            RunSystem("enclosure entries", RefreshEnclosureEntries, moved);
            RunSystem("neighbour scores", RefreshNeighbourScores, moved);
            RunSystem("home points", RefreshHomePoints, moved);
            RunSystem("focus points", RefreshFocusPoints, moved);
            RunSystem("world cells", RefreshWorldCells, moved);
            RunSystem("core position", RefreshCorePosition, moved);
            RunSystem("outpost origin", RefreshOutpostOrigins, moved);
            RunSystem("forestry markers", RefreshForestryMarkers, moved);
            RunSystem("farm crops", RefreshFarmCrops, moved);
            // MapPoint is handed over as a delegate, so the navigation refresh can carry cached
            // points by the same rigid transform and meets the same missing-pose error if it calls
            // it.
            RunSystem("navigation", m => NavigationRefresh.Run(m.Root, m.MapPoint), moved);
        }

        /// <summary>
        /// Wraps one refresh so that its summary is logged with the system name, and any exception
        /// it throws is logged and swallowed, which lets Run move on to the next system.
        /// </summary>
        private static void RunSystem(string system, Func<MovedRoot, string> refresh, MovedRoot moved)
        {
            try
            {
                Plugin.Log.LogInfo($"{Prefix} '{moved.Name}' {system}: {refresh(moved)}");
            }
            catch (Exception exception)
            {
                Plugin.Log.LogError(
                    $"{Prefix} '{moved.Name}' {system}: the refresh failed, the systems after it still run: {exception}");
            }
        }

        /// <summary>
        /// Takes every defence perimeter node under the root that is in the perimeter graph out of it, drops its links
        /// to nodes outside the moved root, and registers it again at the place it stands now.
        /// </summary>
        /// <remarks>
        /// Nodes are registered again even when the removal fails part way, and the manager's graph is marked dirty so
        /// it searches the graph on its next update.
        /// </remarks>
        private static string RefreshWallNodes(MovedRoot moved)
        {
            // Passing true includes inactive children, so disabled wall pieces under the root are
            // refreshed too.
            Il2CppArrayBase<DefencePerimeterNode> nodes = moved.Root.GetComponentsInChildren<DefencePerimeterNode>(true);
            if (nodes == null || nodes.Length == 0)
            {
                return "none under the root.";
            }

            // Both a failed lookup and a null result end this refresh before any node is touched.
            if (!GameManagers.TryGet<PerimeterDefenceManager>(out PerimeterDefenceManager manager) || manager == null)
            {
                return $"{nodes.Length} under the root, but there is no PerimeterDefenceManager.";
            }

            // Graph membership is compared by native Pointer, since two managed wrappers can stand
            // for the same native object.
            HashSet<IntPtr> registered = new HashSet<IntPtr>();
            Il2CppCollections.List<IGraphNode> graph = manager.nodes;
            for (int i = 0; graph != null && i < graph.Count; i++)
            {
                if (graph[i] != null)
                {
                    registered.Add(graph[i].Pointer);
                }
            }

            // Every node under the root goes in this set, graphed or not; links between two such
            // nodes move with the structure and are kept, while links to anything else belong to
            // the old site and are dropped.
            HashSet<IntPtr> movedNodes = new HashSet<IntPtr>();
            List<DefencePerimeterNode> graphed = new List<DefencePerimeterNode>();
            for (int i = 0; i < nodes.Length; i++)
            {
                DefencePerimeterNode node = nodes[i];
                if (node == null)
                {
                    continue;
                }

                movedNodes.Add(node.Pointer);
                if (registered.Contains(node.Pointer))
                {
                    graphed.Add(node);
                }
            }

            if (graphed.Count == 0)
            {
                return $"{nodes.Length} under the root, none of them in the perimeter graph.";
            }

            // A node enters taken only after its Unregister returned, so the finally block
            // registers again exactly the nodes that left the graph: if the third of three
            // Unregister calls throws, the first two are registered again and that exception
            // reaches RunSystem.
            List<DefencePerimeterNode> taken = new List<DefencePerimeterNode>();
            int dropped = 0;
            int failures = 0;
            try
            {
                foreach (DefencePerimeterNode node in graphed)
                {
                    node.Unregister();
                    taken.Add(node);
                }

                foreach (DefencePerimeterNode node in taken)
                {
                    // The list is read to its end first, so it does not change while it is walked.
                    Il2CppCollections.List<IGraphNode> held = node.adjacency;
                    List<IGraphNode> away = new List<IGraphNode>();
                    for (int j = 0; held != null && j < held.Count; j++)
                    {
                        IGraphNode other = held[j];
                        if (other != null && !movedNodes.Contains(other.Pointer))
                        {
                            away.Add(other);
                        }
                    }

                    foreach (IGraphNode other in away)
                    {
                        // Only links to nodes outside the moved root are cut; the node keeps its
                        // links to pieces that moved with it.
                        node.Disconnect(other);
                    }

                    dropped += away.Count;
                }

                foreach (DefencePerimeterNode node in taken)
                {
                    // Cleared only after every disconnect has finished; if a disconnect throws,
                    // the finally block still registers the nodes, with this flag left as it was.
                    node._cachedPosition = false;
                }
            }
            finally
            {
                // Runs whether or not the steps above threw; each Register has its own catch, so
                // one failure does not keep the remaining nodes out of the graph.
                foreach (DefencePerimeterNode node in taken)
                {
                    try
                    {
                        node.Register();
                    }
                    catch (Exception exception)
                    {
                        failures++;
                        Plugin.Log.LogError(
                            $"{Prefix} '{moved.Name}' wall nodes: registering '{SafeName(node)}' again threw, so it stays out of the perimeter graph until the save reloads: {exception}");
                    }
                }

                // Set in every case, including when an exception is on its way out of the try
                // block.
                manager._graphDirty = true;
            }

            // Each failed Register was already logged on its own; throwing here makes RunSystem
            // report the system as failed. Example: 3 taken and one fails gives "1 of 3".
            if (failures > 0)
            {
                throw new InvalidOperationException(
                    $"{failures} of {taken.Count} node(s) could not be registered again.");
            }

            // LinkCounts reads each graphed node's adjacency as it stands after the disconnects
            // and the new Register calls.
            return
                $"re-registered {graphed.Count} of {nodes.Length} at the new site and dropped {dropped} link(s) to the old site, links now [{LinkCounts(graphed)}]; the manager searches the graph on its next update.";
        }

        /// <summary>
        /// Walks the perimeter manager's enclosure entries, writes the position a moved structure stands at now into
        /// each entry that belongs to the moved root, and re-runs the enclosure test.
        /// </summary>
        private static string RefreshEnclosureEntries(MovedRoot moved)
        {
            if (!GameManagers.TryGet<PerimeterDefenceManager>(out PerimeterDefenceManager manager) || manager == null)
            {
                return "there is no PerimeterDefenceManager.";
            }

            Il2CppCollections.List<PerimeterDefenceManager.StructureReference> entries = manager.structures;
            // A null list counts as empty, so the loop finds nothing and the summary reports none
            // of 0.
            int count = entries?.Count ?? 0;
            IList entriesView = null;
            List<StructureScoreManager> walked = new List<StructureScoreManager>();
            List<string> changes = new List<string>();
            for (int i = 0; i < count; i++)
            {
                PerimeterDefenceManager.StructureReference entry = entries[i];
                StructureScoreManager scorer = entry?.structure;
                // IsChildOf is also true for the moved transform itself, so an entry for a scorer
                // on the root is updated along with its descendants.
                if (scorer == null || !scorer.transform.IsChildOf(moved.Transform))
                {
                    continue;
                }

                Vector3 previous = entry.position;
                // The new position is the scorer's own transform position rather than a mapped
                // point, so the entry lands wherever that piece now stands.
                entry.position = scorer.transform.position;

                // The entry is written back through the IList view as well, so the list holds the new position
                // whether the element is shared by reference or copied.
                if (entriesView == null)
                {
                    // The IList view is built once, on the first matching entry, and reused for
                    // the rest.
                    entriesView = entries.Cast<IList>();
                }

                entriesView[i] = entry;
                walked.Add(scorer);
                changes.Add($"'{SafeName(scorer.OwnerStructure)}' {FmtXZ(previous)}->{FmtXZ(entry.position)}");
            }

            if (walked.Count == 0)
            {
                return $"none of the {count} tracked belong to the moved structure.";
            }

            // The enclosure test runs once, after every matching entry was written, and only when
            // at least one matched; with no match the manager is left untouched.
            manager._CheckPointsInPolygon();

            List<string> outcomes = new List<string>();
            foreach (StructureScoreManager scorer in walked)
            {
                // Defended and walled are read after the test, so they report its outcome at the
                // new site.
                outcomes.Add($"'{SafeName(scorer.OwnerStructure)}' defended={manager.IsStructureDefended(scorer)} walled={scorer.IsWalled}");
            }

            return $"moved {walked.Count} to the new site [{string.Join(" ", changes)}] and re-ran the enclosure test [{string.Join(" ", outcomes)}].";
        }

        /// <summary>
        /// Whether a scorer is one that keeps neighbour scores.
        /// </summary>
        private static bool Listens(StructureScoreManager scorer)
        {
            // True for a scorer without the HousingPerimeterOwner flag that has a score attribute;
            // a perimeter owner, or a scorer whose _scoreAttr is null, answers false.
            return (scorer.housingFlags & StructureFlags.HousingPerimeterOwner) == 0 &&
                   scorer._scoreAttr != null;
        }

        /// <summary>
        /// The structures a scorer has recorded as its neighbours, taken off both lists it keeps of them: the individual
        /// modifier table and the per-settlement count table.
        /// </summary>
        private static List<Structure> RecordedNeighbours(StructureScoreManager scorer)
        {
            // The two tables are concatenated without removing duplicates, so a structure in both,
            // or in several settlement lists, appears once per entry; null keys and null list
            // items are left out.
            List<Structure> recorded = new List<Structure>();

            Il2CppCollections.Dictionary<Structure, CustomOperationAttributeModifier> individual = scorer._neighborsIndividualModifiers;
            if (individual != null)
            {
                Il2CppCollections.Dictionary<Structure, CustomOperationAttributeModifier>.Enumerator entries = individual.GetEnumerator();
                while (entries.MoveNext())
                {
                    Il2CppCollections.KeyValuePair<Structure, CustomOperationAttributeModifier> entry = entries.Current;
                    if (entry.Key != null)
                    {
                        recorded.Add(entry.Key);
                    }
                }
            }

            // Each value is one settlement's neighbour list under an int key; the keys are not
            // read.
            Il2CppCollections.Dictionary<int, Il2CppCollections.List<Structure>> countTable = scorer._neighborsCountTable;
            if (countTable != null)
            {
                Il2CppCollections.Dictionary<int, Il2CppCollections.List<Structure>>.Enumerator settlements = countTable.GetEnumerator();
                while (settlements.MoveNext())
                {
                    Il2CppCollections.List<Structure> neighbours = settlements.Current.Value;
                    for (int i = 0; neighbours != null && i < neighbours.Count; i++)
                    {
                        if (neighbours[i] != null)
                        {
                            recorded.Add(neighbours[i]);
                        }
                    }
                }
            }

            return recorded;
        }

        /// <summary>
        /// How many times a structure is entered in the lists a scorer keeps of its neighbours, looked up by identity.
        /// </summary>
        private static int Occurrences(StructureScoreManager scorer, Structure structure)
        {
            // Counts entries in the concatenated list: a structure keyed in the individual table
            // and listed under two settlements gives 3. Matching is by native Pointer, and
            // structure must not be null because its Pointer is read.
            int count = 0;
            foreach (Structure recorded in RecordedNeighbours(scorer))
            {
                if (recorded.Pointer == structure.Pointer)
                {
                    count++;
                }
            }

            return count;
        }

        /// <summary>
        /// Walks the moved root for homesteads and gives every resident the homestead's position as her home point.
        /// </summary>
        private static string RefreshHomePoints(MovedRoot moved)
        {
            Il2CppArrayBase<Homestead> homesteads = moved.Root.GetComponentsInChildren<Homestead>(true);
            if (homesteads == null || homesteads.Length == 0)
            {
                return "no homestead under the root.";
            }

            List<string> changes = new List<string>();
            int residents = 0;
            foreach (Homestead homestead in homesteads)
            {
                // A null homestead, or one without an agent list, is skipped and adds no
                // residents.
                Il2CppCollections.List<ITaskAgent> agents = homestead == null ? null : homestead._taskAgents;
                if (agents == null)
                {
                    continue;
                }

                // Every resident gets the homestead's own position, not a point mapped from her
                // old home, so any offset she had from the homestead is not kept.
                Vector3 site = homestead.transform.position;
                for (int i = 0; i < agents.Count; i++)
                {
                    // TryCast gives null for agents that are not villagers, so only villagers
                    // count as residents.
                    Villager villager = agents[i]?.TryCast<Villager>();
                    if (villager == null)
                    {
                        continue;
                    }

                    residents++;
                    // With minChange 0 any home point that differs at all is written; a resident
                    // already at the site counts but adds no change. Example: 3 residents, one
                    // already there, gives "moved 2 of 3".
                    SetHomePoint(villager, site, 0f, changes);
                }
            }

            if (residents == 0)
            {
                return $"{homesteads.Length} homestead(s) under the root, no residents.";
            }

            return $"moved {changes.Count} of {residents} resident home point(s) to the new site [{string.Join(" ", changes)}].";
        }

        /// <summary>
        /// Writes the position as a villager's home point when it is by more than the given distance away, and records
        /// the change when one was made.
        /// </summary>
        internal static bool SetHomePoint(Villager villager, Vector3 at, float minChange, List<string> changes)
        {
            // The test is <=, so a distance exactly equal to minChange is not written: with
            // minChange 0.5 a point 0.5 away stays and one 0.6 away is replaced. changes grows
            // only when a write happens, so the caller must pass a list.
            Vector3 previous = villager.HomeOrigin;
            if (Vector3.Distance(previous, at) <= minChange)
            {
                return false;
            }

            villager.HomeOrigin = at;
            changes.Add($"'{SafeName(villager)}' {FmtXZ(previous)}->{FmtXZ(at)}");

            return true;
        }

        /// <summary>
        /// Walks the moved root for damage receivers and carries each one's cached focus point to the new site.
        /// </summary>
        /// <remarks>
        /// The cached point is mapped through the move, so it keeps where it stood relative to the root. An
        /// uninitialized receiver is skipped.
        /// </remarks>
        private static string RefreshFocusPoints(MovedRoot moved)
        {
            Il2CppArrayBase<StructureDamageReceiver> receivers = moved.Root.GetComponentsInChildren<StructureDamageReceiver>(true);
            if (receivers == null || receivers.Length == 0)
            {
                return "no damage receiver under the root.";
            }

            List<string> changes = new List<string>();
            int uninitialized = 0;
            foreach (StructureDamageReceiver receiver in receivers)
            {
                if (receiver == null)
                {
                    continue;
                }

                // Uninitialized receivers are counted and left alone, so their cached point is not
                // mapped.
                if (!receiver._initialized)
                {
                    uninitialized++;
                    continue;
                }

                Vector3 previous = receiver._cachedFocusPoint;
                // MapPoint throws when no pre-move pose was captured; the exception leaves the
                // loop, receivers already handled keep their new point, and RunSystem logs the
                // system as failed.
                receiver._cachedFocusPoint = moved.MapPoint(previous);
                changes.Add($"'{SafeName(receiver)}' {FmtXZ(previous)}->{FmtXZ(receiver._cachedFocusPoint)}");
            }

            return $"carried {changes.Count} focus point(s) to the new site [{string.Join(" ", changes)}], skipped {uninitialized} uninitialized.";
        }

        /// <summary>
        /// Finds a settlement's core structure under the root and hands its settlement the position the core stands at
        /// now.
        /// </summary>
        private static string RefreshCorePosition(MovedRoot moved)
        {
            List<string> changes = new List<string>();
            bool foundCore = false;
            // Every Structure under the root is checked, inactive ones included; a core without a
            // settlement is passed over and does not count as found.
            foreach (Structure structure in moved.Root.GetComponentsInChildren<Structure>(true))
            {
                if (!IsCore(structure))
                {
                    continue;
                }

                Settlement settlement = structure.Settlement;
                if (settlement == null)
                {
                    continue;
                }

                foundCore = true;
                // A minChange of 0 means the cached position is rewritten unless it already equals
                // the core's position exactly.
                SetCorePosition(settlement, structure.transform.position, 0f, changes);
            }

            if (!foundCore)
            {
                return "no settlement core under the root.";
            }

            // A core was found, but no SetCorePosition call wrote anything because every cached
            // position already matched.
            if (changes.Count == 0)
            {
                return "the core position is already current.";
            }

            return $"moved the core position and marked the bounds dirty [{string.Join(" ", changes)}].";
        }

        /// <summary>
        /// Writes a settlement's cached core position to the position the core stands at now when it is by more than
        /// the given distance away, and marks its bounds dirty when it is.
        /// </summary>
        internal static bool SetCorePosition(Settlement settlement, Vector3 at, float minChange, List<string> changes)
        {
            // The bounds are flagged dirty only together with a write; when the distance is within
            // minChange neither field changes and false is returned.
            Vector3 previous = settlement._lastCorePosition;
            if (Vector3.Distance(previous, at) <= minChange)
            {
                return false;
            }

            settlement._lastCorePosition = at;
            settlement._settlementBoundsDirty = true;
            changes.Add($"'{SafeName(settlement)}' {FmtXZ(previous)}->{FmtXZ(at)}");

            return true;
        }

        /// <summary>
        /// The first structure of a settlement whose template is a settlement template.
        /// </summary>
        internal static Structure FindCore(Settlement settlement)
        {
            // Returns the first match in _structures order, or null when the list is null or holds
            // no core; null items fail IsCore and are passed over.
            Il2CppCollections.List<Structure> structures = settlement._structures;
            for (int i = 0; structures != null && i < structures.Count; i++)
            {
                if (IsCore(structures[i]))
                {
                    return structures[i];
                }
            }

            return null;
        }

        private static bool IsCore(Structure structure)
        {
            // Handles both a null structure and a null template; TryCast gives null for a template
            // of any other type, which makes the answer false.
            StructureTemplate template = structure == null ? null : structure.Template;
            return template != null && template.TryCast<SettlementTemplate>() != null;
        }

        /// <summary>
        /// Walks the moved root for outposts and points each one's origin at the position the outpost now stands at.
        /// </summary>
        private static string RefreshOutpostOrigins(MovedRoot moved)
        {
            Il2CppArrayBase<OutpostStructure> outposts = moved.Root.GetComponentsInChildren<OutpostStructure>(true);
            if (outposts == null || outposts.Length == 0)
            {
                return "no outpost under the root.";
            }

            List<string> changes = new List<string>();
            foreach (OutpostStructure outpost in outposts)
            {
                if (outpost == null)
                {
                    continue;
                }

                Vector3 previous = outpost._outpostOrigin;
                // Written without a distance check, so every non-null outpost counts as a change
                // even if it did not move; the origin is the outpost's own position, not the
                // root's.
                outpost._outpostOrigin = outpost.transform.position;
                changes.Add($"'{SafeName(outpost)}' id={outpost.OutpostId} {FmtXZ(previous)}->{FmtXZ(outpost._outpostOrigin)}");
            }

            return $"moved {changes.Count} outpost origin(s) to the new site [{string.Join(" ", changes)}].";
        }

        /// <summary>
        /// Walks the moved root for harvest markers and registers each forestry marker again with the resource manager,
        /// so its area is read at the place it stands now.
        /// </summary>
        private static string RefreshForestryMarkers(MovedRoot moved)
        {
            Il2CppArrayBase<HarvestMarker> markers = moved.Root.GetComponentsInChildren<HarvestMarker>(true);
            if (markers == null || markers.Length == 0)
            {
                return "no harvest marker under the root.";
            }

            if (!GameManagers.TryGet<ResourceManager>(out ResourceManager resources) || resources == null)
            {
                return $"{markers.Length} harvest marker(s) under the root, but there is no ResourceManager.";
            }

            List<string> changes = new List<string>();
            int skipped = 0;
            foreach (HarvestMarker marker in markers)
            {
                if (marker == null)
                {
                    continue;
                }

                // A marker that was never registered for forestry is left alone rather than being registered here for
                // the first time.
                if (!marker._readyToRegister || (marker._areaType & ActionType.Planting) == 0)
                {
                    skipped++;
                    continue;
                }

                // Before and after counts of the covered cells that carry forestry data, so the log says what the
                // refresh found rather than only that it ran.
                string beforeCells = PlantingCellText(marker);
                // Unregister runs before Register, so the manager drops the marker's old entry
                // before taking it again at its current transform.
                resources.UnregisterHarvestMarker(marker);
                resources.RegisterHarvestMarker(marker);
                changes.Add($"'{SafeName(marker)}' {FmtXZ(marker.transform.position)} radius={marker.radius:F1} plantingCells {beforeCells} -> {PlantingCellText(marker)}");
            }

            return $"re-registered {changes.Count} forestry marker(s) at the new site [{string.Join(" ", changes)}], skipped {skipped} not registered for forestry.";
        }

        /// <summary>
        /// Walks the moved root for farm crops, disposes each spawned one and builds it again from the world cell its
        /// position stands over now.
        /// </summary>
        private static string RefreshFarmCrops(MovedRoot moved)
        {
            Il2CppArrayBase<FarmCrop> crops = moved.Root.GetComponentsInChildren<FarmCrop>(true);
            if (crops == null || crops.Length == 0)
            {
                return "no farm crop under the root.";
            }

            List<string> changes = new List<string>();
            int skipped = 0;
            foreach (FarmCrop crop in crops)
            {
                if (crop == null)
                {
                    continue;
                }

                WorldDataManager worldData = crop._worldDataManager;
                // A crop with no world data manager or no cell has nothing to rebuild from, so it
                // is counted as skipped and left as it is.
                if (worldData == null || crop.cell == null)
                {
                    skipped++;
                    continue;
                }

                // The old cell is kept only for the log line.
                WorldDataCell before = crop.cell;

                // The old crop is disposed and its per-cell ranges and selection buffers are
                // cleared before a new cell is chosen, so _InitializeActor starts from empty
                // bookkeeping.
                crop._DisposeCrop();
                ResetCellRenderRanges(crop);
                crop._selectedCellInstancesBuffer = null;
                crop._selectedCellData = null;

                Vector3 at = crop.transform.position;
                // The tile and the cell are both looked up at the crop's current x and z, with
                // height ignored, and both are assigned before _InitializeActor builds from them.
                WorldTileData tile = worldData.OpenData(at.x, at.z, DataAccessMode.StereoTile);
                crop.tileData = tile;
                crop.cell = tile.GetCell(at.x, at.z, DataAccessMode.StereoTile);
                crop._InitializeActor();
                // The log shows "none" when _InitializeActor left _actor null.
                changes.Add($"'{SafeName(crop)}' {FmtCell(before)}->{FmtCell(crop.cell)} actor={(crop._actor == null ? "none" : "rebuilt")}");
            }

            return $"rebuilt {changes.Count} crop field(s) at the new site [{string.Join(" ", changes)}], skipped {skipped} not spawned yet.";
        }

        /// <summary>
        /// Clears the per-cell render range of every cell in the crop's grid, back to the values of a cell with nothing
        /// in it, so the rebuilt actor does not build into the old bookkeeping.
        /// </summary>
        private static void ResetCellRenderRanges(FarmCrop crop)
        {
            // A crop without a grid or grid data has nothing to clear; null cells in the array are
            // skipped.
            FarmCropGrid grid = crop.farmCropGrid;
            Il2CppReferenceArray<FarmGridCellData> data = grid == null ? null : grid.gridData;
            for (int i = 0; data != null && i < data.Length; i++)
            {
                FarmGridCellData cell = data[i];
                if (cell == null)
                {
                    continue;
                }

                cell.startEndIndices = Vector2Int.zero;
                cell.vegetationIndexes = VegetationItemIndexes.c_invalid;
                cell.vfxRenderConfig = null;
            }
        }

        /// <summary>
        /// The cells within a forestry marker's radius, and how many of them carry forestry data, for the log.
        /// </summary>
        internal static string PlantingCellText(HarvestMarker marker)
        {
            // A missing manager or handler makes the text say unknown rather than throw, since the
            // result only feeds a log line.
            if (!GameManagers.TryGet<WorldDataManager>(out WorldDataManager data) || data == null)
            {
                return "unknown (no WorldDataManager)";
            }

            ForestryDataHandler handler = ForestryDataHandler.Handler;
            if (handler == null)
            {
                return "unknown (no ForestryDataHandler)";
            }

            // The slot id picks which of a cell's data containers is the forestry one; a cell
            // counts as covered only when that container exists and casts to
            // ForestryCellDataContainer.
            int slot = handler.GetSlotId();
            // A native list is filled by QueryCells with the cells within marker.radius of the
            // marker's position; it is passed through the ICollection interface the call takes.
            Il2CppCollections.List<WorldDataCell> cells = new Il2CppCollections.List<WorldDataCell>();
            data.QueryCells(marker.transform.position, marker.radius, cells.Cast<Il2CppCollections.ICollection<WorldDataCell>>());
            int covered = 0;
            for (int i = 0; i < cells.Count; i++)
            {
                WorldDataCell cell = cells[i];
                CellDataContainer container = cell?.GetDataContainer(slot);
                if (container != null && container.TryCast<ForestryCellDataContainer>() != null)
                {
                    covered++;
                }
            }

            // Example: nine cells in range, four with forestry data, gives "covered 4 of 9".
            return $"covered {covered} of {cells.Count}";
        }

        /// <summary>
        /// How many other defence perimeter nodes each node is linked to, for the log.
        /// </summary>
        private static string LinkCounts(List<DefencePerimeterNode> nodes)
        {
            List<string> counts = new List<string>();
            foreach (DefencePerimeterNode node in nodes)
            {
                // A node whose adjacency list is null is shown as 0.
                Il2CppCollections.List<IGraphNode> adjacency = node.adjacency;
                counts.Add($"'{SafeName(node)}'={(adjacency == null ? 0 : adjacency.Count)}");
            }

            return string.Join(" ", counts);
        }

        private static string SafeName(UnityEngine.Object obj)
        {
            // Any exception from reading the name is folded into the returned text, so building a
            // log line never throws here.
            try
            {
                return obj != null ? obj.name : "<null>";
            }
            catch (Exception exception)
            {
                return "<threw: " + exception.Message + ">";
            }
        }

        private static string FmtXZ(Vector3 v)
        {
            // Only x and z, to two decimals; height is left out. Example: (12.5, 3, -4) prints as
            // (12.50,-4.00).
            return $"({v.x:F2},{v.z:F2})";
        }

        private static string FmtCell(WorldDataCell cell)
        {
            if (cell == null)
            {
                return "none";
            }

            // A cell is named by the x and y of its area rectangle, rounded to whole units.
            Rect area = cell.area;
            return $"cell@({area.x:F0},{area.y:F0})";
        }

        /// <summary>
        /// The position and rotation the root stands at before a move.
        /// </summary>
        internal sealed class PreMovePose
        {
            /// <summary>
            /// Both values are fixed here and exposed only through getters, so a captured pose
            /// cannot change afterwards.
            /// </summary>
            internal PreMovePose(Vector3 position, Quaternion rotation)
            {
                Position = position;
                Rotation = rotation;
            }

            internal Vector3 Position { get; }

            internal Quaternion Rotation { get; }
        }

        /// <summary>
        /// One moved root, for the refresh pass that walks its components. A cached point is carried to the new site by
        /// the rigid transform between the two poses: it keeps where it stood relative to the root.
        /// </summary>
        private sealed class MovedRoot
        {
            /// <summary>
            /// Null when Capture failed; only MapPoint reads it, so refreshes that never map a
            /// point are unaffected.
            /// </summary>
            private readonly PreMovePose _before;

            internal MovedRoot(Structure root, Transform transform, PreMovePose before, string name)
            {
                Root = root;
                Transform = transform;
                Name = name;
                _before = before;
            }

            internal Structure Root { get; }

            internal Transform Transform { get; }

            internal string Name { get; }

            internal Vector3 MapPoint(Vector3 cached)
            {
                // Checked on each call rather than in the constructor, so a missing pose fails
                // only the refreshes that map points.
                if (_before == null)
                {
                    throw new InvalidOperationException("the root's pre-move pose was not captured, so a cached point cannot be carried");
                }

                // The cached point is taken into the old root's frame by subtracting the old
                // position and undoing the old rotation, then put back through the current
                // rotation and position. Example: old pose at (10,0,0) with no rotation, new pose
                // at (20,0,5) turned 90 degrees about y; cached (12,0,0) gives offset (2,0,0),
                // rotated to (0,0,-2), so the result is (20,0,3).
                return Transform.position + Transform.rotation * (Quaternion.Inverse(_before.Rotation) * (cached - _before.Position));
            }
        }
    }
}
