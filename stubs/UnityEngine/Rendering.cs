// Stand-in for the Unity engine's cameras and rendering objects: Camera (main camera and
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
        /// <summary>The first enabled camera tagged "MainCamera".</summary>
        public static Camera main => Object.FindObjectsOfType<Camera>().FirstOrDefault(c => c.CompareTag("MainCamera"));
        public float fieldOfView { get; set; } = 60f;
        public int pixelWidth => Screen.width;
        public int pixelHeight => Screen.height;
        /// <summary>
        /// This is read from the screen size and cannot be set. In Unity the camera's aspect can be
        /// assigned, and its pixel size follows the camera's viewport rectangle.
        /// </summary>
        public float aspect => (float)pixelWidth / pixelHeight;
        public int cullingMask { get; set; } = -1;

        public Ray ViewportPointToRay(Vector3 v)
        {
            float tan = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            var local = new Vector3((v.x * 2f - 1f) * tan * aspect, (v.y * 2f - 1f) * tan, 1f);
            return new Ray(transform.position, transform.TransformDirection(local));
        }
    }

    public partial class Renderer : Component
    {
        Material[] _materials = new Material[0];
        public bool enabled { get; set; } = true;
        public Material sharedMaterial
        {
            get => _materials.Length > 0 ? _materials[0] : null;
            set { if (_materials.Length == 0) _materials = new Material[1]; else _materials = (Material[])_materials.Clone(); _materials[0] = value; }
        }
        public Material[] sharedMaterials { get => (Material[])_materials.Clone(); set => _materials = (Material[])(value ?? new Material[0]).Clone(); }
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
    }

    public partial class MeshRenderer : Renderer
    {
    }

    public partial class MeshFilter : Component
    {
        Mesh _mesh;
        public Mesh sharedMesh { get => _mesh; set => _mesh = value; }
    }

    public partial class Mesh : Object
    {
        Vector3[] _vertices = new Vector3[0];
        int[] _triangles = new int[0];
        public Vector3[] vertices { get => (Vector3[])_vertices.Clone(); set { _vertices = (Vector3[])value.Clone(); RecalculateBounds(); } }
        /// <summary>
        /// Indices are stored without checking them against the vertex count or for a multiple of
        /// three. Unity refuses such an array with an error.
        /// </summary>
        public int[] triangles { get => (int[])_triangles.Clone(); set => _triangles = (int[])value.Clone(); }
        public Bounds bounds { get; set; }
        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(_vertices[0], Vector3.zero);
            foreach (var v in _vertices) b.Encapsulate(v);
            bounds = b;
        }

        /// <summary>A unit cube centred on the origin (the primitive the engine ships).</summary>
        internal static Mesh Cube()
        {
            var m = new Mesh { name = "Cube" };
            var v = new List<Vector3>();
            // The cube has eight shared corners and twelve triangles. Unity's built-in cube mesh
            // has 24 vertices, four per face.
            for (int i = 0; i < 8; i++) v.Add(new Vector3((i & 1) == 0 ? -0.5f : 0.5f, (i & 2) == 0 ? -0.5f : 0.5f, (i & 4) == 0 ? -0.5f : 0.5f));
            m.vertices = v.ToArray();
            m.triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
            return m;
        }
    }

    public partial class Shader : Object
    {
        /// <summary>The shader names the stand-in build "ships", each with the properties it declares;
        /// Find answers null for any other.</summary>
        static readonly Dictionary<string, string[]> Known = new Dictionary<string, string[]>
        {
            ["Standard"] = new[] { "_Color", "_MainTex" }, ["Sprites/Default"] = new[] { "_MainTex", "_Color" },
            ["UI/Default"] = new[] { "_MainTex", "_Color" }, ["Unlit/Color"] = new[] { "_Color" },
            ["Unlit/Transparent"] = new[] { "_MainTex" }, ["Legacy Shaders/Transparent/Diffuse"] = new[] { "_Color", "_MainTex" },
        };
        static readonly Dictionary<string, Shader> s_loaded = new Dictionary<string, Shader>();
        internal string[] m_properties = new string[0];
        public static Shader Find(string name)
        {
            if (name == null || !Known.TryGetValue(name, out var properties)) return null;
            if (!s_loaded.TryGetValue(name, out var s) || !IsAlive(s)) s_loaded[name] = s = new Shader { name = name, m_properties = properties };
            return s;
        }
    }

    public partial class Material : Object
    {
        readonly Dictionary<string, object> _props = new Dictionary<string, object>();
        public Material(Shader shader) { this.shader = shader; name = shader?.name ?? ""; SceneObjects.Assets.Add(this); }
        public Material(Material source)
        {
            SceneObjects.Assets.Add(this);
            shader = source.shader; name = source.name;
            foreach (var p in source._props) _props[p.Key] = p.Value;
        }
        public Shader shader { get; set; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        /// <summary>True for a property the material's shader declares, or one set on the material.</summary>
        public bool HasProperty(string name) => _props.ContainsKey(name) || shader != null && Array.IndexOf(shader.m_properties, name) >= 0;
        public void SetColor(string name, Color value) => _props[name] = value;
        public Color GetColor(string name) => _props.TryGetValue(name, out var v) && v is Color c ? c : Color.white;
    }

    public partial class Terrain : Behaviour
    {
    }

    public static partial class Resources
    {
        /// <summary>Every object of the type, active or not: scene objects, then loaded assets.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => FindObjectsOfTypeAll(typeof(T)).Cast<T>().ToArray();
        public static Object[] FindObjectsOfTypeAll(Type type) =>
            SceneObjects.Find(type, true).Concat(SceneObjects.Assets.Where(a => Object.IsAlive(a) && type.IsInstanceOfType(a))).ToArray();
    }
}
