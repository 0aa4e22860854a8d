// Stands in for the vendor framework's ControlJobInfo (MECF.Framework.Common.Jobs): one carrier's job, holding its process jobs by name.
using System;
using System.Collections.Generic;
using Aitex.Core.RT.Log;

namespace MECF.Framework.Common.Jobs
{
    public class ControlJobInfo
    {
        public Guid InnerId { get; } = Guid.NewGuid();

        public string Name { get; set; }

        /// <summary>The load port that holds the carrier.</summary>
        public string Module { get; set; }

        public EnumControlJobState State { get; private set; }

        public List<string> ProcessJobNameList { get; } = new List<string>();

        public void SetState(EnumControlJobState state)
        {
            LOG.Info($"Control job {Name}: {State} -> {state}");
            State = state;
        }
    }
}
