using Autofac;
using LorriNo.Sync.Client.Common;
using LorriNo.Sync.Client.Infrastructure.RuntimeMigrations;
using LorriNo.Sync.Client.Services.BlobTransferSync;
using LorriNo.Sync.Client.Stores;

namespace LorriNo.Sync.Client;

public class SqliteModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        // The context factory is a singleton shared by all stores. The stores themselves get a new
        // instance on each resolve.
        builder.RegisterType<Infrastructure.SyncContextFactory>().As<Infrastructure.ISyncContextFactory>().SingleInstance();
        builder.RegisterType<SqliteStateStore>().As<IStateStore>();
        builder.RegisterType<SqliteBlobTransferStateStore>().As<IBlobTransferStateStore>();
        builder.RegisterType<SqliteStateRevisionStore>().As<IStateRevisionStore>();
        builder.RegisterType<SqliteStateErrorReportStore>().As<IStateErrorReportStore>();
        builder.RegisterType<SqliteSyncStateService>().As<ISyncStateService>();
        builder.RegisterType<SqliteDestinationTaskStatusStore>().As<IDestinationTaskStatusStore>();
        builder.RegisterType<SqliteRemoteDiffStore>().As<IRemoteDiffStore>();
        builder.RegisterType<SqliteRemoteDiffInformationStore>().As<IRemoteDiffInformationStore>();
        builder.RegisterType<SqliteFileStore>().As<IFileStore>();
        // Registered as its concrete type only, so it has to be resolved as TaskMigrations, not
        // through an interface.
        builder.RegisterType<TaskMigrations>();
    }
}
