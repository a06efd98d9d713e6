/*
 * Registers this module's services and chain handlers with Autofac, so that the background service
 * can resolve each handler by its concrete type from a lifetime scope when it builds the upload
 * chain.
 */
using Autofac;
using LorriNo.Sync.BlobTransferStatus.Services;
using LorriNo.Sync.Client.Common;
using LorriNo.Sync.Client.Services.Storage;
using LorriNo.Sync.BlobTransferStatus.Handlers;

namespace LorriNo.Sync.BlobTransferStatus;

public class BlobTransferStatusModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        // One concrete type answers three service interfaces. Autofac's default lifetime gives
        // each resolution its own instance.
        builder.RegisterType<BlobTransferStorageService>()
            .As<IRetrieveService>()
            .As<IStoreService>()
            .As<IBlobTransferSyncService>();
        
        // One shared listener, so every consumer sees the same set of per-task registrations.
        builder.RegisterType<ConfigurationDeletedListener>().SingleInstance();
        builder.RegisterType<UploadReporter>().As<IUploadReporter>();

        builder.RegisterType<EndFileUploadHandler>();
        builder.RegisterType<EndUploadHandler>();

        builder.RegisterType<GetBlobsToTransferHandler>();

        builder.RegisterType<RemoveBlobFromStoreHandler>();

        builder.RegisterType<SetupCancellationHandler>();
        builder.RegisterType<StartFileUploadHandler>();

        builder.RegisterType<StartUploadHandler>();

        builder.RegisterType<UploadBlobHandler>();
        builder.RegisterType<UploadBlobsHandler>();
    }
}
