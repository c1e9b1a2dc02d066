/*
 * Lets a player pick placed building pieces, preview them as ghosts at an aimed spot and turn,
 * then move pieces, terrain edits, tamed animals and nearby players there. Update runs a small
 * state machine: outside Move Mode it rebuilds highlights from stored ZDO ids and reads the
 * select, select-connected and move hotkeys. Entering Move Mode stores each piece's offset from a
 * pivot piece in m_selectedPieceInfos; UpdateMoveMode turns aim, keys and snapping into a target
 * each frame, and ConfirmMove writes the new transforms to GameObjects and ZDOs. Moved pieces are
 * reported as supported through the HaveSupport patch for five seconds while a coroutine
 * re-enables them from the bottom up. A second part finds orphaned ZDOs and deletes them through
 * the mdscan and mdclean console commands, sending the work to the server over routed RPCs once a
 * ping has shown the server runs this plugin.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using BepInEx.Configuration;

namespace MovingDay
{
    /// <summary>
    /// The GUID string is used again as the Harmony id in Awake, so the patches applied there are
    /// registered under this plugin's id.
    /// </summary>
    [BepInPlugin("com.example.movingday", "MovingDay", "1.1.2")]
    public class MovingDayPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Config entries are bound in Awake and kept static so the static methods and Harmony
        /// patch classes below can read them; several call sites still check them for null and fall
        /// back to fixed keys.
        /// </summary>
        public static ConfigEntry<KeyboardShortcut> configSelectHotkey;
        public static ConfigEntry<KeyboardShortcut> configSelectConnectedHotkey;
        public static ConfigEntry<KeyboardShortcut> configMoveHotkey;
        public static ConfigEntry<KeyboardShortcut> configModifierKey;
        /// <summary>
        /// Passed straight to MovingDaySelection.SelectConnected as the largest gap that still
        /// joins two pieces into one structure.
        /// </summary>
        public static ConfigEntry<float> configConnectionRadius;
        /// <summary>
        /// Compared case-insensitively against "Block" and "Teleport" only, so "Ignore" or any
        /// other text lets players stay inside without blocking or teleporting them.
        /// </summary>
        public static ConfigEntry<string> configPlayerSafety;
        /// <summary>
        /// Only the value "Block" is tested; with it, a selected container whose IsInUse returns
        /// true stops entry into Move Mode.
        /// </summary>
        public static ConfigEntry<string> configChestSafety;
        /// <summary>
        /// When true, ConfirmMove collects tamed characters within 6 m of any piece's source
        /// position and moves them with the structure.
        /// </summary>
        public static ConfigEntry<bool> configMoveTamed;
        /// <summary>
        /// Added to the farthest piece distance from the pivot to give m_maxSelectedDistance, the
        /// radius for terrain capture and grass reset.
        /// </summary>
        public static ConfigEntry<float> configTerrainRadiusBuffer;
        /// <summary>
        /// "Block" refuses to enter Move Mode when a selected chest holds non-teleportable items,
        /// "Drop" moves those items into crates at the source site, and any other value lets the
        /// chest move with its contents.
        /// </summary>
        public static ConfigEntry<string> configContainerMetalAction;
        /// <summary>
        /// "BlockMove" stops the move if any player inside the footprint carries non-teleportable
        /// items; "LeaveBehind" only matters for the local player under the Teleport safety action,
        /// who is then left in place instead of teleported.
        /// </summary>
        public static ConfigEntry<string> configPlayerMetalAction;
        /// <summary>
        /// Read each Move Mode frame as held keys; if the entry is null the code falls back to
        /// UpArrow, DownArrow and Home.
        /// </summary>
        public static ConfigEntry<KeyboardShortcut> configHeightUpHotkey;
        public static ConfigEntry<KeyboardShortcut> configHeightDownHotkey;
        public static ConfigEntry<KeyboardShortcut> configHeightResetHotkey;

        /// <summary>
        /// Piece whose position and flat yaw form the frame for every relPos and relRot; chosen
        /// when Move Mode starts and not cleared on exit.
        /// </summary>
        public static Piece m_pivotPiece = null;
        /// <summary>
        /// Also read by the UpdatePlacement and UpdatePlacementGhost prefixes and by
        /// GetCameraScrollWheel, so the game's own placement and camera zoom pause while it is
        /// true.
        /// </summary>
        public static bool m_inMoveMode = false;
        /// <summary>
        /// Source pivot position and yaw fixed at Move Mode entry; ConfirmMove rebuilds each
        /// piece's source position from these and the cached offsets rather than from live
        /// transforms.
        /// </summary>
        public static Vector3 m_oldPivotPos;
        public static float m_oldPivotYaw;
        /// <summary>
        /// Extra yaw, in 22.5 degree steps, added to the player's snapped facing to form the ghost
        /// rotation; scroll changes it by one step.
        /// </summary>
        public static float m_targetYaw = 0f;
        /// <summary>
        /// Farthest selected piece from the pivot, never below 5, plus TerrainRadiusBuffer; it also
        /// sets the snap search radius in FindAndApplySnapping (this value plus 10 m).
        /// </summary>
        public static float m_maxSelectedDistance = 5f;
        /// <summary>
        /// Modifier state from the previous frame, so the terrain copy on/off message shows only
        /// when the state changes.
        /// </summary>
        public static bool m_lastCopyTerrainState = false;

        /// <summary>
        /// Pivot Y above the base terrain height at its source; when terrain is copied the ghost is
        /// placed this far above the base height at the aim point, so it keeps its height relative
        /// to the copied ground.
        /// </summary>
        public static float m_sourceHeightOffset = 0f;
        /// <summary>
        /// Pivot Y above the height ZoneSystem reports at the source; it is computed next to the
        /// base offset and written to the log.
        /// </summary>
        public static float m_sourceHeightOffsetActual = 0f;
        /// <summary>
        /// Distance from the pivot's origin down to its lowest collider or renderer, at least 0;
        /// without terrain copy it lifts the structure so its bottom sits on the aimed surface.
        /// </summary>
        public static float m_structureBottomOffset = 0f;
        /// <summary>
        /// Height change from keys or Alt+scroll; it is added after snapping, so it always shifts
        /// the final position by exactly this amount.
        /// </summary>
        public static float m_additionalHeightOffset = 0f;

        /// <summary>
        /// Snapshot of one selected piece taken at Move Mode entry; the ZDO is kept apart from the
        /// Piece so ConfirmMove can still move a piece whose GameObject is gone by then.
        /// </summary>
        public class SelectedPieceInfo
        {
            public Piece piece;
            public ZDO zdo;
            public Vector3 relPos;
            public Quaternion relRot;
            public string prefabName;
        }
        
        /// <summary>
        /// Filled when Move Mode starts and cleared by CancelMove and at the end of ConfirmMove; an
        /// empty list makes ConfirmMove abort.
        /// </summary>
        public static List<SelectedPieceInfo> m_selectedPieceInfos = new List<SelectedPieceInfo>();

        /// <summary>
        /// Adds up frame time so the Move Mode diagnostic log line is written about once every 2
        /// seconds.
        /// </summary>
        private static float m_debugLogTimer = 0f;
        /// <summary>
        /// Maps a moved piece's WearNTear to the Time.time at which its forced support ends; a
        /// piece moved at t=100 keeps HaveSupport returning true until t=105.
        /// </summary>
        public static Dictionary<WearNTear, float> m_recentlyMovedPieces = new Dictionary<WearNTear, float>();
        
        /// <summary>
        /// Checked by the HaveSupport patch; an expired entry is removed when looked up, so a
        /// lookup alone shrinks the map as well as the per-frame prune.
        /// </summary>
        public static bool IsRecentlyMoved(WearNTear wear)
        {
            if (wear == null) return false;
            float now = Time.time;
            if (m_recentlyMovedPieces.TryGetValue(wear, out float expiresAt))
            {
                if (now < expiresAt)
                {
                    return true;
                }
                // The entry is past its expiry time here, so it is dropped and the piece goes back
                // to the game's normal support check.
                m_recentlyMovedPieces.Remove(wear);
            }
            return false;
        }
        
        /// <summary>
        /// Runs first in every Update. Keys are gathered in a separate list because a Dictionary
        /// cannot be changed while it is being enumerated.
        /// </summary>
        private static void PruneRecentlyMoved()
        {
            float now = Time.time;
            List<WearNTear> toRemove = new List<WearNTear>();
            foreach (var kvp in m_recentlyMovedPieces)
            {
                // Unity's overloaded null check is true for components that were destroyed, so
                // destroyed pieces are pruned along with expired ones.
                if (kvp.Key == null || now >= kvp.Value)
                {
                    toRemove.Add(kvp.Key);
                }
            }
            foreach (var key in toRemove)
            {
                // The cast to object only skips a true null reference; destroyed components are
                // still real references and are removed.
                if ((object)key != null)
                    m_recentlyMovedPieces.Remove(key);
            }
        }
        
        /// <summary>
        /// Set in Awake so the static ConfirmMove can start its coroutine on this MonoBehaviour; if
        /// it is null, ConfirmMove re-enables stability at once instead.
        /// </summary>
        public static MovingDayPlugin instance;

        /// <summary>
        /// Binds every config entry before PatchAll, because the patch methods and Update read
        /// these static fields.
        /// </summary>
        private void Awake()
        {
            instance = this;
            configSelectHotkey = Config.Bind("Keybinds", "SelectHotkey", new KeyboardShortcut(KeyCode.G), "Hotkey to select/deselect a hovered piece.");
            configSelectConnectedHotkey = Config.Bind("Keybinds", "SelectConnectedHotkey", new KeyboardShortcut(KeyCode.H), "Hotkey to select all connected pieces of a structure.");
            configMoveHotkey = Config.Bind("Keybinds", "MoveHotkey", new KeyboardShortcut(KeyCode.L), "Hotkey to enter Move Mode once pieces are selected.");
            configModifierKey = Config.Bind("Keybinds", "TerrainModifierKey", new KeyboardShortcut(KeyCode.LeftControl), "Modifier key held during placement to copy and revert terrain modifications.");
            configConnectionRadius = Config.Bind("General", "ConnectionRadius", 2.0f, "Maximum distance between pieces to consider them connected in BFS selection.");
            configPlayerSafety = Config.Bind("Safety", "PlayerSafetyAction", "Block", "Action when other players are in the footprint. Options: Block, Teleport, Ignore");
            configChestSafety = Config.Bind("Safety", "ChestSafetyAction", "Block", "Action when containers are in use. Options: Block, Ignore");
            configMoveTamed = Config.Bind("Safety", "MoveTamedAnimals", true, "If true, tamed animals inside the building footprint will be moved to the new location.");
            configTerrainRadiusBuffer = Config.Bind("General", "TerrainRadiusBuffer", 3.0f, "Extra radius in meters to capture terrain modifications around the structure footprint.");

            configContainerMetalAction = Config.Bind("Safety", "ContainerMetalAction", "Block", "Controls behavior when chests/carts contain non-teleportable materials. Options: Allow, Block, Drop");
            configPlayerMetalAction = Config.Bind("Safety", "PlayerMetalAction", "BlockMove", "Controls behavior if a player is standing inside the structure footprint carrying metals. Options: Allow, BlockMove, LeaveBehind");

            configHeightUpHotkey = Config.Bind("Keybinds", "HeightUpHotkey", new KeyboardShortcut(KeyCode.UpArrow), "Hotkey to raise the structure height in Move Mode.");
            configHeightDownHotkey = Config.Bind("Keybinds", "HeightDownHotkey", new KeyboardShortcut(KeyCode.DownArrow), "Hotkey to lower the structure height in Move Mode.");
            configHeightResetHotkey = Config.Bind("Keybinds", "HeightResetHotkey", new KeyboardShortcut(KeyCode.Home), "Hotkey to reset structure height adjustment back to 0 (snaps flush to aimed surface).");

            // PatchAll applies every HarmonyPatch-attributed nested class in this assembly, which
            // are the patch classes at the end of this class.
            Harmony harmony = new Harmony("com.example.movingday");
            harmony.PatchAll();
            UnityEngine.Debug.Log("[MovingDay] Standalone plugin loaded successfully!");
        }

        /// <summary>
        /// Links the shared selection, then registers RPCs and console commands; RPC registration
        /// does nothing here if ZRoutedRpc is not yet created, and the Game.Start postfix calls it
        /// again.
        /// </summary>
        private void Start()
        {
            TryLinkSharedSelection();
            RegisterNetworkRPCs();
            RegisterTerminalCommands();
        }

        /// <summary>
        /// Looks through loaded assemblies for one of a given name and takes its public static
        /// HashSet&lt;Piece&gt;, replacing MovingDaySelection.m_selectedPieces with that same set
        /// object so both share one selection; any failure is logged and the plugin's own set stays
        /// in use.
        /// </summary>
        private void TryLinkSharedSelection()
        {
            try
            {
                var assemblies = AppDomain.CurrentDomain.GetAssemblies();
                for (int i = 0; i < assemblies.Length; i++)
                {
                    var asm = assemblies[i];
                    if (asm.GetName().Name == "PrefabHammer")
                    {
                        var t = asm.GetType("PrefabHammer.PrefabHammerPlugin");
                        if (t != null)
                        {
                            var fi = t.GetField("m_selectedPieces", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                            if (fi != null)
                            {
                                var shared = fi.GetValue(null) as HashSet<Piece>;
                                if (shared != null)
                                {
                                    MovingDaySelection.m_selectedPieces = shared;
                                    UnityEngine.Debug.Log("[MovingDay] Successfully linked to PrefabHammer selection HashSet!");
                                }
                            }
                        }
                        // Stops at the first assembly with the matching name, whether or not the
                        // type and field were found there.
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogWarning("[MovingDay] Failed to link shared selection with PrefabHammer: " + e.Message);
            }
        }

        /// <summary>
        /// Per-frame entry point: with no local player it leaves Move Mode and clears the
        /// selection; otherwise it runs the Move Mode step or the selection step, never both in one
        /// frame.
        /// </summary>
        private void Update()
        {
            PruneRecentlyMoved();
            if (Player.m_localPlayer == null)
            {
                if (m_inMoveMode)
                {
                    UnityEngine.Debug.Log("[MovingDay Diag] Update: player is null, canceling Move Mode");
                    CancelMove();
                }
                MovingDaySelection.ClearSelection();
                return;
            }

            if (m_inMoveMode)
            {
                UpdateMoveMode(Player.m_localPlayer);
            }
            else
            {
                // Putting away the build tool clears only the live piece set and its highlights;
                // the stored ZDO ids stay, so highlights come back when the tool is held again.
                if (!IsHoldingBuildTool(Player.m_localPlayer))
                {
                    HideSelectionHighlights();
                    return;
                }

                RestoreAndHighlightSelection(Player.m_localPlayer);
                HandleSelectionInput(Player.m_localPlayer);
            }
        }

        /// <summary>
        /// Removes this plugin's highlight and a second highlight component found by type name,
        /// then empties the piece set while leaving m_selectedZDOIDs as they are.
        /// </summary>
        private static void HideSelectionHighlights()
        {
            foreach (var p in MovingDaySelection.m_selectedPieces)
            {
                if (p != null)
                {
                    var h = p.GetComponent<MovingDaySelectionHighlight>();
                    if (h != null) UnityEngine.Object.Destroy(h);
                    var sharedHighlight = p.GetComponent("PrefabSelectionHighlight");
                    if (sharedHighlight != null) UnityEngine.Object.Destroy(sharedHighlight);
                }
            }
            MovingDaySelection.m_selectedPieces.Clear();
        }

        /// <summary>
        /// m_selectedZDOIDs are the lasting record of the selection; the live Piece set is rebuilt
        /// from them every frame by scanning all pieces, so a piece that reloads with the same ZDO
        /// id is picked up and highlighted again.
        /// </summary>
        private static void RestoreAndHighlightSelection(Player player)
        {
            // With no stored ids any leftover live pieces are dropped, keeping the two collections
            // in step.
            if (MovingDaySelection.m_selectedZDOIDs.Count == 0)
            {
                if (MovingDaySelection.m_selectedPieces.Count > 0)
                {
                    MovingDaySelection.m_selectedPieces.Clear();
                }
                return;
            }

            // Drops destroyed pieces, which Unity reports as equal to null.
            MovingDaySelection.m_selectedPieces.RemoveWhere(p => p == null);

            // Every piece is checked each frame, so the cost grows with the number of loaded
            // pieces, not with the size of the selection.
            List<Piece> allPieces = MovingDaySelection.GetAllPieces();
            foreach (var p in allPieces)
            {
                if (p == null) continue;
                ZNetView view = p.GetComponent<ZNetView>();
                if (view == null || !view.IsValid()) continue;

                ZDO zdo = view.GetZDO();
                if (zdo == null) continue;

                ZDOID id = zdo.m_uid;
                if (MovingDaySelection.m_selectedZDOIDs.Contains(id))
                {
                    if (!MovingDaySelection.m_selectedPieces.Contains(p))
                    {
                        MovingDaySelection.m_selectedPieces.Add(p);
                    }

                    if (p.GetComponent<MovingDaySelectionHighlight>() == null)
                    {
                        p.gameObject.AddComponent<MovingDaySelectionHighlight>();
                    }
                }
            }
        }

        /// <summary>
        /// Counts as a build tool when the right-hand item's shared data has a build piece table.
        /// </summary>
        private static bool IsHoldingBuildTool(Player player)
        {
            ItemDrop.ItemData right = GetRightItem(player);
            return right != null && right.m_shared.m_buildPieces != null;
        }

        /// <summary>
        /// Calls ZNetScene.CreateObject by reflection; returns null when the scene instance or the
        /// method is missing.
        /// </summary>
        private static GameObject ZNetScene_CreateObject(ZDO zdo)
        {
            if (ZNetScene.instance == null) return null;
            var createMethod = typeof(ZNetScene).GetMethod("CreateObject", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            if (createMethod != null)
            {
                return (GameObject)createMethod.Invoke(ZNetScene.instance, new object[] { zdo });
            }
            return null;
        }

        /// <summary>
        /// Calls Character.TakeInput by reflection each time; if the method cannot be found, input
        /// is assumed allowed.
        /// </summary>
        private static bool PlayerCanTakeInput(Player player)
        {
            if (player == null) return false;
            var takeInputMethod = typeof(Character).GetMethod("TakeInput", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            if (takeInputMethod != null)
            {
                return (bool)takeInputMethod.Invoke(player, null);
            }
            return true;
        }

        /// <summary>
        /// Checks ZInput first, then the Unity Input System keyboard for twelve listed keys only;
        /// any other key is read through ZInput alone, and exceptions from the keyboard path give
        /// false.
        /// </summary>
        private static bool MyGetKey(KeyCode key)
        {
            if (ZInput.GetKey(key)) return true;
            try
            {
                var kb = UnityEngine.InputSystem.Keyboard.current;
                if (kb != null)
                {
                    if (key == KeyCode.PageUp) return kb.pageUpKey.isPressed;
                    if (key == KeyCode.PageDown) return kb.pageDownKey.isPressed;
                    if (key == KeyCode.UpArrow) return kb.upArrowKey.isPressed;
                    if (key == KeyCode.DownArrow) return kb.downArrowKey.isPressed;
                    if (key == KeyCode.Home) return kb.homeKey.isPressed;
                    if (key == KeyCode.Escape) return kb.escapeKey.isPressed;
                    if (key == KeyCode.LeftShift) return kb.leftShiftKey.isPressed;
                    if (key == KeyCode.RightShift) return kb.rightShiftKey.isPressed;
                    if (key == KeyCode.LeftControl) return kb.leftCtrlKey.isPressed;
                    if (key == KeyCode.RightControl) return kb.rightCtrlKey.isPressed;
                    if (key == KeyCode.LeftAlt) return kb.leftAltKey.isPressed;
                    if (key == KeyCode.RightAlt) return kb.rightAltKey.isPressed;
                }
            }
            catch (Exception) { }
            return false;
        }

        /// <summary>
        /// Same lookup as MyGetKey but asks whether the key went down this frame.
        /// </summary>
        private static bool MyGetKeyDown(KeyCode key)
        {
            if (ZInput.GetKeyDown(key)) return true;
            try
            {
                var kb = UnityEngine.InputSystem.Keyboard.current;
                if (kb != null)
                {
                    if (key == KeyCode.PageUp) return kb.pageUpKey.wasPressedThisFrame;
                    if (key == KeyCode.PageDown) return kb.pageDownKey.wasPressedThisFrame;
                    if (key == KeyCode.UpArrow) return kb.upArrowKey.wasPressedThisFrame;
                    if (key == KeyCode.DownArrow) return kb.downArrowKey.wasPressedThisFrame;
                    if (key == KeyCode.Home) return kb.homeKey.wasPressedThisFrame;
                    if (key == KeyCode.Escape) return kb.escapeKey.wasPressedThisFrame;
                    if (key == KeyCode.LeftShift) return kb.leftShiftKey.wasPressedThisFrame;
                    if (key == KeyCode.RightShift) return kb.rightShiftKey.wasPressedThisFrame;
                    if (key == KeyCode.LeftControl) return kb.leftCtrlKey.wasPressedThisFrame;
                    if (key == KeyCode.RightControl) return kb.rightCtrlKey.wasPressedThisFrame;
                    if (key == KeyCode.LeftAlt) return kb.leftAltKey.wasPressedThisFrame;
                    if (key == KeyCode.RightAlt) return kb.rightAltKey.wasPressedThisFrame;
                }
            }
            catch (Exception) { }
            return false;
        }

        /// <summary>
        /// Handles three independent hotkeys in order; any return inside the first two blocks also
        /// skips the move hotkey for that frame.
        /// </summary>
        private void HandleSelectionInput(Player player)
        {
            if (!PlayerCanTakeInput(player)) return;

            if (configSelectHotkey != null)
            {
                KeyCode key = configSelectHotkey.Value.MainKey;
                if (MyGetKeyDown(key))
                {
                    // Shift or Ctrl held with the select key clears the selection instead of
                    // toggling the hovered piece.
                    bool isModifierPressed = MyGetKey(KeyCode.LeftShift) || MyGetKey(KeyCode.RightShift) || MyGetKey(KeyCode.LeftControl) || MyGetKey(KeyCode.RightControl);
                    
                    if (isModifierPressed)
                    {
                        if (MovingDaySelection.m_selectedZDOIDs.Count > 0 || MovingDaySelection.m_selectedPieces.Count > 0)
                        {
                            MovingDaySelection.ClearSelection();
                            player.Message(MessageHud.MessageType.Center, "Cleared selection.");
                        }
                    }
                    else
                    {
                        Piece hovering = GetHoveringPiece(player);
                        if (hovering != null)
                        {
                            // Pieces not placed by a player are refused, so world-generated
                            // structures cannot be selected.
                            if (!hovering.IsPlacedByPlayer())
                            {
                                player.Message(MessageHud.MessageType.Center, "Cannot select world-generated structures.");
                                return;
                            }

                            // Pressing the key again on a selected piece removes it, so one key
                            // both adds and removes.
                            if (MovingDaySelection.m_selectedPieces.Contains(hovering))
                            {
                                MovingDaySelection.RemoveFromSelection(hovering);
                                player.Message(MessageHud.MessageType.Center, $"Deselected piece (Total: {MovingDaySelection.m_selectedPieces.Count})");
                            }
                            else
                            {
                                MovingDaySelection.AddToSelection(hovering);
                                player.Message(MessageHud.MessageType.Center, $"Selected piece (Total: {MovingDaySelection.m_selectedPieces.Count})");
                            }
                        }
                        else
                        {
                            // Pressing the key while hovering nothing clears an existing
                            // selection; only the stored ZDO id count decides whether there is
                            // one.
                            if (MovingDaySelection.m_selectedZDOIDs.Count > 0)
                            {
                                MovingDaySelection.ClearSelection();
                                player.Message(MessageHud.MessageType.Center, "Cleared selection.");
                            }
                            else
                            {
                                player.Message(MessageHud.MessageType.Center, "No piece hovered to select.");
                            }
                        }
                    }
                }
            }

            if (configSelectConnectedHotkey != null)
            {
                KeyCode key = configSelectConnectedHotkey.Value.MainKey;
                if (MyGetKeyDown(key))
                {
                    bool isModifierPressed = MyGetKey(KeyCode.LeftShift) || MyGetKey(KeyCode.RightShift) || MyGetKey(KeyCode.LeftControl) || MyGetKey(KeyCode.RightControl);

                    if (isModifierPressed)
                    {
                        if (MovingDaySelection.m_selectedZDOIDs.Count > 0 || MovingDaySelection.m_selectedPieces.Count > 0)
                        {
                            MovingDaySelection.ClearSelection();
                            player.Message(MessageHud.MessageType.Center, "Cleared selection.");
                        }
                    }
                    else
                    {
                        Piece hovering = GetHoveringPiece(player);
                        if (hovering != null)
                        {
                            if (!hovering.IsPlacedByPlayer())
                            {
                                player.Message(MessageHud.MessageType.Center, "Cannot select world-generated structures.");
                                return;
                            }

                            player.Message(MessageHud.MessageType.Center, "Selecting structure...");
                            // Selects every piece reachable from the hovered one through gaps no
                            // larger than ConnectionRadius.
                            MovingDaySelection.SelectConnected(hovering, configConnectionRadius.Value);
                            player.Message(MessageHud.MessageType.Center, $"Selected structure of {MovingDaySelection.m_selectedPieces.Count} pieces.");
                        }
                        else
                        {
                            if (MovingDaySelection.m_selectedZDOIDs.Count > 0)
                            {
                                MovingDaySelection.ClearSelection();
                                player.Message(MessageHud.MessageType.Center, "Cleared selection.");
                            }
                            else
                            {
                                player.Message(MessageHud.MessageType.Center, "No piece hovered to select structure.");
                            }
                        }
                    }
                }
            }

            // Entering Move Mode: pick a pivot, run player and container checks, optionally move
            // metals into crates, cache piece offsets, then spawn ghosts. Any failed check returns
            // before m_inMoveMode is set.
            if (configMoveHotkey != null && MyGetKeyDown(configMoveHotkey.Value.MainKey))
            {
                if (MovingDaySelection.m_selectedPieces.Count == 0)
                {
                    player.Message(MessageHud.MessageType.Center, "No pieces selected to move.");
                    return;
                }

                // The anchor is reused only while it is still selected; otherwise the first
                // non-null piece from the HashSet becomes pivot and anchor, so which piece that is
                // follows the set's order.
                if (MovingDaySelection.m_anchorPiece != null && MovingDaySelection.m_selectedPieces.Contains(MovingDaySelection.m_anchorPiece))
                {
                    m_pivotPiece = MovingDaySelection.m_anchorPiece;
                }
                else
                {
                    foreach (var p in MovingDaySelection.m_selectedPieces)
                    {
                        if (p != null)
                        {
                            m_pivotPiece = p;
                            MovingDaySelection.m_anchorPiece = p;
                            break;
                        }
                    }
                }

                if (m_pivotPiece == null) return;

                // Safety Check: Players
                var players = Player.GetAllPlayers();
                // A player counts as inside when within 3 m of any selected piece's origin. This
                // check only blocks; the teleport and stay-behind lists are built later in
                // ConfirmMove.
                foreach (var plr in players)
                {
                    if (plr == null) continue;
                    bool inside = false;
                    foreach (var sp in MovingDaySelection.m_selectedPieces)
                    {
                        if (sp != null && Vector3.Distance(plr.transform.position, sp.transform.position) < 3.0f)
                        {
                            inside = true;
                            break;
                        }
                    }
                    if (inside)
                    {
                        bool carryingMetal = PlayerHasNonTeleportable(plr);
                        string playerMetalAction = configPlayerMetalAction.Value;
                        string playerSafetyAction = configPlayerSafety.Value;

                        // The metal check comes first, so under BlockMove a player carrying metal
                        // blocks the move whatever PlayerSafetyAction says.
                        if (carryingMetal && playerMetalAction.Equals("BlockMove", StringComparison.OrdinalIgnoreCase))
                        {
                            if (plr == Player.m_localPlayer)
                            {
                                player.Message(MessageHud.MessageType.Center, "Cannot move: You are carrying non-teleportable items.");
                            }
                            else
                            {
                                player.Message(MessageHud.MessageType.Center, "Cannot move: Player '" + plr.GetPlayerName() + "' is carrying non-teleportable items.");
                            }
                            return;
                        }

                        // Here the local player is blocked only by "Block"; under "Teleport" they
                        // may enter Move Mode and are moved in ConfirmMove.
                        if (plr == Player.m_localPlayer && playerSafetyAction.Equals("Block", StringComparison.OrdinalIgnoreCase))
                        {
                            player.Message(MessageHud.MessageType.Center, "Cannot move: You are inside the building.");
                            return;
                        }

                        // Other players can never be teleported, so both Block and Teleport stop
                        // the move while one of them is inside.
                        if (plr != Player.m_localPlayer && (playerSafetyAction.Equals("Block", StringComparison.OrdinalIgnoreCase) || playerSafetyAction.Equals("Teleport", StringComparison.OrdinalIgnoreCase)))
                        {
                            player.Message(MessageHud.MessageType.Center, "Cannot move: Player '" + plr.GetPlayerName() + "' is inside.");
                            return;
                        }
                    }
                }

                // Safety Check: Containers/Chests
                foreach (var sp in MovingDaySelection.m_selectedPieces)
                {
                    // Each selected container is checked for being open and then for
                    // non-teleportable contents; the first failing container ends entry into Move
                    // Mode.
                    if (sp == null) continue;
                    Container c = sp.GetComponent<Container>();
                    if (c != null)
                    {
                        if (configChestSafety.Value.Equals("Block", StringComparison.OrdinalIgnoreCase) && c.IsInUse())
                        {
                            player.Message(MessageHud.MessageType.Center, "Cannot move: A container is currently open/in use.");
                            return;
                        }

                        // Check Metal Action
                        if (ContainerHasNonTeleportable(c))
                        {
                            // Only "Block" stops entry here; "Drop" is handled in the next loop
                            // and any other value lets the contents travel with the chest.
                            string action = configContainerMetalAction.Value;
                            if (action.Equals("Block", StringComparison.OrdinalIgnoreCase))
                            {
                                player.Message(MessageHud.MessageType.Center, "Cannot move: Chest contains non-teleportable items.");
                                return;
                            }
                        }
                    }
                }

                // If ContainerMetalAction is "Drop", create a cargo crate
                if (configContainerMetalAction.Value.Equals("Drop", StringComparison.OrdinalIgnoreCase))
                {
                    // Crates are spawned when Move Mode is entered, so the moved items stay at the
                    // source site whether the move is later confirmed or canceled. If the crate
                    // prefab is not found, that chest is left unchanged.
                    foreach (var sp in MovingDaySelection.m_selectedPieces)
                    {
                        if (sp == null) continue;
                        Container c = sp.GetComponent<Container>();
                        if (c != null && ContainerHasNonTeleportable(c))
                        {
                            GameObject prefab = ZNetScene.instance.GetPrefab("CargoCrate");
                            if (prefab != null)
                            {
                                Vector3 chestPos = sp.transform.position;
                                float groundHeight = ZoneSystem.instance.GetGroundHeight(chestPos);
                                Inventory chestInv = c.GetInventory();

                                // Gathers every non-teleportable stack so they can be moved into
                                // crates one crate at a time.
                                System.Collections.Generic.List<ItemDrop.ItemData> metalsToTransfer = new System.Collections.Generic.List<ItemDrop.ItemData>();
                                foreach (ItemDrop.ItemData item in chestInv.GetAllItems())
                                {
                                    if (item != null && !item.m_shared.m_teleportable)
                                    {
                                        metalsToTransfer.Add(item);
                                    }
                                }

                                int cratesSpawned = 0;
                                // Fills up to 10 crates stacked 0.4 m apart above ground + 0.5:
                                // the third crate (cratesSpawned = 2) sits at ground + 1.3 m. The
                                // loop ends when no metal is left, the cap is reached or a crate
                                // takes nothing.
                                while (metalsToTransfer.Count > 0 && cratesSpawned < 10)
                                {
                                    // Space crates vertically by 0.4m
                                    Vector3 cratePos = new Vector3(chestPos.x, groundHeight + 0.5f + (cratesSpawned * 0.4f), chestPos.z);
                                    
                                    GameObject newCrateObj = UnityEngine.Object.Instantiate(prefab, cratePos, Quaternion.identity);
                                    Container newCrateContainer = newCrateObj.GetComponent<Container>();
                                    // A prefab without a Container cannot hold items, so the new
                                    // object is destroyed and no more crates are tried for this
                                    // chest.
                                    if (newCrateContainer == null)
                                    {
                                        UnityEngine.Object.Destroy(newCrateObj);
                                        break;
                                    }

                                    Inventory crateInv = newCrateContainer.GetInventory();
                                    System.Collections.Generic.List<ItemDrop.ItemData> transferredInCrate = new System.Collections.Generic.List<ItemDrop.ItemData>();

                                    // Now perform the transfer into the new crate
                                    foreach (ItemDrop.ItemData item in metalsToTransfer)
                                    {
                                        // MoveItemToThis may move only part of a stack when the
                                        // crate fills, so a shrunken stack counts as progress as
                                        // well as an item that left the chest.
                                        int originalStack = item.m_stack;
                                        crateInv.MoveItemToThis(chestInv, item);
                                        
                                        if (!chestInv.ContainsItem(item) || item.m_stack < originalStack)
                                        {
                                            transferredInCrate.Add(item);
                                        }
                                    }

                                    // Saves the crate inventory through the reflected
                                    // Container.Save before the next crate is made.
                                    SaveContainer(newCrateContainer);
                                    cratesSpawned++;

                                    // Prepare for next crate
                                    metalsToTransfer.Clear();
                                    // The remaining metal list is rebuilt from the chest, so
                                    // stacks that did not fit are offered to the next crate.
                                    foreach (ItemDrop.ItemData item in chestInv.GetAllItems())
                                    {
                                        if (item != null && !item.m_shared.m_teleportable)
                                        {
                                            metalsToTransfer.Add(item);
                                        }
                                    }

                                    if (transferredInCrate.Count == 0)
                                    {
                                        // No progress made in the last crate, stop to prevent infinite loop
                                        break;
                                    }
                                }

                                // Saves the source chest after all transfers so its inventory
                                // record matches the removed items.
                                SaveContainer(c);
                                UnityEngine.Debug.Log("[MovingDay Debug] Spawned " + cratesSpawned + " CargoCrate(s) and dropped all non-teleportable items from chest at " + chestPos);
                            }
                        }
                    }
                }

                m_selectedPieceInfos.Clear();
                Vector3 pivotPos = m_pivotPiece.transform.position;
                // Only the pivot's yaw is used, so a tilted pivot does not tilt the frame the
                // other pieces are stored in.
                Quaternion pivotRotFlat = Quaternion.Euler(0, m_pivotPiece.transform.rotation.eulerAngles.y, 0);
                Quaternion invPivotRotFlat = Quaternion.Inverse(pivotRotFlat);
                float pivotYaw = m_pivotPiece.transform.rotation.eulerAngles.y;

                m_oldPivotPos = pivotPos;
                m_oldPivotYaw = pivotYaw;

                foreach (var p in MovingDaySelection.m_selectedPieces)
                {
                    if (p != null)
                    {
                        ZNetView view = p.GetComponent<ZNetView>();
                        if (view != null && view.IsValid())
                        {
                            ZDO zdo = view.GetZDO();
                            if (zdo != null)
                            {
                                // Claims the view and sets this session as ZDO owner for every
                                // selected piece before anything moves, so the writes in
                                // ConfirmMove are made by the owner.
                                view.ClaimOwnership();
                                zdo.SetOwner(ZDOMan.GetSessionID());
                                
                                SelectedPieceInfo info = new SelectedPieceInfo();
                                info.piece = p;
                                info.zdo = zdo;
                                // Offset in the pivot's flat frame. Example: pivot at (10,0,10)
                                // with yaw 90 and a piece at (10,0,12) give relPos (-2,0,0);
                                // placing with yaw 90 at T gives T + (0,0,2) again.
                                info.relPos = invPivotRotFlat * (p.transform.position - pivotPos);
                                float localYaw = p.transform.rotation.eulerAngles.y;
                                // Keeps the piece's own pitch and roll and stores yaw relative to
                                // the pivot: a piece at 135 degrees with a pivot at 90 stores 45.
                                info.relRot = Quaternion.Euler(p.transform.rotation.eulerAngles.x, localYaw - pivotYaw, p.transform.rotation.eulerAngles.z);
                                // The GameObject name is kept only for the relocation log lines.
                                info.prefabName = p.name;
                                m_selectedPieceInfos.Add(info);
                            }
                        }
                    }
                }
                UnityEngine.Debug.Log("[MovingDay] Populated m_selectedPieceInfos: count=" + m_selectedPieceInfos.Count);

                // Starts at 5 so even a small structure gets at least 5 m plus the buffer; with
                // the default buffer of 3 and a farthest piece at 12 m the radius becomes 15 m.
                float maxD = 5f;
                foreach (var p in MovingDaySelection.m_selectedPieces)
                {
                    if (p != null)
                    {
                        float d = Vector3.Distance(m_pivotPiece.transform.position, p.transform.position);
                        if (d > maxD) maxD = d;
                    }
                }
                m_maxSelectedDistance = maxD + configTerrainRadiusBuffer.Value;

                m_inMoveMode = true;
                // The starting turn is chosen so that the player's rounded facing plus m_targetYaw
                // reproduces the pivot's rounded yaw. For example, a player at 10 degrees rounds
                // to 0 and a pivot at 100 rounds to 90, so m_targetYaw starts at 90 and
                // the ghost first appears unrotated.
                float pYaw = player.transform.eulerAngles.y;
                float flatPYaw = Mathf.Round(pYaw / 22.5f) * 22.5f;
                float flatPivotYaw = Mathf.Round(m_oldPivotYaw / 22.5f) * 22.5f;
                // DeltaAngle returns the signed shortest difference, so the starting turn is never
                // more than half a circle in either direction.
                m_targetYaw = Mathf.Round(Mathf.DeltaAngle(flatPYaw, flatPivotYaw) / 22.5f) * 22.5f;

                // Initialize structure offset
                m_additionalHeightOffset = 0f;
                m_lastCopyTerrainState = false;

                // Compute lowest Y among structural child colliders/renderers
                float lowestY = GetPieceBottomY(m_pivotPiece);
                // Example: pivot origin at y 30 and lowest collider at 29.5 give an offset of 0.5;
                // geometry entirely above the origin gives a negative value, which is clamped to
                // 0.
                float bottomOffset = m_pivotPiece.transform.position.y - lowestY;
                m_structureBottomOffset = Mathf.Max(0f, bottomOffset);
                UnityEngine.Debug.Log("[MovingDay] Calculated m_structureBottomOffset from pivot piece '" + m_pivotPiece.name + "': " + m_structureBottomOffset);

                // Hides the game's own placement ghost through its private field; CancelMove and
                // ConfirmMove show it again.
                GameObject realGhost = GetField<GameObject>(player, "m_placementGhost");
                if (realGhost != null)
                {
                    realGhost.SetActive(false);
                }

                // Read base snapped heights at source pivot
                float baseH = MovingDayTerrain.GetBaseHeight(m_pivotPiece.transform.position);
                // Example: pivot at y 32 over a base height of 30 gives 2, so with terrain copy on
                // the ghost is placed 2 m above the base height under the aim.
                m_sourceHeightOffset = m_pivotPiece.transform.position.y - baseH;
                float actualH = baseH;
                if (ZoneSystem.instance != null)
                {
                    actualH = ZoneSystem.instance.GetGroundHeight(m_pivotPiece.transform.position);
                }
                m_sourceHeightOffsetActual = m_pivotPiece.transform.position.y - actualH;
                m_additionalHeightOffset = 0f;
                UnityEngine.Debug.Log("[MovingDay] Calculated sourceHeightOffsets: pivotY=" + m_pivotPiece.transform.position.y +
                    " baseHeight=" + baseH + " actualHeight=" + actualH +
                    " baseOffset=" + m_sourceHeightOffset + " actualOffset=" + m_sourceHeightOffsetActual + " | Initial height adjustment set to: " + m_additionalHeightOffset);

                // Ghosts are spawned last, after the offsets they are placed from have been
                // computed.
                MovingDayGhost.SpawnGhosts(MovingDaySelection.m_selectedPieces, m_pivotPiece);
                player.Message(MessageHud.MessageType.Center, "Entered Move Mode. Left Click to place, Right Click/Esc to cancel.");
            }
        }

        /// <summary>
        /// Runs every frame in Move Mode in a fixed order: raycast, height keys, base Y choice,
        /// scroll, yaw, snapping, extra height, ghost update, messages, then click handling.
        /// Confirm and cancel therefore use the position computed in the same frame.
        /// </summary>
        public static void UpdateMoveMode(Player player)
        {
            if (player == null || Camera.main == null)
            {
                UnityEngine.Debug.Log("[MovingDay Diag] UpdateMoveMode: early return - player=" + (player == null ? "null" : "ok") + " camera=" + (Camera.main == null ? "null" : "ok"));
                return;
            }

            // Diagnostics are limited to one log line about every 2 seconds by adding up frame
            // time.
            m_debugLogTimer += Time.deltaTime;
            if (m_debugLogTimer >= 2.0f)
            {
                m_debugLogTimer = 0f;
                bool dbgTI = PlayerCanTakeInput(player);
                KeyCode dbgUp = configHeightUpHotkey != null ? configHeightUpHotkey.Value.MainKey : KeyCode.UpArrow;
                KeyCode dbgDn = configHeightDownHotkey != null ? configHeightDownHotkey.Value.MainKey : KeyCode.DownArrow;
                UnityEngine.Debug.Log("[MovingDay Diag] UpdateMoveMode RUNNING: m_inMoveMode=" + m_inMoveMode
                    + " takeInput=" + dbgTI
                    + " heightOffset=" + m_additionalHeightOffset.ToString("F2")
                    + " up=" + MyGetKey(dbgUp)
                    + " dn=" + MyGetKey(dbgDn));
            }

            // Aims along the camera's forward ray up to 50 m on the listed layers; a miss places
            // the target 5 m ahead of the player at the player's own height.
            int layerMask = LayerMask.GetMask("Default", "static_solid", "piece", "terrain");
            Ray ray = new Ray(Camera.main.transform.position, Camera.main.transform.forward);
            Vector3 rawPos;
            string hitColl = "None";
            if (Physics.Raycast(ray, out RaycastHit hit, 50f, layerMask))
            {
                rawPos = hit.point;
                hitColl = hit.collider != null ? hit.collider.name : "NullCollider";
            }
            else
            {
                rawPos = player.transform.position + player.transform.forward * 5f;
            }

            bool playerCanTakeInput = PlayerCanTakeInput(player);
            if (playerCanTakeInput)
            {
                // Held keys change height smoothly, 1 m/s with Shift and 5 m/s without; at 60
                // frames per second that is about 0.083 m per frame without Shift.
                float speed = (MyGetKey(KeyCode.LeftShift) || MyGetKey(KeyCode.RightShift)) ? 1.0f : 5.0f;
                KeyCode upKey = configHeightUpHotkey != null ? configHeightUpHotkey.Value.MainKey : KeyCode.UpArrow;
                KeyCode downKey = configHeightDownHotkey != null ? configHeightDownHotkey.Value.MainKey : KeyCode.DownArrow;
                KeyCode resetKey = configHeightResetHotkey != null ? configHeightResetHotkey.Value.MainKey : KeyCode.Home;

                // Raise wins over lower when both are held, and reset is read only when neither is
                // held and fires on key-down, not while held.
                if (MyGetKey(upKey))
                {
                    m_additionalHeightOffset += speed * Time.deltaTime;
                    UnityEngine.Debug.Log("[MovingDay Debug] Height adjustment raise held. New offset: " + m_additionalHeightOffset);
                }
                else if (MyGetKey(downKey))
                {
                    m_additionalHeightOffset -= speed * Time.deltaTime;
                    UnityEngine.Debug.Log("[MovingDay Debug] Height adjustment lower held. New offset: " + m_additionalHeightOffset);
                }
                else if (MyGetKeyDown(resetKey))
                {
                    m_additionalHeightOffset = 0f;
                    player.Message(MessageHud.MessageType.Center, "Height adjustment reset to 0 (flush).");
                    UnityEngine.Debug.Log("[MovingDay Debug] Height adjustment reset to 0 (flush).");
                }
            }

            // Two base heights: with the terrain modifier, base terrain at the aim plus the source
            // offset; without it, the hit surface plus the bottom offset, so a hit at y 40 with
            // offset 0.5 puts the pivot at 40.5.
            float aimingSurfaceY = rawPos.y;
            bool copyTerrain = IsModifierPressed();
            if (copyTerrain)
            {
                float groundY = MovingDayTerrain.GetBaseHeight(rawPos);
                rawPos.y = groundY + m_sourceHeightOffset;
            }
            else
            {
                rawPos.y = aimingSurfaceY + m_structureBottomOffset;
            }

            if (playerCanTakeInput)
            {
                // Alt+scroll changes height in steps of 0.1 m with LeftShift held or 0.5 m
                // without, whatever the wheel amount; plain scroll turns by one 22.5 degree step
                // per frame that has any scroll.
                float scroll = ZInput.GetMouseScrollWheel();
                if (scroll != 0f)
                {
                    if (MyGetKey(KeyCode.LeftAlt) || MyGetKey(KeyCode.RightAlt))
                    {
                        float moveSpeed = MyGetKey(KeyCode.LeftShift) ? 0.1f : 0.5f;
                        m_additionalHeightOffset += (scroll > 0f) ? moveSpeed : -moveSpeed;
                        UnityEngine.Debug.Log("[MovingDay Debug] Alt+Scroll detected. Scroll=" + scroll + ", New offset: " + m_additionalHeightOffset);
                    }
                    else
                    {
                        if (scroll > 0f) m_targetYaw += 22.5f;
                        else if (scroll < 0f) m_targetYaw -= 22.5f;
                    }
                }
            }

            // The ghost rotation follows the player's facing rounded to 22.5 degrees plus
            // m_targetYaw: facing 100 rounds to 90, and with m_targetYaw 45 the ghost faces 135.
            float pYaw = player.transform.eulerAngles.y;
            float flatPYaw = Mathf.Round(pYaw / 22.5f) * 22.5f;
            Quaternion baseRot = Quaternion.Euler(0, flatPYaw + m_targetYaw, 0);

            // Holding Shift skips snapping and places the structure exactly at the aimed position.
            bool isShift = MyGetKey(KeyCode.LeftShift) || MyGetKey(KeyCode.RightShift);
            if (!isShift)
            {
                FindAndApplySnapping(ref rawPos, baseRot);
            }

            // Applied after snapping, so a snapped structure moves off the snap point by exactly
            // the chosen height change.
            rawPos.y += m_additionalHeightOffset;

            // Ghosts are drawn at the final position and rotation that a click this frame would
            // confirm.
            MovingDayGhost.UpdateGhosts(rawPos, baseRot);

            // Add visual diagnostics to center message
            player.Message(MessageHud.MessageType.Center, "BaseOffset: " + m_sourceHeightOffset.ToString("F1") + " | BottomOffset: " + m_structureBottomOffset.ToString("F1") + " | HeightAdj: " + m_additionalHeightOffset.ToString("F1") + " | FinalY: " + rawPos.y.ToString("F1"));

            // The toggle message is sent after the diagnostic line, so in a frame where the
            // modifier changes it replaces that line.
            bool curCopyTerrain = IsModifierPressed();
            if (curCopyTerrain != m_lastCopyTerrainState)
            {
                m_lastCopyTerrainState = curCopyTerrain;
                if (curCopyTerrain)
                {
                    player.Message(MessageHud.MessageType.Center, "Terrain Modification: COPY/REVERT ENABLED");
                }
                else
                {
                    player.Message(MessageHud.MessageType.Center, "Terrain Modification: COPY/REVERT DISABLED");
                }
            }

            if (playerCanTakeInput)
            {
                // Left click confirms at this frame's position; right click or Escape cancels but
                // leaves the selection in place.
                if (ZInput.GetMouseButtonDown(0))
                {
                    ConfirmMove(player, rawPos, baseRot);
                }
                else if (ZInput.GetMouseButtonDown(1) || MyGetKeyDown(KeyCode.Escape))
                {
                    CancelMove();
                    player.Message(MessageHud.MessageType.Center, "Move canceled.");
                }
            }
        }

        /// <summary>
        /// Relocates the cached pieces using only m_selectedPieceInfos and the saved pivot. Order:
        /// origin guard, tamed-animal scan, player checks, terrain copy, piece moves, physics sync,
        /// stability handling, then moving animals and players and clearing state. A failed check
        /// returns while still in Move Mode.
        /// </summary>
        private static void ConfirmMove(Player player, Vector3 targetPos, Quaternion targetRot)
        {
            if (m_selectedPieceInfos.Count == 0)
            {
                player.Message(MessageHud.MessageType.Center, "Move aborted: No cached pieces to move.");
                CancelMove();
                return;
            }

            Vector3 pivotPos = m_oldPivotPos;
            float pivotYaw = m_oldPivotYaw;
            Quaternion pivotRotFlat = Quaternion.Euler(0, pivotYaw, 0);

            UnityEngine.Debug.Log("[MovingDay Debug] ConfirmMove triggered! piecesCount=" + m_selectedPieceInfos.Count + " oldPivotPos=" + pivotPos + " targetPos=" + targetPos);

            // Refuses a target within 10 m of the world origin (horizontally) when the source is
            // more than 20 m from it: a source at (500,_,300) and target at (3,_,4), 5 m from
            // origin, is refused. Move Mode stays active, so the player can aim again.
            float targetDistToOrigin = Vector2.Distance(new Vector2(targetPos.x, targetPos.z), Vector2.zero);
            float pivotDistToOrigin = Vector2.Distance(new Vector2(pivotPos.x, pivotPos.z), Vector2.zero);
            if (targetDistToOrigin < 10f && pivotDistToOrigin > 20f)
            {
                player.Message(MessageHud.MessageType.Center, "Move aborted: Invalid target location (too close to world origin/spawnpoint).");
                UnityEngine.Debug.LogWarning("[MovingDay] Move aborted: targetPos " + targetPos + " is near world origin while source was at " + pivotPos);
                return;
            }

            // Safety checks
            var players = Player.GetAllPlayers();
            List<Player> teleportedPlayers = new List<Player>();
            List<Player> safePlayers = new List<Player>();
            var creaturesToTeleport = new System.Collections.Generic.List<Character>();
            // A character is taken along when it is tamed and within 6 m of the nearest piece's
            // source position; distances to every piece are checked before the tamed flag is
            // tested.
            if (configMoveTamed.Value)
            {
                var allChars = Character.GetAllCharacters();
                UnityEngine.Debug.Log("[MovingDay Debug] Scanning " + allChars.Count + " total active characters for tamed animals...");
                foreach (var c in allChars)
                {
                    if (c == null) continue;
                    bool isTamed = c.IsTamed();
                    float minDist = float.MaxValue;
                    foreach (var sp in m_selectedPieceInfos)
                    {
                        // Rebuilds the piece's source world position from the saved pivot and its
                        // cached offset; pieces have not moved yet, so this matches where they
                        // stood at Move Mode entry.
                        Vector3 optPos = pivotPos + pivotRotFlat * sp.relPos;
                        float d = Vector3.Distance(c.transform.position, optPos);
                        if (d < minDist)
                        {
                            minDist = d;
                        }
                    }
                    if (isTamed && minDist < 6.0f)
                    {
                        creaturesToTeleport.Add(c);
                        UnityEngine.Debug.Log("[MovingDay Debug] -> Added " + c.name + " to teleport list (distance: " + minDist.ToString("F1") + "m).");
                    }
                }
            }

            // Sorts each player inside the footprint into abort, teleport or stay; players outside
            // 3 m of every piece are not touched.
            foreach (var p in players)
            {
                if (p == null) continue;
                bool inside = false;
                foreach (var sp in m_selectedPieceInfos)
                {
                    Vector3 optPos = pivotPos + pivotRotFlat * sp.relPos;
                    if (Vector3.Distance(p.transform.position, optPos) < 3.0f)
                    {
                        inside = true;
                        break;
                    }
                }
                if (inside)
                {
                    bool carryingMetal = PlayerHasNonTeleportable(p);
                    string playerMetalAction = configPlayerMetalAction.Value;
                    string playerSafetyAction = configPlayerSafety.Value;

                    // A metal carrier under BlockMove ends the whole move, whether it is the local
                    // player or another.
                    if (carryingMetal && playerMetalAction.Equals("BlockMove", StringComparison.OrdinalIgnoreCase))
                    {
                        if (p == Player.m_localPlayer)
                        {
                            player.Message(MessageHud.MessageType.Center, "Cannot move: You are carrying non-teleportable items.");
                        }
                        else
                        {
                            player.Message(MessageHud.MessageType.Center, "Cannot move: Player '" + p.GetPlayerName() + "' is carrying non-teleportable items.");
                        }
                        UnityEngine.Debug.LogWarning("[MovingDay Debug] Move aborted: Player carrying metal when PlayerMetalAction=BlockMove.");
                        return;
                    }

                    // The local player: Block ends the move, Teleport adds them to the teleport
                    // list unless LeaveBehind keeps a metal carrier in place, and any other value
                    // leaves them where they are.
                    if (p == Player.m_localPlayer)
                    {
                        if (playerSafetyAction.Equals("Block", StringComparison.OrdinalIgnoreCase))
                        {
                            player.Message(MessageHud.MessageType.Center, "Cannot move: You are inside the building.");
                            UnityEngine.Debug.LogWarning("[MovingDay Debug] Move aborted: Local player is inside and PlayerSafetyAction=Block.");
                            return;
                        }
                        else if (playerSafetyAction.Equals("Teleport", StringComparison.OrdinalIgnoreCase))
                        {
                            if (carryingMetal && playerMetalAction.Equals("LeaveBehind", StringComparison.OrdinalIgnoreCase))
                            {
                                safePlayers.Add(p);
                            }
                            else
                            {
                                teleportedPlayers.Add(p);
                            }
                        }
                        else
                        {
                            safePlayers.Add(p);
                        }
                    }
                    else
                    {
                        // Remote players are never teleported from this client, so Block or
                        // Teleport ends the move and other values leave them in place.
                        if (playerSafetyAction.Equals("Block", StringComparison.OrdinalIgnoreCase) || playerSafetyAction.Equals("Teleport", StringComparison.OrdinalIgnoreCase))
                        {
                            player.Message(MessageHud.MessageType.Center, "Cannot move: Player '" + p.GetPlayerName() + "' is inside.");
                            UnityEngine.Debug.LogWarning("[MovingDay Debug] Move aborted: Other player is inside and PlayerSafetyAction=" + playerSafetyAction);
                            return;
                        }
                        else
                        {
                            safePlayers.Add(p);
                        }
                    }
                }
            }

            // Terrain modifications
            bool copyTerrain = IsModifierPressed();
            // The modifier is read again at confirm time, so what decides terrain copy is whether
            // the key is held when clicking, not the earlier preview state.
            UnityEngine.Debug.Log("[MovingDay Debug] Modifier Key Check: copyTerrain=" + copyTerrain + " (Config=" + configModifierKey.Value + " LeftCtrl=" + ZInput.GetKey(KeyCode.LeftControl, true) + " RightCtrl=" + ZInput.GetKey(KeyCode.RightControl, true) + ")");
            List<TerrainPoint> capturedPayload = null;
            HashSet<TerrainComp> affectedComps = new HashSet<TerrainComp>();

            // Captures terrain edits around the source within m_maxSelectedDistance, applies them
            // at the target turned by the yaw change, clears them at the source, then rebuilds
            // every TerrainComp touched by either step once.
            if (copyTerrain)
            {
                player.Message(MessageHud.MessageType.Center, "Processing terrain updates...");
                List<Vector3> selectedPosList = new List<Vector3>();
                foreach (var sp in m_selectedPieceInfos)
                {
                    selectedPosList.Add(pivotPos + pivotRotFlat * sp.relPos);
                }
                capturedPayload = MovingDayTerrain.CaptureTerrain(pivotPos, m_maxSelectedDistance, selectedPosList);

                // Yaw change in radians: a target yaw of 180 with a source pivot at 90 gives 90
                // degrees, about 1.571.
                float deltaYaw = (targetRot.eulerAngles.y - pivotYaw) * Mathf.Deg2Rad;
                MovingDayTerrain.ApplyTerrain(pivotPos, targetPos, deltaYaw, capturedPayload, ref affectedComps);
                MovingDayTerrain.ClearTerrain(pivotPos, capturedPayload, ref affectedComps);
                MovingDayTerrain.RebuildTerrain(affectedComps);

                // Resets grass at both sites within the same radius used for terrain capture.
                if (ClutterSystem.instance != null)
                {
                    ClutterSystem.instance.ResetGrass(pivotPos, m_maxSelectedDistance);
                    ClutterSystem.instance.ResetGrass(targetPos, m_maxSelectedDistance);
                }
            }

            player.Message(MessageHud.MessageType.Center, "Moving structure...");
            UnityEngine.Debug.Log("[MovingDay Debug] Relocating GameObjects...");

            List<WearNTear> targetWnts = new List<WearNTear>();
            int relocatedCount = 0;
            // Invalid ZDOs are skipped and not counted; each valid one is moved both as a
            // GameObject, if loaded, and as ZDO data.
            foreach (var sp in m_selectedPieceInfos)
            {
                if (sp.zdo == null || !sp.zdo.IsValid()) continue;

                // Inverse of the offset caching: targetRot applied to relPos and relRot places
                // each piece as it stood relative to the pivot, now turned to the new yaw.
                Vector3 newWorldPos = targetPos + targetRot * sp.relPos;
                Quaternion newWorldRot = targetRot * sp.relRot;

                // Hard-enforce flat 22.5 degree snapping
                float snappedYaw = Mathf.Round(newWorldRot.eulerAngles.y / 22.5f) * 22.5f;
                // Pitch and roll are kept; only yaw is rounded, so a piece at 44 degrees ends at
                // 45.
                newWorldRot = Quaternion.Euler(newWorldRot.eulerAngles.x, snappedYaw, newWorldRot.eulerAngles.z);

                // NormalizeQuaternion
                newWorldRot = NormalizeQuaternion(newWorldRot);

                UnityEngine.Debug.Log("[MovingDay Debug] Relocating piece '" + sp.prefabName + "' to pos=" + newWorldPos + " rot=" + newWorldRot.eulerAngles);

                // A loaded piece has its WearNTear disabled before moving, which stops Unity's
                // per-frame calls on it until the coroutine enables it again.
                if (sp.piece != null)
                {
                    WearNTear wear = sp.piece.GetComponent<WearNTear>();
                    if (wear != null && wear.enabled)
                    {
                        wear.enabled = false;
                        targetWnts.Add(wear);
                    }

                    // Transform first, then ZDO, so the loaded object and its saved data both hold
                    // the new pose.
                    sp.piece.transform.position = newWorldPos;
                    sp.piece.transform.rotation = newWorldRot;

                    ZNetView view = sp.piece.GetComponent<ZNetView>();
                    if (view != null && view.IsValid())
                    {
                        view.ClaimOwnership();
                    }

                    // The same two ZDOMan notifications are made in both branches, so loaded and
                    // unloaded pieces are reported alike after their ZDO changes.
                    sp.zdo.SetPosition(newWorldPos);
                    sp.zdo.SetRotation(newWorldRot);
                    ZDOMan.instance.ZDOSectorInvalidated(sp.zdo);
                    ZDOMan.instance.ClientChanged(sp.zdo.m_uid);
                }
                else
                {
                    // With no loaded Piece only the ZDO is updated; ownership is set again here
                    // because no ZNetView is there to claim it.
                    sp.zdo.SetOwner(ZDOMan.GetSessionID());
                    sp.zdo.SetPosition(newWorldPos);
                    sp.zdo.SetRotation(newWorldRot);
                    ZDOMan.instance.ZDOSectorInvalidated(sp.zdo);
                    ZDOMan.instance.ClientChanged(sp.zdo.m_uid);
                }
                relocatedCount++;
            }
            UnityEngine.Debug.Log("[MovingDay Debug] Relocated " + relocatedCount + " GameObjects. Syncing transforms...");

            // Pushes the new transforms into the physics scene before the stability reset, so
            // collider queries see pieces at their new places.
            Physics.SyncTransforms();

            // Reset the structural support caches to prevent stale collider values
            foreach (var wear in targetWnts)
            {
                // Clears each moved piece's cached support, ground and roof data so it is
                // recalculated at the new location.
                ResetPieceStabilityCache(wear);
            }

            // All pieces moved in one confirm share the same expiry, five seconds from now.
            float stabilityExpiry = Time.time + 5.0f;
            foreach (var wear in targetWnts)
            {
                if (wear != null)
                {
                    m_recentlyMovedPieces[wear] = stabilityExpiry;
                }
            }

            // Start bottom-up delayed stability re-enable coroutine
            if (instance != null)
            {
                // Pieces are re-enabled after a two-frame delay in ground-up order; without an
                // instance they are all enabled at once in list order.
                instance.StartCoroutine(ReenableStabilityDelay(targetWnts));
            }
            else
            {
                UnityEngine.Debug.LogWarning("[MovingDay Debug] instance is null! Fallback to instant stability re-enable.");
                foreach (var wear in targetWnts)
                {
                    if (wear != null)
                    {
                        wear.OnPlaced();
                        wear.enabled = true;
                    }
                }
            }

            // Teleport tamed animals
            if (configMoveTamed.Value)
            {
                // Each animal keeps its current offset from the source pivot, turned into the
                // target frame; its yaw turns by the same amount as the structure.
                foreach (var c in creaturesToTeleport)
                {
                    if (c == null) continue;
                    Vector3 relC = Quaternion.Inverse(pivotRotFlat) * (c.transform.position - pivotPos);
                    // Example: an animal 2 m east of a pivot with yaw 0 ends 2 m south of the
                    // target when targetRot yaw is 90.
                    Vector3 newC = targetPos + targetRot * relC;

                    Vector3 currentCRot = c.transform.rotation.eulerAngles;
                    float deltaYaw = targetRot.eulerAngles.y - pivotYaw;
                    Quaternion newCRot = Quaternion.Euler(currentCRot.x, currentCRot.y + deltaYaw, currentCRot.z);
                    newCRot = NormalizeQuaternion(newCRot);
                    
                    UnityEngine.Debug.Log("[MovingDay Debug] Teleporting tamed animal '" + c.name + "' from " + c.transform.position + " to " + newC);
                    
                    ZNetView view = c.GetComponent<ZNetView>();
                    // The ZDO is updated only when the view is valid; the transform and any
                    // Rigidbody are set either way, with velocities cleared so the animal does not
                    // keep old motion.
                    if (view != null && view.IsValid())
                    {
                        view.ClaimOwnership();
                        ZDO zdo = view.GetZDO();
                        if (zdo != null)
                        {
                            zdo.SetPosition(newC);
                            zdo.SetRotation(newCRot);
                            ZDOMan.instance.ZDOSectorInvalidated(zdo);
                        }
                    }

                    c.transform.position = newC;
                    c.transform.rotation = newCRot;
                    var rb = c.GetComponent<Rigidbody>();
                    if (rb != null)
                    {
                        rb.position = newC;
                        rb.rotation = newCRot;
                        rb.linearVelocity = Vector3.zero;
                        rb.angularVelocity = Vector3.zero;
                    }
                }
            }

            // Only the local player can be in this list, so only this client's own character is
            // teleported.
            if (teleportedPlayers.Contains(Player.m_localPlayer))
            {
                Vector3 relP = Quaternion.Inverse(pivotRotFlat) * (Player.m_localPlayer.transform.position - pivotPos);
                Vector3 newP = targetPos + targetRot * relP;

                Vector3 currentPRot = Player.m_localPlayer.transform.rotation.eulerAngles;
                float deltaYaw = targetRot.eulerAngles.y - pivotYaw;
                Quaternion newPRot = Quaternion.Euler(currentPRot.x, currentPRot.y + deltaYaw, currentPRot.z);
                newPRot = NormalizeQuaternion(newPRot);

                Player.m_localPlayer.TeleportTo(newP, newPRot, true);
            }

            // Players left in place whose ground may have changed: if above ground + 0.1 they get
            // the status effect looked up by the hashed name string; otherwise they are set to
            // ground + 0.5.
            foreach (var p in safePlayers)
            {
                if (p == null) continue;
                Vector3 currentPos = p.transform.position;
                float groundedY = ZoneSystem.instance.GetGroundHeight(currentPos);
                if (currentPos.y > groundedY + 0.1f)
                {
                    p.GetSEMan().AddStatusEffect(StringExtensionMethods.GetStableHashCode("Featherfall"), true, 1, 0f, -1);
                    UnityEngine.Debug.Log("[MovingDay Debug] Applied Featherfall status effect to player " + p.GetPlayerName());
                }
                else
                {
                    Vector3 groundedTarget = new Vector3(currentPos.x, groundedY + 0.5f, currentPos.z);
                    p.TeleportTo(groundedTarget, p.transform.rotation, true);
                    UnityEngine.Debug.Log("[MovingDay Debug] Snapped player " + p.GetPlayerName() + " to restored ground Y: " + (groundedY + 0.5f));
                }
            }


            // Plays the wood portal prefab's m_connected effects at the target position when the
            // prefab and list exist.
            GameObject portalPrefab = ZNetScene.instance.GetPrefab("portal_wood");
            if (portalPrefab != null)
            {
                TeleportWorld tw = portalPrefab.GetComponent<TeleportWorld>();
                if (tw != null && tw.m_connected != null)
                {
                    tw.m_connected.Create(targetPos, Quaternion.identity, null, 1.0f, -1, default(ZDOID));
                }
            }

            // Cleanup mirrors CancelMove but also clears the selection; m_targetYaw is left as is,
            // since the next Move Mode entry sets it again.
            GameObject realGhost = GetField<GameObject>(player, "m_placementGhost");
            if (realGhost != null)
            {
                realGhost.SetActive(true);
            }

            MovingDayGhost.ClearGhosts();
            MovingDaySelection.ClearSelection();
            m_selectedPieceInfos.Clear();
            m_inMoveMode = false;
            m_sourceHeightOffset = 0f;
            m_sourceHeightOffsetActual = 0f;
            m_structureBottomOffset = 0f;
            m_additionalHeightOffset = 0f;

            player.Message(MessageHud.MessageType.Center, "Structure moved successfully!");
        }

        /// <summary>
        /// Resets a moved piece's stability state by reflection in five steps; any missing member
        /// is skipped, but an exception ends the remaining steps and is logged.
        /// </summary>
        private static void ResetPieceStabilityCache(WearNTear wear)
        {
            if (wear == null) return;
            try
            {
                // 1. Unregister from heightmap connected WearNTear cache if it exists
                Heightmap originalHeightmap = GetField<Heightmap>(wear, "m_connectedHeightMap");
                // Unsubscribes the piece from the old heightmap's event through the event's remove
                // method. A delegate made from the same instance and method equals the one added,
                // so removal finds it.
                if (originalHeightmap != null)
                {
                    var removeHandlerMethod = typeof(Heightmap).GetMethod("remove_m_clearConnectedWearNTearCache", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                    if (removeHandlerMethod != null)
                    {
                        var clearCacheMethod = typeof(WearNTear).GetMethod("ClearCachedSupport", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                        if (clearCacheMethod != null)
                        {
                            var handler = (System.Action)System.Delegate.CreateDelegate(typeof(System.Action), wear, clearCacheMethod);
                            removeHandlerMethod.Invoke(originalHeightmap, new object[] { handler });
                        }
                    }
                }

                // 2. Clear internal reflection-level caches
                SetField(wear, "m_connectedHeightMap", null);
                // Cached fields are cleared so they are read again at the new location; SetField
                // ignores names the type does not have.
                SetField(wear, "m_heightmap", null);
                SetField(wear, "m_biome", 0);
                SetField(wear, "m_groundDist", 0f);
                SetField(wear, "m_haveRoof", false);
                SetField(wear, "m_haveAshRoof", false);
                SetField(wear, "m_updateCoverTimer", 0f);

                // Support lists are emptied in place instead of replaced, so the WearNTear keeps
                // the same list objects.
                var supportColliders = GetField<System.Collections.Generic.List<UnityEngine.Collider>>(wear, "m_supportColliders");
                if (supportColliders != null) supportColliders.Clear();

                var supportPositions = GetField<System.Collections.Generic.List<Vector3>>(wear, "m_supportPositions");
                if (supportPositions != null) supportPositions.Clear();

                var supportValue = GetField<System.Collections.Generic.List<float>>(wear, "m_supportValue");
                if (supportValue != null) supportValue.Clear();

                // 3. Rebuild colliders via reflection
                var setupCollidersMethod = typeof(WearNTear).GetMethod("SetupColliders", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                // Colliders are set up again so the support data is built from the piece's current
                // colliders.
                if (setupCollidersMethod != null)
                {
                    setupCollidersMethod.Invoke(wear, null);
                }

                // 4. Set max support 
                var getMaxSupportMethod = typeof(WearNTear).GetMethod("GetMaxSupport", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                // Support is set to the piece's maximum so it starts full instead of keeping the
                // value from its old location.
                if (getMaxSupportMethod != null)
                {
                    float maxSupport = (float)getMaxSupportMethod.Invoke(wear, null);
                    SetField(wear, "m_support", maxSupport);
                }

                // 5. Call Start()
                var startMethod = typeof(WearNTear).GetMethod("Start", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                // Runs Start again so the piece repeats its setup at the new location.
                if (startMethod != null)
                {
                    startMethod.Invoke(wear, null);
                }
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning("[MovingDay Debug] Error resetting stability cache: " + ex.Message);
            }
        }

        /// <summary>
        /// Waits two frames before re-enabling so physics and the reset caches settle first.
        /// </summary>
        private static System.Collections.IEnumerator ReenableStabilityDelay(List<WearNTear> wnts)
        {
            yield return null;
            yield return null;

            List<WearNTear> validWnts = new List<WearNTear>();
            foreach (var w in wnts)
            {
                if (w != null) validWnts.Add(w);
            }
            // Destroyed pieces are dropped before sorting by height, so floors at y 30 come back
            // before walls at 31 and roofs at 34.
            validWnts.Sort((a, b) => a.transform.position.y.CompareTo(b.transform.position.y));

            UnityEngine.Debug.Log("[MovingDay Debug] Re-enabling stability for " + validWnts.Count + " pieces in ground-up order.");
            foreach (var wear in validWnts)
            {
                // Every piece is re-enabled before support is spread, so each UpdateSupport call
                // sees its lower neighbours already active.
                wear.OnPlaced();
                wear.enabled = true;
            }

            // Manually and synchronously propagate supports upwards to avoid structural collapse
            var updateSupportMethod = typeof(WearNTear).GetMethod("UpdateSupport", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            // Calling UpdateSupport in the same bottom-up order pushes support up within one
            // frame; a failure on one piece is logged and the rest continue.
            if (updateSupportMethod != null)
            {
                int propped = 0;
                foreach (var wear in validWnts)
                {
                    if (wear == null) continue;
                    try
                    {
                        updateSupportMethod.Invoke(wear, null);
                        propped++;
                    }
                    catch (Exception e)
                    {
                        UnityEngine.Debug.LogWarning("[MovingDay Debug] UpdateSupport failed on " + wear.name + ": " + e.Message);
                    }
                }
                UnityEngine.Debug.Log("[MovingDay Debug] Synchronously propagated support for " + propped + " pieces.");
            }
            else
            {
                UnityEngine.Debug.LogWarning("[MovingDay Debug] UpdateSupport method not found via reflection!");
            }
        }

        /// <summary>
        /// Looks up the field on the runtime type only; private fields declared on a base class are
        /// not found this way, and a missing field or null object does nothing.
        /// </summary>
        private static void SetField(object obj, string name, object val)
        {
            if (obj == null) return;
            var f = obj.GetType().GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            if (f != null) f.SetValue(obj, val);
        }

        /// <summary>
        /// Returns default(T) for a null object or missing field; a field whose value cannot be
        /// cast to T throws.
        /// </summary>
        private static T GetField<T>(object obj, string name)
        {
            if (obj == null) return default(T);
            var f = obj.GetType().GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            return f != null ? (T)f.GetValue(obj) : default(T);
        }

        /// <summary>
        /// Divides each part by the length; a length near zero gives the identity rotation instead
        /// of dividing by almost nothing.
        /// </summary>
        private static Quaternion NormalizeQuaternion(Quaternion q)
        {
            float len = Mathf.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
            if (len > 0.00001f)
            {
                return new Quaternion(q.x / len, q.y / len, q.z / len, q.w / len);
            }
            return Quaternion.identity;
        }

        /// <summary>
        /// Snaps the whole structure by translation only. It finds the closest pair of ghost snap
        /// point and unselected-piece snap point under 1 m apart and moves the target so they meet;
        /// rotation is never changed.
        /// </summary>
        private static void FindAndApplySnapping(ref Vector3 targetPos, Quaternion targetRot)
        {
            List<Vector3> ghostSnapPoints = new List<Vector3>();

            foreach (var gp in MovingDayGhost.m_activeGhosts)
            {
                if (gp == null || gp.gameObject == null) continue;

                // Snap points are children tagged "snappoint"; only direct children are checked,
                // not deeper descendants.
                for (int i = 0; i < gp.gameObject.transform.childCount; i++)
                {
                    Transform child = gp.gameObject.transform.GetChild(i);
                    if (child != null && child.CompareTag("snappoint"))
                    {
                        // Ghost snap points are computed from cached offsets and the proposed
                        // pose, not read from the ghost transforms, so they match this frame's
                        // target even before UpdateGhosts runs.
                        Vector3 worldSnapPoint = targetPos + targetRot * (gp.relPos + gp.relRot * child.localPosition);
                        ghostSnapPoints.Add(worldSnapPoint);
                    }
                }
            }

            // With no ghost snap points there is nothing to match, so the position is left as
            // aimed.
            if (ghostSnapPoints.Count == 0) return;

            List<Vector3> existingSnapPoints = new List<Vector3>();
            List<Piece> allPieces = MovingDaySelection.GetAllPieces();
            float bufferRadius = m_maxSelectedDistance + 10f;

            foreach (var p in allPieces)
            {
                // Selected pieces are skipped so the structure cannot snap to its own copy still
                // standing at the source.
                if (p == null || MovingDaySelection.m_selectedPieces.Contains(p)) continue;
                // Pieces farther than the structure radius plus 10 m from the target are skipped
                // so snap points are gathered only near the placement.
                if (Vector3.Distance(p.transform.position, targetPos) > bufferRadius) continue;

                for (int i = 0; i < p.transform.childCount; i++)
                {
                    Transform child = p.transform.GetChild(i);
                    if (child != null && child.CompareTag("snappoint"))
                    {
                        existingSnapPoints.Add(child.position);
                    }
                }
            }

            if (existingSnapPoints.Count == 0) return;

            // Pairs exactly 1 m apart or more are ignored; each closer pair lowers the limit, so
            // the closest pair wins.
            float minDistance = 1.0f;
            Vector3 bestGhostSnap = Vector3.zero;
            Vector3 bestExistingSnap = Vector3.zero;
            bool found = false;

            foreach (var gs in ghostSnapPoints)
            {
                foreach (var es in existingSnapPoints)
                {
                    float dist = Vector3.Distance(gs, es);
                    if (dist < minDistance)
                    {
                        minDistance = dist;
                        bestGhostSnap = gs;
                        bestExistingSnap = es;
                        found = true;
                    }
                }
            }

            if (found)
            {
                // Example: a ghost snap at (10,5,10) and an existing one at (10.3,5,10.4), 0.5 m
                // apart, move the target by (0.3,0,0.4).
                Vector3 correction = bestExistingSnap - bestGhostSnap;
                targetPos = targetPos + correction;
            }
        }

        /// <summary>
        /// Leaves Move Mode without moving anything; the selection stays so the player can try
        /// again, and crates already made are left as they are.
        /// </summary>
        private static void CancelMove()
        {
            if (Player.m_localPlayer != null)
            {
                GameObject realGhost = GetField<GameObject>(Player.m_localPlayer, "m_placementGhost");
                if (realGhost != null)
                {
                    realGhost.SetActive(true);
                }
            }

            MovingDayGhost.ClearGhosts();
            m_inMoveMode = false;
            m_targetYaw = 0f;
            m_sourceHeightOffset = 0f;
            m_sourceHeightOffsetActual = 0f;
            m_structureBottomOffset = 0f;
            m_additionalHeightOffset = 0f;
            m_selectedPieceInfos.Clear();
        }

        /// <summary>
        /// A modifier bound to KeyCode.None is treated as never pressed.
        /// </summary>
        private static bool IsModifierPressed()
        {
            if (configModifierKey == null) return false;
            KeyCode key = configModifierKey.Value.MainKey;
            if (key == KeyCode.None) return false;
            return MyGetKey(key);
        }

        /// <summary>
        /// Lowest world Y of the piece's enabled, non-trigger colliders on active objects;
        /// renderers are used only when no collider qualifies, and with neither the piece's own Y
        /// is returned, giving a bottom offset of 0.
        /// </summary>
        private static float GetPieceBottomY(Piece p)
        {
            if (p == null) return 0;
            float lowestY = float.MaxValue;
            bool foundComponent = false;

            var colliders = p.GetComponentsInChildren<Collider>();
            foreach (var c in colliders)
            {
                if (c == null || c.isTrigger || !c.enabled || !c.gameObject.activeInHierarchy) continue;
                if (c.bounds.min.y < lowestY)
                {
                    lowestY = c.bounds.min.y;
                    foundComponent = true;
                }
            }

            if (!foundComponent)
            {
                var renderers = p.GetComponentsInChildren<Renderer>();
                foreach (var r in renderers)
                {
                    if (r == null || !r.enabled || !r.gameObject.activeInHierarchy) continue;
                    if (r.bounds.min.y < lowestY)
                    {
                        lowestY = r.bounds.min.y;
                        foundComponent = true;
                    }
                }
            }

            return foundComponent ? lowestY : p.transform.position.y;
        }

        private static ItemDrop.ItemData GetRightItem(Player player)
        {
            if (player == null) return null;
            Type type = player.GetType();
            while (type != null)
            {
                // DeclaredOnly with a walk up BaseType finds the field even when it is private on
                // a base class, which a plain GetField on the runtime type would miss.
                System.Reflection.FieldInfo fi = type.GetField("m_rightItem", System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                if (fi != null)
                {
                    return (ItemDrop.ItemData)fi.GetValue(player);
                }
                type = type.BaseType;
            }
            return null;
        }

        /// <summary>
        /// Reads the player's private hovered-piece field; null when the field or player is
        /// missing.
        /// </summary>
        private static Piece GetHoveringPiece(Player player)
        {
            if (player == null) return null;
            System.Reflection.FieldInfo fi = typeof(Player).GetField("m_hoveringPiece", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            if (fi != null)
            {
                return (Piece)fi.GetValue(player);
            }
            return null;
        }

        /// <summary>
        /// True as soon as one item's shared data marks it not teleportable.
        /// </summary>
        private static bool PlayerHasNonTeleportable(Player player)
        {
            if (player == null) return false;
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
            {
                if (item != null && !item.m_shared.m_teleportable) return true;
            }
            return false;
        }

        /// <summary>
        /// Same test as PlayerHasNonTeleportable, run on a container's inventory.
        /// </summary>
        private static bool ContainerHasNonTeleportable(Container c)
        {
            if (c == null) return false;
            foreach (ItemDrop.ItemData item in c.GetInventory().GetAllItems())
            {
                if (item != null && !item.m_shared.m_teleportable) return true;
            }
            return false;
        }

        /// <summary>
        /// Calls Container.Save by reflection so inventory changes made through code are written;
        /// errors are logged and not thrown.
        /// </summary>
        private static void SaveContainer(Container c)
        {
            if (c == null) return;
            try
            {
                var saveMethod = typeof(Container).GetMethod("Save", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                if (saveMethod != null)
                {
                    saveMethod.Invoke(c, null);
                }
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogWarning("[MovingDay Debug] Error saving container: " + e.Message);
            }
        }

        /// <summary>
        /// Reused list handed to FindClosestSnapPoints, cleared before every call so no data
        /// carries over.
        /// </summary>
        private static List<Piece> m_myTempPieces = new List<Piece>();

        /// <summary>
        /// Takes the Player as its first parameter so it can be bound to the instance method as an
        /// open delegate.
        /// </summary>
        private delegate bool FindClosestSnapPointsDelegate(Player player, Transform ghost, float maxSnapDistance, out Transform bestGhostSnap, out Transform bestExistingSnap, List<Piece> pieces);
        private static FindClosestSnapPointsDelegate m_findClosestSnapPoints = null;

        /// <summary>
        /// Calls Player.FindClosestSnapPoints through a cached open delegate, falling back to
        /// MethodInfo.Invoke. If delegate creation throws, the cache stays null, so every later
        /// call tries again and then uses the fallback.
        /// </summary>
        private static bool FindClosestSnapPoints(Player player, Transform ghost, float maxSnapDistance, out Transform bestGhostSnap, out Transform bestExistingSnap, List<Piece> pieces)
        {
            bestGhostSnap = null;
            bestExistingSnap = null;

            try
            {
                if (m_findClosestSnapPoints == null)
                {
                    var method = typeof(Player).GetMethod("FindClosestSnapPoints", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                    if (method != null)
                    {
                        // A null target makes an open-instance delegate, so the player passed on
                        // each call becomes the instance.
                        m_findClosestSnapPoints = (FindClosestSnapPointsDelegate)Delegate.CreateDelegate(typeof(FindClosestSnapPointsDelegate), null, method);
                    }
                }
                if (m_findClosestSnapPoints != null)
                {
                    return m_findClosestSnapPoints(player, ghost, maxSnapDistance, out bestGhostSnap, out bestExistingSnap, pieces);
                }
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogWarning("[MovingDay Debug] Error calling FindClosestSnapPoints via delegate: " + e.Message);
            }

            // Reflection fallback
            try
            {
                var method = typeof(Player).GetMethod("FindClosestSnapPoints", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                if (method != null)
                {
                    // Out parameters are passed as null array slots and read back from indices 2
                    // and 3 after Invoke.
                    object[] parameters = new object[] { ghost, maxSnapDistance, null, null, pieces };
                    bool result = (bool)method.Invoke(player, parameters);
                    bestGhostSnap = (Transform)parameters[2];
                    bestExistingSnap = (Transform)parameters[3];
                    return result;
                }
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogWarning("[MovingDay Debug] Error calling FindClosestSnapPoints: " + e.Message);
            }

            return false;
        }

        /// <summary>
        /// Swapped in for the camera's scroll read by the transpiler below; returning 0 in Move
        /// Mode stops zooming, so scroll only turns or raises the ghost.
        /// </summary>
        public static float GetCameraScrollWheel()
        {
            if (m_inMoveMode)
            {
                return 0f;
            }
            return ZInput.GetMouseScrollWheel();
        }

        /// <summary>
        /// Returns the chat input field as a plain object so GetChatText can read its text property
        /// by reflection, whatever its type.
        /// </summary>
        public static object GetInputField(Chat chat)
        {
            if (chat == null) return null;
            var inputField = typeof(Chat).GetField("m_input", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            if (inputField != null)
            {
                return inputField.GetValue(chat);
            }
            return null;
        }

        /// <summary>
        /// Null when there is no chat, no input field or no public "text" property on it.
        /// </summary>
        public static string GetChatText(Chat chat)
        {
            object input = GetInputField(chat);
            if (input == null) return null;
            var property = input.GetType().GetProperty("text");
            if (property != null)
            {
                return (string)property.GetValue(input, null);
            }
            return null;
        }

        /// <summary>
        /// Picks the first non-empty name in this order: ZDO name strings, the world's player
        /// history by creator index, the local player, then online players whose character ZDO has
        /// the same player id. Otherwise it returns "Player #" and the id; an id of 0 returns the
        /// world label at once.
        /// </summary>
        public static string ResolveCreatorName(ZDO zdo, long creatorId)
        {
            if (creatorId == 0)
            {
                return "World / Natural Spawn";
            }

            // 1) Check ZDO metadata strings first (preserved even when creator is offline)
            if (zdo != null)
            {
                // The four string keys are tried in this order and the first non-empty value is
                // returned.
                string name = zdo.GetString(ZDOVars.s_creatorName, null);
                if (!string.IsNullOrEmpty(name)) return name;

                name = zdo.GetString(ZDOVars.s_crafterName, null);
                if (!string.IsNullOrEmpty(name)) return name;

                name = zdo.GetString(ZDOVars.s_authorDisplayName, null);
                if (!string.IsNullOrEmpty(name)) return name;

                name = zdo.GetString(ZDOVars.s_author, null);
                if (!string.IsNullOrEmpty(name)) return name;

                // Look up creator index in world history if available
                int creatorIdx = zdo.GetInt(ZDOVars.s_creatorIndex, -1);
                // The stored index is used only when it lies within the history list.
                if (creatorIdx >= 0 && ZNet.instance != null && ZNet.instance.GetWorld() != null)
                {
                    var history = ZNet.instance.GetWorld().m_playerHistory;
                    if (history != null && creatorIdx < history.Count)
                    {
                        var info = history[creatorIdx];
                        if (!string.IsNullOrEmpty(info.m_displayName)) return info.m_displayName;
                        if (!string.IsNullOrEmpty(info.m_serverAssignedDisplayName)) return info.m_serverAssignedDisplayName;
                    }
                }
            }

            // 2) Check client-local player
            if (Player.m_localPlayer != null && Player.m_localPlayer.GetPlayerID() == creatorId)
            {
                // Matching the local player gives "You (name)", or "You" when the name is empty.
                string localName = Player.m_localPlayer.GetPlayerName();
                return !string.IsNullOrEmpty(localName) ? "You (" + localName + ")" : "You";
            }

            // 3) Check active online players
            if (ZNet.instance != null)
            {
                // Online players are matched through their character ZDO's player id, so a player
                // whose character ZDO is not known here is not matched.
                var players = ZNet.instance.GetPlayerList();
                if (players != null)
                {
                    foreach (var p in players)
                    {
                        ZDO charZdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(p.m_characterID) : null;
                        if (charZdo != null && charZdo.GetLong(ZDOVars.s_playerID) == creatorId && !string.IsNullOrEmpty(p.m_name))
                        {
                            return p.m_name;
                        }
                    }
                }
            }

            return "Player #" + creatorId;
        }

        /// <summary>
        /// Returns one short label from the first kind of data found: tag, text, container, dropped
        /// item; null when none applies.
        /// </summary>
        public static string ResolveExtraContext(ZDO zdo, GameObject prefabObj)
        {
            if (zdo == null) return null;

            // Check portal tags
            string tag = zdo.GetString(ZDOVars.s_tag, null);
            if (!string.IsNullOrEmpty(tag))
            {
                return "Portal: \"" + tag + "\"";
            }

            // Check generic text markers
            string text = zdo.GetString(ZDOVars.s_text, null);
            // Newlines become spaces, and text over 24 characters is cut to 21 plus "...": a
            // 30-character sign shows its first 21 characters.
            if (!string.IsNullOrEmpty(text))
            {
                string cleaned = text.Replace("\n", " ").Trim();
                if (cleaned.Length > 24) cleaned = cleaned.Substring(0, 21) + "...";
                return "Text: \"" + cleaned + "\"";
            }

            // Check containers / chests
            if (prefabObj != null && prefabObj.GetComponent<Container>() != null)
            {
                // A positive stored data count is shown as a stack count; 0 or missing shows as an
                // empty chest.
                int dataCount = zdo.GetInt(ZDOVars.s_dataCount, 0);
                if (dataCount > 0)
                {
                    return "Chest (" + dataCount + " item stacks)";
                }
                return "Empty Chest";
            }

            // Check dropped items
            if (prefabObj != null && prefabObj.GetComponent<ItemDrop>() != null)
            {
                // A missing stack value counts as 1, which shows as a single dropped item.
                int stack = zdo.GetInt(ZDOVars.s_stack, 1);
                return stack > 1 ? "Dropped Stack x" + stack : "Dropped Item";
            }

            return null;
        }

        /// <summary>
        /// Turns a scan tag into a cause text; depth is used only for the deep-underground tag, and
        /// any unknown tag gives "Orphaned".
        /// </summary>
        public static string ResolveCause(string tag, float depth)
        {
            if (tag == "Void")
            {
                return "Fell below world boundary";
            }
            else if (tag == "Deep Underground")
            {
                return string.Format("Buried {0:F1}m below surface", depth);
            }
            else if (tag == "Missing Prefab")
            {
                return "Leftover data from uninstalled mod";
            }
            else if (tag == "Ghost Tag")
            {
                return "Leftover ghost from interrupted MovingDay session";
            }
            return "Orphaned";
        }

        /// <summary>
        /// One line per orphan with coordinates rounded to whole metres; an empty creator name
        /// prints "Unknown", and extra info and cause are added only when not empty.
        /// </summary>
        public static string FormatOrphanLine(MovingDayPlugin.OrphanedZDOInfo info, string prefix)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(string.Format("{0} {1} ({2}) at ({3:F0},{4:F0},{5:F0}) [{6}] | Creator: {7}", 
                prefix, info.id.ToString(), info.prefabName, info.pos.x, info.pos.y, info.pos.z, info.tag,
                !string.IsNullOrEmpty(info.creatorName) ? info.creatorName : "Unknown"));
            
            if (!string.IsNullOrEmpty(info.extraInfo))
            {
                sb.Append(" | ").Append(info.extraInfo);
            }
            
            if (!string.IsNullOrEmpty(info.cause))
            {
                sb.Append(" | Cause: ").Append(info.cause);
            }
            
            return sb.ToString();
        }

        /// <summary>
        /// Admin-or-host check; if the call throws, being the server counts as permission instead.
        /// </summary>
        public static bool CanRunAdminCommands()
        {
            if (ZNet.instance == null) return false;
            try
            {
                return ZNet.instance.LocalPlayerIsAdminOrHost();
            }
            catch
            {
                return ZNet.instance.IsServer();
            }
        }

        /// <summary>
        /// Accepts exactly "userID:id" with a long and an unsigned int: "12345:1" gives
        /// ZDOID(12345, 1), while "12345" or "1:2:3" fail and leave ZDOID.None.
        /// </summary>
        public static bool TryParseZDOID(string str, out ZDOID zdoid)
        {
            zdoid = ZDOID.None;
            if (string.IsNullOrEmpty(str)) return false;
            string[] parts = str.Split(':');
            if (parts.Length != 2) return false;
            
            if (long.TryParse(parts[0], out long uid) && uint.TryParse(parts[1], out uint id))
            {
                zdoid = new ZDOID(uid, id);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Writes to the first available of the given terminal, the console and chat, and
        /// optionally also as a centre message to the local player.
        /// </summary>
        public static void OutputMessage(Terminal terminal, string msg, bool showCenter = false)
        {
            if (terminal != null)
            {
                terminal.AddString(msg);
            }
            else if (Console.instance != null)
            {
                Console.instance.AddString(msg);
            }
            else if (Chat.instance != null)
            {
                Chat.instance.AddString(msg);
            }

            if (showCenter && Player.m_localPlayer != null)
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, msg);
            }
        }


        /// <summary>
        /// Set when the server answers the ping and reset on every Game.Start; while true, clients
        /// send scans and cleans to the server instead of running them locally.
        /// </summary>
        public static bool s_serverHasMovingDay = false;
        /// <summary>
        /// Guards against registering the console commands twice, since both Start and the
        /// InitTerminal postfix call the registration.
        /// </summary>
        private static bool s_terminalCommandsRegistered = false;

        /// <summary>
        /// Registers the six routed RPCs; it does nothing without ZRoutedRpc, and an exception is
        /// logged and skips any registrations after it.
        /// </summary>
        public static void RegisterNetworkRPCs()
        {
            if (ZRoutedRpc.instance == null) return;
            try
            {
                ZRoutedRpc.instance.Register("MD_Ping", new Action<long>(RPC_MD_Ping));
                ZRoutedRpc.instance.Register("MD_Pong", new Action<long>(RPC_MD_Pong));
                ZRoutedRpc.instance.Register<ZPackage>("MD_ScanRequest", new Action<long, ZPackage>(RPC_MD_ScanRequest));
                ZRoutedRpc.instance.Register<ZPackage>("MD_ScanResponse", new Action<long, ZPackage>(RPC_MD_ScanResponse));
                ZRoutedRpc.instance.Register<ZPackage>("MD_CleanRequest", new Action<long, ZPackage>(RPC_MD_CleanRequest));
                ZRoutedRpc.instance.Register<ZPackage>("MD_CleanResponse", new Action<long, ZPackage>(RPC_MD_CleanResponse));
                UnityEngine.Debug.Log("[MovingDay] Successfully registered ZRoutedRpc handlers for remote scan/clean.");
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning("[MovingDay] Error registering ZRoutedRpc handlers: " + ex.Message);
            }
        }

        /// <summary>
        /// Only the server answers a ping, sending Pong to the sender; clients ignore it.
        /// </summary>
        public static void RPC_MD_Ping(long sender)
        {
            // If we are the server, send back a Pong response
            if (ZNet.instance != null && ZNet.instance.IsServer() && ZRoutedRpc.instance != null)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, "MD_Pong");
            }
        }

        /// <summary>
        /// Receiving a pong is the only way the server flag becomes true.
        /// </summary>
        public static void RPC_MD_Pong(long sender)
        {
            s_serverHasMovingDay = true;
            UnityEngine.Debug.Log("[MovingDay] Dedicated server confirmed MovingDay mod is active.");
        }

        /// <summary>
        /// One orphaned ZDO found by a scan; entries rebuilt from a server response have a null
        /// zdo, so local clean code skips them.
        /// </summary>
        public class OrphanedZDOInfo
        {
            public ZDO zdo;
            public ZDOID id;
            public string prefabName;
            public Vector3 pos;
            public float depth;
            public long creator;
            public string creatorName;
            public string extraInfo;
            public string tag;
            public string cause;
        }

        /// <summary>
        /// Walks ZDOMan's private id dictionary by reflection and tags each valid ZDO by the first
        /// matching rule: below y -100, ghost-named prefab, piece more than 15 m underground, or
        /// unknown prefab. Only ZDOs held by this ZDOMan are seen, and if an exception stops the
        /// walk, entries found so far are still returned.
        /// </summary>
        public static List<OrphanedZDOInfo> ScanOrphanedZDOsInternal(Vector3? center, float radius)
        {
            List<OrphanedZDOInfo> results = new List<OrphanedZDOInfo>();
            if (ZDOMan.instance == null) return results;

            try
            {
                var objectsField = typeof(ZDOMan).GetField("m_objectsByID", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                if (objectsField == null) return results;
                var objectsByID = (Dictionary<ZDOID, ZDO>)objectsField.GetValue(ZDOMan.instance);
                if (objectsByID == null) return results;

                foreach (var kvp in objectsByID)
                {
                    ZDO zdo = kvp.Value;
                    if (zdo == null || !zdo.IsValid()) continue;

                    Vector3 pos = zdo.GetPosition();

                    // Distance filter
                    if (center.HasValue && radius > 0)
                    {
                        // Distance is horizontal only: a ZDO at (30,-5,40) is 50 m from a centre
                        // at the origin and is skipped with radius 20.
                        float dist = Vector2.Distance(new Vector2(pos.x, pos.z), new Vector2(center.Value.x, center.Value.z));
                        if (dist > radius) continue;
                    }

                    int prefabHash = zdo.GetPrefab();
                    GameObject prefabObj = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabHash) : null;
                    // An unresolved prefab gets a name with its hash, which the ghost-name test
                    // never matches.
                    string prefabName = prefabObj != null ? prefabObj.name : "Unknown (" + prefabHash + ")";

                    bool hasPiece = prefabObj != null && (prefabObj.GetComponent<Piece>() != null || prefabObj.GetComponent<WearNTear>() != null);

                    bool isOrphaned = false;
                    string tag = "";
                    float depth = 0f;

                    // Identify orphan conditions
                    if (pos.y < -100f)
                    {
                        // Anything below y -100 is tagged first, whatever its prefab; depth is
                        // ground minus y, so ground 30 and y -150 give 180.
                        isOrphaned = true;
                        tag = "Void";
                        if (ZoneSystem.instance != null)
                        {
                            depth = ZoneSystem.instance.GetGroundHeight(pos) - pos.y;
                        }
                    }
                    else if (!string.IsNullOrEmpty(prefabName) && prefabName.IndexOf("MovingDayGhost", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        // Any prefab whose name contains the ghost marker, in any letter case, is
                        // tagged, wherever it is.
                        isOrphaned = true;
                        tag = "Ghost Tag";
                    }
                    else if (hasPiece && ZoneSystem.instance != null)
                    {
                        // Only pieces are tested, and only when more than 15 m under the ground:
                        // ground 30 with y 10 gives depth 20 and is tagged, y 20 is not.
                        float groundY = ZoneSystem.instance.GetGroundHeight(pos);
                        if (pos.y < groundY - 15f)
                        {
                            isOrphaned = true;
                            tag = "Deep Underground";
                            depth = groundY - pos.y;
                        }
                    }
                    else if (prefabHash != 0 && ZNetScene.instance != null && prefabObj == null)
                    {
                        // A non-zero prefab hash that the scene cannot resolve is tagged; a zero
                        // hash is never tagged by this rule.
                        isOrphaned = true;
                        tag = "Missing Prefab";
                    }

                    if (isOrphaned)
                    {
                        MovingDayPlugin.OrphanedZDOInfo info = new MovingDayPlugin.OrphanedZDOInfo();
                        info.zdo = zdo;
                        info.id = zdo.m_uid;
                        info.prefabName = prefabName;
                        info.pos = pos;
                        info.depth = depth;
                        // Creator 0 makes ResolveCreatorName return the world label at once.
                        info.creator = zdo.GetLong(ZDOVars.s_creator, 0L);
                        info.creatorName = ResolveCreatorName(zdo, info.creator);
                        info.extraInfo = ResolveExtraContext(zdo, prefabObj);
                        info.tag = tag;
                        info.cause = ResolveCause(tag, depth);
                        results.Add(info);
                    }
                }
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning("[MovingDay] Error in ScanOrphanedZDOsInternal: " + ex);
            }

            return results;
        }

        public static List<OrphanedZDOInfo> ScanOrphanedZDOs(Vector3? center = null, float radius = -1f, Terminal terminal = null)
        {
            // If we are a client, ask the dedicated server first
            if (ZNet.instance != null && !ZNet.instance.IsServer() && s_serverHasMovingDay && ZRoutedRpc.instance != null)
            {
                // On a client whose server runs the plugin, the scan is sent to the server and an
                // empty list is returned at once; the real result comes later through
                // RPC_MD_ScanResponse, so an empty return here does not mean nothing was found.
                ZPackage pkg = new ZPackage();
                // Package layout: bool for centre present, the centre if present, then the radius;
                // RPC_MD_ScanRequest reads in the same order.
                pkg.Write(center.HasValue);
                if (center.HasValue) pkg.Write(center.Value);
                pkg.Write(radius);
                ZRoutedRpc.instance.InvokeRoutedRPC("MD_ScanRequest", new object[] { pkg });
                OutputMessage(terminal, "[MovingDay] Requesting scan from dedicated server...");
                return new List<OrphanedZDOInfo>();
            }

            // The server, or a client whose server has not answered MD_Ping
            List<OrphanedZDOInfo> results = ScanOrphanedZDOsInternal(center, radius);

            // Every result is written to the log, but only the first five go to the terminal.
            foreach (var r in results)
            {
                UnityEngine.Debug.Log(FormatOrphanLine(r, "[MovingDay Scan]"));
            }

            string rangeStr = (center.HasValue && radius > 0) ? ("within " + radius + "m") : "across loaded sectors";
            string unmodWarning = (ZNet.instance != null && !ZNet.instance.IsServer() && !s_serverHasMovingDay) ? " (local fallback: server unmodded)" : "";
            string msg = string.Format("MovingDay Scan: Found {0} orphaned ZDO(s) {1}{2}.", results.Count, rangeStr, unmodWarning);
            
            OutputMessage(terminal, "[MovingDay] " + msg, true);
            
            if (results.Count > 0)
            {
                // With 8 results, 5 lines are printed followed by "...and 3 more".
                int maxToDisplay = Mathf.Min(results.Count, 5);
                for (int i = 0; i < maxToDisplay; i++)
                {
                    OutputMessage(terminal, FormatOrphanLine(results[i], "[MD]"));
                }
                if (results.Count > 5)
                {
                    OutputMessage(terminal, string.Format("[MD] ...and {0} more. See BepInEx LogOutput.log for full details.", results.Count - 5));
                }
            }

            return results;
        }

        /// <summary>
        /// Deletes one ZDO by id whether or not it counts as orphaned, after a local admin check;
        /// on a client with a modded server it sends the request instead of deleting.
        /// </summary>
        public static void CleanSingleZDO(ZDOID zdoid, Terminal terminal = null)
        {
            if (!CanRunAdminCommands())
            {
                string msg = "You are not permitted to use this command without admin status.";
                UnityEngine.Debug.LogWarning("[MovingDay] " + msg);
                OutputMessage(terminal, "[MovingDay] " + msg, true);
                return;
            }

            // If we are a client, ask the dedicated server first
            if (ZNet.instance != null && !ZNet.instance.IsServer() && s_serverHasMovingDay && ZRoutedRpc.instance != null)
            {
                ZPackage pkg = new ZPackage();
                // All clean requests use one layout (mode, long, uint, Vector3, float), so unused
                // fields are filled with zeros and RPC_MD_CleanRequest reads every mode the same
                // way.
                pkg.Write(0); // Mode 0 = single
                pkg.Write(zdoid.UserID);
                pkg.Write(zdoid.ID);
                pkg.Write(Vector3.zero);
                pkg.Write(0f);
                ZRoutedRpc.instance.InvokeRoutedRPC("MD_CleanRequest", new object[] { pkg });
                OutputMessage(terminal, "[MovingDay] Sent single ZDO clean request for " + zdoid.ToString() + " to server...");
                return;
            }

            // Local path: only ZDOs this ZDOMan holds can be found and destroyed.
            if (ZDOMan.instance == null) return;
            ZDO zdo = ZDOMan.instance.GetZDO(zdoid);
            if (zdo == null || !zdo.IsValid())
            {
                string msg = "ZDO " + zdoid.ToString() + " not found in loaded sectors.";
                UnityEngine.Debug.LogWarning("[MovingDay] " + msg);
                OutputMessage(terminal, "[MovingDay] " + msg);
                return;
            }

            // Ownership is taken before DestroyZDO so this client is allowed to remove the ZDO.
            // The position is read first, as a destroyed ZDO is reset.
            Vector3 position = zdo.GetPosition();
            zdo.SetOwner(ZDOMan.GetSessionID());
            ZDOMan.instance.DestroyZDO(zdo);

            OutputMessage(terminal, "[MovingDay] Cleaned ZDO " + zdoid.ToString() + " (" + position + ")", true);
        }

        /// <summary>
        /// Destroys each still-valid ZDO in the list after taking ownership; entries without a ZDO
        /// are skipped and not counted.
        /// </summary>
        public static void CleanOrphanedZDOs(List<OrphanedZDOInfo> targets, Terminal terminal = null)
        {
            if (!CanRunAdminCommands())
            {
                string msg = "You are not permitted to use this command without admin status.";
                UnityEngine.Debug.LogWarning("[MovingDay] " + msg);
                OutputMessage(terminal, "[MovingDay] " + msg, true);
                return;
            }

            if (targets == null || targets.Count == 0 || ZDOMan.instance == null)
            {
                OutputMessage(terminal, "[MovingDay] No orphaned ZDOs found to clean.");
                return;
            }

            int cleaned = 0;
            foreach (var target in targets)
            {
                if (target != null && target.zdo != null && target.zdo.IsValid())
                {
                    target.zdo.SetOwner(ZDOMan.GetSessionID());
                    ZDOMan.instance.DestroyZDO(target.zdo);
                    cleaned++;
                }
            }

            OutputMessage(terminal, "[MovingDay] Cleaned " + cleaned + " orphaned ZDO(s).", true);
        }

        /// <summary>
        /// Sends an area clean to the server when possible; otherwise it scans this radius locally
        /// and destroys what the scan tags.
        /// </summary>
        public static void CleanAreaZDOs(Vector3 center, float radius, Terminal terminal = null)
        {
            if (!CanRunAdminCommands())
            {
                string msg = "You are not permitted to use this command without admin status.";
                UnityEngine.Debug.LogWarning("[MovingDay] " + msg);
                OutputMessage(terminal, "[MovingDay] " + msg, true);
                return;
            }

            // If we are a client, ask the dedicated server first
            if (ZNet.instance != null && !ZNet.instance.IsServer() && s_serverHasMovingDay && ZRoutedRpc.instance != null)
            {
                // Mode 1 carries the centre and radius; the id fields are zero and ignored by the
                // server.
                ZPackage pkg = new ZPackage();
                pkg.Write(1); // Mode 1 = here/area
                pkg.Write(0L);
                pkg.Write(0u);
                pkg.Write(center);
                pkg.Write(radius);
                ZRoutedRpc.instance.InvokeRoutedRPC("MD_CleanRequest", new object[] { pkg });
                OutputMessage(terminal, string.Format("[MovingDay] Sent area clean request (radius {0:F0}m) to server...", radius));
                return;
            }

            List<OrphanedZDOInfo> targets = ScanOrphanedZDOsInternal(center, radius);
            CleanOrphanedZDOs(targets, terminal);
        }

        /// <summary>
        /// Same flow as CleanAreaZDOs but unranged, sent as mode 2 with radius -1.
        /// </summary>
        public static void CleanAllZDOs(Terminal terminal = null)
        {
            if (!CanRunAdminCommands())
            {
                string msg = "You are not permitted to use this command without admin status.";
                UnityEngine.Debug.LogWarning("[MovingDay] " + msg);
                OutputMessage(terminal, "[MovingDay] " + msg, true);
                return;
            }

            // If we are a client, ask the dedicated server first
            if (ZNet.instance != null && !ZNet.instance.IsServer() && s_serverHasMovingDay && ZRoutedRpc.instance != null)
            {
                ZPackage pkg = new ZPackage();
                pkg.Write(2); // Mode 2 = all
                pkg.Write(0L);
                pkg.Write(0u);
                pkg.Write(Vector3.zero);
                pkg.Write(-1f);
                ZRoutedRpc.instance.InvokeRoutedRPC("MD_CleanRequest", new object[] { pkg });
                OutputMessage(terminal, "[MovingDay] Sent world-wide clean request to server...");
                return;
            }

            List<OrphanedZDOInfo> targets = ScanOrphanedZDOsInternal(null, -1f);
            // On a client whose server has not answered the ping, only ZDOs held locally can be
            // cleaned, and a note says so before cleaning.
            if (ZNet.instance != null && !ZNet.instance.IsServer() && !s_serverHasMovingDay)
            {
                OutputMessage(terminal, "[MovingDay] Note: Server unmodded — cleaned loaded sectors only.");
            }
            CleanOrphanedZDOs(targets, terminal);
        }

        /// <summary>
        /// Server only: checks the sender's host name against the admin list (an unknown peer gives
        /// an empty name) and replies with an error package or the scan results.
        /// </summary>
        public static void RPC_MD_ScanRequest(long sender, ZPackage pkg)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;

            // Validate sender is admin
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            // The reads below follow the client's write order: bool, optional Vector3, float.
            string hostName = peer != null && peer.m_socket != null ? peer.m_socket.GetHostName() : "";
            if (!ZNet.instance.IsAdmin(hostName))
            {
                ZPackage errorPkg = new ZPackage();
                errorPkg.Write(false);
                errorPkg.Write("You are not permitted to use this command without admin status.");
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, "MD_ScanResponse", new object[] { errorPkg });
                return;
            }

            bool useRange = pkg.ReadBool();
            Vector3? center = null;
            if (useRange) center = pkg.ReadVector3();
            float radius = pkg.ReadSingle();

            List<OrphanedZDOInfo> results = ScanOrphanedZDOsInternal(center, radius);

            // Send response
            ZPackage outPkg = new ZPackage();
            // Response layout: true, a count, then ten fields per entry; RPC_MD_ScanResponse reads
            // them in the same order, with null strings written as empty.
            outPkg.Write(true);
            outPkg.Write(results.Count);
            foreach (var r in results)
            {
                outPkg.Write(r.id.UserID);
                outPkg.Write(r.id.ID);
                outPkg.Write(r.prefabName);
                outPkg.Write(r.pos);
                outPkg.Write(r.depth);
                outPkg.Write(r.creator);
                outPkg.Write(r.creatorName ?? "");
                outPkg.Write(r.extraInfo ?? "");
                outPkg.Write(r.tag);
                outPkg.Write(r.cause ?? "");
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, "MD_ScanResponse", new object[] { outPkg });
        }

        /// <summary>
        /// Rebuilds entries without ZDO references from the server package, logs each one, then
        /// prints a summary and at most five lines.
        /// </summary>
        public static void RPC_MD_ScanResponse(long sender, ZPackage pkg)
        {
            bool success = pkg.ReadBool();
            if (!success)
            {
                string errorMsg = pkg.ReadString();
                OutputMessage(null, "[MovingDay Server] " + errorMsg, true);
                return;
            }

            int count = pkg.ReadInt();
            List<OrphanedZDOInfo> results = new List<OrphanedZDOInfo>();
            for (int i = 0; i < count; i++)
            {
                long uid = pkg.ReadLong();
                uint id = (uint)pkg.ReadInt();
                string prefab = pkg.ReadString();
                Vector3 pos = pkg.ReadVector3();
                float depth = pkg.ReadSingle();
                long creator = pkg.ReadLong();
                string creatorName = pkg.ReadString();
                string extraInfo = pkg.ReadString();
                string tag = pkg.ReadString();
                string cause = pkg.ReadString();

                MovingDayPlugin.OrphanedZDOInfo info = new MovingDayPlugin.OrphanedZDOInfo();
                info.id = new ZDOID(uid, id);
                info.prefabName = prefab;
                info.pos = pos;
                info.depth = depth;
                info.creator = creator;
                info.creatorName = creatorName;
                info.extraInfo = extraInfo;
                info.tag = tag;
                info.cause = cause;
                results.Add(info);

                UnityEngine.Debug.Log(FormatOrphanLine(info, "[MovingDay Server Scan]"));
            }

            // The summary always says "across world", whatever range was requested.
            string rangeStr = "across world";
            string msg = string.Format("MovingDay Server Scan: Found {0} orphaned ZDO(s) {1}.", count, rangeStr);
            OutputMessage(null, "[MovingDay] " + msg, true);

            if (results.Count > 0)
            {
                int maxToDisplay = Mathf.Min(results.Count, 5);
                for (int i = 0; i < maxToDisplay; i++)
                {
                    OutputMessage(null, FormatOrphanLine(results[i], "[Server MD]"));
                }
                if (results.Count > 5)
                {
                    OutputMessage(null, string.Format("[Server MD] ...and {0} more. See BepInEx LogOutput.log for full details.", results.Count - 5));
                }
            }
        }

        /// <summary>
        /// Server only, after the same admin check: mode 0 destroys one ZDO by id, modes 1 and 2
        /// scan and destroy, and any other mode cleans nothing but still replies with success and
        /// 0.
        /// </summary>
        public static void RPC_MD_CleanRequest(long sender, ZPackage pkg)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;

            // Validate sender is admin
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            string hostName = peer != null && peer.m_socket != null ? peer.m_socket.GetHostName() : "";
            if (!ZNet.instance.IsAdmin(hostName))
            {
                ZPackage errorPkg = new ZPackage();
                errorPkg.Write(false);
                errorPkg.Write("You are not permitted to use this command without admin status.");
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, "MD_CleanResponse", new object[] { errorPkg });
                return;
            }

            int mode = pkg.ReadInt();
            long uid = pkg.ReadLong();
            uint id = (uint)pkg.ReadInt();
            Vector3 center = pkg.ReadVector3();
            float radius = pkg.ReadSingle();

            int cleaned = 0;
            // Mode 0 does not run the orphan tests, so any valid ZDO with that id is destroyed.
            if (mode == 0) // Single ZDO
            {
                ZDOID zdoid = new ZDOID(uid, id);
                ZDO zdo = ZDOMan.instance.GetZDO(zdoid);
                if (zdo != null && zdo.IsValid())
                {
                    zdo.SetOwner(ZDOMan.GetSessionID());
                    ZDOMan.instance.DestroyZDO(zdo);
                    cleaned = 1;
                }
            }
            else if (mode == 1 || mode == 2) // Here or All
            {
                // Mode 1 scans around the sent centre and radius; mode 2 ignores them and scans
                // all held ZDOs.
                List<OrphanedZDOInfo> targets = ScanOrphanedZDOsInternal(mode == 1 ? (Vector3?)center : null, mode == 1 ? radius : -1f);
                foreach (var target in targets)
                {
                    if (target.zdo != null && target.zdo.IsValid())
                    {
                        target.zdo.SetOwner(ZDOMan.GetSessionID());
                        ZDOMan.instance.DestroyZDO(target.zdo);
                        cleaned++;
                    }
                }
            }

            // Send response
            ZPackage outPkg = new ZPackage();
            // The reply is a success flag and the number destroyed, read by RPC_MD_CleanResponse.
            outPkg.Write(true);
            outPkg.Write(cleaned);
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, "MD_CleanResponse", new object[] { outPkg });
        }

        /// <summary>
        /// Prints the server's error text, or the number of ZDOs the server destroyed.
        /// </summary>
        public static void RPC_MD_CleanResponse(long sender, ZPackage pkg)
        {
            bool success = pkg.ReadBool();
            if (!success)
            {
                string errorMsg = pkg.ReadString();
                OutputMessage(null, "[MovingDay Server] " + errorMsg, true);
                return;
            }

            int count = pkg.ReadInt();
            OutputMessage(null, "[MovingDay] Server permanently cleaned " + count + " orphaned ZDO(s) across world.", true);
        }

        /// <summary>
        /// Creates the mdscan and mdclean commands; the flag is set only after both succeed, so a
        /// failure lets a later call try again.
        /// </summary>
        public static void RegisterTerminalCommands()
        {
            if (s_terminalCommandsRegistered) return;
            try
            {
                new Terminal.ConsoleCommand("mdscan", "Scan for orphaned ZDOs", new Terminal.ConsoleEvent(OnMdScanCommand));
                new Terminal.ConsoleCommand("mdclean", "Clean orphaned ZDOs", new Terminal.ConsoleEvent(OnMdCleanCommand));
                s_terminalCommandsRegistered = true;
                UnityEngine.Debug.Log("[MovingDay] Successfully registered Terminal ConsoleCommands (mdscan, mdclean).");
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning("[MovingDay] Error registering ConsoleCommands: " + ex.Message);
            }
        }

        /// <summary>
        /// Passes the full typed line and the terminal it came from to the parser, so replies go
        /// back to the same terminal.
        /// </summary>
        private static void OnMdScanCommand(Terminal.ConsoleEventArgs args)
        {
            HandleMdScan(args.FullLine, args.Context);
        }

        private static void OnMdCleanCommand(Terminal.ConsoleEventArgs args)
        {
            HandleMdClean(args.FullLine, args.Context);
        }

        /// <summary>
        /// Parses "mdscan [origin|here] [radius]" or "mdscan &lt;radius&gt;"; parts[0] is the
        /// command. Origin defaults to 50 m and here to 20 m, and a bare number scans around the
        /// player. "mdscan here 35" scans 35 m around the player; with no local player the centre
        /// is null and the scan is unranged.
        /// </summary>
        public static void HandleMdScan(string text, Terminal terminal)
        {
            string stripped = text != null ? text.Trim() : "";
            if (stripped.StartsWith("/")) stripped = stripped.Substring(1).Trim();
            string[] parts = stripped.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

            Vector3? center = null;
            float radius = -1f;

            if (parts.Length > 1)
            {
                if (parts[1].Equals("origin", StringComparison.OrdinalIgnoreCase))
                {
                    center = Vector3.zero;
                    radius = (parts.Length > 2 && float.TryParse(parts[2], out float r)) ? r : 50f;
                }
                else if (parts[1].Equals("here", StringComparison.OrdinalIgnoreCase))
                {
                    center = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : (Vector3?)null;
                    radius = (parts.Length > 2 && float.TryParse(parts[2], out float r)) ? r : 20f;
                }
                else if (float.TryParse(parts[1], out float r))
                {
                    center = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : (Vector3?)null;
                    radius = r;
                }
            }

            ScanOrphanedZDOs(center, radius, terminal);
        }

        /// <summary>
        /// Parses mdclean options after an admin check; with no option it prints usage and runs a
        /// scan without deleting anything.
        /// </summary>
        public static void HandleMdClean(string text, Terminal terminal)
        {
            if (!CanRunAdminCommands())
            {
                OutputMessage(terminal, "[MovingDay] You are not permitted to use this command without admin status.", true);
                return;
            }

            string stripped = text != null ? text.Trim() : "";
            if (stripped.StartsWith("/")) stripped = stripped.Substring(1).Trim();
            string[] parts = stripped.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

            float radius = 0f;

            if (parts.Length <= 1)
            {
                // Dry-run showing available options and identified orphans
                OutputMessage(terminal, "[MovingDay Clean] Dry run. Available options:");
                OutputMessage(terminal, "  mdclean <ZDOID> - Clean specific ZDO (e.g. mdclean 12345:1)");
                OutputMessage(terminal, "  mdclean here [radius] - Clean orphaned ZDOs near you");
                OutputMessage(terminal, "  mdclean origin [radius] - Clean orphaned ZDOs near spawn");
                OutputMessage(terminal, "  mdclean all - Clean all orphaned ZDOs world-wide");

                ScanOrphanedZDOs(null, -1f, terminal);
                return;
            }

            // An option with a colon is taken as a ZDO id and must parse fully, otherwise a format
            // message is shown.
            if (parts[1].Contains(":"))
            {
                if (TryParseZDOID(parts[1], out ZDOID zdoid))
                {
                    CleanSingleZDO(zdoid, terminal);
                }
                else
                {
                    OutputMessage(terminal, "[MovingDay] Invalid ZDOID format. Expected <userID>:<id>");
                }
            }
            else if (parts[1].Equals("here", StringComparison.OrdinalIgnoreCase))
            {
                // Around the player, default 20 m; with no local player the centre falls back to
                // the world origin.
                radius = (parts.Length > 2 && float.TryParse(parts[2], out float r)) ? r : 20f;
                Vector3 center = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
                CleanAreaZDOs(center, radius, terminal);
            }
            else if (parts[1].Equals("origin", StringComparison.OrdinalIgnoreCase))
            {
                // Around the world origin, default 50 m; a radius that fails to parse also falls
                // back to 50.
                radius = (parts.Length > 2 && float.TryParse(parts[2], out float r)) ? r : 50f;
                CleanAreaZDOs(Vector3.zero, radius, terminal);
            }
            else if (parts[1].Equals("all", StringComparison.OrdinalIgnoreCase))
            {
                // Cleans every orphan this side can reach, on the server when it runs the plugin.
                CleanAllZDOs(terminal);
            }
            else if (float.TryParse(parts[1], out radius))
            {
                // A bare number cleans around the world origin with that radius, whereas mdscan
                // centres a bare number on the player.
                CleanAreaZDOs(Vector3.zero, radius, terminal);
            }
            else
            {
                OutputMessage(terminal, "[MovingDay] Unknown option. Type 'mdclean' to see usage.");
            }
        }

        /// <summary>
        /// On each Game.Start the server flag is reset, RPCs are registered, and clients send a
        /// ping; only a pong sets the flag again.
        /// </summary>
        [HarmonyPatch(typeof(Game), "Start")]
        public static class Game_Start_Patch
        {
            public static void Postfix()
            {
                MovingDayPlugin.s_serverHasMovingDay = false;
                MovingDayPlugin.RegisterNetworkRPCs();
                if (ZNet.instance != null && !ZNet.instance.IsServer() && ZRoutedRpc.instance != null)
                {
                    ZRoutedRpc.instance.InvokeRoutedRPC("MD_Ping");
                }
            }
        }

        /// <summary>
        /// When the destroyed ZDO has a live instance, this prefix resets and destroys the object
        /// itself, always removes it from m_instances, and skips the original method; without an
        /// instance the original runs.
        /// </summary>
        [HarmonyPatch(typeof(ZNetScene), "OnZDODestroyed")]
        public static class ZNetScene_OnZDODestroyed_Patch
        {
            private static System.Reflection.FieldInfo s_instancesField = null;

            public static bool Prefix(ZNetScene __instance, ZDO zdo)
            {
                if (zdo == null || __instance == null) return true;

                if (s_instancesField == null)
                {
                    s_instancesField = typeof(ZNetScene).GetField("m_instances", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                }
                if (s_instancesField == null) return true;

                var instances = s_instancesField.GetValue(__instance) as Dictionary<ZDO, ZNetView>;
                if (instances == null) return true;

                if (instances.TryGetValue(zdo, out ZNetView view))
                {
                    try
                    {
                        if (view != null)
                        {
                            view.ResetZDO();
                            GameObject go = null;
                            // A NullReferenceException while reading gameObject leaves go null, so
                            // only the dictionary entry is removed; other exceptions are logged by
                            // the outer catch.
                            try { go = view.gameObject; } catch (NullReferenceException) { }
                            if (go != null)
                            {
                                UnityEngine.Object.Destroy(go);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        UnityEngine.Debug.LogWarning("[MovingDay] Handled exception in OnZDODestroyed for ZDO " + zdo.m_uid + ": " + ex.Message);
                    }
                    finally
                    {
                        instances.Remove(zdo);
                    }
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Registers the console commands whenever the terminal initialises; the registered flag
        /// stops duplicates.
        /// </summary>
        [HarmonyPatch(typeof(Terminal), "InitTerminal")]
        public static class Terminal_InitTerminal_Patch
        {
            public static void Postfix()
            {
                MovingDayPlugin.RegisterTerminalCommands();
            }
        }

        /// <summary>
        /// Replaces every call to ZInput.GetMouseScrollWheel in UpdateCamera with
        /// GetCameraScrollWheel, which has the same signature, so the evaluation stack is
        /// unchanged.
        /// </summary>
        [HarmonyPatch(typeof(GameCamera), "UpdateCamera")]
        public static class GameCamera_UpdateCamera_Patch
        {
            [HarmonyTranspiler]
            public static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                MethodInfo getMouseScrollWheelTarget = AccessTools.Method(typeof(ZInput), nameof(ZInput.GetMouseScrollWheel));
                MethodInfo getCameraScrollWheelReplacement = AccessTools.Method(typeof(MovingDayPlugin), nameof(MovingDayPlugin.GetCameraScrollWheel));

                foreach (CodeInstruction instruction in instructions)
                {
                    if (instruction.Calls(getMouseScrollWheelTarget))
                    {
                        yield return new CodeInstruction(OpCodes.Call, getCameraScrollWheelReplacement);
                    }
                    else
                    {
                        yield return instruction;
                    }
                }
            }
        }

        /// <summary>
        /// Skips the game's placement update while in Move Mode.
        /// </summary>
        [HarmonyPatch(typeof(Player), "UpdatePlacement")]
        public static class Player_UpdatePlacement_Patch
        {
            public static bool Prefix()
            {
                if (MovingDayPlugin.m_inMoveMode)
                {
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Pieces moved in the last five seconds report support without running the original check,
        /// so they stay standing while the coroutine rebuilds their support.
        /// </summary>
        [HarmonyPatch(typeof(WearNTear), "HaveSupport")]
        public static class WearNTear_HaveSupport_Patch
        {
            public static bool Prefix(WearNTear __instance, ref bool __result)
            {
                if (MovingDayPlugin.IsRecentlyMoved(__instance))
                {
                    __result = true;
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// The prefix skips the game's ghost update in Move Mode. Harmony still runs the postfix
        /// after a skipped prefix, so it runs every frame, including in Move Mode, where the ghost
        /// is hidden.
        /// </summary>
        [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
        public static class Player_UpdatePlacementGhost_Patch
        {
            public static bool Prefix()
            {
                if (MovingDayPlugin.m_inMoveMode)
                {
                    return false;
                }
                return true;
            }

            /// <summary>
            /// After the game positions its ghost, finds the closest snap pair within 0.5 m. If the
            /// pair already meets (under 0.05 m) and the existing piece's yaw is off the 22.5
            /// degree grid, the ghost is turned by that difference and moved so the snap points
            /// meet again.
            /// </summary>
            public static void Postfix(Player __instance)
            {
                GameObject ghost = MovingDayPlugin.GetField<GameObject>(__instance, "m_placementGhost");
                if (ghost == null) return;

                Transform bestG = null;
                Transform bestE = null;
                // The temporary list is cleared before each call so nothing from the previous
                // frame is passed on.
                MovingDayPlugin.m_myTempPieces.Clear();

                if (MovingDayPlugin.FindClosestSnapPoints(__instance, ghost.transform, 0.5f, out bestG, out bestE, MovingDayPlugin.m_myTempPieces))
                {
                    if (bestG != null && bestE != null)
                    {
                        float snapDist = Vector3.Distance(bestG.position, bestE.position);
                        if (snapDist < 0.05f)
                        {
                            Piece ep = bestE.GetComponentInParent<Piece>();
                            if (ep != null)
                            {
                                float eYaw = ep.transform.rotation.eulerAngles.y;
                                // Example: an existing piece at yaw 47 rounds to 45, giving a
                                // difference of 2, so the ghost turns 2 degrees to match it.
                                float nYaw = Mathf.Round(eYaw / 22.5f) * 22.5f;
                                float diff = eYaw - nYaw;
                                if (Mathf.Abs(diff) > 0.01f)
                                {
                                    Vector3 currentEulers = ghost.transform.rotation.eulerAngles;
                                    ghost.transform.rotation = Quaternion.Euler(currentEulers.x, currentEulers.y + diff, currentEulers.z);

                                    // The ghost snap point's world position already reflects the
                                    // new rotation, so this shift puts it back on the existing
                                    // snap point.
                                    ghost.transform.position = bestE.position - bestG.position + ghost.transform.position;
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
