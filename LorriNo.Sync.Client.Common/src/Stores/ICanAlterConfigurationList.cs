using LorriNo.Sync.Client.Common;

namespace LorriNo.Sync.Client.Stores;

public interface ICanAlterConfigurationList
{
    /// <summary>
    /// Adds the configuration, replacing one with the same task id.
    /// </summary>
    void AddConfiguration(ISyncConfiguration configuration);

    void RemoveConfiguration(Guid taskId);
}
