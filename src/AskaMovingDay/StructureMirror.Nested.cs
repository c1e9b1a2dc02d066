/*
 * A part holds a nested structure when a Structure other than the root sits on it or under it;
 * such a part is a structure of its own and is not reflected with the root's parts.
 */
using SSSGame;
using UnityEngine;

namespace AskaMovingDay;

internal static partial class StructureMirror
{
    private static bool HoldsNestedStructure(Transform part, Transform root)
    {
        foreach (Structure structure in part.GetComponentsInChildren<Structure>(true))
        {
            if (structure != null && structure.transform != root) return true;
        }
        return false;
    }
}
