using System.Net.Http.Json;
using LanvoTec.Services.DigitalPlaformClient;
using LorriNo.Sync.Client.Services.TokenService;
using LorriNo.Sync.Rest.v2;
using LorriNo.Sync.Synchronizer.Services.DownloadRevisionService.Domain;

namespace LorriNo.Sync.Synchronizer.Services.DownloadRevisionService;

public class RestDownloadRevisionService(IHttpClientFactory httpClientFactory, ILanvoTecClientService lanvoTecClientService, ITokenService tokenService)
    : IDownloadRevisionService
{
    public async Task<DownloadRevisionResult> DownloadRevision(Guid taskId, long revision, CancellationToken cancellationToken = default)
    {
        using var response = await httpClientFactory.PostToSyncServer("dr-sync-public-ws", lanvoTecClientService, tokenService,
            "/api/dr-sync-public-ws/v2/download/revision", new RevisionRequestDto { TaskId = taskId, Revision = revision }, cancellationToken);
        if (!response.IsSuccessStatusCode)
            return DownloadRevisionResult.CreateError(await response.ErrorText());

        var answer = await response.Content.ReadFromJsonAsync<RevisionResponseDto>(cancellationToken);
        return new DownloadRevisionResult { Revision = answer.Revision, DestinationId = answer.DestinationId, Diffs = answer.Diffs };
    }
}
