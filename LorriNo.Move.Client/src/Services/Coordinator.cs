/*
 * Limits concurrency: Enqueue waits on the semaphore before starting the generated task and
 * releases it in finally, so each of the three coordinators here runs at most four generated tasks
 * at a time, even when one throws.
 */
namespace LorriNo.Move.Client.Services;

public abstract class Coordinator
{
    /// <summary>
    /// Must be assigned by the derived constructor before Enqueue is called; the three shown each
    /// allow four slots.
    /// </summary>
    protected SemaphoreSlim _semaphore;

    public async Task<T> Enqueue<T>(Func<Task<T>> taskGenerator)
    {
        await _semaphore.WaitAsync();
        try
        {
            return await taskGenerator.Invoke();
        }
        finally
        {
            _semaphore.Release();
        }
    }

    public async Task Enqueue(Func<Task> taskGenerator)
    {
        await _semaphore.WaitAsync();
        try
        {
            await taskGenerator.Invoke();
        }
        finally
        {
            _semaphore.Release();
        }
    }
}

public class SourceCoordinator : Coordinator
{
    public SourceCoordinator()
    {
        _semaphore = new SemaphoreSlim(4);
    }
}

public class DestinationCoordinator : Coordinator
{
    public DestinationCoordinator()
    {
        _semaphore = new SemaphoreSlim(4);
    }
}

public class LiveLinkNotificationCoordinator : Coordinator
{
    public LiveLinkNotificationCoordinator()
    {
        _semaphore = new SemaphoreSlim(4);
    }
}
