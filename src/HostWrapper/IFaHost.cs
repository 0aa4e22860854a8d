/*
 * A host connection contract: state and spooling values are read as strings (SpoolingState is an
 * int), and events and alarms are sent as a name plus a string-to-string map.
 */
using System.Collections.Generic;

namespace Virgo_DRT.HostWrapper
{
    //Host Wrapper -> Equipment Plugin
    public interface IFaHost
    {
        string FaCommunicationState { get; }

        string FaControlState { get; }

        string FaControlSubState { get; }

        bool IsConnected { get; }

        int SpoolingState { get; }

        string SpoolingActual { get; }

        string SpoolingTotal { get; }

        string SpoolingFullTime { get; }

        string SpoolingStartTime { get; }

        bool IsSpoolingEnable { get; }

        /// <summary>
        /// Initialize receives the IHostCallback object, so this interface and IHostCallback are
        /// used as a pair.
        /// </summary>
        void Initialize(IHostCallback equipment, string modelFile);

        void Terminate();

        void Enable();

        void Disable();

        void SetLocalControl();

        void SetRemoteControl();

        void NotifyEvent(string eventName, Dictionary<string, string> dvid);

        void NotifyAlarm(string alarmName, Dictionary<string, string> dvid);
    }
}
