/*
 * Command-line options read through CommandLineParser attributes: console mode, debug mode, the
 * remote file store type and the wait between folder scans.
 */
using CommandLine;

namespace LorriNo.Sync.Client.Options
{
    public class ApplicationOptions
    {
        /// <summary>
        /// Absent flags fall back to false.
        /// </summary>
        [Option(shortName: 'c', longName: "console", Required = false, Default = false, HelpText = "Define this flag if the application should be run in console mode")]
        public bool IsConsoleApplication { get; set; }

        [Option(shortName: 'd', longName: "debug", Required = false, Default = false, HelpText = "Define this flag if the application should be run in debug mode")]
        public bool Debug { get; set; }

        /// <summary>
        /// Defaults to Samba when --remotefstype is not given.
        /// </summary>
        [Option(shortName: 'r', longName: "remotefstype", Required = false, Default = RemoteFileStoreType.Samba, HelpText = "Set the method to be used when handling remote files")]
        public RemoteFileStoreType RemoteFileStoreType { get; set; }

        /// <summary>
        /// The value is in seconds and defaults to 30 when --fsWaitTime is omitted.
        /// </summary>
        [Option(longName: "fsWaitTime", Required = false, Default = 30, HelpText = "Set the wait time, in seconds, between each folder scan")]
        public int FileScannerWaitTime { get; set; }
    }
}
