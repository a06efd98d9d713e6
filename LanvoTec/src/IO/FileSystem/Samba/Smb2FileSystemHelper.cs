using Microsoft.Extensions.Logging;
using SMBLibrary;
using SMBLibrary.Client;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FileAttributes = SMBLibrary.FileAttributes;

namespace LanvoTec.IO.FileSystem.Samba
{
    // Paths are relative to the share root. Every failure the server reports is thrown as a Samba2Exception.
    public class Smb2FileSystemHelper : IFileSystemHelper
    {
        readonly NetworkConfiguration _configuration;
        readonly ILogger _logger;
        SMB2Client _client;
        ISMBFileStore _fileStore;

        public Smb2FileSystemHelper(NetworkConfiguration configuration, ILogger logger)
        {
            _configuration = configuration;
            _logger = logger;
        }

        // Connects on first use, so a helper that is never used opens no connection.
        ISMBFileStore FileStore
        {
            get
            {
                if (_fileStore != null)
                    return _fileStore;

                var share = $@"\\{_configuration.ServerAddress}\{_configuration.ShareName}";
                var client = new SMB2Client();
                if (!client.Connect(_configuration.ServerAddress, SMBTransportType.DirectTCPTransport))
                    throw new Samba2Exception(NTStatus.STATUS_BAD_NETWORK_NAME, $"Could not connect to {_configuration.ServerAddress}");

                try
                {
                    var status = _configuration.SpecifyCredentials
                        ? client.Login(_configuration.Domain ?? string.Empty, _configuration.Username, _configuration.Password)
                        : client.Login(string.Empty, string.Empty, string.Empty);
                    Samba2Exception.ThrowIfFailed(status, $"Could not log in to {_configuration.ServerAddress}");

                    var fileStore = client.TreeConnect(_configuration.ShareName, out status);
                    Samba2Exception.ThrowIfFailed(status, $"Could not connect to {share}");

                    _logger.LogDebug("Connected to {Share}", share);
                    _client = client;
                    _fileStore = fileStore;
                    return fileStore;
                }
                catch
                {
                    client.Disconnect();
                    throw;
                }
            }
        }

        static string ToSharePath(string path) => path.Replace('/', '\\').Trim('\\');

        NTStatus TryOpen(out object handle, string path, AccessMask access, ShareAccess shareAccess, CreateDisposition disposition, CreateOptions options)
        {
            return FileStore.CreateFile(out handle, out _, ToSharePath(path), access | AccessMask.SYNCHRONIZE, FileAttributes.Normal,
                shareAccess, disposition, options | CreateOptions.FILE_SYNCHRONOUS_IO_ALERT, null);
        }

        object Open(string path, AccessMask access, ShareAccess shareAccess, CreateDisposition disposition, CreateOptions options)
        {
            var status = TryOpen(out var handle, path, access, shareAccess, disposition, options);
            Samba2Exception.ThrowIfFailed(status, $"Could not open {path}");
            return handle;
        }

        void Close(object handle) => FileStore.CloseFile(handle);

        Task<bool> Exists(string path, CreateOptions options)
        {
            var status = TryOpen(out var handle, path, AccessMask.GENERIC_READ, ShareAccess.Read | ShareAccess.Write | ShareAccess.Delete,
                CreateDisposition.FILE_OPEN, options);
            switch (status)
            {
                case NTStatus.STATUS_SUCCESS:
                    Close(handle);
                    return Task.FromResult(true);
                case NTStatus.STATUS_OBJECT_NAME_NOT_FOUND:
                case NTStatus.STATUS_OBJECT_PATH_NOT_FOUND:
                case NTStatus.STATUS_NOT_A_DIRECTORY:
                case NTStatus.STATUS_FILE_IS_A_DIRECTORY:
                    return Task.FromResult(false);
                default:
                    throw new Samba2Exception(status, $"Could not open {path}");
            }
        }

        List<FileDirectoryInformation> List(string path)
        {
            var handle = Open(path, AccessMask.GENERIC_READ, ShareAccess.Read | ShareAccess.Write, CreateDisposition.FILE_OPEN, CreateOptions.FILE_DIRECTORY_FILE);
            try
            {
                var status = FileStore.QueryDirectory(out var entries, handle, "*", FileInformationClass.FileDirectoryInformation);
                if (status != NTStatus.STATUS_NO_MORE_FILES)
                    Samba2Exception.ThrowIfFailed(status, $"Could not list {path}");

                return entries.Cast<FileDirectoryInformation>().Where(x => x.FileName != "." && x.FileName != "..").ToList();
            }
            finally
            {
                Close(handle);
            }
        }

        void Delete(string path, CreateOptions options)
        {
            var handle = Open(path, AccessMask.DELETE, ShareAccess.Read | ShareAccess.Write | ShareAccess.Delete, CreateDisposition.FILE_OPEN, options);
            try
            {
                var status = FileStore.SetFileInformation(handle, new FileDispositionInformation { DeletePending = true });
                Samba2Exception.ThrowIfFailed(status, $"Could not delete {path}");
            }
            finally
            {
                Close(handle);
            }
        }

        // Creates the missing folders along the path.
        public Task CreateFolder(string path, CancellationToken cancellationToken)
        {
            var folder = string.Empty;
            foreach (var part in ToSharePath(path).Split('\\', StringSplitOptions.RemoveEmptyEntries))
            {
                folder = folder.Length == 0 ? part : folder + '\\' + part;
                Close(Open(folder, AccessMask.GENERIC_READ, ShareAccess.Read | ShareAccess.Write, CreateDisposition.FILE_OPEN_IF, CreateOptions.FILE_DIRECTORY_FILE));
            }

            return Task.CompletedTask;
        }

