using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace LanvoTec.IO.FileSystem.Local
{
    public class FileSystemHelper : IFileSystemHelper
    {
        // Maps a path given by the caller to the path on disk.
        protected virtual string GetFullPath(string path) => path;

        public Task CreateFolder(string path, CancellationToken cancellationToken)
        {
            Directory.CreateDirectory(GetFullPath(path));
            return Task.CompletedTask;
        }

        public Task DeleteFile(string path, CancellationToken cancellationToken)
        {
            File.Delete(GetFullPath(path));
            return Task.CompletedTask;
        }

        public Task DeleteFolder(string path, bool recursive, CancellationToken cancellationToken)
        {
            Directory.Delete(GetFullPath(path), recursive);
            return Task.CompletedTask;
        }

        public Task<bool> DirectoryExists(string path, CancellationToken cancellationToken)
        {
            return Task.FromResult(Directory.Exists(GetFullPath(path)));
        }

        public Task<bool> FileExists(string path, CancellationToken cancellationToken)
        {
            return Task.FromResult(File.Exists(GetFullPath(path)));
        }

        public Task<IEnumerable<string>> EnumerateDirectories(string path, CancellationToken cancellationToken)
        {
            return Task.FromResult<IEnumerable<string>>(
                new DirectoryInfo(GetFullPath(path)).EnumerateDirectories().Select(x => x.Name).ToList());
        }

        public Task<IEnumerable<FileDescription>> EnumerateFiles(string path, CancellationToken cancellationToken)
        {
            return Task.FromResult<IEnumerable<FileDescription>>(
                new DirectoryInfo(GetFullPath(path)).EnumerateFiles()
                    .Select(x => new FileDescription(x.Name, x.Length, x.LastWriteTimeUtc)).ToList());
        }

        public Task<DateTime> GetLastWriteTimeUtc(string path, CancellationToken cancellationToken)
        {
            return Task.FromResult(File.GetLastWriteTimeUtc(GetFullPath(path)));
        }

        public Task SetLastWriteTimeUtc(string path, DateTime lastWriteTimeUtc, CancellationToken cancellationToken)
        {
            File.SetLastWriteTimeUtc(GetFullPath(path), lastWriteTimeUtc);
            return Task.CompletedTask;
        }

        public Task<Stream> ReadFromFile(string path, FileAccess fileAccess, FileShare fileShare, CancellationToken cancellationToken)
        {
            return Task.FromResult<Stream>(new FileStream(GetFullPath(path), FileMode.Open, fileAccess, fileShare));
        }

        public Task<Stream> WriteToFile(string path, CancellationToken cancellationToken)
        {
            return Task.FromResult<Stream>(new FileStream(GetFullPath(path), FileMode.Create, FileAccess.Write, FileShare.None));
        }

        public Task MoveFile(string sourcePath, string destinationPath, CancellationToken cancellationToken)
        {
            File.Move(GetFullPath(sourcePath), GetFullPath(destinationPath));
            return Task.CompletedTask;
        }

        public virtual ValueTask DisposeAsync()
        {
            return ValueTask.CompletedTask;
        }
    }
}
