/*
 * Start takes a MoveItem; both Start and Monitor return a Result.
 */
using Aitex.Core.RT.Routine;
using MECF.Framework.Common.Schedulers;

namespace Virgo_DRT.Modules
{
    interface IMoveManager
    {
        Result Start(MoveItem moveTask);

        Result Monitor();
    }
}
