using Autofac;
using Garrato.BlobStore.Client;
using Grpc.Net.Client;
using LanvoTec.Patterns.Chain;
using LanvoTec.Services.DigitalPlaformClient;
using LorriNo.Sync.BlobTransferStatus;
using LorriNo.Sync.Client.Common;
using LorriNo.Sync.Client.Common.Domain;
using LorriNo.Sync.Client.Internal;
using LorriNo.Sync.Client.Net;
using LorriNo.Sync.Client.Options;
using LorriNo.Sync.Client.Services.CarrierDetectionServices;
using LorriNo.Sync.Client.Services.TokenService;
using LorriNo.Sync.Client.Stores;
using LorriNo.Sync.Protobuf;
using LorriNo.Sync.Utils;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using BlobStoreClient = Garrato.BlobStore.Grpc.BlobStore.BlobStoreClient;

namespace LorriNo.Sync.Tests.Upload;

/// <summary>
/// The upload service with the module's registrations and those the client program adds; the
/// stores of the program are fakes, the Sync server and the blob store's Push in-test peers.
/// </summary>
public class UploadChainTests
{
    private readonly SyncJobDescription _job = new() { TaskId = Guid.NewGuid(), Revision = 7 };
    private readonly Fake<ISyncStateService> _state = Fake<ISyncStateService>.Create();
    private readonly Fake<IFileStore> _files = Fake<IFileStore>.Create();

    public UploadChainTests()
    {
        _job.SyncStates = [File(Guid.NewGuid(), null), File(Guid.NewGuid(), null), File(null, "hash")];
        var jobs = new Queue<SyncJobDescription>([_job]);
        _state.Answers[nameof(ISyncStateService.GetItemsReadyForSync)] = _ => Take(jobs);
    }

    private SyncStateEntity File(Guid? blobStoreFileId, string? hash) =>
        new() { Id = Guid.NewGuid(), Task = _job.TaskId, BlobStoreFileId = blobStoreFileId, Hash = hash, ModificationTime = DateTime.UtcNow };

    private static async IAsyncEnumerable<SyncJobDescription> Take(Queue<SyncJobDescription> jobs)
    {
        await Task.Yield();
        if (jobs.TryDequeue(out var job)) yield return job;
    }

    private async Task Upload(SyncServerPeer peer)
    {
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _state.Answers[nameof(ISyncStateService.DeleteUploadRevisionInProgress)] = _ => { done.TrySetResult(); return Task.CompletedTask; };

        var builder = new ContainerBuilder();
        builder.RegisterModule(new BlobTransferStatusModule());
        // As the client program registers them (CommonModule, RestModule, Program).
        builder.RegisterType<AutofacResolver>().As<IChainHandlerResolver>().InstancePerLifetimeScope();
        builder.RegisterType<AutofacResolverFactory>().As<IChainHandlerResolverFactory>().SingleInstance();
        builder.RegisterType<WebSocketConnection>().As<IWebSocketConnection>();
        builder.RegisterType<CarrierDetectionNotifierService>().AsSelf().As<ICarrierDetectionInformation>().SingleInstance();
        builder.RegisterType<DefaultTokenService>().As<ITokenService>().SingleInstance();
        builder.RegisterType<ActorConfigurationList>().As<IConfigurationList>().As<ICanAlterConfigurationList>().SingleInstance();
        builder.RegisterType<BlobTransferStatusService>();
        builder.RegisterInstance(new LanvoTecClientService(new HttpClient { BaseAddress = peer.Http })).As<ILanvoTecClientService>();
        builder.Register(_ => new GrpcBlobStoreClient(new BlobStoreClient(GrpcChannel.ForAddress(peer.Grpc)))).As<IGrpcBlobStoreClient>();
        builder.RegisterInstance(Options.Create(new ConfigurationOptions { RetryMaxAttempts = 1 }));
        builder.RegisterGeneric(typeof(NullLogger<>)).As(typeof(ILogger<>));
        builder.RegisterInstance(_state.Object);
        builder.RegisterInstance(_files.Object);
        builder.RegisterInstance(Fake<IRevisionResetService>.Create().Object);
        await using var container = builder.Build();
        container.Resolve<ICanAlterConfigurationList>().AddConfiguration(new SyncConfiguration { TaskId = _job.TaskId, Name = "source", IsSource = true });

        var service = container.Resolve<BlobTransferStatusService>();
        await service.StartAsync(default);
        await done.Task.WaitAsync(TimeSpan.FromSeconds(30));
        await service.StopAsync(default);
    }

    [Fact]
    public async Task Job_is_pushed_file_by_file_reported_and_completed()
    {
        await using var peer = await SyncServerPeer.Start();

        await Upload(peer);

        var ids = _job.SyncStates.Select(s => s.BlobStoreFileId!.Value).ToList();
        Assert.Equal(BlobStoreKeyUtils.GenerateBlobStoreFileId(_job.SyncStates[2].Id, "hash", _job.SyncStates[2].ModificationTime), ids[2]);
        Assert.Contains($"UpdateBlobStoreFileIdFromBlobTransferStateId({_job.SyncStates[2].Id}, {ids[2]}, )", _files.Calls);
        Assert.Equal(ids.Select(id => id.ToString()), peer.Pushed);
        var messages = peer.Received.Where(m => m.MessageTypeCase != WsStatusServiceRequest.MessageTypeOneofCase.FileProgress).ToList();
        Assert.Equal(7, messages[0].StartUpload.RevisionNumber);
        Assert.Equal(ids, messages.Skip(1).Take(3).Select(m => new Guid(m.FileComplete.BlobStoreFileId.Span)));
        Assert.All(messages.Skip(1).Take(3), m => Assert.Equal(10, m.FileComplete.BytesTransferred));
        Assert.Equal(peer.TransmissionId, new Guid(messages[4].UploadComplete.TransmissionId.Span));
        Assert.Equal(5, messages.Count);
        Assert.Equal(_job.SyncStates.Select(s => $"RemoveSyncItem({s.Id})"), _state.Calls.Where(c => c.StartsWith("RemoveSyncItem")));
        Assert.Equal(ids.Select(id => $"RemoveSyncFile({id})"), _state.Calls.Where(c => c.StartsWith("RemoveSyncFile")));
        Assert.DoesNotContain(_state.Calls, c => c.StartsWith("SetMalwareScanningStatus"));
        Assert.All(peer.Authorizations, a => Assert.Equal("Bearer " + SyncServerPeer.Token, a));
    }

    [Fact]
    public async Task Upload_complete_answered_451_marks_the_task_as_scanned_and_drops_its_jobs()
    {
        await using var peer = await SyncServerPeer.Start();
        peer.UploadCompleteErrorCode = 451;

        await Upload(peer);

        Assert.Contains($"SetMalwareScanningStatusAsync({_job.TaskId}, RemoteState, True, System.Threading.CancellationToken)", _state.Calls);
        Assert.Contains($"CleanSyncJobsForTask({_job.TaskId})", _state.Calls);
    }
}
