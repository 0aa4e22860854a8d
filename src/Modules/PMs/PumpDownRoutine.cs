/*
 * Pumps the chamber down to a base pressure. Start proceeds only when the lid and slit door checks
 * report RUN; it then closes the valves and reads the base pressure (a single argument or
 * configuration), the pump time limit and the valve delay. Monitor runs the steps in order:
 * foreline pressure, open soft pump, throttle valve full open, delay, open fast pump, close soft
 * pump, ATM and VAC signal checks, then chamber pressure within the time limit. A
 * RoutineBreakException returns RUN, so Monitor is called again until End is reached, and failures
 * stop the routine and return FAIL.
 */
using Virgo_DRT.Devices;
using Aitex.Core.RT.Log;
using Aitex.Core.RT.Routine;
using Aitex.Core.RT.SCCore;
using Aitex.Core.RT.Event;
using System;
using Aitex.Core.RT.Device;
using Aitex.Core.Util;
using Aitex.Core.RT.OperationCenter;

namespace Virgo_DRT.Modules.PMs
{
    internal class PumpDownRoutine : PMRoutineBase, IRoutine
    {
        /// <summary>
        /// Numeric ids passed to the base-class step helpers in Monitor.
        /// </summary>
        private enum PumpSequence
        {
			kCheckLidSignal,
            kCheckSlitDoor,
            kCheckDryPumpStatus,
            kCloseValves,
            kOpenPumpingValve,  
            kDelay,
            kCheckVAC,
            kCheckForelinePressure,
            kCheckThrottleValveStatus,
            kCheckATM,
            kOpenSoftPumpValve,
            kCloseSoftPumpValve,
            kFastPumpValve,
            kCloseFastPumpValve,
            kCheckChamberPressure,
            kCheckVACSignal,
            kEnd
        }

        private int _basePressure;

        private readonly uint FORELINE_TARGET = 500;

        private int _pumpValveDelay;

        private double _pumpTimeLimit;

        public PumpDownRoutine(JetPM chamber)
            : base(chamber)
        {
            Name = "PumpDown";
            bUINotify = true;
        }

        public void Terminate()
        {
        }


        public Result Start( params object[] objs)
        {
            if(CheckLid() == Result.RUN && CheckSlitDoor() == Result.RUN)
            {
				Reset();                                
                //chamber valve close
                _chamber.CloseValves();
                // A single argument overrides the configured base pressure and is converted with
                // Convert.ToInt32.
                _basePressure = objs.Length == 1 ? Convert.ToInt32(objs[0]) : SC.GetValue<int>(Module+".Pump.PumpBasePressure");
                _pumpTimeLimit = SC.GetValue<double>(Module + ".Pump.PumpTimeLimit");
                _pumpValveDelay = SC.GetValue<int>(Module + ".Pump.PumpValveDelay");
                Notify("开始");
                return Result.RUN;
            }	
            else
            {
                return Result.FAIL;
            }
        }


        public Result Monitor()
        {
  
            
            try
            {                                  
                // Each helper receives its step id; the calls run in this order on every Monitor
                // call.
                CheckForeline((int)PumpSequence.kCheckForelinePressure, FORELINE_TARGET, 15);
				
                OpenValve((int)PumpSequence.kOpenSoftPumpValve, ValveType.SOFT_PUMP, true);
                CheckThrottleValveFullOpen((int)PumpSequence.kCheckThrottleValveStatus);
                TimeDelay((int)PumpSequence.kDelay, _pumpValveDelay);
                OpenValve((int)PumpSequence.kFastPumpValve, ValveType.FAST_PUMP, true);
                OpenValve((int)PumpSequence.kCloseSoftPumpValve, ValveType.SOFT_PUMP, false);

                //ATM1 Vlv 有信号时报警
                CheckATM2((int)PumpSequence.kCheckATM, false, 30);
                CheckVAC((int)PumpSequence.kCheckVACSignal, 90);
                CheckPressure((int)PumpSequence.kCheckChamberPressure, _basePressure, false, (int)_pumpTimeLimit);                               
                End((int)PumpSequence.kEnd);
                    
            }
            catch (RoutineBreakException)
            {
                return Result.RUN;
            }
            catch (RoutineFaildException)
            {
                // A routine failure stops the routine with a notice and returns FAIL.
                Stop("出错");
                return Result.FAIL;
            }
            catch (Exception ex)
            {
                Stop(ex.Message);
                return Result.FAIL;
            }

            // Reached only after End completes without an exception.
            Notify("结束");
            return Result.DONE;

        }

        public override void Abort()
        {
            // Aborting closes the chamber valves.
            _chamber.CloseValves();
        }
    }
}
