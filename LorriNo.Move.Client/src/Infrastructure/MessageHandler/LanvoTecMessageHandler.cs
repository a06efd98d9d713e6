/*
 * Routes live link notifications by topic to the services that act on them: a config change
 * signal, a new package id, a malware scan result, or a cancellation request. Topics not listed in
 * the switch are ignored. The scan and cancel payloads are JSON read into the records at the end
 * of the file, and failures in those two handlers are logged rather than rethrown.
 */
using System.Text.Json;
using LanvoTec.Messages;
using LorriNo.Move.Client.Models.Enums;
using LorriNo.Move.Client.Services;
using LorriNo.Move.Client.Services.CancelTransmissionService;
using LorriNo.Move.Client.Services.Malware;
using LorriNo.Move.Client.Services.Unpackaging;
using MediatR;

namespace LorriNo.Move.Client.Infrastructure.MessageHandler;

public class LanvoTecMessageHandler : INotificationHandler<LanvoTecNotification>
{
    private readonly ILogger<LanvoTecMessageHandler> _logger;
    private readonly ConfigService _configService;
    private readonly PackageService _packageService;
    private readonly MalwareService _malwareService;
    private readonly ICancelTransmissionService _cancelTransmissionService;

    /// <summary>
    /// Case-insensitive matching lets camelCase JSON names such as "packageId" bind to the records'
    /// PascalCase parameters.
    /// </summary>
    private JsonSerializerOptions _options = new()
    {
        PropertyNameCaseInsensitive = true
    };

    public LanvoTecMessageHandler(
        ILogger<LanvoTecMessageHandler> logger,
        ConfigService configService,
        PackageService packageService,
        MalwareService malwareService,
        ICancelTransmissionService cancelTransmissionService)
    {
        _malwareService = malwareService;
        _logger = logger;
        _configService = configService;
        _packageService = packageService;
        _cancelTransmissionService = cancelTransmissionService;
    }

    public async Task Handle(LanvoTecNotification notification, CancellationToken cancellationToken)
    {
        // The token is checked only here, before dispatch; it is not passed on to the services.
        if (cancellationToken.IsCancellationRequested)
        {
            return;
        }

        switch (notification.Topic)
        {
            case "LorriNo.Move.ConfigChanged":
                _configService.NewConfigurationAvailable();
                break;

            case "LorriNo.Move":
                // The message must be the package Guid text. The Guid constructor throws
                // FormatException on anything else, and this call sits outside any try, so that
                // exception leaves Handle.
                await _packageService.NewPackageAvailable(new Guid(notification.Message));
                break;

            case "LorriNo.Move.MalwarePackageScanned":
                await HandleMalwarePackageScanned(notification);
                break;

            case "LorriNo.Move.CancelTransmission":
                await HandleCancelTransmission(notification);
                break;
        }
    }

    private async Task HandleMalwarePackageScanned(LanvoTecNotification notification)
    {
        try
        {
            // A payload of JSON null gives null here, so reading report.IsClean throws; the catch
            // below logs it.
            var report = JsonSerializer.Deserialize<ScanningReport>(notification.Message, _options)!;

            // Clean packages resume; any other result sends the package to quarantine.
            if (report.IsClean)
            {
                await _malwareService.ResumePackage(report.PackageId);
                return;
            }

            _logger.LogInformation("Handing live link notification for malware scanning complete for package {Package}",
                report.PackageId);
            await _malwareService.QuarantineFiles(report.PackageId, null, true);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Failed to handle malware package scanned");
        }
    }

    private async Task HandleCancelTransmission(LanvoTecNotification notification)
    {
        try
        {
            var cancelPackage = JsonSerializer.Deserialize<CancelPackage>(notification.Message, _options)!;
            // Only flags the package as cancelling; this handler does not wait for the
            // cancellation to finish.
            _cancelTransmissionService.SetPackageCancelling(
                cancelPackage.MoveConfigId,
                cancelPackage.PackageId,
                cancelPackage.CancelPackageType);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Failed to deserialize CancelTransmission message");
        }
    }
}

/// <summary>
/// Positional parameters are filled from the JSON properties of the same names.
/// </summary>
internal record ScanningReport(Guid PackageId, bool IsClean);

internal record CancelPackage(Guid MoveConfigId, Guid PackageId, CancelPackageType CancelPackageType);
