using LorriNo.Sync.Client.Stores.Domain;

namespace LorriNo.Sync.Client.Stores;

public interface IDestinationTaskStatusStore
{
    Task<DestinationState> GetState(Guid taskId, StateType stateType);

    Task SetState(Guid taskId, StateType stateType, DestinationState state);
}
