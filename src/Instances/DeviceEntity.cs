/*
 * Binds the generic device entity base to this program's DeviceManager type.
 */
using Aitex.Core.RT.Device;
using Aitex.Core.RT.Fsm;
using MECF.Framework.Common.Equipment;

namespace Virgo_DRT.Instances
{
    public class DeviceEntity : DeviceEntityT<DeviceManager>
    {
    }
}
