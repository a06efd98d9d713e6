/*
 * Registers gRPC factory clients for the upstream PushService and PullService. Both registrations
 * are configured the same way: the address comes from BlobStoreOptions.UpstreamBlobStore and
 * message limits are 64 MiB. Each uses a sockets handler with keepalive pings. A bearer token from
 * ILanvoTecClientService is attached to every call, so a change to one registration usually has to
 * be repeated in the other.
 */
using System.Net.Http;
using LanvoTec.Services.DigitalPlaformClient;
using Garrato.BlobStore.Configuration;
using Garrato.BlobStore.Proto.Sync;
using Grpc.Core;
using Grpc.Net.Client;
using Grpc.Net.ClientFactory;
using Microsoft.Extensions.DependencyInjection;

namespace Garrato.BlobStore.Client.Service;

public static class ServicesExtensions
{
    public static void AddPushServiceClient(this IServiceCollection services)
    {
        services.AddGrpcClient<PushService.PushServiceClient>((sp, configure) =>
        {
            var configuration = sp.GetRequiredService<BlobStoreOptions>();
            // The address is read when the client is built; a null upstream is not checked here.
            configure.Address = configuration.UpstreamBlobStore!;

            configure.ChannelOptionsActions.Add(options =>
            {
                // 64 * 1024 * 1024 = 67,108,864 bytes, the same limit the server side sets in
                // Program.
                options.MaxReceiveMessageSize = 64 * 1024 * 1024;
                options.MaxSendMessageSize = 64 * 1024 * 1024;
            });

        }).ConfigureChannel((_, channelOptions) =>
        {
            // Lets the call credentials below be applied even when the upstream address is plain
            // HTTP rather than TLS.
            channelOptions.UnsafeUseInsecureChannelCallCredentials = true;
            // Multiple HTTP/2 connections let the handler open another connection once a
            // connection's concurrent stream limit is reached. A ping is sent after one minute of
            // inactivity, and the connection is dropped if no reply arrives within 20 seconds.
            channelOptions.HttpHandler = new SocketsHttpHandler
            {
                EnableMultipleHttp2Connections = true,
                KeepAlivePingDelay = TimeSpan.FromMinutes(1),
                KeepAlivePingTimeout = TimeSpan.FromSeconds(20)
            };
        }).AddCallCredentials(async (_, metadata, serviceProvider) =>
        {

            var clientService = serviceProvider.GetRequiredService<ILanvoTecClientService>()!;
            // A token is requested for every call, so token caching and refresh depend on
            // GetToken.
            var token = await clientService.GetToken();
            
            metadata.Add("Authorization", $"Bearer {token}");
        });
    }
    
    
    public static void AddPullServiceClient(this IServiceCollection services)
    {
        services.AddGrpcClient<PullService.PullServiceClient>((sp, configure) =>
        {
            var configuration = sp.GetRequiredService<BlobStoreOptions>();
            configure.Address = configuration.UpstreamBlobStore!;

            configure.ChannelOptionsActions.Add(options =>
            {
                options.MaxReceiveMessageSize = 64 * 1024 * 1024;
                options.MaxSendMessageSize = 64 * 1024 * 1024;
            });

        }).ConfigureChannel((_, channelOptions) =>
        {
            channelOptions.UnsafeUseInsecureChannelCallCredentials = true;
            channelOptions.HttpHandler = new SocketsHttpHandler
            {
                EnableMultipleHttp2Connections = true,
                KeepAlivePingDelay = TimeSpan.FromMinutes(1),
                KeepAlivePingTimeout = TimeSpan.FromSeconds(20)
            };
        }).AddCallCredentials(async (_, metadata, serviceProvider) =>
        {

            var clientService = serviceProvider.GetRequiredService<ILanvoTecClientService>()!;
            var token = await clientService.GetToken();
            
            metadata.Add("Authorization", $"Bearer {token}");
        });
    }
}
