/*
 * Sends text commands to the front-end over a socket whose address comes from the EFEM.IPAddress
 * setting, ending each with a carriage return.
 */
using System;
using System.Xml.Serialization;
using Aitex.Core.RT.SCCore;

namespace Virgo_DRT.Device.YASKAWA
{
    sealed class EfemComm : EfemCommunicationBase
    {
        public EfemComm() : base(SC.GetStringValue("EFEM.IPAddress"))
        {
        }

        public override void SendTo(string str)
        {
            _socket.Write(str + '\r');
        }

        public override void SendTo(IEfemMessage msg)
        {
            // Other message types are not sent; a blank translation throws before sending, and the
            // sent text is stored in RawString.
            var m = msg as EfemMessage;
            if (m != null)
            {
                string str = m.ToString();
                if (String.IsNullOrEmpty(str)) throw new ApplicationException("Yaskawa message translation error");
                m.RawString = str;
                SendTo(str);
            }
        }
    }
}
