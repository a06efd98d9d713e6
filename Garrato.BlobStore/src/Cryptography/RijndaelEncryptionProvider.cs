using System.Buffers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace Garrato.BlobStore.Cryptography;

public class RijndaelEncryptionProvider : IEncryptionProvider
{
    private readonly static byte[] _salt = new byte[]
    {
        0x00,
        0x00,
        0x00,
        0x00,
        0x00,
        0x00,
        0x00,
        0x00,
        0x00,
        0x00,
        0x00,
        0x00,
        0x00,
        0x00,
        0x00,
        0x00,
    };

    private readonly Aes _aes;
    // A passphrase that "never" changes
    private const string _neverChangeGuid = "REPLACE_WITH_KEY_PASSPHRASE";

    public RijndaelEncryptionProvider()
    {
        var pdb = new Rfc2898DeriveBytes(_neverChangeGuid, _salt); // NOSONAR
        _aes = Aes.Create();
        _aes.Key = pdb.GetBytes(32);
        _aes.IV = pdb.GetBytes(16);
    }

    public MemoryBuffer Encrypt(ReadOnlyMemory<byte> data)
    {
        using (var encryptor = _aes.CreateEncryptor())
        {
            if (!MemoryMarshal.TryGetArray(data, out var arr))
                throw new Exception("Failed to get array from memory");
            var encrypted = encryptor.TransformFinalBlock(arr.Array!, arr.Offset, data.Length);
            var memory = MemoryPool<byte>.Shared.Rent(encrypted.Length + 2);
            memory.Memory.Span[0] = 0; // No compression
            memory.Memory.Span[1] = 1; // Encrypted is true
            encrypted.CopyTo(memory.Memory.Slice(2).Span);
            return new MemoryBuffer(memory, encrypted.Length + 2);
        }
    }

    public bool Decrypt(ReadOnlyMemory<byte> chunk, out MemoryBuffer buffer)
    {
        bool isCompressed = chunk.Span[0] == 1;
        bool isEncrypted = chunk.Span[1] == 1;

        if ((!isCompressed && chunk.Span[0] != 0) || (!isEncrypted && chunk.Span[1] != 0))
        {
            // We do not know what this is, or how to deal with it.
            throw new InvalidDataException("Unknown compression or encryption status");
        }

        if (!isEncrypted)
        {
            buffer = default;
            return false; // We did not decrypt, because the data is not encrypted.
        }

        if (!MemoryMarshal.TryGetArray(chunk, out var arraySegment))
        {
            throw new InvalidOperationException("Unable to get the underlying array");
        }

        // this is in case the decrypted version is bigger than the source because it wasn't compressed
        var sharedArray = ArrayPool<byte>.Shared.Rent(chunk.Length * 2);

        var decryptor = _aes.CreateDecryptor();

        var index = 0;
        int headerOffset = arraySegment.Offset + 2;
        do
        {
            var charsWrote = decryptor.TransformBlock(
                arraySegment.Array!,
                headerOffset,
                decryptor.InputBlockSize,
                sharedArray,
                index
            );
            index += charsWrote;

            headerOffset += decryptor.InputBlockSize;
        } while (headerOffset - arraySegment.Offset < arraySegment.Count - 2 - decryptor.InputBlockSize);

        var last = decryptor.TransformFinalBlock(arraySegment.Array!, headerOffset, arraySegment.Offset + arraySegment.Count - headerOffset);
        last.CopyTo(sharedArray, index);
        index += last.Length;

        // Now, we return the re-used array buffer.
        var memory = MemoryPool<byte>.Shared.Rent(index);
        sharedArray.AsMemory(0, index).CopyTo(memory.Memory);
        ArrayPool<byte>.Shared.Return(sharedArray); // NOSONAR
        buffer = new MemoryBuffer(memory, index);

        return true; // We decrypted, by memory buffer is set to the new decrypted memory
    }
}
