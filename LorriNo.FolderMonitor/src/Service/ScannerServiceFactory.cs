using System;
using LanvoTec.IO.FileSystem;
using LorriNo.DirectoryState.Common;
using Microsoft.Extensions.FileSystemGlobbing;
using Microsoft.Extensions.Logging;

namespace LorriNo.FolderMonitor.Service
{
    /// <summary>
    /// Fluent builder for ScannerService; SetDirectory and SetFileSystemHelperFactory must be
    /// called before Build, SetFilter is optional.
    /// </summary>
    public class ScannerServiceFactory : IScannerServiceFactory
    {
        private readonly ILogger<ScannerService> _logger;
        private string _fileSystemPath;
        private IDirectoryState _directoryState;
        private Matcher _filter;
        private IFileSystemHelperFactory _fileSystemHelperFactory;

        public ScannerServiceFactory(ILogger<ScannerService> logger)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Rejects null, empty or whitespace paths; directoryState is not checked here but Build
        /// fails if it is null.
        /// </summary>
        public IScannerServiceFactory SetDirectory(string fileSystemPath, IDirectoryState directoryState)
        {
            if (string.IsNullOrWhiteSpace(fileSystemPath))
            {
                throw new ArgumentException("File system location for directory scanner must be set", nameof(fileSystemPath));
            }

            _fileSystemPath = fileSystemPath;
            _directoryState = directoryState;
            return this;
        }

        /// <summary>
        /// This Matcher is used to filter out files and directories that the service user isn't allowed to see.
        /// If not set, the matcher will not be used to filter. Happens either when not setting the value or by setting it to null.
        /// Relevant if not all files and folders should be exposed to the user. E.g. if the share should be available <b>\xyz</b>,
        /// but the user should <i>only</i> see the files inside a subfolder called <b>\xyz\abc</b>, then set the filter to <b>Matcher().AddInclude("abc/**")</b>.
        ///
        /// Matching scheme according to <a hreh="https://learn.microsoft.com/en-us/dotnet/core/extensions/file-globbing">.NET Docs</a>:
        /// <list type="bullet">
        /// <item><term>abc/file.txt</term><description>selects file.txt</description></item>
        /// <item><term>abc/</term><description>selects all files directly within the abc folder</description></item>
        /// <item><term>abc/*/</term><description>selects files direcly within a direct subfolder of abc, but not further</description></item>
        /// <item><term>abc/**</term><description>selects all files within the abc folder recursively</description></item>
        /// <item><term>**\*.txt</term><description>selects all .txt files recursively</description></item>
        /// <item><term>abc/**/*.txt</term><description>selects all .txt files within abc recursively</description></item>
        /// <item><term>/root/abc/**/*</term><description>All files within /root/abc. Wild carding with leading / is not supported.</description></item>
        /// </list>
        /// </summary>
        public IScannerServiceFactory SetFilter(Matcher filterMatcher)
        {
            _filter = filterMatcher;
            return this;
        }

        public IScannerServiceFactory SetFileSystemHelperFactory(IFileSystemHelperFactory fileSystemHelperFactory)
        {
            _fileSystemHelperFactory = fileSystemHelperFactory;
            return this;
        }

        /// <summary>
        /// A null filter is passed through as is, which makes the scanner keep every file and
        /// folder.
        /// </summary>
        public IScannerService Build()
        {

            // The exception text goes into the parameter-name slot of ArgumentNullException, not
            // the message.
            if (_directoryState == null)
            {
                throw new ArgumentNullException($"Directory is not set. Unable to build {nameof(ScannerService)}. Use {nameof(SetDirectory)}(...) to fix this.");
            }

            if (_fileSystemHelperFactory == null)
            {
                throw new ArgumentNullException($"FileSystemHelperFactory is not set. Unable to build {nameof(ScannerService)}. Use {nameof(SetFileSystemHelperFactory)}(...) to fix this.");
            }

            return new ScannerService(_logger, _fileSystemPath, _directoryState, _fileSystemHelperFactory, _filter);
        }
    }
}
