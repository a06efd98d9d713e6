using Grpc.Core;

namespace Garrato.BlobStore.Grpc.Common;

public static class ServerCallContextExtensions
{
    /// <summary>
    /// The caller's X-Correlation-Id header; a new id when the caller sent none.
    /// </summary>
    public static Guid GetCorrelationId(this ServerCallContext context) =>
        Guid.TryParse(context.RequestHeaders.GetValue(Constants.Headers.CorrelationId), out var correlationId)
            ? correlationId
            : Guid.NewGuid();
}
