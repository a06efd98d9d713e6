using System.Security.Cryptography;
using LanvoTec.IO.FileSystem;
using LorriNo.Move.Client.Models;

namespace LorriNo.Move.Client.Infrastructure.Utils;

/// <summary>
/// File work of the move tasks. Paths go through an IFileSystemHelper, so a location is a local
/// folder or a Windows share, whose paths are relative to the share root. A file's Path is its
/// folder relative to the task's base path, with either separator.
/// </summary>
public static class FileUtils
{
    private static readonly char[] _separators = ['/', '\\'];

    /// <summary>
    /// Decided as FileSystemHelperFactory decides the helper: a share when one is set.
    /// </summary>
    public static string GetBasePath(MoveConfig moveConfig)
    {
        return moveConfig.WindowsShareLocation == null ? moveConfig.Location : moveConfig.WindowsShareLocation.Path ?? string.Empty;
    }

    public static string GetBackupBasePath(MoveConfig moveConfig)
    {
        var backupLocation = moveConfig.BackupLocation;
        return backupLocation.WindowsShareLocation == null ? backupLocation.Location : backupLocation.WindowsShareLocation.Path ?? string.Empty;
    }

    /// <summary>
    /// The file's name relative to the base path, e.g. ("sub\", "a.txt") gives "sub/a.txt" on
    /// Linux and a file directly under the base path gives its name alone.
    /// </summary>
    public static string CombineFilePath(string path, string name)
    {
        return Path.Combine(ToRelativePath(path), name);
    }

    public static string GetFullFilePath(DuaFile duaFile, string basePath)
    {
        return Path.Combine(basePath, CombineFilePath(duaFile.Path, duaFile.Filename));
    }

    /// <summary>
    /// Full paths of all files below a local folder.
    /// </summary>
    public static IEnumerable<string> DirSearch(string directory)
    {
        return Directory.GetFiles(directory, "*", SearchOption.AllDirectories);
    }

    /// <summary>
    /// All files below basePath, each named by its path relative to basePath.
    /// </summary>
    public static async Task<IEnumerable<FileDescription>> EnumerateFiles(string basePath, IFileSystemHelper fileHelper, CancellationToken cancellationToken)
    {
        var files = new List<FileDescription>();
        var folders = new Queue<string>([string.Empty]);
        while (folders.TryDequeue(out var folder))
        {
            var path = Path.Combine(basePath, folder);
            files.AddRange((await fileHelper.EnumerateFiles(path, cancellationToken))
                .Select(x => new FileDescription(Path.Combine(folder, x.Name), x.Length, x.LastWriteTimeUtc)));
            foreach (var directory in await fileHelper.EnumerateDirectories(path, cancellationToken))
            {
                folders.Enqueue(Path.Combine(folder, directory));
            }
        }

        return files;
    }

    public static async Task<long> ReadSize(string path, IFileSystemHelper fileHelper, CancellationToken cancellationToken)
    {
        await using var stream = await fileHelper.ReadFromFile(path, FileAccess.Read, FileShare.ReadWrite, cancellationToken);
        return stream.Length;
    }

    /// <summary>
    /// Base64 of the content's SHA-256, the form the multifile package groups its files by.
    /// </summary>
    public static async Task<string> ReadHash(string path, IFileSystemHelper fileHelper, CancellationToken cancellationToken)
    {
        await using var stream = await fileHelper.ReadFromFile(path, FileAccess.Read, FileShare.Read, cancellationToken);
        return Convert.ToBase64String(await SHA256.HashDataAsync(stream, cancellationToken));
    }

    /// <summary>
    /// Moves a file from the task's location into a local folder, keeping its relative path and
    /// write time. Returns the new path; the copy is removed again when the source cannot be deleted.
    /// </summary>
    public static async Task<string> MoveDuaFile(DuaFile duaFile, string destinationFolder, string basePath, IFileSystemHelper fileHelper, CancellationToken cancellationToken)
    {
        var source = GetFullFilePath(duaFile, basePath);
        var destination = GetFullFilePath(duaFile, destinationFolder);
        Directory.CreateDirectory(Path.GetDirectoryName(destination));
        await using (var input = await fileHelper.ReadFromFile(source, FileAccess.Read, FileShare.Read, cancellationToken))
        await using (var output = File.Create(destination))
        {
            await input.CopyToAsync(output, cancellationToken);
        }

        File.SetLastWriteTimeUtc(destination, await fileHelper.GetLastWriteTimeUtc(source, cancellationToken));
        try
        {
            await fileHelper.DeleteFile(source, cancellationToken);
        }
        catch
        {
            File.Delete(destination);
            throw;
        }

        return destination;
    }

