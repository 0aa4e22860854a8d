/*
 * Parses raw controller replies into EfemMessage objects and converts between modules, positions
 * and their hardware text tokens using the tables in Constant. ToMessage splits the text on
 * Constant.delimiters, reads the head, then fills Port, Operation, Data and Factor according to
 * the head and the operation. Parse failures are logged as alarms, and the partly filled message
 * is still returned. The reflection helpers read HardwareCmdAttribute and InterpretationAttribute
 * from enum fields.
 */
using System.Collections.Generic;
using System;
using System.Reflection;
using MECF.Framework.Common.Equipment;
using Aitex.Core.RT.Log;
using Aitex.Core.RT.Event;
using System.Text.RegularExpressions;
using Virgo_DCommon;

namespace Virgo_DRT.Device.YASKAWA
{
    public static class Extension
    {
        const string ERROR_MSG = "hardware message invalid";

        public static EfemMessage ToMessage(this string context)
        {
            // This check sits outside the try, so null, empty or shorter-than-three-character
            // input throws to the caller instead of being logged.
            if (string.IsNullOrEmpty(context) || context.Length < 3)
                throw new ArgumentNullException(ERROR_MSG);

            EfemMessage efem = new EfemMessage()
            {
                RawString = context,
                Direct = MsgDirection.From,
                Data = new List<string>()
            };
            //先对消息字符串做分隔，所有";"后面的字符串丢弃
            string message = context.Substring(0, context.IndexOf(EfemMessage.EOF) + 1);
            // Everything below is guarded: any indexing or lookup failure lands in the catch. The
            // caller then gets a message holding RawString, Direct, Data and whatever fields were
            // set before the failure.
            try
            {
                // If the text has no ';', IndexOf returns -1 and message is empty, so the next
                // indexing throws into the catch. For example, "INF:MAPDT/P1/1100;" splits to
                // ["INF","MAPDT","P1","1100",""].
                string[] stringArray = message.Split(Constant.delimiters);

                //检查消息的head头部
                string head = stringArray[0];
                string command = stringArray[1];
                // Reading index 2 here means that any message with fewer than three fields fails
                // before its head is examined.
                string port = stringArray[2];

                // If parsing fails, Head keeps its default MOV, so an unknown head is parsed like
                // a MOV reply.
                if (Enum.TryParse(head, true, out EfemMessage.MsgHead ret))
                {
                    efem.Head = ret;
                }

                // GET and SET heads have no case below, so those messages carry only Head and the
                // fields set above.
                switch (efem.Head)
                {
                    case EfemMessage.MsgHead.MOV:
                    case EfemMessage.MsgHead.ACK:
                    case EfemMessage.MsgHead.INF:
                    case EfemMessage.MsgHead.EVT:

                        efem.Operation = EfemConstant.ToOperation(command);

                        //for sorter compatibility
                        if (Regex.IsMatch(port, "P[123]$"))
                        {
                            // A matching token that is missing from StringModule makes ToModule
                            // throw, which ends the parse in the catch.
                            efem.Port = port.ToModule();
                        }
                        // align
                        else if (Regex.IsMatch(port, @"ALIGN\d?", RegexOptions.IgnoreCase))
                        {
                            efem.Port = port.ToModule();
                        }
                        // system
                        else
                        {
                            // Tokens that match neither pattern, such as "ALL", fall back to
                            // System instead of failing.
                            efem.Port = ModuleName.System;
                        }

                        switch (efem.Operation)
                        {
                            case EfemOperation.MAPDT:
                                //mapdt改成了返回到 mappingDataString
                                //eg: 1/右FoupPort2_MAPPINGDATA <000000000000000000000000000>
                                efem.Data.Add(stringArray[3]);
                                break;

                            // SYSTEM replies store the port and then two status fields;
                            // Loadport.HandleEvent reads them in this order, as a port and two hex
                            // codes.
                            case EfemOperation.SYSTEM:
                                //for sorter compatibility
                                efem.Data.Add(stringArray[2]);
                                efem.Data.Add(stringArray[3]);
                                efem.Data.Add(stringArray[4]);
                                break;

                            case EfemOperation.ABS:
                                efem.Data.Add(stringArray[2]);
                                break;

                        }
                        break;

                    case EfemMessage.MsgHead.NAK:
                        // For NAK, the second field, where other heads hold the operation, is a
                        // reason code of the kind listed in Constant.FactorString.
                        efem.Factor = stringArray[1];
                        efem.Data.Add(stringArray[2]);
                        break;
                    case EfemMessage.MsgHead.CAN:
                        // For example, "CAN:HOME/P1|BUSY;" gives Data ["HOME/P1"] and Factor
                        // "BUSY". Without a '|', the third split field becomes the Factor.
                        int idxAction = message.IndexOf(Constant.delimiters[0]);
                        int idxEof = message.IndexOf(EfemMessage.EOF);
                        int idxGate = message.IndexOf('|');
                        if (idxGate > 0)
                        {
                            efem.Data.Add(message.Substring(idxAction + 1, idxGate - idxAction - 1));
                            efem.Factor = message.Substring(idxGate + 1, idxEof - idxGate - 1);
                        }
                        else
                        {
                            efem.Factor = stringArray[2];
                        }

                        break;
                    case EfemMessage.MsgHead.ABS:
                        // The detail after '|' is split on '/' only. For example,
                        // "ABS:X/P1|ERROR/A/B;" gives Factor "ERROR" and Data ["A","B"]. Fewer
                        // than three parts throws, and the catch logs that as an alarm.
                        int idxStart = message.IndexOf('|');
                        int idxStop = message.IndexOf(EfemMessage.EOF);
                        string str = message.Substring(idxStart + 1, idxStop - idxStart - 1);
                        string[] str2s = str.Split(Constant.delimiters[1]);
                        if (str2s.Length < 3)
                        {
                            throw new ApplicationException("ABS 格式错误 " + str);
                        }
                        //factor
                        efem.Factor = str2s[0];
                        //PARA1
                        efem.Data.Add(str2s[1]);
                        //PARA2
                        efem.Data.Add(str2s[2]);
                        break;

                }
            }
            catch (Exception error)
            {
                // The alarm text includes the raw input and the exception message, so no exception
                // escapes the parsing steps.
                EV.PostAlarmLog(ModuleName.System.ToString(), "收到[" + context + "],解析出错[" + error.Message + "]");
            }

            return efem;
        }

