using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace LanvoTec.IO.FileSystem
{
    public interface IFileSystemHelper : IAsyncDisposable
    {
        Task CreateFolder(string path, CancellationToken cancellationToken);

        Task DeleteFile(string path, CancellationToken cancellationToken);

        Task DeleteFolder(string path, bool recursive, CancellationToken cancellationToken);

        Task<bool> DirectoryExists(string path, CancellationToken cancellationToken);

        Task<bool> FileExists(string path, CancellationToken cancellationToken);

        // Names of the folders directly below path.
        Task<IEnumerable<string>> EnumerateDirectories(string path, CancellationToken cancellationToken);

        // The files directly below path, by name.
        Task<IEnumerable<FileDescription>> EnumerateFiles(string path, CancellationToken cancellationToken);

        Task<DateTime> GetLastWriteTimeUtc(string path, CancellationToken cancellationToken);

        Task SetLastWriteTimeUtc(string path, DateTime lastWriteTimeUtc, CancellationToken cancellationToken);

        Task<Stream> ReadFromFile(string path, FileAccess fileAccess, FileShare fileShare, CancellationToken cancellationToken);

        // Creates the file, or empties it when it exists.
        Task<Stream> WriteToFile(string path, CancellationToken cancellationToken);

        Task MoveFile(string sourcePath, string destinationPath, CancellationToken cancellationToken);
    }

    public interface IFileSystemHelperFactory
    {
        IFileSystemHelper Create();
    }

    public class FileDescription
    {
        public FileDescription(string name, long length, DateTime lastWriteTimeUtc)
        {
            Name = name;
            Length = length;
            LastWriteTimeUtc = lastWriteTimeUtc;
        }

        public string Name { get; }
        public long Length { get; }
        public DateTime LastWriteTimeUtc { get; }
    }
}
