/*
 * Acts as the equipment side of a SECS/GEM link built on one GEMController. Initialize attaches
 * controller callbacks, loads the model file, records built-in variable names, starts a daily log
 * cleaner and finally a periodic monitor job. Callers queue events and alarms with NotifyEvent and
 * NotifyAlarm; each monitor tick drains that queue, writes DVID values, sends the event or alarm,
 * then copies every non built-in SVID from the IHostCallback into the model. Host remote commands
 * arriving as S2F41 and S2F49 are parsed here and answered with S2F42 and S2F50 replies whose
 * HCACK reflects the callback's result.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Collections.Generic;

using Aitex.Core.RT.Log;
using Aitex.Core.RT.DataCenter;
using Aitex.Core.RT.OperationCenter;
using Aitex.Core.RT.SCCore;
using Aitex.Core.Util;
using Aitex.Common.Util;

using FabConnect.SecsGemInterface.Common;
using FabConnect.SecsGemInterface.Common.ExternalCommObject;
using FabConnect.SecsGemInterface.Common.ToolModel;
using FabConnect.SecsGemInterface.GemModel;

namespace Virgo_DRT.HostWrapper
{
    public class FaHost : IFaHost
    {
        private readonly GEMController _gem = new GEMController();

        /// <summary>
        /// Assigned first in Initialize, before the monitor job exists, because the remote command
        /// handlers and SynchronizeSVIDValue call into it.
        /// </summary>
        public IHostCallback _equipment;

        //Names of the equipment constants built in by the gem framework.
        private HashSet<string> _systemBuildInEc = new HashSet<string>();

        /// <summary>
        /// SynchronizeSVIDValue skips SVIDs with these logical names, so equipment values never
        /// overwrite the controller's own spool, clock and state variables.
        /// </summary>
        private HashSet<string> _systemBuildInVariables = new HashSet<string>();

        /// <summary>
        /// Created at the end of Initialize with a period of 200 (milliseconds, in the same unit as
        /// the cleaner's 86400000 one-day period) and stopped by Terminate.
        /// </summary>
        private PeriodicJob _faMonitorThread;

        /// <summary>
        /// Holds up to 300 pending events and alarms; filled on caller threads and emptied on the
        /// monitor thread, so queuing never blocks on the controller.
        /// </summary>
        private FixSizeQueue<FaEventItem> _lstEvent = new FixSizeQueue<FaEventItem>(300);

        private FALogFileCleaner _logCleaner = new FALogFileCleaner();

        public string FaCommunicationState
        {
            get { return _gem.CommunicationState.ToString(); }
        }

        public string FaControlState
        {
            get { return _gem.ControlState.ToString(); }
        }

        public string FaControlSubState
        {
            // Reports the controller's local/remote switch, not a separate sub-state object.
            get { return _gem.ControlRemoteSwitch.ToString(); }
        }

        public bool IsConnected
        {
            get { return _gem.IsConnected; }
        }

        public int SpoolingState
        {
            get { return (int)_gem.SpoolingState; }
        }

        public string SpoolingActual
        {
            get { return _gem.GetAttribute(GEMVariables.SpoolCountActual, AttributeType.Status); }
        }

        public string SpoolingTotal
        {
            get { return _gem.GetAttribute(GEMVariables.SpoolCountTotal, AttributeType.Status); }
        }

        public string SpoolingFullTime
        {
            get { return _gem.GetAttribute(GEMVariables.SpoolFullTime, AttributeType.Status); }
        }

        public string SpoolingStartTime
        {
            get { return _gem.GetAttribute(GEMVariables.SpoolStartTime, AttributeType.Status); }
        }

        public bool IsSpoolingEnable 
        {
            // The SpoolEnabled equipment constant is stored as text; Convert.ToBoolean accepts
            // only "True" or "False" in any case and throws FormatException for other text such as
            // "1".
            get { return Convert.ToBoolean(_gem.GetAttribute(GEMVariables.SpoolEnabled, AttributeType.EC)); }
        }


        /// <summary>
        /// Handlers are attached before the controller is initialized, so a communication state
        /// change raised from then on reaches OnCommunicationStateChanged.
        /// </summary>
        public void Initialize(IHostCallback equipment, string modelFile)
        {
            this._equipment = equipment;
            _gem.CommunicationStateChanged += OnCommunicationStateChanged;
            _gem.RemoteCommandS2F41In += _gem_RemoteCommandS2F41In;
            _gem.RemoteCommandS2F49In += _gem_RemoteCommandS2F49In;


            this._gem.ShowTrialMessageBox = false;
            this._gem.Initialize(modelFile, PathManager.GetLogDir());

            // Replaces the set made by the field initializer; filling the sets happens before the
            // monitor starts, so the first tick already skips built-in names.
            _systemBuildInEc = new HashSet<string>();
            _systemBuildInEc.Add("EstablishCommunicationsTimeout");
            _systemBuildInEc.Add("MaxSpoolTransmit");
            _systemBuildInEc.Add("OverWriteSpool");
            _systemBuildInEc.Add("MaxSpoolCapacity");
            _systemBuildInEc.Add("SpoolEnabled");
            _systemBuildInEc.Add("TimeFormat");

            _systemBuildInVariables.Add("AlarmsEnabled");
            _systemBuildInVariables.Add("AlarmsSet");
            _systemBuildInVariables.Add("Clock");
            _systemBuildInVariables.Add("ControlState");
            _systemBuildInVariables.Add("EventsEnabled");
            _systemBuildInVariables.Add("PPExecName");
            _systemBuildInVariables.Add("PreviousProcessState");
            _systemBuildInVariables.Add("ProcessState");
            _systemBuildInVariables.Add("SpoolCountActual");
            _systemBuildInVariables.Add("SpoolCountTotal");
            _systemBuildInVariables.Add("SpoolFullTime");
            _systemBuildInVariables.Add("SpoolStartTime");
            _systemBuildInVariables.Add("SpoolState");
            _systemBuildInVariables.Add("SpoolSubstate");

            _logCleaner.Run();

            // Started last so its first MonitorFaTask call finds the callback, the model and the
            // built-in name sets all in place.
            _faMonitorThread = new PeriodicJob(200, MonitorFaTask, "Monitor FA Thread", true, true);
        }

        /// <summary>
        /// Maps UI command names onto controller state calls; unknown names are ignored and args is
        /// not read. The spooling commands run on thread-pool tasks, the others on the caller's
        /// thread.
        /// </summary>
        public void Invoke(string method, object[] args)        
        {
            switch (method)
            {
                case "FAEnable":
                    this._gem.SetEnable();
                    break;
                case "FADisable":
                    this._gem.SetDisable();
                    break;
                case "FAOnline":
                    this._gem.SetOnline();
                    break;
                case "FAOffline":
                    this._gem.SetOffline();
                    break;
                case "FALocal":
                    this._gem.SetLocal();
                    break;
                case "FARemote":
                    this._gem.SetRemote();
                    break;
                case "FAEnableSpooling":
                    SetEnableSpooling();
                    break;
                case "FADisableSpooling":
                    SetDisableSpooling();
                    break;
            }
        }

        /// <summary>
        /// Expects the primary message as L[command, L[L[name, value], ...]]. For example
        /// L["ScanSlot", L[L["PORT_ID","LP1"]]] calls ScanSlot("LP1"). A success reply is L[HCACK
        /// 0]; a refused or unknown command gives L[HCACK 3, CPVALUE reason]. Any exception,
        /// including an index error from a short message, is logged and answered with HCACK 3
        /// followed by a list holding an empty list and a CPVALUE item with the exception text. The
        /// method returns true in every case.
        /// </summary>
        private bool _gem_RemoteCommandS2F41In(SECsTransaction trans)
        {
            try
            {
                bool cmdResult = true;
                string reason = string.Empty;

                SECsMessage rplMsg = _gem.Services.CustomMessage.CreateMessage(2, 42, false);

                string command = trans.Primary.DataItem[0][0].ToString();

                switch (command)
                {
                    case "ScanSlot":
                        // The parameter name must be exactly PORT_ID in the first pair; otherwise
                        // the throw lands in the catch below and the host gets HCACK 3.
                        if (trans.Primary.DataItem[0][1][0][0].ToString() != "PORT_ID") throw new Exception("ScanSlot Command Format Not Correct");

                        string portId = trans.Primary.DataItem[0][1][0][1].ToString();
                        cmdResult = _equipment.ScanSlot(portId, out reason);

                        break;
                    default:
                        cmdResult = false;
                        reason = command + " Command Not Supported";
                        break;
                }

                //HCACK
                rplMsg.DataItem.AddList();

                if (cmdResult)
                {
                    rplMsg.DataItem[0].Add("HCACK", 0, SECsFormat.ASCII);
                }
                else
                {
                    rplMsg.DataItem[0].Add("HCACK", 3, SECsFormat.ASCII);
                    rplMsg.DataItem[0].Add("CPVALUE", reason);
                }

                _gem.SendReply(rplMsg, trans.Id);
            }
            catch (Exception ex)
            {
                LOG.Write(string.Format("Handle_S2F41 Exception: {0}", ex.Message));

                SECsMessage msg_Reply = _gem.Services.CustomMessage.CreateMessage(2, 42, false);
                msg_Reply.DataItem.AddList();
                msg_Reply.DataItem[0].Add("HCACK", 3, SECsFormat.ASCII);
                msg_Reply.DataItem[0].AddList();
                msg_Reply.DataItem[0][1].AddList();
                msg_Reply.DataItem[0][1].Add("CPVALUE", ex.Message);
                _gem.SendReply(msg_Reply, trans.Id);
            }

            return true;
        }

        /// <summary>
        /// The command name sits at DataItem[0][2] and its name/value pairs at DataItem[0][3]; the
        /// name is upper-cased, so "pp-select" matches PP-SELECT. Replies follow the same HCACK 0,
        /// HCACK 3 plus CPVALUE and exception shapes as the S2F41 handler, but exceptions here are
        /// not logged.
        /// </summary>
        private bool _gem_RemoteCommandS2F49In(SECsTransaction trans)
        {
            try
            {
                bool cmdResult = true;
                string reason = string.Empty;

                SECsMessage rplMsg = _gem.Services.CustomMessage.CreateMessage(2, 50, false);

                string command = trans.Primary.DataItem[0][2].ToString(); // START-TRANSFER


                switch (command.ToUpper())
                {
                    case "START-TRANSFER":
                        
                        // All thirteen parameter names must appear in exactly this order; a wrong
                        // name throws explicitly and a shorter list throws from the indexer, and
                        // both end in the HCACK 3 exception reply.
                        if (trans.Primary.DataItem[0][3][0][0].ToString() != "TRANS_MODE" ||
                            trans.Primary.DataItem[0][3][1][0].ToString() != "CAR_ID" ||
                            trans.Primary.DataItem[0][3][2][0].ToString() != "LOT_ID" ||
                            trans.Primary.DataItem[0][3][3][0].ToString() != "SRC_PORT_ID" ||
                            trans.Primary.DataItem[0][3][4][0].ToString() != "WAF_CNT" ||
                            trans.Primary.DataItem[0][3][5][0].ToString() != "EXIST_FLAG" ||
                            trans.Primary.DataItem[0][3][6][0].ToString() != "WAFER_ID" ||
                            trans.Primary.DataItem[0][3][7][0].ToString() != "LASERMARK1" ||
                            trans.Primary.DataItem[0][3][8][0].ToString() != "LASERMARK2" ||
                            trans.Primary.DataItem[0][3][9][0].ToString() != "TRANS_FLAG" ||
                            trans.Primary.DataItem[0][3][10][0].ToString() != "DEST_PORT_ID" ||
                            trans.Primary.DataItem[0][3][11][0].ToString() != "DEST_SLOT_NO" ||
                            trans.Primary.DataItem[0][3][12][0].ToString() != "DEST_PORT_CTGRY")
                            throw new Exception("START-TRANSFER Command Format Not Correct");

                        break;

                    case "PP-SELECT":
                        if (trans.Primary.DataItem[0][3][0][0].ToString() != "RECIPE_ID") throw new Exception("PP-SELECT Command Format Not Correct");

                        // The recipe id is the value of the first pair; the callback's result and
                        // reason decide HCACK 0 or HCACK 3 with CPVALUE.
                        string recipeId = trans.Primary.DataItem[0][3][0][1].ToString();
                        cmdResult = _equipment.PPSelect(recipeId, out reason);
                        break;
                    default:
                        cmdResult = false;
                        reason = command + " Command Not Supported";
                        break;
                }

                //HCACK
                rplMsg.DataItem.AddList();

                if (cmdResult)
                {
                    rplMsg.DataItem[0].Add("HCACK", 0, SECsFormat.ASCII);
                }
                else
                {
                    rplMsg.DataItem[0].Add("HCACK", 3, SECsFormat.ASCII);
                    rplMsg.DataItem[0].Add("CPVALUE", reason);
                }

                _gem.SendReply(rplMsg, trans.Id);
            }
            catch (Exception ex)
            {
                SECsMessage msg_Reply = _gem.Services.CustomMessage.CreateMessage(2, 50, false);
                msg_Reply.DataItem.AddList();
                msg_Reply.DataItem[0].Add("HCACK", 3, SECsFormat.ASCII);
                msg_Reply.DataItem[0].AddList();
                msg_Reply.DataItem[0][1].AddList();
                msg_Reply.DataItem[0][1].Add("CPVALUE", ex.Message);
                _gem.SendReply(msg_Reply, trans.Id);
            }

            return true;
        }

        /// <summary>
        /// Both jobs are created in Initialize, so Initialize must run before this.
        /// </summary>
        public void Terminate()
        {
            _faMonitorThread.Stop();
            _logCleaner.Stop();
        }

        public void Enable()
        {
            _gem.SetEnable();
        }

        public void Disable()
        {
            _gem.SetDisable();
        }

        /// <summary>
        /// Only queues the event; the next monitor tick writes its DVID values and sends it, so the
        /// caller returns at once and queued events and alarms keep their relative order. A null
        /// dvid means no data variables are written.
        /// </summary>
        public void NotifyEvent(string eventName, Dictionary<string, string> dvid)
        {
            this._lstEvent.Enqueue(new FaEventItem
            {
                dvid = dvid,
                EventName = eventName,
                IsAlarm = false
            });
        }

        public void NotifyAlarm(string alarmName, Dictionary<string, string> dvid)
        {
            this._lstEvent.Enqueue(new FaEventItem
            {
                dvid = dvid,
                EventName = alarmName,
                IsAlarm = true
            });
        }

        /// <summary>
        /// The controller call runs on a thread-pool task, so the control state may not have
        /// changed yet when this returns; the same holds for the spooling setters below.
        /// </summary>
        public void SetLocalControl()
        {
            Task.Factory.StartNew(() =>
                {
                    _gem.SetLocal();
                });
        }

        public void SetRemoteControl()
        {
            Task.Factory.StartNew(() =>
            {
                _gem.SetRemote();
            });
        }

        public void SetEnableSpooling()
        {
            Task.Factory.StartNew(() =>
            {
                // Written as text, matching what IsSpoolingEnable reads back and converts.
                _gem.SetAttribute(GEMVariables.SpoolEnabled, AttributeType.EC, "true");
            });
        }

        public void SetDisableSpooling()
        {
            Task.Factory.StartNew(() =>
            {
                _gem.SetAttribute(GEMVariables.SpoolEnabled, AttributeType.EC, "false");
            });
        }


        /// <summary>
        /// Items leave the queue in FIFO order, and each item's DVIDs are written before its event
        /// or alarm so the report carries them. An exception from any step ends the tick: remaining
        /// queued items wait for the next tick, SVID synchronization is skipped for this one, and
        /// the exception goes to Trace only. The method returns true regardless.
        /// </summary>
        public bool MonitorFaTask()
        {
            try
            {

                FaEventItem faEvent;
                while (_lstEvent.TryDequeue(out faEvent))
                {
                    if (faEvent.dvid != null)
                    {             
                        foreach (var pair in faEvent.dvid)
                        {
                            SetDVIDValue(pair.Key, pair.Value);
                        }
                    }
                    if (faEvent.IsAlarm)
                    {
                        SetAlarm(faEvent.EventName);
                    }
                    else
                    {
                        SendEvent(faEvent.EventName);
                    }
                }

                SynchronizeSVIDValue();
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }


            return true;
        }

        /// <summary>
        /// When communication reaches Communicating the equipment goes online and then remote on
        /// its own, without a command from the UI.
        /// </summary>
        private void OnCommunicationStateChanged(object sender, SECsEventArgs e)
        {
            if (_gem.CommunicationState == CommunicationState.Communicating)
            {
                _gem.SetOnline();
                _gem.SetRemote();
            }
        }

        #region Monitor Thread!

        /// <summary>
        /// Synchronize the values of all non built-in svids from the equipment into the gem model.
        /// Empty single values are skipped, list values without items are set as an empty list.
        /// </summary>
        private void SynchronizeSVIDValue()
        {
            try
            {
                foreach (SVID svid in _gem.EquipmentModel.StatusVariables.SVIDCollection)
                {
                    if (svid != null)
                    {
                        if (_systemBuildInVariables.Contains(svid.logicalName)) continue;

                        // For a list SVID each returned string is added with itself as both name
                        // and value; a null or empty result sets an empty list, so the host sees
                        // an empty list rather than stale items.
                        if (svid.valueType == SECSFormats.List)
                        {
                            List<string> lstParams = _equipment.GetListSvidValue(svid.logicalName);

                            if (lstParams != null && lstParams.Count > 0)
                            {
                                SECsDataItem dataItemParameters = new SECsDataItem(SECsFormat.List);
                                foreach (string param in lstParams)
                                    dataItemParameters.Add(param, param);

                                _gem.SetListAttribute(svid.logicalName, AttributeType.Status, dataItemParameters);
                            }
                            else
                            {
                                SECsDataItem dataItemParameters = new SECsDataItem(SECsFormat.List);
                                dataItemParameters.Clear();
                                _gem.SetListAttribute(svid.logicalName, AttributeType.Status, dataItemParameters);
                            }
                        }
                        else
                        {
                            string svValue = _equipment.GetSvidValue(svid.logicalName);

                            // A null or empty scalar value is skipped, so the model keeps whatever
                            // value it held before.
                            if (!String.IsNullOrEmpty(svValue))
                            {
                                // Boolean SVIDs are normalised first, for example "1" becomes
                                // "True" and "0" becomes "False".
                                if (svid.valueType == SECSFormats.Boolean)
                                    svValue = ConvertToBoolean(svValue).ToString();

                                _gem.SetAttribute(svid.logicalName, AttributeType.Status, svValue);
                            }
                        }
                    }
                }               
            }
            catch (Exception ex)
            {
                LOG.Write("Synchronize FA Model Data exception:" + ex.Message);
            }
        }

        /// <summary>
        /// Returns false without writing when the value is null or the model has no DVID with this
        /// logical name; the return value is not used by MonitorFaTask.
        /// </summary>
        private bool SetDVIDValue(string localName, string value)
        {
            if (value == null) return false;

            if (_gem.EquipmentModel == null || !_gem.EquipmentModel.DataVariables.DVIDCollection.IsExistLogicalName(localName)) return false;

            
            // Scans for the matching DVID only to learn its type; Boolean DVIDs are converted the
            // same way as Boolean SVIDs.
            foreach (VariableType var in _gem.EquipmentModel.DataVariables.DVIDCollection)
            {
                if (var.logicalName == localName)
                {
                    if (var.valueType == SECSFormats.Boolean)
                    {
                        value = ConvertToBoolean(value).ToString();
                    }
                    break;
                }
            }
            _gem.SetAttribute(localName, AttributeType.DVID, value);

            return true;
        }

        /// <summary>
        /// Only "0" and "false" in any case give false; any other text, such as "no" or "2", gives
        /// true. A null value throws from ToLower, so callers pass non-null text.
        /// </summary>
        private bool ConvertToBoolean(string value)
        {
            if (value == "0" || value.ToLower() == "false") return false;
            return true;
        }

        /// <summary>
        /// The event is sent only when its name is in the controller's enabled-event list; disabled
        /// or unknown names are dropped without notice and errors are logged.
        /// </summary>
        private void SendEvent(string eventName)
        {
            try
            {
                if (_gem.EquipmentModel != null)
                {
                    System.Collections.ArrayList enableEvents = _gem.GetAllEnabledEvents();
                    if (enableEvents.Contains(eventName))
                    {
                        _gem.SendCollectionEvent(eventName);
                    }
                }
            }
            catch (Exception ex)
            {
                LOG.Write("SendEvent Error:" + ex.Message);
            }
        }

        /// <summary>
        /// Runs on a thread-pool task, so an alarm may be set after events dequeued later in the
        /// same tick; only alarms in the enabled-alarm list are set.
        /// </summary>
        public void SetAlarm(string alarmTag)
        {
            Task.Factory.StartNew(() =>
                {
                    System.Collections.ArrayList enableAlarms = _gem.GetAllEnabledAlarms();
                    if (enableAlarms.Contains(alarmTag))
                    {
                        _gem.SetAlarm(alarmTag);
                    }
                });
        }
        #endregion
    }

    /// <summary>
    /// Once per day deletes log files in the Logs folder whose name contains "FabConnect", whose
    /// extension is ".log" and which were last written more than one month ago.
    /// </summary>
    class FALogFileCleaner
    {
        private PeriodicJob _threadDeleteLogs;

        public void Run()
        {
            _threadDeleteLogs = new PeriodicJob(86400000, OnDeleteLog, "DeleteFALog Thread", true, true);
        }

        private bool OnDeleteLog()
        {
            try
            {
                // A relative path, so it resolves against the process's current working directory.
                string dirLogFold = "Logs";

                FileInfo[] fileInfoArr;
                DirectoryInfo di = new DirectoryInfo(dirLogFold);
                fileInfoArr = di.GetFiles();

                foreach (FileInfo fileInfo in fileInfoArr)
                {
                    if (fileInfo.Name.Contains("FabConnect"))
                    {
                        if(fileInfo.Extension == ".log")
                        {
                            // The file's last write time is cut to its date while the cutoff keeps
                            // the current time of day. A file written late on the same day of the
                            // month one month ago becomes midnight of that day, which is before
                            // the cutoff, so it is deleted.
                            DateTime fileDate = DateTime.Parse(fileInfo.LastWriteTime.ToShortDateString());
                            DateTime curDate = DateTime.Now.AddMonths(-1);

                            if (fileDate < curDate)  //delete log files older than one month
                            {
                                File.Delete(fileInfo.FullName);
                            }
                        }                       
                    }
                }
            }
            catch (Exception e)
            {
                // Any error, such as a missing folder or a locked file, ends this pass; the next
                // daily run tries again.
                LOG.Write(e);
            }
            return true;
        }

        public void Stop()
        {
            _threadDeleteLogs.Stop();
        }
    }
}
