// Stand-in for the Unity engine's asset object (ScriptableObject) and its integer vector
// (Vector2Int), used by the IL2CPP game.
namespace UnityEngine
{
    /// <summary>A data asset: an engine object that lives outside any scene.</summary>
    public partial class ScriptableObject : Object
    {
        public ScriptableObject() { }
        public ScriptableObject(System.IntPtr pointer) : base(pointer) { }
    }

    public struct Vector2Int
    {
        public int x, y;
        public Vector2Int(int x, int y) { this.x = x; this.y = y; }
        public static Vector2Int zero => new Vector2Int(0, 0);
    }
}

namespace UnityEngine
{
    public static partial class Mathf
    {
        public static float Max(params float[] values) => System.Linq.Enumerable.Max(values);
    }

    public partial struct Rect
    {
        public float xMin => x;
        public float xMax => x + width;
        public float yMin => y;
        public float yMax => y + height;
    }
}
