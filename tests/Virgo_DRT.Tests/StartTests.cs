using Aitex.Core.RT.DataCenter;
using Aitex.Core.RT.Event;
using Xunit;
using static Virgo_DRT.Tests.ProgramFixture;

namespace Virgo_DRT.Tests
{
    // The start: ToolLoader.Initialize() against the stand-ins and PostgreSQL. The states right after the start
    // are read from what the start itself recorded (data_collection), since later jobs move the modules on.
    [Collection("Program")]
    public class StartTests
    {
        private readonly ProgramFixture _fixture;

        public StartTests(ProgramFixture fixture)
        {
            _fixture = fixture;
        }

        private string FirstRecorded(string key)
        {
            string value = null;
            // Polls until a row since the start holds the key. Because of ORDER BY time LIMIT 1,
            // this returns the value recorded first, not the current one. data->> yields text, so
            // every value comes back as a string.
            WaitFor(() => (value = (string)Scalar("SELECT data->>$1 FROM data_collection WHERE time >= $2 AND data ? $1 ORDER BY time LIMIT 1",
                key, _fixture.StartTime)) != null);
            return value;
        }

        [Fact]
        public void ProgramStartsReportsUnlicensedAndRecords()
        {
            Assert.Equal("Init", FirstRecorded("Rt.Status"));
            Assert.Equal("Init", FirstRecorded("PMA.FsmState"));
            Assert.Equal("Init", FirstRecorded("LP1.FsmState"));
            // the EFEM link is Unknown until the stand-in's version reply
            Assert.True(WaitFor(() => (long)Scalar("SELECT count(*) FROM data_collection WHERE time >= $1 AND data->>'EFEM.FsmState' = 'Init'",
                _fixture.StartTime) > 0));

            // The recorded value is the text "false"; the live value polled below is a bool.
            Assert.Equal("false", FirstRecorded("System.License.IsLicensed"));
            Assert.False((bool)DATA.Poll("System.License.IsLicensed"));
            Assert.Contains(EV.GetAlarmEvent(), e => e.Source == "System" && e.Description.Contains("unlicensed"));
        }
    }
}
