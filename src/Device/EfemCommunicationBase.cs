/*
 * Connects a socket to the given EFEM address, or to a fixed local address when the
 * System.IsSimulatorMode setting is true, and posts each received message string to the route
 * manager's EFEM entity as a RecHwMsg message.
 */
using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.Robot;

using Aitex.Core.RT.SCCore;

namespace Virgo_DRT.Device
{
    class EfemCommunicationBase
    {
        protected readonly AsyncSocket _socket = new AsyncSocket("", "\r");
        protected EfemCommunicationBase(string sIP)
        {
            string address = sIP;
            if (SC.GetValue<bool>("System.IsSimulatorMode"))
            {
                address = "127.0.0.1:13001";
            }
            _socket.Connect(address);
            _socket.OnDataChanged += Hardware_OnDataChanged;
            _socket.OnErrorHappened += Hardware_OnErrorHappened;
        }
        private void Hardware_OnDataChanged(string message)
        {
            Aitex.Core.Util.Singleton<Virgo_DRT.Modules.RouteManager>.Instance.EFEM.PostMsg(Virgo_DRT.Modules.EfemEntity.MSG.RecHwMsg, message);

        }
        private void Hardware_OnErrorHappened(ErrorEventArgs args)
        {
        }
        /// <summary>
        /// Both SendTo overloads have empty bodies here, so a call made on this base type does
        /// nothing unless a derived class overrides it.
        /// </summary>
        public virtual void SendTo(string str)
        {
        }
        public virtual void SendTo(IEfemMessage yas_msg)
        {
        }
    }
}
