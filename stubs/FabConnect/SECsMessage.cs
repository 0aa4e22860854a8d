// Stands in for the FabConnect SECS/GEM library: the messages and transactions exchanged with the host.
using FabConnect.SecsGemInterface.Common;

namespace FabConnect.SecsGemInterface.Common.ExternalCommObject
{
    public class SECsMessage
    {
        public SECsMessage(int stream, int function, bool wbit)
        {
            Stream = stream;
            Function = function;
            DataItem = new SECsDataItem(SECsFormat.List);
        }

        public int Stream { get; private set; }

        public int Function { get; private set; }

        /// <summary>
        /// The body: DataItem[0] is the message's top item.
        /// </summary>
        public SECsDataItem DataItem { get; private set; }
    }

    /// <summary>
    /// A primary message from the host; its Id is handed back with the reply.
    /// </summary>
    public class SECsTransaction
    {
        public SECsTransaction(int id, SECsMessage primary)
        {
            Id = id;
            Primary = primary;
        }

        public int Id { get; private set; }

        public SECsMessage Primary { get; private set; }
    }
}
