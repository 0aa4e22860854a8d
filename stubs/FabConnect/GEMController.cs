// Stands in for the FabConnect SECS/GEM library: the GEM equipment side, with the host reached over a loopback text port.
//
// Host link: TCP on 127.0.0.1, port = attribute HostPort of the model file's root (5000 when absent). One host at
// a time (a new connection replaces the old one). One message per line, "SxFy" then tokens split by spaces.
// Communicating = a host is connected and the equipment is enabled; lines that arrive otherwise are dropped.
//
// Host -> equipment:
//   S2F41 <RCMD> [CPNAME=CPVAL ...]                     raises RemoteCommandS2F41In, body L{RCMD, L{L{CPNAME, CPVAL}...}}
//   S2F49 <DATAID> <OBJSPEC> <RCMD> [CPNAME=CPVAL ...]  raises RemoteCommandS2F49In, body L{DATAID, OBJSPEC, RCMD, L{L{CPNAME, CPVAL}...}}
//       Only the tokens present are built: a short header gives a short list with no CP list after it, and a token
//       without '=' gives L{CPNAME}. The reply sent with SendReply goes back as one line, each value as NAME=VALUE in
//       tree order with the lists left out: "S2F42 HCACK=0", "S2F42 HCACK=3 CPVALUE=<reason>", "S2F50 ...".
//   S2F37 ENABLE|DISABLE <CE name ...>|ALL              -> S2F38 ERACK=0 (1: unknown name or verb)
//   S5F3 ENABLE|DISABLE <alarm name ...>|ALL            -> S5F4 ACKC5=0 (1: unknown name or verb)
//   S1F3 [<SV name ...>]                                -> S1F4 NAME=VALUE ... (every status variable when none is named)
//   S6F23 0|1                                           -> S6F24 RSDA=0 (2: spool empty), then the spooled lines (0 = transmit; 1 = purge)
//   SxFy with an even function (a reply, e.g. S6F12)    -> ignored
//   anything else                                       -> S9F5 <the line>
//
// Equipment -> host, only while online and only for an enabled event/alarm; while enabled but not communicating
// they are spooled if the EC SpoolEnabled is true (at most MaxSpoolCapacity, the oldest dropped if OverWriteSpool):
//   S6F11 <CE name> [DV=value ...]     the data variables the model links to the event (attribute DVs)
//   S5F1 SET <alarm name>
//
// Each line in and out and each state change is logged to <logDir>/FabConnect_yyyyMMdd.log.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;
using FabConnect.SecsGemInterface.Common;
using FabConnect.SecsGemInterface.Common.ExternalCommObject;
using FabConnect.SecsGemInterface.Common.ToolModel;

namespace FabConnect.SecsGemInterface.GemModel
{
    public enum CommunicationState
    {
        Disabled,
        NotCommunicating,
        Communicating,
    }

    public enum ControlState
    {
        EquipmentOffLine,
        OnLineLocal,
        OnLineRemote,
    }

    public enum ControlSwitch
    {
        Local,
        Remote,
    }

    public enum SpoolingState
    {
        Inactive,
        Active,
        Full,
    }

    public static class GEMVariables
    {
        public const string SpoolCountActual = "SpoolCountActual";
        public const string SpoolCountTotal = "SpoolCountTotal";
        public const string SpoolFullTime = "SpoolFullTime";
        public const string SpoolStartTime = "SpoolStartTime";
        public const string SpoolEnabled = "SpoolEnabled";
    }

    public class CustomMessage
    {
        /// <summary>
        /// The wait bit is passed on, but SECsMessage in this stub stores only the stream and the
        /// function and drops it, whereas a SECS message keeps its W-bit to tell whether the sender
        /// expects a reply.
        /// </summary>
        public SECsMessage CreateMessage(int stream, int function, bool wbit)
        {
            return new SECsMessage(stream, function, wbit);
        }
    }

    public class GEMServices
    {
        public CustomMessage CustomMessage { get; } = new CustomMessage();
    }

    public class GEMController
    {
        private const int DefaultHostPort = 5000;

        private readonly object _lock = new object();
        private readonly object _logLock = new object();