    /// <summary>
    /// Moves a staged file from the local folder back to the task's location; a name taken there
    /// meanwhile gets a date suffix.
    /// </summary>
    public static async Task MoveDuaFileBack(DuaFile duaFile, string folder, string basePath, IFileSystemHelper fileHelper, CancellationToken cancellationToken)
    {
        var source = GetFullFilePath(duaFile, folder);
        var directory = await CreateDirectories(basePath, duaFile.Path, fileHelper, cancellationToken);
        var destination = await AddDateTimeToNameIfExists(fileHelper, Path.Combine(directory, duaFile.Filename), cancellationToken);
        await using (var input = File.OpenRead(source))
        {
            await WriteFileToDisk(destination, duaFile, input, fileHelper, cancellationToken);
        }

        File.Delete(source);
    }

    /// <summary>
    /// Reads size, write time and hash from the staged copy of the file.
    /// </summary>
    public static async Task UpdateDuaFileMetadata(DuaFile duaFile, string folder, IFileSystemHelper fileHelper, CancellationToken cancellationToken)
    {
        var path = GetFullFilePath(duaFile, folder);
        duaFile.Size = await ReadSize(path, fileHelper, cancellationToken);
        duaFile.ModificationTime = await fileHelper.GetLastWriteTimeUtc(path, cancellationToken);
        duaFile.Hash = await ReadHash(path, fileHelper, cancellationToken);
    }

    /// <summary>
    /// Creates basePath and the relative folders below it; returns the deepest folder.
    /// </summary>
    public static async Task<string> CreateDirectories(string basePath, string relativePath, IFileSystemHelper fileHelper, CancellationToken cancellationToken)
    {
        var directory = Path.Combine(basePath, ToRelativePath(relativePath));
        await fileHelper.CreateFolder(directory, cancellationToken);
        return directory;
    }

    /// <summary>
    /// When the file exists, returns the path with the UTC time after the name, e.g.
    /// "a_2026-05-21_14.23.45.12.txt"; otherwise the path itself.
    /// </summary>
    public static async Task<string> AddDateTimeToNameIfExists(IFileSystemHelper fileHelper, string path, CancellationToken cancellationToken)
    {
        return await fileHelper.FileExists(path, cancellationToken) ? AddDateTimeToName(path) : path;
    }

    public static string AddDateTimeToLocalNameIfExists(string path)
    {
        return File.Exists(path) ? AddDateTimeToName(path) : path;
    }

    /// <summary>
    /// Writes the stream from its start and gives the file the package file's write time.
    /// </summary>
    public static async Task WriteFileToDisk(string path, DuaFile duaFile, Stream stream, IFileSystemHelper fileHelper, CancellationToken cancellationToken)
    {
        if (stream.CanSeek)
        {
            stream.Seek(0, SeekOrigin.Begin);
        }

        await using (var output = await fileHelper.WriteToFile(path, cancellationToken))
        {
            await stream.CopyToAsync(output, cancellationToken);
        }

        await fileHelper.SetLastWriteTimeUtc(path, duaFile.ModificationTime, cancellationToken);
    }

    public static Task MoveFile(string sourcePath, string destinationPath, IFileSystemHelper fileHelper, CancellationToken cancellationToken)
    {
        return fileHelper.MoveFile(sourcePath, destinationPath, cancellationToken);
    }

    private static string AddDateTimeToName(string path)
    {
        return Path.Combine(Path.GetDirectoryName(path) ?? string.Empty,
            $"{Path.GetFileNameWithoutExtension(path)}_{DateTime.UtcNow:yyyy-MM-dd_HH.mm.ss.ff}{Path.GetExtension(path)}");
    }

    private static string ToRelativePath(string path)
    {
        return string.Join(Path.DirectorySeparatorChar, (path ?? string.Empty).Split(_separators, StringSplitOptions.RemoveEmptyEntries));
    }
}
