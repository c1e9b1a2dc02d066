// Stand-in for the game's vegetation renderer (AwesomeTechnologies.VegetationSystem): its cells
// with their bounds and cached draw lists, and the item index ranges of farm cells.
using System.Collections.Generic;
using UnityEngine;

namespace AwesomeTechnologies.VegetationSystem
{
    /// <summary>A draw-index range; c_invalid means nothing assigned.</summary>
    public struct VegetationItemIndexes
    {
        public int start;
        public int end;
        public static readonly VegetationItemIndexes c_invalid = new() { start = -1, end = -1 };
    }

    /// <summary>One square of the vegetation renderer, caching what it draws.</summary>
    public class VegetationCell : Il2CppSystem.Object
    {
        public Bounds VegetationCellBounds;
        public bool cached;
    }

    /// <summary>The vegetation renderer: its cells; clearing a cell's cache redraws it.</summary>
    public class VegetationSystemPro : MonoBehaviour
    {
        public List<VegetationCell> VegetationCellList = new();

        public void ClearCache(VegetationCell cell)
        {
            if (cell != null) cell.cached = false;
        }
    }
}
