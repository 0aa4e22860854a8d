// Stands in for the vendor framework's Entity (Aitex.Core.RT.Fsm): an object driven by its state machine's thread.
using System;

namespace Aitex.Core.RT.Fsm
{
    public abstract class Entity
    {
        protected StateMachine fsm;

        /// <summary>A flag the entities keep; it does not stop the thread.</summary>
        public bool Running { get; set; }

        /// <summary>Runs Init(), then starts the state machine's thread; messages posted before wait in its queue.</summary>
        public bool Initialize()
        {
            if (!Init())
                return false;
            fsm?.Start();
            return true;
        }

        public void Terminate()
        {
            fsm?.Stop();
            Term();
        }

        protected virtual bool Init()
        {
            return true;
        }

        protected virtual void Term()
        {
        }

        public void PostMsg(int msg, params object[] args)
        {
            fsm.PostMsg(msg, args);
        }

        public void PostMsg(Enum msg, params object[] args)
        {
            fsm.PostMsg(Convert.ToInt32(msg), args);
        }

        /// <summary>In state, msg runs function; true moves the machine to next, false keeps the state.</summary>
        protected void Transition<TState, TMsg>(TState state, TMsg msg, Func<object[], bool> function, TState next)
        {
            fsm.AddTransition(Convert.ToInt32(state), Convert.ToInt32(msg), function, Convert.ToInt32(next));
        }

        /// <summary>Like Transition, in every state that has no transition of its own for msg.</summary>
        protected void AnyStateTransition<TMsg, TState>(TMsg msg, Func<object[], bool> function, TState next)
        {
            fsm.AddAnyStateTransition(Convert.ToInt32(msg), function, Convert.ToInt32(next));
        }

        /// <summary>enter runs on entering state and exit on leaving it (msg: every caller passes FSM_MSG.NONE).</summary>
        protected void EnterExitTransition<TState, TMsg>(TState state, Func<object[], bool> enter, TMsg msg, Func<object[], bool> exit)
        {
            fsm.AddEnterExit(Convert.ToInt32(state), enter, exit);
        }
    }
}
