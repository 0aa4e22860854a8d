// Stands in for the vendor framework's IModuleEntity (Aitex.Core.RT.Fsm): what a scheduler asks of a module's entity (EFEM, PM).
namespace Aitex.Core.RT.Fsm
{
    public interface IModuleEntity
    {
        bool IsIdle { get; }

        bool IsError { get; }

        bool IsInit { get; }

        bool IsBusy { get; }

        /// <summary>Posts the message named by function; returns the message posted (FSM_MSG.NONE: none).</summary>
        int Invoke(string function, params object[] args);

        /// <summary>True once no posted msg waits or runs.</summary>
        bool CheckAcked(int msg);
    }
}
