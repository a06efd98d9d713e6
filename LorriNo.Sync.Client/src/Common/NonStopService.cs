/*
 * Runs a derived class's sync work in an endless hosted loop, and separately checks whether a
 * folder path may be used as a sync location. NonStopService calls ExecuteSyncTaskAsync again each
 * time it returns, until the host's stopping token is cancelled. Cancellation exceptions are
 * swallowed silently, and any other exception is logged and followed by a pause before the next
 * attempt. IsValidLocation expands a path to its full form and rejects it if it starts with an
 * entry from GetForbiddenPaths or is a drive root.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace LorriNo.Sync.Client.Common;

public abstract class NonStopService : BackgroundService
{
    private readonly string _name;
    protected readonly ILogger _logger;
    /// <summary>
    /// Pause after a failed run; it is 30 seconds when the constructor receives null.
    /// </summary>
    private readonly TimeSpan _delayOnError;

    protected abstract Task ExecuteSyncTaskAsync(CancellationToken cancellationToken);

    protected NonStopService(ILogger logger, string name, TimeSpan? delayOnError = null)
    {
        if (logger == null)
        {
            throw new ArgumentNullException("logger");
        }

        _logger = logger;
        _name = name;
        _delayOnError = delayOnError ?? TimeSpan.FromSeconds(30);
    }

    /// <summary>
    /// Sealed, so derived classes supply their work only through ExecuteSyncTaskAsync, and the loop
    /// and error handling stay the same for all of them.
    /// </summary>
    protected override sealed async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("Task {name} is starting.", _name);
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await ExecuteSyncTaskAsync(stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
            catch(Exception ex)
            {
                _logger.LogError(ex,
                    "{name}: Uncaught exception: {error}. Suspending operation for {delay} seconds.",
                    _name,
                    ex.Message,
                    _delayOnError.TotalSeconds);

                // This delay sits in the catch block, outside the try, so a cancellation during it
                // ends ExecuteAsync with an exception instead of reaching the final log line.
                await Task.Delay(_delayOnError, stoppingToken).ConfigureAwait(false);
            }
        }

        _logger.LogInformation("Task {name} stopped.", _name);
    }
}

public static class SyncTaskExtensions
{
    /// <summary>
    /// Returns false and sets forbiddenPath to the matching entry when the full path starts with a
    /// forbidden folder (case-insensitive) or equals its drive root. Example: on Windows,
    /// "C:\Users\x\docs" starts with "C:\Users" and is rejected.
    /// </summary>
    public static bool IsValidLocation(this string location, out string forbiddenPath)
    {
        forbiddenPath = null;

        if (string.IsNullOrEmpty(location))
        {
            // No location is valid. Effectively disabling the task on host machine.
            return true;
        }

        // Relative paths are resolved against the process's current directory before matching.
        location = System.IO.Path.GetFullPath(location);

        foreach (var item in GetForbiddenPaths())
        {
            // GetFolderPath returns an empty string for folders that don't exist on the platform,
            // and every path starts with an empty string, so empties must be skipped.
            if (string.IsNullOrEmpty(item))
            {
                continue;
            }

            if (location.StartsWith(item, StringComparison.OrdinalIgnoreCase))
            {
                forbiddenPath = item;
                return false;
            }
        }

        // check if location is the drive root
        var fullLocation = System.IO.Path.GetFullPath(location);
        var root = System.IO.Path.GetPathRoot(fullLocation);
        // Example: "C:\" has the root "C:\" and is rejected; on Unix, "/" is rejected the same
        // way.
        if (fullLocation.Equals(root, StringComparison.OrdinalIgnoreCase))
        {
            forbiddenPath = root;
            return false;
        }

        return true;
    }

    /// <summary>
    /// Evaluated lazily, so the folder list is rebuilt on every call to IsValidLocation.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<string> GetForbiddenPaths()
    {
        yield return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        yield return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        yield return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        yield return Client.Program.GetContentRoot();

        // Windows adds the startup and system folders, and the users folder as a fixed path on the
        // C: drive.
        if (OperatingSystem.IsWindows())
        {
            yield return Environment.GetFolderPath(Environment.SpecialFolder.Startup);
            yield return Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            yield return @"C:\Users";
        }
    }
}
