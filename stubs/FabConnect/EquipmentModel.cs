// Stands in for the FabConnect SECS/GEM library: the equipment model loaded from the GEM model file.
using System.Collections.Generic;
using FabConnect.SecsGemInterface.Common;

namespace FabConnect.SecsGemInterface.Common.ToolModel
{
    public enum AttributeType
    {
        Status,
        EC,
        DVID,
    }

    public class VariableType
    {
        public string logicalName;

        public SECSFormats valueType;
    }

    public class SVID : VariableType
    {
    }

    public class DVIDCollection : List<VariableType>
    {
        public bool IsExistLogicalName(string logicalName)
        {
            return Exists(v => v.logicalName == logicalName);
        }
    }

    public class StatusVariables
    {
        public List<SVID> SVIDCollection { get; } = new List<SVID>();
    }

    public class DataVariables
    {
        public DVIDCollection DVIDCollection { get; } = new DVIDCollection();
    }

    public class EquipmentModel
    {
        public StatusVariables StatusVariables { get; } = new StatusVariables();

        public DataVariables DataVariables { get; } = new DataVariables();
    }
}
