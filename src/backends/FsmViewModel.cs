/*
 * Presents the previous state, current state and last message of the EFEM, LP1, LP2, PMA and PMB
 * state machines as string properties. Each property is tied by its Subscription attribute to a
 * data-center key of the form Module.FsmPrevState, Module.FsmState or Module.FsmLastMessage. The
 * constructor points PollDataFunction at DATA.PollData, so the values are fetched by key through
 * the data center.
 */
using Aitex.Core.RT.DataCenter;
using Aitex.Core.UI.MVVM;
using Aitex.Core.Util;
using System.Collections.Generic;

namespace Virgo_DRT.Backends
{
    public class FsmViewModel : SubscriptionViewModelBase
    {
        /// <summary>
        /// Each key must match the name under which that module's state machine publishes its data,
        /// or the property has nothing to bind to.
        /// </summary>
        [Subscription("EFEM.FsmPrevState")]
        public string EFEMPrevState { get; set; }
        [Subscription("EFEM.FsmState")]
        public string EFEMState { get; set; }
        [Subscription("EFEM.FsmLastMessage")]
        public string EFEMLastMsg { get; set; }

        [Subscription("LP1.FsmPrevState")]
        public string LP1PrevState { get; set; }
        [Subscription("LP1.FsmState")]
        public string LP1State { get; set; }
        [Subscription("LP1.FsmLastMessage")]
        public string LP1LastMsg { get; set; }

        [Subscription("LP2.FsmPrevState")]
        public string LP2PrevState { get; set; }
        [Subscription("LP2.FsmState")]
        public string LP2State { get; set; }
        [Subscription("LP2.FsmLastMessage")]
        public string LP2LastMsg { get; set; }

        [Subscription("PMA.FsmPrevState")]
        public string PMAPrevState { get; set; }
        [Subscription("PMA.FsmState")]
        public string PMAState { get; set; }
        [Subscription("PMA.FsmLastMessage")]
        public string PMALastMsg { get; set; }

        [Subscription("PMB.FsmPrevState")]
        public string PMBPrevState { get; set; }
        [Subscription("PMB.FsmState")]
        public string PMBState { get; set; }
        [Subscription("PMB.FsmLastMessage")]
        public string PMBLastMsg { get; set; }

        public FsmViewModel():base("FsmViewModel")
        {
            PollDataFunction = PerformPollDataFunction;
        }

        /// <summary>
        /// Passes the requested keys unchanged to DATA.PollData and returns its key-to-value
        /// dictionary.
        /// </summary>
        private Dictionary<string, object> PerformPollDataFunction(IEnumerable<string> arg)
        {
            return DATA.PollData(arg);
        }
    }
}
