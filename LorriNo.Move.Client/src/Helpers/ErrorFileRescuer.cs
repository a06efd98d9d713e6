namespace LorriNo.Move.Client.Helpers;

/// <summary>
/// Rescues the files of a failed package into the local error_files folder.
/// </summary>
public static class ErrorFileRescuer
{
    /// <summary>
    /// Moves the given tmp folder into the local error_files folder.
    /// The shared "to be packaged" folder is owned by the whole move config, not by a single
    /// package, and is never moved. If it still holds other packages the rescue is skipped.
    /// </summary>
    /// <returns>False if the files could not be rescued and should stay staged.</returns>
    public static bool TryRescueToErrorFiles(Guid moveConfigId, Guid? packageGuid,
        DirectoryInfo? tmpFolderPath, Microsoft.Extensions.Logging.ILogger logger)
    {
        try
        {
            // A missing folder counts as success: there is nothing left to keep staged, so the
            // caller does not need to retry.
            if (tmpFolderPath == null || !Directory.Exists(tmpFolderPath.FullName))
            {
                logger.LogWarning("Package {PackageId} failed, but its tmp folder {Folder} no longer exists. Nothing to move to error_files.",
                    packageGuid, tmpFolderPath?.FullName);
                return true;
            }

            // The shared folder is only moved when no package tmp folder remains inside it. Moving
            // it otherwise would carry along the files of packages that are still in progress.
            if (MoveFolderHelper.IsSharedTmpFolder(moveConfigId, tmpFolderPath) &&
                MoveFolderHelper.HasPackageTmpFolders(moveConfigId))
            {
                logger.LogWarning("Package {PackageId} is staged in the shared folder {Folder} alongside other packages, leaving its files there.", packageGuid, tmpFolderPath.FullName);
                return false;
            }

            // The root must exist before MoveTo, which does not create missing parent folders.
            Directory.CreateDirectory(MoveFolderHelper.GetErrorFilesRootDirectory());
            // The destination is chosen just before the move, so an earlier rescue of the same
            // package is never overwritten.
            var errorPath = FreeErrorFilesDirectory(moveConfigId, packageGuid);
            tmpFolderPath.MoveTo(errorPath);

            logger.LogError("Failed to move package with id {PackageId}, its files were moved to {ErrorFolder}", 
                packageGuid, errorPath);
            return true;
        }
        catch (Exception e)
        {
            logger.LogError(e, "Could not move the tmp folder of package {PackageId} to error_files, its files stay staged: {Message}",
                packageGuid, e.Message);
            return false;
        }
    }

    /// <summary>
    /// Picks a destination inside the error_files folder that does not exist yet, so a later
    /// failure of the same package never overwrites the files of an earlier one.
    /// </summary>
    private static string FreeErrorFilesDirectory(Guid moveConfigId, Guid? packageGuid)
    {
        var errorPath = MoveFolderHelper.GetErrorFilesDirectory(moveConfigId, packageGuid);
        if (!Directory.Exists(errorPath))
        {
            return errorPath;
        }

        var timestamp = DateTime.UtcNow.ToString(".yyyy-MM-dd_HH.mm.ss.ff");
        var candidate = errorPath + timestamp;
        for (var i = 2; Directory.Exists(candidate); i++)
        {
            candidate = $"{errorPath}{timestamp}_{i}";
        }

        return candidate;
    }
}