        private readonly Dictionary<AttributeType, Dictionary<string, string>> _attributes = new Dictionary<AttributeType, Dictionary<string, string>>
        {
            { AttributeType.Status, new Dictionary<string, string>() },
            { AttributeType.EC, new Dictionary<string, string>() },
            { AttributeType.DVID, new Dictionary<string, string>() },
        };

        private readonly List<string> _events = new List<string>();
        private readonly Dictionary<string, string[]> _eventReports = new Dictionary<string, string[]>();
        private readonly HashSet<string> _enabledEvents = new HashSet<string>();
        private readonly List<string> _alarms = new List<string>();
        private readonly HashSet<string> _enabledAlarms = new HashSet<string>();
        private readonly HashSet<string> _setAlarms = new HashSet<string>();
        private readonly Queue<string> _spool = new Queue<string>();
        private int _spoolTotal;

        private bool _enabled;
        private bool _online;
        private TcpListener _listener;
        private TcpClient _host;
        private StreamWriter _hostWriter;
        private int _transactionId;
        private string _logDir;

        public event EventHandler<SECsEventArgs> CommunicationStateChanged;
        public event EventHandler<SECsEventArgs> ControlStateChanged;
        public event Func<SECsTransaction, bool> RemoteCommandS2F41In;
        public event Func<SECsTransaction, bool> RemoteCommandS2F49In;

        public CommunicationState CommunicationState { get; private set; }

        public ControlState ControlState { get; private set; }

        public ControlSwitch ControlRemoteSwitch { get; private set; }

        public SpoolingState SpoolingState { get; private set; }

        public bool IsConnected
        {
            get { return _host != null; }
        }

        public bool ShowTrialMessageBox { get; set; }

        public EquipmentModel EquipmentModel { get; private set; }

        public GEMServices Services { get; } = new GEMServices();

