/*
 * Contract for calls to the move server. It covers token retrieval with a forceNew flag, posting
 * and fetching package metadata, acknowledgements, chunked upload and download, error reporting,
 * malware lookups and package state. DownloadPackageInChunks takes a starting offset plus two
 * callbacks: one stores each received byte array and one supplies an MD5 as bytes.
 * GetMalwareInformation returns either the DTO or NotFound through OneOf, while GetPackageState
 * and FindPackageId may return null.
 */
using LorriNo.Move.Client.Infrastructure;
using LorriNo.Move.Client.Models;
using LorriNo.Move.Client.Services.MoveServer.Dto;
using LorriNo.Move.Client.Services.Malware;
using OneOf;
using OneOf.Types;
using System.Net;

namespace LorriNo.Move.Client.Services
{
    public interface IMoveServerService
    {
        Task<string> GetToken(bool forceNew);
        Task<HttpStatusCode> PostMetaInformation(PackageDto package, CancellationToken stoppingToken);
        /// <summary>
        /// Takes the package guid as a string, whereas IHttpClientHelper.GetMetaInformation takes a
        /// Guid.
        /// </summary>
        Task<IEnumerable<PackageDto>> GetMetaInformation(string guid, CancellationToken stoppingToken);
        Task Acknowledge(AcknowledgeDto acknowledgement, CancellationToken stoppingToken);
        Task<TransferStatus> UploadPackageInChunks(Guid guid, Stream multiFile, MoveConfig config, CancellationToken stoppingToken);
        Task<TransferStatus> DownloadPackageInChunks(Guid guid, MoveConfig config, Func<Byte[], Task> storingAction, Func<Byte[]> getFileMD5, long offset, CancellationToken stoppingToken);
        Task ReportTaskErrors(IEnumerable<TaskErrorDto> taskErrorsDto, bool isSource, CancellationToken cancellationToken);
        Task ReportFileErrors(IEnumerable<ErrorFileDto> taskErrorsDto, bool isSource, CancellationToken cancellationToken);
        Task<OneOf<GetMalwareInformationDto, NotFound>> GetMalwareInformation(Guid packageId, CancellationToken stoppingToken);
        Task AcknowledgeQuarantinedFiles(Guid packageId, IEnumerable<QuaranteneFileDto> quaranteneFiles, CancellationToken cancellationToken);
        Task AcknowledgePackageCancelled(PackageCancelledDto requestDto, CancellationToken stoppingToken);
        Task<IEnumerable<MalwareHashDto>> CheckMalwareFilesHashes(IEnumerable<string> fileHashes, CancellationToken stoppingToken);
        Task<IEnumerable<DtoMoveInfectedFileInfoResponse>> RegisterPackageInfections(Guid packageId, IEnumerable<InfectedFileInfoDto> infectedFiles, CancellationToken cancellationToken);
        Task<PackageStateDto?> GetPackageState(Guid packageId, CancellationToken ct);
        Task<Guid?> FindPackageId(IEnumerable<DuaFile> files, Guid driveConfigId, CancellationToken ct);
    }
}
