/*
 * Keeps the installation's ML-KEM key pair current and its public half registered with the server.
 * Every hour it loads the installation and asks ValidateRotatingKey whether a new key is due. If
 * so, it stores a new pair, sends the public key and marks it sent; otherwise it resends the
 * newest key if that key's upload never completed. Storing before sending means a failed upload
 * leaves an unsent key that the next pass retries.
 */
using LanvoTec.Client.API.Infrastructure.Entities;
using LanvoTec.Client.API.Infrastructure.Utils;
using LanvoTec.Client.API.Repositories;
using LanvoTec.Client.API.Services.Base;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace LanvoTec.Client.API.HostedServices.RotatingKey;
public class KeyRotationService : BackgroundService
{
    private readonly ILogger<KeyRotationService> _logger;
    private readonly IServiceProvider _serviceProvider;

    /// <summary>
    /// Pause between checks; passes that fail with an error also wait this long.
    /// </summary>
    private readonly TimeSpan _delayTimeSpan = TimeSpan.FromMinutes(60);
    private readonly int _keyRotationIntervalDays = 30;

    public KeyRotationService(ILogger<KeyRotationService> logger, IServiceProvider serviceProvider, IOptions<ApplicationOptions> applicationOptions, IConfiguration configuration)
    {
        _logger = logger;
        _serviceProvider = serviceProvider;
        // If this expression yields null, the configuration key KeyRotationIntervalInDays is read,
        // defaulting to 30 when absent.
        _keyRotationIntervalDays = applicationOptions.Value?.KeyRotationIntervalInDays ?? configuration.GetValue<int>("KeyRotationIntervalInDays", 30);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        await Task.Yield();

        _logger.LogInformation("Starting key rotation check service.");

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // Null until an installation exists with OsType set, in which case the loop
                // retries after 60 seconds instead of an hour.
                Installation? installation = await GetInstallation();
                if (installation == null)
                {
                    _logger.LogDebug("Installation is not initialized and runtime information is not set. Waiting 60 seconds before retrying update.");
                    await Task.Delay(TimeSpan.FromSeconds(60), stoppingToken);
                    continue;
                }

                (bool shouldRotateKey, bool keyUploadedToServer, LanvoTec.Client.API.Infrastructure.Entities.RotatingKey? lastRotatingKey) = ValidateRotatingKey(installation);

                if (shouldRotateKey == true)
                {                    
                    // Logs null when there are no keys yet.
                    _logger.LogDebug("Last key rotation date: {LastKeyCreatedAt}. Key rotation started.", installation.RotatingKeys.OrderBy(x => x.CreatedAt).LastOrDefault()?.CreatedAt);

                    RotatingKeyType keyType = RotatingKeyType.MLKEM768;
                    (string privateKey, string publicKey) = CryptographyUtils.GenerateMLKemKeys();

                    using var scope = _serviceProvider.CreateScope();
                    var installationRepository = scope.ServiceProvider.GetRequiredService<InstallationRepository>();

                    // Save new key
                    var newRotatingKey = await installationRepository.AddRotatingKey(privateKey, publicKey, keyType);

                    // Send rotating key to server
                    await SendRotatingPublicKeyToServer(newRotatingKey);
                    await installationRepository.SetRotatingPublicKeySentToServer(newRotatingKey.Id);

                    _logger.LogInformation("Key rotation completed.");
                }
                else
                {
                    // Example: a key was stored but the send threw. On the next pass its age is
                    // under the interval and PublicKeySentToServer is false, so only the upload
                    // and the flag update run.
                    if (keyUploadedToServer == false && lastRotatingKey != null)
                    {
                        _logger.LogDebug("Rotating public key hasn't been sent to server yet. Starting sending public key to server.");

                        using var scope = _serviceProvider.CreateScope();
                        var installationRepository = scope.ServiceProvider.GetRequiredService<InstallationRepository>();

                        // Send rotating key to server
                        await SendRotatingPublicKeyToServer(lastRotatingKey);
                        await installationRepository.SetRotatingPublicKeySentToServer(lastRotatingKey.Id);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error occurred while performing key rotation.");
            }

            // Cancellation during this delay throws and ends ExecuteAsync, which is how the
            // service stops.
            await Task.Delay(_delayTimeSpan, stoppingToken);
        }
    }

    private async Task<Installation?> GetInstallation()
    {
        using var scope = _serviceProvider.CreateScope();
        var installationRepository = scope.ServiceProvider.GetRequiredService<InstallationRepository>();
        var installation = await installationRepository.GetInstallation();
        if (installation == null || installation.OsType == null)
        {
            return null;
        }
        return installation;
    }

    /// <summary>
    /// An empty key list means rotate, with nothing to upload; otherwise the newest key by
    /// CreatedAt is judged. With a 30-day interval, a key created 31 days ago gives TotalDays 31 ≥
    /// 30 and triggers rotation, while one created 29.5 days ago does not. CreatedAt is subtracted
    /// from UtcNow, so it is taken as UTC.
    /// </summary>
    private (bool shouldRotateKey, bool keyUploadedToServer, LanvoTec.Client.API.Infrastructure.Entities.RotatingKey? lastRotatingKey) ValidateRotatingKey(Installation installation)
    {
        if (installation.RotatingKeys.Count == 0)
        {
            return (true, false, null);
        }

        var lastRotatingKey = installation.RotatingKeys.OrderBy(x => x.CreatedAt).Last();
        bool shouldRotateKey = (DateTime.UtcNow - lastRotatingKey.CreatedAt).TotalDays >= _keyRotationIntervalDays;
        bool keyUploadedToServer = lastRotatingKey.PublicKeySentToServer;

        return (shouldRotateKey, keyUploadedToServer, lastRotatingKey);
    }

    /// <summary>
    /// Sends only the key id, the type name and the public key; the private key stays in the local
    /// repository.
    /// </summary>
    private async Task SendRotatingPublicKeyToServer(LanvoTec.Client.API.Infrastructure.Entities.RotatingKey rotatingKey)
    {
        using var scope = _serviceProvider.CreateScope();
        var shoreReportService = scope.ServiceProvider.GetService<IRuntimeInformationShoreReportService>()!;

        await shoreReportService.SendRotatingPublicKey(rotatingKey.Id, rotatingKey.Type.ToString(), rotatingKey.PublicKey);
    }
}
