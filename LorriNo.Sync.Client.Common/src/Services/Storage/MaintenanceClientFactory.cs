/*
 * Builds gRPC maintenance clients for the blob store, either around a channel the caller supplies
 * or with a new channel for an address. In the second case the client is wrapped so that disposing
 * the wrapper disposes the channel it created.
 */
using Garrato.BlobStore.Client;
using static Garrato.BlobStore.Grpc.BlobStoreMaintenance;
using Grpc.Net.Client;
using System;

namespace LorriNo.Sync.Client.Services.Storage;

internal class MaintenanceClientFactory
{
    internal GrpcBlobStoreMaintenanceClient CreateClientForChannel(GrpcChannel channel)
    {
        // A null channel throws ArgumentNullException before any client is built. The caller keeps
        // ownership of the channel passed in.
        ArgumentNullException.ThrowIfNull(channel, nameof(channel));

        return new GrpcBlobStoreMaintenanceClient(new BlobStoreMaintenanceClient(channel));
    }

    /// <summary>
    /// Pairs a client with the channel it uses. Dispose closes only the channel, after which the
    /// client is not usable.
    /// </summary>
    internal class DisposableGrpcClient<T> : IDisposable
    {
        private readonly GrpcChannel _channel;
        public T Client { get; internal set; }
        public DisposableGrpcClient(GrpcChannel channel, T client)
        {
            _channel = channel;
            Client = client;
        }

        /// <inheritdoc/>
        public void Dispose()
        {
            _channel.Dispose();
        }
    }

    /// <summary>
    /// Will correctly dispose of underlying HTTP connection when disposed
    /// </summary>
    public DisposableGrpcClient<GrpcBlobStoreMaintenanceClient> CreateDisposableClientForAddress(string address)
    {
        // Every call creates a fresh channel, and the returned wrapper owns exactly that one
        // channel.
        var channel = GrpcChannel.ForAddress(address);
        return new DisposableGrpcClient<GrpcBlobStoreMaintenanceClient>(channel, CreateClientForChannel(channel));
    }
}
