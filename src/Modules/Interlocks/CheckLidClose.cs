/*
 * Interlock check that refuses an operation while the chamber cover sensor reads not closed; the
 * sensor is looked up once, at construction, under the module name from system config.
 */
using Aitex.Core.RT.Device;
using Aitex.Core.RT.Device.Unit;
using Aitex.Core.RT.SCCore;
using MECF.Framework.Common.OperationCenter;


namespace Virgo_DRT.Modules.Interlocks
{
    internal class CheckLidClose : IInterlockChecker
    {

        public CheckLidClose()
        {
            string module = SC.GetStringValue("System.ModuleName");
            _sensorChamberCover = DEVICE.GetDevice<IoSensor>($"{module}.SensorChamberCoverClosed");
        }

        private IoSensor _sensorChamberCover; 

        /// <summary>
        /// args are ignored; the answer rests only on the sensor value.
        /// </summary>
        public bool CanDo(out string reason, object[] args)
        {
            if (! _sensorChamberCover.Value)
            {
                reason = "Chamber cover not closed";
                return false;
            }
            reason = string.Empty;
            return true;
        }
    }
}
