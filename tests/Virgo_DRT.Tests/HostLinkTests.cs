using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Aitex.Core.RT.DataCenter;
using Aitex.Core.RT.OperationCenter;
using Aitex.Core.Util;
using Virgo_DRT.HostWrapper;
using Xunit;
using static Virgo_DRT.Tests.ProgramFixture;

namespace Virgo_DRT.Tests
{
    // The SECS/GEM host link as ToolLoader starts it: the test plays the factory host on the loopback port of
    // Config/ClusterGemModel.xml (one message per line, see stubs/FabConnect/GEMController.cs).
    [Collection("Program")]
    public class HostLinkTests
    {
        private readonly ProgramFixture _fixture;

        public HostLinkTests(ProgramFixture fixture)
        {
            _fixture = fixture;
        }

        private sealed class Host : IDisposable
        {
            /// <summary>
            /// The connection is made in the field initialiser, so constructing a Host fails at
            /// once if nothing is listening.
            /// </summary>
            private readonly TcpClient _client = new TcpClient("127.0.0.1", 5000);
            private readonly StreamWriter _writer;
            private readonly List<string> _lines = new List<string>();

            public Host()
            {
                // AutoFlush makes each WriteLine go out immediately, ended by "\n" as the line
                // protocol expects.
                _writer = new StreamWriter(_client.GetStream()) { AutoFlush = true, NewLine = "\n" };
                StreamReader reader = new StreamReader(_client.GetStream());
                // The reader thread is a background thread, so it cannot keep the process alive.
                // It ends when ReadLine returns null, or when it throws after Dispose closes the
                // socket, and that exception is swallowed.
                new Thread(() =>
                {
                    try
                    {
                        string line;
                        while ((line = reader.ReadLine()) != null)
                            lock (_lines)
                            {
                                _lines.Add(line);
                                // Wakes any Next waiting on the list, so it can search again.
                                Monitor.PulseAll(_lines);
                            }
                    }
                    catch (Exception)
                    {
                    }
                }) { IsBackground = true }.Start();
            }

            /// <summary>Takes the first line received that starts with prefix; null if none comes within ms.</summary>
            public string Next(string prefix, int ms = 3000)
            {
                DateTime deadline = DateTime.UtcNow.AddMilliseconds(ms);
                lock (_lines)
                {
                    while (true)
                    {
                        // The prefix must be followed by a space, so asking for "S2F4" does not
                        // take an "S2F42 ..." line.
                        int i = _lines.FindIndex(l => l.StartsWith(prefix + " "));
                        if (i >= 0)
                        {
                            string line = _lines[i];
                            // The line is removed, so a later call with the same prefix waits for
                            // a fresh one.
                            _lines.RemoveAt(i);
                            return line;
                        }
                        // Time left is recomputed each pass, because Wait also returns when lines
                        // that do not match arrive; with ms of 0 the call returns null at once
                        // unless the line is already there.
                        int left = (int)(deadline - DateTime.UtcNow).TotalMilliseconds;
                        if (left <= 0)
                            return null;
                        Monitor.Wait(_lines, left);
                    }
                }
            }

            /// <summary>Sends a primary message and returns its reply (function + 1).</summary>
            public string Ask(string line)
            {
                _writer.WriteLine(line);
                Match m = Regex.Match(line, @"^S(\d+)F(\d+)");
                // The reply has function plus one: "S2F41 ..." waits for a line starting "S2F42 ".
                // The line must start with S<n>F<n>, or int.Parse throws.
                return Next($"S{m.Groups[1].Value}F{int.Parse(m.Groups[2].Value) + 1}");
            }

            public void Dispose()
            {
                // Closing the socket ends the reader thread's ReadLine.
                _client.Close();
            }
        }

        private static void Fa(string command)
        {
            // The command name is the FACommand argument; the refusal reason is discarded.
            Assert.True(OP.DoOperation("FACommand", out _, 0, command));
        }

        private static string Poll(string key)
        {
            // ToString lets enum states be compared as strings, and gives null when the key has no
            // value.
            return DATA.Poll(key)?.ToString();
        }

        /// <summary>Known state: enabled, this host connected, online remote, no event or alarm enabled.</summary>
        private static Host Connect()
        {
            // FA is enabled before the host connects. Events and alarms are then disabled, so
            // enables left by earlier tests cannot send unasked messages.
            Fa("FAEnable");
            Host host = new Host();
            Assert.Equal("S2F38 ERACK=0", host.Ask("S2F37 DISABLE ALL"));
            Assert.Equal("S5F4 ACKC5=0", host.Ask("S5F3 DISABLE ALL"));
            Fa("FAOnline");
            Fa("FARemote");
            // Both states are read at once with no wait, so the FA commands must already have
            // taken effect when they return.
            Assert.Equal("Communicating", Poll("System.Fa.CommunicationStatus"));
            Assert.Equal("OnLineRemote", Poll("System.Fa.ControlStatus"));
            return host;
        }

