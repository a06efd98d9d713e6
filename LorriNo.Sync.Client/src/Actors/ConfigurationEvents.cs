/*
 * Message records that announce a task configuration being added, or removed by its id.
 */
using System;

namespace LorriNo.Sync.Client.Actors;

public class ConfigurationEvents
{
    public sealed record ConfigurationAdded(TaskConfiguration Task);

    public sealed record ConfigurationRemoved(Guid TaskId);
}
