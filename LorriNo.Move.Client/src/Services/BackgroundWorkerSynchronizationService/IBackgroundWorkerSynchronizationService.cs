/*
 * Shared settable state: one token source and move configs keyed by Guid.
 */
using LorriNo.Move.Client.Models;

namespace LorriNo.Move.Client.Services.BackgroundWorkerSynchronizationService
{
    public interface IBackgroundWorkerSynchronizationService
    {
        CancellationTokenSource CancellationTokenSource { get; set; }
        Dictionary<Guid, MoveConfig> MoveConfigs { get; set; }
    }
}
