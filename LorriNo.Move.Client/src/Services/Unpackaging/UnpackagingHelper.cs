/*
 * Unpacks a downloaded multifile package into the move task's destination through the supplied
 * file system helper. The stream is decompressed to temp files, which are matched to the package's
 * entries by hash. Each entry is then written under the base path, following the config's rule for
 * existing files. Entries written now or in an earlier run are flagged as unpacked in the database
 * in one batch. A per-file failure or a bad multifile signature ends the run and comes back as an
 * ErrorFile in the result; other errors propagate.
 */
using LanvoTec.IO.FileSystem;
using LanvoTec.IO.FileSystem.Samba;
using LorriNo.Move.Client.Helpers;
using LorriNo.Move.Client.Infrastructure;
using LorriNo.Move.Client.Infrastructure.Utils;
using LorriNo.Move.Client.Models;
using LorriNo.Move.Client.Models.Enums;
using LorriNo.Move.Client.Repositories;
using LorriNo.Move.Client.Services.MoveServer.Dto;
using LorriNo.Move.MultiFile;
using Microsoft.EntityFrameworkCore;
using Serilog;

namespace LorriNo.Move.Client.Services.Unpackaging;

public static class UnpackagingHelper
{
    public static async Task<UnpackResult> UnpackPackage(
        Package package,
        MoveConfig moveConfig,
        Stream multiFile,
        IFileSystemHelper fileHelper,
        IFileTransferRepository _fileTransferRepository, DbContextProxy<FileTransferContext> contextProxy,
        IServiceProvider services,
        CancellationToken cancellationToken)

