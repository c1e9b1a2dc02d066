/*
 * Tracks a set of player-placed building pieces, marks each selected piece with a pulsing
 * translucent overlay, and shows stripped-down see-through copies of the selection that can be
 * posed as a group around a pivot. MovingDaySelection owns the shared static selection state:
 * pieces, their network ids and an anchor piece. Its flood fill grows the selection through pieces
 * whose collider boxes lie within a given gap of each other. MovingDayGhost takes that selection
 * plus a pivot, records each piece's offset in the pivot's yaw frame through SpawnGhosts, and
 * UpdateGhosts then places all copies relative to any target pivot pose.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace MovingDay
{
    // --- Selection Management ---
    public class MovingDaySelection
    {
        /// <summary>
        /// Live selection; every piece in it also carries a MovingDaySelectionHighlight while
        /// selected.
        /// </summary>
        public static HashSet<Piece> m_selectedPieces = new HashSet<Piece>();
        /// <summary>
        /// Network ids kept alongside the pieces; only pieces with a valid ZDO get an entry here.
        /// </summary>
        public static HashSet<ZDOID> m_selectedZDOIDs = new HashSet<ZDOID>();
        /// <summary>
        /// Reference piece of the group; it is the first piece added and is replaced when removed,
        /// or null when the selection is empty.
        /// </summary>
        public static Piece m_anchorPiece = null;

        /// <summary>
        /// Reads the game's static piece list by reflection; if the field is not found it returns a
        /// fresh empty list, and callers then see no pieces.
        /// </summary>
        public static List<Piece> GetAllPieces()
        {
            FieldInfo field = typeof(Piece).GetField("s_allPieces", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            if (field != null)
            {
                // Returns the list object the field holds rather than a copy, so callers must not
                // change it.
                return (List<Piece>)field.GetValue(null);
            }
            return new List<Piece>();
        }

        /// <summary>
        /// Highlight components are destroyed before the sets are emptied, because the sets are the
        /// only record of which pieces carry them.
        /// </summary>
        public static void ClearSelection()
        {
            foreach (var piece in m_selectedPieces)
            {
                if (piece != null)
                {
                    // Destroy the highlight we added
                    var highlight = piece.GetComponent<MovingDaySelectionHighlight>();
                    if (highlight != null)
                    {
                        UnityEngine.Object.Destroy(highlight);
                    }
                    // Clean up any highlight component looked up by name
                    var sharedHighlight = piece.GetComponent("PrefabSelectionHighlight");
                    if (sharedHighlight != null)
                    {
                        UnityEngine.Object.Destroy(sharedHighlight);
                    }
                }
            }
            m_selectedPieces.Clear();
            m_selectedZDOIDs.Clear();
            m_anchorPiece = null;
        }

        /// <summary>
        /// Pieces not placed by a player are ignored; a piece that is already selected keeps its
        /// single highlight, and its ZDOID is re-added, which the set makes harmless.
        /// </summary>
        public static void AddToSelection(Piece piece)
        {
            if (piece == null || !piece.IsPlacedByPlayer()) return;

            if (m_selectedPieces.Add(piece))
            {
                // Only the first piece added becomes the anchor; later additions never replace it.
                if (m_anchorPiece == null)
                {
                    m_anchorPiece = piece;
                }

                if (piece.GetComponent<MovingDaySelectionHighlight>() == null)
                {
                    piece.gameObject.AddComponent<MovingDaySelectionHighlight>();
                }
            }

            ZNetView znv = piece.GetComponent<ZNetView>();
            if (znv != null && znv.IsValid() && znv.GetZDO() != null)
            {
                m_selectedZDOIDs.Add(znv.GetZDO().m_uid);
            }
        }

        /// <summary>
        /// The ZDOID is removed even when the piece was not in the piece set, so both sets are
        /// cleared for that piece either way.
        /// </summary>
        public static void RemoveFromSelection(Piece piece)
        {
            if (piece == null) return;

            if (m_selectedPieces.Remove(piece))
            {
                if (m_anchorPiece == piece)
                {
                    m_anchorPiece = null;
                    // Assign new anchor if any remaining
                    foreach (var p in m_selectedPieces)
                    {
                        if (p != null)
                        {
                            m_anchorPiece = p;
                            break;
                        }
                    }
                }

                // Remove highlighting components
                var highlight = piece.GetComponent<MovingDaySelectionHighlight>();
                if (highlight != null)
                {
                    UnityEngine.Object.Destroy(highlight);
                }
                var sharedHighlight = piece.GetComponent("PrefabSelectionHighlight");
                if (sharedHighlight != null)
                {
                    UnityEngine.Object.Destroy(sharedHighlight);
                }
            }

            ZNetView znv = piece.GetComponent<ZNetView>();
            if (znv != null && znv.IsValid() && znv.GetZDO() != null)
            {
                m_selectedZDOIDs.Remove(znv.GetZDO().m_uid);
            }
        }

        // Get collider bounds to calculate physical overlap
        private static Bounds GetPieceBounds(Piece piece, out bool success)
        {
            var colliders = piece.GetComponentsInChildren<Collider>(true);
            Bounds bounds = new Bounds();
            success = false;

            foreach (var c in colliders)
            {
                if (c != null && !c.isTrigger)
                {
                    if (!success)
                    {
                        bounds = c.bounds;
                        success = true;
                    }
                    else
                    {
                        bounds.Encapsulate(c.bounds);
                    }
                }
            }
            return bounds;
        }

        /// <summary>
        /// Gap between two axis-aligned boxes: per axis the center distance minus both half sizes,
        /// clamped at zero, then combined as a Euclidean length. Example: centers at x 0 and 5 with
        /// extents 1 each give dx = 5 - 2 = 3, and with no gap on y and z the result is 3;
        /// overlapping or touching boxes give 0.
        /// </summary>
        private static float GetBoundsDistance(Bounds b1, Bounds b2)
        {
            float dx = Mathf.Max(0f, Mathf.Abs(b1.center.x - b2.center.x) - (b1.extents.x + b2.extents.x));
            float dy = Mathf.Max(0f, Mathf.Abs(b1.center.y - b2.center.y) - (b1.extents.y + b2.extents.y));
            float dz = Mathf.Max(0f, Mathf.Abs(b1.center.z - b2.center.z) - (b1.extents.z + b2.extents.z));
            return Mathf.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        /// <summary>
        /// Uses the collider box gap when both pieces have solid colliders, otherwise the distance
        /// between their transform positions.
        /// </summary>
        private static float GetPieceDistance(Piece p1, Piece p2)
        {
            bool s1, s2;
            var b1 = GetPieceBounds(p1, out s1);
            var b2 = GetPieceBounds(p2, out s2);

            if (s1 && s2)
            {
                return GetBoundsDistance(b1, b2);
            }
            return Vector3.Distance(p1.transform.position, p2.transform.position);
        }

        /// <summary>
        /// Breadth-first flood fill: the selection is replaced by every player-placed piece
        /// reachable from startPiece through a chain of pieces whose box gaps are each at most
        /// maxDistance. With maxDistance 0 only touching or overlapping boxes connect.
        /// </summary>
        public static void SelectConnected(Piece startPiece, float maxDistance)
        {
            if (startPiece == null || !startPiece.IsPlacedByPlayer()) return;

            ClearSelection();
            // Set before the loop so AddToSelection keeps startPiece as the anchor instead of
            // choosing one itself.
            m_anchorPiece = startPiece;

            List<Piece> allPieces = GetAllPieces();
            Queue<Piece> queue = new Queue<Piece>();
            HashSet<Piece> visited = new HashSet<Piece>();

            queue.Enqueue(startPiece);
            // Pieces are marked visited when queued, not when processed, so each piece enters the
            // queue at most once.
            visited.Add(startPiece);

            // Filter candidates within 250m for faster checks
            List<Piece> candidates = new List<Piece>();
            Vector3 startPos = startPiece.transform.position;
            // Only pieces within 250 m of the start are ever considered, so a chain cannot grow
            // past that radius however far it connects.
            foreach (var p in allPieces)
            {
                if (p != null && Vector3.Distance(p.transform.position, startPos) < 250f)
                {
                    candidates.Add(p);
                }
            }

            while (queue.Count > 0)
            {
                Piece current = queue.Dequeue();
                // startPiece was already checked by the guard above; every later piece passed the
                // placed-by-player test before it was queued.
                AddToSelection(current);

                // Each dequeued piece is tested against every candidate, and bounds are recomputed
                // for each pair.
                foreach (var candidate in candidates)
                {
                    if (candidate == null || visited.Contains(candidate) || !candidate.IsPlacedByPlayer()) continue;

                    float dist = GetPieceDistance(current, candidate);
                    if (dist <= maxDistance)
                    {
                        visited.Add(candidate);
                        queue.Enqueue(candidate);
                    }
                }
            }
        }
    }

    // --- Simple Custom Outline Highlight ---
    /// <summary>
    /// Draws a translucent copy of every visible mesh of the piece under a child root, sharing
    /// one material per component so a single color change pulses all of them.
    /// </summary>
    public class MovingDaySelectionHighlight : MonoBehaviour
    {
        private GameObject m_highlightRoot;
        private Material m_material;
        private List<MeshRenderer> m_renderers = new List<MeshRenderer>();
        private float m_time = 0f;

        /// <summary>
        /// Builds the overlay once when the component is added: one material made here, then one
        /// copy object per visible mesh under a child root.
        /// </summary>
        private void Awake()
        {
            // Find a simple shader
            Shader shader = Shader.Find("Legacy Shaders/Transparent/Diffuse");
            // Falls back through progressively more common shaders; Sprites/Default is the last
            // resort if none of these is found.
            if (shader == null) shader = Shader.Find("Transparent/Diffuse");
            if (shader == null) shader = Shader.Find("UI/Default");
            if (shader == null) shader = Shader.Find("Standard");

            if (shader != null)
            {
                m_material = new Material(shader);
            }
            else
            {
                m_material = new Material(Shader.Find("Sprites/Default"));
            }

            // Not every fallback shader exposes _Color, so the tint is set only where the property
            // exists.
            if (m_material.HasProperty("_Color"))
            {
                m_material.color = new Color(0.1f, 0.9f, 0.5f, 0.35f); // Bright emerald highlight
            }

            m_highlightRoot = new GameObject("MovingDaySelectionHighlightRoot");
            // Parenting with worldPositionStays false and identity local pose makes the root
            // follow the piece exactly, so the overlay moves and is removed along with it.
            m_highlightRoot.transform.SetParent(transform, false);
            m_highlightRoot.transform.localPosition = Vector3.zero;
            m_highlightRoot.transform.localRotation = Quaternion.identity;
            m_highlightRoot.transform.localScale = Vector3.one;

            // Find all mesh filters in the piece
            var meshFilters = GetComponentsInChildren<MeshFilter>(true);
            foreach (var mf in meshFilters)
            {
                if (mf == null || mf.sharedMesh == null) continue;

                // Skip meshes without a visible renderer
                var renderer = mf.GetComponent<Renderer>();
                // Disabled renderers and inactive objects are skipped, so hidden meshes get no
                // overlay.
                if (renderer == null || !renderer.enabled || !renderer.gameObject.activeInHierarchy) continue;

                // Lower-casing makes the name filter case-insensitive; meshes whose object names
                // contain any of these words get no overlay.
                string name = mf.gameObject.name.ToLower();
                if (name.Contains("collision") || name.Contains("collider") || name.Contains("trigger") || 
                    name.Contains("preview") || name.Contains("ghost") || name.Contains("helper") || name.Contains("dummy"))
                {
                    continue;
                }

                var highlightObj = new GameObject(mf.gameObject.name + "_Highlight");
                highlightObj.transform.SetParent(m_highlightRoot.transform, false);
                // The copy is set to the source's world position and rotation, and its scale is
                // taken from the source's lossy scale.
                highlightObj.transform.position = mf.transform.position;
                highlightObj.transform.rotation = mf.transform.rotation;
                highlightObj.transform.localScale = mf.transform.lossyScale;

                var newMf = highlightObj.AddComponent<MeshFilter>();
                newMf.sharedMesh = mf.sharedMesh;

                var newMr = highlightObj.AddComponent<MeshRenderer>();
                // Every copy shares this one material, so a single color change in Update pulses
                // all of them.
                newMr.sharedMaterial = m_material;

                m_renderers.Add(newMr);
            }
        }

        private void Update()
        {
            m_time += Time.deltaTime;
            // Alpha swings between 0 and 0.4 around 0.2; for example t = 0 gives 0.2 and t ≈ 0.314
            // s gives 0.4, a full cycle taking about 1.26 s.
            float alpha = 0.20f + 0.2f * Mathf.Sin(m_time * 5.0f); // Gentle pulse
            if (m_material != null && m_material.HasProperty("_Color"))
            {
                m_material.color = new Color(0.1f, 0.9f, 0.5f, alpha);
            }
        }

        /// <summary>
        /// The material was created with new in Awake and is not freed with the GameObject, so it
        /// is destroyed here together with the overlay root.
        /// </summary>
        private void OnDestroy()
        {
            if (m_highlightRoot != null)
            {
                Destroy(m_highlightRoot);
            }
            if (m_material != null)
            {
                Destroy(m_material);
            }
        }
    }

    // --- Transparent Moving Ghost Pieces ---
    public class GhostPiece
    {
        public GameObject gameObject;
        /// <summary>
        /// Offset from the pivot expressed in the pivot's yaw-only frame.
        /// </summary>
        public Vector3 relPos;
        /// <summary>
        /// Rotation with the pivot's yaw subtracted and the piece's own x and z tilt kept.
        /// </summary>
        public Quaternion relRot;
    }

    public class MovingDayGhost
    {
        /// <summary>
        /// Ghosts currently shown; replaced wholesale by each SpawnGhosts call and emptied by
        /// ClearGhosts.
        /// </summary>
        public static List<GhostPiece> m_activeGhosts = new List<GhostPiece>();
        /// <summary>
        /// Created once and shared by every ghost renderer; ClearGhosts leaves it in place for
        /// reuse.
        /// </summary>
        private static Material m_ghostMaterial;

        private static void CreateGhostMaterial()
        {
            if (m_ghostMaterial != null) return;

            Shader shader = Shader.Find("Legacy Shaders/Transparent/Diffuse");
            if (shader == null) shader = Shader.Find("Transparent/Diffuse");
            if (shader == null) shader = Shader.Find("UI/Default");
            if (shader == null) shader = Shader.Find("Standard");

            if (shader != null)
            {
                m_ghostMaterial = new Material(shader);
            }
            else
            {
                m_ghostMaterial = new Material(Shader.Find("Sprites/Default"));
            }

            if (m_ghostMaterial.HasProperty("_Color"))
            {
                m_ghostMaterial.color = new Color(0.1f, 0.7f, 1f, 0.40f); // Cyan blue preview
            }
        }

        /// <summary>
        /// Destroys the ghost objects and empties the list; the shared ghost material is kept.
        /// </summary>
        public static void ClearGhosts()
        {
            foreach (var g in m_activeGhosts)
            {
                if (g != null && g.gameObject != null)
                {
                    UnityEngine.Object.Destroy(g.gameObject);
                }
            }
            m_activeGhosts.Clear();
        }

        public static void SpawnGhosts(HashSet<Piece> selectedPieces, Piece pivotPiece)
        {
            // Existing ghosts are cleared before the input checks, so a call with an empty
            // selection or no pivot just removes the current preview.
            ClearGhosts();
            CreateGhostMaterial();

            if (selectedPieces == null || selectedPieces.Count == 0 || pivotPiece == null) return;

            Vector3 pivotStartPos = pivotPiece.transform.position;
            float pivotYaw = pivotPiece.transform.rotation.eulerAngles.y;
            // Only the pivot's yaw is used, so the pivot's tilt never affects the stored offsets.
            Quaternion pivotRot = Quaternion.Euler(0f, pivotYaw, 0f);

            // Set for the duration of the instantiations and reset in finally, so an exception
            // while copying cannot leave it switched on.
            ZNetView.m_forceDisableInit = true;
            try
            {
                foreach (var piece in selectedPieces)
                {
                    if (piece == null) continue;

                    // The prefab is looked up by the instance name with the Unity clone suffix
                    // removed, then by the ZDO's prefab hash, and finally the live piece itself is
                    // copied.
                    string cleanName = piece.gameObject.name.Replace("(Clone)", "").Trim();
                    GameObject prefab = ZNetScene.instance.GetPrefab(cleanName);

                    // If name lookup fails, try by hash
                    if (prefab == null)
                    {
                        var znv = piece.GetComponent<ZNetView>();
                        if (znv != null && znv.IsValid())
                        {
                            int hash = znv.GetZDO().GetPrefab();
                            prefab = ZNetScene.instance.GetPrefab(hash);
                        }
                    }

                    // Fallback: use the piece's own object as the source
                    if (prefab == null)
                    {
                        prefab = piece.gameObject;
                    }

                    // Instantiate clone
                    GameObject ghostObj = UnityEngine.Object.Instantiate(prefab, new Vector3(0f, -9999f, 0f), Quaternion.identity);
                    ghostObj.name = cleanName + "_MovingDayGhost";

                    // Remove network views from the clone
                    var znvs = ghostObj.GetComponentsInChildren<ZNetView>(true);
                    foreach (var z in znvs)
                    {
                        // DestroyImmediate is used so the components are gone before the next
                        // lookups run in this same call.
                        if (z != null) UnityEngine.Object.DestroyImmediate(z);
                    }

                    // Set to Ignore Raycast layer so the mouse passes through ghosts
                    int ignoreRaycastLayer = LayerMask.NameToLayer("Ignore Raycast");
                    if (ignoreRaycastLayer != -1)
                    {
                        foreach (var t in ghostObj.GetComponentsInChildren<Transform>(true))
                        {
                            if (t != null) t.gameObject.layer = ignoreRaycastLayer;
                        }
                    }

                    // Remove all component logic, keeping only MeshFilter/MeshRenderer and Transforms
                    var gameComps = ghostObj.GetComponentsInChildren<Component>(true);
                    foreach (var comp in gameComps)
                    {
                        // Everything except transforms, mesh filters and mesh renderers is
                        // stripped, leaving a purely visual copy.
                        if (comp == null || comp is Transform || comp is MeshFilter || comp is MeshRenderer) continue;
                        UnityEngine.Object.DestroyImmediate(comp);
                    }

                    // Apply transparent ghost materials
                    var renderers = ghostObj.GetComponentsInChildren<Renderer>(true);
                    foreach (var r in renderers)
                    {
                        if (r != null)
                        {
                            // A renderer with several material slots gets the ghost material in
                            // every slot so each submesh draws see-through; otherwise a single
                            // assignment is enough.
                            if (r.sharedMaterials != null && r.sharedMaterials.Length > 1)
                            {
                                var mats = new Material[r.sharedMaterials.Length];
                                for (int i = 0; i < mats.Length; i++) mats[i] = m_ghostMaterial;
                                r.sharedMaterials = mats;
                            }
                            else
                            {
                                r.sharedMaterial = m_ghostMaterial;
                            }
                        }
                    }

                    // Calculate relative transform
                    Vector3 relPos = Quaternion.Inverse(pivotRot) * (piece.transform.position - pivotStartPos);
                    Vector3 pieceEuler = piece.transform.rotation.eulerAngles;
                    Quaternion relRot = Quaternion.Euler(pieceEuler.x, pieceEuler.y - pivotYaw, pieceEuler.z);

                    var gp = new GhostPiece();
                    gp.gameObject = ghostObj;
                    gp.relPos = relPos;
                    gp.relRot = relRot;
                    m_activeGhosts.Add(gp);
                }
            }
            finally
            {
                ZNetView.m_forceDisableInit = false;
            }

            Debug.Log("[MovingDay] Spawned " + m_activeGhosts.Count + " ghost preview pieces.");
        }

        /// <summary>
        /// Needs SpawnGhosts to have filled the list; each ghost is placed by rotating its stored
        /// offset and rotation by the target pivot pose, and destroyed ghosts are skipped.
        /// </summary>
        public static void UpdateGhosts(Vector3 targetPivotPos, Quaternion targetPivotRot)
        {
            foreach (var g in m_activeGhosts)
            {
                if (g == null || g.gameObject == null) continue;

                g.gameObject.transform.position = targetPivotPos + targetPivotRot * g.relPos;
                g.gameObject.transform.rotation = targetPivotRot * g.relRot;
            }
        }
    }
}
