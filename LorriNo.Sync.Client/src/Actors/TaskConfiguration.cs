/*
 * Pairs a task id and its sync configuration with mutable scheduling state: an optional cancelable
 * wakeup and the current run status.
 */
using Akka.Actor;
using LorriNo.Sync.Client.Common;

namespace LorriNo.Sync.Client.Actors;

public class TaskConfiguration
{
    public required Guid TaskId { get; init; }
    public required ISyncConfiguration Configuration { get; init; }
    public ICancelable? ScheduledWakeup { get; set; }
    public RunStatus Status { get; set; }
}
