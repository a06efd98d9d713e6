using System.Net.Http.Json;
using LanvoTec.Services.DigitalPlaformClient;
using LorriNo.Sync.Client.Services.TokenService;
using LorriNo.Sync.Rest.v2;
using LorriNo.Sync.Synchronizer.Mapping;
using LorriNo.Sync.Synchronizer.Services.StateService.Domain;

namespace LorriNo.Sync.Synchronizer.Services.StateService;

/// <summary>
/// Sends the metadata through the client without retries, so a failed send is not repeated with the
/// same identifiers.
/// </summary>
public class RestStateService(IHttpClientFactory httpClientFactory, ILanvoTecClientService lanvoTecClientService, ITokenService tokenService)
    : IStateService
{
    public async Task<TransferStateResult> TransferState(Guid taskId, Guid stateId, List<TransmissionStateDiff> differences)
    {
        var request = new TransferStateRequestDto { TaskId = taskId, StateId = stateId, Diffs = DiffMapper.ToTransferStateDiffs(differences) };
        using var response = await httpClientFactory.PostToSyncServer("dr-sync-public-ws-metadata", lanvoTecClientService, tokenService,
            "/api/dr-sync-public-ws/v2/upload/state", request, CancellationToken.None);
        if (!response.IsSuccessStatusCode)
            return TransferStateResult.CreateError(await response.ErrorText());

        var answer = await response.Content.ReadFromJsonAsync<TransferStateResponseDto>();
        return new TransferStateResult { Revision = answer.Revision, VersionId = answer.VersionId };
    }
}
