/*
 * Notifies about changes to a move config's task, given a package file count.
 */
using LorriNo.Move.Client.Models;

namespace LorriNo.Move.Client.Services.NotificationService
{
    public interface INotificationService
    {
        Task NotifyChangesToTask(int numPackageFiles, MoveConfig moveConfig, CancellationToken stoppingToken);
    }
}
