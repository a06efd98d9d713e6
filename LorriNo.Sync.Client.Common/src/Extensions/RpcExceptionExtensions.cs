/*
 * Classifies a gRPC RpcException as a missing-blob error, either from a NotFound status alone or
 * from an Internal status whose text contains both marker strings.
 */
using Grpc.Core;

namespace LorriNo.Sync.Client.Extensions
{
    public static class RpcExceptionExtensions
    {
        private const string NotFoundStatusCode = "StatusCode=\"NotFound\"";
        private const string BlobNotFoundDetail = "Detail=\"Blob not found\"";

        public static bool IsBlobNotFoundError(this RpcException ex)
        {
            // Prefers the status detail and falls back to the message, then to an empty string, so
            // the Contains calls never see null.
            var msg = ex.Status.Detail ?? ex.Message ?? string.Empty;

            if (ex.StatusCode == StatusCode.NotFound)
                return true;

            // Both substrings must appear in the text; either one alone does not match.
            if (ex.StatusCode == StatusCode.Internal &&
                msg.Contains(NotFoundStatusCode) &&
                msg.Contains(BlobNotFoundDetail))
                return true;

            return false;
        }
    }
}
