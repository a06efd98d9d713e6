/*
 * Lets code await the next configuration signal: GetNewTask returns the pending task and
 * NewConfigurationAvailable completes it, releasing every awaiter at once.
 */
using Microsoft.Extensions.Logging;

namespace LorriNo.Move.Client.Services;

public class ConfigService
{
    private readonly ILogger<ConfigService> _logger;

    private TaskCompletionSource<bool> _taskCompletionSource;

    public ConfigService(ILogger<ConfigService> logger)
    {
        _logger = logger;
        _taskCompletionSource = new TaskCompletionSource<bool>();
    }

    public Task GetNewTask()
    {
        // A completed task would return immediately, so a new source makes later callers wait for
        // the next signal.
        if (_taskCompletionSource.Task.IsCompleted)
        {
            _taskCompletionSource = new TaskCompletionSource<bool>();
            return _taskCompletionSource.Task;
        }

        return _taskCompletionSource.Task;
    }

    public void NewConfigurationAvailable()
    {
        _taskCompletionSource?.TrySetResult(true);
    }
}
