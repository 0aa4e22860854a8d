// Stands in for the vendor framework's substrate tracking (MECF.Framework.Common.SubstrateTrackings): the wafer in each slot of each module, and the carriers on the load ports.
using System;
using System.Collections.Generic;
using Aitex.Core.Common;
using Aitex.Core.RT.Log;
using Aitex.Core.Util;
using MECF.Framework.Common.Equipment;

namespace MECF.Framework.Common.SubstrateTrackings
{
    /// <summary>
    /// A module's slots exist once SubscribeLocation gave their count. GetWafer never returns null: an empty or
    /// unknown slot gives a WaferInfo with IsEmpty true. A wafer keeps its WaferInfo (origin, size, status) when moved.
    /// </summary>
    public class WaferManager : Singleton<WaferManager>
    {
        private readonly Dictionary<ModuleName, WaferInfo[]> _locations = new Dictionary<ModuleName, WaferInfo[]>();

        /// <summary>The table is ready once the manager exists; the modules subscribe their slots.</summary>
        public void Initialize()
        {
        }

        public void SubscribeLocation(ModuleName module, int slotCount)
        {
            lock (_locations)
            {
                if (_locations.ContainsKey(module))
                    return;
                WaferInfo[] slots = new WaferInfo[slotCount];
                for (int i = 0; i < slotCount; i++)
                    slots[i] = new WaferInfo();
                _locations[module] = slots;
            }
        }

        public bool IsWaferSlotLocationValid(ModuleName module, int slot)
        {
            lock (_locations)
                return _locations.TryGetValue(module, out WaferInfo[] slots) && slot >= 0 && slot < slots.Length;
        }

        public WaferInfo GetWafer(ModuleName module, int slot)
        {
            lock (_locations)
                return IsWaferSlotLocationValid(module, slot) ? _locations[module][slot] : new WaferInfo();
        }

        public WaferInfo[] GetWafers(ModuleName module)
        {
            lock (_locations)
                return _locations.TryGetValue(module, out WaferInfo[] slots) ? (WaferInfo[])slots.Clone() : new WaferInfo[0];
        }

        /// <summary>The wafers, wherever they are, bound to the process job of that name.</summary>
        public List<WaferInfo> GetWaferByProcessJob(string jobName)
        {
            List<WaferInfo> wafers = new List<WaferInfo>();
            lock (_locations)
            {
                foreach (WaferInfo[] slots in _locations.Values)
                    wafers.AddRange(Array.FindAll(slots, w => !w.IsEmpty && w.ProcessJob != null && w.ProcessJob.Name == jobName));
            }
            return wafers;
        }

        public bool CheckHasWafer(ModuleName module, int slot)
        {
            return !GetWafer(module, slot).IsEmpty;
        }

        public bool CheckHasWafer(string module, int slot)
        {
            return CheckHasWafer(ModuleHelper.Converter(module), slot);
        }

        public bool CheckNoWafer(ModuleName module, int slot)
        {
            return GetWafer(module, slot).IsEmpty;
        }

        public bool CheckWafer(ModuleName module, int slot, WaferStatus status)
        {
            WaferInfo wafer = GetWafer(module, slot);
            return !wafer.IsEmpty && wafer.Status == status;
        }

        /// <summary>A new wafer in an existing slot, its origin this slot (status Empty leaves the slot empty); null for an unknown slot.</summary>
        public WaferInfo CreateWafer(ModuleName module, int slot, WaferStatus status)
        {
            lock (_locations)
            {
                if (!IsWaferSlotLocationValid(module, slot))
                    return null;
                WaferInfo wafer = new WaferInfo
                {
                    IsEmpty = status == WaferStatus.Empty,
                    InnerId = Guid.NewGuid(),
                    Status = status,
                    OriginStation = (int)module,
                    OriginSlot = slot,
                };
                _locations[module][slot] = wafer;
                return wafer;
            }
        }

        /// <summary>Empties count slots from slot on.</summary>
        public void DeleteWafer(ModuleName module, int slot, int count)
        {
            lock (_locations)
            {
                for (int i = slot; i < slot + count; i++)
                {
                    if (IsWaferSlotLocationValid(module, i))
                        _locations[module][i] = new WaferInfo();
                }
            }
        }

        public void UpdateWaferSize(ModuleName module, int slot, WaferSize size)
        {
            GetWafer(module, slot).Size = size;
        }

        public void UpdateWaferProcessStatus(ModuleName module, int slot, EnumWaferProcessStatus status)
        {
            GetWafer(module, slot).ProcessState = status;
        }

        /// <summary>Moves the wafer record; nothing moves when the source is empty or either slot is unknown.</summary>
        public void WaferMoved(ModuleName moduleFrom, int slotFrom, ModuleName moduleTo, int slotTo)
        {
            lock (_locations)
            {
                if (!IsWaferSlotLocationValid(moduleTo, slotTo) || !CheckHasWafer(moduleFrom, slotFrom))
                {
                    LOG.Error($"Wafer move {moduleFrom}.{slotFrom + 1} to {moduleTo}.{slotTo + 1} not recorded: no wafer or no such slot");
                    return;
                }
                _locations[moduleTo][slotTo] = _locations[moduleFrom][slotFrom];
                _locations[moduleFrom][slotFrom] = new WaferInfo();
            }
        }
    }

    public class CarrierInfo
    {
        public Guid InnerId { get; set; } = Guid.NewGuid();
    }

    /// <summary>The carrier at each load port, by the port's name.</summary>
    public class CarrierManager : Singleton<CarrierManager>
    {
        private readonly Dictionary<string, CarrierInfo[]> _locations = new Dictionary<string, CarrierInfo[]>();

        public void SubscribeLocation(string module, int count)
        {
            lock (_locations)
            {
                if (_locations.ContainsKey(module))
                    return;
                CarrierInfo[] carriers = new CarrierInfo[count];
                for (int i = 0; i < count; i++)
                    carriers[i] = new CarrierInfo();
                _locations[module] = carriers;
            }
        }

        public CarrierInfo GetCarrier(string module, int slot = 0)
        {
            lock (_locations)
                return _locations.TryGetValue(module, out CarrierInfo[] carriers) && slot < carriers.Length ? carriers[slot] : new CarrierInfo();
        }
    }
}
