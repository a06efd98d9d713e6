using System.Collections.Concurrent;
using LorriNo.Sync.Client.Common;

namespace LorriNo.Sync.Client.Stores;

/// <summary>
/// Altered by the task supervisors and read from other threads (e.g. the upload chain), so it is
/// kept in a concurrent dictionary; GetConfigurations returns a snapshot.
/// </summary>
public class ActorConfigurationList : IConfigurationList, ICanAlterConfigurationList
{
    private readonly ConcurrentDictionary<Guid, ISyncConfiguration> _configurations = new();

    public IEnumerable<ISyncConfiguration> GetConfigurations() => _configurations.Values.ToArray();

    public ISyncConfiguration? GetConfiguration(Guid taskId) => _configurations.GetValueOrDefault(taskId);

    public void AddConfiguration(ISyncConfiguration configuration) => _configurations[configuration.TaskId] = configuration;

    public void RemoveConfiguration(Guid taskId) => _configurations.TryRemove(taskId, out _);
}
