/*
 * Forwards blob store maintenance operations to a remote service over gRPC: reference count
 * changes, deletion of chunks, top keys, containers and blob files, and a cleanup lock. Every
 * method except GetActiveMaintenanceTopKeysAsync creates a new client through
 * MaintenanceClientFactory for the address in ConfigurationOptions.BlobTransferGrpcUrl. It then
 * awaits one remote call and disposes the client's channel when the method ends. Calls share
 * nothing but the options read in the constructor, so this class imposes no order between them.
 * Results are passed back exactly as the remote client returns them.
 */
using Garrato.BlobStore.Client;
using LorriNo.Sync.Client.Common;
using LorriNo.Sync.Client.Services;
using LorriNo.Sync.Client.Options;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Runtime.CompilerServices;
namespace LorriNo.Sync.Client.Services.Storage;


public class BlobTransferMaintenanceService : IBlobTransferMaintenanceService
{
    private readonly ILogger<BlobTransferMaintenanceService> _logger;
    private readonly ConfigurationOptions _configurationOptions;
    private readonly MaintenanceClientFactory _maintenanceClientFactory;
    public BlobTransferMaintenanceService(ILogger<BlobTransferMaintenanceService> logger, IOptions<ConfigurationOptions> configurationOptions)
    {
        _logger = logger;
        // The options value is read once here, and every method takes its gRPC address from this
        // copy.
        _configurationOptions = configurationOptions.Value;
        // The factory is created here rather than injected and holds no state, so each method call
        // opens its own channel.
        _maintenanceClientFactory = new MaintenanceClientFactory();
    }

