/*
 * Autofac module that binds the token, state, report, revision and malware hash store services to
 * their REST implementations.
 */
using Autofac;
using LorriNo.Sync.Client.Services.ReportService;
using LorriNo.Sync.Client.Services.TokenService;
using LorriNo.Sync.Synchronizer.Services.DownloadRevisionService;
using LorriNo.Sync.Synchronizer.Services.MalwareHashStoreService;
using LorriNo.Sync.Synchronizer.Services.UploadRevisionService;
using LorriNo.Sync.Synchronizer.Services.StateService;

namespace LorriNo.Sync.Client;

public class RestModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {

        // The token service is one shared instance, while the other registrations keep Autofac's
        // default of a new instance on each resolve.
        builder.RegisterType<DefaultTokenService>().As<ITokenService>().SingleInstance();

        builder.RegisterType<RestStateService>().As<IStateService>();
        builder.RegisterType<RestReportService>().As<IReportService>();
        builder.RegisterType<RestDownloadRevisionService>().As<IDownloadRevisionService>();
        builder.RegisterType<RestUploadRevisionService>().As<IUploadRevisionService>();
        builder.RegisterType<RestMalwareHashStoreService>().As<IMalwareHashStoreService>();
    }
}
