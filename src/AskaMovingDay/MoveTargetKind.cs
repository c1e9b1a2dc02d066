/*
 * What a move session carries: a built structure or a natural world object.
 */
namespace AskaMovingDay;

internal enum MoveTargetKind
{
    Structure,
    NaturalObject
}
