/*
 * Serializes database work on one context type and gives each operation its own short-lived
 * context. Either ExecuteAsync overload waits on a semaphore shared by every proxy of the same
 * TContext, opens a dependency-injection scope, resolves a fresh context from it and awaits the
 * delegate. It then disposes the scope, logs and rethrows any failure, and releases the semaphore.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace LorriNo.Move.Client.Infrastructure;

public class DbContextProxy<TContext> where TContext : DbContext
{
    /// <summary>
    /// A static field of a generic class, so there is one semaphore per TContext shared by all
    /// instances; with a count of one, a delegate that calls ExecuteAsync for the same context
    /// again waits forever.
    /// </summary>
    private static readonly SemaphoreSlim _semaphore = new SemaphoreSlim(1, 1);

    private readonly IServiceProvider _serviceProvider;
    private readonly ILogger<DbContextProxy<TContext>> _logger;

    public DbContextProxy(IServiceProvider serviceProvider, ILogger<DbContextProxy<TContext>> logger)
    {
        _serviceProvider = serviceProvider;
        _logger = logger;
    }

    public async Task<TResult> ExecuteAsync<TResult>(Func<TContext, Task<TResult>> dbOperation)
    {
        await _semaphore.WaitAsync();
        try
        {
            using var scope = _serviceProvider.CreateScope();
            TContext context = scope.ServiceProvider.GetRequiredService<TContext>();

            return await dbOperation(context);
        }
        catch (Exception e)
        {

            _logger.LogError(e, "Error happened during database operation: {Error}", e.Message);
            throw;
        }
        finally
        {
            _semaphore.Release();
        }
    }

    public async Task ExecuteAsync(Func<TContext, Task> dbOperation)
    {
        await _semaphore.WaitAsync();
        try
        {
            using var scope = _serviceProvider.CreateScope();
            TContext context = scope.ServiceProvider.GetRequiredService<TContext>();

            await dbOperation(context);
        }
        catch (Exception e)
        {

            _logger.LogError(e, "Error happened during database operation: {Error}", e.Message);
            throw;
        }
        finally
        {
            _semaphore.Release();
        }
    }

}
