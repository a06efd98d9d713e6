using System.Net.Http.Json;
using LanvoTec.Services.DigitalPlaformClient;
using LorriNo.Sync.Client.Services.TokenService;
using LorriNo.Sync.Rest.v2;
using LorriNo.Sync.Synchronizer.Mapping;
using LorriNo.Sync.Synchronizer.Services.UploadRevisionService.Domain;

namespace LorriNo.Sync.Synchronizer.Services.UploadRevisionService;

public class RestUploadRevisionService(IHttpClientFactory httpClientFactory, ILanvoTecClientService lanvoTecClientService, ITokenService tokenService)
    : IUploadRevisionService
{
    public async Task<UploadRevisionResult> UploadRevision(Guid taskId, long revision, CancellationToken cancellationToken)
    {
        using var response = await httpClientFactory.PostToSyncServer("dr-sync-public-ws", lanvoTecClientService, tokenService,
            "/api/dr-sync-public-ws/v2/upload/revision", new RevisionRequestDto { TaskId = taskId, Revision = revision }, cancellationToken);
        if (!response.IsSuccessStatusCode)
            return UploadRevisionResult.CreateError(await response.ErrorText());

        var answer = await response.Content.ReadFromJsonAsync<RevisionResponseDto>(cancellationToken);
        return new UploadRevisionResult { Revision = answer.Revision, DestinationId = answer.DestinationId, Diffs = DiffMapper.ToStateDiffs(answer.Diffs) };
    }
}
