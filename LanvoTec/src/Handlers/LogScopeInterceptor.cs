using Grpc.Core;
using Grpc.Core.Interceptors;
using Microsoft.Extensions.Logging;

namespace LanvoTec.Handlers
{
    /// <summary>
    /// Logs everything a gRPC call does within a scope naming the method and the peer.
    /// </summary>
    public class LogScopeInterceptor : Interceptor
    {
        private readonly ILogger<LogScopeInterceptor> _logger;

        public LogScopeInterceptor(ILogger<LogScopeInterceptor> logger)
        {
            _logger = logger;
        }

        public override async Task<TResponse> UnaryServerHandler<TRequest, TResponse>(TRequest request, ServerCallContext context, UnaryServerMethod<TRequest, TResponse> continuation)
        {
            using var scope = BeginScope(context);
            return await continuation(request, context);
        }

        public override async Task<TResponse> ClientStreamingServerHandler<TRequest, TResponse>(IAsyncStreamReader<TRequest> requestStream, ServerCallContext context, ClientStreamingServerMethod<TRequest, TResponse> continuation)
        {
            using var scope = BeginScope(context);
            return await continuation(requestStream, context);
        }

        public override async Task ServerStreamingServerHandler<TRequest, TResponse>(TRequest request, IServerStreamWriter<TResponse> responseStream, ServerCallContext context, ServerStreamingServerMethod<TRequest, TResponse> continuation)
        {
            using var scope = BeginScope(context);
            await continuation(request, responseStream, context);
        }

        public override async Task DuplexStreamingServerHandler<TRequest, TResponse>(IAsyncStreamReader<TRequest> requestStream, IServerStreamWriter<TResponse> responseStream, ServerCallContext context, DuplexStreamingServerMethod<TRequest, TResponse> continuation)
        {
            using var scope = BeginScope(context);
            await continuation(requestStream, responseStream, context);
        }

        private IDisposable? BeginScope(ServerCallContext context)
        {
            return _logger.BeginScope(new Dictionary<string, object>
            {
                ["GrpcMethod"] = context.Method,
                ["GrpcPeer"] = context.Peer
            });
        }
    }
}
