using System;
using System.Collections.Generic;
using System.Linq;

namespace Virgo_DCommon
{
    // EFEM commands; the names also form OP names
    public enum EfemOperation
    {
        Reset,
        Orgsh,
        Sense,
        Pick,
        Place,
        Extend,
        Retract,
        Turn,
        Aligning,
        Align,
        Lift,
        Light,
        Abort,
        ClsErr,
        MAPDT,
        SYSTEM,
        ABS,
        cmdVersion,
        cmdAlign,
        HomeAll,
        RecoverError,
        AllLightsOFF,
    }

    // The command word on the wire is the member name in upper case, e.g. "MOV:ORGSH/P1;"
    public static class EfemConstant
    {
        public static readonly Dictionary<EfemOperation, string> OperationString =
            Enum.GetValues(typeof(EfemOperation)).Cast<EfemOperation>().ToDictionary(op => op, op => op.ToString().ToUpperInvariant());

        public static EfemOperation ToOperation(string word)
        {
            foreach (KeyValuePair<EfemOperation, string> pair in OperationString)
            {
                if (pair.Value == word)
                    return pair.Key;
            }
            throw new ArgumentException("Unknown EFEM command " + word);
        }
    }
}
