/*
 * Lists the commands an EFEM robot device accepts: homing all or one module, clearing errors, pick
 * and place, extend and retract, mapping, pin up, timed aligning by wafer size, and lamps.
 */
using Aitex.Core.Common;
using Aitex.Sorter.Common;
using MECF.Framework.Common.Equipment;

namespace Virgo_DRT.Device
{
    internal interface IEfem
    {
        void HomeAll();

        void Home(ModuleName mod);

        void ClearError();

        void Pick(MoveParam mp);

        void Place(MoveParam mp);

        void Extend(ExtendParam ep);

        void Retract(ExtendParam ep);

        void Map(ModuleName mod);

        void SetPinUp(ModuleName mod);

        void Align(ModuleName mod, float delayTime, WaferSize size);

        void SetLamp(LightType light, LightStatus status);
    }
}
