/*
 * Registers the installation once from an activation code placed in a local file, then stops. Each
 * pass checks the repository and exits if an installation already exists. Otherwise it reads the
 * file, activates through the unattended installation service, stores the returned identity with a
 * new random password, deletes the file and exits. A missing file or a failure waits 10 minutes
 * before the next pass.
 */
using LanvoTec.Client.API.Infrastructure.Entities;
using LanvoTec.Client.API.Repositories;
using LanvoTec.Client.API.Services.UnattendedInstallation;
using LanvoTec.Client.API.Services.UnattendedInstallation.Dto;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Text;

namespace LanvoTec.Client.API.HostedServices.Unattended;

/// <summary>
/// A hosted service used to handle Unattended Installation.
/// Reads a hash from a file in which is a file with a unique code.
/// If such a file is found, then it will perfom the registration of the client.
/// Will always wait after 10 minutes before attempting to read file for hash.
/// </summary>
public class UnattendedInstallationHostedService : BackgroundService
{
    /// <summary>
    /// Relative path, so it is resolved against the process's current working directory.
    /// </summary>
    private const string _hashFilePath = "InstallationActivation";

    private readonly IServiceProvider _serviceProvider;
    private readonly ILogger<UnattendedInstallationHostedService> _logger;
    private readonly TimeSpan _waitTimeSpan;

    public UnattendedInstallationHostedService(IServiceProvider serviceProvider, ILogger<UnattendedInstallationHostedService> logger)
    {
        _serviceProvider = serviceProvider;
        _logger = logger;
        this._waitTimeSpan = TimeSpan.FromMinutes(10);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        await Task.Yield();

        while (!stoppingToken.IsCancellationRequested)
        {
            bool installationExist = await CheckInstallationExist();
            // Checked first on every pass, so an installation made by other means also ends the
            // service.
            if (installationExist == true)
            {
                break;
            }

            try
            {
                _logger.LogInformation("Checking if registration with activation code can be performed");

                if (File.Exists(_hashFilePath) == true)
                {
                    using (var file = File.OpenRead(_hashFilePath))
                    {
                        using (var reader = new StreamReader(file))
                        {
                            // The whole file is the code and is not trimmed, so a trailing newline
                            // is sent with it.
                            var activationCode = await reader.ReadToEndAsync();
                            if (string.IsNullOrEmpty(activationCode) == false)
                            {
                                _logger.LogInformation("Activation code was found. Registering the installation");

                                using var scope = _serviceProvider.CreateScope();

                                var unattendedInstallationService = scope.ServiceProvider.GetRequiredService<IUnattendedInstallationService>();
                                var installationRepository = scope.ServiceProvider.GetRequiredService<InstallationRepository>();

                                // The password is a new random GUID sent with the request and also
                                // kept locally; the hostname becomes the installation name.
                                var installationRequest = new ActivateUnattendedInstallationDto
                                {
                                    ActivationCode = activationCode,
                                    InstallationName = installationRepository.GetComputerHostname(),
                                    Password = Guid.NewGuid(),
                                };

                                // If activation throws, nothing is stored, the file stays, and the
                                // catch below leads to a retry after the wait.
                                var installation = await unattendedInstallationService.ActivateInstallation(installationRequest, stoppingToken);

                                // The stored password is Base64 of the GUID's 36-character UTF-8
                                // text, which gives 48 characters.
                                byte[] passwordBytes = Encoding.UTF8.GetBytes(installationRequest.Password.ToString());
                                await installationRepository.SetInstallation(new Installation()
                                {
                                    Identity = installation.Username.ToString(),
                                    Name = installation.Name,
                                    Password = Convert.ToBase64String(passwordBytes),
                                    InstallationId = installation.InstallationId,
                                });

                                this._logger.LogInformation($"Successfully performed registration for the installation with name {installation.Name}");
                            }
                        }
                    }

                    // Runs after the using blocks have closed the file; an empty file is also
                    // deleted and ends the service without registering.
                    File.Delete(_hashFilePath);
                    break;
                }
                else
                {
                    this._logger.LogInformation($"No activation code was found, waiting {this._waitTimeSpan.TotalSeconds} seconds");
                }
            }
            catch (Exception ex)
            {
                this._logger.LogError(ex, $"Something went wrong when trying to perform a registration with activation code. Waiting {this._waitTimeSpan.TotalSeconds} seconds before retrying");
            }

            // Waits 10 minutes, logged as 600 seconds; cancellation here throws and ends the
            // service.
            await Task.Delay(this._waitTimeSpan, stoppingToken);
        }
    }

    /// <summary>
    /// Uses its own scope so each check gets a fresh repository.
    /// </summary>
    private async Task<bool> CheckInstallationExist()
    {
        using var scope = _serviceProvider.CreateScope();
        var installationRepository = scope.ServiceProvider.GetRequiredService<InstallationRepository>();
        return await installationRepository.GetInstallation() != null;
    }
}
