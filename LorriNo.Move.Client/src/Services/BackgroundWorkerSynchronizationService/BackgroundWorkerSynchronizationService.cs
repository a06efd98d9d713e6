/*
 * Holds a shared cancellation token source and a Guid-keyed map of move configs; the empty
 * constructor leaves both null until assigned.
 */
using LorriNo.Move.Client.Models;

namespace LorriNo.Move.Client.Services.BackgroundWorkerSynchronizationService;

public class BackgroundWorkerSynchronizationService : IBackgroundWorkerSynchronizationService
{
    public CancellationTokenSource CancellationTokenSource { get; set; }

    public Dictionary<Guid, MoveConfig> MoveConfigs { get; set; }
    public BackgroundWorkerSynchronizationService()
    {
    }
}
