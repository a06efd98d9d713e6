/*
 * Sends a desktop notification through the platform client when a move task receives new package
 * files, but only if the task's config asks for one. The message names the task, the file count
 * and the receiving location. Any failure to post is logged and swallowed, so the caller carries
 * on.
 */
using LanvoTec.Services.DigitalPlaformClient;
using LanvoTec.Services.DigitalPlaformClient.Dto;
using LorriNo.Move.Client.Models;
using LorriNo.Move.Client.Models.Enums;

using Microsoft.Extensions.Logging;

using System.IO;

namespace LorriNo.Move.Client.Services.NotificationService;

public class NotificationService : INotificationService
{
    private readonly ILogger<NotificationService> _logger;
    private readonly ILanvoTecClientService _lanvoTecClientService;

    public NotificationService(ILogger<NotificationService> logger, ILanvoTecClientService lanvoTecClientService)
    {
        _logger = logger;
        _lanvoTecClientService = lanvoTecClientService;
    }

    public async Task NotifyChangesToTask(int numPackageFiles, MoveConfig moveConfig, CancellationToken stoppingToken)
    {
        if (moveConfig.SendDesktopNotification)
        {
            string location;

            // A Windows share location is built as a UNC path: server "srv", share "data" and path
            // "in" give \\srv\data\in. Any other location type resolves the configured path
            // against the current directory.
            if (moveConfig.SourceLocationType == LocationType.WindowsShare)
            {
                location = @"\\" + moveConfig.WindowsShareLocation.ServerAddress + @"\" + moveConfig.WindowsShareLocation.ShareName + @"\" + moveConfig.WindowsShareLocation.Path;
            }
            else
            {
                location = Path.GetFullPath(moveConfig.Location);
            }

            // Only a count above one gets the plural, so both 0 and 1 read "new file".
            NotificationDto notification = new("LorriNo", "Move task " + moveConfig.Name + " has received "
                                        + numPackageFiles.ToString() + (numPackageFiles > 1 ? " new files" : " new file") + " at location " + location, location);

            try
            {
                await _lanvoTecClientService.PostDesktopNotification(notification, stoppingToken);
                _logger.LogDebug("Desktop notification has been sent successfully");
            }
            catch (Exception exc)
            {
                _logger.LogError("Failed to send desktop notification: " + exc.Message);
            }
        }
    }
}
