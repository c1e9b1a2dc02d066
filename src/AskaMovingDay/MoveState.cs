/*
 * The states of MovingDayTool's move state machine.
 */
namespace Types
{
    public enum MoveState
    {
        IDLE,
        PROMPTING,
        GHOST,
        CONFIRMING
    }
}
