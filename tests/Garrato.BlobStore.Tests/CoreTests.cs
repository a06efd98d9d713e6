using System.IO.Pipelines;
using System.Threading.Channels;
using Garrato.BlobStore.Cryptography;
using Garrato.BlobStore.DeDuplication;

namespace Garrato.BlobStore.Tests;

public class CoreTests
{
    internal static byte[] RandomBytes(int length, int seed)
    {
        var bytes = new byte[length];
        new Random(seed).NextBytes(bytes);
        return bytes;
    }

    private static async Task<List<ChunkInformation>> Chunk(byte[] data)
    {
        var channel = Channel.CreateUnbounded<ByteChunk>();
        var chunking = new Chunker().ChunkAsync(channel.Writer, PipeReader.Create(new MemoryStream(data)));
        var chunks = new List<ChunkInformation>();
        await foreach (var chunk in channel.Reader.ReadAllAsync())
        {
            chunks.Add(chunk.ChunkInformation);
            chunk.Dispose();
        }
        await chunking;
        // Levels are chunked side by side; within a level the order is fixed.
        return chunks.OrderBy(c => c.Level).ToList();
    }

    [Fact]
    public async Task Chunking_and_hash_tree_are_stable_and_repeated_content_gives_the_same_chunks()
    {
        var block = RandomBytes(200_000, 1);
        var data = block.Concat(block).ToArray();

        var first = await Chunk(data);
        var second = await Chunk(data);

        Assert.Equal(first.Select(c => (c.Hash, c.Level)), second.Select(c => (c.Hash, c.Level)));
        var leaves = first.Where(c => c.Level == 0).ToList();
        Assert.Equal(data.Length, leaves.Sum(c => c.Length));
        Assert.True(leaves.DistinctBy(c => c.Hash).Count() < leaves.Count * 2 / 3);
        Assert.Single(first, c => c.Level == 1);
    }

    [Fact]
    public void Encryption_round_trips()
    {
        var provider = new RijndaelEncryptionProvider();
        foreach (var length in new[] { 0, 16, 32736 })
        {
            var data = RandomBytes(length, length);
            using var encrypted = provider.Encrypt(data);

            Assert.True(provider.Decrypt(encrypted.Memory, out var decrypted));
            Assert.Equal(data, decrypted.Memory.ToArray());
            decrypted.Dispose();
        }
    }
}
