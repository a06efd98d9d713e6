using System.Buffers;

namespace Garrato.BlobStore;

/// <summary>
/// A pooled buffer and the length of the data in it; the rented block may be larger than Length.
/// </summary>
public readonly struct MemoryBuffer(IMemoryOwner<byte> owner, int length) : IDisposable
{
    public int Length { get; } = length;
    public Memory<byte> Memory => owner is null ? Memory<byte>.Empty : owner.Memory[..Length];

    public void Dispose() => owner?.Dispose();
}
