/*
 * Fluent builder contract: each Set method returns the factory itself so calls can be chained, and
 * Build produces the scanner from what was set.
 */
using LanvoTec.IO.FileSystem;
using LorriNo.DirectoryState.Common;
using Microsoft.Extensions.FileSystemGlobbing;

namespace LorriNo.FolderMonitor.Service
{
    public interface IScannerServiceFactory
    {
        public IScannerService Build();
        IScannerServiceFactory SetDirectory(string fileSystemPath, IDirectoryState directoryState);
        IScannerServiceFactory SetFilter(Matcher filterMatcher);
        IScannerServiceFactory SetFileSystemHelperFactory(IFileSystemHelperFactory fileSystemHelperFactory);
    }
}
