/*
 * Builds a desktop notification that counts successfully synced files per change type and posts it
 * through the platform client when the task's configuration enables it. The post is limited to 30
 * seconds, linked to the parent token. The sender always receives Complete, whether notifications
 * are disabled, nothing changed, posting worked, timed out or threw. The actor stops itself after
 * each message.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Akka.Actor;
using Akka.Event;
using LanvoTec.Services.DigitalPlaformClient;
using LanvoTec.Services.DigitalPlaformClient.Dto;
using LorriNo.DirectoryState.Common.Operations.Diff;
using LorriNo.Sync.Client.Common;

namespace LorriNo.Sync.Client.Actors.Destination.SendDesktopNotification;

public sealed class SendDesktopNotificationActor : ReceiveActor
{
    private readonly ILanvoTecClientService _lanvoTecClientService;
    private readonly CancellationToken _parentToken;
    private ILoggingAdapter _log = Logging.GetLogger(Context);

    public SendDesktopNotificationActor(ILanvoTecClientService lanvoTecClientService,
        CancellationToken cancellationToken)
    {
        _lanvoTecClientService = lanvoTecClientService;
        _parentToken = cancellationToken;
        ReceiveAsync<SendDesktopNotificationActorMessages.SendDesktopNotification>(HandleSendDesktopNotification);
    }

    private async Task HandleSendDesktopNotification(
        SendDesktopNotificationActorMessages.SendDesktopNotification message)
    {
        _log = Logging.GetLogger(Context).WithContext(LogContextProperties.ConfigurationId, message.Configuration.TaskId)
            .WithContext(LogContextProperties.ConfigurationName, message.Configuration.Name ?? "Unnamed");
        var sender = Sender;
        var self = Self;
        var context = Context;
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(_parentToken);
        cts.CancelAfter(TimeSpan.FromSeconds(30));
        var token = cts.Token;

        try
        {
            // When notifications are disabled, it replies without posting; the finally block still
            // stops the actor.
            if (!message.Configuration.SendDesktopNotification)
            {
                sender.Tell(new SendDesktopNotificationActorMessages.SendDesktopNotificationComplete());
                return;
            }

            // Folders and failed results are left out, and the remaining files are counted per
            // change type, giving one entry for each distinct change.
            var changes = message.UpdateDestinationFolderResults.Where(res => res.Success && !res.Path.IsFolder)
                .GroupBy(res => res.Change)
                .Select(change => new {Change = change.Key, Files = change.Count()}).ToList();

            // If no file changed successfully, nothing is posted, but Complete is still sent.
            if (changes.Any())
            {
                string? location;
                if (message.Configuration.LocationWindowsShare is not null)
                {
                    // Builds a UNC path in the form \\server\share\path from the share settings.
                    location =
                        $"\\\\{message.Configuration.LocationWindowsShare.ServerAddress}\\{message.Configuration.LocationWindowsShare.ShareName}\\{message.Configuration.LocationWindowsShare.Path}";
                }
                else
                {
                    // Without a share, Location is assumed to be set and is made absolute, so a
                    // relative value resolves against the process's current directory.
                    location = Path.GetFullPath(message.Configuration.Location!);
                }

                // Each group becomes text like "3 files <change>" or "1 file <change>", using the
                // lower-cased change name; the count must be above 1 to get the plural.
                var changesBody = string.Join(", ",
                    changes.Select(c =>
                        $"{c.Files} file{(c.Files > 1 ? "s" : "")} {c.Change.ToString().ToLowerInvariant()}"));

                // Only the last separator is replaced: "3 files a, 1 file b, 2 files c" becomes "3
                // files a, 1 file b and 2 files c". A single group has no separator and stays as
                // it is.
                var index = changesBody.LastIndexOf(", ");
                if (index != -1)
                {
                    changesBody = changesBody.Remove(index, 2).Insert(index, " and ");
                }

                // The location goes into the body and is also passed as the third argument.
                var notification = new NotificationDto("LorriNo",
                    "Sync task " + message.Configuration.Name + " has " + changesBody + " at location " + location,
                    location);

                await _lanvoTecClientService.PostDesktopNotification(notification, token);
            }

            sender.Tell(new SendDesktopNotificationActorMessages.SendDesktopNotificationComplete());
        }
        catch (OperationCanceledException)
        {
            if (!_parentToken.IsCancellationRequested)
            {
                // timeout
                _log.Error("SendDesktopNotification timed out after 30 seconds");
            }

            // A timeout is only logged; the caller still gets Complete, so a notification problem
            // never shows up as a sync failure.
            sender.Tell(new SendDesktopNotificationActorMessages.SendDesktopNotificationComplete());
        }
        catch (Exception e)
        {
            _log.Warning(e, "Error while sending desktop notification");
            // Other errors are logged as warnings, not errors, and also answered with Complete.
            sender.Tell(new SendDesktopNotificationActorMessages.SendDesktopNotificationComplete());
        }
        finally
        {
            context.Stop(self);
        }
    }
}
