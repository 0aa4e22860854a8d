/*
 * A callback contract: status values are looked up by name and returned as a single string or a
 * list. Each control request returns bool success and gives a reason string through its out
 * parameter.
 */
using System.Collections.Generic;

namespace Virgo_DRT.HostWrapper
{
    //Equipment Plugin -> Host Plugin
    public interface IHostCallback
    {
        string GetSvidValue(string svName);

        List<string> GetListSvidValue(string svName);

        //Control
        bool Start(out string reason);

        bool Pause(out string reason);

        bool Resume(out string reason);

        bool Abort(out string reason);

        bool LotComplete(out string reason);

        bool Unclamp(out string reason);

        bool ReadID(out string reason);

        bool Unload(out string reason);

        bool ScanSlot(string portId, out string reason);

        bool PPSelect(string recipeId, out string reason);
    }
}
