/*
 * Holds one blob key string for a top key.
 */
namespace Garrato.BlobStore.Persistence;

public record TopKeyInfo(string BlobKey);