        [Fact]
        public void FaCommandsChangeTheGemStates()
        {
            using Host host = Connect();

            Fa("FAOffline");
            Assert.Equal("EquipmentOffLine", Poll("System.Fa.ControlStatus"));
            Fa("FALocal");
            Assert.Equal("Local", Poll("System.Fa.ControlSubStatus"));
            Fa("FARemote");
            Assert.Equal("Remote", Poll("System.Fa.ControlSubStatus"));
            // the operator's local control holds once online
            Fa("FALocal");
            Fa("FAOnline");
            Assert.Equal("OnLineLocal", Poll("System.Fa.ControlStatus"));
            Assert.Equal("Local", Poll("System.Fa.ControlSubStatus"));

            Fa("FAEnableSpooling");
            // The spooling flag may change later than the command returns, so it is polled with
            // WaitFor.
            Assert.True(WaitFor(() => (bool)DATA.Poll("System.Fa.IsSpoolingEnable")));
            Fa("FADisableSpooling");
            Assert.True(WaitFor(() => !(bool)DATA.Poll("System.Fa.IsSpoolingEnable")));

            Fa("FADisable");
            Assert.Equal("Disabled", Poll("System.Fa.CommunicationStatus"));
            Fa("FAEnable");
            Assert.Equal("Communicating", Poll("System.Fa.CommunicationStatus"));
        }

        [Fact]
        public void HostCommandScanSlotIsAcceptedAndAMalformedOneRefused()
        {
            using Host host = Connect();

            // ScanSlot is accepted with PORT_ID and refused with HCACK=3 when SLOT is given
            // instead.
            Assert.Equal("S2F42 HCACK=0", host.Ask("S2F41 ScanSlot PORT_ID=1"));
            Assert.Equal("S2F42 HCACK=3 CPVALUE=ScanSlot Command Format Not Correct", host.Ask("S2F41 ScanSlot SLOT=1"));
        }

        [Fact]
        public void EnhancedCommandsPpSelectAndStartTransferInOrderOnly()
        {
            using Host host = Connect();
            // Thirteen parameters in the order START-TRANSFER accepts.
            string[] cps = { "TRANS_MODE=1", "CAR_ID=C1", "LOT_ID=L1", "SRC_PORT_ID=1", "WAF_CNT=1", "EXIST_FLAG=1", "WAFER_ID=W1",
                "LASERMARK1=M1", "LASERMARK2=M2", "TRANS_FLAG=1", "DEST_PORT_ID=2", "DEST_SLOT_NO=1", "DEST_PORT_CTGRY=0" };

            // PP-SELECT is accepted again with a different recipe.
            Assert.Equal("S2F50 HCACK=0", host.Ask("S2F49 1 LP1 PP-SELECT RECIPE_ID=HostRecipe"));
            Assert.Equal("S2F50 HCACK=0", host.Ask("S2F49 1 LP1 PP-SELECT RECIPE_ID=Sample"));
            Assert.Equal("S2F50 HCACK=0", host.Ask("S2F49 1 LP1 START-TRANSFER " + string.Join(" ", cps)));
            (cps[1], cps[2]) = (cps[2], cps[1]);
            Assert.Equal("S2F50 HCACK=3 CPVALUE=START-TRANSFER Command Format Not Correct",
                host.Ask("S2F49 1 LP1 START-TRANSFER " + string.Join(" ", cps)));
        }

        [Fact]
        public void StatusVariableFollowsData()
        {
            using Host host = Connect();
            // The pressure register's value is saved and restored in finally, so later tests see
            // it unchanged.
            float before = _fixture.Sim.PMA.Plc.GetReal("D2000");
            try
            {
                _fixture.Sim.PMA.Plc.SetReal("D2000", 123.5f);
                // WaitFor repeats the S1F3 query until the new value has reached DATA; each Ask
                // itself waits up to 3 s for its reply.
                Assert.True(WaitFor(() => host.Ask("S1F3 PMA.PressureGauge.Value") == "S1F4 PMA.PressureGauge.Value=123.5"));
            }
            finally
            {
                _fixture.Sim.PMA.Plc.SetReal("D2000", before);
            }
        }

        [Fact]
        public void EventsAndAlarmsReachTheHostOnlyWhenEnabled()
        {
            using Host host = Connect();
            FaManager fa = Singleton<FaManager>.Instance;

            // Connect disabled every event and alarm, so neither of these notifications may reach
            // the host.
            fa.NotifyEvent("PROCESS_START_INQUIRY", new Dictionary<string, string> { { "CAR_ID", "C1" } });
            fa.NotifyAlarm("PMA_ALARM", null);
            Assert.Null(host.Next("S6F11", 1000));
            // The second check waits 0 ms, since the first already waited a second.
            Assert.Null(host.Next("S5F1", 0));

            Assert.Equal("S2F38 ERACK=0", host.Ask("S2F37 ENABLE PROCESS_START_INQUIRY"));
            Assert.Equal("S5F4 ACKC5=0", host.Ask("S5F3 ENABLE PMA_ALARM"));
            fa.NotifyEvent("PROCESS_START_INQUIRY", new Dictionary<string, string> { { "CAR_ID", "C2" }, { "PORT_ID", "1" } });
            fa.NotifyAlarm("PMA_ALARM", null);
            // The report lists every variable of the event in a fixed order; those not given,
            // EVENT_NAME, LOT_ID and SLOT_MAP, go out empty.
            Assert.Equal("S6F11 PROCESS_START_INQUIRY EVENT_NAME= CAR_ID=C2 LOT_ID= PORT_ID=1 SLOT_MAP=", host.Next("S6F11"));
            Assert.Equal("S5F1 SET PMA_ALARM", host.Next("S5F1"));
        }
    }
}
