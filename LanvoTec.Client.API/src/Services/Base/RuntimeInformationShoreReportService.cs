using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using LanvoTec.Client.API.Model;
using LanvoTec.Client.API.Services.Authentication;

namespace LanvoTec.Client.API.Services.Base
{
    /// <summary>
    /// Reports this installation's runtime information, rotating public keys and the local
    /// services' status to the cloud.
    /// </summary>
    public class RuntimeInformationShoreReportService : ShoreReportService<IRuntimeInformationShoreReportService>, IRuntimeInformationShoreReportService
    {
        public RuntimeInformationShoreReportService(IHttpClientFactory httpClientFactory, IGarratoCloudService garratoCloudService, IAuthService authService)
            : base(httpClientFactory, garratoCloudService, authService)
        {
        }

        public Task SendRotatingPublicKey(Guid keyId, string keyType, string publicKey)
        {
            return Post("api/v1/Installation/RotatingKey", new { KeyId = keyId, KeyType = keyType, PublicKey = publicKey });
        }

        public Task SendRuntimeInformation(RuntimeInfo runtimeInfo)
        {
            return Post("api/v1/Installation/RuntimeInformation", runtimeInfo);
        }

        public Task SendServiceStatus(string serviceName, JsonElement status)
        {
            return Post($"api/v1/Installation/ServiceStatus/{Uri.EscapeDataString(serviceName)}", status);
        }
    }
}
