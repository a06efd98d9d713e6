using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace LanvoTec.Client.API.Infrastructure
{
    /// <summary>
    /// Creates the database and its tables when they do not exist yet.
    /// </summary>
    public class ConfigContextInitializer : IHostedService
    {
        private readonly IServiceProvider _serviceProvider;

        public ConfigContextInitializer(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

        public async Task StartAsync(CancellationToken cancellationToken)
        {
            using var scope = _serviceProvider.CreateScope();
            await scope.ServiceProvider.GetRequiredService<ConfigContext>().Database.EnsureCreatedAsync(cancellationToken);
        }

        public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    }
}
