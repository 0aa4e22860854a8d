// Stands in for the vendor framework's routine contract (Aitex.Core.RT.Routine): Result, IRoutine and the step exceptions.
using System;

namespace Aitex.Core.RT.Routine
{
    public enum Result
    {
        RUN,
        DONE,
        FAIL,
        TIMEOUT,
        ABORT,
        VERIFYFAIL,
    }

    public interface IRoutine
    {
        Result Start(params object[] objs);

        Result Monitor();
    }

    /// <summary>Thrown by a step that is still running: Monitor() returns RUN and replays the steps next tick.</summary>
    public class RoutineBreakException : Exception
    {
    }

    /// <summary>Thrown by a step that failed or timed out: Monitor() returns FAIL.</summary>
    public class RoutineFaildException : Exception
    {
    }
}