        /// <summary>
        /// In order to comunicate with other sorters 
        /// we can only use P1,P2,P3,Aligner for Hardware Sorter command;
        /// </summary>
        /// <param name="pos"></param>
        /// <returns></returns>
        public static string ToHWString(this Position pos)
        {
            String positionString = string.Empty;
            // Aligners are addressed without a slot number; every other module gets a two-digit,
            // 1-based slot suffix.
            if (ModuleHelper.IsAligner(pos.Module))
            {
                positionString = Constant.ModuleString[pos.Module];
            }
            else
            {
                string module = Constant.ModuleString[pos.Module];
                // Slot is 0-based: LoadPort1 slot 0 gives "P101", and slot 24 gives "P125".
                int index = pos.Slot + 1;
                string slotId = index.ToString("D2"); //注意Slot从 1开始
                positionString = module + slotId;
            }

            return positionString;
        }

        /// <summary>
        /// Uses an indexer lookup, so a module that is not in ModuleString throws
        /// KeyNotFoundException.
        /// </summary>
        public static string ToHWString(this ModuleName mod)
        {
            return Constant.ModuleString[mod];
        }

        /// <summary>
        /// 要注意，不能对环境做任何假设
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static ModuleName ToModule(this string str)
        {
            // Matches exactly and case-sensitively; an unknown token throws ApplicationException
            // instead of returning a default.
            if (Constant.StringModule.ContainsKey(str))
                return Constant.StringModule[str];
            else
                throw new ApplicationException("Cannot translate " + str);

        }

        /// <summary>
        /// repack the hardware message properity
        /// </summary>
        /// <param name="val"></param>
        /// <returns></returns>
        public static string HardwareCmd(this Enum val)
        {
            // val must be a single, defined enum member, because GetField looks the field up by
            // the value's name.
            FieldInfo fi = val.GetType().GetField(val.ToString());
            HardwareCmdAttribute[] attributes =
                fi.GetCustomAttributes(typeof(HardwareCmdAttribute), false) as HardwareCmdAttribute[];

            // The first HardwareCmdAttribute wins; without one, the enum name itself is the
            // command text.
            return (attributes != null && attributes.Length > 0) ? attributes[0].Member : val.ToString();
        }

        /// <summary>
        /// returns the Enum property
        /// </summary>
        /// <param name="val"></param>
        /// <returns></returns>
        public static string Interpretation(this Enum val)
        {
            FieldInfo fi = val.GetType().GetField(val.ToString());
            InterpretationAttribute[] attributes =
                fi.GetCustomAttributes(typeof(InterpretationAttribute), false) as InterpretationAttribute[];

            // Same lookup as HardwareCmd, but it returns the Interpretation comment and defaults
            // to the enum name.
            return (attributes != null && attributes.Length > 0) ? attributes[0].Comment : val.ToString();
        }


    }
}
