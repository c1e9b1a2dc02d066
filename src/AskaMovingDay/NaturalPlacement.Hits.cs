/*
 * Tells whether one overlap hit is a building: a collider on the Structure layer or under a
 * Structure. The answer is kept by the collider's native pointer for the rest of the session.
 */
using SSSGame;

namespace AskaMovingDay;

internal static partial class NaturalPlacement
{
    private static bool IsBuildingHit(int index)
    {
        var collider = _hits[index];
        if (collider == null)
            return false;
        if (!IsBuilding.TryGetValue(collider.Pointer, out var building))
        {
            building = collider.gameObject.layer == _structureLayer || collider.GetComponentInParent<Structure>() != null;
            IsBuilding[collider.Pointer] = building;
        }
        return building;
    }
}
