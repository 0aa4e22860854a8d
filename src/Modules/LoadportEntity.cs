/*
 * Tracks a load port with a two-state machine driven by one message. ActionDone moves Init to Idle
 * and keeps Idle as Idle, and on each pass it logs whether the port reports a cassette and a
 * completed map. Init publishes the machine's current state, previous state and last message under
 * the port's name.
 */
using Aitex.Core.RT.DataCenter;
using Aitex.Core.RT.Event;
using Aitex.Core.RT.Fsm;
using Aitex.Core.Util;
using MECF.Framework.Common.Equipment;
using Virgo_DRT.Device;
using Virgo_DRT.Device.YASKAWA;

namespace Virgo_DRT.Modules
{
    /// <summary>
    /// A load port of the EFEM. Efem notifies it when one of the port's actions (home, map) is done; the port is
    /// Idle from its first completed action on. Publishes LP1/LP2.FsmState, FsmPrevState and FsmLastMessage.
    /// </summary>
    class LoadportEntity : Entity
    {
        public enum MSG
        {
            ActionDone,
        }

        public enum STATE
        {
            Init,
            Idle,
        }

        private readonly string Name;
        private readonly ModuleName _module;
        private readonly Efem _efem;

        public LoadportEntity(ModuleName module, Efem efem)
        {
            _module = module;
            _efem = efem;
            // The name uses the enum's numeric value, so a module whose value is 1 yields "LP1"
            // and the published keys start with that.
            Name = "LP" + (int)module;

            fsm = new StateMachine<LoadportEntity>(Name, (int)STATE.Init, 50);

            // Both transitions run the same handler, so every completed action is logged whichever
            // state the port is in.
            Transition(STATE.Init, MSG.ActionDone, fnActionDone, STATE.Idle);
            Transition(STATE.Idle, MSG.ActionDone, fnActionDone, STATE.Idle);

            EnumLoop<STATE>.ForEach(item => { fsm.MapState((int)item, item.ToString()); });
            EnumLoop<MSG>.ForEach(item => { fsm.MapMessage((int)item, item.ToString()); });
        }

        protected override bool Init()
        {
            DATA.Subscribe(Name + ".FsmState", () => ((STATE)fsm.State).ToString());
            DATA.Subscribe(Name + ".FsmPrevState", () => ((STATE)fsm.PrevState).ToString());
            // Timer messages have no MSG member, so they are shown as "Timer" instead of a bare
            // number.
            DATA.Subscribe(Name + ".FsmLastMessage", () => fsm.LastMsg == (int)FSM_MSG.TIMER ? "Timer" : ((MSG)fsm.LastMsg).ToString());
            return true;
        }

        private bool fnActionDone(object[] param)
        {
            // The port is read from the Efem when the message is handled, so the log shows its
            // state after the action.
            ILoadport lp = _efem[_module];
            EV.PostInfoLog(Name, $"{Name} action done, cassette {(lp.HasCassette ? "placed" : "absent")}, {(lp.IsMapped ? "mapped" : "not mapped")}");
            return true;
        }
    }
}
