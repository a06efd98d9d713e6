/*
 * Wraps a top key's external key as raw bytes.
 */
namespace Garrato.BlobStore.Persistence;

public record TopKeyExternalKey(byte[] ExternalKey);
