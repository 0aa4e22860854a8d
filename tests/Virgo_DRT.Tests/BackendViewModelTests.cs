extern alias sim;
using System.Linq;
using Aitex.Core.RT.Event;
using Aitex.Core.RT.IOCore;
using Aitex.Core.RT.OperationCenter;
using MECF.Framework.Common.IOCore;
using sim::Simulator;
using Virgo_DRT.Backends;
using Xunit;
using static Virgo_DRT.Tests.ProgramFixture;

namespace Virgo_DRT.Tests
{
    // What the FSM and IO backend views show: their view models polling the started program's DATA and IO on their timers.
    [Collection("Program")]
    public class BackendViewModelTests
    {
        private readonly PmSim _sim;

        public BackendViewModelTests(ProgramFixture fixture)
        {
            _sim = fixture.Sim.PMA;
        }

        [Fact]
        public void FsmViewModelShowsPmaStateChanges()
        {
            FsmViewModel vm = new FsmViewModel();
            int changes = 0;
            // Only PMAState notifications are counted, so the final check needs at least the
            // change into Error and the change out of it.
            vm.PropertyChanged += (sender, e) => changes += e.PropertyName == nameof(FsmViewModel.PMAState) ? 1 : 0;
            vm.EnableTimer(true);
            try
            {
                // An alarm from PMA puts it in Error (RouteManager forwards it); PMA.reset takes it on to Idle.
                EV.PostAlarmLog("PMA", "Backend view test alarm");
                Assert.True(WaitFor(() => vm.PMAState == "Error"));
                Assert.True(OP.DoOperation("PMA.reset", out _, 0));
                Assert.True(WaitFor(() => vm.PMAState == "Idle" && vm.PMAPrevState == "Error"));
                Assert.True(changes >= 2);
            }
            finally
            {
                vm.EnableTimer(false);
            }
        }

        [Fact]
        public void IoMonitorViewModelShowsPlcInputAndJobOutput()
        {
            IOMonitorViewModel vm = new IOMonitorViewModel();
            // Single throws if the name is missing from the first IoList group or appears twice,
            // failing the test before any waiting.
            NotifiableIoItem atm = vm.IoList[0].DiItemList.Single(i => i.Name == "PMA.DI_ATM_Switch");
            NotifiableIoItem pumpStart = vm.IoList[0].DoItemList.Single(i => i.Name == "PMA.DO_DryPump_Start");
            // The ATM input, the dry pump running input (W20.14) and the start output are all
            // cleared first, so the opening wait starts from a known all-off state.
            _sim.Plc.SetBit("W20.01", false);
            _sim.Plc.SetBit("W20.14", false);
            IO.DO["PMA.DO_DryPump_Start"].Value = false;
            vm.EnableTimer(true);
            try
            {
                Assert.True(WaitFor(() => !atm.BoolValue && !pumpStart.BoolValue && !IO.DI["PMA.DI_DryPump_Running"].Value));
                _sim.Plc.SetBit("W20.01", true);
                Assert.True(WaitFor(() => atm.BoolValue));
                // The output is reached through the pump's operation, so pumpStart shows what the
                // job wrote rather than a value set here.
                Assert.True(OP.DoOperation("PMA.PumpDryPump.Start", out _, 0));
                Assert.True(WaitFor(() => pumpStart.BoolValue));
            }
            finally
            {
                vm.EnableTimer(false);
                // Undoes this test's ATM bit and start output for the tests that follow.
                _sim.Plc.SetBit("W20.01", false);
                IO.DO["PMA.DO_DryPump_Start"].Value = false;
            }
        }
    }
}
