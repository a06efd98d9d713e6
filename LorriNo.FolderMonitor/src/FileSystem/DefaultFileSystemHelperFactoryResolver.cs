/*
 * Turns a sync configuration into a helper factory. It pairs the configuration with the
 * application options captured at construction and a logger under the IFileSystemHelper category.
 * Options are read once through IOptions.Value, so factories resolved later see that same value.
 */
using LanvoTec.IO.FileSystem;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using LorriNo.Sync.Client.Common;
using LorriNo.Sync.Client.Options;

namespace LorriNo.FolderMonitor.FileSystem
{
    public class DefaultFileSystemHelperFactoryResolver : IFileSystemHelperFactoryResolver
    {
        private ApplicationOptions _applicationOptions;
        private readonly ILoggerFactory _loggerFactory;

        public DefaultFileSystemHelperFactoryResolver(
            IOptions<ApplicationOptions> applicationOptions,
            ILoggerFactory loggerFactory)
        {
            _loggerFactory = loggerFactory;
            _applicationOptions = applicationOptions.Value;
        }

        public IFileSystemHelperFactory Resolve(ISyncConfiguration configuration)
        {
            // A new logger and factory are made on every Resolve call; nothing is cached between
            // configurations.
            var logger = _loggerFactory.CreateLogger<IFileSystemHelper>();
            return new DefaultFileSystemHelperFactory(configuration, logger, _applicationOptions);
        }
    }
}
