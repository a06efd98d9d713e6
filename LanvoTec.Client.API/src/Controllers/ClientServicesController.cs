using System.Text.Json;
using System.Threading.Tasks;
using LanvoTec.Client.API.Infrastructure.ClientLink;
using LanvoTec.Client.API.Services.Base;
using LanvoTec.Services.DigitalPlaformClient.Dto;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;

namespace LanvoTec.Client.API.Controllers
{
    /// <summary>
    /// What the local services report: desktop notifications go to the clients on /clientLink,
    /// versions and status go on to the cloud.
    /// </summary>
    [ApiController]
    public class ClientServicesController : ControllerBase
    {
        private readonly IHubContext<ClientLinkHub, IClientNotification> _hubContext;
        private readonly IServiceVersionShoreReportService _serviceVersionShoreReportService;
        private readonly IRuntimeInformationShoreReportService _runtimeInformationShoreReportService;

        public ClientServicesController(
            IHubContext<ClientLinkHub, IClientNotification> hubContext,
            IServiceVersionShoreReportService serviceVersionShoreReportService,
            IRuntimeInformationShoreReportService runtimeInformationShoreReportService)
        {
            _hubContext = hubContext;
            _serviceVersionShoreReportService = serviceVersionShoreReportService;
            _runtimeInformationShoreReportService = runtimeInformationShoreReportService;
        }

        [HttpPost("/DesktopNotification")]
        public async Task<IActionResult> PostDesktopNotification([FromBody] NotificationDto notification)
        {
            await _hubContext.Clients.All.NotifyClient("DesktopNotification", JsonSerializer.Serialize(notification));
            return Ok();
        }

        [HttpPost("/ServiceVersion")]
        public async Task<IActionResult> PostServiceVersion([FromBody] ServiceVersionDto serviceVersion)
        {
            await _serviceVersionShoreReportService.SendServiceVersion(serviceVersion);
            return Ok();
        }

        [HttpPost("/ServiceStatus/{serviceName}")]
        public async Task<IActionResult> PostServiceStatus(string serviceName, [FromBody] JsonElement status)
        {
            await _runtimeInformationShoreReportService.SendServiceStatus(serviceName, status);
            return Ok();
        }
    }
}
