// Stand-in for the game's building pieces, characters, players, containers and items that src/MovingDay
// calls: Piece, WearNTear, Character, Player, SEMan, Container, Inventory, ItemDrop, TeleportWorld and
// EffectList. Support, hovering, snapping and item moves are done plainly from the stand-in engine's
// transforms and colliders. Written from the plug-in's calls only.
using System.Collections.Generic;
using UnityEngine;

public class Piece : MonoBehaviour
{
    private static List<Piece> s_allPieces = new List<Piece>();
    void Awake() { s_allPieces.Add(this); }
    void OnDestroy() { s_allPieces.Remove(this); }
    /// <summary>A piece a player built carries its builder's id in its record; the world's own pieces carry none.</summary>
    public bool IsPlacedByPlayer() => GetCreator() != 0L;
    public long GetCreator()
    {
        var view = GetComponent<ZNetView>();
        return view != null && view.IsValid() ? view.GetZDO().GetLong(ZDOVars.s_creator, 0L) : 0L;
    }
}

/// <summary>
/// A piece stands while its support holds: full on the ground, otherwise the best neighbour it touches
/// at or below its own height, less a loss per step. Without support it breaks.
/// </summary>
public class WearNTear : MonoBehaviour
{
    public float m_maxSupport = 100f, m_minSupport = 10f, m_supportLoss = 25f;
    static readonly List<WearNTear> s_allInstances = new List<WearNTear>();
    private Heightmap m_connectedHeightMap;
    private Heightmap m_heightmap;
    private int m_biome;
    private float m_groundDist;
    private bool m_haveRoof, m_haveAshRoof;
    private float m_updateCoverTimer;
    private List<Collider> m_supportColliders = new List<Collider>();
    private List<Vector3> m_supportPositions = new List<Vector3>();
    private List<float> m_supportValue = new List<float>();
    private float m_support;
    private Collider[] m_colliders = new Collider[0];

    void Awake() { s_allInstances.Add(this); m_support = GetMaxSupport(); }
    void OnDestroy()
    {
        s_allInstances.Remove(this);
        if (m_connectedHeightMap != null) m_connectedHeightMap.m_clearConnectedWearNTearCache -= ClearCachedSupport;
    }
    void Start()
    {
        SetupColliders();
        m_heightmap = Heightmap.FindHeightmap(transform.position);
        if (m_heightmap != null && m_connectedHeightMap == null)
        {
            m_connectedHeightMap = m_heightmap;
            m_connectedHeightMap.m_clearConnectedWearNTearCache += ClearCachedSupport;
        }
    }
    void Update()
    {
        UpdateSupport();
        if (!HaveSupport())
        {
            Debug.Log("Piece " + name + " broke: no support at " + transform.position);
            var view = GetComponent<ZNetView>();
            if (view != null) view.Destroy(); else Destroy(gameObject);
        }
    }
    private void SetupColliders()
    {
        var all = new List<Collider>();
        foreach (var c in GetComponentsInChildren<Collider>()) if (!c.isTrigger) all.Add(c);
        m_colliders = all.ToArray();
    }
    private float GetMaxSupport() => m_maxSupport;
    private void ClearCachedSupport() { m_supportColliders.Clear(); m_supportPositions.Clear(); m_supportValue.Clear(); }
    public bool HaveSupport() => m_support >= m_minSupport;
    public void OnPlaced() { m_support = GetMaxSupport(); }
    /// <summary>
    /// Support here is one flat loss per touching neighbour in any direction, with fixed numbers;
    /// Valheim's WearNTear takes its support and losses from the piece's material and loses more
    /// per horizontal step than per vertical one.
    /// </summary>
    private void UpdateSupport()
    {
        if (m_colliders.Length == 0) SetupColliders();
        float bottom = float.MaxValue;
        foreach (var c in m_colliders) bottom = Mathf.Min(bottom, c.bounds.min.y);
        if (bottom == float.MaxValue) bottom = transform.position.y;
        float ground = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(transform.position) : 0f;
        m_groundDist = bottom - ground;
        if (m_groundDist <= 0.5f) { m_support = GetMaxSupport(); return; }
        ClearCachedSupport();
        float best = 0f;
        foreach (var other in s_allInstances)
        {
            if (other == this || !other.enabled || other.transform.position.y > transform.position.y + 0.1f) continue;
            foreach (var mine in m_colliders)
                foreach (var theirs in other.m_colliders)
                {
                    Bounds b = mine.bounds;
                    b.Expand(0.2f);
                    if (!b.Intersects(theirs.bounds)) continue;
                    m_supportColliders.Add(theirs);
                    m_supportPositions.Add(other.transform.position);
                    m_supportValue.Add(other.m_support);
                    best = Mathf.Max(best, other.m_support - m_supportLoss);
                }
        }
        m_support = best;
    }
}

