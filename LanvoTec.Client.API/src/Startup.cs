using LanvoTec.Client.API.Extensions;
using LanvoTec.Client.API.HostedServices.LiveLink;
using LanvoTec.Client.API.HostedServices.RotatingKey;
using LanvoTec.Client.API.HostedServices.Unattended;
using LanvoTec.Client.API.HostedServices.UpdateServices;
using LanvoTec.Client.API.Infrastructure;
using LanvoTec.Client.API.Infrastructure.ClientLink;
using LanvoTec.Client.API.Services.Base;
using LanvoTec.Client.API.Services.Cryptography;
using LanvoTec.Client.API.Services.Heartbeat;
using LanvoTec.Client.API.Services.HostServiceControl;
using LanvoTec.Data.Common.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace LanvoTec.Client.API
{
    public class Startup
    {
        public Startup(IConfiguration configuration)
        {
            Configuration = configuration;
        }

        public IConfiguration Configuration { get; }

        public void ConfigureServices(IServiceCollection services)
        {
            services.Configure<ApplicationOptions>(Configuration);

            services
                .AddCustomDbContext()
                .AddCustomOptions(Configuration)
                .AddCustomControllers(Configuration)
                .AddRepositories()
                .AddNamedHttpClients(Configuration)
                .AddHealthServices()
                .AddServiceVersionServices();

            services.AddMediatR(config => config.RegisterServicesFromAssembly(typeof(Startup).Assembly));
            services.AddSignalR();
            services.AddSingleton<IUserIdProvider, ClientNameUserIdProvider>();

            services.AddSingleton<IJsonSerializer, DefaultJsonSerializer>();
            services.AddSingleton<IGarratoCloudService, GarratoCloudService>();
            services.AddSingleton<IConnectionStatusProvider, ConnectionStatusProvider>();
            services.AddSingleton<UpdateSynchronizer>();
            services.AddTransient<ILiveLinkNotificationService, LiveLinkNotificationService>();
            services.AddTransient<ICryptographyService, CryptographyService>();
            // Resolved only on Windows: the LiveLink listener passes service control on there alone.
            services.AddTransient<IWindowsService, WindowsService>();

            // Started in this order; the schema exists before the others look for the installation.
            services.AddHostedService<ConfigContextInitializer>();
            services.AddHostedService<UnattendedInstallationHostedService>();
            services.AddHostedService<HeartbeatService>();
            services.AddHostedService<KeyRotationService>();
            services.AddHostedService<LiveLinkListenerService>();
        }

        public void Configure(IApplicationBuilder app)
        {
            app.UseRouting();
            app.UseEndpoints(endpoints =>
            {
                endpoints.MapControllers();
                endpoints.MapHub<ClientLinkHub>("/clientLink");
            });
        }
    }
}
