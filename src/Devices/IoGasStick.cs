/*
 * Links one downstream valve to one mass flow controller so that both move together on a single
 * flow setpoint. The constructor builds both child devices from named sub-nodes of the
 * configuration element. Initialize publishes an operation under the module and controller name
 * that parses a text setpoint and calls Flow. Flow opens the valve before ramping for a nonzero
 * flow and closes it for a near-zero one. Monitor and Stop pass straight through to the two
 * children.
 */
using Aitex.Core.RT.Device;
using Aitex.Core.RT.Device.Unit;
using Aitex.Core.RT.IOCore;
using Aitex.Core.RT.OperationCenter;
using System;
using System.Xml;
using Virgo_DRT.Devices.IODevices;

namespace Virgo_DRT.Devices
{
    class IoGasStick : BaseDevice, IDevice
    {
        readonly Aitex.Core.RT.Device.Unit.IoValve _DownValve;
      
        readonly MfcBase1 _mfc;
        #region Public Interface

        public double FlowSP
        {
            get
            {
                return _mfc.SetPoint;
            }
        }

        public bool IsOutOfRange
        {
            get
            {             
               return _mfc.IsOutOfTolerance;               
            }
        }
        #endregion
        public IoGasStick(string module, XmlElement node, string ioModule = "")
        {
            Module = module;
            Name = node.GetAttribute("id");
            Display = node.GetAttribute("display");
            DeviceID = node.GetAttribute("schematicId");


            _DownValve = BaseDevice.ParseDeviceNode<IoValve>(Module, "downvalve", node);        
            _mfc = BaseDevice.ParseDeviceNode<MfcBase1>(Module, "mfc", node);
        }

        #region IDevice

        public bool Initialize()
        {
            // The method group resolves to the private overload taking reason, time and
            // parameters, so remote callers reach Flow through string parsing.
            OP.Subscribe(Module + "." + _mfc.Name, Flow);
            return true;
        }

        public void Flow(double setpoint)
        { 
            string reason;

            // Any setpoint of 0.01 or more counts as flow. If the valve refuses to open, the
            // controller is not ramped at all, so gas is never commanded against a closed valve.
            if (setpoint >= 0.01)
            {
                if (!_DownValve.TurnValve(true, out reason))
                    return;
            }
            else
            {
                // Closing is attempted without checking its result, so the ramp to the low
                // setpoint always follows.
                _DownValve.TurnValve(false, out reason);
            }
            _mfc.Ramp(setpoint, 1000);
        }

        public void Monitor()
        {
            _DownValve.Monitor();          
            _mfc.Monitor();
          
        }

        public void Terminate()
        {
            
        }

        public void Reset()
        {
        }

        #endregion
        public void Stop()
        {
            string reason;
            _DownValve.TurnValve(false, out reason);
            _mfc.Ramp(0, 1000);            

        }

        bool Flow(out string reason, int time, object[] para)
        {
            reason = "";
            // Expects the setpoint as a string in the first parameter, for example "25.5", and
            // always reports success.
            double setpoint = Convert.ToDouble((string)para[0]);
            Flow(setpoint);
            return true;
        }


    }
}
