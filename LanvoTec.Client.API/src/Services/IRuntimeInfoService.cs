using System;
using System.Runtime.InteropServices;
using LanvoTec.Client.API.Model;

namespace LanvoTec.Client.API.Services
{
    public interface IRuntimeInfoService
    {
        RuntimeInfo GetRuntimeInfo();
    }

    public class RuntimeInfoService : IRuntimeInfoService
    {
        public RuntimeInfo GetRuntimeInfo()
        {
            return new RuntimeInfo
            {
                OsType = OperatingSystem.IsWindows() ? "Windows" : OperatingSystem.IsLinux() ? "Linux" : RuntimeInformation.OSDescription,
                OsDescription = RuntimeInformation.OSDescription,
                MachineName = Environment.MachineName,
                FrameworkDescription = RuntimeInformation.FrameworkDescription,
            };
        }
    }
}
