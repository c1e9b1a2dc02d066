// Stand-in for the Unity engine's cameras and rendering objects: Camera (main camera, screen and
// viewport rays from a real perspective projection), Renderer/MeshRenderer/MeshFilter, Mesh,
// Material, Shader (a fixed list of known shader names), Terrain, and Resources look-ups.
// Nothing is drawn; the objects hold their state for the callers to read.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public partial class Camera : Behaviour
    {
        public Camera() { }
        public Camera(IntPtr pointer) : base(pointer) { }
        /// <summary>The first enabled camera tagged "MainCamera".</summary>
        public static Camera main => Object.FindObjectsOfType<Camera>().FirstOrDefault(c => c.CompareTag("MainCamera"));
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public int pixelWidth => Screen.width;
        public int pixelHeight => Screen.height;
        public float aspect => (float)pixelWidth / pixelHeight;
        public int cullingMask { get; set; } = -1;

        public Ray ViewportPointToRay(Vector3 v)
        {
            float tan = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            var local = new Vector3((v.x * 2f - 1f) * tan * aspect, (v.y * 2f - 1f) * tan, 1f);
            return new Ray(transform.position, transform.TransformDirection(local));
        }
        public Ray ScreenPointToRay(Vector3 p) => ViewportPointToRay(new Vector3(p.x / pixelWidth, p.y / pixelHeight, 0f));
        public Vector3 WorldToViewportPoint(Vector3 world)
        {
            Vector3 l = transform.InverseTransformDirection(world - transform.position);
            float tan = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            if (Mathf.Abs(l.z) < 1e-6f) return new Vector3(0.5f, 0.5f, l.z);
            return new Vector3(l.x / (l.z * tan * aspect) * 0.5f + 0.5f, l.y / (l.z * tan) * 0.5f + 0.5f, l.z);
        }
        public Vector3 WorldToScreenPoint(Vector3 world)
        {
            Vector3 v = WorldToViewportPoint(world);
            return new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z);
        }
    }

    public partial class Renderer : Component
    {
        Material[] _materials = new Material[0];
        public Renderer() { }
        public Renderer(IntPtr pointer) : base(pointer) { }
        public bool enabled { get; set; } = true;
        public bool isVisible => enabled && gameObject.activeInHierarchy;
        public Material sharedMaterial
        {
            get => _materials.Length > 0 ? _materials[0] : null;
            set { if (_materials.Length == 0) _materials = new Material[1]; else _materials = (Material[])_materials.Clone(); _materials[0] = value; }
        }
        public Material[] sharedMaterials { get => (Material[])_materials.Clone(); set => _materials = (Material[])(value ?? new Material[0]).Clone(); }
        /// <summary>As in the engine, reading material gives this renderer its own copy first.</summary>
        public Material material
        {
            get
            {
                if (_materials.Length == 0) return null;
                if (!_materials[0].m_instance) { _materials = (Material[])_materials.Clone(); _materials[0] = new Material(_materials[0]) { m_instance = true }; _materials[0].name += " (Instance)"; }
                return _materials[0];
            }
            set => sharedMaterial = value;
        }
        public Material[] materials
        {
            get { for (int i = 0; i < _materials.Length; i++) if (_materials[i] != null && !_materials[i].m_instance) { _materials = (Material[])_materials.Clone(); _materials[i] = new Material(_materials[i]) { m_instance = true }; _materials[i].name += " (Instance)"; } return (Material[])_materials.Clone(); }
            set => sharedMaterials = value;
        }
        public int sortingOrder { get; set; }
        public int shadowCastingModeValue { get; set; } = 1;
        public bool receiveShadows { get; set; } = true;

        public Bounds bounds
        {
            get
            {
                var mesh = GetComponent<MeshFilter>()?.sharedMesh;
                Bounds lb = mesh != null ? mesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
                Matrix4x4 m = transform.localToWorldMatrix;
                var b = new Bounds(m.MultiplyPoint3x4(lb.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(m.MultiplyPoint3x4(lb.center + Vector3.Scale(lb.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
                return b;
            }
        }
        public Bounds localBounds => GetComponent<MeshFilter>()?.sharedMesh?.bounds ?? default;
    }

    public partial class MeshRenderer : Renderer
    {
        public MeshRenderer() { }
        public MeshRenderer(IntPtr pointer) : base(pointer) { }
    }

    public partial class MeshFilter : Component
    {
        Mesh _mesh;
        public MeshFilter() { }
        public MeshFilter(IntPtr pointer) : base(pointer) { }
        public Mesh sharedMesh { get => _mesh; set => _mesh = value; }
        public Mesh mesh { get => _mesh; set => _mesh = value; }
    }

    public partial class Mesh : Object
    {
        Vector3[] _vertices = new Vector3[0];
        int[] _triangles = new int[0];
        public Mesh() { }
        public Mesh(IntPtr pointer) : base(pointer) { }
        public Vector3[] vertices { get => (Vector3[])_vertices.Clone(); set { _vertices = (Vector3[])value.Clone(); RecalculateBounds(); } }
        public int[] triangles { get => (int[])_triangles.Clone(); set => _triangles = (int[])value.Clone(); }
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public int vertexCount => _vertices.Length;
        public Bounds bounds { get; set; }
        public bool isReadable => true;
        public void SetVertices(List<Vector3> v) => vertices = v.ToArray();
        public void SetTriangles(int[] t, int submesh) => triangles = t;
        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(_vertices[0], Vector3.zero);
            foreach (var v in _vertices) b.Encapsulate(v);
            bounds = b;
        }
        public void RecalculateNormals()
        {
            var n = new Vector3[_vertices.Length];
            for (int i = 0; i + 2 < _triangles.Length; i += 3)
            {
                Vector3 a = _vertices[_triangles[i]], fn = Vector3.Cross(_vertices[_triangles[i + 1]] - a, _vertices[_triangles[i + 2]] - a);
                n[_triangles[i]] += fn; n[_triangles[i + 1]] += fn; n[_triangles[i + 2]] += fn;
            }
            normals = n.Select(v => v.normalized).ToArray();
        }
        public void Clear() { _vertices = new Vector3[0]; _triangles = new int[0]; bounds = default; }

        /// <summary>A unit cube centred on the origin (the primitive the engine ships).</summary>
        internal static Mesh Cube()
        {
            var m = new Mesh { name = "Cube" };
            var v = new List<Vector3>();
            for (int i = 0; i < 8; i++) v.Add(new Vector3((i & 1) == 0 ? -0.5f : 0.5f, (i & 2) == 0 ? -0.5f : 0.5f, (i & 4) == 0 ? -0.5f : 0.5f));
            m.vertices = v.ToArray();
            m.triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
            return m;
        }
    }

    public partial class Shader : Object
    {
        /// <summary>The shader names the stand-in build "ships"; Find answers null for any other.</summary>
        public static readonly HashSet<string> Known = new HashSet<string>
        {
            "Standard", "Sprites/Default", "UI/Default", "Unlit/Color", "Unlit/Transparent", "Legacy Shaders/Transparent/Diffuse",
        };
        static readonly Dictionary<string, Shader> s_loaded = new Dictionary<string, Shader>();
        public Shader() { }
        public Shader(IntPtr pointer) : base(pointer) { }
        public static Shader Find(string name)
        {
            if (name == null || !Known.Contains(name)) return null;
            if (!s_loaded.TryGetValue(name, out var s) || !IsAlive(s)) s_loaded[name] = s = new Shader { name = name };
            return s;
        }
        public static int PropertyToID(string name) => name.GetHashCode();
    }

    public partial class Material : Object
    {
        internal bool m_instance;
        readonly Dictionary<string, object> _props = new Dictionary<string, object>();
        readonly HashSet<string> _keywords = new HashSet<string>();
        public Material(Shader shader) { this.shader = shader; name = shader?.name ?? ""; SceneObjects.Assets.Add(this); }
        public Material(Material source)
        {
            SceneObjects.Assets.Add(this);
            shader = source.shader; name = source.name; renderQueue = source.renderQueue;
            foreach (var p in source._props) _props[p.Key] = p.Value;
            _keywords.UnionWith(source._keywords);
        }
        public Material(IntPtr pointer) : base(pointer) { SceneObjects.Assets.Add(this); }
        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => _props.TryGetValue("_MainTex", out var t) ? (Texture)t : null; set => _props["_MainTex"] = value; }
        public bool HasProperty(string name) => _props.ContainsKey(name) || name == "_Color";
        public void SetColor(string name, Color value) => _props[name] = value;
        public Color GetColor(string name) => _props.TryGetValue(name, out var v) && v is Color c ? c : Color.white;
        public void SetFloat(string name, float value) => _props[name] = value;
        public float GetFloat(string name) => _props.TryGetValue(name, out var v) && v is float f ? f : 0f;
        public void SetInt(string name, int value) => _props[name] = (float)value;
        public int GetInt(string name) => (int)GetFloat(name);
        public void SetTexture(string name, Texture t) => _props[name] = t;
        public Texture GetTexture(string name) => _props.TryGetValue(name, out var v) ? v as Texture : null;
        public void EnableKeyword(string k) => _keywords.Add(k);
        public void DisableKeyword(string k) => _keywords.Remove(k);
        public bool IsKeywordEnabled(string k) => _keywords.Contains(k);
    }

    public partial class Texture : Object
    {
        public Texture() { }
        public Texture(IntPtr pointer) : base(pointer) { }
    }

    public partial class Terrain : Behaviour
    {
        public Terrain() { }
        public Terrain(IntPtr pointer) : base(pointer) { }
        public static Terrain activeTerrain => Object.FindObjectOfType<Terrain>();
    }

    public static partial class Resources
    {
        /// <summary>Every object of the type, active or not: scene objects, then loaded assets.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => FindObjectsOfTypeAll(typeof(T)).Cast<T>().ToArray();
        public static Object[] FindObjectsOfTypeAll(Type type) =>
            SceneObjects.Find(type, true).Concat(SceneObjects.Assets.Where(a => Object.IsAlive(a) && type.IsInstanceOfType(a))).ToArray();
        public static T Load<T>(string path) where T : Object => null;
    }
}
