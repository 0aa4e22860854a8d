// Stands in for the vendor framework's FSM message and state constants (Aitex.Core.RT.Fsm).
namespace Aitex.Core.RT.Fsm
{
    /// <summary>Messages every state machine knows; far above the entities' own MSG values.</summary>
    public enum FSM_MSG
    {
        NONE = 0x0FFFFFF1,
        TIMER,
        ALARM,
        WARNING,
    }

    /// <summary>As a transition's target: stay in the state the machine is in.</summary>
    public enum FSM_STATE
    {
        SAME = -1,
        SAME_STATE = SAME,
    }
}
