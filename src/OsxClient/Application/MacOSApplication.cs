using Shared.Utility;
using Stratus.OsxClient.Shared;

namespace Stratus.OsxClient.Application
{
    /// <summary>
    /// Settings are created per instance, before SetupLog and Run are called.
    /// </summary>
    public abstract class MacOSApplication
    {
        protected DefaultsManager _settingsManager = new DefaultsManager();
        
        public abstract void SetupLog();
        
        public abstract int Run();
    }
}
