/*
 * Tracks one load port's cassette, mapping and wafer-size state and forwards Home and Map requests
 * to the shared EfemBase action queue. Parsed MAPDT and SYSTEM replies arrive through HandleEvent:
 * mapping data creates one wafer record per slot, and SYSTEM status bits update wafer size,
 * cassette presence and protrusion. HasCassette and IsMapped persist between events, so the log
 * entries and the wafer deletion happen only when presence changes.
 */
using System;
using System.Collections;
using Aitex.Core.Common;
using Aitex.Core.RT.Device;
using Aitex.Core.RT.IOCore;
using Aitex.Core.RT.OperationCenter;
using Aitex.Core.RT.SCCore;
using Aitex.Core.Util;
using Virgo_DCommon;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.SubstrateTrackings;
using Aitex.Core.RT.Event;
using Aitex.Core.Common.DeviceData;
using Aitex.Sorter.Common;

namespace Virgo_DRT.Device.YASKAWA
{
    sealed class Loadport : ILoadport
    {
        readonly EfemBase _efem;

        public OnlineFlag OnlineFlag { get; set; }
        public ModuleName Module { get; set; }
        public DeviceState Status { get; set; }
        public WaferSize WaferSize { get; set; }
        public WaferStatus[] WaferInfo { get; set; }
        public bool HasCassette {
            get; set;
        }
        public bool Protrusion {
            get; set;
        }
        public bool IsMapped { get; set; }
        public Loadport(ModuleName mod, EfemBase efem)
        {
            Module = mod;
            _efem = efem;
        }
        public void Home()
        {
            // Both commands only queue an action on the shared EfemBase; results come back later
            // through HandleEvent.
            _efem.AddAction(new HomeAllAction(_efem, Module));
        }

        public void Map()
        {
            _efem.AddAction(new MapAction(_efem, Module));
        }

        public void HandleEvent(EfemEventArgs eArg)
        {
            switch (eArg.CommandType)
            {
                case EfemOperation.MAPDT:
                    string src = eArg.DataList[0];
                    // Each character is one slot, index 0 first, and it must be a decimal digit or
                    // int.Parse throws. For example, "10" creates slot 0 with status 1 and slot 1
                    // with status 0.
                    for (byte i = 0; i < src.Length; i++)
                    {
                        WaferStatus state = (WaferStatus)int.Parse(src.Substring(i, 1));
                        WaferManager.Instance.CreateWafer(Module, i, state);
                        // Uses the WaferSize last set by a SYSTEM event.
                        WaferManager.Instance.UpdateWaferSize(Module, i, WaferSize);
                        if (state == WaferStatus.Exist)
                        {
                            // The log numbers slots from 1, while WaferManager uses the 0-based
                            // index i.
                            EV.PostInfoLog(Module.ToString(), string.Format("Found Wafer on Slot {0} {1}", i + 1, WaferSize));
                        }
                    }
                    IsMapped = true;
                    break;

                case EfemOperation.SYSTEM:
                    string port = eArg.DataList[0];

                    // ToModule throws on an unknown port token; modules that are not load ports,
                    // such as System, are ignored.
                    ModuleName mod = port.ToModule();
                    if (!ModuleHelper.IsLoadPort(mod))
                        return;

                    // Both fields are hexadecimal text, so "40" parses to 64.
                    int code1 = Convert.ToInt32(eArg.DataList[1], 16);
                    int code2 = Convert.ToInt32(eArg.DataList[2], 16);

                    BitArray c1 = new BitArray(new int[] { code1 });
                    // A BitArray built from an int puts the least significant bit at index 0. The
                    // size test checks bits 6, 7 and 8 in that order and takes the first clear
                    // one: 200 mm, 300 mm, 150 mm, otherwise Unknown. For example, code1 0x40 has
                    // bit 6 set and bit 7 clear, which gives WS300.
                    BitArray c2 = new BitArray(new int[] { code2 });

                    //下面从DATA，根据CODE解析信息
                    WaferSize = !c1[6] ? WaferSize.WS200 : !c1[7] ? WaferSize.WS300 : !c1[8] ? WaferSize.WS150 : WaferSize.Unknown;
                    bool c1gb = c1[0];//"Chuck1" OPEN?
                    bool c1gc = !c1[1];//"Chuck1" CLOSE ?
                    // Presence needs bit 0 set and bit 1 clear. Code1 0x1 qualifies, and because
                    // its bit 9 is clear it also reports protrusion.
                    bool cPresent = c1gb && c1gc;//"Chuck1" is wafer?
                    // Only a change of presence acts. Losing presence clears HasCassette and
                    // IsMapped and deletes the port's wafer records; gaining it only sets
                    // HasCassette and logs.
                    if (HasCassette)//检测到Cassette
                    {
                        if (!cPresent)//检测不到wafer
                        {
                            HasCassette = false;//改变是否检测到Cassette标识
                            IsMapped = false;
                            EV.PostInfoLog(mod.ToString(), "Cassette 拿走");
                            WaferManager.Instance.DeleteWafer(Module, 0, 25);
                        }
                    }
                    else//未检测到cassette
                    {
                        //chuck1检测到wafer
                        if (cPresent)
                        {
                            //改变是否检测到Cassette标识
                            HasCassette = true;
                            EV.PostInfoLog(mod.ToString(), string.Format("Cassette {0} 放好", WaferSize));
                        }
                    }
                    // Recomputed on every SYSTEM event, so the warning repeats for as long as bit
                    // 9 stays clear.
                    Protrusion = !c1[9];
                    if (Protrusion)
                    {
                        EV.PostWarningLog(Module.ToString(), "发现 wafer 突出");
                    }
                    break;
            }
        }

        public void SetOnline(bool online)
        {
            OnlineFlag = online ? OnlineFlag.Online : OnlineFlag.Offline;
        }
    }
}
