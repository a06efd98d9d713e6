/*
 * Chooses the file system helper for one sync configuration. With no Windows share location it
 * returns a local helper; otherwise it returns a network-share or Samba helper built around that
 * location, picked by the remote file store type in the application options. The share location is
 * read once in the constructor, so a later reassignment on the configuration is not seen by
 * Create.
 */
using LanvoTec.IO.FileSystem;
using LanvoTec.IO.FileSystem.NetworkShare;
using LanvoTec.IO.FileSystem.Samba;
using LanvoTec.IO.FileSystem.Local;
using System;
using Microsoft.Extensions.Logging;
using LorriNo.Sync.Client.Common;
using LorriNo.Sync.Client.Options;

namespace LorriNo.FolderMonitor.FileSystem
{
    public class DefaultFileSystemHelperFactory : IFileSystemHelperFactory
    {
        private readonly ApplicationOptions _applicationOptions; // Meed RemoteFilestoreType
        private readonly ILogger _logger;
        private readonly WindowsShareLocation _locationWindowsShare;

        public DefaultFileSystemHelperFactory(ISyncConfiguration configuration, ILogger logger, ApplicationOptions applicationOptions)
        {
            _applicationOptions = applicationOptions;
            _logger = logger;
            _locationWindowsShare = configuration.LocationWindowsShare;
        }

        public IFileSystemHelper Create()
        {
            // Each call builds a new helper; with no share location the remote store type is never
            // looked at.
            if (_locationWindowsShare == null)
            {
                return new FileSystemHelper();
            }

            // A value that matches neither named arm falls to the discard pattern and throws
            // ArgumentException when Create is called, not at construction.
            return _applicationOptions.RemoteFileStoreType switch
            {
                RemoteFileStoreType.NetworkShare => new NetworkShareHelper(_locationWindowsShare),
                RemoteFileStoreType.Samba => new Smb2FileSystemHelper(_locationWindowsShare, _logger),
                RemoteFileStoreType _ => throw new ArgumentException("Unknown RemoteFileStoreType while resolving FileSystemHelper"),
            };
        }
    }
}
