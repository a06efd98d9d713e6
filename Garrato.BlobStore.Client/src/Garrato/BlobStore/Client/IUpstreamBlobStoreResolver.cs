/*
 * Supplies one Uri through Resolve, chosen however the implementation decides.
 */
using System;

namespace Garrato.BlobStore.Client;

public interface IUpstreamBlobStoreResolver
{
    Uri Resolve();
}
