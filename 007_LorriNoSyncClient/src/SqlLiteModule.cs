using Autofac;
using LorriNo.Sync.Client.Common;
using LorriNo.Sync.Client.Infrastructure.RuntimeMigrations;
using LorriNo.Sync.Client.Services.BlobTransferSync;
using LorriNo.Sync.Client.Stores;

namespace LorriNo.Sync.Client;

public class SqlLiteModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        // The context factory is a singleton shared by all stores. The stores themselves get a new
        // instance on each resolve.
        builder.RegisterType<Infrastructure.SyncContextFactory>().As<Infrastructure.ISyncContextFactory>().SingleInstance();
        builder.RegisterType<SqlLiteStateStore>().As<IStateStore>();
        builder.RegisterType<SqlLiteBlobTransferStateStore>().As<IBlobTransferStateStore>();
        builder.RegisterType<SqlLiteStateRevisionStore>().As<IStateRevisionStore>();
        builder.RegisterType<SqlLiteStateErrorReportStore>().As<IStateErrorReportStore>();
        builder.RegisterType<SqlLiteSyncStateService>().As<ISyncStateService>();
        builder.RegisterType<SqlLiteDestinationTaskStatusStore>().As<IDestinationTaskStatusStore>();
        builder.RegisterType<SqlLiteRemoteDiffStore>().As<IRemoteDiffStore>();
        builder.RegisterType<SqlLiteRemoteDiffInformationStore>().As<IRemoteDiffInformationStore>();
        builder.RegisterType<SqlLiteFileStore>().As<IFileStore>();
        // Registered as its concrete type only, so it has to be resolved as TaskMigrations, not
        // through an interface.
        builder.RegisterType<TaskMigrations>();
    }
}
