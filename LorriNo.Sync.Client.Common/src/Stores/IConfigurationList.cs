using LorriNo.Sync.Client.Common;

namespace LorriNo.Sync.Client.Stores;

/// <summary>
/// The task configurations the client currently runs.
/// </summary>
public interface IConfigurationList
{
    IEnumerable<ISyncConfiguration> GetConfigurations();

    ISyncConfiguration? GetConfiguration(Guid taskId);
}
