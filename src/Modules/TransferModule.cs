/*
 * Holds one scheduler for each station handled here: the EFEM robot, two load ports, two aligners
 * and two process chambers, all created with the instance. GetModule converts a name with
 * ModuleHelper.Converter and returns the matching scheduler. Because it is protected, derived
 * classes can look stations up by name.
 */
using System;
using MECF.Framework.Common.Equipment;
using Aitex.Core.RT.SCCore;
using Aitex.Core.Util;
using System.Timers;
using Virgo_DRT.Scheduler;
using MECF.Framework.Common.Schedulers;
using Virgo_DRT.Modules.PMs;
using MECF.Framework.Common.SubstrateTrackings;
using Aitex.Core.Common;
using Virgo_DRT.Modules.Schedulers;
using MECF.Framework.Common;
using Aitex.Core.RT.IOCore;

namespace Virgo_DRT.Modules
{
    public class TransferModule
    {
        protected SchedulerEfemRobot _efemRobot = new SchedulerEfemRobot();

        /// <summary>
        /// The load port and aligner schedulers capture RouteManager's EFEM entity in their
        /// constructors. That happens while this field is initialised, so the entity present at
        /// that moment is the one they keep.
        /// </summary>
        protected SchedulerLoadPort _lp1 = new SchedulerLoadPort(ModuleName.LoadPort1);
        protected SchedulerLoadPort _lp2 = new SchedulerLoadPort(ModuleName.LoadPort2);

        protected SchedulerAligner _buffer1 = new SchedulerAligner(ModuleName.Aligner1);
        protected SchedulerAligner _buffer2 = new SchedulerAligner(ModuleName.Aligner2);

        protected SchedulerPM _pma = new SchedulerPM(ModuleName.PMA);

        protected SchedulerPM _pmb = new SchedulerPM(ModuleName.PMB);

        public TransferModule()
        {

        }

        /// <summary>
        /// For example, "PMA" converts to ModuleName.PMA and returns _pma.
        /// </summary>
        protected SchedulerModule GetModule(string name)
        {
            ModuleName module = ModuleHelper.Converter(name);
            switch (module)
            {
                case ModuleName.LoadPort1:
                    return _lp1;

                case ModuleName.LoadPort2:
                    return _lp2;

                case ModuleName.Aligner1:
                    return _buffer1;

                case ModuleName.Aligner2:
                    return _buffer2;
                case ModuleName.EFEM:
                    return _efemRobot;

                case ModuleName.PMA:
                    return _pma;

                case ModuleName.PMB:
                    return _pmb;

                // Any other module, including one that converts but has no field here, returns
                // null, so callers must handle null.
                default:
                    return null;
            }
        }
    }
}
