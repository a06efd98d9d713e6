/*
 * Low-level HTTP contract. Each method takes a request DTO or Guid plus the target url and returns
 * the HttpResponseMessage, which CheckForHttpErrors can turn into exceptions. ReportTaskErrors is
 * overloaded for file and task error DTOs, and PostMetaInformation alone takes no cancellation
 * token.
 */
using LorriNo.Move.Client.Services.MoveServer.Dto;

namespace LorriNo.Move.Client.Services.MoveServer
{
    public interface IHttpClientHelper
    {
        Task<HttpResponseMessage> Acknowledge(AcknowledgeDto acknowledgement, string url, CancellationToken stoppingToken);
        Task<HttpResponseMessage> GetMetaInformation(Guid guid, string url, CancellationToken stoppingToken);
        Task<HttpResponseMessage> PostMetaInformation(PackageDto package, string url);
        Task<HttpResponseMessage> ReportTaskErrors(IEnumerable<ErrorFileDto> fileErrorsDto, string url, CancellationToken cancellationToken);
        Task<HttpResponseMessage> ReportTaskErrors(IEnumerable<TaskErrorDto> taskErrorsDto, string url, CancellationToken cancellationToken);
        Task<HttpResponseMessage> AcknowledgePackageCancelled(PackageCancelledDto request, string url, CancellationToken stoppingToken);
    }
}
