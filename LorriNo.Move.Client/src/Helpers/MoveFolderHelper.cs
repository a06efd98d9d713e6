using System.Security.AccessControl;
using System.Security.Principal;
using LorriNo.Move.Client.Infrastructure;
using LorriNo.Move.Client.Models;
using Microsoft.Extensions.Options;
using Serilog;

namespace LorriNo.Move.Client.Helpers;

/// <summary>
/// Responsible for folders and files used during unpackaging and malware scanning.
/// </summary>
public static class MoveFolderHelper
{
    private static DirectoryInfo? _moveFolderPath;
    private const string _unpackagingPrefix = "Unpackaging_";
    private const string _toBePackagedPrefix = "ToBePackaged_";
    private const string _packagedDirectory = "Packaged_";

    /// <summary>
    /// Initializes the directories after the server has started.
    /// </summary>
    public static void Initialize(IServiceProvider services)
    {
        // The scope is disposed when this method ends; the options are resolved from the root
        // provider, not from this scope.
        using var scope = services.CreateScope();

        SetupTempFolder(services);
    }

    private static void SetupTempFolder(IServiceProvider services)
    {
        var moveClientOptions = services.GetRequiredService<IOptions<MoveClientOptions>>();

        try
        {
            // An empty or unusable configured path, or a failed access check, falls back to the
            // default folder below the content root.
            var tempFolderPath = moveClientOptions.Value?.TempFolderPath;
            if (!string.IsNullOrEmpty(tempFolderPath))
            {
                var fullPath = Path.GetFullPath(tempFolderPath);
                if (!string.IsNullOrEmpty(fullPath))
                {
                    _moveFolderPath = Directory.CreateDirectory(fullPath);
                }

                // The folder is created before the access check, so a rejected configured folder
                // can remain on disk even though the default is used.
                if (!HasReadWriteAccess(fullPath))
                {
                    throw new UnauthorizedAccessException(
                        $"Temp folder path {fullPath} does not have read and write access.");
                }
                return;
            }
        }
        catch (Exception e)
        {
            Log.Warning(e, "Failed to use configured temp move folder, using default");
        }

        var defaultFolderPath = Path.Combine(Program.GetContentRoot(), "LorriNo.Move.Folder");
        _moveFolderPath = Directory.CreateDirectory(defaultFolderPath);
    }

