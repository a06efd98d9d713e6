namespace LorriNo.Sync.Client.Stores.Domain;

/// <summary>
/// Zero is Unknown, so a default or unset value never selects a real state.
/// </summary>
public enum StateType
{
    Unknown = 0,
    LocalState = 1,
    RemoteState = 2,
    DestinationState = 3,
    Unused = 4,
    /// <summary>
    /// A task of the earlier upload implementation whose upload had started.
    /// </summary>
    UploadStarted = 5
}
