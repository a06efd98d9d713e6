/*
 * Binds the "BlobStore" configuration section to BlobStoreOptions and registers that one instance
 * as a singleton. If the section is missing or empty, a default BlobStoreOptions is registered
 * instead.
 */
using Garrato.BlobStore.Configuration;

namespace Garrato.BlobStore.Client.Service.Configuration;

public static class BlobStoreExtensions
{
  public static IServiceCollection GetBlobStore(this IServiceCollection services, IConfiguration configuration)
  {
    var blobStoreOptions = configuration.GetSection("BlobStore").Get<BlobStoreOptions>() ?? new BlobStoreOptions();
    services.AddSingleton(blobStoreOptions);

    return services;
  }
}
