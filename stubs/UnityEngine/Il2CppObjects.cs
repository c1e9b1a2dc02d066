// Stand-in for the Unity engine's asset object (ScriptableObject), the list of loaded assets that
// Resources.FindObjectsOfTypeAll also searches, and the integer vector (Vector2Int), used by the
// IL2CPP game.
namespace UnityEngine
{
    /// <summary>A data asset: an engine object that lives outside any scene.</summary>
    public partial class ScriptableObject : Object
    {
        public ScriptableObject() { SceneObjects.Assets.Add(this); }
    }

    public static partial class SceneObjects
    {
        /// <summary>The loaded assets that live outside the scene (data assets, materials); each adds
        /// itself when created.</summary>
        internal static readonly System.Collections.Generic.List<Object> Assets = new();

        internal static void ClearAssets()
        {
            foreach (var a in Assets) a.DestroyNow();
            Assets.Clear();
        }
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
