// Stands in for the vendor framework's RtSystemManager (MECF.Framework.RT.Core.Applications): keeps the backend views the loader hands it, by name.
using System.Collections.Generic;

namespace MECF.Framework.RT.Core.Applications
{
    public class RtSystemManager
    {
        /// <summary>The views by name; a view is a WPF control on the windows target, hence object.</summary>
        private readonly Dictionary<string, object> _backends = new Dictionary<string, object>();

        public void AddCustomBackend(string name, object view)
        {
            _backends[name] = view;
        }
    }
}
