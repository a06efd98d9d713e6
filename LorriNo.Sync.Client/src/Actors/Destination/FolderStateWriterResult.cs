/*
 * Holds the outcome of one applied change: its path, change type, and whether it succeeded, with
 * an error code and detail when it failed.
 */
using System.Text.Json.Serialization;
using LorriNo.DirectoryState.Common;
using LorriNo.DirectoryState.Common.Operations.Diff;
using LorriNo.Sync.Rest.v2;

namespace LorriNo.Sync.Client.Actors.Destination;

public class FolderStateWriterResult
{
    public IPath Path { get; }

    public StateChange Change { get; }

    public bool Success { get; private set; }
    
    public FileErrorCode FileErrorCode { get; private set; }
    
    public string ErrorDetail { get; private set; }

    /// <summary>
    /// Success starts as given (true by default) until Ok or Error is called. A null path throws.
    /// </summary>
    public FolderStateWriterResult(IPath path, StateChange change, bool success = true)
    {
        Success = success;
        Path = path ?? throw new ArgumentNullException(nameof(path));
        Change = change;
    }

    public void Ok()
    {
        Success = true;
        ErrorDetail = "";
    }

    /// <summary>
    /// FileErrorCode keeps its default value unless Error is called.
    /// </summary>
    public void Error(string errorDetail, FileErrorCode fileErrorCode)
    {
        Success = false;
        ErrorDetail = errorDetail;
        FileErrorCode = fileErrorCode;
    }
}
