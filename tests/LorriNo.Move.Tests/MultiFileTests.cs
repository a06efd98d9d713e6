using System.Text;
using LorriNo.Move.MultiFile;

namespace LorriNo.Move.Tests;

public class MultiFileTests
{
    [Fact]
    public async Task Files_packed_into_one_multi_file_come_back_with_the_same_names_and_bytes()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var contents = new[] { "first file", "second file", "first file", new string('x', 100_000) }
            .Select(Encoding.UTF8.GetBytes).ToList();

        // Identical content is sent once: the names are the content hashes.
        var streams = contents.Select(c => (Stream)new MemoryStream(c)).ToList();
        var unique = HashHelper.GroupByHash(streams);
        streams.ForEach(s => s.Position = 0);
        Assert.Equal(3, unique.Count);

        using var packed = await Gzip.CompressAsync(unique.Values, dir, CancellationToken.None);
        var files = (await MultiFileDecompressor.DecompressToTempFile(packed.GetTempFileStream(), dir, CancellationToken.None)).ToList();

        var readBack = HashHelper.GroupByHash(files.Select(f => f.GetTempFileStream()));
        Assert.Equal(unique.Keys.Order(), readBack.Keys.Order());
        foreach (var (name, stream) in readBack)
        {
            var bytes = new MemoryStream();
            stream.Position = 0;
            await stream.CopyToAsync(bytes);
            Assert.Equal(Convert.ToBase64String(System.Security.Cryptography.SHA256.HashData(bytes.ToArray())), name);
        }
        files.ForEach(f => f.Dispose());
    }

    [Fact]
    public async Task A_stream_that_is_not_a_multi_file_is_refused()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var notMultiFile = new MemoryStream(Encoding.ASCII.GetBytes("plain text, not packed"));

        var error = await Assert.ThrowsAsync<ArgumentException>(() =>
            MultiFileDecompressor.DecompressToTempFile(notMultiFile, dir, CancellationToken.None));
        Assert.Equal("Stream is not a Garrato multifile.", error.Message);
    }
}
