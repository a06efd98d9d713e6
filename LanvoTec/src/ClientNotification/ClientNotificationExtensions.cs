using LanvoTec.Messages;
using MediatR;
using Microsoft.Extensions.DependencyInjection;

namespace LanvoTec.ClientNotification
{
    public static class ClientNotificationExtensions
    {
        /// <summary>
        /// Keeps a connection to the LanvoTec client's hub and publishes what it pushes through
        /// MediatR.
        /// </summary>
        public static IServiceCollection AddClientNotification(this IServiceCollection services, Action<ClientNotificationOptions> configure)
        {
            services.Configure(configure);
            services.AddHostedService<ClientNotificationService>();
            return services;
        }

        /// <summary>
        /// Answers the server's request for this service's logs by sending the lines it wrote.
        /// </summary>
        public static IServiceCollection AddPushLogsOnRequestFromServer(this IServiceCollection services)
        {
            services.AddHttpClient();
            services.AddTransient<INotificationHandler<LanvoTecRetrieveLogs>, PushLogsOnRequestHandler>();
            return services;
        }
    }
}
