/*
 * Holds shared constant values: a fixed hash string and the correlation-id header name.
 */
namespace Garrato.BlobStore;

public class Constants
{
    public const string ZeroSizeHash = "47DEQpj8HBSa+/TImW+5JCeuQeRkm5NMpJWZG3hSuFU=";

    public static class Headers
    {
        public const string CorrelationId = "X-Correlation-Id";
    }
}