public class Character : MonoBehaviour
{
    static readonly List<Character> s_characters = new List<Character>();
    public bool m_tamed;
    protected virtual void Awake() { s_characters.Add(this); }
    protected virtual void OnDestroy() { s_characters.Remove(this); }
    public static List<Character> GetAllCharacters() => s_characters;
    public bool IsTamed() => m_tamed;
    /// <summary>Input reaches the character unless a console or chat line is open.</summary>
    protected bool TakeInput() => !Terminal.IsTyping();
}

public class SEMan
{
    public readonly List<int> m_statusEffects = new List<int>();
    /// <summary>
    /// This stub records only the hash and ignores resetTime and the level arguments; Valheim's
    /// SEMan looks the effect up, adds an instance of it and returns that StatusEffect.
    /// </summary>
    public void AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, int worldLevel = 0)
    {
        if (!m_statusEffects.Contains(nameHash)) m_statusEffects.Add(nameHash);
    }
}

public class Player : Character
{
    public static Player m_localPlayer;
    static readonly List<Player> s_players = new List<Player>();
    public string m_playerName = "Player";
    public long m_playerID;
    private ItemDrop.ItemData m_rightItem;
    private Piece m_hoveringPiece;
    private GameObject m_placementGhost;
    readonly Inventory m_inventory = new Inventory(8, 4);
    readonly SEMan m_seman = new SEMan();

    protected override void Awake() { base.Awake(); s_players.Add(this); }
    protected override void OnDestroy() { base.OnDestroy(); s_players.Remove(this); if (m_localPlayer == this) m_localPlayer = null; }
    public static List<Player> GetAllPlayers() => s_players;
    public string GetPlayerName() => m_playerName;
    public long GetPlayerID() => m_playerID;
    public Inventory GetInventory() => m_inventory;
    public SEMan GetSEMan() => m_seman;
    public void EquipItem(ItemDrop.ItemData item) => m_rightItem = item;
    public void Message(MessageHud.MessageType type, string msg) { if (MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg); }
    /// <summary>
    /// The player moves here at once and the call always returns true, with distantTeleport
    /// ignored; Valheim's Player.TeleportTo starts a teleport that completes over later frames and
    /// returns false while one is already under way.
    /// </summary>
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        transform.position = pos;
        transform.rotation = rot;
        return true;
    }

    void Update()
    {
        if (this != m_localPlayer) return;
        UpdatePlacement();
    }

    /// <summary>With the build tool out, the piece under the crosshair is hovered and the build ghost follows the aim.</summary>
    private void UpdatePlacement()
    {
        bool building = m_rightItem != null && m_rightItem.m_shared.m_buildPieces != null;
        m_hoveringPiece = null;
        if (!building) { if (m_placementGhost != null) m_placementGhost.SetActive(false); return; }
        if (Camera.main == null) return;
        if (AimHit(out RaycastHit hit))
            m_hoveringPiece = hit.collider.GetComponentInParent<Piece>();
        UpdatePlacementGhost();
    }

    private void UpdatePlacementGhost()
    {
        GameObject prefab = m_rightItem.m_shared.m_buildPieces.m_selected;
        if (prefab == null) return;
        if (m_placementGhost == null)
        {
            ZNetView.m_forceDisableInit = true;
            try { m_placementGhost = Instantiate(prefab); }
            finally { ZNetView.m_forceDisableInit = false; }
            m_placementGhost.name = prefab.name + "_ghost";
            foreach (var c in m_placementGhost.GetComponentsInChildren<Component>(true))
                if (!(c is Transform)) DestroyImmediate(c);
        }
        if (AimHit(out RaycastHit hit))
        {
            m_placementGhost.SetActive(true);
            m_placementGhost.transform.position = hit.point;
            m_placementGhost.transform.rotation = Quaternion.Euler(0f, Mathf.Round(transform.eulerAngles.y / 22.5f) * 22.5f, 0f);
        }
    }

    /// <summary>What the crosshair points at, up to 50 m away.</summary>
    static bool AimHit(out RaycastHit hit)
    {
        Transform cam = Camera.main.transform;
        return Physics.Raycast(new Ray(cam.position, cam.forward), out hit, 50f, LayerMask.GetMask("Default", "piece", "terrain"));
    }

    /// <summary>Finds the closest pair of snap points, one on the ghost and one on a nearby piece, within maxSnapDistance.</summary>
    private bool FindClosestSnapPoints(Transform ghost, float maxSnapDistance, out Transform a, out Transform b, List<Piece> pieces)
    {
        a = null; b = null;
        if (pieces.Count == 0)
            foreach (var p in Object.FindObjectsOfType<Piece>())
                if (Vector3.Distance(p.transform.position, ghost.position) < 40f) pieces.Add(p);
        float best = maxSnapDistance;
        for (int i = 0; i < ghost.childCount; i++)
        {
            Transform gs = ghost.GetChild(i);
            if (!gs.CompareTag("snappoint")) continue;
            foreach (var p in pieces)
                for (int j = 0; j < p.transform.childCount; j++)
                {
                    Transform es = p.transform.GetChild(j);
                    if (!es.CompareTag("snappoint")) continue;
                    float d = Vector3.Distance(gs.position, es.position);
                    if (d < best) { best = d; a = gs; b = es; }
                }
        }
        return a != null;
    }
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
    }
    public class SharedData
    {
        public string m_name = "";
        public bool m_teleportable = true;
        public PieceTable m_buildPieces;
    }
}

