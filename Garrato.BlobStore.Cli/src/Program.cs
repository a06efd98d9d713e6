/*
 * Sets up the command-line app with three top-level commands for storing, fetching and deleting.
 * It adds sync, maintenance and utilities branches, whose commands are called as the branch name
 * followed by the command name, such as "sync push". Spectre.Console.Cli parses the arguments,
 * builds the chosen command's settings object and calls the command, and the exit code the command
 * returns becomes the process exit code. An internal attribute for classes is also declared in the
 * OneOf namespace.
 */
using Garrato.BlobStore.Cli.Commands;
using Garrato.BlobStore.Cli.Commands.Sync;
using Garrato.BlobStore.Cli.Commands.Maintenance;
using Garrato.BlobStore.Cli.Commands.Utilities;
using Spectre.Console.Cli;

public class Program
{
    /// <summary>
    /// The value from RunAsync is returned unchanged, so a command's return value, 0 for the
    /// commands shown, is what the shell sees.
    /// </summary>
    private static async Task<int> Main(string[] args)
    {
        var app = new CommandApp();

        app.Configure(configure =>
        {
            // Each registration pairs a command type with its verb, and descriptions and examples
            // only feed the generated help text.
            configure
                .AddCommand<StoreCommand>("store")
                .WithDescription("Store a file in the blob store.")
                .WithExample(["store", "file.txt"]);

            configure
                .AddCommand<FetchCommand>("fetch")
                .WithDescription("Fetch a file from the blob store.")
                .WithExample(["fetch", "-i", "12345678-1234-1234-1234-1234", "-o", "file.txt"]);

            configure
                .AddCommand<DeleteCommand>("delete")
                .WithDescription("Delete a file from the blob store.")
                .WithExample(["delete", "-i", "12345678-1234-1234-1234-1234"]);

            // Commands in a branch are reached only through the branch prefix, so "push" alone is
            // not a valid verb.
            configure.AddBranch(
                "sync",
                sync =>
                {
                    // Both push and pull take the blob id with -i in their examples.
                    sync.AddCommand<SyncPushCommand>("push")
                        .WithDescription("Push a file from the local blob store to the remote blob store.")
                        .WithExample(["sync", "push", "-i", "12345678-1234-1234-1234-1234"]);

                    sync.AddCommand<SyncPullCommand>("pull")
                        .WithDescription("Pull a file from the remote blob store to the local blob store.")
                        .WithExample(["sync", "pull", "-i", "12345678-1234-1234-1234-1234"]);
                }
            );

            configure.AddBranch(
                "maintenance",
                maintenance =>
                {
                    // Each maintenance verb maps to one command type and takes no arguments in its
                    // example.
                    maintenance.AddCommand<MaintenanceRecalculateChunksRefCount>("recalcrefcount")
                        .WithDescription("Recalculate chunk's reference count.")
                        .WithExample(["maintenance", "recalcrefcount"]);

                    maintenance.AddCommand<MaintenanceRemoveZeroRefChunks>("removezerorefcount")
                        .WithDescription("Remove unused chunks with zero reference count.")
                        .WithExample(["maintenance", "removezerorefcount"]);

                    maintenance.AddCommand<MaintenanceCleanupLockAcquire>("cleanuplockacquire")
                        .WithDescription("Acquire the cleanup lock to prevent maintenance operations.")
                        .WithExample(["maintenance", "cleanuplockacquire"]);

                    maintenance.AddCommand<MaintenanceCleanupLockRelease>("cleanuplockrelease")
                        .WithDescription("Release the cleanup lock to allow maintenance operations.")
                        .WithExample(["maintenance", "cleanuplockrelease"]);

                    maintenance.AddCommand<MaintenanceRemoveOneContainerZeroRefChunks>("removeonecontainerzerorefcount")
                        .WithDescription("Remove unused chunks with zero reference count from one container.")
                        .WithExample(["maintenance", "removeonecontainerzerorefcount"]);
                }
            );

            configure.AddBranch(
                "utilities",
                utilities =>
                {
                    // hoh needs no --uri, since its settings derive from CommandSettings rather
                    // than ClientSettings.
                    utilities.AddCommand<HashOfHashCommand>("hoh")
                        .WithDescription("Get hash of hash.")
                        .WithExample(["hash", "-h", "value"]);

                    utilities.AddCommand<ListBlobsCommand>("list-blobs")
                        .WithDescription("List blobs in the blob store.")
                        .WithExample(["list-blobs"]);

                    utilities.AddCommand<ListChunksCommand>("list-chunks")
                        .WithDescription("List the chunks contained in a blob.")
                        .WithExample(["list-chunks", "-i", "12345678-1234-1234-1234-1234"]);

                    utilities.AddCommand<VerifyBlobCommand>("verify-blob")
                        .WithDescription("Verify a blob.")
                        .WithExample(["verify-blob", "-i", "12345678-1234-1234-1234-1234"]);

                    utilities.AddCommand<ReuseCommand>("reuse")
                        .WithDescription("Analyze chunk reuse statistics across all blobs in the store.")
                        .WithExample(["utilities", "reuse"]);
                }
            );
        });

        // Parsing, command selection and help output all happen inside RunAsync.
        return await app.RunAsync(args);
    }
}

namespace OneOf
{
    /// <summary>
    /// The attribute can be used only on classes, at most once per class, and is not passed on to
    /// derived classes.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
    internal sealed class GenerateOneOfAttribute : Attribute;
}
