/*
 * Joins the FaHost link to the rest of the equipment by acting as its own IHostCallback.
 * Initialize loads the gem model from the config folder, registers the FACommand operation and the
 * Fa.* status data items, and subscribes the PROCESS_START_INQUIRY event. SVID values are read
 * from the data center by logical name, and each host command callback returns success with an
 * empty reason, so S2F41 ScanSlot and S2F49 PP-SELECT are answered with HCACK 0.
 */
using System;
using System.Collections.Generic;
using Aitex.Core.RT.DataCenter;
using Aitex.Core.RT.Log;
using Aitex.Core.RT.Event;
using Aitex.Core.RT.OperationCenter;
using Aitex.Core.RT.SCCore;

using FabConnect.SecsGemInterface.Common;
using FabConnect.SecsGemInterface.GemModel;
using Aitex.Core.Util;

namespace Virgo_DRT.HostWrapper
{
    class FaManager : FaHost, IHostCallback
    {
        const string PROCESS_START_INQUIRY = "PROCESS_START_INQUIRY";

        public void Initialize()
        {
            Initialize(this, Aitex.Common.Util.PathManager.GetCfgDir() + "ClusterGemModel.xml");

            OP.Subscribe("FACommand", this.InvokeFaCommand);

            DATA.Subscribe("System", "Fa.CommunicationStatus", () => FaCommunicationState);
            DATA.Subscribe("System", "Fa.ControlStatus", () => FaControlState);
            DATA.Subscribe("System", "Fa.ControlSubStatus", () => FaControlSubState);
            DATA.Subscribe("System", "Fa.SpoolingState", () => this.SpoolingState);
            DATA.Subscribe("System", "Fa.SpoolingActual", () => this.SpoolingActual);
            DATA.Subscribe("System", "Fa.SpoolingTotal", () => this.SpoolingTotal);
            DATA.Subscribe("System", "Fa.SpoolingFullTime", () => this.SpoolingFullTime);
            DATA.Subscribe("System", "Fa.SpoolingStartTime", () => this.SpoolingStartTime);
            DATA.Subscribe("System", "Fa.IsSpoolingEnable", () => this.IsSpoolingEnable);

            EV.Subscribe(new EventItem(PROCESS_START_INQUIRY));            
        }

        private bool InvokeFaCommand(string arg1, object[] arg2)
        {
            // The first operation argument is the command name handed to Invoke; arg1 is ignored,
            // and a null or empty arg2 throws.
            this.Invoke(arg2[0].ToString(), null);
            return true;
        }

        public string GetSvidValue(string svName)
        {            
            // The SVID logical name is used directly as the data center key; a missing value
            // returns "", which SynchronizeSVIDValue skips, leaving the model value unchanged.
            Object o = DATA.Poll(svName);
            if (o != null)
            {
                return o.ToString();
            }
            return "";
        }

        public List<string> GetListSvidValue(string svName)
        {
            // Always empty, so every list SVID is synchronised as an empty list.
            List<string> result = new List<string>();
            return result;
        }

        /// <summary>
        /// Implemented explicitly, so Start can be called only through an IHostCallback reference.
        /// </summary>
        bool IHostCallback.Start(out string reason)
        {
            reason = "";
            return true;
        }

        public bool Pause(out string reason)
        {
            reason = "";
            return true;
        }

        public bool Resume(out string reason)
        {
            reason = "";
            return true;
        }

        public bool Abort(out string reason)
        {
            reason = "";
            return true;
        }

        public bool LotComplete(out string reason)
        {
            reason = "";
            return true;
        }

        public bool Unclamp(out string reason)
        {
            reason = "";
            return true;
        }

        public bool ReadID(out string reason)
        {
            reason = "";
            return true;
        }

        public bool Unload(out string reason)
        {
            reason = "";
            return true;
        }

        public bool ScanSlot(string portId, out string reason)
        {
            reason = "";
            return true;
        }

        public bool PPSelect(string recipeId, out string reason)
        {
            reason = "";
            return true;
        }
    }

}