public class PieceTable
{
    public GameObject m_selected;
}

public class Inventory
{
    readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    readonly int m_width, m_height;
    public Inventory(int width, int height) { m_width = width; m_height = height; }
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    /// <summary>
    /// Each item takes a slot of its own here, and stacks are never merged; Valheim's
    /// Inventory.AddItem first tops up matching stacks before it uses a free slot.
    /// </summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (m_inventory.Count >= m_width * m_height) return false;
        m_inventory.Add(item);
        return true;
    }
    /// <summary>The whole stack moves when a slot is free; otherwise nothing moves.</summary>
    public void MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item)
    {
        if (fromInventory.ContainsItem(item) && AddItem(item)) fromInventory.m_inventory.Remove(item);
    }
}

public class Container : MonoBehaviour
{
    public int m_width = 4, m_height = 2;
    public bool m_inUse;
    Inventory m_inventory;
    void Awake() { m_inventory = new Inventory(m_width, m_height); }
    public Inventory GetInventory() => m_inventory;
    public bool IsInUse() => m_inUse;
    /// <summary>Writes the contents into the record as "name:stack" lines.</summary>
    private void Save()
    {
        // The record gets plain "name:stack" text here; Valheim's Container.Save writes the
        // inventory through a ZPackage and stores it as a Base64 string.
        var view = GetComponent<ZNetView>();
        if (view == null || !view.IsValid()) return;
        var lines = new List<string>();
        foreach (var item in m_inventory.GetAllItems()) lines.Add(item.m_shared.m_name + ":" + item.m_stack);
        view.GetZDO().Set(ZDOVars.s_items, string.Join("\n", lines));
    }
}

public class EffectList
{
    public GameObject m_prefab;
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, ZDOID zdoid = default(ZDOID))
    {
        if (m_prefab == null) return new GameObject[0];
        var go = Object.Instantiate(m_prefab, basePos, baseRot);
        Object.Destroy(go, 2f);
        return new[] { go };
    }
}

public class TeleportWorld : MonoBehaviour
{
    public EffectList m_connected = new EffectList();
}
