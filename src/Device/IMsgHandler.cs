using System;

namespace Virgo_DRT.Device
{
    /// <summary>
    /// Outgoing traffic goes through Send as IEfemMessage; incoming traffic enters ReceiveMessage
    /// as a raw string.
    /// </summary>
    internal interface IMessageHandler
    {
        /// <summary>
        /// 发送命令结束
        /// </summary>
        bool IsCompleted { get; }

        /// <summary>
        /// 收到主臂状态更新消息
        /// </summary>
        event EventHandler<EfemActionArgs> CommandUpdated;

        /// <summary>
        /// 收到主臂事件消息
        /// </summary>
        event EventHandler<EfemEventArgs> EventUpdated;

        event EventHandler<EfemErrorArgs> ErrorOccurred;

        /// <summary>
        /// 发送主臂命令
        /// </summary>
        void Send(IEfemMessage msg);

        /// <summary>
        /// 接收主臂命令
        /// </summary>
        void ReceiveMessage(string str);
    }
}
