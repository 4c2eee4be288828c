using System.Reflection;

namespace Shared.Utility.Version
{
    public class ApplicationVersion
    {
        public string Version { get; private set; }

        /// <summary>
        /// The informational version of the entry assembly, "0.0.0" when there is none.
        /// </summary>
        public static ApplicationVersion Current()
        {
            var assembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
            var version = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                          ?? assembly.GetName().Version?.ToString() ?? "0.0.0";
            return new ApplicationVersion {Version = version};
        }
    }
}
