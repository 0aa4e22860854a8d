// Stands in for the vendor framework's IRtLoader (MECF.Framework.RT.Core.Applications): what the host starts and stops.
namespace MECF.Framework.RT.Core.Applications
{
    public interface IRtLoader
    {
        void Initialize();

        void Terminate();
    }
}
