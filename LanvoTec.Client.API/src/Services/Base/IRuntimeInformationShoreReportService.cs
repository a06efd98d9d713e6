using System;
using System.Text.Json;
using System.Threading.Tasks;
using LanvoTec.Client.API.Model;

namespace LanvoTec.Client.API.Services.Base
{
    public interface IRuntimeInformationShoreReportService
    {
        Task SendRotatingPublicKey(Guid keyId, string keyType, string publicKey);
        Task SendRuntimeInformation(RuntimeInfo runtimeInfo);
        Task SendServiceStatus(string serviceName, JsonElement status);
    }
}
