/*
 * Contract for task and file errors, each tied to a move config Guid. Task errors carry a
 * TaskErrorCode and text, and an isSource flag distinguishes the source side from the destination
 * side. File errors arrive as an ErrorFile with unpacked DuaFiles for the destination, and as
 * ErrorFileDto items for the source. Two resolve methods return string collections. The errorCodes
 * filter on ReportTaskErrorResolved defaults to null, and SaveTaskError and
 * RemoveErrorsForDeletedConfigs default their token.
 */
using LorriNo.Move.Client.Models;
using LorriNo.Move.Client.Services.MoveServer.Dto;

namespace LorriNo.Move.Client.Services.ErrorService
{
    public interface IErrorService
    {
        Task SaveTaskError(Guid configId, TaskErrorCode errorCode, string errorText, bool isSource, CancellationToken cancellationToken = default);
        Task ReportTaskErrorResolved(Guid configId, bool isSource, CancellationToken cancellationToken, IEnumerable<TaskErrorCode>? errorCodes = null);
        Task SaveDestinationErrorFiles(Guid configId, ErrorFile errorFile, IEnumerable<DuaFile> unpackedFiles, CancellationToken cancellationToken);
        Task SaveSourceErrorFiles(Guid configId, IEnumerable<ErrorFileDto> errorFileDtos, CancellationToken cancellationToken);
        Task<IEnumerable<string>> ReportSourceErrorFilesResolved(Guid configId, IEnumerable<DuaFile> duaFileDtos, CancellationToken cancellationToken);
        Task<IEnumerable<string>> ResolveRemovedFiles(Guid configId, IEnumerable<string> allFiles, CancellationToken cancellationToken);
        Task ReportDestinationErrorFilesResolved(Guid configId, IEnumerable<DuaFile> packageFiles, CancellationToken cancellationToken);
        Task ReportTaskErrors(CancellationToken cancellationToken);
        Task ReportErrorFiles(CancellationToken cancellationToken);
        Task RemoveErrorsForDeletedConfigs(IReadOnlyCollection<Guid> existingConfigIds, CancellationToken cancellationToken = default);
    }
}
