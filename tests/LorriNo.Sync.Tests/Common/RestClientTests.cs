using LanvoTec.Services.DigitalPlaformClient;
using LorriNo.DirectoryState.Common.Operations.Diff;
using LorriNo.Sync.Client.Common.Domain;
using LorriNo.Sync.Client.Services.TokenService;
using LorriNo.Sync.Rest.v2;
using LorriNo.Sync.Synchronizer.Services.DownloadRevisionService;
using LorriNo.Sync.Synchronizer.Services.StateService;
using LorriNo.Sync.Synchronizer.Services.StateService.Domain;
using LorriNo.Sync.Synchronizer.Services.UploadRevisionService;
using LorriNo.Sync.Tests.Upload;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

namespace LorriNo.Sync.Tests.Common;

public class RestClientTests
{
    [Fact]
    public async Task Rest_clients_reach_their_routes_with_the_token()
    {
        await using var peer = await SyncServerPeer.Start();
        var (taskId, versionId) = (Guid.NewGuid(), Guid.NewGuid());
        var revision = new RevisionResponseDto { Revision = 6, Diffs = [new Diff { Name = "a.txt", ParentPath = ["x"], FileInfo = new FileDescription { Size = 2 } }] };
        peer.RestAnswers["upload/state"] = new TransferStateResponseDto { Revision = 5, VersionId = versionId };
        peer.RestAnswers["upload/revision"] = revision;
        var lanvoTec = new LanvoTecClientService(new HttpClient { BaseAddress = peer.Http });
        var tokens = new DefaultTokenService(lanvoTec, NullLogger<DefaultTokenService>.Instance);
        var http = new ServiceCollection().AddHttpClient().BuildServiceProvider().GetRequiredService<IHttpClientFactory>();
        var file = new DefaultFileState("b.txt") { Size = 1 };

        var state = await new RestStateService(http, lanvoTec, tokens).TransferState(taskId, Guid.NewGuid(),
            [new TransmissionStateDiff { ChangeType = StateChange.Created, Path = file, FileInfo = file, UniqueFileIdentifier = versionId }]);
        var upload = await new RestUploadRevisionService(http, lanvoTec, tokens).UploadRevision(taskId, 4, default);
        var download = await new RestDownloadRevisionService(http, lanvoTec, tokens).DownloadRevision(taskId, 4);

        Assert.Equal((5, versionId), (state.Revision, state.VersionId));
        Assert.Contains($"\"uniqueFileIdentifier\":\"{versionId}\"", peer.RestRequests["upload/state"]);
        Assert.Equal((6L, "x/a.txt"), (upload.Revision, upload.Diffs.Single().Path.FullPath));
        Assert.Contains("\"revision\":4", peer.RestRequests["upload/revision"]);
        Assert.True(download.IsError);
        Assert.Equal(3, peer.Authorizations.Count);
        Assert.All(peer.Authorizations, a => Assert.Equal("Bearer " + SyncServerPeer.Token, a));
    }
}
