/*
 * Represents one protocol message to or from the robot controller: a head, an operation, optional
 * "/"-separated parameters and, for replies, data fields and a factor. ToString builds the
 * outgoing text, and Extension.ToMessage fills an instance from received text and marks it as
 * coming from the device. Clone gives a copy whose lists can be changed without touching the
 * original.
 */
using System;
using System.Collections.Generic;
using Virgo_DCommon;

namespace Virgo_DRT.Device.YASKAWA
{
    /// <summary>
    /// 机械手命令报文
    /// </summary>
    [Serializable()]
    public sealed class EfemMessage : IEfemMessage, IHardwareMessage, ICloneable
    {
        /// <summary>
        /// 报文头
        /// </summary>
        public enum MsgHead : int
        {
            /// <summary>
            /// ToString writes these enum names verbatim as the head text, and ToMessage parses
            /// them case-insensitively from replies; MOV is also what Head keeps when a head cannot
            /// be parsed.
            /// </summary>
            MOV = 0,
            GET = 1,
            ACK = 2,
            INF = 3,
            SET = 4,
            CAN = 5,
            ABS = 6,
            EVT = 7,
            NAK = 8
        }

        /// <summary>
        /// Defaults to To for outgoing commands; ToMessage sets From on parsed replies.
        /// </summary>
        public MsgDirection Direct { get; set; } = MsgDirection.To;

        /// <summary>
        /// 报文结束符
        /// </summary>
        public const char EOF = ';';

        #region Public Properties

        /// <summary>
        /// 报文Command属性
        /// </summary>
        public EfemOperation Operation { get; set; }

        public MsgHead Head { get; set; }

        /// <summary>
        /// 当命令报文是发送向Loadport时，此字段指示接受命令的Loadport Id
        /// </summary>
        public MECF.Framework.Common.Equipment.ModuleName Port { get; set; }

        public IList<string> Data { get; set; }

        public IList<string> Parameters { get; set; }

        public string RawString { get; set; }

        public string Factor { get; set; }
        #endregion

        /// <summary>
        /// 将命令转化为字符串
        /// </summary>
        /// <returns>命令字符串</returns>
        public override string ToString()
        {
            string p = ToParamString();
            string s = Virgo_DCommon.EfemConstant.OperationString[Operation];
            // Enum formatting writes the head name, so Head GET with operation text X and
            // Parameters ["A","B"] yields "GET:X/A/B;".
            string rt = string.Format("{0}:{1}{2}", Head, s, p);
            rt += ";";
            return rt;
        }

        public string ToParamString()
        {
            string str = string.Empty;
            // Null or empty Parameters produce an empty string, which gives "HEAD:OP;" with no
            // slash.
            if (Parameters == null || Parameters.Count <= 0)
                return str;

            foreach (string p in Parameters)
            {
                str += "/" + p;
            }
            return str;
        }

        /// <summary>
        /// 克隆方法
        /// </summary>
        public object Clone()
        {
            // MemberwiseClone shares the list references, so both lists are replaced with new List
            // copies; the copies are List<string> whatever type the originals had.
            EfemMessage copy = (EfemMessage)MemberwiseClone();
            if (Data != null)
                copy.Data = new List<string>(Data);
            if (Parameters != null)
                copy.Parameters = new List<string>(Parameters);
            return copy;
        }
    }

    /// <summary>
    /// Extension.HardwareCmd and Extension.Interpretation read both attributes back and fall back
    /// to the enum name when an attribute is absent.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Enum)]
    public class HardwareCmdAttribute : Attribute
    {
        public HardwareCmdAttribute(string str)
        {
            Member = str;
        }

        public string Member { get; set; }
    }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Enum)]
    public class InterpretationAttribute : Attribute
    {
        public InterpretationAttribute(string str)
        {
            Comment = str;
        }

        public string Comment { get; set; }
    }
}
