/*
 * Tracks two id sets, each guarded by its own single-slot semaphore: task ids that have a package
 * ready to download, and package ids currently being processed. A producer calls
 * NewPackageAvailable, which wakes whoever awaits the task from GetNewTask. The consumer then
 * drains the pending ids with GetTasksWithAvailableDownload. It can also mark packages with
 * PackageInProcess and check IsPackageInProcess to skip one still being handled.
 */
namespace LorriNo.Move.Client.Services.Unpackaging;

public class PackageService
{
    /// <summary>
    /// A HashSet, so a task signalled twice before being drained appears only once.
    /// </summary>
    private readonly HashSet<Guid> _bag = new();
    private readonly SemaphoreSlim _bagLock = new(1);

    private readonly HashSet<Guid> _alreadyProcessedBag = new();
    private readonly SemaphoreSlim _apbLock = new(1);

    /// <summary>
    /// Continuations run asynchronously, so a waiter resumed by TrySetResult does not run inline
    /// while NewPackageAvailable still holds the lock.
    /// </summary>
    private TaskCompletionSource<bool> _taskCompletionSource = new(TaskCreationOptions.RunContinuationsAsynchronously);


    /// <summary>
    /// Returns a task that completes when a new id arrives. A completed source is replaced so the
    /// next waiter gets a fresh signal, unless an id still waits in the set. A pending one is
    /// shared by all waiters.
    /// </summary>
    public Task GetNewTask()
    {
        _bagLock.Wait();
        try
        {
            if (_taskCompletionSource.Task.IsCompleted && _bag.Count == 0)
            {
                _taskCompletionSource = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            }
            return _taskCompletionSource.Task;
        }
        finally
        {
            _bagLock.Release();
        }
    }

    public IEnumerable<Guid> GetTasksWithAvailableDownload()
    {
        _bagLock.Wait();
        try
        {
            // Copies and clears in one locked step, so an id added afterwards lands in the next
            // batch and is never returned twice.
            var bag = _bag.ToList();
            _bag.Clear();
            return bag;
        }
        finally
        {
            _bagLock.Release();
        }
    }

    public void RemoveTasksWithAvailableDownload(Guid taskId)
    {
        _bagLock.Wait();
        try
        {
            _bag.Remove(taskId);
        }
        finally
        {
            _bagLock.Release();
        }
    }

    public bool IsEmpty()
    {
        _bagLock.Wait();
        try
        {
            return _bag.Count == 0;
        }
        finally
        {
            _bagLock.Release();
        }
    }

    public async Task NewPackageAvailable(Guid taskId)
    {
        await _bagLock.WaitAsync();
        try
        {
            // The signal fires only for an id not already pending. If the source is already
            // complete, TrySetResult returns false and nothing changes.
            if (_bag.Add(taskId))
            {
                _taskCompletionSource?.TrySetResult(true);
            }
        }
        finally
        {
            _bagLock.Release();
        }
    }

    public void PackageInProcess(Guid packageId)
    {
        _apbLock.Wait();
        try
        {
            _alreadyProcessedBag.Add(packageId);
        }
        finally
        {
            _apbLock.Release();
        }
    }

    public IEnumerable<Guid> GetPackageInProcess()
    {
        _apbLock.Wait();
        try
        {
            // Returns a copy, so callers can iterate while other threads add or remove ids.
            return _alreadyProcessedBag.Distinct().ToList();
        }
        finally
        {
            _apbLock.Release();
        }
    }

    public void RemovePackageInProcess(Guid packageId)
    {
        _apbLock.Wait();
        try
        {
            _alreadyProcessedBag.Remove(packageId);
        }
        finally
        {
            _apbLock.Release();
        }
    }

    public void CleanPackageInProcess()
    {
        _apbLock.Wait();
        try
        {
            _alreadyProcessedBag.Clear();
        }
        finally
        {
            _apbLock.Release();
        }
    }

    public void CleanTaskInProcess()
    {
        _bagLock.Wait();
        try
        {
            _bag.Clear();

        }
        finally
        {
            _bagLock.Release();
        }
    }

    public bool IsPackageInProcess(Guid packageId)
    {
        _apbLock.Wait();
        try
        {
            return _alreadyProcessedBag.Contains(packageId);
        }
        finally
        {
            _apbLock.Release();
        }
    }
}
