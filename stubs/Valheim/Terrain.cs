// Stand-in for the game's terrain that src/MovingDay calls: Heightmap (a square grid of base heights with
// a mesh collider for the ground), TerrainComp (the per-zone height and paint edits stored in the zone's
// record), ZoneSystem (ground height) and ClutterSystem (grass). Written from the plug-in's calls only.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Heightmap : MonoBehaviour
{
    static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();
    public int m_width = 32;
    public float m_scale = 1f;
    /// <summary>Base heights of the (m_width + 1)² vertices, row by row from the zone's south-west corner.</summary>
    public float[] m_heights;
    public event Action m_clearConnectedWearNTearCache;
    TerrainComp m_terrainCompiler;

    void Awake()
    {
        s_heightmaps.Add(this);
        if (m_heights == null) m_heights = new float[(m_width + 1) * (m_width + 1)];
        Regenerate();
    }
    void OnDestroy() { s_heightmaps.Remove(this); }

    Vector3 Corner => transform.position - new Vector3(m_width * m_scale / 2f, 0f, m_width * m_scale / 2f);
    bool IsPointInside(Vector3 p, float radius = 0f)
    {
        Vector3 c = Corner;
        float size = m_width * m_scale;
        return p.x >= c.x - radius && p.x <= c.x + size + radius && p.z >= c.z - radius && p.z <= c.z + size + radius;
    }
    public static Heightmap FindHeightmap(Vector3 point) => s_heightmaps.Find(h => h.IsPointInside(point));
    public static void FindHeightmap(Vector3 point, float radius, List<Heightmap> heightmaps)
    {
        foreach (var h in s_heightmaps) if (h.IsPointInside(point, radius)) heightmaps.Add(h);
    }
    public void WorldToVertex(Vector3 worldPos, out int x, out int y)
    {
        Vector3 local = worldPos - Corner;
        x = Mathf.FloorToInt(local.x / m_scale + 0.5f);
        y = Mathf.FloorToInt(local.z / m_scale + 0.5f);
    }

    float Sample(Vector3 worldPos, Func<int, float> vertex)
    {
        Vector3 local = worldPos - Corner;
        float fx = Mathf.Clamp(local.x / m_scale, 0f, m_width), fz = Mathf.Clamp(local.z / m_scale, 0f, m_width);
        int x0 = Mathf.Min((int)fx, m_width - 1), z0 = Mathf.Min((int)fz, m_width - 1);
        float tx = fx - x0, tz = fz - z0;
        int w = m_width + 1;
        float a = Mathf.Lerp(vertex(z0 * w + x0), vertex(z0 * w + x0 + 1), tx);
        float b = Mathf.Lerp(vertex((z0 + 1) * w + x0), vertex((z0 + 1) * w + x0 + 1), tx);
        return transform.position.y + Mathf.Lerp(a, b, tz);
    }
    private bool GetWorldBaseHeight(Vector3 worldPos, out float height)
    {
        height = 0f;
        if (!IsPointInside(worldPos)) return false;
        height = Sample(worldPos, i => m_heights[i]);
        return true;
    }
    /// <summary>The ground as it stands: base height plus this zone's level and smooth edits.</summary>
    public bool GetWorldHeight(Vector3 worldPos, out float height)
    {
        height = 0f;
        if (!IsPointInside(worldPos)) return false;
        height = Sample(worldPos, VertexHeight);
        return true;
    }
    float VertexHeight(int i) => m_heights[i] + (m_terrainCompiler != null ? m_terrainCompiler.HeightDelta(i) : 0f);
    private TerrainComp GetAndCreateTerrainCompiler()
    {
        if (m_terrainCompiler != null) return m_terrainCompiler;
        var go = new GameObject("_TerrainCompiler");
        go.transform.position = transform.position;
        go.AddComponent<ZNetView>();
        m_terrainCompiler = go.AddComponent<TerrainComp>();
        m_terrainCompiler.Initialize(this);
        return m_terrainCompiler;
    }
    internal TerrainComp Compiler => m_terrainCompiler;
    /// <summary>The hoe's raise (or, with a negative height, dig) over a disc of vertices.</summary>
    public void RaiseGround(Vector3 center, float radius, float height)
    {
        TerrainComp comp = GetAndCreateTerrainCompiler();
        int w = m_width + 1;
        for (int z = 0; z < w; z++)
            for (int x = 0; x < w; x++)
            {
                Vector3 v = Corner + new Vector3(x * m_scale, 0f, z * m_scale);
                if ((v.x - center.x) * (v.x - center.x) + (v.z - center.z) * (v.z - center.z) <= radius * radius) comp.AddLevel(z * w + x, height);
            }
        comp.EndOperation(center, radius);
        Regenerate();
    }

    /// <summary>Rebuilds the ground mesh from the base heights and edits, and tells connected pieces to drop cached support.</summary>
    public void Regenerate()
    {
        int w = m_width + 1;
        var verts = new Vector3[w * w];
        Vector3 c = Corner - transform.position;
        for (int z = 0; z < w; z++)
            for (int x = 0; x < w; x++)
            {
                int i = z * w + x;
                verts[i] = new Vector3(c.x + x * m_scale, VertexHeight(i), c.z + z * m_scale);
            }
        var tris = new List<int>();
        for (int z = 0; z < m_width; z++)
            for (int x = 0; x < m_width; x++)
            {
                int i = z * w + x;
                tris.AddRange(new[] { i, i + w, i + 1, i + 1, i + w, i + w + 1 });
            }
        var collider = GetComponent<MeshCollider>() ?? gameObject.AddComponent<MeshCollider>();
        var mesh = new Mesh();
        mesh.vertices = verts;
        mesh.triangles = tris.ToArray();
        collider.sharedMesh = mesh;
        m_clearConnectedWearNTearCache?.Invoke();
    }
    /// <summary>
    /// Both arguments are ignored in this stub, and the mesh is rebuilt at once, unlike the game,
    /// which puts off the rebuild for a moment when delayed is true.
    /// </summary>
    public void Poke(bool delayed, bool includeNeighbours = false) => Regenerate();
}