    /// <summary>
    /// Checks that folder is readable and writeable.
    /// </summary>
    public static bool HasReadWriteAccess(string tempFolderPath)
    {
        try
        {
            var directory = new DirectoryInfo(tempFolderPath);
            var accessControl = directory.GetAccessControl();
            // Rules are read as security identifiers, so inherited and explicit rules are both
            // included.
            var accessRules = accessControl.GetAccessRules(true, true, typeof(SecurityIdentifier));
            using var identity = WindowsIdentity.GetCurrent();
        
            var r = false;
            var w = false;
            foreach (FileSystemAccessRule accessRule in accessRules)
            {
                // Only rules for the current identity or its groups count. Read and write may come
                // from different allow rules; a deny rule on either right rejects the folder.
                if (!Equals(identity.User, accessRule.IdentityReference)
                    && identity.Groups?.Contains(accessRule.IdentityReference) != true)
                {
                    continue;
                }

                var readRule = (FileSystemRights.Read & accessRule.FileSystemRights) != 0;
                var writeRule = (FileSystemRights.Write & accessRule.FileSystemRights) != 0;
                if (accessRule.AccessControlType == AccessControlType.Deny)
                {
                    if (readRule || writeRule)
                    {
                        return false;
                    }

                    continue;
                }

                r |= readRule;
                w |= writeRule;
            }
        
            return r && w;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Returns the folder used for unpackaging and malware scanning.
    /// </summary>
    public static DirectoryInfo GetMoveFolderDirectory()
    {
        if (_moveFolderPath != null)
        {
            return _moveFolderPath;
        }

        // Every path helper depends on this, so Initialize must run before any folder is used.
        throw new InvalidOperationException("Move folder not initialized.");
    }

    /// <summary>
    /// Removes the packed files lying directly in the "Packaged_" folder of a configuration,
    /// so only the per package folders and empty directories remain.
    /// </summary>
    public static void DeleteLegacyPackagedOutput(Guid moveConfigId)
    {
        var packagedPath = Path.Combine(
            GetMoveFolderDirectory().ToString(),
            $"{_packagedDirectory}{moveConfigId}");

        if (!Directory.Exists(packagedPath))
        {
            return;
        }

        // Only files directly inside the folder are deleted; the per package subfolders are kept.
        // Failures are logged at debug level and skipped.
        foreach (var file in new DirectoryInfo(packagedPath).EnumerateFiles())
        {
            try
            {
                file.Delete();
            }
            catch (Exception e)
            {
                Log.Debug(e, "Failed to delete the legacy packed output {Path}", file.FullName);
            }
        }
    }

    /// <summary>
    /// Returns the packed output folder of one package. Every package has its own folder,
    /// so packages of the same configuration can be packed at the same time.
    /// </summary>
    public static DirectoryInfo GetPackagedDirectory(Guid moveConfigId, Guid packageId)
    {
        var packagedPath = Path.Combine(
            GetMoveFolderDirectory().ToString(),
            $"{_packagedDirectory}{moveConfigId}",
            packageId.ToString("N"));

        return Directory.Exists(packagedPath) ? new DirectoryInfo(packagedPath) : Directory.CreateDirectory(packagedPath);
    }

    /// <summary>
    /// Deletes the packed output folder of one package.
    /// </summary>
    public static bool TryDeletePackagedDirectory(Guid moveConfigId, Guid packageId)
    {
        var packagedPath = Path.Combine(
            GetMoveFolderDirectory().ToString(),
            $"{_packagedDirectory}{moveConfigId}",
            packageId.ToString("N"));

        return TryDeleteDirectory(packagedPath);
    }

    /// <summary>
    /// Returns the packed output folders of all packages of a configuration.
    /// </summary>
    public static IEnumerable<DirectoryInfo> EnumeratePackagedDirectories(Guid moveConfigId)
    {
        var packagedPath = Path.Combine(
            GetMoveFolderDirectory().ToString(),
            $"{_packagedDirectory}{moveConfigId}");

        return Directory.Exists(packagedPath)
            ? new DirectoryInfo(packagedPath).EnumerateDirectories()
            : [];
    }

    public static DirectoryInfo GetMoveToBePackagedDirectory(MoveConfig moveConfig)
    {
        var toBePackagedPath =
            Path.Combine(GetMoveFolderDirectory().ToString(), $"{_toBePackagedPrefix}{moveConfig.Guid}");
        // CreateDirectory also returns an existing folder; the Exists check only avoids that call.
        return Directory.Exists(toBePackagedPath) ? new DirectoryInfo(toBePackagedPath) : Directory.CreateDirectory(toBePackagedPath);
    }

    /// <summary>
    /// Returns the tmp folder of one package. Every package is staged in its own folder inside
    /// the shared "ToBePackaged_&lt;config&gt;" folder, so packages of the same configuration can
    /// be transferred at the same time.
    /// </summary>
    public static DirectoryInfo GetPackageTmpFolder(MoveConfig moveConfig, Guid packageId)
    {
        var toBePackagedPath = Path.Combine(
            GetMoveToBePackagedDirectory(moveConfig).ToString(),
            packageId.ToString("N"));

        // Calling GetMoveToBePackagedDirectory also creates the shared parent folder when it is
        // missing.
        return Directory.Exists(toBePackagedPath) ? new DirectoryInfo(toBePackagedPath) : Directory.CreateDirectory(toBePackagedPath);
    }

    /// <summary>
    /// Returns the tmp folder of all packages of a configuration.
    /// </summary>
    public static IEnumerable<DirectoryInfo> EnumeratePackageTmpFolders(MoveConfig moveConfig)
    {
        var toBePackagedPath = Path.Combine(
            GetMoveFolderDirectory().ToString(),
            $"{_toBePackagedPrefix}{moveConfig.Guid}");

        return Directory.Exists(toBePackagedPath)
            ? new DirectoryInfo(toBePackagedPath).EnumerateDirectories()
            : [];
    }

    /// <summary>
    /// Returns true if the shared "ToBePackaged_" folder holds the tmp folder of at least one
    /// package. The shared folder itself is not a package tmp folder.
    /// </summary>
    public static bool HasPackageTmpFolders(Guid moveConfigId)
    {
        var toBePackagedPath = GetSharedTmpFolderPath(moveConfigId);

        return Directory.Exists(toBePackagedPath)
               && new DirectoryInfo(toBePackagedPath).EnumerateDirectories().Any(x => TryGetTmpFolderPackageId(x) != null);
    }

    /// <summary>
    /// Returns the package id of a tmp folder, or null if the folder is not the tmp folder of a package.
    /// </summary>
    public static Guid? TryGetTmpFolderPackageId(DirectoryInfo tmpFolderPath)
    {
        // Only the exact "N" form is accepted, so a hyphenated GUID name is treated as legacy
        // content.
        return Guid.TryParseExact(tmpFolderPath.Name, "N", out var packageId) ? packageId : null;
    }

    /// <summary>
    /// Returns the directory a cancelled package is kept in. Each configuration and each
    /// package gets its own directory.
    /// </summary>
    public static string GetCancelledPackageDirectory(string sanitizedConfigName, Guid packageId)
    {
        return Path.Combine(
            Program.GetContentRoot(),
            "LorriNo.Move.Cancelled",
            sanitizedConfigName,
            packageId.ToString());
    }

    /// <summary>
    /// Moves the folder a package was downloaded into to the package's own folder inside the
    /// shared "ToBePackaged_" folder, unless it is already there.
    /// </summary>
    public static DirectoryInfo RenamePackageTmpFolder(Guid moveConfigId, DirectoryInfo tmpFolderPath, Guid packageId)
    {
        var target = Path.Combine(
            GetMoveFolderDirectory().ToString(),
            $"{_toBePackagedPrefix}{moveConfigId}",
            packageId.ToString("N"));

        // Paths are compared without trailing separators and ignoring case, so "...\\abc\\" and
        // "...\\ABC" count as the same folder and no move is attempted.
        if (string.Equals(TrimTrailingSeparators(tmpFolderPath.FullName), TrimTrailingSeparators(target), StringComparison.OrdinalIgnoreCase))
        {
            return tmpFolderPath;
        }

        // Throws if the target already exists or lies on another volume; the caller handles that.
        Directory.Move(tmpFolderPath.FullName, target);
        return new DirectoryInfo(target);
    }

    /// <summary>
    /// Returns the files in the shared "ToBePackaged_" folder that do not belong to the tmp
    /// folder of a package.
    /// </summary>
    public static IEnumerable<string> EnumerateLegacyTmpFolderContent(MoveConfig moveConfig)
    {
        return EnumerateLegacyTmpFolderContent(moveConfig.Guid);
    }

    /// <summary>
    /// Returns the files in the shared "ToBePackaged_" folder that do not belong to the tmp
    /// folder of a package. Per package tmp folders are left out.
    /// </summary>
    public static IEnumerable<string> EnumerateLegacyTmpFolderContent(Guid moveConfigId)
    {
        var toBePackagedPath = GetSharedTmpFolderPath(moveConfigId);
        if (!Directory.Exists(toBePackagedPath))
        {
            return [];
        }

        var toBePackagedDirectory = new DirectoryInfo(toBePackagedPath);
        // Files directly in the shared folder, plus every file inside its non-package subfolders
        // at any depth.
        return toBePackagedDirectory.GetFiles().Select(x => x.FullName)
            .Concat(toBePackagedDirectory.GetDirectories()
                .Where(x => TryGetTmpFolderPackageId(x) == null)
                .SelectMany(x => Directory.EnumerateFiles(x.FullName, "*", SearchOption.AllDirectories)));
    }

    /// <summary>
    /// Returns true if the given tmp folder currently holds any file. An unreadable folder is
    /// treated as holding something, so nothing is deleted on doubt.
    /// </summary>
    public static bool HasTmpFolderContent(Guid moveConfigId, DirectoryInfo tmpFolderPath)
    {
        try
        {
            // For the shared folder, only legacy content counts; files belonging to other packages
            // do not make it "non-empty".
            if (IsSharedTmpFolder(moveConfigId, tmpFolderPath))
            {
                return EnumerateLegacyTmpFolderContent(moveConfigId).Any();
            }

            return Directory.Exists(tmpFolderPath.FullName)
                   && Directory.EnumerateFiles(tmpFolderPath.FullName, "*", SearchOption.AllDirectories).Any();
        }
        catch (Exception e)
        {
            Log.Warning(e, "Could not tell whether files are still staged in {Path}, assuming they are", tmpFolderPath.FullName);
            // True on any error, so cleanup that checks this keeps the files.
            return true;
        }
    }

    /// <summary>
    /// Returns true if the given folder is the shared "ToBePackaged_" folder rather than the
    /// tmp folder of a single package.
    /// </summary>
    public static bool IsSharedTmpFolder(Guid moveConfigId, DirectoryInfo tmpFolderPath)
    {
        return string.Equals(
            TrimTrailingSeparators(tmpFolderPath.FullName),
            TrimTrailingSeparators(GetSharedTmpFolderPath(moveConfigId)),
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Deletes the tmp folder of a transmission without touching other packages that still
    /// run in the shared "ToBePackaged_" folder.
    /// </summary>
    public static void DeleteTmpFolder(Guid moveConfigId, DirectoryInfo tmpFolderPath)
    {
        if (!tmpFolderPath.Exists)
        {
            return;
        }

        if (!IsSharedTmpFolder(moveConfigId, tmpFolderPath))
        {
            tmpFolderPath.Delete(true);
            return;
        }

        // For the shared folder, only loose files and non-package subfolders are removed; package
        // folders of running transmissions stay.
        foreach (var file in tmpFolderPath.GetFiles())
        {
            file.Delete();
        }

        foreach (var directory in tmpFolderPath.GetDirectories().Where(x => TryGetTmpFolderPackageId(x) == null))
        {
            directory.Delete(true);
        }
    }

    /// <summary>
    /// Deletes the "ToBePackaged_" and "Packaged_" folders of a deleted move configuration.
    /// The "ToBePackaged_" folder is kept while it still holds staged files.
    /// </summary>
    public static void TryDeleteConfigurationDirectories(Guid moveConfigId)
    {
        var toBePackagedPath = GetSharedTmpFolderPath(moveConfigId);
        // A folder that cannot be read counts as holding files and is kept.
        if (!HasStagedFiles(toBePackagedPath))
        {
            TryDeleteDirectory(toBePackagedPath);
        }

        TryDeleteDirectory(Path.Combine(
            GetMoveFolderDirectory().ToString(),
            $"{_packagedDirectory}{moveConfigId}"));
    }

    private static bool HasStagedFiles(string path)
    {
        try
        {
            return Directory.Exists(path)
                   && Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories).Any();
        }
        catch (Exception e)
        {
            Log.Warning(e, "Could not tell whether files are still staged in {Path}, assuming they are", path);
            return true;
        }
    }

    /// <summary>
    /// Returns the error_files folder, which is kept in the local move folder.
    /// </summary>
    public static string GetErrorFilesRootDirectory()
    {
        return Path.Combine(GetMoveFolderDirectory().ToString(), "error_files");
    }

    /// <summary>
    /// Returns the error files folder of one package, named after its configuration and package.
    /// </summary>
    public static string GetErrorFilesDirectory(Guid moveConfigId, Guid? packageId)
    {
        return Path.Combine(
            GetErrorFilesRootDirectory(),
            $"{_toBePackagedPrefix}{moveConfigId}_{packageId ?? Guid.Empty}");
    }

    private static string GetSharedTmpFolderPath(Guid moveConfigId)
    {
        return Path.Combine(GetMoveFolderDirectory().ToString(), $"{_toBePackagedPrefix}{moveConfigId}");
    }

    private static string TrimTrailingSeparators(string path)
    {
        return path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    }

    public static DirectoryInfo GetUnpackagingDirectory(MoveConfig moveConfig)
    {
        var unpackagingPath =
            Path.Combine(GetMoveFolderDirectory().ToString(), $"{_unpackagingPrefix}{moveConfig.Guid}");
        return Directory.Exists(unpackagingPath) ? new DirectoryInfo(unpackagingPath) : Directory.CreateDirectory(unpackagingPath);
    }

    public static bool TryDeleteUnpackagingDirectory(MoveConfig moveConfig)
    {
        var unpackagingPath =
            Path.Combine(GetMoveFolderDirectory().ToString(), $"{_unpackagingPrefix}{moveConfig.Guid}");
        return TryDeleteDirectory(unpackagingPath);
    }

    public static void DeleteUnpackagingDirectories()
    {
        Log.Debug("Deleting unpackaging directories");
        try
        {
            var moveCloudFolder = GetMoveFolderDirectory();

            var foldersToDelete = moveCloudFolder.EnumerateDirectories()
                .Where(x => x.Name.StartsWith(_unpackagingPrefix));
            foreach (var folder in foldersToDelete)
            {
                Log.Debug("Deleting " + folder.FullName);
                folder.Delete(true);
            }

            Log.Debug("Finished deleting unpackaging directories");
        }
        catch (Exception e)
        {
            // The first failure stops the loop; folders that were already deleted stay deleted.
            Log.Debug("Failed to delete all unpackaging directories " + e.Message + ", will try again later");
        }
    }

    public static bool TryDeleteDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path))
            {
                var directory = new DirectoryInfo(path);
                directory.Delete(true);
                Log.Debug("Deleted " + path);
            }

            // A folder that does not exist counts as deleted.
            return true;
        }
        catch (Exception _)
        {
            Log.Debug("Failed to delete " + path);
            return false;
        }
    }
}