    /// <summary>
    /// EnumeratorCancellation lets a token given through WithCancellation on the returned sequence
    /// reach this method and the remote stream.
    /// </summary>
    public async IAsyncEnumerable<Guid> GetAllTopKeyExternalKeys([EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // In an async iterator the using scope covers the whole enumeration. The channel stays
        // open while the caller iterates. It is disposed when the loop ends, when it is cancelled,
        // or when the caller stops early and disposes the enumerator.
        using var client = _maintenanceClientFactory.CreateDisposableClientForAddress(_configurationOptions.BlobTransferGrpcUrl);
        await foreach (var x in client.Client.GetAllTopKeyExternalKeysAsync(cancellationToken)) {
            yield return x;
        }
    }

    public async Task<int> SetNonMaintenanceChunksRefCountTo(int newRefCount, CancellationToken cancellationToken = default)
    {
        // This using disposes the channel at method exit. Awaiting the call below, instead of
        // returning its task directly, keeps the channel alive until the remote call has finished.
        using var client = _maintenanceClientFactory.CreateDisposableClientForAddress(_configurationOptions.BlobTransferGrpcUrl);

        return await client.Client.SetNonMaintenanceChunksRefCountToAsync(newRefCount, cancellationToken);
    }

    public async Task IncrementTopLevelChunksRefCount(Guid topKeyExternalKey, int changeAmount, CancellationToken cancellationToken = default)
    {
        using var client = _maintenanceClientFactory.CreateDisposableClientForAddress(_configurationOptions.BlobTransferGrpcUrl);

        await client.Client.IncrementTopLevelChunksRefCountAsync(topKeyExternalKey, changeAmount, cancellationToken);
    }

    public async Task<int> UpdateMaintenanceChunkRefCountBackToNormal(int maintenanceChunkRefCount, CancellationToken cancellationToken = default)
    {
        using var client = _maintenanceClientFactory.CreateDisposableClientForAddress(_configurationOptions.BlobTransferGrpcUrl);

        return await client.Client.UpdateMaintenanceChunkRefCountBackToNormalAsync(maintenanceChunkRefCount, cancellationToken);
    }

    public async Task<int> RemoveZeroRefCountChunks(DateTime lessEqualDeleteTimeFilter, CancellationToken cancellationToken = default)
    {
        using var client = _maintenanceClientFactory.CreateDisposableClientForAddress(_configurationOptions.BlobTransferGrpcUrl);

        // The first argument is always false here, so callers of this method cannot choose another
        // value for it.
        return await client.Client.RemoveZeroRefCountChunksAsync(false, lessEqualDeleteTimeFilter, cancellationToken);
    }

    public async Task<int> RemoveOneContainerWithZeroRefCountChunks(DateTime lessEqualDeleteTimeFilter, CancellationToken cancellationToken = default)
    {
        using var client = _maintenanceClientFactory.CreateDisposableClientForAddress(_configurationOptions.BlobTransferGrpcUrl);

        // As in RemoveZeroRefCountChunks, a fixed false is passed as the first argument together
        // with the delete time filter.
        return await client.Client.RemoveOneContainerWithZeroRefCountChunks(false, lessEqualDeleteTimeFilter, cancellationToken);
    }

    /// <summary>
    /// Both nullable dates and the id filter array are forwarded unchanged, so this method does not
    /// check or interpret null values.
    /// </summary>
    public async Task<int> SetTopKeyDeleteTime(Guid[] blobStoreFileIdsFilter, DateTime? greaterThanDeleteDateFilter, DateTime? newDeleteDate, CancellationToken cancellationToken = default)
    {
        using var client = _maintenanceClientFactory.CreateDisposableClientForAddress(_configurationOptions.BlobTransferGrpcUrl);

        return await client.Client.SetTopKeyDeleteTimeAsync(blobStoreFileIdsFilter, greaterThanDeleteDateFilter, newDeleteDate, cancellationToken);
    }
    public async Task<int> DeleteTopKeys(DateTime lessEqualDeleteTimeFilter, CancellationToken cancellationToken = default)
    {
        using var client = _maintenanceClientFactory.CreateDisposableClientForAddress(_configurationOptions.BlobTransferGrpcUrl);

        return await client.Client.DeleteTopKeysAsync(lessEqualDeleteTimeFilter, cancellationToken);
    }

    public async Task<int> SetDeleteTimeOfZeroRefCountChunks(DateTime newDeleteTime, CancellationToken cancellationToken = default)
    {
        using var client = _maintenanceClientFactory.CreateDisposableClientForAddress(_configurationOptions.BlobTransferGrpcUrl);

        return await client.Client.SetDeleteTimeOfZeroRefCountChunksAsync(newDeleteTime, cancellationToken);
    }

    public async Task<int> RemoveUnusedBlobFiles(CancellationToken cancellationToken = default)
    {
        using var client = _maintenanceClientFactory.CreateDisposableClientForAddress(_configurationOptions.BlobTransferGrpcUrl);

        return await client.Client.RemoveUnusedBlobFilesAsync(cancellationToken);
    }

    /// <summary>
    /// Acquire, release and check each open a separate channel, and their boolean result comes
    /// straight from the remote call.
    /// </summary>
    public async Task<bool> CleanupLockAcquire(CancellationToken cancellationToken = default)
    {
        using var client = _maintenanceClientFactory.CreateDisposableClientForAddress(_configurationOptions.BlobTransferGrpcUrl);

        return await client.Client.CleanupLockAcquireAsync(cancellationToken);
    }

    public async Task<bool> CleanupLockRelease(CancellationToken cancellationToken = default)
    {
        using var client = _maintenanceClientFactory.CreateDisposableClientForAddress(_configurationOptions.BlobTransferGrpcUrl);

        return await client.Client.CleanupLockReleaseAsync(cancellationToken);
    }

    public async Task<bool> CleanupLockCheck(CancellationToken cancellationToken = default)
    {
        using var client = _maintenanceClientFactory.CreateDisposableClientForAddress(_configurationOptions.BlobTransferGrpcUrl);

        return await client.Client.CleanupLockCheckAsync(cancellationToken);
    }

    public async Task<int> DeleteMaintenanceChunkRefCountAsync(DateTime lessEqualDeleteTimeFilter, CancellationToken cancellationToken = default)
    {
        using var client = _maintenanceClientFactory.CreateDisposableClientForAddress(_configurationOptions.BlobTransferGrpcUrl);

        return await client.Client.DeleteMaintenanceChunkRefCountAsync(lessEqualDeleteTimeFilter, cancellationToken);
    }

    /// <summary>
    /// The local blob store keeps one top key per blob store file, under the file's own id, and no
    /// maintenance top keys beside them, so none is ever active.
    /// </summary>
    public Task<List<MaintenanceTopKeyExternalKey>> GetActiveMaintenanceTopKeysAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult(new List<MaintenanceTopKeyExternalKey>());
}
