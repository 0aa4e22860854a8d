/*
 * Wraps an AdTec RF generator and match, built directly for the module, behind the plasma-control
 * interface. Its lifecycle methods do nothing, and the rest forward to the two devices.
 */
using Aitex.Core.Common.DeviceData;
using Aitex.Core.RT.Device;
using Aitex.Core.RT.SCCore;
using Aitex.Core.Util;
using MECF.Framework.Common.Device.Bases;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.OperationCenter;

namespace Virgo_DRT.Devices
{
	class PlasmaController : BaseDevice, IDevice, IPlasmaControl
	{
		private readonly RfPowerBase _Generator;
		private readonly RfMatchBase _Match;

        public float ReflectPower => _Generator.ReflectPower;
        public PlasmaController(ModuleName mod)
		{
			_Generator = new AdTecGenerator(mod);
			_Match = new AdTecMatch(mod);
		}

		public bool Initialize()
		{
			return true;
		}

		public void Monitor()
		{
		}

		public void Reset()
		{
		}

		/// <summary>
		/// Applies the same tune mode to both match channels.
		/// </summary>
		public void SetMatchWorkMode(EnumRfMatchTuneMode mode)
		{
			_Match.TuneMode1 = mode;
			_Match.TuneMode2 = mode;
		}

		/// <summary>
		/// Sets the tune positions of channel 1 and channel 2 to c1 and c2 respectively.
		/// </summary>
		public void SetPosition(byte c1, byte c2)
		{
			_Match.TunePosition1 = c1;
			_Match.TunePosition2 = c2;
		}

		public void SetPower(ushort val)
		{
			_Generator.SetPower(val);
		}

		public void Terminate()
		{
		}

		/// <summary>
		/// The empty string is overwritten by the generator's out value.
		/// </summary>
		public bool SetPowerOnOff(bool on, out string str)
		{
            str = "";
			return _Generator.SetPowerOnOff(on,out str);

		}
	}
}