        // Like File.Delete, a missing file is no error.
        public Task DeleteFile(string path, CancellationToken cancellationToken)
        {
            try
            {
                Delete(path, CreateOptions.FILE_NON_DIRECTORY_FILE);
            }
            catch (Samba2Exception e) when (e.Status == NTStatus.STATUS_OBJECT_NAME_NOT_FOUND)
            {
            }

            return Task.CompletedTask;
        }

        public async Task DeleteFolder(string path, bool recursive, CancellationToken cancellationToken)
        {
            if (recursive)
            {
                foreach (var entry in List(path))
                {
                    var entryPath = Path.Combine(path, entry.FileName);
                    if ((entry.FileAttributes & FileAttributes.Directory) != 0)
                        await DeleteFolder(entryPath, true, cancellationToken);
                    else
                        Delete(entryPath, CreateOptions.FILE_NON_DIRECTORY_FILE);
                }
            }

            Delete(path, CreateOptions.FILE_DIRECTORY_FILE);
        }

        public Task<bool> DirectoryExists(string path, CancellationToken cancellationToken)
        {
            return Exists(path, CreateOptions.FILE_DIRECTORY_FILE);
        }

        public Task<bool> FileExists(string path, CancellationToken cancellationToken)
        {
            return Exists(path, CreateOptions.FILE_NON_DIRECTORY_FILE);
        }

        public Task<IEnumerable<string>> EnumerateDirectories(string path, CancellationToken cancellationToken)
        {
            return Task.FromResult<IEnumerable<string>>(List(path)
                .Where(x => (x.FileAttributes & FileAttributes.Directory) != 0).Select(x => x.FileName).ToList());
        }

        public Task<IEnumerable<FileDescription>> EnumerateFiles(string path, CancellationToken cancellationToken)
        {
            return Task.FromResult<IEnumerable<FileDescription>>(List(path)
                .Where(x => (x.FileAttributes & FileAttributes.Directory) == 0)
                .Select(x => new FileDescription(x.FileName, x.EndOfFile, x.LastWriteTime)).ToList());
        }

        public Task<DateTime> GetLastWriteTimeUtc(string path, CancellationToken cancellationToken)
        {
            var handle = Open(path, AccessMask.GENERIC_READ, ShareAccess.Read | ShareAccess.Write, CreateDisposition.FILE_OPEN, 0);
            try
            {
                var status = FileStore.GetFileInformation(out var information, handle, FileInformationClass.FileBasicInformation);
                Samba2Exception.ThrowIfFailed(status, $"Could not read the times of {path}");
                return Task.FromResult(((FileBasicInformation)information).LastWriteTime.Time.Value);
            }
            finally
            {
                Close(handle);
            }
        }

        public Task SetLastWriteTimeUtc(string path, DateTime lastWriteTimeUtc, CancellationToken cancellationToken)
        {
            var handle = Open(path, AccessMask.GENERIC_WRITE, ShareAccess.Read | ShareAccess.Write, CreateDisposition.FILE_OPEN, 0);
            try
            {
                var status = FileStore.SetFileInformation(handle, new FileBasicInformation { LastWriteTime = new SetFileTime(lastWriteTimeUtc) });
                Samba2Exception.ThrowIfFailed(status, $"Could not set the write time of {path}");
                return Task.CompletedTask;
            }
            finally
            {
                Close(handle);
            }
        }

        public Task<Stream> ReadFromFile(string path, FileAccess fileAccess, FileShare fileShare, CancellationToken cancellationToken)
        {
            var access = (fileAccess.HasFlag(FileAccess.Read) ? AccessMask.GENERIC_READ : 0)
                | (fileAccess.HasFlag(FileAccess.Write) ? AccessMask.GENERIC_WRITE : 0);
            var handle = Open(path, access, (ShareAccess)(fileShare & (FileShare.Read | FileShare.Write | FileShare.Delete)),
                CreateDisposition.FILE_OPEN, CreateOptions.FILE_NON_DIRECTORY_FILE);
            return Task.FromResult<Stream>(new Smb2FileStream(FileStore, handle, fileAccess.HasFlag(FileAccess.Read), fileAccess.HasFlag(FileAccess.Write)));
        }

        public Task<Stream> WriteToFile(string path, CancellationToken cancellationToken)
        {
            var handle = Open(path, AccessMask.GENERIC_WRITE, ShareAccess.None, CreateDisposition.FILE_OVERWRITE_IF, CreateOptions.FILE_NON_DIRECTORY_FILE);
            return Task.FromResult<Stream>(new Smb2FileStream(FileStore, handle, false, true));
        }

        public Task MoveFile(string sourcePath, string destinationPath, CancellationToken cancellationToken)
        {
            var handle = Open(sourcePath, AccessMask.DELETE, ShareAccess.Read | ShareAccess.Write | ShareAccess.Delete, CreateDisposition.FILE_OPEN, CreateOptions.FILE_NON_DIRECTORY_FILE);
            try
            {
                var status = FileStore.SetFileInformation(handle, new FileRenameInformationType2 { FileName = ToSharePath(destinationPath) });
                Samba2Exception.ThrowIfFailed(status, $"Could not move {sourcePath} to {destinationPath}");
                return Task.CompletedTask;
            }
            finally
            {
                Close(handle);
            }
        }

        public ValueTask DisposeAsync()
        {
            if (_fileStore != null)
            {
                try
                {
                    // The server may have closed an idle connection, and with it the session.
                    if (_client.IsConnected)
                    {
                        _fileStore.Disconnect();
                        _client.Logoff();
                    }
                }
                catch (InvalidOperationException)
                {
                    // The connection was lost while ending the session: the server ended it already.
                }
                finally
                {
                    _client.Disconnect();
                    _fileStore = null;
                }
            }

            return ValueTask.CompletedTask;
        }
    }
}
