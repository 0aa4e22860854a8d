/*
 * Homes the EFEM and the installed chambers in parallel. Start sends each present entity a Home
 * message and stores its name, its entity and the returned token; null entities are left out.
 * Monitor polls that list. It fails on the first module found in error, or found finished but
 * still in its init state. It returns RUN while any module has not acknowledged its token or is
 * busy, and DONE when all have finished.
 */
using System;
using System.Collections.Generic;
using Aitex.Core.RT.Event;
using Aitex.Core.RT.Fsm;
using Aitex.Core.RT.Routine;
using Aitex.Core.Util;
using MECF.Framework.Common.Equipment;

namespace Virgo_DRT.Modules
{
    /// <summary>
    /// System.HomeAll: homes the EFEM and each installed PM at once. Done when every module has run its home
    /// message and is idle; failed when one is in error or is back in its init state.
    /// </summary>
    class HomeAll
    {
        private readonly List<Tuple<string, IModuleEntity, int>> _modules = new List<Tuple<string, IModuleEntity, int>>();

        public Result Start()
        {
            RouteManager route = Singleton<RouteManager>.Instance;
            // The list is cleared first, so a repeated Start tracks only the new Home messages.
            _modules.Clear();
            Home(ModuleName.Efem.ToString(), route.EFEM);
            Home(ModuleName.PMA.ToString(), route.PMA);
            Home(ModuleName.PMB.ToString(), route.PMB);
            return Result.RUN;
        }

        public Result Monitor()
        {
            bool homing = false;
            foreach (var module in _modules)
            {
                if (module.Item2.IsError)
                {
                    EV.PostWarningLog(ModuleName.System.ToString(), $"{module.Item1} home failed");
                    return Result.FAIL;
                }
                // A module counts as homing until it has acknowledged its own Home token and is no
                // longer busy; only then is its init state judged.
                if (!module.Item2.CheckAcked(module.Item3) || module.Item2.IsBusy)
                {
                    homing = true;
                }
                else if (module.Item2.IsInit)
                {
                    EV.PostWarningLog(ModuleName.System.ToString(), $"{module.Item1} not homed");
                    return Result.FAIL;
                }
            }
            // A module still homing does not stop the loop, so an error or init state in a later
            // module is still reported on this pass.
            if (homing)
                return Result.RUN;

            EV.PostInfoLog(ModuleName.System.ToString(), "Home all done");
            return Result.DONE;
        }

        public void Clear()
        {
            _modules.Clear();
        }

        private void Home(string name, IModuleEntity entity)
        {
            // The token is kept with the entity so Monitor checks the acknowledgment of this very
            // Home message.
            if (entity != null)
                _modules.Add(Tuple.Create(name, entity, entity.Invoke("Home")));
        }
    }
}
