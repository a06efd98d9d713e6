using LorriNo.DirectoryState.Common;
using LorriNo.DirectoryState.Common.Operations.Diff;

namespace LorriNo.Sync.Synchronizer.Services.StateService.Domain;

/// <summary>
/// A state diff sent to the Sync server, with the id the server knows the file by.
/// </summary>
public class TransmissionStateDiff : IStateDiff
{
    public StateChange ChangeType { get; init; }
    public IPath Path { get; init; }
    public IExistingFileState FileInfo { get; init; }
    public TimeSpan DiffDuration { get; init; }
    public long SizeDifference { get; init; }
    public Guid UniqueFileIdentifier { get; init; }
}
