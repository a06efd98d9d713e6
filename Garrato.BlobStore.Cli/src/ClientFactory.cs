/*
 * Builds wrapper clients for the blob store, maintenance and utilities gRPC services from one
 * server URI. Each method rejects a null URI, opens its own GrpcChannel and builds the generated
 * stub on it. It then hands the stub to the matching wrapper, so no channel is shared or cached
 * between calls.
 */
using Garrato.BlobStore.Client;
using Garrato.BlobStore.Grpc;
using Garrato.BlobStore.Utilities.Proto;
using Grpc.Net.Client;

namespace Garrato.BlobStore.Cli;

public static class ClientFactory
{
    public static GrpcBlobStoreClient CreateClient(Uri uri)
    {
        ArgumentNullException.ThrowIfNull(uri);
        // Send and receive limits are both 64 * 1024 * 1024 = 67,108,864 bytes, and a single gRPC
        // message larger than that fails instead of being transferred.
        var grpcChannel = GrpcChannel.ForAddress(
            uri,
            new GrpcChannelOptions { MaxReceiveMessageSize = 64 * 1024 * 1024, MaxSendMessageSize = 64 * 1024 * 1024 }
        );
        var blobStoreClient = new Grpc.BlobStore.BlobStoreClient(grpcChannel);
        return new GrpcBlobStoreClient(blobStoreClient);
    }

    public static GrpcBlobStoreMaintenanceClient CreateMaintenanceClient(Uri uri)
    {
        ArgumentNullException.ThrowIfNull(uri);
        var grpcChannel = GrpcChannel.ForAddress(
            uri,
            new GrpcChannelOptions { MaxReceiveMessageSize = 64 * 1024 * 1024, MaxSendMessageSize = 64 * 1024 * 1024 }
        );
        var blobStoreMaintenanceClient = new BlobStoreMaintenance.BlobStoreMaintenanceClient(grpcChannel);
        return new GrpcBlobStoreMaintenanceClient(blobStoreMaintenanceClient);
    }

    public static GrpcBlobStoreUtilitiesClient CreateUtilitiesClient(Uri uri)
    {
        ArgumentNullException.ThrowIfNull(uri);
        var grpcChannel = GrpcChannel.ForAddress(
            uri,
            new GrpcChannelOptions { MaxReceiveMessageSize = 64 * 1024 * 1024, MaxSendMessageSize = 64 * 1024 * 1024 }
        );
        var utilitiesClient = new BlobStoreUtilitiesService.BlobStoreUtilitiesServiceClient(grpcChannel);
        return new GrpcBlobStoreUtilitiesClient(utilitiesClient);
    }
}
