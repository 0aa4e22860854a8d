/*
 * Keeps an in-memory on/off state for six signal-tower outputs, five lamps and a buzzer, and
 * publishes it through a subscribed data item that is rebuilt from that state on each read.
 * Callers change one entry at a time through ChangeLightStatus.
 */
using System;
using System.Collections.Generic;
using Aitex.Core.RT.DataCenter;
using Aitex.Core.RT.IOCore;
using Aitex.Core.Util;
using MECF.Framework.Common.Equipment;

namespace Virgo_DRT.Device.YASKAWA
{
    sealed class SignalTower
    {
        /// <summary>
        /// Only the keys seeded in the constructor ever exist, since no code adds entries later.
        /// </summary>
        readonly Dictionary<LightType, LightStatus> _lights = new Dictionary<LightType, LightStatus>(5);

        public SignalTower()
        {
            _lights.Add(LightType.RED, LightStatus.OFF);
            _lights.Add(LightType.YELLOW, LightStatus.OFF);
            _lights.Add(LightType.BLUE, LightStatus.OFF);
            _lights.Add(LightType.GREEN, LightStatus.OFF);
            _lights.Add(LightType.WHITE, LightStatus.OFF);
            _lights.Add(LightType.BUZZER1, LightStatus.OFF);

            // The lambda reads the dictionary on every call, so after ChangeLightStatus(GREEN, ON)
            // the next snapshot has IsGreenLightOn true.
            DATA.Subscribe(string.Format("{0}.SignalTower", ModuleName.System), () =>
            {
                return new Aitex.Core.Common.DeviceData.AITSignalTowerData
                {
                    IsGreenLightOn = _lights[LightType.GREEN] == LightStatus.ON,
                    IsRedLightOn = _lights[LightType.RED] == LightStatus.ON,
                    IsYellowLightOn = _lights[LightType.YELLOW] == LightStatus.ON,
                    IsWhiteLightOn = _lights[LightType.WHITE] == LightStatus.ON,
                    IsBlueLightOn = _lights[LightType.BLUE] == LightStatus.ON,
                    IsBuzzerOn = _lights[LightType.BUZZER1] == LightStatus.ON
                };
            }, SubscriptionAttribute.FLAG.SaveDB);
        }

        public void ChangeLightStatus(LightType light, LightStatus st)
        {
            // Any light type outside the six seeded keys is rejected rather than added.
            if (!_lights.ContainsKey(light))
                throw new ApplicationException(string.Format("NO {0} configured", light));

            _lights[light] = st;
        }
    }
}