    {
        var basePath = FileUtils.GetBasePath(moveConfig);
        // This check runs before the try, so a mismatch reaches the caller as an exception rather
        // than an UnpackResult.
        if (package.LorriNoId != moveConfig.Guid)
        {
            throw new ArgumentException("Package id does not match the config id.");
        }

        // Rewinds so decompression starts at the header. A non-seekable stream is read from its
        // current position.
        if (multiFile.CanSeek)
        {
            multiFile.Seek(0, SeekOrigin.Begin);
        }

        IEnumerable<TempFile> files = [];
        List<DuaFile> unpackedFiles = [];

        try
        {
            Log.Debug("Decompressing multifile.");
            files = await MultiFileDecompressor.DecompressToTempFile(multiFile, MoveFolderHelper.GetUnpackagingDirectory(moveConfig).ToString(), cancellationToken);

            files.ToList().ForEach(x => x.GetTempFileStream().Position = 0);
            var groupedFiles = HashHelper.GroupByHash(files.Select(x => x.GetTempFileStream()));

            var packageHashes = package.Files.Select(s => s.Hash);
            var fileHashes = groupedFiles.Keys;
            // Every hash named by the package must be among the decompressed files, while extra
            // unlisted files are tolerated. This ArgumentException does not match the catch filter
            // below, so it propagates after the temp files are disposed.
            var diff = packageHashes.Except(fileHashes);
            if (diff.Any())
            {
                throw new ArgumentException("Mismatch between hashes in package and hashes in files.");
            }
            Log.Debug("Unpacking files.");
            foreach (var packageFile in package.Files)
            {
                try
                {
                    // Entries unpacked in an earlier run are not rewritten but still count as
                    // unpacked, so the batch update keeps their flag.
                    if (packageFile.IsUnpacked)
                    {
                        unpackedFiles.Add(packageFile);
                        continue;
                    }
                    // An escaping path throws InvalidDataException. The catch below turns it into
                    // an ErrorFile with code Unknown and ends the loop.
                    EnsureWithinDestination(packageFile.Path, packageFile.Filename);
                    var directoryPath = await FileUtils.CreateDirectories(basePath, packageFile.Path, fileHelper, cancellationToken);
                    var fullFilePath = Path.Combine(directoryPath, packageFile.Filename);
                    // Overwrite mode, or a free target name, writes at the original path after
                    // deleting whatever is there. Otherwise the file is written beside it, with a
                    // UTC timestamp in the form yyyy-MM-dd_HH.mm.ss.ff prepended directly to the
                    // name, with no separator.
                    if ((moveConfig.FileExistsAction == FileExistsAction.Overwrite) || (!await fileHelper.FileExists(fullFilePath, cancellationToken)))
                    {
                        await fileHelper.DeleteFile(fullFilePath, cancellationToken);
                        await FileUtils.WriteFileToDisk(fullFilePath, packageFile, groupedFiles[packageFile.Hash], fileHelper, cancellationToken);
                        Log.Information($"Successfully moved {Path.GetFileName(fullFilePath)} to {Path.GetDirectoryName(fullFilePath)}.");
                    }
                    else
                    {
                        var newFileName = Path.Combine(directoryPath, DateTime.UtcNow.ToString("yyyy-MM-dd_HH.mm.ss.ff") + Path.GetFileName(fullFilePath));
                        Log.Information($"File exists in destination folder, renaming file from {Path.GetFileName(fullFilePath)} to {Path.GetFileName(newFileName)}");
                        await FileUtils.WriteFileToDisk(newFileName, packageFile, groupedFiles[packageFile.Hash], fileHelper, cancellationToken);
                        Log.Information($"Successfully moved {Path.GetFileName(newFileName)} to {Path.GetDirectoryName(newFileName)}.");
                    }

                    unpackedFiles.Add(packageFile);
                }
                catch (Exception ex)
                {
                    Log.Error(ex, $"Failed to unpack package with id {package.Guid}.");
                    var errorCode = ex switch
                    {
                        Samba2Exception { Status: SMBLibrary.NTStatus.STATUS_LOGON_FAILURE } => FileErrorCode.AccessDeniedOrEncryptionFailure,
                        Samba2Exception { Status: SMBLibrary.NTStatus.STATUS_CANNOT_DELETE } => FileErrorCode.AccessDenied,
                        _ => FileErrorCode.Unknown
                    };

                    var errorFile = new ErrorFile
                    {
                        ConfigComputedId = moveConfig.Guid,
                        Error = true,
                        ErrorCode = errorCode,
                        ErrorText = ex.Message,
                        ModTime = packageFile.ModificationTime,
                        Name = packageFile.Filename,
                        Path = packageFile.Path,
                        Size = packageFile.Size
                    };

                    return new UnpackResult()
                    {
                        ErrorFile = errorFile,
                        HasError = true,
                        UnpackagedFiles = unpackedFiles
                    };
                }
            }

            // Reloads the package and its files from the database, and flags the stored entries
            // whose Id matches an unpacked entry.
            var p = await contextProxy.ExecuteAsync(context => context.Packages.Include(x => x.Files)
                                      .FirstOrDefaultAsync(p => p.Id == package.Id));

            foreach (var f in p.Files.Where(f => unpackedFiles.Any(uF => uF.Id == f.Id)))
            {
                f.IsUnpacked = true;
            }

            await _fileTransferRepository.SaveUnpackedDuaFileInBatch(p, contextProxy);
        }
        catch (ArgumentException argEx) when (argEx.Message is "Not a valid Garrato multifile." or "Stream is not a Garrato multifile.")
        {
            // Only the decompressor's signature errors (a short or a wrong header) are handled here,
            // matched by their exact message text; other exceptions propagate to the caller.
            Log.Error(argEx, $"Failed to unpack package with id {package.Guid}.");
            var file = package.Files.FirstOrDefault();

            var errorFile = new ErrorFile
            {
                ConfigComputedId = moveConfig.Guid,
                Error = true,
                ErrorCode = FileErrorCode.WrongSignature,
                ErrorText = argEx.Message,
                Name = file?.Filename ?? package.Guid.ToString(),
                Path = file?.Path ?? MoveFolderHelper.GetMoveFolderDirectory().ToString()
            };

            return new UnpackResult()
            {
                ErrorFile = errorFile,
                HasError = true,
                UnpackagedFiles = unpackedFiles
            };
        }
        finally
        {
            // Dispose of the temp files
            files.ToList().ForEach(x => x.Dispose());
        }

        return new UnpackResult()
        {
            ErrorFile = null,
            HasError = false,
            UnpackagedFiles = unpackedFiles
        };
    }

    /// <summary>
    /// Rejects a directory path with any segment equal to "..", after trimming, split on either
    /// separator: "in/../x" fails while "in/..x" passes, and a null path counts as empty. The file
    /// name must be one plain name: not "." or "..", with no separator, and not rooted.
    /// </summary>
    private static void EnsureWithinDestination(string? path, string? fileName)
    {
        var segments = (path ?? string.Empty).Split('/', '\\');
        if (segments.Any(s => s.Trim() == ".."))
        {
            throw new InvalidDataException($"Package file path '{path}' points outside the destination folder.");
        }

        var name = fileName ?? string.Empty;
        if (name.Trim() is "." or ".." || name.IndexOfAny(['/', '\\']) >= 0 || Path.IsPathRooted(name))
        {
            throw new InvalidDataException($"Package file name '{fileName}' is not a plain file name.");
        }
    }
}

public class UnpackResult
{
    public bool HasError { get; set; }
    public ErrorFile? ErrorFile { get; set; }
    public IEnumerable<DuaFile> UnpackagedFiles { get; set; }
}
