using Grpc.Core;

namespace Garrato.BlobStore.Grpc.Common;

public static class StringExtensions
{
    /// <summary>
    /// A request id that is no Guid is answered with InvalidArgument.
    /// </summary>
    public static Guid GetGuid(this string value, string paramName) =>
        Guid.TryParse(value, out var guid)
            ? guid
            : throw new RpcException(new Status(StatusCode.InvalidArgument, $"{paramName}: '{value}' is not a valid id"));
}
