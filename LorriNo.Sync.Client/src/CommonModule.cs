/*
 * Registers the client's shared services with Autofac when this module is loaded into a container
 * builder, mapping each concrete type to the interfaces callers resolve. Lifetimes differ by
 * registration: some types are shared for the whole container, one resolver lives per lifetime
 * scope, and registrations with no lifetime call use Autofac's default of a new instance on each
 * resolution.
 */
using Autofac;
using LanvoTec.Handlers;
using LanvoTec.Patterns.Chain;
using LorriNo.FileHash;
using LorriNo.FileHash.SHA256Hash;
using LorriNo.FolderMonitor.FileSystem;
using LorriNo.FolderMonitor.Service;
using LorriNo.Sync.Client.Actors.Destination;
using LorriNo.Sync.Client.Common;
using LorriNo.Sync.Client.Internal;
using LorriNo.Sync.Client.Net;
using LorriNo.Sync.Client.Services.BlobStoreCleanup;
using LorriNo.Sync.Client.Services.CarrierDetectionServices;
using LorriNo.Sync.Client.Services.Malware;
using LorriNo.Sync.Client.Services.RevisionReset;
using LorriNo.Sync.Client.Services.Storage;
using LorriNo.Sync.Client.Services.TrafficReporting;
using LorriNo.Sync.Client.Stores;
using LorriNo.Sync.Client.Stores.SettingsStore;

namespace LorriNo.Sync.Client;

public class CommonModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        // One resolver per lifetime scope, so handlers resolved through it come from that scope,
        // while the factory below is a single shared instance.
        builder.RegisterType<AutofacResolver>().As<IChainHandlerResolver>().InstancePerLifetimeScope();

        builder.RegisterType<AutofacResolverFactory>().As<IChainHandlerResolverFactory>().SingleInstance();

        builder.RegisterType<WebSocketConnection>().As<IWebSocketConnection>();

        builder.RegisterType<ScannerServiceFactory>().As<IScannerServiceFactory>();

        builder.RegisterType<LocalStorage>()
            .As<ILocalStorageService>();

        // AsSelf together with SingleInstance means resolving the concrete type or
        // ICarrierDetectionInformation returns the same object.
        builder.RegisterType<CarrierDetectionNotifierService>().AsSelf().As<ICarrierDetectionInformation>().SingleInstance();

        builder.RegisterType<ErrorReportService>().As<IErrorReportService>();

        // These handlers are registered only under their own type, so consumers must ask for the
        // concrete class; each request builds a new one.
        builder.RegisterType<AuthHandler>();
        
        builder.RegisterType<GZipCompressionDelegatingHandler>();
        
        builder.RegisterType<DefaultFileSystemHelperFactoryResolver>()
            .As<IFileSystemHelperFactoryResolver>()
            .SingleInstance();

        builder.RegisterType<CustomSettingsStore>()
            .As<ICustomSettingsStore>()
            .SingleInstance();

        // services
        builder.RegisterType<MalwareService>()
            .As<IMalwareService>()
            .SingleInstance();

        // No lifetime is given here, so each resolution of these interfaces creates a fresh
        // instance.
        builder.RegisterType<MalwareHashService>().As<IMalwareHashService>();
        builder.RegisterType<FileSHA256Service>().As<IFileHashService>();
        builder.RegisterType<BlobStoreCleanup>().As<IBlobStoreCleanup>();
        builder.RegisterType<RevisionResetService>().As<IRevisionResetService>();

        // One shared instance sits behind both interfaces, so changes made through
        // ICanAlterConfigurationList are seen by every IConfigurationList consumer.
        builder.RegisterType<ActorConfigurationList>()
            .As<IConfigurationList>()
            .As<ICanAlterConfigurationList>()
            .SingleInstance();

        builder.RegisterType<FolderStateWriter>()
            .As<IFolderStateWriter>();
    }
}
