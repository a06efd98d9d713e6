using Grpc.Net.Client;

namespace LorriNo.Move.Client.Cli;

/// <summary>
/// Builds <see cref="GrpcChannel"/> instances for Move.Client gRPC calls. One channel per
/// command invocation, disposed in the caller's <c>using</c>.
/// </summary>
public static class ClientFactory
{
    /// <summary>
    /// Creates a gRPC channel against the supplied server URI.
    /// </summary>
    public static GrpcChannel CreateChannel(Uri uri)
    {
        // Rejecting null here surfaces a missing --uri as an argument error before any channel
        // options are built.
        ArgumentNullException.ThrowIfNull(uri);

        // 16 MB send and receive limits.
        var options = new GrpcChannelOptions
        {
            MaxReceiveMessageSize = 16 * 1024 * 1024,
            MaxSendMessageSize    = 16 * 1024 * 1024
        };

        // The channel owns its HTTP connections, so callers must dispose it; every command here
        // does so with a using declaration.
        return GrpcChannel.ForAddress(uri, options);
    }
}
