/*
 * Contract for turning one sync configuration into a factory of file system helpers.
 */
using LanvoTec.IO.FileSystem;
using LorriNo.Sync.Client.Common;

namespace LorriNo.FolderMonitor.FileSystem
{
    public interface IFileSystemHelperFactoryResolver
    {
        IFileSystemHelperFactory Resolve(ISyncConfiguration configuration);
    }
}
