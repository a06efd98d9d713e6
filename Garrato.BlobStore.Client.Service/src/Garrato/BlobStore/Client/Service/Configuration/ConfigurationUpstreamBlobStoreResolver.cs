using Garrato.BlobStore.Configuration;

namespace Garrato.BlobStore.Client.Service.Configuration;

/// <summary>
/// The upstream store as ConfigureBlobStoreService has set it in the options.
/// </summary>
public class ConfigurationUpstreamBlobStoreResolver(BlobStoreOptions blobStoreOptions) : IUpstreamBlobStoreResolver
{
    public Uri Resolve() => blobStoreOptions.UpstreamBlobStore!;
}
