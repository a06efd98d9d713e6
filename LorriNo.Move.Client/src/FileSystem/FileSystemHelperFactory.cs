/*
 * Chooses a file system helper for a move config or a backup location. With no Windows share set,
 * it returns a plain local FileSystemHelper. Otherwise it returns an Smb2FileSystemHelper built
 * from the share's server, share name and credentials. Both public methods make the same choice
 * and share the private mapping to NetworkConfiguration; only the SMB helper receives a logger.
 */
using LanvoTec.IO.FileSystem;
using LanvoTec.IO.FileSystem.Local;
using LanvoTec.IO.FileSystem.Samba;
using LorriNo.Move.Client.Models;
using Microsoft.Extensions.Logging;
using WindowsShareLocation = LorriNo.Move.Client.Models.WindowsShareLocation;
using Microsoft.Extensions.Logging.Abstractions;

namespace LorriNo.Move.Client.FileSystem
{
    public class FileSystemHelperFactory
    {
        private readonly ILoggerFactory _loggerFactory;

        public FileSystemHelperFactory(
            ILoggerFactory loggerFactory)
        {
            _loggerFactory = loggerFactory;
        }

        public IFileSystemHelper CreateFileHelper(MoveConfig moveConfig)
        {
            if (moveConfig.WindowsShareLocation == null)
            {
                // A null share location is the only case that selects local access, and no logger
                // is created for it.
                return new FileSystemHelper();
            }

            // The logger category is the IFileSystemHelper interface, not the concrete SMB type.
            var logger = _loggerFactory.CreateLogger<IFileSystemHelper>();
            return new Smb2FileSystemHelper(CreateNetworkConfiguration(moveConfig.WindowsShareLocation), logger);
        }

        /// <summary>
        /// Uses the same selection as CreateFileHelper, keyed on the backup location's share
        /// instead of the config's.
        /// </summary>
        public IFileSystemHelper CreateBackupFileHelper(BackupLocation backupLocation)
        {
            if (backupLocation.WindowsShareLocation == null)
            {
                return new FileSystemHelper();
            }

            var logger = _loggerFactory.CreateLogger<IFileSystemHelper>();
            return new Smb2FileSystemHelper(CreateNetworkConfiguration(backupLocation.WindowsShareLocation), logger);
        }

        private NetworkConfiguration CreateNetworkConfiguration(WindowsShareLocation windowsShareLocation)
        {
            // Requires Credentials to be non-null whatever SpecifyCredentials holds, because
            // Domain, Password and Username are read from it unconditionally.
            return new NetworkConfiguration
            {
                Domain = windowsShareLocation.Credentials.Domain,
                Password = windowsShareLocation.Credentials.Password,
                ServerAddress = windowsShareLocation.ServerAddress,
                ShareName = windowsShareLocation.ShareName,
                SpecifyCredentials = windowsShareLocation.SpecifyCredentials,
                Username = windowsShareLocation.Credentials.Username
            };
        }
    }
}
