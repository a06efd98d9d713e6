/*
 * A file entry in the scanned tree that carries its size, modification time, an optional
 * blob-store id and a hash, and can stream its own contents. ReadFile rebuilds the path from the
 * folder path given at construction plus the name, and copies the file through the helper that
 * listed it.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using LanvoTec.IO.FileSystem;
using LorriNo.DirectoryState.Common;

namespace LorriNo.FolderMonitor.FileSystem
{
    public sealed class FileSystemFile : FileState, IExistingFileState
    {
        private readonly string _fileSystemRoot;
        private readonly IFileSystemHelper _fileSystemHelper;
        public long Size { get; }
        public DateTime LastModificationTimeUtc { get; }
        public Guid? BlobStoreFileId { get; set; }
        public string Hash { get; set; }

        public FileSystemFile(string fileSystemRoot, IFileSystemHelper fileSystemHelper, string name, long size, DateTime lastModificationTimeUtc, IDirectoryState folder) : base(name, folder)
        {
            _fileSystemHelper = fileSystemHelper;
            Size = size;
            LastModificationTimeUtc = lastModificationTimeUtc;
            _fileSystemRoot = fileSystemRoot;
        }

        public async Task ReadFile(Stream output)
        {
            var filePath = Path.Combine(_fileSystemRoot, Name);
            // The file is requested read-only with FileShare.Read and without cancellation, and
            // the stream is disposed once the copy ends.
            await using var fileStream = await _fileSystemHelper.ReadFromFile(filePath, FileAccess.Read, FileShare.Read, CancellationToken.None);
            await fileStream.CopyToAsync(output);
        }

        /// <summary>
        /// Disposes the helper itself, and every file built in the same Populate call holds that
        /// same helper instance.
        /// </summary>
        public ValueTask DisposeAsync()
        {
            return _fileSystemHelper.DisposeAsync();
        }
    }
}
