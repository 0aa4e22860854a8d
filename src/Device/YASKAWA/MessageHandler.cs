/*
 * Splits raw replies from the front-end into messages and turns each one into an event chosen by
 * its header. ACK and INF become command status updates, and an INF is also answered with an ACK
 * and then reported as Completed. EVT becomes an event, and NAK, CAN and ABS become errors. A
 * small log of the current exchange restarts with each sent command, and IsCompleted reports
 * whether its latest entry is an INF.
 */
using System;
using System.Linq;
using System.Collections.Generic;

using Virgo_DCommon;
using MECF.Framework.Common.Equipment;
using Virgo_DRT.Device;

namespace Virgo_DRT.Device.YASKAWA
{
    sealed class MessageHandler : IMessageHandler
    {
        /// <summary>
        /// Holds only the current exchange: Send resets it to the sent command, and replies are
        /// appended after it.
        /// </summary>
        private readonly IList<EfemMessage> _msgQueue = new List<EfemMessage>();
        private readonly EfemBase _efem;

        public MessageHandler(EfemBase device)
        {
            _efem = device;
        }

        public bool IsCompleted
        {
            get
            {
                if (_msgQueue.Count > 0 &&
                    EfemMessage.MsgHead.INF == _msgQueue[_msgQueue.Count - 1].Head)
                    return true;
                return false;
            }
        }

        public void Send(IEfemMessage msg)
        {
            _efem.Comm.SendTo(msg);
            _msgQueue.Clear();
            _msgQueue.Add(msg as EfemMessage);
        }

        public void ReceiveMessage(string sRec)
        {
            // One buffer may hold several replies separated by carriage returns; blank pieces,
            // such as the one after a trailing return, are skipped.
            var messages = sRec.Split('\r');
            foreach (string s in messages)
            {
                if (string.IsNullOrWhiteSpace(s))
                {
                    continue;
                }
                EfemMessage reqMsg = s.ToMessage();
                // Headers not listed here pass through the switch without raising anything.
                switch (reqMsg.Head)
                {
                    case EfemMessage.MsgHead.ACK:
                        _msgQueue.Add(reqMsg);
                        OnCommandUpdated(new EfemActionArgs
                        {
                            Module = reqMsg.Port,
                            CommandType = reqMsg.Operation,
                            Status = ActionStatus.RecACK
                        });
                        break;
                    case EfemMessage.MsgHead.INF:
                        OnCommandUpdated(new EfemActionArgs
                        {
                            Module = reqMsg.Port,
                            CommandType = reqMsg.Operation,
                            Status = ActionStatus.RecINF
                        });
                        // After RecINF is raised, the same text with INF swapped for ACK is sent
                        // back; the ACK is logged before the INF, so the INF ends up last and
                        // IsCompleted turns true before Completed is raised.
                        string ackString = reqMsg.RawString.Replace("INF", "ACK");
                        _efem.Comm.SendTo(ackString);
                        EfemMessage ackMsg = ackString.ToMessage();
                        ackMsg.Direct = MsgDirection.To;
                        _msgQueue.Add(ackMsg);
                        _msgQueue.Add(reqMsg);
                        // Completed carries only the first data field, or an empty string when
                        // there is none.
                        OnCommandUpdated(new EfemActionArgs
                        {
                            Module = reqMsg.Port,
                            CommandType = reqMsg.Operation,
                            Status = ActionStatus.Completed,
                            Data = reqMsg.Data.Count > 0 ? reqMsg.Data.First() : string.Empty
                        });
                        break;
                    case EfemMessage.MsgHead.EVT:
                        OnEventUpdated(new EfemEventArgs
                        {
                            EvtStr = reqMsg.ToParamString(),
                            Module = reqMsg.Port,
                            CommandType = reqMsg.Operation,
                            DataList = reqMsg.Data
                        });
                        break;
                    case EfemMessage.MsgHead.NAK:
                        // The description is looked up in Constant.FactorString by the reply's
                        // factor code.
                        OnErrorOccurred(new EfemErrorArgs
                        {
                            Factor = reqMsg.Factor,
                            Description = Constant.FactorString[reqMsg.Factor]
                        });
                        break;
                    case EfemMessage.MsgHead.CAN:
                        OnErrorOccurred(new EfemErrorArgs
                        {
                            Factor = reqMsg.Factor,
                            Description = Constant.FactorString[reqMsg.Factor],
                            Message = reqMsg.Data.Count > 0 ? reqMsg.Data[0] : string.Empty
                        });
                        break;
                    case EfemMessage.MsgHead.ABS:
                        // An ABS description is built from the reply data: the first two fields
                        // when there are more than one, otherwise the single field or an empty
                        // string.
                        OnErrorOccurred(new EfemErrorArgs
                        {
                            Factor = reqMsg.Factor,
                            Description = reqMsg.Data.Count > 1
                                ? reqMsg.Data[0] + ", " + reqMsg.Data[1]
                                : string.Join(", ", reqMsg.Data)
                        });
                        break;
                }
            }
        }

        // message callback functions definition
        private void OnCommandUpdated(EfemActionArgs args)
        {
            // With no subscriber the update is dropped.
            CommandUpdated?.Invoke(this, args);
        }

        private void OnEventUpdated(EfemEventArgs args)
        {
            EventUpdated?.Invoke(this, args);
        }

        private void OnErrorOccurred(EfemErrorArgs args)
        {
            ErrorOccurred?.Invoke(this, args);
        }

        // event declaraction
        public event EventHandler<EfemActionArgs> CommandUpdated;
        public event EventHandler<EfemEventArgs> EventUpdated;
        public event EventHandler<EfemErrorArgs> ErrorOccurred;
    }
}
