/*
 * Keeps an ordered queue of device actions and lets callers add, start, update and clear them.
 * Actions enter at the tail through AddAction. ExecuteAction starts only the first one still
 * Pending, and UpdateStatus or a subclass later moves its status on, so finished actions stay
 * listed until ClearActions. Subclasses supply the communication object, the message handler, the
 * loadport indexer and per-module online and busy handling; the base versions do nothing or throw.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Diagnostics;
using System.Xml;
using MECF.Framework.Common.Equipment;
using Aitex.Core.RT.Device;
using Aitex.Sorter.Common;
using Virgo_DCommon;


namespace Virgo_DRT.Device
{
    using Virgo_DRT.Device.YASKAWA;

    class EfemBase : BaseDevice, IDevice
    {
        protected EfemCommunicationBase _comm;
        /// <summary>
        /// Queue position decides which Pending action runs next; the base class never removes
        /// entries when they finish.
        /// </summary>
        protected volatile LinkedList<ActionBase> _actions = new LinkedList<ActionBase>();
        protected IMessageHandler _msgHandler;

        public virtual ILoadport this[ModuleName mod]
        {
            get
            {
                throw new ApplicationException();
            }
        }

        // property statements
        public ModuleName Module { set; get; }
        public OnlineFlag OnlineFlag { set; get; }
        public bool CommunicationConnected { protected set; get; }
        public DeviceState Status { set; get; }
        /// <summary>
        /// True only while some queued action is still Pending, not merely when the list is
        /// non-empty.
        /// </summary>
        public bool HasActions { get { return _actions.Any(x => x.Status == ActionStatus.Pending); } }

        public EfemCommunicationBase Comm { get { return _comm; } }
        public IMessageHandler MsgHandler { get { return _msgHandler; } }

        protected EfemBase(XmlElement xmlNode = null)
        {
        }

        public bool Initialize()
        {
            return true;
        }

        public void Monitor()
        {
        }

        public void Terminate()
        {
        }

        public void Reset()
        {
        }

        /// <summary>
        /// Starts at most one action per call, the earliest Pending entry; with [Completed, Pending
        /// A, Pending B] it executes A and leaves B for a later call.
        /// </summary>
        public void ExecuteAction()
        {
            if (!_actions.Any())
                Debug.WriteLine("No Action in the EFEM Queue");
            else if (_actions.All(x => x.Status != ActionStatus.Pending))
                Debug.Print("NO pending Action in EFEM Queue");
            else
            {
                var toDo = _actions.First(a => a.Status == ActionStatus.Pending);
                if (null != toDo)
                {
                    Debug.WriteLine(String.Format("{0} 开始执行", toDo.GetType()));
                    toDo.Execute();
                }
            }
        }

        public void ClearActions()
        {
            _actions?.Clear();
        }

        public void AddAction(ActionBase cmd)
        {
            _actions.AddLast(cmd);
        }

        /// <summary>
        /// Throws when no queued action has this ID; on Completed the action's post-work runs with
        /// no data.
        /// </summary>
        public void UpdateStatus(UInt16 Id, ActionStatus st)
        {
            var cmd = _actions.FirstOrDefault(x => x.ID == Id);
            if (cmd == null)
                throw new ApplicationException("NO " + Id + " action in the queue");

            cmd.Status = st;
            if (st == ActionStatus.Completed) { cmd.OnPostWork(null); }
        }

        public virtual void ReceiveMessage(string sRec)
        {
        }

        public void SetOnline(bool online)
        {
            OnlineFlag = online ? OnlineFlag.Online : OnlineFlag.Offline;
        }

        public virtual void SetOnline(ModuleName mod, bool online)
        { }

        public virtual void SetBusy(ModuleName mod, bool busy)
        { }
    }
}