        /// <summary>
        /// Loads the model file and listens for the host on the loopback port it names.
        /// </summary>
        public void Initialize(string modelFile, string logDir)
        {
            _logDir = logDir;
            Directory.CreateDirectory(logDir);

            XElement root = XDocument.Load(modelFile).Root;
            EquipmentModel model = new EquipmentModel();
            foreach (XElement sv in root.Elements("StatusVariables").Elements("SV"))
            {
                model.StatusVariables.SVIDCollection.Add(new SVID { logicalName = (string)sv.Attribute("Name"), valueType = FormatOf(sv) });
                _attributes[AttributeType.Status][(string)sv.Attribute("Name")] = (string)sv.Attribute("Value") ?? "";
            }
            foreach (XElement dv in root.Elements("DataVariables").Elements("DV"))
            {
                model.DataVariables.DVIDCollection.Add(new VariableType { logicalName = (string)dv.Attribute("Name"), valueType = FormatOf(dv) });
                _attributes[AttributeType.DVID][(string)dv.Attribute("Name")] = (string)dv.Attribute("Value") ?? "";
            }
            foreach (XElement ec in root.Elements("EquipmentConstants").Elements("EC"))
            {
                _attributes[AttributeType.EC][(string)ec.Attribute("Name")] = (string)ec.Attribute("Value") ?? "";
            }
            foreach (XElement ce in root.Elements("CollectionEvents").Elements("CE"))
            {
                _events.Add((string)ce.Attribute("Name"));
                _eventReports[(string)ce.Attribute("Name")] = ((string)ce.Attribute("DVs") ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            }
            foreach (XElement alarm in root.Elements("Alarms").Elements("Alarm"))
            {
                _alarms.Add((string)alarm.Attribute("Name"));
            }
            EquipmentModel = model;

            int port = (int?)root.Attribute("HostPort") ?? DefaultHostPort;
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            new Thread(Listen) { IsBackground = true, Name = "FabConnect host link" }.Start();
            Log($"model {modelFile} loaded, listening on 127.0.0.1:{port}");
        }

        private static SECSFormats FormatOf(XElement variable)
        {
            return (SECSFormats)Enum.Parse(typeof(SECSFormats), (string)variable.Attribute("Format") ?? "ASCII");
        }

        public void SetEnable()
        {
            lock (_lock) _enabled = true;
            UpdateStates();
        }

        public void SetDisable()
        {
            lock (_lock) _enabled = false;
            UpdateStates();
        }

        /// <summary>
        /// Going online needs the host: while not communicating the attempt fails and the equipment stays offline.
        /// </summary>
        public void SetOnline()
        {
            lock (_lock) _online = CommunicationState == CommunicationState.Communicating;
            UpdateStates();
        }

        public void SetOffline()
        {
            lock (_lock) _online = false;
            UpdateStates();
        }

        public void SetLocal()
        {
            lock (_lock) ControlRemoteSwitch = ControlSwitch.Local;
            UpdateStates();
        }

        public void SetRemote()
        {
            lock (_lock) ControlRemoteSwitch = ControlSwitch.Remote;
            UpdateStates();
        }

        /// <summary>
        /// Works the states out from the flags and raises the changed events outside the lock,
        /// so that a handler may set the states again.
        /// </summary>
        private void UpdateStates()
        {
            bool communicationChanged, controlChanged;
            lock (_lock)
            {
                CommunicationState communication = !_enabled ? CommunicationState.Disabled
                    : _host != null ? CommunicationState.Communicating : CommunicationState.NotCommunicating;
                ControlState control = !_online ? ControlState.EquipmentOffLine
                    : ControlRemoteSwitch == ControlSwitch.Remote ? ControlState.OnLineRemote : ControlState.OnLineLocal;
                communicationChanged = communication != CommunicationState;
                controlChanged = control != ControlState;
                CommunicationState = communication;
                ControlState = control;
            }
            if (communicationChanged)
            {
                Log($"communication state {CommunicationState}");
                if (CommunicationStateChanged != null) CommunicationStateChanged(this, new SECsEventArgs());
            }
            if (controlChanged)
            {
                Log($"control state {ControlState}");
                if (ControlStateChanged != null) ControlStateChanged(this, new SECsEventArgs());
            }
        }

        public string GetAttribute(string name, AttributeType type)
        {
            lock (_lock)
            {
                if (type == AttributeType.Status)
                {
                    switch (name)
                    {
                        case "Clock": return DateTime.Now.ToString("yyyyMMddHHmmssff");
                        case "ControlState": return ControlState.ToString();
                        case "SpoolState": return SpoolingState.ToString();
                        case "EventsEnabled": return string.Join(",", _events.Where(_enabledEvents.Contains));
                        case "AlarmsEnabled": return string.Join(",", _alarms.Where(_enabledAlarms.Contains));
                        case "AlarmsSet": return string.Join(",", _alarms.Where(_setAlarms.Contains));
                    }
                }
                string value;
                return _attributes[type].TryGetValue(name, out value) ? value : null;
            }
        }

        public void SetAttribute(string name, AttributeType type, string value)
        {
            lock (_lock) _attributes[type][name] = value;
        }

        public void SetListAttribute(string name, AttributeType type, SECsDataItem value)
        {
            SetAttribute(name, type, value.ToString());
        }

        public ArrayList GetAllEnabledEvents()
        {
            lock (_lock) return new ArrayList(_events.Where(_enabledEvents.Contains).ToList());
        }

        public ArrayList GetAllEnabledAlarms()
        {
            lock (_lock) return new ArrayList(_alarms.Where(_enabledAlarms.Contains).ToList());
        }

        public void SendCollectionEvent(string ceName)
        {
            StringBuilder line = new StringBuilder("S6F11 " + ceName);
            lock (_lock)
            {
                if (!_enabledEvents.Contains(ceName)) return;
                foreach (string dv in _eventReports[ceName])
                    line.Append(' ').Append(dv).Append('=').Append(GetAttribute(dv, AttributeType.DVID));
            }
            SendPrimary(line.ToString());
        }

        public void SetAlarm(string alarmName)
        {
            lock (_lock)
            {
                if (!_alarms.Contains(alarmName)) return;
                _setAlarms.Add(alarmName);
                if (!_enabledAlarms.Contains(alarmName)) return;
            }
            SendPrimary("S5F1 SET " + alarmName);
        }

        /// <summary>
        /// transactionId is not used here and the reply line carries no id, unlike SECS, where a
        /// reply is matched to its primary by carrying the same system bytes as that transaction.
        /// </summary>
        public void SendReply(SECsMessage reply, int transactionId)
        {
            StringBuilder line = new StringBuilder($"S{reply.Stream}F{reply.Function}");
            Render(reply.DataItem, line);
            Write(line.ToString());
        }

        private static void Render(SECsDataItem item, StringBuilder line)
        {
            if (item.Format == SECsFormat.List)
            {
                for (int i = 0; i < item.Count; i++)
                    Render(item[i], line);
                return;
            }
            line.Append(' ');
            if (!string.IsNullOrEmpty(item.Name)) line.Append(item.Name).Append('=');
            line.Append(item.ToString().Replace('\r', ' ').Replace('\n', ' '));
        }

        /// <summary>
        /// Sends an event or alarm report while online: to the host when communicating, else to the spool if spooling is enabled.
        /// </summary>
        private void SendPrimary(string line)
        {
            lock (_lock)
            {
                if (ControlState == ControlState.EquipmentOffLine) return;
                if (CommunicationState == CommunicationState.NotCommunicating && IsTrue(GEMVariables.SpoolEnabled))
                {
                    Spool(line);
                    return;
                }
                if (CommunicationState != CommunicationState.Communicating) return;
            }
            Write(line);
        }

        private bool IsTrue(string ecName)
        {
            bool value;
            return bool.TryParse(GetAttribute(ecName, AttributeType.EC), out value) && value;
        }

        private void Spool(string line)
        {
            int capacity;
            int.TryParse(GetAttribute("MaxSpoolCapacity", AttributeType.EC), out capacity);
            string now = DateTime.Now.ToString("yyyyMMddHHmmssff");
            if (_spool.Count == 0)
            {
                SpoolingState = SpoolingState.Active;
                _spoolTotal = 0;
                SetAttribute(GEMVariables.SpoolStartTime, AttributeType.Status, now);
            }
            if (capacity > 0 && _spool.Count >= capacity)
            {
                if (!IsTrue("OverWriteSpool")) return;
                _spool.Dequeue();
            }
            _spool.Enqueue(line);
            _spoolTotal++;
            if (capacity > 0 && _spool.Count >= capacity && SpoolingState != SpoolingState.Full)
            {
                SpoolingState = SpoolingState.Full;
                SetAttribute(GEMVariables.SpoolFullTime, AttributeType.Status, now);
            }
            SetAttribute(GEMVariables.SpoolCountActual, AttributeType.Status, _spool.Count.ToString());
            SetAttribute(GEMVariables.SpoolCountTotal, AttributeType.Status, _spoolTotal.ToString());
            Log("SPOOL " + line);
        }

        private void Listen()
        {
            while (true)
            {
                TcpClient client = _listener.AcceptTcpClient();
                TcpClient old;
                lock (_lock)
                {
                    old = _host;
                    _host = client;
                    _hostWriter = new StreamWriter(client.GetStream(), new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
                }
                if (old != null) old.Close();
                Log("host connected");
                UpdateStates();
                new Thread(() => Read(client)) { IsBackground = true, Name = "FabConnect host reader" }.Start();
            }
        }

        private void Read(TcpClient client)
        {
            try
            {
                StreamReader reader = new StreamReader(client.GetStream(), Encoding.UTF8);
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    try
                    {
                        Receive(line.Trim());
                    }
                    catch (Exception ex)
                    {
                        Log("handling " + line + " failed: " + ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                Log("host link: " + ex.Message);
            }
            lock (_lock)
            {
                if (_host != client) return;
                _host = null;
                _hostWriter = null;
            }
            client.Close();
            Log("host disconnected");
            UpdateStates();
        }

        private void Receive(string line)
        {
            if (line.Length == 0) return;
            Log("IN " + line);
            if (CommunicationState != CommunicationState.Communicating)
            {
                Log("dropped: not communicating");
                return;
            }
            string[] tokens = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            switch (tokens[0].ToUpper())
            {
                case "S2F41":
                    RaiseCommand(RemoteCommandS2F41In, BuildCommand(41, tokens, "RCMD"));
                    break;
                case "S2F49":
                    RaiseCommand(RemoteCommandS2F49In, BuildCommand(49, tokens, "DATAID", "OBJSPEC", "RCMD"));
                    break;
                case "S2F37":
                    Write("S2F38 ERACK=" + Enable(tokens, _events, _enabledEvents));
                    break;
                case "S5F3":
                    Write("S5F4 ACKC5=" + Enable(tokens, _alarms, _enabledAlarms));
                    break;
                case "S1F3":
                    IEnumerable<string> names = tokens.Length > 1 ? tokens.Skip(1) : EquipmentModel.StatusVariables.SVIDCollection.Select(sv => sv.logicalName);
                    Write("S1F4" + string.Concat(names.Select(name => " " + name + "=" + GetAttribute(name, AttributeType.Status))));
                    break;
                case "S6F23":
                    TransmitSpool(tokens.Length > 1 && tokens[1] == "0");
                    break;
                default:
                    if (!Regex.IsMatch(tokens[0], @"^S\d+F\d*[02468]$", RegexOptions.IgnoreCase)) Write("S9F5 " + line);
                    break;
            }
        }

        /// <summary>
        /// Builds the body L{header..., L{L{CPNAME, CPVAL}...}} from the tokens that are present.
        /// </summary>
        private static SECsMessage BuildCommand(int function, string[] tokens, params string[] header)
        {
            SECsMessage message = new SECsMessage(2, function, true);
            SECsDataItem body = message.DataItem.AddList();
            int i = 1;
            for (; i <= header.Length && i < tokens.Length; i++)
                body.Add(header[i - 1], tokens[i]);
            if (i <= header.Length) return message;

            SECsDataItem parameters = body.AddList();
            for (; i < tokens.Length; i++)
            {
                SECsDataItem parameter = parameters.AddList();
                int equal = tokens[i].IndexOf('=');
                parameter.Add("CPNAME", equal < 0 ? tokens[i] : tokens[i].Substring(0, equal));
                if (equal >= 0) parameter.Add("CPVAL", tokens[i].Substring(equal + 1));
            }
            return message;
        }

        private void RaiseCommand(Func<SECsTransaction, bool> handler, SECsMessage primary)
        {
            SECsTransaction transaction = new SECsTransaction(Interlocked.Increment(ref _transactionId), primary);
            if (handler != null) handler(transaction);
        }

        private int Enable(string[] tokens, List<string> all, HashSet<string> enabled)
        {
            if (tokens.Length < 3) return 1;
            string verb = tokens[1].ToUpper();
            if (verb != "ENABLE" && verb != "DISABLE") return 1;
            List<string> names = tokens[2].ToUpper() == "ALL" ? all : tokens.Skip(2).ToList();
            if (names.Any(name => !all.Contains(name))) return 1;
            lock (_lock)
            {
                foreach (string name in names)
                {
                    if (verb == "ENABLE") enabled.Add(name);
                    else enabled.Remove(name);
                }
            }
            return 0;
        }

        private void TransmitSpool(bool transmit)
        {
            List<string> lines;
            lock (_lock)
            {
                lines = transmit ? _spool.ToList() : new List<string>();
                Write("S6F24 RSDA=" + (_spool.Count > 0 ? 0 : 2));
                _spool.Clear();
                SpoolingState = SpoolingState.Inactive;
                SetAttribute(GEMVariables.SpoolCountActual, AttributeType.Status, "0");
                SetAttribute(GEMVariables.SpoolCountTotal, AttributeType.Status, "0");
            }
            foreach (string line in lines)
                Write(line);
        }

        private void Write(string line)
        {
            lock (_lock)
            {
                if (_hostWriter == null) return;
                _hostWriter.WriteLine(line);
            }
            Log("OUT " + line);
        }

        private void Log(string text)
        {
            if (_logDir == null) return;
            lock (_logLock)
            {
                File.AppendAllText(Path.Combine(_logDir, "FabConnect_" + DateTime.Now.ToString("yyyyMMdd") + ".log"),
                    DateTime.Now.ToString("HH:mm:ss.fff ") + text + Environment.NewLine);
            }
        }
    }
}
