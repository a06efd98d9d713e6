/*
 * Akka message records that add, replace, remove, pause, resume or query sync configurations; add
 * and replace carry a whole ISyncConfiguration, while single-task messages identify it by task
 * Guid.
 */
using Akka.Actor;

using LorriNo.Sync.Client.Common;
using LorriNo.Sync.Client.Stores.Domain;

namespace LorriNo.Sync.Client.Actors;

public static class TaskSupervisorMessages
{
    public sealed record AddConfiguration(ISyncConfiguration Configuration);
    public sealed record ReplaceConfiguration(ISyncConfiguration Configuration);
    public sealed record RemoveConfiguration(Guid TaskId);
    public sealed record PauseConfiguration(Guid TaskId);
    public sealed record ResumeConfiguration(Guid TaskId);
    public sealed record GetConfigurations();
    public sealed record GetConfiguration(Guid TaskId);
    /// <summary>
    /// Carries no fields, so it names no task.
    /// </summary>
    public sealed record RunFailed();
}