public class TerrainComp : MonoBehaviour
{
    private Heightmap m_hmap;
    private ZNetView m_nview;
    private int m_width;
    private int m_operations;
    private Vector3 m_lastOpPoint;
    private float m_lastOpRadius;
    private uint m_lastDataRevision;
    private bool[] m_modifiedHeight;
    private float[] m_levelDelta;
    private float[] m_smoothDelta;
    private bool[] m_modifiedPaint;
    private Color[] m_paintMask;

    internal void Initialize(Heightmap hmap)
    {
        m_hmap = hmap;
        m_nview = GetComponent<ZNetView>();
        m_width = hmap.m_width;
        int n = (m_width + 1) * (m_width + 1);
        m_modifiedHeight = new bool[n]; m_levelDelta = new float[n]; m_smoothDelta = new float[n];
        m_modifiedPaint = new bool[n]; m_paintMask = new Color[n];
    }
    internal void AddLevel(int i, float height) { m_modifiedHeight[i] = true; m_levelDelta[i] += height; }
    internal void EndOperation(Vector3 point, float radius) { m_operations++; m_lastOpPoint = point; m_lastOpRadius = radius; Save(); }
    internal float HeightDelta(int i) => m_modifiedHeight[i] ? m_levelDelta[i] + m_smoothDelta[i] : 0f;
    public static TerrainComp FindTerrainCompiler(Vector3 pos)
    {
        Heightmap h = Heightmap.FindHeightmap(pos);
        return h != null ? h.Compiler : null;
    }
    /// <summary>Stores the edits in the zone's record: count, last operation, then each vertex's flags and values.</summary>
    private void Save(bool force = false)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        var pkg = new ZPackage();
        pkg.Write(1);
        pkg.Write(m_operations);
        pkg.Write(m_lastOpPoint);
        pkg.Write(m_lastOpRadius);
        pkg.Write(m_modifiedHeight.Length);
        for (int i = 0; i < m_modifiedHeight.Length; i++)
        {
            pkg.Write(m_modifiedHeight[i]);
            if (m_modifiedHeight[i]) { pkg.Write(m_levelDelta[i]); pkg.Write(m_smoothDelta[i]); }
        }
        pkg.Write(m_modifiedPaint.Length);
        for (int i = 0; i < m_modifiedPaint.Length; i++)
        {
            pkg.Write(m_modifiedPaint[i]);
            if (m_modifiedPaint[i]) { pkg.Write(m_paintMask[i].r); pkg.Write(m_paintMask[i].g); pkg.Write(m_paintMask[i].b); pkg.Write(m_paintMask[i].a); }
        }
        m_nview.GetZDO().Set(ZDOVars.s_TCData, Utils.Compress(pkg.GetArray()));
        m_lastDataRevision = m_nview.GetZDO().DataRevision;
    }
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    void Awake() { instance = this; }
    /// <summary>The ground under pos (zero outside every zone).</summary>
    public float GetGroundHeight(Vector3 pos)
    {
        Heightmap h = Heightmap.FindHeightmap(pos);
        return h != null && h.GetWorldHeight(pos, out float y) ? y : 0f;
    }
}

public class ClutterSystem : MonoBehaviour
{
    public static ClutterSystem instance;
    void Awake() { instance = this; }
    /// <summary>Grass regrows to match the ground around center; no grass is drawn here.</summary>
    public void ResetGrass(Vector3 center, float radius) { }
}
