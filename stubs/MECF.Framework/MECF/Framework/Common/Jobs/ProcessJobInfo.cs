// Stands in for the vendor framework's ProcessJobInfo (MECF.Framework.Common.Jobs): the wafers of a control job that run one sequence.
using System;
using System.Collections.Generic;
using Aitex.Core.RT.Log;
using MECF.Framework.Common.Equipment;

namespace MECF.Framework.Common.Jobs
{
    public class ProcessJobInfo
    {
        /// <summary>Renewed for each cycle of a cycle run; the database rows of the job are keyed by it.</summary>
        public Guid InnerId { get; set; } = Guid.NewGuid();

        public string Name { get; set; }

        public string ControlJobName { get; set; }

        public SequenceInfo Sequence { get; set; }

        /// <summary>The job's wafers by their place in the carrier (module, slot).</summary>
        public List<Tuple<ModuleName, int>> SlotWafers { get; set; } = new List<Tuple<ModuleName, int>>();

        public EnumProcessJobState State { get; private set; }

        public void SetState(EnumProcessJobState state)
        {
            LOG.Info($"Process job {Name}: {State} -> {state}");
            State = state;
        }
    }
}
