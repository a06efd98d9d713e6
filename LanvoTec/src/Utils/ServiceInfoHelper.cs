using System.Reflection;

namespace LanvoTec.Utils
{
    /// <summary>
    /// The name a service runs under and the version of its program.
    /// </summary>
    public class ServiceInfo
    {
        public ServiceInfo(string name, string version)
        {
            Name = name;
            Version = version;
        }

        public string Name { get; }
        public string Version { get; }
    }

    public static class ServiceInfoHelper
    {
        public static ServiceInfo GetServiceInfo(string name, Assembly assembly)
        {
            return new ServiceInfo(name, GetVersion(assembly));
        }

        internal static string GetVersion(Assembly assembly)
        {
            return assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                ?? assembly.GetName().Version?.ToString()
                ?? "0.0.0";
        }
    }
}
