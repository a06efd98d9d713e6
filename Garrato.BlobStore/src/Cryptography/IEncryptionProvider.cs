/*
 * Contract for encrypting data into a MemoryBuffer and decrypting a chunk through an out buffer.
 */
using System;

namespace Garrato.BlobStore.Cryptography;

public interface IEncryptionProvider
{
    MemoryBuffer Encrypt(ReadOnlyMemory<byte> data);
    bool Decrypt(ReadOnlyMemory<byte> chunk, out MemoryBuffer buffer);
}
