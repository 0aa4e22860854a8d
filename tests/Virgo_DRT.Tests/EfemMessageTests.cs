/*
 * Round-trips YASKAWA frames: each test builds an EfemMessage, turns it into text with ToString,
 * parses the text back with ToMessage and compares head, operation, port, data or error factor.
 * The error-frame cases start from text alone, covering the three error heads.
 */
using System;
using System.Collections.Generic;
using MECF.Framework.Common.Equipment;
using Virgo_DCommon;
using Virgo_DRT.Device.YASKAWA;
using Xunit;

namespace Virgo_DRT.Tests
{
    // The YASKAWA message layer: what EfemMessage writes, Extension.ToMessage reads back.
    public class EfemMessageTests
    {
        [Fact]
        public void EveryCommandParsesBackToItsOperationAndPort()
        {
            // Every EfemOperation value is tried with parameter P2, and each must parse back to
            // LoadPort2, so the port comes from that parameter.
            foreach (EfemOperation operation in Enum.GetValues(typeof(EfemOperation)))
            {
                var sent = new EfemMessage { Head = EfemMessage.MsgHead.MOV, Operation = operation, Parameters = new List<string> { "P2" } };

                EfemMessage received = sent.ToString().ToMessage();

                Assert.Equal(EfemMessage.MsgHead.MOV, received.Head);
                Assert.Equal(operation, received.Operation);
                Assert.Equal(ModuleName.LoadPort2, received.Port);
            }
        }

        [Fact]
        public void MappingDataTravelsAsParameter()
        {
            var sent = new EfemMessage { Head = EfemMessage.MsgHead.INF, Operation = EfemOperation.MAPDT, Parameters = new List<string> { "P1", "0110" } };

            EfemMessage received = sent.ToString().ToMessage();

            // The text form is the head, a colon, the operation and the slash-separated
            // parameters, closed by a semicolon.
            Assert.Equal("INF:MAPDT/P1/0110;", sent.ToString());
            Assert.Equal(EfemOperation.MAPDT, received.Operation);
            Assert.Equal(ModuleName.LoadPort1, received.Port);
            // The port parameter is consumed as Port, leaving only the map string in Data.
            Assert.Equal(new[] { "0110" }, received.Data);
        }

        /// <summary>
        /// The factor sits in different places: for NAK it comes before the '|', for CAN and ABS it
        /// is the first field after it.
        /// </summary>
        [Theory]
        [InlineData("NAK:MSG|MOV:ORGSH/P1;", EfemMessage.MsgHead.NAK, "MSG")]
        [InlineData("CAN:ORGSH/P1|NOREAD;", EfemMessage.MsgHead.CAN, "NOREAD")]
        [InlineData("ABS:ORGSH/P1|ERROR/SYSTEM_FF10/0001;", EfemMessage.MsgHead.ABS, "ERROR")]
        public void ErrorFrameGivesItsFactor(string frame, EfemMessage.MsgHead head, string factor)
        {
            EfemMessage received = frame.ToMessage();

            Assert.Equal(head, received.Head);
            Assert.Equal(factor, received.Factor);
        }
    }
}
