/*
 * Defines the command-line options that CommandLineParser fills in and Program passes to
 * Application.Run. Only the console flag is read there; the instance is also registered as a
 * singleton.
 */
using CommandLine;

namespace Garrato.BlobStore.Client.Service;

public class ApplicationOptions
{
    /// <summary>
    /// Application.Run treats the process as a service only when this flag is false and no debugger
    /// is attached.
    /// </summary>
    [Option('c', "console", Required = false, Default = false,
        HelpText = "Define this flag if the application should be run in console mode")]
    public bool IsConsoleApplication { get; set; }
    
    [Option('u', "upstream", Required = false, Default = null, HelpText = "The upstream blob store to use")]
    public required Uri? UpstreamBlobStore { get; set; }
    
    [Option('s', "chunkstore-basepath", Required = false, Default = null, HelpText = "The base path for the chunk store")]
    public required string? ChunkStoreBasePath { get; set; }
    
    [Option('b', "transfer-chunk-batch-size", Required = false, Default = null, HelpText = "The size of the batch to use when checking existence and transferring chunks")]
    public required int? BatchSize { get; set; } 
}
